/*
 * A simple style config for text boxes. One font and one text colour serve every colour type,
 * alongside selection and bracket-match colours, while the remaining editor colours are fixed. The
 * font is changed only through the SetFont overloads, and OnFontChanged fires only when a
 * different font is assigned. Size queries resolve the font for the DPI override or the current
 * DPI.
 */
using FendaRen;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using FendaRen.Config;

namespace SolbeTec.GUI.Gadgets
{
    public class TextBoxStyleConfig : ITextStyleConfig
    {
        private FontTTF m_font;
        private Colour  m_selectionColour;
        private Colour  m_bracketSuccessColour;
        private Colour  m_bracketFailColour;
        private Colour  m_textColour = Colour.White;
        private bool    m_bDisableRTL;

        public FontTTF Font
        {
            get { return m_font; }
            private set
            {
                // Assigning the same font again raises no event.
                if ( value != m_font )
                {
                    m_font = value;
                    if ( OnFontChanged.HasListeners )
                    {
                        OnFontChanged.Throw( value );
                    }
                }
            }
        }

        public FontTTFforDPI DpiFont
        {
            get
            {
                // A dpi of 0 means no override. Font must have been set by SetFont before this is
                // read, since it is dereferenced.
                if ( DPIOverride.dpi != 0 )
                    return Font.FindByDPI( DPIOverride );

                return Font.FontForCurrentDPI();
            }
        }

        public WeakEventStruct<FontChanged> OnFontChanged = new WeakEventStruct<FontChanged>();

        public TextBoxStyleConfig()
        {
            m_selectionColour       = new Colour( "#FF423935" );
            m_bracketSuccessColour  = new Colour( 0, 200, 200, 128 );
            m_bracketFailColour     = new Colour( 200, 0, 0, 128 );
        }

        public void SetFont(string _fontName, float _fontSize, eFontStyleFlags _style = eFontStyleFlags.None, string _styleName = null, FaceOpDescriptor _descriptor = null)
        {
            // This overload always requests the Normal render mode; use the bool overload to
            // choose Mono.
            Font = FontManager.GetFont( _fontName, _styleName, _fontSize, _style, _descriptor : _descriptor, _aa : eRenderMode.Normal );
        }

        public void SetFont(FontTTF _font)
        {
            Font = _font;
        }

        public void SetFont(string _fontName, float _fontSize, bool _aa, eFontStyleFlags _style = eFontStyleFlags.None, string _styleName = null, FaceOpDescriptor _descriptor = null)
        {
            // _aa true gives the Normal render mode, false gives Mono.
            Font = FontManager.GetFont( _fontName, _styleName, _fontSize, _style, (_aa) ? eRenderMode.Normal : eRenderMode.Mono, _descriptor );
        }

        public Colour TextColour
        {
            get { return m_textColour; }
            set { m_textColour = value; }
        }

        /// <summary>
        /// The colour type is ignored; every kind of text uses the same colour.
        /// </summary>
        public Colour GetColour(eColourType _colType)
        {
            return m_textColour;
        }

        public FontTTFforDPI GetFont(eColourType _colType = eColourType.PlainText)
        {
            return DpiFont;
        }

        public void GetColourAndFont(eColourType _colType, out Colour _colour, out FontTTFforDPI _dpiFont)
        {
            _colour  = m_textColour;
            _dpiFont = DpiFont;
        }

        public Dpi DPIOverride { get; set; }
        /// <summary>
        /// Both measurements come from DpiFont, so they follow DPIOverride.
        /// </summary>
        public float SpaceWidth => DpiFont.SpaceWidth;
        public float LineHeight => DpiFont.FontHeight;
        public Colour SelectionColour
        {
            get { return m_selectionColour; }
            set { m_selectionColour = value; }
        }

        /// <summary>
        /// The highlight shares the selection colour, so setting SelectionColour changes both.
        /// </summary>
        public Colour HighlightColour    => m_selectionColour;
        public Colour BackgroundColour   => Colour.Black;
        public Colour CurrentLineColour  => Colour.Black;
        public Colour DebuggerLineColour => Colour.Black;
        /// <summary>
        /// White at half alpha, built anew on each read.
        /// </summary>
        public Colour InputDisabledColour=> new Colour( 1.0f, 1.0f, 1.0f, 0.5f);
        public Colour BracketSuccessColour  => m_bracketSuccessColour;
        public Colour BracketFailColour     => m_bracketFailColour;
        public Colour TabLinesColour     => Colour.Black;

        public bool DisableRTL
        {
            get { return m_bDisableRTL; }
            set { m_bDisableRTL = value; }
        }
    }
}
