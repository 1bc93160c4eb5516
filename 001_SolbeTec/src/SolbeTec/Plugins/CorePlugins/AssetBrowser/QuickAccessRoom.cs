/*
 * Declares the kinds of quick-access node, the sort orders, and the delegate type for quick-access
 * menu actions, which receive the list of nodes they act on.
 */
using Core.CoreOS.Resource;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Menu;
using SolbeTec.GUI.Menu.Built_In_Elements;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    internal enum eCustomNodeId
    {
        Default,

        QARoot,
        QARecent,
        QAFavourites,

        QARoomOrderRoot,
        QARoomOrderChild,

        QAFilterRoot,
        QAFilterNode,

        QATagRoot,
        QATagChild,

        QARoomInheritanceNode,

        QAOptionsRoot,
        QAOptionsNode
    }

    public enum eSortType
    {
        /// <summary>
        /// AtoZ is explicitly 0, so ZtoA is 1 and Custom is 2.
        /// </summary>
        AtoZ = 0,
        ZtoA,
        Custom
    }

    internal delegate void QAMenuMethod(List<QuickAccessNode> _nodes);
}
