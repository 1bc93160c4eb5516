/*
 * Draws one tile animation as a horizontal strip of tile images with a styled background. The tile
 * set arrives through BindModelObject, and the gadget watches it so the generated tile map texture
 * is reloaded when its sprite or map changes. When the layout is built, the "frames" scroll panel
 * is found and FrameDisplay_RenderTiles is hooked to its client render. The gadget's own render
 * fills the background, switching to the InvalidFrame style when AnimationIsValid fails. Rendering
 * reads Animations and AnimationInfo, both set by TileAnimationInfo, to find the animation by list
 * index, the selected frame and the display scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor
{
    public class TileSetEditor_AnimationFrames : Grid, IImageLoadCompletionListener
    {
        /// <summary>
        /// Image drawn for a frame whose index is nonzero but cannot be shown from the generated
        /// map.
        /// </summary>
        protected TextureRef m_invalidtexture;
        /// <summary>
        /// Image drawn behind each valid tile, when one is set.
        /// </summary>
        protected TextureRef m_backgroundtexture;
        /// <summary>
        /// The tile set's generated tile map, the source of every valid tile image; valid tiles are
        /// drawn only while it is non-null.
        /// </summary>
        protected TextureRef m_generatedtexture;

        /// <summary>
        /// Bound tile set; the TileSet setter keeps the change subscription on whichever set is
        /// current.
        /// </summary>
        protected GMTileSet m_tileset;

        public TileSetEditor_Animations Animations;

        public TileAnimationInfo AnimationInfo;

        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle InvalidFrame { get; private set; }
        /// <summary>
        /// The style-name properties forward to GUIStyle objects, so the constructor must create
        /// those objects before assigning names.
        /// </summary>
        [CSS("invalid_frame", "Style applied to frame when it is an invalid animation", eCSSMode.Style)]
        public string InvalidFrame_StyleName
        {
            get { return InvalidFrame.StyleName; }
            set { InvalidFrame.StyleName = value; }
        }
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle SelectedTileBackground { get; private set; }
        [CSS("selected_tile_background", "Style applied behind selected tile frame", eCSSMode.Style)]
        public string SelectedTileBackground_StyleName
        {
            get { return SelectedTileBackground.StyleName; }
            set { SelectedTileBackground.StyleName = value; }
        }
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle InvalidTileBackground { get; private set; }
        [CSS("invalid_tile_background", "Style applied behind an invalid tile", eCSSMode.Style)]
        public string InvalidTileBackground_StyleName
        {
            get { return InvalidTileBackground.StyleName; }
            set { InvalidTileBackground.StyleName = value; }
        }
        [CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
        public string InvalidTileTexture
        {
            get
            {
                // Gives "" when there is no texture or it has no loaded image; otherwise gives the
                // loaded image's file name.
                return m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null
                    ? ""
                    : m_invalidtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                // Style values are resolved as GUI paths before the texture reference is updated.
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
            }
        }
        [CSS("tile_background_image", "the texture file path for rendering behind valid tiles", eCSSMode.Style)]
        public string TileBackgroundTexture
        {
            get
            {
                return m_backgroundtexture == null || m_backgroundtexture.GetActualTexture() == null
                    ? ""
                    : m_backgroundtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_backgroundtexture);
            }
        }
        protected string GeneratedTextureFile
        {
            set { TextureRef.UpdateTextureRef(value, ref m_generatedtexture); }
        }
        /// <summary>
        /// Number of tile columns in the generated map: texture width divided by the padded tile
        /// width. For example, a 256 px map with 16 px tiles and a 2 px border gives 256 / 20 = 12.
        /// The minimum of 1 keeps the column modulo and division in FrameDisplay_RenderTiles off
        /// zero for a narrow texture.
        /// </summary>
        protected int TotalGeneratedTileColumns
        {
            get
            {
                return m_generatedtexture == null
                    ? 0
                    : Math.Max(1, m_generatedtexture.width / (m_tileset.tileWidth + m_tileset.out_tilehborder * 2));
            }
        }
        public GMTileSet TileSet
        {
            get { return m_tileset; }
            set
            {
                // A redraw is requested even when the same tile set is assigned again.
                RequireRender = true;

                if (m_tileset != value)
                {
                    // The handler is unhooked from the old set first, so its changes no longer
                    // reach this gadget.
                    if (m_tileset != null)
                        m_tileset.StopWatchingForChange(AnimationFrames_TileSetChanged);

                    m_tileset = value;

                    // Refresh texture.
                    if (m_tileset != null)
                    {
                        if (m_tileset != null)
                            m_tileset.StartWatchingForChange(AnimationFrames_TileSetChanged);

                        // The generated map is used only when the adapter reports it should be;
                        // otherwise the texture path is cleared.
                        GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()
                            ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap()
                            : "";
                    }
                    else
                        GeneratedTextureFile = "";
                }
            }
        }
        /// <summary>
        /// This gadget's position in the owner's list, used as the index into tileAnimationFrames.
        /// Render and validity code treat a negative or out-of-range index as no animation.
        /// </summary>
        protected int AnimationIndex
        {
            get { return Animations.GetListIndex(this); }
        }
        protected int SelectedFrame
        {
            get
            {
                // -1 means this entry is not selected, and rendering skips the highlight. A
                // selected unassigned entry highlights slot 0; otherwise the owner's CurrentFrame
                // is used.
                if (AnimationInfo == Animations.SelectedAnim)
                {
                    return !AnimationInfo.Unassigned
                        ? Animations.CurrentFrame
                            : 0;
                }
                return -1;
            }
        }
        public TileSetEditor_FramesScrollPanel FramePanel
        {
            get;
            protected set;
        }

        public TileSetEditor_AnimationFrames()
        {
            InvalidFrame = new GUIStyle();
            InvalidFrame_StyleName = "tileset_invalid_animation_frames";
            SelectedTileBackground = new GUIStyle();
            SelectedTileBackground_StyleName = "tileset_selected_tile_background";
            InvalidTileBackground = new GUIStyle();
            InvalidTileBackground_StyleName = "tileset_invalid_tile_background";

            StyleName = "tileset_animation_frames";

            // The inherited content renderer is swapped for FrameDisplay_RenderFrame, which picks
            // the valid or invalid style.
            OnRender.Remove(RenderContent);

            OnRender.DoEveryTime(FrameDisplay_RenderFrame);

            OnLayoutCreated.DoEveryTime(FrameDisplay_LayoutCreated);
        }
        /// <summary>
        /// The three style objects belong to this gadget and are released before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            InvalidFrame.Destroy();
            SelectedTileBackground.Destroy();
            InvalidTileBackground.Destroy();

            base.Destroy();
        }

        public override void BindModelObject(IChangeable _obj)
        {
            // Any model that is not a GMTileSet yields null, which clears the set and drops the
            // change subscription.
            TileSet = _obj as GMTileSet;
        }
        public override void UnbindModelObject()
        {
            // The tile set is cleared first so its change handler is unhooked before the base
            // unbinds.
            TileSet = null;

            base.UnbindModelObject();
        }

        protected void AnimationFrames_TileSetChanged(object _sender, string _property)
        {
            if (_sender == m_tileset)
            {
                // Only sprite or generated-map changes reload the texture; other property changes
                // are ignored here.
                if (_property == "spriteId" || _property == "generated_map")
                {
                    GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()
                        ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap()
                        : "";
                }
            }
        }

        protected void FrameDisplay_LayoutCreated()
        {
            // FramePanel stays null if the layout has no "frames" gadget, and then tiles are never
            // drawn.
            FramePanel = FindGadget<TileSetEditor_FramesScrollPanel>("frames", true);
            if (FramePanel != null)
            {
                FramePanel.OnClientRender.DoEveryTime(FrameDisplay_RenderTiles);
            }
        }
        protected void FrameDisplay_RenderFrame(TimeSpan _delta, rect _contentArea)
        {
            bool ok = AnimationIsValid();
            GUIFrame frame = ok ? Frame : InvalidFrame.Frame;
            // A null colour or a zero colour value skips the fill entirely. If the chosen style
            // frame is not valid, a plain quad is drawn instead.
            Colour colour = ok ? ContentColour : InvalidFrame.ContentColour;

            // Fill background
            if (colour != null && colour.Value != 0)
            {
                if (frame.Valid)
                    frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h,
                        colour, DPIPixelToScreenConversion);
                else
                    Scene.DrawQuad((float)_contentArea.x, (float)_contentArea.y,
                        (float)_contentArea.w, (float)_contentArea.h, colour);
            }
        }
        protected void FrameDisplay_RenderTiles(TimeSpan _delta, rect _renderArea)
        {
            // Render the tiles.
            if (m_tileset != null)
            {
                //
                // First render the tile set info.
                // Calculates the position and GCS uvs for placing the generated tileset
                // image texture inside the quad.
                //

                // Sizes for dealing with generated tileset.
                int tileWidth = m_tileset.tileWidth;
                int tileHeight = m_tileset.tileHeight;
                int tileBorderH = m_tileset.out_tilehborder;
                int tileBorderV = m_tileset.out_tilevborder;
                // Step between tiles in the generated map: the tile plus a border on each side,
                // horizontally and vertically.
                int tileGapH = tileWidth + tileBorderH * 2;
                int tileGapV = tileHeight + tileBorderV * 2;
                int tileColumns = TotalGeneratedTileColumns;

                // Sizes for rendering.
                float tileScale = Animations.CalculateTileDisplayScale();

                float destTileW = tileWidth * tileScale;
                float destTileH = tileHeight * tileScale;

                // Source rect of the first tile's inner area; its x and y are recomputed for each
                // frame.
                rect src = new rect((float)tileBorderH, (float)tileBorderV,
                    (float)tileWidth, (float)tileHeight, true);
                rect dst = new rect(0f, 0f, destTileW, destTileH, true);

                // The invalid image is always drawn whole.
                rect invalidsrc = m_invalidtexture != null ? new rect(0f, 0f,
                    (float)m_invalidtexture.width, (float)m_invalidtexture.height) : new rect();

                //
                // Now set up the data for the specific animation.
                //

                float scale = DPIPixelToScreenConversion;
                int animIndex = AnimationIndex;

                // This is the tile frame count plus padding value to know how to align
                // each frame.
                int selectedFrame = SelectedFrame;
                float animFrameBorder = Animations.TileFrameBorder.ToPixels(this);
                // Width of one frame slot: the scaled tile plus the frame border. With a 16 px
                // tile, scale 2 and a 4 px border, each slot is 36 px and frame i starts at
                // renderArea.x + 4 + 36 * i.
                float dstFrameWidth = destTileW + animFrameBorder;

                // Tiles are centered, so move them to y center.
                float dstHeight = (float)Math.Floor((_renderArea.h - destTileH) * 0.5f) + _renderArea.y;
                // Example: a 50 px tall area with 32 px tiles gives floor(9) = 9 px below the
                // area's top.
                rect drawDest = new rect(0f, dstHeight, destTileW, destTileH, true);

                ResourceList<GMTileAnimation> animEntries = m_tileset.tileAnimationFrames;
                // anim is null when the list index is out of range, and then no stored frames are
                // drawn.
                GMTileAnimation anim = animIndex >= 0
                        && animIndex < animEntries.Count
                    ? animEntries[animIndex] : null;
                IList<uint> tileFrameList = anim?.frames;

                // With no stored frames, an unassigned entry takes its count from the combo box.
                // Every such frame has index 0 and so draws as an empty slot. An assigned entry
                // without frames draws nothing.
                int tileFrameCount = 0;
                if (tileFrameList != null)
                    tileFrameCount = tileFrameList.Count;
                else if (AnimationInfo.Unassigned)
                    int.TryParse(AnimationInfo.FramesComboBox.ValueToString(), out tileFrameCount);

                if (tileFrameCount > 0)
                {
                    if (selectedFrame != -1
                        && SelectedTileBackground.ContentColour != null
                        && SelectedTileBackground.ContentColour.Value != 0)
                    {
                        // The highlight spreads half the frame border, rounded up, past each side
                        // of the tile and spans the full render height. A 4 px border gives 2 px,
                        // so the highlight starts 2 px left of the tile and is tile width + 4
                        // wide.
                        float selBgBorderWidth = (float)Math.Ceiling(animFrameBorder * 0.5f);
                        float selBgFrameX = selectedFrame * dstFrameWidth + _renderArea.x + animFrameBorder - selBgBorderWidth;
                        float selBgFrameWidth = destTileW + 2f * selBgBorderWidth;

                        if (SelectedTileBackground.Frame.Valid)
                            SelectedTileBackground.Frame.RenderFrame(selBgFrameX, _renderArea.y, selBgFrameWidth, _renderArea.h,
                                SelectedTileBackground.ContentColour, scale);
                        else
                            Scene.DrawQuad(selBgFrameX, _renderArea.y, selBgFrameWidth, _renderArea.h, SelectedTileBackground.ContentColour);
                    }

                    int tilecount = TileSet.tile_count;

                    // Each builder holds one quad (two triangles, six vertices) per frame.
                    PrimitiveBuilder<VertexFormatXYCUV> backgroundList = m_backgroundtexture != null
                        ? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, tileFrameCount * 6,
                            "TileSetEditor_AnimationFrames Backgrounds") : null;

                    // This builder exists only when the invalid-background style has a valid frame
                    // and a nonzero colour. It reserves nine quads (54 vertices) per frame for
                    // that style frame.
                    PrimitiveBuilder<VertexFormatXYCUV> invalidBackgroundList =
                        InvalidTileBackground.Frame.Valid
                        && InvalidTileBackground.ContentColour != null
                        && InvalidTileBackground.ContentColour.Value != 0
                        ? new PrimitiveBuilder<
                            VertexFormatXYCUV>(ePrimType.TriList, tileFrameCount * 6 * 9,
                        "TileSetEditor_AnimationFrames Invalid Backgrounds")
                            .SetTexture1(InvalidTileBackground.FrameTexture) : null;

                    PrimitiveBuilder<VertexFormatXYCUV> tileList = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, tileFrameCount * 6,
                        "TileSetEditor_AnimationFrames Valid Tiles");

                    PrimitiveBuilder<VertexFormatXYCUV> invalidtileList = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList,
                        tileFrameCount * 6, "TileSetEditor_AnimationFrames Invalid Tiles");

                    for (int i = 0; i < tileFrameCount; ++i)
                    {
                        // Unassigned frames without a stored list use index 0.
                        uint index = tileFrameList != null ? tileFrameList[i] : 0u;
                        drawDest.x = i * dstFrameWidth + _renderArea.x + animFrameBorder;

                        // Zero index (background) and higher than total count are the same invalid tile;
                        if (m_generatedtexture != null && index > 0 && index < tilecount)
                        {
                            // Index into generated tileset.
                            int tileCol = (int)index % tileColumns;
                            int tileRow = (int)index / tileColumns;
                            src.x = tileBorderH + tileCol * tileGapH;
                            src.y = tileBorderV + tileRow * tileGapV;

                            // Background texture renders behind the tile image
                            if (backgroundList != null)
                                Scene.AddTexturedQuadRegion(backgroundList, m_backgroundtexture,
                                    drawDest, dst, Colour.White);

                            Scene.AddTexturedQuadRegion(tileList, m_generatedtexture, drawDest, src, Colour.White);
                        }
                        else
                        {
                            // Fill this with the style frame texture too, which possibly would
                            // have a background border as well.
                            if (invalidBackgroundList != null)
                            {
                                InvalidTileBackground.Frame.RenderFrame(drawDest.x, drawDest.y,
                                    drawDest.w, drawDest.h, InvalidTileBackground.ContentColour,
                                    scale, batch: invalidBackgroundList);
                            }

                            // Index 0 gets only the invalid background. A nonzero index that is
                            // out of range, or that cannot be drawn because no generated texture
                            // is loaded, also gets the invalid image.
                            if (index > 0 && m_invalidtexture != null)
                            {
                                Scene.AddTexturedQuadRegion(invalidtileList, m_invalidtexture,
                                    drawDest, invalidsrc, Colour.White);
                            }
                        }
                    }
                    // Each builder is ended after the loop, once all its frame quads are added.
                    if (backgroundList != null)
                        backgroundList.End();
                    if (invalidBackgroundList != null)
                        invalidBackgroundList.End();
                    tileList.End();
                    invalidtileList.End();
                }
            }
        }

        /// <summary>
        /// An animation with no tile set or with an out-of-range list index counts as valid, so
        /// nothing is flagged. Otherwise it is invalid if its first tile is 0, if another animation
        /// shares the same first tile, or if any frame exceeds the last tile index.
        /// </summary>
        protected bool AnimationIsValid()
        {
            if (m_tileset == null)
                return true;

            int animIndex = AnimationIndex;
            var entries = m_tileset.tileAnimationFrames;
            int count = entries.Count;
            if (animIndex < 0 || animIndex >= count)
                return true;

            GMTileAnimation anim = entries[animIndex];
            IList<uint> tileFrameList = anim.frames;
            uint firstTile = tileFrameList[0];

            // Index 0 is always invalid.
            if (firstTile == 0)
                return false;

            // Check for opening index clash.
            if (entries.Any((_data) => _data != anim && _data.frames[0] == firstTile))
                return false;

            // With tile_count 10, the last index is 9, so a frame of 10 makes the animation
            // invalid.
            int maxTileIndex = m_tileset.tile_count - 1;

            // Check for out of range frame index.
            foreach (uint frame in tileFrameList)
                if (frame > maxTileIndex)
                    return false;

            return true;
        }
    }
}
