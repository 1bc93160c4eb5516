/*
 * Declares the IDE-wide preferences as properties, each tagged with a Prefs attribute whose key
 * starts with Root, plus static helpers that expand a folder macro through MacroExpansion and then
 * delete or create that folder. The property initialisers are the defaults a new instance starts
 * with. The static helpers need no instance and share DeleteDirectory, which catches the I/O and
 * access errors a locked folder raises and optionally logs them.
 */
using System;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.User.UserPrefs
{
	/// <summary>
	/// The IDE's own "machine.General Settings" preferences (registered by IDE.Initialise), and the
	/// clean-up of the folders those settings and the default macros name.
	/// </summary>
	public class GeneralSettings
	{
		/// <summary>
		/// Ends with a dot so Root + "Language" gives the key "machine.General Settings.Language";
		/// the sections below add further dotted segments such as "Power Saving.".
		/// </summary>
		const string Root = "machine.General Settings.";

		// #############################################################################################
		// IDE
		// #############################################################################################
		[Prefs(Root + "Language", 10, "IDE language", "GeneralSettings_Language", ePrefType.combobox_string_array, typeof(InstalledLanguages))]
		public string Language { get; set; } = "English";

		/// <summary>
		/// Like Language, a combobox_string_array preference whose attribute also carries a type,
		/// InstalledSkins here.
		/// </summary>
		[Prefs(Root + "Skin", 20, "IDE skin", "GeneralSettings_Skin", ePrefType.combobox_string_array, typeof(InstalledSkins))]
		public string Skin { get; set; } = "Dark";

		[Prefs(Root + "FallbackFont", 30, "Fallback font", "GeneralSettings_FallbackFont", ePrefType.font)]
		public string FallbackFont { get; set; } = "Open Sans";

		[Prefs(Root + "LogoutOnExit", 40, "Log out when the IDE exits", "GeneralSettings_LogoutOnExit", ePrefType.boolean)]
		public bool LogoutOnExit { get; set; } = false;

		[Prefs(Root + "CaseInsensitiveMode", 50, "Case insensitive file names", "GeneralSettings_CaseInsensitiveMode", ePrefType.boolean)]
		public bool CaseInsensitiveMode { get; set; } = false;

		[Prefs(Root + "US_Customs", 60, "US customs", "GeneralSettings_US_Customs", ePrefType.boolean)]
		public bool USCustoms { get; set; } = false;

		[Prefs(Root + "Maximum Framerate", 70, "Maximum frame rate", "GeneralSettings_MaximumFramerate", ePrefType.text_int, 1, 240)]
		public int MaximumFramerate { get; set; } = 60;

		// #############################################################################################
		// Power saving: percentages of the maximum frame rate
		// #############################################################################################
		[Prefs(Root + "Power Saving.ACPower", 100, "Frame rate on mains power (%)", "GeneralSettings_ACPower", ePrefType.slider, 1, 100)]
		public int ACPower { get; set; } = 100;

		/// <summary>
		/// Per the section heading these are percentages of MaximumFramerate: with the default 60,
		/// battery at 50 gives 30 frames per second and out of focus at 25 gives 15.
		/// </summary>
		[Prefs(Root + "Power Saving.BatteryPower", 110, "Frame rate on battery (%)", "GeneralSettings_BatteryPower", ePrefType.slider, 1, 100)]
		public int BatteryPower { get; set; } = 50;

		[Prefs(Root + "Power Saving.OutOfFocus", 120, "Frame rate out of focus (%)", "GeneralSettings_OutOfFocus", ePrefType.slider, 1, 100)]
		public int OutOfFocus { get; set; } = 25;

		// #############################################################################################
		// Compiling, file watcher
		// #############################################################################################
		[Prefs(Root + "Compiling.MaxParallelJobs", 200, "Maximum parallel jobs", "GeneralSettings_MaxParallelJobs", ePrefType.text_int, 1, 256)]
		public int MaxParallelJobs { get; set; } = Environment.ProcessorCount;

		/// <summary>
		/// FileWatcherDelay and FileWatcherTolerance below are both in milliseconds, so their
		/// defaults of 1000 are one second each.
		/// </summary>
		[Prefs(Root + "File Watcher.Enabled", 210, "Watch project files for changes", "GeneralSettings_FileWatcherEnabled", ePrefType.boolean)]
		public bool FileWatcherEnabled { get; set; } = true;

		[Prefs(Root + "File Watcher.Delay", 220, "Delay before reporting changes (ms)", "GeneralSettings_FileWatcherDelay", ePrefType.text_int, 0, 60000)]
		public int FileWatcherDelay { get; set; } = 1000;

		[Prefs(Root + "File Watcher.Tolerance", 230, "Ignore own writes for (ms)", "GeneralSettings_FileWatcherTolerance", ePrefType.text_int, 0, 60000)]
		public int FileWatcherTolerance { get; set; } = 1000;

		// #############################################################################################
		// Paths
		// #############################################################################################
		[Prefs(Root + "Paths.IDE.MyProjectsFolder", 300, "Default projects folder", "GeneralSettings_MyProjectsFolder", ePrefType.text_path)]
		public string MyProjectsFolder { get; set; } = "${my_projects_directory}";

		/// <summary>
		/// Path defaults are kept as unexpanded macro text like the one above; nothing in this
		/// class expands them.
		/// </summary>
		[Prefs(Root + "Paths.IDE.MyTemplateProjectsFolder", 310, "Template projects folder", "GeneralSettings_MyTemplateProjectsFolder", ePrefType.text_path)]
		public string MyTemplateProjectsFolder { get; set; } = "${my_template_projects_directory}";

		/// <summary>
		/// Only stored here; this class never reads it, and DeleteTempDirectories does not check
		/// it.
		/// </summary>
		[Prefs(Root + "Paths.IDE.AutoDeleteTempFolderOnBuild", 320, "Clear the temporary folder on each build", "GeneralSettings_AutoDeleteTempFolderOnBuild", ePrefType.boolean)]
		public bool AutoDeleteTempFolderOnBuild { get; set; } = false;

		[Prefs(Root + "Paths.Debug.PathToIgor", 400, "Build tool override", "GeneralSettings_PathToIgor", ePrefType.text_path)]
		public string PathToIgor { get; set; } = "";

		[Prefs(Root + "Paths.Debug.PathToAssetCompiler", 410, "Asset compiler override", "GeneralSettings_PathToAssetCompiler", ePrefType.text_path)]
		public string PathToAssetCompiler { get; set; } = "";

		[Prefs(Root + "Paths.Debug.RunnerSourceRoot", 420, "Runner source root", "GeneralSettings_RunnerSourceRoot", ePrefType.text_path)]
		public string RunnerSourceRoot { get; set; } = "";

		[Prefs(Root + "Paths.Debug.RunnerSourceRootTools", 430, "Runner tools source root", "GeneralSettings_RunnerSourceRootTools", ePrefType.text_path)]
		public string RunnerSourceRootTools { get; set; } = "";

		[Prefs(Root + "Paths.Debug.PathToWindowsUpdater", 440, "Updater override", "GeneralSettings_PathToWindowsUpdater", ePrefType.text_path)]
		public string PathToWindowsUpdater { get; set; } = "";

		[Prefs(Root + "Paths.DebugRunner.PathToX64Runner", 450, "x64 runner override", "GeneralSettings_PathToX64Runner", ePrefType.text_path)]
		public string PathToX64Runner { get; set; } = "";

		[Prefs(Root + "Paths.DebugRunner.PathToARM64Runner", 460, "ARM64 runner override", "GeneralSettings_PathToARM64Runner", ePrefType.text_path)]
		public string PathToARM64Runner { get; set; } = "";

		/// <summary>
		/// Although typed proxy_settings, the value held is a bool defaulting to false.
		/// </summary>
		[Prefs(Root + "Proxy Settings.proxy_settings", 500, "Proxy settings", "GeneralSettings_ProxySettings", ePrefType.proxy_settings)]
		public bool ProxySettings { get; set; } = false;

		// #############################################################################################
		// Help: the installed manual, served on this port, or the online one
		// #############################################################################################
		[Prefs(Root + "Help.Manual_Language", 600, "Manual language", "GeneralSettings_ManualLanguage", ePrefType.manual_language_gadget)]
		public string ManualLanguage { get; set; } = "English";

		[Prefs(Root + "Help.WebServerPort", 610, "Help server port", "GeneralSettings_HelpWebServerPort", ePrefType.text_int, 1024, 65535)]
		public int WebServerPort { get; set; } = 51290;

		/// <summary>
		/// When false, help comes from the installed manual served on WebServerPort, per the
		/// section heading.
		/// </summary>
		[Prefs(Root + "Help.OnlineManual", 620, "Use the online manual", "GeneralSettings_OnlineManual", ePrefType.boolean)]
		public bool OnlineManual { get; set; } = false;

		// #############################################################################################
		/// <summary>
		///		Empty the folders builds write their temporary files to.
		/// </summary>
		// #############################################################################################
		public static void DeleteTempDirectories(bool _reportErrors = true)
		{
			// Removes the expanded temp folder itself, not just its contents; CreateTempDirectory
			// is what puts it back.
			DeleteDirectory("${temp_directory}", _reportErrors);
		}

		public static void CreateTempDirectory()
		{
			// Directory.CreateDirectory also creates missing parent folders and does nothing when
			// the folder already exists, so this can be called repeatedly.
			Directory.CreateDirectory(MacroExpansion.Expand("${temp_directory}"));
		}

		public static void DeleteAssetCacheDirectories(bool _reportErrors = true)
		{
			// Pass false to skip the log line when the folder can't be removed; the failure is
			// swallowed either way.
			DeleteDirectory("${asset_compiler_cache_directory}", _reportErrors);
		}

		public static void DeleteIDECacheDirectory(bool _reportErrors = true)
		{
			DeleteDirectory("${ide_cache_directory}", _reportErrors);
		}

		/// <summary>
		/// LaptopCompatibility calls this once preferences are loaded: laptop mode is switched on
		/// where it is allowed (by the preference, or on a laptop), off elsewhere.
		/// </summary>
		public static void ToggleLaptopMode()
		{
			LaptopCompatibility.ToggleOnOff(LaptopCompatibility.AllowLaptopMode);
		}

		private static void DeleteDirectory(string _macroPath, bool _reportErrors)
		{
			// Expanded on each call, so the macro's current value decides which folder is removed.
			string path = MacroExpansion.Expand(_macroPath);
			try
			{
				// Directory.Delete with true removes everything beneath path; if a file is locked
				// it throws partway, and whatever was already deleted stays gone. A folder
				// vanishing between Exists and Delete raises DirectoryNotFoundException, which is
				// an IOException, so it is caught too; any other exception type propagates to the
				// caller.
				if (Directory.Exists(path))
					Directory.Delete(path, true);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// a file still open (a running game, a watcher) keeps its folder
				if (_reportErrors)
					Log.WriteLine(eLog.Critical, "Could not delete {0}: {1}", path, ex.Message);
			}
		}
	}
}
