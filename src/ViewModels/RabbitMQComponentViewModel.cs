/*
 * Lets the configurator manage the RabbitMQ Windows service. It keeps an editable list of
 * certificate subject alternative names, connects to the message bus, and starts or stops the
 * service. Names are read from tls_configuration.json in the certificates directory the first time
 * the component is shown and are edited through CertificateNames. On apply they are written back,
 * then the certificate is verified and a restart of all services is scheduled. Connection attempts
 * share one retry loop that reports through RunningState and RunningStatus, raises a single
 * troubleshooting issue while the bus stays unreachable, and withdraws it once a connection
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// ViewModel for RabbitMQ component of the service configurator.
    /// </summary>
    public sealed class RabbitMQComponentViewModel : WindowsServiceComponentViewModel, IRabbitMQComponentViewModel
    {
        /// <summary>
        /// Limit on retrying the bus connection after ControlAsync starts the service; once it
        /// passes, ConnectMessageBusAsync throws TimeoutException.
        /// </summary>
        private static readonly TimeSpan MaxWaitAfterRestart = TimeSpan.FromMinutes(2);
        private static readonly string CertificatesDirectory = Path.Combine(
            SkylinePathConstants.BaseConfigurationDirectory,
            "Certificates");
        /// <summary>
        /// Only the first connect attempt in ConnectMessageBusAsync uses this; every later retry
        /// passes zero.
        /// </summary>
        private const int ConnectTimeout = 10000; // 10 seconds
        private const string CertificateConfigurationFile = "tls_configuration.json";
        private const string VerifyCertificateArgument = "--verify-certificate";

        /// <summary>
        /// Set once the TLS names have been read. While it is false, edits to CertificateNames
        /// raise no change notification, so loading and clearing the list are not reported as user
        /// changes.
        /// </summary>
        private bool _configurationLoaded;
        /// <summary>
        /// Handle to the open not-connected issue, or null when none is raised, so at most one
        /// issue exists per outage.
        /// </summary>
        private IDescriptiveHandle _notConnectedIssue;
        private readonly RabbitMQConfig _config;
        private readonly IMessageBusConnection _connection;
        private readonly IApplicationNotifier _notifier;
        private readonly ITroubleshootingComponentViewModel _troubleshooting;

        /// <summary>
        /// Creates an instance of the RabbitMQComponentViewModel class.
        /// </summary>
        public RabbitMQComponentViewModel(IMessageBusConnection connection, IApplicationNotifier notifier, ITroubleshootingComponentViewModel troubleshooting) : this(new RabbitMQConfig(), connection, notifier, troubleshooting)
        {
        }

        private RabbitMQComponentViewModel(RabbitMQConfig config, IMessageBusConnection connection, IApplicationNotifier notifier, ITroubleshootingComponentViewModel troubleshooting) : base(config.ServiceName, new WindowsService(config.ServiceName), troubleshooting)
        {
            // Structural changes and edits to an existing item's value both reach the same
            // handler.
            CertificateNames = new GrowableObservableCollection();
            CertificateNames.CollectionChanged += CertificateNamesChanged;
            CertificateNames.ItemValueChanged += CertificateNamesChanged;

            _config = config;
            _connection = connection;
            _notifier = notifier;
            _troubleshooting = troubleshooting;
        }

        /// <summary>
        /// Gets a collection of certificate names.
        /// </summary>
        public GrowableObservableCollection CertificateNames { get; }

        /// <summary>
        /// Applies changes after the settings are written to the config file.
        /// </summary>
        /// <param name="restartScheduler">Restart scheduler.</param>
        /// <returns>Task.</returns>
        public override async Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Blank or whitespace-only entries are dropped, so the names "a", " " and "b" write a
            // list of two.
            var tlsConfiguration = new TlsConfiguration() { SubjectAltNames = new List<string>(CertificateNames.Values().Where(v => !string.IsNullOrWhiteSpace(v))) };
            var configFilePath = Path.Combine(CertificatesDirectory, CertificateConfigurationFile);
            // The order is write, then verify, then schedule the restart; an exception from either
            // await skips the restart.
            await _config.WriteTlsConfigurationAsync(tlsConfiguration, configFilePath).ConfigureAwait(true);
            await VerifyCertificateAsync().ConfigureAwait(true);
            restartScheduler.ScheduleAllServiceRestart();
        }

        /// <summary>
        /// Method to connect to RabbitMQ Message Bus Connection.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task ConnectAsync(CancellationToken token)
        {
            // Because the wait below is infinite, this call returns only once connected, or throws
            // when the token is cancelled.
            await WaitForRunningAsync(token).ConfigureAwait(true);
            try
            {
                RunningStatus = LocalizedStrings.Connecting;
                await ConnectMessageBusAsync(Timeout.InfiniteTimeSpan, token).ConfigureAwait(true);
            }
            catch
            {
                // Any failure, including cancellation, marks the component bad before the
                // exception is rethrown.
                RunningState = ComponentState.Bad;
                RunningStatus = LocalizedStrings.Error;
                throw;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private async Task ConnectMessageBusAsync(TimeSpan maxWait, CancellationToken token)
        {
            DateTime startTime = DateTime.UtcNow;
            var timeout = ConnectTimeout;
            // Remembered so the troubleshooting flag can be restored after a raised issue is
            // withdrawn.
            var checkingForIssues = _troubleshooting.IsCheckingForIssues;
            while (!_connection.IsConnected)
            {
                try
                {
                    await _connection.ConnectAsync(timeout, token).ConfigureAwait(true);
                }
                catch (SkylineException)
                {
                    var timedOut = false;
                    var wantsTimeoutException = false;
                    // An infinite maxWait counts every failure as timed out, so the status shows
                    // the failure at once, but it never throws. A finite maxWait stays quiet until
                    // the elapsed time exceeds it, then reports and throws. With two minutes, a
                    // failure at 30 s just retries, while one at 125 s throws.
                    if (maxWait == Timeout.InfiniteTimeSpan)
                    {
                        timedOut = true;
                    }
                    else if (DateTime.UtcNow - startTime > maxWait)
                    {
                        timedOut = true;
                        wantsTimeoutException = true;
                    }

                    if (timedOut)
                    {
                        RunningState = ComponentState.Bad;
                        RunningStatus = LocalizedStrings.UnableToConnect;
                        // The issue is created only once across retries, and issue checking is
                        // switched off while it stands.
                        if (_notConnectedIssue == null)
                        {
                            _notConnectedIssue = _troubleshooting.CreateDetectedIssue(this, string.Format(LocalizedStrings.UnableToConnectToServiceError, DisplayName));
                            _troubleshooting.IsCheckingForIssues = false;
                        }
                    }
                    if (wantsTimeoutException)
                    {
                        throw new System.TimeoutException();
                    }

                    // Task.Delay throws when the token is cancelled, which ends the otherwise
                    // endless loop.
                    await Task.Delay(PollingDelay, token).ConfigureAwait(true);
                    // Retries after the first failure use a zero timeout.
                    timeout = 0;
                    continue;
                }
            }
            // Reaching here means the connection succeeded, so any raised issue is withdrawn and
            // the checking flag returns to its value at entry.
            if (_notConnectedIssue != null)
            {
                _notConnectedIssue.Dispose();
                _notConnectedIssue = null;
                _troubleshooting.IsCheckingForIssues = checkingForIssues;
            }
            RunningState = ComponentState.Good;
            RunningStatus = LocalizedStrings.Connected;
        }

        /// <summary>
        /// Controls the service.
        /// </summary>
        /// <param name="modes">Service control modes.</param>
        /// <param name="token">Token.</param>
        /// <returns>Task.</returns>
        public async Task ControlAsync(ServiceControlModes modes, CancellationToken token)
        {
            RunningState = ComponentState.None;
            RunningStatus = LocalizedStrings.Loading;
            using (_notifier.BeginBusySession(FormatControlServiceBusyText(modes)))
            {
                // The connection is dropped before the service is controlled, so a later Start
                // goes through the retry loop again.
                _connection.Disconnect();
                await ControlServiceAsync(modes, token).ConfigureAwait(true);
                // Only modes that include Start reconnect; a stop-only request leaves the bus
                // disconnected. The reconnect is bounded by MaxWaitAfterRestart, and its
                // TimeoutException leaves after the busy session is disposed.
                if (modes.HasFlag(ServiceControlModes.Start))
                {
                    await ConnectMessageBusAsync(MaxWaitAfterRestart, token).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Reverts changes using the values loaded from the config file.
        /// </summary>
        public override void RevertChanges()
        {
            // Clearing the flag first keeps Clear from raising a change notification and makes the
            // next ShowComponentAsync read the file again.
            _configurationLoaded = false;
            CertificateNames.Clear();
        }

        /// <summary>
        /// Shows component.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <returns>Task.</returns>
        public override Task ShowComponentAsync(CancellationToken token)
        {
            // Loads only once until RevertChanges resets the flag, so repeated shows do not append
            // the same names again.
            if (_configurationLoaded)
            {
                return Task.CompletedTask;
            }
            try
            {
                TlsConfiguration config = _config.ReadTlsConfiguration(Path.Combine(CertificatesDirectory, CertificateConfigurationFile));
                // A null result or a missing list leaves the collection unchanged.
                if (config?.SubjectAltNames != null)
                {
                    foreach (var certificate in config.SubjectAltNames)
                    {
                        CertificateNames.Add(certificate);
                    }
                }
            }
            catch (ArgumentException) { }
            catch (IOException) { }
            catch (JsonException) { }
            catch (NotSupportedException) { }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            // Set even after a swallowed read error, so a missing or malformed file still leaves
            // the component loaded, and the next apply writes whatever the list then holds.
            _configurationLoaded = true;
            return Task.CompletedTask;
        }

        private void CertificateNamesChanged(object sender, EventArgs e)
        {
            // Suppresses notifications raised while the file contents are being loaded or cleared.
            if (_configurationLoaded)
            {
                _notifier.NotifyComponentChanged(this);
            }
        }

        private async Task VerifyCertificateAsync()
        {
            using (_notifier.BeginBusySession(LocalizedStrings.VerifyingCertificate))
            {
                // Runs RunRabbitMQConfigAsync with the verify argument; passing
                // CancellationToken.None means this step cannot be cancelled by the caller.
                await _config.RunRabbitMQConfigAsync(VerifyCertificateArgument, CancellationToken.None).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Dispose of the object.
        /// </summary>
        /// <param name="disposing">indicates if the object should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Withdraws a not-connected issue that is still open when the component is
                // disposed.
                _notConnectedIssue?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
