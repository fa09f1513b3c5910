/*
 * Supplies the view-side services that view models call: error message boxes, progress dialogs
 * tied to a task and its cancellation source, and a save prompt for the support report. Progress
 * dialogs and the save prompt use the main window passed to the constructor as owner. ShowError's
 * message box is given no owner.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    public sealed class ViewServices : IViewServices, IProgressDialogFactory
    {
        private readonly Window _mainWindow;

        public ViewServices(Window mainWindow)
        {
            _mainWindow = mainWindow;
            Troubleshooting = new TroubleshootingServices(mainWindow);
        }

        /// <summary>
        /// The class is its own progress dialog factory, so callers reach CreateProgressDialog
        /// through this property.
        /// </summary>
        public IProgressDialogFactory ProgressDialogs => this;

        public ITroubleshootingView Troubleshooting { get; }

        public IProgressDialog CreateProgressDialog(Task taskToTrack, CancellationTokenSource tasksCancellationTokenSource)
        {
            return new ProgressDialog(_mainWindow, taskToTrack, tasksCancellationTokenSource);
        }

        public void ShowError(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private sealed class TroubleshootingServices : ITroubleshootingView
        {
            private readonly Window _mainWindow;

            public TroubleshootingServices(Window mainWindow)
            {
                _mainWindow = mainWindow;
            }

            public string ShowGenerateReportPrompt()
            {
                // The dialog proposes a default .zip file name, and its filter lists only .zip
                // files under a localized label.
                var dialog = new SaveFileDialog
                {
                    DefaultExt = ".zip",
                    FileName = "SystemLink_support.zip",
                    Filter = LocalizedStrings.ZipFileFilter + "|*.zip",
                    Title = LocalizedStrings.GenerateTechSupportTitle
                };
                // ShowDialog returns a nullable bool, and both false and null count as cancel and
                // return null to the caller.
                if (dialog.ShowDialog(_mainWindow) != true)
                {
                    return null;
                }

                return dialog.FileName;
            }
        }
    }
}
