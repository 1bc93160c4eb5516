/*
 * Adds a cancel flag and old and new cell values to the cell click data.
 */
namespace SolbeTec.GUI.Gadgets.DataGrid
{
    public class CellEditEventArgs : CellClickEventArgs
    {
        /// <summary>
        /// Starts false; the constructor leaves Cancel, Value and NewValue at their defaults.
        /// </summary>
        public bool Cancel;
        public object Value;
        public object NewValue;

        public CellEditEventArgs(int _row, int _col, object _rowObject) : base(_row, _col, _rowObject)
        {
            
        }
    }
}
