// Stand-in for the file moving service's destination store. It keeps the root destination paths
// in one JSON file under the configuration folder, keyed by destination name.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileMoving.FileIngestionObjects
{
    public class FileMovingRootDestinationPathConfiguration
    {
        public string DisplayName { get; set; }

        public string Path { get; set; }
    }

    public class FileMovingDestinationStore
    {
        private Dictionary<string, FileMovingRootDestinationPathConfiguration> _configurations =
            new Dictionary<string, FileMovingRootDestinationPathConfiguration>();

        public static string StorePath => System.IO.Path.Combine(SkylinePathConstants.BaseConfigurationDirectory, "FileMoving", "RootDestinations.json");

        public IReadOnlyDictionary<string, FileMovingRootDestinationPathConfiguration> Configurations => _configurations;

        public Task LoadAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _configurations = Read();
            return Task.CompletedTask;
        }

        public Task SaveAsync(string name)
        {
            var stored = Read();
            stored[name] = _configurations[name];
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(stored, Formatting.Indented));
            return Task.CompletedTask;
        }

        private static Dictionary<string, FileMovingRootDestinationPathConfiguration> Read()
        {
            return File.Exists(StorePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, FileMovingRootDestinationPathConfiguration>>(File.ReadAllText(StorePath))
                : new Dictionary<string, FileMovingRootDestinationPathConfiguration>();
        }
    }
}
