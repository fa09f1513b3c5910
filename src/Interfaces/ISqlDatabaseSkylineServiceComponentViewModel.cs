using System;
using System.Windows.Input;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// Represents the view model for Postgres.
    /// </summary>
    public interface ISqlDatabaseSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        /// <summary>
        /// Gets the path to the internal database.
        /// </summary>
        IPathViewModel DatabasePath { get; }

        /// <summary>
        /// Gets the text for communicating messages about databases on network drives.
        /// </summary>
        string DatabasePathIsNetworkWarning { get; }

        /// <summary>
        /// Gets or sets the name of the database to create on the internal database.
        /// </summary>
        string InternalDatabase { get; set; }

        /// <summary>
        /// Gets or sets the name of the database to create on the external database.
        /// </summary>
        string ExternalDatabase { get; set; }

        /// <summary>
        /// Gets or sets the host to connect to on the external database.
        /// </summary>
        string Host { get; set; }

        /// <summary>
        /// Gets or sets the port to use to connect to the internal database.
        /// </summary>
        string InternalPort { get; set; }

        /// <summary>
        /// Gets or sets the port to use to connect to the external database.
        /// </summary>
        string ExternalPort { get; set; }

        /// <summary>
        /// Gets or sets the user to send when connecting to the databases.
        /// </summary>
        string User { get; set; }

        /// <summary>
        /// Gets or sets the password to send when connecting to the databases.
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Gets a value indicating whether or not the user is currently editing the database password.
        /// </summary>
        bool IsEditingDatabasePassword { get; }

        /// <summary>
        /// Event invoked when the database password has been cleared.
        /// </summary>
        event EventHandler DatabasePasswordCleared;

        /// <summary>
        /// The command that is executed when the edit database password button is pressed.
        /// </summary>
        ICommand EditDatabasePasswordCommand { get; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to use TLS to connect to an external non-custom database.
        /// This value is not to be used when the external database is configured in custom mode.
        /// </summary>
        bool ExternalNonCustomUseTls { get; set; }

        /// <summary>
        /// Gets the path to the certificate to use to connect to an external non-custom database.
        /// This value is not to be used when the external database is configured in custom mode.
        /// </summary>
        IPathViewModel ExternalNonCustomCertificatePath { get; }

        /// <summary>
        /// Gets the path to the certificate to use to connect to an external custom database.
        /// </summary>
        IPathViewModel ExternalCustomCertificatePath { get; }

        /// <summary>
        /// Gets or sets the method we want to execute the database config program.
        /// </summary>
        DatabaseExecutionType SqlDatabaseExecutionType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to use a custom connection string.
        /// </summary>
        bool UseCustomConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the custom connection string to connect to the database.
        /// </summary>
        string CustomConnectionString { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the database being configured is external.
        /// </summary>
        bool IsExternal { get; set; }

        /// <summary>
        /// Gets a value indicating whether or not the database being configured is external and using a custom connection string.
        /// </summary>
        bool IsExternalCustom { get; }

        /// <summary>
        /// Gets a value indicating whether or not the database being configured is external and not using a custom connection string.
        /// </summary>
        bool IsExternalNonCustom { get; }

        /// <summary>
        /// Gets or sets the shared buffer size in gigabytes.
        /// </summary>
        string DatabaseSharedBufferSizeGB { get; set; }

        /// <summary>
        /// Gets or sets the size of the temporary buffer size in megabytes.
        /// </summary>
        string DatabaseTemporaryBufferSizeMB { get; set; }

        /// <summary>
        /// Gets or sets the working memory size in megabytes.
        /// </summary>
        string DatabaseWorkingMemorySizeMB { get; set; }

        /// <summary>
        /// Gets the command to test if the current configuration can connect to a temporary instance of a Postgres server.
        /// </summary>
        AsyncCommand.IAsyncCommand TestConnectionCommand { get; }

        /// <summary>
        /// Gets a value indicating whether the last connection test was successful.
        /// </summary>
        bool ConnectionTestWasSuccessful { get; }
    }
}
