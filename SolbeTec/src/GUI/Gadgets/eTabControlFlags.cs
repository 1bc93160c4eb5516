/*
 * Tab control options on a long, one bit each; AddButton | CloseButton | ShowTabs gives 1 + 2 + 32
 * = 35.
 */
namespace SolbeTec.GUI.Gadgets
{
    [System.Flags]
    public enum eTabControlFlags : long
    {
        None = 0,
        AddButton = 1 << 0,
        CloseButton = 1 << 1,
        DragEnabled = 1 << 2,
        RowMajor = 1 << 3,
        InsertBeforeAddButton = 1 << 4,
        ShowTabs = 1 << 5,
    }
}
