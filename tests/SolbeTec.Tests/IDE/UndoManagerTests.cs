/*
 * Opens a small project from files written to a temp folder and drives UndoManager against one
 * object. It checks which edits reach the project's undo stack and that Undo and Redo on
 * ProjectUndo revert and replay them. The context set through SetContext decides whether an edit
 * is recorded. Dispose clears that context and closes the project, so the next test starts with
 * none open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.IDE
{
	/// <summary>
	/// A resource edit made in an editor through the undo manager, undone and redone from the
	/// project's history as the menu's Undo and Redo do.
	/// </summary>
	[Collection("Resources")]
	public class UndoManagerTests : IDisposable
	{
		/// <summary>
		/// A minimal editor whose only resource is the edited object, so it can be set as the undo
		/// context.
		/// </summary>
		private sealed class Editor : IResourceEditor
		{
			private readonly ResourceBase m_resource;
			public Editor(ResourceBase _resource) { m_resource = _resource; }
			public IReadOnlyList<ResourceBase> GetResourceIds() => new[] { m_resource };
			public string OpenCommand => "undo_tests_open_editor";
		}

		private readonly string m_dir = IdeSetUp.Start("solbetec-undo-");

		public void Dispose()
		{
			UndoManager.SetContext(null);
			if (ProjectInfo.Current != null) { ProjectInfo.Current.Watcher.StopWatching(); ProjectInfo.CloseProject(ProjectInfo.Current); }
			ProjectInfo.Current = null;
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}

		/// <summary>Opens a project holding one object, obj_a.</summary>
		private GMObject LoadObject(out GMProject _project)
		{
			IdeSetUp.ScanResources();
			// The project lists obj_a by path, and the object's own file is written next.
			File.WriteAllText(Path.Combine(m_dir, "Undo.yyp"), @"{ ""resourceType"": ""GMProject"", ""resourceVersion"": ""1.6"", ""name"": ""Undo"",
  ""resources"": [ { ""id"": { ""name"": ""obj_a"", ""path"": ""objects/obj_a/obj_a.yy"" }, ""order"": 0 } ],
  ""Options"": [], ""configs"": { ""name"": ""Default"", ""children"": [] }, ""RoomOrderNodes"": [], ""Folders"": [],
  ""AudioGroups"": [], ""TextureGroups"": [], ""IncludedFiles"": [], ""MetaData"": { ""IDEVersion"": ""1.0"" } }");
			Directory.CreateDirectory(Path.Combine(m_dir, "objects", "obj_a"));
			File.WriteAllText(Path.Combine(m_dir, "objects", "obj_a", "obj_a.yy"), @"{ ""resourceType"": ""GMObject"", ""resourceVersion"": ""1.0"", ""name"": ""obj_a"",
  ""eventList"": [], ""properties"": [], ""overriddenProperties"": [], ""physicsShapePoints"": [], ""parent"": { ""name"": ""Undo"", ""path"": ""Undo.yyp"" } }");
			var loaded = new ManualResetEventSlim();
			GMProject project = null;
			// The first and last callbacks both set the event, so either one ends the wait below.
			Assert.True(ProjectInfo.LoadProject(Path.Combine(m_dir, "Undo.yyp"), true, _r => { project = _r as GMProject; loaded.Set(); }, (_r, _p) => { }, _r => loaded.Set()));
			// File requests finish when the main loop ticks the file system.
			Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return loaded.IsSet; }, 30000), "project did not load");
			// Loading is waited out separately so the project is fully in place before any edit.
			Assert.True(SpinWait.SpinUntil(() => ProjectInfo.Loading == null, 5000));
			_project = project;
			return (GMObject)project.FindResourceByName("obj_a");
		}

		[Fact]
		public void ResourceChangeIsUndoneAndRedone()
		{
			GMObject obj = LoadObject(out GMProject project);
			var editor = new Editor(obj);
			UndoManager.SetContext(editor);

			// With the editor in focus, the action runs and is stored under obj with its
			// description.
			UndoManager.DoUndoableAction("Solid", obj, () => obj.solid = true, editor);
			Assert.True(obj.solid);
			Assert.Equal("Solid", Assert.Single(project.ProjectUndo.ReadStack(obj)).Description);

			// Undo takes obj.solid back to false and leaves the change available to redo.
			project.ProjectUndo.Undo(UndoManager.GetParentContext());
			Assert.False(obj.solid);
			Assert.True(project.ProjectUndo.CanRedo(obj));

			project.ProjectUndo.Redo(UndoManager.GetParentContext());
			Assert.True(obj.solid);
			// Keeps the editor object from being collected before the test ends.
			GC.KeepAlive(editor);
		}

		[Fact]
		public void EditWithNoEditorInFocusIsMadeButNotRecorded()
		{
			GMObject obj = LoadObject(out GMProject project);
			UndoManager.SetContext(null);

			// Guid.Empty signals that nothing was recorded, yet the action still ran.
			Assert.Equal(Guid.Empty, UndoManager.DoUndoableAction("Solid", obj, () => obj.solid = true));
			Assert.True(obj.solid);
			Assert.DoesNotContain(project.ProjectUndo.ReadStack(obj), _c => _c.Description == "Solid");
		}

		// a started action ended while no editor is in focus is still stored, so Undo in its context reverts it
		[Fact]
		public void StartedActionEndedWithNoEditorInFocusIsUndoneInItsContext()
		{
			GMObject obj = LoadObject(out GMProject project);
			UndoManager.SetContext(null);

			// The action is started with its own context object while no editor is in focus;
			// ending it still stores the change, and ProjectUndo then reports itself active.
			Guid id = UndoManager.StartUndoableAction("Solid", obj, new object());
			obj.solid = true;
			UndoManager.EndUndoableAction(id);
			Assert.True(project.ProjectUndo.IsActive);

			UndoManager.UndoLastAction();
			Assert.False(obj.solid);
		}
	}
}
