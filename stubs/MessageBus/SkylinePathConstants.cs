// Stand-in for the message bus library's folder constants: every folder lies under one root,
// taken from the environment variable SKYLINE_ROOT, else under the machine's common application
// data folder. ApplicationDirectory is the running program's folder.
using System;
using System.IO;

namespace NationalInstruments.Skyline.MessageBus
{
    public static class SkylinePathConstants
    {
        public const string RootVariable = "SKYLINE_ROOT";

        public static string RootDirectory =>
            Environment.GetEnvironmentVariable(RootVariable) is string root && root.Length > 0
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Skyline");

        public static string ApplicationDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string ApplicationDataDirectory => Path.Combine(RootDirectory, "Data");

        public static string BaseConfigurationDirectory => Path.Combine(RootDirectory, "Config");

        public static string ServiceDescriptorInstallationDirectory => Path.Combine(RootDirectory, "ServiceDescriptors");

        public static string SharedProgramFilesDirectory => Path.Combine(RootDirectory, "Shared");
    }
}
