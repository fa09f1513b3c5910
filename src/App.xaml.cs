using System.Windows;
using GalaSoft.MvvmLight.Threading;

namespace NationalInstruments.Skyline.ServerConfigurator
{
    /// <summary>
    /// Starts the program with the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Components report changes from other threads through the dispatcher helper.
            DispatcherHelper.Initialize();
            base.OnStartup(e);
        }
    }
}
