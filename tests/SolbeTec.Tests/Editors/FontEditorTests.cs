using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
	/// The font editor plugin loaded by the plugin manager beside the IDE's skin and strings, opened
	/// by its open command on a font of an opened project.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class FontEditorTests
	{
		private static GUIBase Opened(GuiDesk _desk) => _desk.Manager.ActiveWindow ?? _desk.Manager.ActiveGadget?.GetParentWindow();

		// a click, once the gadget has stopped moving (a new window eases into place), with frames of the main loop after each move
		private static void Click(GuiDesk _desk, GUIBase _gadget)
		{
			void Frame()
			{
				_desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
				_desk.Manager.UpdateLayout(1024, 768);
				_desk.Manager.PostLayout();
				_desk.Manager.Process(TimeSpan.FromMilliseconds(20));
			}
			for (float y = float.NaN; y != _gadget.AbsoluteContentRect.y; Frame())
				y = _gadget.AbsoluteContentRect.y;
			foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				rect r = _gadget.AbsoluteContentRect;
				_desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				Frame();
			}
		}

		[Fact]
		public void ASizeAndARangeAreChangedInTheEditor()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject(_font: true);
				var font = (GMFont)project.Project.FindResourceByName("fnt_main");

				Command.execute("open_font_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { font });
				GUIBase editor = Opened(desk);
				var size = editor.FindGadget<NumericTextBox>("font_size");
				size.ValueFromString("20");
				size.OnValueChanged.Throw("20");
				Assert.Equal(20f, font.size);

				editor.FindGadget<Button>("font_add_range").ClickButton();
				GUIBase rangeDialog = Opened(desk);
				rangeDialog.FindGadget<Button>("fontrange_digits_button").ClickButton();
				rangeDialog.FindGadget<Button>("fontrange_add_range").ClickButton();
				desk.Manager.PostInput();
				Assert.Contains(font.ranges, _r => _r.lower <= '0' && _r.upper >= '9');

				// its texture page is written as the font is saved, on the thread IDE.Initialise marks as the main one
				string page = Path.Combine(project.Dir, "fonts", "fnt_main", "fnt_main.png");
				FieldInfo mainThread = typeof(SolbeTec.IDE).GetField("MainThreadId", BindingFlags.NonPublic | BindingFlags.Static);
				object started = mainThread.GetValue(null);
				mainThread.SetValue(null, Environment.CurrentManagedThreadId);
				try { editor.FindGadget<Button>("font_regenerate").ClickButton(); }
				finally { mainThread.SetValue(null, started); }
				// the page holds inked pixels where the font places its glyph for '8'
				var image = SolbeTec.Core.Utils.TelvoTia.FromFilename(page);
				var eight = font.glyphs['8'];
				Assert.Contains(System.Linq.Enumerable.Range(0, eight.w * eight.h), _i => image.GetPixelsUint()[(eight.y + _i / eight.w) * image.Width + eight.x + _i % eight.w] >> 24 != 0);
				((Window)editor).Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("FontEditor", "FontEditor"));
		}

		// A font with two ranges: its second range's row in the editor's ranges list clicked, then the
		// editor's Delete Range button, by mouse through the window manager: the first range is left
		[Fact]
		public void TheSecondRangesRowIsClickedAndDeleted()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject(_font: true);
				var font = (GMFont)project.Project.FindResourceByName("fnt_main");
				FontRange first = font.ranges[0];
				font.ranges.Add(new FontRange { lower = 1000, upper = 1010 });
				Command.execute("open_font_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { font });
				var editor = (Window)Opened(desk);
				// (on the desktop: the test's IDE has no workspace)
				desk.Manager.AddWindow(editor);
				Click(desk, editor.FindGadget<ListBox>("font_ranges").Items[1]);
				Click(desk, editor.FindGadget<Button>("font_del_range"));
				Assert.Equal(new[] { first }, font.ranges);
				editor.Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("FontEditor", "FontEditor"));
		}

		// A font made new in the project, as the asset browser makes one, saved with the project (which makes its folder):
		// the editor's Regenerate button, clicked by mouse, writes its texture page
		[Fact]
		public void ANewFontsRegenerateButtonWritesItsTexturePage()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				// the misc plugin's "ide_loaded" handler, which attaches the meta data new-resource creation reads
				Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "scan for resources").method.Call();
				var font = (GMFont)ResourcesHelper.CreateNewResource(typeof(GMFont), "fnt_new", null, false);
				SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.CtrlS();
				Command.execute("open_font_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { font });
				var editor = (Window)Opened(desk);
				desk.Manager.AddWindow(editor);
				FieldInfo mainThread = typeof(SolbeTec.IDE).GetField("MainThreadId", BindingFlags.NonPublic | BindingFlags.Static);
				object started = mainThread.GetValue(null);
				mainThread.SetValue(null, Environment.CurrentManagedThreadId);
				try { Click(desk, editor.FindGadget<Button>("font_regenerate")); }
				finally { mainThread.SetValue(null, started); }
				Assert.True(File.Exists(Path.Combine(project.Dir, "fonts", "fnt_new", "fnt_new.png")));
				editor.Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("FontEditor", "FontEditor"), ("MiscPlugins", "MiscPlugins"));
		}

		// The editor's Options button opens its options window, where a hinting is picked from its list by mouse: the font's
		[Fact]
		public void AHintingPickedInTheOptionsWindowIsTheFonts()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject(_font: true);
				var font = (GMFont)project.Project.FindResourceByName("fnt_main");
				Command.execute("open_font_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { font });
				var editor = (Window)Opened(desk);
				desk.Manager.AddWindow(editor);
				Click(desk, editor.FindGadget<Button>("font_options"));
				var options = (Window)Opened(desk);
				desk.Manager.AddWindow(options);
				var hinting = options.FindGadget<ComboBox>("combo_hinting");
				Click(desk, hinting);
				Click(desk, hinting.SelectionListBox.Items.Single(_i => (_i as Label)?.Caption == "Light"));
				Assert.Equal(eFontHinting.Light, font.hinting);
				options.Close(eWindowCloseReason.Cancel);
				editor.Close(eWindowCloseReason.Cancel);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("FontEditor", "FontEditor"));
		}
	}
}
