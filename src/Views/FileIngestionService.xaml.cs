using System;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// User control for providing user names and passwords for file ingestion services.
    /// </summary>
    public partial class FileIngestionService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileIngestionService"/> class.
        /// </summary>
        public FileIngestionService()
        {
            InitializeComponent();
            // Subscriptions follow the DataContext, so the handler moves to each new view model as
            // the context changes.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is IFileIngestionSkylineServiceComponentViewModel oldViewModel)
            {
                // Unhooks the previous view model so it does not keep this control alive or clear
                // a box that no longer belongs to it.
                oldViewModel.S3SecretKeyCleared -= OnS3SecretKeyCleared;
            }

            if (e.NewValue is IFileIngestionSkylineServiceComponentViewModel newViewModel)
            {
                newViewModel.S3SecretKeyCleared += OnS3SecretKeyCleared;
            }
        }

        private void OnS3SecretKeyCleared(object sender, EventArgs e)
        {
            // The password box value is not bound, so the view model cannot reset it and asks the
            // view to clear it through this event.
            _s3SecretKeyPasswordBox.Clear();
        }

        /// <summary>
        /// Called when Show Database Password is clicked so window can focus on password field.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void OnShowDatabasePassword(object sender, RoutedEventArgs e)
        {
            // Queued at Input priority so focus is set after the click has finished being handled.
            // Focusing right away could lose focus again to the button.
            Dispatcher.BeginInvoke(new Func<bool>(_s3SecretKeyPasswordBox.Focus), System.Windows.Threading.DispatcherPriority.Input, null);
        }
    }
}
