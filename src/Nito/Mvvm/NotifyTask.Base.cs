using System.ComponentModel;
using System.Threading.Tasks;

namespace Nito.Mvvm
{
    /// <summary>
    /// Watches a task and raises property change notifications when it completes.
    /// </summary>
    public class NotifyTask : INotifyPropertyChanged
    {
        private static NotifyTask _completed;
        private readonly Task _task;

        /// <summary>
        /// Initializes a new instance that watches the given task.
        /// </summary>
        /// <param name="task">The task to watch.</param>
        internal NotifyTask(Task task)
        {
            _task = task;
            TaskCompleted = MonitorTaskAsync(task);
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets a notification that is already completed.
        /// </summary>
        public static NotifyTask CompletedTask => _completed ?? (_completed = Create(Task.CompletedTask));

        /// <summary>
        /// Gets a task that completes when the watched task completes. It never faults, even when
        /// the watched task faults or is cancelled.
        /// </summary>
        public Task TaskCompleted { get; }

        /// <summary>
        /// Gets whether the watched task has completed, in any way.
        /// </summary>
        public bool IsCompleted => _task.IsCompleted;

        /// <summary>
        /// Gets whether the watched task is still running.
        /// </summary>
        public bool IsNotCompleted => !IsCompleted;

        /// <summary>
        /// Gets the message of the error the watched task failed with, or null.
        /// </summary>
        public string ErrorMessage => _task.Exception?.InnerException?.Message;

        /// <summary>
        /// Creates a notification that watches the given task.
        /// </summary>
        public static NotifyTask Create(Task task) => new NotifyTask(task);

        /// <summary>
        /// Creates a notification that watches the given task and exposes its result.
        /// </summary>
        public static NotifyTask<TResult> Create<TResult>(Task<TResult> task, TResult defaultResult) =>
            new NotifyTask<TResult>(task, defaultResult);

        /// <summary>
        /// Raises the PropertyChanged event for the properties that change when the task completes.
        /// </summary>
        /// <param name="task">The task that has just completed.</param>
        protected virtual void NotifyProperties(Task task)
        {
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsNotCompleted));
            OnPropertyChanged(nameof(ErrorMessage));
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, PropertyChangedEventArgsCache.Instance.Get(propertyName));
        }

        private async Task MonitorTaskAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(true);
            }
            catch
            {
                // The outcome stays on the watched task; TaskCompleted only reports completion.
            }
            finally
            {
                NotifyProperties(task);
            }
        }
    }
}
