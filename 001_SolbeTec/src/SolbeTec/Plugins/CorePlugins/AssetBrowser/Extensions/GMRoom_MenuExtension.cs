/*
 * Adds a create-child-room entry to the context menu when exactly one asset is selected and the
 * primary selection is a room. The child is created from the room metadata and named after the
 * parent with a _Child_ suffix and the next free number. It is made to inherit from the parent
 * room and added to the parent's container in the project. Nothing is created when the room has no
 * container parent or no project.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMRoom_MenuExtension : IAssetMenuExtension
    {
        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primarySelection, ContextMenu _menu)
        {
            GMRoom room = _primarySelection?.resource as GMRoom;
            // Count() enumerates the whole selection. A multi-selection hides the entry even when
            // the primary item is a room.
            if ( room != null && _selectedAssets.Count() == 1 )
            {
                _menu.AddLocalisedEntry( "AssetBrowser_CreateChildRoom", () => CreateChildRoom( room ) );
            }
        }
        #endregion // IAssetMenuExtension Members

        #region Private Member Functions

        private void CreateChildRoom(GMRoom _room)
        {
            Console.WriteLine("create new room as child of " + _room.name);
            IResourceContainer parent = _room.parent?.resource as IResourceContainer;
            GMProject project = _room.project?.resource as GMProject;
            if ( parent != null && project != null )
            {
                GMRoom childRoom = (SerialiseInfo.GetMetaData<GMRoom>() as ResourceMetaData)?.createResource() as GMRoom;
                // The next number is one more than the highest number already used. For example,
                // with Room1_Child_0 and Room1_Child_3 present, the new room is Room1_Child_4; the
                // gaps are not reused.
                int nextNum = 0;
                string uniqueName = _room.name + "_Child_";
                List<ResourceBase> rooms = project.GetResourcesByType<GMRoom>();

                if ( rooms != null )
                {
                    foreach ( ResourceBase res in rooms )
                    {
                        string name = res.name;
                        int resNum;
                        // Replace strips every occurrence of the prefix, and TryParse skips names
                        // whose remainder is not an integer, such as Room1_Child_A.
                        if ( name.StartsWith( uniqueName ) && int.TryParse( name.Replace( uniqueName, "" ), out resNum ) )
                        {
                            if ( nextNum <= resNum )
                            {
                                nextNum = resNum + 1;
                            }
                        }
                    }
                }

                childRoom.name = uniqueName + nextNum;
                // The child is tied to the project before it inherits from the parent and before
                // it is added under the parent's container.
                childRoom.PostDeserialise( project );
                childRoom.InheritFrom( _room.id );
                bool result = ProjectManager.AddResourceToProject( project, childRoom.id, parent, true );
                Console.WriteLine("create child room {0} result={1}", childRoom.name, result);
            }
        }

        #endregion // Private Member Functions

        #region Private Member Data

        private Type[] m_supportedTypes = new Type[] { typeof( GMRoom ) };

        #endregion // Private Member Data
    }
}
