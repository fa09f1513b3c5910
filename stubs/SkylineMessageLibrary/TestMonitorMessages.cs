// Stand-in for the test monitor service's message that rebuilds its cache of step paths, and its
// answer.
namespace NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages
{
    public class TestMonitorRebuildStepPathCacheRequest
    {
    }

    public class TestMonitorRebuildStepPathCacheResponse
    {
    }
}
