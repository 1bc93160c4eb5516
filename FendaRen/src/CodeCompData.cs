/*
 * Holds one code-completion list: its items, the word and context they were gathered for, and the
 * view and cursor position they belong to. Callers set SelectedIndex, which keeps the value within
 * the item range, and then read the chosen entry through GetSelectedItem.
 */
using System.Collections.Generic;

namespace FendaRen
{
    public class CodeCompItem
    {
        public Config.eSymbolType Type;
        public string TypeName;
        public string Name;
        public string Args;

        public CodeCompItem(Config.eSymbolType _type, string _name, string _args = null, string _typename = null)
        {
            Type = _type;
            Name = _name;
            Args = _args;
            // When no type name is given, it is taken from the symbol type through the Config
            // lookup.
            TypeName = _typename != null ? _typename : Config.SymbolTypeExtensions.GetTypeName(_type);
        }
    }

    public class CodeCompData
    {
        public CursorPos Position;
        public DocumentView SourceView;
        public List<CodeCompItem> Items;
        public string CandidateWord;
        public string Context;

        private int m_selectedIndex;
        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                m_selectedIndex = value;
                // With three items, setting 7 stores 2 and setting -4 stores 0.
                if (m_selectedIndex < 0)
                    m_selectedIndex = 0;
                else
                if (m_selectedIndex > Items.Count - 1)
                    m_selectedIndex = Items.Count - 1;
            }
        }

        public CodeCompData()
        {
            Items = new();
            m_selectedIndex = 0;
        }
        /// <summary>
        /// Items keeps the caller's list itself, and the selection starts at zero.
        /// </summary>
        public CodeCompData(string _word, string _context, List<CodeCompItem> _items, DocumentView _view, CursorPos _pos)
        {
            CandidateWord = _word;
            Context = _context;
            Items = _items;
            SourceView = _view;
            Position = _pos;
        }

        /// <summary>
        /// Reads the stored index directly, so an empty item list makes the list indexer throw.
        /// </summary>
        internal CodeCompItem GetSelectedItem()
        {
            return Items[m_selectedIndex];
        }
    }
}
