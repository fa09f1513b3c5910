// Stand-in for the plug-in contract library: plug-ins export IDynamicConfigComponent with MEF.
using System.Windows;

namespace NationalInstruments.Skyline.SystemLinkServerConfigPluginLibrary
{
    public interface IDynamicConfigComponent
    {
        string Name { get; }

        DataTemplate Content { get; }
    }

    public interface IDynamicWinServiceConfigComponent : IDynamicConfigComponent
    {
        string ServiceName { get; }
    }

    public interface IDynamicSkylineServiceComponent : IDynamicConfigComponent
    {
    }
}
