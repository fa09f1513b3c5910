/*
 * Holds the account a service runs as, for editing. LoadConfigurationAsync reads the "UserAccount"
 * entry of the service's descriptor file into _saved and copies it into the editable properties.
 * SaveConfigurationAsync builds a configuration from those properties, writes it back only when
 * the type, name or password differ from _saved, and then asks the restart scheduler to restart
 * the service. Each real change of type, name or password goes through OnValueChanged, which
 * raises property notifications, re-runs Validate and raises ValueChanged. Validation messages are
 * kept in _errors, one per property, and reported through GetErrors, HasErrors and ErrorsChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// The account a service runs as, kept in the service's descriptor. A saved password is never
    /// shown; it is kept unless the user edits it.
    /// </summary>
    public sealed class UserAccountViewModel : ViewModel, IUserAccountViewModel
    {
        /// <summary>
        /// Key of the account object in the descriptor JSON. LoadConfigurationAsync reads it, and
        /// SaveConfigurationAsync replaces it whole.
        /// </summary>
        private const string UserAccountProperty = "UserAccount";

        private readonly string _serviceName;
        private readonly string _serviceDescriptorFileName;
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        /// <summary>
        /// Last configuration read or written. Saves compare against it and take the saved password
        /// and the last-assigned SID fields from it. Before any load it stands for System with no
        /// name or password.
        /// </summary>
        private UserAccountConfiguration _saved = new UserAccountConfiguration { UserAccountType = UserAccountType.System };
        /// <summary>
        /// NotSet until the account is loaded.
        /// </summary>
        private UserAccountType _userAccountType;
        private string _userAccountName;
        private string _userAccountPassword;
        /// <summary>
        /// While this is false, an empty UserAccountPassword means the saved password is kept, and
        /// Validate raises no password error.
        /// </summary>
        private bool _isEditingPassword;

        public UserAccountViewModel(string serviceName, string serviceDescriptorFileName)
        {
            _serviceName = serviceName;
            _serviceDescriptorFileName = serviceDescriptorFileName;
            EditUserAccountPasswordCommand = new RelayCommand(EditUserAccountPassword);
        }

        public event EventHandler UserAccountPasswordCleared;

        public event EventHandler ValueChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public ICommand EditUserAccountPasswordCommand { get; }

        public bool HasErrors => _errors.Count > 0;

        public bool IsEditingUserAccountPassword
        {
            get => _isEditingPassword;
            private set
            {
                if (_isEditingPassword != value)
                {
                    _isEditingPassword = value;
                    OnPropertyChanged(nameof(IsEditingUserAccountPassword));
                    // Validate runs again because the password requirement depends on this flag.
                    Validate();
                }
            }
        }

        /// <summary>
        /// True when a specific account is chosen that this machine cannot find.
        /// </summary>
        public bool IsUserAccountMissing =>
            UserAccountType == UserAccountType.SpecificUserAccount && !string.IsNullOrWhiteSpace(UserAccountName) && UserAccountIdentityReference == null;

        public string UserAccountName
        {
            get => _userAccountName;
            set
            {
                // Trimming makes a name that differs only by surrounding spaces count as
                // unchanged, so it raises no notifications. A null name stays null.
                value = value?.Trim();
                if (_userAccountName != value)
                {
                    _userAccountName = value;
                    OnValueChanged(nameof(UserAccountName));
                }
            }
        }

        public string UserAccountPassword
        {
            get => _userAccountPassword;
            set
            {
                if (_userAccountPassword != value)
                {
                    _userAccountPassword = value;
                    OnValueChanged(nameof(UserAccountPassword));
                }
            }
        }

        /// <summary>
        /// The account as this machine names it, or null when it cannot be resolved here.
        /// </summary>
        public IdentityReference UserAccountIdentityReference
        {
            get
            {
                try
                {
                    switch (UserAccountType)
                    {
                        case UserAccountType.System:
                            // Each well-known SID is translated to the account name this machine
                            // reports for it.
                            return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount));
                        case UserAccountType.NetworkService:
                            return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount));
                        case UserAccountType.LocalService:
                            return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null).Translate(typeof(NTAccount));
                        // A blank name fails this guard and falls through to default, which gives
                        // null.
                        case UserAccountType.SpecificUserAccount when !string.IsNullOrWhiteSpace(UserAccountName):
                            // Translating from name to SID and back only succeeds for an account
                            // that exists, and it gives the name in the form the machine reports.
                            // An unknown name throws IdentityNotMappedException, a
                            // SystemException, which the catch below turns into null.
                            return new NTAccount(UserAccountName).Translate(typeof(SecurityIdentifier)).Translate(typeof(NTAccount));
                        default:
                            return null;
                    }
                }
                catch (SystemException)
                {
                    // Unknown accounts, and machines that cannot look accounts up.
                    return null;
                }
            }
        }

        public UserAccountType UserAccountType
        {
            get => _userAccountType;
            set
            {
                if (_userAccountType != value)
                {
                    _userAccountType = value;
                    OnValueChanged(nameof(UserAccountType));
                }
            }
        }

        /// <summary>
        /// Prefixed with the service name so each service gets its own group name.
        /// </summary>
        public string UserAccountTypeGroupName => _serviceName + nameof(UserAccountType);

        public ISet<UserAccountType> SupportedUserAccountTypes { get; } = new HashSet<UserAccountType>
        {
            UserAccountType.System,
            UserAccountType.NetworkService,
            UserAccountType.LocalService,
            UserAccountType.SpecificUserAccount
        };

        /// <summary>
        /// Built fresh on each use. Every load and every save rereads the file at this path.
        /// </summary>
        private string DescriptorPath => Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, _serviceDescriptorFileName);

        public IEnumerable GetErrors(string propertyName)
        {
            // A null property name gives no errors, and a property yields at most one message.
            if (propertyName != null && _errors.TryGetValue(propertyName, out var error))
            {
                yield return error;
            }
        }

        /// <summary>
        /// Sets the account picked by its security identifier; the built-in service accounts get
        /// their own account types.
        /// </summary>
        public void SetUserAccountSid(string sid)
        {
            // A malformed SID string throws here, before any property is changed.
            var identifier = new SecurityIdentifier(sid);
            if (identifier.IsWellKnown(WellKnownSidType.LocalSystemSid))
            {
                UserAccountType = UserAccountType.System;
            }
            else if (identifier.IsWellKnown(WellKnownSidType.NetworkServiceSid))
            {
                UserAccountType = UserAccountType.NetworkService;
            }
            else if (identifier.IsWellKnown(WellKnownSidType.LocalServiceSid))
            {
                UserAccountType = UserAccountType.LocalService;
            }
            else
            {
                // Only a specific account records the SID and its resolved name in _saved. The
                // next save copies them into the LastAssigned fields. If Translate throws for an
                // unmapped SID, UserAccountType has already been set to SpecificUserAccount.
                UserAccountType = UserAccountType.SpecificUserAccount;
                UserAccountName = identifier.Translate(typeof(NTAccount)).Value;
                _saved.LastAssignedSid = sid;
                _saved.LastAssignedSidUserAccountName = UserAccountName;
            }
        }

        public async Task LoadConfigurationAsync(CancellationToken token)
        {
            var descriptor = new ServiceDescriptorFileManager();
            // ConfigureAwait(true) resumes on the caller's context, so the property setters below
            // raise their notifications there.
            await descriptor.ReadServiceDescriptorFileAsync(DescriptorPath).ConfigureAwait(true);
            // Cancellation is checked only after the read finishes. Once past this point, the
            // state is replaced in full.
            token.ThrowIfCancellationRequested();
            // When the entry is missing or converts to null, the account is treated as System with
            // nothing else set.
            _saved = descriptor.Descriptor[UserAccountProperty]?.ToObject<UserAccountConfiguration>()
                ?? new UserAccountConfiguration { UserAccountType = UserAccountType.System };
            // A stored NotSet is shown as System, but _saved keeps NotSet. The next save then sees
            // System ≠ NotSet and writes the file even if nothing was edited.
            UserAccountType = _saved.UserAccountType == UserAccountType.NotSet ? UserAccountType.System : _saved.UserAccountType;
            UserAccountName = _saved.UserAccountName;
            // A saved password is not shown; one has to be entered only when none is saved.
            IsEditingUserAccountPassword = string.IsNullOrEmpty(_saved.UserAccountPassword);
            // The typed password is dropped, so a save made without editing keeps the saved
            // password.
            UserAccountPassword = null;
            // Tells listeners the password was reset, because setting null raises ValueChanged
            // only when the old value was not null.
            UserAccountPasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends password editing; the password entered is saved next.
        /// </summary>
        public void ApplyChanges()
        {
            // Editing ends only once a password has been entered. An empty entry keeps editing on,
            // and with it the required-password error.
            if (IsEditingUserAccountPassword && !string.IsNullOrEmpty(UserAccountPassword))
            {
                IsEditingUserAccountPassword = false;
            }
        }

        /// <summary>
        /// Writes the account to the descriptor when it changed, and then schedules a restart of
        /// the service.
        /// </summary>
        /// <returns>Whether the account changed.</returns>
        public async Task<bool> SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // Name and password are kept only for a specific account and are null for the other
            // types. An empty password falls back to the saved one: if the saved password is "p"
            // and only the name was edited, the new configuration still has "p".
            var account = new UserAccountConfiguration
            {
                UserAccountType = UserAccountType,
                UserAccountName = UserAccountType == UserAccountType.SpecificUserAccount ? UserAccountName : null,
                UserAccountPassword = UserAccountType != UserAccountType.SpecificUserAccount ? null
                    : string.IsNullOrEmpty(UserAccountPassword) ? _saved.UserAccountPassword : UserAccountPassword,
                LastAssignedSid = _saved.LastAssignedSid,
                LastAssignedSidUserAccountName = _saved.LastAssignedSidUserAccountName
            };
            // The LastAssigned fields are not compared, so a change to them alone writes nothing
            // and returns false.
            if (account.UserAccountType == _saved.UserAccountType && account.UserAccountName == _saved.UserAccountName
                && account.UserAccountPassword == _saved.UserAccountPassword)
            {
                return false;
            }

            var descriptor = new ServiceDescriptorFileManager();
            // The file is reread just before writing, so the other descriptor entries are kept and
            // only the account entry is replaced.
            await descriptor.ReadServiceDescriptorFileAsync(DescriptorPath).ConfigureAwait(true);
            descriptor.Descriptor[UserAccountProperty] = JObject.FromObject(account);
            await descriptor.WriteServiceDescriptorFileAsync(DescriptorPath).ConfigureAwait(true);
            // _saved moves on only after the write succeeds. If the write throws, the next save
            // compares against the older values.
            _saved = account;
            // A restart is scheduled only when the file was actually written.
            restartScheduler.ScheduleSkylineServiceRestart(_serviceName);
            return true;
        }

        /// <summary>
        /// Action of EditUserAccountPasswordCommand. It starts password entry with an empty text,
        /// so for a specific account Validate flags the password as required until one is typed.
        /// </summary>
        private void EditUserAccountPassword()
        {
            IsEditingUserAccountPassword = true;
            UserAccountPassword = string.Empty;
            UserAccountPasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        private void OnValueChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
            // IsUserAccountMissing depends on type and name, so it is re-announced on every value
            // change, before ValueChanged fires.
            OnPropertyChanged(nameof(IsUserAccountMissing));
            Validate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A specific account needs a name, and a password while one is being entered.
        /// </summary>
        private void Validate()
        {
            var specific = UserAccountType == UserAccountType.SpecificUserAccount;
            // Without a specific account both errors are cleared, because SetError receives null.
            SetError(nameof(UserAccountName), specific && string.IsNullOrWhiteSpace(UserAccountName)
                ? string.Format(CultureInfo.CurrentCulture, LocalizedStrings.FieldIsRequiredError, LocalizedStrings.UserName)
                : null);
            // With a specific account, a password is required only while one is being entered.
            // Otherwise an empty password keeps the saved one.
            SetError(nameof(UserAccountPassword), specific && IsEditingUserAccountPassword && string.IsNullOrEmpty(UserAccountPassword)
                ? string.Format(CultureInfo.CurrentCulture, LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Password)
                : null);
        }

        private void SetError(string propertyName, string error)
        {
            // A missing key leaves current null, so clearing an absent error returns without
            // raising events.
            _errors.TryGetValue(propertyName, out var current);
            if (current == error)
            {
                return;
            }
            if (error == null)
            {
                _errors.Remove(propertyName);
            }
            else
            {
                _errors[propertyName] = error;
            }
            // Listeners are told about an error only when its message actually changed, added or
            // removed.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
        }
    }
}
