/*
 * Builds the macro page of the tile set editor: a brush-builder pan area holds a tile layer for
 * the tile set's macro tiles, next to animation and auto-tile libraries. Choosing an animation or
 * auto-tile set in a library watches it and passes its first frame, or the set, to the shared
 * editing tool. UpdateBrush shows the current brush in the tile display and the indices label. It
 * clears the animation selection unless an animation frame is being selected.
 * TileSetEditor_BrushBuilderArea fits its view around the macro tiles in use, and
 * TileSetEditor_Page is the shared base that passes the editing tool on to a tile display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;
using SolbeTec.Plugins.TileSetEditor.RoomEditing;

namespace SolbeTec.Plugins.TileSetEditor
{
	class TileSetEditor_MacroPage : TileSetEditor_Page
	{
		private TileSetEditor_TileLayer m_macroTileLayer;
		private TileSetEditor_BrushBuilderArea m_macroPanArea;
		private TileSetEditor_TileEditing_AnimationLibrary m_animations;
		private TileSetEditor_TileEditing_AutoTileLibrary m_autotiles;

		/// <summary>
		/// Valid only after InitGadgetCallbacks has created the macro tile layer.
		/// </summary>
		public TileMap UndoContext { get { return m_macroTileLayer.UndoContext; } }

		/// <summary>
		/// True only while an animation's first frame is being selected as the brush. UpdateBrush
		/// reads it and then keeps the animation library selection.
		/// </summary>
		private bool m_animationselected = false;

		private GMTileAnimation m_selectedAnim = null;
		/// <summary>
		/// Write-only. The previous animation is unwatched before the new one is watched, and null
		/// simply stops watching.
		/// </summary>
		protected GMTileAnimation SelectedAnimation
		{ 
			set
			{
				if (m_selectedAnim != value)
				{
					if (m_selectedAnim != null)
						m_selectedAnim.StopWatchingForChange(OnSelectedAnimationChanged);
					m_selectedAnim = value;
					if (m_selectedAnim != null)
						m_selectedAnim.StartWatchingForChange(OnSelectedAnimationChanged);
				}
			}
		}

		private GMAutoTileSet m_selectedAutoTileSet = null;
		protected GMAutoTileSet SelectedAutoTileSet
		{
			set
			{
				if (m_selectedAutoTileSet != value)
				{
					if (m_selectedAutoTileSet != null)
						m_selectedAutoTileSet.StopWatchingForChange(OnSelectedAutoTilesChanged);
					m_selectedAutoTileSet = value;
					if (m_selectedAutoTileSet != null)
						m_selectedAutoTileSet.StartWatchingForChange(OnSelectedAutoTilesChanged);
				}
			}
		}

		/// <summary>
		/// The tool is passed to the macro tile layer too when it exists. Otherwise
		/// InitGadgetCallbacks gives the layer the tool it holds at that time.
		/// </summary>
		public override ITileSetEditor_TileEditingTool EditingTool
		{
			set
			{
				base.EditingTool = value;
				if (m_macroTileLayer != null)
					m_macroTileLayer.EditingTool = value;
			}
		}

		/// <summary>
		/// Clearing both selections removes their change watchers before the base teardown.
		/// </summary>
		public override void Destroy()
		{
			SelectedAnimation = null;
			SelectedAutoTileSet = null;
			base.Destroy();
		}

		private void OnSelectedAnimationChanged(object _sender, string _property)
		{
			// When the frames list of the watched animation changes, its first frame is selected
			// again, with false for both flags, while the library selection passes true.
			if (_property == "frames" && m_selectedAnim != null && m_selectedAnim.frames.Count > 0)
			{
				m_animationselected = true;
				m_editingTool.SelectSingleTileBrush(m_selectedAnim.frames[0], false, false);
				m_animationselected = false;
			}
		}

		private void OnSelectedAutoTilesChanged(object _sender, string _property)
		{
			if (_property == "tiles" && m_selectedAutoTileSet != null && m_selectedAutoTileSet.tiles.Count > 0)
			{
				m_editingTool.SelectSingleTileBrush(m_selectedAutoTileSet.tiles[0], false, false);
			}
		}

		public override void InitGadgetCallbacks()
		{
			base.InitGadgetCallbacks();
			m_macroPanArea = FindGadget<TileSetEditor_BrushBuilderArea>("tileset_editor_macro_page_display");
			// The layer is created with the tool held now; later tool changes reach it through the
			// EditingTool override.
			m_macroTileLayer = new TileSetEditor_TileLayer(m_editingTool, false);

			if (m_macroPanArea != null && m_macroTileLayer != null)
			{
				m_macroTileLayer.ParentContainer = m_macroPanArea;
				m_macroTileLayer.MinGridSpacing = this.MinGridSpacing;
				m_macroPanArea.AddChildGadget(m_macroTileLayer);

				m_macroPanArea.OnRender.DoEveryTime(MacroPage_RenderBackground);

				m_macroPanArea.TileLayer = m_macroTileLayer;
				m_macroTileLayer.ShowTileGrid = true;

				ZoomWidget tileLayerZoom = m_macroPanArea.ZoomWidget;
				if (tileLayerZoom != null)
				{
					Button gridToggleButton = tileLayerZoom.GridToggleButton;
					if (gridToggleButton != null)
					{
						// The grid button mirrors the layer's ShowTileGrid, and pressing it writes
						// the state back to the layer.
						gridToggleButton.Pressed = m_macroTileLayer.ShowTileGrid;
						gridToggleButton.OnButtonStateChange.DoEveryTime(
							(bool _pressed) => { if (m_macroTileLayer != null) m_macroTileLayer.ShowTileGrid = _pressed; });
					}

					tileLayerZoom.OnGridSettingsOpened.DoEveryTime(MacroPage_OnGridWidgetSettingsOpened);
				}
			}

			m_animations = FindGadget<TileSetEditor_TileEditing_AnimationLibrary>("animation_library");
			m_autotiles = FindGadget<TileSetEditor_TileEditing_AutoTileLibrary>("autotile_library");

			if (m_animations != null)
			{
				m_animations.OnSelectedNodesChanged.DoEveryTime((List<TreeViewNode> _nodes) =>
				{
					if (m_editingTool != null)
					{
						// Only the first selected node counts. An empty selection or a tag that is
						// not an animation gives null and stops watching.
						SelectedAnimation = ((_nodes != null) && (_nodes.Count > 0)) ? _nodes[0].Tag as GMTileAnimation : null;

						if (m_selectedAnim != null && m_selectedAnim.frames.Count > 0)
						{
							m_animationselected = true;
							m_editingTool.SelectSingleTileBrush(m_selectedAnim.frames[0], true, true);
							m_animationselected = false;
						}
					}
				});
			}
			if (m_autotiles != null)
			{
				m_autotiles.OnSelectedNodesChanged.DoEveryTime((List<TreeViewNode> _nodes) =>
				{
					if (m_editingTool != null)
					{
						SelectedAutoTileSet = ((_nodes != null) && (_nodes.Count > 0)) ? _nodes[0].Tag as GMAutoTileSet : null;
						if (m_selectedAutoTileSet != null)
							m_editingTool.SelectAutoTileSet(m_selectedAutoTileSet);
					}
				});

				// This handler is hooked only when the auto-tile library exists. When the
				// auto-tile tool is chosen, the library shows the tool's current set or, failing
				// that, the tile set's first auto-tile set; any other tool passes null to
				// SelectNode.
				m_editingTool.OnToolSelected.DoEveryTime((ITileSetEditor_TileTool _tool) =>
				{
					if (m_editingTool != null)
					{
						GMAutoTileSet show = null;
						if (_tool is TileSetEditor_AutoTileTool)
						{
							show = m_editingTool.CurrentAutoTileSet;
							if (m_editingTool.CurrentAutoTileSet == null)
							{
								show = (m_macroTileLayer.TileSet != null && m_macroTileLayer.TileSet.autoTileSets.Count > 0) ? m_macroTileLayer.TileSet.autoTileSets[0] : null;
							}
						}
						m_autotiles.SelectNode(show);
					}
				});
			}
		}

		public override void BindModelObject(IChangeable _obj)
		{
			base.BindModelObject(_obj);

			// Needs InitGadgetCallbacks to have run, because the layer is used here. Only a
			// TileSetEditor_TileEditingTool binds the tile set to the layer.
			if (EditingTool is TileSetEditor_TileEditingTool)
			{
				GMTileSet tileset = _obj as GMTileSet;
				m_macroTileLayer.TileSet = tileset;
			}
		}

		public void UpdateBrush(TileBrush _brush)
		{
			m_tileDisplay.SelectedTileBrush = _brush;
			UpdateBrushTileIndices(_brush);
			// The animation selection is cleared for any brush that did not come from selecting an
			// animation frame.
			if (!m_animationselected && m_animations != null)
				m_animations.ClearSelectedNodes();
		}

		protected void MacroPage_RenderBackground(TimeSpan _delta, rect _renderArea)
		{
			// The source region equals the render area, so the frame texture is sampled at screen
			// coordinates, and nothing is drawn unless the frame is valid.
			if (m_macroPanArea.ContentColour.Value != 0 && m_macroPanArea.Frame.Valid)
			{
				Scene.DrawTexturedQuadRegion(
				m_macroPanArea.Frame.FrameTexture,
				_renderArea,
				_renderArea,
				m_macroPanArea.ContentColour);
			}
		}

		/// <summary>
		/// Opening the grid settings turns the grid on if it is off and connects the slider and
		/// palette to the macro layer's grid colour.
		/// </summary>
		private void MacroPage_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
		{
			ZoomWidget cfwidget = m_macroPanArea.ZoomWidget;
			if (cfwidget != null)
			{
				Button gridButton = cfwidget.GridToggleButton;
				if (gridButton != null && !gridButton.Pressed)
					gridButton.ClickButton(false);
			}

			_gridSet.AlphaSlider.SliderValue = m_macroTileLayer.TileGridColour.alpha;
			_gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(MacroPage_UpdateGridAlpha);
			_gridSet.ColourPalette.OnColourChange += MacroPage_UpdateGridColour;
		}

		protected void MacroPage_UpdateGridAlpha(float _val)
		{
			if (m_macroTileLayer != null)
				m_macroTileLayer.TileGridColour.alpha = (int)_val;
			RequireRender = true;
		}

		protected void MacroPage_UpdateGridColour(Colour _colour)
		{
			// Keeps the layer's current alpha and takes only RGB from the palette.
			if (m_macroTileLayer != null)
				m_macroTileLayer.TileGridColour = new Colour(_colour.red, _colour.green, _colour.blue, m_macroTileLayer.TileGridColour.alpha);
			RequireRender = true;
		}
	}

	public class TileSetEditor_BrushBuilderArea : PanArea
	{
		public TileSetEditor_TileLayer TileLayer { get; set; }

		/// <summary>
		/// Tiles with index 0 count as empty; the view fits the bounding box of the others.
		/// Example: used tiles from x 2..4 on row 1 with 16x16 tiles give a 48x16 area centred at
		/// (16*(2+1.5), 16*(1+0.5)) = (56, 24). With no tiles or no tile map, everything is zero.
		/// </summary>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			GMTileSet tileset = TileLayer?.TileSet;
			TileMap tilemap = tileset?.macroPageTiles;

			if (tilemap != null)
			{
				int minX = int.MaxValue;
				int maxX = int.MinValue;

				int minY = int.MaxValue;
				int maxY = int.MinValue;

				bool foundTile = false;

				for (int x = 0; x < tilemap.Width; ++x)
				{
					for (int y = 0; y < tilemap.Height; ++y)
					{
						uint index = tilemap.GetTileIndex(x, y);
						if (index > 0)
						{
							minX = Math.Min(minX, x);
							maxX = Math.Max(maxX, x);
							minY = Math.Min(minY, y);
							maxY = Math.Max(maxY, y);
							foundTile = true;
						}
					}
				}

				if (foundTile)
				{
					int width = maxX - minX + 1;
					int height = maxY - minY + 1;

					_width = tileset.tileWidth * width;
					_height = tileset.tileHeight * height;

					_centreX = tileset.tileWidth * (minX + width * 0.5f);
					_centreY = tileset.tileHeight * (minY + height * 0.5f);
					return;
				}
			}

			_width = 0.0f;
			_height = 0.0f;
			_centreX = 0.0f;
			_centreY = 0.0f;
		}
	}

	/// <summary>
	/// Base for editor pages: it holds the editing tool and passes it on to the page's tile
	/// display.
	/// </summary>
	abstract class TileSetEditor_Page : Grid
	{
		#region Content

		protected Label m_tileIndicesList;
		protected RoomEditing.TileSetEditor_TileDisplay m_tileDisplay;

		protected ITileSetEditor_TileEditingTool m_editingTool;
		public virtual ITileSetEditor_TileEditingTool EditingTool
		{
			get { return m_editingTool; }
			set
			{
				if (m_editingTool != value)
				{
					m_editingTool = value;

					if (m_tileDisplay != null)
						m_tileDisplay.EditingTool = value;
				}
			}
		}

		/// <summary>
		/// Reads and writes through the editing tool, so a tool must be set first.
		/// </summary>
		public bool ShowSelectionOnTileSet
		{
			get { return this.EditingTool.ShowSelectionOnTileSet; }
			set { this.EditingTool.ShowSelectionOnTileSet = value; }
		}

		#endregion

		/// <summary>
		/// Defaults to 10. InitGadgetCallbacks copies it into the macro tile layer once.
		/// </summary>
		[CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render", eCSSMode.Style)]
		public int MinGridSpacing { get; set; }

		public TileSetEditor_Page()
		{
			MinGridSpacing = 10;

			OnRender.DoEveryTime(RenderContent);
		}

		public override void Destroy()
		{
			// Setting null also clears the tool on the tile display.
			EditingTool = null;
			base.Destroy();
		}

		public virtual void InitGadgetCallbacks()
		{
			// Nothing is looked up without a parent window. The tile display is searched on this
			// page, and the indices label on the parent window.
			Window parentWindow = GetParentWindow();
			if (parentWindow != null)
			{
				m_tileDisplay = FindGadget<RoomEditing.TileSetEditor_TileDisplay>("tile_display_panel");
				if (m_tileDisplay != null)
					m_tileDisplay.EditingTool = m_editingTool;

				m_tileIndicesList = parentWindow.FindGadget<Label>("brush_tile_indices");
			}
		}

		protected void UpdateBrushTileIndices(TileBrush _brush)
		{
			// A null brush clears the caption.
			string tilestext = _brush != null ? _brush.GetTileIndicesString() : "";
			if (m_tileIndicesList != null)
				m_tileIndicesList.Caption = tilestext;
		}
	}
}
