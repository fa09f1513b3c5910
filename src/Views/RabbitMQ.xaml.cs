using System.Windows.Controls;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Interaction logic for RabbitMQ.xaml
    /// </summary>
    public partial class RabbitMQ : UserControl
    {
        /// <summary>
        /// No behaviour of its own beyond loading the markup.
        /// </summary>
        public RabbitMQ()
        {
            this.InitializeComponent();
        }
    }
}
