using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;


namespace SolbeTec.TextEditor.Preferences
{
    // This class should contain all the preferences to be stored in the prefs file. CSS will be created from this class and convert to style
    // Do not place logic in this class. It is purely a container
    // Also do not add members (use auto-properties), as the CSS/prefs reading and saving strategy is to use reflection to extract the named sub-properties
    public class TextStyle : FendaRen.Preferences.ITextStyle
    {
        public TextStyle()
        {
            colour = CodeEditorColours.UseDefaultColour;
            name = CodeEditorColours.DefaultCodeFont;
            style = CodeEditorColours.UseDefaultStyle;
            size = CodeEditorColours.UseDefaultSize;
            aa = CodeEditorColours.UseDefaultAA;
        }

        public TextStyle(Colour _colour, string _name, FendaRen.Preferences.eFontStyle _style, int _size, int _aa = 1)
        {
            // The colour is copied so that the caller's Colour instance is not shared with this
            // style.
            colour = new Colour(_colour);
            name = _name;
            style = _style;
            size = _size;
            aa = _aa;
        }

        [CSS("colour", "Colour of text", eCSSMode.Style)]
        [Prefs("colour", "Colour of text", "codeeditor_textcolour", ePrefType.colour)]
        public Colour colour
        {
            get;
            set;
        }

        // This was originally "font" but CSS load/save code no longer sets object members directly, so create a new member to store the font name
        [CSS("fontname", "Font to use", eCSSMode.Style)]
        [Prefs("fontname", "Font to use", "codeeditor_font", ePrefType.font)]
        public string name
        {
            get;
            set;
        }

        [CSS("style", "Font style", eCSSMode.Style)]
        [Prefs("style", "Font style", "codeeditor_fontstyle", ePrefType.Enum, new object[]
        {
            true,
            true
        })]
        public FendaRen.Preferences.eFontStyle style
        {
            get;
            set;
        }

        [CSS("antialias", "Font AA", eCSSMode.Style)]
        [Prefs("antialias", "Font AA", "codeeditor_fontaa", ePrefType.text_int)]
        public int aa
        {
            get;
            set;
        }

        [CSS("size", "Size of text", eCSSMode.Style)]
        [Prefs("size", "Size of text", "codeeditor_textsize", ePrefType.text_int, new object[]
        {
            6,
            48
        })]
        public int size
        {
            get;
            set;
        }
    }
}
