/*
 * Edits one user services setting, AllowInsecureAccess, through a configuration manager built from
 * the component's Name and the message bus connection. LoadConfigurationAsync reads the key's
 * string value and parses it into the property, and SaveConfigurationAsync writes the flag's text
 * back and hands the save, with the restart scheduler, to the manager. The base class calls these
 * overrides and uses the two issue descriptions.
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
    /// The user services' setting: whether clients may connect without encryption.
    /// </summary>
    internal sealed class UserServicesSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, IUserServicesComponentViewModel
    {
        private readonly SkylineServiceConfigurationManager _configManager;
        private bool _allowInsecureAccess;

        public UserServicesSkylineServiceComponentViewModel(SkylineService service, IMessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            // Name is read here, inside the constructor, so it has to be set by the base
            // constructor.
            _configManager = new SkylineServiceConfigurationManager(Name, Name, connection);
            InvalidConfigurationIssueDescription = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
        }

        public override bool HasDetails => true;

        public bool AllowInsecureAccess
        {
            get => _allowInsecureAccess;
            set
            {
                // There is no equality check. Every set, including the one made while loading,
                // calls OnConfigurationPropertyChanged.
                _allowInsecureAccess = value;
                OnConfigurationPropertyChanged(nameof(AllowInsecureAccess));
            }
        }

        protected override string InvalidConfigurationIssueDescription { get; }

        protected override string GenerateValidationIssueDescription(string error) =>
            string.Format(CultureInfo.CurrentCulture, LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);

        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            (await _configManager.LoadConfigurationAsync(token).ConfigureAwait(true)).TryGetValue("AllowInsecureAccess", out var allow);
            AllowInsecureAccess = allow.ParseBoolOrDefault();
        }

        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // bool.ToString writes "True" or "False", which becomes the stored text the next load
            // parses.
            _configManager.Configuration["AllowInsecureAccess"] = AllowInsecureAccess.ToString();
            return _configManager.SaveConfigurationAsync(restartScheduler);
        }
    }
}
