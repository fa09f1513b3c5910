using System.Windows.Input;
using Nito.Mvvm;

namespace AsyncCommand
{
    /// <summary>
    /// A command whose work runs asynchronously and is tracked as a <see cref="NotifyTask"/>.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        /// <summary>
        /// Gets the current or last run of the command.
        /// </summary>
        NotifyTask Execution { get; }

        /// <summary>
        /// Forgets the current run, so CanExecute depends only on the command's own condition.
        /// </summary>
        void ResetExecution();
    }

    /// <summary>
    /// An asynchronous command whose work returns a result.
    /// </summary>
    public interface IAsyncCommand<TResult> : IAsyncCommand
    {
    }
}
