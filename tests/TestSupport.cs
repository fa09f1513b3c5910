using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using Xunit;

// The tests share the process environment (SKYLINE_ROOT), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerConfigurator.Tests
{
    /// <summary>
    /// A temporary folder that the stand-ins take as the server's root while the test runs.
    /// </summary>
    internal sealed class SkylineRoot : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable(SkylinePathConstants.RootVariable);

        public SkylineRoot()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "skyline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable(SkylinePathConstants.RootVariable, Path);
        }

        public string Path { get; }

        public string WriteFile(string relativePath, string content)
        {
            var path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public string ReadFile(string relativePath) => File.ReadAllText(System.IO.Path.Combine(Path, relativePath));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SkylinePathConstants.RootVariable, _previous);
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// Records what components report to the main screen.
    /// </summary>
    internal sealed class RecordingNotifier : IApplicationNotifier
    {
        public List<IComponentViewModel> Changed { get; } = new List<IComponentViewModel>();
        public List<IDescriptiveHandle> ApplyIssues { get; } = new List<IDescriptiveHandle>();
        public List<string> BusyTexts { get; } = new List<string>();
        public List<IComponentViewModel> Attention { get; } = new List<IComponentViewModel>();

        public bool IsBusy => false;

        public IDescriptiveHandle BeginBusySession(string description)
        {
            BusyTexts.Add(description);
            return new Handle(description);
        }

        public IDescriptiveHandle CreateApplyIssue(IComponentViewModel owner, string description)
        {
            var issue = new Handle(description);
            ApplyIssues.Add(issue);
            return issue;
        }

        public void NotifyComponentChanged(IComponentViewModel component) => Changed.Add(component);

        public void RequestAttention(IComponentViewModel component) => Attention.Add(component);

        public sealed class Handle : IDescriptiveHandle
        {
            public Handle(string description) => Description = description;
            public string Description { get; set; }
            public bool IsClosed { get; private set; }
            public void Dispose() => IsClosed = true;
        }
    }

    /// <summary>
    /// Records the restarts and callbacks that components schedule.
    /// </summary>
    internal sealed class RecordingScheduler : IRestartScheduler
    {
        public RestartRequests Requests { get; private set; }
        public List<string> ServiceRestarts { get; } = new List<string>();
        public List<Func<Task>> Callbacks { get; } = new List<Func<Task>>();

        public void ScheduleAllServiceRestart() => Requests |= RestartRequests.All;
        public void ScheduleServiceRestarts(RestartRequests requests) => Requests |= requests;
        public void ScheduleSkylineServiceRestart(string serviceName) => ServiceRestarts.Add(serviceName);
        public void RegisterAfterStoppedCallback(Func<Task> callbackAsync) => Callbacks.Add(callbackAsync);
    }
}

namespace ServerConfigurator.Tests
{
    using System.Threading;
    using AsyncCommand;
    using GalaSoft.MvvmLight.Threading;
    using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
    using NationalInstruments.Skyline.ServerConfigurator.ViewModels;

    /// <summary>
    /// A Windows service whose status the test sets; control requests are recorded and reach the
    /// status they ask for.
    /// </summary>
    internal sealed class FakeWindowsService : IWindowsService
    {
        public FakeWindowsService(WindowsServiceStatus status)
        {
            // Status changes are handed to the UI thread, which is the test's thread here.
            DispatcherHelper.Reset();
            DispatcherHelper.Initialize();
            Status = status;
        }

        public List<ServiceControlModes> Controls { get; } = new List<ServiceControlModes>();
        public string DisplayName => "Service Manager";
        public string Name => "ServiceManager";
        public WindowsServiceStatus Status { get; private set; }

        public event EventHandler StatusChanged;

        public Task ControlAsync(ServiceControlModes modes, CancellationToken token)
        {
            Controls.Add(modes);
            SetStatus(modes.HasFlag(ServiceControlModes.Start) ? WindowsServiceStatus.Running : WindowsServiceStatus.Stopped);
            return Task.CompletedTask;
        }

        public void RefreshState()
        {
        }

        public void SetStatus(WindowsServiceStatus status)
        {
            Status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
        }
    }

    internal static class Descriptors
    {
        /// <summary>
        /// Runs the service as an account that Mono cannot look up, so the database path's access
        /// rules, which Mono cannot read, are not checked.
        /// </summary>
        public const string UnresolvedAccount = "\"UserAccount\": { \"UserAccountType\": \"SpecificUserAccount\", \"UserAccountName\": \"svc-data\", \"UserAccountPassword\": \"secret\" }";
    }

    internal sealed class PromptView : ITroubleshootingView
    {
        public string ReportPath { get; set; }
        public string ShowGenerateReportPrompt() => ReportPath;
    }

    /// <summary>
    /// The service manager and troubleshooting components joined as the main view model joins
    /// them, over a fake service manager Windows service.
    /// </summary>
    internal sealed class Components
    {
        public Components(WindowsServiceStatus serviceManagerStatus = WindowsServiceStatus.Running)
        {
            Troubleshooting = new TroubleshootingComponentViewModel(Notifier, View);
            WindowsService = new FakeWindowsService(serviceManagerStatus);
            ServiceManager = new ServiceManagerComponentViewModel(WindowsService, new MessageBusConnection(), Notifier, Troubleshooting);
        }

        public RecordingNotifier Notifier { get; } = new RecordingNotifier();
        public PromptView View { get; } = new PromptView();
        public TroubleshootingComponentViewModel Troubleshooting { get; }
        public FakeWindowsService WindowsService { get; }
        public ServiceManagerComponentViewModel ServiceManager { get; }

        public async Task<T> LoadServiceAsync<T>(string name)
        {
            await ServiceManager.LoadServicesAsync(CancellationToken.None);
            var component = ServiceManager.Services[name];
            await component.ShowComponentAsync(CancellationToken.None);
            return (T)component;
        }
    }

    internal static class CommandExtensions
    {
        /// <summary>
        /// Runs the command to its end. WPF's CommandManager, which the command asks to query its
        /// state again once the run has started, is not on Mono; the run goes on regardless.
        /// </summary>
        public static async Task RunAsync(this IAsyncCommand command, object parameter = null)
        {
            try
            {
                await ((AsyncRelayCommandBase)command).ExecuteAsync(parameter);
            }
            catch (FileNotFoundException e) when (e.Message.Contains("PresentationCore"))
            {
            }
            await command.Execution.TaskCompleted;
        }
    }
}
