using System.Linq;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.Editors;
using SolbeTec.Tests.GoTo;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The MiscPlugins bundle loaded by the plugin manager (behind what the IDE has by then, which the
	/// plugin load tests' start sets up), then its "ide_loaded" handler.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class MiscPluginLoadTests
	{
		// its "ide_loaded" handler attaches the resource meta data that new-resource creation reads
		[Fact]
		public void AfterIdeLoadedANewScriptIsCreatedInTheOpenProject()
		{
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				// the plugin's own "ide_loaded" handler (the other modules on that command have their own tests)
				Command.GetCommands()["ide_loaded"].Single(function => function.description == "scan for resources").method.Call();

				var script = ResourcesHelper.CreateNewResource(typeof(GMScript), "scr_new", null, false);

				Assert.Same(script, project.Project.FindResourceByName("scr_new", typeof(GMScript)));
			}, ("MiscPlugins", "MiscPlugins"));
		}
	}
}
