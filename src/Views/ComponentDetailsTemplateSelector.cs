using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Returns the appropriate template to use given the item being displayed.
    /// </summary>
    public class ComponentDetailsTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the template to use for details related to the file ingestion service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing file ingestion service details.
        /// </value>
        public DataTemplate FileIngestionTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the file moving service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing file moving service details.
        /// </value>
        public DataTemplate FileMovingTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the NoSQL Database service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing NoSQL Database service details.
        /// </value>
        public DataTemplate NoSqlDatabaseTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the Postgres Database service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing Postgres Database service details.
        /// </value>
        public DataTemplate PostgresDatabaseTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the NotebookExecution service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing NotebookExecution service details.
        /// </value>
        public DataTemplate NotebookExecutionTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the SystemsManagement service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing SystemsManagement service details.
        /// </value>
        public DataTemplate SystemsManagementTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the RabbitMQ service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing RabbitMQ service details.
        /// </value>
        public DataTemplate RabbitMQTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the UserServices service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing UserServices service details.
        /// </value>
        public DataTemplate UserServicesTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the SMTP service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing SMTP service details.
        /// </value>
        public DataTemplate SmtpTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the TestMonitor service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing TestMonitor service details.
        /// </value>
        public DataTemplate TestMonitorTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the Troubleshooting service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing Troubleshooting service details.
        /// </value>
        public DataTemplate TroubleshootingTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the Service Manager service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing Service Manager service details.
        /// </value>
        public DataTemplate ServiceManagerTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use for details related to the Web Server service.
        /// </summary>
        /// <value>
        /// The template to use for viewing or changing Web Server service details.
        /// </value>
        public DataTemplate WebServerTemplate { get; set; }

        /// <summary>
        /// Returns a template based on the type of item being displayed.
        /// </summary>
        /// <param name="item">The item that will be displayed.</param>
        /// <param name="container">The container for the item.</param>
        /// <returns>A DataTemplate</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Checks run top to bottom and the first matching interface wins, so a view model that
            // implements more than one of these interfaces always gets the earliest template in
            // this list. Reordering the checks can change which panel such an item shows.
            if (item is IFileIngestionSkylineServiceComponentViewModel)
            {
                // A template property left unset in XAML returns null here, and the presenter then
                // shows the item with no template.
                return FileIngestionTemplate;
            }
            if (item is IFileMovingSkylineServiceComponentViewModel)
            {
                return FileMovingTemplate;
            }
            if (item is INoSqlDatabaseSkylineServiceComponentViewModel)
            {
                return NoSqlDatabaseTemplate;
            }
            if (item is IPostgresDatabaseSkylineServiceComponentViewModel)
            {
                return PostgresDatabaseTemplate;
            }
            if (item is INotebookExecutionSkylineServiceComponentViewModel)
            {
                return NotebookExecutionTemplate;
            }
            if (item is ITroubleshootingComponentViewModel)
            {
                return TroubleshootingTemplate;
            }
            if (item is IRabbitMQComponentViewModel)
            {
                return RabbitMQTemplate;
            }
            if (item is IUserServicesComponentViewModel)
            {
                return UserServicesTemplate;
            }
            if (item is IServiceManagerComponentViewModel)
            {
                return ServiceManagerTemplate;
            }
            if (item is ISmtpSkylineServiceComponentViewModel)
            {
                return SmtpTemplate;
            }
            if (item is ISystemsManagementSkylineServiceComponentViewModel)
            {
                return SystemsManagementTemplate;
            }
            if (item is ITestMonitorSkylineServiceComponentViewModel)
            {
                return TestMonitorTemplate;
            }
            if (item is IWebServerComponentViewModel)
            {
                return WebServerTemplate;
            }
            // The dynamic component case comes after every fixed service, so a view model that
            // also implements one of the interfaces above gets that fixed template, not its own
            // content.
            if (item is IDynamicComponentViewModel ViewModel)
            {
                // The view model supplies its own template, which lets components with no property
                // on this selector still be displayed.
                return ViewModel.Content;
            }
            // Returned for null and for any item that matches none of the interfaces, so the
            // presenter falls back to its default display.
            return null;
        }
    }
}
