/*
 * Edits the email service's settings as trimmed strings and flags, validates each field as it is
 * set, and sends a test email using whatever is on screen. LoadConfigurationAsync reads the stored
 * dictionary through the property setters, so loaded values pass the same validation as typed
 * input. SaveConfigurationAsync writes the values back into the manager's dictionary before
 * saving. Validation results feed HasErrors, which gates the test-email command together with a
 * valid recipient and an idle notifier. Each test send builds its own SmtpClient, ties the cancel
 * command to it through _testEmailCancellation, and turns each SmtpException into a
 * SkylineException whose message depends on the kind of failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// The settings of the service that sends email, and a test email sent with the settings
    /// shown.
    /// </summary>
    public sealed class SmtpSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, ISmtpSkylineServiceComponentViewModel
    {
        /// <summary>
        /// Compared only by ShowSmtpsPortWarning; the test send does not look at it.
        /// </summary>
        private const ushort SmtpsPort = 465;

        private readonly SkylineServiceConfigurationManager _configManager;
        private readonly IApplicationNotifier _notifier;
        /// <summary>
        /// Replaced by each test send and disposed when that send's block ends; CancelTestEmail
        /// acts on whichever source was assigned last.
        /// </summary>
        private CancellationTokenSource _testEmailCancellation;
        private string _host;
        /// <summary>
        /// Port and timeout keep the text as typed, without trimming; SaveConfigurationAsync trims
        /// them when writing.
        /// </summary>
        private string _port;
        private string _fromAddress;
        private string _userName;
        private string _password;
        private string _timeout;
        private string _testToAddress;
        private bool _requireAuthentication;
        private bool _useSsl;
        /// <summary>
        /// True while the password box is open for a new value; false after a save, and after
        /// loading a non-empty saved password.
        /// </summary>
        private bool _isEditingPassword;
        private bool _testEmailSuccess;

        public SmtpSkylineServiceComponentViewModel(SkylineService service, IMessageBusConnection connection, IApplicationNotifier notifier)
            : base(service, notifier)
        {
            _configManager = new SkylineServiceConfigurationManager(Name, Name, connection);
            _notifier = notifier;
            InvalidConfigurationIssueDescription = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.SmtpConfigurationInvalidDetectedError, Name);
            EditSmtpPasswordCommand = new RelayCommand(EditSmtpPassword);
            CancelTestEmailCommand = new RelayCommand(CancelTestEmail);
            // The test can run only when there are no validation errors, IsEmailAddress accepts
            // the recipient, and the notifier reports no busy session.
            SendTestEmailAsyncCommand = new AsyncCommand.AsyncRelayCommand(SendTestEmailAsync,
                () => !HasErrors && IsEmailAddress(TestToAddress) && !_notifier.IsBusy);
        }

        public event EventHandler PasswordCleared;

        public ICommand CancelTestEmailCommand { get; }

        public ICommand EditSmtpPasswordCommand { get; }

        public AsyncCommand.IAsyncCommand SendTestEmailAsyncCommand { get; }

        public override bool HasDetails => true;

        public string FromAddress
        {
            get => _fromAddress;
            // Trimming happens before SetField compares, so adding spaces around an unchanged
            // address raises no change notification.
            set => SetField(ref _fromAddress, value?.Trim(), nameof(FromAddress), ValidateFromAddress);
        }

        public string Host
        {
            get => _host;
            set => SetField(ref _host, value?.Trim(), nameof(Host), ValidateHost);
        }

        public bool IsEditingSmtpPassword
        {
            get => _isEditingPassword;
            private set
            {
                _isEditingPassword = value;
                OnPropertyChanged(nameof(IsEditingSmtpPassword));
            }
        }

        public string Password
        {
            get => _password;
            set => SetField(ref _password, value, nameof(Password), ValidateCredentials);
        }

        public string Port
        {
            get => _port;
            set
            {
                SetField(ref _port, value, nameof(Port), ValidatePort);
                // ShowSmtpsPortWarning is derived from _port, so it is re-announced on every set,
                // whether the value changed or not.
                OnPropertyChanged(nameof(ShowSmtpsPortWarning));
            }
        }

        public bool RequireAuthentication
        {
            get => _requireAuthentication;
            set
            {
                _requireAuthentication = value;
                OnConfigurationPropertyChanged(nameof(RequireAuthentication));
                // Credentials are revalidated here because whether a user name and password are
                // required depends on this flag; switching it off clears both errors.
                ValidateCredentials();
            }
        }

        /// <summary>
        /// The SMTPS port expects a TLS connection from the start, which sending does not make.
        /// </summary>
        public bool ShowSmtpsPortWarning => _port.GenericTryParse(out ushort port) && port == SmtpsPort;

        public bool TestEmailSuccess
        {
            get => _testEmailSuccess;
            private set
            {
                _testEmailSuccess = value;
                OnPropertyChanged(nameof(TestEmailSuccess));
            }
        }

        public string TestToAddress
        {
            get => _testToAddress;
            set
            {
                _testToAddress = value?.Trim();
                OnPropertyChanged(nameof(TestToAddress));
            }
        }

        public string Timeout
        {
            get => _timeout;
            set => SetField(ref _timeout, value, nameof(Timeout), ValidateTimeout);
        }

        public string UserName
        {
            get => _userName;
            set => SetField(ref _userName, value?.Trim(), nameof(UserName), ValidateCredentials);
        }

        public bool UseSsl
        {
            get => _useSsl;
            set
            {
                _useSsl = value;
                OnConfigurationPropertyChanged(nameof(UseSsl));
            }
        }

        protected override string InvalidConfigurationIssueDescription { get; }

        protected override string GenerateValidationIssueDescription(string error) =>
            string.Format(CultureInfo.CurrentCulture, LocalizedStrings.SmtpConfigurationInvalidError, Name, error);

        protected override async Task LoadConfigurationAsync(CancellationToken token)
        {
            var configuration = await _configManager.LoadConfigurationAsync(token).ConfigureAwait(true);
            // Read yields null for a missing key, and the ?? defaults below turn that into port 25
            // and a 100 second timeout. Host and FromAddress have no default, stay null and fail
            // their required checks.
            string Read(string key) => configuration.TryGetValue(key, out var value) ? value : null;
            Host = Read("Host");
            Port = Read("Port") ?? "25";
            FromAddress = Read("FromAddress");
            UserName = Read("UserName");
            Password = Read("Password");
            Timeout = Read("Timeout") ?? "100";
            // RequireAuthentication is set after UserName and Password, and its setter reruns
            // ValidateCredentials, so the credential errors match the loaded flag rather than the
            // previous one.
            RequireAuthentication = Read("RequireAuthentication").ParseBoolOrDefault();
            UseSsl = Read("UseSsl").ParseBoolOrDefault();
            // A saved password is not shown; one has to be entered only when none is saved.
            IsEditingSmtpPassword = string.IsNullOrEmpty(Password);
            // Subscribers are told after every load, in the same way as when EditSmtpPassword
            // empties the password.
            PasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // The manager's own dictionary is filled in place and then saved by the same manager.
            IDictionary<string, string> configuration = _configManager.Configuration;
            configuration["Host"] = Host;
            // The Port and Timeout setters keep the typed text, so it is trimmed here; Password is
            // stored exactly as entered.
            configuration["Port"] = Port?.Trim();
            configuration["FromAddress"] = FromAddress;
            // Without authentication the stored user name and password become null, so turning
            // authentication off and saving drops them.
            configuration["UserName"] = RequireAuthentication ? UserName : null;
            configuration["Password"] = RequireAuthentication ? Password : null;
            configuration["Timeout"] = Timeout?.Trim();
            configuration["RequireAuthentication"] = RequireAuthentication.ToString();
            configuration["UseSsl"] = UseSsl.ToString();
            // This is set before the save runs, so the password box closes whatever the save's
            // outcome.
            IsEditingSmtpPassword = false;
            return _configManager.SaveConfigurationAsync(restartScheduler);
        }

        private static bool IsEmailAddress(string address)
        {
            try
            {
                // Whitespace is checked first, so null never reaches MailAddress. The parsed
                // Address must equal the whole input, which rejects text with a display name:
                // Address then holds only the part inside the angle brackets, so the comparison
                // fails.
                return !string.IsNullOrWhiteSpace(address) && new MailAddress(address).Address == address;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private void SetField(ref string field, string value, string propertyName, Action validate)
        {
            // Only the change notification depends on a difference. Validation runs even for an
            // unchanged value, so reloading identical settings still refreshes the errors.
            if (field != value)
            {
                field = value;
                OnConfigurationPropertyChanged(propertyName);
            }
            validate();
        }

        private void SetValidation(string propertyName, string error)
        {
            if (error == null)
            {
                ClearPropertyValidation(propertyName);
            }
            else
            {
                SetConfigurationPropertyValidation(error, propertyName);
            }
        }

        /// <summary>
        /// Returns the localized required-field message for null, empty or whitespace values and
        /// null otherwise, which lets each validator chain its format check after it with ??.
        /// </summary>
        private static string Required(string value, string name) =>
            string.IsNullOrWhiteSpace(value) ? string.Format(CultureInfo.CurrentCulture, LocalizedStrings.FieldIsRequiredError, name) : null;

        private void ValidateHost() => SetValidation(nameof(Host), Required(Host, LocalizedStrings.Host)
            ?? (SqlConnectionStringHelper.IsHostValid(Host) ? null : LocalizedStrings.InvalidHostError));

        /// <summary>
        /// The format check runs only when a value is present. It accepts text that parses to a
        /// nonzero ushort, which is 1 through 65535, and rejects "0".
        /// </summary>
        private void ValidatePort() => SetValidation(nameof(Port), Required(Port, LocalizedStrings.Port)
            ?? (Port.GenericTryParse(out ushort port) && port != 0 ? null : LocalizedStrings.InvalidPortError));

        private void ValidateFromAddress() => SetValidation(nameof(FromAddress), Required(FromAddress, LocalizedStrings.FromAddress)
            ?? (IsEmailAddress(FromAddress) ? null : LocalizedStrings.InvalidEmailError));

        /// <summary>
        /// This follows the same pattern as the port, but with a nonzero uint count of seconds, so
        /// "0" is rejected.
        /// </summary>
        private void ValidateTimeout() => SetValidation(nameof(Timeout), Required(Timeout, LocalizedStrings.TimeoutInSeconds)
            ?? (Timeout.GenericTryParse(out uint seconds) && seconds != 0 ? null : LocalizedStrings.InvalidPositiveIntegerError));

        /// <summary>
        /// A user name and a password are needed only with authentication.
        /// </summary>
        private void ValidateCredentials()
        {
            // The user name must contain non-whitespace, while the password only needs to be
            // non-empty, so a password of spaces passes. Both errors clear when authentication is
            // off.
            SetValidation(nameof(UserName), RequireAuthentication ? Required(UserName, LocalizedStrings.UserName) : null);
            SetValidation(nameof(Password), RequireAuthentication && string.IsNullOrEmpty(Password)
                ? string.Format(CultureInfo.CurrentCulture, LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Password)
                : null);
        }

        private void EditSmtpPassword()
        {
            IsEditingSmtpPassword = true;
            // Clearing through the setter runs ValidateCredentials, so with authentication on, a
            // required-password error shows until a new password is typed.
            Password = string.Empty;
            PasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        private void CancelTestEmail()
        {
            // Does nothing before the first test send, because the field is still null then.
            _testEmailCancellation?.Cancel();
        }

        /// <summary>
        /// Sends with the settings shown, saved or not. A failure is thrown with a message that
        /// says whether the server refused the email or could not be reached.
        /// </summary>
        private async Task SendTestEmailAsync()
        {
            // Reset first so a failed or timed-out test never leaves an earlier success showing.
            TestEmailSuccess = false;
            Port.GenericTryParse(out ushort port);
            Timeout.GenericTryParse(out uint seconds);
            // The client timeout is computed as seconds * 1000L in long and capped at
            // int.MaxValue. For example, 100 s gives 100000 ms, while 3000000 s gives 3000000000,
            // which is capped to 2147483647. Cancelling the token source calls SendAsyncCancel on
            // this client. The registration is the first object disposed when leaving the block,
            // ahead of the message and the client.
            using (_notifier.BeginBusySession(LocalizedStrings.SmtpSendingTestEmail))
            using (_testEmailCancellation = new CancellationTokenSource())
            using (var client = new SmtpClient(Host, port) { EnableSsl = UseSsl, Timeout = (int)Math.Min(int.MaxValue, seconds * 1000L) })
            using (var message = new MailMessage(FromAddress, TestToAddress, LocalizedStrings.SmtpTestHeader, LocalizedStrings.SmtpSendTestEmailCurrentConfig))
            using (_testEmailCancellation.Token.Register(client.SendAsyncCancel))
            {
                if (RequireAuthentication)
                {
                    // Credentials are attached only with authentication; otherwise the client
                    // keeps what it was constructed with.
                    client.Credentials = new NetworkCredential(UserName, Password);
                }
                try
                {
                    // SendMailAsync does not use the client's timeout, and may not react to a
                    // cancel, so the test ends here when the timeout has passed.
                    var send = client.SendMailAsync(message);
                    // Task.Delay waits the capped Timeout in milliseconds. If the delay finishes
                    // first, the send is abandoned and a timeout message is thrown using the
                    // general-error text.
                    if (await Task.WhenAny(send, Task.Delay(client.Timeout)).ConfigureAwait(true) != send)
                    {
                        throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.SmtpTestEmailGeneralError, LocalizedStrings.ConnectionTimedOutMessage));
                    }
                    // Awaiting the finished send rethrows its SmtpException, if any, into the
                    // catches below.
                    await send.ConfigureAwait(true);
                }
                catch (SmtpException e) when (e.StatusCode != SmtpStatusCode.GeneralFailure)
                {
                    // A status other than GeneralFailure means the server answered and refused, so
                    // its message is shown as a server error. This filter runs first, so the later
                    // catches see only GeneralFailure.
                    throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.SmtpTestEmailServerError, e.Message), e);
                }
                catch (SmtpException e) when (e.InnerException is SocketException || e.InnerException is WebException)
                {
                    // A GeneralFailure caused by a socket or web error means the server could not
                    // be reached, and the inner exception's message is the one shown.
                    throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.SmtpTestEmailSocketError, e.InnerException.Message), e);
                }
                catch (SmtpException e)
                {
                    // Any other SmtpException falls back to the general error with its own
                    // message.
                    throw new SkylineException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.SmtpTestEmailGeneralError, e.Message), e);
                }
            }
            // Reached only when the send completed without an exception.
            TestEmailSuccess = true;
        }
    }
}
