using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// Interface for the object that will work with the databases program.
    /// </summary>
    public interface ISqlDatabaseConfiguration
    {
        /// <summary>
        /// Starts the database configuration program and waits for it to complete asynchronously.
        /// </summary>
        /// <param name="arguments">Arguments to use for the database configuration program.</param>
        /// <param name="token">Cancellation token used to stop the process asynchronously.</param>
        /// <returns><see cref="Task"/> that represents when the database configuration is complete.</returns>
        Task RunSqlDatabaseConfigAsync(string arguments, CancellationToken token);

        /// <summary>
        /// Starts the database configuration program with the specified arguments, waits for it to complete asynchronously, and captures the
        /// standard output of the process.
        /// </summary>
        /// <param name="arguments">The arguments to pass to PostgresConfig.exe.</param>
        /// <param name="token">Cancellation token used to stop the process asynchronously.</param>
        /// <returns>A <see cref="Task{TResult}"/> representing the pending
        /// operation. The task's result contains the process exit code and the captured output from standard output.</returns>
        Task<(int pingExitCode, string pingOutput)> RunSqlDatabaseConfigAndCaptureResultAsync(string arguments, CancellationToken token);
    }
}
