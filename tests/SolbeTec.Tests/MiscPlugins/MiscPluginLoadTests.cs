using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.Editors;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.IDE;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The MiscPlugins bundle loaded by the plugin manager, behind what the IDE has by then: a signed-in
	/// user's preferences, the master desktop with its chrome (the plugin puts in its build menu) and
	/// the signed file's macros; then its "ide_loaded" handler.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class MiscPluginLoadTests
	{
		// its "ide_loaded" handler attaches the resource meta data that new-resource creation reads
		[Fact]
		public void AfterIdeLoadedANewScriptIsCreatedInTheOpenProject()
		{
			string system = IdeSetUp.Start("misc-plugin-");
			PreferencesManager.InitialiseUser(system, "someone@example.invalid");
			GuiDesk.StartRenderer();
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			using var desk = new GuiDesk();
			var current = SolbeTec.Graphics.DesktopManager.Current;
			int master = SolbeTec.IDE.MasterDesktopID;
			var details = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "misc plugins", global::Core.CoreOS.Graphics.WindowState.Normal, true);
			SolbeTec.IDE.MasterDesktopID = details.DesktopId;
			try
			{
				EditorPlugin.Run(() => MacroExpansion.Add("html5_runner_path", Path.Combine(system, "scripts.html5.zip")), () =>
				{
					using var project = new IdeProject();
					// the plugin's own "ide_loaded" handler (the start screen's, on the same command, has no skin layouts yet)
					Command.GetCommands()["ide_loaded"].Single(function => function.description == "scan for resources").method.Call();

					var script = ResourcesHelper.CreateNewResource(typeof(GMScript), "scr_new", null, false);

					Assert.Same(script, project.Project.FindResourceByName("scr_new", typeof(GMScript)));
				}, ("MiscPlugins", "MiscPlugins"));
			}
			finally
			{
				SolbeTec.IDE.MasterDesktopID = master;
				desk.Manager.CloseDesktop(details.DesktopId);
				SolbeTec.Graphics.DesktopManager.Current = current;
			}
		}
	}
}
