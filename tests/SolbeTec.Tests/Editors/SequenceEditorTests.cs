using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The sequence editor plugin loaded by the plugin manager beside the IDE's skin, opened on a
	/// sequence of an open project by its create command, and the sequence edited in its dope sheet.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class SequenceEditorTests
	{
		[Fact]
		public void ASequenceGetsASpriteTrackKeysAndAMomentAndPlaysItsHeadForward()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				// the preferences' load, which gives the code editor (the moment popup's text box) its settings
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				// the desktop the moment's popup opens on
				SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
				global::SolbeTec.IDE.MasterDesktopID = desk.Manager.AddDesktopEmpty(0, 0, 1280, 800, "sequence editor", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				// the splash screen's "ide_loaded", on which the sequence extensions (the track kinds) are found
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy");
				var sequence = new GMSequence { name = "seq_intro", length = 120 };
				Assert.True(project.Project.AddResourceToProject(sequence, project.Project, true, true));
				object editor = Command.execute("open_sequence_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sequence });
				var window = Assert.IsType<Window>(editor.GetType().GetProperty("Window").GetValue(editor));
				var dopeSheet = Assert.IsType<SequenceDopeSheet>(editor.GetType().GetProperty("DopeSheet").GetValue(editor));
				desk.Manager.UpdateLayout(1280, 800);

				// the sprite dropped on the track list makes its track, keyed from the head for a second; a second key after it
				((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = sprite }, null, 0);
				var track = Assert.IsAssignableFrom<GMGraphicTrack>(Assert.Single(sequence.tracks));
				dopeSheet.AddKey(60, new List<GMBaseTrack> { track }, false);
				Assert.Equal(new[] { 0f, 60f }, track.adapter<GMTrackAdapter>().getKeyframes().Select(_k => _k.Key));
				desk.Manager.UpdateLayout(1280, 800);

				// a moment at frame 10 calls the project's function (known once the code publisher has parsed its
				// script), named in the moment's popup
				CodePublisher.SetActive(true);
				var code = (SolbeTec.TextEditor.GMLDef)SolbeTec.TextEditor.TextEditorManager.CodeDef;
				Assert.True(System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); code.Tick(); return code.GetFunctionsCodeCompletionList("", true).Any(_f => _f.Name == "player_jump"); }, 10000), "not parsed");
				dopeSheet.BeginEditMoment(10);
				var popup = desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).WindowList.OfType<Window>().Last(_w => _w.FindGadget("textbox_events") != null);
				popup.FindGadget<TextBox>("textbox_events").Text = "player_jump";
				popup.FindGadget<Button>("btn_ok").ClickButton();
				Assert.True(System.Threading.SpinWait.SpinUntil(() => { desk.Manager.UpdateLayout(1280, 800); desk.Manager.PostLayout(); return sequence.moments?.Keyframes?.Count == 1; }, 5000), "no moment");
				Assert.Equal("player_jump", Assert.Single(sequence.moments.Keyframes[0].GetValue(0).Events));

				// the play hotkey's action starts the head, which each frame moves on
				editor.GetType().GetMethod("TogglePlay").Invoke(editor, null);
				WindowManager.OnProcess.Throw(TimeSpan.FromSeconds(0.5));
				Assert.True(sequence.headPosition > 0, $"head at {sequence.headPosition}");
				window.Close(eWindowCloseReason.Cancel);
				CodePublisher.SetActive(false);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void AClickedItemsToolboxOpensTheActionWindowWhichDrawsTheChainToItsTarget()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, canvas, actionWindow) = OpenActionWindow(desk, project, "seq_chain");

				// the other sprite picked in its target list: the frame draws the chain from the item to it (its colour,
				// segments and thickness the sequence preferences')
				var targets = actionWindow.FindGadget<ComboBox>("combo_target");
				Click(desk, targets.AbsoluteContentRect);
				var other = targets.SelectionListBox.Items.Single(_g => _g.Tag is CanvasItem _i && _i != canvas.ActiveToolbox.Targets[0]);
				Click(desk, other.AbsoluteContentRect);
				Assert.True(((CanvasItem)other.Tag).IsHighlighted);
				canvas.RequireRenderEditor = true;
				Assert.True(global::SolbeTec.IDE.DisplayDesktop(WindowManager.CurrentDesktopID));
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void TheActionWindowsPickWhipDraggedOntoTheOtherSpriteMakesItTheTarget()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, canvas, actionWindow) = OpenActionWindow(desk, project, "seq_whip");
				var other = canvas.FindCanvasItem(((GMSequence)project.Project.FindResourceByName("seq_whip")).tracks[1]);
				rect bounds = canvas.ChildRectToGadgetRect(other.GlobalBounds);
				var whip = actionWindow.FindGadget<Button>("btn_pickwhip").AbsoluteContentRect;

				// pressed on the pick-whip, dragged onto the other sprite and let go there
				desk.Manager.HandleMouse((int)(whip.x + whip.w / 2), (int)(whip.y + whip.h / 2), eMouseButtons.Left);
				int x = (int)(canvas.AbsoluteContentRect.x + bounds.x + bounds.w / 2), y = (int)(canvas.AbsoluteContentRect.y + bounds.y + bounds.h / 2);
				desk.Manager.HandleMouse(x, y, eMouseButtons.Left);
				desk.Manager.HandleMouse(x, y, eMouseButtons.None);

				Assert.False(PickWhip.Active);
				Assert.True(other.IsHighlighted);
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		// the editor opened on a sequence with two sprites, the first clicked on the canvas, whose toolbox's add-action
		// button opens the action window
		private static (object, SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas, CanvasItemActionWindow) OpenActionWindow(GuiDesk _desk, IdeProject _project, string _name)
		{
			// the desktop (with its workspace) the editor and its canvas windows open on
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			global::SolbeTec.IDE.MasterDesktopID = _desk.Manager.AddDesktop(0, 0, 1280, 800, "sequence editor");
			Command.execute("ide_loaded");
			var sequence = new GMSequence { name = _name, length = 60 };
			Assert.True(_project.Project.AddResourceToProject(sequence, _project.Project, true, true));
			object editor = Command.execute("open_sequence_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sequence });
			var dopeSheet = (SequenceDopeSheet)editor.GetType().GetProperty("DopeSheet").GetValue(editor);
			var canvas = (SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas)editor.GetType().GetProperty("Canvas").GetValue(editor);
			var sprite = _project.Project.FindResourceByName("spr_enemy");
			((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = sprite }, null, 0);
			((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = sprite }, null, 0);
			SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.ClearState();
			// (the canvas shows the new tracks on the next frame)
			WindowManager.OnProcess.Throw(TimeSpan.Zero);
			_desk.Manager.UpdateLayout(1280, 800);

			var item = canvas.FindCanvasItem(sequence.tracks[0]);
			// (the view moved onto it, clear of the canvas's zoom widget)
			canvas.PanToArea(item.GlobalBounds);
			_desk.Manager.UpdateLayout(1280, 800);
			rect bounds = canvas.ChildRectToGadgetRect(item.GlobalBounds);
			Click(_desk, new rect(canvas.AbsoluteContentRect.x + bounds.x, canvas.AbsoluteContentRect.y + bounds.y, bounds.w, bounds.h));
			Assert.NotNull(canvas.ActiveToolbox);
			Click(_desk, canvas.ActiveToolbox.FindGadget<ToggleButton>("btn_addaction").AbsoluteContentRect);
			return (editor, canvas, Assert.Single(_desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<CanvasItemActionWindow>()));
		}

		private static void Click(GuiDesk _desk, rect _r)
		{
			int x = (int)(_r.x + _r.w / 2), y = (int)(_r.y + _r.h / 2);
			foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				_desk.Manager.HandleMouse(x, y, buttons);
				_desk.Manager.UpdateLayout(1280, 800);
			}
		}

		[Fact]
		public void ASpriteDraggedOntoAnEmptySequenceMakesItsTrack()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_empty");
				var sprite = project.Project.FindResourceByName("spr_enemy");

				// the sprite, carried as the asset browser's rows carry it, dragged with the mouse onto the empty panel
				rect empty = dopeSheet.FindGadget("dopesheet_empty_panel").AbsoluteContentRect;
				var row = desk.Window(null, 16, 16);
				row.Tag = sprite;
				row.AllowDrag = true;
				foreach (var (x, y, buttons) in new[] { (8f, 8f, eMouseButtons.None), (8f, 8f, eMouseButtons.Left), (empty.x + empty.w / 2, empty.y + empty.h / 2, eMouseButtons.Left), (empty.x + empty.w / 2, empty.y + empty.h / 2, eMouseButtons.None) })
				{
					desk.Manager.HandleMouse((int)x, (int)y, buttons);
					desk.Manager.UpdateLayout(1280, 800);
				}

				Assert.Same(sprite, Assert.IsAssignableFrom<GMGraphicTrack>(Assert.Single(sequence.tracks)).adapter<GMTrackAdapter>().getDefaultResource());
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void ALengthTypedIntoTheLengthBoxIsTheSequencesAndZeroIsClampedToOneFrame()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_length");
				var length = dopeSheet.FindGadget<NumericTextBox>("sequence_length");

				Type(desk, length, "45");
				Assert.Equal(45, sequence.length);
				Type(desk, length, "0");
				Assert.Equal(1, sequence.length);
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void TheCanvasEditPanelsFlipButtonTurnsTheSpriteOver()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_flip");
				var canvas = (SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas)editor.GetType().GetProperty("Canvas").GetValue(editor);
				((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = project.Project.FindResourceByName("spr_enemy") }, null, 0);
				var track = Assert.Single(sequence.tracks);
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.ClearState();
				WindowManager.OnProcess.Throw(TimeSpan.Zero);
				desk.Manager.UpdateLayout(1280, 800);

				// the sprite clicked on the canvas, its toolbox's edit button opens the edit panel, whose flip button is clicked: its x scale box shows the sprite turned over
				var item = canvas.FindCanvasItem(track);
				canvas.PanToArea(item.GlobalBounds);
				desk.Manager.UpdateLayout(1280, 800);
				rect bounds = canvas.ChildRectToGadgetRect(item.GlobalBounds);
				Click(desk, new rect(canvas.AbsoluteContentRect.x + bounds.x, canvas.AbsoluteContentRect.y + bounds.y, bounds.w, bounds.h));
				Click(desk, canvas.ActiveToolbox.FindGadget<ToggleButton>("btn_edit").AbsoluteContentRect);
				var panel = Assert.Single(desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<CanvasItemEditWindow>());
				Click(desk, panel.FindGadget<Button>("btn_flip_h").AbsoluteContentRect);

				Assert.Equal(-1f, panel.FindGadget<NumericTextBox>("txt_xscale").Value);
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void KeysAddedAtTwoFramesForTwoPositionsOfTheSpriteAreSavedWithThosePositions()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_keys");
				var canvas = (SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas)editor.GetType().GetProperty("Canvas").GetValue(editor);
				((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = project.Project.FindResourceByName("spr_enemy") }, null, 0);
				var track = Assert.Single(sequence.tracks);
				var position = track.adapter<GMTrackAdapter>().getParameterByName("position");
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.ClearState();
				WindowManager.OnProcess.Throw(TimeSpan.Zero);
				var item = canvas.FindCanvasItem(track);
				canvas.PanToArea(item.GlobalBounds);
				desk.Manager.UpdateLayout(1280, 800);
				rect bounds = canvas.ChildRectToGadgetRect(item.GlobalBounds);
				int x = (int)(canvas.AbsoluteContentRect.x + bounds.x + bounds.w / 2), y = (int)(canvas.AbsoluteContentRect.y + bounds.y + bounds.h / 2);

				// at frame 0 the sprite clicked, (40,25) typed into its edit panel's boxes and the position row keyed (its menu's Add key)
				Click(desk, new rect(x, y, 1, 1));
				Click(desk, canvas.ActiveToolbox.FindGadget<ToggleButton>("btn_edit").AbsoluteContentRect);
				var panel = Assert.Single(desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).OnTopWindowList.OfType<CanvasItemEditWindow>());
				Type(desk, panel.FindGadget<NumericTextBox>("txt_x"), "40");
				Type(desk, panel.FindGadget<NumericTextBox>("txt_y"), "25");
				dopeSheet.AddKey(0, new List<GMBaseTrack> { position }, false);
				// at frame 45 (typed into the head box) the sprite dragged with the mouse by (50,40) pixels (from its first step) and keyed
				Type(desk, dopeSheet.FindGadget<NumericTextBox>("head_position"), "45");
				Frame(desk);
				bounds = canvas.ChildRectToGadgetRect(item.GlobalBounds);
				x = (int)(canvas.AbsoluteContentRect.x + bounds.x + bounds.w / 2);
				y = (int)(canvas.AbsoluteContentRect.y + bounds.y + bounds.h / 2);
				foreach (var (dx, dy, buttons) in new[] { (0, 0, eMouseButtons.None), (0, 0, eMouseButtons.Left), (1, 0, eMouseButtons.Left), (51, 40, eMouseButtons.Left), (51, 40, eMouseButtons.None) })
				{
					desk.Manager.HandleMouse(x + dx, y + dy, buttons);
					desk.Manager.UpdateLayout(1280, 800);
				}
				dopeSheet.AddKey(45, new List<GMBaseTrack> { position }, false);
				// (keyed, the sprite stands where it was let go, its pending move cleared)
				Frame(desk);
				Assert.Equal(bounds.x + 50, canvas.ChildRectToGadgetRect(item.GlobalBounds).x);

				// the sequence saved: its .yy's position track (the last of that name, as the parameter lookup takes it) holds the two keys with the two positions
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { sequence });
				using var yy = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(project.Dir, "sequences", "seq_keys", "seq_keys.yy")));
				var keys = yy.RootElement.GetProperty("tracks")[0].GetProperty("tracks").EnumerateArray().Last(_t => _t.GetProperty("name").GetString() == "position").GetProperty("keyframes").GetProperty("Keyframes").EnumerateArray();
				// (the canvas's zoom: the 16-pixel sprite's width on screen)
				float zoom = bounds.w / 16f;
				Assert.Equal(new[] { (0f, 40f, 25f), (45f, 40 + 50 / zoom, 25 + 40 / zoom) }, keys.Select(_k => (_k.GetProperty("Key").GetSingle(), _k.GetProperty("Channels").GetProperty("0").GetProperty("RealValue").GetSingle(), _k.GetProperty("Channels").GetProperty("1").GetProperty("RealValue").GetSingle())));
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void TheTopTwoOfThreeSpritesGroupedOnTheCanvasHaveTheirGroupOnTop()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_group");
				var canvas = (SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas)editor.GetType().GetProperty("Canvas").GetValue(editor);
				for (int i = 0; i < 3; i++)
					((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = project.Project.FindResourceByName("spr_enemy") }, null, 0);
				var sprites = sequence.tracks.ToList();
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.ClearState();
				WindowManager.OnProcess.Throw(TimeSpan.Zero);

				// the canvas menu's Group Selected on the first two sprites: the group takes their place, above the third
				canvas.GroupSelected(sprites.Take(2).Select(canvas.FindCanvasItem).ToList());

				var group = Assert.IsType<GMGroupTrack>(sequence.tracks[0]);
				Assert.Equal(sprites.Take(2), group.tracks.OfType<GMGraphicTrack>());
				Assert.Same(sprites[2], sequence.tracks[1]);
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void AKeyAddedOnASelectedSpriteTrackLeavesItsCurveDrivenPositionAlone()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_curve");
				((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = project.Project.FindResourceByName("spr_enemy") }, null, 0);
				var track = Assert.Single(sequence.tracks);
				// the sprite's position driven by an embedded curve of two channels over the whole sequence
				var position = track.adapter<GMTrackAdapter>().getParameterByName("position");
				var curve = new GMAnimCurve { name = "curve_path", function = eAnimCurveType.Linear };
				foreach (string channel in new[] { "x", "y" })
					curve.AddChannel(new GMAnimCurveChannel { name = channel, points = new ResourceList<CurvePoint> { new CurvePoint(0, 0), new CurvePoint(1, 1) } });
				Assert.True(position.adapter<GMParameterTrackAdapter>().setAnimCurve(0, 90, curve, true));
				var before = position.adapter<GMTrackAdapter>().getKeyframes().Select(_k => _k.Key).ToList();
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.ClearState();

				// the sprite track selected and a key added at frame 30, as the add-key button does
				dopeSheet.SelectTrack(track);
				dopeSheet.AddKey(30);

				Assert.Equal(before, position.adapter<GMTrackAdapter>().getKeyframes().Select(_k => _k.Key));
				Assert.True(position.adapter<GMParameterTrackAdapter>().hasAnimCurve());
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		[Fact]
		public void AMessageNamedInANewEventPinsPopupIsTheSequencesEvent()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (editor, dopeSheet, sequence) = OpenEditor(desk, project, "seq_event");

				// an event at frame 20 on the dope sheet's event row, its message named in the pin's popup
				dopeSheet.BeginEditEvent(20);
				var popup = desk.Manager.GetDesktopDetails(WindowManager.CurrentDesktopID).WindowList.OfType<Window>().Last(_w => _w.FindGadget("textbox_events") != null);
				popup.FindGadget<TextBox>("textbox_events").Text = "msg_hit";
				popup.FindGadget<Button>("btn_ok").ClickButton();

				var key = Assert.Single(sequence.events.Keyframes);
				Assert.Equal(20f, key.Key);
				Assert.Equal("msg_hit", Assert.Single(key.GetValue(0).Events));
				Assert.Equal("msg_hit", Assert.Single(dopeSheet.Tracks.Pins.OfType<EventPin>()).LabelText);
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}

		// The project layout saved with a curve, an audio emitter, a vector sprite or a sequence open in its editor:
		// that editor closed and the layout loaded back, as the load-layout command loads it, reopens the editor on
		// it; loaded again while that editor is open, the layout leaves it the one editor of its resource.
		[Fact]
		public void ACurveEditorInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded()
			=> ReopensFromLayout("open_curve_editor", "m_openEditors", _p => new GMAnimCurve { name = "curve_fade", function = eAnimCurveType.Linear });

		[Fact]
		public void AnAudioEmitterEditorInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded()
			=> ReopensFromLayout("open_audio_emitter_editor", "m_openEditors", _p => new GMAudioEmitter { name = "emitter_rain" });

		[Fact]
		public void AShapeViewerInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded()
			=> ReopensFromLayout("yy_open_shape_viewer", "m_openEditors", _p => { var sprite = (GMSprite)_p.FindResourceByName("spr_enemy"); sprite.type = eGMSpriteType.Vector; return sprite; });

		[Fact]
		public void ASequenceEditorInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded()
			=> ReopensFromLayout("open_sequence_editor", "ms_openEditors", _p => new GMSequence { name = "seq_layout", length = 60 });

		private static void ReopensFromLayout(string _command, string _openEditors, Func<GMProject, ResourceBase> _resource)
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				ResourceBase resource = _resource(project.Project);
				if (resource.project == null)
					Assert.True(project.Project.AddResourceToProject(resource, project.Project, true, true));
				object editor = Command.execute(_command, (IReadOnlyList<ResourceBase>)new List<ResourceBase> { resource });
				var open = (System.Collections.IDictionary)editor.GetType().GetField(_openEditors, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				Window Of(object _editor) => (Window)(_editor.GetType().GetField("m_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_editor)
					?? _editor.GetType().GetProperty("Window").GetValue(_editor));
				string file = System.IO.Path.Combine(project.Dir, "layout.xml");
				SolbeTec.User.UserPrefs.ProjectLayout.SaveAtPath(file);
				Of(editor).Close(eWindowCloseReason.Cancel);
				Assert.False(open.Contains(resource));

				SolbeTec.User.UserPrefs.ProjectLayout.LoadLayoutFile(file);
				Assert.True(open.Contains(resource), "not reopened");
				object reopened = open[resource];
				SolbeTec.User.UserPrefs.ProjectLayout.LoadLayoutFile(file);
				Assert.Same(reopened, open[resource]);
				Of(reopened).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"));
		}

		// The same with a sound in its editor or the mixer, a path, a tile set, a font, a timeline or an object open in
		// its editor: the editor closed and the layout loaded back reopens it.
		[Theory]
		[InlineData("open_sound_editor", "OpenSoundEditors")]
		[InlineData("open_sound_mixer", "OpenSoundMixers")]
		[InlineData("open_path_editor", "OpenPathEditors")]
		[InlineData("open_tileset_editor", "OpenTileSets")]
		[InlineData("open_font_editor", "OpenFontEditors")]
		[InlineData("open_timeline_editor", "OpenEditors")]
		[InlineData("open_object_editor", "OpenObjectEditors")]
		public void AnEditorInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded(string _command, string _openEditors)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject(_font: true, _tileSet: true);
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				project.Project.defaultScriptType = eDefaultScriptType.GML;
				ResourceBase resource = _command switch
				{
					"open_path_editor" => new GMPath { name = "path_layout" },
					"open_tileset_editor" => project.Project.FindResourceByName("ts_tiles"),
					"open_font_editor" => project.Project.FindResourceByName("fnt_main"),
					"open_timeline_editor" => new GMTimeline { name = "tl_layout", momentList = new ResourceList<GMMoment>() },
					"open_object_editor" => project.Project.FindResourceByName("obj_player"),
					_ => SoundEditorTests.AddSound(project, "snd_layout"),
				};
				if (resource.project == null)
					Assert.True(project.Project.AddResourceToProject(resource, project.Project, true, true));
				object editor = Command.execute(_command, (IReadOnlyList<ResourceBase>)new List<ResourceBase> { resource });
				var open = (System.Collections.IDictionary)editor.GetType().GetField(_openEditors, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).GetValue(null);
				// the editor's window: the map's entry for the resource (the mixer's by its own id), or its module's or pair's
				Window Of(object _open) => _open as Window ?? (_open.GetType().GetField("m_editorWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_open)
					?? _open.GetType().GetProperty("Value")?.GetValue(_open)) as Window ?? (Window)desk.Manager.ActiveWindow;
				object Opened() => open.Contains(resource) ? open[resource] : open.Values.Cast<object>().Single();
				int count = open.Count;
				string file = System.IO.Path.Combine(project.Dir, "layout.xml");
				SolbeTec.User.UserPrefs.ProjectLayout.SaveAtPath(file);
				Of(Opened()).Close(eWindowCloseReason.Cancel);
				Assert.Equal(count - 1, open.Count);

				SolbeTec.User.UserPrefs.ProjectLayout.LoadLayoutFile(file);
				Assert.Equal(count, open.Count);
				Of(Opened()).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("PathEditor", "PathEditor"), ("TileSetEditor", "TileSetEditor"), ("SoundEditor", "SoundEditor"),
				("FontEditor", "FontEditor"), ("TimelineEditor", "TimelineEditor"), ("ObjectEditor", "ObjectEditor"));
		}

		// the editor opened by its command on a new, empty sequence of 90 frames
		private static (object, SequenceDopeSheet, GMSequence) OpenEditor(GuiDesk _desk, IdeProject _project, string _name)
		{
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			global::SolbeTec.IDE.MasterDesktopID = _desk.Manager.AddDesktop(0, 0, 1280, 800, "sequence editor");
			Command.execute("ide_loaded");
			var sequence = new GMSequence { name = _name, length = 90 };
			Assert.True(_project.Project.AddResourceToProject(sequence, _project.Project, true, true));
			object editor = Command.execute("open_sequence_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sequence });
			_desk.Manager.UpdateLayout(1280, 800);
			return (editor, (SequenceDopeSheet)editor.GetType().GetProperty("DopeSheet").GetValue(editor), sequence);
		}

		// a click in _box, its text taken out (End, Backspace), _text typed and Enter
		private static void Type(GuiDesk _desk, NumericTextBox _box, string _text)
		{
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			Click(_desk, _box.AbsoluteContentRect);
			Press(_desk, global::Core.CoreOS.Input.Key.End, global::Core.CoreOS.Input.Scancode.End);
			while (_box.Text.Length > 0)
				Press(_desk, global::Core.CoreOS.Input.Key.BackSpace, global::Core.CoreOS.Input.Scancode.Backspace);
			SdlKeys.Type(_text);
			Frame(_desk);
			Press(_desk, global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);
		}

		private static void Press(GuiDesk _desk, global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scancode)
		{
			SdlKeys.Press(_key, _scancode);
			Frame(_desk);
		}

		private static void Frame(GuiDesk _desk)
		{
			_desk.Manager.Tick();
			_desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
			_desk.Manager.PostInput();
			_desk.Manager.UpdateLayout(1280, 800);
			_desk.Manager.PostLayout();
			_desk.Manager.Process(TimeSpan.FromMilliseconds(20));
		}

		[Fact]
		public void ATrackCopiedAndPastedThroughTheDopeSheetsCommandsIsThereTwice()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				var sequence = new GMSequence { name = "seq_copy", length = 60 };
				Assert.True(project.Project.AddResourceToProject(sequence, project.Project, true, true));
				object editor = Command.execute("open_sequence_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sequence });
				var dopeSheet = (SequenceDopeSheet)editor.GetType().GetProperty("DopeSheet").GetValue(editor);
				((SequenceDopeSheetHierarchy)dopeSheet.Hierarchy).OnReceiveDroppedGadget.Throw(new Label { Tag = project.Project.FindResourceByName("spr_enemy") }, null, 0);
				var track = Assert.Single(sequence.tracks);
				// (no key held: the keyboard's state as the start leaves it)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.ClearState();
				dopeSheet.SelectTrack(track);

				// the track menu's Copy and Paste, as its entries run them
				Command.execute("sequence_editor_copy");
				Command.execute("sequence_editor_paste");

				Assert.Equal(2, sequence.tracks.Count);
				Assert.NotSame(track, sequence.tracks[0]);
				Assert.Equal(track.name, sequence.tracks[0].name);
				((Window)editor.GetType().GetProperty("Window").GetValue(editor)).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("Alice", "Alice"), ("ImageEditor", "ImageEditor"));
		}
	}
}
