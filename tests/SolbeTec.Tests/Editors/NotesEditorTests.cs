using System.Collections.Generic;
using System.IO;
using System.Linq;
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
	/// The notes editor plugin loaded by the plugin manager, opened by its command on a note of an
	/// opened project while code editor 2 is off (the default): the note's text is typed into code
	/// editor 1 and saved with the note.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class NotesEditorTests
	{
		[Fact]
		public void ANoteTextIsEditedAndSaved()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				// the preferences' load, which gives code editor 1 its save hook
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				var note = new GMNotes { name = "notes_todo" };
				Assert.True(project.Project.AddResourceToProject(note, project.Project, true, true));
				string file = Path.Combine(project.Dir, "notes", "notes_todo", "notes_todo.txt");
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, "milk\n");

				Command.execute("open_note_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { note });
				var tab = Assert.Single(DocumentTabItem.FindAllDocumentTabs(note));
				var view = Assert.Single(tab.TabPanel.ChildGadgets.OfType<SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel>()).DocumentView;
				Assert.Equal("milk\n", view.GetDocument().GetText());
				// the text as edited in the editor's document
				SolbeTec.Utils.DocumentHelper.UpdateDocument(file, "eggs milk\n");
				Assert.Equal("eggs milk\n", view.GetDocument().GetText());

				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { note });
				Assert.Equal("eggs milk\n", File.ReadAllText(file));
				((Window)tab.GetParentWindow()).Close(eWindowCloseReason.Cancel);
				// the code publisher the load switched on goes off with the test
				CodePublisher.SetActive(false);
			}, ("NotesEditor", "NotesEditor"));
		}

		// Text typed into a note is written to its .txt by the project's save (Ctrl+S), which writes changed resources only.
		[Fact]
		public void ANoteTextTypedIsWrittenByTheProjectSave()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				var note = new GMNotes { name = "notes_todo" };
				Assert.True(project.Project.AddResourceToProject(note, project.Project, true, true));
				string file = Path.Combine(project.Dir, "notes", "notes_todo", "notes_todo.txt");
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, "milk\n");
				// the new note saved with the project first, so only the typing below leaves it changed
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();

				Command.execute("open_note_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { note });
				var tab = Assert.Single(DocumentTabItem.FindAllDocumentTabs(note));
				var view = Assert.Single(tab.TabPanel.ChildGadgets.OfType<SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel>()).DocumentView;
				var input = new global::FendaRen.Input.InputState();
				input.KeyEvents.AddRange("eggs ".Select(_c => new global::FendaRen.Input.KeyPressEvent(_c)));
				SolbeTec.TextEditor.TextEditorManager.ProcessInput(view, input);

				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Assert.Equal("eggs milk\n", File.ReadAllText(file));
				((Window)tab.GetParentWindow()).Close(eWindowCloseReason.Cancel);
				CodePublisher.SetActive(false);
			}, ("NotesEditor", "NotesEditor"));
		}
	}
}
