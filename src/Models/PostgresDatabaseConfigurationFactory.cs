/*
 * Builds the PostgreSQL configuration helper by joining the application directory, a fixed
 * subfolder and the executable name into one path, then handing that path to
 * PostgresDatabaseConfiguration.
 */
namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    using System.IO;
    using Interfaces;
    using MessageBus;

    internal static class PostgresDatabaseConfigurationFactory
    {
        private const string PostgresDatabaseProgramDirectory = "PostgreSQLDatabase";
        private const string PostgresDatabaseConfigExe = "NationalInstruments.PostgresConfig.exe";

        public static IPostgresDatabaseConfiguration CreatePostgresDatabaseConfiguration()
        {
            // Nothing checks this path here, so a missing executable fails only when the program
            // is run.
            string postgresConfigPath = Path.Combine(
                SkylinePathConstants.ApplicationDirectory,
                PostgresDatabaseProgramDirectory,
                PostgresDatabaseConfigExe);

            return new PostgresDatabaseConfiguration(postgresConfigPath);
        }
    }
}
