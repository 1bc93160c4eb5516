namespace SolbeTec.GUI.Gadgets.Prefabs
{
    /// <summary>
    /// Contract a list item uses to ask its container about selection policy and to report
    /// selection changes.
    /// </summary>
    public interface IGadgetHost
    {
        bool IsMultiselectEnabled();
        void OnChildItemsSelectionChanged();
    }

    public interface IPrefabListItemGadgetHost : IGadgetHost
    {
        /// <summary>
        /// Fallback image drawn when an item's thumbnail cannot be drawn; an empty or null result
        /// means no fallback is drawn.
        /// </summary>
        string GetAlternateImagePath();
    }
}
