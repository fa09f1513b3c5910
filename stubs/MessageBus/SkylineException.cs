// Stand-in for the message bus library's exception type.
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    [Serializable]
    public class SkylineException : Exception
    {
        public SkylineException(string message)
            : base(message)
        {
        }

        public SkylineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
