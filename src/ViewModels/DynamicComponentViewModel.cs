using System;
using System.Threading.Tasks;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.SystemLinkServerConfigPluginLibrary;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// A view model for a service that is defined by a plugin.
    /// </summary>
    public sealed class DynamicComponentViewModel : ComponentViewModel, IDynamicComponentViewModel
    {
        /// <summary>
        /// Initializes a new instance of <see cref="DynamicComponentViewModel"/> class.
        /// </summary>
        /// <param name="configComponent">The plugin defining the user interface for this service</param>
        /// <param name="topLevel">Whether is component is top level</param>
        public DynamicComponentViewModel(IDynamicConfigComponent configComponent, bool topLevel)
            : base(configComponent.Name, topLevel)
        {
            ConfigComponent = configComponent;
        }

        /// <summary>
        /// Gets the plugin component
        /// </summary>
        public IDynamicConfigComponent ConfigComponent { get; }

        /// <summary>
        /// Gets the UI for the plugin
        /// </summary>
        public DataTemplate Content => ConfigComponent.Content;

        /// <summary>
        /// Applies changes made to the server.
        /// </summary>
        /// <remarks><see cref="DynamicComponentViewModel"/> components do not track changes.</remarks>
        /// <param name="restartScheduler">A restart scheduler instance</param>
        /// <returns>A task that completes when the work is done.</returns>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Plugin components have no tracked changes, so applying them always throws; callers
            // must exclude them from apply.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reverts changes made to the server.
        /// </summary>
        /// <remarks><see cref="DynamicComponentViewModel"/> components do not track changes.</remarks>
        public override void RevertChanges()
        {
            // Reverting likewise always throws; the plugin's own UI owns its state.
            throw new NotImplementedException();
        }
    }
}
