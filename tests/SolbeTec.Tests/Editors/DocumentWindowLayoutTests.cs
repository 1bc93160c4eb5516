using System.Collections.Generic;
using System.IO;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents2;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The document window (of the second documents set) in the saved project layout: its tabs come back when the layout is
	/// loaded.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class DocumentWindowLayoutTests
	{
		// A note open in its window, and an object's event opened in that window as an object tab opens it (OpenEventScriptTab):
		// the window closed and the layout loaded back, the event's tab is there again.
		[Fact]
		public void AnObjectEventTabInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				var note = new GMNotes { name = "notes_todo" };
				Assert.True(project.Project.AddResourceToProject(note, project.Project, true, true));
				string noteFile = Path.Combine(project.Dir, "notes", "notes_todo", "notes_todo.txt");
				Directory.CreateDirectory(Path.GetDirectoryName(noteFile));
				File.WriteAllText(noteFile, "milk\n");
				GMEvent evnt = ((GMObject)project.Project.FindResourceByName("obj_player")).AddNewEvent(GMEvent.EV_CREATE, 0, null, null, "speed = 1;\n");

				Command.execute("open_note_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { note });
				var window = (DocumentWindow)Assert.Single(DocumentTabItem.FindAllDocumentTabs(note)).GetParentWindow();
				window.OpenDocumentTab(evnt);
				string file = Path.Combine(project.Dir, "layout.xml");
				SolbeTec.User.UserPrefs.ProjectLayout.SaveAtPath(file);
				window.Close(eWindowCloseReason.Cancel);
				Assert.Empty(DocumentTabItem.FindAllDocumentTabs(evnt));

				SolbeTec.User.UserPrefs.ProjectLayout.LoadLayoutFile(file);
				var tab = Assert.Single(DocumentTabItem.FindAllDocumentTabs(evnt));
				((Window)tab.GetParentWindow()).Close(eWindowCloseReason.Cancel);
				// the code publisher the load switched on goes off with the test
				CodePublisher.SetActive(false);
			}, ("NotesEditor", "NotesEditor"));
		}
	}
}
