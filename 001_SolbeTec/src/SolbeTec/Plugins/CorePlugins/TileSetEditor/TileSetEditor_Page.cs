/*
 * Abstract base for tile set editor pages. It passes the current editing tool on to an embedded
 * tile display and shows the active brush's tile indices in a label. InitGadgetCallbacks must run
 * once the page is in a window, since both gadgets are looked up there and the display only
 * receives the tool from then on.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Properties;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
	internal abstract class TileSetEditor_Page : Grid
	{
		protected Label						m_tileIndicesList	= null;

		protected RoomEditor_TileDisplay	m_tileDisplay = null;

		protected ITileEditingTool m_editingTool = null;

		[ CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render", eCSSMode.MODE_ANY) ]
		public int MinGridSpacing { get; set; }

		public virtual ITileEditingTool EditingTool {
			get {
				return m_editingTool;
			}
			set {
				if (m_editingTool != value) {
					m_editingTool = value;

					if (m_tileDisplay != null) {
						m_tileDisplay.EditingTool = value;
					}
				}
			}
		}

		/// <summary>
		/// This forwards straight to EditingTool, so a tool must be assigned before it is used.
		/// </summary>
		public bool ShowSelectionOnTileSet {
			get { return EditingTool.ShowSelectionOnTileSet; }
			set { EditingTool.ShowSelectionOnTileSet = value; }
		}

		public TileSetEditor_Page()
		: base() {
			MinGridSpacing = 10;

			OnRender += RenderContent;
		}

		public override void Destroy() {
			EditingTool = null;

			base.Destroy();
		}

		public virtual void InitGadgetCallbacks() {
			var window = GetParentWindow();

			if (window != null) {
				m_tileDisplay = FindGadget<RoomEditor_TileDisplay>("tile_display_panel");
				if (m_tileDisplay != null) {
					m_tileDisplay.EditingTool = m_editingTool;
				}

				m_tileIndicesList = window.FindGadget<Label>("brush_tile_indices");
			}
		}

		/// <summary>
		/// A null brush empties the label.
		/// </summary>
		protected void UpdateBrushTileIndices(TileBrush _brush) {
			string str = _brush != null ? _brush.GetTileIndicesString() : "";

			if (m_tileIndicesList != null) {
				m_tileIndicesList.Caption = str;
			}
		}
	}
}
