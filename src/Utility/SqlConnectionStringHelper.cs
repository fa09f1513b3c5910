using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Net;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Helper class to build and validate database connection strings.
    /// </summary>
    internal static class SqlConnectionStringHelper
    {
        /// <summary>
        /// Creates a postgres connection string from the given parameters.
        /// </summary>
        /// <param name="host">Host of the database.</param>
        /// <param name="port">Port used to connect to the database.</param>
        /// <param name="user">Username used to connect to the database.</param>
        /// <param name="password">Password used to connect to the database.</param>
        /// <param name="database">Name of the database instance.</param>
        /// <param name="useTls">Whether to use TLS or not.</param>
        /// <returns>The connection string for postgres.</returns>
        public static string CreateConnectionStringFromFields(string host, int port, string user, string password, string database, bool useTls = false)
        {
            // Keys use the spellings the Postgres driver accepts; the port is stored as an int and
            // serialized by the builder, and TLS maps only to "Require" or "Disable", never
            // "Prefer".
            var connectionStringBuilder = new DbConnectionStringBuilder()
            {
                { "Host", host },
                { "Port", port },
                { "Username", user },
                { "Password", password },
                { "Database", database },
                { "SSL Mode", useTls ? "Require" : "Disable" },
            };

            return connectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Validates whether or not a host is parseable.
        /// </summary>
        /// <param name="host">Host of the database.</param>
        /// <returns>Whether the host is valid.</returns>
        public static bool IsHostValid(string host)
        {
            // Whitespace-only input is rejected before CheckHostName; an IPv4, IPv6 or DNS name
            // passes, while "my host" or "a/b" returns Unknown and fails.
            return !string.IsNullOrWhiteSpace(host) && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Validates the name of the database.
        /// </summary>
        /// <param name="database">Name of the database instance.</param>
        /// <returns>Whether the database name is valid.</returns>
        public static bool IsDatabaseValid(string database)
        {
            // An empty name is accepted here; only null is rejected.
            return database != null;
        }

        /// <summary>
        /// Validates the given username.
        /// </summary>
        /// <param name="user">Username used to connect to the database.</param>
        /// <returns>Whether the user is valid.</returns>
        public static bool IsUserValid(string user)
        {
            // Only null is rejected, so an empty username passes this check.
            return user != null;
        }

        /// <summary>
        /// Validates the given password.
        /// </summary>
        /// <param name="password">Password used to connect to the database.</param>
        /// <returns>Whether the password is valid.</returns>
        /// <remarks>
        /// Checks that it is not null, empty or whitespace.
        /// </remarks>
        public static bool IsPasswordValid(string password)
        {
            // Unlike user and database, a password made only of spaces fails, so "   " returns
            // false.
            return !string.IsNullOrWhiteSpace(password);
        }

        /// <summary>
        /// Checks whether or not TLS is used based on the connection string.
        /// </summary>
        /// <param name="customConnectionString">Connection string to check.</param>
        /// <returns><see langword="true"/> if it is a valid connection string and TLS is enabled; <see langword="false"/> otherwise or if it is not valid.</returns>
        public static bool IsTlsEnabled(string customConnectionString)
        {
            try
            {
                // Assigning ConnectionString parses it and throws ArgumentException on malformed
                // input such as "Host=a;=b", which the catch turns into false.
                var builder = new DbConnectionStringBuilder()
                {
                    ConnectionString = customConnectionString
                };

                // Comparison is case-sensitive, so "require" or "prefer" in lower case count as
                // TLS off.
                var tlsValues = new[] { "Require", "Prefer" };

                // The driver we use supports "Require" and "Prefer" as values for SslMode. Any other will have Ignore and Disable behavior.
                return builder.ContainsKeyWithValueInSet("SslMode", tlsValues)
                    || builder.ContainsKeyWithValueInSet("SSL Mode", tlsValues);
            }
            catch (ArgumentException)
            {
                // Could not interpret connection string.
                return false;
            }
        }

        /// <summary>
        /// Checks whether or not the connection string is valid on the surface.
        /// </summary>
        /// <param name="customConnectionString">Connection string to check.</param>
        /// <returns><see langword="true"/> if it is a valid connection string; <see langword="false"/> otherwise.</returns>
        public static bool IsConnectionStringFormatValid(string customConnectionString)
        {
            try
            {
                // Parsing errors raise ArgumentException here; host and port checks below raise
                // FormatException, and both end in false.
                var builder = new DbConnectionStringBuilder()
                {
                    ConnectionString = customConnectionString
                };

                // Check if host is valid.
                builder.ValidateHost();

                // Check if port is valid.
                builder.ValidatePort();

                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                // Could not interpret connection string.
                return false;
            }
        }

        /// <summary>
        /// Returns false when the key is absent or its value is not a string; matching is exact and
        /// case-sensitive.
        /// </summary>
        private static bool ContainsKeyWithValueInSet(this DbConnectionStringBuilder builder, string key, IEnumerable<string> values)
        {
            if (builder.TryGetValue(key, out var value))
            {
                foreach (var possibleValue in values)
                {
                    if (string.Equals(value as string, possibleValue, StringComparison.InvariantCulture))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void ValidateHost(this DbConnectionStringBuilder builder)
        {
            // "Host" wins over "Server" when both are present; the second lookup runs only if
            // "Host" is missing.
            if (builder.TryGetValue("Host", out var host) || builder.TryGetValue("Server", out host))
            {
                if (!IsHostValid((string)Convert.ChangeType(host, typeof(string), CultureInfo.InvariantCulture)))
                {
                    throw new FormatException("Invalid host");
                }
            }
        }

        /// <summary>
        /// Every failure, including a conversion error such as "abc" or an out-of-range number, is
        /// rethrown as a FormatException so callers catch one type.
        /// </summary>
        private static void ValidatePort(this DbConnectionStringBuilder builder)
        {
            if (builder.TryGetValue("Port", out var port))
            {
                try
                {
                    var portNumber = (int)Convert.ChangeType(port, typeof(int), CultureInfo.InvariantCulture);

                    // Valid ports are 1 through 65535; 0 and 65536 are both rejected.
                    if (portNumber < 1 || portNumber > IPEndPoint.MaxPort)
                    {
                        throw new FormatException("Invalid TCP/IP port");
                    }
                }
                catch (Exception e)
                {
                    throw new FormatException("Failed to parse port from connection string", e);
                }
            }
        }
    }
}
