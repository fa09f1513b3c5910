// Stand-in for a message received from the bus: it carries the answering service's reply,
// which the converters in SkylineMessageLibrary.Converters turn into typed responses.
namespace NationalInstruments.Skyline.MessageBus
{
    public sealed class Message
    {
        internal Message(object body)
        {
            Body = body;
        }

        internal object Body { get; }
    }
}
