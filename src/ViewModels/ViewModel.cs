using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Base class for view models with support notifications of property changes.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sends a notification that a property has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed; optional, defaults to caller member name.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1026:DefaultParametersShouldNotBeUsed",
            Justification = "Required for CallerMemberName")]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is read once so a subscriber removed on another thread cannot cause a
            // null call; with no subscribers nothing is raised, and a null name tells WPF bindings
            // that every property changed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
