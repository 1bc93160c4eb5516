/*
 * Describes a node in the asset tree: its name, icon, children, group flag and resource id. It
 * also supplies a handler that takes the dropped node keys, a drop location and a flag saying
 * whether to perform the drop.
 */
using System.Collections;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    interface IDataNode
    {
        IEnumerable GetChildren();
        string GetIconPath();
        string GetName();

        bool IsGroup();
        bool SortChildren();
        IdReference ResourceId();

        HandleDroppedNodesDel DroppedNodesHandler();
    }

    internal delegate bool HandleDroppedNodesDel(System.Collections.Generic.List<object> _nodeKeys, bool _bDoDrop,
        FastAssetTree.eDropLocation _dropLocation);
 }
