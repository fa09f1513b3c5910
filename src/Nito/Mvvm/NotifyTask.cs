using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Nito.Mvvm
{
    /// <summary>
    /// A notification for a <see cref="Task{TResult}"/> running in the background. You can await this instance. To await completion of the task only, use 'Task.TaskCompleted' (or '.ConfigureAwait(...)' for full control).
    /// </summary>
    /// <typeparam name="TResult">The result type of the data task.</typeparam>
    public sealed class NotifyTask<TResult> : NotifyTask
    {
        /// <summary>
        /// Built on the first read of CompletedTask and then shared by every caller for this
        /// TResult.
        /// </summary>
        private static NotifyTask<TResult> _completed;

        /// <summary>
        /// Value that Result returns until the task runs to completion.
        /// </summary>
        private readonly TResult _defaultResult;

        /// <summary>
        /// Gets a task that is already completed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "Singleton property")]
        public static NotifyTask<TResult> CompletedTask
        {
            // An already-finished task whose result and fallback are both default(TResult), so
            // Result reads default(TResult) either way.
            get { return _completed ?? (_completed = NotifyTask.Create(System.Threading.Tasks.Task.FromResult<TResult>(default(TResult)), default(TResult))); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotifyTask{TResult}"/> class, exposing the underlying task and invoking the given callback when the underlying task completes.
        /// </summary>
        /// <param name="task">The underlying task.</param>
        /// <param name="defaultResult">The value of the 'Result' property before the task completes.</param>
        internal NotifyTask(Task<TResult> task, TResult defaultResult)
            : base(task)
        {
            _defaultResult = defaultResult;
            Task = task;
        }

        /// <summary>
        /// Raises the PropertyChanged event for any properties that are overridden by derived types. This is called immediately before <see cref="NotifyTask.TaskCompleted"/> completes.
        /// </summary>
        /// <remarks>
        /// This class extends NotifyTask to include a Result property.
        /// </remarks>
        /// <param name="task">The task that has just completed.</param>
        protected override void NotifyProperties(Task task)
        {
            base.NotifyProperties(task);
            // Result changes only on success. A cancelled or faulted task keeps returning the
            // default, so no Result notification is sent for it.
            if (!task.IsCanceled && !task.IsFaulted)
                OnPropertyChanged("Result");
        }

        /// <summary>
        /// Gets the underlying task.
        /// </summary>
        public Task<TResult> Task { get; private set; }

        /// <summary>
        /// Gets the result of the task. Returns the "default value" of TResult if the task has not completed successfully.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Weird case: our own 'NotifyProperties' (which might otherwise be re-implemented by derived classes) checks the Task status, which in turn will access this property. However, we don't need that notification here because 'NotifyProperties' already does it for us.")]
        public TResult Result
        {
            // Checking Status first keeps Result from blocking on an unfinished task or rethrowing
            // a faulted task's exception.
            get { return Task.Status == TaskStatus.RanToCompletion ? Task.Result : _defaultResult; }
        }
    }
}
