/*
 * Shows a tile set as a pannable, zoomable grid of tiles, lets the user pick one tile or drag out
 * a rectangle of tiles as a brush, and passes that brush to an editing tool and to listeners.
 * Assigning TileSet saves the pan and zoom of the outgoing tile set, restores or resets them for
 * the incoming one, and reloads the source and generated textures through UpdateTextures and
 * UpdateTextureRef. Each render draws the background, then the tiles, the invalid-cell filler, the
 * selection frames and an optional grid. Grid columns and rows come from the source texture size,
 * while tile pixels come from the generated texture. A drag runs from mouse down, which records
 * the start point and a copy of the brush, through mouse over, which rebuilds the brush from that
 * copy on every move, to mouse up, which raises the tile-select event.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing
{
	public class TileSetEditor_TileDisplay : PanArea, IImageLoadCompletionListener
	{
					
		/// <summary>
		/// Drawn in every grid cell past the tile set's tile_count; it is set through the
		/// InvalidTileTexture style property.
		/// </summary>
		protected TextureRef m_invalidtexture			= null;
		[SolbeTec.GUI.Styles.CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render", eCSSMode.Style)]
		public int MinGridSpacing { get; set; }
		[SolbeTec.GUI.Styles.CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
		public string InvalidTileTexture { 
			get {
				// Reports the filename of the loaded image, or an empty string when no texture or
				// image is loaded.
				return (m_invalidtexture != null && m_invalidtexture.GetActualTexture() != null) ? m_invalidtexture.GetActualTexture().ImageRef.filename : "";
			}
			set {
				// The style value is resolved as a GUI path before the texture reference is
				// replaced.
				TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
			}
		}
		/// <summary>
		/// Private style named after this gadget's style plus "_frame"; its frame and content
		/// colour outline each selected tile, and Destroy releases it.
		/// </summary>
		protected GUIStyle SelectedFrame			= null;
		
		protected TextureRef m_sourcetexture			= null;
		/// <summary>
		/// Loaded with _forceLoad true, so the image reference count is raised here and lowered
		/// when the file changes; this texture only sizes the grid and gates ValidTextures.
		/// </summary>
		protected string SourceTextureFile 
		{ 
			set
			{
				UpdateTextureRef(value, ref m_sourcetexture, true);
			}
		}	
		
		protected TextureRef m_generatedtexture			= null;
		/// <summary>
		/// Supplies the pixels of each tile; loaded without touching the image reference count.
		/// </summary>
		protected string GeneratedTextureFile 
		{ 
			set
			{
				UpdateTextureRef(value, ref m_generatedtexture, false);
			}
		}	

		protected GMTileSet m_tileset = null;
		public GMTileSet TileSet 
		{ 
			get { return m_tileset; }
			set
			{
				if (m_tileset != value) {					
					if (m_tileset != null) {
						m_tileset.StopWatchingForChange(TileDisplay_TileSetChanged, null);
						
						// Stores the outgoing tile set's pan offset and scale so that switching
						// back to it restores the same view.
						PanAreaView data;
						if (!m_panAreaViews.TryGetValue(m_tileset, out data)) {
							data = new PanAreaView();
							m_panAreaViews[m_tileset] = data;
						}
						data.x = m_layout.ClipOffsetX;
						data.y = m_layout.ClipOffsetY;
						data.scale = m_layout.ClipScale;
					}
					
					m_tileset = value;
					if (m_tileset != null) {
						m_tileset.StartWatchingForChange(TileDisplay_TileSetChanged, null);
					
						// A tile set seen for the first time starts at scale 1 with no pan offset.
						if (!m_panAreaViews.ContainsKey(m_tileset)) {
							m_layout.ClipScale = 1;
							m_layout.ClipOffsetX = 0;
							m_layout.ClipOffsetY = 0;
						} else {
							var view = m_panAreaViews[m_tileset];
							m_layout.ClipScale = view.scale;
							m_layout.ClipOffsetX = view.x;
							m_layout.ClipOffsetY = view.y;
						}
						
						// When ApplyToTool is set, the highlighted selection starts as the editing
						// tool's current brush.
						SelectedTileBrush = (ApplyToTool && EditingTool != null) ? EditingTool.BrushSelection : null;
						
						// Clearing the drag snapshot makes the next mouse down take a fresh copy
						// of the brush.
						m_origbrush = null;
					}	
				}
				
				// Runs even when the same tile set is assigned again, so rebinding reloads the
				// textures.
				UpdateTextures();
			} 
		}		
		/// <summary>
		/// The RGB part comes from the grid colour palette and the alpha from the grid alpha
		/// slider.
		/// </summary>
		public Colour TileGridColour = Colour.HALFALPHA_White;

		[CSS("apply_to_tool", "The brush selection will be applied to the editing tool for use in painting", eCSSMode.Style)]
		public bool ApplyToTool { get; set; }
		public TileBrush SelectedTileBrush { get; set; }
		
		/// <summary>
		/// Drag start point in child space; set on the first left press and cleared once the mouse
		/// moves without the left button.
		/// </summary>
		protected point m_mouseDown = null;

		[CSS("multi_select", "Allow multiple tiles to be selected", eCSSMode.Style)]
		public bool MultiSelect { get; set; }
		/// <summary>
		/// Source-grid column and row of the brush's top-left cell; the brush's own cell
		/// coordinates are offsets from it.
		/// </summary>
		protected ipoint m_brushcoord = null;
		
		/// <summary>
		/// Copy of m_brushcoord and of the brush taken at drag start; every move during a
		/// multi-select drag rebuilds from these.
		/// </summary>
		protected ipoint m_origbrushcoord = null;
		protected TileBrush m_origbrush = null;

		/// <summary>
		/// Saved pan offset and scale for each tile set shown before, keyed by tile set.
		/// </summary>
		protected Dictionary<GMTileSet, PanAreaView> m_panAreaViews = new Dictionary<GMTileSet, PanAreaView>();
		
		public ITileSetEditor_TileEditingTool EditingTool;
		
		/// <summary>
		/// Raised with the new brush, or with null when the selection is cleared.
		/// </summary>
		public WeakEventStruct<BrushSelection> OnSelectionChanged = new WeakEventStruct<BrushSelection>();
		/// <summary>
		/// Raised with the tile index under the cursor and whether the mouse button was released.
		/// </summary>
		public WeakEventStruct<TileValue> OnMouseSelectTile = new WeakEventStruct<TileValue>();
		
		
		protected class PanAreaView
		{
			public float x;
			public float y;
			public float scale;
		}
		
		public TileSetEditor_TileDisplay()
		{		
			MinGridSpacing = 10;
			
			ApplyToTool = true;
			MultiSelect = true;
						
			StyleName = "room_editor_tile_display";
			
			SelectedFrame = new GUIStyle();
			SelectedFrame.StyleName = StyleName + "_frame";				
			
			OnRender.DoEveryTime(TileDisplay_RenderBackground);
			OnClientRender.DoEveryTime(TileDisplay_RenderTiles);
					
			OnMouseDown.DoEveryTime(TileDisplay_StartSelection);
			OnMouseOver.DoEveryTime(TileDisplay_SelectTiles);
			OnMouseUp.DoEveryTime(TileDisplay_TileSelectComplete);
			
			// The grid is switched on by default whenever the zoom widget has a grid button.
			if (ZoomWidget != null)
			{
				var gridButton = ZoomWidget.GridToggleButton;
				if (gridButton != null) {
					gridButton.Pressed = true;
				}
				ZoomWidget.OnGridSettingsOpened.DoEveryTime(TileDisplay_OnGridWidgetSettingsOpened);
			}
		}
		
		public override void Destroy()
		{		
			// Assigning null stops watching the tile set for changes and saves its view before the
			// base gadget is torn down.
			TileSet = null;
			
			SelectedFrame.Destroy();
			
			base.Destroy();		
		}
		
		/// <summary>
		/// The fit area is the whole tile grid; for example 16 px tiles in 8 columns give a width
		/// of 128 and a centre X of 64.
		/// </summary>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			_width = (m_tileset != null) ? m_tileset.tileWidth * TotalSourceTileColumns : 0;
			_height = (m_tileset != null) ? m_tileset.tileHeight * TotalSourceTileRows : 0;
			_centreX = _width * 0.5f;
			_centreY = _height * 0.5f;	
		}
		
		/// <summary>
		/// Opening the grid settings turns the grid on if it is off, seeds the slider with the
		/// current alpha, and hooks up the slider and palette handlers.
		/// </summary>
		private void TileDisplay_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
		{
			var gridButton = ZoomWidget.GridToggleButton;
			if (gridButton != null)
			{
				if (!gridButton.Pressed)
				{
					gridButton.ClickButton(false);
				}
			}		

			_gridSet.AlphaSlider.SliderValue = TileGridColour.alpha;
			_gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(TileDisplay_UpdateGridAlpha);
			_gridSet.ColourPalette.OnColourChange += TileDisplay_UpdateGridColour;
		}
		
		protected void TileDisplay_UpdateGridAlpha(float _val)
		{
			// The slider value is truncated to an integer alpha.
			TileGridColour.alpha = (int) _val;
			RequireRender = true;
		}
		
		protected void TileDisplay_UpdateGridColour(Colour _colour)
		{
			// A palette pick replaces only the RGB part and keeps the current alpha.
			TileGridColour = new Colour(_colour.red, _colour.green, _colour.blue, TileGridColour.alpha);
			RequireRender = true;
		}
		
		/// <summary>
		/// Applies a selection that comes from outside the display. Only the brush's first cell
		/// sets the grid position: index 13 in a 5-column grid gives column 3, row 2. Passing the
		/// same brush does nothing, and null or a zero-sized brush clears the selection. The
		/// editing tool is not called here.
		/// </summary>
		public void UpdateSelection(TileBrush _selection)
		{
			if (_selection != SelectedTileBrush && TileSet != null)
			{
				if (_selection != null && _selection.Width > 0 && _selection.Height > 0)
				{
					var total_columns = TotalSourceTileColumns;
					var tileIndex = _selection.GetTileIndex(0, 0);
					m_brushcoord = (total_columns > 0) ? new ipoint((int) (tileIndex % total_columns), (int) (tileIndex / total_columns)) : null;	
					SelectedTileBrush = _selection;
				}
				else
				{
					m_brushcoord = null;
					SelectedTileBrush = null;
				}
				
				if (OnSelectionChanged.HasListeners) {
					OnSelectionChanged.Throw(SelectedTileBrush);
				}
				
				RequireRender = true;
			}
		}
		
		public override void UnbindModelObject()
		{
			TileSet = null;
			
			base.UnbindModelObject();
		}

		public override void BindModelObject(IChangeable _obj)
		{
			// Forwards to TileSet only when the new or the old bound object is a tile set, so
			// binding something else after a tile set sets TileSet to null.
			if (_obj is GMTileSet || BoundObject is GMTileSet)
			{
				TileSet = _obj as GMTileSet;
			}

			base.BindModelObject(_obj);
		}

		protected override void SetFromBoundProperty(object _propertyValue)
		{
			TileSet = _propertyValue as GMTileSet;
		}

		protected void TileDisplay_TileSetChanged(object _sender, string _property)
		{
			// Only a sprite change or a generated-map change reloads the textures.
			if (_property == "spriteId" || _property == "generated_map")
			{
				UpdateTextures();
			}
		}
		
		protected void UpdateTextures()
		{
			// Textures load only when the adapter reports a generated tile map; otherwise both are
			// cleared, ValidTextures becomes false, and only the background is drawn.
			if (m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()) 
			{
				// The grid is sized from the composite image of the sprite's first frame.
				var path = m_tileset.spriteId.frames[0].GetFullCompositePath();
				
				SourceTextureFile = path;
				GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap();
			}
			else
			{
				SourceTextureFile = "";
				GeneratedTextureFile = "";
			}
			RequireRender = true;
		}
		
		/// <summary>
		/// Expands macros in the path and reloads only when nothing is loaded or the filename
		/// differs. With _forceLoad the old image's count is lowered before disposal and the new
		/// one's is raised after loading, so the two stay paired. An empty path leaves the
		/// reference null.
		/// </summary>
		protected void UpdateTextureRef(string _newtexturefile, ref TextureRef _textureRef, bool _forceLoad)
		{
			_newtexturefile = MacroExpansion.Expand(_newtexturefile);	
			if (_textureRef == null || _textureRef.GetActualTexture().ImageRef == null || _newtexturefile != _textureRef.GetActualTexture().ImageRef.filename)
			{
				if (_textureRef != null)
				{
					var imageRef = _textureRef.GetActualTexture().ImageRef;
					if (imageRef != null)
					{
						if (_forceLoad)
						{
							imageRef.DecRefCount();
						}
					}
	
					_textureRef.Dispose();
					_textureRef = null;
				}
				
				_textureRef = !string.IsNullOrEmpty(_newtexturefile) 
					? TextureManager.Load(_newtexturefile) 
						: null;	
					
				if (_textureRef != null)
				{
					var imageRef = _textureRef.GetActualTexture().ImageRef;
					if ( _forceLoad)
					{
						imageRef.IncRefCount();
					}
				}
			}
		}
		
		protected void TileDisplay_RenderBackground(TimeSpan _delta, rect _renderArea)
		{
			// Drawn only with a valid frame, a non-zero content colour and a sprite; the source
			// region has the same size as the render area.
			if (Frame.Valid && ContentColour.Value != 0 && TileSet != null && TileSet.spriteId != null)
			{
				Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _renderArea, new rect(0.0f, 0.0f, _renderArea.w, _renderArea.h, false), ContentColour);
			}
		}
		
		protected void TileDisplay_RenderTiles(TimeSpan _delta, rect _renderArea)
		{
			if (ValidTextures)
			{
				var tileWidth = m_tileset.tileWidth;
				var tileHeight = m_tileset.tileHeight;
				var borderX = m_tileset.out_tilehborder;
				var borderY = m_tileset.out_tilevborder;
				
				// Step between tiles in the generated texture, a tile plus a border on each side:
				// a 16 px tile with a 2 px border steps 20 px, with the first tile at x=2.
				var sepX = tileWidth + borderX * 2;
				var sepY = tileHeight + borderY * 2;
				var total_columns = TotalSourceTileColumns;
				var total_rows = TotalSourceTileRows;
				var tilesTotal = m_tileset.tile_count;
				
				var fpRect = new rect(borderX, borderY, tileWidth, tileHeight, true);	
				
				var iipRect = (m_invalidtexture != null) ? new rect(0, 0, m_invalidtexture.width, m_invalidtexture.height, false) : null;

				var spriteRect = new rect(0, 0, tileWidth, tileHeight, false);

				// Six vertices per quad, two triangles: 10 tiles need 60 vertices.
				var valid_tile_count = tilesTotal * 6;
				// Grid cells beyond tile_count are filled with the invalid texture; for example
				// 5×3 cells with 12 tiles leave 3 cells, or 18 vertices.
				var invalid_tile_count = ((total_columns * total_rows) - tilesTotal) * 6;
				
				if (valid_tile_count > 0)
				{
					var primBuilder = new Graphics.PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, valid_tile_count, "TileDisplay::RenderTiles");
					var invalidBuilder = (invalid_tile_count > 0 && m_invalidtexture != null) ? new Graphics.PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, invalid_tile_count, "TIleDisplay::RenderTiles-Invalid") : null;
					
					int tileCounter = 0;	
					for (int i = 0; i < total_rows; ++i)
					{
						for (int j = 0; j < total_columns; ++j)
						{							
							// On screen, tiles sit edge to edge at tile size, with no borders
							// between them.
							spriteRect.x = _renderArea.x + j * tileWidth;
							spriteRect.y = _renderArea.y + i * tileHeight;
							
							// The first tile_count cells, in row-major order, take tiles from the
							// generated texture in sequence.
							if (tileCounter++ < tilesTotal)
							{
								Scene.AddTexturedQuadRegion(primBuilder, m_generatedtexture, spriteRect, fpRect, null);						
								fpRect.x += sepX;
	
								// Moves to the next texture row once the next tile would run past
								// the generated texture's width.
								if (fpRect.x + tileWidth > m_generatedtexture.width)
								{
									fpRect.x = borderX;
									fpRect.y += sepY;
								}
							}
							else if (invalidBuilder != null)
							{
								Scene.AddTexturedQuadRegion(invalidBuilder, m_invalidtexture, spriteRect, iipRect, null);
							}			
							
						}
					}
					primBuilder.End(true);
					if (invalidBuilder != null)
					{
						invalidBuilder.End(true);
					}
				}
				
				//render selection frame

				var selection = SelectedTileBrush;
				if (selection != null)
				{
					// Frames are drawn unless the brush is applied to a tool that is not showing
					// its selection on the tile set.
					if (!ApplyToTool || EditingTool.ShowSelectionOnTileSet)
					{
						var pixelRatio = DPIPixelToScreenConversion;
						for (int i = 0; i < selection.Width; ++i)
						{
							for (int j = 0; j < selection.Height; ++j)
							{
								if (selection.IsTileUsed(i, j))
								{
									var tileIndex = selection.GetTileIndex(i, j);
									// Turns a tile index back into a grid cell: index 7 with 5
									// columns gives column 2, row 1.
									var x = (int) (tileIndex % (uint) total_columns);
									var y = (int) (tileIndex / (uint) total_columns);																
									SelectedFrame.Frame.RenderFrame(_renderArea.x + x * tileWidth, _renderArea.y + y * tileHeight, tileWidth, tileHeight, SelectedFrame.ContentColour, pixelRatio, null, null);	
								}
							}
						}
					}
				}

				if (ZoomWidget != null && ZoomWidget.GridToggleButton != null && ZoomWidget.GridToggleButton.Pressed)
				{
					// Each axis gets grid lines only when a tile is at least MinGridSpacing screen
					// pixels; a 16 px tile at scale 0.5 is 8 px, below the default of 10, so that
					// axis gets no lines.
					var scale = m_layout.AbsoluteScale * m_layout.ClipScale;
					var drawHorz = tileWidth * scale >= MinGridSpacing;
					var drawVert = tileHeight * scale >= MinGridSpacing;
	
					Scene.DrawGrid(new rect(_renderArea.x, _renderArea.y, tileWidth * TotalSourceTileColumns, tileHeight * TotalSourceTileRows, true), tileWidth, tileHeight, drawHorz, drawVert, TileGridColour);
				}
			}
		}
		
		protected int TotalSourceTileColumns
		{
			// Width 100, offset 0, separation 2 and 16 px tiles give 102/18 = 5 columns; there is
			// never less than 1 while a source texture exists, and 0 without one.
			get { return (m_sourcetexture != null) ? Math.Max(1, (m_sourcetexture.width - m_tileset.tilexoff + m_tileset.tilehsep) / (m_tileset.tileWidth + m_tileset.tilehsep)) : 0; }
		}
		protected int TotalSourceTileRows
		{
			get { return (m_sourcetexture != null) ? Math.Max(1, (m_sourcetexture.height - m_tileset.tileyoff + m_tileset.tilevsep) / (m_tileset.tileHeight + m_tileset.tilevsep)) : 0; }
		}
		protected bool ValidTextures
		{
			// Tiles are drawn and selection starts only when the source texture is loaded and a
			// generated texture exists.
			get { return m_sourcetexture != null && m_sourcetexture.IsLoaded && m_generatedtexture != null; }
		}
		
		protected void TileDisplay_StartSelection(float _mx, float _my, eMouseButtons _buttons)
		{
			if (ValidTextures && _buttons.HasFlag(eMouseButtons.Left))
			{
				// Converts the position to content space, removing pan and zoom, so that it
				// matches the tile grid.
				m_layout.ConvertRelativePositionToChildSpace(_mx, _my, out _mx, out _my);

				// Only the first press of a drag sets the anchor and takes the brush snapshot.
				if (m_mouseDown == null) {
					m_mouseDown = new point(_mx, _my);
				}
				if (m_origbrush == null) {
					m_origbrush = (SelectedTileBrush != null) ? new TileBrush(SelectedTileBrush) : null;
					m_origbrushcoord = (m_brushcoord != null) ? m_brushcoord.Clone() as ipoint : null;
				}
			}
			
			// Any mouse down turns pinch zoom off until the mouse is released.
			AllowPinchToZoom = false;
		}
		
		protected void TileDisplay_SelectTiles(float _mx, float _my, eMouseButtons _buttons)
		{
			if (_buttons.HasFlag(eMouseButtons.Left) && m_mouseDown != null)
			{
				// Single select makes the cell under the cursor a 1×1 brush; outside the grid the
				// brush becomes null and the events are still raised.
				if (!MultiSelect)
				{
					m_brushcoord = TileDisplay_GetGridCoord(_mx, _my);				
				
					SelectedTileBrush = null;				
					if (m_brushcoord.x >= 0 && m_brushcoord.y >= 0 && m_brushcoord.x < TotalSourceTileColumns && m_brushcoord.y < TotalSourceTileRows)
					{
						SelectedTileBrush = new TileBrush(1, 1);
						SetBrushTile(0, 0, (uint) (m_brushcoord.x + m_brushcoord.y * TotalSourceTileColumns));
					}
					
					ThrowSelectionEvents(_mx, _my);
				}
				else
				{	
					// Restoring the snapshot on every move means a shrinking drag rectangle drops
					// cells it added earlier.
					SelectedTileBrush = (m_origbrush != null) ? new TileBrush(m_origbrush) : null;
					m_brushcoord = (m_origbrushcoord != null) ? m_origbrushcoord.Clone() as ipoint : null;

					var selrect = GetSelectionRect(_mx, _my);	
					if (selrect != null)
					{
						// Holding the right button during a left drag erases the rectangle's cells
						// from the brush.
						var eraser = _buttons.HasFlag(eMouseButtons.Right);
						// A new brush is started unless "Select Multiple" is held and a brush
						// already exists, in which case the rectangle is added to the restored
						// snapshot.
						if (!eraser && (!Hotkey.IsPressed("Select Multiple") || SelectedTileBrush == null)) {
							SelectedTileBrush = new TileBrush(selrect.w, selrect.h);
							m_brushcoord = new ipoint(selrect.x, selrect.y);
						}
							
						if (SelectedTileBrush != null && m_brushcoord != null)
						{
							for (int i = selrect.left; i < selrect.right; ++i)
							{
								for (int j = selrect.top; j < selrect.bottom; ++j)
								{
									// Brush-relative cell; it is negative when the rectangle
									// extends left of or above the brush, and SetBrushTile then
									// moves the brush origin.
									var x = i - m_brushcoord.x;
									var y = j - m_brushcoord.y;
									
									if (eraser)
									{
										if (x >= 0 && x < SelectedTileBrush.Width && y >= 0 && y < SelectedTileBrush.Height && SelectedTileBrush.IsTileUsed(x, y)) {
											SelectedTileBrush.ClearTile(x, y);
										}
									}
									else
									{
										// Tile index is column plus row times the column count.
										SetBrushTile(x, y, (uint) (i + j * TotalSourceTileColumns));
									}
								}
							}
							
							if (eraser)
							{
								int outx, outy;
								// Trims empty edges and moves the grid position by the trimmed
								// offset, so the remaining cells stay on the same tiles.
								SelectedTileBrush.ShrinkBrush(out outx, out outy);
								m_brushcoord.x += outx;
								m_brushcoord.y += outy;
								
								// A brush with every cell erased becomes no selection.
								if (!SelectedTileBrush.Valid) {
									SelectedTileBrush = null;
								}
							}
							
							ThrowSelectionEvents(_mx, _my);
						}
					}	
				}
				RequireRender = true;	
			}
			else
			{
				// Any move without the left button ends the drag state.
				m_mouseDown = null;
				m_origbrush = null;
				m_origbrushcoord = null;
				
			}
		}

		protected void TileDisplay_TileSelectComplete(float _mx, float _my, eMouseButtons _buttons)
		{
			// Releasing the left button while the pointer is inside reports the tile under the
			// cursor with released set to true.
			if (!_buttons.HasFlag(eMouseButtons.Left) && SysFlags.HasFlag(eSystemFlags.MouseIn))
			{
				ThrowMouseSelectTileEvent(_mx, _my, true);
			}	
			
			AllowPinchToZoom = true;		
		}
		
		protected void ThrowMouseSelectTileEvent(float _mx, float _my, bool _mouseReleased)
		{
			if (m_tileset != null)
			{
				var gridCoord = TileDisplay_GetGridCoord(_mx, _my);
				// Only cells inside the grid produce an event.
				if (gridCoord.x >= 0 && gridCoord.y >= 0 && gridCoord.x < TotalSourceTileColumns && gridCoord.y < TotalSourceTileRows)
				{
					var tileIndex = (uint) (gridCoord.x + gridCoord.y * TotalSourceTileColumns);				
					if (OnMouseSelectTile.HasListeners) {
						OnMouseSelectTile.Throw(tileIndex, _mouseReleased);
					}		
				}
			}
		}
		
		protected void ThrowSelectionEvents(float _mx, float _my)
		{
			// Pushes the brush into the tool and resets the tool to its defaults before notifying
			// listeners and reporting the hovered tile as not released.
			if (ApplyToTool)
			{
				EditingTool.ShowSelectionOnTileSet = true;
				EditingTool.SelectBrush(SelectedTileBrush, false, null);
				EditingTool.SelectToolDefaults(false);
			}
			
			if (OnSelectionChanged.HasListeners) {
				OnSelectionChanged.Throw(SelectedTileBrush);
			}
			
			ThrowMouseSelectTileEvent(_mx, _my, false);
		}	
		
		private ipoint TileDisplay_GetGridCoord(float mx, float my)
		{
			m_layout.ConvertRelativePositionToChildSpace(mx, my, out mx, out my);
			// The integer cast truncates toward zero, so x = -5 with 16 px tiles gives column 0,
			// whereas the Math.Floor in GetSelectionRect gives -1.
			return new ipoint((int) (mx / m_tileset.tileWidth), (int) (my / m_tileset.tileHeight));		
		}
		
		protected irect GetSelectionRect(float _mouseX, float _mouseY)
		{
			m_layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
			
			// Anchor cell and current cell, floored so positions left of the grid give negative
			// columns: an anchor at x=40 and the cursor at -20 with 16 px tiles give columns 2 and
			// -2.
			var gridMinX = (int) Math.Floor(m_mouseDown.x / m_tileset.tileWidth);
			var gridMaxX = (int) Math.Floor(_mouseX / m_tileset.tileWidth);
			var itop = Math.Min(gridMinX, gridMaxX);
			var ibottom = Math.Max(gridMinX, gridMaxX);
			
			// Since ibottom is never below itop, this holds exactly when the span overlaps columns
			// 0 to the last column.
			if ((itop >= 0 || ibottom >= 0) && (itop < TotalSourceTileColumns || ibottom < TotalSourceTileColumns))
			{
				var gridMinY = (int) Math.Floor(m_mouseDown.y / m_tileset.tileHeight);
				var gridMaxY = (int) Math.Floor(_mouseY / m_tileset.tileHeight);
				var jtop = Math.Min(gridMinY, gridMaxY);
				var jbottom = Math.Max(gridMinY, gridMaxY);
			
				if ((jtop >= 0 || jbottom >= 0) && (jtop < TotalSourceTileRows || jbottom < TotalSourceTileRows))
				{
					// Clamped to the grid with an exclusive right and bottom: columns -2..2 become
					// left 0, right 3.
					var left = Math.Max(0, itop);
					var right = Math.Min(TotalSourceTileColumns, ibottom + 1);
					var top = Math.Max(0, jtop);
					var bottom = Math.Min(TotalSourceTileRows, jbottom + 1);
					
					return new irect(left, top, right, bottom, false);
				}
			}
			
			return null;
		}		
		
		//Shift protects against smaller brushes desired expanding in the wrong direction
		protected void SetBrushTile(int _x, int _y, uint _tileIndex)
		{
			// SetTileIndex receives the unclamped cell; for a negative cell the grid position
			// moves by that amount and InheritTile is given the cell clamped to 0.
			SelectedTileBrush.SetTileIndex(_x, _y, _tileIndex);
			if (_x < 0)
			{
				m_brushcoord.x += _x;
				_x = 0;
			}
			if (_y < 0)
			{
				m_brushcoord.y += _y;
				_y = 0;
			}
			SelectedTileBrush.InheritTile(_x, _y, false);	
			SelectedTileBrush.Mask = uint.MaxValue;
		}
	}
}
