/*
 * A native macOS menu whose items are added, removed and read by position, bounded by Count.
 */
namespace Core.CoreOS.System.MacOS
{
    public interface IMacMenuProvider : INSObject
    {
        string Title { get; set; }

        int Count { get; }
        bool IsOpen { get; }

        void AddItem(IMacMenuItemProvider item);
        void RemoveItemAt(int index);

        IMacMenuItemProvider ItemAt(int index);
    }
}
