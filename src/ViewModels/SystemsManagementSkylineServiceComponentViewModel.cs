/*
 * Holds whether managed systems use an overriding server address and certificate; the address is
 * validated here and the certificate path is handled by a PathViewModel. The OptionsOverridden
 * flag drives both: its setter enables or disables the path editor and rechecks the address, which
 * is required only while the flag is on. Loading reads three keys and sets the flag last, so
 * enabling and validation see the loaded address and path. Saving writes all three back whether or
 * not the flag is set.
 */
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// The systems management service's settings: the server address and certificate that
    /// managed systems use, when they override the defaults.
    /// </summary>
    public sealed class SystemsManagementSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel,
        ISystemsManagementSkylineServiceComponentViewModel
    {
        private readonly SkylineServiceConfigurationManager _configManager;
        /// <summary>
        /// The certificate path lives in this PathViewModel; this class only loads it, reads its
        /// Value on save and switches IsEnabled.
        /// </summary>
        private readonly PathViewModel _certPath;
        private bool _optionsOverridden;
        private string _serverOverriddenUri;

        public SystemsManagementSkylineServiceComponentViewModel(SkylineService service, IMessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            _configManager = new SkylineServiceConfigurationManager(Name, Name, connection);
            _certPath = new PathViewModel(false, Name, LocalizedStrings.CertPath, LocalizedStrings.SystemsManagementCertPathBrowseTitle, false, null, true);
            MonitorDataProvider(_certPath);
            InvalidConfigurationIssueDescription = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
        }

        public override bool HasDetails => true;

        /// <summary>
        /// The address and the certificate are used, and checked, only while overridden.
        /// </summary>
        public bool OptionsOverridden
        {
            get => _optionsOverridden;
            set
            {
                _optionsOverridden = value;
                OnConfigurationPropertyChanged(nameof(OptionsOverridden));
                _certPath.IsEnabled = value;
                // The path editor follows the flag. The address is revalidated because whether it
                // is required depends on this flag.
                ValidateServerOverriddenUri();
            }
        }

        public string ServerOverriddenURI
        {
            get => _serverOverriddenUri;
            set
            {
                // Trimmed before comparing, so surrounding spaces alone raise no change;
                // validation still runs on every set.
                value = value?.Trim();
                if (_serverOverriddenUri != value)
                {
                    _serverOverriddenUri = value;
                    OnConfigurationPropertyChanged(nameof(ServerOverriddenURI));
                }
                ValidateServerOverriddenUri();
            }
        }

        public IPathViewModel ServerOverriddenCertPath => _certPath;

        protected override string InvalidConfigurationIssueDescription { get; }

        protected override string GenerateValidationIssueDescription(string error) =>
            string.Format(CultureInfo.CurrentCulture, LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);

        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            var configuration = await _configManager.LoadConfigurationAsync(token).ConfigureAwait(true);
            // Missing keys leave the out values null: the address becomes null, and a null flag
            // goes through ParseBoolOrDefault.
            configuration.TryGetValue("ServerOverriddenURI", out var uri);
            configuration.TryGetValue("ServerOverriddenCertPath", out var certPath);
            configuration.TryGetValue("OptionsOverridden", out var overridden);
            ServerOverriddenURI = uri;
            _certPath.LoadPath(certPath, false);
            // The flag is set last so that its setter enables the path editor and validates the
            // address that was already loaded.
            OptionsOverridden = overridden.ParseBoolOrDefault();
        }

        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            _configManager.Configuration["OptionsOverridden"] = OptionsOverridden.ToString();
            // The address and path are stored even while not overridden, so they load back in and
            // are in place when the override is turned on again.
            _configManager.Configuration["ServerOverriddenURI"] = ServerOverriddenURI;
            _configManager.Configuration["ServerOverriddenCertPath"] = _certPath.Value;
            return _configManager.SaveConfigurationAsync(restartScheduler);
        }

        private void ValidateServerOverriddenUri()
        {
            if (OptionsOverridden && string.IsNullOrWhiteSpace(ServerOverriddenURI))
            {
                SetConfigurationPropertyValidation(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.FieldIsRequiredError, LocalizedStrings.URI), nameof(ServerOverriddenURI));
            }
            else
            {
                // Clearing in every other case removes an earlier required error once the override
                // is turned off or an address is entered.
                ClearPropertyValidation(nameof(ServerOverriddenURI));
            }
        }
    }
}
