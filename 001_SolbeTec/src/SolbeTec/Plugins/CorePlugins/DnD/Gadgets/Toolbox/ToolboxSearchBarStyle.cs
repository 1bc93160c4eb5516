/*
 * Supplies the text-editor style for the search bar from its owning ToolboxSearchBar. Every colour
 * type gets the bar's OverrideColor and Font, and the selection uses SelectionColor; these are
 * read on each call, so style changes show up immediately. The editor-only colours (debugger line,
 * brackets, highlight, background, current line and tab lines) all return the same fixed
 * Colour.NOALPHA_Black value. Space width and line height are measured once from the font at
 * construction, so a later Font change does not update them.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox
{
    class ToolboxSearchBarStyle : ITextStyleConfig
    {
        private readonly ToolboxSearchBar m_searchBar;
        private readonly float m_space;
        private readonly float m_lineHeight;
        private readonly Colour m_background = Colour.NOALPHA_Black;

        public ToolboxSearchBarStyle(ToolboxSearchBar _searchBar)
        {
            m_searchBar = _searchBar;
            // Requires the search bar's Font to be set already, which is why the bar creates this
            // style after resolving its font.
            m_space = m_searchBar.Font.GetWidth(" ");
            m_lineHeight = m_searchBar.Font.FontHeight;
        }

        public void GetColourAndFont(Config.eColourType _colType, out Colour _colour, out FontTTF _font)
        {
            _colour = m_searchBar.OverrideColor;
            _font = m_searchBar.Font;
        }

        public Colour GetColour(Config.eColourType _colType)
        {
            return m_searchBar.OverrideColor;
        }

        public FontTTF GetFont(Config.eColourType _colType)
        {
            return m_searchBar.Font;
        }

        public float SpaceWidth
        {
            get
            {
                return m_space;
            }
        }
        public float LineHeight
        {
            get
            {
                return m_lineHeight;
            }
        }
        public Colour SelectionColour
        {
            get
            {
                return m_searchBar.SelectionColor;
            }
        }
        public Colour DebuggerLineColour
        {
            get
            {
                return m_background;
            }
        }
        public Colour BracketSuccessColour
        {
            get
            {
                return m_background;
            }
        }
        public Colour BracketFailColour
        {
            get
            {
                return m_background;
            }
        }
        public Colour HighlightColour
        {
            get
            {
                return m_background;
            }
        }
        public Colour BackgroundColour
        {
            get
            {
                return m_background;
            }
        }
        public Colour CurrentLineColour
        {
            get
            {
                return m_background;
            }
        }
        public Colour TabLinesColour
        {
            get
            {
                return m_background;
            }
        }
        /// <summary>
        /// Right-to-left handling stays enabled for the query text.
        /// </summary>
        public bool DisableRTL
        {
            get
            {
                return false;
            }
        }
    }
}
