using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The licensed platforms' game options windows, with MiscPlugins loaded and a project open
	/// (ProjectJobsTests.WithMisc), behind a licence the test grants.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class GameOptionsPagesPartBTests
	{
		/// <summary>_test with the signed-in user licensed for _module and the platform's options added to the project, as the IDE adds them.</summary>
		private static void WithLicensedOptions(ProjectJobsTests.Misc _misc, string _module, Action<GMOptionsBase> _test)
		{
			var user = SolbeTec.IDE.UserManager.LoggedInUser;
			var licence = typeof(SolbeTec.User.User).GetProperty("License", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			object before = licence.GetValue(user);
			licence.SetValue(user, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = _module }, true));
			try
			{
				ProjectManager.AddOptionsToProject(_misc.Project.Project);
				_test(_misc.Project.Project.Options.Single(_o => _o.GetType().Name.Equals("GM" + _module + "Options", StringComparison.OrdinalIgnoreCase)));
			}
			finally
			{
				licence.SetValue(user, before);
			}
		}

		/// <summary>The options' window opened by its command, as the asset browser opens it.</summary>
		private static void OpenOptions(ProjectJobsTests.Misc _misc, GMOptionsBase _options)
		{
			ProjectJobsTests.LoadSkinStyles();
			_misc.Desk.Manager.OpenLocalisedWorkspaceTab("Game_Options");
			Command.execute("open_options_editor", (IReadOnlyList<ResourceBase>)new ResourceBase[] { _options });
			_misc.Pump(() => _misc.Find<TreeView>("settings_tree") != null);
		}

		/// <summary>The rows (the leaves of its content tree) of the page of _path, once it is shown and laid out.</summary>
		private static List<TreeViewNode> PageRows(ProjectJobsTests.Misc _misc, string _path)
		{
			var pages = new List<GUIBase>();
			_misc.Pump(() =>
			{
				pages.Clear();
				_misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(ref pages, _g => _g is TreeView t && t.Tag as string == _path);
				return pages.Count == 1 && ((TreeView)pages[0]).Nodes.Count > 0 && ((TreeView)pages[0]).Nodes[0].AbsoluteContentRect.w > 0;
			});
			_misc.Frame();
			var rows = new List<TreeViewNode>();
			TreeView.VisitNodes(((TreeView)pages[0]).RootNode, _n => { if (_n.Nodes.Count == 0 && _n.ParentNode != null) rows.Add(_n); });
			Assert.NotEmpty(rows);
			return rows;
		}

		// Each licensed platform's options window opens from its command, and each page of its
		// navigation tree clicked shows its rows, each within the screen's height (in reach).
		[Theory]
		[InlineData("windows")]
		[InlineData("ps4")]
		[InlineData("switch")]
		[InlineData("android")]
		[InlineData("html5")]
		public void EachPageOfThePlatformsOptionsShowsItsRows(string _module)
		{
			ProjectJobsTests.WithMisc(misc => WithLicensedOptions(misc, _module, options =>
			{
				OpenOptions(misc, options);
				var tree = misc.Find<TreeView>("settings_tree");
				var pages = new List<TreeViewNode>();
				TreeView.VisitNodes(tree.RootNode, _n => { if (_n.Tag is string) pages.Add(_n); });
				Assert.NotEmpty(pages);
				foreach (TreeViewNode page in pages)
				{
					misc.Click(page.NodeRow.FindGadget<Label>("Name"));
					Assert.All(PageRows(misc, (string)page.Tag), _row => Assert.InRange(_row.AbsoluteContentRect.h, 1f, 768f));
				}
				misc.Click(misc.Find<Button>("pref_cancel_button"));
				misc.Pump(() => misc.Find<TreeView>("settings_tree") == null);
			}));
		}

		// On HTML5's General page, Display Cursor clicked with the mouse and OK is applied to the
		// options and saved in their file.
		[Fact]
		public void TheHtml5DisplayCursorClickedIsAppliedAndSaved()
		{
			ProjectJobsTests.WithMisc(misc => WithLicensedOptions(misc, "html5", options =>
			{
				var html5 = (GMHtml5Options)options;
				OpenOptions(misc, html5);
				var boxes = new List<GUIBase>();
				misc.Pump(() => { boxes.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(ref boxes, _g => _g is CheckBox c && c.LocalisedLabel == "ggs_display_cursor"); return boxes.Count == 1 && boxes[0].AbsoluteContentRect.w > 0; });
				bool was = html5.option_html5_display_cursor;
				misc.Click(boxes[0]);
				misc.Click(misc.Find<Button>("pref_ok_button"));

				Assert.Equal(!was, html5.option_html5_display_cursor);
				misc.Pump(() => (GMOptionsBase.CreateFromFile(misc.Project.Dir, "options/html5/options_html5.yy") as GMHtml5Options)?.option_html5_display_cursor == !was);
			}));
		}
	}
}
