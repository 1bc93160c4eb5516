/*
 * Handles object assets in the browser by supplying a fixed info icon style, opening an object's
 * events on double-click when the preference allows, and adding an open-events context entry.
 * Double-click claims the click only when the events actually open; otherwise it returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

// Handles our GMObject asset type

class GMObject_Extension : IAssetExtension, IAssetMenuExtension
{
    private Type[] m_supportedTypes = new Type[] { typeof(GMObject), typeof(GMSprite) };
    
    public Type ResourceType
    {
        get { return typeof(GMObject); }
    }
        
    public IconParams InfoIconStyle(ResourceBase assetId)
    {
        return new IconParams()
        {
            StyleName = "ab_object_blob_icon",
        };
    }

    /// <summary>
    /// Returns true only for a non-null object whose events were opened with the preference
    /// enabled; any other resource or outcome gives false.
    /// </summary>
    public bool DoubleClickFunction(ResourceBase _resId)
    {
        var obj = _resId as GMObject;
        if (obj is not null)
        {
            if (AssetBrowserModule.Preferences.openObjectEventsOnDoubleClick)
            {
                if (ResourcesHelper.OpenObjectEvents(new List<GMObject>(){obj}))
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    public Type[] SupportedTypes
    {
        get { return m_supportedTypes; }
    }

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primaryAsset,
        ContextMenu _menu)
    {
        // Ghost objects and resources that are not objects are excluded. The query is materialised
        // once, so Any and the later menu action share the same array.
        var objects = _selectedAssets.Select(_resId => _resId as GMObject).Where(_res => _res != null && !_res.IsGhost());
        var gmObjects = objects as GMObject[] ?? objects.ToArray();
        // The entry is left out whenever IDE.IsCodeEditor2Enabled is true, even if objects are
        // selected.
        if (gmObjects.Any() && !IDE.IsCodeEditor2Enabled)
        {
            _menu.AddLocalisedEntry("ResourceNode_OpenObjectEvents", () =>
            {
                ResourcesHelper.OpenObjectEvents(gmObjects.ToList());
            });
        }
    }

    void AssignSpriteToObject(GMSprite _sprite)
    {
        Console.WriteLine("Assign sprite {0} to object ?", _sprite.name);
    }
}
