using System.Collections.Generic;
using System.Globalization;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Reads typed values from a configuration dictionary. A missing, null or unparsable value
    /// gives the default.
    /// </summary>
    internal static class DatabaseConfigurationDictionaryHelpers
    {
        public static string BoolToString(bool value) => value ? bool.TrueString : bool.FalseString;

        public static bool GetBoolProperty(IDictionary<string, string> configuration, string key, bool defaultValue)
        {
            return bool.TryParse(GetStringProperty(configuration, key, null), out var value) ? value : defaultValue;
        }

        public static string GetStringProperty(IDictionary<string, string> configuration, string key, string defaultValue)
        {
            return configuration.TryGetValue(key, out var value) && value != null ? value : defaultValue;
        }

        public static ushort GetUShortProperty(IDictionary<string, string> configuration, string key, ushort defaultValue)
        {
            return ushort.TryParse(GetStringProperty(configuration, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        public static uint GetUIntProperty(IDictionary<string, string> configuration, string key, uint defaultValue)
        {
            return uint.TryParse(GetStringProperty(configuration, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
    }
}
