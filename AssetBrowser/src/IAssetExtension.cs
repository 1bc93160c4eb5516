using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser;

// Each asset type supported by the browser needs an implementation of this

/// <summary>plugin interface for operations to perform on an asset type in the asset browser</summary>
public interface IAssetExtension
{
    /// <summary>
    /// The asset type this extension handles.
    /// </summary>
    Type ResourceType { get; }

    // Returns the icon parameters to draw in the info panel for this asset
    IconParams InfoIconStyle(ResourceBase assetId);

    // Return false if you didn't handle this double click
    bool DoubleClickFunction(ResourceBase _resId);
}
