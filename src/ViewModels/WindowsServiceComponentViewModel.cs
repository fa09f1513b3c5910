/*
 * A base view model that mirrors a Windows service wrapper's status into the component's State and
 * Status, opens or clears a troubleshooting issue when the service is not running, and starts,
 * stops or restarts it. Subclasses supply their own running state and text through RunningState
 * and RunningStatus, which are held aside and shown only while the service reports Running. Status
 * changes arrive through StatusChanged and are applied on the UI thread. ControlServiceAsync sets
 * _isControlling and _explicitlyStopped, which keep UpdateIssueFromStatus from reporting a problem
 * during a control operation or after a stop requested here.
 */
using GalaSoft.MvvmLight.Threading;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public abstract class WindowsServiceComponentViewModel : ComponentViewModel, ISystemReportSource
    {
        protected const int PollingDelay = 1000;

        private readonly IWindowsService _service;
        private readonly ITroubleshootingComponentViewModel _troubleshooting;
        /// <summary>
        /// Set when the requested modes lack Start, and kept until the next control call.
        /// </summary>
        private bool _explicitlyStopped;
        private bool _isControlling;
        private ComponentState _runningState;
        private string _runningStatus;
        private IDescriptiveHandle _serviceStatusIssue;

        protected WindowsServiceComponentViewModel(string name, IWindowsService service, ITroubleshootingComponentViewModel troubleshooting)
            : base(name, true)
        {
            _runningStatus = LocalizedStrings.Running;
            _service = service;
            // Subscribed before DisplayName is read, so status events are handled even if reading
            // the name fails below.
            _service.StatusChanged += ServiceStatusChanged;
            _troubleshooting = troubleshooting;

            try
            {
                // Reading the name can throw InvalidOperationException or Win32Exception; both are
                // swallowed so construction continues, leaving DisplayName as the base class set
                // it.
                DisplayName = _service.DisplayName;
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string ForceRestartTooltip => string.Format(LocalizedStrings.ForceRestartServiceTooltip, DisplayName);

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string RestartTooltip => string.Format(LocalizedStrings.RestartServiceTooltip, DisplayName);

        protected ComponentState RunningState
        {
            get
            {
                return _runningState;
            }

            set
            {
                // The value is always stored, but State changes only while the service reports
                // Running; otherwise ServiceStatusChanged applies the stored value when the status
                // next becomes Running.
                _runningState = value;

                if (_service.Status == WindowsServiceStatus.Running)
                {
                    State = value;
                }
            }
        }

        protected string RunningStatus
        {
            get
            {
                return _runningStatus;
            }

            set
            {
                _runningStatus = value;

                if (_service.Status == WindowsServiceStatus.Running)
                {
                    Status = value;
                }
            }
        }

        public virtual async Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            if (report.Contents.HasFlag(SystemReportContents.ServiceStatus))
            {
                try
                {
                    // RefreshState rethrows after marking the component Bad, so its failures land
                    // in the catch blocks below.
                    RefreshState();
                    report.AddServiceStatus(_service, await ReportServiceStatusAsync(_service.Status, token).ConfigureAwait(true));
                }
                catch (InvalidOperationException)
                {
                    // InvalidOperationException is reported as not installed, and Win32Exception
                    // as an error with the last cached status; any other exception propagates to
                    // the caller.
                    report.AddServiceStatus(_service, "Not installed");
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    report.AddServiceStatus(_service, "Error, last seen as " + _service.Status.ToString());
                }
            }
        }

        protected virtual Task<string> ReportServiceStatusAsync(WindowsServiceStatus status, CancellationToken token)
        {
            // The default report text is the enum name, for example "Running"; subclasses may
            // override it.
            return Task.FromResult(status.ToString());
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected WindowsServiceStatus RefreshState()
        {
            try
            {
                _service.RefreshState();
                return _service.Status;
            }
            catch (Exception e)
            {
                // Every failure marks the component Bad, shows Unavailable for
                // InvalidOperationException and Error otherwise, and opens or updates an issue
                // before rethrowing, so callers must handle the exception.
                State = ComponentState.Bad;
                Status = e is InvalidOperationException ? LocalizedStrings.Unavailable : LocalizedStrings.Error;
                CreateOrUpdateStatusIssue(string.Format(LocalizedStrings.ServiceUnavailableError, DisplayName));
                throw;
            }
        }

        protected async Task ControlServiceAsync(ServiceControlModes modes, CancellationToken token)
        {
            // A mode value of zero requests nothing and is rejected, as in
            // FormatControlServiceBusyText.
            if (modes == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(modes));
            }

            _isControlling = true;
            // A pure stop marks the service as stopped on purpose, so later Stopped statuses raise
            // no issue; a start or restart clears the mark.
            _explicitlyStopped = !modes.HasFlag(ServiceControlModes.Start);

            try
            {
                await _service.ControlAsync(modes, token).ConfigureAwait(true);
            }
            finally
            {
                // Runs even when the control call throws or is cancelled, so the flag is reset and
                // the issue reflects the final status.
                _isControlling = false;
                UpdateIssueFromStatus();
            }
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected string FormatControlServiceBusyText(ServiceControlModes modes)
        {
            if (modes == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(modes));
            }

            string busyFormatString;

            if (modes.HasFlag(ServiceControlModes.Start))
            {
                // Start alone gives the starting text, Start combined with any other flag gives
                // the restarting text, and any set without Start gives the stopping text.
                busyFormatString = modes == ServiceControlModes.Start ? LocalizedStrings.StartingServiceBusyText : LocalizedStrings.RestartingServiceBusyText;
            }
            else
            {
                busyFormatString = LocalizedStrings.StoppingServiceBusyText;
            }

            return string.Format(busyFormatString, DisplayName);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected virtual async Task WaitForRunningAsync(CancellationToken token)
        {
            // There is nothing to wait for when the cached status is already Running, so State and
            // Status are left untouched.
            if (_service.Status == WindowsServiceStatus.Running)
            {
                return;
            }

            // CR 529205: Freezes UI on startup if the system link cloud config plugin won't start
            bool? checkingForIssues = _troubleshooting?.IsCheckingForIssues;
            int iteration = 0;

            State = ComponentState.None;
            Status = LocalizedStrings.Loading;

            RefreshState();

            while (_service.Status != WindowsServiceStatus.Running)
            {
                // This fires once, on the tenth pass, about ten seconds after polling began; a
                // service still Starting then gets an issue, and issue checking is switched off.
                if (iteration == 10)
                {
                    if (_service.Status == WindowsServiceStatus.Starting)
                    {
                        // Issue indicator only
                        CreateOrUpdateStatusIssue(string.Format(LocalizedStrings.ServiceNotRunningError, DisplayName));
                    }

                    // CR 529205: Stop checking for issues while the service is still not running so the UI does not stay locked
                    if (_troubleshooting != null)
                    {
                        _troubleshooting.IsCheckingForIssues = false;
                    }
                }

                // Cancelling the token, or a RefreshState failure, ends the wait with an
                // exception.
                await Task.Delay(PollingDelay, token).ConfigureAwait(true);
                RefreshState();
                iteration++;
            }

            if (_troubleshooting != null)
            {
                // checkingForIssues was captured from the same readonly field, so it has a value
                // whenever this branch runs.
                _troubleshooting.IsCheckingForIssues = checkingForIssues.Value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the wrapped service and any open issue.
                _service.Dispose();
                _serviceStatusIssue?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void CreateOrUpdateStatusIssue(string description)
        {
            // Without a troubleshooting object the issue stays null, and each later call tries to
            // create it again.
            if (_serviceStatusIssue == null)
            {
                _serviceStatusIssue = _troubleshooting?.CreateDetectedIssue(this, description);
            }
            else
            {
                _serviceStatusIssue.Description = description;
            }
        }

        private void ServiceStatusChanged(object sender, EventArgs e)
        {
            // CheckBeginInvokeOnUI runs the body directly when already on the UI thread and
            // otherwise queues it there, so status events raised on other threads are handled
            // safely.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                switch (_service.Status)
                {
                    case WindowsServiceStatus.Unknown:
                        Status = LocalizedStrings.Loading;
                        break;
                    case WindowsServiceStatus.Stopped:
                        Status = LocalizedStrings.Stopped;
                        break;
                    case WindowsServiceStatus.Stopping:
                        Status = LocalizedStrings.Stopping;
                        break;
                    case WindowsServiceStatus.Starting:
                        Status = LocalizedStrings.Starting;
                        break;
                    case WindowsServiceStatus.Running:
                        Status = _runningStatus;
                        break;
                    case WindowsServiceStatus.Disabled:
                        Status = LocalizedStrings.Disabled;
                        break;
                    default:
                        Status = LocalizedStrings.Unknown;
                        break;
                }

                // Any status other than Running shows Bad, including a stop requested here; only
                // Running restores the subclass's stored state.
                State = _service.Status != WindowsServiceStatus.Running ? ComponentState.Bad : _runningState;
                UpdateIssueFromStatus();
            });
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void UpdateIssueFromStatus()
        {
            // Don't create/update issue while we are controlling or if the user explicitly stopped it
            if (_isControlling || _explicitlyStopped)
            {
                return;
            }

            // Starting counts as healthy here, so a service still starting clears the issue;
            // WaitForRunningAsync reopens it if startup takes too long.
            if (_service.Status == WindowsServiceStatus.Running || _service.Status == WindowsServiceStatus.Starting)
            {
                _serviceStatusIssue?.Dispose();
                // Cleared after disposal so the next problem creates a fresh issue instead of
                // updating a disposed one.
                _serviceStatusIssue = null;
            }
            else
            {
                CreateOrUpdateStatusIssue(string.Format(LocalizedStrings.ServiceNotRunningError, DisplayName));
            }
        }
    }
}
