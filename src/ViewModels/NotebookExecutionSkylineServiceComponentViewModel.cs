/*
 * Edits a NotebookExecution service's MaxWorkers setting as validated text, loading and saving it
 * through a configuration manager built from the component name, "NotebookExecution" and the
 * message bus connection. Each assignment is validated; only a positive integer updates the
 * numeric value that SaveConfigurationAsync writes back, so invalid text leaves the last valid
 * number in place.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// The view model for the NotebookExecution component.
    /// </summary>
    public sealed class NotebookExecutionSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel,
        INotebookExecutionSkylineServiceComponentViewModel
    {
        /// <summary>
        /// Last successfully parsed value; invalid input leaves it unchanged, and this is what gets
        /// saved.
        /// </summary>
        private int _maxWorkers;
        /// <summary>
        /// Raw text bound to the UI, kept even when invalid so the user sees what they typed.
        /// </summary>
        private string _maxWorkersString;
        private readonly SkylineServiceConfigurationManager _configManager;

        /// <summary>
        /// Initializes a new instance of an instance of the <see cref="NotebookExecutionSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">
        /// The service model <see cref="SkylineService"/> that this component will manage.
        /// </param>
        /// <param name="connection">
        /// An existing connection to the message bus.
        /// </param>
        /// <param name="notifier">
        /// An <see cref="IApplicationNotifier"/> object to display issues as they occur.
        /// </param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public NotebookExecutionSkylineServiceComponentViewModel(SkylineService service, IMessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            // The manager reads and writes the configuration under this component's name and
            // "NotebookExecution".
            _configManager = new SkylineServiceConfigurationManager(Name, "NotebookExecution", connection);
            InvalidConfigurationIssueDescription = string.Format(Properties.LocalizedStrings.GenericServiceConfigurationInvalidDetectedError, Name);
        }

        /// <inheritdoc cref="IComponentViewModel.HasDetails"/>
        public override bool HasDetails
        {
            get { return true; }
        }

        /// <inheritdoc/>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public string MaxWorkers
        {
            get { return _maxWorkersString; }
            set
            {
                // Change is reported before validation, so invalid text still counts as an edit to
                // the configuration.
                if(_maxWorkersString != value)
                {
                    _maxWorkersString = value;
                    OnConfigurationPropertyChanged(nameof(MaxWorkers));
                }
                // Empty or whitespace input gets a required-field error and keeps the previous
                // numeric value.
                if(string.IsNullOrWhiteSpace(value))
                {
                    SetConfigurationPropertyValidation(
                        string.Format(Properties.LocalizedStrings.FieldIsRequiredError,
                        Properties.LocalizedStrings.NotebookExecutionMaxWorkers),
                        nameof(MaxWorkers));
                    return;
                }

                int valueParsed;
                // Parsing uses the current UI culture and allows surrounding whitespace: " 4 "
                // becomes 4, while "0", "-2" and "4.5" are rejected.
                if (!int.TryParse(value,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                    CultureInfo.CurrentUICulture,
                    out valueParsed) ||
                    valueParsed <= 0)
                {
                    SetConfigurationPropertyValidation(
                        Properties.LocalizedStrings.InvalidPositiveIntegerError,
                        nameof(MaxWorkers));
                    return;
                }

                // Save the validated value.
                _maxWorkers = valueParsed;

                // Clear any validation errors for this property.
                ClearPropertyValidation(nameof(MaxWorkers));
            }
        }

        /// <inheritdoc/>
        protected override string InvalidConfigurationIssueDescription { get; }

        /// <inheritdoc/>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected override string GenerateValidationIssueDescription(string error)
        {
            // Formats the issue text from this component's name and the validation error.
            return string.Format(Properties.LocalizedStrings.GenericServiceConfigurationInvalidError,
                Name, error);
        }

        /// <inheritdoc/>
        protected override async Task LoadConfigurationAsync(System.Threading.CancellationToken token)
        {
            (await _configManager.LoadConfigurationAsync(token).ConfigureAwait(true)).TryGetValue("MaxWorkers", out var maxWorkers);

            // update the MaxWorkers. This will update the UI.
            MaxWorkers = maxWorkers;
        }

        /// <inheritdoc/>
        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // Written in invariant culture so the stored text is culture independent, e.g. 4
            // becomes "4".
            _configManager.Configuration["MaxWorkers"] = _maxWorkers.ToString(CultureInfo.InvariantCulture);
            return _configManager.SaveConfigurationAsync(restartScheduler);
        }
    }
}
