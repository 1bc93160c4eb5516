/*
 * Host contract for prefab list items: a multiselect query, a selection change call and an
 * alternate image path.
 */
namespace SolbeTec.GUI.Gadgets.Prefabs
{
    public interface IPrefabListItemGadgetHost
    {
        bool IsMultiselectEnabled();
        void OnChildItemsSelectionChanged();
        string GetAlternateImagePath();
    }
}
