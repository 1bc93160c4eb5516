using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// Each platform's game options as a new user meets them: the platform licensed by the test's
	/// own licence, its options made by the IDE for it, the window opened by open_options_editor.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class GameOptionsPagesTests
	{
		/// <summary>_test on the project's options of _platform ("GM" + _platform + "Options"), with a licence that grants the platform.</summary>
		internal static void WithPlatformOptions(string _platform, Action<ProjectJobsTests.Misc, GMOptionsBase> _test)
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// the signed-in user's licence, listing the platform (the sign-in would have given it)
				var user = SolbeTec.IDE.UserManager.LoggedInUser;
				var licence = typeof(SolbeTec.User.User).GetProperty("License", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				object before = licence.GetValue(user);
				licence.SetValue(user, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = _platform }, true));
				try
				{
					// the options the IDE adds to a project for a licensed platform
					ProjectManager.AddOptionsToProject(misc.Project.Project);
					_test(misc, misc.Project.Project.Options.Single(_o => _o.GetType().Name.Equals("GM" + _platform + "Options", StringComparison.OrdinalIgnoreCase)));
				}
				finally
				{
					licence.SetValue(user, before);
				}
			});
		}

		/// <summary>The name label of the navigation tree's page _node.</summary>
		private static Label PageName(TreeViewNode _node) => _node.NodeRow.FindGadget<Label>("Name", true);

		/// <summary>A page of the navigation tree not in _visited whose parents are open, or null.</summary>
		private static TreeViewNode NextPage(ProjectJobsTests.Misc _misc, HashSet<TreeViewNode> _visited)
		{
			var nodes = new List<GUIBase>();
			_misc.Find<TreeView>("settings_tree").FindGadgets(ref nodes, _g => _g is TreeViewNode);
			return nodes.Cast<TreeViewNode>().FirstOrDefault(_n => !_visited.Contains(_n) && PageName(_n) != null && AllOpen(_n.ParentNode));
		}

		private static bool AllOpen(TreeViewNode _node) => _node == null || (_node.Expanded && AllOpen(_node.ParentNode));

		/// <summary>The rows laid out in the content tree shown for the page whose path is _path.</summary>
		private static List<GUIBase> ShownRows(ProjectJobsTests.Misc _misc, object _path)
		{
			var rows = new List<GUIBase>();
			var content = new List<GUIBase>();
			_misc.Find<GUIBase>("settings_content_grid").FindGadgets(ref content, _g => _g is TreeView t && Equals(t.Tag, _path));
			foreach (var tree in content)
				tree.FindGadgets(ref rows, _g => _g is TreeViewNode n && n.StyleName == "settings_content_subnode" && n.AbsoluteContentRect.h > 0);
			return rows;
		}

		// Each platform's options window opens from open_options_editor and each page of its
		// navigation tree, clicked, shows its rows (image rows, enums holding strings); OK closes it
		// and no gadget's tick is left behind.
		[Theory]
		[InlineData("main")]
		[InlineData("mac")]
		[InlineData("amazonfire")]
		[InlineData("ios")]
		[InlineData("tvos")]
		[InlineData("ps5")]
		[InlineData("wasm")]
		[InlineData("xboxseriesxs")]
		[InlineData("windows")]
		[InlineData("ps4")]
		[InlineData("switch")]
		[InlineData("android")]
		[InlineData("html5")]
		[InlineData("tormevia")]
		public void EachPageOfThePlatformsOptionsShowsItsRows(string _platform)
		{
			WithPlatformOptions(_platform, (misc, options) =>
			{
				int ticks = Command.GetCommands()["ide_tick"].Count();
				ProjectJobsTests.OpenOptions(misc, options);
				misc.Pump(() => misc.Find<TreeView>("settings_tree") != null);
				var visited = new HashSet<TreeViewNode>();
				for (TreeViewNode page; (page = NextPage(misc, visited)) != null;)
				{
					visited.Add(page);
					misc.Click(PageName(page));
					// a category heading opens; a page shows its rows
					misc.Pump(() => page.Tag == null ? page.Expanded : ShownRows(misc, page.Tag).Count > 0);
					// each row within the screen's height (a row stretched down the page puts those below out of reach)
					if (page.Tag != null)
						Assert.All(ShownRows(misc, page.Tag), _row => Assert.InRange(_row.AbsoluteContentRect.h, 1f, 768f));
				}
				Assert.True(visited.Count > 1, _platform);

				misc.Click(misc.Find<Button>("pref_ok_button"));
				misc.Pump(() => misc.Find<TreeView>("settings_tree") == null);
				Assert.Equal(ticks, Command.GetCommands()["ide_tick"].Count());
			});
		}

		// On HTML5's General page, Display Cursor clicked with the mouse and OK is applied to the
		// options and saved in their file.
		[Fact]
		public void TheHtml5DisplayCursorClickedIsAppliedAndSaved()
		{
			WithPlatformOptions("html5", (misc, options) =>
			{
				var html5 = (GMHtml5Options)options;
				ProjectJobsTests.OpenOptions(misc, html5);
				var boxes = new List<GUIBase>();
				misc.Pump(() => { boxes.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(ref boxes, _g => _g is CheckBox c && c.LocalisedLabel == "ggs_display_cursor"); return boxes.Count == 1 && boxes[0].AbsoluteContentRect.w > 0; });
				bool was = html5.option_html5_display_cursor;
				misc.Click(boxes[0]);
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal(!was, html5.option_html5_display_cursor);
				misc.Pump(() => (GMOptionsBase.CreateFromFile(misc.Project.Dir, "options/html5/options_html5.yy") as GMHtml5Options)?.option_html5_display_cursor == !was);
			});
		}

		// On macOS's Packaging page, a Mac App Store category picked from its drop-down with the
		// mouse is applied by OK and saved in the macOS options file.
		[Fact]
		public void TheMacAppCategoryPickedWithTheMouseIsSavedByOK()
		{
			WithPlatformOptions("mac", (misc, options) =>
			{
				ProjectJobsTests.OpenOptions(misc, options);
				misc.Pump(() => misc.Find<TreeView>("settings_tree") != null);
				ProjectJobsTests.ClickPage(misc, "Packaging");
				var names = new List<GUIBase>();
				misc.Pump(() => { names.Clear(); misc.Find<GUIBase>("settings_content_grid").FindGadgets(ref names, _g => _g is Label l && l.LocalisationCaption == "ggs_mac_app_category" && l.AbsoluteContentRect.w > 0); return names.Count == 1; });
				var category = names[0].parent.FindGadget<ComboBox>("setting_value");
				// the page's rows settled where they are laid out (the popup closes when its combo moves)
				float y = float.NaN;
				misc.Pump(() => { float was = y; y = category.AbsoluteContentRect.y; return was == y; });
				misc.Click(category);
				misc.Pump(() => category.ListVisible);
				misc.Click(category.SelectionListBox.Items.Single(_i => (_i as Label)?.Caption == "Education"));
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal("Education", ((GMMacOptions)options).option_mac_app_category);
				misc.Pump(() => (GMOptionsBase.CreateFromFile(misc.Project.Dir, "options/mac/options_mac.yy") as GMMacOptions)?.option_mac_app_category == "Education");
			});
		}

		// The Main options' Generate Project Images button opens the image generator: Generate with no
		// file picked warns; with an image and an icon typed into its file boxes, Generate writes each
		// of Android's image and icon options that has a default location, at the size the option
		// names (its source's size where none), and the option names that file.
		[Fact]
		public void GenerateProjectImagesWritesAndroidsImagesAndIconsAtTheirSizes()
		{
			WithPlatformOptions("android", (misc, android) =>
			{
				string image = System.IO.Path.Combine(misc.Dir, "image.png"), icon = System.IO.Path.Combine(misc.Dir, "icon.png");
				System.IO.File.WriteAllBytes(image, TelvoTia.GetBinaryPNG(60, 40, new uint[60 * 40]));
				System.IO.File.WriteAllBytes(icon, TelvoTia.GetBinaryPNG(40, 40, new uint[40 * 40]));
				ProjectJobsTests.OpenOptions(misc, misc.Project.Project.Options.OfType<GMMainOptions>().Single());
				var buttons = new List<GUIBase>();
				misc.Pump(() => { buttons.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(ref buttons, _g => _g is Button b && b.LocalisedLabel == "Views_Menu_ImageGenerator" && b.AbsoluteContentRect.w > 0); return buttons.Count == 1; });
				misc.Click(buttons[0]);
				misc.Pump(() => misc.Find<Button>("generate_button") != null);

				misc.Click(misc.Find<Button>("generate_button"));
				var warning = misc.Details.OnTopWindowList.Concat(misc.Details.WindowList).OfType<MessageDialog>().Single(_d => !_d.Closing);
				Assert.Equal("PlatformImage_NoFileSelectedTitle", warning.LocaliseTitle);
				misc.Click(warning.Button_OK);

				foreach ((string box, string file) in new[] { ("image_file_path", image), ("icon_file_path", icon) })
				{
					PreferencesWindowTests.Type(misc, misc.Find<FileInputGadget>(box).TextBox, file);
					PreferencesWindowTests.Press(misc, global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);
				}
				// a frame drawn, as before any click in the program (the generator draws each size into a texture)
				SolbeTec.Graphics.DesktopManager.Current.BeginFrame();
				SolbeTec.Graphics.DesktopManager.Current.EndFrame();
				misc.Click(misc.Find<Button>("generate_button"));

				var adapter = android.adapter<GMOptionsAdapter>();
				var images = adapter.GetPreferenceList().Select(_p => _p.Attributes).Where(_a => _a.GadgetType == ePrefType.image_path && _a.parameters.Length > 2 && (_a.parameters.Length < 8 || (bool)_a.parameters[7])).ToList();
				Assert.Equal(9, images.Count);
				foreach (var option in images)
				{
					string location = (string)option.parameters[2];
					misc.Pump(() => Equals(location, option.GetMethod.Invoke(adapter, null)));
					var written = TelvoTia.FromFilename(System.IO.Path.Combine(misc.Project.Dir, "options", "android", location.Replace('\\', '/')));
					Assert.Equal((int)option.parameters[0] < 0 ? 60 : (int)option.parameters[0], written.Width);
					Assert.Equal((int)option.parameters[1] < 0 ? 40 : (int)option.parameters[1], written.Height);
				}
			});
		}
	}
}
