/*
 * Handles fit-to-view zooming, selection refreshes, smart-guide data and the drawing of room
 * effect layers. When effect layers are active and preview is on, the room is drawn into one of
 * two render targets of the same size. The InternalContainer pre-render hook pushes that target
 * and the post-render hook pops it. Each effect layer flips m_activeRT and draws the previous
 * target through its shader into the other one. A separate draw container then copies the final
 * target to the screen. Room_EffectProcess takes a frame delta, rescans the layers when
 * CheckEffectLayers is set, advances m_effectTime for time-driven shaders and requests redraws.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

using Core.CoreOS.Graphics;

namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditor_Room : PanArea, ISmartGuideClient
	{
        #region ZoomCentreFit

        /// <summary>
        /// Fits the area from GetCentreFitArea into the visible clip rect, less CentreFitBuffer,
        /// and centres on it. If the fitting scale is below MinScale, it zooms to MinScale and
        /// clamps the view to the content. Zooming is allowed for the duration of the call, and the
        /// caller's AllowZooming value is put back afterwards.
        /// </summary>
        public override void ZoomCentreFit(bool _allowAnim = true)
        {
            float width;
            float height;
            float cx;
            float cy;

            GetCentreFitArea(out width, out height, out cx, out cy);

            // An empty or degenerate fit area would divide by zero below, so nothing happens in
            // that case.
            if (width > 0 && height > 0)
            {
                bool onMax = base.AllowZooming;
                base.AllowZooming = true;

                // fit whole room
                rect layout = base.RelativeClipRect;
                // Example: a 800x600 clip rect, a buffer of 40 and an area of 1000x500 give scaleW
                // = 760/1000 = 0.76 and scaleH = 560/500 = 1.12, so 0.76 is kept (capped by
                // MaxScale).
                float scaleW = (layout.w - base.CentreFitBuffer) / width;
                float scaleH = (layout.h - base.CentreFitBuffer) / height;
                float scale = Math.Min(scaleW, scaleH);
                scale = Math.Min(scale, MaxScale);

                if (scale >= MinScale)
                {
                    // scale is big enough - centre whole room
                    base.PanAreaZoom(PanDestination.MiddleCenter, (float)Math.Floor(cx), (float)Math.Floor(cy), scale - m_layout.ClipScale, true);
                }
                else
                {
                    // scale is too small to draw whole room => pan to top left with min scale
                    scale = MinScale;

                    // The size of the view in room units at MinScale, used to centre on (cx, cy)
                    // before clamping.
                    float cw = layout.w / scale;
                    float ch = layout.h / scale;
                    float x = cx - cw * 0.5f;
                    float y = cy - ch * 0.5f;

                    // clamp to content rect => extents
                    rect contentRect = InternalContainer.RelativeContentRect;
                    // The lower bounds (right/bottom edge minus view size) are applied first and
                    // the upper bounds (left/top) last. When the content is smaller than the view,
                    // the left/top edge therefore wins. Example: cx=500 and cw=2000 give x=-500;
                    // with content 0..1000, max(-500,-1000)=-500 and min(-500,0)=-500.
                    x = Math.Max(x, contentRect.right - cw);
                    y = Math.Max(y, contentRect.bottom - ch);
                    x = Math.Min(x, contentRect.left);
                    y = Math.Min(y, contentRect.top);

                    base.PanAreaZoom(x, y, scale - m_layout.ClipScale, true);
                }

                base.AllowZooming = onMax;
            }
        }

        #endregion ZoomCentreFit

        #region Refresh selection

        /// <summary>
        /// Recomputes the properties of every gadget in the selection, properties and highlight
        /// lists from live data, not from cache. A null list is skipped.
        /// </summary>
        public void RefreshSelectedBounds()
        {
            if (m_selections != null)
            {
                // Each list is iterated through a ToList copy, so an UpdateProperties call that
                // adds to or removes from the list does not break the enumeration.
                foreach (RoomEditor_SelectedItem item in m_selections.ToList())
                {
                    bool fromCache = false;
                    item.UpdateProperties(fromCache);
                }
            }
            if (m_properties != null)
            {
                foreach (RoomEditor_SelectedItem item in m_properties.ToList())
                {
                    bool fromCache = false;
                    item.UpdateProperties(fromCache);
                }
            }
            if (m_highlightItems != null)
            {
                foreach (RoomEditor_SelectedItem item in m_highlightItems.ToList())
                {
                    bool fromCache = false;
                    item.UpdateProperties(fromCache);
                }
            }
        }

        #endregion Refresh Selection

        #region Smart Guides
        
        /// <summary>
        /// Returns the axis-aligned bounds of room items that guides can snap to. When requested,
        /// it leaves out items backing the current selection and appends the room canvas (origin to
        /// room width/height) as the last rect.
        /// </summary>
        public List<rect> GetAlignableItemBounds(bool _bExcludeSelection = true, bool _bIncludeCanvas = true)
        {
            // Only selections whose Tag is a GMRItem are excluded. Other selection kinds are not
            // filtered here.
            List<GMRItem> excludeItems = _bExcludeSelection ?
                                        m_selections
                                            .Where(_sel => _sel.Tag is GMRItem)
                                            .Select(_sel => _sel.Tag as GMRItem)
                                            .ToList()
                                        : null;

            List<rect> rects = GetRoomItemAABounds(excludeItems);
            if (_bIncludeCanvas)
            {
                rect canvasBounds = new rect(0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height);
                rects.Add(canvasBounds);
            }

            return rects;
        }

        /// <summary>
        /// Every enum value at or below None counts as idle, not just None itself.
        /// </summary>
        public bool AllowSmartGuideInput()
        {
            // Guides take input only while no mouse action is under way.
            return m_displayedMouseAction <= eRoomMouseAction.None;
        }

        /// <summary>
        /// Both snap values are zero when there is no grid or the grid is hidden, so the guides see
        /// no grid while it is not displayed.
        /// </summary>
        public void GetGridSnapParams(out float _xsnap, out float _ysnap)
        {
            _xsnap = _ysnap = 0;
            if (RoomGrid != null && RoomGrid.DisplayGrid)
            {
                _xsnap = RoomGrid.XSpacing;
                _ysnap = RoomGrid.YSpacing;
            }
        }

        #endregion Smart Guides

        #region Effects

        /// <summary>
        /// m_activeRT is toggled with ^= 1, so this alternates between entries 0 and 1 of m_roomRTs
        /// as effects ping-pong between the two targets.
        /// </summary>
        TextureRef ActiveRT { get { return m_roomRTs[m_activeRT]; } }

        /// <summary>
        /// Adds a gadget that ignores the mouse and whose render copies the finished render target
        /// to the screen. It also hooks room drawing so it is redirected into that target. Setting
        /// CheckEffectLayers makes the next Room_EffectProcess scan the layers.
        /// </summary>
        void InitRoomEffects()
        {
            GUIBase container = new GUIBase("room_draw_container");
            m_drawContainer = container;
            container.HandleMouseEvents = false;
            container.OnRender.DoEveryTime(DrawContainer_Render);
            AddGadget(container);

            InternalContainer.OnPreRender.DoEveryTime(RoomDraw_PreRender);
            InternalContainer.OnPostRender.DoEveryTime(RoomDraw_PostRender);

            CheckEffectLayers = true;
        }

        void DisposeRoomEffects()
        {
            // Entries may still be null if no target was ever created, hence the null-conditional
            // call.
            for (int i = 0; i < m_roomRTs.Length; i++) m_roomRTs[i]?.Dispose();
        }

        /// <summary>
        /// Like ShouldUseEffectRender but also needs the first render target to exist. The hooks
        /// that pop or read the target use this one. The pre-render hook uses the other one so it
        /// can create the targets.
        /// </summary>
        bool UseEffectRender
        {
            get { return ActiveFilters && PreviewFilters && RoomEffectsManager.FeatureEnabled && m_roomRTs[0] != null; }
        }

        bool ShouldUseEffectRender
        {
            get { return ActiveFilters && PreviewFilters && RoomEffectsManager.FeatureEnabled; }
        }

        bool ActiveFilters
        {
            get { return m_bActiveFilters; }
            // A redraw is requested only when the value actually changes.
            set
            {
                if (value != m_bActiveFilters)
                {
                    m_bActiveFilters = value;
                    RequireRender = true;
                }
            }
        }

        bool TickEffects
        {
            get { return m_bTickEffects; }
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
        /// Runs once per frame delta: counts down forced renders, rescans effect layers when
        /// flagged, keeps the tab panel's own render target off while effect rendering is used, and
        /// advances effect time only for the active tab.
        /// </summary>
        void Room_EffectProcess(TimeSpan _delta)
        {
            // m_forceRender is a frame count. Each call consumes one and requests a redraw until
            // it reaches zero.
            if (m_forceRender > 0)
            {
                m_forceRender--;
                RequireRender = true;
            }

            // update active filter status based on whether we have any
            if (CheckEffectLayers)
            {
                RoomUIMan instances = OwnerModule.RoomUIMan;

                // The flag is cleared before scanning, so the scan runs only once until something
                // sets it again.
                CheckEffectLayers = false;
                bool hasFilters = false;

                // get our list of visible effect layers
                IEnumerable<GMRLayer> layers = BoundRoom.AllLayers().Where(_layer => !string.IsNullOrEmpty(_layer.effectType) && _layer.visible && _layer.effectEnabled);

                // check if we have any GMEffect layers
                foreach (GMRLayer layer in layers)
                {
                    // Only layers whose definition is of type Effect turn filtering on. Unknown
                    // effect types (null definition) are ignored.
                    RoomEffectsManager.EffectDef def = RoomEffectsManager.GetEffectDef(layer.effectType);
                    if (def != null)
                    {
                        if (def.EffectType == RoomEffectsManager.eEffectType.Effect)
                        {
                            hasFilters = true;
                            break;
                        }
                    }
                }

                bool needsTick = false;
                // Assigning through the property requests a redraw when the filter state flips.
                ActiveFilters = hasFilters;

                // check if we have any GMEffect layers that tick
                if (ActiveFilters && !needsTick)
                {
                    // layers is a lazy query, so it is evaluated again here. Any visible enabled
                    // layer whose shader exposes the time parameter makes effects tick.
                    foreach (GMRLayer layer in layers)
                    {
                        Shader shader = ShaderManager.Get(layer.effectType);
                        if (shader != null && shader.HasParameter(kTimeParam))
                        {
                            needsTick = true;
                            break;
                        }
                    }
                }

                // cache this result
                TickEffects = needsTick;
            }

            // do any ticking - only on current
            TabItem tab = OwnerModule?.RoomTab;
            if (tab != null)
            {
                // The tab panel caches into its own render target only while effect rendering is
                // off, and it is redrawn whenever that choice changes.
                bool useRenderTarget = !UseEffectRender;
                if (tab.TabPanel.UseRenderTarget != useRenderTarget)
                {
                    tab.TabPanel.UseRenderTarget = useRenderTarget;
                    tab.TabPanel.RequireRender = true;
                }
                // Inactive tabs stop here, so their effect time does not advance.
                if (tab.TabControlGadget.ActiveTab != tab) return;
            }

            if (TickEffects)
            {
                // Time accumulates in seconds. Once it reaches m_effectTime m_effectTimeMax,
                // subtracting it from itself resets it to zero. For example, with a max of 10,
                // 9.99 + 0.02 = 10.01 becomes 0.
                m_effectTime += (float)_delta.TotalSeconds;
                if (m_effectTime >= m_effectTimeMax)
                {
                    m_effectTime -= m_effectTime;
                }
                RequireRender = true;
            }
        }

        /// <summary>
        /// Standard non-premultiplied alpha blending for colour and alpha: src*srcAlpha +
        /// dst*(1-srcAlpha).
        /// </summary>
        void SetDefaultBlend()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.SrcAlpha);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.SrcAlpha);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.InvSrcAlpha);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.InvSrcAlpha);
        }

        /// <summary>
        /// Same factors as the default blend, set in a different order. Used while drawing room
        /// content into the render target.
        /// </summary>
        void SetRTBlend()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.SrcAlpha);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.InvSrcAlpha);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.SrcAlpha);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.InvSrcAlpha);
        }

        /// <summary>
        /// Sizes the render targets to the on-screen part of the room and UI content, creates them
        /// if needed, pushes the active one, fills it with the background colour and applies the
        /// pan matrix. After this, room drawing lands in the target.
        /// </summary>
        void RoomDraw_PreRender(TimeSpan _delta, rect _contentRect)
        {
            if (!ShouldUseEffectRender) return;

            TextureRef lastRT = m_roomRTs[0];

            // zoom
            float scale = m_layout.ClipScale;

            // get our content bounds
            rect contentBounds = GetRoomItemBounds();
            {
                // UI items can extend past room items, so their bounds are merged in so that they
                // also fit in the target.
                RoomUIMan nui = OwnerModule?.RoomUIMan;
                if (nui != null)
                {
                    rect uiBounds = nui.GetUIItemTotalBounds();
                    if (uiBounds != null) contentBounds = rect.Union(contentBounds, uiBounds);
                }
            }

            // Converts the content bounds to screen space: (left - ClipOffsetX) * scale, and
            // likewise for y. The sizes are scaled as well.
            rect renderRect = new rect((-m_layout.ClipOffsetX + contentBounds.left) * scale, (-m_layout.ClipOffsetY + contentBounds.top) * scale, contentBounds.w * scale, contentBounds.h * scale, true);

            // Taking the smaller of the two offsets places the target origin at whichever is
            // further left or up, the content edge or the view edge. RenderEffectRT reuses this
            // offset.
            m_panX = Math.Min(-m_layout.ClipOffsetX, -contentBounds.left);
            m_panY = Math.Min(-m_layout.ClipOffsetY, -contentBounds.top);

            rect clippedRect = new rect(renderRect);
            float renderRectRight = clippedRect.right;
            float renderRectBottom = clippedRect.bottom;
            // The rect is clamped to the visible content area so the target never covers more than
            // what is on screen. The right/bottom edges are saved first because moving x/y alters
            // them.
            clippedRect.x = MathHelper.Clamp(clippedRect.x, 0, RelativeContentRect.w);
            clippedRect.y = MathHelper.Clamp(clippedRect.y, 0, RelativeContentRect.h);
            clippedRect.right = MathHelper.Clamp(renderRectRight, 0, RelativeContentRect.w);
            clippedRect.bottom = MathHelper.Clamp(renderRectBottom, 0, RelativeContentRect.h);

            int wResolution = (int)Math.Ceiling(clippedRect.w);
            int hResolution = (int)Math.Ceiling(clippedRect.h);
            m_roomRenderRect = clippedRect;

            // Sizes are rounded up to multiples of 16. For example, a clipped width of 801.3 gives
            // ceil 802, and 802/16 = 50.125 rounds up to 51, giving 816 pixels. DrawRenderTarget
            // later uses only the unpadded region.
            wResolution = ((int)Math.Ceiling(wResolution / 16f)) * 16;
            hResolution = ((int)Math.Ceiling(hResolution / 16f)) * 16;

            // check size and create/resize RT if needed
            if (lastRT == null || lastRT.width != wResolution || lastRT.height != hResolution)
            {
                // A zero size leaves the existing targets as they are. Otherwise every target is
                // rebuilt at the same size so the ping-pong copies line up pixel for pixel.
                if (wResolution > 0 && hResolution > 0)
                {
                    for (int i = 0; i < m_roomRTs.Length; i++)
                    {
                        if (m_roomRTs[i] != null) m_roomRTs[i].Dispose();

                        ImageRef img = new ImageRef(wResolution, hResolution);
                        m_roomRTs[i] = TextureManager.CreateRenderTarget(img, RendererTextureFlags.Default);
                    }
                }
            }

            // begin render target
            if (ActiveRT == null) return;
            Scene.PushRenderTarget(ActiveRT);

            // background colour on either room or "canvas" for now
            if (BGColour != null)
            {
                // One/Zero blending overwrites the target with the background colour, replacing
                // whatever the previous frame left in it.
                States.Set(eRenderState.SrcColourBlend, (uint)eBlend.One);
                States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.One);
                States.Set(eRenderState.DestColourBlend, (uint)eBlend.Zero);
                States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.Zero);
                Scene.DrawQuad(0, 0, ActiveRT.width, ActiveRT.height, BGColour, null);
            }

            // pan matrix
            ApplyPanMatrix(m_panX, m_panY);

            // blend for RT
            SetRTBlend();

            // Background is rendered in this pass
            // Instances are rendered in this pass
            // Tiles are rendered in this pass
            // Everything else is rendered in the next pass
            m_bUIEffectRender = false;
        }

        /// <summary>
        /// Builds the view transform: scale on the diagonal, the clip rect position as translation,
        /// and (_cx, _cy) applied before scaling. The resulting translation is _cx*scale + x,
        /// floored to whole pixels. For example, x=10, _cx=-3.5 and scale 2 give -7 + 10 = 3.
        /// </summary>
        void ApplyPanMatrix(float _cx, float _cy)
        {
            // shape render as per normal
            float x = RelativeClipRect.x;
            float y = RelativeClipRect.y;
            float scale = m_layout.ClipScale;

            // i want to match control rendering exactly
            Matrix4 currMatrix = Matrix4.CreateTranslation(x, y, 0);
            currMatrix.Row0.X = scale;
            currMatrix.Row1.Y = scale;
            currMatrix.Row2.Z = scale;
            // Multiplying the pan translation on the left makes it act in unscaled room units
            // before the scale and clip offset apply.
            currMatrix = Matrix4.Mult(Matrix4.CreateTranslation(_cx, _cy, 0), currMatrix);
            currMatrix.Row3.X = (float)Math.Floor(currMatrix.Row3.X);
            currMatrix.Row3.Y = (float)Math.Floor(currMatrix.Row3.Y);

            Scene.PushMatrix(currMatrix);
        }

        /// <summary>
        /// Ends the redirection started by the pre-render hook and restores the normal blend for
        /// the rest of the UI.
        /// </summary>
        void RoomDraw_PostRender(TimeSpan _delta, rect _contentRect)
        {
            if (!UseEffectRender) return;

            Scene.PopRenderTarget();
            SetDefaultBlend();
        }

        void DrawContainer_Render(TimeSpan _delta, rect _contentRect)
        {
            if (!UseEffectRender) return;
            if (ActiveRT == null) return;

            // Flushing first makes queued geometry draw with the blend state that was set when it
            // was queued, not the copy blend below.
            VertexManager.Flush();
            // The target already holds the composited image, so its pixels replace the framebuffer
            // instead of blending again.
            SetCopyBlend();
            DrawRenderTarget(ActiveRT);
            SetDefaultBlend();
        }

        void SetCopyBlend()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.One);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.One);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.Zero);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.Zero);
        }

        /// <summary>
        /// Colour uses the normal alpha blend. Alpha is src*destAlpha + dst, so the source only
        /// adds alpha where the destination already has some.
        /// </summary>
        void SetMikesFunkyBlend1()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.SrcAlpha);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.InvSrcAlpha);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.DestAlpha);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.One);
        }

        /// <summary>
        /// Premultiplied-alpha "over": src + dst*(1-srcAlpha) for colour and alpha.
        /// </summary>
        void SetMikesFunkyBlend2()
        {
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.One);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.InvSrcAlpha);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.One);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.InvSrcAlpha);
        }

        /// <summary>
        /// Copies the used, unpadded top-left part of the target to the screen at the render rect's
        /// position, clamped to be non-negative and floored. For example, a rect 802 wide in an
        /// 816-wide target copies 802 pixels.
        /// </summary>
        void DrawRenderTarget(TextureRef _rtTex)
        {
            float x = Math.Max(m_roomRenderRect.x, 0);
            float y = Math.Max(m_roomRenderRect.y, 0);

            x = (float)Math.Floor(x);
            y = (float)Math.Floor(y);

            float wid = Math.Min(m_roomRenderRect.w, ActiveRT.width);
            float hgt = Math.Min(m_roomRenderRect.h, ActiveRT.height);

            rect dst = new rect(x, y, wid, hgt, true);
            rect src = new rect(0, 0, wid, hgt, true);
            Scene.DrawTexturedQuadRegion(_rtTex, dst, src);
            VertexManager.Flush();
        }

        public void UIEffects_PreRender()
        {
        }

        /// <summary>
        /// Applies one effect layer as a full-target filter. The current target is popped, the
        /// other one is pushed, and the previous image is drawn into it through the layer's shader.
        /// The blend and the premultiply flag follow m_bUIEffectRender. Invalid definitions,
        /// missing shaders or unloaded effect textures leave the image unchanged.
        /// </summary>
        public void ApplyEffectLayer(IEffectLayer _effectLayer, TextureRef _effectTex, bool _texFirstLoad)
        {
            if (!UseEffectRender) return;

            // is our shader valid?
            RoomEffectsManager.EffectDef def = RoomEffectsManager.GetEffectDef(_effectLayer.effectType);
            if (def == null || def.EffectType != RoomEffectsManager.eEffectType.Effect) return;

            Shader shader = ShaderManager.Get(_effectLayer.effectType);
            if (shader == null) return;

            // the texture param is what it is - if we need it, it has to have loaded
            if (_effectTex != null && !_effectTex.IsLoaded) return;

            // pop the current RT
            Scene.PopRenderTarget();

            // need to keep the last used RT
            TextureRef lastRT = ActiveRT;

            // just swap 1 and 0
            m_activeRT ^= 1;

            // and now push it for use
            Scene.PushRenderTarget(ActiveRT);

            // record
            bool userEffectRender = m_bUIEffectRender;

            // filters with additional params
            RoomEffectsManager.GMEffectParam texParam;

            // get our second "input" texture if we have one, and set our shader params
            TextureRef tex2 = SetEffectShader(_effectLayer, def, shader, userEffectRender, _effectTex, out texParam);

            // we need to render the texture stack back to the other one.
            if (!m_bUIEffectRender)
            {
                // For room passes the filtered image simply replaces the new target's contents.
                SetCopyBlend();
            }
            else
            {
                // For UI passes the filtered image, premultiplied by the shader, is laid over the
                // existing contents.
                SetMikesFunkyBlend2();
            }

            // render last rt back to ourselves using our shader, sampling second RT if set
            // for normal backgrounds etc, we can simply copy the stack back (above)
            // for UI layers, we set the premultiplied alpha beforehand and render FB directly (below)
            RenderEffectRT(lastRT, tex2, texParam, _texFirstLoad);

            // put the blend state up with the effect RT if needed
            if (m_bUIEffectRender)
            {
                SetMikesFunkyBlend1();
            }
        }

        /// <summary>
        /// Draws lastRT over the whole of the current target with the shader installed by
        /// SetEffectShader. When there is a second texture, it is bound as TEX2 with the sampler
        /// filter and wrap settings from texParam. Those settings are restored afterwards, as are
        /// the standard shaders, the RT blend and the pan matrix, so later drawing is unaffected.
        /// </summary>
        void RenderEffectRT(TextureRef lastRT, TextureRef tex2, RoomEffectsManager.GMEffectParam texParam, bool _texFirstLoad)
        {
            RendererTextureFlags filter = RendererTextureFlags.Default;
            RendererTextureMode mode = RendererTextureMode.Wrap;

            // The real texture is held in a local for the whole method so its sampler state can be
            // read here and restored at the end.
            Texture tex2real = tex2?.GetActualTexture(); // scope lifetime for function below

            if (tex2 != null && tex2real != null)
            {
                // set sampler state
                RendererTextureFlags newFilter = RendererTextureFlags.Default;
                RendererTextureMode newMode = RendererTextureMode.Wrap;
                if (texParam != null)
                {
                    // With no sampler param, TEX2 defaults to linear filtering and wrapping.
                    newFilter = texParam.samplerFilter ? RendererTextureFlags.Default : RendererTextureFlags.Nearest;
                    newMode = texParam.samplerRepeat ? RendererTextureMode.Wrap : RendererTextureMode.Clamp;
                }

                // push old
                filter = tex2real.Filter;
                mode = tex2real.Mode;

                // set new
                tex2real.Filter = newFilter;
                tex2real.Mode = newMode;

                // draw using AddTexturedQuadRegion
                rect rect = new rect(0, 0, lastRT.width, lastRT.height);
                // Six vertices make the two triangles of one quad, which carries the second
                // texture binding.
                PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "ApplyEffectLayer");

                // set TEX2
                builder.SetTexture2(tex2);

                // draw
                Scene.AddTexturedQuadRegion(builder, lastRT, rect, rect, Colour.White);
                builder.End();

                // On a texture's first load, lastRT is drawn again with the standard shaders on
                // top of the filtered result.
                if (_texFirstLoad)
                {
                    ShaderManager.RestoreStandardShaders();
                    Scene.DrawTexturedQuad(lastRT, new point(), null);
                }
            }
            else
            {
                Scene.DrawTexturedQuad(lastRT, new point(), null);
            }

            // The flush must happen before the sampler state and shaders are restored, or the
            // queued quad would draw with the restored state.
            VertexManager.Flush();

            // restore
            if (tex2real != null)
            {
                tex2real.Filter = filter;
                tex2real.Mode = mode;
            }

            ShaderManager.RestoreStandardShaders();
            SetRTBlend();
            // Reapplies the room transform for drawing that continues into the new target.
            ApplyPanMatrix(m_panX, m_panY);
        }

        /// <summary>
        /// Sets the shader's built-in uniforms (surface size, texel size, zero camera offset,
        /// effect time, premultiply flag) and the layer's properties, then installs the shader
        /// globally. It returns the effect texture when a sampler property exists and the texture
        /// is non-null, and reports that sampler's parameter definition through _texParam.
        /// </summary>
        TextureRef SetEffectShader(IEffectLayer _layer, RoomEffectsManager.EffectDef _effectDef, Shader shader, bool _premultiplyAlpha, TextureRef _effectTex, out RoomEffectsManager.GMEffectParam _texParam)
        {
            TextureRef tex2 = null;
            _texParam = null;

            // required
            shader.SetFloats(kSurfaceDimParam, new float[] { ActiveRT.width, ActiveRT.height });
            // The texel size is 1/size per axis, with zero used for a zero size to avoid dividing
            // by zero.
            shader.SetFloats(kSurfaceTexelSizeParam, new float[] { (ActiveRT.width > 0) ? (1.0f / ActiveRT.width) : 0.0f, (ActiveRT.height > 0) ? (1.0f / ActiveRT.height) : 0.0f });
            shader.SetFloats(kCamOffsetParam, new float[] { 0, 0 });
            shader.SetFloats(kTimeParam, new float[] { m_effectTime });
            float val = _premultiplyAlpha ? 1.0f : 0.0f;
            shader.SetFloats(kPremultiplyAlphaParam, new float[] { val });

            // work on multiple properties ...
            Dictionary<string, List<GMEffectProp>> named = new Dictionary<string, List<GMEffectProp>>();
            // Properties that share a name are grouped so that multi-value parameters are sent as
            // one float array.
            foreach (GMEffectProp prop in _layer.properties)
            {
                List<GMEffectProp> list;
                if (!named.TryGetValue(prop.name, out list))
                {
                    named[prop.name] = list = new List<GMEffectProp>();
                }
                list.Add(prop);
            }

            // special per type
            foreach (KeyValuePair<string, List<GMEffectProp>> kvp in named) // foreach prop
            {
                try
                {
                    string name = kvp.Key;
                    List<GMEffectProp> props = kvp.Value;

                    // The first entry decides the type of the group. A colour uses only the first
                    // value.
                    eEffectPropType type = props[0].type;
                    switch (type)
                    {
                        case eEffectPropType.Colour:
                            {
                                Colour clr = new Colour(props[0].value);
                                shader.SetColour(name, clr);
                            }
                            break;
                        case eEffectPropType.Real:
                            {
                                float modulo = 0;
                                RoomEffectsManager.GMEffectParam param = _effectDef.GetParam(name);
                                if (param != null)
                                {
                                    modulo = param.convertValueToTimeModulated;
                                }
                                float[] values = new float[props.Count];
                                for (int i = 0; i < props.Count; i++)
                                {
                                    float f;
                                    // A failed parse leaves f at 0, so a bad value becomes zero
                                    // instead of throwing.
                                    float.TryParse(props[i].value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out f);
                                    // Time-modulated values become a sawtooth. With period delta =
                                    // modulo/|f|, the value runs from 0 to ±1 each period. For
                                    // example, modulo 1 and f=0.5 give delta 2, and time 3 gives
                                    // (3 % 2)/2 = 0.5.
                                    if (modulo > 0 && Math.Abs(f) > 0)
                                    {
                                        float dir = (f > 0) ? 1f : -1f;
                                        float abs = Math.Abs(f);
                                        float delta = modulo / abs;
                                        f = (m_effectTime % delta) / delta * dir;
                                    }
                                        
                                    values[i] = f;
                                }
                                shader.SetFloats(name, values);
                            }
                            break;
                        case eEffectPropType.Sampler:
                            {
                                // Every sampler property receives the same effect texture.
                                // Dimension and texel-size uniforms are named after the property,
                                // and the last matching param definition supplies the sampler
                                // state.
                                tex2 = _effectTex;
                                if (tex2 != null)
                                {
                                    // set dimensions for this texture, if referenced
                                    string dim = name + "Dimensions";
                                    float[] fdim = new float[] { tex2.width, tex2.height };
                                    shader.SetFloats(dim, fdim);

                                    string ts = name + "TexelSize";
                                    float[] fts = new float[] { tex2.width > 0 ? 1.0f / tex2.width : 0.0f, tex2.height > 0 ? 1.0f / tex2.height : 0.0f };
                                    shader.SetFloats(ts, fts);

                                    // sampler state
                                    RoomEffectsManager.GMEffectParam param = _effectDef.GetParam(name);
                                    if (param != null)
                                    {
                                        _texParam = param;
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per property, so one bad property does not stop the others
                    // from being set.
                    System.Console.WriteLine("Error setting shader param: {0}", ex.Message);
                }
            }

            // so we set this for all layers, then for each layer we
            // render RT1 to RT2 in a backbuffer sized quad using the shader
            // if we need the original RT pass it as as second sampler
            ShaderManager.SetGlobalTextureShader(shader);

            return tex2;
        }

        /// <summary>
        /// Starts drawing a layer that has an effect. The current target is popped and the other
        /// one is pushed, so the layer's own content goes into a separate target.
        /// Layer_EffectPostRender then filters that target back into the first one.
        /// </summary>
        public void Layer_EffectPreRender(IEffectLayer _layer, TextureRef _effectTex)
        {
            if (!UseEffectRender) return;

            RoomEffectsManager.EffectDef def = RoomEffectsManager.GetEffectDef(_layer.effectType);
            if (def == null || def.EffectType != RoomEffectsManager.eEffectType.Effect) return;

            Shader shader = ShaderManager.Get(_layer.effectType);
            if (shader == null) return;

            // the texture param is what it is - if we need it, it has to have loaded
            if (_effectTex != null && !_effectTex.IsLoaded) return;

            // pop the current RT
            Scene.PopRenderTarget();

            // just swap 1 and 0
            m_activeRT ^= 1;

            // and now push it for use
            Scene.PushRenderTarget(ActiveRT);

            // Colour adds onto the destination (src*srcAlpha + dst). Alpha is src*destAlpha +
            // dst*(1-srcAlpha).
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.SrcAlpha);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.DestAlpha);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.One);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.InvSrcAlpha);

            // draw
            ApplyPanMatrix(m_panX, m_panY);
        }

        /// <summary>
        /// Finishes an effect layer by flipping back to the other target. The layer content from
        /// lastRT is then drawn into it through the shader, with premultiplied alpha always on, and
        /// laid over with premultiplied "over" blending. The early returns mirror those of
        /// Layer_EffectPreRender, so the two stay paired.
        /// </summary>
        public void Layer_EffectPostRender(IEffectLayer _layer, TextureRef _effectTex, bool _texFirstLoad)
        {
            if (!UseEffectRender) return;

            RoomEffectsManager.EffectDef def = RoomEffectsManager.GetEffectDef(_layer.effectType);
            if (def == null || def.EffectType != RoomEffectsManager.eEffectType.Effect) return;

            Shader shader = ShaderManager.Get(_layer.effectType);
            if (shader == null) return;

            // the texture param is what it is - if we need it, it has to have loaded
            if (_effectTex != null && !_effectTex.IsLoaded) return;

            // pop the current RT
            Scene.PopRenderTarget();

            // need to keep the last used RT
            TextureRef lastRT = ActiveRT;

            // just swap 1 and 0
            m_activeRT ^= 1;

            // and now push it for use
            Scene.PushRenderTarget(ActiveRT, false);

            // filters with additional params
            RoomEffectsManager.GMEffectParam texParam;

            // get our second "input" texture if we have one, and set our shader params
            TextureRef tex2 = SetEffectShader(_layer, def, shader, true, _effectTex, out texParam);

            // blend for effect - alpha is premultiplied
            States.Set(eRenderState.SrcColourBlend, (uint)eBlend.One);
            States.Set(eRenderState.SrcAlphaBlend, (uint)eBlend.One);
            States.Set(eRenderState.DestColourBlend, (uint)eBlend.InvSrcAlpha);
            States.Set(eRenderState.DestAlphaBlend, (uint)eBlend.InvSrcAlpha);

            // we need to render the texture stack back to the other one.
            RenderEffectRT(lastRT, tex2, texParam, _texFirstLoad);

            // put the blend state up with the effect RT if needed
            if (m_bUIEffectRender)
            {
                SetMikesFunkyBlend1();
            }
        }

        #endregion Effects

		#region Helper

		/// <summary>
		/// Returns the properties gadget tagged with _item. If there is none and _create is set, it
		/// creates and styles one, and returns null if creation fails. The gadget's destroy
		/// callback removes it from m_properties and stops the change watch, so the list entry and
		/// the watch last exactly as long as the gadget.
		/// </summary>
		protected GUIBase GetItemPropertiesGadget(GMRItem _item, bool _create)
		{
			RoomEditor_SelectedItem propertyGadget = m_properties.FirstOrDefault(x => x.Tag == _item);

			if (propertyGadget == null && _create)
			{
				propertyGadget = CreateSelectedItem(_item, OwnerModule);
				if (propertyGadget != null)
				{
					propertyGadget.EditableColour = RoomEditorModule.RoomEditorSettings.PropertiesColour;
					propertyGadget.FrozenColour = RoomEditorModule.RoomEditorSettings.PropertiesLockedColour;
					propertyGadget.StyleName = "instance_property_selection";
					// The watch is started only when a gadget is created, so each call to
					// StopWatchingForChange in the destroy callback matches one call to
					// StartWatchingForChange.
					_item.StartWatchingForChange(ItemPropertiesWindow_UpdateTitle);
					propertyGadget.OnDestroyed.DoEveryTime((_sender) =>
					{
						m_properties.Remove(propertyGadget);
						_item.StopWatchingForChange(ItemPropertiesWindow_UpdateTitle);
					});
					m_properties.Add(propertyGadget);
				}
			}

			return propertyGadget;
		}

		#endregion Helper
    }
}
