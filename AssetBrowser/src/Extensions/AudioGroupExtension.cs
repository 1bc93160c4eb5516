/*
 * Adds a submenu for assigning an audio group to the selected sounds. It holds an entry for a new
 * group, followed by one entry per audio group in the current project. Choosing an entry assigns
 * that group to the selected sounds in one undoable action. The new-group path first creates and
 * registers a uniquely named group, then opens the audio group manager on it. The group list is
 * read when the menu is built, so it shows the project's groups at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class AudioGroupExtension : IAssetMenuExtension
{
    private Type[] m_supportedTypes = new Type[] { typeof(GMSound) };
    
    public Type[] SupportedTypes
    {
        get { return m_supportedTypes; }
    }

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primarySelection, ContextMenu _targetMenu)
    {
        AddGroupMenu(_targetMenu, _selectedAssets);
    }

    private void AddGroupMenu(ContextMenu _parentMenu, IEnumerable<ResourceBase> _selectedAssets)
    {
        var groupMenu = new ContextMenu();
        _parentMenu.AddLocalisedSubMenuEntry("ResourceNode_SetAudioGroup", groupMenu);

        // The new-group entry is added before the existing groups, so it always sits at the top of
        // the submenu.
        groupMenu.AddLocalisedEntry("ResourceNode_NewAudioGroup", () =>
        {
            var newGroup = MakeAudioGroup();
            AssignAudioGroup(newGroup, _selectedAssets);
            
            // And open the manager window to view it
            Command.execute("manage_audio_groups", newGroup);
        });
        
        foreach (var group in ProjectManager.Current.AudioGroups)
        {
            groupMenu.AddEntry(group.name, () =>
            {
                AssignAudioGroup(group, _selectedAssets);
            });
        }
    }

    private GMAudioGroup MakeAudioGroup()
    {
        var proj = ProjectManager.Current;
        var newGroup = new GMAudioGroup();
            
        // The name is made unique from the base "audiogroup" and the resource type, so creating
        // several groups in a row does not clash with existing names.
        var newGroupName = proj.MakeUniqueResourceName("audiogroup", newGroup.GetType());
        newGroup.name = newGroupName;
        proj.AddResourceToProject(newGroup, proj);

        return newGroup;
    }

    private void AssignAudioGroup(GMAudioGroup _group, IEnumerable<ResourceBase> _assets)
    {
        var groupId = _group;
        
        // Null entries are dropped here and entries that are not sounds are skipped inside the
        // action, so a mixed selection only changes the sounds in it.
        var resList = _assets.Where(_res => _res != null);
        
        UndoManager.DoUndoableAction("Assign Audio Group", resList, () =>
        {
            foreach (var res in resList)
            {
                var sound = res as GMSound;
                if (sound != null)
                {
                    sound.audioGroupId = groupId;
                }
            }
        });
    }
}
