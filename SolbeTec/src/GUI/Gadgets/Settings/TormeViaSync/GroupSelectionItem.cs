/*
 * An immutable name-and-id pair whose displayed text shows just the name, or the name followed by
 * the id in parentheses when ShowGuid is set.
 */
namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed record GroupSelectionItem(string Name, string Id) : ISelectionItem
    {
        public string DisplayedName => ShowGuid ? Name + " (" + Id + ")" : Name;

        public bool IsEmpty => string.IsNullOrEmpty(Id) && string.IsNullOrEmpty(Name);
        public bool ShowGuid { get; set; } = false;
    }
}
