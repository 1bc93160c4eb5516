/*
 * Writes a four-resource project as JSON into a fresh temporary folder, loads it through
 * ProjectInfo, and checks link resolution, saving and reloading, room inheritance, undo, configs,
 * renames, creation and deletion, error reporting and the file watcher. The constructor sets the
 * static file, message and resource hooks and switches the watcher on. Dispose stops the watchers
 * and closes whichever project is current or still loading, so the next test starts with none.
 * Load and Save turn the asynchronous callbacks into blocking waits with timeouts. All tests share
 * ProjectInfo's static state, and the xUnit collection attribute runs them one at a time with the
 * other resource tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// Loads and saves a small project written by the test: a script in a folder, an object with an
	/// event, a room with an instance layer and a sprite.
	/// </summary>
	[Collection("Resources")]
	public class ProjectLoadSaveTests : IDisposable
	{
		/// <summary>
		/// A license source that lists no modules; it is assigned to GMProject.LicenseModules
		/// before any load.
		/// </summary>
		private sealed class NoModules : ILicenseModulesSource
		{
			public IEnumerable<string> Modules => Enumerable.Empty<string>();
		}

		/// <summary>
		/// xUnit creates a new instance for every test, so each test gets its own folder; Dispose
		/// deletes it.
		/// </summary>
		private readonly string m_dir;

		public ProjectLoadSaveTests()
		{
			// These hooks are process-wide, and each test sets them again instead of depending on
			// which test ran first.
			FileIO.SetDefaultFileFunctions();
			MessageIO.SetDefaultMessageFunctions();
			ResourceInfo.FindAllResources();
			GMProject.LicenseModules = new NoModules();
			// Turning the watcher on lets the watcher test see disk changes, and it gives Dispose
			// a watcher to stop on every project.
			ProjectInfo.EnableFileWatcher = true;
			// The "N" format gives 32 hex digits without dashes.
			m_dir = Path.Combine(Path.GetTempPath(), "solbetec-res-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_dir);
		}

		public void Dispose()
		{
			// A test can leave a project current, or still loading if a wait timed out; both are
			// stopped and closed so the state does not leak into the next test.
			foreach (var p in new[] { ProjectInfo.Current, ProjectInfo.Loading })
				if (p != null) { p.Watcher.StopWatching(); ProjectInfo.CloseProject(p); }
			// These are cleared so that the next test's Assert.Same against Current cannot see a
			// stale project.
			ProjectInfo.Current = null;
			ProjectInfo.Loading = null;
			// Only IOException is swallowed, so a file still held open leaves a temp folder behind
			// without failing the test.
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}

		/// <summary>
		/// Builds the name/path reference the JSON uses to point at another resource; for example,
		/// Link("spr_a", "sprites/spr_a/spr_a.yy") gives an object with exactly those two fields.
		/// </summary>
		private static string Link(string _name, string _path) => new JObject { ["name"] = _name, ["path"] = _path }.ToString();

		private void Write(string _rel, string _json)
		{
			string file = Path.Combine(m_dir, _rel);
			// File.WriteAllText does not create directories, so the resource's subfolder is made
			// first.
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, _json);
		}

		/// <summary>Writes the project; returns the path of its .yyp.</summary>
		private string WriteProject(string _scriptJson = null)
		{
			// Doubled braces and quotes are the escapes of a verbatim interpolated string. The
			// project lists four resources by path, puts one room in the room order and defines
			// the one folder the script hangs under.
			Write("Test.yyp", $@"{{
  ""resourceType"": ""GMProject"", ""resourceVersion"": ""1.6"", ""name"": ""Test"",
  ""resources"": [
    {{ ""id"": {Link("scr_a", "scripts/scr_a/scr_a.yy")}, ""order"": 0 }},
    {{ ""id"": {Link("obj_a", "objects/obj_a/obj_a.yy")}, ""order"": 1 }},
    {{ ""id"": {Link("rm_a", "rooms/rm_a/rm_a.yy")}, ""order"": 2 }},
    {{ ""id"": {Link("spr_a", "sprites/spr_a/spr_a.yy")}, ""order"": 3 }}
  ],
  ""Options"": [], ""isEcma"": false, ""defaultScriptType"": 1,
  ""configs"": {{ ""name"": ""Default"", ""children"": [] }},
  ""RoomOrderNodes"": [ {{ ""roomId"": {Link("rm_a", "rooms/rm_a/rm_a.yy")} }} ],
  ""Folders"": [ {{ ""resourceType"": ""GMFolder"", ""resourceVersion"": ""1.0"", ""name"": ""Scripts"", ""folderPath"": ""folders/Scripts.yy"", ""order"": 0 }} ],
  ""AudioGroups"": [], ""TextureGroups"": [], ""IncludedFiles"": [],
  ""MetaData"": {{ ""IDEVersion"": ""1.0"" }}
}}");
			// A caller can pass replacement script JSON, as the bad-JSON test does, so that one
			// resource is broken while the rest stay valid.
			Write("scripts/scr_a/scr_a.yy", _scriptJson ?? $@"{{ ""resourceType"": ""GMScript"", ""resourceVersion"": ""1.0"", ""name"": ""scr_a"",
  ""isDnD"": false, ""isCompatibility"": false, ""parent"": {Link("Scripts", "folders/Scripts.yy")} }}");
			Write("scripts/scr_a/scr_a.gml", "show_debug_message(1);");
			// The object refers to the sprite by reference, and its parent is the project file
			// itself.
			Write("objects/obj_a/obj_a.yy", $@"{{ ""resourceType"": ""GMObject"", ""resourceVersion"": ""1.0"", ""name"": ""obj_a"",
  ""spriteId"": {Link("spr_a", "sprites/spr_a/spr_a.yy")}, ""visible"": true,
  ""eventList"": [ {{ ""resourceType"": ""GMEvent"", ""resourceVersion"": ""1.0"", ""name"": """", ""isDnD"": false, ""eventNum"": 0, ""eventType"": 3, ""collisionObjectId"": null }} ],
  ""properties"": [], ""overriddenProperties"": [], ""physicsShapePoints"": [],
  ""parent"": {Link("Test", "Test.yyp")} }}");
			Write("objects/obj_a/Step_0.gml", "x += 1;");
			// The instance points back at obj_a and is also listed in instanceCreationOrder by
			// name and room path, so loading has to resolve both to the same instance object.
			Write("rooms/rm_a/rm_a.yy", $@"{{ ""resourceType"": ""GMRoom"", ""resourceVersion"": ""1.0"", ""name"": ""rm_a"",
  ""layers"": [ {{ ""resourceType"": ""GMRInstanceLayer"", ""resourceVersion"": ""1.0"", ""name"": ""Instances"", ""depth"": 0, ""visible"": true,
      ""instances"": [ {{ ""resourceType"": ""GMRInstance"", ""resourceVersion"": ""1.0"", ""name"": ""inst_1"", ""objectId"": {Link("obj_a", "objects/obj_a/obj_a.yy")}, ""x"": 32.0, ""y"": 48.0 }} ],
      ""layers"": [] }} ],
  ""instanceCreationOrder"": [ {Link("inst_1", "rooms/rm_a/rm_a.yy")} ],
  ""roomSettings"": {{ ""inheritRoomSettings"": false, ""Width"": 640, ""Height"": 480, ""persistent"": false }},
  ""views"": [], ""parent"": {Link("Test", "Test.yyp")} }}");
			Write("sprites/spr_a/spr_a.yy", $@"{{ ""resourceType"": ""GMSprite"", ""resourceVersion"": ""1.0"", ""name"": ""spr_a"",
  ""width"": 16, ""height"": 16, ""frames"": [], ""layers"": [], ""parent"": {Link("Test", "Test.yyp")} }}");
			return Path.Combine(m_dir, "Test.yyp");
		}

		/// <summary>Loads through ProjectInfo and waits for the load callbacks.</summary>
		private GMProject Load(string _yyp, out List<ResourceBase> _failures)
		{
			var done = new ManualResetEventSlim();
			GMProject loaded = null;
			var failures = new List<ResourceBase>();
			// On success the project is stored; progress is ignored; on failure the resource is
			// recorded. Both end callbacks set done, so the wait ends on either outcome.
			bool started = ProjectInfo.LoadProject(_yyp, true,
				r => { loaded = r as GMProject; done.Set(); },
				(r, p) => { },
				r => { lock (failures) failures.Add(r); done.Set(); });
			Assert.True(started);
			// The 30-second limit turns a hang into a failed assertion instead of a stuck test
			// run.
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "load did not finish");
			// The success callback runs just before the load is marked finished.
			Assert.True(SpinWait.SpinUntil(() => ProjectInfo.Loading == null, 5000));
			_failures = failures;
			return loaded;
		}

		private static void Save(GMProject _project)
		{
			var done = new ManualResetEventSlim();
			bool ok = false;
			// Only success sets ok before releasing the wait; failure just releases it, so the
			// next assert tells the two apart.
			_project.FullSave(r => { ok = true; done.Set(); }, (r, p) => { }, r => done.Set());
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "save did not finish");
			Assert.True(ok, "save failed");
		}

		[Fact]
		public void LoadsResourcesAndResolvesLinks()
		{
			GMProject project = Load(WriteProject(), out var failures);

			Assert.Empty(failures);
			Assert.NotNull(project);
			// The test expects a load through ProjectInfo to make the loaded project the current
			// one.
			Assert.Same(project, ProjectInfo.Current);
			Assert.Empty(project.ErroredResources);

			// These casts throw if a name resolves to a different resource type.
			var script = (GMScript)project.FindResourceByName("scr_a");
			var obj = (GMObject)project.FindResourceByName("obj_a");
			var room = (GMRoom)project.FindResourceByName("rm_a");
			var sprite = (GMSprite)project.FindResourceByName("spr_a");
			Assert.NotNull(script);
			Assert.Equal("Scripts", script.parent?.name);
			// Assert.Same rather than Equal: the link must be the loaded sprite object itself, not
			// merely something with the same name.
			Assert.Same(sprite, obj.spriteId);
			Assert.Equal(3, obj.eventList.Single().eventType);
			var layer = Assert.IsType<GMRInstanceLayer>(room.layers.Single());
			Assert.Same(obj, layer.instances.Single().objectId);
			// The layer's instance and the creation-order entry must be one object.
			Assert.Same(layer.instances.Single(), room.instanceCreationOrder.Single());
			// The room order built from RoomOrderNodes holds the loaded room itself.
			Assert.Same(room, project.RoomOrder.Single());
		}

		[Fact]
		public void SavedChangeIsFoundAfterReload()
		{
			string yyp = WriteProject();
			GMProject project = Load(yyp, out _);
			var obj = (GMObject)project.FindResourceByName("obj_a");
			obj.visible = false;
			// The test expects a property change to mark the object dirty before the save.
			Assert.True(obj.isDirty);
			Save(project);
			// The first project is stopped, closed and cleared from Current before the same file
			// is loaded again, so the reload starts from a closed state.
			project.Watcher.StopWatching();
			ProjectInfo.CloseProject(project);
			ProjectInfo.Current = null;

			GMProject reloaded = Load(yyp, out var failures);
			Assert.Empty(failures);
			var obj2 = (GMObject)reloaded.FindResourceByName("obj_a");
			Assert.False(obj2.visible);
			Assert.Equal("spr_a", obj2.spriteId?.name);
			// WriteProject wrote four resources; GetProjectResources can include the project
			// itself, which is filtered out.
			Assert.Equal(4, reloaded.GetProjectResources(ContainerSorting.None, false).Count(r => r != reloaded));
		}

		[Fact]
		public void ChildRoomShowsItsParentsSettingsAfterLoad()
		{
			string yyp = WriteProject();
			// The .yyp is edited as JSON to append a fifth entry, room rm_b, whose parentRoom is
			// rm_a.
			var yypJson = JObject.Parse(File.ReadAllText(yyp));
			((JArray)yypJson["resources"]).Add(JObject.Parse($@"{{ ""id"": {Link("rm_b", "rooms/rm_b/rm_b.yy")}, ""order"": 4 }}"));
			File.WriteAllText(yyp, yypJson.ToString());
			Write("rooms/rm_b/rm_b.yy", $@"{{ ""resourceType"": ""GMRoom"", ""resourceVersion"": ""1.0"", ""name"": ""rm_b"",
  ""layers"": [], ""instanceCreationOrder"": [], ""parentRoom"": {Link("rm_a", "rooms/rm_a/rm_a.yy")},
  ""roomSettings"": {{ ""inheritRoomSettings"": true, ""Width"": 320, ""Height"": 200, ""persistent"": false }},
  ""views"": [], ""parent"": {Link("Test", "Test.yyp")} }}");

			GMProject project = Load(yyp, out var failures);

			Assert.Empty(failures);
			var child = (GMRoom)project.FindResourceByName("rm_b");
			Assert.Same(project.FindResourceByName("rm_a"), child.parentRoom);
			Assert.Equal((640, 480), (child.roomSettings.Width, child.roomSettings.Height));
		}

		[Fact]
		public void UndoPutsBackAChangedProperty()
		{
			GMProject project = Load(WriteProject(), out _);
			var obj = (GMObject)project.FindResourceByName("obj_a");
			// The change is made through the property, and the test expects the project's undo
			// stack to record it per resource: Undo gives false back and Redo gives true again.
			obj.solid = true;
			Assert.True(project.ProjectUndo.CanUndo(obj));
			project.ProjectUndo.Undo(obj);
			Assert.False(obj.solid);
			project.ProjectUndo.Redo(obj);
			Assert.True(obj.solid);
		}

		[Fact]
		public void ConfigValuesFollowTheActiveConfigAndItsParents()
		{
			GMProject project = Load(WriteProject(), out _);
			var file = new GMIncludedFile { name = "data.txt" };
			Assert.True(project.AddResourceToProject(file, project, true, true));
			// The value 1 is set while Default is the active config. Release derives from Default,
			// and Beta derives from Release.
			file.CopyToMask = 1;
			Assert.True(project.CreateConfig("Release", "Default"));
			Assert.True(project.CreateConfig("Beta", "Release"));

			project.SetConfig("Release");
			// The value 2 set under Release is seen under Beta, which inherits from Release, while
			// Default still reads 1.
			file.CopyToMask = 2;
			Assert.Equal(2, file.CopyToMask);
			project.SetConfig("Beta");
			Assert.Equal(2, file.CopyToMask);
			project.SetConfig("Default");
			Assert.Equal(1, file.CopyToMask);
		}

		[Fact]
		public void BadJsonIsReportedAndTheRestLoads()
		{
			// The truncated script JSON cannot be parsed. The project still loads and no failure
			// callback fires; the script's path lands in ErroredResources and only that resource
			// is missing.
			GMProject project = Load(WriteProject("{ \"resourceType\": \"GMScript\", \"name\": "), out var failures);

			Assert.NotNull(project);
			Assert.Empty(failures);
			Assert.Contains("scripts/scr_a/scr_a.yy", project.ErroredResources);
			Assert.Null(project.FindResourceByName("scr_a"));
			Assert.NotNull(project.FindResourceByName("obj_a"));
		}

		/// <summary>The entry points the IDE's project manager opens and saves through.</summary>
		[Fact]
		public void ManagerLoadAndFullSaveReportThroughTheirCallbacks()
		{
			string yyp = WriteProject();
			var loaded = new ManualResetEventSlim();
			ResourceBaseLoadSuccess success = null;
			// This goes through the manager's task entry point; success arrives as a
			// ResourceBaseLoadSuccess that wraps the project.
			ProjectInfo.LoadProjectOnTask(yyp, false, new SolbeTec.Resources.YYPSerialiser.SerialiserSettings(true, true), false,
				_s => { success = _s; loaded.Set(); }, _p => { }, _f => loaded.Set());
			Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)), "load did not finish");
			var project = Assert.IsType<GMProject>(success?.Resource);
			Assert.False(success.WasVersionChanged);
			// The project is activated only after IsLoading clears.
			Assert.True(SpinWait.SpinUntil(() => !ProjectInfo.IsLoading, 5000));
			// After activation the same project must be the UserProject.
			ProjectInfo.SetProjectActive(project, false);
			Assert.Same(project, ProjectInfo.UserProject);

			var saved = new ManualResetEventSlim();
			bool ok = false;
			((GMObject)project.FindResourceByName("obj_a")).visible = false;
			// SaveParameters takes success, progress and failure callbacks; failure only releases
			// the wait, so ok stays false in that case.
			project.SaveProject(new ResourceBase.SaveParameters(_r => { ok = true; saved.Set(); }, _p => { }, (_r, _e) => saved.Set(), true, "test"));
			Assert.True(saved.Wait(TimeSpan.FromSeconds(30)), "save did not finish");
			Assert.True(ok);
			// The Replace maps the compact "visible":false onto the spaced form, so the check
			// passes whichever JSON formatting the writer used.
			Assert.Contains("\"visible\": false", File.ReadAllText(Path.Combine(m_dir, "objects/obj_a/obj_a.yy")).Replace("\"visible\":false", "\"visible\": false"));

			// A second load while none runs fails at once when the file can't be read.
			ResourceBaseLoadFailed failure = null;
			// Serialiser settings are passed as null here, and the failure is expected to carry
			// the exception in SerialiseException.
			ProjectInfo.LoadProjectOnTask(Path.Combine(m_dir, "Missing.yyp"), false, null, false, _s => { }, _p => { }, _f => failure = _f);
			Assert.NotNull(failure?.SerialiseException);
		}

		[Fact]
		public void UnreadableProjectFileIsRefused()
		{
			Write("Broken.yyp", "{ not json");
			// A .yyp that is not JSON is refused up front: LoadProject returns false and leaves no
			// project loading.
			bool started = ProjectInfo.LoadProject(Path.Combine(m_dir, "Broken.yyp"), true, r => { }, (r, p) => { }, r => { });
			Assert.False(started);
			Assert.Null(ProjectInfo.Loading);
		}

		[Fact]
		public void RenameMovesTheResourceFiles()
		{
			GMProject project = Load(WriteProject(), out _);
			var script = (GMScript)project.FindResourceByName("scr_a");
			// Assigning the name alone is expected to rename everything: the lookup, the .yy and
			// .gml files, and the folder, with the old folder removed.
			script.name = "scr_b";

			Assert.Equal("scr_b", script.name);
			Assert.Same(script, project.FindResourceByName("scr_b"));
			Assert.True(File.Exists(Path.Combine(m_dir, "scripts/scr_b/scr_b.yy")));
			Assert.True(File.Exists(Path.Combine(m_dir, "scripts/scr_b/scr_b.gml")));
			Assert.False(Directory.Exists(Path.Combine(m_dir, "scripts/scr_a")));
		}

		[Fact]
		public void CreatedResourceIsSavedAndDeletedOneIsGone()
		{
			string yyp = WriteProject();
			GMProject project = Load(yyp, out _);
			var notes = new GMNotes();
			notes.name = "notes_a";
			Assert.True(project.AddResourceToProject(notes, project, true, true));
			// A second resource named notes_a is refused.
			Assert.False(project.AddResourceToProject(new GMNotes { name = "notes_a" }, project, true, true));
			var script = project.FindResourceByName("scr_a");
			// The script is deleted before FullSave. Afterwards the .yyp lists the new notes
			// resource but not the script, and the script's folder is gone.
			script.Delete();
			Save(project);

			Assert.True(File.Exists(Path.Combine(m_dir, "notes/notes_a/notes_a.yy")));
			string yypText = File.ReadAllText(yyp);
			Assert.Contains("notes/notes_a/notes_a.yy", yypText);
			Assert.DoesNotContain("scripts/scr_a/scr_a.yy", yypText);
			Assert.False(Directory.Exists(Path.Combine(m_dir, "scripts/scr_a")));
		}

		[Fact]
		public void WatcherReportsAFileChangedOnDisk()
		{
			GMProject project = Load(WriteProject(), out _);
			var obj = (GMObject)project.FindResourceByName("obj_a");
			Assert.False(obj.needsRefresh);

			File.AppendAllText(Path.Combine(m_dir, "objects/obj_a/Step_0.gml"), "\ny += 1;");
			// The watcher is polled with Tick every 50 ms, up to 100 times (about five seconds),
			// until the object is flagged.
			for (int i = 0; i < 100 && !obj.needsRefresh; ++i)
			{
				Thread.Sleep(50);
				project.Watcher.Tick();
			}
			Assert.True(obj.needsRefresh);
			// The changed file is recorded relative to the project folder, using forward slashes.
			Assert.Contains("objects/obj_a/Step_0.gml", obj.modifiedFiles);
		}
	}
}
