using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Represents a view model for the File Moving service component.
    /// </summary>
    public sealed class FileMovingSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, IFileMovingSkylineServiceComponentViewModel
    {
        /// <summary>
        /// The settings /opt descriptor
        /// </summary>
        public static readonly string ServiceDescriptorFileName = "FileMoving.json";

        private bool _hasMissingPath;
        private bool _hasNetworkPath;

        private readonly ObservableCollection<FileMovingDestinationViewModel> _destinations;
        private readonly FileMovingDestinationStore _store;
        private readonly UserAccountViewModel _userAccount;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMovingSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">The service description.</param>
        /// <param name="notifier">The IApplicationNotifier for requesting restarts of the application.</param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public FileMovingSkylineServiceComponentViewModel(SkylineService service, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            _destinations = new ObservableCollection<FileMovingDestinationViewModel>();
            Destinations = _destinations;
            _store = new FileMovingDestinationStore();
            InvalidConfigurationIssueDescription = string.Format(LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
            NetworkPathWarning = string.Format(LocalizedStrings.NetworkPathWarning, Name);

            _userAccount = new UserAccountViewModel(Name, ServiceDescriptorFileName);
            MonitorDataProvider(_userAccount);
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a missing path.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has a missing path; otherwise, <c>false</c>.
        /// </value>
        public bool HasMissingPath
        {
            get { return _hasMissingPath; }

            private set
            {
                if (_hasMissingPath != value)
                {
                    _hasMissingPath = value;
                    OnPropertyChanged(nameof(HasMissingPath));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a network path.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has a network path; otherwise, <c>false</c>.
        /// </value>
        public bool HasNetworkPath
        {
            get => _hasNetworkPath;
            private set
            {
                if (_hasNetworkPath != value)
                {
                    _hasNetworkPath = value;
                    OnPropertyChanged(nameof(HasNetworkPath));
                }
            }
        }

        /// <inheritdoc />
        public string NetworkPathWarning { get; }

        /// <summary>
        /// Gets the destinations for files coming from this service
        /// </summary>
        public IReadOnlyList<IFileMovingDestinationViewModel> Destinations { get; }

        /// <summary>
        /// Gets a value indicating whether this service configurator has a details screen
        /// A details screen is a screen shown when the user clicks on the details button
        /// in the File Indestion service this means the user should be able to update
        /// the requests per second.
        /// </summary>
        /// <value><c>true</c> if this instance has details; otherwise, <c>false</c>.</value>
        public override bool HasDetails => true;

        /// <inheritdoc />
        public IUserAccountViewModel UserAccount => _userAccount;

        /// <inheritdoc/>
        protected override string InvalidConfigurationIssueDescription { get; }

        /// <inheritdoc/>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected override string GenerateValidationIssueDescription(string error)
        {
            return string.Format(LocalizedStrings.GenericServiceConfigurationInvalidError, Name, error);
        }

        /// <summary>
        /// Applies changes the user has made to the service configuration
        /// </summary>
        /// <param name="restartScheduler">A restart scheduler instance</param>
        /// <returns>A task, which completes when the apply is complete.</returns>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            _userAccount.ApplyChanges();
            return base.ApplyChangesAsync(restartScheduler);
        }

        /// <inheritdoc />
        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            bool hasMissing = false;
            bool hasNetwork = false;

            // Clears first, so a failed load below leaves an empty list with the missing and
            // network flags unchanged.
            _destinations.Clear();

            try
            {
                await _store.LoadAsync(token).ConfigureAwait(true);

                await _userAccount.LoadConfigurationAsync(token).ConfigureAwait(true);
            }
            catch (IOException)
            {
                // File access failures abandon the load without an error, so there are no
                // destinations and the flags keep their previous values.
                return;
            }
            catch (SecurityException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            foreach (KeyValuePair<string, FileMovingRootDestinationPathConfiguration> pair in _store.Configurations)
            {
                var vm = new FileMovingDestinationViewModel(pair.Key, pair.Value);
                // Handlers attached to earlier path view models are not detached when the list is
                // cleared.
                vm.Path.PropertyChanged += PathPropertyChanged;
                MonitorDataProvider(vm.Path);
                _destinations.Add(vm);
                hasMissing |= vm.Path.IsMissing;
                hasNetwork |= vm.Path.IsNetworkPath;
            }

            HasMissingPath = hasMissing;
            HasNetworkPath = hasNetwork;
        }

        /// <inheritdoc />
        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            List<Task> tasks = new List<Task>();
            // All destinations and the user account are saved at the same time; WhenAll completes
            // only after every task finishes and then reports their failures.
            tasks.AddRange(_destinations.Select(vm => vm.SaveAsync(_store)));
            tasks.Add(_userAccount.SaveConfigurationAsync(restartScheduler));
            return Task.WhenAll(tasks);
        }

        private void PathPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is IPathViewModel path))
            {
                return;
            }

            if (e.PropertyName == nameof(path.IsMissing))
            {
                // OR-ing with the sender covers the case where the collection does not contain the
                // sender; otherwise the Any alone decides, so clearing the last missing path
                // resets the flag.
                HasMissingPath = path.IsMissing || _destinations.Any(vm => vm.Path.IsMissing);
            }
            else if (e.PropertyName == nameof(path.IsNetworkPath))
            {
                HasNetworkPath = path.IsNetworkPath || _destinations.Any(vm => vm.Path.IsNetworkPath);
            }
        }
    }
}
