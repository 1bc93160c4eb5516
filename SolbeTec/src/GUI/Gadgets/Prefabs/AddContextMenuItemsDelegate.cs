/*
 * Callback type that is handed a ContextMenu and an int data source index.
 */
using SolbeTec.Resources;


namespace SolbeTec.GUI.Gadgets.Prefabs
{
    public delegate void AddContextMenuItemsDelegate(ContextMenu contextMenu, int dataSourceIndexIfApplies);
}
