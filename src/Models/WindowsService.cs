using System;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A Windows service of the host, controlled through the service control manager.
    /// </summary>
    public sealed class WindowsService : IWindowsService
    {
        private const int PollingDelay = 250;
        private static readonly TimeSpan StopTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);

        private readonly ServiceController _controller;
        private WindowsServiceStatus _status;

        public WindowsService(string serviceName)
        {
            Name = serviceName;
            _controller = new ServiceController(serviceName);
        }

        /// <summary>
        /// Throws InvalidOperationException when the service is not installed.
        /// </summary>
        public string DisplayName => _controller.DisplayName;

        public string Name { get; }

        public WindowsServiceStatus Status => _status;

        /// <summary>
        /// Raised when RefreshState or ControlAsync sees a new status, on the thread that saw it.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Stop asks the service to stop; with Terminate as well, a service that does not stop in
        /// time is terminated, and Terminate alone terminates it at once. Start starts it after.
        /// </summary>
        public async Task ControlAsync(ServiceControlModes modes, CancellationToken token)
        {
            RefreshState();
            if (_status != WindowsServiceStatus.Stopped && modes.HasFlag(ServiceControlModes.Stop))
            {
                if (_status != WindowsServiceStatus.Stopping)
                {
                    _controller.Stop();
                }
                if (!await WaitForStatusAsync(WindowsServiceStatus.Stopped, StopTimeout, token).ConfigureAwait(false))
                {
                    if (!modes.HasFlag(ServiceControlModes.Terminate))
                    {
                        throw new System.TimeoutException();
                    }
                    Terminate();
                }
            }
            else if (_status != WindowsServiceStatus.Stopped && modes.HasFlag(ServiceControlModes.Terminate))
            {
                Terminate();
            }

            if (modes.HasFlag(ServiceControlModes.Start))
            {
                if (_status == WindowsServiceStatus.Stopping)
                {
                    await WaitForStatusAsync(WindowsServiceStatus.Stopped, StopTimeout, token).ConfigureAwait(false);
                }
                if (_status != WindowsServiceStatus.Starting && _status != WindowsServiceStatus.Running)
                {
                    _controller.Start();
                }
                if (!await WaitForStatusAsync(WindowsServiceStatus.Running, StartTimeout, token).ConfigureAwait(false))
                {
                    throw new System.TimeoutException();
                }
            }
        }

        public void RefreshState()
        {
            _controller.Refresh();
            WindowsServiceStatus status;
            if (_controller.StartType == ServiceStartMode.Disabled)
            {
                status = WindowsServiceStatus.Disabled;
            }
            else
            {
                switch (_controller.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        status = WindowsServiceStatus.Stopped;
                        break;
                    case ServiceControllerStatus.StopPending:
                        status = WindowsServiceStatus.Stopping;
                        break;
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.ContinuePending:
                        status = WindowsServiceStatus.Starting;
                        break;
                    case ServiceControllerStatus.Running:
                        status = WindowsServiceStatus.Running;
                        break;
                    default:
                        status = WindowsServiceStatus.Unknown;
                        break;
                }
            }

            if (status != _status)
            {
                _status = status;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            _controller.Dispose();
        }

        private async Task<bool> WaitForStatusAsync(WindowsServiceStatus status, TimeSpan timeout, CancellationToken token)
        {
            var deadline = DateTime.UtcNow + timeout;
            RefreshState();
            while (_status != status)
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                await Task.Delay(PollingDelay, token).ConfigureAwait(false);
                RefreshState();
            }
            return true;
        }

        /// <summary>
        /// Ends the service's process, found through WMI by the service name.
        /// </summary>
        private void Terminate()
        {
            using (var service = new ManagementObject("Win32_Service.Name='" + Name + "'"))
            {
                var processId = Convert.ToInt32(service["ProcessId"], System.Globalization.CultureInfo.InvariantCulture);
                if (processId != 0)
                {
                    using (var process = System.Diagnostics.Process.GetProcessById(processId))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
            RefreshState();
        }
    }
}
