/*
 * Extends the inspector for GMTileSet resources. It adds three buttons under the editors category,
 * each naming a method here that opens the tileset's resource editor on a specific window. It also
 * provides a preview gadget that displays the tileset. Order values 200, 210 and 220 fix the order
 * of the buttons, and only the brush builder auto-expands.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.Plugins.TileSetEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor
{
	internal class TilesetInspectorExt : InspectorResourceExt
	{
		public override Type SupportedType
		{
			get { return typeof(GMTileSet); }
		}

		public override IEnumerable<InspectableAttribute> ExtraAttributes
		{
			get
			{
				return new[]
				{
					new InspectableExtMethodAttribute("TileSet_BrushBuilder", "OpenBrushBuilder", "Inspector_ExtButton")
					{
						Category = "Inspector_Category_Editors",
						Order = 200,
						AutoExpand = true,
						PrefabProp = false,
					},
					new InspectableExtMethodAttribute("TileSet_Animation", "OpenAnimationWindow", "Inspector_ExtButton")
					{
						Category = "Inspector_Category_Editors",
						Order = 210,
						PrefabProp = false,
					},
					new InspectableExtMethodAttribute("TileSet_AutoTile", "OpenAutoTileWindow", "Inspector_ExtButton")
					{
						Category = "Inspector_Category_Editors",
						Order = 220,
						PrefabProp = false,
					},
				};
			}
		}

		/// <summary>
		/// Takes a typed tileset, unlike the other two handlers, which cast from Object; a null
		/// argument is ignored.
		/// </summary>
		public void OpenBrushBuilder(GMTileSet tileset)
		{
			if (tileset != null)
			{
				ResourcesHelper.OpenResourceEditor(tileset, null, TileSetEditorModule.eTileSetEditorWindow.BrushBuilder);
			}
		}

		public void OpenAnimationWindow(Object _resource)
		{
			var tileset = _resource as GMTileSet;
			if (tileset != null)
			{
				ResourcesHelper.OpenResourceEditor(tileset, null, TileSetEditorModule.eTileSetEditorWindow.Animation);
			}
		}

		public void OpenAutoTileWindow(Object _resource)
		{
			var tileset = _resource as GMTileSet;
			if (tileset != null)
			{
				ResourcesHelper.OpenResourceEditor(tileset, null, TileSetEditorModule.eTileSetEditorWindow.AutoTile);
			}
		}

		public override bool HasPreviewGadget
		{
			get { return true; }
		}

		public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
		{
			// Any item that is not a GMTileSet gets no preview gadget.
			var tileset = _item as GMTileSet;
			if (tileset != null)
			{
				var gadget = new TileSetEditor_InputDisplay();
				gadget.StyleName = "inspector_preview_gadget";
				gadget.DrawEmptyBG = true;
				gadget.TileSet = tileset;

				return gadget;
			}
			return null;
		}
	}
}
