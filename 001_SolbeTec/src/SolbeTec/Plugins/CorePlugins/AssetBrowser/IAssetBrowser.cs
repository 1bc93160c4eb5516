/*
 * Declares the asset browser's delegate types and its extension contracts. IAssetExtension ties a
 * resource type to an info icon and a double-click action. IAssetMenuExtension lists the types it
 * supports and adds entries to a context menu, given the selected assets and a primary selection.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    public delegate void ClickDelegate(IAssetBrowser _caller);
    public delegate void DeleteDelegate();
    public delegate void AssetChangeDelegate(object _sender, string _propertyName);

    public interface IAssetBrowser
    {
        void OpenRoomManagerWindow(IdReference _selectResource);
    }

    public interface IAssetExtension
    {
        System.Type ResourceType { get; }
        IconParams InfoIconStyle(IdReference assetId);
        
        bool DoubleClickFunction(IdReference _resId);
    }

    interface IAssetMenuExtension
    {
        System.Type[] SupportedTypes { get; }

        void AddMenuEntries(AssetBrowserModule _assetBrowser, System.Collections.Generic.IEnumerable<IdReference> _selectedAssets,
            IdReference _primarySelection, SolbeTec.GUI.Gadgets.ContextMenu _targetMenu);
    }

    public delegate void ApplyDelegate();
    public delegate void RenameDelegate(string _newName);
}
