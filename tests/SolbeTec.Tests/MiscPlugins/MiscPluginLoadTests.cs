using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.Editors;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The MiscPlugins bundle loaded by the plugin manager, then the IDE's "ide_loaded".</summary>
	[Collection("CoreOS SDL")]
	public class MiscPluginLoadTests
	{
		// its "ide_loaded" handler attaches the resource meta data that new-resource creation reads
		[Fact]
		public void AfterIdeLoadedANewScriptIsCreatedInTheOpenProject()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				Command.execute("ide_loaded");

				var script = ResourcesHelper.CreateNewResource(typeof(GMScript), "scr_new", null, false);

				Assert.Same(script, project.Project.FindResourceByName("scr_new", typeof(GMScript)));
			}, ("MiscPlugins", "MiscPlugins"));
		}
	}
}
