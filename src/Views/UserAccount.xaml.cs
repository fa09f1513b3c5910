/*
 * Connects the view's user-account fields to its view model. When the data context changes, the
 * UserAccountPasswordCleared subscription moves from the old view model to the new one, and
 * raising that event empties the password box. The browse handler opens an object picker owned by
 * the host window and passes the SID of the chosen account to the view model. COM failures from
 * the picker are shown in a localized message box.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    public partial class UserAccount : UserControl
    {
        public UserAccount()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldViewModel = e.OldValue as IUserAccountViewModel;
            var newViewModel = e.NewValue as IUserAccountViewModel;
            // Detaching from the old view model stops it from clearing this box after it has been
            // replaced.
            if (oldViewModel != null)
            {
                oldViewModel.UserAccountPasswordCleared -= OnUserAccountPasswordCleared;
            }

            if (newViewModel != null)
            {
                newViewModel.UserAccountPasswordCleared += OnUserAccountPasswordCleared;
            }
        }

        private void OnUserAccountPasswordCleared(object sender, EventArgs e)
        {
            _userAccountPasswordBox.Clear();
        }

        private void OnShowUserAccountPassword(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Input priority, so it is taken after the current click has been
            // processed.
            Dispatcher.BeginInvoke(new Func<bool>(_userAccountPasswordBox.Focus), DispatcherPriority.Input);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void BrowseForUserAccount(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as IUserAccountViewModel;
            // Without an account view model there is nowhere to store the choice, so no picker
            // opens.
            if (viewModel == null)
            {
                return;
            }

            const bool multiSelect = false;
            Window owner = Window.GetWindow(this);
            try
            {
                using (var picker = new ObjectPickerDialog())
                {
                    // Three modes are offered: users, built-in and service accounts in
                    // EntireDirectory; only users in ExternalDomain; and users, built-in and
                    // service accounts in Local.
                    picker.SetModes(multiSelect, new[]
                    {
                        new ObjectPickerMode(ObjectPickerItems.Users | ObjectPickerItems.Builtin | ObjectPickerItems.ServiceAccounts, ObjectPickerScopes.EntireDirectory),
                        new ObjectPickerMode(ObjectPickerItems.Users, ObjectPickerScopes.ExternalDomain),
                        new ObjectPickerMode(ObjectPickerItems.Users | ObjectPickerItems.Builtin | ObjectPickerItems.ServiceAccounts, ObjectPickerScopes.Local)
                    });

                    // The dialog is parented to the native handle of the host window.
                    var interopHelper = new WindowInteropHelper(owner);
                    PickedObject[] pickedObjects;
                    if (picker.ShowDialog(interopHelper.Handle, out pickedObjects))
                    {
                        // Since multiSelect is false, at most one SID is expected; Any guards an
                        // empty result and First takes the single choice.
                        string[] sids = pickedObjects.Select(o => o.Sid).ToArray();
                        if (sids.Any())
                        {
                            viewModel.SetUserAccountSid(sids.First());
                        }
                    }
                }
            }
            catch (COMException ex)
            {
                MessageBox.Show(
                    owner,
                    string.Format(LocalizedStrings.BrowseUserAccountError, ex.Message),
                    LocalizedStrings.Browse,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
