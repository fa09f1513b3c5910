using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class NoSqlDatabaseTests
    {
        private const string Descriptor = "{ \"DisplayName\": \"NoSQL Database\" }";

        [Fact]
        public async Task Internal_settings_apply_to_the_configuration_and_come_back()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("Config/NoSqlDatabase.json", "{ \"Mongo.Port\": \"27018\", \"Mongo.CacheSizeGB\": \"1\" }");
                root.WriteFile("ServiceDescriptors/NoSqlDatabase.json", Descriptor);
                var noSql = await new Components().LoadServiceAsync<NoSqlDatabaseSkylineServiceComponentViewModel>("NoSqlDatabase");
                Assert.Equal("27018", noSql.InternalPort);

                noSql.InternalPort = "27020";
                noSql.DatabaseCacheSizeGB = "3";
                noSql.InternalUseTls = true;
                var certificate = root.WriteFile("tls/key.pem", "key");
                noSql.CertKeyPath.Value = certificate;
                var scheduler = new RecordingScheduler();
                await noSql.ApplyChangesAsync(scheduler);

                var saved = JObject.Parse(root.ReadFile("Config/NoSqlDatabase.json"));
                Assert.Equal("27020", (string)saved["Mongo.Port"]);
                Assert.Equal("3", (string)saved["Mongo.CacheSizeGB"]);
                Assert.Equal("True", (string)saved["Mongo.UseTls"]);
                Assert.Equal(certificate, (string)saved["Mongo.CertKeyPath"]);
                Assert.Equal(RestartRequests.WebServer | RestartRequests.ServiceManager, scheduler.Requests);
                Assert.Equal(new[] { "NoSqlDatabase" }, scheduler.ServiceRestarts);
                var reloaded = await new Components().LoadServiceAsync<NoSqlDatabaseSkylineServiceComponentViewModel>("NoSqlDatabase");
                Assert.Equal("27020", reloaded.InternalPort);
                Assert.Equal("3", reloaded.DatabaseCacheSizeGB);
                Assert.True(reloaded.InternalUseTls);
                Assert.Equal(certificate, reloaded.CertKeyPath.Value);
            }
        }

        [Fact]
        public async Task A_zero_cache_size_and_a_connection_string_of_another_kind_are_validation_errors()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/NoSqlDatabase.json", Descriptor);
                var noSql = await new Components().LoadServiceAsync<NoSqlDatabaseSkylineServiceComponentViewModel>("NoSqlDatabase");

                noSql.DatabaseCacheSizeGB = "0";
                Assert.Equal(LocalizedStrings.NoSqlDatabaseInvalidCacheSizeError, noSql.GetErrors(nameof(noSql.DatabaseCacheSizeGB)).Cast<string>().Single());

                // The mode change is announced once the new mode can be read.
                var announced = new List<DatabaseExecutionType>();
                noSql.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(noSql.NoSqlDatabaseExecutionType))
                    {
                        announced.Add(noSql.NoSqlDatabaseExecutionType);
                    }
                };
                noSql.NoSqlDatabaseExecutionType = DatabaseExecutionType.ExternalConnectionString;
                Assert.Equal(DatabaseExecutionType.ExternalConnectionString, announced.Single());
                noSql.CustomConnectionString = "postgres://db.example.com:5432";
                Assert.Equal(LocalizedStrings.InvalidConnectionStringFormatMessage, noSql.GetErrors(nameof(noSql.CustomConnectionString)).Cast<string>().Single());
                noSql.CustomConnectionString = "mongodb://first.example.com:27017,second.example.com/data?replicaSet=set";
                Assert.False(noSql.HasErrors);
            }
        }

        [Fact]
        public void Connection_strings_carry_the_fields_and_limit_how_long_a_test_waits()
        {
            var fromFields = NoSqlConnectionStringHelper.CreateConnectionStringFromFields("db.example.com", 27019, "data reader", "p@ss:word", true);

            Assert.Equal("mongodb://data%20reader:p%40ss%3Aword@db.example.com:27019/?tls=true&serverSelectionTimeoutMS=5000", fromFields);
            Assert.StartsWith("mongodb://u:p@[::1]:27017/?tls=false", NoSqlConnectionStringHelper.CreateConnectionStringFromFields("::1", 27017, "u", "p", false));
            Assert.Equal("mongodb://db.example.com/?serverSelectionTimeoutMS=5000", NoSqlConnectionStringHelper.TransformCustomConnectionString(" mongodb://db.example.com "));
            Assert.Equal("mongodb://db.example.com/data?tls=true&serverSelectionTimeoutMS=5000", NoSqlConnectionStringHelper.TransformCustomConnectionString("mongodb://db.example.com/data?tls=true"));
        }

        [Fact]
        public async Task Test_connection_to_a_closed_port_fails_with_the_connection_problem()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/NoSqlDatabase.json", Descriptor);
                var noSql = await new Components().LoadServiceAsync<NoSqlDatabaseSkylineServiceComponentViewModel>("NoSqlDatabase");
                noSql.NoSqlDatabaseExecutionType = DatabaseExecutionType.ExternalFields;
                noSql.Host = "127.0.0.1";
                noSql.ExternalPort = "1";
                noSql.User = "reader";
                noSql.Password = "secret";
                noSql.ExternalUseTls = false;

                await noSql.TestConnectionCommand.RunAsync();

                Assert.False(noSql.ConnectionTestWasSuccessful);
                // The tool's -100, no server reached, arrives on Linux as the exit code 156.
                Assert.Contains(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ProblemConnectingToDatabaseMessage, 156), noSql.TestConnectionCommand.Execution.ErrorMessage);
            }
        }
    }
}
