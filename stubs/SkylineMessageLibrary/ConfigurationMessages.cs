// Stand-in for the configuration service's messages.
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class ConfigurationGetKeysRequest
    {
        public ConfigurationGetKeysRequest(string section)
        {
            Section = section;
        }

        public string Section { get; }
    }

    public class ConfigurationGetKeysResponse
    {
        public ConfigurationGetKeysResponse(Dictionary<string, string> keys)
        {
            Keys = keys;
        }

        public Dictionary<string, string> Keys { get; }
    }

    public class ConfigurationSetKeysRequest
    {
        public ConfigurationSetKeysRequest(string userName, string section, Dictionary<string, string> keys)
        {
            UserName = userName;
            Section = section;
            Keys = keys;
        }

        public string UserName { get; }

        public string Section { get; }

        public Dictionary<string, string> Keys { get; }
    }

    public class ConfigurationSetKeysResponse
    {
    }
}
