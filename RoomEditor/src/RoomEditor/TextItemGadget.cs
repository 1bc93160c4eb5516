/*
 * Draws a room text item and measures it: the gadget watches the item and its font for property
 * changes, sets dirty flags, and rebuilds the DPI font and the line layout lazily, in GetTextArea,
 * GetItemOBB or the render callback, before use. Font changes for SDF fonts are delayed 500 ms
 * through a process-tick registration, while other fonts rebuild on the next render. Layout fills
 * m_lineData and a measured size clamped to at least 4, then raises a "textArea" change.
 * GetTextItemArea measures an item without any gadget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Helpers;
using SolbeTec.Sequences.Render;
using SolbeTec.Utils;
using SolbeTec.Plugins.RoomEditor;
using RoomEditor.Tools;

namespace RoomEditor
{
    class TextItemGadget : GUIBase
    {
        private GMRTextItem mTextItem;
        public ImageInfo ImageInfo { get; set; }
        /// <summary>
        /// Set whenever the layout must be recomputed; UpdateTextFormatting clears it on entry, and
        /// GetTextArea, GetItemOBB and rendering run it first when set.
        /// </summary>
        public bool mbUpdateText { get; private set; }
        /// <summary>
        /// DPI-specific font used for layout and drawing; cleared on every font swap and rebuilt by
        /// SetFontTTF.
        /// </summary>
        FontTTFforDPI m_dpiFont;
        private List<TextFormatHelper.LineData> m_lineData;
        private bool m_bRecreateFontTTF;
        private GMFont FontRes { get; set; }

        /// <summary>
        /// Changing the font moves the change subscription to the new font, drops the cached DPI
        /// font, records it as the text tool's last used font and rebuilds the DPI font at once.
        /// Assigning the current font does nothing; assigning null leaves no DPI font, so nothing
        /// is drawn.
        /// </summary>
        private GMFont mFont
        {
            get => FontRes;
            set
            {
                if(value != FontRes)
                {
                    if (FontRes != null)
                    {
                        FontRes.StopWatchingForChange(TextItem_FontChanged);
                    }

                    FontRes = value;
                    m_dpiFont = null;

                    if (FontRes != null)
                    {
                        FontRes.StartWatchingForChange(TextItem_FontChanged);

                        RoomEditor_TextTool.LastUsedFont = FontRes;

                        SetFontTTF();
                    }
                }
            }
        }

        public GMRTextItem TextItem
        {
            get => mTextItem;
            // Swapping items moves the change subscription to the new item and re-derives the font
            // from its fontId.
            private set
            {
                if(value != mTextItem)
                {
                    if(mTextItem != null)
                    {
                        mTextItem.StopWatchingForChange(TextItem_OnChanged);
                    }

                    mTextItem = value;

                    if(mTextItem != null)
                    {
                        mTextItem.StartWatchingForChange(TextItem_OnChanged);
                    }

                    // mTextItem must already hold the new item here, because the font setter calls
                    // SetFontTTF, which reads TextItem.
                    mFont = mTextItem?.fontId;
                }
            }
        }

        /// <summary>
        /// Layout-affecting properties only set the dirty flag; the work happens on the next
        /// measurement or render.
        /// </summary>
        private void TextItem_OnChanged(object _sender, string _property)
        {
            if(_sender == mTextItem)
            {
                switch (_property)
                {
                    case "alignment":
                    case "text":
                    case "charSpacing":
                    case "lineSpacing":
                    case "paragraphSpacing":
                    case "frameW":
                    case "frameH":
                    case "wrapMode":
                        {
                            RequestUpdateText();
                        }
                        break;
                    case "wrap":
                        {
                            if (mTextItem.wrap && mTextItem.frameW <= 0 || mTextItem.frameH <= 0)
                            {
                                // Seeds the frame from the last measured size, so the frame starts
                                // out as the box the text already occupies.
                                mTextItem.frameW = mTextArea.x;
                                mTextItem.frameH = mTextArea.y;
                            }

                            RequestUpdateText();
                        }
                        break;
                    case "fontId":
                        {
                            mFont = mTextItem?.fontId;
                        }
                        break;
                }
            }
        }
        
        private void TextItem_FontChanged(object _sender, string _property)
        {
            if (_sender == mFont)
            {
                switch (_property)
                {
                    case "fontName":
                    case "styleName":
                    case "size":
                    case "sdfSpread":
                    case "usesSDF":
                        RequestUpdateFont();
                        break;
                }
            }
        }

        /// <summary>
        /// Size measured by the last layout, at least 4 by 4 once a layout has run; it is the
        /// item's area when wrap is off.
        /// </summary>
        private point mTextArea = new point();
        public TextItemGadget(GMRTextItem _item)
        {
            TextItem = _item;

            RoomItemHelper.TextItemGadgetMap[_item] = this;
            HandleMouseEvents = false;
            GUIFlags |= eGUIFlags.AllowClientRenderEvent | eGUIFlags.NoClipping;
            OnRender.DoEveryTime(RenderTextItem);
            Width = new GUIMeasurement(16, eGUIMeasurementMode.Pixel);
            Height = new GUIMeasurement(16, eGUIMeasurementMode.Pixel);
        }

        public override void Destroy()
        {
            base.Destroy();

            // Removing the tick registration stops a pending SDF font rebuild from firing after
            // destruction.
            m_registration_ProcessTick?.Remove();
            // Unmapped before TextItem is cleared so the right key is removed; clearing TextItem
            // and the font then drops both change subscriptions.
            RoomItemHelper.TextItemGadgetMap.Remove(TextItem);
            TextItem = null;
            mFont = null;
        }

        /// <summary>
        /// Flushes a pending font rebuild, then a pending layout, so the size returned is current:
        /// the frame when wrapping, otherwise the measured area.
        /// </summary>
        public point GetTextArea()
        {
            if (m_bRecreateFontTTF)
            {
                SetFontTTF();
            }

            if(mbUpdateText)
            {
                UpdateTextFormatting();
            }

            if (mTextItem?.wrap == true)
            {
                return new point(mTextItem.frameW, mTextItem.frameH);
            }
            else
            {
                return mTextArea;
            }
        }

        /// <summary>
        /// Measures a text item without a gadget, building its DPI font on the spot. When wrapping,
        /// stretched axes take the parent size in unscaled units: a parent width of 200 with scaleX
        /// 2 gives a frame width of 100, and a zero parent size keeps the stored frame. With no
        /// font it returns an empty point, and the result is not raised to 4.
        /// </summary>
        public static point GetTextItemArea(GMRTextItem textItem, float _parentWidth = 0, float _parentHeight = 0)
        {
            if (textItem?.fontId == null)
                return new point();

            var stretchWidth = textItem.flexProperties?.stretchWidth == true;
            var stretchHeight = textItem.flexProperties?.stretchHeight == true;
            var textArea = new point(textItem.frameW, textItem.frameH);

            if (textItem.wrap)
            {
                if (stretchWidth && _parentWidth != 0.0f)
                {
                   textArea.x = _parentWidth / textItem.scaleX;
                }

                if (stretchHeight && _parentHeight != 0.0f)
                {
                    textArea.y = _parentHeight / textItem.scaleY;
                }
            }

            var dpiFont = GetTextItemFontTTF(textItem);

            if (dpiFont == null)
                return new point();

            var finalTextArea = new point();
            var textFormattingParams = textItem;
            TextFormatHelper.CalculateFormattedText(
                textFormattingParams.text,
                dpiFont,
                textFormattingParams.wrap,
                textFormattingParams.wrapMode == eTextWrapMode.SplitWord,
                textFormattingParams.charSpacing,
                textFormattingParams.lineSpacing,
                textFormattingParams.paragraphSpacing,
                textFormattingParams.HAlign,
                textFormattingParams.VAlign,
                textArea,
                out finalTextArea,
                textItem.fontId.ranges);

            return finalTextArea;
        }

        /// <summary>
        /// Same result as GetTextArea but without flushing pending font or layout updates, so the
        /// measured area may be stale.
        /// </summary>
        public point GetArea()
        {
            if (mTextItem?.wrap == true)
            {
                return new point(mTextItem.frameW, mTextItem.frameH);
            }
            else
            {
                return mTextArea;
            }
        }

        private static int m_SDFFontUpdateDelayMS = 500;
        SystemWeakEventRegistration<ProcessEvent> m_registration_ProcessTick;
        double m_fontUpdateTimer;

        /// <summary>
        /// For SDF fonts each request resets the countdown to 500 ms and replaces the tick
        /// registration, so a burst of edits causes one rebuild, 500 ms after the last edit, with a
        /// single tick handler. Other fonts are flagged and rebuilt on the next render.
        /// </summary>
        private void RequestUpdateFont()
        {
            if (mFont?.usesSDF == true)
            {
                m_fontUpdateTimer = m_SDFFontUpdateDelayMS;
                m_registration_ProcessTick?.Remove();
                m_registration_ProcessTick = WindowManager.OnProcess.DoEveryTime(ProcessTick);
            }
            else
            {
                m_bRecreateFontTTF = true;
                RequireRender = true;
            }
        }

        /// <summary>
        /// Counts the delay down by elapsed frame time: three 200 ms ticks take it from 500 to 300,
        /// 100 and -100, and the third one flags the rebuild, requests a render and unregisters the
        /// handler.
        /// </summary>
        void ProcessTick(TimeSpan _delta)
        {
            m_fontUpdateTimer -= _delta.TotalMilliseconds;

            if (m_fontUpdateTimer <= 0)
            {
                m_bRecreateFontTTF = true;
                RequireRender = true;
                m_registration_ProcessTick?.Remove();
            }
        }

        private void RequestUpdateText()
        {
            mbUpdateText = true;
        }

        /// <summary>
        /// Builds the DPI font for an item's font: bold and italic become style flags, the face
        /// descriptor is filled from the font, and the render mode is SDF if the font uses SDF,
        /// else Mono for mono anti-aliasing, else Normal. The variant for Dpi.UnitScale is then
        /// taken. Returns null when the item has no font.
        /// </summary>
        private static FontTTFforDPI GetTextItemFontTTF(GMRTextItem _textItem)
        {
            GMFont font = _textItem.fontId;

            if (font == null)
                return null;

            //only using the bold and italic flags
            eFontStyleFlags styleFlags = 0;
            if (font.bold) styleFlags |= eFontStyleFlags.Bold;
            if (font.italic) styleFlags |= eFontStyleFlags.Italic;

            //aliasing
            FaceOpDescriptor faceOpDescriptor = new FaceOpDescriptor();
            FontHelper.SetFaceDescriptorFromFont(
                faceOpDescriptor,
                font);

            eRenderMode renderMode;
             
            if (font.usesSDF)
            {
                renderMode = eRenderMode.SDF;

                if (FontManager.GetSDFSpread() != font.sdfSpread)
                {
                    // The render thread might be working with the SDF spread value
                    FontManager.SetSDFSpread ( (uint)font.sdfSpread );
                }
            }
            else if (font.AntiAlias == eAntiAliasMode.Mono)
            {
                renderMode = eRenderMode.Mono;
            }
            else
            {
                renderMode = eRenderMode.Normal;
            }

            FontTTFforDPI dpiFont = FontManager.GetFont(
                font.fontName,
                font.styleName,
                font.size,
                styleFlags,
                renderMode,
                faceOpDescriptor,
                (uint)font.sdfSpread ).FindByDPI(Dpi.UnitScale);

            // cache glyphs on main thread to keep render thread fast
            if (!String.IsNullOrEmpty(_textItem.text))
            {
                uint[] characters = _textItem.text.ToCharArray().Select(_c => (uint)_c).ToArray<uint> ();
                dpiFont.RequestCharacters ( characters );
            }

            return dpiFont;
        }

        /// <summary>
        /// Clears the rebuild flag first; the layout is marked dirty only when a DPI font was
        /// produced.
        /// </summary>
        private void SetFontTTF()
        {
            m_bRecreateFontTTF = false;
            m_dpiFont = GetTextItemFontTTF(TextItem);

            if (m_dpiFont != null)
            {
                mbUpdateText = true;
            }
        }

        /// <summary>
        /// Lays out the text into m_lineData and stores the measured size. The flag is cleared
        /// before the null checks, so without a font or an item the request is dropped until
        /// another one arrives.
        /// </summary>
        internal void UpdateTextFormatting()
        {
            mbUpdateText = false;

            if (m_dpiFont == null || mTextItem == null)
            {
                return;
            }

            var textFormattingParams = mTextItem;
            // FrameW and FrameH prefer nonzero sizes from TextRenderParams over the item's own
            // frame.
            var textArea = new point(FrameW, FrameH);
            point finalTextArea;

            m_lineData = TextFormatHelper.CalculateFormattedText(
                textFormattingParams.text, 
                m_dpiFont, 
                textFormattingParams.wrap,
                textFormattingParams.wrapMode == eTextWrapMode.SplitWord,
                textFormattingParams.charSpacing,
                textFormattingParams.lineSpacing, 
                textFormattingParams.paragraphSpacing,
                textFormattingParams.HAlign, 
                textFormattingParams.VAlign, 
                textArea, out finalTextArea,
                FontRes.ranges);
            
            // Empty text measuring 0 by 0 is stored as 4 by 4.
            mTextArea.x = Math.Max(finalTextArea.x, 4.0f);
            mTextArea.y = Math.Max(finalTextArea.y, 4.0f);
            // The image info update and the item's textArea change notification both see the new
            // size, in that order.
            ImageInfo?.Update?.Invoke(ImageInfo,  false, false);
            mTextItem.Throw_Change("textArea", mTextItem);
        }

        /// <summary>
        /// Returns the item's box corners in room space, ordered origin, +X, +X+Y, +Y: scaled edge
        /// vectors and the scaled origin offset are rotated by the negated rotation, then moved to
        /// the item's position. With area 100 by 20, scale 1, rotation 0, GetOriginPos giving 0,0
        /// and position 50,60, the corners are (50,60), (150,60), (150,80), (50,80).
        /// </summary>
        internal point[] GetItemOBB(point _vOrigin = null)
        {
            if (mbUpdateText)
            {
                UpdateTextFormatting();
            }

            var textItem = mTextItem;
            var area = new point(textItem.wrap ? textItem.frameW : mTextArea.x, textItem.wrap ? textItem.frameH : mTextArea.y);
            point vX = new point(textItem.scaleX * area.x, 0);
            point vY = new point(0, textItem.scaleY * area.y);
            textItem.GetOriginPos(area.x, area.y, out float x, out float y);
            point vOrigin = new point(-x * textItem.scaleX, -y * textItem.scaleY);

            if (textItem.rotation != 0)
            {
                float angle = MathHelper.DegreesToRadians(-textItem.rotation);
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                vX = new point((float)(vX.x * cos), (float)(vX.x * sin));
                vY = new point((float)(-vY.y * sin), (float)(vY.y * cos));
                vOrigin = new point((float)(vOrigin.x * cos - vOrigin.y * sin),
                                    (float)(vOrigin.x * sin + vOrigin.y * cos));
            }

            // When asked, _vOrigin receives the offset from the box centre to the item's position,
            // the centre being the corner plus half of each edge.
            if (_vOrigin != null)
            {
                var v = vX * 0.5f + vY * 0.5f;

                _vOrigin.x = -(vOrigin.x + v.x);
                _vOrigin.y = -(vOrigin.y + v.y);
            }

            vOrigin.x += textItem.x;
            vOrigin.y += textItem.y;

            return new point[4] { vOrigin, vOrigin + vX, vOrigin + vX + vY, vOrigin + vY };
        }

        #region Text Rendering

        /// <summary>
        /// When set, rendering takes origin, scale and rotation from here instead of the item, and
        /// nonzero frame sizes override the item's frame.
        /// </summary>
        public RenderParams TextRenderParams { get; set; }

        public class RenderParams
        {
            public float OriginX;
            public float OriginY;
            public float ScaleX;
            public float ScaleY;
            public float Rotation;
            public float FrameWidth;
            public float FrameHeight;
        }

        /// <summary>
        /// Does nothing without render params; marks the layout dirty only for a dimension that
        /// actually changed.
        /// </summary>
        public void SetFrameSize(float fw, float fh)
        {
            if (TextRenderParams != null)
            {
                if (fw != TextRenderParams.FrameWidth)
                {
                    TextRenderParams.FrameWidth = fw;
                    mbUpdateText = true;
                }

                if (fh != TextRenderParams.FrameHeight)
                {
                    TextRenderParams.FrameHeight = fh;
                    mbUpdateText = true;
                }
            }
        }

        private float FrameW
        {
            get
            {
                if (TextRenderParams == null || TextRenderParams.FrameWidth == 0)
                {
                    return mTextItem.frameW;
                }

                return TextRenderParams.FrameWidth;
            }
        }

        private float FrameH
        {
            get
            {
                if (TextRenderParams == null || TextRenderParams.FrameHeight == 0)
                {
                    return mTextItem.frameH;
                }

                return TextRenderParams.FrameHeight;
            }
        }

        /// <summary>
        /// Flushes pending font and layout work, then draws each laid-out line at the content
        /// area's corner minus the origin offset. Draws nothing without a text item, a DPI font or
        /// line data.
        /// </summary>
        public void RenderTextItem(TimeSpan _deltatime, rect _contentArea)
        {
            if (mTextItem == null)
                return;

            if (m_bRecreateFontTTF)
            {
                SetFontTTF();
            }

            if (mbUpdateText)
            {
                UpdateTextFormatting();
            }

            if (m_dpiFont == null || m_lineData == null)
                return;

            float originX, originY, scaleX, scaleY, rotation;

            if (TextRenderParams != null)
            {
                originX = TextRenderParams.OriginX;
                originY = TextRenderParams.OriginY;
                scaleX = TextRenderParams.ScaleX;
                scaleY = TextRenderParams.ScaleY;
                rotation = TextRenderParams.Rotation;
            }
            else
            {
                var area = GetArea();
                mTextItem.GetOriginPos(area.x, area.y, out originX, out originY);
                rotation = mTextItem.rotation;
                scaleX = mTextItem.scaleX;
                scaleY = mTextItem.scaleY;
            }

            float frameW = FrameW;
            float frameH = FrameH;
            var colour = new Colour(mTextItem.colour);
            float x = _contentArea.x - originX;
            float y = _contentArea.y - originY;

            bool transformed = rotation != 0 || scaleX != 1 || scaleY != 1;

            if (transformed)
            {
                var rotate = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-rotation));
                var scale = Matrix4.CreateScale(scaleX, scaleY, 1);
                // Translating the content corner to the origin and back makes scaling and rotation
                // pivot about that corner.
                Scene.PushMatrix(Matrix4.CreateTranslation(-_contentArea.x, -_contentArea.y, 0) * scale * rotate * Matrix4.CreateTranslation(_contentArea.x, _contentArea.y, 0));
            }

            // clip the text to its frame when it overflows
            bool clip = mTextItem.wrap && (mTextArea.x > frameW + 2 || mTextArea.y > frameH + 2);

            // The 2 px tolerance ignores tiny overflows: a 100 px frame clips at a measured 103
            // but not at 101. The frame quad writes 1 into the stencil, and text then draws only
            // where it equals 1.
            if (clip)
            {
                ClippingMask.PushStencilWrite(1);
                Scene.DrawQuad(x, y, frameW, frameH, Colour.White);
                ClippingMask.DoEqualAgainstStencil();
            }

            float height = m_dpiFont.GetHeight();

            foreach (var line in m_lineData)
            {
                // The SDF draw path is used only when the font was built in SDF mode; each line is
                // placed by its own offsets plus the font's cached descender.
                if (m_dpiFont.Parent.RenderMode != eRenderMode.SDF)
                {
                    m_dpiFont.DrawTextLtoR(line.text, x + line.x, y + line.y + m_dpiFont.m_cachedDescender, height, colour, mTextItem.charSpacing, line.wordSpacing, null);
                }
                else
                {
                    m_dpiFont.DrawTextSDF(line.text, x + line.x, y + line.y + m_dpiFont.m_cachedDescender, height, colour, mTextItem.charSpacing, line.wordSpacing, null, default);
                }
            }

            if (clip)
            {
                // Writes 0 over the same frame quad before popping, restoring the stencil under
                // the frame.
                ClippingMask.DoStencilWrite(0);
                Scene.DrawQuad(x, y, frameW, frameH, Colour.White);
                ClippingMask.PopStencil();
            }

            if (transformed)
            {
                Scene.PopMatrix();
            }
        }

        #endregion
    }
}
