/*
 * Builds the component view models, registers them with a troubleshooting component as report
 * sources, and runs a stepwise load that appends components to a composite collection the UI binds
 * to. Busy sessions and apply issues are tracked with stacks of disposable handles: the top
 * handle's description supplies BusyText or ApplyIssue, and when a stack empties the matching
 * flags are raised again and status visibility is recomputed. Assigning DetailComponent recomputes
 * the detected-issues banner and, unless a switch is already pending, cancels the previous detail
 * task and starts ShowComponentAsync on the new component. Applying changes runs each modified
 * component's apply against one restart manager, cancels and later resumes an unfinished load,
 * performs the restarts, and restarts loading from step zero if the restarts time out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using Nito.Mvvm;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Connect the SkylineServiceComponent with view manager.
    /// </summary>
    public sealed class MainViewModel : ViewModel, IApplicationNotifier, IMainViewModel, IDisposable
    {
        /// <summary>
        /// Backing field for DetailComponent; SwitchDetailComponent reads it after its await, so
        /// the latest assignment is the one that gets shown.
        /// </summary>
        private IComponentViewModel _detailComponent;
        /// <summary>
        /// Token source for the running ShowComponentAsync call; created lazily in
        /// SwitchDetailComponent and replaced once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _detailComponentCancellationSource;
        /// <summary>
        /// Set to an already completed task at construction, so IsNotCompleted checks are valid
        /// before any detail component has been shown.
        /// </summary>
        private NotifyTask _detailComponentTask;
        private LinkString _detectedIssuesDescription;
        private bool _hasDetectedIssues;
        private bool _hasResolvedIssues;
        /// <summary>
        /// Token source passed to each load step; ApplyChangesAsync cancels it, and LoadAsync
        /// replaces it when it finds it cancelled.
        /// </summary>
        private CancellationTokenSource _loadCancellationSource;
        /// <summary>
        /// Index of the next step LoadAsync runs; it only advances after a step succeeds, so a
        /// cancelled load resumes at the same step, and it is reset to 0 after a restart timeout.
        /// </summary>
        private int _loadStep;
        private NotifyTask _loadTask;
        private bool _showStatus;
        /// <summary>
        /// True while SwitchDetailComponent awaits a cancelled detail task; other callers check it
        /// and skip starting a second switch.
        /// </summary>
        private bool _switchingComponent;
        /// <summary>
        /// Open busy sessions, newest on top; any entry means IsBusy, and the top entry supplies
        /// BusyText.
        /// </summary>
        private readonly Stack<BusyHandle> _busyHandles;
        private readonly MessageBusConnection _connection;
        private readonly CompositeCollection _componentCollection;
        private readonly bool _enablePlugins;
        /// <summary>
        /// Open apply issues, newest on top; any entry disables the apply command, and the top
        /// entry supplies ApplyIssue and its owner.
        /// </summary>
        private readonly Stack<ApplyIssueHandle> _issues;
        /// <summary>
        /// A set, so a component that reports changes several times is counted and applied once.
        /// </summary>
        private readonly HashSet<IComponentViewModel> _modifiedComponents;
        private readonly RegistryLogSource _registryLogs;
        private readonly RabbitMQComponentViewModel _rabbitComponent;
        private readonly ServiceManagerComponentViewModel _serviceManager;
        private readonly RestartManager _restartManager;
        private readonly ITroubleshootingComponentViewModel _troubleshooting;
        private readonly WebServerComponentViewModel _webServer;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of a <see cref="MainViewModel"/> instance.
        /// </summary>
        ///<param name="view">
        /// An overall access point to the current <see cref="IComponentViewModel"/> detail views.
        /// </param>
        public MainViewModel(IViewServices view, bool enablePlugins)
        {
            // The troubleshooter is created first because the other components take it as a
            // constructor argument; its PropertyChanged drives the resolved-issues state.
            var troubleshootingCvm = new TroubleshootingComponentViewModel(this, view.Troubleshooting);
            troubleshootingCvm.PropertyChanged += TroubleshootingPropertyChanged;
            _troubleshooting = troubleshootingCvm;
            _enablePlugins = enablePlugins;
            _busyHandles = new Stack<BusyHandle>();
            _connection = new MessageBusConnection();
            // The collection starts with only the troubleshooter; LoadAsync appends the rest.
            _componentCollection = new CompositeCollection {_troubleshooting};
            _detailComponentTask = NotifyTask.CompletedTask;
            _issues = new Stack<ApplyIssueHandle>();
            _modifiedComponents = new HashSet<IComponentViewModel>();
            _registryLogs = new RegistryLogSource();
            _rabbitComponent = new RabbitMQComponentViewModel(_connection, this, _troubleshooting);
            _serviceManager = new ServiceManagerComponentViewModel(_connection, this, _troubleshooting, view.ProgressDialogs);
            _webServer = new WebServerComponentViewModel(this, view);
            // The restart manager is handed the three components whose restarts it may perform.
            _restartManager = new RestartManager(_rabbitComponent, _serviceManager, _webServer, this);

            // Apply can run only when no apply issue is open and no busy session is active.
            ApplyChangesAsyncCommand = new AsyncCommand.AsyncRelayCommand(ApplyChangesAsync,
                () => !HasApplyIssues && !IsBusy);
            // Revert can run only when no busy session is active.
            RevertChangesCommand = new GalaSoft.MvvmLight.Command.RelayCommand(RevertChanges,
                () => !IsBusy);
            ShowDetectedIssuesCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ShowTroubleshooter);
            ShowOwnerForApplyIssueCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ShowOwnerForApplyIssue);
            _troubleshooting.AddReportSource(_registryLogs);
            _troubleshooting.AddReportSource(_rabbitComponent);
            _troubleshooting.AddReportSource(_webServer);
            _troubleshooting.AddReportSource(_serviceManager);
            // Goes through the setter, which computes the initial banner and starts showing the
            // troubleshooter.
            DetailComponent = _troubleshooting;
            // The load source must exist before LoadAsync runs, because LoadAsync reads it
            // synchronously before its first await.
            _loadCancellationSource = new CancellationTokenSource();
            _loadTask = NotifyTask.Create(LoadAsync());
        }

        /// <inheritdoc cref="IApplicationNotifier.ApplyChangesAsyncCommand"/>
        public AsyncCommand.IAsyncCommand ApplyChangesAsyncCommand { get; }

        /// <inheritdoc cref="IApplicationNotifier.ApplyIssue"/>
        public string ApplyIssue
        {
            // Shows the most recently created issue that is still open; null when there are none.
            get { return (_issues.Count > 0 ? _issues.Peek().Description : null); }
        }

        /// <inheritdoc cref="IApplicationNotifier.BusyText"/>
        public string BusyText
        {
            // Shows the innermost open busy session; null when idle.
            get { return (_busyHandles.Count > 0) ? _busyHandles.Peek().Description : null; }
        }

        /// <inheritdoc cref="IApplicationNotifier.Components"/>
        public INotifyCollectionChanged Components => _componentCollection;

        /// <inheritdoc cref="IApplicationNotifier.DetailComponent"/>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public IComponentViewModel DetailComponent
        {
            get { return _detailComponent; }
            set
            {
                // Reassigning the same component does nothing, so it does not restart that
                // component's display.
                if (_detailComponent != value)
                {
                    var oldValue = _detailComponent;
                    _detailComponent = value;
                    OnPropertyChanged(nameof(DetailComponent));
                    // ShowDetectedIssues depends on whether the troubleshooter is displayed, so it
                    // changes only when entering or leaving it.
                    if (oldValue == _troubleshooting || value == _troubleshooting)
                    {
                        OnPropertyChanged(nameof(ShowDetectedIssues));
                    }
                    // A resolved-issues notice is dismissed on any switch.
                    HasResolvedIssues = false;
                    // Example: with 3 detected issues the banner is the multi-issue message
                    // formatted with 3; with 1 it is the single-issue message; with 0 the banner
                    // is cleared.
                    switch (_troubleshooting.DetectedIssues.Count)
                    {
                        case 0:
                            DetectedIssuesString = null;
                            HasDetectedIssues = false;
                            break;

                        case 1:
                            DetectedIssuesString = new LinkString(Properties.LocalizedStrings.TroubleshootSingleIssueMessage);
                            HasDetectedIssues = true;
                            break;

                        default:
                            DetectedIssuesString = LinkString.Format(Properties.LocalizedStrings.TroubleshootDetectedIssuesMessage,
                                _troubleshooting.DetectedIssues.Count);
                            HasDetectedIssues = true;
                            break;
                    }
                    // If a switch is already awaiting cancellation, that pending call reads
                    // _detailComponent when it resumes and shows this new value, so no second call
                    // is started.
                    if(!_switchingComponent)
                    {
                        SwitchDetailComponent();
                    }
                }
            }
        }

        /// <inheritdoc cref="IApplicationNotifier.HasApplyIssues"/>
        public bool HasApplyIssues
        {
            get { return _issues.Count > 0; }
        }

        /// <inheritdoc cref="IApplicationNotifier.HasChangesToApply"/>
        public bool HasChangesToApply
        {
            get { return _modifiedComponents.Count > 0; }
        }

        /// <inheritdoc cref="IMainViewModel.HasDetectedIssues"/>
        public bool HasDetectedIssues
        {
            get { return _hasDetectedIssues; }
            private set
            {
                if (_hasDetectedIssues != value)
                {
                    _hasDetectedIssues = value;
                    OnPropertyChanged(nameof(HasDetectedIssues));
                    // ShowDetectedIssues is always false while the troubleshooter is displayed, so
                    // no change is raised there.
                    if (_detailComponent != _troubleshooting)
                    {
                        OnPropertyChanged(nameof(ShowDetectedIssues));
                    }
                }
            }
        }

        /// <inheritdoc cref="IMainViewModel.HasResolvedIssues"/>
        public bool HasResolvedIssues
        {
            get { return _hasResolvedIssues; }
            private set
            {
                if (_hasResolvedIssues != value)
                {
                    _hasResolvedIssues = value;
                    OnPropertyChanged(nameof(HasResolvedIssues));
                    // Same rule as for detected issues: the notice is only visible away from the
                    // troubleshooter.
                    if (_detailComponent != _troubleshooting)
                    {
                        OnPropertyChanged(nameof(ShowDetectedIssues));
                    }
                }
            }
        }

        /// <inheritdoc cref="IApplicationNotifier.IsBusy"/>
        public bool IsBusy
        {
            get { return _busyHandles.Count > 0; }
        }

        /// <inheritdoc cref="IApplicationNotifier.RevertChangesCommand"/>
        public ICommand RevertChangesCommand { get; }

        /// <inheritdoc cref="IApplicationNotifier.ShowOwnerForApplyIssueCommand"/>
        public ICommand ShowOwnerForApplyIssueCommand { get; }

        /// <inheritdoc cref="IApplicationNotifier.ShowStatus"/>
        public bool ShowStatus
        {
            get { return _showStatus; }
            private set
            {
                if (_showStatus != value)
                {
                    _showStatus = value;
                    OnPropertyChanged(nameof(ShowStatus));
                }
            }
        }

        /// <inheritdoc cref="IMainViewModel.ShowDetectedIssues"/>
        public bool ShowDetectedIssues { get { return (_hasDetectedIssues || _hasResolvedIssues) && _detailComponent != _troubleshooting; } }

        /// <inheritdoc cref="IMainViewModel.DetectedIssuesString"/>
        public LinkString DetectedIssuesString
        {
            get { return _detectedIssuesDescription; }
            private set
            {
                if (_detectedIssuesDescription != value)
                {
                    _detectedIssuesDescription = value;
                    OnPropertyChanged(nameof(DetectedIssuesString));
                }
            }
        }

        /// <inheritdoc cref="IMainViewModel.ShowDetectedIssuesCommand"/>
        public ICommand ShowDetectedIssuesCommand { get; }

        /// <inheritdoc cref="IApplicationNotifier.BeginBusySession(string)"/>
        public IDescriptiveHandle BeginBusySession(string description)
        {
            // Handles are pushed here and popped only by their own Dispose, which keeps the stack
            // in nesting order.
            var handle = new BusyHandle(this, description);
            _busyHandles.Push(handle);
            OnPropertyChanged(nameof(BusyText));
            // IsBusy and status visibility change only on the transition from zero to one session;
            // status is hidden again only when the last session closes.
            if(_busyHandles.Count == 1)
            {
                OnPropertyChanged(nameof(IsBusy));
                ShowStatus = true;
            }
            return handle;
        }

        /// <inheritdoc cref="IApplicationNotifier.CreateApplyIssue(IComponentViewModel, string)"/>
        public IDescriptiveHandle CreateApplyIssue(IComponentViewModel owner, string description)
        {
            // The owner is also marked as modified, so an open issue counts as a pending change
            // and shows the status pane.
            var handle = new ApplyIssueHandle(this, owner, description);
            _issues.Push(handle);
            NotifyComponentChanged(owner);
            OnPropertyChanged(nameof(ApplyIssue));
            // HasApplyIssues flips only when the first issue is added.
            if(_issues.Count == 1)
            {
                OnPropertyChanged(nameof(HasApplyIssues));
            }
            return handle;
        }

        /// <inheritdoc cref="IApplicationNotifier.NotifyComponentChanged(IComponentViewModel)"/>
        public void NotifyComponentChanged(IComponentViewModel component)
        {
            // Add returns false for a component already in the set, so HasChangesToApply and
            // ShowStatus are raised only when the set goes from empty to one entry.
            if(_modifiedComponents.Add(component) && _modifiedComponents.Count == 1)
            {
                OnPropertyChanged(nameof(HasChangesToApply));
                ShowStatus = true;
            }
        }

        /// <inheritdoc cref="IApplicationNotifier.RequestAttention(IComponentViewModel)"/>
        public void RequestAttention(IComponentViewModel component)
        {
            DetailComponent = component;
        }

        /// <summary>
        /// Applies any changes made in the server configuration UI.
        /// </summary>
        /// <returns>
        /// A task containing the asynchronous apply operation.
        /// </returns>
        private async Task ApplyChangesAsync()
        {
            // The busy session makes both command predicates return false for the whole apply;
            // disposing it at the end of the using block recomputes status.
            using (IDescriptiveHandle busyHandle = BeginBusySession(LocalizedStrings.ApplyBusyText))
            {
                // Earlier scheduled restarts are cleared before the components schedule new ones
                // during their apply.
                _restartManager.ResetScheduledRestarts();
                // All modified components apply concurrently; ConfigureAwait(true) resumes on the
                // captured context, since the following steps change bound properties and the
                // component collection.
                await Task.WhenAll(_modifiedComponents.Select(c => c.ApplyChangesAsync(_restartManager))).
                    ConfigureAwait(true);
                // While the apply command is still executing, SwitchDetailComponent only cancels
                // and awaits the running detail task and does not start a new one; the await here
                // waits for that task to finish.
                if (_detailComponentTask.IsNotCompleted)
                {
                    if (!_switchingComponent)
                    {
                        SwitchDetailComponent(false);
                    }
                    await _detailComponentTask.TaskCompleted.ConfigureAwait(true);
                }
                // An unfinished load is cancelled and awaited before restarts, and remembered so
                // it can be resumed from the same _loadStep afterwards.
                bool stillLoading = _loadTask.IsNotCompleted;
                if (stillLoading)
                {
                    _loadCancellationSource.Cancel();
                    await _loadTask.TaskCompleted.ConfigureAwait(true);
                }
                // Changing the description raises BusyText, which now reads the restart text while
                // this handle is on top.
                busyHandle.Description = LocalizedStrings.RestartBusyText;
                try
                {
                    await _restartManager.PerformScheduledRestartsAsync().ConfigureAwait(true);
                }
                catch (TimeoutException)
                {
                    // Start the loading process back over.
                    stillLoading = true;
                    // After a timeout the whole load starts again: step 0, only the troubleshooter
                    // in the collection, and the troubleshooter displayed.
                    _loadStep = 0;
                    _componentCollection.Clear();
                    _componentCollection.Add(_troubleshooting);
                    DetailComponent = _troubleshooting;
                }

                // Pending changes are cleared whether or not the restarts timed out; ShowStatus is
                // recomputed when the busy handle closes.
                _modifiedComponents.Clear();
                OnPropertyChanged(nameof(HasChangesToApply));

                if (stillLoading)
                {
                    // The resumed or restarted load begins while the busy session is still open.
                    _loadTask = NotifyTask.Create(LoadAsync());
                }
            }
            // Forced because the apply command's execution has not completed yet; without it, the
            // detail component would not be shown again after applying.
            SwitchDetailComponent(true);
        }

        /// <summary>
        /// Asynchronously loads the Server Configurator UI based on the SL Server's
        /// current configuration, adding components step by step.
        /// </summary>
        /// <returns>
        /// A task containing the asynchronous load operation.
        /// </returns>
        private async Task LoadAsync()
        {
            // A source cancelled by ApplyChangesAsync is replaced so the resumed load gets a token
            // that is not already cancelled.
            if (_loadCancellationSource.IsCancellationRequested)
            {
                _loadCancellationSource.Dispose();
                _loadCancellationSource = new CancellationTokenSource();
            }
            try
            {
                // Cleared in the finally block whether the load finishes, is cancelled or fails.
                _troubleshooting.IsCheckingForIssues = true;
                while (true)
                {
                    // Each pass runs one step and then advances _loadStep; an exception or
                    // cancellation exits before the increment, so that step runs again on the next
                    // LoadAsync.
                    switch(_loadStep)
                    {
                        case 0:
                            // Add all initial components.
                            _componentCollection.Add(_rabbitComponent);
                            if (_webServer.IsInstalled)
                            {
                                _componentCollection.Add(_webServer);
                            }
                            AddDynamicComponents();
                            break;

                        case 1:
                            // With the web server installed, the message bus connection and the
                            // web server status check run in parallel; otherwise only the
                            // connection is made.
                            await (_webServer.IsInstalled
                                ? Task.WhenAll(_rabbitComponent.ConnectAsync(_loadCancellationSource.Token),
                                _webServer.CheckStatusAsync(_loadCancellationSource.Token))
                                : _rabbitComponent.ConnectAsync(_loadCancellationSource.Token)).
                                ConfigureAwait(true);
                            // The service manager is added only after the connection step
                            // finishes.
                            _componentCollection.Add(_serviceManager);
                            break;

                        case 2:
                            // The loaded services are wrapped in a CollectionContainer so the
                            // CompositeCollection shows them as individual items in the list.
                            var services = await _serviceManager.LoadServicesAsync(
                                _loadCancellationSource.Token).ConfigureAwait(true);
                            _componentCollection.Add(new CollectionContainer { Collection = services });
                            break;

                        // _loadStep is left at 3 here, so later LoadAsync calls return at once
                        // after toggling IsCheckingForIssues.
                        default:
                            // We're done!
                            return;
                    }
                    ++_loadStep;
                }
            }
            finally
            {
                _troubleshooting.IsCheckingForIssues = false;
            }
        }

        private void AddDynamicComponents()
        {
            // Plugin components are loaded only when enabled at construction.
            if (!_enablePlugins)
            {
                return;
            }
            ConfigComponentImporter.LoadDynamicComponents(_componentCollection, _troubleshooting);
        }

        /// <summary>
        /// Reverts any changes that have been made in the server configuration UI.
        /// </summary>
        private void RevertChanges()
        {
            // Each modified component undoes its own edits before the shared tracking is cleared.
            foreach (var component in _modifiedComponents)
            {
                component.RevertChanges();
            }

            // The issue stack is cleared directly; a handle disposed later is no longer on top of
            // the stack, so its Dispose only marks it closed.
            _issues.Clear();
            OnPropertyChanged(nameof(HasApplyIssues));
            _modifiedComponents.Clear();
            OnPropertyChanged(nameof(HasChangesToApply));
            // The status stays visible only if a busy session is still open.
            ShowOrHideStatusAsNeeded();

            if (!_switchingComponent)
            {
                SwitchDetailComponent();
            }
        }

        /// <summary>
        /// Switches the detail component back to the troubleshooter
        /// </summary>
        private void ShowTroubleshooter()
        {
            DetailComponent = _troubleshooting;
        }

        /// <summary>
        /// Shows or hides the status pane based on whether any busy sessions are active or
        /// they're changes to apply.
        /// </summary>
        private void ShowOrHideStatusAsNeeded()
        {
            ShowStatus = IsBusy || HasChangesToApply;
        }

        /// <summary>
        /// Leaves the current <see cref="DetailComponent"/> and switches
        /// to the component that's blocking an active apply operation.
        /// </summary>
        private void ShowOwnerForApplyIssue()
        {
            // Nothing to show when there are no issues; otherwise the owner of the newest open
            // issue is displayed.
            if(_issues.Count == 0)
            {
                return;
            }
            DetailComponent = _issues.Peek().Owner;
        }

        /// <summary>
        /// Cancels and awaits any running detail task while flagging _switchingComponent; then,
        /// unless forced, does nothing while an apply is executing; otherwise starts
        /// ShowComponentAsync on the current _detailComponent with a live token.
        /// </summary>
        private async void SwitchDetailComponent(bool forceSwitch = false)
        {
            if (_detailComponentTask.IsNotCompleted)
            {
                _detailComponentCancellationSource.Cancel();
                _switchingComponent = true;
                await _detailComponentTask.TaskCompleted.ConfigureAwait(true);
                _switchingComponent = false;
            }
            if(!forceSwitch &&
                ApplyChangesAsyncCommand.Execution.IsNotCompleted)
            {
                return;
            }
            // A cancelled token source cannot be reset, so a new one is created for the next
            // display.
            if (_detailComponentCancellationSource == null)
            {
                _detailComponentCancellationSource = new CancellationTokenSource();
            }
            else if (_detailComponentCancellationSource.IsCancellationRequested)
            {
                _detailComponentCancellationSource.Dispose();
                _detailComponentCancellationSource = new CancellationTokenSource();
            }
            _detailComponentTask = NotifyTask.Create(_detailComponent.ShowComponentAsync(
                _detailComponentCancellationSource.Token));
        }

        /// <summary>
        /// Example: with a 2-issue banner showing on another component, the troubleshooter's flag
        /// turning false sets HasResolvedIssues before clearing HasDetectedIssues, so
        /// ShowDetectedIssues never drops to false between the two changes.
        /// </summary>
        private void TroubleshootingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Consolidate the "resolved issues" section after the component has been left.
            // "Resolved issues" show up as soon as the issues can no longer be detected.
            if(e.PropertyName == nameof(_troubleshooting.HasDetectedIssues) &&
                !_troubleshooting.HasDetectedIssues &&
                _hasDetectedIssues)
            {
                HasResolvedIssues = true;
                HasDetectedIssues = false;
            }
        }

        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared",
            Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void Dispose(bool disposing)
        {
            // Guards against repeated Dispose calls.
            if (!_disposed)
            {
                if (disposing)
                {
                    _loadCancellationSource.Dispose();
                    _rabbitComponent.Dispose();
                    _serviceManager.Dispose();
                    _webServer.Dispose();
                    // Each item in the collection that implements IDisposable is also disposed,
                    // including plugin components.
                    foreach (var disposable in _componentCollection)
                    {
                        (disposable as IDisposable)?.Dispose();
                    }
                    _connection.Dispose();
                    _detailComponentCancellationSource?.Dispose();
                    _registryLogs.Dispose();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Represents an <see cref="IDescriptiveHandle"/> that intelligently handles pushing
        /// and popping from a stack to keep track of a "current" item.
        /// </summary>
        private abstract class DescriptiveHandle<T> : IDescriptiveHandle
            where T : DescriptiveHandle<T>
        {
            private string _description;
            /// <summary>
            /// The owner's stack that the creator pushed this handle onto; the constructor does not
            /// push it.
            /// </summary>
            private readonly Stack<T> _stack;

            /// <summary>
            /// Raised when the stack becomes empty (i.e. when _stack.Count reaches 0).
            /// </summary>
            protected abstract void OnStackEmpty();

            /// <summary>
            /// Raised when the description of the stack is changed
            /// </summary>
            protected abstract void OnTextChanged();

            protected DescriptiveHandle(Stack<T> stack, string description)
            {
                _stack = stack;
                _description = description;
            }

            /// <summary>
            /// The setter raises OnTextChanged even when this handle is not on top; the view model
            /// property still reads the top handle, so the visible text changes only for the top
            /// one.
            /// </summary>
            public string Description
            {
                get { return _description; }
                set
                {
                    if (_description != value)
                    {
                        _description = value;
                        OnTextChanged();
                    }
                }
            }

            public bool IsClosed { get; private set; }

            /// <summary>
            /// Idempotent: a second Dispose returns at once.
            /// </summary>
            public void Dispose()
            {
                if (IsClosed)
                {
                    return;
                }
                IsClosed = true;
                // Handles closed out of order are only marked closed; closing the top one pops it
                // and any closed handles beneath it. Example: push A, B, C; disposing B pops
                // nothing; disposing C then pops C and B, leaving A's text shown.
                if (_stack.Count != 0 && _stack.Peek() == this)
                {
                    do
                    {
                        _stack.Pop();
                    } while (_stack.Count > 0 && _stack.Peek().IsClosed);
                    OnTextChanged();

                    // OnStackEmpty runs only when the last handle has been removed.
                    if (_stack.Count == 0)
                    {
                        OnStackEmpty();
                    }
                }
            }
        }

        /// <summary>
        /// Provides a scoped handle of an apply issue.
        /// </summary>
        private class ApplyIssueHandle : DescriptiveHandle<ApplyIssueHandle>
        {
            private readonly MainViewModel _vm;

            public ApplyIssueHandle(MainViewModel vm, IComponentViewModel owner, string description)
                : base(vm._issues, description)
            {
                _vm = vm;
                Owner = owner;
            }

            /// <summary>
            /// Component that ShowOwnerForApplyIssue displays while this issue is the newest one
            /// open.
            /// </summary>
            public IComponentViewModel Owner { get; }

            /// <inheritdoc/>
            protected override void OnStackEmpty()
            {
                // The last issue has closed, so apply may become available and the status pane is
                // recomputed.
                _vm.OnPropertyChanged(nameof(HasApplyIssues));
                _vm.ShowOrHideStatusAsNeeded();
            }

            /// <inheritdoc/>
            protected override void OnTextChanged()
            {
                _vm.OnPropertyChanged(nameof(ApplyIssue));
            }
        }

        /// <summary>
        /// Provides a scoped handle on a busy session. When busy sessions are nested only the topmost busy
        /// session will be displayed.
        /// </summary>
        private class BusyHandle : DescriptiveHandle<BusyHandle>
        {
            private readonly MainViewModel _vm;

            public BusyHandle(MainViewModel vm, string description)
                : base(vm._busyHandles, description)
            {
                _vm = vm;
            }

            /// <inheritdoc/>
            protected override void OnStackEmpty()
            {
                // The last busy session has closed, so commands re-enable and the status pane is
                // recomputed.
                _vm.OnPropertyChanged(nameof(IsBusy));
                _vm.ShowOrHideStatusAsNeeded();
            }

            /// <inheritdoc/>
            protected override void OnTextChanged()
            {
                _vm.OnPropertyChanged(nameof(BusyText));
            }
        }
    }
}
