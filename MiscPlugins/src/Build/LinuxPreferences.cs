/*
 * Holds one serialised Linux preference, the runtime SDK directory, which the Prefs attribute
 * exposes as a text-path setting; a new instance defaults it to the macro-expanded path set in the
 * constructor.
 */
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [DataContract]
    class LinuxPreferences
    {
        [DataMember, Prefs("machine.Platform Settings.Linux.steamrt_sdk_dir", "Steam Runtime SDK Directory", "Preferences_linux_steamrt_sdk_dir", ePrefType.text_path)]
        public string steamrt_sdk_dir{ get; set; }

        public LinuxPreferences()
        {
            steamrt_sdk_dir = MacroExpansion.Expand("/opt/steam-runtime");
        }
    }
}
