/*
 * Holds the row index, column index, row object and mouse buttons of a clicked data-grid cell.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.DataGrid
{
    public class CellClickEventArgs
    {
        public int RowIndex;
        public int ColumnIndex;
        public object RowObject;
        /// <summary>
        /// The constructor does not set this, so it keeps its default until assigned.
        /// </summary>
        public eMouseButtons MouseButtons;

        public CellClickEventArgs(int _row, int _col, object _rowObject)
        {
            RowIndex = _row;
            ColumnIndex = _col;
            RowObject = _rowObject;
        }
    }
}
