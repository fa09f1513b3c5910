/*
 * Covers the SQL database component. Internal settings (port, shared buffer size, data path) apply
 * to both the configuration file and the service descriptor, and they reload after the after-stop
 * callback runs. A second apply saves a value set back to the one first loaded. External
 * connection fields save and reload. An invalid port or buffer size raises a field error and an
 * apply issue that closes once fixed. The connection test reaches a database given by environment
 * variables and reports a closed port.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class SqlDatabaseTests
    {
        /// <summary>
        /// Every test's descriptor runs the service as the account in
        /// Descriptors.UnresolvedAccount.
        /// </summary>
        private const string Descriptor = "{ \"DisplayName\": \"SQL Database\", " + Descriptors.UnresolvedAccount + " }";

        [Fact]
        public async Task Internal_settings_apply_to_the_configuration_and_the_descriptor_and_come_back()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("Config/SqlDatabase.json", "{ \"Postgres.Port\": \"5433\", \"Postgres.SharedBufferSizeGB\": \"1\" }");
                root.WriteFile("ServiceDescriptors/SqlDatabase.json", Descriptor);
                var components = new Components();
                var sql = await components.LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");
                Assert.Equal("5433", sql.InternalPort);
                // No data path is saved, so the path field shows the localized default-location
                // text.
                Assert.Equal(LocalizedStrings.UsingDefaultLocation, sql.DatabasePath.Value);
                // Loading the saved values reports no change to the notifier.
                Assert.Empty(components.Notifier.Changed);

                var dataPath = Path.Combine(root.Path, "data");
                sql.DatabasePath.Value = dataPath;
                // The surrounding spaces are trimmed, so " 5440 " is saved as "5440".
                sql.InternalPort = " 5440 ";
                sql.DatabaseSharedBufferSizeGB = "2";
                var scheduler = new RecordingScheduler();
                await sql.ApplyChangesAsync(scheduler);

                Assert.Contains(sql, components.Notifier.Changed);
                var saved = JObject.Parse(root.ReadFile("Config/SqlDatabase.json"));
                Assert.Equal("5440", (string)saved["Postgres.Port"]);
                Assert.Equal("2", (string)saved["Postgres.SharedBufferSizeGB"]);
                Assert.Equal(dataPath, (string)saved["Postgres.DbPath"]);
                var descriptor = JObject.Parse(root.ReadFile("ServiceDescriptors/SqlDatabase.json"));
                // The data path is passed in quotes after -D in the descriptor's Arguments, and
                // the account set in the descriptor is kept.
                Assert.Equal("-D \"" + dataPath + "\"", (string)descriptor["Arguments"]);
                Assert.Equal("svc-data", (string)descriptor["UserAccount"]["UserAccountName"]);
                // Requests are combined with OR, so both the web server and the service manager
                // restarts are recorded, alongside this service's own restart.
                Assert.Equal(RestartRequests.WebServer | RestartRequests.ServiceManager, scheduler.Requests);
                Assert.Equal(new[] { "SqlDatabase" }, scheduler.ServiceRestarts);
                // The database tool applies the settings once the services are stopped.
                await scheduler.Callbacks.Single()();

                // Single above throws unless exactly one callback was registered; this reload runs
                // after that callback.
                var reloaded = await new Components().LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");
                Assert.Equal("5440", reloaded.InternalPort);
                Assert.Equal("2", reloaded.DatabaseSharedBufferSizeGB);
                Assert.Equal(dataPath, reloaded.DatabasePath.Value);
            }
        }

        [Fact]
        public async Task A_second_apply_saves_a_value_set_back_to_the_one_first_loaded()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("Config/SqlDatabase.json", "{ \"Postgres.Port\": \"5434\" }");
                root.WriteFile("ServiceDescriptors/SqlDatabase.json", Descriptor);
                var sql = await new Components().LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");

                // The value saved by this first apply is 5440, replacing the 5434 that was first
                // loaded.
                sql.InternalPort = "5440";
                await sql.ApplyChangesAsync(new RecordingScheduler());
                // The main screen shows the component again after an apply.
                await sql.ShowComponentAsync(CancellationToken.None);
                // Setting 5434 again must still reach the file on the second apply, even though it
                // matches the value first loaded.
                sql.InternalPort = "5434";
                await sql.ApplyChangesAsync(new RecordingScheduler());

                Assert.Equal("5434", (string)JObject.Parse(root.ReadFile("Config/SqlDatabase.json"))["Postgres.Port"]);
            }
        }

        [Fact]
        public async Task External_fields_apply_to_the_configuration_and_come_back()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/SqlDatabase.json", Descriptor);
                var sql = await new Components().LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");

                // External-fields mode saves "True" under Postgres.IsExternal, and a reload
                // reports IsExternalNonCustom.
                SetExternalFields(sql, "db.example.com", "6543");
                await sql.ApplyChangesAsync(new RecordingScheduler());

                var saved = JObject.Parse(root.ReadFile("Config/SqlDatabase.json"));
                Assert.Equal("True", (string)saved["Postgres.IsExternal"]);
                Assert.Equal("db.example.com", (string)saved["Postgres.Host"]);
                Assert.Equal("6543", (string)saved["Postgres.Port"]);
                Assert.Equal("results", (string)saved["Postgres.Database"]);
                var reloaded = await new Components().LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");
                Assert.True(reloaded.IsExternalNonCustom);
                Assert.Equal("6543", reloaded.ExternalPort);
                Assert.Equal("reader", reloaded.User);
                Assert.Equal("results", reloaded.ExternalDatabase);
            }
        }

        [Fact]
        public async Task An_invalid_port_or_buffer_size_is_a_validation_error_that_blocks_apply_until_fixed()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/SqlDatabase.json", Descriptor);
                var components = new Components();
                var sql = await components.LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");

                sql.InternalPort = "70000";
                Assert.True(sql.HasErrors);
                // The port error is listed under InternalPort, and the matching apply issue wraps
                // it with the service name.
                Assert.Equal(LocalizedStrings.InvalidPortError, sql.GetErrors(nameof(sql.InternalPort)).Cast<string>().Single());
                var issue = components.Notifier.ApplyIssues.Single();
                Assert.Equal(string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, "SqlDatabase", LocalizedStrings.InvalidPortError), issue.Description);

                sql.InternalPort = "5440";
                // Fixing the port closes its issue.
                Assert.True(issue.IsClosed);
                sql.DatabaseSharedBufferSizeGB = "0";
                // The closed issue stays in the list, so the new buffer-size issue is taken with
                // Last.
                issue = components.Notifier.ApplyIssues.Last();
                Assert.Equal(string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, "SqlDatabase", LocalizedStrings.PostgresDatabaseInvalidSharedBufferSizeError), issue.Description);

                sql.DatabaseSharedBufferSizeGB = "4";
                // A size of "4" passes, which clears the errors and closes the second issue.
                Assert.False(sql.HasErrors);
                Assert.True(issue.IsClosed);
            }
        }

        [Fact]
        public async Task Test_connection_reaches_the_database_and_reports_a_closed_port()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/SqlDatabase.json", Descriptor);
                var sql = await new Components().LoadServiceAsync<SqlDatabaseSkylineServiceComponentViewModel>("SqlDatabase");
                // TEST_POSTGRES_PORT and TEST_POSTGRES_PASSWORD override the defaults, so the test
                // can reach whatever database server is available locally.
                SetExternalFields(sql, "127.0.0.1", Environment.GetEnvironmentVariable("TEST_POSTGRES_PORT") ?? "5432");
                sql.User = "postgres";
                sql.Password = Environment.GetEnvironmentVariable("TEST_POSTGRES_PASSWORD") ?? "postgres";
                sql.ExternalDatabase = "postgres";

                await sql.TestConnectionCommand.RunAsync();
                Assert.True(sql.ConnectionTestWasSuccessful, sql.TestConnectionCommand.Execution.ErrorMessage);

                // Port 1 is taken as closed on the loopback host, so the test must fail.
                sql.ExternalPort = "1";
                await sql.TestConnectionCommand.RunAsync();
                Assert.False(sql.ConnectionTestWasSuccessful);
                // The tool's -100, host unreachable, arrives on Linux as the exit code 156.
                Assert.Contains(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ProblemConnectingToDatabaseMessage, 156), sql.TestConnectionCommand.Execution.ErrorMessage);
            }
        }

        /// <summary>
        /// Switches to external-fields mode and fills every external field; the connection test
        /// then replaces the user, password and database.
        /// </summary>
        private static void SetExternalFields(SqlDatabaseSkylineServiceComponentViewModel sql, string host, string port)
        {
            sql.SqlDatabaseExecutionType = DatabaseExecutionType.ExternalFields;
            sql.Host = host;
            sql.ExternalPort = port;
            sql.ExternalDatabase = "results";
            sql.User = "reader";
            sql.Password = "secret";
        }
    }
}
