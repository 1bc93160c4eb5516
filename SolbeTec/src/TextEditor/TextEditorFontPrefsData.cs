/*
 * Builds a table of colour and font for each syntax category from the code editor's colour
 * preferences, taking any field marked as use-default from the shared default text style. SetStyle
 * resolves each category into a colour and a FontManager font, and stores them at that category's
 * eColourType index. The line height is the tallest font height across all set styles. It is
 * cached for each DPI: the current DPI is measured at construction and any other DPI on first
 * request. Lookups for a category with no entry fall back to the plain-text style. The remaining
 * editor colours are copied straight from the preferences.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
namespace SolbeTec.TextEditor
{
    using SolbeTec.Graphics;
    using FendaRen;
    using FendaRen.Config;

    public class TextEditorFontPrefsData : ITextStyleConfig
    {
        /// <summary>
        /// Indexed by (int)eColourType and sized NumTypes. Categories the constructor never sets
        /// stay null: the line-height scan skips them and lookups substitute PlainText.
        /// </summary>
        private StyleInfo[] m_textStyles;
        /// <summary>
        /// Maps each DPI to the largest FontHeight among the set styles' fonts at that DPI. Entries
        /// are added lazily and never removed.
        /// </summary>
        private Dictionary<Dpi, float> m_lineHeightForDPI = new Dictionary<Dpi, float>();
        private float m_maxFontHeight;
        private Colour m_selectionColour;
        private Colour m_debuggerColour;
        private Colour m_highlightColour;
        private Colour m_backgroundColour;
        private Colour m_currentLineColour;
        private Colour m_bracketSuccessColour;
        private Colour m_bracketFailColour;
        private Colour m_tabLinesColour;

        /// <summary>
        /// Pairs a resolved colour with a font handle for one category. The handle is resolved to a
        /// DPI-specific font only when it is looked up.
        /// </summary>
        private class StyleInfo
        {
            public Colour colour;
            public FontTTF font;

            public StyleInfo (Colour _colour, FontTTF _font)
            {
                colour = _colour;
                font = _font;
            }
        }

        /// <summary>
        /// The order matters here. Every SetStyle call must finish before CacheLineHeightForDPI
        /// runs, because the line height is taken only over styles that are already filled.
        /// FoldedRegion and FoldedRegionTag have their colours overwritten after SetStyle runs.
        /// </summary>
        public TextEditorFontPrefsData (FendaRen.Preferences.ICodeEditorColours _config)
        {
            // Make the styles
            m_textStyles = new StyleInfo[(int)eColourType.NumTypes];

            // First line - the default foreground font style
            SetStyle (eColourType.PlainText, _def: _config.NormalText, _default: _config.DefaultText);

            SetStyle(eColourType.WhiteSpace, _def: _config.WhiteSpaceText, _default: _config.DefaultText);
            // Line number gutters default to three quarters of the default size, rounded up. For
            // example, a default size of 13 gives ceil(9.75) = 10. An explicit size in the
            // preferences ignores the scale.
            SetStyle (eColourType.LineNumbers,               _def: _config.LineNumberText,           _default: _config.DefaultText, _defaultScale: 0.75f);
            SetStyle (eColourType.ReadOnlyLineNumbers,             _def: _config.ReadOnlyLineNumberText,   _default: _config.DefaultText, _defaultScale: 0.75f);
            SetStyle (eColourType.BookmarkLineNumbers,           _def: _config.BookmarkLineNumberText,   _default: _config.DefaultText);

            // Language components
            SetStyle(eColourType.Keyword,              _def: _config.Keywords,                 _default: _config.DefaultText);
            SetStyle(eColourType.Number,                _def: _config.Values,                   _default: _config.DefaultText);
            SetStyle(eColourType.String,               _def: _config.Strings,                  _default: _config.DefaultText);
            SetStyle(eColourType.Comment,              _def: _config.Comments,                 _default: _config.DefaultText);
            SetStyle(eColourType.Constant,             _def: _config.Constants,                _default: _config.DefaultText);
            SetStyle(eColourType.BuiltInVariable,     _def: _config.BuiltinVariables,         _default: _config.DefaultText);
            SetStyle(eColourType.Variable,      _def: _config.ObjectVariables,          _default: _config.DefaultText);
            SetStyle(eColourType.Function,             _def: _config.Functions,                _default: _config.DefaultText);
            SetStyle(eColourType.Script,           _def: _config.ScriptNames,              _default: _config.DefaultText);
            SetStyle(eColourType.Resource,         _def: _config.ResourceNames,            _default: _config.DefaultText);
            SetStyle(eColourType.Enum,                 _def: _config.Enums,                    _default: _config.DefaultText);
            SetStyle(eColourType.EnumEntry,          _def: _config.EnumEntries,              _default: _config.DefaultText);
            SetStyle(eColourType.Macro,                _def: _config.Macros,                   _default: _config.DefaultText);
            SetStyle(eColourType.LocalVariable,       _def: _config.LocalVariables,           _default: _config.DefaultText);
            SetStyle(eColourType.GlobalVariable,    _def: _config.GlobalVariables,          _default: _config.DefaultText);
            SetStyle(eColourType.StaticVariable,      _def: _config.StaticVariables,          _default: _config.DefaultText);
            SetStyle(eColourType.ObsoleteSymbol,              _def: _config.ObsoleteSymbols,          _default: _config.DefaultText);
            SetStyle(eColourType.StructMember,         _def: _config.StructMember,             _default: _config.DefaultText);

            // Anything not set that the compiler might flag - assign the broad colour section
            SetStyle(eColourType.GlobalComment, _def: _config.Comments, _default: _config.DefaultText);
            // The quoted-string variants all reuse the general Strings preference, so they look
            // the same as plain strings.
            SetStyle(eColourType.DoubleQuotedString, _def: _config.Strings, _default: _config.DefaultText);
            SetStyle(eColourType.SingleQuotedString, _def: _config.Strings, _default: _config.DefaultText);
            SetStyle(eColourType.TemplateQuotedString, _def: _config.Strings, _default: _config.DefaultText);

            // Extra stylings
            SetStyle(eColourType.Braces, _def: _config.Braces, _default: _config.DefaultText);
            // Folded regions take their font from the Keywords style. The next line then replaces
            // the colour with FoldedRegion as given, skipping the use-default colour check that
            // SetStyle applies.
            SetStyle(eColourType.FoldedRegion, _def: _config.Keywords, _default: _config.DefaultText);
            m_textStyles[(int)eColourType.FoldedRegion].colour = _config.FoldedRegion;
            // The tag takes its font from NormalText, and its colour is then overwritten directly
            // with FoldedRegionTag.
            SetStyle(eColourType.FoldedRegionTag, _def: _config.NormalText, _default: _config.DefaultText);
            m_textStyles[(int)eColourType.FoldedRegionTag].colour = _config.FoldedRegionTag;

            // Cache the g_lineHeightForDPI for the initial DPI
            CacheLineHeightForDPI(DesktopManager.CurrentDpiX);

            // These colours are stored as given, with no fallback to the default text colour.
            m_selectionColour = _config.Selections;
            m_highlightColour = _config.HighlightColour;
            m_backgroundColour = _config.Background;
            m_currentLineColour = _config.CurrentLine;
            m_debuggerColour = _config.DebuggerLineColour;
            m_bracketSuccessColour = _config.BracketMatchSuccess;
            m_bracketFailColour = _config.BracketMatchFail;
            m_tabLinesColour = _config.TabLinesColour;
        }

        /// <summary>
        /// Returns the cached height for this DPI. On a miss it measures every style's font and
        /// stores the result, so each DPI is measured only once.
        /// </summary>
        private float GetLineHeightForDPI(Dpi dpi)
        {
            float lineHeight;
            if (m_lineHeightForDPI.TryGetValue(dpi, out lineHeight) == true)
                return lineHeight;

            // If it wasn't found, calculate a new one
            lineHeight = CacheLineHeightForDPI(dpi);
            return lineHeight;
        }

        private float CacheLineHeightForDPI(Dpi dpi)
        {
            // Starts at zero, so if no style were set the cached line height would be 0.
            float lineHeight = 0f;
            foreach (StyleInfo info in m_textStyles)
            {
                if (info != null)
                {
                    // Taking the maximum keeps lines tall enough for the largest style. For
                    // example, font heights of 14, 16 and 12 give a line height of 16.
                    lineHeight = Math.Max(lineHeight, (float)info.font.FindByDPI(dpi).FontHeight);
                }
            }
            // Overwrites any earlier entry for this DPI.
            m_lineHeightForDPI[dpi] = lineHeight;
            return lineHeight;
        }

        /// <summary>
        /// Resolves each field of _def on its own. A field holding its use-default marker is taken
        /// from _default, so one style can mix its own colour with the default font and size.
        /// </summary>
        private void SetStyle(eColourType _ctype, FendaRen.Preferences.ITextStyle _def, FendaRen.Preferences.ITextStyle _default, float _defaultScale = 1f)
        {
            // Unfortunately can't just apply the default values straight-away as there's unset values to contend with
            // so we have to decontruct into base types
            string font = _def.name;
            int size = _def.size;
            // An aa value of 0 selects LCD rendering. Any other explicit value selects normal
            // rendering.
            bool useClearType = _def.aa == 0;
            FendaRen.Preferences.eFontStyle style = _def.style;
            
            eFontStyleFlags styleFlags = 0;
            Colour col = _def.colour;

            if (col == Preferences.CodeEditorColours.UseDefaultColour)
            {
                col = _default.colour;
            }
            if (font == Preferences.CodeEditorColours.UseDefaultFont)
            {
                font = _default.name;
            }
            if (size == Preferences.CodeEditorColours.UseDefaultSize)
            {
                // The scale applies only when the size itself is defaulted, and Ceiling rounds
                // fractional sizes up.
                size = (int)Math.Ceiling(_default.size * _defaultScale);
            }
            // Tests the raw _def.aa value, so the LCD choice from _def is replaced only when that
            // field holds the default marker.
            if (_def.aa == Preferences.CodeEditorColours.UseDefaultAA)
            {
                useClearType = (_default.aa == 0);
            }
            if (style == FendaRen.Preferences.eFontStyle.use_default)
            {
                style = _default.style;
            }


            // Convert the style flags as they're separate bits
            if ((style & FendaRen.Preferences.eFontStyle.italic) != 0)
            {
                // Only the italic and bold bits carry over into the font flags. Other bits in the
                // resolved style have no effect on the font.
                styleFlags |= eFontStyleFlags.Italic;
            }
            if ((style & FendaRen.Preferences.eFontStyle.bold) != 0)
            {
                styleFlags |= eFontStyleFlags.Bold;
            }

            // LCD render mode is requested when the resolved aa value was 0, and Normal mode
            // otherwise.
            FontTTF ttfFont = FontManager.GetFont(font, size, styleFlags, useClearType ? eRenderMode.Lcd : eRenderMode.Normal);
            // Replaces any earlier style stored for this category, which the folded-region lines
            // rely on before they patch the colour.
            m_textStyles[(int)_ctype] = new StyleInfo(col, ttfFont);
        }

        /// <summary>
        /// A category with no entry falls back to PlainText, which the constructor always sets. The
        /// font is resolved for the current DPI on each call, not cached.
        /// </summary>
        public void GetColourAndFont(eColourType _colType, out Colour _colour, out FontTTFforDPI _dpiFont)
        {
            StyleInfo info = m_textStyles[(int)_colType];
            if (info == null)
            {
                info = m_textStyles[(int)eColourType.PlainText];
            }

            _colour = info.colour;
            _dpiFont = info.font.FontForCurrentDPI();
        }
        
        /// <summary>
        /// Wraps GetColourAndFont, so a missing category also yields the PlainText colour.
        /// </summary>
        public Colour GetColour(eColourType _colType)
        {
            Colour col;
            FontTTFforDPI ttfDPI;
            GetColourAndFont(_colType, out col, out ttfDPI);
            return col;
        }

        /// <summary>
        /// Like GetColour, this falls back to the PlainText font and resolves it at the current
        /// DPI.
        /// </summary>
        public FontTTFforDPI GetFont(eColourType _colType)
        {
            Colour col;
            FontTTFforDPI ttfDPI;
            GetColourAndFont(_colType, out col, out ttfDPI);
            return ttfDPI;
        }

        /// <summary>
        /// Always measured with the plain-text font at the current DPI, whichever style is being
        /// drawn.
        /// </summary>
        public float SpaceWidth
        {
            get
            {
                return GetFont(eColourType.PlainText).SpaceWidth;
            }
        }

        /// <summary>
        /// Keyed on the current horizontal DPI. The first read after a DPI change measures every
        /// style font once.
        /// </summary>
        public float LineHeight
        {
            get
            {
                return GetLineHeightForDPI(DesktopManager.CurrentDpiX);
            }
        }

        public Colour SelectionColour
        {
            get { return m_selectionColour; }
        }

        public Colour DebuggerLineColour
        {
            get { return m_debuggerColour; }
        }

        public Colour BracketSuccessColour
        {
            get { return m_bracketSuccessColour; }
        }

        public Colour BracketFailColour
        {
            get { return m_bracketFailColour; }
        }

        public Colour HighlightColour
        {
            get { return m_highlightColour; }
        }

        public Colour BackgroundColour
        {
            get { return m_backgroundColour; }
        }

        public Colour CurrentLineColour
        {
            get { return m_currentLineColour; }
        }

        public Colour TabLinesColour
        { 
            get { return m_tabLinesColour; }
        }

        /// <summary>
        /// Fixed at false, so right-to-left handling is never disabled through this configuration.
        /// </summary>
        public bool DisableRTL
        {
            get { return false;  }
        }
    };
}
