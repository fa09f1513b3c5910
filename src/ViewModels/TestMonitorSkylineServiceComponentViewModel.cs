/*
 * Tracks one stored setting: whether the test monitor service is confirmed to use the server's
 * PostgreSQL configuration. It also offers a command that asks the service to rebuild its step
 * path cache. The confirmation is kept as an enum, and NeedsPostgresConfiguration,
 * ShowRebuildStepPathCacheSection and CanRebuildStepPathCache all derive from it, so its setter
 * re-announces each of them. The rebuild command is allowed only once the setting is confirmed,
 * while the service runs and while no busy session is open. It sends a synchronous request over
 * the message bus connection.
 */
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.Converters;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// The test monitor service: the confirmation that it uses the server's PostgreSQL
    /// configuration, and the rebuild of its step path cache.
    /// </summary>
    internal sealed class TestMonitorSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, ITestMonitorSkylineServiceComponentViewModel
    {
        /// <summary>
        /// SaveConfigurationAsync writes either the enum name UseServerPostgresConfig or null under
        /// this key.
        /// </summary>
        private const string ConfirmationKey = "PostgresConfirmation";

        private readonly IMessageBusConnection _connection;
        private readonly IApplicationNotifier _notifier;
        private readonly Utility.SkylineServiceConfigurationManager _configManager;
        private TestMonitorPostgresConfirmationType _confirmation;

        public TestMonitorSkylineServiceComponentViewModel(SkylineService service, IMessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            _connection = connection;
            _notifier = notifier;
            _configManager = new Utility.SkylineServiceConfigurationManager(Name, Name, connection);
            InvalidConfigurationIssueDescription = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
            // Can-execute reads IsRunning and the confirmation; the notifier check keeps a rebuild
            // from starting during another busy session.
            RebuildAsyncCommand = new AsyncCommand.AsyncRelayCommand(RebuildAsync, () => CanRebuildStepPathCache && !_notifier.IsBusy);
        }

        public override bool HasDetails => true;

        /// <summary>
        /// Only None counts as unconfirmed; any other enum value shows the rebuild section.
        /// </summary>
        public bool NeedsPostgresConfiguration => TestMonitorPostgresConfirmationType == TestMonitorPostgresConfirmationType.None;

        public bool ShowRebuildStepPathCacheSection => !NeedsPostgresConfiguration;

        /// <summary>
        /// The running service rebuilds its cache once it uses the server's PostgreSQL.
        /// </summary>
        public bool CanRebuildStepPathCache => IsRunning && !NeedsPostgresConfiguration;

        public TestMonitorPostgresConfirmationType TestMonitorPostgresConfirmationType
        {
            get => _confirmation;
            set
            {
                _confirmation = value;
                OnConfigurationPropertyChanged(nameof(TestMonitorPostgresConfirmationType));
                // The three derived properties have no setters of their own, so they are
                // re-announced here whenever the confirmation is set.
                OnPropertyChanged(nameof(NeedsPostgresConfiguration));
                OnPropertyChanged(nameof(ShowRebuildStepPathCacheSection));
                OnPropertyChanged(nameof(CanRebuildStepPathCache));
            }
        }

        public AsyncCommand.IAsyncCommand RebuildAsyncCommand { get; }

        protected override string InvalidConfigurationIssueDescription { get; }

        public async Task RebuildAsync(CancellationToken token)
        {
            // The busy session is disposed even when connecting or the request fails, so the
            // notifier is not left busy.
            using (_notifier.BeginBusySession(LocalizedStrings.RebuildingStepPathCacheBusyText))
            {
                // Connects before every rebuild request.
                await _connection.ConnectAsync(token).ConfigureAwait(true);
                // Waits for the service's reply and converts it with
                // ToTestMonitorRebuildStepPathCacheResponse; the converted response is not used
                // here.
                await _connection.PublishSynchronousMessageAsync(new TestMonitorRebuildStepPathCacheRequest(),
                    message => message.ToTestMonitorRebuildStepPathCacheResponse(), token).ConfigureAwait(true);
            }
        }

        protected override string GenerateValidationIssueDescription(string error) =>
            string.Format(CultureInfo.CurrentCulture, LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);

        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            (await _configManager.LoadConfigurationAsync(token).ConfigureAwait(true)).TryGetValue(ConfirmationKey, out var confirmation);
            // Only the exact text "UseServerPostgresConfig" counts as confirmed. A missing key
            // gives null, and that or any other text maps to None.
            TestMonitorPostgresConfirmationType = confirmation == nameof(TestMonitorPostgresConfirmationType.UseServerPostgresConfig)
                ? TestMonitorPostgresConfirmationType.UseServerPostgresConfig
                : TestMonitorPostgresConfirmationType.None;
        }

        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // None is stored as null and the confirmed value as its enum name, which is exactly
            // the text that LoadConfigurationAsync compares against.
            _configManager.Configuration[ConfirmationKey] = NeedsPostgresConfiguration ? null : TestMonitorPostgresConfirmationType.ToString();
            return _configManager.SaveConfigurationAsync(restartScheduler);
        }

        /// <summary>
        /// Parameterless form for the command's delegate; it runs without cancellation.
        /// </summary>
        private Task RebuildAsync() => RebuildAsync(CancellationToken.None);
    }
}
