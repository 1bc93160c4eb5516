/*
 * Shows a caption as text, keeping two strings: m_caption is the real text and m_renderCaption is
 * what RenderEvent draws, which UpdateRenderCaption rebuilds (wrapped or ended in "...") whenever
 * a layout update reports a new content width. Setting the caption, directly, through a
 * localisation key with arguments, or from a bound property, goes through SetCaption, which
 * resizes the gadget to the text when AutoSize is on, asks for a render and throws OnValueChanged.
 * The font is built lazily from a stored name, size, anti-alias mode and style, with IDE defaults
 * filling any gaps. Editing in place adds a TextBox child over the label; EndEdit takes it away,
 * destroys it on the next window pre-process, and only then commits the new caption and throws
 * OnEditComplete.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A line (or wrapped block) of text drawn in the gadget's font and content colour. With
    /// AutoSize on, the gadget takes the size of its text; with AutoEllipsis on, text wider than
    /// the gadget ends in "...". A label can be edited in place through a text box.
    /// </summary>
    public class Label : GUIBase, IGadget, IInputGadget
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Listeners get the accepted text first and the text it replaced second.
        /// </summary>
        public delegate void LabelEditComplete(string _newCaption, string _oldCaption);

        /// <summary>
        /// Thrown only from EndEdit, and only when the edit was accepted and the text really
        /// changed.
        /// </summary>
        public WeakEventStruct<LabelEditComplete> OnEditComplete = new WeakEventStruct<LabelEditComplete>();
        /// <summary>
        /// Thrown by every SetFont call, even when the resulting font is the same as before.
        /// </summary>
        public WeakEventStruct<FontChanged> OnFontChanged = new WeakEventStruct<FontChanged>();
        private WeakEventStruct<InputValueChanged> m_onValueChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Returned by reference, so subscribing through this property acts on the stored field
        /// itself.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_onValueChanged;

        protected string m_caption = string.Empty;
        /// <summary>
        /// Starts equal to m_caption and is reset to it by every caption change, until the next
        /// layout update wraps or cuts it.
        /// </summary>
        protected string m_renderCaption = string.Empty;
        /// <summary>
        /// The language-pack key; while it is null or empty ApplyLocalisation does nothing and the
        /// caption is left as it is.
        /// </summary>
        private string m_localisationCaption;
        private string[] m_localisationArguments;
        /// <summary>
        /// Null until the Font getter or SetFont builds it; a null m_fontName or a size of 0 or
        /// less fall back to IDE.DefaultFont and IDE.DefaultFontSize.
        /// </summary>
        private FontTTF m_font;
        private string m_fontName;
        private float m_fontSize;
        private eAntiAliasMode m_fontAA;
        private eFontStyleFlags m_fontStyle;
        private string m_fontStyleName;
        private bool m_autoSize = true;
        private bool m_wordWrap;
        private bool m_autoEllipsis;
        /// <summary>
        /// The content width that m_renderCaption was last fitted to; -1 marks it stale, so the
        /// next layout update refits the text even when the layout reports no change.
        /// </summary>
        private float m_lastEllipsisWidth = -1;

        public TextBox EditBox { get; private set; }
        /// <summary>
        /// Added to the measured width while the edit box is open, so the text being typed has
        /// room; 8 by default.
        /// </summary>
        public int EnlargeOnEditPixels { get; set; } = 8;
        public bool AllowEditInPlace { get; set; }
        public bool Editing => EditBox != null;
        /// <summary>
        /// Edit in place with a number box taking EditableInputType numbers.
        /// </summary>
        public bool UseNumericTextBox { get; set; }
        /// <summary>
        /// Passed to the numeric box only when UseNumericTextBox is set when editing starts.
        /// </summary>
        public eNumericInputType EditableInputType { get; set; }
        /// <summary>
        /// The caption, or while editing in place, the text in the edit box.
        /// </summary>
        public string CaptionIncludeEditBox => EditBox != null ? EditBox.Text : Caption;
        /// <summary>
        /// Set by UpdateRenderCaption: true only when AutoEllipsis cut at least one line.
        /// </summary>
        public bool IsEllipsed { get; private set; }
        public bool SplitWordsOnly { get; set; } = true;
        public List<int> Highlights { get; set; }
        public int CurrentHighlight { get; set; } = -1;
        /// <summary>
        /// When set, each localisation argument is itself looked up as a language key before being
        /// formatted into the caption.
        /// </summary>
        public bool ArgsNeedLocalisation { get; set; }

        /// <summary>
        /// Decides for each bound value whether it is a localisation key (shown translated) or is
        /// shown as it is; unset, bound values are shown as they are.
        /// </summary>
        public Func<object, bool> ShouldLocaliseBoundValue { get; set; }

        /// <summary>
        /// A value the predicate marks as a key, say "menu.file", becomes LocalisationCaption and
        /// is shown translated; a null value or one the predicate rejects goes to the base
        /// handling.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            if (_propertyValue != null && ShouldLocaliseBoundValue != null && ShouldLocaliseBoundValue(_propertyValue))
                LocalisationCaption = _propertyValue.ToString();
            else
                base.SetFromBoundProperty(_propertyValue);
        }
        public bool HasBorder { get; set; }
        /// <summary>
        /// When null, no background quad is drawn.
        /// </summary>
        public Colour BGColour { get; set; }

        [CSS("halign", "horizontal alignment of the text", eCSSMode.Style)]
        public eFontAlign HAlignment { get; set; } = eFontAlign.Left;

        /// <summary>
        /// Only Middle and Bottom move the text; any other value, including the Left default, keeps
        /// it at the top of the content area.
        /// </summary>
        [CSS("valign", "vertical alignment of the text", eCSSMode.Style)]
        public eFontAlign VAlignment { get; set; } = eFontAlign.Left;

        //---------------------------------------------------------------------------
        public Label()
            : this(string.Empty)
        {
        }

        //---------------------------------------------------------------------------
        public Label(string _caption)
        {
            Type = "label";
            // Mouse handling is off for labels by default.
            HandleMouseEvents = false;
            // Init runs before the measuring below, so ResizeToText measures the new caption and
            // not an empty one.
            Init(_caption);
            // a label made with its text takes the text's size, as one given it later does
            if (!string.IsNullOrEmpty(_caption))
                ResizeToText();
            // Rendering, layout updates and double clicks are handled for the life of the label.
            OnRender.DoEveryTime(RenderEvent);
            OnLayoutUpdate.DoEveryTime(LayoutUpdateEvent);
            OnMouseLeftDoubleClick.DoEveryTime(DoubleClickEvent);
        }

        //---------------------------------------------------------------------------
        protected virtual void Init(string _caption)
        {
            // A null caption is stored as empty, so later code can read m_caption without null
            // checks.
            m_caption = _caption ?? string.Empty;
            m_renderCaption = m_caption;
        }

        #region Text
        //---------------------------------------------------------------------------
        [CSS("caption", "text shown by the label", eCSSMode.Style)]
        public string Caption
        {
            get
            {
                // The real text: never null and never wrapped or cut, unlike what is drawn.
                return m_caption;
            }
            set
            {
                // Every set goes through SetCaption, so an unchanged value costs nothing and
                // throws nothing.
                SetCaption(value);
            }
        }

        //---------------------------------------------------------------------------
        protected virtual void SetCaption(string _caption)
        {
            // Null is turned into empty first, so setting null on an empty label counts as no
            // change.
            _caption ??= string.Empty;
            // Setting the same text returns here: no resize, no render and no OnValueChanged.
            if (_caption == m_caption)
                return;
            m_caption = _caption;
            m_renderCaption = _caption;
            // The stored fit width is cleared so the next layout update refits the new text to the
            // width.
            m_lastEllipsisWidth = -1;
            ResizeToText();
            RequireRender = true;
            // Thrown last, after the size and render state already reflect the new text.
            OnValueChanged.Throw(_caption);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The key of the caption in the language pack; setting it sets the caption to the
        /// translated text, formatted with LocalisationArguments.
        /// </summary>
        [CSS("localise_caption", "localisation key of the text", eCSSMode.Style)]
        public string LocalisationCaption
        {
            get
            {
                return m_localisationCaption;
            }
            set
            {
                // Setting the key always reapplies it, even when it equals the current key.
                m_localisationCaption = value;
                // ApplyLocalisation also runs when the key is cleared, but returns at once,
                // leaving the last translated caption in place.
                ApplyLocalisation();
            }
        }

        //---------------------------------------------------------------------------
        public string[] LocalisationArguments
        {
            get
            {
                return m_localisationArguments;
            }
            set
            {
                // Setting the arguments reformats the caption at once when a key is set.
                m_localisationArguments = value;
                ApplyLocalisation();
            }
        }

        //---------------------------------------------------------------------------
        private void ApplyLocalisation()
        {
            if (string.IsNullOrEmpty(m_localisationCaption))
                return;
            // The text for the key is fetched again on each call, so reapplying picks up the
            // current language.
            string text = Language.GetString(m_localisationCaption);
            if (m_localisationArguments != null && m_localisationArguments.Length > 0)
            {
                // A string array is also an object array, so the arguments are passed to
                // string.Format as they are unless they must be translated first.
                object[] args = m_localisationArguments;
                if (ArgsNeedLocalisation)
                {
                    // Each argument is looked up as a key; for example the arguments {"unit.px"}
                    // become the translated unit text.
                    args = Array.ConvertAll(m_localisationArguments, _a => (object)Language.GetString(_a));
                }
                // A format that asks for more arguments than given, such as "{0} of {1}" with one
                // argument, throws; it is caught and the unformatted text is shown.
                try
                {
                    text = string.Format(text, args);
                }
                catch (FormatException)
                {
                }
            }
            // Set through Caption, so a result equal to the current caption changes nothing.
            Caption = text;
        }

        //---------------------------------------------------------------------------
        // The caption as the label's input value (for labels bound to a property).
        public bool IsLengthyInputOperation => false;
        public bool BlockShiftShortcuts => false;
        /// <summary>
        /// The caption serves as the label's input value for property binding.
        /// </summary>
        public string ValueToString() => Caption;

        public void ValueFromString(string _value)
        {
            // Goes through SetCaption, so reading in an unchanged value throws no OnValueChanged.
            Caption = _value;
        }
        #endregion

        #region Font
        //---------------------------------------------------------------------------
        public FontTTF Font
        {
            get
            {
                // Built on first read with _resize false, so reading the font never changes the
                // gadget's size; the fallback name and size are stored by SetFont, so FontName
                // afterwards returns the stored default.
                if (m_font == null)
                {
                    SetFont(m_fontName ?? IDE.DefaultFont, m_fontSize > 0 ? m_fontSize : IDE.DefaultFontSize, m_fontAA, m_fontStyle, m_fontStyleName, false);
                }
                return m_font;
            }
        }

        [CSS("font_name", "font family name", eCSSMode.Style)]
        public string FontName
        {
            get { return m_fontName ?? IDE.DefaultFont; }
            // Each font property setter rebuilds the whole font through SetFont, which resizes the
            // label to the text.
            set { SetFont(value, FontSize, m_fontAA, m_fontStyle, m_fontStyleName); }
        }

        [CSS("font_stylename", "font style name", eCSSMode.Style)]
        public string FontStyleName
        {
            get { return m_fontStyleName; }
            set { SetFont(FontName, FontSize, m_fontAA, m_fontStyle, value); }
        }

        [CSS("font_size", "font size", eCSSMode.Style)]
        public float FontSize
        {
            // Reports the IDE default size while no positive size is stored.
            get { return m_fontSize > 0 ? m_fontSize : IDE.DefaultFontSize; }
            set { SetFont(FontName, value, m_fontAA, m_fontStyle, m_fontStyleName); }
        }

        //---------------------------------------------------------------------------
        public void SetFont(string _fontName, float _fontSize, eAntiAliasMode _antiAlias, eFontStyleFlags _style, string _styleName = null, bool _resize = true)
        {
            m_fontName = _fontName;
            m_fontSize = _fontSize;
            m_fontAA = _antiAlias;
            m_fontStyle = _style;
            m_fontStyleName = _styleName;
            // The FontName and FontSize getters supply the defaults for unset values; Mono
            // anti-aliasing chooses the mono render mode, every other mode the normal one.
            m_font = FontManager.GetFont(FontName, FontSize, _style, _antiAlias == eAntiAliasMode.Mono ? eRenderMode.Mono : eRenderMode.Normal, _styleName);
            // A new font changes text widths, so the wrapped or cut caption must be refitted.
            m_lastEllipsisWidth = -1;
            OnFontChanged.Throw(m_font);
            // The lazy Font getter passes false here, keeping a read free of layout changes.
            if (_resize)
            {
                ResizeToText();
            }
            RequireRender = true;
        }

        //---------------------------------------------------------------------------
        public void MeasureString(string _text, out float _w, out float _h)
        {
            // Both sizes are 0 when there is no font or no text.
            _w = 0;
            _h = 0;
            var font = Font?.FontForCurrentDPI();
            if (font == null || _text == null)
                return;
            // Measured with the font for the current DPI, over all lines of the text.
            font.MeasureStringLines(_text, out _w, out _h);
        }

        //---------------------------------------------------------------------------
        public virtual string GetAutoSizeMeasureString()
        {
            // Subclasses can make the label size itself to text other than its caption.
            return m_caption;
        }
        #endregion

        #region Layout
        //---------------------------------------------------------------------------
        [CSS("autosize", "size the label to its text", eCSSMode.Layout)]
        public bool AutoSize
        {
            get { return m_autoSize; }
            // Turning AutoSize on resizes at once; turning it off leaves the current size, as
            // ResizeToText returns early.
            set { m_autoSize = value; ResizeToText(); }
        }

        [CSS("wordwrap", "wrap the text at the width of the label", eCSSMode.Layout)]
        public bool WordWrap
        {
            get { return m_wordWrap; }
            // Changing wrapping does not resize; it only marks the fitted caption stale for the
            // next layout update.
            set { m_wordWrap = value; m_lastEllipsisWidth = -1; RequireRender = true; }
        }

        [CSS("autoellipsis", "end text too wide for the label with ...", eCSSMode.Layout)]
        public bool AutoEllipsis
        {
            get { return m_autoEllipsis; }
            set { m_autoEllipsis = value; m_lastEllipsisWidth = -1; RequireRender = true; }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// With AutoSize on (and neither wrapping nor ellipsis), makes the content area as big as
        /// the text.
        /// </summary>
        internal virtual void ResizeToText(bool _updateLayout = false)
        {
            // With wrapping or ellipsis on, the text is fitted to the width the layout gives, so
            // it must not size the gadget as well.
            if (!AutoSize || WordWrap || AutoEllipsis)
                return;
            string txt = GetAutoSizeMeasureString();
            if (txt == null)
                return;
            MeasureString(txt, out float w, out float h);
            // While editing in place the box needs the extra width given by EnlargeOnEditPixels.
            if (EditBox != null)
            {
                w += EnlargeOnEditPixels;
            }
            // Sizes the content area, in pixels, to the measured text.
            Resize(Content, new GUIMeasurement(w, eGUIMeasurementMode.Pixel), new GUIMeasurement(h, eGUIMeasurementMode.Pixel));
            if (_updateLayout)
            {
                // The layout's area is changed by the difference from the current content size;
                // for example a content width of 50 and text of 62 adds 12.
                Layout.AdjustAreaDimensions(DPIPixelToScreenConversion, w - RelativeContentRect.w, h - RelativeContentRect.h, true);
            }
        }

        //---------------------------------------------------------------------------
        private void LayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
        {
            // Only a layout change or a new width refits the text; repeat updates at the same
            // width are skipped.
            if (!_updated && _contentArea.w == m_lastEllipsisWidth)
                return;
            m_lastEllipsisWidth = _contentArea.w;
            UpdateRenderCaption(_contentArea.w);
        }

        //---------------------------------------------------------------------------
        private void UpdateRenderCaption(float _width)
        {
            // Reset first, so that with both wrapping and ellipsis off the plain caption is drawn.
            IsEllipsed = false;
            m_renderCaption = m_caption;
            if (string.IsNullOrEmpty(m_caption) || Font == null)
                return;
            // Wrapping wins when both WordWrap and AutoEllipsis are on.
            if (WordWrap)
            {
                m_renderCaption = WrapText(m_caption, _width);
            }
            else if (AutoEllipsis)
            {
                m_renderCaption = GetTextWithEllipsis(m_caption, _width);
                // Compared by value: true only when some line was cut.
                IsEllipsed = m_renderCaption != m_caption;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Cuts each line of the text that is wider than _w, ending it in "...".
        /// </summary>
        public virtual string GetTextWithEllipsis(string _text, float _w, bool _forceEllipsis = false)
        {
            var font = Font.FontForCurrentDPI();
            const string ellipsis = "...";
            // Each line is fitted on its own, so a cut line does not affect the lines after it.
            string[] lines = _text.Split('\n');
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i];
                // A line that already fits is kept whole unless _forceEllipsis asks for the "..."
                // on every line.
                if (!_forceEllipsis && font.GetWidth(line) <= _w)
                    continue;
                int len = line.Length;
                // Drops one character at a time until the kept start plus "..." fits; if no start
                // fits, len reaches 0 and the line becomes "..." alone, which may still be wider
                // than _w.
                while (len > 0 && font.GetWidth(line.Substring(0, len) + ellipsis) > _w)
                    --len;
                // For example "Hello world" that is too wide may become "Hello w..." when that is
                // the longest start that fits.
                lines[i] = line.Substring(0, len) + ellipsis;
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The same cut as the instance form, measured with the given font.
        /// </summary>
        public static string GetTextWithEllipsis(string _text, float _w, SolbeTec.Graphics.FontTTF _font, bool _forceEllipsis = false)
        {
            // Works as the instance form, but with the font the caller passes, taken as it is with
            // no DPI adjustment.
            const string ellipsis = "...";
            string[] lines = _text.Split('\n');
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i];
                if (!_forceEllipsis && _font.GetWidth(line) <= _w)
                    continue;
                int len = line.Length;
                while (len > 0 && _font.GetWidth(line.Substring(0, len) + ellipsis) > _w)
                    --len;
                lines[i] = line.Substring(0, len) + ellipsis;
            }
            return string.Join("\n", lines);
        }

        //---------------------------------------------------------------------------
        private string WrapText(string _text, float _w)
        {
            var font = Font.FontForCurrentDPI();
            var result = new System.Text.StringBuilder();
            // Each line of the text is wrapped on its own, and the line breaks between them are
            // kept.
            foreach (string paragraph in _text.Split('\n'))
            {
                if (result.Length > 0)
                    result.Append('\n');
                string line = string.Empty;
                // Breaks happen only at single spaces; a word is never split.
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    // The first word of a line is always taken, even if wider than _w, so a long
                    // word overflows instead of looping; for example "aa bb cc" where only "aa bb"
                    // fits gives "aa bb\ncc".
                    if (line.Length > 0 && font.GetWidth(candidate) > _w)
                    {
                        result.Append(line).Append('\n');
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                result.Append(line);
            }
            return result.ToString();
        }
        #endregion

        #region Rendering
        //---------------------------------------------------------------------------
        /// <summary>
        /// Where the first line starts inside _contentArea, from HAlignment and VAlignment.
        /// </summary>
        protected void CalculatePosition(ref float _x, ref float _y, rect _contentArea)
        {
            // Measures the whole drawn text, all lines together, so every line shares one starting
            // x.
            MeasureString(m_renderCaption, out float w, out float h);
            _x = _contentArea.x;
            _y = _contentArea.y;
            if (HAlignment == eFontAlign.Centre)
                _x += (float)Math.Floor((_contentArea.w - w) * 0.5f);
            else if (HAlignment == eFontAlign.Right)
                _x += _contentArea.w - w;
            if (VAlignment == eFontAlign.Middle)
                _y += (float)Math.Floor((_contentArea.h - h) * 0.5f);
            else if (VAlignment == eFontAlign.Bottom)
                _y += _contentArea.h - h;
        }

        //---------------------------------------------------------------------------
        protected virtual void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // The background and border are drawn even for an empty label or while editing.
            if (BGColour != null)
            {
                Scene.DrawQuad(_contentArea, BGColour);
            }
            if (HasBorder)
            {
                Scene.DrawBox(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, ContentColour);
            }
            // While editing the text box shows the text, so the caption is not drawn under it.
            if (string.IsNullOrEmpty(m_renderCaption) || EditBox != null)
                return;

            var font = Font.FontForCurrentDPI();
            float x = 0f, y = 0f;
            CalculatePosition(ref x, ref y, _contentArea);
            // Each line is drawn one font height below the previous one; _contentArea is passed as
            // the clip.
            float lineHeight = font.GetHeight();
            foreach (string line in m_renderCaption.Split('\n'))
            {
                font.DrawTextLtoR(line, x, y, lineHeight, ContentColour, 0f, 0f, _contentArea);
                y += lineHeight;
            }
        }
        #endregion

        #region Editing in place
        //---------------------------------------------------------------------------
        private void DoubleClickEvent(float _mx, float _my, eMouseButtons _buttons)
        {
            if (AllowEditInPlace)
            {
                // Reached only when editing in place is allowed.
                EditLabelInPlace();
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Puts a text box over the label holding its caption; Enter or losing focus accepts the
        /// new text (OnEditComplete is thrown with the new and old caption), Escape aborts.
        /// </summary>
        public void EditLabelInPlace(bool autoselect = true)
        {
            // Only one edit at a time: a second call while editing does nothing.
            if (EditBox != null)
                return;
            EditBox = UseNumericTextBox ? new InternalNumericTextBox { InputType = EditableInputType } : new TextBox();
            EditBox.Text = m_caption;
            // Zero offsets on all four sides make the box cover the whole label.
            EditBox.Left = GUIMeasurement.ZeroNativePixels;
            EditBox.Top = GUIMeasurement.ZeroNativePixels;
            EditBox.Right = GUIMeasurement.ZeroNativePixels;
            EditBox.Bottom = GUIMeasurement.ZeroNativePixels;
            AddGadget(EditBox);
            // Runs after EditBox is set, so the label grows by EnlargeOnEditPixels for the edit.
            ResizeToText();
            // Completing the input accepts the text; the handler fires once.
            EditBox.OnInputComplete.DoOnce(_text => EndEdit(true));
            // Losing focus also accepts; once the edit has ended, further calls return at
            // EndEdit's null check.
            EditBox.OnFocus.DoEveryTime(_focus =>
            {
                if (!_focus)
                    EndEdit(true);
            });
            WindowManager.SetFocus(EditBox);
            if (autoselect)
            {
                // The whole caption is selected, so typing replaces it.
                EditBox.SelectAll();
            }
        }

        //---------------------------------------------------------------------------
        public void AbortEditLabel()
        {
            // Ends the edit without taking the typed text.
            EndEdit(false);
        }

        //---------------------------------------------------------------------------
        private void EndEdit(bool _accept)
        {
            var box = EditBox;
            if (box == null)
                return;
            // Cleared before anything else, so any later call, such as the focus handler firing as
            // the box goes, returns at the null check above.
            EditBox = null;
            string oldCaption = m_caption;
            string newCaption = box.Text;
            // the box goes after the raise that ends the edit, whose later listeners (the caller's) still run
            RemoveGadget(box);
            WindowManager.OnPreProcess.DoOnce(_delta => box.Destroy());
            // An aborted edit, or one that left the text as it was, changes nothing and throws
            // nothing.
            if (_accept && newCaption != oldCaption)
            {
                // The caption is set before the bound property and before the event, so listeners
                // already see the new text on the label.
                Caption = newCaption;
                SetBoundProperty(newCaption);
                OnEditComplete.Throw(newCaption, oldCaption);
            }
            // EditBox is null now, so the size drops back to the text without the edit margin.
            ResizeToText();
            RequireRender = true;
        }
        #endregion

        #region IGadget
        //---------------------------------------------------------------------------
        public virtual void Load(XmlElement _node)
        {
            // Loading, layout and saving use the layout manager's shared helpers.
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }
}
