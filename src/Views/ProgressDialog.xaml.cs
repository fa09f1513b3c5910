using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Shown over the main window while a task runs; Cancel cancels the task's token source, and
    /// the dialog closes when the task has ended.
    /// </summary>
    public partial class ProgressDialog : Window, IProgressDialog
    {
        private readonly Task _taskToTrack;
        private readonly CancellationTokenSource _cancellationSource;

        public ProgressDialog(Window owner, Task taskToTrack, CancellationTokenSource cancellationSource)
        {
            InitializeComponent();
            Owner = owner;
            _taskToTrack = taskToTrack;
            _cancellationSource = cancellationSource;
        }

        /// <summary>
        /// Shows the dialog until the tracked task has ended, however it ended.
        /// </summary>
        public Task ShowDialogAsync()
        {
            _taskToTrack.ContinueWith(task => CloseDialogAsync(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
            ShowDialog();
            return Task.CompletedTask;
        }

        public Task CloseDialogAsync()
        {
            if (IsVisible)
            {
                Close();
            }
            return Task.CompletedTask;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            _cancellationSource.Cancel();
        }
    }
}
