/*
 * Declares the Switch platform settings as a data contract. Each property is tagged with a
 * preference key, a display label and optional help or folder-picker details. Most keys sit under
 * the "machine." prefix, while the patch flag sits under "game.". The constructor gives every
 * property a default.
 */
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [DataContract]
    class SwitchPreferences
    {
        [DataMember]
        [Prefs("machine.Platform Settings.Switch.use_subst", "Use subst for drive paths.",
                                "usesubstfordrivepaths")]
        public bool use_subst { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.sdk_dir", "Switch SDK Directory", "Preferences_switch_sdk_dir",
                                ePrefType.kPrefType_Path, "selectFolder")]
        public string sdk_dir { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.debug.use_debug_runner", "Use Debug Runner")]
        public bool use_debug_runner { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.debug.runner_path", "Runner Path", null,
                                ePrefType.kPrefType_Path, "selectFolder")]
        public string runner_path { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.visual_studio_path", "Visual Studio Path", "Preferences_switch_vs_path",
                                ePrefType.kPrefType_Path, "selectFolder")]
        public string visual_studio_path { get; set; }

        [DataMember]
        [Prefs("game.Switch.Patching.make_patch",
                                "Patching", "Patching",
                                ePrefType.kPrefType_List)]
        public bool patch_maker { get; set; }

        public SwitchPreferences()
        {
            use_subst = false;
            sdk_dir = MacroExpansion.Expand("C:/Nintendo/Switch-14.3.0/NintendoSDK");
            use_debug_runner = false;
            // ${runtimeLocation} is expanded when the object is built, so the default holds a
            // concrete path rather than the token.
            runner_path = MacroExpansion.Expand("${runtimeLocation}/switch/SwitchRunner.nspd");
            // This path is used exactly as written, without macro expansion.
            visual_studio_path = "c:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";
            // All boolean options default to off.
            patch_maker = false;
        }
    }
}
