using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A log that a system report copies into its archive.
    /// </summary>
    public interface ILogFile
    {
        string Name { get; }
        string Description { get; }
        string SourcePath { get; }

        /// <summary>
        /// Copies the log under the folder of the archive and returns the names of the entries it
        /// added, or null when the log is a single entry named after the log.
        /// </summary>
        Task<IEnumerable<string>> WriteToArchiveAsync(ZipArchive archive, string folder);
    }

    /// <summary>
    /// A single log file, written to the archive under the log's name.
    /// </summary>
    internal sealed class LogFile : ILogFile
    {
        public LogFile(string path, string name, string description)
        {
            SourcePath = path;
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public string SourcePath { get; }

        public async Task<IEnumerable<string>> WriteToArchiveAsync(ZipArchive archive, string folder)
        {
            await CopyToArchiveAsync(SourcePath, archive, folder + "/" + Name).ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// Logs are often still open for writing by their service, so they are read with sharing.
        /// </summary>
        internal static async Task CopyToArchiveAsync(string sourcePath, ZipArchive archive, string entryName)
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var target = archive.CreateEntry(entryName).Open())
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The files of a log folder, written to the archive in a folder named after the log.
    /// </summary>
    internal sealed class LogFileDirectory : ILogFile
    {
        private readonly bool _recursive;

        public LogFileDirectory(string path, string name, string description, bool recursive)
        {
            SourcePath = path;
            Name = name;
            Description = description;
            _recursive = recursive;
        }

        public string Name { get; }
        public string Description { get; }
        public string SourcePath { get; }

        public async Task<IEnumerable<string>> WriteToArchiveAsync(ZipArchive archive, string folder)
        {
            var added = new List<string>();
            var root = new DirectoryInfo(SourcePath);
            foreach (var file in root.EnumerateFiles("*", _recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                var relativePath = file.FullName.Substring(root.FullName.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var entryName = folder + "/" + Name + "/" + relativePath.Replace(Path.DirectorySeparatorChar, '/');
                await LogFile.CopyToArchiveAsync(file.FullName, archive, entryName).ConfigureAwait(false);
                added.Add(entryName);
            }
            return added;
        }
    }
}
