/*
 * Machine preferences for the console build platform. Each property is serialized as a DataMember
 * and exposed in preferences through a Prefs key under "machine.Platform Settings.Xbox Series XS".
 * The constructor supplies the defaults, and the default SDK directory is the tools directory
 * joined with SUPPORTED_XBOXSERIESXS_VERSION.
 */
using System.Runtime.Serialization;

using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	[DataContract]
	class XboxSeriesXSPreferences
	{
		/// <summary>
		/// Static and not readonly, and read only when the constructor runs, so changing it affects
		/// only instances created afterwards.
		/// </summary>
		public static string SUPPORTED_XBOXSERIESXS_VERSION = "220300";

		public XboxSeriesXSPreferences()
		{
			use_subst = false;
			// Same base folder as tools_dir, with the version appended as a subfolder.
			sdk_dir = "C:/Program Files (x86)/Microsoft GDK/"+SUPPORTED_XBOXSERIESXS_VERSION;
			tools_dir = "C:/Program Files (x86)/Microsoft GDK";
			use_debug_runner = false;
			// The macro is expanded once here, so the stored default is already a concrete path.
			runner_path = Core.Utils.MacroExpansion.Expand("${runtimeLocation}/XboxSeriesXS/GDKRunner.exe");
			visual_studio_path = @"C:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";
			// By default the user is asked each time before the development package is deployed.
			deploy_development_package = ConfirmDialog.eStandardConfirmPreference.PromptEveryTime;
		}

		[DataMember]
		[Prefs("machine.Platform Settings.Xbox Series XS.use_subst", "Use subst for drive paths.", "usesubstfordrivepaths")]
		public bool use_subst {get;set;}

		[DataMember]
		[Prefs("machine.Platform Settings.Xbox Series XS.sdk_dir", "GDK Directory", "Preferences_xboxseriesxs_dir", ePrefType.FILEORPATH, "selectFolder")]
		public string sdk_dir{get;set;}

		[DataMember]
		[Prefs("machine.Platform Settings.Xbox Series XS.tools_dir", "GDK Tools Directory", "Preferences_xboxseriesxs_tools_dir", ePrefType.FILEORPATH, "selectFolder")]
		public string tools_dir {get;set;}

		[DataMember]
		[Prefs("machine.Platform Settings.Xbox Series XS.debug.use_debug_runner", "Use Debug Runner", null)]
		public bool use_debug_runner {get; set;}

		[DataMember]
		[Prefs("machine.Platform Settings.Xbox Series XS.debug.runner_path", "Runner Path", null, ePrefType.text_string)]
		public string runner_path {get; set;}

		[DataMember]
		[Prefs("machine.Platform Settings.Xbox Series XS.visual_studio_path", "Visual Studio Path", "Preferences_xboxseriesxs_vs_path", ePrefType.text_filename, "vcvars32.bat", "vcvars32.bat")]
		public string visual_studio_path { get; set; }

		[DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.deploy_development_package", "Deploy development package", "Preferences_xboxseriesxs_deploy_development_package", ePrefType.MESSAGESTYLE)]
        public ConfirmDialog.eStandardConfirmPreference deploy_development_package { get; set; }
    }
}
