/*
 * Adds a create-child-room entry when exactly one room is selected and it is the primary
 * selection. The new room is built from room metadata and stripped of its layers. It is named with
 * the parent's name, a child marker and the next free number, then added to the parent's folder.
 * Only after that is it linked to its parent room.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class GMRoom_MenuExtension : IAssetMenuExtension
{
    private Type[] m_supportedTypes = new Type[] { typeof(GMRoom) };

    public Type[] SupportedTypes
    {
        get { return m_supportedTypes; }
    }

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, 
        ResourceBase _primarySelection, ContextMenu _menu)
    {
        var room = _primarySelection as GMRoom;
        // Count() walks the whole selection; the entry appears only when a single room is
        // selected.
        if ((room is not null) && (_selectedAssets.Count() == 1))
        {
            _menu.AddLocalisedEntry("AssetBrowser_CreateChildRoom", () => { CreateChildRoom(room); });
        }
    }

    private void CreateChildRoom(GMRoom _room)
    {
        Console.WriteLine("create new room as child of " + _room.name);
        var destFolder = _room.parent as IResourceContainer;
        var proj = _room.project;

        // Nothing is created when the room has no containing folder or no owning project.
        if ((destFolder != null) && (proj != null)) 
        {
            // Create the new room
            
            // We need to create the data through a metadata object, to make sure
            // all our per-room instances get the per-instance data they require
            var metaData = SerialiseInfo.GetMetaData<GMRoom>() as ResourceMetaData;
            GMRoom newRoom = metaData?.createResource() as GMRoom;

            // Sanitise data for this resource
            foreach (var layer in newRoom.layers)
            {
                layer.Delete();
            }
            newRoom.layers.Clear();
            
            // Find next available child room name 
            int childNum = 0;
            string childRoomNamePrefix = _room.name + "_Child_";
            var roomList = proj.GetResourcesByType<GMRoom>();
            if (roomList != null)
            {
                foreach (var res in roomList)
                {
                    int resChildNum = 0;
                    // Replace removes the prefix, and what remains must parse as an integer; for
                    // example, "Room1_Child_3" leaves "3".
                    if (res.name.StartsWith(childRoomNamePrefix) && int.TryParse(res.name.Replace(childRoomNamePrefix, ""), out resChildNum))
                    {
                        // Keeps childNum one above the highest suffix seen: existing _Child_0 and
                        // _Child_4 give 5, and no children give 0. Gaps are not reused.
                        if (childNum <= resChildNum)
                        {
                            childNum = resChildNum + 1;
                        }
                    }
                }
            }
            newRoom.name = childRoomNamePrefix + childNum.ToString();
            
            // Add to project
            var addResult = proj.AddResourceToProject(newRoom, destFolder, true, true);
            
            if (addResult)
            {
                // Post-deserialise setup runs only for a room the project accepted.
                newRoom.PostDeserialise(proj);

                // set the parent room only after the room has been added
                newRoom.parentRoom = _room;
            }
            
            Console.WriteLine("create child room {0} result={1}", newRoom.name, addResult);
        }
    }
}
