using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Base for the components of the server's services. The status follows the state that the
    /// service manager reports.
    /// </summary>
    public abstract class SkylineServiceComponentViewModel : ComponentViewModel, ISkylineServiceComponentViewModel
    {
        private const string DefaultServiceGroup = "Default";

        private readonly SkylineService _service;

        /// <summary>
        /// Nothing is raised here, since derived classes are not constructed yet; the owner sets
        /// <see cref="ServiceState"/> once the component exists.
        /// </summary>
        protected SkylineServiceComponentViewModel(SkylineService service)
            : base(service.Name, false)
        {
            _service = service;
        }

        public string FullName => _service.FullName;

        public abstract bool HasDetails { get; }

        public bool HasNonDefaultServiceGroup => !string.IsNullOrEmpty(ServiceGroup) && ServiceGroup != DefaultServiceGroup;

        public bool IsRunning => ServiceState == ServiceState.Running;

        public DateTime LaunchTime
        {
            get => _service.LaunchTime;
            set
            {
                if (_service.LaunchTime != value)
                {
                    _service.LaunchTime = value;
                    OnPropertyChanged(nameof(LaunchTime));
                    OnPropertyChanged(nameof(LaunchTimeString));
                }
            }
        }

        public string LaunchTimeString => LaunchTime == default ? LocalizedStrings.NotApplicable : LaunchTime.ToString(CultureInfo.CurrentCulture);

        public string ServiceGroup => _service.Group;

        /// <summary>
        /// Every assignment updates the status, so the first one after construction shows it, and
        /// the service's full name as the display name.
        /// </summary>
        public ServiceState ServiceState
        {
            get => _service.State;
            set
            {
                if (_service.State != value)
                {
                    _service.State = value;
                    OnPropertyChanged(nameof(ServiceState));
                    OnPropertyChanged(nameof(IsRunning));
                }
                DisplayName = FullName;
                Status = LocalizedStrings.ResourceManager.GetString(value.ToString(), LocalizedStrings.Culture) ?? value.ToString();
                State = value == ServiceState.Running ? ComponentState.Good : ComponentState.Bad;
            }
        }

        public string Version
        {
            get => _service.Version;
            set
            {
                if (_service.Version != value)
                {
                    _service.Version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }

        public virtual Task<IDescriptiveHandle> DetectIssueAsync(ITroubleshootingComponentViewModel troubleshooting)
        {
            TryDetectIssue(troubleshooting, out var issue);
            return Task.FromResult(issue);
        }

        /// <summary>
        /// A service that died after it was started failed to start.
        /// </summary>
        public bool TryDetectIssue(ITroubleshootingComponentViewModel troubleshooting, out IDescriptiveHandle issue)
        {
            issue = ServiceState == ServiceState.Dead
                ? troubleshooting.CreateDetectedIssue(this, string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ServiceFailedToStartError, DisplayName))
                : null;
            return issue != null;
        }

        public Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            report.AddServiceStatus(_service);
            return Task.CompletedTask;
        }
    }
}
