/*
 * Draws a label whose caption may carry inline colour markers. A "$c" followed by nine characters
 * sets the colour for the text after it. A marker that comes right after a piece ending in a
 * backslash is drawn as plain text. GetCleanString strips markers and trailing backslashes, so
 * sizing and ellipsis work on the visible text. RenderEvent splits the caption before each "$" and
 * draws the pieces left to right, each in the colour current when it is reached.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets
{
    public class FormattedLabel : Label
    {
        /// <summary>
        /// The caption with markers and trailing backslashes removed; a blank or whitespace-only
        /// caption gives an empty string.
        /// </summary>
        public string CleanCaption {
            get {
                return GetCleanString(Caption);
            }
        }
        
        public FormattedLabel() : base("label")
        {
            
        }
        
        public FormattedLabel(string _caption) : base(_caption)
        {
            
        }
        
        /// <summary>
        /// Resizes the content to fit the clean caption, but only when auto-sizing with no word
        /// wrap and no ellipsis. A default font is set first if none exists. When an edit box
        /// exists, the width is enlarged by EnlargeOnEditPixels.
        /// </summary>
        internal override void ResizeToText(bool _updateLayout = false)
        {
            if (AutoSize && WordWrap == false && AutoEllipsis == false)
            {
                string txt = GetCleanString(Caption);
                if (txt == null)
                    return;

                if (Font == null)
                    SetFont(IDE.DefaultFont, IDE.DefaultFontSize, IDE.DefaultFontStyleAA == SolbeTec.Graphics.eRenderMode.Mono ? SolbeTec.Resources.eAntiAliasMode.Mono : SolbeTec.Resources.eAntiAliasMode.Normal, IDE.DefaultFontStyle, IDE.DefaultFontStyleName, false);

                float w, h;
                MeasureString(txt, out w, out h);
                if (EditBox != null)
                {
                    w += EnlargeOnEditPixels;
                }

                Resize(Content, new GUIMeasurement(w, eGUIMeasurementMode.Pixel), new GUIMeasurement(h, eGUIMeasurementMode.Pixel));                
                if (_updateLayout)
                {
                    // Passes the difference from the current content size, so the layout grows or
                    // shrinks by exactly that amount.
                    Layout.AdjustAreaDimensions(DPIPixelToScreenConversion, w - RelativeContentRect.w, h - RelativeContentRect.h, true);
                }
            }
        }
        
        /// <summary>
        /// Handles each line on its own and rejoins the lines with "\n". A line whose marker-free
        /// width fits is kept whole unless _forceEllipsis is set.
        /// </summary>
        public override string GetTextWithEllipsis(string _text, float _w, bool _forceEllipsis = false)
        {
            string[] lines = _text.Split('\n');
            int numlines = lines.Length;
            string result = "";

            Graphics.FontTTFforDPI fonttoUse = Font.FontForCurrentDPI();

            for (int lineNum=0; lineNum<numlines; ++lineNum)
            {
                string text = lines[lineNum];
                string txt = GetCleanString(text);
                string ellipsis = "...";
                string finalStr = "";

                if (_forceEllipsis || fonttoUse.GetWidth(txt) > _w)
                {
                    int i =0;
                    // Walks the raw text, adding characters while the text so far, plus the next
                    // character, plus "..." still fits. A "$c" marker moves the index 11 places to
                    // the first character after it. Markers therefore take no width, but they stay
                    // in the kept prefix and still colour it when drawn.
                    for(i=0; i<text.Length; ++i)
                    {
                        if (text[i] == '$' && i < text.Length-1 && text[i + 1] == 'c')
                        {
                            int newI = Math.Min(i + 11, text.Length - 1);
                            i = newI;
                        }

                        if (fonttoUse.GetWidth(finalStr + text[i] + ellipsis) > _w)
                            break;

                        finalStr += text[i];
                    }

                    // Keeps the raw characters before the stopping index and then appends the
                    // ellipsis. The index is clamped to the text length for the case where every
                    // character fitted.
                    text = text.Substring(0, Math.Min(i, text.Length)) + ellipsis;
                }

                result += (lineNum == 0) ? text : "\n" + text;
            }
            

            return result;
        }

        protected override void RenderEvent(TimeSpan _deltatime, Core.Utils.rect _contentArea)
        {
            if (string.IsNullOrEmpty(m_renderCaption))
                return;

            Graphics.FontTTFforDPI FontTouse = Font.FontForCurrentDPI();
            
            
            float x = 0f;
            float y = 0f;
            Colour c = ContentColour;
            CalculatePosition(ref x, ref y, _contentArea);
            
            // The lookahead splits before each "$" and keeps the "$", so "ab$c123456789cd" gives
            // the pieces "ab" and "$c123456789cd".
            string [] lines = System.Text.RegularExpressions.Regex.Split(m_renderCaption, "(?=[$])");
            bool wasbackslash = false;

            foreach(string s in lines)
            {
                if (s.Length > 0)
                {
                    string caption = s;

                    // After the "$" is dropped, the nine characters following "c" fill the colour
                    // buffer, and a shorter marker leaves '\0' in the rest. The "c" and those nine
                    // are then removed, so the second piece above draws "cd" in the new colour.
                    // That colour carries on into later pieces until another marker appears.
                    if (wasbackslash == false && s[0] == '$' && s.Length > 1 && s[1] == 'c')
                    {
                        caption = s.Remove(0, 1);                        
                        char [] colbuffer = new char[9];
                        
                        for(int i=0; i<9 && i < caption.Length-1; ++i)
                            colbuffer[i] = caption[i+1];

                        c = new Colour(new string(colbuffer));
                        caption = caption.Remove(0, Math.Min(10, caption.Length));
                    }
                    
                    // A trailing backslash is trimmed from the drawn text, and it makes the next
                    // piece's "$c" draw literally.
                    if (s[s.Length - 1] == '\\')
                    {
                        wasbackslash = true;
                        caption = caption.TrimEnd('\\');
                    }
                    else
                    {
                        wasbackslash = false;
                    }
                    
                    // All pieces share one y, and x advances by each piece's measured width.
                    TextRenderer.DrawText(caption, x, y, FontTouse, HAlignment, VAlignment, c);
                    
                    float w, h;
                    FontTouse.MeasureString(caption, out w, out h);                    
                    x += w;
                }
            }
        }

        /// <summary>
        /// Removes each complete 11-character "$c" marker, stepping back one index after a removal
        /// so that a marker directly following is also found. A marker too short to be complete
        /// stays in place. For example, "ab$c123456789cd" becomes "abcd". Trailing backslashes are
        /// trimmed last.
        /// </summary>
        private string GetCleanString(string _str)
        {
            if (string.IsNullOrWhiteSpace(_str))
                return string.Empty;

            for (int i = 0; i < _str.Length; i++)
            {
                if (_str[i] == '$' && i < _str.Length - 1 && _str[i + 1] == 'c' && _str.Length >= (i + 11))
                {
                    _str = _str.Remove(i, 11);
                    i--;
                }
            }
            
            if (_str.Length >= 1 && _str[_str.Length - 1] == '\\')
                _str = _str.TrimEnd('\\');
            
            return _str;
        }

    }
}
