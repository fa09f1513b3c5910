using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class ServiceManagerTests
    {
        [Fact]
        public async Task Loads_one_component_per_described_service_with_its_state_and_lists_those_not_running()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/SqlDatabase.json", "{ \"DisplayName\": \"SQL Database\", \"State\": \"Running\", \"Version\": \"2.1\", " + Descriptors.UnresolvedAccount + " }");
                root.WriteFile("ServiceDescriptors/Alarms.json", "{ \"DisplayName\": \"Alarms\", \"State\": \"Stopped\", \"Group\": \"Extras\" }");
                root.WriteFile("ServiceDescriptors/Tags.json", "{ \"DisplayName\": \"Tag Historian\", \"State\": \"Dead\" }");
                var components = new Components();

                var services = await components.ServiceManager.LoadServicesAsync(CancellationToken.None);

                Assert.Equal(new[] { "Alarms", "SqlDatabase", "Tags" }, services.Select(service => ((ComponentViewModel)service).Name));
                Assert.IsType<SqlDatabaseSkylineServiceComponentViewModel>(services[1]);
                Assert.IsType<GenericSkylineServiceComponentViewModel>(services[0]);
                Assert.Equal("Tag Historian", ((ComponentViewModel)services[2]).DisplayName);
                Assert.Equal("2.1", services[1].Version);
                Assert.True(services[0].HasNonDefaultServiceGroup);
                Assert.Equal(new[] { "Stopped", "Running", "Dead" }, services.Select(service => service.ServiceState.ToString()));
                Assert.Equal(LocalizedStrings.Stopped, ((ComponentViewModel)services[0]).Status);
                Assert.Equal(new[] { "Alarms", "Tags" }, components.ServiceManager.NotRunningServices.Keys);
                Assert.True(components.ServiceManager.HasNotRunningServices);
                Assert.Equal(string.Format(LocalizedStrings.RunningServiceCount, 1, 3), components.ServiceManager.Status);
                // Only the service that died is an issue; a stopped one is listed as not running.
                Assert.Equal(new[] { string.Format(LocalizedStrings.ServiceFailedToStartError, "Tag Historian") },
                    components.Troubleshooting.DetectedIssues.Select(issue => issue.Description));
            }
        }

        [Fact]
        public async Task A_service_manager_stopped_without_being_asked_is_an_issue_that_a_restart_clears()
        {
            using (new SkylineRoot())
            {
                var components = new Components();

                components.WindowsService.SetStatus(WindowsServiceStatus.Stopped);
                Assert.Equal(string.Format(LocalizedStrings.ServiceNotRunningError, "Service Manager"), components.Troubleshooting.DetectedIssues.Single().Description);
                Assert.Equal(ComponentState.Bad, components.ServiceManager.State);

                await components.ServiceManager.RestartAsyncCommand.RunAsync(true);

                Assert.Equal(ServiceControlModes.TerminateThenStart, Assert.Single(components.WindowsService.Controls));
                Assert.Empty(components.Troubleshooting.DetectedIssues);
                Assert.Equal(string.Format(LocalizedStrings.RunningServiceCount, 0, 0), components.ServiceManager.Status);
            }
        }

        [Fact]
        public async Task A_stop_that_was_asked_for_raises_no_issue()
        {
            var components = new Components();

            await components.ServiceManager.ControlAsync(ServiceControlModes.StopOrTerminate, false, CancellationToken.None);

            Assert.Equal(WindowsServiceStatus.Stopped, components.WindowsService.Status);
            Assert.Empty(components.Troubleshooting.DetectedIssues);
            Assert.Equal(string.Format(LocalizedStrings.StoppingServiceBusyText, "Service Manager"), components.Notifier.BusyTexts.Single());
        }
    }
}
