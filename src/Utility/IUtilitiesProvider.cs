/*
 * Contracts for progress dialogs shown and closed asynchronously, a factory that builds them, and
 * a manager that loads service configuration as a string dictionary and saves it with a restart
 * scheduler.
 */
using NationalInstruments.Skyline.ServerConfigurator.Models;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    public interface IProgressDialog
    {
        Task ShowDialogAsync();
        Task CloseDialogAsync();
    }
    public interface IProgressDialogFactory
    {
        /// <summary>
        /// The factory receives both the task and its cancellation source, so a dialog can follow
        /// the task and cancel it.
        /// </summary>
        IProgressDialog CreateProgressDialog(Task taskToTrack, CancellationTokenSource tasksCancellationTokenSource);
    }
    public interface ISkylineServiceConfigurationManager
    {
        IDictionary<string,string> Configuration { get; }
        Task<IDictionary<string, string>> LoadConfigurationAsync(CancellationToken token);
        Task SaveConfigurationAsync(IRestartScheduler restartScheduler);
    }
}
