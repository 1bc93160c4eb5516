/*
 * Explorer display choice: tree view, list view or both, with fixed values 0 to 2.
 */
namespace SolbeTec.GUI.Gadgets.Explorer
{
    public enum eLVEDisplayMode
    {
        TreeView = 0,
        ListView = 1,
        Both = 2
    }
}
