using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    internal static class ProcessExtensions
    {
        /// <summary>
        /// Starts the process at once and returns a task that completes when it exits. A failure
        /// to start gives an already faulted task; a timeout or a cancellation kills the process
        /// and fails the task.
        /// </summary>
        public static Task RunAsync(this Process process, int timeoutMilliseconds, CancellationToken token)
        {
            var exited = new TaskCompletionSource<bool>();
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) => exited.TrySetResult(true);
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
            return WaitForExitAsync(process, exited.Task, timeoutMilliseconds, token);
        }

        private static async Task WaitForExitAsync(Process process, Task exited, int timeoutMilliseconds, CancellationToken token)
        {
            using (var stopSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                stopSource.CancelAfter(timeoutMilliseconds);
                var stopped = Task.Delay(Timeout.Infinite, stopSource.Token);
                if (await Task.WhenAny(exited, stopped).ConfigureAwait(false) != exited)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // It exited meanwhile.
                    }
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }
                // Waits for the redirected streams to be drained as well.
                process.WaitForExit();
            }
        }
    }
}
