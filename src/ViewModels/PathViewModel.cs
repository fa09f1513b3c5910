using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Input;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// View model for a file or folder path field.
    /// </summary>
    public sealed class PathViewModel : ViewModel, IConfigurationDataProvider, INotifyDataErrorInfo, IPathViewModel, INotifyPropertyChanged
    {
        private string _error;
        private string _path;
        private bool _pathIsMissing;
        private bool _pathIsNetworkPath;
        private bool _valueWasDisabled;
        private readonly string _pathName;
        private readonly string _serviceName;
        private bool _isEnabled;
        private readonly bool _isOptional;

        /// <summary>
        /// Initializes a new instance of the <see cref="PathViewModel"/> class.
        /// </summary>
        /// <param name="isDirectory">Indicates whether this is a view model for a directory instead of a file.</param>
        /// <param name="serviceName">The product service name.</param>
        /// <param name="pathName">Name of this path.</param>
        /// <param name="browseTitle">Title to use in directory browse controls for selecting the path.</param>
        /// <param name="supportsDefault">Indicates whether the path supports default path.</param>
        /// <param name="validFileExtensions">The valid file extensions for this path.</param>
        /// <param name="isOptional">The indication whether path is optional field</param>
        public PathViewModel(bool isDirectory, string serviceName, string pathName, string browseTitle, bool supportsDefault,
                             IEnumerable<FileExtensions>? validFileExtensions = null, bool isOptional = false)
        {
            _pathName = pathName;
            _serviceName = serviceName;
            _isEnabled = true;

            IsDirectory = isDirectory;
            BrowseTitle = browseTitle;
            ValidFileExtensions = validFileExtensions;
            SupportsDefault = supportsDefault;
            _isOptional = isOptional;

            if (supportsDefault)
            {
                // The command only exists when defaults are supported, so bindings see null
                // otherwise. It can only execute while a custom path is set.
                UseDefaultCommand = new RelayCommand(UseDefault, () => !IsDefault);
            }
        }

        /// <summary>
        /// Occurs when the validation errors change.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        /// <summary>
        /// Occurs when the Value property changes.
        /// </summary>
        public event EventHandler? ValueChanged;

        /// <summary>
        /// Gets a value indicating whether this is a view model for a directory instead of a file.
        /// </summary>
        public bool IsDirectory { get; }

        /// <summary>
        /// Gets the title to use in directory browse controls for selecting the path.
        /// </summary>
        public string BrowseTitle { get; }

        /// <summary>
        /// Gets the valid file extensions for this path.
        /// </summary>
        /// <value>The valid file extensions for this path.</value>
        public IEnumerable<FileExtensions>? ValidFileExtensions { get; }

        /// <summary>
        /// Gets a value indicating whether the path has errors.
        /// </summary>
        public bool HasErrors => _error != null;
        /// <summary>
        /// Gets a value indicating whether this is the default path.
        /// </summary>
        public bool IsDefault { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the path should be modified.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;

                    // Reapply the path so validation reflects the new state.
                    if (!IsDefault)
                    {
                        // Going through the setter clears the error when disabled, or revalidates
                        // when enabled.
                        Value = _path;
                    }
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the path is missing.
        /// </summary>
        public bool IsMissing
        {
            get => _pathIsMissing;
            private set
            {
                if (_pathIsMissing != value)
                {
                    _pathIsMissing = value;
                    OnPropertyChanged(nameof(IsMissing));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the path points to a network location.
        /// </summary>
        public bool IsNetworkPath
        {
            get => _pathIsNetworkPath;
            private set
            {
                if (_pathIsNetworkPath != value)
                {
                    _pathIsNetworkPath = value;
                    OnPropertyChanged(nameof(IsNetworkPath));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the path supports default path.
        /// </summary>
        public bool SupportsDefault { get; }

        /// <summary>
        /// Gets the use default path command.
        /// </summary>
        /// <value>The use default path command.</value>
        public ICommand? UseDefaultCommand { get; }

        /// <summary>
        /// Gets or sets the value of the path.
        /// </summary>
        public string Value
        {
            get => _path;
            set
            {
                if (!IsEnabled)
                {
                    // Clear error
                    ValidationError = null;
                    _valueWasDisabled = true;
                }
                else
                {
                    // When the field is re-enabled with an unchanged value, the inequality check
                    // below skips validation, so the helper revalidates here.
                    HandleIfWasDisabled(value);
                }

                if (_path != value)
                {
                    // Validation must run before _path is assigned. CheckIfNetworkPath compares
                    // the new root with the root of the previous _path and reuses the cached
                    // network flag when they match.
                    ValidatePathAndCheckNetworkPath(value);

                    // Any change of value, even to one that fails validation, leaves default mode.
                    _path = value;
                    IsDefault = false;
                    OnPropertyChanged(nameof(Value));
                    OnValueChanged();
                }
            }
        }

        private void HandleIfWasDisabled(string value)
        {
            if (_valueWasDisabled)
            {
                _valueWasDisabled = false;
                // A different value will be validated by the setter anyway, so this only handles
                // the unchanged case.
                if (_path == value)
                {
                    // Re-enabling should check for errors and network path for downstream UI updates.
                    // The network flag was not updated while disabled, so _path is cleared for the
                    // check and its root is not compared with itself.
                    _path = null;
                    ValidatePathAndCheckNetworkPath(value);
                    _path = value;
                }
            }
        }

        private void ValidatePathAndCheckNetworkPath(string value)
        {
            if (IsEnabled)
            {
                // Network paths are not treated as errors here. They are reported through
                // IsNetworkPath so the path can still be accepted.
                ValidationError = ValidatePath(value, checkForNetwork: false);
                // Short-circuiting on HasErrors matters: CheckIfNetworkPath throws for unrooted
                // paths, and an unrooted path always produces an error first.
                IsNetworkPath = !HasErrors && CheckIfNetworkPath(value);
            }
        }

        /// <summary>
        /// Gets the validation error message.
        /// </summary>
        public string ValidationError
        {
            get => _error;
            private set
            {
                if (_error != value)
                {
                    _error = value;
                    // Errors are always reported against Value, which matches the only property
                    // GetErrors answers for.
                    OnErrorsChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Gets a collection of strings containing the validation errors associated with the specified property.
        /// </summary>
        /// <param name="propertyName">The name of the property to retrieve validation errors for; or null or Empty, to retrieve entity-level validation errors.</param>
        /// <returns>A collection of strings.</returns>
        public IEnumerable GetErrors(string propertyName)
        {
            // Entity-level requests with a null or empty name return nothing.
            if (HasErrors && propertyName == nameof(Value))
            {
                yield return _error;
            }
        }

        /// <summary>
        /// Loads the given path into the view model.
        /// </summary>
        /// <param name="value">The value of the new path.</param>
        /// <param name="isDefault">An indication of whether the path is the default path.</param>
        public void LoadPath(string value, bool isDefault)
        {
            if (isDefault)
            {
                if (!SupportsDefault)
                {
                    throw new NotSupportedException("Default path is not supported");
                }

                UseDefault();
            }
            else
            {
                // Nulling _path makes the setter see a change even when the same value is
                // reloaded, so validation and change events always fire. It also prevents the
                // network flag from being reused for a matching root.
                _path = null;
                // The old error is dropped and ErrorsChanged raised. The setter then raises it
                // again if the new value has an error.
                ValidationError = null;
                Value = value;
            }
        }

        /// <summary>
        /// Clears the path in preparation for the user providing a new one.
        /// </summary>
        public void BeginEdit()
        {
            if (IsDefault)
            {
                // Only the displayed text is cleared. IsDefault stays true until the user actually
                // sets a value.
                _path = string.Empty;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Sees if the new path exists and if it indicates a file or directory as specified.  If so, no error.
        /// Otherwise, mark that path as missing so that a future save by the user will create it.
        /// </summary>
        public void EndEdit()
        {
            if (IsDefault)
            {
                // If no value was entered, the placeholder is restored and nothing is checked on
                // disk.
                _path = LocalizedStrings.UsingDefaultLocation;
                OnPropertyChanged(nameof(Value));
            }
            else
            {
                bool pathIsMissing = false;
                // If we already indicated that the path itself has problems, don't bother adding another error
                if (!HasErrors)
                {
                    if (IsDirectory)
                    {
                        if (!Directory.Exists(_path))
                        {
                            if (File.Exists(_path))
                            {
                                ValidationError = LocalizedStrings.PathMustBeDirectoryError;
                            }
                            else
                            {
                                pathIsMissing = true;
                            }
                        }
                    }
                    else if (!File.Exists(_path))
                    {
                        if (Directory.Exists(_path))
                        {
                            ValidationError = LocalizedStrings.PathMustBeFileError;
                        }
                        else
                        {
                            pathIsMissing = true;
                        }
                    }
                }
                // Any branch that did not detect a missing path resets the flag. This includes an
                // existing path or a path that already has an error.
                IsMissing = pathIsMissing;
            }
        }

        /// <summary>
        /// Validates the a path for errors.
        /// </summary>
        /// <param name="path">The path to validate.</param>
        /// <returns>What is wrong with the path, if anything.  Returns null if there are no errors, indicating that the path is valid.</returns>
        public string ValidatePath(string path)
        {
            // This public overload also checks the network, so a network path comes back as a
            // warning message rather than null.
            return ValidatePath(path, true);
        }

        private bool CheckIfNetworkPath(string? path)
        {
            // Empty paths, which can be valid for optional fields, are never network paths.
            if (string.IsNullOrEmpty(path)) {
                return false;
            }

            if (!Path.IsPathRooted(path)) {
                throw new ArgumentException("Path is not rooted", nameof(path));
            }

            // check path root vs current path VM's root, if they're
            // the same don't check anymore
            var pathRoot = Path.GetPathRoot(path);
            if (_path != null)
            {
                try {
                    var existingPathRoot = Path.GetPathRoot(_path);
                    // For example, changing C:\a to C:\b keeps the previous flag and skips the
                    // drive query.
                    if (pathRoot == existingPathRoot) {
                        return _pathIsNetworkPath;
                    }
                }
                catch (ArgumentException) { /* Defensive to make sure comparison of root and path does not fail */ }
            } 

            // check if path is like \\serverName\shareName\pathToFile
            Uri? uri;
            // This catches UNC paths such as \\server\share\file, whose root is not a drive
            // letter.
            if (Uri.TryCreate(path, UriKind.Absolute, out uri)
                && uri.IsUnc)
            {
                return true;
            }

            // check if path root is UNC network drive
            var driveToCheck = new DriveInfo(pathRoot);
            return driveToCheck.DriveType == DriveType.Network;
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private string? ValidatePath(string? path, bool checkForNetwork)
        {
            // Whitespace-only input counts as empty, so for optional fields it is accepted as "no
            // path".
            if (string.IsNullOrWhiteSpace(path))
            {
                if (_isOptional)
                {
                    return null;
                }

                return string.Format(LocalizedStrings.FieldIsRequiredError, _pathName);
            }
            try
            {
                // IsPathRooted throws ArgumentException on illegal path characters in this
                // framework. That is reported as an invalid path instead of propagating.
                // A path rooted only by a leading backslash, such as \data, names no drive.
                if (!Path.IsPathRooted(path) || Path.GetPathRoot(path) == @"\")
                {
                    return LocalizedStrings.MustBeAbsolutePathError;
                }
            }
            catch (ArgumentException)
            {
                return LocalizedStrings.InvalidPathError;
            }

            // The network check only runs after the path is known to be rooted, because
            // CheckIfNetworkPath throws otherwise.
            if (checkForNetwork)
            {
                if (CheckIfNetworkPath(path))
                {
                    return string.Format(LocalizedStrings.NetworkPathWarning, _serviceName);
                }
            }

            return null;
        }

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        private void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UseDefault()
        {
            // The placeholder is written straight to _path, bypassing the setter so it is not
            // validated and IsDefault is not cleared.
            _path = LocalizedStrings.UsingDefaultLocation;
            IsDefault = true;
            IsMissing = false;
            IsNetworkPath = false;
            OnPropertyChanged(nameof(Value));
            OnValueChanged();
            // This is cleared last, after the value events, so any previous error on a custom path
            // does not remain attached to the placeholder.
            ValidationError = null; // Can't have an error saying that <<Using default location>> is not valid or a network path
        }
    }
}
