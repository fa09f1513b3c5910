using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// User control for providing a directory or file path, with a browse button.
    /// </summary>
    public partial class Path
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Path"/> class.
        /// </summary>
        public Path()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called when Browse button is clicked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void BrowseForPath(object sender, RoutedEventArgs e)
        {
            // With no path view model bound, the button does nothing and no dialog opens.
            var ViewModel = DataContext as IPathViewModel;

            if (ViewModel == null)
            {
                return;
            }
            // Taken before the try block so the error message box in the catch can use the same
            // owner window.
            var window = Window.GetWindow(this);

            try
            {
                using (var browseDialog = new PathBrowseDialog(ViewModel.IsDirectory))
                {
                    browseDialog.Title = ViewModel.BrowseTitle;
                    browseDialog.FileExtensionFilter = ViewModel.ValidFileExtensions;

                    // This hook lets a warning confirmation cancel the choice before the dialog
                    // accepts it.
                    browseDialog.SelectingPath += SelectingPath;

                    // Gives the native dialog the owner window handle so it opens modal to this
                    // window.
                    var helper = new WindowInteropHelper(window);

                    if (browseDialog.ShowDialog(helper.Handle))
                    {
                        // The value is set inside a begin and end edit pair, the same way typed
                        // input is committed through the focus handlers.
                        ViewModel.BeginEdit();
                        ViewModel.Value = browseDialog.SelectedPath;
                        ViewModel.EndEdit();
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                MessageBox.Show(window,
                    string.Format(LocalizedStrings.BrowseFolderError, ex.Message), ViewModel.BrowseTitle,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Called before browse result is accepted. If ViewModel provides warning to confirm, show confirmation dialog and cancel, if canceled.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SelectingPathEventArgs"/> instance containing the event data.</param>
        private void SelectingPath(object sender, SelectingPathEventArgs e)
        {
            // Another handler has already rejected this path, so asking for confirmation again
            // would be pointless.
            if (e.Cancel)
            {
                return;
            }

            var viewModel = DataContext as IPathViewModel;
            // A null warning means the path is accepted with no prompt, and so does the case where
            // no path view model is bound.
            var warning = viewModel?.ValidatePath(e.Path);
            // Only Cancel rejects the path. OK keeps it despite the warning.
            if (warning != null && (MessageBoxResult.Cancel == MessageBox.Show(warning, viewModel.BrowseTitle, MessageBoxButton.OKCancel,
                MessageBoxImage.Warning)))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Tells the ViewModel that editing has begun when path is focused.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="KeyboardFocusChangedEventArgs"/> instance containing the event data.</param>
        private void PathGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (DataContext as IPathViewModel)?.BeginEdit();
        }

        /// <summary>
        /// Tells the ViewModel that editing is done when path loses focus.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="KeyboardFocusChangedEventArgs"/> instance containing the event data.</param>
        private void PathLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (DataContext as IPathViewModel)?.EndEdit();
        }
    }
}
