namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Specifies the state of a component in regard to issues.  The values are used to show issue status.
    /// </summary>
    public enum ComponentState
    {
        /// <summary>
        /// None means the component has not been checked for issues yet.
        /// </summary>
        None = 0,
        /// <summary>
        /// Good means the component has been checked and does not appear to have issues.
        /// Future checking might reveal a bad state.
        /// </summary>
        Good,
        /// <summary>
        /// Bad means the component has been checked and appears to have issues.  Additional checking is possible,
        /// so the source of the issues isn't necessarily known.
        /// </summary>
        Bad
    }
}
