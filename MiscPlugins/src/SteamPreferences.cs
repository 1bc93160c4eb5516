/*
 * Holds the single Steam machine preference, the SDK folder path, which starts out as an empty
 * string.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils.Preferences;
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.MiscPlugins
{
    [DataContract]
    class SteamPreferences
    {
        [DataMember]
        [Prefs("machine.Platform Settings.Steam.steamsdk_path", "Path to Steam SDK", "steam_sdk_path", ePrefType.text_path, new object[] { "selectFolder" })]
        public string steamsdk_path { get; set; }

        public SteamPreferences()
        {
            steamsdk_path = "";
        }
    }
}
