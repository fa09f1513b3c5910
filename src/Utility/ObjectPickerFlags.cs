/*
 * Bit flags for which account kinds and directory scopes an object picker offers.
 */
using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    [Flags]
    internal enum ObjectPickerItems
    {
        None = 0,
        Users = 1 << 0,
        Groups = 1 << 1,
        Builtin = 1 << 2,
        ServiceAccounts = 1 << 3,

        All = Users | Groups | Builtin | ServiceAccounts
    }
    [Flags]
    internal enum ObjectPickerScopes
    {
        None = 0,
        Local = 1 << 0,
        Domain = 1 << 1,
        JoinedDomain = 1 << 2,
        ExternalDomain = 1 << 3,

        /// <summary>
        /// EntireDirectory is 10, Domain 2 plus ExternalDomain 8, leaving out JoinedDomain; All is
        /// 11, Local plus that.
        /// </summary>
        EntireDirectory = Domain | ExternalDomain,
        All = Local | EntireDirectory
    }
}
