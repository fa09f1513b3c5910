/*
 * Tests SkylineServiceConfigurationManager for one section. Loading reads the section and drops
 * blank values. Saving writes back only the changed keys, keeps the others in the file, and
 * schedules that service's restart. Loading fails with the message bus error when the root
 * variable points at a missing folder, and saving before any load throws
 * InvalidOperationException.
 */
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class SkylineServiceConfigurationManagerTests
    {
        [Fact]
        public async Task Loads_a_section_through_the_bus_and_saves_only_changed_keys_then_schedules_the_service_restart()
        {
            using (var root = new SkylineRoot())
            using (var connection = new MessageBusConnection())
            {
                // "Other" must still be in the file after the save, and the empty "Blank" must be
                // missing from the loaded values.
                root.WriteFile("Config/NotebookExecution.json", "{ \"MaxWorkers\": \"4\", \"Other\": \"kept\", \"Blank\": \"\" }");
                var manager = new SkylineServiceConfigurationManager("NotebookExecution", "NotebookExecution", connection);

                var loaded = await manager.LoadConfigurationAsync(CancellationToken.None);
                Assert.Equal("4", loaded["MaxWorkers"]);
                Assert.False(loaded.ContainsKey("Blank"));

                manager.Configuration["MaxWorkers"] = "8";
                // Only MaxWorkers differs from the loaded values, so it is the only changed key.
                Assert.Equal(new[] { "MaxWorkers" }, manager.DetermineChangedConfiguration().Keys);
                var scheduler = new RecordingScheduler();
                await manager.SaveConfigurationAsync(scheduler);

                var saved = JObject.Parse(root.ReadFile("Config/NotebookExecution.json"));
                Assert.Equal("8", (string)saved["MaxWorkers"]);
                Assert.Equal("kept", (string)saved["Other"]);
                Assert.Equal(new[] { "NotebookExecution" }, scheduler.ServiceRestarts);
            }
        }

        [Fact]
        public async Task Loading_without_a_reachable_bus_fails_with_the_message_bus_error()
        {
            using (var root = new SkylineRoot())
            using (var connection = new MessageBusConnection())
            {
                // The root points at a folder that does not exist; SkylineRoot's Dispose restores
                // the earlier value afterward.
                System.Environment.SetEnvironmentVariable(SkylinePathConstants.RootVariable, System.IO.Path.Combine(root.Path, "missing"));
                var manager = new SkylineServiceConfigurationManager("NotebookExecution", "NotebookExecution", connection);

                var error = await Assert.ThrowsAsync<SkylineException>(() => manager.LoadConfigurationAsync(CancellationToken.None));

                Assert.Equal(NationalInstruments.Skyline.ServerConfigurator.Properties.LocalizedStrings.UnableToConnectToMessageBus, error.Message);
            }
        }

        [Fact]
        public async Task Saving_before_loading_is_refused()
        {
            var manager = new SkylineServiceConfigurationManager("NotebookExecution", "NotebookExecution", new MessageBusConnection());

            // No load has happened, so the save is refused.
            await Assert.ThrowsAsync<System.InvalidOperationException>(() => manager.SaveConfigurationAsync(new RecordingScheduler()));
        }
    }
}
