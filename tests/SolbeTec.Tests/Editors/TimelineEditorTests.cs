using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The timeline editor plugin loaded by the plugin manager, opened on a timeline of an open
	/// project by its create command; moments added through its command get code in the editors they
	/// open, and the timeline is saved with them.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class TimelineEditorTests
	{
		[Fact]
		public void TwoMomentsAddedInTheTimelineEditorAreSavedWithTheirCode()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				// the preferences' load, which gives the code editor its settings and save hooks
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject();
				// the adapters again (the project's set-up scanned the resource kinds afresh); the moments'
				// code adapter is the object editor's
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				// the project's choice of script type, so adding a moment asks nothing
				project.Project.defaultScriptType = eDefaultScriptType.GML;
				var timeline = new GMTimeline { name = "tl_waves", momentList = new ResourceList<GMMoment>() };
				Assert.True(project.Project.AddResourceToProject(timeline, project.Project, true, true));
				Command.execute("open_timeline_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { timeline });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				var moments = window.FindGadget<ListBox>("list_box_moments");

				Command.execute("add_moment");
				Command.execute("add_moment");
				Assert.Equal(new[] { 0, 1 }, timeline.momentList.Select(_m => _m.moment));
				Assert.Equal(2, moments.ItemCount);
				// the new moments' code, as typed into the code editors they opened in
				foreach (GMMoment moment in timeline.momentList)
				{
					string file = moment.evnt.GetFullCodePath();
					Assert.True(DocumentHelper.IsDocumentInMemory(file), file);
					DocumentHelper.UpdateDocument(file, $"spawn_wave({moment.moment});\n");
				}

				// the timeline saved alone writes its moments' code
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { timeline });
				string dir = Path.Combine(project.Dir, "timelines", "tl_waves");
				Assert.Equal("spawn_wave(1);\n", File.ReadAllText(Path.Combine(dir, "moment_1.gml")));

				var done = new ManualResetEventSlim();
				bool ok = false;
				project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
				Assert.Contains("\"moment\":1", File.ReadAllText(Path.Combine(dir, "tl_waves.yy")).Replace(" ", ""));
				Assert.Equal("spawn_wave(1);\n", DocumentHelper.GetDocumentText(Path.Combine(dir, "moment_1.gml")));
				window.Close(eWindowCloseReason.Cancel);
				// the code publisher the load switched on goes off with the test
				CodePublisher.SetActive(false);
			}, ("TimelineEditor", "TimelineEditor"), ("ObjectEditor", "ObjectEditor"));
		}
	}
}
