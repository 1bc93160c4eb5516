/*
 * Shows a tile set's tiles as a grid, drawn from the set's generated tile map. Lets the user pick
 * tiles with the left mouse button into a TileBrush, and passes that brush to an editing tool and
 * to listeners. Assigning TileSet swaps change watching, saves and restores a pan/zoom view for
 * each set, and reloads both textures through UpdateTextures and UpdateTextureRef. Each frame
 * draws the background, the tile quads, frames around selected tiles and an optional grid. A press
 * records a drag anchor and a copy of the brush. Every move while held rebuilds the selection from
 * that copy, and release sends a final tile event.
 */
namespace SolbeTec.Plugins.RoomEditor.Tools;


using System;
using System.Collections.Generic;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

public class RoomEditor_TileDisplay : SolbeTec.GUI.Gadgets.PanArea, SolbeTec.GUI.IImageLoadCompletionListener
{
    /// <summary>
    /// Compared against tile size times absolute and clip scale in TileDisplay_RenderTiles. Grid
    /// columns and rows are each drawn only when they would be at least this many screen pixels
    /// apart. The constructor sets it to 10.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render", eCSSMode.Style)]
    public int                                                                      MinGridSpacing { get; set; }

    /// <summary>
    /// When true, each drag step pushes the brush into EditingTool, a newly shown tile set takes
    /// the tool's current brush, and selection frames are drawn only while the tool's
    /// ShowSelectionOnTileSet is set.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("apply_to_tool", "The brush selection will be applied to the editing tool for use in painting", eCSSMode.Style)]
    public bool                                                                     ApplyToTool { get; set; }

    /// <summary>
    /// False makes each drag move select just the single tile under the cursor. True gives
    /// rectangle dragging, with adding through the "Select Multiple" hotkey and removing with
    /// shift.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("multi_select", "Allow multiple tiles to be selected", eCSSMode.Style)]
    public bool                                                                     MultiSelect { get; set; }

    [SolbeTec.GUI.Styles.CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
    public string                                                                   InvalidTileTexture
    {
        // Returns the image filename of the loaded invalid-tile texture, or an empty string when
        // there is none.
        get => (m_invalidtexture != null && m_invalidtexture.GetActualTexture() != null) ? m_invalidtexture.GetActualTexture().ImageRef.filename : "";
        set => SolbeTec.Graphics.TextureRef.UpdateTextureRef(SolbeTec.GUI.Styles.GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
    }

    /// <summary>
    /// Loads with _forceLoad true, so the source image's reference count is raised while it is
    /// shown and lowered again when it is replaced or cleared.
    /// </summary>
    protected string                                                                SourceTextureFile 
    {
        set => UpdateTextureRef(value, ref m_sourcetexture, true);
    }

    /// <summary>
    /// Loads with _forceLoad false, so no reference counting is done for the generated map.
    /// </summary>
    protected string                                                                GeneratedTextureFile
    {
        set => UpdateTextureRef(value, ref m_generatedtexture, false);
    }


    public SolbeTec.Resources.GMTileSet                                           TileSet
    {
        get => m_tileset;
        set
        {
            // The swap only runs when the set really changes. UpdateTextures at the end still runs
            // on every assignment, so assigning the same set again reloads its textures.
            if (m_tileset != value)
            {
                if (m_tileset != null)
                {
                    // Stops watching the old set so that its later changes no longer reload this
                    // display's textures.
                    m_tileset.StopWatchingForChange(new ChangedEventCallback(TileDisplay_TileSetChanged));

                    RoomEditor_TileDisplay.PanAreaView panview;
                    // Stores the current pan offset and zoom under the outgoing set, so switching
                    // back to it restores the same view.
                    if (!m_panAreaViews.TryGetValue(m_tileset, out panview))
                    {
                        panview = new RoomEditor_TileDisplay.PanAreaView();
                        m_panAreaViews[m_tileset] = panview;
                    }

                    panview.x = Layout.ClipOffsetX;
                    panview.y = Layout.ClipOffsetY;
                    panview.scale = Layout.ClipScale;
                }

                m_tileset = value;

                if (m_tileset != null)
                {
                    m_tileset.StartWatchingForChange(new ChangedEventCallback(TileDisplay_TileSetChanged));

                    // A set with no stored view is shown at scale 1 from the origin.
                    if (!m_panAreaViews.ContainsKey(m_tileset))
                    {
                        Layout.ClipScale = 1.0f;
                        Layout.ClipOffsetX = 0;
                        Layout.ClipOffsetY = 0;
                    }
                    else
                    {
                        RoomEditor_TileDisplay.PanAreaView panview = m_panAreaViews[m_tileset];
                        Layout.ClipScale = panview.scale;
                        Layout.ClipOffsetX = panview.x;
                        Layout.ClipOffsetY = panview.y;
                    }

                    // Starts from the tool's brush so the display agrees with the tool. The drag
                    // copy is dropped so a copy taken on the previous set cannot be restored onto
                    // this one.
                    SelectedTileBrush = ApplyToTool && EditingTool != null ? EditingTool.BrushSelection : null;
                    m_origbrush = null;
                }
            }

            UpdateTextures();
        }
    }

    /// <summary>
    /// Number of tile columns in the source texture: (width - xoff + hsep) / (tileWidth + hsep),
    /// with one separator added because the last column has none after it. Example: width 100, xoff
    /// 2, hsep 2, tileWidth 16 gives (98 + 2) / 18 = 5. The result is at least 1 once a texture
    /// exists, and 0 without one.
    /// </summary>
    protected int                                                                   TotalSourceTileColumns
    {
        get
        {
            if (m_sourcetexture == null) return 0;

            return Math.Max(1, ( (m_sourcetexture.width - m_tileset.tilexoff) + m_tileset.tilehsep) / (m_tileset.tileWidth + m_tileset.tilehsep));
        }
    }
    /// <summary>
    /// Same count for rows, using the height, the vertical offset and the vertical separation.
    /// </summary>
    protected int                                                                   TotalSourceTileRows
    {
        get
        {
            if (m_sourcetexture == null) return 0;

            return Math.Max(1,  ( (m_sourcetexture.height - m_tileset.tileyoff) + m_tileset.tilevsep) / (m_tileset.tileHeight + m_tileset.tilevsep));
        }
    }

    /// <summary>
    /// Rendering and mouse selection need the source loaded for the column and row counts, and the
    /// generated texture object present for drawing. Only the source's loaded state is checked.
    /// </summary>
    protected bool                                                                  ValidTextures
    {
        get => m_sourcetexture != null && m_sourcetexture.IsLoaded && m_generatedtexture != null;
    }


    /// <summary>
    /// Thrown with the new brush, which may be null, after UpdateSelection and after each drag
    /// selection step.
    /// </summary>
    public SolbeTec.Core.Utils.WeakEventStruct<BrushSelection>                    OnSelectionChanged = new SolbeTec.Core.Utils.WeakEventStruct<BrushSelection>();
    /// <summary>
    /// Thrown with the index of the tile under the cursor and a flag that is true only on mouse
    /// release.
    /// </summary>
    public SolbeTec.Core.Utils.WeakEventStruct<TileValue>                         OnMouseSelectTile = new SolbeTec.Core.Utils.WeakEventStruct<TileValue>();

    /// <summary>
    /// Current brush, where null means nothing is selected. Its tile indices are cells of the
    /// source grid, numbered x + y * TotalSourceTileColumns.
    /// </summary>
    public SolbeTec.Resources.TileBrush                                           SelectedTileBrush { get; set; }

    /// <summary>
    /// The alpha comes from the grid settings slider and the colour from the palette. Each change
    /// keeps the other part.
    /// </summary>
    public SolbeTec.Core.Utils.Colour                                             TileGridColour = SolbeTec.Core.Utils.Colour.HALFALPHA_White;

    public SolbeTec.Plugins.RoomEditor.TileEditing.IRoomEditor_TileEditingTool    EditingTool;


    /// <summary>
    /// Sets style defaults, hooks the render and mouse handlers, and presses the grid toggle so the
    /// grid shows from the start.
    /// </summary>
    public RoomEditor_TileDisplay()
    {
        MinGridSpacing = 10;
        ApplyToTool = true;
        MultiSelect = true;

        this.StyleName = "room_editor_tile_display";
        this.SelectedFrame = new GUIStyle();
        this.SelectedFrame.StyleName = this.StyleName + "_frame";

        // The background is drawn in the gadget's own area. Tiles are drawn in client space, so
        // pan and zoom apply to them.
        OnRender.DoEveryTime((RenderCallback)this.TileDisplay_RenderBackground);
        OnClientRender.DoEveryTime((RenderCallback)this.TileDisplay_RenderTiles);
        OnMouseDown.DoEveryTime(TileDisplay_StartSelection);
        OnMouseOver.DoEveryTime(TileDisplay_SelectTiles);
        OnMouseUp.DoEveryTime(TileDisplay_TileSelectComplete);

        if (ZoomWidget != null)
        {
            Button gridbtn = ZoomWidget.GridToggleButton;
            if (gridbtn != null) gridbtn.Pressed = true;

            ZoomWidget.OnGridSettingsOpened.DoEveryTime(TileDisplay_OnGridWidgetSettingsOpened);
        }
    }

    /// <summary>
    /// Clearing TileSet first stops change watching, stores the view and releases both textures
    /// before the selection frame style and the base are destroyed.
    /// </summary>
    public override void Destroy()
    {
        TileSet = null;
        SelectedFrame.Destroy();

        base.Destroy();
    }

    /// <summary>
    /// Fits the whole tile sheet at display size, which is tile size times cell count with
    /// separators and offsets left out, around its middle. Example: 5 columns of 16 gives width 80
    /// and centre 40. With no tile set the area is 0 by 0.
    /// </summary>
    protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
    {
        _width = m_tileset != null ? m_tileset.tileWidth * TotalSourceTileColumns : 0;
        _height = m_tileset != null ? m_tileset.tileHeight * TotalSourceTileRows : 0;

        _centreX = _width * 0.5f;
        _centreY = _height * 0.5f;
    }


    /// <summary>
    /// Opening grid settings turns the grid on if it is off, seeds the slider from the current
    /// alpha, and routes slider and palette changes into TileGridColour.
    /// </summary>
    private void TileDisplay_OnGridWidgetSettingsOpened(SolbeTec.GUI.Gadgets.ToolWidget.ZoomWidget.GridSettings _gridSet)
    {
        Button gridbtn = ZoomWidget.GridToggleButton;
        if (gridbtn != null && !gridbtn.Pressed) gridbtn.ClickButton(false);

        _gridSet.AlphaSlider.SliderValue = TileGridColour.alpha;
        _gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(TileDisplay_UpdateGridAlpha);

        _gridSet.ColourPalette.OnColourChange += TileDisplay_UpdateGridColour;
    }

    protected void TileDisplay_UpdateGridAlpha(float _val)
    {
        // The slider value is truncated to an integer alpha, and a redraw is requested.
        TileGridColour.alpha = (int)_val;
        RequireRender = true;
    }

    protected void TileDisplay_UpdateGridColour(SolbeTec.Core.Utils.Colour _colour)
    {
        // A new colour is built from the palette's red, green and blue with the existing alpha, so
        // an alpha chosen on the slider survives a colour change.
        TileGridColour = new SolbeTec.Core.Utils.Colour(_colour.red, _colour.green, _colour.blue, TileGridColour.alpha);
        RequireRender = true;
    }


    /// <summary>
    /// Takes a selection from outside this display. The brush coordinate is derived from the
    /// brush's top-left tile index: with 5 columns, index 12 gives cell (2, 2). Nothing happens
    /// when the brush is the same or no tile set is bound. A null or zero-size brush, or a texture
    /// that is not yet loaded (0 columns), clears the selection. Listeners are told, but
    /// EditingTool is not updated.
    /// </summary>
    public void UpdateSelection(SolbeTec.Resources.TileBrush _selection)
    {
        if (_selection != SelectedTileBrush && TileSet != null)
        {
            if (_selection != null && _selection.Width > 0 && _selection.Height > 0)
            {
                uint w = (uint)TotalSourceTileColumns;
                if (w > 0)
                {
                    uint t = _selection.GetTileIndex(0, 0);
                    m_brushcoord = new SolbeTec.Core.Utils.ipoint((int)(t % w), (int)(t / w));
                    SelectedTileBrush = _selection;
                }
                else
                {
                    m_brushcoord = null;
                    SelectedTileBrush = null;
                }
            }
            else
            {
                m_brushcoord = null;
                SelectedTileBrush = null;
            }

            if (OnSelectionChanged.HasListeners) OnSelectionChanged.Throw(SelectedTileBrush);

            RequireRender = true;
        }
    }

    public override void UnbindModelObject()
    {
        // Clearing the tile set first removes the change watcher before the base class unbinds.
        TileSet = null;

        base.UnbindModelObject();
    }
    /// <summary>
    /// TileSet is only touched when the new or the previously bound object is a tile set. Binding a
    /// non-tile-set over a tile set clears the display, and one non-tile-set over another leaves it
    /// alone.
    /// </summary>
    public override void BindModelObject(IChangeable _obj)
    {
        SolbeTec.Resources.GMTileSet tileset = _obj as SolbeTec.Resources.GMTileSet;
        if (tileset != null || BoundObject as SolbeTec.Resources.GMTileSet != null)
        {   //  Our model object has changed if we shift from valid to null, null to valid, or the objects are different
            TileSet = tileset != null ? tileset : null;
        }

        base.BindModelObject(_obj);
    }
    protected override void SetFromBoundProperty(object _propertyValue)
    {
        // A property value that is not a GMTileSet clears the display.
        TileSet = _propertyValue as SolbeTec.Resources.GMTileSet;
    }

    protected void TileDisplay_TileSetChanged(object _sender, string _property)
    {
        // Only a sprite change or a generated map change affects the textures. Other property
        // changes are ignored here.
        if (_property == "spriteId" || _property == "generated_map")
        {
            UpdateTextures();
        }
    }

    /// <summary>
    /// Textures load only when the adapter reports that a generated tile map is used. Otherwise
    /// both are cleared, which makes ValidTextures false, so no tiles are drawn and no selection
    /// can start. The source is the first frame of the tile set's sprite.
    /// </summary>
    protected void UpdateTextures()
    {
        if (m_tileset != null && m_tileset.adapter<SolbeTec.Resources.GMTileSetAdapter>().UseGeneratedTileMap())
        {
            string spritepath = m_tileset.spriteId.frames[0].GetFullCompositePath();
            SourceTextureFile = spritepath;

            GeneratedTextureFile = m_tileset.adapter<SolbeTec.Resources.GMTileSetAdapter>().GeneratedTileMap();
        }
        else
        {
            SourceTextureFile = "";
            GeneratedTextureFile = "";
        }

        RequireRender = true;
    }

    /// <summary>
    /// Expands macros, then reloads only when the expanded name differs from the loaded image's
    /// filename or no image is loaded. The old reference is released, with its count lowered when
    /// _forceLoad is set, and the new one is loaded. An empty name leaves the field null. Each
    /// field must always be passed the same _forceLoad, so every raise of the count is matched by a
    /// lowering.
    /// </summary>
    protected void UpdateTextureRef(string _newtexturefile, ref SolbeTec.Graphics.TextureRef _textureRef, bool _forceLoad)
    {
        _newtexturefile = SolbeTec.Core.Utils.MacroExpansion.Expand(_newtexturefile);

        if (_textureRef == null || _textureRef.GetActualTexture().ImageRef == null || _newtexturefile != _textureRef.GetActualTexture().ImageRef.filename)
        {
            if (_textureRef != null)
            {
                SolbeTec.Core.Utils.ImageRef imageref = _textureRef.GetActualTexture().ImageRef;

                if (imageref != null && _forceLoad)
                    imageref.DecRefCount();

                _textureRef.Dispose();
                _textureRef = null;
            }

            _textureRef = !string.IsNullOrEmpty(_newtexturefile) ? SolbeTec.Graphics.TextureManager.Load(_newtexturefile) : null;

            if (_textureRef != null)
            {
                SolbeTec.Core.Utils.ImageRef imageref = _textureRef.GetActualTexture().ImageRef;

                if (_forceLoad)
                    imageref.IncRefCount();
            }
        }
    }

    protected void TileDisplay_RenderBackground(TimeSpan _delta, SolbeTec.Core.Utils.rect _renderArea)
    {
        // Drawn only when the frame is valid, the content colour is non-zero, and a tile set with
        // a sprite is bound.
        if (Frame.Valid && ContentColour.Value != 0 && TileSet != null && TileSet.spriteId != null)
        {
            SolbeTec.Graphics.Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _renderArea, new SolbeTec.Core.Utils.rect(0, 0, _renderArea.w, _renderArea.h), ContentColour);
        }
    }

    /// <summary>
    /// The generated map stores every tile padded by out_tilehborder and out_tilevborder on each
    /// side, packed row by row. Tiles are drawn without their padding at tileW × tileH, in source
    /// grid order, from the top-left of the render area.
    /// </summary>
    protected void TileDisplay_RenderTiles(TimeSpan _delta, SolbeTec.Core.Utils.rect _renderArea)
    {
        if (ValidTextures)
        {
            int tileW = m_tileset.tileWidth;
            int tileH = m_tileset.tileHeight;
            int borderW = m_tileset.out_tilehborder;
            int borderH = m_tileset.out_tilevborder;
            
            // Step between padded tiles in the generated map. Example: tile 16 with border 2 gives
            // a stride of 20.
            int tileWWithBorder = tileW + borderW * 2;
            int tileHWithBorder = tileH + borderH * 2;

            int tileColumns = TotalSourceTileColumns;
            int tileRows = TotalSourceTileRows;
            int totalTiles = m_tileset.tile_count;

            // Starts inside the first padded cell, skipping its border.
            SolbeTec.Core.Utils.rect texturecoord = new rect(borderW, borderH, tileW, tileH, true);
            SolbeTec.Core.Utils.rect invalidTextureCoord = m_invalidtexture != null ? new SolbeTec.Core.Utils.rect(0, 0, m_invalidtexture.width, m_invalidtexture.height) : null;
            SolbeTec.Core.Utils.rect render = new SolbeTec.Core.Utils.rect(0, 0, tileW, tileH);

            int validPrimitiveCount = totalTiles * 6;   //  Six vertices (two triangles) per tile
            // Grid cells past tile_count are filled with the invalid texture. Example: a 5 × 4
            // grid holding 18 tiles leaves 2 cells, which is 12 vertices.
            int invalidPrimitiveCount = (tileColumns * tileRows - totalTiles) * 6;

            // When the set has no tiles, nothing is drawn, invalid cells included.
            if (validPrimitiveCount > 0)
            {
                var prim = new SolbeTec.Graphics.PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, validPrimitiveCount, "TileDisplay::RenderTiles");
                var invalidPrim = invalidPrimitiveCount > 0 && m_invalidtexture != null ? new SolbeTec.Graphics.PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, invalidPrimitiveCount, "TIleDisplay::RenderTiles-Invalid") : null;

                int tilecounter = 0;
                for (int y = 0; y < tileRows; ++y)
                {
                    for (int x = 0; x < tileColumns; ++x)
                    {
                        render.x = _renderArea.x + (x * tileW);
                        render.y = _renderArea.y + (y * tileH);

                        // tilecounter counts every cell, so all cells after the first tile_count
                        // get the invalid quad instead of a tile.
                        if (tilecounter++ < totalTiles)
                        {
                            SolbeTec.Graphics.Scene.AddTexturedQuadRegion(prim, m_generatedtexture, render, texturecoord, Colour.White);

                            texturecoord.x += tileWWithBorder;
                            // The generated map's column count may differ from the source grid's,
                            // so reading wraps as soon as the next tile would cross its right
                            // edge. Example: width 100, stride 20, border 2, tile 16 reads x = 2,
                            // 22, 42, 62, 82, then 102 + 16 > 100 moves to the next row.
                            if (texturecoord.x + tileW > m_generatedtexture.width)
                            {   //  Move to the next row
                                texturecoord.x = borderW;
                                texturecoord.y += tileHWithBorder;
                            }
                        }
                        else if (invalidPrim != null)
                        {
                            SolbeTec.Graphics.Scene.AddTexturedQuadRegion(invalidPrim, m_invalidtexture, render, invalidTextureCoord, Colour.White);
                        }
                    }
                }

                // Both builders are ended only after all cells are added, so all valid tiles are
                // submitted in one batch and all invalid cells in another.
                prim.End(true);
                if (invalidPrim != null) invalidPrim.End(true);
            }


            SolbeTec.Resources.TileBrush selection = SelectedTileBrush;
            if (selection != null)
            {
                if (!ApplyToTool || EditingTool.ShowSelectionOnTileSet) //  If we are applying the brush to the Tool, only render the selection when the tool wants it shown on the tileset
                {
                    float dpipixelconv = DPIPixelToScreenConversion;

                    for (int x = 0; x < selection.Width; ++x)
                    {
                        for (int y = 0; y < selection.Height; ++y)
                        {
                            if (selection.IsTileUsed(x, y))
                            {
                                uint idx = selection.GetTileIndex(x, y);

                                // Maps the brush's tile index back to a display cell using the
                                // source column count. This is the same x + y * columns numbering
                                // that SetBrushTile writes.
                                int ix = (int)(idx % tileColumns);
                                int iy = (int)(idx / tileColumns);

                                SelectedFrame.Frame.RenderFrame(_renderArea.x + ix * tileW, _renderArea.y + iy * tileH, tileW, tileH, SelectedFrame.ContentColour, dpipixelconv);
                            }
                        }
                    }
                }
            }


            if (ZoomWidget != null && ZoomWidget.GridToggleButton != null && ZoomWidget.GridToggleButton.Pressed)
            {   //  Render the grid with a pixel density of the tile width and height.
                // Screen size of a tile. Example: tile 16 at a combined scale of 0.5 is 8 pixels,
                // below the default 10, so lines in that direction are left out.
                float scale = m_layout.AbsoluteScale * m_layout.ClipScale;
                bool drawcolumns = tileW * scale >= MinGridSpacing;
                bool drawrows = tileH * scale >= MinGridSpacing;

                SolbeTec.Graphics.Scene.DrawGrid(new SolbeTec.Core.Utils.rect(_renderArea.x, _renderArea.y, tileW * TotalSourceTileColumns, tileH * TotalSourceTileRows, true), tileW, tileH, drawcolumns, drawrows, TileGridColour);
            }
        }
    }

    /// <summary>
    /// Only a left press on valid textures starts a drag. The anchor in child space and a copy of
    /// the brush and its coordinate are taken once per press. Every later move rebuilds from that
    /// copy. Pinch-to-zoom is switched off on any press until the mouse is released.
    /// </summary>
    protected void TileDisplay_StartSelection(float _mx, float _my, SolbeTec.Core.Utils.eMouseButtons _buttons)
    {
        if (ValidTextures && _buttons.HasFlag( SolbeTec.Core.Utils.eMouseButtons.Left ) )
        {
            Layout.ConvertRelativePositionToChildSpace(_mx, _my, out _mx, out _my);
            if (m_mouseDown == null) m_mouseDown = new SolbeTec.Core.Utils.point(_mx, _my);

            if (m_origbrush == null)
            {
                m_origbrush = SelectedTileBrush != null ? new SolbeTec.Resources.TileBrush(SelectedTileBrush) : null;
                m_origbrushcoord = m_brushcoord != null ? (SolbeTec.Core.Utils.ipoint)m_brushcoord.Clone() : null;
            }
        }

        AllowPinchToZoom = false;
    }
    /// <summary>
    /// Runs on every mouse move. With the left button held after a valid press, it rebuilds the
    /// selection. Otherwise it drops the drag state, so the next press takes a fresh copy.
    /// </summary>
    protected void TileDisplay_SelectTiles(float _mx, float _my, SolbeTec.Core.Utils.eMouseButtons _buttons)
    {
        if (_buttons.HasFlag( SolbeTec.Core.Utils.eMouseButtons.Left ) && m_mouseDown != null)
        {   //  We are dragging
            if (!MultiSelect)
            {
                // Single select: the cell under the cursor becomes a 1 × 1 brush. A cell outside
                // the sheet leaves no brush, and events are still thrown with null.
                m_brushcoord = TileDisplay_GetGridCoord(_mx, _my);

                SelectedTileBrush = null;

                if (m_brushcoord.x >= 0 && m_brushcoord.y >= 0
                &&  m_brushcoord.x < TotalSourceTileColumns && m_brushcoord.y < TotalSourceTileRows)
                {
                    SelectedTileBrush = new SolbeTec.Resources.TileBrush(1, 1);
                    SetBrushTile( 0, 0, (uint)(m_brushcoord.x + m_brushcoord.y * TotalSourceTileColumns) );
                }

                ThrowSelectionEvents(_mx, _my);
            }
            else
            {
                // Restores the brush from before the press, so each move applies only the current
                // drag rectangle and not the ones passed over earlier.
                SelectedTileBrush = m_origbrush != null ? new SolbeTec.Resources.TileBrush(m_origbrush) : null;
                m_brushcoord = m_origbrushcoord != null ? (SolbeTec.Core.Utils.ipoint)m_origbrushcoord.Clone() : null;

                SolbeTec.Core.Utils.irect select = GetSelectionRect(_mx, _my);
                if (select != null)
                {
                    bool shiftclick = _buttons.HasFlag( SolbeTec.Core.Utils.eMouseButtons.ShiftMod );
                    if (!shiftclick)
                    {   //  Not a shift click, we are selecting tiles
                        if (!SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Select Multiple") || SelectedTileBrush == null)
                        {   //  Without "Select Multiple" we make a new brush and discard the old; with it, selections are added together into a bigger brush
                            SelectedTileBrush = new SolbeTec.Resources.TileBrush(select.w, select.h);
                            m_brushcoord = new SolbeTec.Core.Utils.ipoint(select.x, select.y);
                        }
                    }

                    // A shift-drag with no brush before the press changes nothing and throws no
                    // events.
                    if (SelectedTileBrush != null && m_brushcoord != null)
                    {
                        for (int x = select.left; x < select.right; ++x)
                        {
                            for (int y = select.top; y < select.bottom; ++y)
                            {
                                // Brush-local cell, relative to the brush's top-left sheet cell.
                                // It is negative when a "Select Multiple" drag reaches left of or
                                // above the brush, and SetBrushTile then moves m_brushcoord by
                                // that amount.
                                int bx = x - m_brushcoord.x;
                                int by = y - m_brushcoord.y;

                                if (shiftclick)
                                {   //  Shift click, we de-select tiles
                                    if (bx >= 0 && bx < SelectedTileBrush.Width && by >= 0 && by < SelectedTileBrush.Height)
                                    {
                                        if (SelectedTileBrush.IsTileUsed(bx, by))
                                        {
                                            SelectedTileBrush.ClearTile(bx, by);
                                        }
                                    }
                                }
                                else
                                {   //  Select on a plane relative to the tileset texture.
                                    // Stores the sheet index, for example cell (2, 1) in 5 columns
                                    // gives 7.
                                    SetBrushTile( bx, by, (uint)(x + y * TotalSourceTileColumns) );
                                }
                            }
                        } //  Looping across the square drag area

                        if (shiftclick)
                        {   //  If during the de-selecting process, we clear all the tiles in a row or column within the brush, shrink down the brush by the unused cells
                            int offsetx, offsety;
                            // ShrinkBrush reports how far the top-left moved. Adding that to
                            // m_brushcoord keeps the remaining tiles on the same sheet cells.
                            SelectedTileBrush.ShrinkBrush(out offsetx, out offsety);

                            m_brushcoord.x += offsetx;
                            m_brushcoord.y += offsety;

                            // A brush with every tile removed is dropped to null before events are
                            // thrown.
                            if (!SelectedTileBrush.Valid)
                            {
                                SelectedTileBrush = null;
                            }
                        }

                        ThrowSelectionEvents(_mx, _my);
                    }
                }
            }

            // Redraws on every held move, even when the selection did not change.
            RequireRender = true;   //  Update the texture
        }
        else
        {
            m_mouseDown = null;
            m_origbrush = null;
            m_origbrushcoord = null;
        }
    }
    protected void TileDisplay_TileSelectComplete(float _mx, float _my, SolbeTec.Core.Utils.eMouseButtons _buttons)
    {
        // Releasing the left button over the display sends the tile under the cursor once, with
        // the released flag set.
        if (!_buttons.HasFlag( SolbeTec.Core.Utils.eMouseButtons.Left ) && SysFlags.HasFlag( eSystemFlags.MouseIn ))
        {   //  Throw the mouse select tile event when we release the mouse
            ThrowMouseSelectTileEvent(_mx, _my, true);
        }

        AllowPinchToZoom = true;
    }


    protected void ThrowMouseSelectTileEvent(float _mx, float _my, bool _mouseReleased)
    {
        // Converts the cursor to a sheet cell and throws only for cells inside the sheet. The
        // index uses the same x + y * columns numbering as the brush.
        if (m_tileset != null)
        {
            SolbeTec.Core.Utils.ipoint select = TileDisplay_GetGridCoord(_mx, _my);
            if (select.x >= 0 && select.y >= 0 && select.x < TotalSourceTileColumns && select.y < TotalSourceTileRows)
            {   //  They are in the tile sprite area
                uint tileidx = (uint)(select.x + select.y * TotalSourceTileColumns);

                if (OnMouseSelectTile.HasListeners) OnMouseSelectTile.Throw(tileidx, _mouseReleased);
            }
        }
    }

    protected void ThrowSelectionEvents(float _mx, float _my)
    {
        // EditingTool must be set whenever ApplyToTool is true, since it is used here without a
        // check. The tool is told to show the selection on the tile set, then takes the brush and
        // resets its UI to its defaults.
        if (ApplyToTool)
        {
            EditingTool.ShowSelectionOnTileSet = true;
            EditingTool.SelectBrush(SelectedTileBrush, false, null);
            EditingTool.SelectToolDefaults(false);  //  Will force the UI elements to take the defaults of the tool
        }

        if (OnSelectionChanged.HasListeners) OnSelectionChanged.Throw(SelectedTileBrush);

        ThrowMouseSelectTileEvent(_mx, _my, false); //  Throw the mouse select tile event when we are dragging to get more tile information from the dragging
    }

    /// <summary>
    /// Converts to child space and divides by tile size. The cast truncates toward zero, so a
    /// position less than one tile left of or above the sheet maps to column or row 0.
    /// GetSelectionRect uses Math.Floor instead.
    /// </summary>
    private SolbeTec.Core.Utils.ipoint TileDisplay_GetGridCoord(float _mx, float _my)
    {
        Layout.ConvertRelativePositionToChildSpace(_mx, _my, out _mx, out _my);

        return new SolbeTec.Core.Utils.ipoint( (int)(_mx / m_tileset.tileWidth), (int)(_my / m_tileset.tileHeight) );
    }

    /// <summary>
    /// Returns the inclusive block of cells from the drag anchor to the cursor, clamped to the
    /// sheet, with exclusive right and bottom edges. It is null when both ends lie past the same
    /// edge. Example: tile 16, anchor (20, 5), cursor (50, 40) gives columns 1 to 3 and rows 0 to
    /// 2, which is the rect (1, 0)-(4, 3). It needs m_mouseDown, which the caller checks.
    /// </summary>
    protected SolbeTec.Core.Utils.irect GetSelectionRect(float _mouseX, float _mouseY)
    {
        Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);

        int x1 = (int)Math.Floor(m_mouseDown.x / m_tileset.tileWidth);
        int x2 = (int)Math.Floor(_mouseX / m_tileset.tileWidth);

        int x = Math.Min(x1, x2);
        int xx = Math.Max(x1, x2);
        if (x < 0 && xx < 0) return null;                           //  Can't select from left of map
        if (x >= TotalSourceTileColumns && xx >= TotalSourceTileColumns) return null; //  Can't select to right of map
        

        int y1 = (int)Math.Floor(m_mouseDown.y / m_tileset.tileHeight);
        int y2 = (int)Math.Floor(_mouseY / m_tileset.tileHeight);

        int y = Math.Min(y1, y2);
        int yy = Math.Max(y1, y2);
        if (y < 0 && yy < 0) return null;                           //  Can't select from above map
        if (y >= TotalSourceTileRows && yy >= TotalSourceTileRows) return null;   //  Can't select below the map

        // Clamping keeps a drag that starts off the sheet but crosses into it, trimmed to the
        // sheet's cells.
        x = Math.Max(0, x);                                         //  Can't select from left of map
        xx = Math.Min(TotalSourceTileColumns, (int)( xx + 1));           //  We add 1 because we are drawing 1 unit bigger as floor truncates the positioning down.
        y = Math.Max(0, y);                                         //  Can't select from above the map
        yy = Math.Min(TotalSourceTileRows, (int)( yy + 1));    

        return new SolbeTec.Core.Utils.irect(x, y, xx, yy, _widthHeight: false);
    }

    /// <summary>
    /// SelectedTileBrush and m_brushcoord must both be non-null. When a coordinate is negative, the
    /// brush origin is shifted by it so m_brushcoord stays the brush's top-left sheet cell, and the
    /// tile is then inherited at the clamped position without rotation.
    /// </summary>
    protected void SetBrushTile(int _x, int _y, uint _tileIndex)
    {
        SelectedTileBrush.SetTileIndex(_x, _y, _tileIndex);

        if (_x < 0) { m_brushcoord.x += _x; _x = 0; }
        if (_y < 0) { m_brushcoord.y += _y; _y = 0; }

        SelectedTileBrush.InheritTile(_x, _y, _inheritrot: false);

        SelectedTileBrush.Mask = 0xFFFFFFFF;
    }

    /// <summary>
    /// Drawn in grid cells past tile_count. It is set through InvalidTileTexture.
    /// </summary>
    protected SolbeTec.Graphics.TextureRef        m_invalidtexture;
    /// <summary>
    /// Style used to frame selected tiles. It is created in the constructor and destroyed in
    /// Destroy.
    /// </summary>
    protected SolbeTec.GUI.Styles.GUIStyle        SelectedFrame;
    protected SolbeTec.Graphics.TextureRef        m_sourcetexture;
    protected SolbeTec.Graphics.TextureRef        m_generatedtexture;
    protected SolbeTec.Resources.GMTileSet        m_tileset;

    /// <summary>
    /// Drag anchor in child space. It is non-null only between a valid left press and the first
    /// move without the left button.
    /// </summary>
    protected SolbeTec.Core.Utils.point           m_mouseDown;
    /// <summary>
    /// Sheet cell of the brush's (0, 0) tile, or null when there is no selection.
    /// </summary>
    protected SolbeTec.Core.Utils.ipoint          m_brushcoord;

    /// <summary>
    /// Brush and coordinate copied at the press. Each drag move restores from them, and they are
    /// cleared with the anchor.
    /// </summary>
    protected SolbeTec.Core.Utils.ipoint          m_origbrushcoord;
    protected SolbeTec.Resources.TileBrush        m_origbrush;

    /// <summary>
    /// Saved view for each tile set. An entry is written when a set is swapped out and read when it
    /// is shown again.
    /// </summary>
    protected Dictionary<GMTileSet, PanAreaView>    m_panAreaViews = new Dictionary<GMTileSet, PanAreaView>();

    /// <summary>
    /// Pan offset and zoom scale copied from Layout's clip settings.
    /// </summary>
    protected class PanAreaView
    {
        public float x;
        public float y;
        public float scale;
    }
}
