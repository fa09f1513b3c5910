using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Represents the model used for configuring the databases.
    /// </summary>
    internal class SqlDatabaseModel
    {
        /// <summary>
        /// Internal and external setups use different default names and ports; loading and change
        /// checks pick them by IsExternal.
        /// </summary>
        public const string DefaultInternalDatabase = "nisystemlink";
        public const string DefaultExternalDatabase = "postgres";

        public const ushort DefaultInternalPort = 5433;
        public const ushort DefaultExternalPort = 5432;

        public const string ApplyConfigFileArguments = "apply";

        /// <summary>
        /// Defaults for the internal server's memory settings when the saved configuration has
        /// none.
        /// </summary>
        private const uint DefaultSharedBufferSizeGB = 1;
        private const uint DefaultTemporaryBufferSizeMB = 8;
        private const uint DefaultWorkingMemorySizeMB = 4;

        /// <summary>
        /// Snapshot of the configuration from the last load or save; change checks compare against
        /// it, not against configManager.
        /// </summary>
        private Dictionary<string, string> _lastSavedConfigDict;
        private readonly ISqlDatabaseConfiguration _configExe;
        private IServiceDescriptorFileManager _descriptorManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlDatabaseModel"/> class.
        /// </summary>
        public SqlDatabaseModel(IServiceDescriptorFileManager descriptorManager)
            : this(SqlDatabaseConfigurationFactory.CreateSqlDatabaseConfiguration(), descriptorManager)
        {
        }

        public SqlDatabaseModel(ISqlDatabaseConfiguration postgresConfiguration, IServiceDescriptorFileManager descriptorManager)
        {
            _configExe = postgresConfiguration;
            _descriptorManager = descriptorManager;
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the database being configured is external.
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to use a custom connection string.
        /// </summary>
        public bool UseCustomConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the custom connection string to connect to the database.
        /// </summary>
        public string CustomConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the path to the database.
        /// </summary>
        public string DatabasePath { get; set; }

        /// <summary>
        /// Gets or sets the name of the database instance.
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Gets or sets the host address of the external database.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the port used to connect to the database.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the username used to connect to the database.
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Gets or sets the password used to connect to the database.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the shared buffer size in gigabytes.
        /// </summary>
        public uint SharedBufferSizeGB { get; set; }

        /// <summary>
        /// Gets or sets the temporary buffer size in megabytes.
        /// </summary>
        public uint TempBufferSizeMB { get; set; }

        /// <summary>
        /// Gets or sets the working memory size in megabytes.
        /// </summary>
        public uint WorkingMemorySizeMB { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to use TLS to connect to the database.
        /// </summary>
        public bool UseTls { get; set; }

        /// <summary>
        /// Gets or sets the path to the certificate file.
        /// </summary>
        public string TlsCertificatePath { get; set; }

        /// <summary>
        /// Saves the current state of the sql database configuration to configManager.
        /// </summary>
        /// <param name="configManager">Object to save the configuration to.</param>
        /// <param name="restartScheduler">Controls service restart based on config changes.</param>
        public async Task<bool> SaveConfigurationAsync(ISkylineServiceConfigurationManager configManager, IRestartScheduler restartScheduler)
        {
            var configDict = configManager.Configuration;
            // Mode switches are detected against the live configuration, since a switch must be
            // saved even if no field differs.
            var switchingDatabases = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configDict, "Postgres.IsExternal", false) != IsExternal;

            // Early Exit: No changes to save
            if (!switchingDatabases && !CheckForChanges(_lastSavedConfigDict))
            {
                return false;
            }

            configDict["Postgres.IsExternal"] = DatabaseConfigurationDictionaryHelpers.BoolToString(IsExternal);
            // The connection string is locked only in external custom mode; switching to guided or
            // internal mode always clears the lock.
            configDict["Postgres.LockConnectionString"] = DatabaseConfigurationDictionaryHelpers.BoolToString(IsExternal && UseCustomConnectionString);

            if (IsExternal)
            {
                if (UseCustomConnectionString)
                {
                    configDict["Postgres.ConnectionString"] = CustomConnectionString;
                    var tlsEnabled = SqlConnectionStringHelper.IsTlsEnabled(CustomConnectionString);
                    // The certificate path is kept only when the string itself enables TLS;
                    // otherwise it is stored as null.
                    configDict["Postgres.Tls.CertificatePath"] = tlsEnabled ? this.TlsCertificatePath : null;
                }
                else
                {
                    configDict["Postgres.Host"] = Host;
                    configDict["Postgres.Port"] = Port.ToString(CultureInfo.InvariantCulture);
                    configDict["Postgres.Database"] = Database;
                    configDict["Postgres.User"] = User;
                    configDict["Postgres.Password"] = Password;
                    configDict["Postgres.UseTls"] = DatabaseConfigurationDictionaryHelpers.BoolToString(UseTls);
                    configDict["Postgres.Tls.CertificatePath"] = UseTls ? this.TlsCertificatePath : null;
                }
            }
            else
            {
                // Host, user and password are kept when staying in internal mode and cleared only
                // on a switch from external.
                configDict["Postgres.DbPath"] = DatabasePath;
                configDict["Postgres.Database"] = Database;
                configDict["Postgres.Port"] = Port.ToString(CultureInfo.InvariantCulture);

                // Reset previous values of unused variables
                if (switchingDatabases)
                {
                    configDict["Postgres.Host"] = null;
                    configDict["Postgres.User"] = null;
                    configDict["Postgres.Password"] = null;
                    configDict["Postgres.UseTls"] = null;
                    configDict["Postgres.Tls.CertificatePath"] = null;
                }

                configDict["Postgres.SharedBufferSizeGB"] = SharedBufferSizeGB.ToString(CultureInfo.InvariantCulture);
                configDict["Postgres.TempBufferSizeMB"] = TempBufferSizeMB.ToString(CultureInfo.InvariantCulture);
                configDict["Postgres.WorkingMemorySizeMB"] = WorkingMemorySizeMB.ToString(CultureInfo.InvariantCulture);
            }

            // Settings are persisted before the descriptor is rewritten and before the apply step
            // is queued, so the helper reads the new file.
            await configManager.SaveConfigurationAsync(restartScheduler).ConfigureAwait(true);
            await UpdateDescriptorAsync(DatabasePath);
            // The helper's apply step runs only after the services have stopped, so the database
            // is not changed while in use.
            restartScheduler.RegisterAfterStoppedCallback(() => ConfigureDatabaseAfterStoppedAsync(_configExe));

            // Track lastSavedConfig for next time
            _lastSavedConfigDict = new Dictionary<string, string>(configDict);
            return true;
        }

        /// <summary>
        /// Loads the current state of the SQL database configuration from configManager.
        /// </summary>
        /// <param name="configManager">Object to load the configuration from.</param>
        /// <param name="token">Used to cancel configuration manager load.</param>
        public async Task LoadConfigurationAsync(ISkylineServiceConfigurationManager configManager, CancellationToken token)
        {
            var configDict = await configManager.LoadConfigurationAsync(token).ConfigureAwait(true);
            // The snapshot is copied so later edits to the loaded dictionary do not change what
            // counts as saved.
            _lastSavedConfigDict = new Dictionary<string, string>(configDict);

            IsExternal = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configDict, "Postgres.IsExternal", false);
            Host = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Host", null);
            // Default port depends on IsExternal, so IsExternal must be read first: 5432 external,
            // 5433 internal.
            Port = DatabaseConfigurationDictionaryHelpers.GetUShortProperty(configDict, "Postgres.Port", (ushort)(IsExternal ? DefaultExternalPort : DefaultInternalPort));
            User = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.User", null);
            Password = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Password", null);
            Database = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Database", IsExternal ? DefaultExternalDatabase : DefaultInternalDatabase);
            DatabasePath = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.DbPath", null);

            UseCustomConnectionString = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configDict, "Postgres.LockConnectionString", false);
            // The stored string is ignored unless the lock flag is set, so guided mode always
            // loads null here.
            CustomConnectionString = UseCustomConnectionString
                ? DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.ConnectionString", null)
                : null;

            SharedBufferSizeGB = DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configDict, "Postgres.SharedBufferSizeGB", DefaultSharedBufferSizeGB);
            TempBufferSizeMB = DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configDict, "Postgres.TempBufferSizeMB", DefaultTemporaryBufferSizeMB);
            WorkingMemorySizeMB = DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configDict, "Postgres.WorkingMemorySizeMB", DefaultWorkingMemorySizeMB);

            UseTls = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configDict, "Postgres.UseTls", false);
            // Defaults to an empty string, not null; CheckForCertificatePathChanges treats the two
            // as equal.
            TlsCertificatePath = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Tls.CertificatePath", string.Empty);
        }

        private static async Task ConfigureDatabaseAfterStoppedAsync(ISqlDatabaseConfiguration config)
        {
            // Not cancellable, since it runs after the services are stopped and must finish.
            await config.RunSqlDatabaseConfigAsync(ApplyConfigFileArguments, CancellationToken.None).ConfigureAwait(true);
        }

        private bool CheckForChanges(IDictionary<string, string> configDict)
        {
            return IsExternal
                ? CheckForExternalChanges(configDict)
                : CheckForInternalChanges(configDict);
        }

        private bool CheckForInternalChanges(IDictionary<string, string> configDict)
        {
            // Defaults match the ones used at load, so a missing key counts as unchanged when the
            // model still holds its default.
            if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Database", DefaultInternalDatabase) != Database)
            {
                return true;
            }

            if (DatabaseConfigurationDictionaryHelpers.GetUShortProperty(configDict, "Postgres.Port", DefaultInternalPort) != Port)
            {
                return true;
            }

            if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.DbPath", null) != DatabasePath)
            {
                return true;
            }

            if (DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configDict, "Postgres.SharedBufferSizeGB", DefaultSharedBufferSizeGB) != SharedBufferSizeGB)
            {
                return true;
            }

            if (DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configDict, "Postgres.TempBufferSizeMB", DefaultTemporaryBufferSizeMB) != TempBufferSizeMB)
            {
                return true;
            }

            if (DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configDict, "Postgres.WorkingMemorySizeMB", DefaultWorkingMemorySizeMB) != WorkingMemorySizeMB)
            {
                return true;
            }

            return false;
        }

        private bool CheckForExternalChanges(IDictionary<string, string> configDict)
        {
            // A change between custom and guided mode always counts, even if every other value
            // matches.
            if (DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configDict, "Postgres.LockConnectionString", false) != UseCustomConnectionString)
            {
                return true;
            }

            if (UseCustomConnectionString)
            {
                if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.ConnectionString", null) != CustomConnectionString)
                {
                    return true;
                }

                var tlsEnabled = SqlConnectionStringHelper.IsTlsEnabled(CustomConnectionString);

                // Only check the certificate path changes if TLS is being used
                // Avoid flagging restart when custom connection string lacks TLS but certificate path exists in config
                if (tlsEnabled && this.CheckForCertificatePathChanges(configDict))
                {
                    return true;
                }
            }
            else
            {
                if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Host", null) != Host)
                {
                    return true;
                }

                // The external defaults are used here, so a missing key compares against 5432 and
                // "postgres".
                if (DatabaseConfigurationDictionaryHelpers.GetUShortProperty(configDict, "Postgres.Port", DefaultExternalPort) != Port)
                {
                    return true;
                }

                if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Database", DefaultExternalDatabase) != Database)
                {
                    return true;
                }

                if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.User", null) != User)
                {
                    return true;
                }

                if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Password", null) != Password)
                {
                    return true;
                }

                var useTls = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configDict, "Postgres.UseTls", false);

                if (useTls != UseTls)
                {
                    return true;
                }

                // Only check the certificate path changes if TLS is being used
                if (useTls && this.CheckForCertificatePathChanges(configDict))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CheckForCertificatePathChanges(IDictionary<string, string> configDict)
        {
            // Handles the scenario where switching between Custom and Guided Connection Modes.
            // In this switch, one mode will save the certificate path as an empty string, while the
            // other will save it as null. In this case, we may treat these two values as the same.
            var certificatePathFromConfig = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configDict, "Postgres.Tls.CertificatePath", string.Empty);

            // Both null and empty mean no certificate, so "" against null is not a change, while
            // "a.pem" against null is.
            if (string.IsNullOrEmpty(certificatePathFromConfig) && string.IsNullOrEmpty(this.TlsCertificatePath))
            {
                return false;
            }

            return certificatePathFromConfig != this.TlsCertificatePath;
        }

        private async Task UpdateDescriptorAsync(string databasePath)
        {
            // The descriptor is read, updated and written back in place so its other settings are
            // kept.
            var filePath = System.IO.Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, "SqlDatabase.json");
            await _descriptorManager.ReadServiceDescriptorFileAsync(filePath);
            _descriptorManager.SetPostgresArguments(databasePath);
            await _descriptorManager.WriteServiceDescriptorFileAsync(filePath);
        }
    }
}
