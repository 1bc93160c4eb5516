/*
 * Builds the Build menu-bar entry, whose context menu is produced by a lazy delegate rather than
 * in the constructor. Run and clean entries are enabled only when a current project exists.
 * Packaging entries also need the "package_program" command to be licensed. A deploy entry is
 * added only for the listed target platforms.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins.Build;
using SolbeTec.User;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.Build {
	internal class BuildMenu : MenuBarEntry {
		public BuildMenu() {
			LocalisedLabel = "IDEMenu_Build";
			LazyMenu = () => {
				ContextMenu cm = new ContextMenu();

				// Read when the delegate runs, so the Active flags reflect the project state at
				// the time the menu is built.
				bool hasProject = (ProjectInfo.Current != null);
				bool hasPackageProgram = (hasProject && Command.CommandLicensed("package_program"));

				cm.AddLocalisedEntry("Run_Menu_Run", null, "F5", delegate () {
					Command.execute("run_program");
				}).Active = hasProject;
				cm.AddLocalisedEntry("Run_Menu_RunDebug", null, "F6", delegate () {
					Command.execute("run_program", "debug");
				}).Active = hasProject;
				// Re-run is enabled only when there is a project and RunProgram.CanReRun() reports
				// true.
				cm.AddLocalisedEntry("Run_Menu_ReRun", delegate () {
					Command.execute("run_program", "rerun");
				}).Active = hasProject && RunProgram.CanReRun();

				cm.AddSeparator();
				
				cm.AddLocalisedEntry("Run_Menu_Clean", null, "CTRL+F7", delegate () {
					Command.execute("clean_program");
				}).Active = hasProject;
				// The clean variants pass null as the second argument and name the part to clean
				// in the third.
				cm.AddLocalisedEntry("Run_Menu_CleanCode", delegate () {
					Command.execute("clean_program", null, "CleanCode");
				}).Active = hasProject;
				cm.AddLocalisedEntry("Run_Menu_CleanGraphics", delegate () {
					Command.execute("clean_program", null, "CleanGraphics");
				}).Active = hasProject;
				cm.AddLocalisedEntry("Run_Menu_CleanAudio", delegate () {
					Command.execute("clean_program", null, "CleanAudio");
				}).Active = hasProject;

				cm.AddSeparator();

				cm.AddLocalisedEntry("Run_Menu_CreateExecutable", null, "CTRL+F8", delegate () {
					Command.execute("try_package_program");
				}).Active = hasPackageProgram;

				string platform = TargetManager.Platform;
				// "Test" is replaced by the platform it stands for, so "Test" with
				// TestPlatform_Actual "Linux" still shows the deploy entry.
				if ("Test" == platform) {
					platform = TargetManager.TestPlatform_Actual;
				}

				// The match is case-sensitive, so "windows" or any unlisted value adds no deploy
				// entry.
				switch (platform) {
					case "Windows":
					case "Mac":
					case "Linux":
					case "ps4":
					case "ps5":
					case "switch":
					case "xboxseriesxs":
					case "android":
						cm.AddLocalisedEntry("Run_Menu_DeployExecutable", delegate () {
							Command.execute("try_package_program", "PackageAndLaunch");
						}).Active = hasPackageProgram;
						break;
				}
				
				return cm;
			};
		}
	}
}
