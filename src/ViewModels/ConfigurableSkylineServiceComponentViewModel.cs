using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Base for the services with settings. The settings are loaded when the component is first
    /// shown; later user changes mark the component as changed, and validation errors become an
    /// apply issue that blocks Apply. Apply saves the settings; apply and revert reload them when
    /// the component is shown again.
    /// </summary>
    public abstract class ConfigurableSkylineServiceComponentViewModel : SkylineServiceComponentViewModel,
        IConfigurableSkylineServiceComponentViewModel, INotifyDataErrorInfo
    {
        private readonly IApplicationNotifier _notifier;
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        private readonly Dictionary<(IConfigurationDataProvider, string), string> _providerErrors =
            new Dictionary<(IConfigurationDataProvider, string), string>();
        private IDescriptiveHandle _validationIssue;
        /// <summary>
        /// The current or last load; a load that did not finish is started again.
        /// </summary>
        private Task _loadTask;
        /// <summary>
        /// Set while the settings are loaded and from a revert until the reload, so that the
        /// values set then are not taken for user changes.
        /// </summary>
        private bool _isLoading;

        protected ConfigurableSkylineServiceComponentViewModel(SkylineService service, IApplicationNotifier notifier)
            : base(service)
        {
            _notifier = notifier;
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => _errors.Count > 0 || _providerErrors.Count > 0;

        /// <summary>
        /// Describes the detected issue of a service whose saved settings are not valid.
        /// </summary>
        protected abstract string InvalidConfigurationIssueDescription { get; }

        public IEnumerable GetErrors(string propertyName)
        {
            if (propertyName != null && _errors.TryGetValue(propertyName, out var error))
            {
                yield return error;
            }
        }

        /// <summary>
        /// What was saved becomes the baseline: the settings load again when next shown.
        /// </summary>
        public override async Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            await SaveConfigurationAsync(restartScheduler).ConfigureAwait(true);
            _loadTask = null;
        }

        /// <summary>
        /// Loads the settings unless they are loaded already, so unsaved edits survive a visit to
        /// another component.
        /// </summary>
        public override Task ShowComponentAsync(CancellationToken token)
        {
            if (_loadTask == null || _loadTask.IsFaulted || _loadTask.IsCanceled)
            {
                _loadTask = LoadAsync(token);
            }
            return _loadTask;
        }

        /// <summary>
        /// The saved settings come back when the component is shown again.
        /// </summary>
        public override void RevertChanges()
        {
            _loadTask = null;
            _isLoading = true;
            // The main screen drops its apply issues on revert, this one with them.
            _validationIssue = null;
            foreach (var propertyName in _errors.Keys.ToList())
            {
                ClearPropertyValidation(propertyName);
            }
            // Paths drop their error silently when they load, so their errors are dropped here.
            _providerErrors.Clear();
        }

        /// <summary>
        /// Saved settings that are not valid are a detected issue, so they are loaded to be
        /// checked.
        /// </summary>
        public override async Task<IDescriptiveHandle> DetectIssueAsync(ITroubleshootingComponentViewModel troubleshooting)
        {
            var issue = await base.DetectIssueAsync(troubleshooting).ConfigureAwait(true);
            if (issue != null)
            {
                return issue;
            }
            try
            {
                await ShowComponentAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception e) when (e is SkylineException || e is OperationCanceledException)
            {
                return null;
            }
            return HasErrors ? troubleshooting.CreateDetectedIssue(this, InvalidConfigurationIssueDescription) : null;
        }

        protected abstract string GenerateValidationIssueDescription(string error);

        protected abstract Task LoadConfigurationAsync(CancellationToken token);

        protected abstract Task SaveConfigurationAsync(IRestartScheduler restartScheduler);

        private async Task LoadAsync(CancellationToken token)
        {
            _isLoading = true;
            try
            {
                await LoadConfigurationAsync(token).ConfigureAwait(true);
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// The provider's errors count as this component's, and its changes as user changes.
        /// </summary>
        protected void MonitorDataProvider(IConfigurationDataProvider provider)
        {
            provider.ErrorsChanged += (sender, e) =>
            {
                var error = provider.GetErrors(e.PropertyName)?.Cast<object>().FirstOrDefault()?.ToString();
                if (error == null)
                {
                    _providerErrors.Remove((provider, e.PropertyName));
                }
                else
                {
                    _providerErrors[(provider, e.PropertyName)] = error;
                }
                OnErrorsChanged(e.PropertyName);
            };
            provider.ValueChanged += (sender, e) => OnConfigurationChanged();
        }

        /// <summary>
        /// Raised even for values that fail validation, so the component counts as changed.
        /// </summary>
        protected void OnConfigurationPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
            OnConfigurationChanged();
        }

        protected void SetConfigurationPropertyValidation(string error, string propertyName)
        {
            if (!_errors.TryGetValue(propertyName, out var current) || current != error)
            {
                _errors[propertyName] = error;
                OnErrorsChanged(propertyName);
            }
        }

        protected void ClearPropertyValidation(string propertyName)
        {
            if (_errors.Remove(propertyName))
            {
                OnErrorsChanged(propertyName);
            }
        }

        private void OnConfigurationChanged()
        {
            if (!_isLoading)
            {
                _notifier.NotifyComponentChanged(this);
                UpdateValidationIssue();
            }
        }

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
            if (!_isLoading)
            {
                UpdateValidationIssue();
            }
        }

        /// <summary>
        /// Shows the first error as the apply issue, or ends the issue when nothing is wrong.
        /// </summary>
        private void UpdateValidationIssue()
        {
            var error = _errors.Values.Concat(_providerErrors.Values).FirstOrDefault();
            if (error == null)
            {
                _validationIssue?.Dispose();
                _validationIssue = null;
                return;
            }
            var description = GenerateValidationIssueDescription(error);
            if (_validationIssue == null)
            {
                _validationIssue = _notifier.CreateApplyIssue(this, description);
            }
            else
            {
                _validationIssue.Description = description;
            }
        }
    }
}
