using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    /// <summary>
    /// The WindowManager's workspace chains: windows rooted in a workspace area and the windows
    /// linked from them (WindowInterface forwards to these).
    /// </summary>
    public partial class WindowManager
    {
        //---------------------------------------------------------------------------
        /// <summary>
        /// The chain holding _gadget (a chain window or a gadget inside one), or null.
        /// </summary>
        public WorkspaceChain FindParentChain(GUIBase _gadget)
        {
            for (GUIBase g = _gadget?.parent; g != null; g = g.parent)
            {
                if (g is WorkspaceChain chain)
                    return chain;
            }
            return null;
        }

        /// <summary>
        /// Roots _root in a new chain of the current workspace area.
        /// </summary>
        public void AddChainRoot(GUIBase _root) => GetCurrentWorkspaceArea()?.AddChain(_root);

        public void AddChainRoot(GUIBase _root, TabItem _workspace) => (GetWorkspaceArea(_workspace) ?? GetCurrentWorkspaceArea())?.AddChain(_root);

        /// <summary>
        /// Links _linkTo from _linkFrom in _chain, else in _linkFrom's chain, else in a new chain
        /// rooted at _linkFrom.
        /// </summary>
        public void AddChainLink(GUIBase _linkFrom, GUIBase _linkTo, WorkspaceChain _chain = null)
        {
            WorkspaceChain chain = _chain ?? FindParentChain(_linkFrom) ?? GetCurrentWorkspaceArea()?.AddChain(_linkFrom);
            chain?.AddChainLink(_linkFrom, _linkTo);
        }

        public void RemoveChainLink(GUIBase _link, bool _destroyOnwardLinks) => FindParentChain(_link)?.RemoveChainLink(_link, _destroyOnwardLinks);

        public void RemoveChainLinksFrom(GUIBase _linkFrom, bool _destroyOnwardLinks)
        {
            foreach (GUIBase link in GetChainLinksFrom(_linkFrom).ToList())
                RemoveChainLink(link, _destroyOnwardLinks);
        }

        public List<GUIBase> GetChainLinksFrom(GUIBase _linkFrom) => FindParentChain(_linkFrom)?.GetChainLinksFrom(_linkFrom) ?? new List<GUIBase>();

        public GUIBase GetChainLinkParent(GUIBase _linkedGadget) => FindParentChain(_linkedGadget)?.GetChainLinkParent(_linkedGadget);
    }
}
