using System;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models {
    // This object is for the model when we are redownloading the configs and the windows state is pending. Trying to access these will cause exceptions.
    public sealed class MissingWindowsService : IWindowsService {
        public MissingWindowsService(string name) {
            Name = name;
        }

        public string Name { get; }

        string IWindowsService.DisplayName => Name;

        WindowsServiceStatus IWindowsService.Status => WindowsServiceStatus.Unknown;

        /// <summary>
        /// Subscriptions are dropped, since the status never changes from Unknown.
        /// </summary>
        event EventHandler IWindowsService.StatusChanged {
            add { }
            remove { }
        }

        /// <summary>
        /// Control requests fail through a faulted task rather than throwing, so callers observe
        /// the error when awaiting.
        /// </summary>
        Task IWindowsService.ControlAsync(ServiceControlModes modes, CancellationToken token) {
            return Task.FromException(new InvalidOperationException());
        }

        public void Dispose() {}

        /// <summary>
        /// Refreshing throws directly.
        /// </summary>
        void IWindowsService.RefreshState() {
            throw new InvalidOperationException();
        }
    }
}
