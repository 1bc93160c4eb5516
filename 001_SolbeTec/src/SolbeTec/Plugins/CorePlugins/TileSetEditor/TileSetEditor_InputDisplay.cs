/*
 * Shows a tile set's source sprite in a pannable view with a tile grid over it, and toggles an
 * error panel by whether the output texture fits. Assigning TileSet, directly or through SetSource
 * or BindModelObject, moves the change subscription to the new set and reloads the texture from
 * the sprite's first frame. Texture loads and tile set edits both lead to CheckValid and a redraw.
 * The grid is rebuilt each frame from the tile set's offsets, sizes and separators, with colour
 * and alpha taken from the zoom widget's grid settings.
 */
using System;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
	public class TileSetEditor_InputDisplay : PanArea, IInspectorPreviewGadget
	{
		/// <summary>
		/// Found once the layout is created; while it is null, CheckValid does nothing.
		/// </summary>
		protected GUIBase m_errorpanel = null;

		protected TextureRef m_texture = null;

		protected GMTileSet m_tileset = null;
		internal GMTileSet TileSet {
			get { return m_tileset; }
			// Only the current tile set is watched. The texture is refreshed even when the same
			// set is assigned again.
			set {
				if (m_tileset != value) {
					if (m_tileset != null) {
						m_tileset.StopWatchingForChange(InputDisplay_TileSetChanged);
					}

					m_tileset = value;

					if (m_tileset != null) {
						m_tileset.StartWatchingForChange(InputDisplay_TileSetChanged);
					}
				}

				UpdateTextureRef();
			}
		}

		public void SetSource(object _tileset) { TileSet = _tileset as GMTileSet; }

		public GUIAlignmentInput PreviewHeight { get { return null; } }

		public bool		DrawEmptyBG { get; set; }

		public Colour	GridColour = Colour.White;

		/// <summary>
		/// The grid starts visible because the toggle is pressed here. A pending project-saved
		/// subscription is removed when the gadget is destroyed.
		/// </summary>
		public TileSetEditor_InputDisplay()
		: base() {
			StyleName = "tileset_editor_tile_display";

			OnClientRender += InputDisplay_Render;
			OnRender += InputDisplay_RenderBackground;

			if (ZoomWidget != null) {
				Button gridToggle = ZoomWidget.GridToggleButton;
				if (gridToggle != null) {
					gridToggle.Pressed = true;
				}

				ZoomWidget.OnGridSettingsOpened += InputDisplay_OnGridWidgetSettingsOpened;
			}

			OnLayoutCreated += InputDisplay_OnLayoutCreated;

			OnDestroyed += (GUIBase _destroy) => {
				if (m_saveEventAttached) {
					IDE.OnProjectSaved -= ProjectSavedEvent;
					m_saveEventAttached = false;
				}
			};
		}

		protected void InputDisplay_OnLayoutCreated() {
			m_errorpanel = FindGadget("tileset_outputerror");

			if (m_errorpanel != null) {
				m_errorpanel.RequestDisabled = true;
			}
		}

		/// <summary>
		/// The fit area is the texture's pixel size, centred on its middle. For example, a 256x128
		/// texture gives a centre of (128, 64); with no texture every value is zero.
		/// </summary>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY) {
			_width = m_texture != null ? m_texture.width : 0;
			_height = m_texture != null ? m_texture.height : 0;

			_centreX = _width * 0.5f;
			_centreY = _height * 0.5f;
		}

		public override void BindModelObject(IChangeable _obj) {
			base.BindModelObject(_obj);

			TileSet = _obj as GMTileSet;
		}

		public override void UnbindModelObject() {
			TileSet = null;

			base.UnbindModelObject();
		}

		/// <summary>
		/// The path is the first frame's composite image after macro expansion, and it stays empty
		/// with no tile set, no sprite or no frames. A redraw and a validity check happen only when
		/// TextureRef reports a change.
		/// </summary>
		protected void UpdateTextureRef() {
			string tex = "";

			GMSprite sprite = m_tileset?.spriteId?.resource as GMSprite;
			if ((m_tileset != null) && (sprite != null) && (sprite.frames.Count > 0)) {
				tex = MacroExpansion.Expand(sprite.frames[0].adapter<GMSpriteFrameAdapter>()?.GetCompositePath());
			}

			if (TextureRef.UpdateTextureRef(tex, ref m_texture, InputDisplay_TextureLoaded)) {
				RequireRender = true;

				CheckValid();
			}
		}

		private bool				m_saveEventAttached = false;

		/// <summary>
		/// On a successful save the texture path is re-read. In either case the subscription is
		/// removed and the flag is cleared, so a later rename can attach again.
		/// </summary>
		protected void ProjectSavedEvent(bool _success) {
			if (_success) {
				UpdateTextureRef();
			}

			IDE.OnProjectSaved.RemoveThis();
			m_saveEventAttached = false;
		}
		protected void AttachProjectSavedEvent() {
			if (!m_saveEventAttached) {
				m_saveEventAttached = true;

				IDE.OnProjectSaved += ProjectSavedEvent;
			}
		}

		/// <summary>
		/// A spriteView.name change waits for the next project save before reloading. Any other
		/// property reloads, redraws and rechecks at once.
		/// </summary>
		protected void InputDisplay_TileSetChanged(object _sender, string _property) {
			if (_property == "spriteView.name") {
				AttachProjectSavedEvent();
			} else {
				UpdateTextureRef();

				RequireRender = true;

				CheckValid();
			}
		}

		protected void InputDisplay_TextureLoaded(ImageRef _sender) {
			RequireRender = true;

			CheckValid();
		}

		/// <summary>
		/// The panel stays disabled while the texture is missing or unloaded, and also when the
		/// output fits. Each output cell is the tile plus a border on both sides. For example, a
		/// 16-pixel tile with border 2 gives 20, and 10 columns give 200 pixels; this must not
		/// exceed the maximum texture size in either direction.
		/// </summary>
		protected void CheckValid() {
			if (m_errorpanel != null) {
				if (m_texture == null || !m_texture.IsLoaded) {
					m_errorpanel.RequestDisabled = true;
				} else {
					int tilescel = m_tileset.tileWidth + m_tileset.out_tilehborder * 2;
					int tilesrow = m_tileset.tileHeight + m_tileset.out_tilevborder * 2;

					int out_x, out_y, out_tile_count;
					m_tileset.adapter<GMTileSetAdapter>().RetrieveOutputTextureLayout(m_texture.width, m_texture.height, out out_x, out out_y, out out_tile_count);

					int max_size = Utils.TextureHelper.GetTextureMaxSize();

					m_errorpanel.RequestDisabled = out_x * tilescel <= max_size && out_y * tilesrow <= max_size;
				}
			}
		}

		/// <summary>
		/// Grid lines form a line list, so each pair of Position calls makes one segment.
		/// </summary>
		protected void InputDisplay_Render(TimeSpan _delta, rect _content) {
			if (m_texture != null) {
				Scene.DrawTexturedQuad(m_texture);

				if (ZoomWidget != null && (ZoomWidget.GridToggleButton != null) && ZoomWidget.GridToggleButton.Pressed) {
					int out_tilexoff = m_tileset.tilexoff;
					int out_tileyoff = m_tileset.tileyoff;
					int out_tilewidth = m_tileset.tileWidth;
					int out_tileheight = m_tileset.tileHeight;
					int out_tilehsep = m_tileset.tilehsep;
					int out_tilevsep = m_tileset.tilevsep;

					PrimitiveBuilder prim = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 8, "TileSetEditor_InputDisplay::Render");

					// Adding one separator makes up for the missing separator after the last tile.
					// Width 100, offset 2, tile 16 and separator 4 give (100-2+4)/20 = 5 columns.
					// The divisor is at least 1, so zero-sized tiles cannot divide by zero.
					int tile_count_cel = (m_texture.width - out_tilexoff + out_tilehsep) / Math.Max(out_tilewidth + out_tilehsep, 1);
					int tile_count_row = (m_texture.height - out_tileyoff + out_tilevsep) / Math.Max(out_tileheight + out_tilevsep, 1);

					int tiles_cel_m = tile_count_cel - 1;
					int tiles_row_m = tile_count_row - 1;

					// This is where the last tile ends, without a trailing separator. With the
					// numbers above it is (2-4)+5*20 = 98.
					int x_end = (out_tilexoff - out_tilehsep) + (tile_count_cel * (out_tilewidth + out_tilehsep));
					int y_end = (out_tileyoff - out_tilevsep) + (tile_count_row * (out_tileheight + out_tilevsep));

					bool has_hsep = out_tilehsep != 0;
					bool has_vsep = out_tilevsep != 0;

					Colour colour = GridColour ?? Colour.White;

					for (int crx = 0; crx < tile_count_cel; crx++) {
						for (int cry = 0; cry < tile_count_row; cry++) {
							// Every cell, including the origin, is drawn.
							{
								// Without a vertical separator neighbouring cells share edges, so
								// only the first row draws full-height vertical lines; with a
								// separator every cell draws its own.
								bool draw_v = has_vsep || cry == 0;
								bool draw_h = has_hsep || crx == 0;

								int x = out_tilexoff + ((out_tilewidth + out_tilehsep) * crx);
								int cellw = x + out_tilewidth;
								int y = out_tileyoff + ((out_tileheight + out_tilevsep) * cry);
								int celly = y + out_tileheight;

								if (draw_v) {
									int ylim = has_vsep ? celly : y_end;

									prim.Position(x, y);
									prim.Colour(colour);
									prim.Position(x, ylim);
									prim.Colour(colour);

									// Without a horizontal separator, a column's right edge is the
									// next column's left edge, so only the last column draws it.
									if (has_hsep || crx == tiles_cel_m) {
										prim.Position(cellw, y);
										prim.Colour(colour);
										prim.Position(cellw, ylim);
										prim.Colour(colour);
									}
								}

								// Horizontal lines mirror the vertical case. With no horizontal
								// separator, only the first column draws them, and they run across
								// to x_end.
								if (draw_h) {
									int xlim = has_hsep ? cellw : x_end;

									prim.Position(x, y);
									prim.Colour(colour);
									prim.Position(xlim, y);
									prim.Colour(colour);

									// When rows touch, only the last row draws the bottom edge.
									if (has_vsep || cry == tiles_row_m) {
										prim.Position(x, celly);
										prim.Colour(colour);
										prim.Position(xlim, celly);
										prim.Colour(colour);
									}
								}
							}
						}
					}

					prim.End();
				}
			}
		}
		/// <summary>
		/// The content colour is drawn only when it is non-zero and a sprite is assigned, unless
		/// DrawEmptyBG forces it.
		/// </summary>
		protected void InputDisplay_RenderBackground(TimeSpan _delta, rect _renderArea) {
			if (ContentColour.Value != 0) {
				if ((TileSet != null && TileSet.spriteId != null) || DrawEmptyBG) {
					Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _renderArea, new rect(0, 0, _renderArea.w, _renderArea.h), ContentColour);
				}
			}
		}

		/// <summary>
		/// Opening the settings turns the grid on if it is off and seeds the slider with the
		/// current alpha. Slider and palette changes are then routed to this view.
		/// </summary>
		private void InputDisplay_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet) {
			Button gridToggle = ZoomWidget.GridToggleButton;
			if ((gridToggle != null) && !gridToggle.Pressed) {
				gridToggle.ClickButton();
			}

			_gridSet.AlphaSlider.SliderValue = GridColour.alpha;
			_gridSet.AlphaSlider.OnSliderValueChanged += InputDisplay_UpdateGridAlpha;
			_gridSet.ColourPalette.OnColourChange += InputDisplay_UpdateGridColour;
		}

		protected void InputDisplay_UpdateGridAlpha(float _val) {
			GridColour.alpha = (int)_val;

			RequireRender = true;
		}

		/// <summary>
		/// Only red, green and blue come from the palette; the alpha set by the slider is kept.
		/// </summary>
		protected void InputDisplay_UpdateGridColour(Colour _colour) {
			GridColour = new Colour(_colour.red, _colour.green, _colour.blue, GridColour.alpha);

			RequireRender = true;
		}
	}
}
