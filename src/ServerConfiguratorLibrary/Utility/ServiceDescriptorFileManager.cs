using System;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Edits a service's JSON descriptor in place: it is read, changed and written back, so the
    /// settings it does not change are kept.
    /// </summary>
    public interface IServiceDescriptorFileManager
    {
        Task ReadServiceDescriptorFileAsync(string filePath);
        /// <summary>
        /// A null path means the database's default location.
        /// </summary>
        void SetPostgresArguments(string databasePath);
        Task WriteServiceDescriptorFileAsync(string filePath);
    }

    /// <inheritdoc/>
    public sealed class ServiceDescriptorFileManager : IServiceDescriptorFileManager
    {
        private const string ArgumentsProperty = "Arguments";

        /// <summary>
        /// Gets the descriptor last read.
        /// </summary>
        public JObject Descriptor { get; private set; }

        /// <inheritdoc/>
        public Task ReadServiceDescriptorFileAsync(string filePath)
        {
            try
            {
                Descriptor = JObject.Parse(File.ReadAllText(filePath));
            }
            catch (JsonException e)
            {
                throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.InvalidServiceDescriptor, filePath), e);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.UnableToReadServiceDescriptor, filePath, e.Message), e);
            }
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public void SetPostgresArguments(string databasePath)
        {
            if (databasePath == null)
            {
                Descriptor.Remove(ArgumentsProperty);
            }
            else
            {
                Descriptor[ArgumentsProperty] = "-D \"" + databasePath + "\"";
            }
        }

        /// <inheritdoc/>
        public Task WriteServiceDescriptorFileAsync(string filePath)
        {
            try
            {
                File.WriteAllText(filePath, Descriptor.ToString(Formatting.Indented));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.UnableToWriteServiceDescriptor, filePath, e.Message), e);
            }
            return Task.CompletedTask;
        }
    }
}
