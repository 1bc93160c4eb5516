/*
 * Shows a tile set's source sprite (its first frame) in a pannable view and can draw a tile grid
 * over it from the tile set's offset, size and separation values. Assigning TileSet moves the
 * change watcher to the new tile set and reloads the texture. A later change to the tile set
 * reloads the texture at once, except a rename of its sprite, which waits for the next successful
 * project save. After each reload or texture load, CheckValid shows the error panel found at
 * layout time when the output texture layout would exceed the maximum texture size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.TileSetEditor
{
	public class TileSetEditor_InputDisplay : PanArea, IInspectorPreviewGadget
	{
		/// <summary>
		/// Looked up by name once the layout exists; while it is null, CheckValid does nothing.
		/// </summary>
		protected GUIBase m_errorpanel = null;

		protected TextureRef m_texture;
		protected GMTileSet m_tileset;
		internal GMTileSet TileSet
		{
			get { return m_tileset; }
			// The old tile set is unwatched before the new one is watched, so only the current
			// tile set raises InputDisplay_TileSetChanged. UpdateTextureRef runs even when the
			// value is unchanged, so assigning the same tile set again still refreshes the
			// texture.
			set
			{
				if (m_tileset != value)
				{
					if (m_tileset != null)
						m_tileset.StopWatchingForChange(InputDisplay_TileSetChanged);

					m_tileset = value;

					if (m_tileset != null)
						m_tileset.StartWatchingForChange(InputDisplay_TileSetChanged);
				}

				UpdateTextureRef();
			}
		}

		/// <summary>
		/// A room tile layer supplies its tilesetId; any object that is neither a tile layer nor a
		/// tile set clears the display to null.
		/// </summary>
		public void SetSource(object _tileset)
		{
			if (_tileset is GMRTileLayer)
				TileSet = ((GMRTileLayer)_tileset).tilesetId;
			else
				TileSet = _tileset as GMTileSet;
		}

		public bool ReadOnly { get; set; }
		public bool DrawEmptyBG { get; set; }

		public Colour GridColour = Colour.White;

		/// <summary>
		/// The grid toggle starts pressed, so the grid shows by default. The destroy handler drops
		/// a project-save subscription that is still pending, so the callback never reaches a
		/// destroyed gadget.
		/// </summary>
		public TileSetEditor_InputDisplay()
		{
			StyleName = "tileset_editor_tile_display";
			OnClientRender.DoEveryTime(InputDisplay_Render);
			OnRender.DoEveryTime(InputDisplay_RenderBackground);

			if (ZoomWidget != null)
			{
				Button gridToggleButton = ZoomWidget.GridToggleButton;
				if (gridToggleButton != null)
					gridToggleButton.Pressed = true;

				ZoomWidget.OnGridSettingsOpened.DoEveryTime(InputDisplay_OnGridWidgetSettingsOpened);
			}

			OnLayoutCreated.DoEveryTime(InputDisplay_OnLayoutCreated);
			OnDestroyed.DoEveryTime(_destroy =>
			{
				if (m_saveEventAttached)
				{
					IDE.OnProjectSaved.Remove(ProjectSavedEvent);
					m_saveEventAttached = false;
				}
			});
		}

		protected void InputDisplay_OnLayoutCreated()
		{
			m_errorpanel = this.FindGadget("tileset_outputerror");
			if (m_errorpanel != null)
				m_errorpanel.RequestDisabled = true;
		}

		/// <summary>
		/// The fit area is the whole texture centred on its midpoint, or zero size at the origin
		/// when there is no texture.
		/// </summary>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			_width = (m_texture != null) ? m_texture.width : 0;
			_height = (m_texture != null) ? m_texture.height : 0;

			_centreX = _width * 0.5f;
			_centreY = _height * 0.5f;
		}

		public override void BindModelObject(IChangeable _obj)
		{
			base.BindModelObject(_obj);
			TileSet = _obj as GMTileSet;
		}
		/// <summary>
		/// The tile set is cleared before the base unbind so its change watcher is removed first.
		/// </summary>
		public override void UnbindModelObject()
		{
			TileSet = null;
			base.UnbindModelObject();
		}

		/// <summary>
		/// The path stays empty when there is no tile set, no sprite, or a sprite with no frames. A
		/// redraw and a validity check follow only when UpdateTextureRef returns true.
		/// </summary>
		protected void UpdateTextureRef()
		{
			string texPath = "";
			GMSprite tilesetSprite = m_tileset?.spriteId;

			if (m_tileset != null && tilesetSprite != null && tilesetSprite.frames.Count > 0)
				texPath = MacroExpansion.Expand(tilesetSprite.frames[0].GetFullCompositePath());

			if (TextureRef.UpdateTextureRef(texPath, ref m_texture, InputDisplay_TextureLoaded))
			{
				RequireRender = true;
				CheckValid();
			}
		}

		/// <summary>
		/// Stops a second save subscription while one is pending; the save handler and the destroy
		/// handler clear it.
		/// </summary>
		private bool m_saveEventAttached = false;
		protected void ProjectSavedEvent(bool _success, Exception _serialiseException)
		{
			// The texture reloads only after a successful save. The flag is cleared either way so
			// the next sprite rename can subscribe again.
			if (_success) UpdateTextureRef();
			m_saveEventAttached = false;
		}

		protected void AttachProjectSavedEvent()
		{
			if (!m_saveEventAttached)
			{
				m_saveEventAttached = true;
				IDE.OnProjectSaved.DoOnce(ProjectSavedEvent);
			}
		}

		protected void InputDisplay_TileSetChanged(object _sender, string _property)
		{
			// A change reported as "spriteId.name" is a sprite rename, which waits for the next
			// project save; any other property reloads the texture now.
			if (_property == nameof(GMTileSet.spriteId) + "." + nameof(GMSprite.name))
			{
				AttachProjectSavedEvent();
			}
			else
			{
				UpdateTextureRef();
				RequireRender = true;
				CheckValid();
			}
		}
		protected void InputDisplay_TextureLoaded(ImageRef _sender)
		{
			RequireRender = true;
			CheckValid();
		}

		/// <summary>
		/// The panel is hidden when the texture is missing or still loading, or when the layout
		/// fits. Example: tileWidth 16 with out_tilehborder 2 gives 20 px per tile, so 10 columns
		/// need 200 px, which must be within the maximum texture size, and the same holds for rows.
		/// </summary>
		protected void CheckValid()
		{
			if (m_errorpanel != null)
			{
				if (m_texture == null || !m_texture.IsLoaded)
				{
					m_errorpanel.RequestDisabled = true;
				}
				else
				{
					int tileWidth = m_tileset.tileWidth + m_tileset.out_tilehborder * 2;
					int tileHeight = m_tileset.tileHeight + m_tileset.out_tilevborder * 2;
					m_tileset.adapter<GMTileSetAdapter>().RetrieveOutputTextureLayout(m_texture.width, m_texture.height, out int columns, out int rows, out int _);
					int textureMaxSize = TextureHelper.GetTextureMaxSize();
					m_errorpanel.RequestDisabled = (columns * tileWidth <= textureMaxSize && rows * tileHeight <= textureMaxSize);
				}
			}
		}

		protected void InputDisplay_Render(TimeSpan _delta, rect _content)
		{
			if (m_texture != null)
			{
				Scene.DrawTexturedQuad(m_texture, new point());

				if (ZoomWidget != null && ZoomWidget.GridToggleButton != null && ZoomWidget.GridToggleButton.Pressed)
				{
					int off_x = m_tileset.tilexoff;
					int off_y = m_tileset.tileyoff;
					int width = m_tileset.tileWidth;
					int height = m_tileset.tileHeight;
					int sep_x = m_tileset.tilehsep;
					int sep_y = m_tileset.tilevsep;

					var primBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 8, "TileSetEditor_InputDisplay::Render");

					// Example: a texture 100 px wide with tilexoff 4, tileWidth 16 and tilehsep 2
					// gives (100-4+2)/18 = 5 columns. Math.Max keeps the divisor at least 1 when
					// width plus separation is 0.
					int columns = (m_texture.width - off_x + sep_x) / Math.Max(width + sep_x, 1);
					int rows = (m_texture.height - off_y + sep_y) / Math.Max(height + sep_y, 1);

					int lastColumn = columns - 1;
					int lastRow = rows - 1;

					// With the numbers above, endCol = 4-2+5*18 = 92, which is the right edge of
					// the last whole column (4+4*18+16).
					int endCol = off_x - sep_x + (columns * (width + sep_x));
					int endRow = off_y - sep_y + (rows * (height + sep_y));

					// When the separation is zero, neighbouring cells share edges, so lines that
					// span the whole grid are drawn from the first row or column instead of per
					// cell.
					bool drawVSep = sep_x != 0;
					bool drawHSep = sep_y != 0;

					// GridColour is a public field and can be set to null, so white is used as the
					// fallback.
					Colour colour = GridColour ?? Colour.White;

					for (int column = 0; column < columns; ++column)
					{
						for (int row = 0; row < rows; ++row)
						{
							// Cell (0,0) emits nothing. The blocks below emit vertical segments at
							// column_x (renderHor) and horizontal segments at row_y (renderVert).
							if ((column != 0) || (row != 0))
							{
								bool renderHor = drawHSep || (row == 0) || ((column == 0) && (row == 1));
								bool renderVert = drawVSep || (column == 0) || ((row == 0) && (column == 1));

								int column_x = off_x + ((width + sep_x) * column);
								int column_x_max = column_x + width;

								int row_y = off_y + ((height + sep_y) * row);
								int row_y_max = row_y + height;

								if (renderHor)
								{
									// With a vertical separation, each cell's lines end at its own
									// bottom edge; without one, they run to the grid's bottom at
									// endRow.
									int horEnd = drawHSep ? row_y_max : endRow;

									primBuilder.AddXYC(column_x, row_y, colour);
									primBuilder.AddXYC(column_x, horEnd, colour);

									if (drawVSep || (column == lastColumn))
									{
										primBuilder.AddXYC(column_x_max, row_y, colour);
										primBuilder.AddXYC(column_x_max, horEnd, colour);
									}
								}

								if (renderVert)
								{
									int vertEnd = drawVSep ? column_x_max : endCol;

									primBuilder.AddXYC(column_x, row_y, colour);
									primBuilder.AddXYC(vertEnd, row_y, colour);

									if (drawHSep || (row == lastRow))
									{
										primBuilder.AddXYC(column_x, row_y_max, colour);
										primBuilder.AddXYC(vertEnd, row_y_max, colour);
									}
								}
							}
						}
					}

					primBuilder.End();
				}
			}
		}

		protected void InputDisplay_RenderBackground(TimeSpan _delta, rect _renderArea)
		{
			// The background is filled only when the content colour is non-zero and there is a
			// sprite to show or DrawEmptyBG is set.
			if (ContentColour.Value != 0)
			{
				if ((TileSet != null && TileSet.spriteId != null) || DrawEmptyBG)
				{
					Scene.DrawTexturedQuadRegion(
				   Frame.FrameTexture,
				   _renderArea,
				   new rect(0, 0, _renderArea.w, _renderArea.h),
				   ContentColour);
				}
			}
		}


		/// <summary>
		/// Opening the grid settings turns the grid on if it is off, then loads the current alpha
		/// into the slider and hooks the slider and palette to this display.
		/// </summary>
		private void InputDisplay_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
		{
			Button gridToggleButton = ZoomWidget.GridToggleButton;
			if (gridToggleButton != null && !gridToggleButton.Pressed)
				gridToggleButton.ClickButton(false);

			_gridSet.AlphaSlider.SliderValue = GridColour.alpha;
			_gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(InputDisplay_UpdateGridAlpha);
			_gridSet.ColourPalette.OnColourChange += InputDisplay_UpdateGridColour;
		}

		protected void InputDisplay_UpdateGridAlpha(float _val)
		{
			GridColour.alpha = (int)_val;
			RequireRender = true;
		}

		protected void InputDisplay_UpdateGridColour(Colour _colour)
		{
			// The palette sets only RGB, so the current alpha is kept.
			GridColour = new Colour(_colour.red, _colour.green, _colour.blue, GridColour.alpha);
			RequireRender = true;
		}
	}
}
