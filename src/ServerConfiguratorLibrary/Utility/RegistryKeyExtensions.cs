using Microsoft.Win32;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    internal static class RegistryKeyExtensions
    {
        /// <summary>
        /// A null name reads the key's default value. A missing value gives null; a value of
        /// another type throws InvalidCastException.
        /// </summary>
        public static string GetStringValue(this RegistryKey key, string name)
        {
            return (string)key.GetValue(name);
        }

        /// <summary>
        /// A missing value gives null. A number is true when not zero; a string must read True or
        /// False, else FormatException is thrown.
        /// </summary>
        public static bool? GetBoolValue(this RegistryKey key, string name)
        {
            switch (key.GetValue(name))
            {
                case null:
                    return null;
                case int number:
                    return number != 0;
                case string text:
                    return bool.Parse(text);
                default:
                    throw new System.InvalidCastException();
            }
        }
    }
}
