/*
 * A GUI gadget that previews one animation of a tile set by drawing its current frame's tile,
 * scaled and centred, in its render area. The tile set arrives through BindModelObject or TileSet,
 * which subscribes to the set's change notifications so the generated tile map texture is reloaded
 * when the sprite or generated map changes. While PlayAnimation is on, a per-tick process callback
 * recomputes the frame index from the elapsed time held by Animations and asks for a render only
 * when that index changes. The animation shown is chosen by this gadget's position in the
 * Animations list, so Animations has to be set before playing or rendering. Tiles that cannot be
 * taken from the generated texture are drawn with the invalid-tile style and texture instead.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using static SolbeTec.Graphics.Scene;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.TileSetEditor
{
    public class TileSetEditor_PlayAnimationFrame : GUIBase, IGadget, IImageLoadCompletionListener
    {
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle InvalidTileBackground {get; private set;}
        /// <summary>
        /// Lets CSS rename the style drawn behind invalid tiles; both accessors forward to
        /// InvalidTileBackground, which the constructor creates.
        /// </summary>
        [CSS("invalid_tile_background", "Style applied behind an invalid tile", eCSSMode.Style)]
        public string InvalidTileBackground_StyleName
        {
            get {return InvalidTileBackground.StyleName;}
            set {InvalidTileBackground.StyleName = value;}
        }

        protected TextureRef m_invalidtexture = null;
        [CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
        public string InvalidTileTexture
        {
            get 
            {
                // Yields an empty string when no texture is set or GetActualTexture returns null;
                // otherwise the file name of the texture's image.
                if(m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null) return "";
                return m_invalidtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                // The path is resolved through GUIStyle before the reference is replaced in place.
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
            }
        }
        protected TextureRef m_backgroundtexture = null;
        [CSS("tile_background_image", "the texture file path for rendering behind valid tiles", eCSSMode.Style)]
        public string TileBackgroundTexture
        {
            get 
            {
                if(m_backgroundtexture == null || m_backgroundtexture.GetActualTexture() == null) return "";
                return m_backgroundtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_backgroundtexture);
            }
        }


        protected TextureRef m_generatedtexture = null;
        protected string GeneratedTextureFile
        {
            // Write-only, and unlike the CSS textures the path is used as given; callers pass an
            // empty string when the tile set has no generated map.
            set {TextureRef.UpdateTextureRef(value, ref m_generatedtexture);}
        }
        protected int TotalGeneratedTileColumns
        {
            // Each tile in the generated texture takes tileWidth plus a horizontal border on both
            // sides, e.g. width 512, tileWidth 30, border 1 gives 512 / 32 = 16 columns. The
            // result is 0 without a texture and at least 1 otherwise, so the column modulo and
            // division in rendering never divide by zero.
            get {return (m_generatedtexture == null) ? 0 : Math.Max(1, (m_generatedtexture.width / (m_tileset.tileWidth + (m_tileset.out_tilehborder * 2))));}
        }

        protected GMTileSet m_tileset = null;
        public GMTileSet TileSet
        {
            get {return m_tileset;}
            set
            {
                // A render is requested even when the same tile set is assigned again.
                RequireRender = true;
                if(m_tileset != value)
                {
                    if(m_tileset != null)
                    {
                        // The handler is removed from the old set before the swap so it stops
                        // receiving that set's changes.
                        m_tileset.StopWatchingForChange(PlayAnimation_TileSetChanged);
                    }

                    m_tileset = value;

                    if(m_tileset != null)
                    {
                        m_tileset.StartWatchingForChange(PlayAnimation_TileSetChanged);
                        // The generated tile map path is used only when the adapter says to use
                        // it.
                        GeneratedTextureFile = (m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()) ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                    }
                    else GeneratedTextureFile = "";
                }
            }
        }

        public TileSetEditor_Animations Animations;
        protected int AnimationIndex
        {
            // The gadget's position in the Animations list is used directly as the index into
            // tileAnimationFrames; a negative or out-of-range value means no animation is shown.
            get {return Animations.GetListIndex(this);}
        }

        public TileSetEditor_PlayAnimationFrame ()
        {
            // The style object must exist before its StyleName is set on the next line.
            InvalidTileBackground = new GUIStyle();
            InvalidTileBackground_StyleName = "tileset_invalid_tile_background";
            StyleName = "tileset_play_animation_frame";
            
            // Drawing happens through OnRender on every render, whether or not the animation is
            // playing.
            OnRender.DoEveryTime(PlayAnimation_RenderFrame);
        }
        public override void Destroy()
        {
            // The process registration only exists while playing, so it is removed only in that
            // case.
            if(m_playanimation) m_registration_PlayAnimation_Process?.Remove();
            InvalidTileBackground.Destroy();
            base.Destroy();
        }

        public override void BindModelObject(SolbeTec.Resources.IChangeable _obj)
        {
            // Anything other than a GMTileSet becomes null, which unbinds the current set.
            TileSet = _obj as GMTileSet;
        }
        public override void UnbindModelObject()
        {
            TileSet = null;
            base.UnbindModelObject();
        }

        /// <summary>
        /// Index into the current animation's frames list, reset to 0 when playback stops.
        /// </summary>
        private int m_frameindex = 0;
        protected void PlayAnimation_TileSetChanged(object _sender, string _property)
        {
            // Notifications from other senders, and properties other than spriteId and
            // generated_map, are ignored.
            if(_sender == m_tileset)
            {
                if(_property == "spriteId" || _property == "generated_map")
                {
                    GeneratedTextureFile = (m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()) ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                }
            }
        }

        private bool m_playanimation = false;
        private SystemWeakEventRegistration<ProcessEvent> m_registration_PlayAnimation_Process;
        public bool PlayAnimation
        {
            get {return m_playanimation;}
            set
            {
                if(m_playanimation != value)
                {
                    if(value)
                    {
                        // The frame is computed at once so the preview is correct before the first
                        // process tick.
                        m_registration_PlayAnimation_Process = WindowManager.OnProcess.DoEveryTime(PlayAnimation_Process);
                        CalculateFrame();
                    }
                    else
                    {
                        m_registration_PlayAnimation_Process?.Remove();
                        m_frameindex = 0;
                    }

                    m_playanimation = value;
                }
            }
        }
        protected void PlayAnimation_Process(TimeSpan _delta)
        {
            CalculateFrame();
        }

        protected void CalculateFrame()
        {
            // All timing comes from Animations.PlayAnimation_ElapsedTime rather than from a clock
            // kept by this gadget.
            if(m_tileset != null)
            {
                int animListIndex = AnimationIndex;
                var anims = m_tileset.tileAnimationFrames;

                GMTileAnimation anim = (animListIndex >= 0 && animListIndex < anims.Count) ? anims[animListIndex] : null;

                if(anim != null)
                {
                    int newframe = 0;
                    int count = anim.frames.Count;
                    
                    //NOTE: Certain default values (speed=0) need normalising!!
                    float speed = m_tileset.tileAnimationSpeed;
                    // A speed of 0 is taken as 1000 frames per second.
                    if(speed == 0) speed = 1000.0f;

                    // Seconds per frame, e.g. speed 10 gives 0.1 s; 2.35 s elapsed is then frame
                    // 23, and with 4 frames 23 % 4 = 3.
                    double frame_time = 1.0f / speed;

                    // An animation with no frames makes count 0, so it stays on frame 0.
                    if(count > 0) newframe = (int)(Animations.PlayAnimation_ElapsedTime.TotalSeconds / frame_time) % count;

                    // Render is requested only when the frame actually changes, which keeps
                    // per-tick redraws down.
                    if(m_frameindex != newframe)
                    {
                        m_frameindex = newframe;
                        RequireRender = true;
                    }
                }
            }
        }


        protected void PlayAnimation_RenderFrame(TimeSpan _delta, rect _renderArea)
        {
            if(m_tileset != null)
            {
                int tileWidth = m_tileset.tileWidth;
                int tileHeight = m_tileset.tileHeight;

                //NOTE: We'll display each tile 'scaled' versions based on the overall zoom level
                float scale = Animations.CalculateTileDisplayScale();
                
                float displayWidth = (float)(tileWidth * scale);
                float displayHeight = (float)(tileHeight * scale);

                // Centres the tile in the area, e.g. width 100 and tile 48 gives x + floor(26);
                // flooring keeps the tile on whole pixels.
                float displayX = (float)Math.Floor((_renderArea.w - displayWidth) * 0.5f) + _renderArea.x;
                float displayY = (float)Math.Floor((_renderArea.h - displayHeight) * 0.5f) + _renderArea.y;

                rect rRenderTile = new rect(displayX, displayY, displayWidth, displayHeight, true);


                var anims = m_tileset.tileAnimationFrames;
                int animListIndex = AnimationIndex;
                // Stays 0 when the animation or frame index is out of range, which sends rendering
                // to the invalid-tile branch.
                uint tile_index = 0;
                
                if(animListIndex >= 0 && animListIndex < anims.Count)
                {
                    List<uint> frames = anims[animListIndex].frames;
                    if(m_frameindex >= 0 && m_frameindex < frames.Count) tile_index = frames[m_frameindex];
                }


                //If we're previewing the generated tile map then render from there
                if(m_generatedtexture != null && tile_index > 0 && tile_index < m_tileset.tile_count)
                {
                    // Reached only with a generated texture and a tile index from 1 to tile_count
                    // - 1; index 0 and larger indices are drawn as invalid.
                    int horzBorder = m_tileset.out_tilehborder;
                    int vertBorder = m_tileset.out_tilevborder;

                    int horzTile = tileWidth + horzBorder*2;
                    int vertTile = tileHeight + vertBorder*2;

                    int tileColumns = TotalGeneratedTileColumns;

                    // Row-major lookup, e.g. tile 37 with 16 columns is column 5, row 2.
                    int tileCol = (int)tile_index % tileColumns;
                    int tileRow = (int)tile_index / tileColumns;

                    // The source rectangle skips the border padding around each tile cell, e.g.
                    // column 5 with tileWidth 30 and border 1 starts at x = 1 + 5 * 32 = 161.
                    rect rSourceTile = new rect(horzBorder + tileCol * horzTile, vertBorder + tileRow * vertTile, tileWidth, tileHeight, true);

                    // The background is drawn first so the tile is composited over it.
                    if(m_backgroundtexture != null) Scene.DrawTexturedQuadRegion(m_backgroundtexture, rRenderTile, new rect(0, 0, rRenderTile.w, rRenderTile.h, false));
                    Scene.DrawTexturedQuadRegion(m_generatedtexture, rRenderTile, rSourceTile);
                }
                else
                {
                    //We need to show the user that this is an 'invalid' tile index
                    if(InvalidTileBackground.Frame.Valid && InvalidTileBackground.ContentColour != null && InvalidTileBackground.ContentColour.Value != 0)
                    {
                        // Drawn only when the style's frame is valid and its content colour is set
                        // and non-zero.
                        InvalidTileBackground.Frame.RenderFrame(rRenderTile.x, rRenderTile.y, rRenderTile.w, rRenderTile.h, InvalidTileBackground.ContentColour, DPIPixelToScreenConversion, null, null);
                    }

                    // Index 0 gets only the background; other invalid indices also get the whole
                    // invalid texture stretched over the tile.
                    if(tile_index > 0 && m_invalidtexture != null)
                    {
                        rect rSourceTile = new rect(0, 0, m_invalidtexture.width, m_invalidtexture.height, false);
                        Scene.DrawTexturedQuadRegion(m_invalidtexture, rRenderTile, rSourceTile);
                    }
                }
            }
        }

        public void Load(XmlElement _node)
        {
            // Layout loading, adding and saving are all handed to the generic LayoutManager
            // helpers.
            LayoutManager.BasicLoad<TileSetEditor_PlayAnimationFrame>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout(this, _node, _instance, true);
        }
        
        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
