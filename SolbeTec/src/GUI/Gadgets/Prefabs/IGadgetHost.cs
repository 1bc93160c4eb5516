/*
 * Interface for a host that reports whether multiselect is enabled and takes a callback when its
 * child items' selection changes.
 */
namespace SolbeTec.GUI.Gadgets.Prefabs
{
    public interface IGadgetHost
    {
        bool IsMultiselectEnabled();
        void OnChildItemsSelectionChanged();
    }

}
