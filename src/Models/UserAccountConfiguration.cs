/*
 * Holds user account settings as plain settable properties with no logic, so callers must keep the
 * fields consistent.
 */
namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    internal sealed class UserAccountConfiguration
    {
        /// <summary>
        /// This flag is not tied to UserAccountPassword; changing one leaves the other as is.
        /// </summary>
        public bool IsUserAccountPasswordEncrypted { get; set; }
        public UserAccountType UserAccountType { get; set; }

        public string UserAccountName { get; set; }
        public string UserAccountPassword { get; set; }

        public string LastAssignedSid { get; set; }
        public string LastAssignedSidUserAccountName { get; set; }
    }
}
