using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Factory for the object that runs the NoSQL database's configuration program, which answers
    /// the same commands as the SQL one.
    /// </summary>
    internal static class NoSqlDatabaseConfigurationFactory
    {
        private const string NoSqlDatabaseProgramDirectory = "NoSqlDatabase";
        private const string NoSqlDatabaseConfigExe = "NoSqlDatabaseConfig.exe";

        public static ISqlDatabaseConfiguration CreateNoSqlDatabaseConfiguration()
        {
            return new PostgresDatabaseConfiguration(
                Path.Combine(SkylinePathConstants.ApplicationDirectory, NoSqlDatabaseProgramDirectory, NoSqlDatabaseConfigExe),
                LocalizedStrings.RunningNoSqlDatabaseConfigurationError,
                LocalizedStrings.UnableToRunNoSqlDatabaseConfig);
        }
    }
}
