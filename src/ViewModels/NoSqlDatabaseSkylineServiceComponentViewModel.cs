using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using AsyncCommand;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Configures the NoSqlDatabase service.
    /// </summary>
    public class NoSqlDatabaseSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, INoSqlDatabaseSkylineServiceComponentViewModel
    {
        public static readonly string ServiceDescriptorFileName = "NoSqlDatabase.json";
        private const bool ExternalUseTlsDefault = true;

        private readonly ISkylineServiceConfigurationManager _configurationManager;
        private readonly NoSqlDatabaseModel _model;
        private readonly PathViewModel _databasePath;
        private readonly PathViewModel _certKeyPath;
        private readonly UserAccountViewModel _userAccount;
        private readonly IProgressDialogFactory _connectionTestProgressDialogFactory;
        private readonly IApplicationNotifier _notifier;
        private readonly IDatabaseConnectionTester _connectionTester;
        private CancellationTokenSource _connectionTestCancellationSource;
        private string _databaseCacheSizeGBString;
        private string _internalPortString;
        private string _externalPortString;
        private ushort _internalPort;
        private ushort _externalPort;
        private bool _editingPassword;
        private bool _internalUseTls;
        private bool _externalUseTls;
        private bool _testConnectionSuccessful;
        private bool _isCustomConnectionStringFormatInvalid;

        /// <summary>
        /// Initializes a new instance of the <see cref="NoSqlDatabaseSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">The service descriptor that defines this service.</param>
        /// <param name="userAccountViewModel"> The service user account. </param>
        /// <param name="connectionTestProgressDialogFactory">The progress dialog factory.</param> 
        /// <param name="configurationManager">The configuration manager used to load/save certificates.</param>
        /// <param name="notifier"> The notifier used to share critical data between components.</param>
        /// <param name="connectionTester"> The utility object used to perform test connections</param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public NoSqlDatabaseSkylineServiceComponentViewModel(SkylineService service, UserAccountViewModel userAccountViewModel, IProgressDialogFactory connectionTestProgressDialogFactory, ISkylineServiceConfigurationManager configurationManager, IApplicationNotifier notifier, IDatabaseConnectionTester connectionTester)
            : base(service, notifier)
        {
            _configurationManager = configurationManager;

            _model = new NoSqlDatabaseModel();
            _databasePath = new PathViewModel(true, this.Name, LocalizedStrings.DatabaseDatabasePath, LocalizedStrings.NoSqlDatabaseDatabasePathBrowseTitle, true);
            _certKeyPath = new PathViewModel(false, this.Name, LocalizedStrings.NoSqlDatabaseCertKeyPath, LocalizedStrings.NoSqlDatabaseCertKeyPathBrowseTitle, false);
            _userAccount = userAccountViewModel;
            _connectionTestProgressDialogFactory = connectionTestProgressDialogFactory;
            EditDatabasePasswordCommand = new RelayCommand(this.EditDatabasePassword);

            MonitorDataProvider(_databasePath);
            MonitorDataProvider(_certKeyPath);
            MonitorDataProvider(_userAccount);

            InvalidConfigurationIssueDescription = string.Format(LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
            DatabasePathIsNetworkWarning = string.Format(LocalizedStrings.NetworkPathWarning, Name);

            _connectionTester = connectionTester;
            _notifier = notifier;
            TestConnectionCommand = new AsyncRelayCommand(() => TestNoSqlDatabaseConnectionAsync(), () => IsExternal && !HasErrors && !_notifier.IsBusy);
        }

        /// <summary>
        /// Gets a value indicating whether this service component has details to show.
        /// Always returns true.
        /// </summary>
        public override bool HasDetails => true;

        /// <summary>
        /// Event triggered when database password has been cleared.
        /// </summary>
        public event EventHandler DatabasePasswordCleared;

        /// <summary>
        /// Gets the database password edit command.
        /// </summary>
        public ICommand EditDatabasePasswordCommand { get; }

        /// <summary>
        /// Gets or sets NoSqlDatabase Execution Type.
        /// </summary>
        public DatabaseExecutionType NoSqlDatabaseExecutionType
        {
            get
            {
                if (_model.IsExternal)
                {
                    if (!_model.UseCustomConnectionString)
                    {
                        return DatabaseExecutionType.ExternalFields;
                    }
                    return DatabaseExecutionType.ExternalConnectionString;
                }
                return DatabaseExecutionType.Internal;
            }
            set
            {
                if (NoSqlDatabaseExecutionType != value)
                {
                    // ExternalFields and ExternalConnectionString both map to IsExternal true;
                    // only UseCustomConnectionString tells them apart.
                    IsExternal = value == DatabaseExecutionType.ExternalFields || value == DatabaseExecutionType.ExternalConnectionString;
                    UseCustomConnectionString = value == DatabaseExecutionType.ExternalConnectionString;
                    // The change is raised after IsExternal and UseCustomConnectionString are
                    // updated, so listeners read the new mode.
                    OnPropertyChanged(nameof(NoSqlDatabaseExecutionType));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the database user password is currently being edited.
        /// </summary>
        public bool IsEditingDatabasePassword
        {
            get => _editingPassword;

            private set
            {
                if (_editingPassword != value)
                {
                    _editingPassword = value;
                    OnPropertyChanged(nameof(IsEditingDatabasePassword));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an external database is used.
        /// </summary>
        public bool IsExternal
        {
            get => _model.IsExternal;

            set
            {
                if (_model.IsExternal != value)
                {
                    // Switching between internal and external always resets external TLS to its
                    // default, so a TLS choice made for one mode does not carry over silently into
                    // the other.
                    ExternalUseTls = ExternalUseTlsDefault;
                    // The model flag must change before Revalidate runs, because every field
                    // setter reads IsExternal or IsExternalNonCustom to decide whether its value
                    // is required.
                    _model.IsExternal = value;
                    OnConfigurationPropertyChanged(nameof(IsExternal));
                    Revalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether internal database uses Tls.
        /// </summary>
        public bool InternalUseTls
        {
            get => _internalUseTls;
            set
            {
                if (_internalUseTls != value)
                {
                    _internalUseTls = value;
                    OnConfigurationPropertyChanged(nameof(InternalUseTls));
                    Revalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether external database uses Tls.
        /// </summary>
        public bool ExternalUseTls
        {
            get => _externalUseTls;
            set
            {
                if (_externalUseTls != value)
                {
                    _externalUseTls = value;
                    OnConfigurationPropertyChanged(nameof(ExternalUseTls));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use a custom connection string for the NoSql Database.
        /// </summary>
        public bool UseCustomConnectionString
        {
            get => _model.UseCustomConnectionString;
            set
            {
                if (_model.UseCustomConnectionString != value)
                {
                    _model.UseCustomConnectionString = value;
                    OnConfigurationPropertyChanged(nameof(UseCustomConnectionString));
                    Revalidate();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the NoSql Database is configured with an external custom configuration. 
        /// </summary>
        public bool IsExternalCustom
        {
            get => _model.IsExternal && _model.UseCustomConnectionString;
        }

        /// <summary>
        /// Gets a value indicating whether the NoSql Database is configured with an external non-custom configuration. 
        /// </summary>
        public bool IsExternalNonCustom
        {
            get => _model.IsExternal && !_model.UseCustomConnectionString;
        }

        /// <summary>
        /// Gets the database path view model.
        /// </summary>
        public IPathViewModel DatabasePath
        {
            get { return _databasePath; }
        }
        /// <summary>
        /// Gets the cert key path view model.
        /// </summary>
        public IPathViewModel CertKeyPath
        {
            get { return _certKeyPath; }
        }

        /// <summary>
        /// Gets the warning displayed when the database path is inside an UNC path.
        /// </summary>
        public string DatabasePathIsNetworkWarning { get; }

        /// <summary>
        /// Gets or sets the external database host name when an external host is used.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string Host
        {
            get => _model.Host;

            set
            {
                // Trimming comes before validation, so a host of only spaces becomes empty and is
                // reported as a missing field, not an invalid host.
                value = value?.Trim();
                if (IsExternalNonCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Host), nameof(Host));
                }
                else if (IsExternalNonCustom && !NoSqlConnectionStringHelper.IsHostValid(value))
                {
                    SetConfigurationPropertyValidation(LocalizedStrings.InvalidHostError, nameof(Host));
                }
                else
                {
                    ClearPropertyValidation(nameof(Host));
                }
                // Validation runs even when the value is unchanged, so Revalidate can reassign the
                // current value just to refresh errors after a mode switch.
                if (_model.Host != value)
                {
                    _model.Host = value;
                    OnConfigurationPropertyChanged(nameof(Host));
                }
            }
        }

        /// <summary>
        /// Gets or sets the external database port when an external host is used.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string ExternalPort
        {
            get => _externalPortString;

            set
            {
                // This means we don't care about the external port, so skip any validation and just clear it.
                if (!IsExternalNonCustom)
                {
                    ClearPropertyValidation(nameof(ExternalPort));
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Port), nameof(ExternalPort));
                }
                if (_externalPortString != value)
                {
                    _externalPortString = value;
                    OnConfigurationPropertyChanged(nameof(ExternalPort));
                }

                // This means we don't care about the external port, so skip any validation.
                if (!IsExternalNonCustom)
                {
                    return;
                }

                // A port must parse as a ushort and be nonzero, so the accepted range is 1 to
                // 65535; "70000" or "0" are rejected. The parsed number is kept in _externalPort
                // only on success, so a failed entry leaves the last good port in place.
                if (!value.GenericTryParse(out ushort port) || port == 0)
                {
                    SetConfigurationPropertyValidation(LocalizedStrings.InvalidPortError, nameof(ExternalPort));
                }
                else
                {
                    _externalPort = port;
                    ClearPropertyValidation(nameof(ExternalPort));
                }
            }
        }

        /// <summary>
        /// Gets or sets the internal database port when an external host is not used.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string InternalPort
        {
            get => _internalPortString;

            set
            {
                // This means we don't care about the internal port, so skip any validation and just clear it.
                if (_model.IsExternal)
                {
                    ClearPropertyValidation(nameof(InternalPort));
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Port), nameof(InternalPort));
                }
                if (_internalPortString != value)
                {
                    _internalPortString = value;
                    OnConfigurationPropertyChanged(nameof(InternalPort));
                }

                // This means we don't care about the internal port, so skip any validation.
                if (_model.IsExternal)
                {
                    return;
                }

                // Same rule as the external port: 1 to 65535, and _internalPort changes only when
                // parsing succeeds.
                if (!value.GenericTryParse(out ushort port) || port == 0)
                {
                    SetConfigurationPropertyValidation(LocalizedStrings.InvalidPortError, nameof(InternalPort));
                }
                else
                {
                    _internalPort = port;
                    ClearPropertyValidation(nameof(InternalPort));
                }
            }
        }

        /// <summary>
        /// Gets or sets the external database user name when an external database is used.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string User
        {
            get => _model.User;

            set
            {
                value = value?.Trim();
                if (IsExternalNonCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.UserName), nameof(User));
                }
                else if (IsExternalNonCustom && !NoSqlConnectionStringHelper.IsUserValid(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.InvalidCharactersError, LocalizedStrings.UserName), nameof(User));
                }
                else
                {
                    ClearPropertyValidation(nameof(User));
                }
                if (_model.User != value)
                {
                    _model.User = value;
                    OnConfigurationPropertyChanged(nameof(User));
                }
            }
        }

        /// <summary>
        /// Gets or sets the external database user password when an external database is used.
        /// We keep it separate from the DataBase path View Model to avoid exposing it in the model class.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string Password
        {
            get => _model.Password;

            set
            {
                // Unlike host and user, the password is not trimmed and is checked with
                // IsNullOrEmpty, so leading or trailing spaces and a password of only spaces are
                // kept and passed on to validation.
                if (IsExternalNonCustom && string.IsNullOrEmpty(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Password), nameof(Password));
                }
                else if (IsExternalNonCustom && !NoSqlConnectionStringHelper.IsPasswordValid(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.InvalidCharactersError, LocalizedStrings.Password), nameof(Password));
                }
                else
                {
                    ClearPropertyValidation(nameof(Password));
                }
                if (_model.Password != value)
                {
                    _model.Password = value;
                    OnConfigurationPropertyChanged(nameof(Password));
                }
            }
        }

        /// <summary>
        /// Gets or sets the external database custom connection string when a custom connection string is used.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string CustomConnectionString
        {
            get => _model.CustomConnectionString;

            set
            {
                value = value?.Trim();
                if (IsExternalCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.NoSqlDatabaseCustomConnectionString), nameof(CustomConnectionString));
                }
                else if (IsExternalCustom && !NoSqlConnectionStringHelper.IsConnectionStringFormatValid(value))
                {
                    SetConfigurationPropertyValidation(LocalizedStrings.InvalidConnectionStringFormatMessage, nameof(CustomConnectionString));
                    // This flag is set apart from the validation error so the view can react to a
                    // bad format without also flagging an empty string.
                    IsCustomConnectionStringFormatInvalid = true;
                }
                else
                {
                    ClearPropertyValidation(nameof(CustomConnectionString));
                    IsCustomConnectionStringFormatInvalid = false;
                }
                if (_model.CustomConnectionString != value)
                {
                    _model.CustomConnectionString = value;
                    OnConfigurationPropertyChanged(nameof(CustomConnectionString));
                }
            }
        }
        /// <summary>
        /// Gets or sets the database cache size in GB.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string DatabaseCacheSizeGB
        {
            get => _databaseCacheSizeGBString;

            set
            {
                // The text is stored and change is raised before validation, so invalid text is
                // still shown and kept for editing.
                if (_databaseCacheSizeGBString != value)
                {
                    _databaseCacheSizeGBString = value;
                    OnConfigurationPropertyChanged(nameof(DatabaseCacheSizeGB));
                }

                // This means we don't care about the database cache size, so skip any validation and just clear it.
                if (IsExternal)
                {
                    ClearPropertyValidation(nameof(DatabaseCacheSizeGB));
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.NoSqlDatabaseDatabaseCacheSizeGB), nameof(DatabaseCacheSizeGB));
                    return;
                }

                // The cache size must be a nonzero uint in GB; "0", "-1" or "1.5" are rejected and
                // the model keeps its previous size.
                if (!value.GenericTryParse(out uint dbCacheSize) || dbCacheSize == 0)
                {
                    if (!IsExternal)
                    {
                        SetConfigurationPropertyValidation(LocalizedStrings.NoSqlDatabaseInvalidCacheSizeError, nameof(DatabaseCacheSizeGB));
                    }
                }
                else
                {
                    _model.DatabaseCacheSizeGB = dbCacheSize;
                    ClearPropertyValidation(nameof(DatabaseCacheSizeGB));
                }
            }
        }

        /// <summary>
        /// Gets the user account.
        /// </summary>
        public IUserAccountViewModel UserAccount
        {
            get => _userAccount;
        }

        /// <summary>
        /// Gets or sets if the connection test was successful.
        /// </summary>
        public bool ConnectionTestWasSuccessful
        {
            get => _testConnectionSuccessful;
            set
            {
                // There is no equality check here, so every assignment raises a change
                // notification.
                _testConnectionSuccessful = value;
                OnPropertyChanged(nameof(ConnectionTestWasSuccessful));
            }
        }

        /// <summary>
        /// Gets the test connection command.
        /// </summary>
        public IAsyncCommand TestConnectionCommand { get; }

        protected override string InvalidConfigurationIssueDescription { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the custom connection string has invalid format.
        /// </summary>
        public bool IsCustomConnectionStringFormatInvalid
        {
            get => _isCustomConnectionStringFormatInvalid;

            set
            {
                if(_isCustomConnectionStringFormatInvalid != value)
                {
                    _isCustomConnectionStringFormatInvalid = value;
                    OnPropertyChanged(nameof(IsCustomConnectionStringFormatInvalid));
                }                
            }
        }

        /// <inheritdoc />
        public override async Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // When switching back to internal database provider we want to make sure password is cleared and requires
            // the user to enter it again. This way the user is aware what password will be set and avoids the risk
            // of unintentionally connecting to the database with outdated passwords. This is easier to manage
            // than trying to keep track of different saved passwords between internal and external modes.
            if (!_model.IsExternal)
            {
                Password = string.Empty;
                OnDatabasePasswordCleared();
                IsEditingDatabasePassword = true;
            }
            else
            {
                IsEditingDatabasePassword = false;
            }

            // Account changes are committed here before the base apply, which is expected to call
            // SaveConfigurationAsync.
            _userAccount.ApplyChanges();

            await base.ApplyChangesAsync(restartScheduler);
        }

        /// <inheritdoc />
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected override string GenerateValidationIssueDescription(string error) =>
             string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);

        /// <inheritdoc />
        protected override async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // A default path is saved as null rather than as its value.
            var databasePath = _databasePath.IsDefault ? null : _databasePath.Value;

            // Only the TLS flag of the active mode is saved; the other mode's flag is dropped.
            _model.UseTls = (_model.IsExternal && _externalUseTls) || (!_model.IsExternal && _internalUseTls);

            // If the model is using external database or if the checkbox for TLS is not checked, the entered cert key is not set in the model.
            var certKeyPath = (!_model.UseTls || _model.IsExternal || _certKeyPath.IsDefault) ? null : _certKeyPath.Value;

            _model.DatabasePath = databasePath;
            _model.CertKeyPath = certKeyPath;
            // The value saved is the last port that parsed successfully for the active mode, not
            // the text currently in the box.
            _model.Port = _model.IsExternal ? _externalPort : _internalPort;

            // Both saves always run, even if the first reports a change, so the model is saved no
            // matter what the account save returns.
            bool accountChanged = await _userAccount.SaveConfigurationAsync(restartScheduler).ConfigureAwait(true);
            bool changed = await _model.SaveConfigurationAsync(_configurationManager, restartScheduler).ConfigureAwait(true);
            if (accountChanged || changed)
            {
                // One restart request covers both the account changes and the database changes.
                restartScheduler.ScheduleServiceRestarts(RestartRequests.WebServer | RestartRequests.ServiceManager);
            }
        }

        /// <inheritdoc />
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the property
            // setters and change notifications below need.
            await _model.LoadConfigurationAsync(_configurationManager, token).ConfigureAwait(true);

            _databasePath.LoadPath(_model.DatabasePath, _model.DatabasePath == null);
            _certKeyPath.LoadPath(_model.CertKeyPath, false);

            if (_model.IsExternal)
            {
                // In custom connection string mode the port field is left empty, because the port
                // is part of the connection string.
                ExternalPort = _model.UseCustomConnectionString ? string.Empty : _model.Port.ToString();
                InternalPort = string.Empty;
                // The execution type is set after the ports, so when its setter revalidates, the
                // port texts already match the loaded mode.
                NoSqlDatabaseExecutionType = _model.UseCustomConnectionString ? DatabaseExecutionType.ExternalConnectionString : DatabaseExecutionType.ExternalFields;
            }
            else
            {
                InternalPort = _model.Port.ToString();
                ExternalPort = string.Empty;
                NoSqlDatabaseExecutionType = DatabaseExecutionType.Internal;
            }
            OnPropertyChanged(nameof(InternalPort));
            OnPropertyChanged(nameof(ExternalPort));

            DatabaseCacheSizeGB = _model.DatabaseCacheSizeGB.ToString();
            OnPropertyChanged(nameof(DatabaseCacheSizeGB));

            // Automatically enable editing of the password in all modes except when using an
            // external database without a custom connection string. Avoids the extra interaction
            // of clicking edit password button on every configuration open.
            if (!(_model.IsExternal && !_model.UseCustomConnectionString))
            {
                IsEditingDatabasePassword = true;
                Host = string.Empty;
                User = string.Empty;
                Password = string.Empty;
                OnDatabasePasswordCleared();
            }
            else
            {
                IsEditingDatabasePassword = false;
            }
            OnPropertyChanged(nameof(Host));
            OnPropertyChanged(nameof(User));
            OnPropertyChanged(nameof(NoSqlDatabaseExecutionType));
            OnPropertyChanged(nameof(IsExternal));

            // The backing fields are written directly so the public setters' Revalidate and TLS
            // reset are skipped; the inactive mode's TLS flag loads as false.
            _internalUseTls = !IsExternal && _model.UseTls;
            OnPropertyChanged(nameof(InternalUseTls));

            _externalUseTls = IsExternal && _model.UseTls;
            OnPropertyChanged(nameof(ExternalUseTls));

            OnPropertyChanged(nameof(UseCustomConnectionString));
            OnPropertyChanged(nameof(CustomConnectionString));
            // This runs after all fields are loaded so that validation errors reflect the loaded
            // mode and values.
            Revalidate();

            await _userAccount.LoadConfigurationAsync(token).ConfigureAwait(true);
        }

        /// <inheritdoc />
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Every property change re-evaluates the test command's CanExecute, which depends on
            // IsExternal, HasErrors and the notifier being busy.
            TestConnectionCommand.ResetExecution();
            // Reset to false to stop association from broken rules after any property changes,
            // unless explicitly set to True by TestNoSqlDatabaseConnectionAsync
            if(propertyName != nameof(ConnectionTestWasSuccessful))
            {
                ConnectionTestWasSuccessful = false;
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _connectionTestCancellationSource?.Dispose();
            }
            base.Dispose(disposing);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void Revalidate()
        {
            // Each field is reassigned to itself only to rerun the setter's mode-dependent
            // validation; the equality checks stop these writes from raising spurious changes.
            InternalPort = _internalPortString;
            // The cache text is rebuilt from the model, so text that failed to parse is replaced
            // by the last valid size.
            DatabaseCacheSizeGB = _model.DatabaseCacheSizeGB.ToString();
            Host = _model.Host;
            ExternalPort = _externalPortString;
            User = _model.User;
            Password = _model.Password;
            ExternalUseTls = _externalUseTls;
            CustomConnectionString = _model.CustomConnectionString;
            if (_model.IsExternal)
            {
                _databasePath.IsEnabled = false;
                _certKeyPath.IsEnabled = false;
            }
            else
            {
                _databasePath.IsEnabled = true;
                // The certificate path is editable only for the internal database with TLS on.
                _certKeyPath.IsEnabled = _internalUseTls;
            }
            OnPropertyChanged(nameof(IsExternalCustom));
            OnPropertyChanged(nameof(IsExternalNonCustom));
        }
        private void EditDatabasePassword()
        {
            IsEditingDatabasePassword = true;

            // Need to trigger issue to occur immediately so the UI can be updated at the same time the
            // password is editable. Otherwise, there will be a delayed UI update after the password box is editable.
            Password = string.Empty;

            OnDatabasePasswordCleared();
        }

        private void OnDatabasePasswordCleared()
        {
            DatabasePasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        private async Task TestNoSqlDatabaseConnectionAsync()
        {
            // If the test throws, the flag stays false because the final line is never reached;
            // getting there at all means the test succeeded.
            ConnectionTestWasSuccessful = false;
            using (_notifier.BeginBusySession(LocalizedStrings.NoSqlDatabaseTestingConnection))
            {
                await TestConnectionWithProgressDialogAsync();
            }
            ConnectionTestWasSuccessful = true;
        }

        private async Task TestConnectionWithProgressDialogAsync()
        {
            // The test is started before the dialog is shown, so the dialog watches a task that is
            // already running and can cancel it through the shared source.
            Task testConnectionTask = SetupTestConnectionTaskAsync();
            if (_connectionTestProgressDialogFactory != null)
            {
                var progressDialog = _connectionTestProgressDialogFactory.CreateProgressDialog(testConnectionTask, _connectionTestCancellationSource);
                await progressDialog.ShowDialogAsync();
            }
            // Awaiting the task again passes a failure or cancellation on to the caller even after
            // the dialog has closed.
            await testConnectionTask;
        }

        private Task SetupTestConnectionTaskAsync()
        {
            string connectionString = CreateConnectionString();
            CreateTestConnectionCancellationTokenSource();
            return _connectionTester.TestConnectionAsync(connectionString, _connectionTestCancellationSource.Token);
        }

        private string CreateConnectionString()
        {
            if (!UseCustomConnectionString)
            {
                // Built from the last successfully parsed external port, not the raw port text.
                return NoSqlConnectionStringHelper.CreateConnectionStringFromFields(Host, _externalPort, User, Password, ExternalUseTls);
            }
            else
            {
                return NoSqlConnectionStringHelper.TransformCustomConnectionString(CustomConnectionString);
            }
        }

        private void CreateTestConnectionCancellationTokenSource()
        {
            // The source is reused across tests until one is cancelled; a cancelled source would
            // cancel the next test at once, so it is replaced.
            if (_connectionTestCancellationSource == null)
            {
                _connectionTestCancellationSource = new CancellationTokenSource();
            }
            else if (_connectionTestCancellationSource.IsCancellationRequested)
            {
                _connectionTestCancellationSource.Dispose();
                _connectionTestCancellationSource = new CancellationTokenSource();
            }
        }

        public override void RevertChanges()
        {
            base.RevertChanges();
            // Revalidation follows the base revert so that errors and enabled states match the
            // restored values.
            Revalidate();
        }
    }
}
