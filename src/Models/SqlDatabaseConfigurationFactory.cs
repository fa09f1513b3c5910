using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Factory for the object that will work with the SQL database config program.
    /// </summary>
    internal static class SqlDatabaseConfigurationFactory
    {
        private const string SqlDatabaseProgramDirectory = "SqlDatabase";
        private const string SqlDatabaseConfigExe = "NationalInstruments.PostgresConfig.exe";

        /// <summary>
        /// Creates the <see cref="ISqlDatabaseConfiguration"/> object.
        /// </summary>
        /// <returns>The <see cref="ISqlDatabaseConfiguration"/> object.</returns>
        public static ISqlDatabaseConfiguration CreateSqlDatabaseConfiguration()
        {
            // The helper program is expected in the SqlDatabase folder under the application
            // directory.
            return new PostgresDatabaseConfiguration(Path.Combine(SkylinePathConstants.ApplicationDirectory, SqlDatabaseProgramDirectory, SqlDatabaseConfigExe));
        }
    }
}
