/*
 * Draws a single tile of a tileset as a GUI gadget, scaled to fit its render area. Binding a tile
 * animation or an auto-tile set gives the gadget that object's parent tileset, and the bound
 * property value gives the tile index. When the tileset uses a generated tile map, that texture is
 * loaded and reloaded on "spriteId" or "generated_map" change notifications. Rendering cuts the
 * tile out of the texture's bordered grid. An out-of-range index, or a missing generated texture,
 * falls back to the styled invalid-tile image, and index 0 draws nothing.
 */
namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    using SolbeTec.Core.Utils;
    using SolbeTec.GUI.Layout;
    using SolbeTec.GUI.Styles;
    using Graphics = SolbeTec.Graphics.Scene;
    using SolbeTec.Resources;
    using SolbeTec.Graphics;
    using SolbeTec.Utils;

    public class RoomEditor_TileEditing_TileIcon : SolbeTec.GUI.GUIBase, SolbeTec.GUI.IGadget, SolbeTec.GUI.IImageLoadCompletionListener
    {
        protected TextureRef m_invalidtexture;
        protected TextureRef m_generatedtexture;
        protected GMTileSet m_tileset;
        private uint m_tileIndex;

        [CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
        public string InvalidTileTexture
        {
            // Gives an empty string while no invalid texture is loaded, otherwise the filename of
            // the loaded image.
            get { return (m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null) ? "" : m_invalidtexture.GetActualTexture().ImageRef.filename; }
            set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture); }
        }

        protected string GeneratedTextureFile { set { TextureRef.UpdateTextureRef(value, ref m_generatedtexture);} }

        /// <summary>
        /// Counts grid cells per row, each tile plus a horizontal border on both sides, never fewer
        /// than 1; e.g. a width of 256, tileWidth 32 and border 2 give 256 / 36 = 7 columns.
        /// </summary>
        protected int TotalGeneratedTileColumns { get { return m_generatedtexture == null ? 0 : Math.Max(1, m_generatedtexture.width / (m_tileset.tileWidth + m_tileset.out_tilehborder * 2)); } }

        /// <summary>
        /// Every set flags a re-render, even with the same tileset. On a real swap the watcher is
        /// removed from the old tileset before the new one is watched, so a dropped tileset no
        /// longer calls TileIcon_TileSetChanged.
        /// </summary>
        public GMTileSet TileSet { get { return m_tileset; } set { RequireRender = true; if (m_tileset != value) {
                    if (m_tileset != null) m_tileset.StopWatchingForChange(TileIcon_TileSetChanged, null);
                    m_tileset = value;
                    if (m_tileset != null) {
                        GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                        m_tileset.StartWatchingForChange(TileIcon_TileSetChanged, null);
                    }
                    else {
                        GeneratedTextureFile = "";
                    }
                }
            }
        }

        protected uint TileIndex { get { return m_tileIndex; } set { m_tileIndex = value; RequireRender = true; } }

        #region Construction
        public RoomEditor_TileEditing_TileIcon()
            : base()
        {
            StyleName = "tileset_tileicon";
            // Hooks the tile drawing into every render pass.
            OnRender.DoEveryTime(this.TileIcon_RenderTile);
        }
        #endregion

        #region Secondary GUI system methods
        public override void BindModelObject(IChangeable _obj)
        {
            if (_obj is GMTileAnimation)
            {
                // Any bound object other than a tile animation or auto-tile set, or one whose
                // parent is not a GMTileSet, leaves TileSet null.
                TileSet = ((GMTileAnimation)_obj).parent as GMTileSet;
            }
            else
            {
                TileSet = (_obj as GMAutoTileSet)?.parent as GMTileSet;
            }
            base.BindModelObject(_obj);
        }
        public override void UnbindModelObject()
        {
            // Clearing the tileset first also unhooks its change watcher.
            TileSet = null;
            base.UnbindModelObject();
        }
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            List<uint> tileIdx = _propertyValue as List<uint>;
            // Only the first entry is used; a null or empty list gives index 0, which renders
            // nothing.
            TileIndex = tileIdx != null && tileIdx.Count > 0 ? tileIdx[0] : 0;
        }
        #endregion

        #region TileSet responders
        protected void TileIcon_TileSetChanged(object _sender, string _property)
        {
            // Notifications from any other sender are ignored.
            if (_sender == m_tileset)
            {
                if (_property == "spriteId" || _property == "generated_map")
                {
                    // update generated texture according to changes in main spritesheet or atlas
                    GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                }
            }
        }
        #endregion

        #region TileIcon methods

        protected void TileIcon_RenderTile(TimeSpan _delta, rect _renderArea)
        {
            if (m_tileset == null)
                return;
            // get tilecell dimensions
            int tilew = m_tileset.tileWidth;
            int tileh = m_tileset.tileHeight;
            // get best fit size
            float xratio = _renderArea.w / tilew, yratio = _renderArea.h / tileh;
            // Uses the smaller ratio so the whole tile fits; e.g. a 64x48 area with 32x32 tiles
            // gives ratios 2 and 1.5, a 48x48 output and an x offset of floor(8).
            float ratio = Math.Min(xratio, yratio);
            float rw = tilew * ratio, rh = tileh * ratio;
            float rx = (float)Math.Floor((_renderArea.w - rw) * 0.5f) + _renderArea.x, ry = (float)Math.Floor((_renderArea.h - rh) * 0.5f) + _renderArea.y;
            // create output rect
            rect outputProps = new rect(rx, ry, rw, rh);
            // get tile index
            uint tileidx = TileIndex;
            // Only indices from 1 to tile_count - 1 are drawn from the generated texture.
            if (m_generatedtexture != null && tileidx > 0 && tileidx < m_tileset.tile_count)
            {
                int hborder = m_tileset.out_tilehborder, vborder = m_tileset.out_tilevborder;
                int drawWidth = tilew + hborder * 2, drawHeight = tileh + vborder * 2;
                // draw from the generated texture
                int gencols = TotalGeneratedTileColumns;
                int gengridw = drawWidth;
                // With 7 columns, index 10 lands in column 3, row 1. With a border of 2 and width
                // 32, genx = 2 + 3 * 36 = 110. The source rect takes the tile interior and skips
                // the border.
                int gencol = (int)tileidx % gencols;
                int genrow = (int)tileidx / gencols;
                int genx = hborder + gencol * gengridw;
                int geny = vborder + genrow * drawHeight;
                // create source props by the generated tile grid dimensions
                rect sourceProps = new rect(genx, geny, tilew, tileh);
                // draw the generated texture
                Graphics.DrawTexturedQuadRegion(m_generatedtexture, outputProps, sourceProps);
            }
            else if (tileidx > 0 && m_invalidtexture != null)
            {
                // draw the invalid texture
                rect sourceProps = new rect(0, 0, m_invalidtexture.width, m_invalidtexture.height, false);
                // Reached for a nonzero index that is out of range or has no generated texture;
                // the whole invalid image is stretched over the output rect.
                Graphics.DrawTexturedQuadRegion(m_invalidtexture, outputProps, sourceProps);
            }
        }
        #endregion

        #region Serialization methods
        /// <summary>
        /// Expected to load from the current .gui state file.
        /// </summary>
        public void Load(XmlElement _node)
        {
            SolbeTec.GUI.Layout.LayoutManager.BasicLoad<RoomEditor_TileEditing_TileIcon>(this, _node);
        }
        /// <summary>
        /// Expected to load from an external .gui.context file, so needs to return references to the instance.
        /// </summary>
        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            SolbeTec.GUI.Layout.LayoutManager.BasicAddLayout<RoomEditor_TileEditing_TileIcon>(this, _node, _instance, true);
        }
        /// <summary>
        /// Serialize this object to XML
        /// </summary>
        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return SolbeTec.GUI.Layout.LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
        #endregion
    }
}
