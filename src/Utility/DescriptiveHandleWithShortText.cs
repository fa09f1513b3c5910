using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Descriptive handle, with ability to control short text
    /// </summary>
    public sealed class DescriptiveHandleWithShortText : IDescriptiveHandle
    {
        /// <summary>
        /// The wrapped handle does all the work; this class only adds ShortText.
        /// </summary>
        private readonly IDescriptiveHandle _handle;

        /// <summary>
        /// Disposes of the descriptive handle, which reports back to <see cref="IApplicationNotifier"/> that the issue is resolved.
        /// </summary>
        public void Dispose()
        {
            _handle.Dispose();
        }

        /// <summary>
        /// Short description of the handle.  Shows up in the DeploymentReport and ShellView issue list when the issue gets reported.
        /// If left unset, will inherit from the Description value of the handle.
        /// </summary>
        public string ShortText { get; set; }

        /// <summary>
        /// Description of the handle, which is shown to the user as part of MessageShown events and various issue reporting methods
        /// </summary>
        public string Description
        {
            get { return _handle.Description; }
            set { _handle.Description = value; }
        }

        /// <summary>
        /// Indicates whether the handle has been closed.
        /// </summary>
        public bool IsClosed
        {
            get { return _handle.IsClosed; }
        }

        /// <summary>
        /// Creates the apply issue through the notifier, then wraps it so the short text travels
        /// with it.
        /// </summary>
        public static DescriptiveHandleWithShortText CreateApplyIssue(IApplicationNotifier notifier, IComponentViewModel owner, string description, string shortText)
        {
            return new DescriptiveHandleWithShortText(notifier.CreateApplyIssue(owner, description))
            {
                ShortText = shortText
            };
        }

        /// <summary>
        /// Private so that instances only come from CreateApplyIssue.
        /// </summary>
        private DescriptiveHandleWithShortText(IDescriptiveHandle handle)
        {
            _handle = handle;
        }
    }
}
