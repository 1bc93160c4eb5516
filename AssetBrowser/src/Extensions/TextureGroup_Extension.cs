/*
 * Adds a texture group submenu to the context menu for selected fonts, sprites and tile sets. The
 * submenu's first entry creates a uniquely named texture group, assigns it to the selection and
 * then runs the manage_texture_groups command on it. One further entry is added for each texture
 * group in the current project, and it assigns that group instead. Every assignment goes through
 * UndoManager as a single undoable action that sets textureGroupId on each selected asset.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using System.Linq;
using System;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

internal class TextureGroup_Extension : IAssetMenuExtension
{
    public Type[] SupportedTypes => m_supportedTypes;
    private Type[] m_supportedTypes = [typeof(GMFont), typeof(GMSprite), typeof(GMTileSet)];

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primarySelection, ContextMenu _targetMenu)
    {
        AddGroupMenu(_targetMenu, _selectedAssets);
    }

    void AddGroupMenu(ContextMenu _parentMenu, IEnumerable<ResourceBase> _selectedAssets)
    {
        ContextMenu subMenu = new ContextMenu();
        _parentMenu.AddLocalisedSubMenuEntry("ResourceNode_SetTextureGroup", subMenu);

        subMenu.AddLocalisedEntry("ResourceNode_NewTextureGroup", () => {
            GMTextureGroup newGroup = MakeTextureGroup();
            AssignTextureGroup(newGroup, _selectedAssets);
            Command.execute("manage_texture_groups", newGroup);
            });

        // The project's groups are enumerated when the menu is built, so a group made by the
        // new-group entry only shows up the next time the menu opens.
        foreach(GMTextureGroup group in ProjectManager.Current.TextureGroups)
        {
            subMenu.AddEntry(group.name, () => {
                AssignTextureGroup(group, _selectedAssets);
                });
        }
    }

    GMTextureGroup MakeTextureGroup()
    {
        GMProject project = ProjectManager.Current;
        GMTextureGroup newGroup = new GMTextureGroup();
        var uniqueName = project.MakeUniqueResourceName("texturegroup", newGroup.GetType());
        newGroup.name = uniqueName;
        project.AddResourceToProject(newGroup, project, true, true);

        return newGroup;
    }

    void AssignTextureGroup(GMTextureGroup _group, IEnumerable<ResourceBase> _assets)
    {
        GMTextureGroup groupId = _group;
        // Where is lazy, so nulls are filtered again each time resList is enumerated instead of
        // being copied into a list once.
        IEnumerable<ResourceBase> resList = _assets.Where((ResourceBase _res) => _res != null);

        UndoManager.DoUndoableAction("Assign texture group", resList, () => {
            foreach (ResourceBase res in resList)
            {
                // Each supported type stores the group in its own textureGroupId field, so a type
                // pattern is needed. Assets of any other type match no case and are left
                // unchanged.
                switch (res)
                {
                    case GMFont font:
                        font.textureGroupId = groupId;
                        break;
                    case GMTileSet tileSet:
                        tileSet.textureGroupId = groupId;
                        break;
                    case GMSprite sprite:
                        sprite.textureGroupId = groupId;
                        break;
                }
            }
            }, null);
    }
}
