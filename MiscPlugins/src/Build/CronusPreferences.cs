/*
 * Holds the machine-level settings for a package manager as attributed properties, which a
 * preferences system presumably reads to build its settings page. Each Prefs attribute supplies an
 * id that starts with the shared prefix, an optional display order, a caption, a help key and an
 * editor type. Help-label entries sit at the even order slots, each directly before the setting it
 * describes. The class is marked as a data contract, but none of its members carry DataMember
 * attributes.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.MiscPlugins.Build {
	[DataContract]
	internal class CronusPreferences {
		/// <summary>
		/// Shared prefix that every preference id in this class begins with, including the
		/// help-label ids.
		/// </summary>
		public const string CronusPredIdPrefix = "machine.GMPM.";

		public const string PackagesFileId = "machine.GMPM.packagesFile";
		public const string PackagesInstallPathId = "machine.GMPM.packagesInstallPath";
		public const string PackagesRemoteId = "machine.GMPM.packagesRemote";
		public const string PackagesArgsId = "machine.GMPM.packagesArgs";
		public const string UpdatePackagesButtonId = "machine.GMPM.updatePackages";

		public const string PackagesOptionsBuildType = "machine.GMPM.packagesOptionBuildTypeDebug";
		public const string PackagesOptionsTargetTriple = "machine.GMPM.PackagesOptionsTargetTriple";

		/// <summary>
		/// Default package manifest in JSON, stored as one constant string with CRLF line breaks.
		/// The dependency names contain the tokens {BUILD_TYPE_LOWER} and {TARGET_TRIPLE_LOWER}.
		/// Nothing in this class fills those tokens in.
		/// </summary>
		public const string DefaultPackageFileText = "{\r\n    \"name\": \"my-program\",\r\n    \"version\": \"1.0.0\",\r\n    \"dependencies\" : {\r\n        \"@gm-{BUILD_TYPE_LOWER}-{TARGET_TRIPLE_LOWER}/all-runtime-libs\" : \">=0.0.0\",\r\n        \"@gm-{BUILD_TYPE_LOWER}/all-tools\" : \">=0.0.0\",\r\n        \"@gm-{BUILD_TYPE_LOWER}/assetcompiler\" : \">=0.0.0\"\r\n    }\r\n}";

		/// <summary>
		/// Label-type entries only show text. The fourth argument is the key for that text. Their
		/// string properties carry no setting.
		/// </summary>
		[Prefs("machine.GMPM.packagesFileHelpLabel", 0, "Packages File Help", "Cronus_GMPM_FileHelp", ePrefType.label)]
		public string packagesFileHelpLabel { get; set; }

		[Prefs(PackagesFileId, 1, "Packages File", null, ePrefType.text_multiline)]
		public string packagesFile { get; set; } = DefaultPackageFileText;

		[Prefs("machine.GMPM.packagesInstallPathHelpLabel", 2, "Packages Install Help", "Cronus_GMPM_InstallDir", ePrefType.label)]
		public string packagesInstallDirHelpLabel { get; set; }

		[Prefs(PackagesInstallPathId, 3, "Packages Install Directory", null, ePrefType.text_path, "selectFolder")]
		public string packagesInstallDir { get; set; } = @"C:\.gmpm";

		[Prefs("machine.GMPM.packagesRemoteHelpLabel", 4, "Packages Remote Help", "Cronus_GMPM_Remote", ePrefType.label)]
		public string packageRemoteHelpLabel { get; set; }

		[Prefs(PackagesRemoteId, 5, "Registry", null, ePrefType.Enum)]
		public string packageRemote { get; set; } = "http://registry.example/";

		[Prefs("machine.GMPM.packagesArgsHelpLabel", 6, "Packages Remote Help", "Cronus_GMPM_AdditionalArgs", ePrefType.label)]
		public string packageArgsHelpLabel { get; set; }

		[Prefs(PackagesArgsId, 7, "Packages Additional Args", null, ePrefType.Enum)]
		public string packageArgs { get; set; } = "";

		/// <summary>
		/// Button entry: the bool defaults to false, and no display order number is given.
		/// </summary>
		[Prefs(UpdatePackagesButtonId, "Update Packages", null, ePrefType.button)]
		public bool updatePackagesButtonPressed { get; set; } = false;

		/// <summary>
		/// The trailing arguments list the enum choices. The default value, "Release", is one of
		/// them.
		/// </summary>
		[Prefs(PackagesOptionsBuildType, "Build Type", null, ePrefType.Enum, "Debug", "Release")]
		public string packageOptionsBuildType { get; set; } = "Release";

		[Prefs(PackagesOptionsTargetTriple, "Target Triple", null, ePrefType.Enum, "x86_64-pc-windows-msvc", "wasm32-unknown-emscripten")]
		public string packagesOptionsTargetTriple { get; set; } = "x86_64-pc-windows-msvc";
	}
}
