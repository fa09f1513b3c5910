// Stand-in for the message library's service states, as the service manager reports them.
namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    public enum ServiceState
    {
        Unknown = 0,
        Starting,
        Running,
        Stopping,
        Stopped,
        Unresponsive,
        Dead
    }
}
