using System;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// One of the server's services, as the service manager reports it.
    /// </summary>
    public sealed class SkylineService
    {
        public SkylineService(string name, string fullName, string group)
        {
            Name = name;
            FullName = fullName;
            Group = group;
        }

        public string Name { get; }
        public string FullName { get; }
        public string Group { get; }

        public ServiceState State { get; set; }
        /// <summary>
        /// Left at its default when the service has not been launched.
        /// </summary>
        public DateTime LaunchTime { get; set; }
        public string Version { get; set; }
    }
}
