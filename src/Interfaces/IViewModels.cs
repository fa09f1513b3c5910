/*
 * Declares the contracts between the configurator's main screen, its component view models and the
 * services they use; there is no executable code here, only interfaces, one delegate and their XML
 * comments. Components apply or revert edits and are shown on demand, and applying receives an
 * IRestartScheduler through which restarts can be requested. Long work and blocking problems are
 * reported to IApplicationNotifier as IDescriptiveHandle objects that stay in effect until they
 * are disposed. Service components also act as system report sources and detect issues for the
 * troubleshooting view model, which hands back disposable issue handles.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// Lets components report busy sessions, apply issues and changes to the main screen.
    /// </summary>
    public interface IApplicationNotifier
    {
        /// <summary>
        /// Read-only here, so through this interface busy state changes only through
        /// BeginBusySession and its handle.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// The session lasts until the returned handle is disposed.
        /// </summary>
        IDescriptiveHandle BeginBusySession(string description);
        /// <summary>
        /// An apply issue blocks Apply until the returned handle is disposed.
        /// </summary>
        IDescriptiveHandle CreateApplyIssue(IComponentViewModel owner, string description);
        void NotifyComponentChanged(IComponentViewModel component);
        /// <summary>
        /// Brings the component into view.
        /// </summary>
        void RequestAttention(IComponentViewModel component);
    }
    public interface IComponentViewModel
    {
        /// <summary>
        /// The IRestartScheduler argument is the channel for requesting restarts that the applied
        /// changes need; RestartRequests lists the services it can name.
        /// </summary>
        Task ApplyChangesAsync(IRestartScheduler restartScheduler);
        /// <summary>
        /// Synchronous, unlike applying, so a revert cannot be awaited or cancelled.
        /// </summary>
        void RevertChanges();
        /// <summary>
        /// Started whenever the component is shown; the token is cancelled when another one is
        /// shown.
        /// </summary>
        Task ShowComponentAsync(CancellationToken token);
    }
    /// <summary>
    /// Adds no members of its own; the configurable service interfaces below derive from it, so it
    /// can be used to tell them apart from a plain ISkylineServiceComponentViewModel.
    /// </summary>
    public interface IConfigurableSkylineServiceComponentViewModel : ISkylineServiceComponentViewModel
    {
    }
    /// <summary>
    /// A part of a component's configuration that validates itself and reports its changes.
    /// </summary>
    public interface IConfigurationDataProvider : INotifyDataErrorInfo
    {
        /// <summary>
        /// Gives listeners a change signal separate from INotifyDataErrorInfo.ErrorsChanged, so
        /// edits and validation results can be tracked independently.
        /// </summary>
        event EventHandler ValueChanged;
    }
    /// <summary>
    /// A failed test throws with a message that says what went wrong.
    /// </summary>
    public interface IDatabaseConnectionTester
    {
        Task TestConnectionAsync(string connectionString, CancellationToken cancellationToken);
        /// <summary>
        /// The same test with a certificate path added, for connections that need a certificate
        /// file.
        /// </summary>
        Task TestConnectionAsync(string connectionString, string certificatePath, CancellationToken cancellationToken);
    }
    /// <summary>
    /// Disposing the handle ends what it describes; closing twice is ignored.
    /// </summary>
    public interface IDescriptiveHandle : IDisposable
    {
        /// <summary>
        /// Settable, so the text shown for an open session or issue can change without closing the
        /// handle and opening a new one.
        /// </summary>
        string Description { get; set; }
        bool IsClosed { get; }
    }
    /// <summary>
    /// No access modifier, so it is internal to the assembly; Content is a WPF DataTemplate that
    /// the component supplies for its own view.
    /// </summary>
    interface IDynamicComponentViewModel
    {
        System.Windows.DataTemplate Content { get; }
    }
    /// <summary>
    /// S3SecretKeyCleared lets listeners react when the S3 secret key is cleared, in the same way
    /// the database and SMTP interfaces report cleared passwords.
    /// </summary>
    interface IFileIngestionSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        event EventHandler S3SecretKeyCleared;
    }
    /// <summary>
    /// Declares no members, so it serves only as a type marker.
    /// </summary>
    public interface IFileMovingDestinationViewModel
    {
    }
    interface IFileMovingSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
    }
    /// <summary>
    /// The binding surface of the main screen: commands, state flags and text for the view to read,
    /// with DetailComponent the only settable member.
    /// </summary>
    public interface IMainViewModel
    {
        AsyncCommand.IAsyncCommand ApplyChangesAsyncCommand { get; }
        string ApplyIssue { get; }
        string BusyText { get; }
        /// <summary>
        /// Exposed only as INotifyCollectionChanged, so consumers can watch for changes but must
        /// cast to enumerate the items.
        /// </summary>
        INotifyCollectionChanged Components { get; }
        IComponentViewModel DetailComponent { get; set; }
        bool HasApplyIssues { get; }
        bool HasChangesToApply { get; }
        bool HasDetectedIssues { get; }
        bool HasResolvedIssues { get; }
        bool IsBusy { get; }
        ICommand RevertChangesCommand { get; }
        bool ShowDetectedIssues { get; }
        LinkString DetectedIssuesString { get; }
        ICommand ShowDetectedIssuesCommand { get; }
        bool ShowStatus { get; }
        ICommand ShowOwnerForApplyIssueCommand { get; }
    }
    /// <summary>
    /// The connection choice appears both as NoSqlDatabaseExecutionType and as the IsExternal and
    /// UseCustomConnectionString flags, with IsExternalCustom and IsExternalNonCustom read-only for
    /// binding.
    /// </summary>
    public interface INoSqlDatabaseSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        event EventHandler DatabasePasswordCleared;
        ICommand EditDatabasePasswordCommand { get; }
        DatabaseExecutionType NoSqlDatabaseExecutionType { get; set; }
        bool IsEditingDatabasePassword { get; }
        bool IsExternal { get; set; }
        /// <summary>
        /// Host, ports and cache size are strings, so they can hold any entered text, including
        /// text that is not a number.
        /// </summary>
        string Host { get; set; }
        string ExternalPort { get; set; }
        string User { get; set; }
        string Password { get; set; }
        bool ExternalUseTls { get; set; }
        bool UseCustomConnectionString { get; set; }
        bool IsExternalCustom { get; }
        bool IsExternalNonCustom { get; }
        string CustomConnectionString { get; set; }
        string InternalPort { get; set; }
        /// <summary>
        /// DatabasePath and CertKeyPath are path view models with their own validation and change
        /// events, so they are exposed read-only and edited through their Value.
        /// </summary>
        IPathViewModel DatabasePath { get; }
        bool InternalUseTls { get; set; }
        IPathViewModel CertKeyPath { get; }
        string DatabasePathIsNetworkWarning { get; }
        string DatabaseCacheSizeGB { get; set; }
        /// <summary>
        /// UserAccount brings its own validation and password-edit command through
        /// IUserAccountViewModel.
        /// </summary>
        IUserAccountViewModel UserAccount { get; }
        bool ConnectionTestWasSuccessful { get; }
        /// <summary>
        /// An IAsyncCommand, so the test can run without blocking the view;
        /// ConnectionTestWasSuccessful exposes the outcome for binding.
        /// </summary>
        AsyncCommand.IAsyncCommand TestConnectionCommand { get; }
    }
    public interface INotebookExecutionSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        /// <summary>
        /// A string, so any entered text can be held, numeric or not.
        /// </summary>
        string MaxWorkers { get; set; }
    }
    /// <summary>
    /// Lists INotifyDataErrorInfo both directly and through IConfigurationDataProvider; in C# the
    /// repetition has no effect.
    /// </summary>
    public interface IPathViewModel : IConfigurationDataProvider, INotifyDataErrorInfo, INotifyPropertyChanged
    {
        bool IsDirectory { get; }
        string BrowseTitle { get; }
        IEnumerable<FileExtensions> ValidFileExtensions { get; }
        bool IsEnabled { get; set; }
        bool IsMissing { get; }
        bool IsNetworkPath { get; }
        bool SupportsDefault { get; }
        ICommand UseDefaultCommand { get; }
        string Value { get; set; }

        void BeginEdit();
        void EndEdit();
        /// <summary>
        /// Takes the path as an argument instead of reading Value, so a candidate path can be
        /// checked before it is assigned.
        /// </summary>
        string ValidatePath(string path);
    }
    public interface IPostgresDatabaseConfiguration
    {
        Task RunPostgresDatabaseConfigAsync(string arguments, CancellationToken token);
        /// <summary>
        /// Returns an unnamed (int, string) pair, so callers read it by position as Item1 and
        /// Item2.
        /// </summary>
        Task<(int, string)> RunPostgresDatabaseConfigAndCaptureResultAsync(string arguments, CancellationToken token);
    }
    /// <summary>
    /// Keeps separate database names for internal and external use and separate certificate paths
    /// for the custom and non-custom external forms, so each mode has its own field.
    /// </summary>
    public interface IPostgresDatabaseSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        IPathViewModel DatabasePath { get; }
        string DatabasePathIsNetworkWarning { get; }

        string InternalDatabase { get; set; }
        string ExternalDatabase { get; set; }

        string Host { get; set; }

        string InternalPort { get; set; }

        string ExternalPort { get; set; }

        string User { get; set; }

        string Password { get; set; }

        bool IsEditingDatabasePassword { get; }

        bool ExternalNonCustomUseTls { get; set; }
        IPathViewModel ExternalNonCustomCertificatePath { get; }
        IPathViewModel ExternalCustomCertificatePath { get; }

        event EventHandler DatabasePasswordCleared;

        ICommand EditDatabasePasswordCommand { get; }

        DatabaseExecutionType SqlDatabaseExecutionType { get; set; }

        bool UseCustomConnectionString { get; set; }

        string CustomConnectionString { get; set; }

        bool IsExternal { get; set; }

        bool IsExternalCustom { get; }

        bool IsExternalNonCustom { get; }

        /// <summary>
        /// These sizes are strings whose names carry the unit: gigabytes for the shared buffer,
        /// megabytes for the temporary buffer and the working memory.
        /// </summary>
        string DatabaseSharedBufferSizeGB { get; set; }

        string DatabaseTemporaryBufferSizeMB { get; set; }

        string DatabaseWorkingMemorySizeMB { get; set; }

        AsyncCommand.IAsyncCommand TestConnectionCommand { get; }

        bool ConnectionTestWasSuccessful { get; }
    }
    /// <summary>
    /// Does not derive from IComponentViewModel, unlike IServiceManagerComponentViewModel; like
    /// IWebServerComponentViewModel it is controlled through ControlAsync.
    /// </summary>
    public interface IRabbitMQComponentViewModel
    {
        GrowableObservableCollection CertificateNames { get; }
        /// <summary>
        /// modes is a flags value, so one call can combine steps, as StopThenStart does.
        /// </summary>
        Task ControlAsync(ServiceControlModes modes, CancellationToken token);
    }
    public interface IServiceManagerComponentViewModel : IComponentViewModel
    {
        string ForceRestartTooltip { get; }
        bool HasNotRunningServices { get; }
        ObservableSortedList<string, ISkylineServiceComponentViewModel> NotRunningServices { get; }
        AsyncCommand.IAsyncCommand RestartAsyncCommand { get; }
        string RestartTooltip { get; }
        ObservableSortedList<string, ISkylineServiceComponentViewModel> Services { get; }

        /// <summary>
        /// Adds skipConnect to the plain ControlAsync signature used by the RabbitMQ and web server
        /// interfaces.
        /// </summary>
        Task ControlAsync(ServiceControlModes modes, bool skipConnect, CancellationToken token);
    }
    /// <summary>
    /// Also an ISystemReportSource, so every service component can be passed to
    /// ITroubleshootingComponentViewModel.AddReportSource.
    /// </summary>
    public interface ISkylineServiceComponentViewModel : IComponentViewModel, ISystemReportSource
    {
        string FullName { get; }
        bool HasDetails { get; }
        bool HasNonDefaultServiceGroup { get; }
        bool IsRunning { get; }
        DateTime LaunchTime { get; set; }
        string LaunchTimeString { get; }
        string ServiceGroup { get; }
        ServiceState ServiceState { get; set; }
        string Version { get; set; }
        /// <summary>
        /// Offers an async check that returns the issue handle and a synchronous try-pattern that
        /// hands it back in an out parameter; disposing a returned handle ends that issue.
        /// </summary>
        Task<IDescriptiveHandle> DetectIssueAsync(ITroubleshootingComponentViewModel troubleshooting);
        bool TryDetectIssue(ITroubleshootingComponentViewModel troubleshooting, out IDescriptiveHandle issue);
    }
    public interface ISmtpSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        event EventHandler PasswordCleared;

        ICommand CancelTestEmailCommand { get; }
        ICommand EditSmtpPasswordCommand { get; }
        AsyncCommand.IAsyncCommand SendTestEmailAsyncCommand { get; }
        string FromAddress { get; set; }
        string Host { get; set; }
        bool IsEditingSmtpPassword { get; }
        string Password { get; set; }
        /// <summary>
        /// Port and Timeout are strings, so any entered text can be held until it is validated.
        /// </summary>
        string Port { get; set; }
        bool RequireAuthentication { get; set; }
        bool ShowSmtpsPortWarning { get; }
        bool TestEmailSuccess { get; }
        string TestToAddress { get; set; }
        string Timeout { get; set; }
        string UserName { get; set; }
        bool UseSsl { get; set; }
    }
    public interface ISystemsManagementSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        bool OptionsOverridden { get; set; }
        /// <summary>
        /// Silences the CA1056 analyzer rule for ServerOverriddenURI, which stays a string.
        /// </summary>
        [SuppressMessage("Design", "CA1056:Uri properties should not be strings", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        string ServerOverriddenURI { get; set; }
        IPathViewModel ServerOverriddenCertPath { get; }
    }
    /// <summary>
    /// Must stay internal because it exposes TestMonitorPostgresConfirmationType, an internal enum;
    /// making the interface public would fail to compile with an inconsistent-accessibility error.
    /// </summary>
    interface ITestMonitorSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        bool NeedsPostgresConfiguration { get; }
        bool ShowRebuildStepPathCacheSection { get; }
        bool CanRebuildStepPathCache { get; }
        TestMonitorPostgresConfirmationType TestMonitorPostgresConfirmationType { get; }
        AsyncCommand.IAsyncCommand RebuildAsyncCommand { get; }
        /// <summary>
        /// The rebuild is exposed both as a command for the view and as a method that accepts a
        /// CancellationToken.
        /// </summary>
        Task RebuildAsync(CancellationToken token);
    }
    /// <summary>
    /// IsCheckingForIssues and IsShowingGenerateReport are settable flags, and the three
    /// ShouldInclude flags select what a generated report contains.
    /// </summary>
    public interface ITroubleshootingComponentViewModel : IComponentViewModel
    {
        IReadOnlyList<ITroubleshootingIssue> DetectedIssues { get; }
        string GeneratedReportPath { get; }
        AsyncCommand.IAsyncCommand GenerateReportAsyncCommand { get; }
        bool HasDetectedIssues { get; }
        bool HasGeneratedReport { get; }
        bool HasNoResolution { get; }
        bool IsFindingResolutions { get; }
        bool IsCheckingForIssues { get; set; }
        bool IsShowingGenerateReport { get; set; }
        LinkString ReportGeneratedMessage { get; }
        bool ShouldIncludeLogs { get; set; }
        bool ShouldIncludeStatus { get; set; }
        bool ShouldIncludeSystemInformation { get; set; }

        /// <summary>
        /// The bool result reports whether the source was accepted.
        /// </summary>
        bool AddReportSource(ISystemReportSource source);
        ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description);
        /// <summary>
        /// This overload attaches an investigation callback when the issue is created;
        /// RequestInvestigation on the issue can attach one afterwards.
        /// </summary>
        ITroubleshootingIssue CreateDetectedIssue(IComponentViewModel owner, string description, InvestigateTroubleshootingIssueAsyncCallback investigation);
    }
    /// <summary>
    /// Receives the troubleshooting view model as well as the issue, so an investigation can call
    /// back into it, for example to create further detected issues.
    /// </summary>
    public delegate Task InvestigateTroubleshootingIssueAsyncCallback(ITroubleshootingComponentViewModel troubleshooting, ITroubleshootingIssue issue);
    /// <summary>
    /// Being an IDescriptiveHandle, the issue is closed by disposing it.
    /// </summary>
    public interface ITroubleshootingIssue : IDescriptiveHandle, IDisposable
    {
        ICommand ShowComponentCommand { get; }

        void RequestInvestigation(InvestigateTroubleshootingIssueAsyncCallback investigation);
    }
    public interface ITroubleshootingView
    {
        string ShowGenerateReportPrompt();
    }
    public interface IUserAccountViewModel : IConfigurationDataProvider, INotifyDataErrorInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Provide an opportunity for the user-account component to clear the user account password due to any user
        /// action (e.g. the user canceling re-entry of the password).
        /// </summary>
        event EventHandler UserAccountPasswordCleared;
        ICommand EditUserAccountPasswordCommand { get; }

        bool IsEditingUserAccountPassword { get; }
        bool IsUserAccountMissing { get; }
        string UserAccountName { get; set; }
        string UserAccountPassword { get; set; }
        /// <summary>
        /// IdentityReference is the .NET base type for account identities such as NTAccount and
        /// SecurityIdentifier.
        /// </summary>
        IdentityReference UserAccountIdentityReference { get; }
        UserAccountType UserAccountType { get; set; }
        string UserAccountTypeGroupName { get; }
        /// <summary>
        /// An ISet, so each account type appears at most once.
        /// </summary>
        ISet<UserAccountType> SupportedUserAccountTypes { get; }

        /// <summary>
        /// Sets the Security Identifier (SID) for this object, updating the user account type based on the specified
        /// Security Identifier (SID).
        /// </summary>
        void SetUserAccountSid(string sid);
    }
    interface IUserServicesComponentViewModel
    {
        bool AllowInsecureAccess { get; set; }
    }
    public interface IViewServices
    {
        /// <summary>
        /// Creates the progress dialogs shown while a connection is tested.
        /// </summary>
        IProgressDialogFactory ProgressDialogs { get; }

        ITroubleshootingView Troubleshooting { get; }

        /// <summary>
        /// Returns nothing, so the caller cannot learn how the message was dismissed.
        /// </summary>
        void ShowError(string title, string message);
    }
    public interface IWebServerComponentViewModel
    {
        bool IsInstalled { get; }
        ICommand LaunchConfigurationCommand { get; }
        Task ControlAsync(ServiceControlModes modes, CancellationToken token);
    }
}
