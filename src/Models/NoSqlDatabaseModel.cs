using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// The NoSQL database service's settings, as its configuration section keeps them.
    /// </summary>
    internal class NoSqlDatabaseModel
    {
        public const ushort DefaultInternalPort = 27018;
        public const ushort DefaultExternalPort = 27017;
        private const uint DefaultCacheSizeGB = 1;

        public bool IsExternal { get; set; }
        public bool UseCustomConnectionString { get; set; }
        public bool UseTls { get; set; }
        public string Host { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string CustomConnectionString { get; set; }
        /// <summary>
        /// Null means the default location.
        /// </summary>
        public string DatabasePath { get; set; }
        public string CertKeyPath { get; set; }
        public uint DatabaseCacheSizeGB { get; set; }
        public ushort Port { get; set; }

        /// <summary>
        /// Saves the settings when any of them differs from the saved ones.
        /// </summary>
        /// <returns>Whether anything changed.</returns>
        public async Task<bool> SaveConfigurationAsync(ISkylineServiceConfigurationManager configManager, IRestartScheduler restartScheduler)
        {
            var external = IsExternal;
            var custom = external && UseCustomConnectionString;
            var values = new Dictionary<string, string>
            {
                ["Mongo.IsExternal"] = DatabaseConfigurationDictionaryHelpers.BoolToString(external),
                ["Mongo.LockConnectionString"] = DatabaseConfigurationDictionaryHelpers.BoolToString(custom),
                ["Mongo.ConnectionString"] = custom ? CustomConnectionString : null,
                ["Mongo.Host"] = external && !custom ? Host : null,
                ["Mongo.User"] = external && !custom ? User : null,
                ["Mongo.Password"] = external && !custom ? Password : null,
                ["Mongo.Port"] = custom ? null : Port.ToString(CultureInfo.InvariantCulture),
                ["Mongo.UseTls"] = DatabaseConfigurationDictionaryHelpers.BoolToString(UseTls),
                ["Mongo.DbPath"] = external ? null : DatabasePath,
                ["Mongo.CertKeyPath"] = CertKeyPath,
                ["Mongo.CacheSizeGB"] = external ? null : DatabaseCacheSizeGB.ToString(CultureInfo.InvariantCulture),
            };

            var configuration = configManager.Configuration;
            var changed = false;
            foreach (var pair in values)
            {
                var value = string.IsNullOrEmpty(pair.Value) ? null : pair.Value;
                if (DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, pair.Key, null) != value)
                {
                    configuration[pair.Key] = value;
                    changed = true;
                }
            }
            if (changed)
            {
                await configManager.SaveConfigurationAsync(restartScheduler).ConfigureAwait(true);
            }
            return changed;
        }

        public async Task LoadConfigurationAsync(ISkylineServiceConfigurationManager configManager, CancellationToken token)
        {
            var configuration = await configManager.LoadConfigurationAsync(token).ConfigureAwait(true);
            IsExternal = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configuration, "Mongo.IsExternal", false);
            UseCustomConnectionString = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configuration, "Mongo.LockConnectionString", false);
            CustomConnectionString = UseCustomConnectionString
                ? DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, "Mongo.ConnectionString", null)
                : null;
            Host = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, "Mongo.Host", null);
            User = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, "Mongo.User", null);
            Password = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, "Mongo.Password", null);
            // The default port depends on the mode, so the mode is read first.
            Port = DatabaseConfigurationDictionaryHelpers.GetUShortProperty(configuration, "Mongo.Port", IsExternal ? DefaultExternalPort : DefaultInternalPort);
            UseTls = DatabaseConfigurationDictionaryHelpers.GetBoolProperty(configuration, "Mongo.UseTls", false);
            DatabasePath = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, "Mongo.DbPath", null);
            CertKeyPath = DatabaseConfigurationDictionaryHelpers.GetStringProperty(configuration, "Mongo.CertKeyPath", null);
            DatabaseCacheSizeGB = DatabaseConfigurationDictionaryHelpers.GetUIntProperty(configuration, "Mongo.CacheSizeGB", DefaultCacheSizeGB);
        }
    }
}
