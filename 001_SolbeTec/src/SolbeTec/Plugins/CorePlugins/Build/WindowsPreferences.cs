/*
 * Declares the serializable Windows build preferences: the path to a developer command batch file
 * and the automatic packaging choice. The Prefs attribute binds each one to a "machine.Platform
 * Settings.Windows" preference key and sets how it is edited, either as a file chooser or as a
 * two-way choice. DataContract serialization covers only the two DataMember properties, and the
 * constructor supplies their defaults.
 */
using System.Runtime.Serialization;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
#pragma warning disable CS0203
    [DataContract]
    class WindowsPreferences
    {
        /// <summary>
        /// Held as a constant so the attribute below and any lookup by key use one string.
        /// </summary>
        public const string DefaultPackagingChoice = "machine.Platform Settings.Windows.choice";

        /// <summary>
        /// Default constructor
        /// </summary>
        public WindowsPreferences()
        {
            // Defaults to showing the package choice instead of picking one automatically.
            default_packaging_choice = Preferences.WindowsPackageChoice.WindowsPackage_Show;
            visual_studio_path = "c:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";
        }
        /// <summary>
        /// visual_studio_path
        /// </summary>
        [DataMember]
        [Prefs("machine.Platform Settings.Windows.visual_studio_path",
            "Visual Studio Path", "Preferences_windows_vs_path",
            ePrefType.ChooseFile, "VsDevCmd.bat", "VsDevCmd.bat", "vcvars32.bat", "vcvars32.bat")]
        public string visual_studio_path { get; set; }

        /// <summary>
        /// default_packaging_choice
        /// </summary>
        [DataMember]
        [Prefs(DefaultPackagingChoice,
            "Automatic Packaging Choice", "windows_package_default_type",
            ePrefType.TwoChoice, false, false)]
        public Preferences.WindowsPackageChoice default_packaging_choice { get; set; }
    }
#pragma warning restore CS0203
}
