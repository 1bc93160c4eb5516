/*
 * Sort states in the DataGrid namespace; None is zero, so an unset field reads as None.
 */
namespace SolbeTec.GUI.Gadgets.DataGrid
{
    public enum eSortOrder
    {
        None,
        Ascending,
        Descending
    }

}
