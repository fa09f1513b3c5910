using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents a view model for the generic skyline service component.
    /// </summary>
    public sealed class GenericSkylineServiceComponentViewModel : SkylineServiceComponentViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">The service.</param>
        public GenericSkylineServiceComponentViewModel(SkylineService service)
            : base(service)
        {
        }

        /// <summary>
        /// Gets a value indicating whether this service configurator has a details screen
        /// A details screen is a screen shown when the user clicks on the details button.
        /// </summary>
        /// <value><c>true</c> if this instance has details; otherwise, <c>false</c>.</value>
        public override bool HasDetails => false;

        /// <inheritdoc/>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Returns a faulted task instead of throwing, so the error appears only when the task
            // is awaited.
            return Task.FromException(new NotImplementedException());
        }

        /// <inheritdoc/>
        public override void RevertChanges()
        {
            // Generic services have no editable settings, so reverting always throws.
            throw new NotImplementedException();
        }
    }
}
