/*
 * Tests the troubleshooting view model through a Components fixture. One test follows a detected
 * issue from creation, through a pending investigation task, to disposal. One builds a zip report
 * from registry-listed logs and service descriptors under a temporary Skyline root, and one runs
 * the report command when no report path has been set. The report test writes keys under the
 * 64-bit local-machine hive and removes the whole Logs key in a finally block, so later runs start
 * without them.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class TroubleshootingTests
    {
        /// <summary>
        /// Registry key the report test fills: each subkey describes one log, with an optional
        /// default value as its description, a Path value and an optional Recursive flag.
        /// </summary>
        private const string LogsKeyName = @"SOFTWARE\National Instruments\Skyline\ConfigurationUtility\CurrentVersion\Logs";

        [Fact]
        public async Task Issues_stay_listed_until_disposed_show_their_owner_and_report_unresolved_investigations()
        {
            var components = new Components();
            var troubleshooting = components.Troubleshooting;
            // The task stays pending until SetResult, so the model must report that it is still
            // finding resolutions.
            var investigation = new TaskCompletionSource<bool>();

            var issue = troubleshooting.CreateDetectedIssue(components.ServiceManager, "first", (t, i) => investigation.Task);
            Assert.True(troubleshooting.HasDetectedIssues);
            Assert.True(troubleshooting.IsFindingResolutions);
            Assert.False(troubleshooting.HasNoResolution);
            Assert.Equal(LocalizedStrings.DetectedSingleIssue, troubleshooting.Status);
            Assert.Equal(ComponentState.Bad, troubleshooting.State);

            // The next asserts follow without an await, so they rely on the model reacting to the
            // completed task before SetResult returns; a result of true leaves the issue with no
            // resolution.
            investigation.SetResult(true);
            Assert.False(troubleshooting.IsFindingResolutions);
            Assert.True(troubleshooting.HasNoResolution);

            // Showing the component is expected to hand the issue's owner, the ServiceManager
            // given at creation, to the notifier as the single item needing attention.
            issue.ShowComponentCommand.Execute(null);
            Assert.Same(components.ServiceManager, components.Notifier.Attention.Single());

            // Dispose is called twice to check that a second call changes nothing; after it the
            // list is empty and the state is back to Good.
            issue.Dispose();
            issue.Dispose();
            Assert.Empty(troubleshooting.DetectedIssues);
            Assert.False(troubleshooting.HasNoResolution);
            Assert.Equal(ComponentState.Good, troubleshooting.State);
        }

        [Fact]
        public async Task The_report_holds_the_registry_logs_and_the_status_of_the_services()
        {
            // The 64-bit registry view makes the keys land in the same place whatever the bitness
            // of the test process.
            using (var root = new SkylineRoot())
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // One single log file, plus a Bus folder with a nested old folder, so the
                // recursive source should pick up both bus files.
                var webLog = root.WriteFile("Logs/web.log", "web log");
                root.WriteFile("Logs/Bus/bus.log", "bus log");
                root.WriteFile("Logs/Bus/old/bus.1.log", "old bus log");
                root.WriteFile("ServiceDescriptors/Tags.json", "{ \"State\": \"Running\", \"Version\": \"1.2\" }");
                try
                {
                    using (var key = baseKey.CreateSubKey(LogsKeyName + @"\web"))
                    {
                        key.SetValue(null, "Web server log");
                        key.SetValue("Path", webLog);
                    }
                    using (var key = baseKey.CreateSubKey(LogsKeyName + @"\bus"))
                    {
                        key.SetValue("Path", Path.Combine(root.Path, "Logs", "Bus"));
                        key.SetValue("Recursive", 1);
                    }
                    // This folder is never created, so including it fails and the readme should
                    // record the error instead of the report failing.
                    var gone = Path.Combine(root.Path, "Logs", "Gone");
                    using (var key = baseKey.CreateSubKey(LogsKeyName + @"\gone"))
                    {
                        key.SetValue("Path", gone);
                    }
                    var components = new Components();
                    await components.ServiceManager.LoadServicesAsync(CancellationToken.None);
                    // The registry source is expected to supply the log entries and readme lines,
                    // and the service manager the services.txt entry.
                    components.Troubleshooting.AddReportSource(new RegistryLogSource());
                    components.Troubleshooting.AddReportSource(components.ServiceManager);
                    // WMI, which the system information needs, is not on this machine.
                    components.Troubleshooting.ShouldIncludeSystemInformation = false;
                    // Setting ReportPath answers the save prompt; without it the command writes
                    // nothing, as the last test checks.
                    components.View.ReportPath = Path.Combine(root.Path, "report.zip");

                    await components.Troubleshooting.GenerateReportAsyncCommand.RunAsync();

                    Assert.Equal(components.View.ReportPath, components.Troubleshooting.GeneratedReportPath);
                    // Exactly one busy text is expected for the whole generation.
                    Assert.Equal(new[] { LocalizedStrings.GatheringReportInformation }, components.Notifier.BusyTexts);
                    using (var zip = ZipFile.OpenRead(components.View.ReportPath))
                    {
                        // Mono's registry keeps key names in lower case.
                        Assert.Equal(new[] { "logs/bus/bus.log", "logs/bus/old/bus.1.log", "logs/web", "readme.txt", "services.txt" },
                            zip.Entries.Select(entry => entry.FullName).OrderBy(name => name));
                        Assert.Equal("web log", Read(zip, "logs/web"));
                        var readme = Read(zip, "readme.txt");
                        Assert.Contains("Web server log from " + webLog, readme);
                        Assert.Contains("Error including gone from " + gone, readme);
                        var services = Read(zip, "services.txt");
                        Assert.Contains("ServiceManager: Running", services);
                        Assert.Contains("Tags: Running", services);
                        Assert.Contains("Version: 1.2", services);
                    }
                }
                finally
                {
                    // Passing false keeps cleanup from throwing when the key was never created.
                    baseKey.DeleteSubKeyTree(LogsKeyName, false);
                }
            }
        }

        [Fact]
        public async Task A_cancelled_prompt_writes_no_report()
        {
            var components = new Components();

            // Nothing sets View.ReportPath here, so the prompt counts as cancelled and no busy
            // text should appear.
            await components.Troubleshooting.GenerateReportAsyncCommand.RunAsync();

            Assert.False(components.Troubleshooting.HasGeneratedReport);
            Assert.Empty(components.Notifier.BusyTexts);
        }

        private static string Read(ZipArchive zip, string name)
        {
            // GetEntry returns null for an absent name, so a wrong entry name fails the test with
            // a NullReferenceException rather than an assertion message.
            using (var reader = new StreamReader(zip.GetEntry(name).Open()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
