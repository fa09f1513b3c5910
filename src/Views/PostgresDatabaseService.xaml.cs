/*
 * Code-behind for a view containing a database password box. It tracks whichever Postgres database
 * view model is its data context and clears the box when that model raises
 * DatabasePasswordCleared. It also moves focus to the box after a show-password action and opens
 * hyperlinks outside the app.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Interaction logic for PostgresDatabaseService.xaml.
    /// </summary>
    public partial class PostgresDatabaseService : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PostgresDatabaseService"/> class.
        /// </summary>
        public PostgresDatabaseService()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Detaching from the old model before attaching to the new one leaves only the current
        /// model able to clear the box. Contexts of other types are skipped on both sides.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is IPostgresDatabaseSkylineServiceComponentViewModel oldModel)
            {
                oldModel.DatabasePasswordCleared -= OnDatabasePasswordCleared;
            }

            if (e.NewValue is IPostgresDatabaseSkylineServiceComponentViewModel newModel)
            {
                newModel.DatabasePasswordCleared += OnDatabasePasswordCleared;
            }
        }

        private void OnDatabasePasswordCleared(object sender, EventArgs e)
        {
            _databasePasswordBox.Clear();
        }

        /// <summary>
        /// BeginInvoke queues the focus call at Input priority, so it runs after the current click
        /// handling finishes rather than inside it.
        /// </summary>
        private void OnShowDatabasePassword(object sender, RoutedEventArgs e) => Dispatcher.BeginInvoke(new Func<bool>(_databasePasswordBox.Focus), DispatcherPriority.Input);

        private void OnNavigateHyperlinkRequest(object sender, RequestNavigateEventArgs e)
        {
            // Starts the absolute URI of the link as a process. Setting Handled stops the event
            // from routing further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
