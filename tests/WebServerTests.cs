/*
 * Checks that the web server component reports itself as not installed when its registry key is
 * absent. It also checks that its launch command then shows an error through the view services
 * instead of throwing. ErrorView records each ShowError call as a title and message pair and
 * returns null for its other services.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class WebServerTests
    {
        [Fact]
        public async Task Without_an_installed_web_server_launching_its_utility_shows_an_error()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // The WebServer key is deleted first so the result does not depend on the machine;
                // false keeps a missing key from throwing.
                baseKey.DeleteSubKeyTree(@"SOFTWARE\National Instruments\Skyline\ConfigurationUtility\CurrentVersion\WebServer", false);
            }
            var view = new ErrorView();
            var webServer = new WebServerComponentViewModel(new RecordingNotifier(), view);

            await webServer.ShowComponentAsync(CancellationToken.None);
            webServer.LaunchConfigurationCommand.Execute(null);

            Assert.False(webServer.IsInstalled);
            var error = Assert.Single(view.Errors);
            Assert.Equal(LocalizedStrings.LaunchWebServerConfiguration, error.Key);
            // Removing the {0} placeholder from the format string gives the fixed text that the
            // shown message is expected to start with, whatever detail fills the placeholder.
            Assert.StartsWith(LocalizedStrings.UnableToLaunchWebServerConfigurationError.Replace("{0}", string.Empty), error.Value);
        }

        private sealed class ErrorView : IViewServices
        {
            public List<KeyValuePair<string, string>> Errors { get; } = new List<KeyValuePair<string, string>>();
            public IProgressDialogFactory ProgressDialogs => null;
            public ITroubleshootingView Troubleshooting => null;
            public void ShowError(string title, string message) => Errors.Add(new KeyValuePair<string, string>(title, message));
        }
    }
}
