using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using Xunit;

namespace ServerConfigurator.Tests
{
    /// <summary>
    /// The message bus component opens its Windows service by name, which Mono cannot do, so its
    /// certificate names are followed through the parts it calls: the growable list it shows and
    /// the configuration helper that reads, writes and verifies them.
    /// </summary>
    public class MessageBusTests
    {
        [Fact]
        public async Task Certificate_names_edited_in_the_growable_list_save_and_read_back()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("Config/Certificates/tls_configuration.json", "{ \"SubjectAltNames\": [ \"server\", \"server.example.com\" ] }");
                var path = Path.Combine(SkylinePathConstants.BaseConfigurationDirectory, "Certificates", "tls_configuration.json");
                var config = new RabbitMQConfig();
                var names = new GrowableObservableCollection();
                foreach (var name in config.ReadTlsConfiguration(path).SubjectAltNames)
                {
                    names.Add(name);
                }
                var edits = 0;
                names.ItemValueChanged += (sender, e) => ++edits;

                // A blank row stays last for typing a new name, and typing in it adds another.
                Assert.Equal(3, names.Count);
                names[2].Value = "files.example.com";
                names[0].Remove.Execute(null);
                Assert.Equal(new[] { "server.example.com", "files.example.com" }, names.Values());
                Assert.Equal(1, edits);
                // A list built from no names still has its row for typing.
                var empty = new GrowableObservableCollection(Enumerable.Empty<string>());
                Assert.Equal(0, empty.ValueCount);
                Assert.Null(empty.Single().Value);

                await config.WriteTlsConfigurationAsync(new TlsConfiguration { SubjectAltNames = names.Values().Where(value => !string.IsNullOrWhiteSpace(value)).ToList() }, path);
                await config.RunRabbitMQConfigAsync("--verify-certificate", CancellationToken.None);
                Assert.Equal(new[] { "server.example.com", "files.example.com" }, config.ReadTlsConfiguration(path).SubjectAltNames);
            }
        }
    }
}
