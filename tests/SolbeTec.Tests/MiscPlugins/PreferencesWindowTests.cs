using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Tests.GUI;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins.Extensions;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The preferences window, opened by its command as the IDE's shortcut and the "open the setting" links open it.</summary>
	[Collection("CoreOS SDL")]
	public class PreferencesWindowTests
	{
		// the power-saving page shown by its setting's name; its slider dragged to the left end and OK sets the preference
		[Fact]
		public void ASliderDraggedOnAPreferencesPageSetsThePreference()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				const string key = "machine.General Settings.Power Saving.ACPower";
				// IDE.Initialise's registration
				PreferencesManager.Register(typeof(SolbeTec.User.UserPrefs.GeneralSettings));
				PreferencesManager.Set(key, 100);
				Command.execute("open_prefs_tree", key);
				misc.Pump(() => misc.Find<Slider>("setting_value") is Slider s && s.AbsoluteContentRect.w > 0);
				var slider = misc.Find<Slider>("setting_value");
				rect r = slider.AbsoluteContentRect;
				foreach ((float x, eMouseButtons buttons) in new[] { (r.x + r.w - 4, eMouseButtons.None), (r.x + r.w - 4, eMouseButtons.Left), (r.x + 1, eMouseButtons.Left), (r.x + 1, eMouseButtons.None) })
				{
					misc.Desk.Manager.HandleMouse((int)x, (int)(r.y + r.h / 2), buttons);
					misc.Frame();
				}
				misc.Click(misc.Find<Button>("pref_ok_button"));
				Assert.Equal(1, PreferencesManager.Get<int>(key));
			});
		}

		// the File Watcher page, as its setting's link opens it: the number row below the checkbox row keeps its place
		// and height from frame to frame; a number typed into it and OK are in effect and saved
		[Fact]
		public void ANumberTypedIntoAPreferencesRowIsInEffectAndSaved()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				NumericTextBox tolerance = OpenFileWatcherTolerance(misc);
				// (measured from the page, as the window still eases into place)
				var page = misc.Find<Grid>("settings_content_grid");
				(float y, float h) Place() => (tolerance.AbsoluteContentRect.y - page.AbsoluteContentRect.y, tolerance.AbsoluteContentRect.h);
				var before = Place();
				misc.Frame();
				Assert.Equal(before.y, Place().y, 2);
				Assert.Equal(before.h, Place().h, 2);
				Type(misc, tolerance, "2500");
				misc.Click(misc.Find<Button>("pref_ok_button"));
				Assert.Equal(2500, PreferencesManager.GetSetting<int>(Tolerance));
				// (written through the file system's queue, which the frames tick)
				string saved = Path.Combine(MacroExpansion.Expand("${user_directory}"), "local_settings.json");
				misc.Pump(() => File.Exists(saved) && File.ReadAllText(saved).Contains($"\"{Tolerance}\":2500"));
			});
		}

		// text typed into the number row is refused and a number above its range is brought down to the range's end
		[Fact]
		public void APreferencesNumberRowRefusesTextAndClampsItsNumber()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				NumericTextBox tolerance = OpenFileWatcherTolerance(misc);
				Type(misc, tolerance, "9x9999");
				Press(misc, Key.Enter, Scancode.Return);
				Assert.Equal("60000", tolerance.Text);
			});
		}

		// Preferences › Code Editor 2 › Theme, its nodes clicked: a scope added with the code colours page's add button
		// is listed on the page, and OK saves it in the theme the code editor uses, whose name is the page's preference
		[Fact]
		public void AScopeAddedOnTheCodeColoursPageIsSavedInTheEditorsTheme()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				SolbeTec.Tests.TextEditor.CodeEditor2Tests.SetUpCodeEditor(misc.Dir);
				// IDE.Initialise's shortcut manager (a text box asks it for the held keys), once per process
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				// the code editor's feature, as the signed configuration's macro gives it
				var features = typeof(SolbeTec.IDE).GetField("DefaultFeaturesEnabled", BindingFlags.NonPublic | BindingFlags.Static);
				MacroExpansion.Add("feature_flags_enable", "code-editor");
				features.SetValue(null, null);
				try
				{
					Command.execute("open_prefs_tree");
					foreach (string node in new[] { "Code Editor 2", "Theme" })
					{
						var labels = new List<GUIBase>();
						misc.Pump(() => { labels.Clear(); misc.Find<TreeView>("settings_tree").FindGadgets(ref labels, _g => (_g as Label)?.LocalisationCaption == node); return labels.Count == 1 && labels[0].AbsoluteContentRect.w > 0; });
						misc.Click(labels[0]);
					}
					misc.Pump(() => misc.Find<Button>("btnAddScope") is Button b && b.AbsoluteContentRect.w > 0);
					misc.Click(misc.Find<Button>("btnAddScope"));
					misc.Pump(() => misc.Find<TextBox>("tbScopes") is TextBox t && t.AbsoluteContentRect.w > 0);
					misc.Click(misc.Find<TextBox>("tbScopes"));
					SdlKeys.Type("keyword.tests");
					misc.Click(misc.Find<Button>("btnOK"));
					var rows = new List<GUIBase>();
					misc.Find<Grid>("gridScopes").FindGadgets(typeof(Label2), rows);
					Assert.Contains(rows, _l => ((Label2)_l).Caption.EndsWith(" - keyword.tests"));
					misc.Click(misc.Find<Button>("pref_ok_button"));
					Assert.Contains(TextEditorPanel.Theme.TmTheme.Rules, _r => _r.Scope == "keyword.tests");
					Assert.Contains("keyword.tests", File.ReadAllText(TextEditorPanel.Theme.TmTheme.Path));
					// the page's value is the theme's name, the preference the editor takes its theme from
					Assert.Equal(TextEditorPanel.Theme.TmTheme.Name, PreferencesManager.Get<string>("cloud.Code Editor 2.Theme.themeName"));
				}
				finally
				{
					MacroExpansion.Remove("feature_flags_enable");
					features.SetValue(null, null);
				}
			});
		}

		// Preferences › Extension Editor › Confirm Dialogs shows its two choices as drop-downs; OK picked on the file's by
		// its clicks is saved, and the extension editor's Remove Selected then deletes a file without asking
		[Fact]
		public void TheExtensionEditorsDeleteChoiceSetInPreferencesDeletesAFileWithoutAsking()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				MacroExpansion.Add("user_directory", misc.Dir);
				Command.execute("open_preferences_tree", ExtensionEditorSettings.ConfirmFileDelete);
				var combos = new List<GUIBase>();
				misc.Pump(() => { combos.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(typeof(ComboBox), combos, true, true); return combos.Count == 2; });
				var combo = (ComboBox)combos.Single(_c => _c.parent.FindGadget<Label>("setting_label")?.LocalisationCaption == "ExtensionEditor_ButtonChoiceOnFileDeletion");
				// (the window eased into place: the popup closes when its combo moves)
				float y = float.NaN;
				misc.Pump(() => { float was = y; y = combo.AbsoluteContentRect.y; return was == y; });
				misc.Click(combo);
				misc.Pump(() => combo.ListVisible);
				misc.Click(combo.SelectionListBox.Items.Single(_i => _i.Tag?.ToString() == "OK"));
				misc.Click(misc.Find<Button>("pref_ok_button"));
				try
				{
					Assert.Equal(ConfirmDialog.eStandardAcceptancePreference.OK, PreferencesManager.Get<ConfirmDialog.eStandardAcceptancePreference>(ExtensionEditorSettings.ConfirmFileDelete));
					// (written through the file system's queue, which the frames tick)
					misc.Pump(() => Directory.GetFiles(misc.Dir, "*.json", SearchOption.AllDirectories).Any(_f => File.ReadAllText(_f).Contains("FileDeleteConfirm\":1")));

					var ext = new GMExtension { name = "ext_tools" };
					var file = new GMExtensionFile { filename = "tools.js", kind = 5, parent = ext };
					ext.files.Add(file);
					misc.Project.Project.AddResourceToProject(ext, misc.Project.Project);
					misc.Desk.Manager.OpenLocalisedWorkspaceTab("ExtensionEditor_Title");
					Command.execute("open_extension_editor", (IReadOnlyList<ResourceBase>)new ResourceBase[] { ext });
					var rows = new List<GUIBase>();
					misc.Pump(() => { rows.Clear(); misc.Find<ListBox>("extEditorExtensionList")?.FindGadgets(typeof(Label), rows); return rows.Any(_r => _r.Tag == file); });
					misc.Click(rows.Single(_r => _r.Tag == file));
					misc.Click(misc.Find<Window>("extEditorMainExtensionWindow").UserButton);
					misc.Click(misc.Find<MenuEntry>(Language.GetString("ExtensionEditor_RemoveSelected")));
					Assert.Empty(ext.files);
					Assert.DoesNotContain(misc.Details.WindowList.Concat(misc.Details.OnTopWindowList), _w => _w is ConfirmDialog);
				}
				finally { PreferencesManager.Set(ExtensionEditorSettings.ConfirmFileDelete, ConfirmDialog.eStandardAcceptancePreference.ShowDialog); }
			});
		}

		// Preferences › Text Editors › Code Editor: the Default text row shows its stored size; a size typed there and OK
		// is saved in the text style the code editor reads
		[Fact]
		public void ASizeTypedIntoACodeEditorTextStyleRowIsSavedInTheStyle()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				const string key = "cloud.Text Editors.Code Editor.Colours.Default";
				// IDE.Initialise's registration, fonts and shortcut manager (a text box asks it for the held keys)
				PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings));
				global::Graphics.Text.HbFontManager.Initialize();
				global::Graphics.Text.HbFontManager.SetDefaultFont(SolbeTec.IDE.DefaultFont);
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				PreferencesManager.Set(key + ".size", 13);
				Command.execute("open_prefs_tree", key);
				var labels = new List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<Grid>("settings_content_grid")?.FindGadgets(ref labels, _g => (_g as Label)?.LocalisationCaption == "codeeditor_defaulttext"); return labels.Count == 1 && labels[0].AbsoluteContentRect.w > 0; });
				var size = labels[0].parent.FindGadget<NumericTextBox>("setting_size");
				Assert.Equal("13", size.Text);
				Type(misc, size, "15");
				misc.Click(misc.Find<Button>("pref_ok_button"));
				try { Assert.Equal(15, PreferencesManager.Get<SolbeTec.TextEditor.Preferences.TextStyle>(key).size); }
				finally { PreferencesManager.Set(key + ".size", SolbeTec.TextEditor.Preferences.CodeEditorColours.DefaultCodeFontSize); }
			});
		}

		// Preferences › General Settings › Output Windows: the Source Control window's font row shows the stored font name; another
		// family picked in its drop-down by clicks and OK is saved as that name
		[Fact]
		public void AFontPickedInAnOutputWindowsFontRowIsSavedAsItsName()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				const string key = "cloud.General Settings.Output Windows.Source Control.fontname";
				// IDE.Initialise's fonts
				global::Graphics.Text.HbFontManager.Initialize();
				global::Graphics.Text.HbFontManager.SetDefaultFont(SolbeTec.IDE.DefaultFont);
				string[] families = SolbeTec.Graphics.FontManager.GetFontFamilyNames().Take(2).ToArray();
				PreferencesManager.Set(key, families[0]);
				Command.execute("open_prefs_tree", key);
				// (the Source Control style's rows, the page's first, follow its name)
				ComboBox combo = null;
				misc.Pump(() => { var rows = new List<GUIBase>(); misc.Find<Grid>("settings_content_grid")?.FindGadgets(ref rows, _g => _g is ComboBox || (_g as Label)?.LocalisationCaption == "Source Control"); return (combo = rows.SkipWhile(_g => _g is not Label).OfType<ComboBox>().FirstOrDefault()) != null; });
				Assert.Equal(families[0], combo.ValueToString());
				// (the window eased into place: the popup closes when its combo moves)
				float y = float.NaN;
				misc.Pump(() => { float was = y; y = combo.AbsoluteContentRect.y; return was == y; });
				misc.Click(combo);
				misc.Pump(() => combo.ListVisible);
				misc.Click(combo.SelectionListBox.Items.Single(_i => (_i as Label)?.Caption == families[1]));
				misc.Click(misc.Find<Button>("pref_ok_button"));
				try
				{
					Assert.Equal(families[1], PreferencesManager.GetSetting<object>(key));
					Assert.Equal(families[1], PreferencesManager.Get<SolbeTec.TextEditor.Preferences.TextStyle>("cloud.General Settings.Output Windows.Source Control").name);
				}
				finally { PreferencesManager.Set(key, SolbeTec.TextEditor.Preferences.CodeEditorColours.UseDefaultFont); }
			});
		}

		// Preferences › General Settings › Output Windows: the Source Control text style is one row, as on the code editor's
		// page; a size typed there and OK is saved in the style
		[Fact]
		public void ASizeTypedIntoAnOutputWindowsTextStyleRowIsSavedInTheStyle()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				const string key = "cloud.General Settings.Output Windows.Source Control";
				// IDE.Initialise's fonts and shortcut manager (a text box asks it for the held keys)
				global::Graphics.Text.HbFontManager.Initialize();
				global::Graphics.Text.HbFontManager.SetDefaultFont(SolbeTec.IDE.DefaultFont);
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				Command.execute("open_prefs_tree", key);
				var labels = new List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<Grid>("settings_content_grid")?.FindGadgets(ref labels, _g => (_g as Label)?.LocalisationCaption == "SourceControlTextSettings"); return labels.Count == 1 && labels[0].AbsoluteContentRect.w > 0; });
				Type(misc, labels[0].parent.FindGadget<NumericTextBox>("setting_size"), "15");
				misc.Click(misc.Find<Button>("pref_ok_button"));
				try { Assert.Equal(15, PreferencesManager.Get<SolbeTec.TextEditor.Preferences.TextStyle>(key).size); }
				finally { PreferencesManager.Set(key + ".size", SolbeTec.TextEditor.Preferences.CodeEditorColours.UseDefaultSize); }
			});
		}

		// Preferences › General Settings › Proxy Settings, as its setting's link opens it: a proxy address typed in its row and
		// OK is the IDE's proxy, saved in its proxy settings file
		[Fact]
		public void AProxyAddressTypedOnTheProxySettingsPageIsSaved()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// the skin's styles of this part; IDE.Initialise's registration, proxy and shortcut manager (a text box asks it for the held keys)
				SolbeTec.GUI.Styles.StyleManager.Load(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "MiscProject.json")).wait();
				PreferencesManager.Register(typeof(SolbeTec.User.UserPrefs.GeneralSettings));
				var proxy = System.Net.WebRequest.DefaultWebProxy;
				System.Net.WebRequest.DefaultWebProxy = new GMSProxy.NetworkProxy();
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				try
				{
					Command.execute("open_prefs_tree", "machine.General Settings.Proxy Settings.proxy_settings");
					misc.Pump(() => misc.Find<TextBox>("proxy_address_id") is TextBox t && t.AbsoluteContentRect.w > 0);
					Type(misc, misc.Find<TextBox>("proxy_address_id"), "http://127.0.0.1:3128/");
					misc.Click(misc.Find<Button>("pref_ok_button"));
					Assert.Equal("http://127.0.0.1:3128/", GMSProxy.NetworkProxy.ProxyClass.proxy_text);
					Assert.Contains("http://127.0.0.1:3128/", File.ReadAllText(MacroExpansion.Expand("${system_directory}/proxy_settings.json")));
				}
				finally { System.Net.WebRequest.DefaultWebProxy = proxy; }
			});
		}

		// Preferences › General Settings, its node clicked: a frame rate typed on the page and OK is saved
		[Fact]
		public void AFrameRateTypedOnTheGeneralSettingsPageIsSaved()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				const string key = "machine.General Settings.Maximum Framerate";
				// IDE.Initialise's registration and shortcut manager (a text box asks it for the held keys); the skin bundle's
				// folder, as its loading registers it
				PreferencesManager.Register(typeof(SolbeTec.User.UserPrefs.GeneralSettings));
				if (KeyboardShortcutManager.CurrentCombo == null)
					KeyboardShortcutManager.Initialize();
				string skin = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark");
				SolbeTec.GUI.Styles.StyleManager.PluginSkinFolders.Add(skin);
				Command.execute("open_prefs_tree");
				var labels = new List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<TreeView>("settings_tree").FindGadgets(ref labels, _g => (_g as Label)?.LocalisationCaption == "General Settings"); return labels.Count == 1 && labels[0].AbsoluteContentRect.w > 0; });
				misc.Click(labels[0]);
				misc.Pump(() => { labels.Clear(); misc.Find<Grid>("settings_content_grid")?.FindGadgets(ref labels, _g => (_g as Label)?.LocalisationCaption == "GeneralSettings_MaximumFramerate"); return labels.Count == 1 && labels[0].AbsoluteContentRect.w > 0; });
				Type(misc, labels[0].parent.FindGadget<NumericTextBox>("setting_value"), "30");
				misc.Click(misc.Find<Button>("pref_ok_button"));
				try { Assert.Equal(30, PreferencesManager.GetSetting<int>(key)); }
				finally { PreferencesManager.Set(key, 60); SolbeTec.GUI.Styles.StyleManager.PluginSkinFolders.Remove(skin); }
			});
		}

		private const string Tolerance = "machine.General Settings.File Watcher.Tolerance";

		/// <summary>The File Watcher page opened by its first setting's name, with the skin's styles of this part; its "Tolerance" number row.</summary>
		private static NumericTextBox OpenFileWatcherTolerance(ProjectJobsTests.Misc _misc)
		{
			SolbeTec.GUI.Styles.StyleManager.Load(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "MiscProject.json")).wait();
			// IDE.Initialise's shortcut manager (a text box asks it for the held keys), once per process
			if (KeyboardShortcutManager.CurrentCombo == null)
				KeyboardShortcutManager.Initialize();
			PreferencesManager.Register(typeof(SolbeTec.User.UserPrefs.GeneralSettings));
			PreferencesManager.Set(Tolerance, 1000);
			Command.execute("open_prefs_tree", "machine.General Settings.File Watcher.Enabled");
			var labels = new List<GUIBase>();
			_misc.Pump(() => { labels.Clear(); _misc.Find<Grid>("settings_content_grid").FindGadgets(ref labels, _g => (_g as Label)?.Caption == "File Watcher Tolerance"); return labels.Count == 1 && labels[0].AbsoluteContentRect.w > 0; });
			return labels[0].parent.FindGadget<NumericTextBox>("setting_value");
		}

		/// <summary>A click in _box, its text selected (Ctrl+A) and _text typed.</summary>
		internal static void Type(ProjectJobsTests.Misc _misc, GUIBase _box, string _text)
		{
			_misc.Click(_box);
			Press(_misc, Key.A, Scancode.A, KeyModifiers.LeftControl);
			SdlKeys.Type(_text);
			_misc.Frame();
		}

		/// <summary>A key pressed, then a frame.</summary>
		internal static void Press(ProjectJobsTests.Misc _misc, Key _key, Scancode _scancode, KeyModifiers _modifiers = KeyModifiers.None)
		{
			SdlKeys.Press(_key, _scancode, _modifiers);
			_misc.Frame();
		}
	}
}
