using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins.Inspector;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The inspector module as the program makes it, with a project open.</summary>
	[Collection("CoreOS SDL")]
	public class InspectorTests
	{
		/// <summary>_resource, in a project, selected for inspection in the inspector module as the program makes it; its rows' panel.</summary>
		private static void Inspect(ResourceBase _resource, System.Action<SolbeTec.Tests.GUI.IdeBundles, GUIBase> _test) => Inspect(_project => _resource, _test);

		/// <summary>As above, with the resource _make makes once the project is open.</summary>
		private static void Inspect(System.Func<SolbeTec.Tests.GoTo.IdeProject, ResourceBase> _make, System.Action<SolbeTec.Tests.GUI.IdeBundles, GUIBase> _test)
		{
			MarketplaceTests.WithProject((ide, project) =>
			{
				using var gadgets = MarketplaceTests.RegisterPluginGadgets();
				// the inspector's layout framework, as the IDE's start-up readies it
				InspectorLayout.Initialise();
				var _resource = _make(project);
				project.Project.AddResource(_resource);
				var module = new InspectorModule();
				var dropSelection = typeof(InspectorManager).GetMethod("OnProjectClosed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				try
				{
					// the selection an earlier project left is dropped, as the IDE drops it when a project closes
					dropSelection.Invoke(null, null);
					module.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, module), null));
					InspectorManager.InspectSingle(_resource);
					ide.Layout();
					_test(ide, module.m_inspectorPanel);
				}
				finally
				{
					module.Dispose();
					dropSelection.Invoke(null, null);
				}
			});
		}

		private static List<GUIBase> Rows(GUIBase _panel, System.Type _type)
		{
			var rows = new List<GUIBase>();
			_panel.FindGadgets(_type, rows, true, true);
			return rows;
		}

		// A path selected for inspection shows its members as rows (its "closed" flag a check box
		// bound to it, in its Properties category, which opens with a click on its header); the box
		// ticked with the mouse closes the path.
		[Fact]
		public void TheInspectorShowsTheSelectedPathAndAClickOnItsClosedBoxClosesIt()
		{
			var path = new GMPath { name = "pth_route" };
			Inspect(path, (ide, panel) =>
			{
				var closed = (InspectorCheckbox)Rows(panel, typeof(InspectorCheckbox)).Single();
				Assert.False(closed.Checked);
				var category = (InspectorCategoryPanel)Rows(panel, typeof(InspectorCategoryPanel)).Single(_c => ((InspectorCategoryPanel)_c).StackedGadgets.Contains(closed));
				// the category opens at once (its animation runs on frame times)
				PreferencesManager.Set("cloud.General Settings.Disable Animations", true);
				try
				{
					ide.Click(category.HeaderLabel);
					ide.Click(closed);
				}
				finally
				{
					PreferencesManager.Set("cloud.General Settings.Disable Animations", false);
				}

				Assert.True(path.closed);
			});
		}

		// A tile set's sprite shows as the inspector's asset button (its icon, edit and new buttons
		// beside it); a sprite dragged onto the button becomes the tile set's sprite, and the edit
		// button opens to it.
		[Fact]
		public void ASpriteDroppedOnTheTileSetsAssetButtonIsItsSprite()
		{
			GMTileSet tileSet = null;
			GMSprite sprite = null;
			Inspect(_project =>
			{
				sprite = (GMSprite)_project.Project.FindResourceByName("spr_enemy");
				return tileSet = new GMTileSet { name = "ts_ground" };
			}, (ide, panel) =>
			{
				var window = panel.GetParentWindow();
				// no sprite yet: nothing to edit
				var edit = window.FindGadget<Button>("edit_asset_button");
				Assert.True(edit.Deactivated);
				var button = window.FindGadget<SolbeTec.GUI.Gadgets.Resources.ResourceButton>("resource_button");
				// (the asset browser's row, a gadget carrying its sprite, dragged with the mouse onto the button)
				GUIBase row = ide.Desk.Window(null, 16, 16);
				row.Tag = sprite;
				row.AllowDrag = true;
				ide.Layout();
				rect from = row.AbsoluteContentRect, to = button.AbsoluteContentRect;
				foreach (var (r, buttons) in new[] { (from, eMouseButtons.None), (from, eMouseButtons.Left), (to, eMouseButtons.Left), (to, eMouseButtons.None) })
				{
					ide.Desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
					ide.Layout();
				}
				ide.Desk.Manager.RemoveWindow(row);

				Assert.Same(sprite, tileSet.spriteId);
				Assert.False(edit.Deactivated);
				// the frames after the pick, on which the inspector takes selections again
				ide.Desk.Manager.PostInput();
				ide.Desk.Manager.PostInput();
			});
		}

		// A tile set's two-field rows (tile size, offset, separation, output border) hold their number boxes
		// where the mouse reaches them: a click on the offset's X box, 3 typed and Enter set its tilexoff.
		[Fact]
		public void AnOffsetTypedInATileSetsInspectorRowIsItsTileXOffset()
		{
			GMTileSet tileSet = null;
			Inspect(_project => tileSet = new GMTileSet { name = "ts_ground" }, (ide, panel) =>
			{
				SolbeTec.GUI.Styles.StyleManager.Load(System.IO.Path.Combine(SolbeTec.Tests.CorePluginsTests.PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "Inspector.json")).wait();
				var category = (InspectorCategoryPanel)Rows(panel, typeof(InspectorCategoryPanel)).Single();
				PreferencesManager.Set("cloud.General Settings.Disable Animations", true);
				try
				{
					ide.Click(category.HeaderLabel);
				}
				finally
				{
					PreferencesManager.Set("cloud.General Settings.Disable Animations", false);
				}
				// (the rows in the order of the model: tile size, offset, separation, output border; X then Y)
				var offsetX = (NumericTextBox)Rows(panel, typeof(NumericTextBox))[2];
				ide.Layout();
				ide.Desk.Manager.PostInput();
				ide.Click(offsetX);
				SolbeTec.Tests.GUI.SdlKeys.Press(global::Core.CoreOS.Input.Key.A, global::Core.CoreOS.Input.Scancode.A, global::Core.CoreOS.Input.KeyModifiers.LeftControl);
				SolbeTec.Tests.GUI.SdlKeys.Type("3");
				ide.Desk.Manager.PostInput();
				SolbeTec.Tests.GUI.SdlKeys.Press(global::Core.CoreOS.Input.Key.Enter, global::Core.CoreOS.Input.Scancode.Return);

				Assert.Equal(3, tileSet.tilexoff);
			});
		}

		// A sprite's rows (its size, its texture group) and a sound's (compression, rates, audio
		// group) are built from the skin's layouts, none an error row.
		[Fact]
		public void TheInspectorShowsASpritesAndASoundsRows()
		{
			Inspect(new GMSprite { name = "spr_box", width = 48, height = 32 }, (ide, panel) =>
			{
				Assert.Empty(Rows(panel, typeof(ErrorInspectorPanel)));
				Assert.Single(Rows(panel, typeof(SolbeTec.GUI.Gadgets.Inspector.Sprite.InspectorSpriteResizePanel)));
				Assert.Equal(new[] { "48", "32" }, Rows(panel, typeof(InspectorLabel)).Select(_l => ((Label)_l).Caption));
			});
			Inspect(new GMSound { name = "snd_bell", bitRate = 192 }, (ide, panel) =>
			{
				Assert.Empty(Rows(panel, typeof(ErrorInspectorPanel)));
				Assert.Contains(Rows(panel, typeof(ComboBox)), _c => (((ComboBox)_c).SelectedItem as Label)?.Caption == "192");
			});
		}
	}
}
