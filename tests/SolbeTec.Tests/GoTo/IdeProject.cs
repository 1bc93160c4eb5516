using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.GoTo
{
	/// <summary>
	/// A small project opened as the IDE's current one: a script defining a function, an object and
	/// a sprite. Disposing closes it and deletes its folder.
	/// </summary>
	internal sealed class IdeProject : IDisposable
	{
		private sealed class NoModules : ILicenseModulesSource
		{
			public IEnumerable<string> Modules => Enumerable.Empty<string>();
		}

		public const string ScriptCode = "function player_jump(_height)\n{\n\treturn _height * 2;\n}\n";
		public const string VertexCode = "attribute vec3 in_Position;\nvoid main() { gl_Position = vec4(in_Position, 1.0); }\n";
		public const string FragmentCode = "void main() { gl_FragColor = vec4(1.0); }\n";

		public readonly string Dir;
		public readonly GMProject Project;

		private static string Link(string _name, string _path) => $"{{ \"name\": \"{_name}\", \"path\": \"{_path}\" }}";

		private void Write(string _rel, string _text)
		{
			string file = Path.Combine(Dir, _rel);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, _text);
		}

		/// <summary>As at start-up: the IDE class is set up before there is a file system, then the file system and languages.</summary>
		/// <remarks>Also as the test assembly loads, so a test that touches the IDE class first, in whatever order, finds it set up so.</remarks>
		[System.Runtime.CompilerServices.ModuleInitializer]
		public static void SetUpIde()
		{
			Language.Initialise();
			FileSystem.Initialise(null);
			RuntimeHelpers.RunClassConstructor(typeof(SolbeTec.IDE).TypeHandle);
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			// source control's queue, which IDE.Initialise starts and the IDE's frame ticks
			SolbeTec.Core.Utils.SourceControl.SourceControl.Initialise();
			// the target platforms' table start-up fills (ModuleStartup) before any desktop's target bar reads it
			global::A.RuntimeTargets.Initialize();
		}

		/// <param name="_roomLayers">when given, the project also holds a room rm_edit with these layers (its .yy's layers array)</param>
		/// <param name="_otherObject">when given, the project also holds an object of this name</param>
		/// <param name="_font">when true, the project also holds a font fnt_main (DejaVu Sans 12, characters 32 to 127)</param>
		/// <param name="_tileSet">when true, the project also holds a tile set ts_tiles of 16x16 tiles on a sprite spr_tiles (one 32x16 frame)</param>
		/// <param name="_otherScript">when given, the project also holds a script scr_other of this code</param>
		/// <param name="_filterDef">when given, the project's included files hold this room effect definition (datafiles/filterdef.json)</param>
		/// <param name="_spriteLayer">when true, spr_enemy holds one green frame f0 of one layer l0, as the IDE saves them (layer and frame PNGs)</param>
		/// <param name="_spine">when true, spr_enemy is a Spine sprite (its type 2) of one frame f0, its skeleton f0.json beside it, as the IDE imports a Spine json</param>
		/// <param name="_shader">when true, the project also holds a GLSL ES shader sh_tint (VertexCode, FragmentCode)</param>
		/// <param name="_playerProperties">when given, obj_player's variables (its .yy's properties array)</param>
		public IdeProject(string _scriptCode = ScriptCode, string _roomLayers = null, string _otherObject = null, bool _font = false, bool _tileSet = false, string _otherScript = null, string _filterDef = null, bool _spriteLayer = false, bool _spine = false, bool _shader = false, string _playerProperties = null)
		{
			FileIO.SetDefaultFileFunctions();
			MessageIO.SetDefaultMessageFunctions();
			// the IDE's resource scan (its "ide_loaded" handler): the types, then the editors' adapters for them
			ResourceInfo.FindAllResources();
			ResourceInfo.FindAllResourceAdapters();
			GMProject.LicenseModules = new NoModules();
			// the sequence plugin's adapters (it loads at start), and the preferences, resource preferences and styles
			// IDE.Initialise sets up: a sprite loaded without its sequence gets one from them
			SolbeTec.Tests.Sequences.SequenceEditing.SetAdapters();
			if (typeof(SolbeTec.Core.Utils.Preferences.PreferencesManager).GetField("PrefsLookup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) == null)
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Initialise(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solbetec-ide-prefs")).FullName);
			if (typeof(SolbeTec.GUI.Styles.StyleManager).GetField("Styles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) == null)
				SolbeTec.GUI.Styles.StyleManager.Initialise();
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(ResourceSettings));
			Dir = Path.Combine(Path.GetTempPath(), "solbetec-ide-" + Guid.NewGuid().ToString("N"));
			Write("Game.yyp", $@"{{ ""resourceType"": ""GMProject"", ""resourceVersion"": ""1.6"", ""name"": ""Game"",
  ""resources"": [
    {{ ""id"": {Link("scr_player_move", "scripts/scr_player_move/scr_player_move.yy")}, ""order"": 0 }},
    {{ ""id"": {Link("obj_player", "objects/obj_player/obj_player.yy")}, ""order"": 1 }},
    {{ ""id"": {Link("spr_enemy", "sprites/spr_enemy/spr_enemy.yy")}, ""order"": 2 }}{(_roomLayers == null ? "" : $@",
    {{ ""id"": {Link("rm_edit", "rooms/rm_edit/rm_edit.yy")}, ""order"": 3 }}")}{(_otherObject == null ? "" : $@",
    {{ ""id"": {Link(_otherObject, $"objects/{_otherObject}/{_otherObject}.yy")}, ""order"": 4 }}")}{(!_font ? "" : $@",
    {{ ""id"": {Link("fnt_main", "fonts/fnt_main/fnt_main.yy")}, ""order"": 5 }}")}{(!_tileSet ? "" : $@",
    {{ ""id"": {Link("spr_tiles", "sprites/spr_tiles/spr_tiles.yy")}, ""order"": 6 }},
    {{ ""id"": {Link("ts_tiles", "tilesets/ts_tiles/ts_tiles.yy")}, ""order"": 7 }}")}{(_otherScript == null ? "" : $@",
    {{ ""id"": {Link("scr_other", "scripts/scr_other/scr_other.yy")}, ""order"": 8 }}")}{(!_shader ? "" : $@",
    {{ ""id"": {Link("sh_tint", "shaders/sh_tint/sh_tint.yy")}, ""order"": 9 }}")} ],
  ""Options"": [], ""isEcma"": false, ""configs"": {{ ""name"": ""Default"", ""children"": [] }}, ""RoomOrderNodes"": [],
  ""Folders"": [], ""AudioGroups"": [], ""TextureGroups"": [{(!_tileSet ? "" : @"{ ""resourceType"": ""GMTextureGroup"", ""resourceVersion"": ""1.3"", ""name"": ""Default"", ""isScaled"": true, ""compressFormat"": ""bz2"",
  ""loadType"": ""default"", ""directory"": """", ""autocrop"": true, ""border"": 2, ""mipsToGenerate"": 0, ""groupParent"": null, ""targets"": 0, ""customOptions"": """" }")}], ""IncludedFiles"": [], ""MetaData"": {{ ""IDEVersion"": ""1.0"" }} }}");
			Write("scripts/scr_player_move/scr_player_move.yy", $@"{{ ""resourceType"": ""GMScript"", ""resourceVersion"": ""1.0"", ""name"": ""scr_player_move"",
  ""isDnD"": false, ""isCompatibility"": false, ""parent"": {Link("Game", "Game.yyp")} }}");
			Write("scripts/scr_player_move/scr_player_move.gml", _scriptCode);
			Write("objects/obj_player/obj_player.yy", $@"{{ ""resourceType"": ""GMObject"", ""resourceVersion"": ""1.0"", ""name"": ""obj_player"",
  ""spriteId"": null, ""visible"": true, ""eventList"": [], ""properties"": [{_playerProperties}], ""overriddenProperties"": [], ""physicsShapePoints"": [],
  ""parent"": {Link("Game", "Game.yyp")} }}");
			Write("sprites/spr_enemy/spr_enemy.yy", $@"{{ ""resourceType"": ""GMSprite"", ""resourceVersion"": ""1.0"", ""name"": ""spr_enemy"",{(!_spine ? "" : @" ""type"": 2,")}
  ""width"": 16, ""height"": 16, ""frames"": [{(!_spriteLayer && !_spine ? "" : @"{ ""resourceType"": ""GMSpriteFrame"", ""resourceVersion"": ""1.1"", ""name"": ""f0"" }")}],
  ""layers"": [{(!_spriteLayer ? "" : @"{ ""resourceType"": ""GMImageLayer"", ""resourceVersion"": ""1.0"", ""name"": ""l0"", ""displayName"": ""default"", ""visible"": true, ""opacity"": 100.0 }")}],
  ""parent"": {Link("Game", "Game.yyp")} }}");
			if (_spriteLayer)
				foreach (string png in new[] { "sprites/spr_enemy/f0.png", "sprites/spr_enemy/layers/f0/l0.png" })
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, png)));
					File.WriteAllBytes(Path.Combine(Dir, png), TelvoTia.GetBinaryPNG(16, 16, Enumerable.Repeat(0xFF00FF00u, 16 * 16).ToArray()));
				}

			if (_spine)
				Write("sprites/spr_enemy/f0.json", @"{ ""skeleton"": { ""spine"": ""3.8.99"", ""width"": 16, ""height"": 16 }, ""bones"": [ { ""name"": ""root"" } ], ""slots"": [], ""skins"": [ { ""name"": ""default"", ""attachments"": {} } ], ""animations"": {} }");

			if (_otherScript != null)
			{
				Write("scripts/scr_other/scr_other.yy", $@"{{ ""resourceType"": ""GMScript"", ""resourceVersion"": ""1.0"", ""name"": ""scr_other"",
  ""isDnD"": false, ""isCompatibility"": false, ""parent"": {Link("Game", "Game.yyp")} }}");
				Write("scripts/scr_other/scr_other.gml", _otherScript);
			}
			if (_shader)
			{
				Write("shaders/sh_tint/sh_tint.yy", $@"{{ ""resourceType"": ""GMShader"", ""resourceVersion"": ""1.0"", ""name"": ""sh_tint"", ""type"": 1,
  ""parent"": {Link("Game", "Game.yyp")} }}");
				Write("shaders/sh_tint/sh_tint.vsh", VertexCode);
				Write("shaders/sh_tint/sh_tint.fsh", FragmentCode);
			}
			if (_otherObject != null)
				Write($"objects/{_otherObject}/{_otherObject}.yy", $@"{{ ""resourceType"": ""GMObject"", ""resourceVersion"": ""1.0"", ""name"": ""{_otherObject}"",
  ""spriteId"": null, ""visible"": true, ""eventList"": [], ""properties"": [], ""overriddenProperties"": [], ""physicsShapePoints"": [],
  ""parent"": {Link("Game", "Game.yyp")} }}");
			if (_font)
				Write("fonts/fnt_main/fnt_main.yy", $@"{{ ""resourceType"": ""GMFont"", ""resourceVersion"": ""1.0"", ""name"": ""fnt_main"",
  ""fontName"": ""DejaVu Sans"", ""styleName"": ""Book"", ""size"": 12.0, ""bold"": false, ""italic"": false, ""AntiAlias"": 1,
  ""ranges"": [ {{ ""lower"": 32, ""upper"": 127 }} ], ""sampleText"": ""abc"", ""includeTTF"": false, ""canGenerateBitmap"": true,
  ""parent"": {Link("Game", "Game.yyp")} }}");
			if (_tileSet)
			{
				Write("sprites/spr_tiles/spr_tiles.yy", $@"{{ ""resourceType"": ""GMSprite"", ""resourceVersion"": ""1.0"", ""name"": ""spr_tiles"",
  ""width"": 32, ""height"": 16, ""frames"": [ {{ ""resourceType"": ""GMSpriteFrame"", ""resourceVersion"": ""1.1"", ""name"": ""f0"" }} ], ""layers"": [],
  ""parent"": {Link("Game", "Game.yyp")} }}");
				File.WriteAllBytes(Path.Combine(Dir, "sprites/spr_tiles/f0.png"), TelvoTia.GetBinaryPNG(32, 16, Enumerable.Repeat(0xFF0000FFu, 32 * 16).ToArray()));
				Write("tilesets/ts_tiles/ts_tiles.yy", $@"{{ ""resourceType"": ""GMTileSet"", ""resourceVersion"": ""1.0"", ""name"": ""ts_tiles"",
  ""spriteId"": {Link("spr_tiles", "sprites/spr_tiles/spr_tiles.yy")}, ""tileWidth"": 16, ""tileHeight"": 16, ""tile_count"": 2, ""out_columns"": 2,
  ""autoTileSets"": [], ""tileAnimationFrames"": [], ""parent"": {Link("Game", "Game.yyp")} }}");
			}
			if (_roomLayers != null)
				Write("rooms/rm_edit/rm_edit.yy", $@"{{ ""resourceType"": ""GMRoom"", ""resourceVersion"": ""1.0"", ""name"": ""rm_edit"", ""layers"": [ {_roomLayers} ],
  ""instanceCreationOrder"": [], ""roomSettings"": {{ ""inheritRoomSettings"": false, ""Width"": 640, ""Height"": 480, ""persistent"": false }},
  ""views"": [], ""parent"": {Link("Game", "Game.yyp")} }}");

			if (_filterDef != null)
				Write("datafiles/filterdef.json", _filterDef);

			// the macros the IDE sets at start-up and as it opens a project
			if (!MacroExpansion.IsReady())
				DefaultMacros.RegisterDefaultMacros();
			DefaultMacros.SetProjectFileNameMacros(Path.Combine(Dir, "Game.yyp"));
			var done = new ManualResetEventSlim();
			GMProject loaded = null;
			Assert.True(ProjectInfo.LoadProject(Path.Combine(Dir, "Game.yyp"), true,
				r => { loaded = r as GMProject; done.Set(); }, (r, p) => { }, r => done.Set()));
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "load did not finish");
			Assert.True(SpinWait.SpinUntil(() => ProjectInfo.Loading == null, 5000));
			Project = loaded;
			Assert.NotNull(Project);
			SolbeTec.IDE.LoadProjectComplete();
		}

		public void Dispose()
		{
			SolbeTec.IDE.CloseProjectImmediate();
			// the file and source-control operations still queued run out, as the IDE's frames would run them
			// (one left waiting holds up every later project's operations)
			var running = typeof(SolbeTec.FileAPI.SourceControlAction).GetField("ms_running", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			var scmQueue = typeof(SolbeTec.Core.Utils.SourceControl.SourceControl).GetField("FileQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			SpinWait.SpinUntil(() =>
			{
				if (running.GetValue(null) == null)
					return true;
				FileSystem.Tick(false);
				if (scmQueue.GetValue(null) != null)
					SolbeTec.Core.Utils.SourceControl.SourceControl.Tick();
				return running.GetValue(null) == null;
			}, 10000);
			// one that never ran out is dropped with those queued behind it, so it holds up no later test's
			running.SetValue(null, null);
			((System.Collections.Generic.Queue<SolbeTec.FileAPI.SourceControlAction>)typeof(SolbeTec.FileAPI.SourceControlAction).GetField("ms_pending", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}
}
