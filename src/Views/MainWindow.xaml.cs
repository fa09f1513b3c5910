using System;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// The main window: the component list, the shown component's details and the status pane.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var viewModel = new MainViewModel(new ViewServices(this), true);
            DataContext = viewModel;
            Closed += (sender, e) => viewModel.Dispose();
        }
    }
}
