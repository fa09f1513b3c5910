using AsyncCommand;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Class for converting a SqlDatabase SkylineService into a ViewModel.
    /// </summary>
    public class SqlDatabaseSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, ISqlDatabaseSkylineServiceComponentViewModel,
        IPostgresDatabaseSkylineServiceComponentViewModel
    {
        /// <summary>
        /// The file name of the service descriptor .json file.
        /// </summary>
        public static readonly string ServiceDescriptorFileName = "SqlDatabase.json";

        #region private fields
        private readonly SqlDatabaseModel _model;
        private readonly PathViewModel _databasePath;
        private readonly PathViewModel _externalNonCustomCertificatePath;
        private readonly PathViewModel _externalCustomCertificatePath;
        private readonly ISkylineServiceConfigurationManager _configurationManager;
        private readonly IApplicationNotifier _notifier;
        private readonly IProgressDialogFactory _connectionTestProgressDialogFactory;
        private readonly IDatabaseConnectionTester _connectionTester;
        private CancellationTokenSource _connectionTestCancellationSource = null;
        private ushort _internalPort;          // The current internal port used as the current port on internal execution type to verify if values have changed between internal and external.
        private ushort _externalPort;          // The current external port used as the current port on external execution type to verify if values have changed between internal and external.
        private string _internalPortString;    // The current internal port used as the current port value in the UI
        private string _externalPortString;    // The current external port used as the current port value in the UI
        private string _internalDatabase;      // The current internal database name used as the current database name on internal execution type to verify if values have changed between internal and external.
        private string _externalDatabase;      // The current external database name used as the current database name on external execution type to verify if values have changed between internal and external.
        private bool _editingPassword;
        private string _sharedBufferSizeGBString;
        private string _temporaryBufferSizeMBString;
        private string _workingMemorySizeMBString;
        private bool _testConnectionSuccessful;
        private string _userAccountWarningMessage;
        #endregion
        private readonly UserAccountViewModel _userAccount;

        /// <summary>
        /// Instantiates a SkylineSqlDatabase corresponding to the Sql Database service.
        /// </summary>
        public SqlDatabaseSkylineServiceComponentViewModel(
            SkylineService service,
            UserAccountViewModel userAccountViewModel,
            IProgressDialogFactory connectionTestProgressDialogFactory,
            ISkylineServiceConfigurationManager configurationManager,
            IApplicationNotifier notifier,
            IDatabaseConnectionTester connectionTester,
            IServiceDescriptorFileManager descriptorManager) : base(service, notifier)
        {
            _configurationManager = configurationManager;
            _model = new SqlDatabaseModel(descriptorManager);

            EditDatabasePasswordCommand = new RelayCommand(EditDatabasePassword);

            var certificateFileExtensions = new List<FileExtensions>()
            {
                new FileExtensions
                {
                    Label = LocalizedStrings.Certificates,
                    Extensions = "*.cer;*.crt;*.pem"
                },
                new FileExtensions
                {
                    Label = LocalizedStrings.AllFiles,
                    Extensions = "*.*"
                }
            };

            _userAccount = userAccountViewModel;

            _databasePath = new PathViewModel(
                    true,
                    Name,
                    LocalizedStrings.DatabaseDatabasePath,
                    LocalizedStrings.NoSqlDatabaseDatabasePathBrowseTitle,
                    true);

            _externalNonCustomCertificatePath = new PathViewModel(
                false,
                Name,
                LocalizedStrings.PostgresDatabaseCertificate,
                LocalizedStrings.PostgresDatabaseCertificatePathBrowseTitle,
                false,
                certificateFileExtensions);

            _externalCustomCertificatePath = new PathViewModel(
                false,
                Name,
                LocalizedStrings.PostgresDatabaseCertificate,
                LocalizedStrings.PostgresDatabaseCertificatePathBrowseTitle,
                false,
                certificateFileExtensions);

            // Both the path and the account affect the write-access check, so a change to either
            // one runs it again.
            _databasePath.ValueChanged += ValidateAccessToDatabasePath;
            _userAccount.ValueChanged += ValidateAccessToDatabasePath;
            MonitorDataProvider(_userAccount);
            MonitorDataProvider(_databasePath);

            MonitorDataProvider(_externalNonCustomCertificatePath);
            _externalNonCustomCertificatePath.ValueChanged += CertificatePath_ValueChanged;

            MonitorDataProvider(_externalCustomCertificatePath);
            _externalCustomCertificatePath.ValueChanged += CertificatePath_ValueChanged;

            // This is not dynamic. Set the properties once so we don't have to listen to changes to the display name.
            InvalidConfigurationIssueDescription = string.Format(
                CultureInfo.InvariantCulture,
                LocalizedStrings.GenericServiceConfigurationInvalidDetectedError,
                Name);
            DatabasePathIsNetworkWarning = string.Format(
                CultureInfo.InvariantCulture,
                LocalizedStrings.NetworkPathWarning,
                Name);

            _connectionTestProgressDialogFactory = connectionTestProgressDialogFactory;
            _connectionTester = connectionTester;
            _notifier = notifier;
            // Testing is allowed only in external mode, with no validation errors and nothing else
            // busy. ResetExecution in OnPropertyChanged refreshes this state.
            TestConnectionCommand = new AsyncRelayCommand(
                TestSqlDatabaseConnectionAsync,
                () => IsExternal && !HasErrors && !_notifier.IsBusy);
        }

        #region public properties
        /// <summary>
        /// Gets the Database Path for storing internal database data.
        /// </summary>
        public IPathViewModel DatabasePath => _databasePath;

        /// <summary>
        /// Gets the error message from validating user account access to run the Sql database.
        /// </summary>
        public string UserAccountWarningMessage
        {
            get { return _userAccountWarningMessage; }
            private set
            {
                if (value != _userAccountWarningMessage)
                {
                    _userAccountWarningMessage = value;
                    OnPropertyChanged(nameof(UserAccountWarningMessage));
                    OnPropertyChanged(nameof(HasUserAccountWarning));
                }
            }
        }

        /// <summary>
        /// Gets if the user account has a warning.
        /// </summary>
        public bool HasUserAccountWarning => !string.IsNullOrEmpty(UserAccountWarningMessage);

        /// <summary>
        /// Gets the warning message that specifies that a network path is being used for the database data path.
        /// </summary>
        public string DatabasePathIsNetworkWarning { get; }

        /// <summary>
        /// Gets whether this service has the details flyout.
        /// </summary>
        public override bool HasDetails => true;

        /// <summary>
        /// Gets the user account information with which to run the Sql Database as.
        /// </summary>
        public IUserAccountViewModel UserAccount => _userAccount;

        /// <summary>
        /// Gets or sets the name of the database used when executing Sql Database as an internal service.
        /// </summary>
        public string InternalDatabase
        {
            get
            {
                return _internalDatabase;
            }

            set
            {
                value = value?.Trim();
                if (_internalDatabase != value)
                {
                    _internalDatabase = value;
                    OnConfigurationPropertyChanged(nameof(InternalDatabase));
                }
                // A blank name is an error only in internal mode. In other modes this field is not
                // used, so its error is cleared.
                if (!_model.IsExternal && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.PostgresDatabaseDatabaseName), nameof(InternalDatabase));
                }
                else
                {
                    ClearPropertyValidation(nameof(InternalDatabase));
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the database used when executing Sql Database as an external service.
        /// </summary>
        public string ExternalDatabase
        {
            get
            {
                return _externalDatabase;
            }

            set
            {
                value = value?.Trim();
                if (_externalDatabase != value)
                {
                    _externalDatabase = value;
                    OnConfigurationPropertyChanged(nameof(ExternalDatabase));
                }
                // Name rules apply only in external-fields mode. A custom connection string
                // supplies its own database.
                if (IsExternalNonCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.PostgresDatabaseDatabaseName), nameof(ExternalDatabase));
                }
                else if (IsExternalNonCustom && !SqlConnectionStringHelper.IsDatabaseValid(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.InvalidCharactersError,
                            LocalizedStrings.PostgresDatabaseDatabaseName), nameof(ExternalDatabase));
                }
                else
                {
                    ClearPropertyValidation(nameof(ExternalDatabase));
                }
            }
        }

        /// <summary>
        /// Gets or sets the host used when executing Sql Database as an external service.
        /// </summary>
        public string Host
        {
            get
            {
                return _model.Host;
            }

            set
            {
                value = value?.Trim();

                if (IsExternalNonCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.Host),
                        nameof(Host));
                }
                else if (IsExternalNonCustom && !SqlConnectionStringHelper.IsHostValid(value))
                {
                    SetConfigurationPropertyValidation(LocalizedStrings.InvalidHostError, nameof(Host));
                }
                else
                {
                    ClearPropertyValidation(nameof(Host));
                }

                // Validation runs before the change check, so reassigning the same value through
                // the reset still refreshes the field's error after a mode change.
                if (_model.Host != value)
                {
                    _model.Host = value;
                    OnConfigurationPropertyChanged(nameof(Host));
                }
            }
        }

        /// <summary>
        /// Gets or sets the port used when executing Sql Database as an internal service.
        /// </summary>
        public string InternalPort
        {
            get
            {
                return _internalPortString;
            }

            set
            {
                // Validation errors come from the first block, and parsing happens in the second.
                // When the text is blank, the required-field error is then replaced by the
                // invalid-port error, since an empty string fails to parse.
                if (_model.IsExternal)
                {
                    // No validations are done for internal ports while executing an external SqlDatabase so clear
                    // all previous validations.
                    ClearPropertyValidation(nameof(InternalPort));
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.Port), nameof(InternalPort));
                }
                // The raw text is stored even when it is invalid, so the user's input survives
                // mode switches. _internalPort keeps the last value that parsed.
                if (_internalPortString != value)
                {
                    _internalPortString = value;
                    OnConfigurationPropertyChanged(nameof(InternalPort));
                }

                // SqlDatabase.json supports leading and trailing whitespace. We'll trim the
                // whitespace in the backend.
                if (_model.IsExternal)
                {
                    // No validations are done for internal ports while executing an external SqlDatabase
                    ClearPropertyValidation(nameof(InternalPort));
                }
                else
                {
                    // Port 0 is rejected, and the ushort type limits accepted values to 1–65535.
                    // Anything else keeps the earlier parsed port.
                    if (!value.GenericTryParse(out ushort port)
                        || port == 0)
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
        }

        /// <summary>
        /// Gets or sets the port used when executing Sql Database as an external service.
        /// </summary>
        public string ExternalPort
        {
            get
            {
                return _externalPortString;
            }

            set
            {
                // Works the same way as InternalPort, but validation only applies in
                // external-fields mode. Custom connection strings carry their own port.
                if (!IsExternalNonCustom)
                {
                    // No validations are done for external ports while executing internal or external custom SqlDatabase so
                    // clear all previous validations.
                    ClearPropertyValidation(nameof(ExternalPort));
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.Port), nameof(ExternalPort));
                }

                if (_externalPortString != value)
                {
                    _externalPortString = value;
                    OnConfigurationPropertyChanged(nameof(ExternalPort));
                }

                // SqlDatabase.json supports leading and trailing whitespace. We'll trim the
                // whitespace in the backend.
                if (!IsExternalNonCustom)
                {
                    // No validations are done for external ports while executing internal or external custom SqlDatabase
                    ClearPropertyValidation(nameof(ExternalPort));
                }
                else
                {
                    // Only a port that parses and is not zero updates _externalPort. That field is
                    // what SaveConfigurationAsync and the connection test use.
                    if (!value.GenericTryParse(out ushort port)
                        || port == 0)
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
        }

        /// <summary>
        /// Gets or sets the user used when executing Sql Database as an external service.
        /// </summary>
        public string User
        {
            get
            {
                return _model.User;
            }

            set
            {
                value = value?.Trim();
                if (IsExternalNonCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.UserName), nameof(User));
                }
                else if (IsExternalNonCustom && !SqlConnectionStringHelper.IsUserValid(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.InvalidCharactersError,
                            LocalizedStrings.UserName), nameof(User));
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
        /// Gets or sets the password used when executing Sql Database as an external service.
        /// </summary>
        public string Password
        {
            get
            {
                return _model.Password;
            }

            set
            {
                // This uses IsNullOrEmpty, not whitespace, and the value is not trimmed, because
                // spaces can be part of a password.
                if (IsExternalNonCustom && string.IsNullOrEmpty(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.Password), nameof(Password));
                }
                else if (IsExternalNonCustom && !SqlConnectionStringHelper.IsPasswordValid(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.InvalidCharactersError,
                            LocalizedStrings.Password), nameof(Password));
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
        /// Gets or sets whether the external non-custom connection requires TLS.
        /// </summary>
        public bool ExternalNonCustomUseTls
        {
            get => _model.UseTls;
            set
            {
                if (_model.UseTls != value)
                {
                    _model.UseTls = value;
                    OnConfigurationPropertyChanged(nameof(ExternalNonCustomUseTls));
                }

                // Runs on every assignment, including an unchanged value, so the reset after a
                // mode change updates the picker.
                UpdateExternalNonCustomCertificatePathEnabledState();
            }
        }

        /// <summary>
        /// Gets the certificate to use when the external non-custom connection requires TLS.
        /// </summary>
        public IPathViewModel ExternalNonCustomCertificatePath => _externalNonCustomCertificatePath;

        /// <summary>
        /// Gets the certificate to use when the external custom connection requires TLS.
        /// </summary>
        public IPathViewModel ExternalCustomCertificatePath => _externalCustomCertificatePath;

        /// <summary>
        /// Occurs when the database password has been cleared by the view model.
        /// </summary>
        public event EventHandler DatabasePasswordCleared;

        /// <summary>
        /// Gets the EditDatabasePassword command object for allowing the user to edit the
        /// database password to change it.
        /// </summary>
        public ICommand EditDatabasePasswordCommand { get; }

        /// <summary>
        /// Gets or sets whether the user is editing the database password or not.
        /// </summary>
        public bool IsEditingDatabasePassword
        {
            get
            {
                return _editingPassword;
            }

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
        /// Gets or sets whether the database should use an external service. If true, then
        /// the system will try to communicate with an external instance rather than an internal
        /// service running on the system.
        /// </summary>
        public bool IsExternal
        {
            get
            {
                return _model.IsExternal;
            }
            set
            {
                if (_model.IsExternal != value)
                {
                    _model.IsExternal = value;
                    OnConfigurationPropertyChanged(nameof(IsExternal));
                    // Validation for the other fields depends on this flag, so they are checked
                    // again when it changes.
                    ResetFieldsOnDatabaseExecutionTypeChange();
                }
            }
        }

        /// <summary>
        /// True when the user is using a custom connection string
        /// </summary>
        public bool IsExternalCustom
        {
            get { return _model.IsExternal && _model.UseCustomConnectionString; }
        }

        /// <summary>
        /// True when the user is not using a custom connection string
        /// </summary>
        public bool IsExternalNonCustom
        {
            get { return _model.IsExternal && !_model.UseCustomConnectionString; }
        }

        /// <summary>
        /// Gets or sets whether external database should use a custom connection string.
        /// </summary>
        public bool UseCustomConnectionString
        {
            get
            {
                return _model.UseCustomConnectionString;
            }
            set
            {
                if (_model.UseCustomConnectionString != value)
                {
                    _model.UseCustomConnectionString = value;
                    OnConfigurationPropertyChanged(nameof(UseCustomConnectionString));
                    ResetFieldsOnDatabaseExecutionTypeChange();
                }
            }
        }

        /// <summary>
        /// Gets or sets an SQL Server connection string that the database service is configured to use. (Optional)
        /// </summary>
        public string CustomConnectionString
        {
            get
            {
                return _model.CustomConnectionString;
            }
            set
            {
                value = value?.Trim();
                if (IsExternalCustom && string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.PostgresDatabaseCustomConnectionString), nameof(CustomConnectionString));
                }
                else if (IsExternalCustom && !SqlConnectionStringHelper.IsConnectionStringFormatValid(value))
                {
                    SetConfigurationPropertyValidation(
                        LocalizedStrings.InvalidConnectionStringFormatMessage,
                        nameof(CustomConnectionString));
                }
                else
                {
                    ClearPropertyValidation(nameof(CustomConnectionString));
                }

                if (_model.CustomConnectionString != value)
                {
                    _model.CustomConnectionString = value;
                    OnConfigurationPropertyChanged(nameof(CustomConnectionString));
                }
                // Runs on every assignment so the picker follows both a string change and a mode
                // change.
                UpdateExternalCustomCertificatePathEnabledState();
            }
        }

        /// <summary>
        /// Gets the command that tests the connection to the external database.
        /// </summary>
        public IAsyncCommand TestConnectionCommand { get; }

        /// <summary>
        /// Gets or sets whether the last test connection was successful.
        /// </summary>
        public bool ConnectionTestWasSuccessful
        {
            get
            {
                return _testConnectionSuccessful;
            }
            set
            {
                // Notification is raised on every assignment, even when the value is the same.
                _testConnectionSuccessful = value;
                OnPropertyChanged(nameof(ConnectionTestWasSuccessful));
            }
        }

        /// <summary>
        /// Gets or sets whether the database should start an internal service or connect to an external service.
        /// </summary>
        public DatabaseExecutionType SqlDatabaseExecutionType
        {
            get
            {
                if (_model.IsExternal)
                {
                    return _model.UseCustomConnectionString ? DatabaseExecutionType.ExternalConnectionString : DatabaseExecutionType.ExternalFields;
                }
                return DatabaseExecutionType.Internal;
            }
            set
            {
                // This maps the current state to the enum's integer values 1 = Internal, 2 =
                // ExternalFields, 3 = ExternalConnectionString. It only works while
                // DatabaseExecutionType keeps those numeric values.
                int selectedIndex = _model.IsExternal ? _model.UseCustomConnectionString ? 3 : 2 : 1;
                if (selectedIndex != (int)value)
                {
                    // The two setters below each reset and revalidate the fields, so the validation
                    // rules that depend on IsExternalNonCustom and IsExternalCustom see the new mode.
                    // IsExternal is set before UseCustomConnectionString. When going from internal
                    // to connection string, the first reset briefly validates as external-fields
                    // before the second reset corrects it.
                    IsExternal = value == DatabaseExecutionType.ExternalFields || value == DatabaseExecutionType.ExternalConnectionString;
                    UseCustomConnectionString = value == DatabaseExecutionType.ExternalConnectionString;
                    // Change notification is raised after the model flags change, so listeners
                    // read the new mode.
                    OnPropertyChanged(nameof(SqlDatabaseExecutionType));
                }
            }
        }

        /// <summary>
        /// Gets or sets the buffer size in GB that the database server will use.
        /// </summary>
        public string DatabaseSharedBufferSizeGB
        {
            get
            {
                return _sharedBufferSizeGBString;
            }
            set
            {
                if (_sharedBufferSizeGBString != value)
                {
                    _sharedBufferSizeGBString = value;
                    OnConfigurationPropertyChanged(nameof(DatabaseSharedBufferSizeGB));
                }
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.PostgresDatabaseSharedBuffersSize), nameof(DatabaseSharedBufferSizeGB));
                }
                else if (!value.GenericTryParse(out uint size) || size == 0)
                {
                    SetConfigurationPropertyValidation(
                        LocalizedStrings.PostgresDatabaseInvalidSharedBufferSizeError, nameof(DatabaseSharedBufferSizeGB));
                }
                else
                {
                    // The size obtained from the User Interface is in GB
                    _model.SharedBufferSizeGB = size;
                    ClearPropertyValidation(nameof(DatabaseSharedBufferSizeGB));
                }
            }
        }

        /// <summary>
        /// Gets or sets the size of the temporary buffers in MB that the database server will use.
        /// </summary>
        public string DatabaseTemporaryBufferSizeMB
        {
            get
            {
                return _temporaryBufferSizeMBString;
            }
            set
            {
                if (_temporaryBufferSizeMBString != value)
                {
                    _temporaryBufferSizeMBString = value;
                    OnConfigurationPropertyChanged(nameof(DatabaseTemporaryBufferSizeMB));
                }
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.PostgresDatabaseTemporaryBufferSize), nameof(DatabaseTemporaryBufferSizeMB));
                }
                else if (!value.GenericTryParse(out uint size) || size == 0)
                {
                    SetConfigurationPropertyValidation(
                        LocalizedStrings.PostgresDatabaseInvalidTemporaryBufferSizeError, nameof(DatabaseTemporaryBufferSizeMB));
                }
                else
                {
                    // DatabaseTemporaryBufferSizeMB from the UI is in MB
                    _model.TempBufferSizeMB = size;
                    ClearPropertyValidation(nameof(DatabaseTemporaryBufferSizeMB));
                }
            }
        }
        /// <summary>
        /// Gets or sets the size of the working memory that the database server will use.
        /// </summary>
        public string DatabaseWorkingMemorySizeMB
        {
            get
            {
                return _workingMemorySizeMBString;
            }
            set
            {
                if (_workingMemorySizeMBString != value)
                {
                    _workingMemorySizeMBString = value;
                    OnConfigurationPropertyChanged(nameof(DatabaseWorkingMemorySizeMB));
                }
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.PostgresDatabaseWorkingMemorySize), nameof(DatabaseWorkingMemorySizeMB));
                }
                else if (!value.GenericTryParse(out uint size) || size == 0)
                {
                    SetConfigurationPropertyValidation(
                        LocalizedStrings.PostgresDatabaseInvalidWorkingMemorySizeError, nameof(DatabaseWorkingMemorySizeMB));
                }
                else
                {
                    // DatabaseWorkingMemorySizeMB from the UI is in MB
                    _model.WorkingMemorySizeMB = size;
                    ClearPropertyValidation(nameof(DatabaseWorkingMemorySizeMB));
                }
            }
        }
        #endregion // public properties

        #region base overrides

        /// <summary>
        ///  Assigns the appropriate value in errors in the case of an invalid service configuration.
        /// </summary>
        protected override string InvalidConfigurationIssueDescription { get; }

        /// <summary>
        /// Creates the description of a validation issue for this service.
        /// </summary>
        /// <param name="error">The validation error.</param>
        /// <returns>The formatted issue description.</returns>
        protected override string GenerateValidationIssueDescription(string error)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                LocalizedStrings.GenericServiceConfigurationInvalidError,
                Name,
                error);
        }

        /// <summary>
        /// Overrides the base method to handle writing the data from a PathViewModel
        /// and a ListenPortViewModel into persisted storage.
        /// </summary>
        /// <param name="restartScheduler">Used to defer restart requests until all
        ///     configuration changes have been made.</param>
        /// <returns>
        /// A task that represents the asynchronous write operation.
        /// </returns>
        protected override async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // A path left at its default is saved as null, so the model falls back to the
            // service's own default. LoadConfigurationAsync treats null as the default again.
            var databasePath = _databasePath.IsDefault ? null : _databasePath.Value;
            _model.DatabasePath = databasePath;
            // Internal and external port and database name are kept separately in the view model.
            // Only the set for the active mode is written to the single model field.
            _model.Port = _model.IsExternal ? _externalPort : _internalPort;
            _model.Database = _model.IsExternal ? _externalDatabase : _internalDatabase;

            // Only the certificate for the active external mode is saved. Internal mode clears it.
            if (IsExternalCustom)
            {
                _model.TlsCertificatePath = _externalCustomCertificatePath.Value;
            }
            else if (IsExternalNonCustom)
            {
                _model.TlsCertificatePath = _externalNonCustomCertificatePath.Value;
            }
            else
            {
                _model.TlsCertificatePath = null;
            }

            // ConfigureAwait(true) keeps the work on the UI thread, because the code that follows
            // touches view-model state.
            bool dbConfigChanged = await _model.SaveConfigurationAsync(_configurationManager, restartScheduler)
                    .ConfigureAwait(true);
            bool accountConfigChanged = await _userAccount.SaveConfigurationAsync(restartScheduler)
                .ConfigureAwait(true);

            // Either change restarts the web server and the service manager. The restart is only
            // scheduled here, and the caller's scheduler decides when it runs.
            if (dbConfigChanged || accountConfigChanged)
            {
                restartScheduler.ScheduleServiceRestarts(
                    RestartRequests.WebServer | RestartRequests.ServiceManager);
            }
        }

        /// <summary>
        /// Overrides the base method to handle loading the connection configuration, and database path
        /// into the view model.
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous read operation.
        /// </returns>
        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            await _model.LoadConfigurationAsync(_configurationManager, token).ConfigureAwait(true);
            // A null stored path means the default location, so the path view model is marked as
            // default.
            _databasePath.LoadPath(_model.DatabasePath, (_model.DatabasePath == null));

            string customCertificatePathValue = string.Empty;
            string nonCustomCertificatePathValue = string.Empty;

            if (_model.IsExternal)
            {
                // In custom-connection mode the port comes from the connection string, so the
                // external port box is left empty.
                ExternalPort = _model.UseCustomConnectionString ? string.Empty : _model.Port.ToString(CultureInfo.InvariantCulture);
                InternalPort = string.Empty;
                ExternalDatabase = _model.Database;
                InternalDatabase = string.Empty;
                // This is set after the ports and names are filled in. If the stored mode differs
                // from the view model's current mode, its setters reset the fields and validate
                // these values.
                SqlDatabaseExecutionType = _model.UseCustomConnectionString ? DatabaseExecutionType.ExternalConnectionString : DatabaseExecutionType.ExternalFields;
                if (_model.UseCustomConnectionString)
                {
                    customCertificatePathValue = _model.TlsCertificatePath;
                }
                else
                {
                    nonCustomCertificatePathValue = _model.TlsCertificatePath;
                }
            }
            else
            {
                InternalPort = _model.Port.ToString(CultureInfo.InvariantCulture);
                ExternalPort = string.Empty;
                InternalDatabase = _model.Database;
                ExternalDatabase = string.Empty;
                SqlDatabaseExecutionType = DatabaseExecutionType.Internal;
            }

            if (_model.IsExternal && !_model.UseCustomConnectionString)
            {
                IsEditingDatabasePassword = false;
            }
            else
            {
                // Outside external-fields mode, the host, user and password are not used. They are
                // blanked, and the view is told to clear its password box.
                IsEditingDatabasePassword = true;
                Host = string.Empty;
                User = string.Empty;
                Password = string.Empty;
                OnDatabasePasswordCleared();
            }

            // Certificates load after the mode is set. The one that does not belong to the loaded
            // mode gets an empty string, so a stale value from another mode is not kept.
            _externalCustomCertificatePath.LoadPath(customCertificatePathValue, false);
            _externalNonCustomCertificatePath.LoadPath(nonCustomCertificatePathValue, false);

            OnPropertyChanged(nameof(SqlDatabaseExecutionType));
            OnPropertyChanged(nameof(IsExternal));
            OnPropertyChanged(nameof(Host));
            OnPropertyChanged(nameof(User));
            OnPropertyChanged(nameof(UseCustomConnectionString));
            OnPropertyChanged(nameof(CustomConnectionString));
            OnPropertyChanged(nameof(ExternalNonCustomUseTls));
            // Assigning through the setters validates the stored sizes and records them in the UI
            // strings.
            DatabaseSharedBufferSizeGB = _model.SharedBufferSizeGB.ToString(CultureInfo.CurrentCulture);
            DatabaseTemporaryBufferSizeMB = _model.TempBufferSizeMB.ToString(CultureInfo.CurrentCulture);
            DatabaseWorkingMemorySizeMB = _model.WorkingMemorySizeMB.ToString(CultureInfo.CurrentCulture);
            await _userAccount.LoadConfigurationAsync(token).ConfigureAwait(true);
            // Runs last so that every field is validated against the final mode and the user
            // account state.
            ResetFieldsOnDatabaseExecutionTypeChange();
        }

        /// <summary>
        /// Applies the changes to the model and restarts running services that have been affected by changes.
        /// </summary>
        /// <param name="restartScheduler">Used to defer restart requests until all configuration changes have been made.</param>
        /// <returns>A representation of an asynchronous operation that applies the changes.</returns>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Set password to empty before saving to config to avoid storing password hash in the file
            if (!_model.IsExternal)
            {
                Password = string.Empty;
                OnDatabasePasswordCleared();
                IsEditingDatabasePassword = true;
            }
            else
            {
                // In external mode the stored password stays as it is, and the box returns to its
                // read-only state until someone chooses to edit it.
                IsEditingDatabasePassword = false;
            }

            _userAccount.ApplyChanges();
            // The account changes are applied before the base class saves, which in turn calls
            // SaveConfigurationAsync.
            return base.ApplyChangesAsync(restartScheduler);
        }

        /// <summary>
        /// Overrides the base method to add handling for resetting the ErrorsChanged event after
        /// each changed property.
        /// </summary>
        /// <param name="propertyName"></param>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Any property change makes the earlier connection-test result stale, so the command's
            // state is reset and the success flag is cleared.
            base.OnPropertyChanged(propertyName);
            TestConnectionCommand.ResetExecution();
            // This excludes the success flag itself. Without the check, setting
            // ConnectionTestWasSuccessful would call back in here without end.
            if (propertyName != nameof(ConnectionTestWasSuccessful))
            {
                ConnectionTestWasSuccessful = false;
            }
        }

        /// <summary>
        /// Reverts the fields changed on database execution type
        /// </summary>
        public override void RevertChanges()
        {
            base.RevertChanges();
            ResetFieldsOnDatabaseExecutionTypeChange();
        }

        /// <summary>
        /// Dispose <see cref="_connectionTestCancellationSource"/>
        /// </summary>
        /// <param name="disposing">
        /// True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _connectionTestCancellationSource?.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion // base overrides

        #region private functions
        /// <summary>
        /// Sets every field back through its own setter so its validation runs again under the
        /// current execution mode. Fields that the mode does not use lose their errors, and fields
        /// that have become required gain them. Call this after any change to IsExternal or
        /// UseCustomConnectionString.
        /// </summary>
        private void ResetFieldsOnDatabaseExecutionTypeChange()
        {
            InternalPort = _internalPortString;
            ExternalPort = _externalPortString;
            InternalDatabase = _internalDatabase;
            ExternalDatabase = _externalDatabase;
            // This uses InvariantCulture, while the load path uses CurrentCulture. For whole
            // numbers the text is the same, so the change checks in the setters do not fire
            // spuriously.
            DatabaseSharedBufferSizeGB = _model.SharedBufferSizeGB.ToString(CultureInfo.InvariantCulture);
            DatabaseTemporaryBufferSizeMB = _model.TempBufferSizeMB.ToString(CultureInfo.InvariantCulture);
            DatabaseWorkingMemorySizeMB = _model.WorkingMemorySizeMB.ToString(CultureInfo.InvariantCulture);
            Host = _model.Host;
            User = _model.User;
            // Password is reassigned too, so an empty password is flagged again as required when
            // switching into external-fields mode.
            Password = _model.Password;
            CustomConnectionString = _model.CustomConnectionString;
            ExternalNonCustomUseTls = _model.UseTls;

            if (_model.IsExternal)
            {
                _databasePath.IsEnabled = false;
            }
            else
            {
                _databasePath.IsEnabled = true;
            }
            OnPropertyChanged(nameof(IsExternalCustom));
            OnPropertyChanged(nameof(IsExternalNonCustom));
        }

        private void EditDatabasePassword()
        {
            IsEditingDatabasePassword = true;
            Password = string.Empty;
            OnDatabasePasswordCleared();
        }

        private void OnDatabasePasswordCleared()
        {
            DatabasePasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Performs a test connection asynchronously.
        /// </summary>
        private async Task TestSqlDatabaseConnectionAsync()
        {
            // The success flag is cleared first. If the test throws or is canceled, the exception
            // passes through and the flag stays false, because the final line is never reached.
            ConnectionTestWasSuccessful = false;
            using (_notifier.BeginBusySession(Properties.LocalizedStrings.PostgresDatabaseTestingConnection))
            {
                await TestConnectionWithProgressDialogAsync();
            }

            // Runs only when the test task finished without throwing.
            ConnectionTestWasSuccessful = true;
        }

        /// <summary>
        /// Tests the SqlDatabase connection with a progress dialog indicator.
        /// </summary>
        private async Task TestConnectionWithProgressDialogAsync()
        {
            // The test is started before the dialog is shown, so the dialog can watch the task and
            // cancel it through the shared token source.
            Task testConnectionTask = SetupTestConnectionTaskAsync();
            if (_connectionTestProgressDialogFactory != null)
            {
                await _connectionTestProgressDialogFactory.CreateProgressDialog(
                    testConnectionTask,
                    _connectionTestCancellationSource).ShowDialogAsync();
            }

            // The task is awaited again after the dialog closes so any failure or cancellation
            // comes through. This await is also the only wait when no dialog factory is given.
            await testConnectionTask;
        }

        /// <summary>
        /// Creates the Test Connection Task.
        /// </summary>
        private Task SetupTestConnectionTaskAsync()
        {
            string connectionString = CreateConnectionString();
            string certificatePath = GetCertificatePath();

            // Only one token source is kept. It is replaced only after a cancellation, so a source
            // that has been canceled is never reused.
            CreateTestConnectionCancellationTokenSource();

            return _connectionTester.TestConnectionAsync(connectionString, certificatePath, _connectionTestCancellationSource.Token);
        }

        /// <summary>
        /// Creates the connection string from the input fields or uses the custom connection string set by the user.
        /// </summary>
        private string CreateConnectionString()
        {
            string connectionString;
            if (!UseCustomConnectionString)
            {
                // Uses the last valid parsed port, not the raw text. The command is only enabled
                // when there are no errors, so this matches the text box.
                connectionString = SqlConnectionStringHelper.CreateConnectionStringFromFields(
                    Host,
                    _externalPort,
                    User,
                    Password,
                    _externalDatabase,
                    ExternalNonCustomUseTls);

            }
            else
            {
                // If using custom connection string use the connection string entered by the user.
                connectionString = CustomConnectionString;
            }
            return connectionString;
        }

        /// <summary>
        /// Gets the certificate path depending on weather the custom or generic certificate path is in use.
        /// </summary>
        private string GetCertificatePath()
        {
            if (!UseCustomConnectionString)
            {
                return _externalNonCustomCertificatePath.Value;
            }
            else
            {
                return _externalCustomCertificatePath.Value;
            }
        }

        private void CreateTestConnectionCancellationTokenSource()
        {
            if (_connectionTestCancellationSource == null)
            {
                _connectionTestCancellationSource = new CancellationTokenSource();
            }
            else if (_connectionTestCancellationSource.IsCancellationRequested)
            {
                // A canceled source cannot be reset in this framework version, so it is disposed
                // and replaced.
                _connectionTestCancellationSource.Dispose();
                _connectionTestCancellationSource = new CancellationTokenSource();
            }
        }

        private void UpdateExternalNonCustomCertificatePathEnabledState()
        {
            // The certificate picker is usable only in external-fields mode with TLS turned on.
            _externalNonCustomCertificatePath.IsEnabled = IsExternalNonCustom && ExternalNonCustomUseTls;
        }
        private void UpdateExternalCustomCertificatePathEnabledState()
        {
            // Whether a certificate applies in custom mode depends on the connection string's own
            // TLS setting, so this is checked again whenever the string changes.
            bool tlsIsEnabled = SqlConnectionStringHelper.IsTlsEnabled(CustomConnectionString);
            // The & operator here still evaluates both booleans. The result is the same as &&.
            _externalCustomCertificatePath.IsEnabled = IsExternalCustom & tlsIsEnabled;
        }

        #region Event Handlers

        // FYI Event handler is registered in constructor, but event is technically never de-registered because
        // view model and certificates are the same lifetime
        private void CertificatePath_ValueChanged(object sender, EventArgs e)
        {
            // Changing a certificate makes the last test result stale.
            ConnectionTestWasSuccessful = false;
        }

        /// <summary>
        /// Runs when the database path or the service account changes. A null path or a null
        /// account identity skips the whole check, so a warning set earlier stays on screen until a
        /// later check clears it.
        /// </summary>
        private void ValidateAccessToDatabasePath(object sender, EventArgs e)
        {
            // The default path is not held in the path view model, so it is rebuilt here to check
            // the folder the service would actually use.
            var databasePath = _databasePath.IsDefault ? GetDefaultDatabasePath() : _databasePath.Value;

            // Do not try to validate empty data path.
            if (databasePath == null || UserAccount.UserAccountIdentityReference == null)
            {
                // Empty Path or null identity
                return;
            }

            // Starts as an empty set of rules. If the directory is not found, the loop below sees
            // no rules and the account is reported as unable to write, which adds the warning to
            // the path error.
            var accessRuleCollection = Enumerable.Empty<FileSystemAccessRule>();
            try
            {
                var directoryInfo = new DirectoryInfo(databasePath);
                // Passing true, true includes both explicit and inherited rules. Translating them
                // to NTAccount lets them be compared with the account's identity reference below.
                accessRuleCollection = directoryInfo.GetAccessControl()
                    .GetAccessRules(true, true, typeof(NTAccount)).Cast<FileSystemAccessRule>();
                ClearPropertyValidation(nameof(DatabasePath));
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is PathTooLongException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                // A missing folder, or a cleared or mistyped path, is reported on the path.
                SetConfigurationPropertyValidation(Properties.LocalizedStrings.InvalidDatabasePathError,
                    nameof(DatabasePath));
            }
            catch (UnauthorizedAccessException)
            {
                // The folder exists, but its rules cannot be read, so no rule confirms that the
                // account can write.
                ClearPropertyValidation(nameof(DatabasePath));
            }

            bool userAccountCannotWriteDatabasePath = false;

            // Check for deny access rules first
            if (accessRuleCollection.Any(item => item.AccessControlType == AccessControlType.Deny))
            {
                userAccountCannotWriteDatabasePath = true;
            }
            else
            {
                // Defaults to "cannot write". Only an allow rule that names this exact identity
                // and carries WriteData clears it. Rights given through group membership are not
                // found by this check.
                userAccountCannotWriteDatabasePath = true;
                foreach (FileSystemAccessRule accessRule in accessRuleCollection)
                {
                    // This compares IdentityReference with ==, so both sides must resolve to the
                    // same NTAccount value for a match.
                    if (accessRule.IdentityReference == UserAccount.UserAccountIdentityReference
                        && accessRule.FileSystemRights.HasFlag(FileSystemRights.WriteData))
                    {
                        // We found an access rule in the collection with FileSystemRights.WriteData
                        userAccountCannotWriteDatabasePath = false;
                        break;
                    }
                }
            }

            if (userAccountCannotWriteDatabasePath)
            {
                SetUserAccountDatabasePathWarning();
            }
            else
            {
                ClearUserAccountDatabasePathWarning();
            }
        }

        private void ClearUserAccountDatabasePathWarning()
        {
            UserAccountWarningMessage = string.Empty;
            // The setter already raises this notification when the message changes. Raising it
            // again here is harmless.
            OnPropertyChanged(nameof(HasUserAccountWarning));
        }

        private void SetUserAccountDatabasePathWarning()
        {
            UserAccountWarningMessage = string.Format(
                CultureInfo.CurrentCulture,
                LocalizedStrings.UserAccountCannotAccessDatabasePath,
                GetUserAccountName());
            OnPropertyChanged(nameof(HasUserAccountWarning));
        }

        /// <summary>
        /// Gets the user account name.
        /// If the user account type is LocalSystemAccount, return without the domain name.
        /// </summary>
        /// <returns>The user account name.</returns>
        private string GetUserAccountName()
        {
            // Account names are in DOMAIN\name form. Only the SpecificUserAccount type keeps the
            // domain. For example, "NT AUTHORITY\SYSTEM" is shown as "SYSTEM".
            var userAccount = UserAccount.UserAccountIdentityReference.Value;
            if (UserAccount.UserAccountType == UserAccountType.SpecificUserAccount)
            {
                return userAccount;
            }
            var removeDomainIndex = userAccount.IndexOf(@"\");
            if (removeDomainIndex > -1)
            {
                return userAccount.Substring(removeDomainIndex + 1);
            }
            return userAccount;
        }
        #endregion // Event Handlers

        private static string GetDefaultDatabasePath()
        {
            return Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "SqlDatabase");
        }
        #endregion // private functions
    }
}
