using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The object editor plugin loaded by the plugin manager beside the IDE's skin and strings,
	/// opened by its open command on an object of an opened project, and the object edited in its
	/// windows.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class ObjectEditorTests
	{
		/// <summary>The window the editor has just opened (and focused).</summary>
		private static GUIBase Opened(GuiDesk _desk) => _desk.Manager.ActiveWindow ?? _desk.Manager.ActiveGadget?.GetParentWindow();

		[Fact]
		public void AnObjectGetsACreateEventAParentAndASprite()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			// as IDE.Initialise makes them (the shortcuts read the keys typed in the code editor)
			SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			typeof(SolbeTec.IDE).GetProperty("ScriptLangSelect").SetValue(null, new ScriptLangSelectDialog());
			EditorPlugin.Run(() =>
			{
				// the preferences' load, which sets code editor 1 up
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject(_otherObject: "obj_base");
				// a project whose new scripts and events are code
				project.Project.defaultScriptType = eDefaultScriptType.GML;
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy");
				var parent = (GMObject)project.Project.FindResourceByName("obj_base");

				object module = Command.execute("open_object_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { player });
				var editor = (Window)module.GetType().GetField("m_editorWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);

				// the events window opens with the editor; its add button shows the events menu
				GUIBase events = Opened(desk);
				events.FindGadget<Button>("add_event_button").ClickButton();
				// (on the master desktop, whose chrome docks the events window)
				var menu = desk.Manager.Desktops.SelectMany(_d => desk.Manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Single(_m => _m.IsActive);
				// the user's default comment for new events
				string comment = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Object Editor.defaultcomment", "");
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("machine.Object Editor.defaultcomment", "// made in the test\n");
				try { ((Button)menu.RetrieveEntry("create", true)).ClickButton(); }
				finally { SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("machine.Object Editor.defaultcomment", comment); }
				GMEvent create = Assert.Single(player.eventList);
				Assert.Equal(GMEvent.EV_CREATE, create.eventType);
				string code = Path.Combine(project.Dir, "objects", "obj_player", create.GetCodePath());
				Assert.Equal("// made in the test\n", File.ReadAllText(code));
				// a frame's input pass, on which the event list opens the new event's code
				desk.Manager.PostInput();
				// it holds code editor 1 on the event's code; typing reaches the event's document
				var tab = (SolbeTec.GUI.Gadgets.Documents.TextDocumentTabItem)Assert.Single(SolbeTec.GUI.Gadgets.Documents.DocumentTabItem.FindAllDocumentTabs(create));
				// (the new event saved with the project first, so only the typing below leaves it changed)
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				var input = new global::FendaRen.Input.InputState();
				input.KeyEvents.AddRange("x = 1;".Select(_c => new global::FendaRen.Input.KeyPressEvent(_c)));
				SolbeTec.TextEditor.TextEditorManager.ProcessInput(tab.GetDocument(), input);
				Assert.Equal("x = 1;// made in the test\n", tab.GetDocument().GetDocument().GetText());
				// Ctrl+S writes the event's code
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Assert.Equal("x = 1;// made in the test\n", File.ReadAllText(code));

				// (the editor's window, which the test's IDE has no workspace for, on the desktop)
				desk.Manager.AddWindow(editor);
				desk.Layout();
				desk.DragTag(sprite, editor.FindGadget("sprite_selector"));
				Assert.Same(sprite, player.spriteId);

				editor.FindGadget<Button>("parent_button").ClickButton();
				var parentWindow = (Window)Opened(desk);
				desk.Manager.AddWindow(parentWindow);
				desk.Layout();
				// (onto the panel's lower edge: the window is placed above the small desktop's top)
				rect panel = parentWindow.FindGadget("parent_drop_panel").AbsoluteContentRect;
				desk.DragTag(parent, panel.x + panel.w / 2, panel.bottom - 4);
				Assert.Same(parent, player.parentObjectId);

				var done = new ManualResetEventSlim();
				bool ok = false;
				project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(30000) && ok, "save failed");
				string yy = File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy"));
				Assert.Contains("\"spr_enemy\"", yy);
				Assert.Contains("\"obj_base\"", yy);
				Assert.Contains("\"eventType\":0", yy.Replace(" ", ""));
				foreach (Window window in new[] { parentWindow, (Window)events, (Window)tab.GetParentWindow(), editor })
					window.Close(eWindowCloseReason.Cancel);
				CodePublisher.SetActive(false);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("ObjectEditor", "ObjectEditor"));
		}

		// The variables window's add button shows the new variable's row (the skin's row layout is
		// the row type the window makes), saved with the object; a child's window shows it inherited.
		[Fact]
		public void AVariableAddedIsShownSavedAndInheritedByAChild()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject(_otherObject: "obj_base");
				var parent = (GMObject)project.Project.FindResourceByName("obj_base");
				var child = (GMObject)project.Project.FindResourceByName("obj_player");
				child.parentObjectId = parent;
				var windows = new List<Window>();
				// the object's editor opened by its command; its Variables button opens the variables window
				GUIBase Variables(GMObject _object)
				{
					object module = Command.execute("open_object_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { _object });
					var editor = (Window)module.GetType().GetField("m_editorWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
					windows.Add(editor);
					editor.FindGadget<Button>("properties_button").ClickButton();
					var variables = (Window)module.GetType().GetField("m_variablesWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
					windows.Insert(0, variables);
					return variables.FindGadget<TableGadget>("table_properties", true);
				}
				try
				{
					GUIBase table = Variables(parent);
					table.GetParentWindow().FindGadget<Button>("btn_add_property", true).ClickButton();
					GMObjectProperty variable = Assert.Single(parent.properties);
					var row = Assert.IsType<VariableTableRow>(Assert.Single(((TableGadget)table).GetRows()));
					Assert.Equal(variable.varName, row.FindGadget<SolbeTec.DnD.Arguments.DnDExpressionInput>("expr_name").TextBox.Text);
					SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { parent });
					Assert.Contains("\"" + variable.varName + "\"", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_base", "obj_base.yy")));

					var inherited = Assert.IsType<InheritedVariableTableRow>(Assert.Single(((TableGadget)Variables(child)).GetRows()));
					Assert.Equal(variable.varName, inherited.FindGadget<Label>("label_name").Caption);
				}
				finally
				{
					windows.ForEach(_w => _w.Close(eWindowCloseReason.Cancel));
				}
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("ObjectEditor", "ObjectEditor"));
		}

		// _object's variables window opened by its editor's Variables button, by mouse and keys through the window manager:
		// _body gets the project, the window, a frame of the main loop and a click (with a frame after each move)
		private static void InVariablesWindow(string _object, Action<IdeProject, Window, Action, Action<GUIBase>> _body, string _otherObject = null, Action<IdeProject> _setUp = null, string _playerProperties = null, bool _assetTypes = false)
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			EditorPlugin.Run(() =>
			{
				// the preferences' load, which sets code editor 1 (behind the name boxes) up
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				using var project = new IdeProject(_otherObject: _otherObject, _playerProperties: _playerProperties);
				_setUp?.Invoke(project);
				// (the asset types the misc plugin registers as the IDE loads, over the project load's scan)
				if (_assetTypes)
					Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "scan for resources").method.Call();
				object module = Command.execute("open_object_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { project.Project.FindResourceByName(_object) });
				var editor = (Window)module.GetType().GetField("m_editorWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
				editor.FindGadget<Button>("properties_button").ClickButton();
				var variables = (Window)module.GetType().GetField("m_variablesWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
				// (on the desktop: the test's IDE has no workspace)
				desk.Manager.AddWindow(variables);
				// a frame of the main loop (the window on a desktop big enough to hold it), and a click with a frame after each move
				void Frame()
				{
					desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
					desk.Manager.PostInput();
					desk.Manager.UpdateLayout(1024, 768);
					desk.Manager.PostLayout();
					desk.Manager.Process(TimeSpan.FromMilliseconds(20));
				}
				void Click(GUIBase _gadget)
				{
					// (frames until it has stopped moving: a new row slides into place)
					for (float y = float.NaN; y != _gadget.AbsoluteContentRect.y; Frame())
						y = _gadget.AbsoluteContentRect.y;
					rect r = _gadget.AbsoluteContentRect;
					foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
					{
						desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
						Frame();
					}
				}
				try
				{
					_body(project, variables, Frame, Click);
				}
				finally
				{
					variables.Close(eWindowCloseReason.Cancel);
					editor.Close(eWindowCloseReason.Cancel);
					foreach (var misc in PluginManager.ResourceEditorManager.ActiveModules.Keys.Where(_m => _m.GetType().Assembly.GetName().Name == "MiscPlugins").ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(misc.GetType(), misc);
				}
			}, new[] { ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("ObjectEditor", "ObjectEditor") }.Concat(_assetTypes ? new[] { ("MiscPlugins", "MiscPlugins") } : new (string, string)[0]).ToArray());
		}

		// Two variables added with the variables window's add button, each named in its name box (its text selected, the
		// name typed, Enter) and given a type from its type list, by mouse and keys through the window manager; saved
		[Fact]
		public void TwoVariablesAreAddedNamedAndTypedByMouseAndKeys()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				var table = variables.FindGadget<TableGadget>("table_properties", true);
				foreach ((string name, eObjectPropertyType type) in new[] { ("speed", eObjectPropertyType.Integer), ("title", eObjectPropertyType.String) })
				{
					Click(variables.FindGadget<Button>("btn_add_property", true));
					TableRow row = table.GetRows().Last();
					Click(row.FindGadget<SolbeTec.DnD.Arguments.DnDExpressionInput>("expr_name").TextBox);
					SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
					SdlKeys.Type(name);
					Frame();
					SdlKeys.Press(Key.Enter, Scancode.Return);
					var combo = row.FindGadget<ComboBox>("combo_type");
					Click(combo);
					Click(combo.SelectionListBox.Items.Single(_i => Equals(_i.Tag, type)));
				}
				Assert.Equal(new[] { ("speed", eObjectPropertyType.Integer), ("title", eObjectPropertyType.String) }, player.properties.Select(_p => (_p.varName, _p.varType)));
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
				string yy = File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", "");
				// (each saved with its type: Integer 1, String 2)
				Assert.Matches("\"varType\":1,[^}]*\"name\":\"speed\"", yy);
				Assert.Matches("\"varType\":2,[^}]*\"name\":\"title\"", yy);
			});
		}

		// A Real and a String variable added with the add button, typed by the type list, each given a value in its row's
		// value box (a click, its text selected, the value typed, Enter); saved with those values
		[Fact]
		public void VariablesAreGivenValuesInTheirRowsByMouseAndKeys()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				var table = variables.FindGadget<TableGadget>("table_properties", true);
				foreach ((eObjectPropertyType type, string value) in new[] { (eObjectPropertyType.Real, "0.5"), (eObjectPropertyType.String, "\"red\"") })
				{
					Click(variables.FindGadget<Button>("btn_add_property", true));
					TableRow row = table.GetRows().Last();
					var combo = row.FindGadget<ComboBox>("combo_type");
					Click(combo);
					Click(combo.SelectionListBox.Items.Single(_i => Equals(_i.Tag, type)));
					Click(row.FindGadget("input"));
					SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
					SdlKeys.Type(value);
					Frame();
					SdlKeys.Press(Key.Enter, Scancode.Return);
					Frame();
				}
				Assert.Equal(new[] { "0.5", "\"red\"" }, player.properties.Select(_p => _p.value));
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
				string yy = File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", "");
				Assert.Contains("\"value\":\"0.5\"", yy);
				Assert.Contains("\"value\":\"\\\"red\\\"\"", yy);
			});
		}

		// An Integer variable whose whole value (as in the object's .yy) is beyond 32 bits keeps it when the
		// variables window shows its row; saved with that value
		[Fact]
		public void AnIntegerVariablesLargeWholeValueIsKeptByItsRow()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				Assert.Single(variables.FindGadget<TableGadget>("table_properties", true).GetRows());
				Frame();
				Assert.Equal("3000000000", Assert.Single(player.properties).value);
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
				Assert.Contains("\"value\":\"3000000000\"", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", ""));
			}, _playerProperties: @"{ ""resourceType"": ""GMObjectProperty"", ""resourceVersion"": ""1.0"", ""name"": ""score"", ""varType"": 1, ""value"": ""3000000000"",
  ""rangeEnabled"": false, ""rangeMin"": 0.0, ""rangeMax"": 10.0, ""listItems"": [], ""multiselect"": false, ""filters"": [] }");
		}

		// A Real variable with its range on (0 to 10, as in the object's .yy)
		// is edited by its row's slider: its thumb dragged to the middle, by mouse through the window manager; saved
		[Fact]
		public void ARangedVariablesSliderDraggedGivesItsValue()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				TableRow row = Assert.Single(variables.FindGadget<TableGadget>("table_properties", true).GetRows());
				var slider = row.FindGadget<Slider>("range");
				for (float y = float.NaN; y != slider.AbsoluteContentRect.y; Frame())
					y = slider.AbsoluteContentRect.y;
				rect r = slider.AbsoluteContentRect, thumb = slider.Thumb.AbsoluteContentRect;
				foreach ((float x, eMouseButtons buttons) in new[] { (thumb.x + thumb.w / 2, eMouseButtons.None), (thumb.x + thumb.w / 2, eMouseButtons.Left), (r.x + r.w / 2, eMouseButtons.Left), (r.x + r.w / 2, eMouseButtons.None) })
				{
					SolbeTec.IDE.WindowManager.HandleMouse((int)x, (int)(r.y + r.h / 2), buttons);
					Frame();
				}
				Assert.Equal(5.0, double.Parse(Assert.Single(player.properties).value, System.Globalization.CultureInfo.InvariantCulture), 0.11);
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
				Assert.Contains("\"value\":\"" + player.properties[0].value + "\"", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", ""));
			}, _playerProperties: @"{ ""resourceType"": ""GMObjectProperty"", ""resourceVersion"": ""1.0"", ""name"": ""power"", ""varType"": 0, ""value"": ""0"",
  ""rangeEnabled"": true, ""rangeMin"": 0.0, ""rangeMax"": 10.0, ""listItems"": [], ""multiselect"": false, ""filters"": [] }");
		}

		// The options window of the variable's row (its options button; on the desktop: the test's IDE has no workspace)
		private static Window OpenOptions(Window _variables, Action<GUIBase> _click, out TableRow _row)
		{
			_row = Assert.Single(_variables.FindGadget<TableGadget>("table_properties", true).GetRows());
			_click(_row.FindGadget<Button>("btn_options"));
			var options = (Window)typeof(VariableTableRow).GetField("m_optionsWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_row);
			Assert.NotNull(options);
			SolbeTec.IDE.WindowManager.AddWindow(options);
			return options;
		}

		// A List variable's options window opened by its row's options button; two items added by its add button, each
		// typed in its row's text box (a click, its text selected, the item typed, Enter); they are the list's items, saved
		[Fact]
		public void AListVariablesItemsAreAddedInItsOptionsWindow()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				Window options = OpenOptions(variables, Click, out _);
				try
				{
					var tree = options.FindGadget<TreeView>("tree", true);
					foreach (string item in new[] { "\"red\"", "\"blue\"" })
					{
						Click(options.FindGadget<Button>("btn_add", true));
						var boxes = new List<GUIBase>();
						tree.FindGadgets(typeof(TextBox), boxes);
						Click(boxes.Last());
						SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
						SdlKeys.Type(item);
						Frame();
						SdlKeys.Press(Key.Enter, Scancode.Return);
						Frame();
					}
					Assert.Equal(new[] { "\"red\"", "\"blue\"" }, Assert.Single(player.properties).listItems);
					SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
					Assert.Contains("\"listItems\":[\"\\\"red\\\"\",\"\\\"blue\\\"\"", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
				}
				finally
				{
					options.Close(eWindowCloseReason.Cancel);
				}
			}, _playerProperties: @"{ ""resourceType"": ""GMObjectProperty"", ""resourceVersion"": ""1.0"", ""name"": ""colour"", ""varType"": 6, ""value"": ""\""red\"""",
  ""rangeEnabled"": false, ""rangeMin"": 0.0, ""rangeMax"": 10.0, ""listItems"": [], ""multiselect"": false, ""filters"": [] }");
		}

		// A Resource variable's options window opened by its row's options button; the Sprites type clicked in its list:
		// the variable's filters hold its type name, saved
		[Fact]
		public void AResourceVariablesTypeIsPickedInItsOptionsWindow()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				Window options = OpenOptions(variables, Click, out _);
				try
				{
					Click(options.FindGadget<ListBox>("list", true).Items.Single(_i => (string)_i.Tag == "GMSprite"));
					Assert.Equal(new[] { "GMSprite" }, Assert.Single(player.properties).filters);
					SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
					Assert.Contains("\"filters\":[\"GMSprite\"]", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
				}
				finally
				{
					options.Close(eWindowCloseReason.Cancel);
				}
			}, _playerProperties: @"{ ""resourceType"": ""GMObjectProperty"", ""resourceVersion"": ""1.0"", ""name"": ""target"", ""varType"": 5, ""value"": ""noone"",
  ""rangeEnabled"": false, ""rangeMin"": 0.0, ""rangeMax"": 10.0, ""listItems"": [], ""multiselect"": false, ""filters"": [] }", _assetTypes: true);
		}

		// A Real variable's range turned on in its options window (the check box clicked, min and max typed, each a click,
		// its text selected, the number typed, Enter): its row then shows its slider for the value, saved
		[Fact]
		public void ARealVariablesRangeIsSetInItsOptionsWindow()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var player = (GMObject)project.Project.FindResourceByName("obj_player");
				Window options = OpenOptions(variables, Click, out TableRow row);
				try
				{
					Click(options.FindGadget<CheckBox>("check_range", true));
					foreach ((string box, string number) in new[] { ("range_min", "2"), ("range_max", "8") })
					{
						Click(options.FindGadget(box, true));
						SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
						SdlKeys.Type(number);
						Frame();
						SdlKeys.Press(Key.Enter, Scancode.Return);
						Frame();
					}
					GMObjectProperty variable = Assert.Single(player.properties);
					Assert.Equal((true, 2f, 8f), (variable.rangeEnabled, variable.rangeMin, variable.rangeMax));
					// (the row's slider on, for 2 to 8; its text box off)
					var slider = row.FindGadget<Slider>("range");
					Assert.Equal((false, true, 2f, 8f), (slider.RequestDisabled, row.FindGadget<NumericTextBox>("input").RequestDisabled, (float)slider.MinValue, (float)slider.MaxValue));
					SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
					string yy = File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", "");
					Assert.Contains("\"rangeEnabled\":true", yy);
					Assert.Contains("\"rangeMin\":2.0", yy);
					Assert.Contains("\"rangeMax\":8.0", yy);
				}
				finally
				{
					options.Close(eWindowCloseReason.Cancel);
				}
			}, _playerProperties: @"{ ""resourceType"": ""GMObjectProperty"", ""resourceVersion"": ""1.0"", ""name"": ""power"", ""varType"": 0, ""value"": ""4"",
  ""rangeEnabled"": false, ""rangeMin"": 0.0, ""rangeMax"": 10.0, ""listItems"": [], ""multiselect"": false, ""filters"": [] }");
		}

		// A variable of the parent, overridden in the child's variables window (its row's override button) and given a
		// value in its row's value box, by mouse and keys; the child's override holds it, the parent's keeps its own
		[Fact]
		public void AnInheritedVariableOverriddenIsGivenAValueForTheChildOnly()
		{
			InVariablesWindow("obj_player", (project, variables, Frame, Click) =>
			{
				var parent = (GMObject)project.Project.FindResourceByName("obj_base");
				var child = (GMObject)project.Project.FindResourceByName("obj_player");
				TableRow row = Assert.Single(variables.FindGadget<TableGadget>("table_properties", true).GetRows());
				Click(row.FindGadget<Button>("btn_override"));
				Click(row.FindGadget("input"));
				SdlKeys.Press(Key.A, Scancode.A, KeyModifiers.LeftControl);
				SdlKeys.Type("2.5");
				Frame();
				SdlKeys.Press(Key.Enter, Scancode.Return);
				Frame();
				Assert.Equal("2.5", Assert.Single(child.overriddenProperties).value);
				Assert.Equal("0", Assert.Single(parent.properties).value);
				SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { child });
				Assert.Contains("\"value\":\"2.5\"", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", ""));
			}, "obj_base", _project =>
			{
				// (the parent's variable as its window's add button makes it)
				var parent = (GMObject)_project.Project.FindResourceByName("obj_base");
				((GMObject)_project.Project.FindResourceByName("obj_player")).parentObjectId = parent;
				parent.adapter<GMObjectAdapter>().AddNewProperty();
			});
		}

		[Fact]
		public void AnObjectSavedAloneWritesItsFile()
		{
			using var project = new IdeProject();
			var player = (GMObject)project.Project.FindResourceByName("obj_player");
			player.visible = false;
			SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { player });
			Assert.Contains("\"visible\":false", File.ReadAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy")).Replace(" ", ""));
		}
	}
}
