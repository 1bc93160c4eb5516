#nullable enable
using System.Collections;
using SolbeTec.Resources;
using static SolbeTec.Plugins.AssetBrowser.FastAssetTree;

namespace SolbeTec.Plugins.AssetBrowser;

/// <summary>this interface basically just returns a flat data structure</summary>
/// <summary>see Extension_ResourceNode for an example of how it's used</summary>
internal interface IDataNode
{
    /// <summary>
    /// Children are returned untyped, so callers must check the type of each item.
    /// </summary>
    IEnumerable GetChildren();
    string GetName();
    string? GetIconPath();
    bool IsGroup();
    bool SortChildren();
    /// <summary>
    /// Null when the node has no resource behind it, such as a group.
    /// </summary>
    ResourceBase? ResourceId();
    HandleDroppedNodesDel DroppedNodesHandler();
}
