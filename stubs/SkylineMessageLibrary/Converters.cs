// Stand-in for the message library's converters from a received message to a typed response.
// A reply of another kind throws InvalidCastException.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.Converters
{
    public static class MessageConverters
    {
        public static ConfigurationGetKeysResponse ToConfigurationGetKeysResponse(this Message message) => (ConfigurationGetKeysResponse)message.Body;

        public static ConfigurationSetKeysResponse ToConfigurationSetKeysResponse(this Message message) => (ConfigurationSetKeysResponse)message.Body;

        public static ServiceManagerGetServicesResponse ToServiceManagerGetServicesResponse(this Message message) => (ServiceManagerGetServicesResponse)message.Body;

        public static TestMonitorRebuildStepPathCacheResponse ToTestMonitorRebuildStepPathCacheResponse(this Message message) => (TestMonitorRebuildStepPathCacheResponse)message.Body;
    }
}
