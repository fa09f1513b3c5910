/*
 * Opens Windows Explorer with the generated troubleshooting report selected. The handler reads the
 * report path from the view model in the data context. If launching Explorer throws, it shows a
 * localized error box owned by the host window.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    public partial class Troubleshooting : UserControl
    {
        public Troubleshooting()
        {
            InitializeComponent();
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void ShowReport(object sender, RoutedEventArgs e)
        {
            string reportPath = (DataContext as ITroubleshootingComponentViewModel)?.GeneratedReportPath;
            // Nothing happens when the data context is not that view model or when no report path
            // is set yet.
            if (reportPath == null)
            {
                return;
            }

            try
            {
                string explorerPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                // The path is quoted so that spaces survive, for example C:\My Logs\r.zip becomes
                // /select,"C:\My Logs\r.zip".
                string arguments = "/select,\"" + reportPath + "\"";
                // Process.Start can return null, hence the null-conditional Dispose, which only
                // releases the process handle.
                Process.Start(explorerPath, arguments)?.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    string.Format(LocalizedStrings.ShowFileError, ex.Message),
                    LocalizedStrings.ShowFileTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
