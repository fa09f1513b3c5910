/*
 * Collects the pieces of a diagnostic report and writes them as a zip archive. The flags passed to
 * the constructor decide which collections exist. Sources then fill them through AddLogFile and
 * the AddServiceStatus overloads, and adds for sections that were not requested are ignored.
 * GenerateReportAsync creates the archive and writes the system information, service status and
 * log file entries in that order, each only when requested, then writes a readme describing them
 * last. Each entry is written through a writer from CreateZipEntry and closed before the next is
 * created, and a failed run deletes the partly written archive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    public sealed class SystemReport
    {
        /// <summary>
        /// Each collection is null when its section was not requested, and that null is what the
        /// add methods and GenerateReportAsync test to skip the section.
        /// </summary>
        private readonly SortedList<string, ILogFile>? _logFiles;
        private readonly SortedList<string, string>? _skylineServices;
        private readonly SortedList<string, string>? _windowsServices;

        private const string DescriptionLabel = "Description: ";
        private const string FileNameLabel = "File name: ";

        public SystemReport(SystemReportContents contents)
        {
            // A report with no contents is rejected, so every instance has at least one flag set.
            if (contents == SystemReportContents.None)
            {
                throw new ArgumentOutOfRangeException(nameof(contents));
            }

            Contents = contents;

            if (Contents.HasFlag(SystemReportContents.Logs))
            {
                _logFiles = new SortedList<string, ILogFile>();
            }

            if (Contents.HasFlag(SystemReportContents.ServiceStatus))
            {
                // Both service lists are created together, so GenerateReportAsync checks only the
                // Windows list to decide whether to write services.txt.
                _skylineServices = new SortedList<string, string>();
                _windowsServices = new SortedList<string, string>();
            }
        }

        public SystemReportContents Contents { get; }

        /// <summary>
        /// Gets the service status for skyline serices
        /// </summary>
        public IReadOnlyCollection<KeyValuePair<string, string>>? SkylineServices => _skylineServices;

        public void AddLogFile(ILogFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            // Keyed by Name, so a second file with the same Name makes SortedList.Add throw
            // ArgumentException; when logs were not requested the file is dropped without error.
            _logFiles?.Add(file.Name, file);
        }

        public void AddServiceStatus(SkylineService service)
        {
            if (_skylineServices == null)
            {
                return;
            }

            var statusBuilder = new StringBuilder();
            statusBuilder.Append(service.State.ToString());
            // The launch time is appended only for a running service that has one set, formatted
            // with invariant culture so the text does not depend on the machine's locale; for a
            // service that is not running and has Version 2.1, the result is the state name
            // followed by " Version: 2.1".
            if (service.State == ServiceState.Running && service.LaunchTime != default)
            {
                statusBuilder.Append(' ').Append(service.LaunchTime.ToString(DateTimeFormatInfo.InvariantInfo));
            }

            if (!string.IsNullOrEmpty(service.Version))
            {
                statusBuilder.Append(" Version: ").Append(service.Version);
            }

            // The indexer replaces any earlier status for the same service name instead of
            // throwing, unlike AddLogFile.
            _skylineServices[service.Name] = statusBuilder.ToString();
        }

        public void AddServiceStatus(IWindowsService service, string status)
        {
            if (_windowsServices == null)
            {
                return;
            }

            // Stores the caller's status text as given; a repeated name overwrites the earlier
            // value.
            _windowsServices[service.Name] = status;
        }

        public async Task GenerateReportAsync(string filePath, CancellationToken token)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // ZipArchiveMode.Create opens the path as a new file and fails if it already exists,
            // so any earlier report at this path is removed first.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // Cancellation is checked only here, before the archive is created; once writing
            // starts the token is not consulted again.
            token.ThrowIfCancellationRequested();

            try
            {
                // Each section appends its own readme lines to this buffer as it is written, so
                // the readme follows the order in which entries were produced.
                var readmeBuffer = new StringBuilder();
                readmeBuffer.AppendLine("Configuration application version: 23.5.1.49187");
                readmeBuffer.AppendLine();

                // A ZipArchive in Create mode allows only one open entry stream at a time, which
                // is why each section disposes its writer before the next entry is created.
                using var archive = ZipFile.Open(filePath, ZipArchiveMode.Create, Encoding.UTF8);

                if (Contents.HasFlag(SystemReportContents.SystemInformation))
                {
                    await WriteSystemInformationAsync(archive, readmeBuffer).ConfigureAwait(false);
                }

                if (_windowsServices != null)
                {
                    await WriteServiceStatusAsync(archive, readmeBuffer).ConfigureAwait(false);
                }

                if (_logFiles != null)
                {
                    await WriteLogFilesAsync(archive, readmeBuffer).ConfigureAwait(false);
                }

                // The readme is created last so it can describe every other entry; because it is
                // declared after the archive, it is disposed first, so its data is flushed before
                // the archive writes its closing records.
                using var readme = CreateZipEntry(archive, "readme.txt");
                await readme.WriteAsync(readmeBuffer.ToString()).ConfigureAwait(false);
                await readme.FlushAsync().ConfigureAwait(false);
            }
            catch
            {
                // The using declarations belong to the try block, so the archive file is already
                // closed here and the incomplete file can be deleted before the exception is
                // rethrown; a failure to delete is swallowed so it does not replace that
                // exception.
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    // Ignore.
                }

                throw;
            }
        }

        /// <summary>
        /// Returns a UTF-8 writer over a new entry and hands ownership of the entry stream to that
        /// writer, so the caller disposes only the writer; if the StreamWriter cannot be created,
        /// the finally block disposes the stream instead.
        /// </summary>
        private static TextWriter CreateZipEntry(ZipArchive archive, string fileName)
        {
            var entry = archive.CreateEntry(fileName);
            Stream? stream = null;
            try
            {
                stream = entry.Open();
                var writer = new StreamWriter(stream, Encoding.UTF8);

                // Do not let the catch block dispose the stream if we successfully create the StreamWriter.
                // To allow using-var for the StreamWriter, stream needs to be declared separately.
#pragma warning disable CA2000, IDE0059 // "Dispose objects before losing scope" - intentionally passing ownership of stream to return value
                stream = null;
#pragma warning restore CA2000, IDE0059

                return writer;
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Writes the currently added log files to the zip archive.
        /// </summary>
        /// <param name="archive">The zip archive containing the report contents.</param>
        /// <param name="readme">The string builder for the readme file.</param>
        /// <exception cref="IOException">
        /// An IO error occurs attempting to update the zip archive. Some of the log files may have been included.
        /// </exception>
        private async Task WriteLogFilesAsync(ZipArchive archive, StringBuilder readme)
        {
            // Files come out in SortedList key order, that is by Name under the default string
            // comparer, so the archive and readme order do not depend on the order in which
            // sources added them.
            foreach (var file in _logFiles!.Values)
            {
                var description = file.Description;
                if (string.IsNullOrWhiteSpace(description))
                {
                    // Fall back to a generic description.
                    description = "Log file";
                }

                // Errors are handled per file so one unreadable log does not stop the rest;
                // FileNotFoundException derives from IOException and must stay before that catch
                // to get its own message.
                try
                {
                    // Entries go under a logs folder in the archive; the returned names, when not
                    // null, are listed in the readme below the description line.
                    var filesAdded = await file.WriteToArchiveAsync(archive, "logs").ConfigureAwait(false);
                    readme.Append(FileNameLabel).AppendLine(Path.Combine("logs", file.Name));
                    readme.Append(DescriptionLabel).Append(description).Append(" from ").AppendLine(file.SourcePath);
                    if (filesAdded != null)
                    {
                        foreach (var fileAdded in filesAdded)
                        {
                            readme.AppendLine(fileAdded);
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    readme.Append(description).Append(" not found in ").AppendLine(file.SourcePath);
                }
                catch (UnauthorizedAccessException)
                {
                    readme.Append("Error accessing ").Append(description).Append(" from ").AppendLine(file.SourcePath);
                }
                catch (IOException)
                {
                    readme.Append("Error including ").Append(description).Append(" from ").AppendLine(file.SourcePath);
                }

                // A blank line separates each file's readme block, whether the file succeeded or
                // failed.
                readme.AppendLine();
            }
        }

        /// <summary>
        /// Writes the service status report to the zip archive.
        /// </summary>
        /// <param name="archive">The zip archive containing the report contents.</param>
        /// <param name="readme">The string builder for the readme file.</param>
        /// <exception cref="IOException">
        /// An IO error occurs attempting to write the services file.
        /// </exception>
        private async Task WriteServiceStatusAsync(ZipArchive archive, StringBuilder readme)
        {
            using (var writer = CreateZipEntry(archive, "services.txt"))
            {
                await writer.WriteLineAsync("Windows services and the status of each:").ConfigureAwait(false);
                await writer.WriteLineAsync().ConfigureAwait(false);
                // Windows services are listed even when that list is empty, while the second
                // section is written only when at least one other service status was added.
                foreach (var status in _windowsServices!)
                {
                    await writer.WriteLineAsync(status.Key + ": " + status.Value).ConfigureAwait(false);
                }

                if (_skylineServices?.Count > 0)
                {
                    await writer.WriteLineAsync().ConfigureAwait(false);
                    await writer.WriteLineAsync("SystemLink services and the status of each:").ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                    foreach (var status in _skylineServices!)
                    {
                        await writer.WriteLineAsync(status.Key + ": " + status.Value).ConfigureAwait(false);
                    }
                }

                // Flushing before the using block ends pushes buffered text into the entry stream
                // while it is still open.
                await writer.FlushAsync().ConfigureAwait(false);
            }

            // Readme lines are appended only after the entry has been closed, so a failure while
            // writing services.txt leaves no readme entry for it.
            readme.Append(FileNameLabel).AppendLine("services.txt");
            readme.Append(DescriptionLabel).AppendLine("A listing of SystemLink services and the status of each");
            readme.AppendLine();
        }

        /// <summary>
        /// Writes the system information report to the zip archive.
        /// </summary>
        /// <param name="archive">The zip archive containing the report contents.</param>
        /// <param name="readme">The string builder for the readme file.</param>
        private async Task WriteSystemInformationAsync(ZipArchive archive, StringBuilder readme)
        {
            // Each section runs a WMI query and writes one tab-indented block per returned
            // instance, followed by a blank line; a section header is written even when a query
            // returns no instances.
            using (var writer = CreateZipEntry(archive, "sysinfo.txt"))
            {
                // CPU
                await writer.WriteLineAsync("CPU").ConfigureAwait(false);
                var searcher = new ManagementObjectSearcher("select * from Win32_Processor");
                foreach (var sysitem in searcher.Get())
                {
                    // A property that is null yields just the label, because ?. gives null and
                    // string concatenation treats null as empty.
                    await writer.WriteLineAsync("\tName: " + sysitem["Name"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tManufacturer: " + sysitem["Manufacturer"]?.ToString());
                    await writer.WriteLineAsync("\tStatus: " + sysitem["Status"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tNumber of Cores: " + sysitem["NumberOfCores"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tNumber of Logical Processors: " + sysitem["NumberOfLogicalProcessors"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tLoad Percentage: " + sysitem["LoadPercentage"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                }

                // Memory
                await writer.WriteLineAsync("MEMORY").ConfigureAwait(false);
                searcher = new ManagementObjectSearcher("select * from Win32_PhysicalMemory");
                foreach (var sysitem in searcher.Get())
                {
                    await writer.WriteLineAsync("\tName: " + sysitem["Name"]?.ToString()).ConfigureAwait(false);
                    // Units are appended as plain text; values are written as WMI returns them,
                    // with no scaling.
                    await writer.WriteLineAsync("\tCapacity: " + sysitem["Capacity"]?.ToString() + " B").ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                }

                // GPU
                await writer.WriteLineAsync("GPU").ConfigureAwait(false);
                searcher = new ManagementObjectSearcher("select * from Win32_VideoController");
                foreach (var sysitem in searcher.Get())
                {
                    await writer.WriteLineAsync("\tName: " + sysitem["Name"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tStatus: " + sysitem["Status"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tAdapter RAM: " + sysitem["AdapterRAM"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tDriver Version: " + sysitem["DriverVersion"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                }

                // OS
                await writer.WriteLineAsync("OS").ConfigureAwait(false);
                searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
                foreach (var sysitem in searcher.Get())
                {
                    await writer.WriteLineAsync("\tName: " + sysitem["Name"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tCaption: " + sysitem["Caption"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tOS Architecture:  " + sysitem["OSArchitecture"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tOS Language:  " + sysitem["OSLanguage"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tOS Product Suite:  " + sysitem["OSProductSuite"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tOS Type:  " + sysitem["OSType"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tCountry Code: " + sysitem["CountryCode"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tCurrent Time Zone: " + sysitem["CurrentTimeZone"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tBuild Number:  " + sysitem["BuildNumber"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tLocale:  " + sysitem["Locale"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tManufacturer:  " + sysitem["Manufacturer"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tSystem Directory:  " + sysitem["SystemDirectory"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tSystem Drive:  " + sysitem["SystemDrive"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tVersion:  " + sysitem["Version"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tWindows Directory:  " + sysitem["WindowsDirectory"]?.ToString()).ConfigureAwait(false);
                    // These two OS values carry a KB suffix, unlike the B used for memory modules
                    // and disks.
                    await writer.WriteLineAsync("\tFree Physical Memory:  " + sysitem["FreePhysicalMemory"]?.ToString() + " KB").ConfigureAwait(false);
                    await writer.WriteLineAsync("\tTotal Visible Memory Size:  " + sysitem["TotalVisibleMemorySize"]?.ToString() + " KB").ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                }

                // Disk Information
                await writer.WriteLineAsync("DISK").ConfigureAwait(false);
                searcher = new ManagementObjectSearcher("select * from Win32_LogicalDisk");
                foreach (var sysitem in searcher.Get())
                {
                    await writer.WriteLineAsync("\tName: " + sysitem["Name"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tFile System: " + sysitem["FileSystem"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tDrive Type: " + sysitem["DriveType"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tMedia Type: " + sysitem["MediaType"]?.ToString()).ConfigureAwait(false);
                    await writer.WriteLineAsync("\tSize: " + sysitem["Size"]?.ToString() + " B").ConfigureAwait(false);
                    await writer.WriteLineAsync("\tFree Space: " + sysitem["FreeSpace"]?.ToString() + " B").ConfigureAwait(false);
                    await writer.WriteLineAsync().ConfigureAwait(false);
                }
            }

            // Unlike the log files, this section has no error handling of its own; an exception
            // from a WMI query reaches GenerateReportAsync, which deletes the archive.
            readme.Append(FileNameLabel).AppendLine("sysinfo.txt");
            readme.Append(DescriptionLabel).AppendLine("A snapshot of the system information");
            readme.AppendLine();
        }
    }
}
