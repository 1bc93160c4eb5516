/*
 * Shows a sprite's frames as a horizontally scrolling strip with the add button at stack slot 0
 * and each frame i at slot i + 1, so frame indices and positions are offset by one throughout. On
 * each layout update it measures a template gadget to get the slot spacing and height, then sets
 * the clip scale so the strip fills the height left by the horizontal scroll bar. The client
 * render draws an optional onion-skin band, the fading insert markers and a playbar under every
 * visible slot, styled by frame, playback and onion state. Dragging a frame of the same sprite
 * records its index, moves an insert marker through DropTargetIndex and raises OnFrameDragged on
 * drop, while hovering shows delete buttons.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Animation;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    /// <summary>
    /// Displays frames in a sprite
    /// </summary>
    internal class ImageGalleryPanel : ScrollPanel
    {
        /// <summary>
        /// Insert marker drawn in the gap between frames; as Render uses them, Width1 and Width2
        /// are fractions of the rect width and Alpha1 and Alpha2 are factors of Alpha.
        /// </summary>
        private class InsertAnim
        {
            public float Width1 { get; set; }
            public float Width2 { get; set; }
            public float Alpha1 { get; set; }
            public float Alpha2 { get; set; }
            public float Alpha { get; set; }
            public rect Rect { get; set; }

            /// <summary>
            /// The widths and partial alphas start at zero, so a new marker draws nothing visible
            /// until they are raised; Alpha starts at 1.
            /// </summary>
            public InsertAnim(rect _r)
            {
                Rect    = _r;
                Width1  = 0;
                Width2  = 0;
                Alpha1  = 0;
                Alpha2  = 0;
                Alpha   = 1;
            }

            /// <summary>
            /// Draws two layered rects from the same left edge in the highlight colour: the first
            /// at Width2 of the rect width, the second narrowed again by Width1 from that already
            /// scaled width, so Width2 0.5 and Width1 0.5 on a 9 px rect give 4.5 and 2.25 px.
            /// </summary>
            public void Render()
            {
                rect r          = Rect.Clone();
                Colour colour   = m_hilightColour;

                r.w         = Width2 * r.w;
                colour.alphaf = Alpha * Alpha2;
                TextEditor.TextRenderer.DrawRect(r, colour);

                r.w         = Width1 * r.w;
                colour.alphaf = Alpha * Alpha1;
                TextEditor.TextRenderer.DrawRect(r, colour);
            }

            static Colour m_hilightColour = new Colour(0xffa09389);
        }

        /// <summary>
        /// Raised on drop with the dragged frame's index and the insertion index, which is -1 when
        /// there is no insertion point.
        /// </summary>
        public delegate void FrameDraggedEvent(int _draggedFrameIndex, int _targetIndex);

        public StackPanel   Panel;
        public Button       AddFrameButton;

        private Image       m_addFrameIcon;
        /// <summary>
        /// Recomputed on each layout update as the stacked gadget count minus the add button.
        /// </summary>
        private int         m_frameCount    = 0;
        /// <summary>
        /// Delete button size in DPI-scaled pixels before ScaleDeleteButton divides out the clip
        /// scale.
        /// </summary>
        static float        kButtonSize     = 16;

        /// <summary>
        /// Cached on the first layout update that sees it as zero, then reused when reserving space
        /// below the frames.
        /// </summary>
        private float       m_scrollBarHeight = 0;

        public WeakEvent<FrameDraggedEvent> OnFrameDragged;

        static float ms_scrollbarMargin = 0;

        /// <summary>
        /// Insertion index under the drag, from -1 to m_frameCount; -1 means no marker.
        /// </summary>
        private int m_dropTargetIndex       = -1;
        /// <summary>
        /// Recorded on drag enter and reset to -1 after a drop.
        /// </summary>
        private int m_draggedFrameIndex     = -1;
        /// <summary>
        /// Replaced on each layout update by the template gadget's rect; its width sets the insert
        /// marker gap and the auto-scroll speed.
        /// </summary>
        private rect m_frameRect            = new rect(8.0f, 4.0f, 64.0f, 64.0f, false);

        private float m_frameSpacing        = 64.0f + 9.0f; // including a 4 pixel margin either side
        /// <summary>
        /// Recomputed on layout as frame height plus top and bottom margins; the playbar is drawn
        /// just below it.
        /// </summary>
        private float m_frameHeight         = 64.0f + 4.0f + 10.0f;

        /// <summary>
        /// frame range for the onion skin range display
        /// </summary>
        private int m_onionF0 = 0, m_onionF1 = 0;

        /// <summary>
        /// Playbar styles by slot state: 0 empty slot, 1 existing frame, 2 frame at or before the
        /// playback frame, 3 frame inside the onion range.
        /// </summary>
        private GUIStyle[] m_playbarFrames = new GUIStyle[4];

        /// <summary>
        /// With -1 no frame satisfies frame &lt;= PlaybackFrame, so none draws as active.
        /// </summary>
        private int m_playbackFrame = -1;

        /// <summary>
        /// The latest fade-in marker animation, aborted and faded out when the drop target changes.
        /// </summary>
        private AnimationSequence m_activeAnim;

        /// <summary>
        /// Playbar position relative to each slot; only the y part is scaled by the DPI conversion.
        /// </summary>
        static point ms_playbarOffset   = new point(1, -3);
        static float ms_scrollIncrement = 10.0f;
        /// <summary>
        /// Width of the auto-scroll zone at each edge during a drag, before multiplying by the clip
        /// scale.
        /// </summary>
        static float ms_scrollMargin    = 32.0f;

        private Colour OnionSkinBGcolour = new Colour(0x60030e9d);

        /// <summary>
        /// Only a real change redraws and restarts the insert marker; setting the same value does
        /// nothing.
        /// </summary>
        private int DropTargetIndex
        {
            get {
                return m_dropTargetIndex;
            }

            set {
                if (value != m_dropTargetIndex) {
                    m_dropTargetIndex = value;
                    RequireRender = true;
                    BeginInsertAnim(m_dropTargetIndex);
                }
            }
        }

        /// <summary>
        /// Its SpriteResource decides which dragged frames this panel accepts, so it must be set
        /// before any drag reaches the panel.
        /// </summary>
        internal ImageGallery ImageGallery { get; set;  } 

        /// <summary>
        /// Frames with an index up to and including this value draw the active playbar style when
        /// onion skinning is off.
        /// </summary>
        public int PlaybackFrame
        {
            get {
                return m_playbackFrame;
            }

            set {
                m_playbackFrame = value;
            }
        }

        /// <summary>
        /// Markers currently drawn, including ones fading out; Destroy sets it to null, which the
        /// fade-out callbacks check.
        /// </summary>
        List<InsertAnim> m_currentAnims = new List<InsertAnim>();

        /// <summary>
        /// Set the range of visible onion skinned frames
        /// </summary>
        /// <param name="_frameStart"></param>
        /// <param name="_frameEnd"></param>
        public void     SetOnionFrameRange(int _frameStart, int _frameEnd)
        {
            // A start greater than the end wraps past the last frame: 8 and 2 on ten frames cover
            // 8, 9, 0, 1 and 2, as the render code treats it.
            m_onionF0 = _frameStart;
            m_onionF1 = _frameEnd;
            RequireRender = true;
        }

        /// <summary>
        /// When true, the playbar shows the onion range instead of playback progress and hover
        /// delete buttons are suppressed.
        /// </summary>
        public bool RenderOnionSkinRange { get; set; }
        public bool ShowDeleteButtons { get; set; }

        public ImageGalleryPanel() : base("image_gallery_panel")
        {
            ShowDeleteButtons = true;

            OnClientRender += new RenderCallback(GalleryPanel_ClientRender);

            // Frames stack left to right in one row that fills the scroll panel.
            Panel = new StackPanel();
            Panel.StackOrder = eStackOrder.LEFTTORIGHT;
            Panel.ResizeMode = eStackPanelResizeMode.GROW_TO_STACKED_GADGETS;
            Panel.ResizeMode = eStackPanelResizeMode.FIXED;
            Panel.Width     = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.PERCENTAGE);
            Panel.Height    = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.PERCENTAGE);
            Panel.Top       = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.OFFSET);
            Panel.Left      = new GUIAlignmentInput(1.0f, eGUIAlignmentMode.OFFSET);
            AddChildGadget(Panel, -1);

            // The add button is stacked first, so it stays at index 0 and every frame i sits at
            // index i + 1; the other methods rely on this offset.
            AddFrameButton  = new Button();
            AddFrameButton.StyleName = "timeline_add_button";
            Panel.AddGadget(AddFrameButton, -1);

            // Used only as a style source: AddButtonRender draws its texture and colour inside the
            // add button.
            m_addFrameIcon  = new Image();
            m_addFrameIcon.StyleName = "timeline_add_button_icon";

            AddFrameButton.OnRender += AddButtonRender;

            // Together these handlers reorder frames: enter records the dragged index, preview
            // moves the insert marker, over auto-scrolls and dropped raises OnFrameDragged.
            OnDragEnter     += DragEnterEvent;
            OnDragLeave     += DragLeaveEvent;
            OnDragOver      += DragOverEvent;
            OnPreviewDropTarget += PreviewDropTargetEvent;
            OnWillAcceptDragGadget += WillAcceptDragGadgetEvent;
            OnGadgetDropped += GadgetDroppedEvent;

            OnLayoutUpdate  += OnLayoutUpdateEvent;

            m_playbarFrames[0] = new GUIStyle();
            m_playbarFrames[0].StyleName = "playbar_empty";

            m_playbarFrames[1] = new GUIStyle();
            m_playbarFrames[1].StyleName = "playbar_filled";

            m_playbarFrames[2] = new GUIStyle();
            m_playbarFrames[2].StyleName = "playbar_active";

            m_playbarFrames[3] = new GUIStyle();
            m_playbarFrames[3].StyleName = "playbar_onion";

            // Hover tracking shows the delete button of the frame under the mouse.
            OnMouseMove += OnMouseMoveEvent;
            OnLeave     += OnMouseLeaveEvent;

            OnPreviewOsDropTarget += PreviewOsDropTargetEvent;
        }

        protected GUIBase PreviewOsDropTargetEvent(float _mousex, float _mousey)
        {
            return this;// can only drop OS files into the gallery panel at the moment, not individual frames
        }

        private void AddButtonRender(TimeSpan _deltatime, rect _contentArea)
        {
            var tex     = m_addFrameIcon.GetFrameTexture(0);
            rect rsrc   = new rect(0, 0, tex.width, tex.height, true);

            // When the clip scale is above 1 the icon size is divided by it, so it does not grow
            // with the zoom, while smaller scales leave it unchanged; a 16 wide icon in a 64 by 64
            // area at scale 2 is drawn 8 by 8 at (28, 28).
            float w     = m_addFrameIcon.Width.value / Math.Max(Layout.ClipScale, 1);
            float h     = m_addFrameIcon.Width.value / Math.Max(Layout.ClipScale, 1);
            float x     = (_contentArea.w - w) * 0.5f;
            float y     = (_contentArea.h - h) * 0.5f;

            rect dest   = new rect(x, y, w, h, true);
            Scene.DrawTexturedQuadRegion(tex, dest, rsrc, m_addFrameIcon.ContentColour);
        }

        /// <summary>
        /// Switching the hovered frame disables and unhooks the old frame's delete button, hooks
        /// and enables the new one, resizes it for the clip scale, then refreshes the other frames'
        /// buttons.
        /// </summary>
        private GalleryFrame OverGadget
        {
            get{
                return m_overGadget;
            }

            set{
                if (value != m_overGadget) {
                    if (m_overGadget != null)
                    {
                        m_overGadget.DeleteButton.RequestDisabled = true;
                        m_overGadget.DeleteButton.OnEnter -= DeleteButtonMouseEnter;
                        m_overGadget.DeleteButton.OnLeave -= DeleteButtonMouseLeave;
                        DirtyLayout();
                    }
                    m_overGadget = value;

                    if (m_overGadget != null)
                    {
                        m_overGadget.DeleteButton.OnEnter += DeleteButtonMouseEnter;
                        m_overGadget.DeleteButton.OnLeave += DeleteButtonMouseLeave;
                        m_overGadget.DeleteButton.RequestDisabled = false;
                        ScaleDeleteButton(m_overGadget.DeleteButton);
                        DirtyLayout();
                    }

                    UpdateFrameDeleteButtons();
                }
            }
        }

        public void FrameSelectionUpdated()
        {
            UpdateFrameDeleteButtons();
        }

        private void DeleteButtonMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            UpdateFrameDeleteButtons();
        }

        private void DeleteButtonMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            UpdateFrameDeleteButtons();
        }
        /// <summary>
        /// Hovering a selected frame shows the delete buttons of the other selected frames too, and
        /// hovering an unselected frame hides them; while the mouse is on the hovered frame's
        /// delete button, all shown buttons draw pressed so they highlight together.
        /// </summary>
        private void UpdateFrameDeleteButtons()
        {
            bool b = m_overGadget != null && m_overGadget.Selected;

            bool bMouseOverButton = m_overGadget != null && m_overGadget.DeleteButton.IsMouseOver;

            foreach (GUIBase gadget in Panel.StackedGadgets)
            {
                GalleryFrame frame = gadget as GalleryFrame;
                // The hovered frame is skipped because the OverGadget setter manages its button.
                if (frame != null && frame != OverGadget)
                {
                    frame.DeleteButton.RequestDisabled = !b || !frame.Selected;
                    frame.DeleteButton.Pressed = !frame.DeleteButton.RequestDisabled & bMouseOverButton;
                    if (!frame.DeleteButton.RequestDisabled)
                    {
                        ScaleDeleteButton(frame.DeleteButton);
                    }
                }
            }

            DirtyLayout();
        }

        /// <summary>
        /// Keeps the button at kButtonSize on screen under the clip scale: with a DPI conversion of
        /// 1 and clip scale 0.5 the layout size is 32, shown as 16. The size is truncated to int
        /// and only reassigned when it differs, so repeated calls leave the button unchanged.
        /// </summary>
        private void ScaleDeleteButton(Button _button)
        {
            if (_button != null)
            {
                float clipScale = Layout.ClipScale;

                int size = (int)(kButtonSize * GUILayout.DPIPixelToScreenConversion / clipScale);

                if (_button.Width.value != size || _button.Height.value != size)
                {
                    _button.Width = new GUIAlignmentInput(size, eGUIAlignmentMode.OFFSET);
                    _button.Height = new GUIAlignmentInput(size, eGUIAlignmentMode.OFFSET);
                }
            }
        }

        bool m_bFreezeFrames = false;
        private GalleryFrame m_overGadget = null;

        /// <summary>
        /// If there are active animations, prevent any changes to the list of frames by freezing the
        /// addition of frames
        /// </summary>
        public bool FreezeFrames
        {
            get
            {
                return m_bFreezeFrames;
            }
            set
            {
                // Clearing OverGadget on any change hides the hovered delete button, and
                // OnMouseMoveEvent sets no new one while frozen.
                if (m_bFreezeFrames != value)
                {
                    m_bFreezeFrames = value;
                    AddFrameButton.Deactivated = m_bFreezeFrames;
                    m_addFrameIcon.Deactivated = m_bFreezeFrames;
                    OverGadget = null;
                }
            }
        }

        /// <summary>
        /// Uses the frame index without the half-width offset, so the whole slot counts as that
        /// frame; index -1 (the add button) and indices past the last frame give no hovered frame.
        /// </summary>
        private void OnMouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_bFreezeFrames || RenderOnionSkinRange || !ShowDeleteButtons)
                return;

            GUIBase overGadget  = null;

            if (RelativeContentRect.Contains(new point(_mousex, _mousey)))
            {
                int idx = GetFrameIndex(_mousex, _mousey, false);
                List<GUIBase> gadgets = Panel.StackedGadgets;
                if (idx >= 0 && idx < (gadgets.Count - 1)) {
                    overGadget = gadgets[idx + 1];
                }
            }

            OverGadget = overGadget as GalleryFrame;
        }

        private void OnMouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            OverGadget = null;
        }

        /// <summary>
        /// Nulling the anim list lets pending fade-out callbacks skip their removal after the panel
        /// is gone.
        /// </summary>
        public override void Destroy()
        {
            OnFrameDragged = null;
            m_currentAnims = null;
            foreach (GUIStyle s in m_playbarFrames) {
                s.Destroy();
            }
            base.Destroy();
        }

        /// <summary>
        /// Takes spacing and height from a template gadget: the first frame when there is more than
        /// one frame, otherwise the add button, so all slots are treated as equal width. It then
        /// sets the clip scale so the frame plus playbar height fills the height left after the
        /// scroll bar: 100 high content, a 12 high enabled bar, 78 frame height and a 10 high
        /// playbar give 88 / 88 = scale 1.
        /// </summary>
        private void OnLayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
        {
            List<GUIBase> gadgets = Panel.StackedGadgets;
            m_frameCount = gadgets.Count - 1;

            GUIBase frameGadget = ((m_frameCount > 1) ? gadgets[1] : gadgets[0]);

            float l, r, t, b;
            l = ((frameGadget.MarginLeft != null)   ? frameGadget.MarginLeft.value : 0);
            r = ((frameGadget.MarginRight != null)  ? frameGadget.MarginRight.value : 0);
            t = ((frameGadget.MarginTop != null)    ? frameGadget.MarginTop.value : 0);
            b = ((frameGadget.MarginBottom != null) ? frameGadget.MarginBottom.value : 0);

            m_frameSpacing  = frameGadget.Width.value  + l + r;

            m_frameRect     = frameGadget.RelativeContentRect.Clone();
            m_frameHeight   = frameGadget.Height.value + t + b;

            // _contentArea minus ScrollBar height AND margin
            if (m_scrollBarHeight == 0) {
                ScrollBar sb = ScrollBars[1];
                m_scrollBarHeight = sb.AbsoluteContentRect.h;
            }

            // ScrollBars[1] is used as the horizontal bar, as in ScrollToFrame and DragOverEvent.
            bool isScrollbarEnabled                 = !ScrollBars[1].RequestDisabled;
            float verticalAvailableScreenHeight     = ((isScrollbarEnabled) ? _contentArea.h - m_scrollBarHeight : _contentArea.h);

            if (verticalAvailableScreenHeight > 0)
            {
                float aspectRatio       = 1;
                float frameClipHeight   = m_frameHeight + m_playbarFrames[0].Height.value;
                                        
                float maximumClipScale  = ((verticalAvailableScreenHeight - (ms_scrollbarMargin *GUILayout.DPIPixelToScreenConversion)) / frameClipHeight);

                float totalFrameWidth   = gadgets.Count * m_frameSpacing;
                // If the strip would overflow the width at this scale the bar will be needed, so
                // its height is taken off and the scale recomputed to fit what remains.
                if (!isScrollbarEnabled && (totalFrameWidth * maximumClipScale > _contentArea.w))
                {
                    // We're shutting off the scrollbar, so re-run our scale calculation using our new available height
                    maximumClipScale    = ((verticalAvailableScreenHeight - m_scrollBarHeight - (ms_scrollbarMargin * GUILayout.DPIPixelToScreenConversion)) / frameClipHeight);
                }

                if (maximumClipScale != Layout.ClipScale)
                {
                    Layout.ClipScale    = maximumClipScale;
                }
            }
        }

        /// <summary>
        /// Sets the texture shown for the given frame
        /// </summary>
        /// <param name="_tex"></param>
        public void SetFrameTexture(TextureRef _tex, int _frame)
        {
            // Frame _frame sits at stack index _frame + 1; indices at or past the frame count are
            // ignored.
            List<GUIBase> gadgets   = Panel.StackedGadgets;
            if (_frame < (gadgets.Count - 1))
            {
                GalleryFrame frame  = gadgets[_frame+1] as GalleryFrame;
                if (frame != null)
                {
                    frame.SetTexture(_tex);
                }
            }
        }

        /// <summary>
        /// Removes every frame but keeps the add button at index 0; an empty strip returns at once.
        /// </summary>
        public void RemoveAllFrames()
        {
            List<GUIBase> gadgets   = Panel.StackedGadgets;
            if (gadgets.Count <= 1)
                return;

            // Walks from the end so that removal does not shift the frames still to be visited.
            for (int i = gadgets.Count - 1; i >= 1; --i)
            {
                GUIBase frame   = gadgets[i];
                Panel.RemoveGadget(frame);
                frame.Destroy();
            }
        }

        
        /// <summary>
        /// Spans from the left edge of m_onionF0 to the right edge of m_onionF1 using GetFramePos
        /// slot edges, so with spacing 73, F0 2 and F1 4 give x0 220 and x1 439, a 219 wide band. A
        /// wrapped range is drawn as two quads, from F0 to the end of the last frame and from frame
        /// 0 to the end of F1.
        /// </summary>
        private void RenderOnionSkinBG()
        {
            if (RenderOnionSkinRange)
            {
                if (m_onionF0 > m_onionF1)
                {
                    // draw from center to F0
                    float x0 = GetFramePos(m_onionF0);
                    float x1 = GetFramePos(m_frameCount);

                    Scene.DrawQuad(x0, 0, x1 - x0, m_frameHeight, OnionSkinBGcolour);

                    // draw from 0 to center
                    x0 = GetFramePos(0);
                    x1 = GetFramePos(m_onionF1 + 1) - 1;

                    Scene.DrawQuad(x0, 0, x1 - x0, m_frameHeight, OnionSkinBGcolour);
                }
                else
                {
                    float x0 = GetFramePos(m_onionF0);
                    float x1 = GetFramePos(m_onionF1 + 1);

                    Scene.DrawQuad(x0, 0, x1 - x0, m_frameHeight, OnionSkinBGcolour);
                }
            }
        }

        /// <summary>
        /// Draws the onion band first, then the insert markers, then the playbar, so the playbar
        /// stays on top.
        /// </summary>
        protected void GalleryPanel_ClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            if (RenderOnionSkinRange)
            {
                RenderOnionSkinBG();
            }


            foreach (InsertAnim insertAnim in m_currentAnims) {
                insertAnim.Render();
            }

            float frameSpacing = m_frameSpacing;

            // Only slots in view are drawn: the content width in unscaled units divided by the
            // spacing, rounded up.
            int visibleFrames   = (int)Math.Ceiling(_contentArea.w / Layout.ClipScale / frameSpacing);
            float playbarY      = m_playbarFrames[0].Height.value;

            float xx     = ms_playbarOffset.x;
            float yy     = m_frameHeight + (ms_playbarOffset.y * GUILayout.DPIPixelToScreenConversion);

            float  ww = frameSpacing;
            // Slot at the left edge of the view; slot 0 is the add button, hence frame = slot - 1
            // below, which gives -1 and the empty style for it. With spacing 73 and scroll offset
            // 200 the first slot is 2, drawing starts at x 147 with frame 1.
            int firstVisibleFrame   = (int)(Layout.ClipOffsetX / frameSpacing);
            xx += firstVisibleFrame * frameSpacing;

            for (int i = 0; i < visibleFrames; ++i)
            {
                int frame       = firstVisibleFrame + i - 1;
                int pfIdx       = 0;
                // Slots past the existing frames keep style 0. Onion mode overrides playback:
                // style 3 inside the range, wrapping when F0 > F1; otherwise style 2 up to
                // PlaybackFrame.
                if (frame < m_frameCount && frame >= 0)
                {
                    pfIdx = 1;

                    if (RenderOnionSkinRange)
                    {
                        if (m_onionF0 <= m_onionF1)
                        {
                            if (frame >= m_onionF0 && frame <= m_onionF1)
                                pfIdx = 3;
                        }
                        else
                        {
                            if (frame >= m_onionF0 || frame <= m_onionF1)
                                pfIdx = 3;
                        }
                    }
                    else
                    {
                        if (frame <= PlaybackFrame)
                            pfIdx = 2;
                    }
                }

                m_playbarFrames[pfIdx].Frame.RenderFrame(xx, yy, ww, playbarY, Colour.White);
                xx += frameSpacing;
            }
        }

        /// <summary>
        /// The previous fade-in, if any, is aborted and its marker faded out, then removed from
        /// m_currentAnims when that finishes; an index of -1 starts no new marker.
        /// </summary>
        private void BeginInsertAnim(int _insertIndex)
        {
            // abort any existing anims
            if (m_activeAnim != null)
            {
                InsertAnim anim = m_activeAnim.pObject as InsertAnim;
                AnimationManager.Abort(m_activeAnim);
                
                // run an anim to fade it out instead before deleting
                AnimationManager.Begin(anim, "sprite_gallery_insert_fadeout", () => 
                {
                    if (m_currentAnims != null)
                    {
                        m_currentAnims.Remove(anim);
                    }
                });
            }

            // start a new anim away given a valid insert index
            if (_insertIndex != -1)
            {
                // The rect for the new InsertAnim instance is the top, bottom and x position of the destination pen.
                float w = m_frameSpacing - m_frameRect.w;
                // The marker fills the gap between frames and is centred on the slot boundary:
                // with spacing 73 and frame width 64, w is 9 and x sits 4.5 left of
                // GetFramePos(_insertIndex).
                float x = GetFramePos(_insertIndex) - (w * 0.5f);
                float y = 0;

                InsertAnim anim = new InsertAnim(new rect(x, y, w, m_frameHeight, true));
                m_activeAnim = AnimationManager.Begin(anim, "sprite_gallery_insert_fadein", OnAnimComplete);

                // Added to the drawn list only if the animation started.
                if (m_activeAnim != null)
                {
                    m_currentAnims.Add(anim);
                }
            }
        }

        private void OnAnimComplete()
        {
        }

        /// <summary>
        /// Accepts only frames that belong to the gallery's own sprite; every handler checks just
        /// the first dragged gadget.
        /// </summary>
        private bool CanAcceptDragGadget(GUIBase _dragGadget)
        {
            GalleryFrame frame = _dragGadget as GalleryFrame;
            return (frame != null) && (frame.OwnerSprite == ImageGallery.SpriteResource);
        }

        protected void DragEnterEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                List<GUIBase> gadgets = Panel.StackedGadgets;
                // Stack index minus one gives the frame index; a gadget not found in the stack
                // gives -2.
                if (gadgets.Count > 1)
                    m_draggedFrameIndex = gadgets.IndexOf(_dragGadgets[0]) - 1;
            }
        }

        protected void DragLeaveEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // Leaving the panel clears the drop target, which fades the marker out.
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                DropTargetIndex = -1;
            }
        }

        /// <summary>
        /// Auto-scrolls while the mouse is inside the margin at either edge, faster the deeper it
        /// is, scaled by delta time for a steady speed per second. With margin 32 at clip scale 1,
        /// the mouse 8 px inside the left edge, frame width 64 and a 16 ms frame, the value is -(24
        /// / 32) * 10 * 64 * 0.016, about -7.7, scrolling left.
        /// </summary>
        protected void DragOverEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // check to see if we're over the edge
            // so that we can scroll if we are
            ScrollBar scrollBar = ScrollBars[1];
            if (scrollBar != null)
            {
                float margin = ms_scrollMargin * Layout.ClipScale;
                float offs = _mousex - AbsoluteContentRect.left;
                
                float scrollValue = 0;
                if (offs < margin)
                {
                    scrollValue = -((margin - offs) / margin) * ms_scrollIncrement * m_frameRect.w * (float)IDE.DeltaTime.TotalSeconds;
                }
                else
                {
                    offs = AbsoluteContentRect.right - _mousex;
                    if (offs < margin) {
                        scrollValue = (margin - offs) / margin * ms_scrollIncrement * m_frameRect.w * (float)IDE.DeltaTime.TotalSeconds;
                    }
                }

                if (scrollValue != 0) {
                    scrollBar.Scroll(scrollValue);
                }
            }
        }

        /// <summary>
        /// Ensures that the specified frame gadget is visible, by scrolling it into view
        /// </summary>
        /// <param name="_frame"></param>
        public void ScrollToFrame(GUIBase _frame)
        {
            ScrollBar hScrollBar = ScrollBars[1];
            if (hScrollBar != null)
            {
                // do the scroll in a preProcess - to give the gallery some time
                // to scroll to the top of the frame list.
                WindowManager.OnPreProcess += (_delta) => 
                {
                    float scrollOffset = HorizontalScrollValue;
                    // A negative offset means the frame's left edge, with its margin, lies left of
                    // the view, and scrolling by it brings that edge in; otherwise a positive
                    // right overhang, measured against the view width in unscaled units, scrolls
                    // right by that amount.
                    float offset     = (_frame.RelativeContentRect.left - scrollOffset - _frame.MarginLeft.value);
                    if (offset < 0)
                    {
                        hScrollBar.Scroll(offset);
                    }
                    else
                    {
                        offset       = (_frame.RelativeContentRect.right - (scrollOffset + RelativeContentRect.w/Layout.ClipScale) + _frame.MarginRight.value);
                        if (offset > 0)
                        {
                            hScrollBar.Scroll(offset);
                        }
                    }

                    WindowManager.OnPreProcess.RemoveThis();
                };
            }
        }

        protected GUIBase PreviewDropTargetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // Returns this panel as the target for accepted frames. Dropping at the dragged
            // frame's own index or the one after it would not move the frame, so both clear the
            // marker: dragging frame 3, insertion points 3 and 4 show none.
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                int t = GetFrameIndex(_mousex, _mousey);
                if (t == m_draggedFrameIndex || t == (m_draggedFrameIndex + 1))
                {
                    t = -1;
                }

                if (t != DropTargetIndex)
                {
                    DropTargetIndex = t;
                }

                RequireRender = true;
                return this;
            }

            return null;
        }

        protected bool WillAcceptDragGadgetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            return CanAcceptDragGadget(_dragGadgets[0]);
        }

        protected void GadgetDroppedEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            GalleryFrame frame = _dragGadgets[0] as GalleryFrame;
            if ((frame != null) && frame.OwnerSprite == ImageGallery.SpriteResource)
            {
                // Raises the move with the recorded indices, then resets both to -1; resetting
                // DropTargetIndex also fades the marker out.
                if (OnFrameDragged != null)
                    OnFrameDragged.Throw(m_draggedFrameIndex, DropTargetIndex);

                DropTargetIndex = m_draggedFrameIndex = -1;

                RequireRender = true;
            }
        }

        /// <summary>
        /// Converts the mouse position to a frame index
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <returns></returns>
        public int GetFrameIndex(float _mousex, float _mousey, bool _bHalfWidthOffset = true)
        {
            // get the mouse pos in content space
            float x, y;
            Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out x, out y);
            x -= 2;

            int idx;
            // With the half-width offset the result is the nearest slot boundary, an insertion
            // point; without it, the slot containing x. With spacing 73 and x 150 after the 2 px
            // shift, (150 + 36.5) / 73 truncates to 2, giving insertion 1 between frames 0 and 1,
            // while 150 / 73 = 2 gives frame 1.
            if (_bHalfWidthOffset)
            {
                idx = (int)((x + (m_frameSpacing / 2.0f)) / m_frameSpacing);
            }
            else
            {
                idx = (int)(x / m_frameSpacing);
            }

            // the first frame is our insert marker, all subsequent frames
            // are grab cursors
            idx--;

            // An index equal to m_frameCount is kept as insertion after the last frame; anything
            // beyond becomes -1.
            if (idx > m_frameCount)
            {
                idx = -1;// no insertion
            }

            return idx;
        }

        /// <summary>
        /// Returns the expected x pos of a given sprite frame in this pane
        /// </summary>
        /// <param name="_index"></param>
        public float GetFramePos(int _index)
        {
            // Left edge of slot _index + 1: spacing 73 puts frame 0 at 74 and frame 2 at 220, and
            // GetFramePos(m_frameCount) is the right end of the last frame.
            return  (m_frameSpacing*(float)(_index + 1)) + 1;// +1 for DropMarker frame graphic
        }
    }
}
