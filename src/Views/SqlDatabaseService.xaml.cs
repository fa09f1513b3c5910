using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Interaction logic for SqlDatabaseService.xaml
    /// </summary>
    public partial class SqlDatabaseService
    {
        public SqlDatabaseService()
        {
            InitializeComponent();
            // Handlers follow the data context so the password box reacts only to the view model
            // currently attached to this view.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous view model stops a detached view model from clearing this box
            // and lets this view stop listening to it.
            if (e.OldValue is ISqlDatabaseSkylineServiceComponentViewModel oldComponent)
            {
                oldComponent.DatabasePasswordCleared -= OnDatabasePasswordCleared;
            }

            if (e.NewValue is ISqlDatabaseSkylineServiceComponentViewModel newComponent)
            {
                newComponent.DatabasePasswordCleared += OnDatabasePasswordCleared;
            }
        }

        private void OnDatabasePasswordCleared(object sender, EventArgs e)
        {
            // The view clears the box itself when the view model raises its password-cleared
            // event.
            _databasePasswordBox.Clear();
        }

        private void OnShowDatabasePassword(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Input priority, so it runs after queued data binding, rendering
            // and loading work.
            Dispatcher.BeginInvoke(
                new Func<bool>(_databasePasswordBox.Focus), DispatcherPriority.Input);
        }

        private void OnNavigateHyperlinkRequest(object sender, RequestNavigateEventArgs e)
        {
            // Starts a process for the link's absolute URI.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the request handled stops the hyperlink from routing it further.
            e.Handled = true;
        }
    }
}
