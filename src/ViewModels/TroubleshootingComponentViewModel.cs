/*
 * Collects the troubleshooting issues that other components report and builds the support report
 * from a set of registered sources. Issues live in an observable list that is exposed read-only.
 * Each add or removal refreshes HasDetectedIssues, HasNoResolution and the component's State and
 * Status text. An issue may come with an investigation callback, which runs asynchronously while a
 * counter marks resolutions as being sought, and an issue removes itself from the list when
 * disposed. Report generation asks the view for a path, lets each source fill a SystemReport
 * limited to the chosen sections, then writes the report and keeps the path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Keeps the issues the components detect, and writes the support report from the registered
    /// report sources.
    /// </summary>
    internal sealed class TroubleshootingComponentViewModel : ComponentViewModel, ITroubleshootingComponentViewModel
    {
        private readonly ObservableCollection<ITroubleshootingIssue> _issues = new ObservableCollection<ITroubleshootingIssue>();
        /// <summary>
        /// A set, so registering the same source twice is ignored and AddReportSource returns false
        /// the second time.
        /// </summary>
        private readonly HashSet<ISystemReportSource> _reportSources = new HashSet<ISystemReportSource>();
        private readonly IApplicationNotifier _notifier;
        private readonly ITroubleshootingView _view;
        private string _generatedReportPath;
        private bool _isCheckingForIssues;
        private bool _isShowingGenerateReport;
        /// <summary>
        /// Number of investigations still running. Several can overlap, and IsFindingResolutions
        /// stays true until all of them have finished.
        /// </summary>
        private int _investigationCount;
        /// <summary>
        /// All three report sections start selected.
        /// </summary>
        private bool _shouldIncludeLogs = true;
        private bool _shouldIncludeStatus = true;
        private bool _shouldIncludeSystemInformation = true;

        public TroubleshootingComponentViewModel(IApplicationNotifier notifier, ITroubleshootingView view)
            : base(LocalizedStrings.Troubleshooting, true)
        {
            _notifier = notifier;
            _view = view;
            DetectedIssues = new ReadOnlyObservableCollection<ITroubleshootingIssue>(_issues);
            // Every change to the list, including an issue disposing itself, goes through
            // OnIssuesChanged.
            _issues.CollectionChanged += (sender, e) => OnIssuesChanged();
            // Generating is allowed only while idle and with at least one section ticked, since an
            // empty selection would combine to SystemReportContents.None.
            GenerateReportAsyncCommand = new AsyncCommand.AsyncRelayCommand(GenerateReportAsync,
                () => !_notifier.IsBusy && (ShouldIncludeLogs || ShouldIncludeStatus || ShouldIncludeSystemInformation));
            // Sets the initial Good state and a zero-issue status before any issue arrives.
            UpdateStatus();
        }

        public IReadOnlyList<ITroubleshootingIssue> DetectedIssues { get; }

        public string GeneratedReportPath
        {
            get => _generatedReportPath;
            private set
            {
                _generatedReportPath = value;
                OnPropertyChanged(nameof(GeneratedReportPath));
                OnPropertyChanged(nameof(HasGeneratedReport));
                OnPropertyChanged(nameof(ReportGeneratedMessage));
            }
        }

        public AsyncCommand.IAsyncCommand GenerateReportAsyncCommand { get; }

        public bool HasDetectedIssues => _issues.Count > 0;

        public bool HasGeneratedReport => _generatedReportPath != null;

        /// <summary>
        /// True when issues remain and nothing is being checked or investigated any more.
        /// </summary>
        public bool HasNoResolution => HasDetectedIssues && !IsFindingResolutions && !IsCheckingForIssues;

        public bool IsFindingResolutions => _investigationCount > 0;

        public bool IsCheckingForIssues
        {
            get => _isCheckingForIssues;
            set
            {
                // Only a real change updates the status text, which depends on this flag.
                if (_isCheckingForIssues != value)
                {
                    _isCheckingForIssues = value;
                    OnPropertyChanged(nameof(IsCheckingForIssues));
                    OnPropertyChanged(nameof(HasNoResolution));
                    UpdateStatus();
                }
            }
        }

        public bool IsShowingGenerateReport
        {
            get => _isShowingGenerateReport;
            set
            {
                if (_isShowingGenerateReport != value)
                {
                    _isShowingGenerateReport = value;
                    OnPropertyChanged(nameof(IsShowingGenerateReport));
                }
            }
        }

        /// <summary>
        /// Null until a report has been written.
        /// </summary>
        public LinkString ReportGeneratedMessage =>
            _generatedReportPath == null ? null : LinkString.Format(LocalizedStrings.ReportGenerated, _generatedReportPath);

        public bool ShouldIncludeLogs
        {
            get => _shouldIncludeLogs;
            set
            {
                _shouldIncludeLogs = value;
                OnPropertyChanged(nameof(ShouldIncludeLogs));
            }
        }

        public bool ShouldIncludeStatus
        {
            get => _shouldIncludeStatus;
            set
            {
                _shouldIncludeStatus = value;
                OnPropertyChanged(nameof(ShouldIncludeStatus));
            }
        }

        public bool ShouldIncludeSystemInformation
        {
            get => _shouldIncludeSystemInformation;
            set
            {
                _shouldIncludeSystemInformation = value;
                OnPropertyChanged(nameof(ShouldIncludeSystemInformation));
            }
        }

        public bool AddReportSource(ISystemReportSource source) => _reportSources.Add(source);

        public ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description) =>
            CreateDetectedIssue(owner, description, null);

        public ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description, InvestigateTroubleshootingIssueAsyncCallback investigation)
        {
            var issue = new TroubleshootingIssue(this, owner, description);
            // The issue is listed before its investigation starts, so it shows while it is being
            // investigated.
            _issues.Add(issue);
            if (investigation != null)
            {
                // Investigate is async void, so this returns once the callback first awaits, and
                // the issue is handed back without waiting for the outcome.
                issue.RequestInvestigation(investigation);
            }
            return issue;
        }

        /// <summary>
        /// The troubleshooter has no settings, so there is nothing to apply.
        /// </summary>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Fails through the returned task rather than by throwing, so a caller sees the
            // NotImplementedException when it awaits.
            return Task.FromException(new NotImplementedException());
        }

        /// <summary>
        /// The troubleshooter has no settings, so there is nothing to revert.
        /// </summary>
        public override void RevertChanges()
        {
            // Unlike ApplyChangesAsync, this throws directly to the caller.
            throw new NotImplementedException();
        }

        private async Task GenerateReportAsync()
        {
            var path = _view.ShowGenerateReportPrompt();
            // A null path means the prompt was dismissed, so nothing is gathered and no busy
            // session is opened.
            if (path == null)
            {
                return;
            }

            // Each ticked box adds its flag; for example, logs and status alone give Logs |
            // ServiceStatus.
            var contents = (ShouldIncludeLogs ? SystemReportContents.Logs : SystemReportContents.None)
                | (ShouldIncludeStatus ? SystemReportContents.ServiceStatus : SystemReportContents.None)
                | (ShouldIncludeSystemInformation ? SystemReportContents.SystemInformation : SystemReportContents.None);
            using (var busyHandle = _notifier.BeginBusySession(LocalizedStrings.GatheringReportInformation))
            {
                var report = new SystemReport(contents);
                // Sources fill the one shared SystemReport one after another, in the set's
                // enumeration order.
                foreach (var source in _reportSources)
                {
                    await source.PrepareReportAsync(report, CancellationToken.None).ConfigureAwait(true);
                }
                // The busy text switches once every source has been prepared.
                busyHandle.Description = LocalizedStrings.WritingReport;
                await report.GenerateReportAsync(path, CancellationToken.None).ConfigureAwait(true);
            }
            // Set only after the write succeeded and the busy session closed; a failure leaves the
            // previous path shown.
            GeneratedReportPath = path;
        }

        private void OnIssuesChanged()
        {
            OnPropertyChanged(nameof(HasDetectedIssues));
            OnPropertyChanged(nameof(HasNoResolution));
            UpdateStatus();
        }

        private async void Investigate(ITroubleshootingIssue issue, InvestigateTroubleshootingIssueAsyncCallback investigation)
        {
            // The counter and both notifications are updated on entry and again in finally, so a
            // throwing investigation still lowers the count.
            ++_investigationCount;
            OnPropertyChanged(nameof(IsFindingResolutions));
            OnPropertyChanged(nameof(HasNoResolution));
            try
            {
                await investigation(this, issue).ConfigureAwait(true);
            }
            finally
            {
                --_investigationCount;
                OnPropertyChanged(nameof(IsFindingResolutions));
                OnPropertyChanged(nameof(HasNoResolution));
            }
        }

        private void UpdateStatus()
        {
            // Any open issue makes the component Bad, whether or not a check is running.
            State = HasDetectedIssues ? ComponentState.Bad : ComponentState.Good;
            if (IsCheckingForIssues)
            {
                // While checking, the count is shown only once at least one issue exists.
                Status = HasDetectedIssues
                    ? string.Format(CultureInfo.CurrentCulture, LocalizedStrings.CheckingForIssuesDetected, _issues.Count)
                    : LocalizedStrings.CheckingForIssues;
            }
            else
            {
                // The singular text is used only for exactly one issue; zero and two or more both
                // use the counted form, for example with 0.
                Status = _issues.Count == 1
                    ? LocalizedStrings.DetectedSingleIssue
                    : string.Format(CultureInfo.CurrentCulture, LocalizedStrings.DetectedIssueCount, _issues.Count);
            }
        }

        /// <summary>
        /// An issue stays in the list until it is disposed.
        /// </summary>
        private sealed class TroubleshootingIssue : ViewModel, ITroubleshootingIssue
        {
            private readonly TroubleshootingComponentViewModel _troubleshooting;
            private readonly IComponentViewModel _owner;
            private string _description;

            public TroubleshootingIssue(TroubleshootingComponentViewModel troubleshooting, IComponentViewModel owner, string description)
            {
                _troubleshooting = troubleshooting;
                _owner = owner;
                _description = description;
                ShowComponentCommand = new RelayCommand(ShowComponent);
            }

            public string Description
            {
                get => _description;
                set
                {
                    if (_description != value)
                    {
                        _description = value;
                        OnPropertyChanged(nameof(Description));
                    }
                }
            }

            /// <summary>
            /// Set once by Dispose, which makes later Dispose calls do nothing.
            /// </summary>
            public bool IsClosed { get; private set; }

            public ICommand ShowComponentCommand { get; }

            public void RequestInvestigation(InvestigateTroubleshootingIssueAsyncCallback investigation)
            {
                // The owning troubleshooting view model runs and counts the investigation.
                _troubleshooting.Investigate(this, investigation);
            }

            private void ShowComponent()
            {
                // Asks the notifier to draw attention to the component that created the issue.
                _troubleshooting._notifier.RequestAttention(_owner);
            }

            public void Dispose()
            {
                if (!IsClosed)
                {
                    IsClosed = true;
                    // Removing the issue raises the owner's CollectionChanged, which updates the
                    // counts and the status.
                    _troubleshooting._issues.Remove(this);
                }
            }
        }
    }
}
