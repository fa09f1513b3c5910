using System;
using System.Windows.Input;
using Nito.Mvvm;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using GalaSoft.MvvmLight.Helpers;
using System.Runtime.CompilerServices;

namespace AsyncCommand
{
    /// <summary>
    /// Base for commands that run their work as a NotifyTask and refuse to start again until the
    /// tracked run has finished.
    /// </summary>
    public abstract class AsyncRelayCommandBase : IAsyncCommand
    {

        /// <summary>
        /// Starts as a completed run, so the first CanExecute sees the command as idle.
        /// </summary>
        private NotifyTask _execution;
        public NotifyTask Execution
        {
            get { return _execution; }
            private set
            {
                // Notifies only when a different instance is assigned.
                if (_execution != value)
                {
                    _execution = value;
                    OnPropertyChanged(nameof(Execution));
                }
            }
        }

        protected AsyncRelayCommandBase()
        {
            _execution = NotifyTask.CompletedTask;
        }

        /// <summary>
        /// After this, CanExecute depends only on CallCanExecute, even if the earlier task is still
        /// running.
        /// </summary>
        public void ResetExecution()
        {
            Execution = NotifyTask.CompletedTask;
        }

        /// <summary>
        /// Keeps strong references to subscribers. CommandManager.RequerySuggested holds handlers
        /// only weakly, so without this list a handler with no other owner could be collected and
        /// stop receiving updates.
        /// </summary>
        private EventHandler _requerySuggestedLocal;
        public event EventHandler CanExecuteChanged
        {
            add
            {
                EventHandler handler2;
                EventHandler eventHandler = _requerySuggestedLocal;
                // Lock-free add: retries until no other thread has replaced the list between the
                // read and the CompareExchange. The remove below uses the same loop.
                do
                {
                    handler2 = eventHandler;
                    EventHandler handler3 = (EventHandler)System.Delegate.Combine(handler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _requerySuggestedLocal, handler3, handler2);
                } while (eventHandler != handler2);
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                EventHandler handler2;
                EventHandler eventHandler = _requerySuggestedLocal;
                do
                {
                    handler2 = eventHandler;
                    EventHandler handler3 = (EventHandler)Delegate.Remove(handler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _requerySuggestedLocal, handler3, handler2);
                } while (eventHandler != handler2);
                CommandManager.RequerySuggested -= value;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "The this keyword is used in the Silverlight version")]
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "This cannot be an event")]
        public void RaiseCanExecuteChanged()
        {
            // Asks WPF to re-query CanExecute on every command, not only this one. Handlers run
            // later through RequerySuggested, not during this call.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Calls the function provided in the asynchronous command's constructor to determine whether this command can execute asynchronously in its current state.
        /// </summary>
        protected abstract bool CallCanExecute(object parameter);

        /// <summary>
        /// Calls the function provided in the asynchronous command's constructor to execute this command asynchronously.
        /// </summary>
        protected abstract NotifyTask CallExecute(object parameter);

        /// <summary>
        /// Determines whether this command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command. If the command does not require data to be passed, this object can be set to <see langword="null" />.</param>
        /// <returns>
        /// true if this command can be executed; otherwise, false.
        /// </returns>
        public bool CanExecute(object parameter)
        {
            // A run in progress disables the command regardless of the delegate. A null Execution
            // counts as idle.
            return (Execution == null || Execution.IsCompleted) && CallCanExecute(parameter);
        }

        /// <summary>
        /// Executes the command asynchronously with a specified parameter.
        /// </summary>
        /// <param name="parameter">Data used by the command. If the command does not require data to be passed, this object can be set to <see langword="null" />.</param>
        public async void Execute(object parameter)
        {
            // ICommand.Execute cannot return a task. An exception from ExecuteAsync is raised on
            // the captured synchronization context.
            await ExecuteAsync(parameter).ConfigureAwait(true);
        }

        /// <summary>
        /// Executes the command asynchronously with a specified parameter, and returns a <see cref="Task"/> that represents the completion of execution.
        /// </summary>
        /// <param name="parameter">Data used by the command. If the command does not require data to be passed, this object can be set to <see langword="null" />.</param>
        /// <returns>A <see cref="Task"/> that represents the completion of <see cref="ExecuteAsync"/>.</returns>
        public async Task ExecuteAsync(object parameter)
        {
            // When CanExecute is false nothing happens, so a second Execute during a run is
            // ignored.
            if (CanExecute(parameter))
            {
                NotifyTask notifyTask = CallExecute(parameter);
                // A null task from the delegate leaves Execution and the command state unchanged.
                if (notifyTask == null)
                    return;

                // Execution must be set before the first re-query, so that the re-query sees the
                // run and disables the command. The re-query after completion enables it again.
                Execution = notifyTask;
                RaiseCanExecuteChanged();
                // Resumes on the captured context, so the second re-query is raised on the same
                // thread as the first.
                await Execution.TaskCompleted.ConfigureAwait(true);
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Event that is raised when a property changes on the wrapped object.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when this object raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">(Optional) Name of the property that changed.</param>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Required for CallerMemberName")]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// An implementation of <see cref="IAsyncCommand{TResult}"/> supporting weak references and notifications.
    /// </summary>
    public class AsyncRelayCommand : AsyncRelayCommandBase
    {
        /// <summary>
        /// WeakFunc keeps the command from holding the delegate's target alive. Once the target is
        /// collected, Execute yields default, meaning a null task, so the command does nothing.
        /// </summary>
        private readonly WeakFunc<Task> _execute;
        private readonly WeakFunc<bool> _canExecute;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand"/> class, with the specified function to execute when this command executes and to determine whether this command can execute.
        /// </summary>
        /// <param name="execute">The function to call when this asynchronous command executes. This may not be <c>null</c>.</param>
        public AsyncRelayCommand(Func<Task> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand"/> class, with the specified function to execute when this command executes and to determine whether this command can execute.
        /// </summary>
        /// <param name="execute">The function to call when this asynchronous command executes. This may not be <c>null</c>.</param>
        /// <param name="canExecute">The function to call when this command's <see cref="AsyncRelayCommandBase.CanExecute"/> method is called. May be <c>null</c>.</param>
        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));

            _execute = new WeakFunc<Task>(execute);
            if (canExecute != null)
                _canExecute = new WeakFunc<bool>(canExecute);
        }

        protected override bool CallCanExecute(object parameter)
        {
            // Without a canExecute delegate the command is enabled whenever it is idle.
            return _canExecute == null || _canExecute.Execute();
        }

        protected override NotifyTask CallExecute(object parameter)
        {
            Task task = _execute.Execute();

            if (task == null)
                return null;

            // Wraps the task so the base class can track it and await its completion.
            return NotifyTask.Create(task);
        }
    }

    /// <summary>
    /// Variant that also exposes the run as a NotifyTask&lt;TResult&gt; through ExecutionResult, so
    /// bindings can read its Result.
    /// </summary>
    public class AsyncRelayCommandResult<TResult> : AsyncRelayCommandBase, IAsyncCommand<TResult>
    {
        private readonly WeakFunc<Task<TResult>> _execute;
        private readonly WeakFunc<bool> _canExecute;

        /// <summary>
        /// The same instance is returned from CallExecute, so it also becomes the base Execution.
        /// </summary>
        private NotifyTask<TResult> _execution;
        public NotifyTask<TResult> ExecutionResult
        {
            get { return _execution; }
            private set
            {
                _execution = value;
                OnPropertyChanged(nameof(ExecutionResult));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand"/> class, with the specified function to execute when this command executes and to determine whether this command can execute.
        /// </summary>
        /// <param name="execute">The function to call when this asynchronous command executes. This may not be <c>null</c>.</param>
        public AsyncRelayCommandResult(Func<Task<TResult>> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand"/> class, with the specified function to execute when this command executes and to determine whether this command can execute.
        /// </summary>
        /// <param name="execute">The function to call when this asynchronous command executes. This may not be <c>null</c>.</param>
        /// <param name="canExecute">The function to call when this command's <see cref="AsyncRelayCommandBase.CanExecute"/> method is called. May be <c>null</c>.</param>
        public AsyncRelayCommandResult(Func<Task<TResult>> execute, Func<bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));

            _execute = new WeakFunc<Task<TResult>>(execute);
            if (canExecute != null)
                _canExecute = new WeakFunc<bool>(canExecute);

            // Starts as a completed run whose Result is default(TResult). ResetExecution does not
            // change this field.
            _execution = NotifyTask<TResult>.CompletedTask;
        }

        protected override bool CallCanExecute(object parameter)
        {
            return _canExecute == null || _canExecute.Execute();
        }

        protected override NotifyTask CallExecute(object parameter)
        {
                Task<TResult> task = _execute.Execute();

                if (task == null)
                    return null;

                // Assigned before returning, so ExecutionResult changes before the base class sets
                // Execution to the same instance.
                ExecutionResult = NotifyTask.Create(task, default(TResult));
                return _execution;
        }

    }

    /// <summary>
    /// An implementation of <see cref="IAsyncCommand{T}"/> supporting weak references and notifications.
    /// </summary>
    /// <typeparam name="TArg">The type of the parameter provided when executing the async command. If the parameter is a value type, the parameter provided by the user may be <c>null</c>.</typeparam>
    public class AsyncRelayCommand<TArg> : AsyncRelayCommandBase
    {
        private readonly WeakFunc<TArg, Task> _execute;
        private readonly WeakFunc<TArg, bool> _canExecute;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand{TArg}"/> class, with the specified function to execute when this command executes and to determine whether this command can execute.
        /// </summary>
        /// <param name="execute">The function to call when this asynchronous command executes. This may not be <c>null</c>.</param>
        public AsyncRelayCommand(Func<TArg, Task> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand{TArg}"/> class, with the specified function to execute when this command executes and to determine whether this command can execute.
        /// </summary>
        /// <param name="execute">The function to call when this asynchronous command executes. This may not be <c>null</c>.</param>
        /// <param name="canExecute">The function to call when this command's <see cref="AsyncRelayCommandBase.CanExecute"/> method is called. May be <c>null</c>.</param>
        public AsyncRelayCommand(Func<TArg, Task> execute, Func<TArg, bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));

            _execute = new WeakFunc<TArg, Task>(execute);
            if (canExecute != null)
                _canExecute = new WeakFunc<TArg, bool>(canExecute);
        }

        protected override bool CallCanExecute(object parameter)
        {
            if (_canExecute == null)
                return true;
            // A null parameter becomes default(TArg): null for reference types, and for example 0
            // for int.
            if (parameter == null)
                return _canExecute.Execute(default(TArg));
            // A parameter of another type disables the command instead of throwing.
            return (parameter is TArg) && _canExecute.Execute((TArg)parameter);
        }

        protected override NotifyTask CallExecute(object parameter)
        {
            Task task;
            // Null maps to default(TArg) as in CallCanExecute, so both delegates see the same
            // value.
            if (parameter == null)
                task = _execute.Execute(default(TArg));
            else
                task = _execute.Execute((TArg)parameter);

            if (task == null)
                return null;

            return NotifyTask.Create(task);
        }
    }
}
