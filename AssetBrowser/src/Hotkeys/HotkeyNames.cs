/*
 * Constant strings naming the asset browser's predefined hotkey actions: opening the browser or
 * explorer, arranging assets up, down, top or bottom, and creating or duplicating assets.
 */
namespace SolbeTec.Plugins.AssetBrowser.Hotkeys;

// Predfined actions

public static class HotkeyNames
{
    public const string Open = "Open Asset Browser";
    public const string OpenInExplorer = "AssetBrowser.OpenInExplorer";
    public const string ArrangeUp = "Arrange Up One";
    public const string ArrangeDown = "Arrange Down One";
    public const string ArrangeToTop = "Arrange To Top";
    public const string ArrangeToBottom = "Arrange To Bottom";
    public const string CreateAsset = "Create Asset";
    public const string Duplicate = "AssetBrowser.Duplicate";
}
