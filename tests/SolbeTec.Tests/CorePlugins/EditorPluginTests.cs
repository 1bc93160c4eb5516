using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using Xunit;

namespace SolbeTec.Tests.CorePluginsTests
{
	/// <summary>
	/// The editor plugins as the program loads them (PluginManager over the bundles the build
	/// wrote), their commands run through the command bus on a project opened in the IDE.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class EditorPluginTests
	{
		[Fact]
		public void SourceControlStatusShowsAFileTheGitPluginReportsAsDirty()
		{
			PluginManagerLoadTests.FromFolder(PluginManagerLoadTests.IdeOutput, () =>
			{
				using var codeEditor = PluginManagerLoadTests.StartCodeEditor();
				Assert.True(PluginManager.LoadPlugins(out string error), error);
				using var project = new IdeProject();
				// what the project's main options give a project under source control
				GMMainOptions main = project.Project.GetOptions<GMMainOptions>();
				if (main == null)
					project.Project.Options.Add(main = new GMMainOptions());
				main.option_sci_usesci = true;
				ResourceBase player = project.Project.FindResourceByName("obj_player", null);
				ResourceBase enemy = project.Project.FindResourceByName("spr_enemy", null);
				Command.execute("source_control_git_status");
				var module = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(m => m.GetType().Name == "SourceControlStatus");
				try
				{
					// as the git plugin reports a status pass of its work tree
					Command.execute("update_source_control_status", SourceControl.FileStatus.Dirty, new List<string> { "objects/obj_player/obj_player.yy" });
					Command.execute("update_source_control_status", SourceControl.FileStatus.Clean, new List<string> { "sprites/spr_enemy/spr_enemy.yy", "datafiles/spr_enemy/x.txt" });

					Assert.Equal(ResourceSCMState.changed, player.SCMState);
					Assert.Equal(ResourceSCMState.none, enemy.SCMState);

					Command.execute("update_source_control_status", SourceControl.FileStatus.Clean, new List<string> { "objects/obj_player/obj_player.yy" });
					Assert.Equal(ResourceSCMState.none, player.SCMState);
				}
				finally
				{
					PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
				}
			});
		}

		[Fact]
		public void DeletingObjectEventsWaitsForTheEditorsConfirmation()
		{
			// an object of an opened project with its events added as the object editor adds them (an event's
			// adapter, once the editors' adapters are scanned, keeps its code file in the trash can)
			using var project = new SolbeTec.Tests.GoTo.IdeProject();
			var obj = (GMObject)project.Project.FindResourceByName("obj_player", typeof(GMObject));
			obj.eventList.Clear();
			var create = obj.AddNewEvent(0, 0, null, null, "// create");
			var step = obj.AddNewEvent(3, 0, null, null, "// step");
			System.Action confirm = null;

			obj.DeleteEvents(new List<GMEvent> { step, new GMEvent() }, _delete => confirm = _delete);
			Assert.Equal(2, obj.eventList.Count);

			confirm();
			Assert.Equal(new[] { create }, obj.eventList.ToArray());
		}
	}
}
