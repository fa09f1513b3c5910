/*
 * Wraps the shell's COM file-open dialog so a caller can pick either a file or a folder. The
 * constructor creates the COM object, and the Title and FileExtensionFilter setters push their
 * values into it before it is shown. ShowDialog sets options, hooks a FileDialogEvents listener
 * when SelectingPath has subscribers, shows the modal dialog and stores the chosen path in
 * SelectedPath. Through that listener, handlers can reject a confirmed path, which keeps the
 * dialog open. Dispose releases the COM object, after which the setters and ShowDialog throw
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Provides a way to show dialogs for selecting a path on the local machine. Compared to using the .NET framework classes, this implementation has the
    /// benefit of showing the updated Windows 10 file/folder dialog.
    /// </summary>
    public sealed class PathBrowseDialog : IDisposable
    {
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:Field names should not contain underscore", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");

        /// <summary>
        /// Show returns this HRESULT when the dialog is dismissed without a choice, and ShowDialog
        /// maps it to false instead of throwing.
        /// </summary>
        private const int ErrorCanceledAsHR = unchecked((int)0x800704C7);

        /// <summary>
        /// Returned by the event callbacks that this class does not act on.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:Field names should not contain underscore", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// Returned from OnFileOk to let the dialog close with the chosen path.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:Field names should not contain underscore", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private const int S_OK = 0x00000000;

        /// <summary>
        /// Returned from OnFileOk when a handler rejects the path, so the dialog stays open and the
        /// user can pick again.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:Field names should not contain underscore", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private const int S_FALSE = 0x00000001;

        /// <summary>
        /// Set once by Dispose and checked by the setters and by ShowDialog.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Fixed at construction; it decides whether ShowDialog adds the folder-picking flag.
        /// </summary>
        private bool _isDirectory;
        /// <summary>
        /// Caches of the values last pushed into the dialog. The setters compare against them by
        /// reference to skip redundant native calls.
        /// </summary>
        private string _title;
        private IEnumerable<FileExtensions> _fileExtensions;
        /// <summary>
        /// Owned COM object, released only by Dispose. FileDialogEvents registers on it through the
        /// owner.
        /// </summary>
        private readonly IFileDialog _dialog;

        /// <summary>
        /// Initializes a new instance of the <see cref="PathBrowseDialog"/> class.
        /// </summary>
        /// <param name="isDirectory">Indicates if the dialog should be for selecting directories instead of files.</param>
        public PathBrowseDialog(bool isDirectory)
        {
            _isDirectory = isDirectory;
            // Creates the shell dialog from its class ID. The instance is then cast to the
            // IFileDialog declaration below.
            var type = Marshal.GetTypeFromCLSID(CLSID_FileOpenDialog);
            _dialog = (IFileDialog)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Raised when the path is being selected. Attach to this event to be able to 
        /// prevent the dialog from closing if a path is invalid for your scenario.
        /// </summary>
        public event EventHandler<SelectingPathEventArgs> SelectingPath;

        /// <summary>
        /// Gets the selected path after the dialog is closed.
        /// </summary>
        public string SelectedPath { get; private set; }

        /// <summary>
        /// Gets or sets the dialog title.
        /// </summary>
        public string Title
        {
            get => _title;

            set
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().FullName);

                // SetTitle runs only for a changed value and before the cache is updated. If the
                // native call fails and throws, Title keeps reporting the previous value.
                if (_title != value)
                {
                    _dialog.SetTitle(value);
                    _title = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the file extension filter available for the dialog.
        /// </summary>
        public IEnumerable<FileExtensions> FileExtensionFilter
        {
            get => _fileExtensions;

            set
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().FullName);

                // The comparison is by reference. Assigning the same collection instance again
                // does nothing even if its contents changed, while a new instance with equal
                // contents is pushed again.
                if (_fileExtensions != value)
                {
                    // Null clears the filter by passing a count of zero. Otherwise each entry
                    // becomes one native filter spec: two FileExtensions give a count of 2 and a
                    // two-element array.
                    var fileTypes = value == null
                        ? Array.Empty<COMDLG_FILTERSPEC>()
                        : value.Select(FileExtensionConverter).ToArray();
                    _dialog.SetFileTypes((uint)fileTypes.Length, fileTypes);
                    _fileExtensions = value;
                }
            }
        }

        /// <summary>
        /// Shows the browse dialog.
        /// </summary>
        /// <param name="owner">The handle of the window that owns the dialog.</param>
        /// <returns>True if the user successfully selected a path, otherwise false.</returns>
        public bool ShowDialog(IntPtr owner)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            // New flags are ORed into the dialog's current options, so they add to whatever is
            // already set and stay set after the call.
            _dialog.GetOptions(out var options);
            // FORCEFILESYSTEM restricts choices to file-system items, which matches the
            // FILESYSPATH name that GetResultPath requests.
            options |= FILEOPENDIALOGOPTIONS.FORCEFILESYSTEM | FILEOPENDIALOGOPTIONS.DONTADDTORECENT;

            if (_isDirectory)
                options |= FILEOPENDIALOGOPTIONS.PICKFOLDERS;

            _dialog.SetOptions(options);

            // The listener is created only if SelectingPath has subscribers at this point. Without
            // it, no path check happens while the dialog is open.
            FileDialogEvents events = null;
            if (SelectingPath != null)
                events = new FileDialogEvents(this);

            try
            {
                // Show blocks until the dialog closes. Because it preserves its HRESULT,
                // cancellation arrives as a return value rather than an exception.
                var error = _dialog.Show(owner);
                if (error == ErrorCanceledAsHR)
                    return false;

                // Any other failure HRESULT becomes an exception, and S_OK passes through.
                Marshal.ThrowExceptionForHR(error);
                // With a listener, the path already read and approved in OnFileOk is used. Without
                // one, or if that Result is null, the path is read from the dialog now.
                SelectedPath = events?.Result ?? GetResultPath();
                return true;
            }
            finally
            {
                // The registration made in the FileDialogEvents constructor is undone whether Show
                // succeeded, was canceled or threw.
                events?.Dispose();
            }
        }

        /// <summary>
        /// Releases the dialog object.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return without doing anything.
            if (_disposed)
                return;

            // SelectedPath stays readable after disposal; only the dialog object is released.
            Marshal.ReleaseComObject(_dialog);
            _disposed = true;
        }

        /// <summary>
        /// Maps Label to the display-name field and Extensions to the pattern field of the native
        /// filter spec.
        /// </summary>
        private COMDLG_FILTERSPEC FileExtensionConverter(FileExtensions extensions)
        {
            return new COMDLG_FILTERSPEC()
            {
                PszName = extensions.Label,
                PszSpec = extensions.Extensions
            };
        }

        /// <summary>
        /// Reads the dialog's current result item and asks it for its file-system path. The item's
        /// wrapper is released in finally even if GetDisplayName throws. Called from ShowDialog
        /// after the dialog closes, and from OnFileOk while it is still open.
        /// </summary>
        private string GetResultPath()
        {
            _dialog.GetResult(out var item);
            try
            {
                item.GetDisplayName(SIGDN.FILESYSPATH, out var path);
                return path;
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// A single args instance is passed to every handler, so the Cancel value left after all
        /// handlers have run decides the outcome. True means the path is rejected.
        /// </summary>
        private bool OnSelectingPath(string path)
        {
            var eventArgs = new SelectingPathEventArgs(path);
            SelectingPath?.Invoke(this, eventArgs);
            return eventArgs.Cancel;
        }

        /// <summary>
        /// Managed mirror of the native filter spec: two wide-string pointers in declaration order,
        /// marshalled when passed to SetFileTypes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
        private struct COMDLG_FILTERSPEC
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string PszName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string PszSpec;
        }

        /// <summary>
        /// Mirrors the native option flags. ShowDialog sets only FORCEFILESYSTEM, DONTADDTORECENT
        /// and PICKFOLDERS.
        /// </summary>
        [Flags]
        private enum FILEOPENDIALOGOPTIONS : uint
        {
            OVERWRITEPROMPT = 0x00000002,
            STRICTFILETYPES = 0x00000004,
            NOCHANGEDIR = 0x00000008,
            PICKFOLDERS = 0x00000020,
            FORCEFILESYSTEM = 0x00000040,
            ALLNONSTORAGEITEMS = 0x00000080,
            NOVALIDATE = 0x00000100,
            ALLOWMULTISELECT = 0x00000200,
            PATHMUSTEXIST = 0x00000800,
            FILEMUSTEXIST = 0x00001000,
            CREATEPROMPT = 0x00002000,
            SHAREAWARE = 0x00004000,
            NOREADONLYRETURN = 0x00008000,
            NOTESTFILECREATE = 0x00010000,
            HIDEMRUPLACES = 0x00020000,
            HIDEPINNEDPLACES = 0x00040000,
            NODEREFERENCELINKS = 0x00100000,
            DONTADDTORECENT = 0x02000000,
            FORCESHOWHIDDEN = 0x10000000,
            DEFAULTNOMINIMODE = 0x20000000,
            FORCEPREVIEWPANEON = 0x40000000,
            SUPPORTSTREAMABLEITEMS = 0x80000000
        }

        /// <summary>
        /// Methods follow the native vtable order, so inserting, removing or reordering entries
        /// would send calls to the wrong slot. Show and Unadvise return raw HRESULTs, and the other
        /// methods throw on a failure HRESULT.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            // Shows the dialog (dialog is modal).
            [PreserveSig]
            int Show(IntPtr hwndOwner);

            // Sets file types
            int SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);

            // Index of file type
            int SetFileTypeIndex(uint iFileType);

            // Gets the index of the file type
            int GetFileTypeIndex(out uint piFileType);

            // Advise
            int Advise(IFileDialogEvents pfde, out uint pdwCookie);

            // Releases hooking
            [PreserveSig]
            int Unadvise(uint dwCookie);

            // Sets flags
            int SetOptions(FILEOPENDIALOGOPTIONS fos);

            // Gets flags
            int GetOptions(out FILEOPENDIALOGOPTIONS pfos);

            // Sets the default folder
            int SetDefaultFolder(IntPtr psi);

            // Sets the folder for opening item
            int SetFolder(IntPtr psi);

            // Gets the folder used for opening selection
            int GetFolder(out IntPtr ppsi);

            // Current item to use for method calls
            int GetCurrentSelection(out IntPtr ppsi);

            // File name to use for return
            int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);

            // File name returned
            int GetFileName(out IntPtr pszName);

            // Title
            int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);

            // label on dialog
            int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);

            // File name label
            int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

            // Returns the result
            int GetResult(out IShellItem ppsi);

            // Adds a place to the list of places
            int AddPlace(IntPtr psi, uint fdap);

            // Sets the extension to use
            int SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);

            // Shows that the dialog is closed
            int Close(int hr);

            // Sets client guid
            int SetClientGuid(IntPtr guid);

            // Clear client data
            int ClearClientData();

            // Filter object
            int SetFilter(IntPtr pFilter);
        }

        /// <summary>
        /// Implemented by FileDialogEvents. Every member preserves its signature, so the HRESULT it
        /// returns reaches the dialog unchanged. Member order must match the native vtable.
        /// </summary>
        [ComImport]
        [Guid("973510db-7d7f-452b-8975-74a85828d354")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialogEvents
        {
            [PreserveSig]
            int OnFileOk(IFileDialog pfd);

            [PreserveSig]
            int OnFolderChanging(IFileDialog pfd, IShellItem psiFolder);

            [PreserveSig]
            int OnFolderChange(IFileDialog pfd);

            [PreserveSig]
            int OnSelectionChange(IFileDialog pfd);

            [PreserveSig]
            int OnShareViolation(IFileDialog pfd, IShellItem psi, IntPtr pResponse);

            [PreserveSig]
            int OnTypeChange(IFileDialog pfd);

            [PreserveSig]
            int OnOverwrite(IFileDialog pfd, IShellItem psi, IntPtr pResponse);
        }

        /// <summary>
        /// Only GetDisplayName is called here; the other members keep the vtable slots aligned.
        /// </summary>
        [ComImport]
        [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            int BindToHandler(IntPtr pbc, IntPtr bhid, IntPtr riid, out IntPtr ppv);
            int GetParent(out IShellItem ppsi);
            int GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            int GetAttributes(uint sfgaoMask, out IntPtr psfgaoAttribs);
            int Compare(ref IShellItem psi, uint hint, out int piOrder);
        }

        /// <summary>
        /// Only FILESYSPATH is used, and only by GetResultPath.
        /// </summary>
        private enum SIGDN : int
        {
            NORMALDISPLAY = 0,
            PARENTRELATIVEPARSING = unchecked((int)0x80018001),
            DESKTOPABSOLUTEPARSING = unchecked((int)0x80028000),
            PARENTRELATIVEEDITING = unchecked((int)0x80031001),
            DESKTOPABSOLUTEEDITING = unchecked((int)0x8004C000),
            FILESYSPATH = unchecked((int)0x80058000),
            URL = unchecked((int)0x80068000),
            PARENTRELATIVEFORADDRESSBAR = unchecked((int)0x8007C001),
            PARENTRELATIVE = unchecked((int)0x80080001),
            PARENTRELATIVEFORUI = unchecked((int)0x80094001)
        }

        /// <summary>
        /// Listens to the events of the owner's <see cref="IFileDialog"/> so that
        /// the selected path can be checked before the dialog closes.
        /// </summary>
        private class FileDialogEvents : IFileDialogEvents, IDisposable
        {
            /// <summary>
            /// Cookie returned by Advise in the constructor, which Dispose passes to Unadvise to
            /// end the registration.
            /// </summary>
            private readonly uint _cookie;
            private readonly PathBrowseDialog _owner;
            private bool _disposed;

            public FileDialogEvents(PathBrowseDialog owner)
            {
                _owner = owner;
                // Registration happens at construction, so the listener is live as soon as
                // ShowDialog creates it, before Show is called.
                _owner._dialog.Advise(this, out _cookie);
            }

            public string Result { get; private set; }

            /// <summary>
            /// Runs when the user confirms a choice. It reads the path and lets SelectingPath
            /// handlers veto it. It returns S_FALSE on a veto to keep the dialog open, or S_OK to
            /// let it close, leaving Result as the approved path or null.
            /// </summary>
            public int OnFileOk(IFileDialog pfd)
            {
                try
                {
                    Result = _owner.GetResultPath();
                    try
                    {
                        if (_owner.OnSelectingPath(Result))
                        {
                            Result = null;
                            return S_FALSE;
                        }
                    }
                    catch
                    {
                        // Clears Result so that a path whose handler threw is not kept before the
                        // exception propagates.
                        Result = null;
                        throw;
                    }
                    return S_OK;
                }
                finally
                {
                    // The wrapper for the dialog argument is released on every exit path,
                    // including the veto and the exception.
                    Marshal.ReleaseComObject(pfd);
                }
            }
            /// <summary>
            /// This callback and the ones below only release their interface arguments and report
            /// E_NOTIMPL, so the dialog treats these events as unhandled by this listener.
            /// </summary>
            public int OnFolderChanging(IFileDialog pfd, IShellItem psiFolder)
            {
                Marshal.ReleaseComObject(pfd);
                Marshal.ReleaseComObject(psiFolder);
                return E_NOTIMPL;
            }
            public int OnFolderChange(IFileDialog pfd)
            {
                Marshal.ReleaseComObject(pfd);
                return E_NOTIMPL;
            }
            public int OnSelectionChange(IFileDialog pfd)
            {
                Marshal.ReleaseComObject(pfd);
                return E_NOTIMPL;
            }
            public int OnShareViolation(IFileDialog pfd, IShellItem psi, IntPtr pResponse)
            {
                Marshal.ReleaseComObject(pfd);
                Marshal.ReleaseComObject(psi);
                return E_NOTIMPL;
            }

            public int OnTypeChange(IFileDialog pfd)
            {
                Marshal.ReleaseComObject(pfd);
                return E_NOTIMPL;
            }

            public int OnOverwrite(IFileDialog pfd, IShellItem psi, IntPtr pResponse)
            {
                Marshal.ReleaseComObject(pfd);
                Marshal.ReleaseComObject(psi);
                return E_NOTIMPL;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Unadvise is called only once; later calls do nothing.
                if (!_disposed)
                {
                    _owner._dialog.Unadvise(_cookie);
                    _disposed = true;
                }
            }
        }
    }
}
