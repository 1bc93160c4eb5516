/*
 * Static helpers for room layer trees. They search nested layers for instances, owning layers and
 * child layers, and reuse or create layers when a hierarchy is rebuilt. They also create random
 * unique names for instances and assets, fix up the layers of a cloned room (new names, copied
 * creation code files, cloned tile maps), and add an overridden variable to an instance as an
 * undoable action. Every search walks depth first through each layer's layers list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Resources
{
    /// <summary>
    /// A collection of method useful for all IDE-related room stuff
    /// </summary>
    public static class GMRoomHelper
    {
        /// <summary>
        /// Depth-first search of the layers for the instance with this name; null when none has it.
        /// </summary>
        public static GMRInstance FindInstance(IReadOnlyList<GMRLayer> _layers, string _name)
        {
            foreach (GMRLayer l in _layers)
            {
                // An instance layer's own instances are checked first; when none matches, or the
                // layer holds no instances, its sub-layers are searched. For example, with
                // instance layer L1 holding no "inst_A" and child L2 holding it, FirstOrDefault
                // gives null and the recursion into L2 returns it.
                GMRInstance inst = (l as GMRInstanceLayer)?.instances.FirstOrDefault(_i => _i.name == _name) ?? FindInstance(l.layers, _name);
                if (inst != null)
                    return inst;
            }
            return null;
        }

        /// <summary>
        /// Returns the layer whose layers list contains _findlayer. A match in the top list returns
        /// whatever _parentlayer the caller passed. Returns null when the layer is not found
        /// anywhere.
        /// </summary>
        internal static GMRLayer FindOwnerLayer(GMRLayer _findlayer, GMRLayer _parentlayer, IReadOnlyList<GMRLayer> _parentLayers)
        {
            foreach (GMRLayer l in _parentLayers)
        	{
                if (l == _findlayer)
                {
                    return _parentlayer;
                }
                GMRLayer temp = FindOwnerLayer(_findlayer, l, l.layers);
                if (temp != null)
                {
                    return temp;
                }
        	}
            return null;
        }


        /// <summary>
        /// _layers maps candidate layers to their current owner. A candidate is picked first by its
        /// parent reference, then by same name and same type. A found layer is detached from an old
        /// owner other than _newOwnerLayer, that owner is recorded once in _changedLayers, and the
        /// layer leaves the map so it cannot be picked again. With no candidate, a new plain
        /// GMRLayer is created and recorded as changed. In both cases the returned layer's parent
        /// is _parentLayer.
        /// </summary>
        internal static GMRLayer FindOrCreateChildLayer(Dictionary<GMRLayer, GMRLayer> _layers, GMRLayer _parentLayer, GMRLayer _newOwnerLayer, GMRoom _ownerRoom, List<GMRLayer> _changedLayers)
        {
            KeyValuePair<GMRLayer, GMRLayer> pair = _layers.FirstOrDefault(x => x.Key.parent == _parentLayer);

            // FirstOrDefault on a dictionary gives a pair with a null key when nothing matches.
            if (pair.Key == null)
            {
                pair = _layers.FirstOrDefault(x => ((ResourceBase)x.Key).name == ((ResourceBase)_parentLayer).name && x.Key.GetType() == _parentLayer.GetType());
            }
            
            GMRLayer childLayer = pair.Key;
            if (childLayer != null)
            {
                GMRLayer ownerLayer = pair.Value;
                if (ownerLayer != null && ownerLayer != _newOwnerLayer)
                {
                    ownerLayer.layers.Remove(childLayer);
                    if (!_changedLayers.Contains(ownerLayer))
                    {
                        _changedLayers.Add(ownerLayer);    
                    }
                }
                _layers.Remove(childLayer);
            }
            else
            {
                childLayer = new GMRLayer();
                childLayer.parent = _ownerRoom;
                _changedLayers.Add(childLayer);
            }

            if (childLayer.parent != _parentLayer)
            {
                childLayer.parent = _parentLayer;
            }
            
            return childLayer;
        }

        /// <summary>
        /// Checks the direct list for a layer parented to _parentLayer before descending into each
        /// layer's children in order; returns null if none is found.
        /// </summary>
        internal static GMRLayer FindChildLayer(IReadOnlyList<GMRLayer> _layers, GMRLayer _parentLayer)
        {
            GMRLayer childLayer = _layers.FirstOrDefault(x => x.parent == _parentLayer);
            if (childLayer == null)
            {
                foreach (var x in _layers)
                {
                    if (x.layers != null)
                    {
                        childLayer = FindChildLayer(x.layers, _parentLayer);
                        if (childLayer != null)
                        {
                            return childLayer;
                        }
                    }
                }
            }
            return childLayer;
        }

        /// <summary>
        /// Shared by both name generators, so names differ from run to run.
        /// </summary>
        static Random UniqueNameRandom = new Random();

        public static string CreateUniqueInstanceName(GMRInstance _instance)
        {
            // The name is "inst_" plus the random non-negative int in uppercase hex, e.g. 255
            // gives "inst_FF". New names are drawn until ResourcesHelper accepts one as unique.
            string instanceName = "inst_" + UniqueNameRandom.Next().ToString("X");
            while (!ResourcesHelper.ValidateResourceNameIsUnique<GMRInstance>(instanceName, _instance))
            {
                instanceName = "inst_" + UniqueNameRandom.Next().ToString("X");
            }
            return instanceName;
        }

        public static string CreateUniqueAssetName(GMRItem _asset)
        {
            string assetBaseName = _asset.itemBaseName;
            // Same scheme as instance names, with the item's own base name as prefix.
            string assetName = assetBaseName + UniqueNameRandom.Next().ToString("X");
            while (!ResourcesHelper.ValidateResourceNameIsUnique<GMRItem>(assetName, _asset))
            {
                assetName = assetBaseName + UniqueNameRandom.Next().ToString("X");
            }
            return assetName;
        }

        /// <summary>A cloned resource has all the name conflicts fixed, room instances are now unique, room assets (referring to a unique ID) are cloned, and tiles are cloned</summary>
        public static void FixClonedLayers(IReadOnlyList<GMRLayer> _layers, GMRoom _room, string _srcFolderPath, string _dstFolderPath)
        {
            // Folder of the project file; source and destination folders are combined below it.
            string pathToYYP = FileIO.FolderName(ProjectInfo.Current.pathToYYP);
            foreach (var layer in _layers)
            {
                if (layer is GMRInstanceLayer)
                {
                    foreach (GMRInstance instance in (layer as GMRInstanceLayer).instances)
                    {
                        // The new name is chosen before the copy so the copied file can carry it;
                        // the instance itself is renamed only after the copy.
                        string uniqueName = CreateUniqueInstanceName(instance);
                        if (instance.hasCreationCode)
                        {
                            string srcFilename = RalvoVel.GetFileName(instance.GetCodePath(null));

                            var srcControl = new SourceControlAction("ResourceManager.CloneResource - Create Destination Folder", null);
                            // The destination file name is the source name with the old instance
                            // name replaced, e.g. "inst_1A.gml" for inst_1A renamed to inst_7F
                            // becomes "inst_7F.gml".
                            srcControl.CopyFile(RalvoVel.Combine(pathToYYP, _srcFolderPath, srcFilename), RalvoVel.Combine(pathToYYP, _dstFolderPath, srcFilename.Replace(instance.name, uniqueName)));
                            srcControl.End(true);
                        }

                        instance.name = uniqueName;
                    }
                }
                else if (layer is GMRAssetLayer)
                {
                    foreach (var asset in (layer as GMRAssetLayer).assets)
                    {
                        asset.name = CreateUniqueAssetName(asset);
                    }
                }
                else if (layer is GMRBackgroundLayer || layer is GMRPathLayer)
                {
                    //no action required.
                }
                else if (layer is GMRTileLayer)
                {
                    (layer as GMRTileLayer).tiles = new TileMap((layer as GMRTileLayer).tiles);
                }
                else
                {
                    // Other layer types are logged and left unchanged, but their sub-layers are
                    // still processed below.
                    Log.WriteLine(eLog.Default, "Unhandled layer type: " + layer.GetType().ToString());
                }

                // Sub-layers are fixed with the same source and destination folders.
                if (layer.layers.Count > 0)
                {
                    FixClonedLayers(layer.layers, _room, _srcFolderPath, _dstFolderPath);
                }
            }
        }

        /// <summary>
        /// Inside the undoable action, a new list is built from the current properties plus the new
        /// override and assigned through ToResourceList instead of changing the existing list. The
        /// new override is returned only when the assigned list has the expected count; otherwise
        /// null is returned.
        /// </summary>
        public static GMOverriddenProperty OverrideInstanceVariableProperty(GMRInstance _instance, GMObjectProperty _propertyId, GMObject _objectId)
        {
            GMOverriddenProperty newPropertyController = null;

            UndoManager.DoUndoableAction("Override variable", _instance, () =>
            {
                GMOverriddenProperty newOverriddenProperty = new GMOverriddenProperty();
                newOverriddenProperty.propertyId = _propertyId;
                newOverriddenProperty.objectId = _objectId;

                List<GMOverriddenProperty> child_list = _instance.properties != null ? new List<GMOverriddenProperty>(_instance.properties) : new List<GMOverriddenProperty>();
                child_list.Add(newOverriddenProperty);
                int childListCount = child_list.Count;
                _instance.properties = child_list.ToResourceList();
                
                if (_instance.properties != null && _instance.properties.Count == childListCount)
                    newPropertyController = newOverriddenProperty;

            });

            return newPropertyController;
        }
    }
}
