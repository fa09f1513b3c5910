// Stand-in for the message bus library's TLS configuration object, stored as JSON.
using System.Collections.Generic;

namespace NationalInstruments.Skyline.MessageBus.MessageObjects
{
    public class TlsConfiguration
    {
        public List<string> SubjectAltNames { get; set; }
    }
}
