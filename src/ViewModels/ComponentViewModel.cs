using System;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents the base class for all the components in the Skyline Server Configurator.
    /// </summary>
    public abstract class ComponentViewModel : ViewModel, IComponentViewModel, IDisposable
    {
        private string _displayName;
        private ComponentState _state;
        private string _status;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentViewModel"/> class.
        /// </summary>
        /// <param name="name">The name of the component.</param>
        /// <param name="topLevel">
        /// A boolean value indicating whether or not this is a top-level component which
        /// appears in the parent tree view.
        /// </param>
        protected ComponentViewModel(string name, bool topLevel)
        {
            // The display name starts out equal to the name; only DisplayName can change later,
            // and Name stays fixed.
            _displayName = name;
            Name = name;
            IsTopLevel = topLevel;
        }

        /// <summary>
        /// Gets the display name of this component.
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            protected set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Gets a bool value indicating whether or not this is a top level component.
        /// Used in the UI to indicate that components are shown in the tree view.
        /// </summary>
        public bool IsTopLevel { get; }

        /// <summary>
        /// Gets the component name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the state of the selected component.
        /// </summary>
        public ComponentState State
        {
            get => _state;
            protected set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged(nameof(State));
                }
            }
        }

        /// <summary>
        /// Gets the current status of the component.
        /// </summary>
        public string Status
        {
            get => _status;
            protected set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        /// <summary>
        /// Applies changes to the parameters of the component.
        /// </summary>
        /// <param name="restartScheduler">An object that schedules service restarts in system configuration.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public abstract Task ApplyChangesAsync(IRestartScheduler restartScheduler);

        /// <summary>
        /// Restores component to its saved state.
        /// </summary>
        public abstract void RevertChanges();

        /// <summary>
        /// Shows the details associated with the component.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous show operation.</returns>
        public virtual Task ShowComponentAsync(CancellationToken token)
        {
            // The default implementation does no work, so components with nothing to load on show
            // need not override it.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Releases the resources held by the component.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Derived classes release their resources in Dispose(bool); suppressing finalization
            // avoids a second cleanup pass when a subclass adds a finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources held by the component.
        /// </summary>
        /// <param name="disposing">True when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
