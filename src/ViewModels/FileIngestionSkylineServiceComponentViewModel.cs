using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents a view model for the FileIngestion service component.
    /// </summary>
    public sealed class FileIngestionSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, IFileIngestionSkylineServiceComponentViewModel, IConfigurableSkylineServiceComponentViewModel
    {
        private readonly SkylineServiceConfigurationManager _configManager;
        private readonly PathViewModel _outputPath;
        private string _s3AccessKey;
        private string _s3SecretKey;
        private string _s3BucketRegion;
        private string _s3BucketName;
        private string _s3FolderName;
        private bool _editingPassword;
        private FileIngestionStorageType _fileIngestionStorageType;
        private readonly UserAccountViewModel _userAccount;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileIngestionSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="notifier">The IApplicationNotifier for requesting restarts of the application.</param>
        public FileIngestionSkylineServiceComponentViewModel(SkylineService service, IMessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            // Configuration values are read and written under the "FileIngestion" key through the
            // message bus connection.
            _configManager = new SkylineServiceConfigurationManager(Name, "FileIngestion", connection);
            // The output path is registered with MonitorDataProvider below, so its validation and
            // changes feed into this component's state.
            _outputPath = new PathViewModel(true, Name, LocalizedStrings.OutputPath, LocalizedStrings.FileIngestionOutputPathBrowseTitle, true, null, false);
            _userAccount = new UserAccountViewModel(Name, ServiceDescriptorFileName);

            MonitorDataProvider(_outputPath);
            MonitorDataProvider(_userAccount);

            // Clearing the stored secret is an explicit user action, so the saved secret is never
            // shown or edited in place.
            EditS3SecretKeyCommand = new RelayCommand(EditS3SecretKey);

            InvalidConfigurationIssueDescription = string.Format(CultureInfo.InvariantCulture, LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
            OutputPathIsNetworkWarning = string.Format(CultureInfo.InvariantCulture, LocalizedStrings.NetworkPathWarning, Name);
        }

        /// <summary>
        /// Gets a value indicating whether this service configurator has a details screen
        /// A details screen is a screen shown when the user clicks on the details button
        /// in File Indestion, this means the user should be able to update the requests per second.
        /// </summary>
        /// <value><c>true</c> if this instance has details; otherwise, <c>false</c>.</value>
        public override bool HasDetails => true;

        /// <inheritdoc />
        public event EventHandler S3SecretKeyCleared;

        /// <summary>
        /// Gets the edit storage password command.
        /// </summary>
        /// <value>
        /// The edit storage password command.
        /// </value>
        public ICommand EditS3SecretKeyCommand { get; }

        /// <summary>
        /// Gets the view model for the output path
        /// </summary>
        public IPathViewModel OutputPath => _outputPath;

        /// <summary>
        /// Gets or sets the S3 storage user account ID.
        /// </summary>
        /// <value>
        /// The storage user account ID.
        /// </value>
        public string S3AccessKey
        {
            get => _s3AccessKey;
            set
            {
                // Values are trimmed before comparison, so "  abc " and "abc" count as the same
                // value and raise no change.
                value = value?.Trim();
                if (_s3AccessKey != value)
                {
                    _s3AccessKey = value;
                    OnConfigurationPropertyChanged(nameof(S3AccessKey));
                    // A blank value is an error only while S3 storage is selected; otherwise any
                    // earlier error for this field is cleared.
                    if (FileIngestionStorageType == FileIngestionStorageType.AmazonS3 && string.IsNullOrWhiteSpace(value))
                    {
                        SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndAccessKeyId"), nameof(S3AccessKey));
                    }
                    else
                    {
                        ClearPropertyValidation(nameof(S3AccessKey));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the S3 storage secret key.
        /// </summary>
        /// <value>
        /// The storage secret key.
        /// </value>
        public string S3SecretKey
        {
            get => _s3SecretKey;
            set
            {
                value = value?.Trim();
                if (_s3SecretKey != value)
                {
                    _s3SecretKey = value;
                    OnConfigurationPropertyChanged(nameof(S3SecretKey));
                    // The clear performed by EditS3SecretKey sets an empty value, so in S3 mode it
                    // immediately shows a required-field error until a new secret is entered.
                    if (FileIngestionStorageType == FileIngestionStorageType.AmazonS3 && string.IsNullOrWhiteSpace(value))
                    {
                        SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndSecretKey"), nameof(S3SecretKey));
                    }
                    else
                    {
                        ClearPropertyValidation(nameof(S3SecretKey));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the S3 storage bucket region.
        /// </summary>
        /// <value>
        /// The storage bucket region.
        /// </value>
        public string S3BucketRegion
        {
            get => _s3BucketRegion;
            set
            {
                value = value?.Trim();
                if (_s3BucketRegion != value)
                {
                    _s3BucketRegion = value;
                    OnConfigurationPropertyChanged(nameof(S3BucketRegion));
                    if (FileIngestionStorageType == FileIngestionStorageType.AmazonS3 && string.IsNullOrWhiteSpace(value))
                    {
                        SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndBucketRegion"), nameof(S3BucketRegion));
                    }
                    else
                    {
                        ClearPropertyValidation(nameof(S3BucketRegion));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the S3 storage bucket name.
        /// </summary>
        /// <value>
        /// The storage bucket name.
        /// </value>
        public string S3BucketName
        {
            get => _s3BucketName;
            set
            {
                value = value?.Trim();
                if (_s3BucketName != value)
                {
                    _s3BucketName = value;
                    OnConfigurationPropertyChanged(nameof (S3BucketName));
                    if (FileIngestionStorageType == FileIngestionStorageType.AmazonS3 && string.IsNullOrWhiteSpace(value))
                    {
                        SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndBucketName"), nameof(S3BucketName));
                    }
                    else
                    {
                        ClearPropertyValidation(nameof(S3BucketName));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the S3 storage folder name.
        /// </summary>
        /// <value>
        /// The storage folder name.
        /// </value>
        public string S3FolderName
        {
            get => _s3FolderName;
            set
            {
                // The folder name is optional, so unlike the other S3 fields it is never
                // validated.
                value = value?.Trim();
                if (_s3FolderName != value)
                {
                    _s3FolderName = value;
                    OnConfigurationPropertyChanged(nameof(S3FolderName));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user is editing the S3 password.
        /// </summary>
        /// <value>
        /// <c>true</c>, if they are editing the S3 password.
        /// .</value>
        public bool IsEditingS3SecretKey
        {
            get => _editingPassword;

            private set
            {
                if (_editingPassword != value)
                {
                    _editingPassword = value;
                    OnPropertyChanged(nameof(IsEditingS3SecretKey));
                }
            }
        }

        /// <summary>
        /// Gets or sets the file ingestion storage type.
        /// </summary>
        /// <value>
        /// The file ingestion storage type.
        /// </value>
        public FileIngestionStorageType FileIngestionStorageType
        {
            get => _fileIngestionStorageType;
            set
            {
                if (_fileIngestionStorageType != value)
                {
                    _fileIngestionStorageType = value;
                    OnConfigurationPropertyChanged(nameof(FileIngestionStorageType));
                    // Switching storage type re-runs validation for all S3 fields, because each
                    // setter validates only when its own value changes.
                    RevalidateAmazonS3();
                    // The local output path is editable only in FileSystem mode; in S3 mode it is
                    // disabled but still saved.
                    OutputPath.IsEnabled = _fileIngestionStorageType == FileIngestionStorageType.FileSystem;
                }
            }
        }

        /// <summary>
        /// Gets the user account.
        /// </summary>
        /// <value>
        /// The user account.
        /// </value>
        public IUserAccountViewModel UserAccount => _userAccount;

        /// <summary>
        /// Gets a message shown when the output path is a network path.
        /// </summary>
        public string OutputPathIsNetworkWarning { get; }

        /// <inheritdoc/>
        protected override string InvalidConfigurationIssueDescription { get; }

        /// <summary>
        /// This uses IsNullOrEmpty while the setters use IsNullOrWhiteSpace; trimming in the
        /// setters makes these equivalent for any value that was set.
        /// </summary>
        private void RevalidateAmazonS3()
        {
            if (_fileIngestionStorageType == FileIngestionStorageType.AmazonS3)
            {
                if (string.IsNullOrEmpty(S3AccessKey))
                {
                    SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndAccessKeyId"), nameof(S3AccessKey));
                }
                if (string.IsNullOrEmpty(S3SecretKey))
                {
                    SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndSecretKey"), nameof(S3SecretKey));
                }
                if (string.IsNullOrEmpty(S3BucketRegion))
                {
                    SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndBucketRegion"), nameof(S3BucketRegion));
                }
                if (string.IsNullOrEmpty(S3BucketName))
                {
                    SetConfigurationPropertyValidation(string.Format(CultureInfo.InvariantCulture, LocalizedStrings.FieldIsRequiredError, "S3BackEndBucketName"), nameof(S3BucketName));
                }
            }
            else
            {
                ClearPropertyValidation(nameof(S3AccessKey));
                ClearPropertyValidation(nameof(S3SecretKey));
                ClearPropertyValidation(nameof(S3BucketRegion));
                ClearPropertyValidation(nameof(S3BucketName));
            }
        }

        private void EditS3SecretKey()
        {
            IsEditingS3SecretKey = true;
            // Setting the secret to empty goes through the setter, so in S3 mode the field's
            // required validation is raised as well.
            S3SecretKey = string.Empty;
            OnS3SecretKeyCleared();
        }

        private void OnS3SecretKeyCleared()
        {
            S3SecretKeyCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Applies changes the user has made to the service configuration
        /// </summary>
        /// <param name="restartScheduler">A restart scheduler instance</param>
        /// <returns>A task, which completes when the apply is complete.</returns>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Leaves secret-edit mode before saving, so once the change is applied the secret
            // field goes back to its masked state.
            IsEditingS3SecretKey = false;
            _userAccount.ApplyChanges();
            return base.ApplyChangesAsync(restartScheduler);
        }

        /// <inheritdoc/>
        protected override string GenerateValidationIssueDescription(string error)
        {
            return string.Format(CultureInfo.InvariantCulture, LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);
        }

        /// <inheritdoc/>
        protected override async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            IDictionary<string, string> configuration = _configManager.Configuration;

            // Null is written instead of an empty string, so the key is stored as absent; a
            // default output path is also stored as null.
            configuration["OutputPath"] = _outputPath.IsDefault ? null : _outputPath.Value;
            configuration["S3BackEndAccessKeyId"] = string.IsNullOrEmpty(S3AccessKey) ? null : S3AccessKey;
            configuration["S3BackEndSecretKey"] = string.IsNullOrEmpty(S3SecretKey) ? null : S3SecretKey;
            configuration["S3BackEndBucketRegion"] = string.IsNullOrEmpty(S3BucketRegion) ? null : S3BucketRegion;
            configuration["S3BackEndBucketName"] = string.IsNullOrEmpty(S3BucketName) ? null : S3BucketName;
            configuration["S3BackEndFolderName"] = string.IsNullOrEmpty(S3FolderName) ? null : S3FolderName;
            // The flag is written as the exact strings "True" and "False", which
            // LoadConfigurationAsync compares against case-sensitively.
            configuration["UseS3BackEnd"] = FileIngestionStorageType == FileIngestionStorageType.AmazonS3 ? "True" : "False";

            // The user account is saved before the service configuration, one after the other; if
            // it throws, the configuration is not saved.
            await _userAccount.SaveConfigurationAsync(restartScheduler).ConfigureAwait(true);
            await _configManager.SaveConfigurationAsync(restartScheduler).ConfigureAwait(true);
        }

        /// <inheritdoc/>
        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            IDictionary<string, string> configuration = await _configManager.LoadConfigurationAsync(token).ConfigureAwait(true);

            bool hasOutputPath = configuration.TryGetValue("OutputPath", out string outputPath) && outputPath != null;
            bool hasS3AccessKeyId = configuration.TryGetValue("S3BackEndAccessKeyId", out string s3AccessKeyId) && s3AccessKeyId != null;
            bool hasS3SecretKey = configuration.TryGetValue("S3BackEndSecretKey", out string s3SecretKey) && s3SecretKey != null;
            bool hasS3BucketRegion = configuration.TryGetValue("S3BackEndBucketRegion", out string s3BucketRegion) && s3BucketRegion != null;
            bool hasS3BucketName = configuration.TryGetValue("S3BackEndBucketName", out string s3BucketName) && s3BucketName != null;
            bool hasS3FolderName = configuration.TryGetValue("S3BackEndFolderName", out string s3FolderName) && s3FolderName != null;
            bool hasUseS3 = configuration.TryGetValue("UseS3BackEnd", out string useS3) && useS3 != null;

            _outputPath.LoadPath(outputPath, !hasOutputPath);
            // Only the exact string "True" selects S3; a missing key, a null or any other text
            // such as "true" gives FileSystem. The type is set before the S3 fields so their
            // setters validate against the loaded mode.
            FileIngestionStorageType = hasUseS3 ? useS3 == "True" ? FileIngestionStorageType.AmazonS3 : FileIngestionStorageType.FileSystem : FileIngestionStorageType.FileSystem;
            S3AccessKey = hasS3AccessKeyId ? s3AccessKeyId : string.Empty;
            S3SecretKey = hasS3SecretKey ? s3SecretKey : string.Empty;
            S3BucketRegion = hasS3BucketRegion ? s3BucketRegion : string.Empty;
            S3BucketName = hasS3BucketName ? s3BucketName : string.Empty;
            S3FolderName = hasS3FolderName ? s3FolderName : string.Empty;
            // Edit mode starts on only when no access key is stored, which suggests no credentials
            // exist yet; the stored secret is not checked here.
            IsEditingS3SecretKey = !hasS3AccessKeyId;
            await _userAccount.LoadConfigurationAsync(token).ConfigureAwait(true);
        }

        /// <summary>
        /// The user settings /opt descriptor
        /// </summary>
        public static readonly string ServiceDescriptorFileName = "FileIngestion.json";
    }
}
