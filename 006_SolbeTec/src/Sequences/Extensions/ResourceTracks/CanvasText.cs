/*
 * Draws a text track's item on the sequence canvas and exposes its text settings to the inspector.
 * On each head update the item reads font, text, wrap, alignment and origin from the track's first
 * keyframe. Spacing, frame size and signed-distance-field effect values arrive through
 * QueryUnhandledParameter, between BeforeEvaluateTrack and PostEvaluateTrack. Any change that
 * affects layout sets m_bUpdateText, and PostEvaluateTrack then rebuilds the line layout in
 * UpdateFont. Edits to the font resource reach the item through a change watcher and set
 * m_bRecreateFontTTF, which RenderItem consumes by rebuilding the font before it draws;
 * signed-distance-field fonts first wait out a timer on the process tick. The nested inspectable
 * forwards each inspector property to the item, an inspector extension hides or disables
 * properties by font type and wrap state, and a small panel opens the font editor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Core;
using SolbeTec.Inspector;
using SolbeTec.Utils;
using SolbeTec.Sequences.Helpers;
using SolbeTec.Sequences.Render;

namespace SolbeTec.Sequences.Extensions.ResourceTracks
{
    /// <summary>
    /// Canvas item for one text keyframe. When wrapping, its frame is the text rectangle; its
    /// bounding box size is published through BoundingBoxWidth and BoundingBoxHeight.
    /// </summary>
    public class CanvasText : CanvasFrameItem, STraitBoundingBox
    {
        /// <summary>
        /// Property name the inspector is told to focus on when the item is double-clicked. Because
        /// it uses nameof, it follows a rename of TrackText.
        /// </summary>
        public const String TrackTextPropertyName = nameof(TrackText);

        /// <summary>
        /// Keyframe last handed to the constructor or UpdateHead, and the first value in it.
        /// m_value is null when there is no keyframe, and RenderItem then draws nothing. The
        /// keyframe-backed properties below fall back to the track's first keyframe in that case.
        /// </summary>
        protected Keyframe<AssetTextKeyframe> m_keyframe;
        protected AssetTextKeyframe m_value;

        protected readonly GMTextTrack m_track;

        /// <summary>
        /// Set when a layout input changes: text, font, wrap, alignment, origin, spacing, or frame
        /// size while wrapping. PostEvaluateTrack consumes it by calling UpdateFont and clearing
        /// it. Sources OR their changes in, so several changes in one evaluation cause a single
        /// relayout.
        /// </summary>
        private bool m_bUpdateText = false;

        /// <summary>
        /// Copies of the first keyframe's settings made in UpdateHead, kept so the next update can
        /// tell whether anything changed.
        /// </summary>
        private bool mWrap = false;
        private bool mSplitWords = false;

        /// <summary>
        /// Packed alignment: the low byte holds the horizontal value and the next byte the vertical
        /// one, as HAlign and VAlign unpack them below.
        /// </summary>
        private Int32 mAlignment = 0;
        private eOrigin mOrigin = eOrigin.TopLeft;

        /// <summary>
        /// Written in QueryUnhandledParameter after deltas are applied. mCharSpacing is also passed
        /// to every draw call; line and paragraph spacing only affect layout.
        /// </summary>
        private float mCharSpacing = 0;
        private float mLineSpacing = 0;
        private float mParaSpacing = 0;

        private String m_trackText;

        /// <summary>
        /// Example: mAlignment 0x0201 gives HAlign (eTextAlignment)1 and VAlign (eTextAlignment)2.
        /// Bits above the second byte are ignored.
        /// </summary>
        private eTextAlignment HAlign { get { return (eTextAlignment)(mAlignment & 0xFF); } }
        private eTextAlignment VAlign { get { return (eTextAlignment)((mAlignment >> 8) & 0xFF); } }

        public eOrigin FrameOrigin { get { return mOrigin; } }

        /// <summary>
        /// Only wrapped text resizes its frame when scaled; unwrapped text is sized by its measured
        /// content.
        /// </summary>
        public override bool ScaleResizesFrame
        {
            get
            {
                return this.mWrap;
            }
        }

        /// <summary>
        /// Debounce for signed-distance-field fonts. RequestFontUpdate resets the countdown to this
        /// many milliseconds on each change, so the font is rebuilt once changes have stopped for
        /// that long.
        /// </summary>
        private static int m_SDFFontUpdateDelayMS = 500; // milliseconds to wait before updating font

        /// <summary>
        /// True when the current font uses signed distance fields. It decides whether effect
        /// parameters are reset each evaluation and whether they are passed to the SDF draw call.
        /// </summary>
        private bool mEnableEffects = false;
        private GMFont m_fontRes = null;
        /// <summary>
        /// Set by RequestFontUpdate or ProcessTick and cleared in SetFontTTF. RenderItem rebuilds
        /// the font while it is set.
        /// </summary>
        private bool m_bRecreateFontTTF = false;
        /// <summary>
        /// Font instance for the unit DPI scale. It stays null until SetFontTTF finds one, and
        /// RenderItem draws nothing while it is null.
        /// </summary>
        private FontTTFforDPI m_dpiFont = null;
        /// <summary>
        /// Process-tick subscription, held only while a signed-distance-field rebuild is pending.
        /// It is removed when the timer runs out or the item is destroyed.
        /// </summary>
        private SystemWeakEventRegistration<ProcessEvent> m_registration_ProcessTick = null;
        private double m_fontUpdateTimer = 0;

        /// <summary>
        /// Measured size of the formatted text and its lines, both written by UpdateFont.
        /// m_lineData stays null until a layout has been computed with a font.
        /// </summary>
        private point m_textSize = new point(0, 0);
        private List<TextFormatHelper.LineData> m_lineData = null;
        /// <summary>
        /// Effect values are reset to defaults in BeforeEvaluateTrack and overwritten by each
        /// evaluated parameter. The same instance is passed to every SDF draw.
        /// </summary>
        FontTTFforDPI.SDFEffectParams m_effectParams = new FontTTFforDPI.SDFEffectParams();

        /// <summary>
        /// Assigning a different font moves the change watcher from the old resource to the new one
        /// and rebuilds the font instance at once. Assigning the same font does nothing. Assigning
        /// null only stops watching and leaves m_dpiFont as it was.
        /// </summary>
        private GMFont FontRes
        {
            get
            {
                return this.m_fontRes;
            }
            set
            {
                if (value != this.m_fontRes)
                {
                    if (this.m_fontRes != null)
                    {
                        this.m_fontRes.StopWatchingForChange(this.Font_Changed);
                    }

                    this.m_fontRes = value;

                    if (this.m_fontRes != null)
                    {
                        this.m_fontRes.StartWatchingForChange(this.Font_Changed);
                        this.SetFontTTF();
                    }
                }
            }
        }

        /// <summary>
        /// Without wrapping these follow the measured text, at least 32 each for empty text. With
        /// wrapping they equal the frame. With no font they are 32 by 32.
        /// </summary>
        public float BoundingBoxWidth { get; private set; }
        public float BoundingBoxHeight { get; private set; }
        public polygon OrientedBoundingBox { get; set; }

        /// <summary>
        /// The font comes from the first entry of the given keyframe. Setting FontRes here starts
        /// watching it and builds the font instance before any head update.
        /// </summary>
        public CanvasText(SequenceCanvas _canvas, GMTextTrack _track, Keyframe<AssetTextKeyframe> _keyframe, GMSequence _sequence) :
            base(_canvas, _track, _keyframe, _sequence)
        {
            this.m_track = _track;
            this.m_keyframe = _keyframe;
            this.m_value = this.m_keyframe?.First();

            GMFont font = this.m_value?.Font;
            this.FontRes = font;
        }

        /// <summary>
        /// Drops the tick subscription, then sets FontRes to null so the font resource stops
        /// calling Font_Changed on this item, all before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            this.m_registration_ProcessTick?.Remove();
            this.FontRes = null;

            base.Destroy();
        }

        /// <summary>
        /// Opens the track's inspector focused on the text property, but only when the
        /// double-clicked item is already selected.
        /// </summary>
        public override void OnDoubleClick()
        {
            if (this.IsSelected && this.Track != null)
            {
                InspectorManager.OpenInspector(this.Track, true, CanvasText.TrackTextPropertyName);
            }
        }

        /// <summary>
        /// Caches the keyframe under the head and the text settings, and flags a relayout when any
        /// of those settings changed.
        /// </summary>
        public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
        {
            // m_ignoreUpdate, from the base class, suppresses the whole update, including the base
            // call.
            if (this.m_ignoreUpdate)
            {
                return; // early out
            }

            base.UpdateHead(_headPosition, _keyframe);

            // Switching keyframe recaches m_value. A keyframe of another type becomes null through
            // the as cast, which leaves m_value null.
            if (_keyframe != this.m_keyframe)
            {
                this.m_keyframe = _keyframe as Keyframe<AssetTextKeyframe>;
                this.m_value = this.m_keyframe?.First();
            }

            // retrieves the first available keyframe value
            AssetTextKeyframe kf = this.GetFirstKeyFrame();
            // Text settings come from the track's first keyframe whatever the head position. With
            // no keyframe they fall back to no font, no text, no wrap, alignment 0 and a top-left
            // origin.
            GMFont font = null;
            Boolean wrap = false;
            Boolean splitword = false;
            String text = null;
            Boolean updateText = false;
            int align = 0;
            eOrigin origin = eOrigin.TopLeft;
            if (kf != null)
            {
                font = kf.Font;
                wrap = kf.Wrap;
                splitword = kf.WrapMode == eTextWrapMode.SplitWord;
                text = kf.Text;
                align = kf.Alignment;
                origin = kf.Origin;
            }

            // The change test must run before the fields below are overwritten. Any single
            // difference requests a relayout.
            updateText = font != this.FontRes ||
                         wrap != this.mWrap ||
                         splitword != this.mSplitWords ||
                         text != this.m_trackText ||
                         align != this.mAlignment ||
                         origin != this.mOrigin;

            // Assigning a different font runs SetFontTTF through the setter. SetFontTTF reads
            // m_trackText, which still holds the previous text at this point.
            this.FontRes = font;
            this.m_trackText = text;
            this.mWrap = wrap;
            this.mSplitWords = splitword;
            this.mAlignment = align;
            this.mOrigin = origin;

            // OR-ed in so that a request raised earlier in the same evaluation is kept.
            this.m_bUpdateText |= updateText;

            // Effects follow the font's SDF flag; a null font disables them.
            this.mEnableEffects = this.FontRes?.usesSDF ?? false;
        }

        /// <summary>
        /// Resets effect values before parameters are queried. An effect with no track parameter at
        /// this head then uses its default instead of keeping the previous evaluation's value.
        /// </summary>
        protected override void BeforeEvaluateTrack()
        {
            if (this.mEnableEffects)
            {
                this.m_effectParams.SetDefaults();
            }
        }

        /// <summary>
        /// Runs after all parameters have been queried, so the relayout sees the final spacing and
        /// frame size for this evaluation.
        /// </summary>
        protected override void PostEvaluateTrack()
        {
            base.PostEvaluateTrack();

            if (this.m_bUpdateText)
            {
                this.UpdateFont();
                this.m_bUpdateText = false;
            }
        }

        /// <summary>
        /// Handles the text-specific built-in parameters: each value is read at the head, any
        /// pending user delta is applied, and the result is stored. Only frame size while wrapping
        /// and the three spacing values request a relayout. Effect values only change how the
        /// existing lines are drawn.
        /// </summary>
        protected override void QueryUnhandledParameter(eBuiltinTrack _int, GMBaseTrack _parameter, float _head, float _length)
        {
            Boolean updateText = false;

            GMTrackAdapter adapter = this.Track.adapter<GMTrackAdapter>();

            switch (_int)
            {
                case eBuiltinTrack.FrameSize:
                    {
                        // Components 0 and 1 of the frame size parameter are width and height;
                        // each reads as 0 when unset.
                        float w = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        float h = adapter.getParameter<Single>(_parameter.name, 1, _head, _length, 0.0f);
                        // The change test compares the raw track values with the stored frame
                        // before deltas are added. Unwrapped text ignores frame size for this
                        // test.
                        updateText = this.mWrap && (w != this.mFrameW || h != this.mFrameH);
                        w += this.DeltaFrameW;
                        h += this.DeltaFrameH;
                        // Clamped to at least 1 pixel. Example: a track width of 0.3 with no delta
                        // gives a frame width of 1.
                        this.mFrameW = Math.Max(w, 1);
                        this.mFrameH = Math.Max(h, 1);
                    }
                    break;

                case eBuiltinTrack.CharacterSpacing:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        updateText = p != this.mCharSpacing;
                        this.mCharSpacing = p;
                    }
                    break;

                case eBuiltinTrack.LineSpacing:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        updateText = p != this.mLineSpacing;
                        this.mLineSpacing = p;
                    }
                    break;

                case eBuiltinTrack.ParagraphSpacing:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        updateText = p != this.mParaSpacing;
                        this.mParaSpacing = p;
                    }
                    break;

                case eBuiltinTrack.TextEffectThickness:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        this.m_effectParams.thickness = p;
                    }
                    break;

                case eBuiltinTrack.TextEffectCoreColour:
                    {
                        // Colour defaults differ by effect: core and glow default to white,
                        // outline and shadow default to black.
                        Colour c = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.White);
                        this.ApplyParameterDeltaChangeC(_parameter.name, 0, ref c);
                        this.m_effectParams.coreColour = c;
                    }
                    break;

                case eBuiltinTrack.TextEffectGlowStart:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        this.m_effectParams.glowStart = p;
                    }
                    break;

                case eBuiltinTrack.TextEffectGlowEnd:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        this.m_effectParams.glowEnd = p;
                    }
                    break;

                case eBuiltinTrack.TextEffectGlowColour:
                    {
                        Colour c = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.White);
                        this.ApplyParameterDeltaChangeC(_parameter.name, 0, ref c);
                        this.m_effectParams.glowColour = c;
                    }
                    break;

                case eBuiltinTrack.TextEffectOutlineDist:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        this.m_effectParams.outlineDistance = p;
                    }
                    break;

                case eBuiltinTrack.TextEffectOutlineColour:
                    {
                        Colour c = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.Black);
                        this.ApplyParameterDeltaChangeC(_parameter.name, 0, ref c);
                        this.m_effectParams.outlineColour = c;
                    }
                    break;

                case eBuiltinTrack.TextEffectShadowSoftness:
                    {
                        float p = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref p);
                        this.m_effectParams.dropShadowSoftness = p;
                    }
                    break;

                case eBuiltinTrack.TextEffectShadowOffset:
                    {
                        // Shadow offset is one two-component parameter, and x and y each get their
                        // own delta.
                        float x = adapter.getParameter<Single>(_parameter.name, 0, _head, _length, 0.0f);
                        float y = adapter.getParameter<Single>(_parameter.name, 1, _head, _length, 0.0f);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 0, ref x);
                        this.ApplyParameterDeltaChangeF(_parameter.name, 1, ref y);
                        this.m_effectParams.dropShadowOffsetX = x;
                        this.m_effectParams.dropShadowOffsetY = y;
                    }
                    break;

                case eBuiltinTrack.TextEffectShadowColour:
                    {
                        Colour c = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.Black);
                        this.ApplyParameterDeltaChangeC(_parameter.name, 0, ref c);
                        this.m_effectParams.dropShadowColour = c;
                    }
                    break;
            }

            this.m_bUpdateText |= updateText;
        }

        /// <summary>
        /// Reports the font taken from the keyframe, not the track's default resource used by
        /// FontResourceId.
        /// </summary>
        public override ResourceBase GetResourceId()
        {
            return this.FontRes;
        }

        /// <summary>
        /// Recording hands the pending user deltas to SaveDeltas, passing on whether a keyframe may
        /// be created.
        /// </summary>
        protected override void RecordSequenceState(Boolean _autoCreateKeyframe)
        {
            this.SaveDeltas(_autoCreateKeyframe);
        }

        /// <summary>
        /// No ghosted rendering while the canvas is resizing a frame.
        /// </summary>
        protected override bool ShouldRenderGhosted()
        {
            return base.ShouldRenderGhosted() && this.Canvas.MouseAction != eUserInteraction.ResizeFrame;
        }

        /// <summary>
        /// Draws the cached lines. Layout is only recomputed here when a font rebuild is pending.
        /// </summary>
        protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
        {
            if (!this.Visible)
            {
                return;
            }

            if (this.m_value == null)
            {
                return;
            }

            // A content area of 1 pixel or less in either direction draws nothing.
            if (_contentarea.w <= 1 || _contentarea.h <= 1)
            {
                return; // surface too small to render
            }

            // Consumes a pending font rebuild: SetFontTTF clears the flag, UpdateFont relayouts
            // with the new metrics, and the canvas is asked to defer a redisplay at the current
            // head position.
            if (this.m_bRecreateFontTTF)
            {
                this.SetFontTTF();
                this.UpdateFont();

                this.Canvas.DeferDisplaySequence(this.Canvas.Sequence.headPosition, false);
            }

            // If any of these pieces is missing there is nothing to draw.
            if (this.FontRes == null || this.m_dpiFont == null || this.m_lineData == null)
            {
                return; // font isn't loaded
            }

            // Only wrapped text is clipped, and only when it exceeds the content area by more than
            // 2 pixels. For a 100-wide area, text 101.5 wide draws unclipped, while text 103 wide
            // first pushes a stencil covering the area.
            Boolean needStencil = this.mWrap && (this.m_textSize.x > _contentarea.w + 2 || this.m_textSize.y > _contentarea.h + 2);
            if (needStencil)
            {
                ClippingMask.PushStencil();
                Graphics.Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, Colour.White);
                ClippingMask.DoIncrAgainstStencil();
            }

            // The final blended colour tints every line.
            Colour c = this.FinalBlendColor;

            int fontHeight = this.m_dpiFont.FontHeight;

            foreach (TextFormatHelper.LineData line in this.m_lineData)
            {
                // Lines are culled against a top of 0 and the content area's bottom. A line that
                // is only partly inside is still drawn.
                if (line.y + fontHeight <= 0)
                {
                    continue; // early out; text is above top of rendered area
                }
                if (line.y >= _contentarea.bottom)
                {
                    continue; // early out; text is below bottom of rendered area
                }

                if (!this.FontRes.usesSDF)
                {
                    // Both draw paths add the font's cached descender to the line's y. Character
                    // spacing is the same for every line; word spacing comes per line from the
                    // layout.
                    this.m_dpiFont.DrawTextLtoR(line.text, line.x, line.y + this.m_dpiFont.m_cachedDescender, fontHeight, c, this.mCharSpacing, line.wordSpacing, _contentarea);
                }
                else
                {
                    // Effects are passed only when enabled; passing null draws plain SDF text.
                    FontTTFforDPI.SDFEffectParams effect = (this.mEnableEffects) ? this.m_effectParams : null;
                    this.m_dpiFont.DrawTextSDF(line.text, line.x, line.y + this.m_dpiFont.m_cachedDescender, fontHeight, c, this.mCharSpacing, line.wordSpacing, _contentarea, effect);
                }
            }
            
            // Pops the stencil pushed above, so push and pop stay paired.
            if (needStencil)
            {
                ClippingMask.PopStencil();
            }
        }

        protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
        {
        }

        /// <summary>
        /// Handles property changes on the watched font resource. Only name, style, size, SDF
        /// spread and the SDF flag lead to a rebuild; other properties are only logged.
        /// </summary>
        private void Font_Changed(object _sender, String _property)
        {
            if (!(_sender is GMFont fnt))
            {
                return;
            }

            System.Console.WriteLine("Font {0} changed: '{1}'", fnt.name, _property);

            if (_property == "fontName" || _property == "styleName" || _property == "size" || _property == "sdfSpread" || _property == "usesSDF")
            {
                this.RequestFontUpdate();
            }
        }

        /// <summary>
        /// For signed-distance-field fonts, each request restarts the countdown and replaces any
        /// previous tick subscription, so a burst of changes gives one rebuild. Other fonts flag
        /// the rebuild at once and ask the canvas to render its items.
        /// </summary>
        private void RequestFontUpdate()
        {
            if (this.FontRes?.usesSDF ?? false)
            {
                // when the font uses signed distance fields we need to wait
                // for a short period before we can trigger a rebake of the
                // font due to format conversion work required by the backend
                // (this is okay for quickly iterating on text properties)

                this.m_fontUpdateTimer = CanvasText.m_SDFFontUpdateDelayMS;
                // Removing the old subscription first keeps at most one alive.
                this.m_registration_ProcessTick?.Remove();
                this.m_registration_ProcessTick = WindowManager.OnProcess.DoEveryTime(this.ProcessTick);
            }
            else
            {
                // other fonts don't have this issue (and some backends actually
                // require that we create a new texture for AA states :/)

                this.m_bRecreateFontTTF = true;
                this.Canvas.RequireRenderItems = true;
            }
        }

        /// <summary>
        /// Example: with 500 ms pending and 16 ms ticks, the 32nd tick takes the timer to -12 and
        /// sets the rebuild flag. The subscription then removes itself, so the countdown fires
        /// once.
        /// </summary>
        private void ProcessTick(TimeSpan _delta)
        {
            this.m_fontUpdateTimer -= _delta.TotalMilliseconds;
            if (this.m_fontUpdateTimer <= 0)
            {
                this.m_bRecreateFontTTF = true;
                this.Canvas.RequireRenderItems = true;
                this.m_registration_ProcessTick?.Remove();
            }
        }

        /// <summary>
        /// Builds the font instance for the current FontRes. FontRes must be non-null, because it
        /// is read without a check.
        /// </summary>
        private void SetFontTTF()
        {
            // Cleared first, so a rebuild pending in RenderItem counts as done.
            this.m_bRecreateFontTTF = false;

            eFontStyleFlags styleFlags = eFontStyleFlags.None;
            if (this.FontRes.bold)
            {
                styleFlags |= eFontStyleFlags.Bold;
            }

            if (this.FontRes.italic)
            {
                styleFlags |= eFontStyleFlags.Italic;
            }

            FaceOpDescriptor faceOp = new FaceOpDescriptor();
            FontHelper.SetFaceDescriptorFromFont(faceOp, this.FontRes);

            // Signed-distance-field fonts use SDF mode, mono anti-aliasing uses bitmaps, and
            // everything else uses vector glyphs.
            eRenderMode rendermode;
            if (this.FontRes.usesSDF)
            {
                rendermode = eRenderMode.SDF;
                // The SDF spread is held by FontManager, so it is only changed when it differs
                // from this font's value.
                if (FontManager.GetSDFSpread() != this.FontRes.sdfSpread)
                {
                    FontManager.SetSDFSpread((uint)this.FontRes.sdfSpread);
                }
            }
            else if (this.FontRes.AntiAlias == eAntiAliasMode.Mono)
            {
                rendermode = eRenderMode.Bitmap;
            }
            else
            {
                rendermode = eRenderMode.Vector;
            }

            FontTTF font = FontManager.GetFont(this.FontRes.fontName, this.FontRes.styleName, this.FontRes.size, styleFlags, rendermode, faceOp, (UInt32)this.FontRes.sdfSpread, false);

            // This item draws with the unit-DPI variant. A failed lookup leaves m_dpiFont null,
            // and drawing stops.
            this.m_dpiFont = font?.FindByDPI(Dpi.UnitScale);

            // Empty text requests no characters.
            if (!String.IsNullOrEmpty(this.m_trackText))
            {
                // this will be used to determine the maximum height for the text
                uint[] chars = this.m_trackText.ToCharArray().Select(_c => (uint)_c).ToArray();
                m_dpiFont?.RequestCharacters(chars, true);
            }
        }

        /// <summary>
        /// Updates the internal sentence data and stores the size of this formatted text.
        /// </summary>
        private void UpdateFont()
        {
            // Clears the base polygon cache and asks for a redraw before anything else, so both
            // happen even when no font is available.
            if (this.m_polygonCache != null)
            {
                this.m_polygonCache.Clear();
            }

            this.Canvas.RequireRenderItems = true;

            // Without a font the box falls back to 32 by 32, and the previous line data and origin
            // are left unchanged.
            if (this.m_fontRes == null || this.m_dpiFont == null)
            {
                // cannot render anything
                this.BoundingBoxWidth = this.BoundingBoxHeight = 32;
                return;
            }

            // Wrapped text uses the frame as its box. The layout below may measure larger than the
            // frame, and RenderItem then clips it.
            if (this.mWrap)
            {
                // consider the supplied size as the desired text rectangle
                this.BoundingBoxWidth = this.mFrameW;
                this.BoundingBoxHeight = this.mFrameH;
            }

            // The frame size is passed as the bound whether or not wrapping is on.
            point bounds = new point(this.mFrameW, this.mFrameH);
            this.m_lineData = TextFormatHelper.CalculateFormattedText(this.m_trackText, this.m_dpiFont, this.mWrap, this.mSplitWords, this.mCharSpacing,
                                                                        this.mLineSpacing, this.mParaSpacing, this.HAlign, this.VAlign, bounds, out this.m_textSize,
                                                                        this.FontRes.ranges);

            // Unwrapped text takes its box from the measured size. Example: empty text measuring 0
            // by 0 gets a 32 by 32 box.
            if (!this.mWrap)
            {
                this.BoundingBoxWidth = this.m_textSize.x;
                this.BoundingBoxHeight = this.m_textSize.y;
                if (String.IsNullOrEmpty(this.m_trackText))
                {
                    this.BoundingBoxWidth = Math.Max(this.BoundingBoxWidth, 32);
                    this.BoundingBoxHeight = Math.Max(this.BoundingBoxHeight, 32);
                }
            }

            // For wrapped text the origin is placed within the frame, for unwrapped text within
            // the measured text; the result is stored as the source origin.
            float origin_x, origin_y;
            if (this.mWrap)
            {
                eOriginMethods.GetOriginPos(this.mOrigin, bounds.x, bounds.y, out origin_x, out origin_y);
            }
            else
            {
                eOriginMethods.GetOriginPos(this.mOrigin, this.m_textSize.x, this.m_textSize.y, out origin_x, out origin_y);
            }
            this.SourceOriginX = origin_x;
            this.SourceOriginY = origin_y;
        }

        /// <summary>
        /// Creates the inspectable on first use and reuses it afterwards.
        /// </summary>
        public override IInspectable InspectableObject
        {
            get
            {
                if (this.m_inspectableItem == null)
                {
                    this.m_inspectableItem = new CTextInspectable(this);
                }
                return this.m_inspectableItem;
            }
        }

        /// <summary>
        /// Returns the first value of the track's first keyframe. It returns null when there is no
        /// track, no keyframe, or the value is not an AssetTextKeyframe.
        /// </summary>
        private AssetTextKeyframe GetFirstKeyFrame()
        {
            IReadOnlyList<IKeyframe> keyframes = this.m_track?.keyframes?.GetKeyframes();
            if (keyframes != null && keyframes.Count > 0)
            {
                return keyframes[0].First() as AssetTextKeyframe;
            }
            return null;
        }

        /// <summary>
        /// The track's default resource, separate from the per-keyframe font in FontRes. Setting it
        /// is ignored on a locked item. Otherwise the track adapter changes the resource, and the
        /// canvas stores it as its default text track font.
        /// </summary>
        protected GMFont FontResourceId
        {
            get
            {
                return this.m_track?.getDefaultResource() as GMFont;
            }
            set
            {
                if (this.Locked)
                {
                    return;
                }

                GMResourceTrackAdapter adapter = this.m_track?.adapter<GMResourceTrackAdapter>();
                adapter?.ChangeResource(value);

                if (this.Canvas != null)
                {
                    this.Canvas.DefaultTextTrackFont = value;
                }
            }
        }

        /// <summary>
        /// Keyframe-backed properties read and write the cached keyframe value, falling back to the
        /// track's first keyframe. With neither, reads return defaults and writes are dropped.
        /// Writing a value equal to the current one does nothing.
        /// </summary>
        protected String TrackText
        {
            get
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                return kf?.Text ?? String.Empty;
            }
            set
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                if (kf != null && kf.Text != value)
                {
                    kf.Text = value;
                    // Assigns the track's keyframes back to itself after the in-place edit; each
                    // keyframe-backed setter below does the same.
                    this.m_track.keyframes = this.m_track.keyframes;
                }
            }
        }

        /// <summary>
        /// Turning wrap on seeds the frame size before the keyframes are reassigned.
        /// </summary>
        protected Boolean WrapText
        {
            get
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                return kf != null && kf.Wrap;
            }
            set
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                if (kf != null && kf.Wrap != value)
                {
                    kf.Wrap = value;
                    if (value)
                    {
                        this.InitFrameSizeParam();
                    }
                    this.m_track.keyframes = this.m_track.keyframes;
                }
            }
        }

        protected eTextWrapMode WrapMode
        {
            get
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                return kf != null ? kf.WrapMode : eTextWrapMode.Word;
            }
            set
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                if (kf != null && kf.WrapMode != value)
                {
                    kf.WrapMode = value;
                    this.m_track.keyframes = this.m_track.keyframes;
                }
            }
        }

        /// <summary>
        /// Seeds the frame from the current box, capped at 500, but only when the track has no
        /// frameSize parameter. Example: an unwrapped box of 820 by 40 becomes a 500 by 40 frame.
        /// </summary>
        private void InitFrameSizeParam()
        {
            if (this.m_track?.adapter<GMTrackAdapter>()?.getParameterByName("frameSize") == null)
            {
                this.FrameW = Math.Min(this.BoundingBoxWidth, 500);
                this.FrameH = Math.Min(this.BoundingBoxHeight, 500);
            }
        }

        protected int TextAlign
        {
            get
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                return kf != null ? kf.Alignment : 0;
            }
            set
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                if (kf != null && kf.Alignment != value)
                {
                    kf.Alignment = value;
                    this.m_track.keyframes = this.m_track.keyframes;
                }
            }
        }

        protected eOrigin TextOrigin
        {
            get
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                return kf != null ? kf.Origin : eOrigin.TopLeft;
            }
            set
            {
                AssetTextKeyframe kf = this.m_value ?? this.GetFirstKeyFrame();
                if (kf != null && kf.Origin != value)
                {
                    kf.Origin = value;
                    this.m_track.keyframes = this.m_track.keyframes;
                }
            }
        }

        /// <summary>
        /// Setting a different size flags a relayout. The value, its delta and the dirty flag then
        /// go to the base helper under the frameSize parameter.
        /// </summary>
        protected float FrameW
        {
            get
            {
                return this.mFrameW;
            }
            set
            {
                this.m_bUpdateText |= value != this.mFrameW;
                this.ApplyParameterValue(value, ref this.mFrameW, ref this.DeltaFrameW, ref this.DirtyFrame, "frameSize");
            }
        }

        protected float FrameH
        {
            get
            {
                return this.mFrameH;
            }
            set
            {
                this.m_bUpdateText |= value != this.mFrameH;
                this.ApplyParameterValue(value, ref this.mFrameH, ref this.DeltaFrameH, ref this.DirtyFrame, "frameSize");
            }
        }

        /// <summary>
        /// Spacing and effect properties read and write the track parameter at the head through
        /// base helpers. Their name strings must match the InspectorModifiesTrack names below
        /// exactly, including the texteffect_ versus textEffect_ casing.
        /// </summary>
        protected float CharSpacing
        {
            get { return this.GetHeadParameterValueF("characterSpacing", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "characterSpacing", 0, null); }
        }

        protected float LineSpacing
        {
            get { return this.GetHeadParameterValueF("lineSpacing", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "lineSpacing", 0, null); }
        }

        protected float ParagraphSpacing
        {
            get { return this.GetHeadParameterValueF("paragraphSpacing", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "paragraphSpacing", 0, null); }
        }

        protected float Thickness
        {
            get { return this.GetHeadParameterValueF("texteffect_thickness", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "texteffect_thickness", 0, null); }
        }

        protected Colour CoreColour
        {
            get { return this.GetHeadParameterValueC("texteffect_coreColour", 0, Colour.White); }
            set { this.ApplyHeadParameterValue(value, "texteffect_coreColour", 0, null); }
        }

        protected float GlowStart
        {
            get { return this.GetHeadParameterValueF("texteffect_glowStart", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "texteffect_glowStart", 0, null); }
        }

        protected float GlowEnd
        {
            get { return this.GetHeadParameterValueF("texteffect_glowEnd", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "texteffect_glowEnd", 0, null); }
        }

        protected Colour GlowColour
        {
            get { return this.GetHeadParameterValueC("texteffect_glowColour", 0, Colour.White); }
            set { this.ApplyHeadParameterValue(value, "texteffect_glowColour", 0, null); }
        }

        protected float OutlineDist
        {
            get { return this.GetHeadParameterValueF("texteffect_outlineDist", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "texteffect_outlineDist", 0, null); }
        }

        protected Colour OutlineColour
        {
            get { return this.GetHeadParameterValueC("texteffect_outlineColour", 0, Colour.Black); }
            set { this.ApplyHeadParameterValue(value, "texteffect_outlineColour", 0, Colour.Black); }
        }

        protected float ShadowSoftness
        {
            get { return this.GetHeadParameterValueF("textEffect_shadowSoftness", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "textEffect_shadowSoftness", 0, null); }
        }

        protected float ShadowOffsetX
        {
            get { return this.GetHeadParameterValueF("textEffect_shadowOffset", 0, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "textEffect_shadowOffset", 0, null); }
        }

        /// <summary>
        /// Y is component 1 of the same shadow offset parameter whose component 0 is X.
        /// </summary>
        protected float ShadowOffsetY
        {
            get { return this.GetHeadParameterValueF("textEffect_shadowOffset", 1, 0.0f); }
            set { this.ApplyHeadParameterValue(value, "textEffect_shadowOffset", 1, null); }
        }

        protected Colour ShadowColour
        {
            get { return this.GetHeadParameterValueC("textEffect_shadowColour", 0, Colour.Black); }
            set { this.ApplyHeadParameterValue(value, "textEffect_shadowColour", 0, Colour.Black); }
        }

        /// <summary>
        /// Inspector extension for text inspectables. With several targets selected, the SDF effect
        /// category shows if any target's track font uses signed distance fields, and the no-SDF
        /// panel shows otherwise. Frame size and split words stay disabled unless at least one
        /// target wraps. The check uses the track's default font, not the keyframe font.
        /// </summary>
        public class CanvasTextInspectorExt : CanvasItemInspectorExt
        {
            public override Type SupportedType => typeof(CTextInspectable);
            public override Boolean ShowOpenEditor => false;
            public override void Update(IInspectorModule _module, IList<Object> _targets)
            {
                bool anySDF = _targets.Any(_o => (_o as CTextInspectable)?.FontResourceId?.usesSDF ?? false);
                _module.HideCategory("Category_SDFEffects", !anySDF);
                _module.HideCategory("Category_SDFEffects_NoSDF", anySDF);

                bool anyWrap = _targets.Any(_o => (_o as CTextInspectable)?.Wrap ?? false);
                _module.DisableProperty("FrameH", !anyWrap, false);
                _module.DisableProperty("FrameW", !anyWrap, false);
                _module.DisableProperty("SplitWords", !anyWrap, false);
            }
        }

        /// <summary>
        /// Inspector view of one CanvasText: every property forwards to the item, and the Order
        /// values set the display order.
        /// </summary>
        protected class CTextInspectable : CItemInspectable
        {
            public CanvasText Item { get { return (CanvasText)this.m_item; } }

            public CTextInspectable(CanvasItem _item) : base(_item) { }

            public override String GetTypeName(Boolean _plural)
            {
                return _plural ? "SeqTextTrack_Plural" : "SeqTextTrack_Singular";
            }

            [InspectableAssetRef(typeof(GMFont), "Inspector_AssetRefFW", CustomLayout = "Inspector_AssetRefInspect", Category = "Inspector_Category_Properties", HasDefault = false, Order = 200)]
            public GMFont FontResourceId { get { return this.Item.FontResourceId; } set { this.Item.FontResourceId = value; } }

            [Inspectable("Track_Text", CustomLayout = "Inspector_MultiString", Category = "Inspector_Category_Properties", Order = 210)]
            public String TrackText { get { return this.Item.TrackText; } set { this.Item.TrackText = value; } }

            [InspectorModifiesTrack("blend_multiply")]
            [Inspectable("Track_Color", Category = "Inspector_Category_Properties", Order = 220)]
            public Colour ColourMultiply { get { return this.Item.ColourMultiply; } set { this.Item.ColourMultiply = value; } }

            [Inspectable("Inspector_Alignment", CustomLayout = "Inspector_TextAlignPanel", Category = "Inspector_Category_Properties", LocalisedDescription = "Inspector_JustifyTT", Separator = true, Order = 230)]
            public int Alignment { get { return this.Item.TextAlign; } set { this.Item.TextAlign = value; } }

            [Inspectable("CanvasText_TextOrigin", Category = "Inspector_Category_Properties", LocalisedDescription = "CanvasText_TextOriginTT", Order = 235, EnumOrder = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 })]
            public eOrigin TextOrigin { get { return this.Item.TextOrigin; } set { this.Item.TextOrigin = value; } }

            [InspectorModifiesTrack("characterSpacing")]
            [Inspectable("CanvasText_CharSpacing", Category = "Inspector_Category_Properties", Order = 240)]
            public float CharacterSpacing { get { return this.Item.CharSpacing; } set { this.Item.CharSpacing = value; } }

            [InspectorModifiesTrack("lineSpacing")]
            [Inspectable("CanvasText_LineSpacing", Category = "Inspector_Category_Properties", Order = 250)]
            public float LineSpacing { get { return this.Item.LineSpacing; } set { this.Item.LineSpacing = value; } }

            [InspectorModifiesTrack("paragraphSpacing")]
            [Inspectable("CanvasText_ParaSpacing", Category = "Inspector_Category_Properties", Order = 260)]
            public float ParagraphSpacing { get { return this.Item.ParagraphSpacing; } set { this.Item.ParagraphSpacing = value; } }

            [InspectorModifiesTrack("frameSize")]
            [InspectableLowerBound(LocalisedName = "CanvasItem_Frame", FieldName = "Inspector_Field_Width", Category = "Inspector_Category_Properties", LowerBound = 1, Separator = true, Order = 300)]
            public float FrameW { get { return this.Item.FrameW; } set { this.Item.FrameW = value; } }

            [InspectorModifiesTrack("frameSize")]
            [InspectableLowerBound(LocalisedName = "CanvasItem_Frame", FieldName = "Inspector_Field_Height", Category = "Inspector_Category_Properties", LowerBound = 1, Order = 310)]
            public float FrameH { get { return this.Item.FrameH; } set { this.Item.FrameH = value; } }

            [Inspectable("CanvasItem_Wrap", Category = "Inspector_Category_Properties", Order = 320)]
            public bool Wrap { get { return this.Item.WrapText; } set { this.Item.WrapText = value; } }

            /// <summary>
            /// Split words is a bool view of the wrap mode: true maps to SplitWord and false to
            /// Word.
            /// </summary>
            [Inspectable("CanvasItem_WrapSplitWord", Category = "Inspector_Category_Properties", LocalisedDescription = "CanvasItem_WrapSplitWordTT", SameLine = true, Order = 325)]
            public bool SplitWords { get { return this.Item.WrapMode == eTextWrapMode.SplitWord; } set { this.Item.WrapMode = value ? eTextWrapMode.SplitWord : eTextWrapMode.Word; } }

            [Inspectable("", Category = "Category_SDFEffects_NoSDF", CustomLayout = "Inspector_NoSDFPanel", Order = 400)]
            public Boolean _noSDFProp { get; set; }

            [InspectorModifiesTrack("texteffect_thickness")]
            [InspectableRange(LocalisedName = "Track_TextEffect_Thickness", Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_TextHeading", Slider = true, DataType = eInspectorRangeType.Float, MinRange = -32.0f, MaxRange = 32.0f, StepIncrement = 0.2f, Order = 410)]
            public float Thickness { get { return this.Item.Thickness; } set { this.Item.Thickness = value; } }

            [InspectorModifiesTrack("texteffect_coreColour")]
            [Inspectable("Track_TextEffect_CoreColour", Category = "Category_SDFEffects", Order = 420)]
            public Colour CoreColour { get { return this.Item.CoreColour; } set { this.Item.CoreColour = value; } }

            [InspectorModifiesTrack("texteffect_glowEnd")]
            [InspectableRange(LocalisedName = "Track_TextEffect_GlowEnd", Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_GlowHeading", Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.1f, MinRange = 0.0f, MaxRange = 64.0f, Order = 440)]
            public float GlowEnd { get { return this.Item.GlowEnd; } set { this.Item.GlowEnd = value; } }

            [InspectorModifiesTrack("texteffect_glowStart")]
            [InspectableRange(LocalisedName = "Track_TextEffect_GlowStart", Category = "Category_SDFEffects", Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.2f, MinRange = 0.0f, MaxRange = 64.0f, Order = 450)]
            public float GlowStart { get { return this.Item.GlowStart; } set { this.Item.GlowStart = value; } }

            [InspectorModifiesTrack("texteffect_glowColour")]
            [Inspectable("Track_TextEffect_GlowColour", Category = "Category_SDFEffects", Order = 460)]
            public Colour GlowColour { get { return this.Item.GlowColour; } set { this.Item.GlowColour = value; } }

            [InspectorModifiesTrack("texteffect_outlineDist")]
            [InspectableRange(LocalisedName = "Track_TextEffect_OutlineDistance", Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_Outline", Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.2f, MinRange = 0.0f, MaxRange = 64.0f, Order = 480)]
            public float OutlineDistance { get { return this.Item.OutlineDist; } set { this.Item.OutlineDist = value; } }

            [InspectorModifiesTrack("texteffect_outlineColour")]
            [Inspectable("Track_TextEffect_OutlineColour", Category = "Category_SDFEffects", Order = 490)]
            public Colour OutlineColour { get { return this.Item.OutlineColour; } set { this.Item.OutlineColour = value; } }

            [InspectorModifiesTrack("textEffect_shadowSoftness")]
            [InspectableRange(LocalisedName = "Track_TextEffect_ShadowSoftness", Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_Shadow", Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.5f, MinRange = 0.0f, MaxRange = 64.0f, Order = 510)]
            public float ShadowSoftness { get { return this.Item.ShadowSoftness; } set { this.Item.ShadowSoftness = value; } }

            [InspectorModifiesTrack("textEffect_shadowOffset")]
            [Inspectable("Track_TextEffect_ShadowOffset", FieldName = "Inspector_Field_X", Category = "Category_SDFEffects", Order = 520)]
            public float ShadowOffsetX { get { return this.Item.ShadowOffsetX; } set { this.Item.ShadowOffsetX = value; } }

            [InspectorModifiesTrack("textEffect_shadowOffset")]
            [Inspectable("Track_TextEffect_ShadowOffset", FieldName = "Inspector_Field_Y", Category = "Category_SDFEffects", Order = 530)]
            public float ShadowOffsetY { get { return this.Item.ShadowOffsetY; } set { this.Item.ShadowOffsetY = value; } }

            [InspectorModifiesTrack("textEffect_shadowColour")]
            [Inspectable("Track_TextEffect_ShadowColour", Category = "Category_SDFEffects", Order = 540)]
            public Colour ShadowColour { get { return this.Item.ShadowColour; } set { this.Item.ShadowColour = value; } }
        }

        /// <summary>
        /// Custom panel shown in the no-SDF category. Its button opens the font editor for the
        /// first inspected target's track font.
        /// </summary>
        public class InspectorTextNoSDFPanel : StackPanel, IInspectorRootGadget
        {
            private Button mEditFontBtn = null;

            public Boolean IsExpanded { get; set; } = true;

            public InspectorTextNoSDFPanel()
            {
                this.AllowInspectableBinding = true;
                this.StackOrder = eStackOrder.Vertical;
                this.ResizeMode = eStackPanelResizeMode.ParentScale;
                // The button lookup waits until the layout exists and runs once.
                this.OnLayoutCreated.DoOnce(this.ThisLayoutCreated);
            }

            private void ThisLayoutCreated()
            {
                this.mEditFontBtn = this.FindGadget<Button>("btn_edit_font", true);
                if (this.mEditFontBtn != null)
                {
                    this.mEditFontBtn.OnButtonClick.DoEveryTime(this.OpenFontEditor);
                }
            }

            private void OpenFontEditor()
            {
                // Only the first target is used when several are selected, and nothing happens if
                // it has no font.
                CTextInspectable data = this.InspectableInvocationTargets?.FirstOrDefault() as CTextInspectable;
                if (data != null)
                {
                    GMFont fnt = data.FontResourceId;
                    if (fnt != null)
                    {
                        ResourcesHelper.OpenResourceEditor(fnt, null, null);
                    }
                }
            }

            /// <summary>
            /// The root-gadget name members do nothing: no child counts as the name gadget, and
            /// name or tooltip updates are ignored.
            /// </summary>
            public bool IsNameGadget(GUIBase _gadget)
            {
                return false;
            }

            public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
            {
            }

            public void SetNameAndTooltip(string _name, string _tooltip)
            {
            }
        }
    }
}
