/*
 * Tests a database connection by running the configuration helper with a "ping" command, the
 * connection string and an optional certificate path, then turning its exit code into an
 * exception. Exit code zero returns normally, and only SkylineException is caught for wrapping.
 */
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Tests connections to a SQL database.
    /// </summary>
    internal class SqlDatabaseConnectionTester : IDatabaseConnectionTester
    {
        /// <summary>
        /// Exit codes from the ping run that get their own localized message instead of the bare
        /// number.
        /// </summary>
        private const int HostInaccessibleExitCode = -100;
        private const int DatabaseInaccessibleExitCode = -101;

        public SqlDatabaseConnectionTester(ISqlDatabaseConfiguration configurator)
        {
            Configurator = configurator;
        }

        public ISqlDatabaseConfiguration Configurator { get; }

        /// <inheritdoc />
        public Task TestConnectionAsync(string connectionString, CancellationToken cancellationToken)
        {
            // Passes a null certificate path, so no --cert-path option is added.
            return TestConnectionAsync(connectionString, certificatePath: null, cancellationToken);
        }

        /// <inheritdoc />
        public async Task TestConnectionAsync(string connectionString, string certificatePath, CancellationToken cancellationToken)
        {
            try
            {
                // The connection string is quoted, with its own quotes escaped, so the helper
                // receives it as one argument.
                var args = $"ping \"{connectionString.Replace("\"", "\\\"")}\"";

                // A null or empty path leaves the option out entirely.
                if (!string.IsNullOrEmpty(certificatePath))
                {
                    args += $" --cert-path \"{certificatePath}\"";
                }

                // Other exceptions from this call, such as cancellation, are not SkylineException,
                // so they propagate without the wrapping below.
                var (pingExitCode, pingOutput) = await Configurator.RunSqlDatabaseConfigAndCaptureResultAsync(args, cancellationToken);

                if (pingExitCode == HostInaccessibleExitCode)
                {
                    throw new SkylineException(LocalizedStrings.UnableToReachHost);
                }

                if (pingExitCode == DatabaseInaccessibleExitCode)
                {
                    throw new SkylineException(LocalizedStrings.UnableToReachDatabaseServer);
                }

                // Any other nonzero code becomes the message itself; for example, exit code 3
                // gives "3", which is then formatted into the connection-problem message.
                if (pingExitCode != 0)
                {
                    throw new SkylineException(pingExitCode.ToString(CultureInfo.CurrentCulture));
                }
            }
            catch (SkylineException e)
            {
                // Every failure is wrapped once in the message format, and the cause stays attached
                // as the inner exception.
                throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ProblemConnectingToDatabaseMessage, e.Message), e);
            }
        }
    }
}
