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

        public void RequestAttention(IComponentViewModel component)
        {
        }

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
