// Stand-in for the message bus configuration helper. It reads and writes the TLS configuration
// file, and its certificate check verifies the file it last wrote: every subject alternative
// name must be a host name or an address.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus.MessageObjects;

namespace NationalInstruments.Skyline.MessageBus
{
    public class RabbitMQConfig
    {
        private string _lastWrittenPath;

        public string ServiceName => "RabbitMQ";

        public TlsConfiguration ReadTlsConfiguration(string path)
        {
            return JsonConvert.DeserializeObject<TlsConfiguration>(File.ReadAllText(path));
        }

        public Task WriteTlsConfigurationAsync(TlsConfiguration configuration, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(configuration, Formatting.Indented));
            _lastWrittenPath = path;
            return Task.CompletedTask;
        }

        public Task RunRabbitMQConfigAsync(string arguments, CancellationToken token)
        {
            if (arguments != "--verify-certificate")
            {
                throw new SkylineException("Unsupported arguments: " + arguments);
            }
            if (_lastWrittenPath == null || !File.Exists(_lastWrittenPath))
            {
                throw new SkylineException("No TLS configuration to verify.");
            }
            foreach (var name in ReadTlsConfiguration(_lastWrittenPath)?.SubjectAltNames ?? new System.Collections.Generic.List<string>())
            {
                if (Uri.CheckHostName(name) == UriHostNameType.Unknown)
                {
                    throw new SkylineException("The certificate name is not valid: " + name);
                }
            }
            return Task.CompletedTask;
        }
    }
}
