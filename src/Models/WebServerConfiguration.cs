using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// The web server's installation, read from the registry: its Windows service name, its
    /// configuration utility and whether that utility has configured it.
    /// </summary>
    internal sealed class WebServerConfiguration
    {
        private const string RegistryKeyName = @"SOFTWARE\National Instruments\Skyline\ConfigurationUtility\CurrentVersion\WebServer";
        private const string ServiceNameValueName = "ServiceName";
        private const string UtilityValueName = "ConfigurationUtility";
        private const string ConfiguredValueName = "Configured";

        private readonly string _utilityPath;

        public WebServerConfiguration()
        {
            try
            {
                using (var key = OpenKey())
                {
                    ServiceName = key?.GetStringValue(ServiceNameValueName);
                    _utilityPath = key?.GetStringValue(UtilityValueName);
                    IsConfigured = key?.GetBoolValue(ConfiguredValueName) ?? false;
                }
            }
            catch (Exception e) when (e is IOException || e is System.Security.SecurityException || e is UnauthorizedAccessException || e is InvalidCastException || e is FormatException)
            {
                // An unreadable installation counts as not installed.
            }
        }

        /// <summary>
        /// Gets the Windows service name, or null when the web server is not installed.
        /// </summary>
        public string ServiceName { get; }

        public bool IsInstalled => ServiceName != null;

        /// <summary>
        /// Gets the configured flag as last read.
        /// </summary>
        public bool IsConfigured { get; private set; }

        /// <summary>
        /// With wait false the control request is only started.
        /// </summary>
        public Task ControlAsync(ServiceControlModes modes, bool wait, CancellationToken token)
        {
            var control = ControlServiceAsync(new WindowsService(ServiceName), modes, token);
            return wait ? control : Task.CompletedTask;
        }

        /// <summary>
        /// Reads the configured flag again; throws InvalidOperationException when it cannot be read.
        /// </summary>
        public Task RefreshServerStateAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using (var key = OpenKey())
                {
                    IsConfigured = key?.GetBoolValue(ConfiguredValueName) ?? throw new InvalidOperationException(LocalizedStrings.UnableToRunWebServerConfig);
                }
            }
            catch (Exception e) when (e is IOException || e is System.Security.SecurityException || e is UnauthorizedAccessException || e is InvalidCastException || e is FormatException)
            {
                throw new InvalidOperationException(LocalizedStrings.UnableToRunWebServerConfig, e);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Throws FileNotFoundException when the utility is not installed.
        /// </summary>
        public void LaunchConfigurationUtility()
        {
            if (string.IsNullOrEmpty(_utilityPath) || !File.Exists(_utilityPath))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.WebServerConfigurationUtilityMissingError, _utilityPath), _utilityPath);
            }
            Process.Start(_utilityPath)?.Dispose();
        }

        private static RegistryKey OpenKey()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                return baseKey.OpenSubKey(RegistryKeyName);
            }
        }

        private static async Task ControlServiceAsync(IWindowsService service, ServiceControlModes modes, CancellationToken token)
        {
            using (service)
            {
                await service.ControlAsync(modes, token).ConfigureAwait(true);
            }
        }
    }
}
