/*
 * Pairs a category name, fixed at construction, with a selection flag that can change.
 */
namespace SolbeTec.GUI.Gadgets.Prefabs;

public class PrefabBrowserFilterCategory
{
    public readonly string CategoryName;

    /// <summary>
    /// Every new instance starts selected until this is set false.
    /// </summary>
    public bool IsSelected = true;

    public PrefabBrowserFilterCategory(string category)
    {
        CategoryName = category;
    }
}
