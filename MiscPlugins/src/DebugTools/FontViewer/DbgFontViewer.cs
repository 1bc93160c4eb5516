/*
 * Opens a debug window with a combo box of loaded font family names above a vertically scrolling
 * panel. Picking a family swaps the captured selectedFonts list for that family's fonts and flags
 * the window for re-render. The panel's client render callback then draws each font's debug output
 * stacked from top to bottom. The two callbacks share state only through that captured local.
 */
using System.Collections.Generic;
using System.Linq;
using CorePlugins.Attributes;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.DebugTools.FontViewer
{
	[global::CorePlugins.Attributes.Module("DBG Font Viewer", "")]
	class DbgFontViewer : IProvideIDE
	{
		//IDE related properties
		public ModulePackage Package { get; private set; }

		public void Initialise(ModulePackage _ide)
		{
			Package = _ide;

			// Shared by both callbacks below; while it is null the panel draws nothing.
			IList<FontTTF> selectedFonts = null;

			Window window = new Window(eWindowFlags.DockingDisabled);
			CustomScrollPanel panel = new CustomScrollPanel();
			panel.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;
			// CustomScrollPanel reports this rect as its total scroll area, so the scrollable
			// height is a fixed 5000 rather than measured from the drawn fonts.
			panel.ScrollAreaRect = new rect(0, 0, 0, 5000);
			
			window.UseRenderTarget = false;
			var grid = new Grid(1, 2, "grid_container");
			grid.GridRowLayout = new [] {new GridLayout(0, eGridLayoutMode.Pixel),new GridLayout(1, eGridLayoutMode.RemainderProportion)};
			var combobx1= new ComboBox();
			combobx1.Left = new GUIAlignmentInput(0);
			combobx1.Top = new(0);
			foreach (var fontName in FontManager.GetLoadedFontNames())
			{
				var go = new Label(fontName);
				go.Tag = fontName;
				combobx1.AddItem(go);
			}

			combobx1.OnSelectionChange.DoEveryTime(_item => {
				string newSelection =_item.Tag as string;
				
				// A tag that is not a string, or a family whose lookup returns null, leaves the
				// list null, so the panel draws nothing.
				selectedFonts = newSelection != null ? FontManager.GetFontsForFamily(newSelection)?.ToList() : null;
				window.RequireRender = true;
			});
		
			var test = new GUIBase();
			test.Left = new(0);
			test.Top = new(0);
			test.Right = new(0);
			test.Bottom = new(0);
			
			panel.OnClientRender.DoEveryTime((span, area) => {
				if (selectedFonts == null) return;
				
				int yOffset = 0;
				foreach (FontTTF font in selectedFonts)
				{
					// DrawDebug returns the height it used, which becomes the next font's top;
					// e.g. heights 120 then 90 put the fonts at y 0 and 120.
					yOffset += font.DrawDebug(0, yOffset);
				}
			});
			grid.AddChildGadget(combobx1,0,0,1,1);
			grid.AddChildGadget(panel,1,0,1,1);
			panel.AddChildGadget(test);
			panel.AddChildGadget(grid);
			window.AddChildGadget(grid,true);
			
			_ide.WindowManager.AddWindow(window, false, false);
			_ide.WindowManager.SetFocus(window);
		}


		class CustomScrollPanel : ScrollPanel
		{
			public rect ScrollAreaRect = new();
			public override rect TotalScrollAreaRect => ScrollAreaRect;
		}


		public void Dispose()
		{
		}
	}
}
