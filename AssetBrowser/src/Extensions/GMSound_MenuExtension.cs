/*
 * Adds sound entries to the context menu. One opens the whole selection in the sound mixer. A
 * second, shown only when the primary selection is a non-ghost sound, opens that sound in the
 * external editor. Both actions are dispatched as named commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class GMSound_MenuExtension : IAssetMenuExtension
{
    private readonly Type[] m_supportedTypes = new Type[] { typeof(GMSound) };
        
    public Type[] SupportedTypes => m_supportedTypes;

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets,
        ResourceBase _primaryAsset, ContextMenu _menu)
    {
        _menu.AddLocalisedEntry("ResourceNode_OpenInMixer", () =>
        {
            OpenSoundInMixer(_selectedAssets);
        });

        if (_primaryAsset is GMSound sound && !sound.IsGhost())
        {
            _menu.AddLocalisedEntry("ResourceNode_OpenInExternalEditor", () =>
            {
                Command.execute("open_external_editor", sound);
            });
        }
    }

    private void OpenSoundInMixer(IEnumerable<ResourceBase> _soundIds)
    {
        var soundList = new List<GMSound>();

        // The foreach casts each selected resource to a sound, so the selection is expected to
        // hold only sounds.
        foreach (GMSound soundId in _soundIds)
        {
            Console.WriteLine("Open in sound mixer:" + soundId.name);
            soundList.Add(soundId);
        }
            
        Command.execute("open_sound_mixer", soundList.ToList());
    }
}
