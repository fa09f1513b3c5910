using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class FileServicesTests
    {
        [Fact]
        public async Task A_file_system_output_path_applies_and_loads_back()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/FileIngestion.json", "{ }");
                var ingestion = await new Components().LoadServiceAsync<FileIngestionSkylineServiceComponentViewModel>("FileIngestion");
                Assert.Equal(FileIngestionStorageType.FileSystem, ingestion.FileIngestionStorageType);

                var output = Path.Combine(root.Path, "ingested");
                ingestion.OutputPath.Value = output;
                var scheduler = new RecordingScheduler();
                await ingestion.ApplyChangesAsync(scheduler);

                var saved = JObject.Parse(root.ReadFile("Config/FileIngestion.json"));
                Assert.Equal(output, (string)saved["OutputPath"]);
                Assert.Equal("False", (string)saved["UseS3BackEnd"]);
                Assert.Equal(new[] { "FileIngestion" }, scheduler.ServiceRestarts);
                var reloaded = await new Components().LoadServiceAsync<FileIngestionSkylineServiceComponentViewModel>("FileIngestion");
                Assert.Equal(output, reloaded.OutputPath.Value);
            }
        }

        [Fact]
        public async Task S3_storage_needs_its_settings_before_apply_and_loads_back_once_filled()
        {
            using (var root = new SkylineRoot())
            {
                root.WriteFile("ServiceDescriptors/FileIngestion.json", "{ }");
                var components = new Components();
                var ingestion = await components.LoadServiceAsync<FileIngestionSkylineServiceComponentViewModel>("FileIngestion");

                ingestion.FileIngestionStorageType = FileIngestionStorageType.AmazonS3;
                Assert.True(ingestion.HasErrors);
                Assert.False(ingestion.OutputPath.IsEnabled);
                var issue = components.Notifier.ApplyIssues.Single();
                ingestion.S3AccessKey = "access";
                ingestion.S3SecretKey = "secret";
                ingestion.S3BucketRegion = "eu-west-1";
                Assert.Equal(string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, "FileIngestion",
                    string.Format(LocalizedStrings.FieldIsRequiredError, "S3BackEndBucketName")), issue.Description);
                ingestion.S3BucketName = "results";
                Assert.True(issue.IsClosed);
                await ingestion.ApplyChangesAsync(new RecordingScheduler());

                var reloaded = await new Components().LoadServiceAsync<FileIngestionSkylineServiceComponentViewModel>("FileIngestion");
                Assert.Equal(FileIngestionStorageType.AmazonS3, reloaded.FileIngestionStorageType);
                Assert.Equal("results", reloaded.S3BucketName);
                Assert.Equal("secret", reloaded.S3SecretKey);
                Assert.False(reloaded.IsEditingS3SecretKey);
                Assert.False(reloaded.HasErrors);
            }
        }

        [Fact]
        public async Task File_moving_destinations_load_from_the_store_and_a_changed_missing_path_is_reported_and_saved()
        {
            using (var root = new SkylineRoot())
            {
                var existing = Directory.CreateDirectory(Path.Combine(root.Path, "files")).FullName;
                root.WriteFile("Config/FileMoving/RootDestinations.json", new JObject
                {
                    ["Results"] = new JObject { ["DisplayName"] = "Test results", ["Path"] = existing },
                    ["Files"] = new JObject { ["Path"] = existing }
                }.ToString());
                root.WriteFile("ServiceDescriptors/FileMoving.json", "{ }");
                var components = new Components();
                var moving = await components.LoadServiceAsync<FileMovingSkylineServiceComponentViewModel>("FileMoving");
                var destinations = moving.Destinations.Cast<FileMovingDestinationViewModel>().ToList();
                Assert.Equal(new[] { "Files", "Test results" }, destinations.Select(destination => destination.DisplayName).OrderBy(name => name));

                var missing = Path.Combine(root.Path, "moved");
                var results = destinations.Single(destination => destination.DisplayName == "Test results");
                results.Path.BeginEdit();
                results.Path.Value = missing;
                results.Path.EndEdit();
                Assert.True(moving.HasMissingPath);
                Assert.Contains(moving, components.Notifier.Changed);
                await moving.ApplyChangesAsync(new RecordingScheduler());

                var stored = JObject.Parse(root.ReadFile("Config/FileMoving/RootDestinations.json"));
                Assert.Equal(missing, (string)stored["Results"]["Path"]);
                Assert.Equal("Test results", (string)stored["Results"]["DisplayName"]);
                Assert.Equal(existing, (string)stored["Files"]["Path"]);
            }
        }
    }
}
