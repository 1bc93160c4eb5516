using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Plugins.Attributes;
using Console = SolbeTec.Output.Console;
using Point = SolbeTec.Core.Utils.point;
using Colour = SolbeTec.Core.Utils.Colour;

using tK = Core.CoreOS.Input.Key;
using SolbeTec.Misc;
using SolbeTec.Geom;
using SolbeTec.Output;
using static SolbeTec.Resources.RoomEffectsManager;
using Core.CoreOS.Graphics;


//------------------------------------------------------------------------------

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    [FrameBasedInputDefault("ALT", RoomEditor_Room.PaintWithResource, "Room Editor", "")]
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        #region Room Effects

        /// <summary>
        /// Shader uniform names written on every filter pass. The surface-dimensions name receives
        /// the destination render target's width and height, and the time name receives
        /// m_effectTime. Room_EffectProcess also looks for the time name to decide whether effects
        /// must be redrawn every frame.
        /// </summary>
        private const string kSurfaceDimParam = "gm_pSurfaceDimensions";
        private const string kTimeParam = "gm_pTime";

        // Current RT index
        private int m_activeRT = 0;
        /// <summary>
        /// m_activeRT only ever holds 0 or 1 because ApplyEffectLayer toggles it with XOR, so this
        /// picks which of the two ping-pong targets is the current drawing destination.
        /// </summary>
        TextureRef ActiveRT => m_roomRTs[m_activeRT];

        // The room container, this handles calling the functions to apply effects.
        GUIBase m_drawContainer;


        // Other stuff to track
        private float m_effectTime = 0f;
        private bool m_bActiveFilters = false;
        private bool m_bTickEffects = false;

        // If you want to force a frame render,
        // outside of dirty renders and effect rendering.
        public int m_forceRender = 0;

        // Pan offset.
        private float m_panX;
        /// <summary>
        /// Both pan values are computed in RoomDraw_PreRender. ApplyEffectLayer reuses them to push
        /// the same transform again after it swaps render targets.
        /// </summary>
        private float m_panY;



        /// <summary>
        /// Redirects room drawing through a render target. The InternalContainer pre-render hook
        /// pushes the target, the room's layers then draw into it (filter layers flip it through
        /// ApplyEffectLayer), and the post-render hook pops it. The draw container's render hook
        /// draws the final target back to the screen.
        /// </summary>
        void InitRoomEffects()
        {
            GUIBase room_draw_container = new GUIBase("room_draw_container");
            m_drawContainer = room_draw_container;
            // The container only displays the composited texture, so it takes no mouse input of
            // its own.
            room_draw_container.HandleMouseEvents = false;


            ////////////////////////////////////////
            ////////////////////////////////////////
            ////  THIS IS THE GENERAL SETUP.

            // Ensure that it's behind regular room gadgets (so resizers are interactable)
            room_draw_container.OnRender += DrawContainer_Render;
            AddGadget(room_draw_container, 0);

            InternalContainer.OnPreRender += RoomDraw_PreRender;
            InternalContainer.OnPostRender += RoomDraw_PostRender;
        }

        /// <summary>
        /// Releases both ping-pong targets. The null-conditional calls skip slots that were never
        /// allocated, which is the case when RoomDraw_PreRender never ran with effects on.
        /// </summary>
        void DisposeRoomEffects()
        {
            m_roomRTs[0]?.Dispose();
            m_roomRTs[1]?.Dispose();
        }

        /// <summary>
        /// Every effect hook returns at once unless all three conditions hold. When it is false,
        /// the room draws straight to the screen and the tab panel's own render target is turned
        /// back on.
        /// </summary>
        private bool UseEffectRender
        {
            get
            {

                return (ActiveFilters && PreviewFilters && RoomEffectsManager.FeatureEnabled);
            }
        }
        bool ActiveFilters
        {
            get
            {
                return m_bActiveFilters;
            }

            set
            {
                // The setter acts only on a real change, so assigning the same value on each
                // rescan neither requests a render nor logs.
                if (value != m_bActiveFilters)
                {
                    m_bActiveFilters = value;
                    RequireRender = true;
                    System.Console.WriteLine("ActiveEffects=>{0}", m_bActiveFilters);
                }

            }
        }
        /// <summary>
        /// Unlike ActiveFilters, changing this does not request a render. Room_EffectProcess
        /// requests one each frame while it is true.
        /// </summary>
        bool TickEffects
        {
            get
            {

                return m_bTickEffects;
            }

            set
            {
                if (value != m_bTickEffects)
                {
                    m_bTickEffects = value;
                    System.Console.WriteLine("TickEffects=>{0}", m_bTickEffects);
                }

            }
        }


        /// <summary>
        /// Runs once per frame in four steps: count down forced renders, rescan effect layers when
        /// flagged, switch the tab panel's render-target mode, and advance the shader time. For
        /// example, m_forceRender = 3 forces renders on the next three frames.
        /// </summary>
        void Room_EffectProcess(TimeSpan _delta)
        {
            if (m_forceRender > 0)
            {
                m_forceRender--;
                RequireRender = true;
            }

            // Check if there is a need for the Gadget to maintain a render target and process effects.
            if (CheckEffectLayers)
            {
                // The flag is cleared before the scan, so a single request triggers exactly one
                // rescan.
                CheckEffectLayers = false;

                // Check for filtered effect layers which are on.
                bool bActiveFilters = false;
                // This LINQ query is deferred, so the second loop below enumerates it again
                // against the current layers. Hidden effect layers never count.
                var allActiveEffectLayers = BoundRoom.AllLayers()
                    .Where(_layer => _layer is GMREffectLayer && _layer.visible);
                foreach (GMRLayer pbLayer in allActiveEffectLayers)
                {
                    GMREffectLayer layer = (GMREffectLayer)pbLayer;
                    EffectDef effectDef = GetEffectDef(layer.effectType);
                    // A null definition, meaning an unknown effect type, is skipped, and so is any
                    // non-filter effect. Only one visible filter layer is needed to switch effect
                    // rendering on.
                    if (effectDef != null && effectDef.EffectType == eEffectType.Filter)
                    {
                        bActiveFilters = true;
                        break;
                    }
                }

                // Check for shader time parameter.
                ActiveFilters = bActiveFilters;
                bool bTickEffects = false;

                // Time ticking is only considered when filters are active, so TickEffects is false
                // whenever ActiveFilters is false.
                if (ActiveFilters)
                {
                    foreach (GMRLayer pbLayer in allActiveEffectLayers)
                    {
                        GMREffectLayer layer = (GMREffectLayer)pbLayer;
                        // This loop does not repeat the filter-type check. Any visible effect
                        // layer whose shader declares the time parameter turns ticking on.
                        Shader shader = ShaderManager.Get(layer.effectType);

                        if (shader != null && shader.HasParameter(kTimeParam))
                        {
                            bTickEffects = true;
                            break;
                        }
                    }
                }

                TickEffects = bTickEffects;

            }


            // With no owner module or tab, the panel update and the inactive-tab early return are
            // both skipped, and control goes straight to time ticking.
            var tab = (OwnerModule?.RoomTab);

            //Mark layout dirty if we need to change rendertarget.
            if (tab != null)
            {
                // The tab panel's render target and the room's effect targets are used in turn.
                // The panel is marked for a render only when the mode actually flips.
                bool bRenderDirect = !UseEffectRender;
                if (tab.TabPanel.UseRenderTarget != bRenderDirect)
                {
                    tab.TabPanel.UseRenderTarget = bRenderDirect;
                    tab.TabPanel.RequireRender = true;
                }

                // WARNING: This is a possibly bad thing to be doing, but since I've let the forced render flag mark the contents dirty,
                // if other special rendertarget uses are done, they'll cause the room dirty bit to get cleared,
                // if the room is not the active room tab. Only on clean gadgets.
                // This gets around that, by preventing the forced render from being cleared unless absolutely necessary.
                if (tab.TabControlGadget.ActiveTab != tab)
                {
                    // This early return also skips the time advance below, so effect time pauses
                    // while this room's tab is not the active one.
                    return;
                }

            }


            if (TickEffects)
            {
                // Adds the real frame time in seconds, so a 16 ms frame adds about 0.016.
                m_effectTime += (float)_delta.TotalSeconds;
                if (m_effectTime >= m_effectTimeMax)
                {
                    m_effectTime -= m_effectTime;
                }
                // Animated shaders need a new frame every tick even when nothing in the room
                // changed.
                RequireRender = true;
            }
        }

        /// <summary>
        /// Straight alpha-over blending for colour and alpha. It is restored after the target is
        /// popped, after compositing, and inside ApplyEffectLayer's restore path.
        /// </summary>
        void SetDefaultBlend()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlendSource.SRCALPHA);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlendSource.SRCALPHA);

            States.Set(eRenderState.DestColourBlend, (uint)eBlendDest.INVSRCALPHA);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlendDest.INVSRCALPHA);
        }

        /// <summary>
        /// Alpha-over blending used while room layers draw into the effect render target.
        /// </summary>
        void SetRTBlend()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlendSource.SRCALPHA);
            States.Set(eRenderState.DestColourBlend, (uint)eBlendDest.INVSRCALPHA);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlendSource.SRCALPHA);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlendDest.INVSRCALPHA);
        }

        /// <summary>
        /// Only runs when effect rendering is on. It works out the on-screen part of the room,
        /// grows the ping-pong targets if needed, pushes the active target, fills the background
        /// and applies the pan and zoom transform.
        /// </summary>
        void RoomDraw_PreRender(TimeSpan _delta, rect _contentRect)
        {
            if (!UseEffectRender)
            {
                return;
            }

            TextureRef rt = m_roomRTs[0];

            // Untranslate the content rect of the room purely for calculating the
            // dimensions to draw.
            float clipScale = m_layout.ClipScale;
            // The stencil region is in unscaled room space. Subtracting the clip offset and
            // multiplying by the zoom gives content-relative screen pixels. For example,
            // ClipOffsetX 100, left 0 and scale 2 give x = -200, so the room starts 200 px left of
            // the view.
            rect RoomDimsRaw = InternalContainer.CollectRenderableRegion(eGUIArea.GUIAREA_STENCIL);
            rect RoomDims = new rect(
                     (-m_layout.ClipOffsetX + RoomDimsRaw.left) * clipScale,
                     (-m_layout.ClipOffsetY + RoomDimsRaw.top) * clipScale,
                     RoomDimsRaw.w * clipScale,
                     RoomDimsRaw.h * clipScale,
                     isSetRect: true);

            // Calculate pan offsets.
            m_panX = Math.Min(-m_layout.ClipOffsetX, -RoomDimsRaw.left);
            // Takes the more negative of the clip offset and region origin. For example,
            // ClipOffsetX 100 with left 0 gives min(-100, 0) = -100.
            m_panY = Math.Min(-m_layout.ClipOffsetY, -RoomDimsRaw.top);


            // The unclamped right and bottom edges are saved first so the far edges are clamped
            // from their original values and not from the already clamped origin.
            rect crop_rect = new rect(RoomDims);
            float roomDimX1 = crop_rect.right;
            float roomDimY1 = crop_rect.bottom;

            // Ensure that the RoomDims only ever render an area visible on screen, so we don't need to worry about
            // having a RT of absolute minimum RoomDims == texture resolution.
            crop_rect.x = MathHelper.Clamp(crop_rect.x, 0, RelativeContentRect.w);
            // Limits the rectangle to the visible content. For example, with an 800-wide view and
            // a room at x = -200 that is 1600 wide, x becomes 0, right becomes 800 and the width
            // becomes 800.
            crop_rect.y = MathHelper.Clamp(crop_rect.y, 0, RelativeContentRect.h);
            crop_rect.right = MathHelper.Clamp(roomDimX1, 0, RelativeContentRect.w);
            crop_rect.bottom = MathHelper.Clamp(roomDimY1, 0, RelativeContentRect.h);


            // Shader does not dynamically get a width, so let's round to make it available. Otherwise, artifacts appear where they don't need to.
            // Rounding up should make the effect more consistent, as it means the flooring of width will always be used.
            int width = (int)(Math.Ceiling(crop_rect.w));
            // Rounds up so a fractional size never shrinks the sample area. For example, 599.5
            // becomes 600.
            int height = (int)(Math.Ceiling(crop_rect.h));

            // Setup RT for every BIG CHANGE in dimensions.
            m_roomRenderRect = crop_rect;
            // The targets only grow. They are rebuilt when missing or too small for the visible
            // area, never when it shrinks, and both are rebuilt together so the pair always
            // matches in size. m_activeRT is not reset here.
            if (rt == null || rt.width < width || rt.height < height)
            {
                // Dispose Old RTs + Create new ones
                for (int i = 0; i < 2; i++)
                {
                    m_roomRTs[i]?.Dispose();

                    // Each dimension is passed through GetNextPow2, so small size changes within
                    // the same bracket reuse the existing targets.
                    var imgRef = new ImageRef(GetNextPow2(width), GetNextPow2(height), false);
                    m_roomRTs[i] = TextureManager.CreateRenderTarget(imgRef, RendererTextureFlags.Pointfilter, false);
                }
            }

            // Push render target
            Scene.PushRenderTarget(ActiveRT, true);

            // background colour for RT
            if (BGColour != null)
            {
                // ONE/ZERO blending overwrites the destination, alpha included, so the quad
                // replaces whatever the target held and covers the whole texture, not just the
                // cropped region.
                States.Set(eRenderState.SrcColourBlend, (uint)eBlendSource.ONE);
                States.Set(eRenderState.SrcAlphaBlend, (uint)eBlendSource.ONE);

                States.Set(eRenderState.DestColourBlend, (uint)eBlendDest.ZERO);
                States.Set(eRenderState.DestAlphaBlend, (uint)eBlendDest.ZERO);

                Scene.DrawQuad(0, 0, ActiveRT.width, ActiveRT.height, BGColour);
            }

            // The transform is pushed after the background so the background quad is drawn in raw
            // target pixels, while room layers get pan and zoom.
            ApplyPanMatrix(m_panX, m_panY);
            // Apply blend for this RT
            SetRTBlend();
        }

        /// <summary>
        /// Builds one matrix with a translation to the clip-rect origin and a diagonal overwritten
        /// with the zoom. The pan translation is multiplied in front of it, so the pan is scaled by
        /// the zoom before the origin is added.
        /// </summary>
        void ApplyPanMatrix(float _cx, float _cy)
        {
            float ofsX = RelativeClipRect.x;
            float ofsY = RelativeClipRect.y;
            float scale = (m_layout.ClipScale);

            // Apply Zoom + Pan to this RT
            Matrix4 roomDrawMatrix = Matrix4.CreateTranslation(ofsX, ofsY, 0);
            // Overwriting the diagonal after CreateTranslation keeps the translation row intact
            // while setting a uniform zoom.
            roomDrawMatrix.Row0.X = scale;
            roomDrawMatrix.Row1.Y = scale;
            roomDrawMatrix.Row2.Z = scale;

            // Pan
            roomDrawMatrix = Matrix4.Mult(Matrix4.CreateTranslation(_cx, _cy, 0), roomDrawMatrix);

            // Only floor the translation
            roomDrawMatrix.Row3.X = (float)Math.Floor(roomDrawMatrix.Row3.X);
            // Flooring only the final translation snaps the room to whole pixels, for example
            // -190.5 becomes -191, while the zoom factor keeps its fractional value.
            roomDrawMatrix.Row3.Y = (float)Math.Floor(roomDrawMatrix.Row3.Y);

            Scene.PushMatrix(roomDrawMatrix);
        }

        /// <summary>
        /// Ends redirection: later drawing goes back to the parent target, and the default blend is
        /// restored for other gadgets.
        /// </summary>
        void RoomDraw_PostRender(TimeSpan _delta, rect _contentRect)
        {
            if (!UseEffectRender)
            {
                return;
            }

            // Pop Render TArget
            Scene.PopRenderTarget();
            SetDefaultBlend();
        }

        /// <summary>
        /// Copies the visible part of the active target onto the screen. It returns when effects
        /// are off or no target exists yet, which is the case before the first RoomDraw_PreRender
        /// with effects on.
        /// </summary>
        void DrawContainer_Render(TimeSpan _delta, rect _contentRect)
        {
            if (!UseEffectRender)
            {
                return;
            }

            if (ActiveRT == null)
            {
                return;
            }
            // Vertices queued under the previous blend state are drawn before the state changes,
            // so they keep their own blending.
            VertexManager.Flush();
            // ONE/ZERO copies the filtered texels, alpha included, without blending them again
            // over what lies underneath.
            States.Set(eRenderState.SrcColourBlend, (uint)eBlendSource.ONE);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlendSource.ONE);
            States.Set(eRenderState.DestColourBlend, (uint)eBlendDest.ZERO);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlendDest.ZERO);

            float renderX = Math.Max(m_roomRenderRect.x, 0);
            float renderY = Math.Max(m_roomRenderRect.y, 0);

            // The screen origin is floored to whole pixels, so x 12.7 becomes 12, matching the
            // floored translation from ApplyPanMatrix.
            float renderX2 = (float)Math.Floor(renderX);
            renderY = (float)Math.Floor(renderY);

            // The size is capped at the texture size so the source region never reaches past the
            // target's edge.
            float renderW = Math.Min(m_roomRenderRect.w, ActiveRT.width);
            float renderH = Math.Min(m_roomRenderRect.h, ActiveRT.height);


            // Normalize area we want thats on-screen + dynamically sized to the "Room Area" occupied.
            rect renderRect = new rect(renderX2, renderY, renderW, renderH, isSetRect: true);
            // The source region starts at 0,0 because the cropped room area begins at the target's
            // origin, and it is measured in pixels with the same size as the screen rectangle.
            rect uvRect = new rect(0, 0, renderW, renderH, isSetRect: true);

            // Draw the new render texture back to the screen
            Scene.DrawTexturedQuadRegion(ActiveRT, renderRect, uvRect);
            VertexManager.Flush();

            SetDefaultBlend();
        }

        /// <summary>
        /// Runs one filter pass: it reads the active target through the layer's shader into the
        /// other target, then leaves that target pushed for the room's remaining layers. Every
        /// early return sits above the PopRenderTarget call, so a skipped layer leaves the target
        /// stack untouched.
        /// </summary>
        internal void ApplyEffectLayer(GMREffectLayer _effectLayer, TextureRef _effectTex, bool _texFirstLoad)
        {
            // Check object has an associated effect.
            if (!UseEffectRender)
            {
                return;
            }

            // Ensure it's a filter effect.
            var effectDef = GetEffectDef(_effectLayer.effectType);
            if (effectDef == null || effectDef.EffectType != eEffectType.Filter)
            {
                return;
            }

            var shader = ShaderManager.Get(_effectLayer.effectType);

            // Invalid shader.
            if (shader == null)
            {
                return;
            }

            // Texture is not valid yet.
            if (_effectTex != null && !_effectTex.IsLoaded)
            {
                return;
            }

            // FLIP FLOP

            // Restore parent render target
            // (Pop-then-Push ensures the Parent RT pops off the stack and becomes a valid Render Target for setup.)
            Scene.PopRenderTarget();

            // Prepare source texture
            TextureRef oldRTInput = ActiveRT;
            // XOR toggles 0 and 1, so the target just drawn becomes the source and the other
            // becomes the destination. With two filter layers, the result ends up back in index 0.
            m_activeRT ^= 1;

            // Prepare destination pane
            Scene.PushRenderTarget(ActiveRT, true);



            TextureRef effectGMTex = null;

            // The shader must be current before any uniform is set on it.
            ShaderManager.SetCurrentShader(shader);
            // Apply GLOBAL named shader parameters.

            shader.SetFloats(kSurfaceDimParam, new float[] { ActiveRT.width, ActiveRT.height });
            shader.SetFloats(kTimeParam, new float[] { m_effectTime });


            // Pre-combine float arrays for same-named properties.
            // This allows us to bulk-fill arrays if needs be in the future.
            Dictionary<string, List<GMEffectProp>> combinedProps = new Dictionary<string, List<GMEffectProp>>();

            // Groups properties by name in their original order. For example, two entries named X
            // with values "1.5" and "2" become the array [1.5, 2].
            foreach (var prop in _effectLayer.properties)
            {
                List<GMEffectProp> iterList;
                if (!combinedProps.TryGetValue(prop.name, out iterList))
                    combinedProps[prop.name] = iterList = new List<GMEffectProp>();

                iterList.Add(prop);
            }

            // Copy of current texture filtering+params for later restoring
            RendererTextureFlags curFilter = RendererTextureFlags.Linear;
            // These sampler defaults apply when the layer has no texture property or its
            // definition has no matching parameter.
            RendererTextureMode curWrapMode = RendererTextureMode.Repeat;



            // Iterate each Property
            foreach (KeyValuePair<string, List<GMEffectProp>> kvProp in combinedProps)
            {
                try
                {
                    string propName = kvProp.Key;
                    List<GMEffectProp> propValues = kvProp.Value;
                    // The type is taken from the first entry only, and the Colour case uses only
                    // the first value.
                    eEffectPropType type = propValues[0].type;

                    switch (type)
                    {
                        case eEffectPropType.Colour:
                            Colour c = new Colour(propValues[0].value);
                            shader.SetColour(propName, c);
                            break;
                        case eEffectPropType.Integral:
                            float[] floats = new float[propValues.Count];
                            for (int i = 0; i < propValues.Count; i++)
                            {
                                // Invariant culture with thousands separators allowed, so
                                // "1,000.5" parses to 1000.5. A value that fails to parse leaves 0
                                // in its slot.
                                float.TryParse(propValues[i].value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out floats[i]);
                            }
                            shader.SetFloats(propName, floats);
                            break;
                        case eEffectPropType.Texture:
                            {
                                // Every texture property uses the single texture passed in,
                                // whatever the property value is. With several texture properties,
                                // the last one's sampler settings win.
                                effectGMTex = _effectTex;

                                if (effectGMTex != null)
                                {
                                    // A property named T also gets a uniform named T plus
                                    // "Dimensions", holding the texture's width and height in
                                    // pixels.
                                    string dimName = $"{propName}Dimensions"; // 'texName'Dimensions
                                    float[] dimensions = new float[] { effectGMTex.width, effectGMTex.height };
                                    shader.SetFloats(dimName, dimensions);


                                    GMEffectParam param = effectDef.GetParam(propName);
                                    if (param != null)
                                    {
                                        curFilter = (param.samplerFilter) ? RendererTextureFlags.Linear : RendererTextureFlags.Pointfilter;
                                        curWrapMode = (param.samplerRepeat) ? RendererTextureMode.Repeat : RendererTextureMode.Clamp;
                                    }
                                }
                            }
                            break;
                        default:
                            // Inside the foreach, continue skips to the next property, so unknown
                            // property types are ignored.
                            continue;
                    }
                }
                catch (Exception e)
                {
                    // A failing property is logged and the loop moves on, so one bad value does
                    // not stop the pass from drawing and restoring state.
                    System.Console.WriteLine($"Error setting shader param: {e.Message}");
                }
            }

            // ONE/ZERO makes the shader output replace the destination completely instead of
            // blending with leftovers from the previous pass.
            States.Set(eRenderState.SrcColourBlend, (uint)eBlendSource.ONE);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlendSource.ONE);
            States.Set(eRenderState.DestColourBlend, (uint)eBlendDest.ZERO);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlendDest.ZERO);

            // These values only serve as the saved sampler state for the restore below, and they
            // are overwritten from the texture before it is changed.
            RendererTextureFlags gmsTexFilter = (RendererTextureFlags)(RendererTextureFlags.Pointfilter | RendererTextureFlags.Loaded);
            RendererTextureMode gmsTexWrap = RendererTextureMode.Repeat;

            var gmsTexture = effectGMTex?.GetActualTexture();
            if (effectGMTex != null && gmsTexture != null)
            {
                gmsTexFilter = gmsTexture.Filter;
                gmsTexWrap = gmsTexture.Mode;

                gmsTexture.Filter = curFilter;
                gmsTexture.Mode = curWrapMode;

                // The source and destination regions match because both ping-pong targets share
                // the same size.
                rect renderRect = new rect(0, 0, oldRTInput.width, oldRTInput.height, false);

                // USE PRIMBUILDER AND DRAW TRIS, AND USE SAME FORMAT.
                PrimitiveBuilder pb = new PrimitiveBuilder(ePrimType.TriList, oldRTInput, effectGMTex, VertexFormat.Standard2D, 6, "ApplyEffectLayer");

                // The builder is ended with the queued quad; the later flush is also what lets the
                // sampler settings be restored afterwards.
                Scene.DrawTexturedQuadRegion(oldRTInput, renderRect, renderRect, Colour.White, pb);
                pb.End(true);

                // Additional bizarro hack to immediately force the load of a "master image" used by a PBWTxrVector
                if (_texFirstLoad)
                {
                    ShaderManager.SetCurrentShader(null);
                    Scene.DrawTexturedQuad(oldRTInput, new point(0,0), null, false);
                }
            }
            else
            {
                // Without an effect texture, the old target is drawn with the shader still
                // current, so the filter is applied through the ordinary textured quad.
                Scene.DrawTexturedQuad(oldRTInput, new point(0, 0), null, false);
            }


            // Sampler state is restored only after the flush so the queued draw still samples with
            // the layer's filter and wrap settings.
            VertexManager.Flush();
            if (gmsTexture != null)
            {
                gmsTexture.Filter = gmsTexFilter;
                gmsTexture.Mode = gmsTexWrap;
            }

            ShaderManager.SetCurrentShader(null);

            SetRTBlend();
            // The new destination target needs the same transform as in RoomDraw_PreRender before
            // the following room layers draw into it.
            ApplyPanMatrix(m_panX, m_panY);
        }


        #endregion

        /// <summary>
        /// Action name used by the class attribute to bind its default ALT input.
        /// </summary>
        private const string PaintWithResource = "PaintWithResource";

        protected bool m_mouseOver = false;
        private Point m_multiselectstart;
        private Point m_multiselectend;
        private List<ResourceBase> m_multiselect_initialSelections;

        private Point m_mouseDownPos;
        private Point m_snappedMouseDownPos;
        private Point m_dragAnchor;
        private Point m_dragstartoffset;

        // We need to ensure we're using the same data for an entire dragging interaction, so it doesn't switch depending on the current room.
        // I don't want to store the GMRoom data since it can get replaced after loading StudioDefaults.
        // If this ends up being a thing that happens a lot, I could store it as a weak reference.
        private object m_currentUndoDomain;

        private eRoomMouseAction m_mouseAction;
        private eRoomMouseAction m_displayedMouseAction;
        private IRoomLayerContents m_paintingLayer;
        private bool m_painting;
        private ToggleButton m_selectanylayer;
        private bool m_selectAnyTriggeredByKey; //If select any was triggered by the key itself
        private bool m_selectAnyHeldByCtrl;

        private IList<MouseInteractionItem> m_interactionItems;
        private GUIAlignmentInput m_resizeThickness;
        private GUIAlignmentInput m_rotateThickness;
        private int m_minMouseDrag;
        private int m_scaleCursorDir;

        [CSSFlags(eCSSFlags.Optional)]
        public GUIStyle RotateOrigin { get; private set; }

        [CSS("rotate_origin_style", "Style applied to to the rotate origin icon", eCSSMode.Overwrite)]
        public string RotateOrigin_StyleName
        {
            get => RotateOrigin.StyleName;
            set => RotateOrigin.StyleName = value;
        }
        /// <summary>
        /// The setter passes the value to all three interaction helpers so they share one drag
        /// threshold. It dereferences them, so it must not run before they exist.
        /// </summary>
        [CSS("min_mouse_drag", "The minimum mouse movement required to trigger dragging the selected items")]
        public int MinMouseDrag
        {
            get => m_minMouseDrag;
            set
            {
                m_minMouseDrag = value;
                m_scaleHelper.MinMouseDrag = value;
                m_translateHelper.MinMouseDrag = value;
                m_rotateHelper.MinMouseDrag = value;
            }
        }

        /// <summary>
        /// Mirrors the value into the scale, translate and rotate helpers so their hit tests use
        /// the same border thickness.
        /// </summary>
        [CSS("resize_thickness", "The thickness of the resize selection area border")]
        public GUIAlignmentInput ResizeThickness
        {
            get => m_resizeThickness;
            set
            {
                m_resizeThickness = value;
                m_scaleHelper.ResizeThickness = value;
                m_translateHelper.ResizeThickness = value;
                m_rotateHelper.ResizeThickness = value;
            }
        }

        /// <summary>
        /// Forwarded to the same three helpers so rotate handles are detected the same way in each
        /// interaction mode.
        /// </summary>
        [CSS("rotate_thickness", "The thickness of the rotate selection area border")]
        public GUIAlignmentInput RotateThickness
        {
            get => m_rotateThickness;
            set
            {
                m_rotateThickness = value;
                m_scaleHelper.RotateThickness = value;
                m_translateHelper.RotateThickness = value;
                m_rotateHelper.RotateThickness = value;
            }
        }

        [CSS("move_cursor", "The cursor to use for moving room items")]
        public string MoveCursor { get; set; }

        [CSS("scale_cursor", "The cursor to use for scaling room items")]
        public string ScaleCursor { get; set; }

        [CSS("rotate_cursor", "The cursor to use for rotating room items")]
        public string RotateCursor { get; set; }

        [CSS("mouse_status_colour_in", "The mouse position status bar label colour when within room bounds")]
        public Colour MousePosLabelColourInBounds { get; set; }

        [CSS("mouse_status_colour_out", "The mouse position status bar label colour when outwith room bounds")]
        public Colour MousePosLabelColourOutBounds { get; set; }

        AnimationHelper m_centreAnim;
        Window m_centreWindow;

        Label m_mousePosStatus, m_layerStatus;
        ToggleButton m_showview;

        public WeakEvent<KeyDownCallback> OnRoomKeyDown;

        /// <summary>
        /// False when the toggle button was never created.
        /// </summary>
        public bool AllowAnyLayerSelect
        {
            get { return m_selectanylayer != null && m_selectanylayer.Pressed; }
        }

        public ResourceList<GMRLayer> SelectedLayers;

        SmartGuideManager m_smartGuide;

        rect m_absContentArea;

        /// <summary>
        /// Keeps only selected items whose tag is a GMRItem that can be edited, so the result may
        /// be shorter than the selection. The output list is filled in step, so index i refers to
        /// the same item in both lists.
        /// </summary>
        private static IList<MouseInteractionItem> SelectionToInteractionItems(IList<RoomEditor_SelectedItem> _selection, out List<GMRItem> _ritems)
        {
            var items = new List<MouseInteractionItem>(_selection.Count);
            _ritems = new List<GMRItem>();

            foreach (var si in _selection)
            {
                var item = si.Tag as GMRItem;
                if (item != null && item.CanEdit())
                {
                    var ris = si.GetRoomItemInfo();
                    items.Add(new RoomMouseInteractionItem(si, ris));
                    _ritems.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// Pairs entries by position, so _controllers must have at least as many entries as
        /// _selection. A shorter list throws on indexing.
        /// </summary>
        private static IList<MouseInteractionItem> MoveInfoToInteractionItems(IList<RoomEditor_SelectedItem> _selection, IList<GMRItem> _controllers)
        {
            var items = new List<MouseInteractionItem>(_selection.Count);
            for (int i = 0; i < _selection.Count; ++i)
            {
                items.Add(new RoomMouseInteractionItem(_selection[i], _controllers[i]));
            }

            return items;
        }

        /// <summary>
        /// Holding the any-layer key presses the toggle and records that the key pressed it. On
        /// release, the toggle is released only if the key pressed it, or if Ctrl held it and Ctrl
        /// is now up, so a toggle pressed by hand stays pressed.
        /// </summary>
        void Room_PostInput()
        {
            if (m_selectanylayer != null)
            {
                if (KeyboardManager.IsKeyDown(AnyLayerSelectKey))
                {
                    if (!m_selectanylayer.Pressed)
                    {
                        m_selectanylayer.Pressed = true;
                        m_selectAnyTriggeredByKey = true;
                    }
                }
                else if (m_selectAnyTriggeredByKey || (m_selectAnyHeldByCtrl && !LaptopCompatibility.IsKeyDown(SolbeTec.eModifierKey.Control)))
                {
                    m_selectAnyTriggeredByKey = false;
                    m_selectAnyHeldByCtrl = false;
                    m_selectanylayer.Pressed = false;
                }
            }
        }

        /// <summary>
        /// Only drags carrying an IdReference tag are considered. Over another window it returns
        /// null to refuse the drop, otherwise the selected layer's editable contents, or the room
        /// itself when there are none.
        /// </summary>
        GUIBase Room_PreviewDropTarget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            if (_gadgets.Any(_gadget => _gadget.Tag is IdReference))
            {
                //If we're over another window, say we don't want it
                GUIBase overWindow = WindowInterface.FindMouseOverGadget(Gadgets);
                if (overWindow != null && overWindow.GetParentWindow() != null)
                {
                    return null;
                }
                return GetSelectedLayerEditableContents() ?? this;

            }

            return null;
        }

        /// <summary>
        /// With zero or several selected layers, it offers to create a new layer. With exactly one
        /// layer, it explains the refusal, with a separate message when that layer is frozen or
        /// hidden.
        /// </summary>
        void Room_InvalidGadgetDropped(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            if (_gadgets.Any(_gadget => _gadget.Tag is IdReference))
            {
                //This seems to work well enough to determine if we want to show the "are you sure you want to create a new layer for this resource?" dialog
                if (SelectedLayers == null || SelectedLayers.Count != 1)
                {
                    OwnerModule.ActionConfirmDialog = RoomEditorModule.CreateConfirmNewLayerDialog(_gadgets, this, _mousex, _mousey);
                }
                else
                {
                    string title = null;
                    string message = null;
                    string[] messageValues = null;
                    var layer = SelectedLayers[0];

                    if (layer.hierarchyFrozen || !layer.visible)
                    {
                        //Invisible or frozen
                        title = "RoomEditor_InvalidDragLayerFrozenOrInvisible";
                        message = "cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer";
                        // The layer name is passed as the value for the message text.
                        messageValues = new string[] { layer.name };
                    }
                    else
                    {
                        //General message
                        title = "RoomEditor_InvalidDragGadget";
                        message = "cloud.Room Editor.Confirm Dialogs.invalidDragResources";
                    }

                    OwnerModule.ActionConfirmDialog = ConfirmDialog.ShowDialog(
                        "MessageDialogCheckbox",
                        null,
                        title,
                        "Dialog_Confirm",
                        message,
                        true,
                        WindowInterface.FindContainingDesktop(this),
                        messageValues,
                        false
                        );
                }
            }
        }

        void Room_MouseEnter(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            m_mouseOver = true;
        }

        void Room_MouseLeave(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            m_mouseOver = false;
        }

        void Room_OnFocus(bool _focus)
        {
            // Losing focus resets the cursor so no move, scale or rotate cursor lingers.
            if (!_focus)
            {
                ChangeCursor(eRoomMouseAction.None);
            }
        }
    }
}
