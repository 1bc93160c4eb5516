using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Tests.CorePluginsTests;
using SolbeTec.Tests.Editors;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.IDE;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The Developer menu's Plugin Manager, with an internal developer's licence and MiscPlugins and PathEditor loaded.</summary>
	[Collection("CoreOS SDL")]
	public class PluginManagerTests
	{
		// The Plugin Manager lists the loaded bundles by name, a click on a bundle's row shows its plugins; the
		// optional PathEditor's load box unticked by a click unloads it and ticked again loads it; the required
		// hotkeys bundle's box takes no click.
		[Fact]
		public void ThePluginManagerListsTheBundlesAndItsLoadBoxUnloadsAndLoadsAnOptionalOne()
		{
			var misc = new ProjectJobsTests.Misc { Dir = IdeSetUp.Start("plugin-manager-") };
			using var signedIn = IdeSetUp.SignedIn(misc.Dir);
			GuiDesk.StartRenderer();
			SolbeTec.Graphics.DesktopPreferences.InitialisePreferences();
			using var desk = new GuiDesk();
			misc.Desk = desk;
			var current = SolbeTec.Graphics.DesktopManager.Current;
			misc.Details = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "plugin manager", global::Core.CoreOS.Graphics.WindowState.Normal, true);
			int master = SolbeTec.IDE.MasterDesktopID;
			SolbeTec.IDE.MasterDesktopID = misc.Details.DesktopId;
			string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "MiscPluginManager.xml");
			Window window = null;
			try
			{
				// the user's licence names an internal developer (the sign-in would have given it) as the plugins load
				EditorPlugin.Run(() => typeof(SolbeTec.User.User).GetProperty("License", BindingFlags.NonPublic | BindingFlags.Instance)
					.SetValue(SolbeTec.IDE.UserManager.LoggedInUser, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = "debug.internal" }, true)), () =>
				{
					LayoutManager.RegisterLayoutFile(layouts);
					// the Developer menu's Plugin Menu (IDE.InitDebugMenu)
					Command.execute("manage_plugins");
					bool Editor(GUIBase _w) { var e = new List<GUIBase>(); _w.FindGadgets(ref e, _g => _g.GetType().Name == "PluginEditorGadget"); return e.Count > 0; }
					misc.Pump(() => misc.Desk.Manager.GetDesktopDetails(misc.Details.DesktopId).WindowList.Any(Editor));
					window = (Window)misc.Desk.Manager.GetDesktopDetails(misc.Details.DesktopId).WindowList.Single(Editor);
					rect inWindow = window.AbsoluteContentRect;
					void Inside(GUIBase _g) { rect r = _g.AbsoluteContentRect; Assert.True(r.w > 0 && r.h > 0 && r.x >= inWindow.x && r.y >= inWindow.y && r.right <= inWindow.right && r.bottom <= inWindow.bottom, $"{_g.LayoutID?.Name} at {r.x},{r.y} {r.w}x{r.h}"); }
					List<T> All<T>(GUIBase _in, string _name) { var l = new List<GUIBase>(); _in.FindGadgets(ref l, _g => _g is T && _g.LayoutID?.Name == _name); return l.Cast<T>().ToList(); }
					List<Label> Labels(GUIBase _in, string _name) => All<Label>(_in, _name);
					GUIBase Row(string _bundle) => Labels(window, "bundle_name").Single(_l => _l.Caption.StartsWith(_bundle + " - ")).parent.parent.parent.parent;

					// each loaded bundle by name; a click on its name shows its plugins
					foreach (var bundle in global::CorePlugins.CorePlugins.ActivePluginBundles.ToList())
					{
						GUIBase row = Row(bundle.Name);
						misc.Click(Labels(row, "bundle_name").Single());
						foreach (var plugin in bundle.Plugins)
							Inside(Labels(row, "plugin_name").Single(_l => _l.Caption == plugin.Name));
						misc.Click(Labels(row, "bundle_name").Single());
					}

					// the optional PathEditor's box: unticked it unloads the bundle, ticked again it loads it
					var pathEditor = global::CorePlugins.CorePlugins.ActivePluginBundles.Single(_b => _b.Name == "PathEditor");
					CheckBox load = All<CheckBox>(Row("PathEditor"), "bundle_load").Single();
					Inside(load);
					Assert.True(load.Checked);
					misc.Click(load);
					Assert.False(load.Checked);
					Assert.DoesNotContain(pathEditor, global::CorePlugins.CorePlugins.ActivePluginBundles);
					misc.Click(load);
					misc.Pump(() => global::CorePlugins.CorePlugins.ActivePluginBundles.Contains(pathEditor));
					Assert.Equal(global::CorePlugins.GMPluginBundle.eLoadState.Loaded, pathEditor.LoadState);
					Assert.True(load.Checked);

					// the required hotkeys' box takes no click
					var hotkeys = global::CorePlugins.CorePlugins.ActivePluginBundles.Single(_b => _b.Name == "SolbeTecHotkeys");
					CheckBox required = All<CheckBox>(Row(hotkeys.Name), "bundle_load").Single();
					bool was = required.Checked;
					misc.Click(required);
					Assert.Equal(was, required.Checked);
					Assert.Contains(hotkeys, global::CorePlugins.CorePlugins.ActivePluginBundles);
				}, ("MiscPlugins", "MiscPlugins"), ("Languages", "SolbeTecLanguages"), ("PathEditor", "PathEditor"));
			}
			finally
			{
				window?.Close();
				misc.Frame();
				LayoutManager.UnregisterLayoutFile(layouts);
				SolbeTec.IDE.MasterDesktopID = master;
				desk.Manager.CloseDesktop(misc.Details.DesktopId);
				SolbeTec.Graphics.DesktopManager.Current = current;
			}
		}
	}
}
