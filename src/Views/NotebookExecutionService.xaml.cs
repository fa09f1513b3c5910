using System.Windows.Controls;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Interaction logic for NotebookExecutionService.xaml.
    /// </summary>
    public partial class NotebookExecutionService : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotebookExecutionService"/> class.
        /// </summary>
        public NotebookExecutionService()
        {
            // This view has no code-behind logic. All behaviour comes from the XAML and its
            // bindings.
            InitializeComponent();
        }
    }
}
