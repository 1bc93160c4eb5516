/*
 * A drag-and-drop module that lists its nodes, exposes its document, can be disposed and serves as
 * a keyboard shortcut context.
 */
namespace SolbeTec.DnD
{
    public interface IDndModule : SolbeTec.Plugins.IProvideIDE, System.IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
    {
        System.Collections.Generic.List<DnDNode> GetDndNodes();

        SolbeTec.GUI.Gadgets.Documents.DocumentRef Document { get; }
    }
}
