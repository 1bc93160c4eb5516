/*
 * Adds a set-texture-group submenu for selected fonts, sprites and tilesets. The submenu's first
 * entry creates a new texture group in the current project, assigns the selection to it and opens
 * its properties through the manage_texture_groups command. After it, the submenu lists each
 * existing texture group of the current project. Assignment is one undoable action that writes the
 * group id into every selected font, tileset or sprite and leaves other resources unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class TextureGroup_Extension : IAssetMenuExtension
    {
        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primarySelection, ContextMenu _targetMenu)
        {
            AddGroupMenu( _targetMenu, _selectedAssets );
        }

        #endregion // IAssetMenuExtension Members

        #region Private Member Functions

        /// <summary>
        /// Entries are built from the project's groups when the menu is requested, so a group added
        /// later appears only the next time the menu is built.
        /// </summary>
        private void AddGroupMenu(ContextMenu _parentMenu, IEnumerable<IdReference> _selectedAssets)
        {
            ContextMenu assignMenu = new ContextMenu();
            _parentMenu.AddLocalisedSubMenuEntry( "ResourceNode_SetTextureGroup", assignMenu );
            
            assignMenu.AddLocalisedEntry( "ResourceNode_NewTextureGroup",
                                        () =>
                                        {
                                            GMTextureGroup newGroup = MakeTextureGroup();
                                            AssignTextureGroup( newGroup, _selectedAssets );
                                            // Pop open the properties window for the new group
                                            Command.execute( "manage_texture_groups", newGroup.id );
                                        } );


            foreach ( GMTextureGroup group in ProjectManager.Current.TextureGroups )
            {
                // Each lambda captures this local copy, which ties each entry to its own group.
                GMTextureGroup g = group;

                assignMenu.AddEntry( g.name, () => AssignTextureGroup( g, _selectedAssets ) );
            }
        }

        #endregion // Private Member Functions


        #region Helper functions

        GMTextureGroup MakeTextureGroup()
        {
            GMProject project = ProjectManager.Current;
            GMTextureGroup group = new GMTextureGroup();
            // The name starts from 'texturegroup' and is made unique among texture groups already
            // in the project. The group is then added directly under the project.
            string name = ResourcesHelper.MakeUniqueResourceName( project, "texturegroup", group.GetType() );
            group.name = name;
            ProjectManager.AddResourceToProject( project, group.id, project, true );
            return group;
        }

        void AssignTextureGroup(GMTextureGroup _group, IEnumerable<IdReference> _assets)
        {
            IdReference groupId = _group.id;

            // This deferred query is handed both to the undo manager and to the loop; ids that
            // resolve to null are skipped.
            IEnumerable<ResourceBase> resList = _assets.Select( _id => _id.resource )
                                                        .Where( _res => _res != null );
            // The resource list is passed along with the change, so the whole assignment forms one
            // undo step labelled Assign texture group.
            UndoManager.DoUndoableAction( "Assign texture group", resList, () =>
            {
                foreach ( ResourceBase res in resList )
                {
                    // Checks go font, then tileset, then sprite, and continue stops at the first
                    // match. Any other resource type falls through unchanged.
                    GMFont font = res as GMFont;
                    if ( font != null )
                    {
                        font.textureGroupId = groupId;
                        continue;
                    }

                    GMTileSet tileset = res as GMTileSet;
                    if ( tileset != null )
                    {
                        tileset.textureGroupId = groupId;
                        continue;
                    }

                    GMSprite sprite = res as GMSprite;
                    if ( sprite != null )
                    {
                        sprite.textureGroupId = groupId;
                        continue;
                    }
                }
            } );
        }
        #endregion // Helper functions

        #region Private Member Data

        /// <summary>
        /// Fonts, sprites and tilesets are the three types AssignTextureGroup writes to.
        /// </summary>
        private Type[] m_supportedTypes = new Type[] { typeof( GMFont ), typeof( GMSprite ), typeof( GMTileSet ) };

        #endregion // Private Member Data
    }
}
