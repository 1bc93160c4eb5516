/*
 * Declares the Switch build settings as a data contract, with each property tied by its Prefs
 * attribute to a dotted key. Most keys sit under "machine.Platform Settings.Switch", but
 * patch_maker uses a "game.Switch" key, so it is kept at a different level from the rest. The
 * constructor supplies defaults and expands macros in the SDK and runner paths.
 */
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [DataContract]
    internal class SwitchPreferences
    {
        [DataMember]
        [Prefs("machine.Platform Settings.Switch.use_subst", "Use subst for drive paths.", "usesubstfordrivepaths")]
        public bool use_subst { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.sdk_dir", "Switch SDK Directory", "Preferences_switch_sdk_dir", ePrefType.text_path, "selectFolder")]
        public string sdk_dir { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.debug.use_debug_runner", "Use Debug Runner", null)]
        public bool use_debug_runner { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.debug.runner_path", "Runner Path", null, ePrefType.text_path, "selectFolder")]
        public string runner_path { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.Switch.visual_studio_path", "Visual Studio Path", "Preferences_switch_vs_path", ePrefType.text_filename, "VsDevCmd.bat", "VsDevCmd.bat")]
        public string visual_studio_path { get; set;  }

        /// <summary>
        /// The only setting here whose key begins with "game." rather than "machine.".
        /// </summary>
        [DataMember]
        [Prefs("game.Switch.Patching.make_patch", "Patching", "Patching", ePrefType.boolean)]
        public bool patch_maker { get; set; }

        public SwitchPreferences()
        {
            use_subst = false;
            // The SDK default is a literal path passed through macro expansion, like the runner
            // path below.
            sdk_dir = MacroExpansion.Expand("C:/Nintendo/Switch-15.3.2/NintendoSDK");
            use_debug_runner = false;
            // Resolved against ${runtimeLocation}, so the default runner sits inside the runtime's
            // switch folder.
            runner_path = MacroExpansion.Expand("${runtimeLocation}/switch/SwitchRunner.nspd");
            visual_studio_path = "c:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";   
            // Patching is off unless the user enables it.
            patch_maker = false;
        }
    }
}
