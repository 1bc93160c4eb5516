/*
 * Draws a preview of the tile editing tool's current resized brush, using tiles taken from the
 * bound tile set's generated tile map texture. It watches the tile set for property changes and
 * listens to the editing tool's brush and tool selection events. Each brush update stores the
 * resized brush and recomputes a layout clip scale and offset so the brush fits centred in the
 * gadget. The constructor registers two render callbacks: a background fill, and the brush quads,
 * which are drawn only while the selected tile tool uses the selected brush. Brush tiles whose
 * index is at or past the tile count use a separate invalid-tile texture, if one is set.
 */
using System;
using System.Xml;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_TileEditing_BrushDisplay : GUIBase, IGadget, IImageLoadCompletionListener
    {
        /// <summary>
        /// Style-settable path of the texture drawn over brush cells whose tile index is at or past
        /// the tile set's tile count. The getter returns an empty string until a texture is bound
        /// and resolved. The setter resolves the path through the GUI style before rebinding.
        /// </summary>
        [CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index")]
        public string InvalidTileTexture
        {
            get
            {
                if (m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null)
                {
                    return "";
                }

                return m_invalidtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
            }
        }
        /// <summary>
        /// Generated tile map texture that the brush quads sample. It is rebound through
        /// GeneratedTextureFile, which is given an empty path when the tile set does not use a
        /// generated map.
        /// </summary>
        protected TextureRef m_generatedtexture = null;
        protected TextureRef m_invalidtexture = null;
        /// <summary>
        /// Write-only: each assignment rebinds m_generatedtexture to the given file.
        /// </summary>
        protected string GeneratedTextureFile
        {
            set
            {
                TextureRef.UpdateTextureRef(value, ref m_generatedtexture);
            }
        }
        protected GMTileSet m_tileset;
        /// <summary>
        /// The change watcher moves from the old tile set to the new one, so only the current set
        /// can trigger texture or scale updates. UpdateTextures runs even when the same tile set is
        /// assigned again.
        /// </summary>
        public GMTileSet TileSet
        {
            get
            {
                return m_tileset;
            }
            set
            {
                if (m_tileset != value)
                {
                    if (m_tileset != null)
                    {
                        m_tileset.StopWatchingForChange(BrushDisplay_TileSetChanged);
                    }
                    m_tileset = value;
                    if (m_tileset != null)
                    {
                        m_tileset.StartWatchingForChange(BrushDisplay_TileSetChanged);
                    }
                    if (m_editingTool != null)
                    {
                        //this gets done one post layout to allow for changed brushes to go through in the case of using a resource stack left over from another session
                        WindowManager.OnPostLayout.DoOnce(delegate()
                        {
                            // Checked again inside the deferred call because the tool may have
                            // been detached before the post-layout pass runs.
                            if (m_editingTool != null)
                            {
                                BrushDisplay_UpdateBrush(m_editingTool.BrushSelection, m_editingTool.ResizedBrushSelection);
                            }
                        });
                    }
                }

                UpdateTextures();
            }
        }

        private IRoomEditor_TileEditingTool m_editingTool;

        /// <summary>
        /// Moves the brush and tool selection handlers from the old tool to the new one, then
        /// pushes the new tool's state into this display. Assigning null pushes a null brush and a
        /// null tool, which turns the brush preview off.
        /// </summary>
        public IRoomEditor_TileEditingTool EditingTool
        {
            set
            {
                if (m_editingTool != value)
                {
                    if (m_editingTool != null)
                    {
                        m_editingTool.OnBrushSelectionUpdated.Remove(BrushDisplay_UpdateBrush);
                        m_editingTool.OnToolSelected.Remove(BrushDisplay_ToolSelected);
                    }
                    m_editingTool = value;
                    // These locals are captured by the deferred delegate and are not reassigned
                    // afterwards, so the post-layout refresh uses the brush values read at
                    // assignment time.
                    TileBrush resized = null;
                    TileBrush source = null;
                    IRoomEditor_TileTool tool = null;
                    if (m_editingTool != null)
                    {
                        m_editingTool.OnBrushSelectionUpdated.DoEveryTime(BrushDisplay_UpdateBrush);
                        m_editingTool.OnToolSelected.DoEveryTime(BrushDisplay_ToolSelected);

                        source = m_editingTool.BrushSelection;
                        resized = m_editingTool.ResizedBrushSelection;
                        tool = m_editingTool.SelectedTileTool;
                    }

                    //might be unnecessary, as if the brush display has become visible, the ui state may have already been initialised, but just to be safe do it anyway
                    WindowManager.OnPostLayout.DoOnce(delegate()
                    {
                        BrushDisplay_UpdateBrush(source, resized);
                    });
                    // Applied at once rather than deferred, because it alone decides whether
                    // BrushDisplay_RenderSelected draws anything.
                    BrushDisplay_ToolSelected(tool);
                }
            }
        }

        /// <summary>
        /// Last resized brush reported by the tool, and whether the current tool uses the selected
        /// brush; the render pass needs both.
        /// </summary>
        private TileBrush m_selectedBrush;
        private bool m_displayBrush;


        /// <summary>
        /// The background is registered on OnRender and the brush quads on OnClientRender.
        /// </summary>
        public RoomEditor_TileEditing_BrushDisplay()
        {
            StyleName = "tileset_brush_preview";

            OnRender.DoEveryTime(BrushDisplay_RenderBackground);
            OnClientRender.DoEveryTime(BrushDisplay_RenderSelected);
        }

        /// <summary>
        /// Unhooks from the tool first; clearing TileSet then stops watching the tile set, so
        /// neither can call back into a destroyed gadget.
        /// </summary>
        public override void Destroy()
        {
            if (m_editingTool != null)
            {
                m_editingTool.OnBrushSelectionUpdated.Remove(BrushDisplay_UpdateBrush);
                m_editingTool.OnToolSelected.Remove(BrushDisplay_ToolSelected);
                m_editingTool = null;
            }
            TileSet = null;
            base.Destroy();
        }

        public override void UnbindModelObject()
        {
            TileSet = null;
            base.UnbindModelObject();
        }

        /// <summary>
        /// Runs before the base call, so BoundObject still refers to the previous object. Binding a
        /// tile set replaces TileSet, and moving away from a bound tile set clears it to null. Any
        /// other binding leaves TileSet unchanged.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            GMTileSet tileset = _obj as GMTileSet;
            if (tileset != null || BoundObject is GMTileSet)
            {
                TileSet = tileset;
            }
            base.BindModelObject(_obj);
        }

        /// <summary>
        /// A bound property value that is not a tile set clears TileSet.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            TileSet = _propertyValue as GMTileSet;
        }

        /// <summary>
        /// Texture-related properties rebuild the generated texture, tile size properties refit the
        /// scale, and all other properties are ignored.
        /// </summary>
        protected void BrushDisplay_TileSetChanged(object _sender, string _property)
        {
            if (_property == "spriteId" || _property == "generated_map")
            {
                UpdateTextures();
                return;
            }

            if (_property == "tileWidth" || _property == "tileHeight")
            {
                UpdateDisplayScale();
                return;
            }
        }

        /// <summary>
        /// Switches the preview texture between the tile set's generated tile map and an empty
        /// path, then requests a redraw.
        /// </summary>
        protected void UpdateTextures()
        {
            if (m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap())
            {
                GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap();
            }
            else
            {
                GeneratedTextureFile = "";
            }
            RequireRender = true;
        }

        /// <summary>
        /// Only the resized brush is kept, because that is what the preview shows; the source brush
        /// is not used here.
        /// </summary>
        protected void BrushDisplay_UpdateBrush(TileBrush _sourcebrush, TileBrush _resizedbrush)
        {
            m_selectedBrush = _resizedbrush;
            RequireRender = true;
            UpdateDisplayScale();
        }

        protected void BrushDisplay_ToolSelected(IRoomEditor_TileTool _tool)
        {
            m_displayBrush = (_tool != null && _tool.UsesSelectedBrush);
            RequireRender = true;
        }

        /// <summary>
        /// Builds two triangle lists, one on the generated map and one on the invalid-tile texture,
        /// with six vertices per drawn cell. Positions are unscaled tile pixels from (0,0), the
        /// same space UpdateDisplayScale sizes its clip scale and offset against.
        /// </summary>
        public void BrushDisplay_RenderSelected(TimeSpan _delta, rect _renderArea)
        {
            if(m_displayBrush)
            {
                if (TileSet != null && m_selectedBrush != null)
                {
                    int tilewidth = m_tileset.tileWidth;
                    int tileheight = m_tileset.tileHeight;
                    TileBrush brush = m_selectedBrush;
                    int brushwidth = (brush != null ? brush.Width : 1);
                    int brushheight = (brush != null ? brush.Height : 1);
                    // Vertex capacity for a full brush; cells that are unused or hold tile 0 add
                    // no vertices.
                    int verts = brushwidth * brushheight * 6;
                    int tilecount = m_tileset.tile_count;
                    if (m_generatedtexture != null && brush != null && verts > 0)
                    {
                        int sep = m_tileset.out_tilehborder;
                        int wsep = m_tileset.out_tilevborder;

                        // Tile size and border are turned into texture-space fractions. Example:
                        // 16 px tiles with a border of 2 on a 256 px wide map give uSize 0.0625,
                        // uOffset 0.0078125 and uFull 20/256.
                        float uSize = (float)tilewidth / (float)m_generatedtexture.width;
                        float vSize = (float)tileheight / (float)m_generatedtexture.height;
                        float uOffset = (float)sep / (float)m_generatedtexture.width;
                        float vOffset = (float)wsep / (float)m_generatedtexture.height;
                        float uFull = uSize + uOffset * 2;
                        float vFull = vSize + vOffset * 2;
                        // Tiles per row of the generated map, clamped to at least 1 so the % and /
                        // below never divide by zero. With the numbers above, 256 / 20 gives 12.
                        int wtiles = Math.Max(1, (m_generatedtexture.width / (tilewidth + sep * 2)));
                        PrimitiveBuilder<VertexFormatXYCUV> primitive = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, verts, "BrushDisplay::RenderSelected").SetTexture1(m_generatedtexture);
                        PrimitiveBuilder<VertexFormatXYCUV> invalidprimitive = (m_invalidtexture != null ? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, verts, "BrushDisplay::RenderInvalidSelected").SetTexture1(m_invalidtexture) : null);
                        Colour col = Colour.White;
                        for (int i = 0; i < brushwidth; ++i)
                        {
                            for (int j = 0; j < brushheight; ++j)
                            {
                                if (brush.IsTileUsed(i, j))
                                {
                                    uint arrayindex = brush[i, j];
                                    // The stored value also carries the flip, mirror and rotate
                                    // flags that are read further down; the tile id is extracted
                                    // from it here.
                                    uint id = TileMap.GetTileIndex(arrayindex);
                                    float x1 = (i * tilewidth);
                                    float y1 = (j * tileheight);
                                    float x2 = x1 + tilewidth;
                                    float y2 = y1 + tileheight;
                                    // Tile id 0 draws nothing.
                                    if (id > 0u)
                                    {
                                        if (id < tilecount)
                                        {
                                            // Example: id 14 with 12 tiles per row is column 2,
                                            // row 1, so u1 = 0.0078125 + 2 × 20/256, which is
                                            // pixel 42 of the map.
                                            float u1 = uOffset + (id % wtiles) * uFull;
                                            float u2 = u1 + uSize;
                                            float v1 = vOffset + (id / wtiles) * vFull;
                                            float v2 = v1 + vSize;

                                            // A flip swaps the v pair and a mirror swaps the u
                                            // pair; rotation below is applied on top of these
                                            // swaps.
                                            if (TileMap.IsTileFlipped(arrayindex))
                                            {
                                                float tmp = v1;
                                                v1 = v2; v2 = tmp;
                                            }
                                            if (TileMap.IsTileMirrored(arrayindex))
                                            {
                                                float tmp = u1;
                                                u1 = u2; u2 = tmp;
                                            }
                                            // For a rotated tile, the corners take the UVs one
                                            // step along: the top-left gets (u1,v2), the top-right
                                            // (u1,v1), and so on, which turns the texture a
                                            // quarter turn inside the quad.
                                            if (TileMap.IsTileRotated(arrayindex))
                                            {
                                                primitive.AddXYCUV(x1, y1, col, u1, v2);
                                                primitive.AddXYCUV(x2, y1, col, u1, v1);
                                                primitive.AddXYCUV(x2, y2, col, u2, v1);
                                                primitive.AddXYCUV(x2, y2, col, u2, v1);
                                                primitive.AddXYCUV(x1, y2, col, u2, v2);
                                                primitive.AddXYCUV(x1, y1, col, u1, v2);
                                            }
                                            else
                                            {
                                                primitive.AddXYCUV(x1, y1, col, u1, v1);
                                                primitive.AddXYCUV(x2, y1, col, u2, v1);
                                                primitive.AddXYCUV(x2, y2, col, u2, v2);
                                                primitive.AddXYCUV(x2, y2, col, u2, v2);
                                                primitive.AddXYCUV(x1, y2, col, u1, v2);
                                                primitive.AddXYCUV(x1, y1, col, u1, v1);
                                            }
                                        }
                                        else if (invalidprimitive != null)
                                        {
                                            // The whole invalid texture is stretched over the
                                            // cell, and the tile's flags are ignored.
                                            invalidprimitive.AddXYCUV(x1, y1, col, 0, 0);
                                            invalidprimitive.AddXYCUV(x2, y1, col, 1, 0);
                                            invalidprimitive.AddXYCUV(x2, y2, col, 1, 1);
                                            invalidprimitive.AddXYCUV(x2, y2, col, 1, 1);
                                            invalidprimitive.AddXYCUV(x1, y2, col, 0, 1);
                                            invalidprimitive.AddXYCUV(x1, y1, col, 0, 0);
                                        }
                                    }
                                }
                            }
                        }
                        primitive.End();
                        if (invalidprimitive != null)
                        {
                            invalidprimitive.End();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the area with the frame texture tinted by ContentColour. It draws only when that
        /// colour is non-zero and the tile set has a sprite.
        /// </summary>
        protected void BrushDisplay_RenderBackground(TimeSpan _delta, rect _renderArea)
        {
            if (ContentColour.Value != 0u)
            {
                if (TileSet != null && TileSet.spriteId != null)
                {
                    Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _renderArea, new rect(0, 0, _renderArea.w, _renderArea.h), ContentColour);
                }
            }
        }

        /// <summary>
        /// Fits the brush into RenderRect at a uniform scale and centres it. Example: a 200x100
        /// area with a 2x2 brush of 16 px tiles gives min(200/32, 100/32) = 3.125. The scaled size
        /// is 100x100, so the X offset is -(200-100) × 0.5 / 3.125 = -16 and the Y offset is 0.
        /// </summary>
        protected void UpdateDisplayScale()
        {
            if (m_selectedBrush != null && TileSet != null)
            {
                int brushwidth = m_selectedBrush.Width;
                int brushheight = m_selectedBrush.Height;
                int tilewidth = m_tileset.tileWidth;
                int tileheight = m_tileset.tileHeight;
                rect renderarea = RenderRect;
                // The ratio is computed in floating point, so an area smaller than the brush
                // gives a fractional scale rather than 0.
                float widthfrac = ((float)renderarea.w / (tilewidth * brushwidth));
                widthfrac = Math.Min(widthfrac, (float)renderarea.h / (tileheight * brushheight));
                float fwidth = tilewidth * brushwidth * widthfrac;
                float fheight = tileheight * brushheight * widthfrac;
                Layout.ClipScale = widthfrac;
                // Inverted so the centring offsets are expressed in unscaled tile pixels rather
                // than screen pixels.
                widthfrac = 1.0f / widthfrac;
                Layout.ClipOffsetX = (-(renderarea.w - fwidth) * 0.5f) * widthfrac;
                Layout.ClipOffsetY = (-(renderarea.h - fheight) * 0.5f) * widthfrac;
            }
        }

        /// <summary>
        /// The IGadget layout load, add and save operations all delegate to the LayoutManager basic
        /// implementations.
        /// </summary>
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
