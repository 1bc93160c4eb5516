/*
 * Builds a table from a heading row pinned to the top and a TableListBox below it that holds the
 * data rows. The code shares one array of column layouts, m_columnLayout: SetHeadings sets it,
 * AddRow passes it to each new row whose gadget count matches, and RestoreLayout replaces it on
 * the header and on every row. SetHeadings must run before AddRow for rows to get the heading
 * columns. After each header layout pass, the list box is moved down under the header.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A table: a heading row over a scrolling list of rows (TableListBox), each row a line of
    /// gadgets in the same columns as the headings.
    /// </summary>
    public class TableGadget : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Null until SetHeadings or RestoreLayout runs; holds one entry per column.
        /// </summary>
        private GridLayout[] m_columnLayout;

        public TableRow Header { get; private set; }
        public TableListBox ListBox { get; private set; }

        //---------------------------------------------------------------------------
        public TableGadget()
            : base("table_gadget")
        {
            HandleMouseEvents = false;
            ListBox = new TableListBox();
            ListBox.Left = GUIMeasurement.ZeroNativePixels;
            ListBox.Right = GUIMeasurement.ZeroNativePixels;
            ListBox.Bottom = GUIMeasurement.ZeroNativePixels;
            ListBox.Top = GUIMeasurement.ZeroNativePixels;
            // The list first fills the whole gadget; the callback set in SetHeadings later moves
            // its top below the header.
            AddGadget(ListBox);
        }

        //---------------------------------------------------------------------------
        public int ItemCount => ListBox.ItemCount;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Headings from localisation keys; the columns share the width equally.
        /// </summary>
        public void SetHeadings(params string[] _headings)
        {
            // Each key becomes a Label, and passing a null column layout makes the other overload
            // give every column the same proportion.
            SetHeadings(_headings.Select(_h => (GUIBase)new Label { LocalisationCaption = _h }).ToArray(), null);
        }

        //---------------------------------------------------------------------------
        public void SetHeadings(GUIBase[] _headings, GridLayout[] _columnLayout = null)
        {
            // A later call replaces the header: the old one is removed and destroyed.
            if (Header != null)
            {
                RemoveGadget(Header);
                Header.Destroy();
            }
            // By default each column gets proportion 1.0 of the remaining width, so three headings
            // each take a third.
            m_columnLayout = _columnLayout ?? _headings.Select(_ => new GridLayout(1.0f, eGridLayoutMode.RemainderProportion)).ToArray();
            Header = new TableRow(_headings, m_columnLayout);
            Header.Left = GUIMeasurement.ZeroNativePixels;
            Header.Right = GUIMeasurement.ZeroNativePixels;
            Header.Top = GUIMeasurement.ZeroNativePixels;
            AddGadget(Header);
            // After every header layout, the list's top is set to the bottom of the header's
            // margin area, so a header 24 pixels tall puts the list at 24.
            Header.OnPostLayoutUpdate.DoEveryTime((_u, _c, _cl) =>
            {
                var top = GUIMeasurement.NativePixels(Header.Layout.GetRelativeAreaRect((int)eGUIArea.Margin).bottom);
                if (ListBox.Top != top)
                    ListBox.Top = top;
            });
        }

        //---------------------------------------------------------------------------
        public void SetHeaderStyle(string _style)
        {
            if (Header != null)
                Header.StyleName = _style;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds a row of gadgets in the heading columns; with ignoreOnSelection, picking the
        /// row does not select it.
        /// </summary>
        public TableRow AddRow(GUIBase[] _gadgets, bool ignoreOnSelection = false)
        {
            // Rows take the heading layout only when they have one gadget per column; a row of 2
            // gadgets under 3 headings is passed null instead.
            var row = ListBox.AddRow(_gadgets, m_columnLayout?.Length == _gadgets.Length ? m_columnLayout : null);
            // With HandleMouseEvents off, the row does not take the clicks that would select it.
            if (ignoreOnSelection)
                row.HandleMouseEvents = false;
            return row;
        }

        public TableRow AddRow(Label[] _labels, bool ignoreOnSelection = false) => AddRow(_labels.Cast<GUIBase>().ToArray(), ignoreOnSelection);
        /// <summary>
        /// This overload passes its own column layouts straight through, with no count check and no
        /// ignoreOnSelection.
        /// </summary>
        public TableRow AddRow(GUIBase[] _gadgets, GridLayout[] _colLayouts) => ListBox.AddRow(_gadgets, _colLayouts);

        /// <summary>
        /// Puts a row made before into the table at _index (-1 for the end).
        /// </summary>
        public TableRow AddRow(TableRow _row, int _index, bool ignoreOnSelection = false)
        {
            // Hooks up the row's list-box events, then inserts it; the row keeps whatever column
            // layout it was built with.
            ListBox.AddRowEvents(_row);
            ListBox.AddListItem(_row, _index);
            if (ignoreOnSelection)
                _row.HandleMouseEvents = false;
            return _row;
        }

        //---------------------------------------------------------------------------
        public TableRow GetRow(int _index) => ListBox.GetRow(_index);
        public List<TableRow> GetRows() => ListBox.GetRows();
        /// <summary>
        /// Only selections that are TableRows are returned; other selected gadgets are skipped.
        /// </summary>
        public List<TableRow> GetSelectedRows() => ListBox.GadgetSelections.OfType<TableRow>().ToList();
        /// <summary>
        /// The static Equals lets null tags match, and the first matching row is returned.
        /// </summary>
        public TableRow GetRowByTag(object _tag) => GetRows().FirstOrDefault(_r => Equals(_r.Tag, _tag));
        public void RemoveSelectedRows() => ListBox.RemoveSelectedRows();
        public void RemoveListItem(GUIBase _row, bool _destroy) => ListBox.RemoveListItem(ListBox.GetListItemIndex(_row), _destroy);
        public void RemoveListItem(int _index, bool _destroy) => ListBox.RemoveListItem(_index, _destroy);
        /// <summary>
        /// RemoveAllItems and ClearContents make the same call and differ only in the name of their
        /// parameter.
        /// </summary>
        public void RemoveAllItems(bool removeGadgets = true) => ListBox.RemoveAllListItems(removeGadgets);
        public void ClearContents(bool _destroy = true) => ListBox.RemoveAllListItems(_destroy);
        public void AddMouseDownCallback(MouseCallback _callback) => ListBox.OnRowMouseDown.DoEveryTime(_callback);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Saves the column widths.
        /// </summary>
        public void SaveLayout(XmlElement _node, XmlDocument _document)
        {
            // With no headings and no restored layout there is nothing to write, and the attribute
            // is left off.
            if (m_columnLayout != null)
                _node.SetAttribute("table_columns", GridLayout.ArrayToString(m_columnLayout));
        }

        public void RestoreLayout(XmlNode _node)
        {
            // A node that is not an element, or that has no table_columns attribute or an empty
            // one, leaves the current layout unchanged.
            string columns = (_node as XmlElement)?.GetAttribute("table_columns");
            if (string.IsNullOrEmpty(columns))
                return;
            m_columnLayout = GridLayout.StyleStringToArray(columns);
            if (Header != null)
                Header.GridColumnLayout = m_columnLayout;
            // Rows already in the list take the restored columns here; later rows get them through
            // AddRow when their gadget count matches.
            foreach (var row in GetRows())
                row.GridColumnLayout = m_columnLayout;
        }

        //---------------------------------------------------------------------------
        public void Load(XmlElement _node) => LayoutManager.BasicLoad(this, _node);
        public void AddLayout(XmlElement _node, LayoutInstanceID _layout) => LayoutManager.BasicAddLayout(this, _node, _layout, true);
        public XmlElement Save(XmlElement _parentNode, XmlDocument _document) => LayoutManager.BasicSave(this, _parentNode, _document);
    }
}
