// Stand-in for the message bus client and for the services that answer on the bus. Connecting
// fails when the root folder is missing; configuration requests read and write one JSON file of
// keys per section under the configuration folder; the service manager's requests list the
// services described by the JSON descriptors in the service-descriptor folder, with their states;
// the test monitor answers its rebuild request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.MessageBus
{
    public sealed class MessageBusClient : IDisposable
    {
        public bool IsConnected { get; private set; }

        public void Connect()
        {
            if (!Directory.Exists(SkylinePathConstants.RootDirectory))
            {
                throw new SkylineException("The message bus cannot be reached: " + SkylinePathConstants.RootDirectory + " does not exist.");
            }
            IsConnected = true;
        }

        public Message Request(object request)
        {
            if (!IsConnected)
            {
                throw new SkylineException("Not connected to the message bus.");
            }
            switch (request)
            {
                case ConfigurationGetKeysRequest get:
                    return new Message(new ConfigurationGetKeysResponse(ReadSection(get.Section)));
                case ConfigurationSetKeysRequest set:
                    var keys = ReadSection(set.Section);
                    foreach (var pair in set.Keys)
                    {
                        if (string.IsNullOrEmpty(pair.Value))
                        {
                            keys.Remove(pair.Key);
                        }
                        else
                        {
                            keys[pair.Key] = pair.Value;
                        }
                    }
                    Directory.CreateDirectory(SkylinePathConstants.BaseConfigurationDirectory);
                    File.WriteAllText(SectionPath(set.Section), JsonConvert.SerializeObject(keys, Formatting.Indented));
                    return new Message(new ConfigurationSetKeysResponse());
                case ServiceManagerGetServicesRequest _:
                    return new Message(new ServiceManagerGetServicesResponse(ReadServiceDescriptors()));
                case TestMonitorRebuildStepPathCacheRequest _:
                    // Rebuilding the cache is the test monitor service's own work.
                    return new Message(new TestMonitorRebuildStepPathCacheResponse());
                default:
                    throw new SkylineException("No service answers " + request?.GetType().Name + ".");
            }
        }

        public void Dispose()
        {
            IsConnected = false;
        }

        private static string SectionPath(string section) => Path.Combine(SkylinePathConstants.BaseConfigurationDirectory, section + ".json");

        private static Dictionary<string, string> ReadSection(string section)
        {
            var path = SectionPath(section);
            var keys = File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
            // Blank values are not stored, so they are not answered either.
            return keys.Where(pair => !string.IsNullOrEmpty(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        private static List<ServiceDescription> ReadServiceDescriptors()
        {
            var folder = SkylinePathConstants.ServiceDescriptorInstallationDirectory;
            if (!Directory.Exists(folder))
            {
                return new List<ServiceDescription>();
            }
            return Directory.GetFiles(folder, "*.json").OrderBy(file => file).Select(file =>
            {
                var service = JsonConvert.DeserializeObject<ServiceDescription>(File.ReadAllText(file));
                service.Name = service.Name ?? Path.GetFileNameWithoutExtension(file);
                return service;
            }).ToList();
        }
    }
}
