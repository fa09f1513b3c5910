using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Extensions for <see cref="IApplicationNotifier"/>
    /// </summary>
    public static class IApplicationNotifierExtensions
    {
        /// <summary>
        /// Creates and returns an ApplyIssue handle with custom short text that is reported to the user
        /// </summary>
        public static DescriptiveHandleWithShortText CreateApplyIssueWithShortText(
            this IApplicationNotifier notifier,
            IComponentViewModel owner,
            string description,
            string shortText)
        {
            // Passes through to DescriptiveHandleWithShortText.CreateApplyIssue.
            return DescriptiveHandleWithShortText.CreateApplyIssue(notifier, owner, description, shortText);
        }
    }
}
