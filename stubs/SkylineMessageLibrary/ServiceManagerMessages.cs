// Stand-in for the service manager's messages: the request for the list of services and its
// answer, one description per service.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    public class ServiceManagerGetServicesRequest
    {
    }

    public class ServiceManagerGetServicesResponse
    {
        public ServiceManagerGetServicesResponse(List<ServiceDescription> services)
        {
            Services = services;
        }

        public List<ServiceDescription> Services { get; }
    }

    public class ServiceDescription
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Group { get; set; }

        public string Version { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ServiceState State { get; set; } = ServiceState.Running;

        public DateTime LaunchTime { get; set; }
    }
}
