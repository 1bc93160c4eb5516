#nullable enable
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using System;
using System.Collections.Generic;

namespace SolbeTec.Plugins.AssetBrowser;

public interface IAssetBrowser
{
    /// <summary>
    /// The resource may be null, in which case nothing is preselected.
    /// </summary>
    void OpenRoomManagerWindow(ResourceBase? _selectResource);
}

/// <summary>plugin interface to populate a context menu</summary>
internal interface IAssetMenuExtension
{
    /// <summary>
    /// The menu is offered for these resource types.
    /// </summary>
    Type[] SupportedTypes { get; }

    // Add entries to the context menu
    void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase? _primarySelection, ContextMenu _targetMenu);
}
