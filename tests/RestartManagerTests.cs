using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class RestartManagerTests
    {
        private readonly List<string> _log = new List<string>();

        [Fact]
        public async Task Restart_of_all_stops_web_server_and_service_manager_then_bus_runs_callbacks_and_starts_again()
        {
            var manager = CreateManager(webServerInstalled: true);
            manager.ScheduleAllServiceRestart();
            manager.RegisterAfterStoppedCallback(() => { _log.Add("callback"); return Task.CompletedTask; });

            await manager.PerformScheduledRestartsAsync();

            // The web server and the service manager are controlled together, in either order.
            Assert.Equal(new[] { "service manager StopOrTerminate", "web server StopOrTerminate" }, _log.Take(2).OrderBy(entry => entry));
            Assert.Equal(new[] { "bus StopOrTerminate", "callback", "bus Start" }, _log.Skip(2).Take(3));
            Assert.Equal(new[] { "service manager Start", "web server Start" }, _log.Skip(5).OrderBy(entry => entry));
        }

        [Fact]
        public async Task A_failing_callback_stops_the_others_and_is_thrown_after_the_services_start()
        {
            var manager = CreateManager(webServerInstalled: false);
            manager.ScheduleSkylineServiceRestart("SqlDatabase");
            manager.RegisterAfterStoppedCallback(() => throw new InvalidOperationException("failed"));
            manager.RegisterAfterStoppedCallback(() => { _log.Add("second callback"); return Task.CompletedTask; });

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.PerformScheduledRestartsAsync());

            Assert.Equal("failed", error.Message);
            // Neither the web server, not installed, nor the bus, not requested, is touched.
            Assert.Equal(new[] { "service manager StopOrTerminate", "service manager Start" }, _log);

            // A bus that times out on start, as on upgrades, does not hide the callback's failure.
            _log.Clear();
            manager = CreateManager(webServerInstalled: false, busStartTimesOut: true);
            manager.ScheduleAllServiceRestart();
            manager.RegisterAfterStoppedCallback(() => throw new InvalidOperationException("failed"));

            error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.PerformScheduledRestartsAsync());

            Assert.Equal("failed", error.Message);
            Assert.Equal("service manager Start", _log.Last());
        }

        [Fact]
        public async Task Reset_drops_scheduled_restarts_and_callbacks()
        {
            var manager = CreateManager(webServerInstalled: true);
            manager.ScheduleAllServiceRestart();
            manager.RegisterAfterStoppedCallback(() => { _log.Add("callback"); return Task.CompletedTask; });

            manager.ResetScheduledRestarts();
            await manager.PerformScheduledRestartsAsync();

            Assert.Empty(_log);
        }

        private RestartManager CreateManager(bool webServerInstalled, bool busStartTimesOut = false) =>
            new RestartManager(new Bus(_log, busStartTimesOut), new ServiceManager(_log), new WebServer(_log, webServerInstalled), new RecordingNotifier());

        private sealed class Bus : IRabbitMQComponentViewModel
        {
            private readonly List<string> _log;
            private readonly bool _startTimesOut;
            public Bus(List<string> log, bool startTimesOut)
            {
                _log = log;
                _startTimesOut = startTimesOut;
            }
            public GrowableObservableCollection CertificateNames => null;
            public Task ControlAsync(ServiceControlModes modes, CancellationToken token)
            {
                _log.Add("bus " + modes);
                return _startTimesOut && modes == ServiceControlModes.Start ? Task.FromException(new TimeoutException()) : Task.CompletedTask;
            }
        }

        private sealed class WebServer : IWebServerComponentViewModel
        {
            private readonly List<string> _log;
            public WebServer(List<string> log, bool installed)
            {
                _log = log;
                IsInstalled = installed;
            }
            public bool IsInstalled { get; }
            public ICommand LaunchConfigurationCommand => null;
            public Task ControlAsync(ServiceControlModes modes, CancellationToken token)
            {
                _log.Add("web server " + modes);
                return Task.CompletedTask;
            }
        }

        private sealed class ServiceManager : IServiceManagerComponentViewModel
        {
            private readonly List<string> _log;
            public ServiceManager(List<string> log) => _log = log;
            public string ForceRestartTooltip => null;
            public bool HasNotRunningServices => false;
            public ObservableSortedList<string, ISkylineServiceComponentViewModel> NotRunningServices => null;
            public AsyncCommand.IAsyncCommand RestartAsyncCommand => null;
            public string RestartTooltip => null;
            public ObservableSortedList<string, ISkylineServiceComponentViewModel> Services => null;
            public Task ControlAsync(ServiceControlModes modes, bool skipConnect, CancellationToken token)
            {
                _log.Add("service manager " + modes);
                return Task.CompletedTask;
            }
            public Task ApplyChangesAsync(IRestartScheduler restartScheduler) => Task.CompletedTask;
            public void RevertChanges()
            {
            }
            public Task ShowComponentAsync(CancellationToken token) => Task.CompletedTask;
        }
    }
}
