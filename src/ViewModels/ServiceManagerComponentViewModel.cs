using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.SkylineMessageLibrary.Converters;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// The service manager's Windows service, and the server's services it runs, one component
    /// each.
    /// </summary>
    internal sealed class ServiceManagerComponentViewModel : WindowsServiceComponentViewModel, IServiceManagerComponentViewModel
    {
        private const string ServiceManagerServiceName = "SkylineServiceManager";

        private readonly IMessageBusConnection _connection;
        private readonly IApplicationNotifier _notifier;
        private readonly IProgressDialogFactory _progressDialogs;
        private readonly ITroubleshootingComponentViewModel _troubleshooting;
        private readonly Dictionary<string, IDescriptiveHandle> _serviceIssues = new Dictionary<string, IDescriptiveHandle>();

        public ServiceManagerComponentViewModel(IMessageBusConnection connection, IApplicationNotifier notifier, ITroubleshootingComponentViewModel troubleshooting,
            IProgressDialogFactory progressDialogs)
            : this(new WindowsService(ServiceManagerServiceName), connection, notifier, troubleshooting, progressDialogs)
        {
        }

        /// <param name="progressDialogs">Shows the connection tests' progress; none when null.</param>
        internal ServiceManagerComponentViewModel(IWindowsService service, IMessageBusConnection connection, IApplicationNotifier notifier, ITroubleshootingComponentViewModel troubleshooting,
            IProgressDialogFactory progressDialogs = null)
            : base(ServiceManagerServiceName, service, troubleshooting)
        {
            _connection = connection;
            _notifier = notifier;
            _progressDialogs = progressDialogs;
            _troubleshooting = troubleshooting;
            Services = new ObservableSortedList<string, ISkylineServiceComponentViewModel>();
            NotRunningServices = new ObservableSortedList<string, ISkylineServiceComponentViewModel>();
            // The parameter tells a forced restart, which terminates the service, from a restart.
            RestartAsyncCommand = new AsyncCommand.AsyncRelayCommand<bool>(
                force => ControlAsync(force ? ServiceControlModes.TerminateThenStart : ServiceControlModes.StopThenStart, false, CancellationToken.None),
                force => !_notifier.IsBusy);
        }

        public bool HasNotRunningServices => NotRunningServices.Count > 0;

        public ObservableSortedList<string, ISkylineServiceComponentViewModel> NotRunningServices { get; }

        public AsyncCommand.IAsyncCommand RestartAsyncCommand { get; }

        public ObservableSortedList<string, ISkylineServiceComponentViewModel> Services { get; }

        /// <inheritdoc/>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            return Task.FromException(new System.NotImplementedException());
        }

        /// <inheritdoc/>
        public override void RevertChanges()
        {
            throw new System.NotImplementedException();
        }

        /// <inheritdoc/>
        public async Task ControlAsync(ServiceControlModes modes, bool skipConnect, CancellationToken token)
        {
            using (_notifier.BeginBusySession(FormatControlServiceBusyText(modes)))
            {
                await ControlServiceAsync(modes, token).ConfigureAwait(true);
                if (modes.HasFlag(ServiceControlModes.Start) && !skipConnect)
                {
                    await RefreshServicesAsync(token).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Waits for the service manager, then asks it for the services.
        /// </summary>
        /// <returns>The service components, sorted by service name.</returns>
        public async Task<IObservableList<ISkylineServiceComponentViewModel>> LoadServicesAsync(CancellationToken token)
        {
            await RefreshServicesAsync(token).ConfigureAwait(true);
            return Services.Values;
        }

        /// <inheritdoc/>
        public override async Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            await base.PrepareReportAsync(report, token).ConfigureAwait(true);
            foreach (var service in Services.Values)
            {
                await service.PrepareReportAsync(report, token).ConfigureAwait(true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var issue in _serviceIssues.Values)
                {
                    issue?.Dispose();
                }
                foreach (var service in Services.Values)
                {
                    (service as System.IDisposable)?.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private ISkylineServiceComponentViewModel CreateComponent(SkylineService service)
        {
            switch (service.Name)
            {
                case "SqlDatabase":
                    return new SqlDatabaseSkylineServiceComponentViewModel(service,
                        new UserAccountViewModel(service.Name, SqlDatabaseSkylineServiceComponentViewModel.ServiceDescriptorFileName), _progressDialogs,
                        new SkylineServiceConfigurationManager(service.Name, service.Name, _connection), _notifier,
                        new SqlDatabaseConnectionTester(SqlDatabaseConfigurationFactory.CreateSqlDatabaseConfiguration()), new ServiceDescriptorFileManager());
                case "NoSqlDatabase":
                    return new NoSqlDatabaseSkylineServiceComponentViewModel(service,
                        new UserAccountViewModel(service.Name, NoSqlDatabaseSkylineServiceComponentViewModel.ServiceDescriptorFileName), _progressDialogs,
                        new SkylineServiceConfigurationManager(service.Name, service.Name, _connection), _notifier,
                        new SqlDatabaseConnectionTester(NoSqlDatabaseConfigurationFactory.CreateNoSqlDatabaseConfiguration()));
                case "FileIngestion":
                    return new FileIngestionSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "FileMoving":
                    return new FileMovingSkylineServiceComponentViewModel(service, _notifier);
                case "NotebookExecution":
                    return new NotebookExecutionSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "Smtp":
                    return new SmtpSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "SystemsManagement":
                    return new SystemsManagementSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "TestMonitor":
                    return new TestMonitorSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "UserServices":
                    return new UserServicesSkylineServiceComponentViewModel(service, _connection, _notifier);
                default:
                    return new GenericSkylineServiceComponentViewModel(service);
            }
        }

        private async Task RefreshServicesAsync(CancellationToken token)
        {
            await WaitForRunningAsync(token).ConfigureAwait(true);
            RunningStatus = LocalizedStrings.Loading;
            await _connection.ConnectAsync(token).ConfigureAwait(true);
            var response = await _connection.PublishSynchronousMessageAsync(new ServiceManagerGetServicesRequest(),
                message => message.ToServiceManagerGetServicesResponse(), token).ConfigureAwait(true);
            foreach (var description in response.Services)
            {
                if (!Services.TryGetValue(description.Name, out var component))
                {
                    component = CreateComponent(new SkylineService(description.Name, description.DisplayName ?? description.Name, description.Group));
                    Services.Add(description.Name, component);
                }
                component.Version = description.Version;
                component.LaunchTime = description.LaunchTime;
                component.ServiceState = description.State;
                if (component.IsRunning)
                {
                    NotRunningServices.Remove(description.Name);
                }
                else
                {
                    NotRunningServices[description.Name] = component;
                }

                // An issue is found again from the new state.
                if (_serviceIssues.TryGetValue(description.Name, out var issue))
                {
                    issue?.Dispose();
                }
                _serviceIssues[description.Name] = await component.DetectIssueAsync(_troubleshooting).ConfigureAwait(true);
            }
            OnPropertyChanged(nameof(HasNotRunningServices));
            RunningState = NotRunningServices.Count == 0 ? ComponentState.Good : ComponentState.Bad;
            RunningStatus = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.RunningServiceCount, Services.Count - NotRunningServices.Count, Services.Count);
        }
    }
}
