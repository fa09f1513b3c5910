/*
 * Checks that each service's few settings survive a round trip through the loaded view models. A
 * test loads a component, changes it, applies it through a RecordingScheduler, and reads the
 * values back from a fresh Components instance, so they come from the saved Config file.
 * ApplyAndReloadAsync holds that shared path and also asserts that no apply issue is left open,
 * that the change reached the notifier, and that only this service's restart is scheduled.
 * AssertBlocksApplyAsync then loads the same service again and expects exactly one open apply
 * issue ending in the given validation message. Test emails go to a loopback listener that answers
 * SMTP commands and keeps the MAIL FROM and RCPT TO arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace ServerConfigurator.Tests
{
    /// <summary>
    /// The services whose few settings are saved in their configuration section: notebook
    /// execution, SMTP, systems management, test monitor and user services.
    /// </summary>
    public class ServiceSettingsTests
    {
        /// <summary>
        /// The worker count is kept as text: "6" is saved and read back, while "0" fails the
        /// positive-integer rule.
        /// </summary>
        [Fact]
        public async Task Notebook_execution_workers_save_and_load_and_zero_blocks_apply()
        {
            using (var root = new SkylineRoot())
            {
                // Inside this root, ApplyAndReloadAsync also writes the service's descriptor file,
                // and the later block check relies on that file.
                var reloaded = await ApplyAndReloadAsync<NotebookExecutionSkylineServiceComponentViewModel>(root, "NotebookExecution",
                    notebook => notebook.MaxWorkers = "6");
                Assert.Equal("6", reloaded.MaxWorkers);

                // This runs inside the same root after the save, so it starts from the saved value
                // "6" before setting "0".
                await AssertBlocksApplyAsync<NotebookExecutionSkylineServiceComponentViewModel>("NotebookExecution",
                    notebook => notebook.MaxWorkers = "0", LocalizedStrings.InvalidPositiveIntegerError);
            }
        }

        [Fact]
        public async Task Revert_brings_back_the_saved_settings_and_their_errors_go_when_the_component_is_shown_again()
        {
            using (var root = new SkylineRoot())
            {
                // A saved override with a URI gives the revert a known value to bring back when
                // the component is shown again.
                root.WriteFile("Config/SystemsManagement.json", "{ \"OptionsOverridden\": \"True\", \"ServerOverriddenURI\": \"https://server.example.com\" }");
                // Each test writes an empty descriptor object for the service before loading it by
                // name.
                root.WriteFile("ServiceDescriptors/SystemsManagement.json", "{ }");
                var components = new Components();
                var management = await components.LoadServiceAsync<SystemsManagementSkylineServiceComponentViewModel>("SystemsManagement");
                // Together, the blank URI and the relative certificate path leave the component
                // with validation errors.
                management.ServerOverriddenURI = " ";
                management.ServerOverriddenCertPath.Value = "server.pem";
                Assert.True(management.HasErrors);

                management.RevertChanges();
                // The count is taken after the revert, so only notifications raised while showing
                // the component again are compared.
                var changes = components.Notifier.Changed.Count;
                await management.ShowComponentAsync(CancellationToken.None);

                Assert.Equal("https://server.example.com", management.ServerOverriddenURI);
                Assert.False(management.HasErrors);
                // Reloading the saved settings is no change of the user's.
                Assert.Equal(changes, components.Notifier.Changed.Count);
            }
        }

        [Fact]
        public async Task Smtp_settings_save_and_load_and_a_bad_port_or_address_blocks_apply()
        {
            using (var root = new SkylineRoot())
            {
                // Fill turns authentication on and sets a password, so the reload also checks that
                // the password field does not come back in edit mode.
                var reloaded = await ApplyAndReloadAsync<SmtpSkylineServiceComponentViewModel>(root, "Smtp", smtp => Fill(smtp, 2525));
                Assert.Equal("mail.example.com", reloaded.Host);
                Assert.Equal("2525", reloaded.Port);
                Assert.Equal("server@example.com", reloaded.FromAddress);
                Assert.True(reloaded.RequireAuthentication);
                Assert.False(reloaded.IsEditingSmtpPassword);

                // 70000 is above 65535, the highest TCP port, so it fails the port check.
                await AssertBlocksApplyAsync<SmtpSkylineServiceComponentViewModel>("Smtp", smtp => smtp.Port = "70000", LocalizedStrings.InvalidPortError);
                // A from address without an @ sign fails the email check.
                await AssertBlocksApplyAsync<SmtpSkylineServiceComponentViewModel>("Smtp", smtp => smtp.FromAddress = "server at example", LocalizedStrings.InvalidEmailError);
            }
        }

        [Fact]
        public async Task A_test_email_reaches_the_mail_server_with_its_addresses_and_a_closed_port_or_a_silent_server_is_reported()
        {
            // SmtpListener starts listening in its constructor, so its Port is known before Fill
            // uses it.
            using (var root = new SkylineRoot())
            using (var server = new SmtpListener())
            {
                root.WriteFile("ServiceDescriptors/Smtp.json", "{ }");
                var smtp = await new Components().LoadServiceAsync<SmtpSkylineServiceComponentViewModel>("Smtp");
                Fill(smtp, server.Port);
                smtp.RequireAuthentication = false;
                smtp.Host = "127.0.0.1";
                smtp.TestToAddress = "admin@example.com";

                await smtp.SendTestEmailAsyncCommand.RunAsync();

                // The command's error message is passed as the assertion's message, so a failed
                // send shows its cause.
                Assert.True(smtp.TestEmailSuccess, smtp.SendTestEmailAsyncCommand.Execution.ErrorMessage);
                // The listener keeps the trimmed text after "MAIL FROM:", which still has its
                // angle brackets.
                Assert.Equal("<server@example.com>", server.MailFrom);
                Assert.Equal("<admin@example.com>", server.RecipientTo);

                // ClosedPort returns a port whose listener has just been stopped, so the
                // connection is refused.
                smtp.Port = SmtpListener.ClosedPort().ToString();
                await smtp.SendTestEmailAsyncCommand.RunAsync();

                Assert.False(smtp.TestEmailSuccess);
                // With {0} removed, the rest of the format text must begin the message, so the
                // socket detail that fills {0} is not compared.
                Assert.StartsWith(LocalizedStrings.SmtpTestEmailSocketError.Replace("{0}", string.Empty), smtp.SendTestEmailAsyncCommand.Execution.ErrorMessage);

                // A server that takes the connection and never answers: the test ends at the timeout.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                smtp.Port = ((IPEndPoint)silent.LocalEndpoint).Port.ToString();
                // A timeout of "1" makes the send give up well before the 10000 ms guard on the
                // next lines.
                smtp.Timeout = "1";
                var run = smtp.SendTestEmailAsyncCommand.RunAsync();
                // WhenAny completes with whichever task ends first; only if that task is the run
                // did the command end before the delay.
                var ended = await Task.WhenAny(run, Task.Delay(10000)) == run;
                // The listener is stopped before the asserts, so it is closed even when one of
                // them fails.
                silent.Stop();

                Assert.True(ended);
                // On a timeout, the general error's format is filled with the timed-out message.
                Assert.Equal(string.Format(LocalizedStrings.SmtpTestEmailGeneralError, LocalizedStrings.ConnectionTimedOutMessage), smtp.SendTestEmailAsyncCommand.Execution.ErrorMessage);
            }
        }

        [Fact]
        public async Task Systems_management_override_saves_and_loads_and_a_relative_certificate_path_blocks_apply()
        {
            using (var root = new SkylineRoot())
            {
                // WriteFile returns the full path under the temporary root, which passes the
                // absolute-path rule.
                var certificate = root.WriteFile("server.pem", "certificate");
                var reloaded = await ApplyAndReloadAsync<SystemsManagementSkylineServiceComponentViewModel>(root, "SystemsManagement", management =>
                {
                    management.OptionsOverridden = true;
                    management.ServerOverriddenURI = "https://server.example.com";
                    management.ServerOverriddenCertPath.Value = certificate;
                });
                Assert.True(reloaded.OptionsOverridden);
                Assert.Equal("https://server.example.com", reloaded.ServerOverriddenURI);
                Assert.Equal(certificate, reloaded.ServerOverriddenCertPath.Value);

                // The bare file name "server.pem" is relative, so it is refused.
                await AssertBlocksApplyAsync<SystemsManagementSkylineServiceComponentViewModel>("SystemsManagement",
                    management => management.ServerOverriddenCertPath.Value = "server.pem", LocalizedStrings.MustBeAbsolutePathError);
            }
        }

        [Fact]
        public async Task Test_monitor_confirmation_saves_and_loads_and_then_the_step_path_cache_rebuilds()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/TestMonitor.json", "{ }");
                var components = new Components();
                var testMonitor = await components.LoadServiceAsync<TestMonitorSkylineServiceComponentViewModel>("TestMonitor");
                // Until a confirmation type is chosen, the component asks for the database
                // configuration and the step path cache cannot be rebuilt.
                Assert.True(testMonitor.NeedsPostgresConfiguration);
                Assert.False(testMonitor.CanRebuildStepPathCache);

                testMonitor.TestMonitorPostgresConfirmationType = TestMonitorPostgresConfirmationType.UseServerPostgresConfig;
                await testMonitor.ApplyChangesAsync(new RecordingScheduler());
                // A fresh Components instance reads the saved choice, which now shows the rebuild
                // section.
                var reloaded = await new Components().LoadServiceAsync<TestMonitorSkylineServiceComponentViewModel>("TestMonitor");
                Assert.True(reloaded.ShowRebuildStepPathCacheSection);

                // The rebuild runs on the first component, whose busy texts are recorded by
                // components.Notifier; its text is the last one recorded.
                await testMonitor.RebuildAsyncCommand.RunAsync();
                Assert.Null(testMonitor.RebuildAsyncCommand.Execution.ErrorMessage);
                Assert.Equal(LocalizedStrings.RebuildingStepPathCacheBusyText, components.Notifier.BusyTexts.Last());
            }
        }

        [Fact]
        public async Task User_services_insecure_access_saves_and_loads()
        {
            using (var root = new SkylineRoot())
            {
                var reloaded = await ApplyAndReloadAsync<UserServicesSkylineServiceComponentViewModel>(root, "UserServices", services => services.AllowInsecureAccess = true);
                Assert.True(reloaded.AllowInsecureAccess);
            }
        }

        /// <summary>
        /// Fills every field of the SMTP form, credentials included; the port is written as text
        /// because the view model holds it as a string.
        /// </summary>
        private static void Fill(SmtpSkylineServiceComponentViewModel smtp, int port)
        {
            smtp.Host = "mail.example.com";
            smtp.Port = port.ToString();
            smtp.FromAddress = "server@example.com";
            smtp.RequireAuthentication = true;
            smtp.UserName = "server";
            smtp.Password = "secret";
        }

        /// <summary>
        /// Changes the loaded service, applies it, checks that its restart is scheduled, and
        /// loads it again from the saved configuration.
        /// </summary>
        private static async Task<T> ApplyAndReloadAsync<T>(SkylineRoot root, string name, Action<T> change)
            where T : ConfigurableSkylineServiceComponentViewModel
        {
            // The descriptor is written first; LoadServiceAsync looks the component up by this
            // name in ServiceManager.Services.
            root.WriteFile("ServiceDescriptors/" + name + ".json", "{ }");
            var components = new Components();
            var service = await components.LoadServiceAsync<T>(name);
            change(service);
            // Every apply issue raised by the change must already be closed; an empty list passes
            // as well.
            Assert.All(components.Notifier.ApplyIssues, issue => Assert.True(issue.IsClosed));
            Assert.Contains(service, components.Notifier.Changed);
            var scheduler = new RecordingScheduler();
            await service.ApplyChangesAsync(scheduler);
            // Exactly one restart is expected, and it is this service's.
            Assert.Equal(new[] { name }, scheduler.ServiceRestarts);
            // The Config file for the service must exist after the apply, which shows that the
            // save wrote it.
            Assert.True(File.Exists(Path.Combine(root.Path, "Config", name + ".json")));
            // A new Components instance loads from the saved file rather than from the changed
            // view model.
            return await new Components().LoadServiceAsync<T>(name);
        }

        /// <summary>
        /// Writes no descriptor: every caller runs it after ApplyAndReloadAsync for the same name
        /// in the same root, so the file and the saved values are already there.
        /// </summary>
        private static async Task AssertBlocksApplyAsync<T>(string name, Action<T> change, string error)
            where T : ConfigurableSkylineServiceComponentViewModel
        {
            var components = new Components();
            var service = await components.LoadServiceAsync<T>(name);
            change(service);
            // Single throws unless exactly one issue is open; EndsWith is used because the
            // description has more text before the validation message.
            Assert.EndsWith(error, components.Notifier.ApplyIssues.Single(issue => !issue.IsClosed).Description);
        }

        /// <summary>
        /// A mail server on this machine that accepts one email and keeps its addresses.
        /// </summary>
        private sealed class SmtpListener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which is read back after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

            public SmtpListener()
            {
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // ServeAsync is started without being awaited and serves one client in the
                // background.
                Task.Run(ServeAsync);
            }

            public int Port { get; }
            public string MailFrom { get; private set; }
            public string RecipientTo { get; private set; }

            /// <summary>
            /// Opens a listener on a free port and stops it at once, so nothing is listening on the
            /// returned port right afterward.
            /// </summary>
            public static int ClosedPort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            public void Dispose() => _listener.Stop();

            private async Task ServeAsync()
            {
                // Only one connection is accepted; when it ends, ServeAsync returns.
                using (var client = await _listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // AutoFlush sends each reply as soon as it is written, and each line ends in
                    // CR LF as SMTP expects.
                    var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    // The 220 greeting is sent first, before any command is read.
                    await writer.WriteLineAsync("220 test server");
                    var inData = false;
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (inData)
                        {
                            // In message mode every line is content until a line with a lone ".";
                            // that line ends the mode and gets a 250 reply.
                            inData = line != ".";
                            if (!inData)
                            {
                                await writer.WriteLineAsync("250 accepted");
                            }
                        }
                        else if (line.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 10 is the length of "MAIL FROM:", so the remaining text is the
                            // sender argument.
                            MailFrom = line.Substring(10).Trim();
                            await writer.WriteLineAsync("250 OK");
                        }
                        else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 8 is the length of "RCPT TO:", so the remaining text is the
                            // recipient argument.
                            RecipientTo = line.Substring(8).Trim();
                            await writer.WriteLineAsync("250 OK");
                        }
                        else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            inData = true;
                            await writer.WriteLineAsync("354 send the message");
                        }
                        else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            await writer.WriteLineAsync("221 bye");
                            // Returning disposes the stream and the client, which closes the
                            // connection.
                            return;
                        }
                        else
                        {
                            // Any other command, such as a greeting or a reset, gets 250 OK.
                            await writer.WriteLineAsync("250 OK");
                        }
                    }
                }
            }
        }
    }
}
