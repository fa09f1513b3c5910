/*
 * Keeps the view's SMTP password box in step with its view model. When the data context changes,
 * the PasswordCleared subscription moves from the old view model to the new one, so the box
 * empties whenever the view model raises that event. The show-password handler puts focus back on
 * the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    public partial class SmtpService : UserControl
    {
        public SmtpService()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldViewModel = e.OldValue as ISmtpSkylineServiceComponentViewModel;
            var newViewModel = e.NewValue as ISmtpSkylineServiceComponentViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.PasswordCleared -= OnPasswordCleared;
            }

            if (newViewModel != null)
            {
                newViewModel.PasswordCleared += OnPasswordCleared;
            }
        }

        private void OnPasswordCleared(object sender, EventArgs e)
        {
            _smtpPasswordBox.Clear();
        }

        private void OnShowSmtpPassword(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Input priority, so it is taken after the current click has been
            // handled.
            Dispatcher.BeginInvoke(new Func<bool>(_smtpPasswordBox.Focus), DispatcherPriority.Input);
        }
    }
}
