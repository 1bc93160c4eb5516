/*
 * Adds a set-audio-group submenu to the asset browser's context menu for selected sounds. The
 * submenu's first entry creates a new audio group in the current project. It then assigns the
 * selection to that group and runs the manage_audio_groups command with the new group's id. After
 * it comes one entry per existing audio group in the current project. Assignment runs as a single
 * undoable action that writes the group's id into each selected GMSound and skips other resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class AudioGroupExtension : IAssetMenuExtension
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
        /// Builds the submenu each time entries are requested, so the group list matches the
        /// project's audio groups at the moment the menu opens.
        /// </summary>
        private void AddGroupMenu(ContextMenu _parentMenu, IEnumerable<IdReference> _selectedAssets)
        {
            ContextMenu assignMenu = new ContextMenu();
            _parentMenu.AddLocalisedSubMenuEntry( "ResourceNode_SetAudioGroup", assignMenu );

            assignMenu.AddLocalisedEntry( "ResourceNode_NewAudioGroup",
                                        () =>
                                        {
                                            var newGroup = MakeAudioGroup();
                                            AssignAudioGroup( newGroup, _selectedAssets );
                                            Command.execute( "manage_audio_groups", newGroup.id );
                                        } );
            foreach (GMAudioGroup group in ProjectManager.Current.AudioGroups)
            {
                // Each lambda captures this local, so picking an entry assigns the group whose
                // name is shown on it.
                GMAudioGroup curGroup = group;
                assignMenu.AddEntry( group.name,
                                    () => AssignAudioGroup( curGroup, _selectedAssets ) );
            }
        }

        #endregion // Private Member Functions

        #region Helper functions

        GMAudioGroup MakeAudioGroup()
        {
            GMProject proj = ProjectManager.Current;
            GMAudioGroup group = new GMAudioGroup();
            // The name comes from the 'audiogroup' base, made unique among resources of this type
            // in the project. The group is then added with the project itself as its parent.
            string name = ResourcesHelper.MakeUniqueResourceName( proj, "audiogroup", group.GetType() );
            group.name = name;
            ProjectManager.AddResourceToProject( proj, group.id, proj, true );
            return group;
        }

        void AssignAudioGroup(GMAudioGroup _group, IEnumerable<IdReference> _assets)
        {
            IdReference groupId = _group.id;

            // Deferred LINQ query: it runs again each time it is enumerated, both by the undo
            // manager and by the loop below. Ids whose resource resolves to null are dropped each
            // time.
            IEnumerable<ResourceBase> resList = _assets.Select( _id => _id.resource )
                                                        .Where( _res => _res != null );
            UndoManager.DoUndoableAction( "Assign Audio Group", resList, () =>
            {
                foreach ( ResourceBase res in resList )
                {
                    GMSound sound = res as GMSound;
                    if (sound != null)
                    {
                        sound.audioGroupId = groupId;
                    }
                }
            } );
        }

        #endregion // Helper functions

        #region Private Member Data

        /// <summary>
        /// GMSound is the one type this extension declares it handles.
        /// </summary>
        private Type[] m_supportedTypes = new Type[] { typeof( GMSound ) };

        #endregion // Private Member Data
    }
}
