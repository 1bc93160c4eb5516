/*
 * Exposes a context menu together with its tooltip text.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Menu;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    public interface IContextMenuProvider
    {
        ContextMenu ContextMenu { get; }
        string MenuToolTip { get; }
    }
}
