using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Configures the PostgreSQL Database service using the data access program.
    /// </summary>
    internal sealed class PostgresDatabaseConfiguration : IPostgresDatabaseConfiguration, ISqlDatabaseConfiguration
    {
        private readonly string _postgresConfigPath;
        private readonly string _runningError = LocalizedStrings.RunningPostgresDatabaseConfigurationError;
        private readonly string _unableToRunError = LocalizedStrings.UnableToRunPostgresDatabaseConfig;

        /// <summary>
        /// Ten minutes, that is 600,000 ms.
        /// </summary>
        private const int SqlDatabaseConfigTimeoutMilliseconds = 600_000;

        /// <param name="postgresConfigPath">The full path of the configuration executable.</param>
        public PostgresDatabaseConfiguration(string postgresConfigPath)
        {
            _postgresConfigPath = postgresConfigPath;
        }

        /// <summary>
        /// For another database's configuration program, whose failures have their own messages.
        /// </summary>
        public PostgresDatabaseConfiguration(string configPath, string runningError, string unableToRunError)
            : this(configPath)
        {
            _runningError = runningError;
            _unableToRunError = unableToRunError;
        }

        /// <summary>
        /// Starts the app with given arguments and waits either for it to finish or for timeout.
        /// </summary>
        /// <param name="arguments">Arguments for the program.</param>
        /// <param name="token">The <see cref="CancellationToken"/> used to cancel the database configuration.</param>
        public async Task RunPostgresDatabaseConfigAsync(string arguments, CancellationToken token)
        {
            var (exitCode, stderr) = await RunPostgresDatabaseConfigAndCaptureResultAsync(arguments, token);

            // Any non-zero exit code becomes a SkylineException that includes the captured stderr
            // text.
            if (exitCode != 0)
            {
                throw new SkylineException(string.Format(CultureInfo.InvariantCulture, _runningError, exitCode, stderr));
            }
        }

        /// <inheritdoc/>
        public Task RunSqlDatabaseConfigAsync(string arguments, CancellationToken token) => RunPostgresDatabaseConfigAsync(arguments, token);

        /// <inheritdoc/>
        public async Task<(int pingExitCode, string pingOutput)> RunSqlDatabaseConfigAndCaptureResultAsync(string arguments, CancellationToken token) =>
            await RunPostgresDatabaseConfigAndCaptureResultAsync(arguments, token).ConfigureAwait(false);

        /// <summary>
        /// Start the app with given arguments and wait either for it to finish or for timeout. Capturing stderr.
        /// This function throws an exception if the app cannot be run.
        /// </summary>
        /// <param name="arguments">Arguments for the program.</param>
        /// <param name="token">The <see cref="CancellationToken"/> used to cancel the database configuration.</param>
        public async Task<(int, string)> RunPostgresDatabaseConfigAndCaptureResultAsync(string arguments, CancellationToken token)
        {
            using (var proc = new Process())
            {
                // Shell execute is turned off because the standard streams can only be redirected
                // without it.
                proc.StartInfo = new ProcessStartInfo(_postgresConfigPath, arguments)
                {
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                Task<string> stderrTask;
                try
                {
                    var exitTask = proc.RunAsync(SqlDatabaseConfigTimeoutMilliseconds, token);

                    // Handle the exception thrown by Process.Start()
                    // We can't just call RunAsync because we need to wait for output to be read before calling dispose
                    if (exitTask.IsFaulted)
                    {
                        await exitTask.ConfigureAwait(false);
                    }

                    // Stderr is read in parallel with waiting for exit, so a full pipe buffer
                    // cannot block the child process.
                    stderrTask = proc.StandardError.ReadToEndAsync();

                    // Closing stdin means a program waiting for input sees end of stream instead
                    // of hanging.
                    proc.StandardInput.Close();

                    await Task.WhenAll(exitTask, stderrTask).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // A failure to start, a timeout, a cancellation or a read failure all become a
                    // SkylineException that carries the original exception as the inner exception.
                    throw new SkylineException(string.Format(CultureInfo.InvariantCulture, _unableToRunError, e.Message), e);
                }

                // The exit code is read inside the using block, before the process is disposed.
                var exitCode = proc.ExitCode;
                var stderr = await stderrTask;

                return (exitCode, stderr);
            }
        }
    }
}
