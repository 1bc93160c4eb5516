/*
 * Offers a regenerate command for the selected fonts. When chosen, it flags each eligible font for
 * bitmap regeneration and passes only those fonts to the selected-resources save. Fonts marked to
 * keep their legacy format, or unable to generate a bitmap, are counted and left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

sealed class GMFont_MenuExtension : IAssetMenuExtension
{
    private readonly Type[] m_supportedTypes = new Type[] { typeof(GMFont) };
        
    public Type[] SupportedTypes => m_supportedTypes;

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primaryAsset, ContextMenu _menu)
    {
        var fonts = _selectedAssets.OfType<GMFont>().ToList();
        if (fonts.Count > 0)
        {
            // The label depends on the selection size: two or more fonts give the plural entry,
            // one font gives the singular.
            var menuId = fonts.Count > 1 ? "ResourceNode_RegenerateFonts" : "ResourceNode_RegenerateFont";
            _menu.AddLocalisedEntry(menuId, () => RegenerateFonts(fonts));
        }
    }

    private static void RegenerateFonts(IReadOnlyList<GMFont> _fonts)
    {
        var maintainAssetCount = 0;
        var cannotRegenerateCount = 0;
        var regenerateAssets = new List<ResourceBase>();
            
        foreach (var font in _fonts)
        {
            if (font.maintainGms1Font)
            {
                ++maintainAssetCount;
                continue;
            }
            if (!font.canGenerateBitmap)
            {
                ++cannotRegenerateCount;
                continue;
            }
            // The flag is set before the save, so the saved resources carry the regeneration
            // request.
            font.regenerateBitmap = true;
            regenerateAssets.Add(font);
        }
            
        var winMan = WindowManager.CurrentDesktopID;
        
        // Nothing is saved when every font was skipped, for example when all three selected fonts
        // keep the legacy format.
        if (regenerateAssets.Count == 0)
        {
            return;
        }
            
        static void _onSaveComplete(bool _success, Exception _serialiseException)
        {
        }

        IDE.SaveSelectedResources(regenerateAssets, _onSaveComplete);
    }
}
