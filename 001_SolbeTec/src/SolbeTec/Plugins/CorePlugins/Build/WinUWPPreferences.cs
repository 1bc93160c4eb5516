/*
 * Holds the machine-level Windows UWP build preferences as a data contract. Each serialised
 * property is bound by its Prefs attribute to a preference key, with a display name, a
 * localisation key and a preference type that decides how it is edited. Two of the keys are also
 * exposed as constants so other code can name those preferences. The constructor supplies the
 * starting values.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using SolbeTec.Plugging.Categories;
using SolbeTec.Plugging.Events;
using SolbeTec.IDE.Services;
using SolbeTec.Services;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Project;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [DataContract]
    class WinUWPPreferences
    {
        /// <summary>
        /// The strings after the file-path type are extra arguments for that preference type and
        /// are passed through as written.
        /// </summary>
        [DataMember]
        [Prefs(
            "machine.Platform Settings.Windows UWP.win_uwp_visual_studio_path",
            "Visual Studio Path",
            "Preferences_winuwp_vs_path",
            ePrefType.FilePath,

            "VsDevCmd.bat", "VsDevCmd.bat",
            "vcvars32.bat", "vcvars32.bat"
            )]
        public String visual_studio_path { get; set; }

        /// <summary>
        /// The trailing argument is passed on to the folder-path preference type.
        /// </summary>
        [DataMember]
        [Prefs(
            "machine.Platform Settings.Windows UWP.win_uwp_tools_folder",
            "Win UWP Tools Folder",
            "Preferences_winuwp_tools_folder",
            ePrefType.FolderPath,

            "selectFolder"
            )]
        public String win_uwp_tools_folder { get; set; }

        /// <summary>
        /// This must stay identical to the key in the attribute below, or lookups made through the
        /// constant will not reach this preference.
        /// </summary>
        public const string DefaultPackagingChoice = "machine.Platform Settings.Windows UWP.package_architecture_choice";
        [DataMember]
        [Prefs(
                "machine.Platform Settings.Windows UWP.package_architecture_choice",
                "Automatic Packaging Choice",
                "win_uwp_package_default_type",
                ePrefType.Enum,
                false, false
                )]
        public Preferences.WindowsUWPPackageArchitectureChoice default_packaging_choice { get; set; }

        /// <summary>
        /// As with DefaultPackagingChoice, this must match the attribute key below exactly.
        /// </summary>
        public const string DefaultStorePackageChoice = "machine.Platform Settings.Windows UWP.win_uwp_store_package_choice";
        [DataMember]
        [Prefs(
                "machine.Platform Settings.Windows UWP.win_uwp_store_package_choice",
                "Automatic Store Package Choice",
                "win_uwp_store_package_default_type",
                ePrefType.Enum,
                false, false
                )]
        public ConfirmDialog.eStandardConfirmPreference default_store_package_choice { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors, so these defaults apply only to
        /// instances created with new.
        /// </summary>
        public WinUWPPreferences()
        {
            default_packaging_choice = Preferences.WindowsUWPPackageArchitectureChoice.WinUWPPackage_Show;
            win_uwp_tools_folder = "C:/Program Files (x86)/Windows Kits/10/bin/x86";
            visual_studio_path = "C:/Program Files (x86)/Microsoft Visual Studio 14.0/VC/bin/vcvars32.bat";
            default_store_package_choice = ConfirmDialog.eStandardConfirmPreference.Ask;
        }
    }
}
