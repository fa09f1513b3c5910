/*
 * Wraps the Windows directory object picker COM dialog so a caller can let a user choose users,
 * groups or service accounts and get back each choice's name, class and string SID. The
 * constructor creates the COM object. SetModes turns each ObjectPickerMode into one scope record,
 * marks the first as the starting scope, and passes the records to Initialize together with a
 * request for the single objectSid attribute. ShowDialog then shows the dialog and pulls the
 * selection list out of the returned data object as a locked global memory block.
 * DSSelectionListToArray walks the list's header and the packed records that follow it, and
 * Dispose releases the COM object, after which ShowDialog throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// This is a wrapper around the Active Directory Object Picker UI.
    /// </summary>
    internal sealed class ObjectPickerDialog : IDisposable
    {
        #region P/Invoke

        /// <summary>
        /// Class ID handed to Marshal.GetTypeFromCLSID in the constructor to create the picker's
        /// COM object.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:Field names should not contain underscore", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static readonly Guid CLSID_DsObjectPicker = new Guid(0x17D6CCD8, 0x3B7B, 0x11D2, 0xB9, 0xE0, 0x00, 0xC0, 0x4F, 0xD8, 0xDB, 0xF7);

        /// <summary>
        /// ShowDialog registers this name as a clipboard format and asks the returned data object
        /// for the selection list under the resulting format ID; RegisterClipboardFormat gives the
        /// same ID for the same name on every call.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:Field names should not contain underscore", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static readonly string CFSTR_DSOP_DS_SELECTION_LIST = "CFSTR_DSOP_DS_SELECTION_LIST";

        /// <summary>
        /// The interface ID lets the cast in the constructor query the created object for this
        /// interface, and the two methods must stay in this order because COM calls reach them by
        /// vtable slot position, not by name.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7")]
        private interface IDsObjectPicker
        {
            /// <summary>
            /// PreserveSig keeps the HRESULT as the return value instead of turning failures into
            /// exceptions; the callers pass it to Marshal.ThrowExceptionForHR, which throws only
            /// for failure codes.
            /// </summary>
            [PreserveSig]
            int Initialize(ref DSOP_INIT_INFO pInitInfo);

            /// <summary>
            /// Shows the modal dialog under hwndParent and hands back the selections as a data
            /// object; ShowDialog treats a null data object with a success code as nothing picked.
            /// </summary>
            [PreserveSig]
            int InvokeDialog(
                IntPtr hwndParent,
                out NativeMethods.IDataObject ppdoSelections);
        }

        /// <summary>
        /// ScopesToScopeType ORs together only TARGET_COMPUTER, UPLEVEL_JOINED_DOMAIN,
        /// ENTERPRISE_DOMAIN, GLOBAL_CATALOG and EXTERNAL_UPLEVEL_DOMAIN from these bits.
        /// </summary>
        [Flags]
        private enum DSOP_SCOPE_TYPE : uint
        {
            TARGET_COMPUTER = 0x00000001,
            UPLEVEL_JOINED_DOMAIN = 0x00000002,
            DOWNLEVEL_JOINED_DOMAIN = 0x00000004,
            ENTERPRISE_DOMAIN = 0x00000008,
            GLOBAL_CATALOG = 0x00000010,
            EXTERNAL_UPLEVEL_DOMAIN = 0x00000020,
            EXTERNAL_DOWNLEVEL_DOMAIN = 0x00000040,
            WORKGROUP = 0x00000080,
            USER_ENTERED_UPLEVEL_SCOPE = 0x00000100,
            USER_ENTERED_DOWNLEVEL_SCOPE = 0x00000200,
        }

        /// <summary>
        /// PopulateScopeItems sets the DEFAULT_FILTER bits for the item kinds it enables, and
        /// SetModes adds STARTING_SCOPE to the first scope only.
        /// </summary>
        [Flags]
        private enum DSOP_SCOPE_FLAG : uint
        {
            STARTING_SCOPE = 0x00000001,
            WANT_PROVIDER_WINNT = 0x00000002,
            WANT_PROVIDER_LDAP = 0x00000004,
            WANT_PROVIDER_GC = 0x00000008,
            WANT_SID_PATH = 0x00000010,
            WANT_DOWNLEVEL_BUILTIN_PATH = 0x00000020,
            DEFAULT_FILTER_USERS = 0x00000040,
            DEFAULT_FILTER_GROUPS = 0x00000080,
            DEFAULT_FILTER_COMPUTERS = 0x00000100,
            DEFAULT_FILTER_CONTACTS = 0x00000200,
            DEFAULT_FILTER_SERVICE_ACCOUNTS = 0x00000400,
            DEFAULT_FILTER_PASSWORDSETTINGS_OBJECTS = 0x00000800
        }

        /// <summary>
        /// Up-level object filters, written into flBothModes of a scope's filter flags.
        /// </summary>
        [Flags]
        private enum DSOP_FILTER : uint
        {
            INCLUDE_ADVANCED_VIEW = 0x00000001,
            USERS = 0x00000002,
            BUILTIN_GROUPS = 0x00000004,
            WELL_KNOWN_PRINCIPALS = 0x00000008,
            UNIVERSAL_GROUPS_DL = 0x00000010,
            UNIVERSAL_GROUPS_SE = 0x00000020,
            GLOBAL_GROUPS_DL = 0x00000040,
            GLOBAL_GROUPS_SE = 0x00000080,
            DOMAIN_LOCAL_GROUPS_DL = 0x00000100,
            DOMAIN_LOCAL_GROUPS_SE = 0x00000200,
            CONTACTS = 0x00000400,
            COMPUTERS = 0x00000800,
            SERVICE_ACCOUNTS = 0x00001000,
            PASSWORDSETTINGS_OBJECTS = 0x00002000,
        }

        /// <summary>
        /// Every member ORs the same top bit with one distinct low bit, so combining members with
        /// |= keeps the top bit and collects the low bits, e.g. USERS | LOCAL_GROUPS gives
        /// 0x80000003.
        /// </summary>
        [Flags]
        private enum DSOP_DOWNLEVEL_FILTER : uint
        {
            USERS = 0x80000000 | 0x00000001,
            LOCAL_GROUPS = 0x80000000 | 0x00000002,
            GLOBAL_GROUPS = 0x80000000 | 0x00000004,
            COMPUTERS = 0x80000000 | 0x00000008,
            WORLD = 0x80000000 | 0x00000010,
            AUTHENTICATED_USER = 0x80000000 | 0x00000020,
            ANONYMOUS = 0x80000000 | 0x00000040,
            BATCH = 0x80000000 | 0x00000080,
            CREATOR_OWNER = 0x80000000 | 0x00000100,
            CREATOR_GROUP = 0x80000000 | 0x00000200,
            DIALUP = 0x80000000 | 0x00000400,
            INTERACTIVE = 0x80000000 | 0x00000800,
            NETWORK = 0x80000000 | 0x00001000,
            SERVICE = 0x80000000 | 0x00002000,
            SYSTEM = 0x80000000 | 0x00004000,
            EXCLUDE_BUILTIN_GROUPS = 0x80000000 | 0x00008000,
            TERMINAL_SERVER = 0x80000000 | 0x00010000,
            ALL_WELLKNOWN_SIDS = 0x80000000 | 0x00020000,
            LOCAL_SERVICE = 0x80000000 | 0x00040000,
            NETWORK_SERVICE = 0x80000000 | 0x00080000,
            REMOTE_LOGON = 0x80000000 | 0x00100000,
            INTERNET_USER = 0x80000000 | 0x00200000,
            OWNER_RIGHTS = 0x80000000 | 0x00400000,
            SERVICES = 0x80000000 | 0x00800000,
            LOCAL_LOGON = 0x80000000 | 0x01000000,
            THIS_ORG_CERT = 0x80000000 | 0x02000000,
            IIS_APP_POOL = 0x80000000 | 0x04000000,
            ALL_APP_PACKAGES = 0x80000000 | 0x08000000,
            LOCAL_ACCOUNTS = 0x80000000 | 0x10000000
        }

        /// <summary>
        /// SetModes sets only MULTISELECT, and only when the caller asks for multiple selection.
        /// </summary>
        [Flags]
        private enum DSOP_FLAG : uint
        {
            MULTISELECT = 0x00000001,
            SKIP_TARGET_COMPUTER_DC_CHECK = 0x00000002
        }

        /// <summary>
        /// Field order and types follow the native structure passed to Initialize; cbSize comes
        /// from Marshal.SizeOf, and the two handle fields carry the native scope array and
        /// attribute-name array whose element counts go in cDsScopeInfos and cAttributesToFetch.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private struct DSOP_INIT_INFO
        {
            public uint cbSize;
            public string pwzTargetComputer;
            public uint cDsScopeInfos;
            public SafeScopeArrayHandle aDsScopeInfos;
            public DSOP_FLAG flOptions;
            public uint cAttributesToFetch;
            public SafeStringArrayHandle apwzAttributeNames;
        }

        /// <summary>
        /// flType picks where to search, flScope holds scope options and FilterFlags the object
        /// kinds offered; the nested filter structs are sequential, so their fields sit inline in
        /// the order shown.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private struct DSOP_SCOPE_INIT_INFO
        {
            public uint cbSize;
            public DSOP_SCOPE_TYPE flType;
            public DSOP_SCOPE_FLAG flScope;
            public DSOP_FILTER_FLAGS FilterFlags;
            public string pwzDcName;
            public string pwzADsPath;
            public int hr;
        }

        /// <summary>
        /// AllocateHandle creates a handle and hands the collection to the inherited Allocate, so
        /// the caller owns the result and must dispose it, as SetModes does with using.
        /// </summary>
        private class SafeScopeArrayHandle : SafeStructArrayHandle<DSOP_SCOPE_INIT_INFO>
        {
            public static SafeScopeArrayHandle AllocateHandle(ICollection<DSOP_SCOPE_INIT_INFO> scopes)
            {
                var handle = new SafeScopeArrayHandle();
                handle.Allocate(scopes);
                return handle;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DSOP_FILTER_FLAGS
        {
            public DSOP_UPLEVEL_FILTER_FLAGS Uplevel;
            [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
            public DSOP_DOWNLEVEL_FILTER flDownlevel;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DSOP_UPLEVEL_FILTER_FLAGS
        {
            [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
            public DSOP_FILTER flBothModes;
            [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
            public DSOP_FILTER flMixedModeOnly;
            [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
            public DSOP_FILTER flNativeModeOnly;
        }

        /// <summary>
        /// Only the fixed counts at the start of the returned list; the DS_SELECTION records follow
        /// directly in the same memory block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private struct DS_SELECTION_LIST_Header
        {
            public uint cItems;
            public uint cFetchedAttributes;
        }

        /// <summary>
        /// When PtrToStructure reads a record, each string pointer becomes a managed string, so
        /// those values outlive the global memory ShowDialog releases; pvarFetchedAttributes still
        /// points into that memory and is read before release.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:Accessible fields should begin with upper-case letter", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private struct DS_SELECTION
        {
            public string pwzName;
            public string pwzADsPath;
            public string pwzClass;
            public string pwzUPN;
            public IntPtr pvarFetchedAttributes;
            public uint flScopeType;
        }
        #endregion

        /// <summary>
        /// Set once by Dispose; ShowDialog checks it before touching the COM object.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Created in the constructor, configured by SetModes and released in Dispose.
        /// </summary>
        private IDsObjectPicker _picker;

        /// <summary>
        /// The one attribute requested for each selection; DSSelectionListToArray converts its
        /// value to a string SID.
        /// </summary>
        private const string SidAttributeName = "objectSid";

        /// <summary>
        /// A class that cannot be created, or an object that lacks the interface, surfaces here as
        /// an exception.
        /// </summary>
        public ObjectPickerDialog()
        {
            Type oPickerType = Marshal.GetTypeFromCLSID(CLSID_DsObjectPicker);
            _picker = (IDsObjectPicker)Activator.CreateInstance(oPickerType);
        }

        /// <summary>
        /// Must run before ShowDialog, since the dialog is shown with whatever Initialize last
        /// received. Each mode becomes one scope record; e.g. modes (Local, Users) then (Domain,
        /// Users|Groups) give a first scope with flType 0x1 and flScope 0x41 (DEFAULT_FILTER_USERS
        /// plus STARTING_SCOPE) and a second with flType 0x18 and flScope 0xC0.
        /// </summary>
        public void SetModes(bool multiSelect, params ObjectPickerMode[] modes)
        {
            if (modes == null)
            {
                throw new ArgumentNullException("modes");
            }

            if (modes.Length == 0)
            {
                throw new ArgumentException("Must specify at least one mode", "modes");
            }

            var scopes = new List<DSOP_SCOPE_INIT_INFO>(modes.Length);
            foreach (var mode in modes)
            {
                DSOP_SCOPE_INIT_INFO scope = default(DSOP_SCOPE_INIT_INFO);
                // cbSize carries the marshaled size of the record, which is what the native
                // structure expects rather than any managed size.
                scope.cbSize = (uint)Marshal.SizeOf(scope);
                scope.flType = ScopesToScopeType(mode.Scopes);
                // PopulateScopeItems runs before STARTING_SCOPE is added, so its non-zero check
                // sees only item flags and a mode without a usable item throws instead of passing
                // with just the starting-scope bit.
                PopulateScopeItems(mode.Items, ref scope);

                if (scopes.Count == 0)
                {
                    // First scope in the list is used as the default.
                    // "STARTING_SCOPE" should be set on default scope.
                    scope.flScope |= DSOP_SCOPE_FLAG.STARTING_SCOPE;
                }

                scopes.Add(scope);
            }

            var initInfo = default(DSOP_INIT_INFO);
            initInfo.cbSize = (uint)Marshal.SizeOf(initInfo);
            initInfo.cDsScopeInfos = (uint)scopes.Count;
            // Matches the one-element attribute-name array below; DSSelectionListToArray rejects
            // results with more than one fetched attribute.
            initInfo.cAttributesToFetch = 1;

            if (multiSelect)
            {
                initInfo.flOptions = DSOP_FLAG.MULTISELECT;
            }

            // Both native arrays are needed only for the Initialize call, so they are disposed as
            // soon as it returns, and also when a failing HRESULT throws inside the using blocks.
            using (initInfo.aDsScopeInfos = SafeScopeArrayHandle.AllocateHandle(scopes))
            using (initInfo.apwzAttributeNames = SafeStringArrayHandle.AllocateHandle(new[] { SidAttributeName }))
            {
                Marshal.ThrowExceptionForHR(_picker.Initialize(ref initInfo));
            }
        }

        /// <summary>
        /// Returns false with objects null when no data object comes back; otherwise returns true
        /// with one PickedObject per selection, possibly none. A zero owner handle is rejected
        /// before any COM call.
        /// </summary>
        public bool ShowDialog(IntPtr owner, out PickedObject[] objects)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (owner == IntPtr.Zero)
            {
                throw new ArgumentException("Object picker dialog must have an owner", "owner");
            }

            NativeMethods.IDataObject dataObject;
            // Only failure codes throw here; a success code with a null data object means nothing
            // was picked.
            Marshal.ThrowExceptionForHR(_picker.InvokeDialog(owner, out dataObject));
            if (dataObject == null)
            {
                objects = null;
                return false;
            }

            var format = default(NativeMethods.FORMATETC);
            // Requests the selection list format as whole content (lindex -1) in global memory;
            // the medium is set to the same storage type before GetData.
            format.cfFormat = (ushort)NativeMethods.RegisterClipboardFormat(CFSTR_DSOP_DS_SELECTION_LIST);
            format.dwAspect = NativeMethods.DVASPECT.CONTENT;
            format.lindex = -1;
            format.tymed = NativeMethods.TYMED.HGLOBAL;

            var medium = default(NativeMethods.STGMEDIUM);
            medium.tymed = NativeMethods.TYMED.HGLOBAL;
            Marshal.ThrowExceptionForHR(dataObject.GetData(ref format, ref medium));

            // The outer finally releases the storage medium even when the checks below throw, and
            // the inner finally unlocks the block; the managed array is built before either
            // release.
            try
            {
                if (medium.tymed != NativeMethods.TYMED.HGLOBAL || medium.data == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Retrieved medium did not contain an HGLOBAL");
                }

                // GlobalLock turns the memory handle into a pointer to the selection list, valid
                // until the matching GlobalUnlock.
                var globalStructPtr = NativeMethods.GlobalLock(medium.data);
                try
                {
                    if (globalStructPtr == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Retrieved medium contained a null HGLOBAL");
                    }

                    // Conversion happens while the block is locked, since the header, records and
                    // attribute variants are all read directly from it.
                    objects = DSSelectionListToArray(globalStructPtr);
                    return true;
                }
                finally
                {
                    NativeMethods.GlobalUnlock(medium.data);
                }
            }
            finally
            {
                NativeMethods.ReleaseStgMedium(ref medium);
            }
        }

        /// <summary>
        /// Releases the COM object once; repeated calls return early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Marshal.ReleaseComObject(_picker);
            _disposed = true;
        }

        // Ignore the return value of SafeArrayUnaccessData
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "NationalInstruments.Skyline.ServerConfigurator.NativeMethods.SafeArrayUnaccessData(System.IntPtr)", Justification = "Status check unnecessary")]
        private static PickedObject[] DSSelectionListToArray(IntPtr listPtr)
        {
            // The DS_SELECTION records sit right after the header: in a 64-bit process the header
            // is 8 bytes and each record 48 (five pointers plus a uint, padded to pointer
            // alignment), so record i starts at listPtr + 8 + 48 * i.
            var selectionList = Marshal.PtrToStructure<DS_SELECTION_LIST_Header>(listPtr);
            var selectionPtr = listPtr + Marshal.SizeOf<DS_SELECTION_LIST_Header>();
            var selectionSize = Marshal.SizeOf<DS_SELECTION>();
            // With cItems 0 the loop is skipped and an empty array is returned.
            var results = new PickedObject[selectionList.cItems];

            // We may only request one attribute from the object picker.
            // Any other situation means the returned data doesn't match
            // what was requested or is otherwise not compatible.
            if (selectionList.cFetchedAttributes > 1)
            {
                throw new InvalidOperationException("Unexpected number of retrieved attributes");
            }

            for (uint i = 0; i < selectionList.cItems; ++i)
            {
                var selection = Marshal.PtrToStructure<DS_SELECTION>(selectionPtr);

                // Decode the retrieved attributes
                string sid = null;
                // With one fetched attribute, pvarFetchedAttributes points at a single VARIANT
                // holding objectSid; with none, sid stays null.
                if (selectionList.cFetchedAttributes >= 1)
                {
                    var attribute = Marshal.PtrToStructure<NativeMethods.VARIANT>(selection.pvarFetchedAttributes);
                    // Only an array variant of exactly this type is treated as binary SID data; a
                    // vt of 0 leaves sid null, and any other type throws.
                    if (attribute.vt == (NativeMethods.VARTYPE.NULL | NativeMethods.VARTYPE.I1 | NativeMethods.VARTYPE.ARRAY))
                    {
                        IntPtr sidPtr;
                        // SafeArrayAccessData locks the array and yields a pointer to its data,
                        // the binary SID that ConvertSidToStringSid takes; the outer finally
                        // unlocks it even when conversion fails.
                        Marshal.ThrowExceptionForHR(NativeMethods.SafeArrayAccessData(attribute.data1, out sidPtr));
                        try
                        {
                            IntPtr sidStringPtr = IntPtr.Zero;
                            try
                            {
                                // ConvertSidToStringSid allocates the string buffer, which the
                                // inner finally frees with LocalFree only when a pointer came
                                // back.
                                if (!NativeMethods.ConvertSidToStringSid(sidPtr, out sidStringPtr))
                                {
                                    throw new Win32Exception();
                                }

                                // Copies the native string into a managed one before the buffer is
                                // freed.
                                sid = Marshal.PtrToStringUni(sidStringPtr);
                            }
                            finally
                            {
                                if (sidStringPtr != IntPtr.Zero)
                                {
                                    NativeMethods.LocalFree(sidStringPtr);
                                }
                            }
                        }
                        finally
                        {
                            NativeMethods.SafeArrayUnaccessData(attribute.data1);
                        }
                    }
                    else if (attribute.vt != 0)
                    {
                        throw new InvalidOperationException("Unexpected variant type for SID attribute");
                    }
                }

                // Only name, class and string SID are kept; the path, UPN and scope type of each
                // record are not read.
                results[i] = new PickedObject(selection.pwzName, selection.pwzClass, sid);
                // Advances by the marshaled record size, the stride of the native array.
                selectionPtr += selectionSize;
            }

            return results;
        }

        /// <summary>
        /// ORs into whatever the scope already holds. Builtin only extends what Users or Groups
        /// enabled: Users|Builtin also offers the SYSTEM, LOCAL_SERVICE and NETWORK_SERVICE
        /// down-level accounts, while Builtin alone sets no scope flag and so throws.
        /// </summary>
        private static void PopulateScopeItems(ObjectPickerItems items, ref DSOP_SCOPE_INIT_INFO scope)
        {
            if (items.HasFlag(ObjectPickerItems.Users))
            {
                scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_USERS;
                scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.USERS;
                scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.USERS;
            }

            if (items.HasFlag(ObjectPickerItems.Groups))
            {
                scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_GROUPS;
                scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.UNIVERSAL_GROUPS_SE | DSOP_FILTER.GLOBAL_GROUPS_SE | DSOP_FILTER.DOMAIN_LOCAL_GROUPS_SE;
                scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.LOCAL_GROUPS | DSOP_DOWNLEVEL_FILTER.GLOBAL_GROUPS;
            }

            if (items.HasFlag(ObjectPickerItems.Builtin))
            {
                if (items.HasFlag(ObjectPickerItems.Users))
                {
                    scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_SERVICE_ACCOUNTS;
                    scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.SYSTEM | DSOP_DOWNLEVEL_FILTER.LOCAL_SERVICE | DSOP_DOWNLEVEL_FILTER.NETWORK_SERVICE;
                }

                if (items.HasFlag(ObjectPickerItems.Groups))
                {
                    scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.BUILTIN_GROUPS;
                    scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.ALL_WELLKNOWN_SIDS;
                }
            }

            // Sets the same default-filter bit that Users|Builtin sets, so either path leaves
            // flScope non-zero.
            if (items.HasFlag(ObjectPickerItems.ServiceAccounts))
            {
                scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_SERVICE_ACCOUNTS;
                scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.SERVICE_ACCOUNTS;
            }

            // Every enabled item kind sets at least one DEFAULT_FILTER bit in flScope, so zero
            // here means the mode asked for nothing usable.
            if (scope.flScope == 0)
            {
                throw new ArgumentException("Mode must include at least one item");
            }
        }

        /// <summary>
        /// Local|Domain gives 0x1 | 0x8 | 0x10 = 0x19, and a value with none of the four flags
        /// throws.
        /// </summary>
        private static DSOP_SCOPE_TYPE ScopesToScopeType(ObjectPickerScopes scopes)
        {
            DSOP_SCOPE_TYPE result = 0;
            if (scopes.HasFlag(ObjectPickerScopes.Local))
            {
                result |= DSOP_SCOPE_TYPE.TARGET_COMPUTER;
            }

            if (scopes.HasFlag(ObjectPickerScopes.Domain))
            {
                result |= DSOP_SCOPE_TYPE.ENTERPRISE_DOMAIN | DSOP_SCOPE_TYPE.GLOBAL_CATALOG;
            }

            if (scopes.HasFlag(ObjectPickerScopes.ExternalDomain))
            {
                result |= DSOP_SCOPE_TYPE.EXTERNAL_UPLEVEL_DOMAIN;
            }

            if (scopes.HasFlag(ObjectPickerScopes.JoinedDomain))
            {
                result |= DSOP_SCOPE_TYPE.UPLEVEL_JOINED_DOMAIN;
            }

            if (result == 0)
            {
                throw new ArgumentException("Mode must contain at least one scope");
            }

            return result;
        }
    }
}
