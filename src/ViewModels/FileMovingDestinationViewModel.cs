/*
 * Wraps one file-moving destination's root path for editing. The constructor loads the configured
 * path into a PathViewModel and subscribes to its changes; each change writes the new value into
 * the configuration object and marks the destination changed. SaveAsync asks the store to persist
 * this destination by name, but only if something changed. A store failure is rethrown as a
 * SkylineException that carries the destination name and the original message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents a visual presentation of a FileMovingDestinationRootPath
    /// </summary>
    public sealed class FileMovingDestinationViewModel : ViewModel, IFileMovingDestinationViewModel
    {
        /// <summary>
        /// Set by PathChanged and cleared only after a successful save, so a failed save leaves it
        /// set and a later SaveAsync tries again.
        /// </summary>
        private bool _changed;
        private readonly string _name;
        private readonly PathViewModel _path;
        private readonly FileMovingRootDestinationPathConfiguration _config;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMovingDestinationViewModel" /> class.
        /// </summary>
        /// <param name="name">The name of this destination</param>
        /// <param name="config">The configuration for this destination</param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public FileMovingDestinationViewModel(string name, FileMovingRootDestinationPathConfiguration config)
        {
            _name = name;
            _config = config;
            // Falls back to the destination's key name when the configuration's display name is
            // null or empty.
            DisplayName = string.IsNullOrEmpty(_config.DisplayName) ? name : _config.DisplayName;

            string f = string.Format(LocalizedStrings.RootPathForDestination, DisplayName);
            _path = new PathViewModel(true, "FileMoving", f, LocalizedStrings.FileMovingRootDestinationPathBrowseTitle, false, null, false);
            _path.LoadPath(_config.Path, false);
            // Subscribed after LoadPath, so any change event raised while loading the initial
            // value does not mark the destination as changed.
            _path.ValueChanged += PathChanged;
        }

        /// <inheritdoc />
        public string DisplayName { get; }

        /// <inheritdoc />
        public IPathViewModel Path => _path;

        /// <inheritdoc />
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public async Task SaveAsync(FileMovingDestinationStore store)
        {
            if (!_changed)
            {
                return;
            }

            try
            {
                await store.SaveAsync(_name).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                throw new SkylineException(string.Format(LocalizedStrings.FileMovingUnableToSavePathError, _name, ex.Message), ex);
            }

            _changed = false;
        }

        private void PathChanged(object sender, EventArgs e)
        {
            // Writes into the configuration object given to the constructor, which is the object
            // this view model edits.
            _config.Path = _path.Value;
            _changed = true;
        }
    }
}
