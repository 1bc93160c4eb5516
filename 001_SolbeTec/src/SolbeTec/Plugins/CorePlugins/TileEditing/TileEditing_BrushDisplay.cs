/*
 * Previews the brush selected in a tile editing tool. Each used brush cell is drawn from the tile
 * set's generated tile map, or from an invalid-tile texture when its index is out of range, and
 * the view is scaled so the whole brush fits. The tile set arrives through the TileSet property,
 * model binding or a bound property value. The tool's brush and tool-selection events feed
 * m_selectedBrush and m_displayBrush, which gate and drive client rendering. Brush refreshes
 * caused by tool or tile set changes are deferred to the next post-layout pass by a handler that
 * removes itself after one call.
 */
using System;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileEditing {
    public class TileEditing_BrushDisplay : GUIBase, IGadget {
        /// <summary>
        /// Texture of the tile set's generated tile map, replaced only through
        /// GeneratedTextureFile; rendering skips the brush entirely while it is null.
        /// </summary>
        protected TextureRef m_generatedtexture;
        protected TextureRef m_invalidtexture;
        protected GMTileSet m_tileset;

        private ITileEditingTool m_editingTool;

        /// <summary>
        /// Holds the resized brush, not the source brush; it is what gets drawn and what
        /// UpdateDisplayScale fits to the gadget.
        /// </summary>
        private TileBrush m_selectedBrush;
        /// <summary>
        /// True only while the tool's selected tile tool uses the selected brush; when false
        /// nothing is drawn in the client area.
        /// </summary>
        private bool m_displayBrush = false;

        protected string GeneratedTextureFile {
            // Setter only: the callback requests a re-render when the image reference updates, and
            // an empty path is passed when no generated map is in use.
            set { TextureRef.UpdateTextureRef( value, ref m_generatedtexture, BrushDisplay_ImageRefUpdated ); }
        }

        [CSS( "invalid_tile_image", "the texture file path for rendering an invalid tile index" )]
        public string InvalidTileTexture {
            get {
                // Returns an empty string both when no texture was set and when it has no actual
                // texture yet.
                if ( m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null ) {
                    return "";
                }

                return m_invalidtexture.GetActualTexture().ImageRef.filename;
            }

            set {
                // The style value is resolved as a GUI path before the texture reference is
                // updated.
                TextureRef.UpdateTextureRef( GUIStyle.ResolveGUIPath( value ), ref m_invalidtexture, BrushDisplay_ImageRefUpdated );
            }
        }

        public GMTileSet
        TileSet {
            get { return m_tileset; }
            set {
                // Watchers move from the old tile set to the new one only on a real change;
                // assigning the same tile set skips this but still reaches UpdateTextures.
                if ( m_tileset != value ) {
                    if ( m_tileset != null ) {
                        m_tileset.StopWatchingForChange( BrushDisplay_TileSetChanged );
                    }

                    m_tileset = value;
                    if ( m_tileset != null ) {
                        m_tileset.StartWatchingForChange( BrushDisplay_TileSetChanged );
                    }

                    if ( m_editingTool != null ) {
                        // With a tool attached, the brush is re-read from the tool after the next
                        // layout; the tool is checked again because it may have been cleared by
                        // then.
                        WindowManager.OnPostLayout += ()
                                                      => {
                                                             WindowManager.OnPostLayout.RemoveThis();
                                                             if ( m_editingTool != null ) {
                                                                 BrushDisplay_UpdateBrush( m_editingTool.BrushSelection, m_editingTool.ResizedBrushSelection );
                                                             }
                                                         };
                    }
                }

                // Runs even when the value is unchanged, so reassigning the same tile set
                // refreshes the generated texture.
                UpdateTextures();
            }
        }

        public ITileEditingTool
        EditingTool {
            set {
                if ( m_editingTool != value ) {
                    if ( m_editingTool != null ) {
                        m_editingTool.OnBrushSelectionUpdated -= BrushDisplay_UpdateBrush;
                        m_editingTool.OnToolSelected -= BrushDisplay_ToolSelected;
                    }

                    m_editingTool = value;

                    // These locals are captured by the deferred handler, so it applies the brush
                    // as it was at assignment time; with no tool they stay null and clear
                    // m_selectedBrush.
                    TileBrush brush = null;
                    TileBrush resized = null;

                    IRoomEditorTileTool tool = null;

                    if ( m_editingTool != null ) {
                        m_editingTool.OnBrushSelectionUpdated += BrushDisplay_UpdateBrush;
                        m_editingTool.OnToolSelected += BrushDisplay_ToolSelected;

                        brush = m_editingTool.BrushSelection;
                        resized = m_editingTool.ResizedBrushSelection;

                        tool = m_editingTool.SelectedTileTool;
                    }

                    WindowManager.OnPostLayout += ()
                                                  => {
                                                         WindowManager.OnPostLayout.RemoveThis();
                                                         BrushDisplay_UpdateBrush( brush, resized );
                                                     };

                    // Tool selection is applied at once, unlike the brush, which waits for the
                    // post-layout pass.
                    BrushDisplay_ToolSelected( tool );
                }
            }
        }

        public TileEditing_BrushDisplay() {
            StyleName = "tileset_brush_preview";

            // Two render stages: the background frame through OnRender and the brush tiles through
            // OnClientRender.
            OnRender += BrushDisplay_RenderBackground;
            OnClientRender += BrushDisplay_RenderSelected;
        }

        public override void Destroy() {
            // Clearing the tile set stops watching it for changes before the base teardown.
            TileSet = null;

            base.Destroy();
        }

        public override void UnbindModelObject() {
            TileSet = null;

            base.UnbindModelObject();
        }

        public override void BindModelObject( IChangeable _obj ) {
            // A tile set is taken when the new object is one, or when the currently bound object
            // was one; in the second case a non-tile-set object becomes null and clears the tile
            // set.
            if ( _obj is GMTileSet
                || BoundObject is GMTileSet ) {
                TileSet = _obj as GMTileSet;
            }

            base.BindModelObject( _obj );
        }

        protected override void SetFromBoundProperty( object _propertyValue ) {
            // An IdReference is resolved through its resource; any value that is not a GMTileSet
            // clears the tile set.
            if ( _propertyValue is IdReference ) {
                TileSet = (_propertyValue as IdReference).resource as GMTileSet;
                return;
            }

            TileSet = _propertyValue as GMTileSet;
        }


        // EVENTS //////////////////////////////////////////////////////////////

        protected void BrushDisplay_TileSetChanged( object _sender, string _property ) {
            // Texture-related properties reload the texture, tile size properties only rescale;
            // any other property is ignored.
            if ( _property == "spriteId" || _property == "generated_map" ) {
                UpdateTextures();
            }
            else if ( _property == "tileWidth" || _property == "tileHeight" ) {
                UpdateDisplayScale();
            }
        }

        protected void UpdateTextures() {
            // The generated tile map path is used only when the adapter reports it should be;
            // otherwise an empty path is set.
            if ( m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ) {
                GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap();
            }
            else {
                GeneratedTextureFile = "";
            }

            RequireRender = true;
        }

        protected void BrushDisplay_ImageRefUpdated( ImageRef _image ) {
            RequireRender = true;
        }

        protected void BrushDisplay_UpdateBrush( TileBrush _sourcebrush, TileBrush _resizedbrush ) {
            // The source brush is ignored here; only the resized brush is drawn and scaled.
            m_selectedBrush = _resizedbrush;

            RequireRender = true;

            UpdateDisplayScale();
        }

        protected void BrushDisplay_ToolSelected( IRoomEditorTileTool _tool ) {
            m_displayBrush = _tool != null && _tool.UsesSelectedBrush;

            RequireRender = true;
        }

        public void BrushDisplay_RenderSelected( TimeSpan _delta, rect _renderArea ) {
            if ( m_displayBrush && TileSet != null && m_selectedBrush != null ) {
                int tilewidth = m_tileset.tileWidth;
                int tileheight = m_tileset.tileHeight;

                TileBrush brush = m_selectedBrush;
                int width = brush != null ? brush.Width : 1;
                int height = brush != null ? brush.Height : 1;

                // Six vertices per cell, two triangles, sized for every cell even if some are
                // unused; a 3 by 2 brush reserves 36.
                int arraysize = width * height * 6;

                long tilecount = m_tileset.tile_count;

                if ( m_generatedtexture != null && brush != null && arraysize > 0 ) {
                    int border = (int)m_tileset.out_tilehborder;
                    int vborder = (int)m_tileset.out_tilevborder;

                    // Tile size and border as fractions of the texture; with 32 pixel tiles, a 2
                    // pixel border and a 256 wide texture, uTileSize is 0.125, uBorder 0.0078125
                    // and fullTileS 0.140625.
                    float uTileSize = tilewidth / (float)m_generatedtexture.width;
                    float vTileSize = tileheight / (float)m_generatedtexture.height;

                    float uBorder = border / (float)m_generatedtexture.width;
                    float vBorder = vborder / (float)m_generatedtexture.height;

                    float fullTileS = uTileSize + uBorder * 2;
                    float fullTileT = vTileSize + vBorder * 2;

                    // Tiles per row counting both borders, at least 1 so the index division below
                    // never divides by zero; the example above gives 256 / 36 = 7.
                    int numTilesX = Math.Max( 1, (int)( m_generatedtexture.width / ( tilewidth + border * 2 ) ) );

                    PrimitiveBuilder primbuilder = new PrimitiveBuilder( ePrimType.TriList, m_generatedtexture, VertexFormat.Standard2D, arraysize, "BrushDisplay::RenderSelected" );

                    // Without an invalid texture, out-of-range cells are simply not drawn.
                    PrimitiveBuilder invalidbuilder = ( m_invalidtexture != null )
                                                          ? new PrimitiveBuilder( ePrimType.TriList, m_invalidtexture, VertexFormat.Standard2D, arraysize, "BrushDisplay::RenderInvalidSelected" )
                                                          : null;
                    Colour colour = Colour.White;

                    for ( int xx = 0; xx < width; xx++ ) {
                        for ( int yy = 0; yy < height; yy++ ) {
                            if ( brush.IsTileUsed( xx, yy ) ) {
                                uint brushtile = brush[ xx, yy ];
                                // The brush value packs the tile index together with the flip,
                                // mirror and rotate flags tested below.
                                uint tileindex = TileMap.GetTileIndex( brushtile );

                                // Positions are in unscaled tile pixels; the layout's ClipScale
                                // and clip offsets from UpdateDisplayScale fit them to the gadget.
                                float x = xx * tilewidth;
                                float y = yy * tileheight;

                                float right = x + tilewidth;
                                float bottom = y + tileheight;

                                // only even draw if inside of the tileset tile range
                                if ( tileindex > 0 ) {
                                    // Index 0 is never drawn; indices at or past tile_count go to
                                    // the invalid builder.
                                    if ( tileindex < tilecount ) {
                                        // With 7 tiles per row, index 9 is column 2, row 1, so u0
                                        // is uBorder + 2 * fullTileS and v0 is vBorder + 1 *
                                        // fullTileT.
                                        float u0 = uBorder + ( tileindex % (uint)numTilesX ) * fullTileS;
                                        float u1 = u0 + uTileSize;

                                        float v0 = vBorder + ( tileindex / (uint)numTilesX ) * fullTileT;
                                        float v1 = v0 + vTileSize;

                                        // Flip swaps the vertical coordinates and mirror the
                                        // horizontal ones before rotation, so a rotated tile uses
                                        // the already swapped coordinates.
                                        if ( TileMap.IsTileFlipped( brushtile ) ) {
                                            float s = v0;
                                            v0 = v1;
                                            v1 = s;
                                        }

                                        if ( TileMap.IsTileMirrored( brushtile ) ) {
                                            float s = u0;
                                            u0 = u1;
                                            u1 = s;
                                        }

                                        // Rotation shifts each corner's texture coordinate by one
                                        // corner, giving a quarter turn of the same tile region.
                                        if ( TileMap.IsTileRotated( brushtile ) ) {
                                            // Both branches emit the quad as two triangles:
                                            // top-left, top-right, bottom-right, then
                                            // bottom-right, bottom-left, top-left.
                                            primbuilder.Position( x, y );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u0, v1 );

                                            primbuilder.Position( right, y );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u0, v0 );

                                            primbuilder.Position( right, bottom );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u1, v0 );

                                            primbuilder.Position( right, bottom );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u1, v0 );

                                            primbuilder.Position( x, bottom );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u1, v1 );

                                            primbuilder.Position( x, y );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u0, v1 );
                                        }
                                        else {
                                            primbuilder.Position( x, y );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u0, v0 );

                                            primbuilder.Position( right, y );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u1, v0 );

                                            primbuilder.Position( right, bottom );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u1, v1 );

                                            primbuilder.Position( right, bottom );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u1, v1 );

                                            primbuilder.Position( x, bottom );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u0, v1 );

                                            primbuilder.Position( x, y );
                                            primbuilder.Colour( colour );
                                            primbuilder.TextureCoordinate( u0, v0 );
                                        }
                                    }
                                    else if ( invalidbuilder != null ) {
                                        // The whole invalid texture, 0 to 1 in both directions, is
                                        // stretched over the cell.
                                        invalidbuilder.Position( x, y );
                                        invalidbuilder.Colour( colour );
                                        invalidbuilder.TextureCoordinate( 0, 0 );

                                        invalidbuilder.Position( right, y );
                                        invalidbuilder.Colour( colour );
                                        invalidbuilder.TextureCoordinate( 1, 0 );

                                        invalidbuilder.Position( right, bottom );
                                        invalidbuilder.Colour( colour );
                                        invalidbuilder.TextureCoordinate( 1, 1 );

                                        invalidbuilder.Position( right, bottom );
                                        invalidbuilder.Colour( colour );
                                        invalidbuilder.TextureCoordinate( 1, 1 );

                                        invalidbuilder.Position( x, bottom );
                                        invalidbuilder.Colour( colour );
                                        invalidbuilder.TextureCoordinate( 0, 1 );

                                        invalidbuilder.Position( x, y );
                                        invalidbuilder.Colour( colour );
                                        invalidbuilder.TextureCoordinate( 0, 0 );
                                    }
                                }
                            }
                        }
                    }

                    // Both builders are finished once, after every cell has been added.
                    primbuilder.End();

                    if ( invalidbuilder != null ) {
                        invalidbuilder.End();
                    }
                }
            }
        }

        protected void BrushDisplay_RenderBackground( TimeSpan _delta, rect _renderArea ) {
            // The frame texture is drawn over the render area only when a content colour is set
            // and the tile set has a sprite.
            if ( ContentColour.Value != 0 && TileSet != null && TileSet.spriteId != null ) {
                Scene.DrawTexturedQuadRegion( Frame.FrameTexture, _renderArea, new rect( 0, 0, _renderArea.w, _renderArea.h, false ), ContentColour );
            }
        }

        protected void UpdateDisplayScale() {
            if ( m_selectedBrush != null && m_tileset != null ) {
                int gw = m_selectedBrush.Width;
                int gh = m_selectedBrush.Height;

                int tw = m_tileset.tileWidth;
                int th = m_tileset.tileHeight;

                rect cliparea = RenderRect;

                // Scale is the smaller of the width and height fit ratios; a 200 by 100 area with
                // 16 pixel tiles and a 5 by 2 brush gives min(2.5, 3.125) = 2.5.
                float scale = cliparea.w / ( tw * gw );
                scale = Math.Min( scale, cliparea.h / ( th * gh ) );

                float clipwidth = tw * gw * scale;
                float clipheight = th * gh * scale;

                Layout.ClipScale = scale;
                // Offsets are divided by the scale, so centring is expressed in unscaled units;
                // the example gives a 200 by 80 brush and ClipOffsetY of -(100 - 80) * 0.5 / 2.5 =
                // -4.
                scale = 1f / scale;

                Layout.ClipOffsetX = -( cliparea.w - clipwidth ) * 0.5f * scale;
                Layout.ClipOffsetY = -( cliparea.h - clipheight ) * 0.5f * scale;
            }
        }

        /// <summary>
        /// Loading, adding a layout and saving all defer to the layout manager's basic gadget
        /// helpers.
        /// </summary>
        public void Load( XmlElement _node ) {
            LayoutManager.BasicLoad<TileEditing_BrushDisplay>( this, _node );
        }

        public void AddLayout( XmlElement _node, LayoutInstanceID _instance ) {
            LayoutManager.BasicAddLayout<TileEditing_BrushDisplay>( this, _node, _instance );
        }

        public XmlElement Save( XmlElement _parentNode, XmlDocument _parentDocument ) {
            return LayoutManager.BasicSave( this, _parentNode, _parentDocument );
        }
    }
}
