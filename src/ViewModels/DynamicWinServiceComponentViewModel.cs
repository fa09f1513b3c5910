using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.SystemLinkServerConfigPluginLibrary;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// A view model for a service that is defined by a plugin.
    /// </summary>
    public sealed class DynamicWinServiceComponentViewModel : WindowsServiceComponentViewModel, IDynamicComponentViewModel
    {
        /// <summary>
        /// Initializes a new instance of <see cref="DynamicWinServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="configComponent">The plugin defining the user interface for this service</param>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="troubleshooting">A viewmodel for logs and troubleshooting information</param>
        public DynamicWinServiceComponentViewModel(IDynamicConfigComponent configComponent, string serviceName, ITroubleshootingComponentViewModel troubleshooting)
            : base(configComponent.Name, new WindowsService(serviceName), troubleshooting)
        {
            ConfigComponent = configComponent;
            // IsInstalled is set only when CheckStatus returns without an
            // InvalidOperationException, so a service whose existence cannot be determined stays
            // not installed and is never rechecked.
            try
            {
                CheckStatus();
                // This line runs only if CheckStatus did not throw; a Win32Exception is handled
                // inside CheckStatus and still counts as installed.
                IsInstalled = true;
            }
            catch (InvalidOperationException)
            {
                // We can't determine whether the service exists or not.
            }
        }

        /// <summary>
        /// Gets a value indicating whether the service is installed
        /// </summary>
        public bool IsInstalled { get; }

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
        /// <remarks><see cref="DynamicWinServiceComponentViewModel"/> components do not track changes.</remarks>
        /// <param name="restartScheduler">A restart scheduler instance</param>
        /// <returns>A task that completes when the work is done.</returns>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Plugin-defined components do not track changes, so callers must not route them
            // through apply.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reverts changes made to the server.
        /// </summary>
        /// <remarks><see cref="DynamicWinServiceComponentViewModel"/> components do not track changes.</remarks>
        public override void RevertChanges()
        {
            // Reverting is unsupported for the same reason as applying; this always throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the state to Good/Running first, then lowers it. A Win32Exception gives
        /// Bad/UnableToConnect, and a Disabled status gives None/NotConfigured.
        /// </summary>
        private void CheckStatus()
        {
            // Starts as Disabled; a Win32Exception returns before the check below, so
            // UnableToConnect stays.
            WindowsServiceStatus status = WindowsServiceStatus.Disabled;
            RunningState = ComponentState.Good;
            RunningStatus = LocalizedStrings.Running;
            try
            {
                status = RefreshState();
            }
            catch (Win32Exception)
            {
                RunningState = ComponentState.Bad;
                RunningStatus = LocalizedStrings.UnableToConnect;
                return;
            }

            // This check overrides the Running outcome.
            if (status == WindowsServiceStatus.Disabled)
            {
                RunningState = ComponentState.None;
                RunningStatus = LocalizedStrings.NotConfigured;
            }
        }

        /// <summary>
        /// Services that were not detected as installed keep the state they were given at
        /// construction, and their status is not queried again.
        /// </summary>
        private void CheckStatusIfInstalled()
        {
            if (!IsInstalled)
            {
                return;
            }

            CheckStatus();
        }

        /// <inheritdoc />
        public override Task ShowComponentAsync(CancellationToken token)
        {
            // The status check runs synchronously on the calling thread; the returned task is
            // always already complete.
            CheckStatusIfInstalled();
            return Task.CompletedTask;
        }
    }
}
