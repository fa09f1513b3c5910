/*
 * Finds log files for a system report by reading the subkeys of a fixed registry key in the 64-bit
 * local-machine view. PrepareReportAsync runs only when the report asks for logs. It gets subkey
 * names from EnumerateLogKeyNames, which opens the parent key on first use and keeps it in
 * _logsKey until Dispose closes it. Each subkey that names a usable path becomes one log file or
 * directory entry on the report. Registry or file errors on one subkey skip just that subkey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Adds to a system report log files located from the Windows registry.
    /// </summary>
    internal sealed class RegistryLogSource : ISystemReportSource, IDisposable
    {
        /// <summary>
        /// Opened lazily by EnumerateLogKeyNames and reused by later reports; stays null when the
        /// key is missing or could not be opened.
        /// </summary>
        private RegistryKey? _logsKey;

        private const string RegistryKeyName = @"SOFTWARE\National Instruments\Skyline\ConfigurationUtility\CurrentVersion\Logs";
        private const string LogPathValueName = "Path";
        private const string RecursiveValueName = "Recursive";

        /// <inheritdoc/>
        public Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            if (!report.Contents.HasFlag(SystemReportContents.Logs))
            {
                // Nothing to do.
                return Task.CompletedTask;
            }

            // The loop body dereferences _logsKey without a check because EnumerateLogKeyNames
            // returns names only after _logsKey has been set.
            foreach (var logKeyName in EnumerateLogKeyNames())
            {
                try
                {
                    using var logKey = _logsKey!.OpenSubKey(logKeyName);
                    var logPath = logKey.GetStringValue(LogPathValueName);
                    // A subkey with a blank Path value is skipped and adds nothing to the report.
                    if (string.IsNullOrWhiteSpace(logPath))
                    {
                        continue;
                    }

                    // Default value holds the description.
                    var description = logKey.GetStringValue(null);
                    if (string.IsNullOrWhiteSpace(description))
                    {
                        description = logKeyName;
                    }

                    // Anything that is not an existing file, including a path that does not exist
                    // at all, is added as a directory; Recursive falls back to false when the
                    // value is absent.
                    if (File.Exists(logPath))
                    {
                        report.AddLogFile(new LogFile(logPath, logKeyName, description));
                    }
                    else
                    {
                        var recursive = logKey.GetBoolValue(RecursiveValueName);
                        report.AddLogFile(new LogFileDirectory(logPath, logKeyName, description, recursive ?? false));
                    }
                }
                catch (FormatException)
                {
                    // Ignore values of the wrong type.
                }
                catch (IOException)
                {
                    // Ignore.
                }
                catch (InvalidCastException)
                {
                    // Ignore.
                }
                catch (System.Security.SecurityException)
                {
                    // Ignore.
                }
                catch (UnauthorizedAccessException)
                {
                    // Ignore.
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            _logsKey?.Dispose();
            _logsKey = null; // Release reference
        }

        /// <summary>
        /// Returns an empty sequence rather than throwing when the key is missing or the registry
        /// denies access, so a report is still built without logs.
        /// </summary>
        private IEnumerable<string> EnumerateLogKeyNames()
        {
            try
            {
                if (_logsKey == null)
                {
                    // The base key is only needed to reach the subkey and is closed here; _logsKey
                    // is a separate handle that outlives it.
                    using var finalKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    _logsKey = finalKey.OpenSubKey(RegistryKeyName);
                }

                if (_logsKey != null)
                {
                    return _logsKey.GetSubKeyNames();
                }
            }
            catch (System.IO.IOException)
            {
                // Ignore.
            }
            catch (System.Security.SecurityException)
            {
                // Ignore.
            }
            catch (System.UnauthorizedAccessException)
            {
                // Ignore.
            }

            return Enumerable.Empty<string>();
        }
    }
}
