/*
 * Declares the PS5 build settings as a data contract, with each property tied by its Prefs
 * attribute to a dotted key under "machine.Platform Settings.PS5", including "debug" subkeys for
 * the runner options. The constructor supplies defaults for a fresh instance. Path defaults pass
 * through MacroExpansion.Expand, so tokens such as ${runtimeLocation} become real locations, while
 * the Visual Studio path default is kept as a literal string.
 */
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [DataContract]
    internal class PS5Preferences
    {
        [DataMember]
        [Prefs("machine.Platform Settings.PS5.use_subst", "Use subst for drive paths.", "usesubstfordrivepaths")]
        public bool use_subst { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS5.sdk_dir", "PS5 SDK Directory", "Preferences_ps5_sdk_dir", ePrefType.text_path, "selectFolder")]
        public string sdk_dir { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS5.tools_dir", "PS5 Tools Directory", "Preferences_ps5_tools_dir", ePrefType.text_path, "selectFolder")]
        public string tools_dir { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS5.debug.use_debug_runner", "Use Debug Runner", null)]
        public bool use_debug_runner { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS5.debug.runner_path", "Runner Path", null, ePrefType.text_string)]
        public string runner_path { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS5.visual_studio_path", "Visual Studio Path", "Preferences_ps5_vs_path", ePrefType.text_filename, "vcvars32.bat", "vcvars32.bat")]
        public string visual_studio_path { get; set;  }

        public PS5Preferences()
        {
            use_subst = false;
            // Literal install paths are passed through macro expansion as well, so they follow the
            // same expansion rules as the runner path.
            sdk_dir = MacroExpansion.Expand("C:/Program Files (x86)/SCE/PROSPERO SDKs/8.000");
            tools_dir = MacroExpansion.Expand("C:/Program Files (x86)/SCE/PROSPERO");
            use_debug_runner = false;
            // Resolved against ${runtimeLocation}, so the default runner sits inside the runtime's
            // ps5 folder.
            runner_path = MacroExpansion.Expand("${runtimeLocation}/ps5/PS5Runner.elf");
            // Not expanded, so any macro in this default would stay as written.
            visual_studio_path = "c:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";   
        }
    }
}
