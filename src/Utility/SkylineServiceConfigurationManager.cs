/*
 * Loads the key/value pairs of one configuration section over a message bus connection and lets
 * callers edit them through Configuration. On save, it sends back only the entries that differ
 * from what was loaded, then schedules a restart of the named service. LoadConfigurationAsync must
 * complete before SaveConfigurationAsync, because saving compares against the snapshot taken at
 * load time. Connection and request failures in both methods are rethrown as SkylineException,
 * with the original exception as the inner one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.Converters;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    public sealed class SkylineServiceConfigurationManager : ISkylineServiceConfigurationManager
    {
        private readonly IMessageBusConnection _connection;
        private readonly string _name;
        private readonly string _section;
        /// <summary>
        /// The live dictionary exposed as Configuration; edits made by callers land here directly.
        /// </summary>
        private Dictionary<string, string> _configuration;
        /// <summary>
        /// Snapshot of the values as loaded, used only as the baseline for detecting changes.
        /// </summary>
        private Dictionary<string, string> _loadedConfiguration; 

        public IDictionary<string, string> Configuration
        {
            get { return _configuration; }
        }

        public SkylineServiceConfigurationManager(string serviceName, string section, IMessageBusConnection connection)
        {
            _name = serviceName;
            _connection = connection;
            _section = section;
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public async Task<IDictionary<string, string>> LoadConfigurationAsync(CancellationToken token)
        {
            try
            {
                await _connection.ConnectAsync(token).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                throw new SkylineException(LocalizedStrings.UnableToConnectToMessageBus, e);
            }

            // Asks the configuration service for every key in the section given at construction.
            var configurationGetKeysRequest = new ConfigurationGetKeysRequest(_section);

            ConfigurationGetKeysResponse response;
            try
            {
                response =
                    await
                        _connection.PublishSynchronousMessageAsync(configurationGetKeysRequest,
                            msg => msg.ToConfigurationGetKeysResponse(),
                            token)
                            .ConfigureAwait(true);
            }
            catch (Exception e)
            {
                throw new SkylineException(string.Format(LocalizedStrings.UnableToConnectToServiceError, "Configuration"), e);
            }

            // Set the initial configuration values equal to the loaded values
            SetInitialConfiguration(response.Keys);

            // Returns the same dictionary instance held in _configuration, so changes made to it
            // are what a later save sees.
            return Configuration;
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // Both fields stay null until SetInitialConfiguration has run, which a successful load
            // does.
            if (Configuration == null || _loadedConfiguration == null)
            {
                throw new InvalidOperationException("Configuration hasn't been loaded");
            }

            try
            {
                await _connection.ConnectAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new SkylineException(LocalizedStrings.UnableToConnectToMessageBus, e);
            }

            // send the changed keys to the Configuration Service
            var configurationSetKeysRequest = new ConfigurationSetKeysRequest(Environment.UserName, _section, DetermineChangedConfiguration());

            try
            {
                // The response is converted but not inspected, so only a thrown exception counts
                // as failure.
                await _connection.PublishSynchronousMessageAsync(configurationSetKeysRequest,
                        msg => msg.ToConfigurationSetKeysResponse(),
                        CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                throw new SkylineException(string.Format(LocalizedStrings.UnableToConnectToServiceError, "Configuration"), e);
            }

            // Reached only after the changed keys were published without an exception.
            restartScheduler.ScheduleSkylineServiceRestart(_name);
        }

        internal void SetInitialConfiguration(Dictionary<string, string> loadedConfiguration)
        {
            _configuration = loadedConfiguration;

            // The copy keeps the original values while _configuration, the same object the
            // response supplied, gets edited.
            _loadedConfiguration = new Dictionary<string, string>(loadedConfiguration);
        }

        // The loaded dictionary doesn't include blank values, so we can safely assume a key lookup returns null
        internal Dictionary<string, string> DetermineChangedConfiguration()
        {
            var result = new Dictionary<string, string>();
            // Example: loaded {a:1, b:2}, then edited to {a:3, b:2, c:4}; a differs and c is
            // absent from the snapshot, so the result is {a:3, c:4}.
            foreach (var kvp in Configuration)
            {
                string loadedValue;
                if (!_loadedConfiguration.TryGetValue(kvp.Key, out loadedValue) || loadedValue != kvp.Value)
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
            return result;
        }
    }
}
