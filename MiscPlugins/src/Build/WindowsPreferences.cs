/*
 * Declares the serialisable Windows platform preferences: a path to a Visual Studio developer
 * command batch file and the automatic packaging choice, each bound to a preference key by a Prefs
 * attribute.
 */
using System.Runtime.Serialization;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [DataContract]
    internal class WindowsPreferences
    {
        /// <summary>
        /// Declared const because it is used as an attribute argument below, which needs a
        /// compile-time value.
        /// </summary>
        public const string DefaultPackagingChoice = "machine.Platform Settings.Windows.choice";

        [DataMember]
        [Prefs("machine.Platform Settings.Windows.visual_studio_path", "Visual Studio Path", "Preferences_windows_vs_path", ePrefType.text_filename, new object[] { "VsDevCmd.bat", "VsDevCmd.bat", "vcvars32.bat", "vcvars32.bat" })]
        public string visual_studio_path { get; set; }

        [DataMember]
        [Prefs(DefaultPackagingChoice, "Automatic Packaging Choice", "windows_package_default_type", ePrefType.Enum, false, false)]
        public Preferences.WindowsPackageChoice default_packaging_choice { get; set; }

        /// <summary>
        /// Defaults are to show the packaging choice and a fixed VsDevCmd.bat path.
        /// </summary>
        public WindowsPreferences()
        {
            default_packaging_choice = Preferences.WindowsPackageChoice.WindowsPackage_Show;
            visual_studio_path = @"c:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";
        }
    }

        
}
