using System;
using System.Collections.Generic;
using System.Linq;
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
	}
}
