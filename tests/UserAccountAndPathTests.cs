/*
 * Tests the user-account and path view models against descriptor files in a temporary Skyline
 * root. The account test round-trips a specific user account through the FileIngestion service
 * descriptor. It checks that saving asks the scheduler to restart that service, that reloading
 * does not show the password, and that a truncated descriptor raises a SkylineException naming the
 * file. The path test takes one PathViewModel through relative, blank, missing, file and default
 * values and checks what each yields.
 */
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerConfigurator.Tests
{
    public class UserAccountAndPathTests
    {
        [Fact]
        public async Task A_specific_account_saves_to_the_descriptor_and_loads_back_without_showing_its_password()
        {
            using (var root = new SkylineRoot())
            {
                // The descriptor starts with only DisplayName and no UserAccount, so loading falls
                // back to the System account, and the save must keep DisplayName.
                root.WriteFile("ServiceDescriptors/FileIngestion.json", "{ \"DisplayName\": \"File Ingestion\" }");
                var account = new UserAccountViewModel("FileIngestion", FileIngestionSkylineServiceComponentViewModel.ServiceDescriptorFileName);
                await account.LoadConfigurationAsync(CancellationToken.None);
                Assert.Equal(UserAccountType.System, account.UserAccountType);

                // A specific account with no name or password is an error; filling in both clears
                // it.
                account.UserAccountType = UserAccountType.SpecificUserAccount;
                Assert.True(account.HasErrors);
                account.UserAccountName = "svc-files";
                account.UserAccountPassword = "secret";
                Assert.False(account.HasErrors);
                // ApplyChanges comes before the save, which returns true because something
                // changed, and records one restart for the service.
                account.ApplyChanges();
                var scheduler = new RecordingScheduler();
                Assert.True(await account.SaveConfigurationAsync(scheduler));

                Assert.Equal(new[] { "FileIngestion" }, scheduler.ServiceRestarts);
                var descriptor = JObject.Parse(root.ReadFile("ServiceDescriptors/FileIngestion.json"));
                Assert.Equal("File Ingestion", (string)descriptor["DisplayName"]);
                Assert.Equal("svc-files", (string)descriptor["UserAccount"]["UserAccountName"]);
                var reloaded = new UserAccountViewModel("FileIngestion", FileIngestionSkylineServiceComponentViewModel.ServiceDescriptorFileName);
                await reloaded.LoadConfigurationAsync(CancellationToken.None);
                Assert.Equal(UserAccountType.SpecificUserAccount, reloaded.UserAccountType);
                Assert.Equal("svc-files", reloaded.UserAccountName);
                // The password is not read back: it stays null and the model is not in
                // password-editing mode.
                Assert.Null(reloaded.UserAccountPassword);
                Assert.False(reloaded.IsEditingUserAccountPassword);
                // The saved password is kept, so nothing changed.
                Assert.False(await reloaded.SaveConfigurationAsync(new RecordingScheduler()));

                // Truncated JSON makes the load fail, and the exception message must name the
                // descriptor file.
                root.WriteFile("ServiceDescriptors/FileIngestion.json", "{ \"UserAccount\": ");
                var error = await Assert.ThrowsAsync<SkylineException>(() => reloaded.LoadConfigurationAsync(CancellationToken.None));
                Assert.Contains("FileIngestion.json", error.Message);
            }
        }

        [Fact]
        public void Paths_must_be_given_absolute_and_of_their_kind_and_missing_ones_are_reported()
        {
            using (var root = new SkylineRoot())
            {
                // The third argument is the label that the required-field error names, as the
                // blank-value check below shows.
                var path = new PathViewModel(true, "FileIngestion", "Output path", "Choose", true);

                // A relative path is rejected as not absolute, and a whitespace-only value counts
                // as empty, giving the required-field error.
                path.Value = Path.Combine("relative", "folder");
                Assert.Equal(LocalizedStrings.MustBeAbsolutePathError, path.ValidationError);
                path.Value = " ";
                Assert.Equal(string.Format(LocalizedStrings.FieldIsRequiredError, "Output path"), path.ValidationError);

                // A folder that does not exist is not an error after EndEdit; it only sets
                // IsMissing.
                path.BeginEdit();
                path.Value = Path.Combine(root.Path, "missing");
                path.EndEdit();
                Assert.False(path.HasErrors);
                Assert.True(path.IsMissing);

                // WriteFile returns the full path of the new file; an existing file where a
                // directory is expected is an error, but it is not missing.
                path.Value = root.WriteFile("file.txt", string.Empty);
                path.EndEdit();
                Assert.Equal(LocalizedStrings.PathMustBeDirectoryError, path.ValidationError);
                Assert.False(path.IsMissing);

                // Loading a valid path tells the view that the error is gone.
                var errorsChanged = 0;
                path.ErrorsChanged += (sender, e) => errorsChanged++;
                path.LoadPath(root.Path, false);
                Assert.False(path.HasErrors);
                // Exactly one notification is expected for the error being cleared.
                Assert.Equal(1, errorsChanged);

                // The default option puts the localized placeholder text into Value, and that text
                // raises no absolute-path error.
                path.UseDefaultCommand.Execute(null);
                Assert.True(path.IsDefault);
                Assert.False(path.HasErrors);
                Assert.Equal(LocalizedStrings.UsingDefaultLocation, path.Value);
            }
        }
    }
}
