using System;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Builds and checks connection strings of the NoSQL database, in its URI form:
    /// mongodb://user:password@host:port/?options.
    /// </summary>
    internal static class NoSqlConnectionStringHelper
    {
        private const string Scheme = "mongodb://";
        private const string DnsSeedListScheme = "mongodb+srv://";
        private const string ServerSelectionTimeoutOption = "serverSelectionTimeoutMS";
        private const int TestServerSelectionTimeoutMilliseconds = 5000;

        public static bool IsHostValid(string host) => SqlConnectionStringHelper.IsHostValid(host);

        public static bool IsUserValid(string user) => !string.IsNullOrWhiteSpace(user);

        public static bool IsPasswordValid(string password) => !string.IsNullOrWhiteSpace(password);

        /// <summary>
        /// Checks the scheme and every host and port of the string.
        /// </summary>
        public static bool IsConnectionStringFormatValid(string connectionString)
        {
            var scheme = new[] { Scheme, DnsSeedListScheme }.FirstOrDefault(s => connectionString?.StartsWith(s, StringComparison.OrdinalIgnoreCase) == true);
            if (scheme == null)
            {
                return false;
            }
            var rest = connectionString.Substring(scheme.Length);
            var hosts = rest.Substring(0, FirstIndexOrLength(rest, '/', '?'));
            hosts = hosts.Substring(hosts.LastIndexOf('@') + 1);
            return hosts.Length > 0 && hosts.Split(',').All(IsHostAndPortValid);
        }

        /// <summary>
        /// The user and password are escaped, since they may hold characters of the URI syntax.
        /// </summary>
        public static string CreateConnectionStringFromFields(string host, ushort port, string user, string password, bool useTls)
        {
            var hostPart = host.Contains(":") ? "[" + host + "]" : host;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2}@{3}:{4}/?tls={5}&{6}={7}",
                Scheme, Uri.EscapeDataString(user ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty),
                hostPart, port, useTls ? "true" : "false", ServerSelectionTimeoutOption, TestServerSelectionTimeoutMilliseconds);
        }

        /// <summary>
        /// Limits how long a connection test waits for a server, unless the string sets that
        /// itself.
        /// </summary>
        public static string TransformCustomConnectionString(string connectionString)
        {
            connectionString = connectionString.Trim();
            if (connectionString.IndexOf(ServerSelectionTimeoutOption, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return connectionString;
            }
            var separator = connectionString.Contains("?") ? "&" : connectionString.Substring(connectionString.IndexOf("//", StringComparison.Ordinal) + 2).Contains("/") ? "?" : "/?";
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}={3}", connectionString, separator, ServerSelectionTimeoutOption, TestServerSelectionTimeoutMilliseconds);
        }

        private static int FirstIndexOrLength(string text, params char[] characters)
        {
            var index = text.IndexOfAny(characters);
            return index < 0 ? text.Length : index;
        }

        private static bool IsHostAndPortValid(string hostAndPort)
        {
            var host = hostAndPort;
            string port = null;
            var portSeparator = hostAndPort.LastIndexOf(':');
            if (portSeparator > hostAndPort.LastIndexOf(']'))
            {
                host = hostAndPort.Substring(0, portSeparator);
                port = hostAndPort.Substring(portSeparator + 1);
            }
            return IsHostValid(host.Trim('[', ']'))
                && (port == null || (ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number != 0));
        }
    }
}
