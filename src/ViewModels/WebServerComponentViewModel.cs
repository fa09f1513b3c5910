/*
 * Presents the web server's Windows service as a configurator component, combining service state
 * from the base class with configuration state from one WebServerConfiguration kept for the view
 * model's lifetime. The private constructor picks a real or placeholder service from that
 * configuration before the base class is built, then reads the initial state. ShowComponentAsync
 * calls CheckStatusAsync in an endless loop until its token is cancelled. When the service reports
 * Disabled, CheckStatusAsync and ReportServiceStatusAsync refresh server state to tell a
 * configured but disabled server from an unconfigured one, while ControlAsync and
 * LaunchConfiguration act on the service and report through the notifier and view services.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using GalaSoft.MvvmLight.Command;

using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents the current status of the Web Server.
    /// </summary>
    public sealed class WebServerComponentViewModel : WindowsServiceComponentViewModel, IWebServerComponentViewModel
    {
        /// <summary>
        /// Used both as the base component name when the configuration gives no service name and as
        /// the name of the placeholder service when nothing is installed.
        /// </summary>
        private const string FallbackServiceName = "NIWebServer";
        /// <summary>
        /// Milliseconds between status checks in ShowComponentAsync, so the status refreshes every
        /// 10 seconds.
        /// </summary>
        private const int StatusPollingDelay = 10000;

        private readonly WebServerConfiguration _config;
        private readonly IApplicationNotifier _notifier;
        private readonly IViewServices _view;
        /// <summary>
        /// True once a refresh of server state has succeeded while the service was disabled; reset
        /// as soon as the service reports any other status, so the next disabled spell starts from
        /// CheckingConfiguration again.
        /// </summary>
        private bool _configRefreshed;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServerComponentViewModel"/> class.
        /// </summary>
        /// <param name="notifier">The notifier object that can be used to publish status
        /// messages to the entire application.</param>
        /// <param name="view">View services.</param>
        public WebServerComponentViewModel(IApplicationNotifier notifier, IViewServices view)
            : this(new WebServerConfiguration(), notifier, view)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServerComponentViewModel"/> class.
        /// </summary>
        /// <param name="config">The web server configuration object.</param>
        /// <param name="notifier">The notifier object that can be used to publish status
        /// messages to the entire application.</param>
        /// <param name="view">View services.</param>
        private WebServerComponentViewModel(WebServerConfiguration config, IApplicationNotifier notifier, IViewServices view)
            : base(config.ServiceName ?? FallbackServiceName, CreateWindowsService(config), null)
        {
            this._config = config;
            this._notifier = notifier;
            this._view = view;
            if (this._config.IsInstalled)
            {
                try
                {
                    // If RefreshState throws InvalidOperationException, IsInstalled keeps its
                    // default false and the status is not set to Connecting.
                    this.RefreshState();
                    this.IsInstalled = true;
                    this.RunningStatus = LocalizedStrings.Connecting;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                    // We only catch these at this point because the status of the installed service may show that its disabled since the server configuration has not run
                    this.IsInstalled = true;
                }
            }

            this.LaunchConfigurationCommand = new RelayCommand(this.LaunchConfiguration);
        }

        /// <summary>
        /// Static because it runs as a base constructor argument, before any instance field is
        /// assigned.
        /// </summary>
        private static IWindowsService CreateWindowsService(WebServerConfiguration config)
        {
            if (config.IsInstalled)
            {
                return new WindowsService(config.ServiceName);
            }

            return new MissingWindowsService(FallbackServiceName);
        }

        /// <inheritdoc/>
        public bool IsInstalled { get; }

        /// <summary>
        /// Gets the command object associated with launching the web server configuration utility.
        /// </summary>
        public ICommand LaunchConfigurationCommand { get; }

        /// <inheritdoc/>
        public async Task ControlAsync(ServiceControlModes modes, CancellationToken token)
        {
            using (this._notifier.BeginBusySession(FormatControlServiceBusyText(modes)))
            {
                // The control task is started first and polled below, so service state keeps
                // updating in the UI while the start or stop is still running.
                var controlTask = this._config.ControlAsync(modes, true, token);
                while (!controlTask.IsCompleted)
                {
                    this.RefreshState();
                    // Waits for whichever ends first, the control task or the inherited polling
                    // delay; cancelling the token ends the delay early and makes Task.Delay throw.
                    // ConfigureAwait(true) resumes on the captured context, where the property
                    // changes raised by RefreshState are delivered.
                    await Task.WhenAny(controlTask, Task.Delay(PollingDelay, token)).ConfigureAwait(true);
                }

                // Awaiting the finished task rethrows any failure from the control operation; the
                // busy session is still disposed by the using block.
                await controlTask.ConfigureAwait(true);
                this.RefreshState();
            }
        }

        /// <inheritdoc/>
        public async Task CheckStatusAsync(CancellationToken token)
        {
            if (!this._config.IsInstalled)
            {
                return;
            }

            var serviceStatus = WindowsServiceStatus.Disabled;
            // These running values are set before RefreshState, so whatever RefreshState sets
            // afterwards takes priority.
            this.RunningState = ComponentState.Good;
            this.RunningStatus = LocalizedStrings.Running;
            try
            {
                serviceStatus = this.RefreshState();
            }
            catch (Win32Exception)
            {
            }
            catch (InvalidOperationException)
            {
                // A missing service keeps the Unavailable status that RefreshState set, and the
                // polling goes on.
                return;
            }

            // Wait for the status to be determined if the service is disabled to check if it is configured.
            if (serviceStatus == WindowsServiceStatus.Disabled)
            {
                // On the first disabled pass the configuration is unknown, so
                // CheckingConfiguration is shown; on later passes a cached not-configured result
                // is shown at once, before the slower refresh. A cached configured result leaves
                // the previous status in place until the refresh ends.
                if (!this._configRefreshed)
                {
                    this.State = ComponentState.None;
                    this.Status = LocalizedStrings.CheckingConfiguration;
                }
                else if (!this._config.IsConfigured)
                {
                    this.State = ComponentState.None;
                    this.Status = LocalizedStrings.NotConfigured;
                }

                try
                {
                   await this._config.RefreshServerStateAsync(token).ConfigureAwait(true);

                    this._configRefreshed = true;
                    if (this._config.IsConfigured)
                    {
                        this.State = ComponentState.Bad;
                        this.Status = LocalizedStrings.Disabled;

                        return;
                    }

                    this.State = ComponentState.None;
                    this.Status = LocalizedStrings.NotConfigured;
                }
                catch (InvalidOperationException)
                {
                    this.State = ComponentState.Bad;
                    this.Status = LocalizedStrings.Error;
                }
            }
            else
            {
                // Any status other than Disabled clears the cache so that a later disable is
                // checked again.
                this._configRefreshed = false;
            }
        }

        /// <inheritdoc />
        protected override async Task<string> ReportServiceStatusAsync(WindowsServiceStatus status, CancellationToken token)
        {
            if (status != WindowsServiceStatus.Disabled)
            {
                return await base.ReportServiceStatusAsync(status, token).ConfigureAwait(true);
            }

            // For example, a successful refresh of a configured server gives "Disabled -
            // configured", while a failed refresh with a last known unconfigured state gives
            // "Disabled - error getting configured status, last seen as not configured".
            string prefix;
            try
            {
                await this._config.RefreshServerStateAsync(token).ConfigureAwait(true);
                prefix = "Disabled - ";
            }
            catch (InvalidOperationException)
            {
                prefix = "Disabled - error getting configured status, last seen as ";
            }

            return prefix + (this._config.IsConfigured ? "configured" : "not configured");
        }

        /// <inheritdoc />
        public override async Task ShowComponentAsync(CancellationToken token)
        {
            if (!this._config.IsInstalled)
            {
                return;
            }

            // Runs until the token is cancelled, which surfaces as an exception from Task.Delay or
            // from CheckStatusAsync; there is no other exit.
            while (true)
            {
                await this.CheckStatusAsync(token).ConfigureAwait(true);

                await Task.Delay(StatusPollingDelay, token).ConfigureAwait(true);
            }
        }

        [SuppressMessage(
            "Globalization",
            "CA1305:Specify IFormatProvider",
            Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void LaunchConfiguration()
        {
            // Only the three exception types below are turned into an error dialog; any other
            // exception propagates to the command's caller.
            string message;
            try
            {
                this._config.LaunchConfigurationUtility();
                return;
            }
            catch (FileNotFoundException ex)
            {
                message = ex.Message;
            }
            catch (InvalidOperationException ex)
            {
                message = ex.Message;
            }
            catch (Win32Exception ex)
            {
                message = ex.Message;
            }

            // The message of the caught exception is inserted into the localized error template.
            this._view.ShowError(
                LocalizedStrings.LaunchWebServerConfiguration,
                string.Format(LocalizedStrings.UnableToLaunchWebServerConfigurationError, message));
        }

        /// <inheritdoc />
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            return Task.FromException(new NotImplementedException());
        }

        /// <inheritdoc />
        public override void RevertChanges()
        {
            throw new NotImplementedException();
        }
    }
}
