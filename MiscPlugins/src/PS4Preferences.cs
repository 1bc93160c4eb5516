/*
 * Declares the PS4 machine preferences: subst use, SDK and tools folders, an optional debug runner
 * and a path to a Visual Studio batch file. Each is a data member, shown in the preferences by its
 * Prefs attribute, and the constructor supplies the defaults.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.MiscPlugins 
{
    [DataContract]
    class PS4Preferences
    {
        [DataMember]
        [Prefs("machine.Platform Settings.PS4.use_subst", "Use subst for drive paths.", "usesubstfordrivepaths", ePrefType.boolean, new object[] { })]
        public bool use_subst { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS4.sdk_dir", "PS4 SDK Directory", "Preferences_ps4_sdk_dir", ePrefType.text_path, new object[] { "selectFolder" })]
        public string sdk_dir { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS4.tools_dir", "PS4 Tools Directory", "Preferences_ps4_tools_dir", ePrefType.text_path, new object[] { "selectFolder" })]
        public string tools_dir { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS4.debug.use_debug_runner", "Use Debug Runner", null, ePrefType.boolean, new object[] { })]
        public bool use_debug_runner { get; set; }

        [DataMember]
        [Prefs("machine.Platform Settings.PS4.debug.runner_path", "Runner Path", null, ePrefType.text_filename, new object[] { })]
        public string runner_path { get; set; }

        /// <summary>
        /// The option array holds two pairs of batch file names, VsDevCmd.bat and vcvars32.bat.
        /// </summary>
        [DataMember]
        [Prefs("machine.Platform Settings.PS4.visual_studio_path", "Visual Studio Path", "Preferences_ps4_vs_path", ePrefType.text_filename, new object[]{
            "VsDevCmd.bat",   "VsDevCmd.bat",
            "vcvars32.bat",   "vcvars32.bat"
            })]
        public string visual_studio_path { get; set; }

        public PS4Preferences()
        {
            use_subst = false;

            // The default folders pass through MacroExpansion.Expand.
            sdk_dir = MacroExpansion.Expand("C:/Program Files (x86)/SCE/ORBIS SDKs/11.000");
            tools_dir = MacroExpansion.Expand("C:/Program Files (x86)/SCE/ORBIS");

            use_debug_runner = false;
            // The runner path is resolved from ${runtimeLocation}.
            runner_path = MacroExpansion.Expand("${runtimeLocation}/ps4/PS4Runner.elf");
            // Unlike the other path defaults, this one is stored as written, without macro
            // expansion.
            visual_studio_path = "c:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";
        }
    }
}
