/*
 * Code-behind for a view that holds a database password box. It follows whichever NoSQL database
 * view model is its data context and empties the box when that model raises
 * DatabasePasswordCleared. It also focuses the box after a show-password action and opens
 * hyperlink targets outside the app.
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
    /// Interaction logic for NoSqlDatabaseService.xaml.
    /// </summary>
    public partial class NoSqlDatabaseService : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoSqlDatabaseService"/> class.
        /// </summary>
        public NoSqlDatabaseService()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The outgoing model is unsubscribed before the incoming one is subscribed, so only the
        /// current model can clear the box. Data contexts of any other type are ignored.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INoSqlDatabaseSkylineServiceComponentViewModel oldModel)
            {
                oldModel.DatabasePasswordCleared -= OnDatabasePasswordCleared;
            }

            if (e.NewValue is INoSqlDatabaseSkylineServiceComponentViewModel newModel)
            {
                newModel.DatabasePasswordCleared += OnDatabasePasswordCleared;
            }
        }

        private void OnDatabasePasswordCleared(object sender, EventArgs e)
        {
            _databasePasswordBox.Clear();
        }

        /// <summary>
        /// Focus is queued at Input priority instead of being called directly, so it runs only
        /// after the current event handler has returned.
        /// </summary>
        private void OnShowDatabasePassword(object sender, RoutedEventArgs e) => Dispatcher.BeginInvoke(new Func<bool>(_databasePasswordBox.Focus), DispatcherPriority.Input);

        private void OnNavigateHyperlinkRequest(object sender, RequestNavigateEventArgs e)
        {
            // Starts the link's absolute URI as a process. Marking the event handled stops it from
            // routing any further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
