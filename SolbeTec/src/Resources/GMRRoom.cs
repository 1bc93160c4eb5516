/*
 * Adapters for room layers and rooms. They expose room, physics and view settings as
 * change-raising properties and resolve and rename creation-code files for the room and its
 * instances. They also keep the room's instance creation order in step with its layers and
 * renumber layer depths. Room_OnChanged drives most of this from change events.
 * UpdateInstanceCreationOrder runs on instance or layer list changes, and UpdateLayerDepths runs
 * on depth or layer changes. The updatingDepths flag, shared between a room and its child rooms,
 * keeps a renumbering from starting again while one is under way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Core.CoreOS;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources
{
    public class GMRLayerAdapter : IDEResourceAdapter
    {
        public bool locked = false;
        public void LayersChanged()
        {
            // Raises both the layer list and the inheritance flag as changed, so listeners refresh
            // either view.
            ResourceBase res = this.Resource as GMRLayer;
            res.Throw_Change("layers");
            res.Throw_Change("inheritSubLayers");
        }
        /// <summary>
        /// Each time an adapter is built, it overwrites the layer's grid spacing with the current
        /// room editor preferences.
        /// </summary>
        public GMRLayerAdapter(ResourceBase _res) : base(_res)
        {
            var layer = this.Resource as GMRLayer;
            layer.gridX = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.XSpacing", false);
            layer.gridY = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.YSpacing", false);
        }
    }

    public class GMRoomAdapter : IDEResourceAdapter
    {
        public bool inheritRoomSettings
        {
            get
            {
                return (this.Resource as GMRoom).roomSettings.inheritRoomSettings;
            }
            set
            {
                // The parent room is recorded as the inherited source at the moment the flag is
                // set, whether it is turned on or off.
                GMRoom res = this.Resource as GMRoom;
                res.roomSettings.inheritRoomSettings = value;
                res.roomSettings.inheritedRoom = res.parentRoom;
                // The event is raised on the adapter under the adapter's property name. The room
                // settings object does not raise it.
                Throw_Change(nameof(inheritRoomSettings));
            }
        }

        public int Width
        {
            get
            {
                return (this.Resource as GMRoom).roomSettings.Width;
            }
            set
            {
                (this.Resource as GMRoom).roomSettings.Width = value;
                Throw_Change(nameof(Width));
            }
        }
        public int Height
        {
            get
            {
                return (this.Resource as GMRoom).roomSettings.Height;
            }
            set
            {
                (this.Resource as GMRoom).roomSettings.Height = value;
                Throw_Change(nameof(Height));
            }
        }

        public bool persistent
        {
            get
            {
                return (this.Resource as GMRoom).roomSettings.persistent;
            }
            set
            {
                (this.Resource as GMRoom).roomSettings.persistent = value;
                Throw_Change(nameof(persistent));
            }
        }


        public bool inheritPhysicsSettings
        {
            get
            {
                return (this.Resource as GMRoom).physicsSettings.inheritPhysicsSettings;
            }
            set
            {
                GMRoom res = this.Resource as GMRoom;
                res.physicsSettings.inheritPhysicsSettings = value;
                res.physicsSettings.inheritedRoom = res.parentRoom;
                Throw_Change(nameof(inheritPhysicsSettings));
            }
        }

        public bool PhysicsWorld
        {
            get
            {
                return (this.Resource as GMRoom).physicsSettings.PhysicsWorld;
            }
            set
            {
                (this.Resource as GMRoom).physicsSettings.PhysicsWorld = value;
                Throw_Change(nameof(PhysicsWorld));
            }
        }

        public float PhysicsWorldGravityX
        {
            get
            {
                return (this.Resource as GMRoom).physicsSettings.PhysicsWorldGravityX;
            }
            set
            {
                (this.Resource as GMRoom).physicsSettings.PhysicsWorldGravityX = value;
                Throw_Change(nameof(PhysicsWorldGravityX));
            }
        }

        public float PhysicsWorldGravityY
        {
            get
            {
                return (this.Resource as GMRoom).physicsSettings.PhysicsWorldGravityY;
            }
            set
            {
                (this.Resource as GMRoom).physicsSettings.PhysicsWorldGravityY = value;
                Throw_Change(nameof(PhysicsWorldGravityY));
            }
        }
        private float mPhysicsWorldPixToMetres = 0.1f;

        public float PhysicsWorldPixToMetres
        {
            get
            {
                return (this.Resource as GMRoom).physicsSettings.PhysicsWorldPixToMetres;
            }
            set
            {
                (this.Resource as GMRoom).physicsSettings.PhysicsWorldPixToMetres = value;
                Throw_Change(nameof(PhysicsWorldPixToMetres));
            }
        }

        public bool inheritViewSettings
        {
            get
            {
                return (this.Resource as GMRoom).viewSettings.inheritViewSettings;
            }
            set
            {
                GMRoom res = this.Resource as GMRoom;
                res.viewSettings.inheritViewSettings = value;
                res.viewSettings.inheritedRoom = res.parentRoom;
                this.Throw_Change(nameof(inheritViewSettings));
            }
        }

        public bool enableViews
        {
            get
            {
                return (this.Resource as GMRoom).viewSettings.enableViews;
            }
            set
            {
                (this.Resource as GMRoom).viewSettings.enableViews = value;
                Throw_Change(nameof(enableViews));
            }
        }

        public bool clearViewBackground
        {
            get
            {
                return (this.Resource as GMRoom).viewSettings.clearViewBackground;
            }
            set
            {
                (this.Resource as GMRoom).viewSettings.clearViewBackground = value;
                Throw_Change(nameof(clearViewBackground));
            }
        }

        public bool clearDisplayBuffer
        {
            get
            {
                return (this.Resource as GMRoom).viewSettings.clearDisplayBuffer;
            }
            set
            {
                (this.Resource as GMRoom).viewSettings.clearDisplayBuffer = value;
                Throw_Change(nameof(clearDisplayBuffer));
            }
        }

        /// <summary>
        /// _subchanges maps each layer to its new sublayer list and is applied before the top-level
        /// comparison, so both paths below see the new sublayers.
        /// </summary>
        public void UpdateLayers(ResourceList<GMRLayer> _newlayers, Dictionary<GMRLayer, ResourceList<GMRLayer>> _subchanges)
        {
            var res = this.Resource as GMRoom;
            foreach (var it in _subchanges)
            {
                it.Key.layers = it.Value;
            }

            // A new top-level list is announced as an inheritLayers change. Sublayer-only edits
            // announce layers and renumber depths directly.
            if (!ResourcesHelper.CompareResourcePropertyValue(res.layers, _newlayers))
            {
                res.layers = _newlayers;
                res.Throw_Change(nameof(res.inheritLayers));
            }
            else if (_subchanges.Count > 0)
            {
                res.Throw_Change(nameof(res.layers));
                res.UpdateLayerDepths();
            }

            // change layers then update depths
            foreach (var it in _subchanges)
            {
                // Each layer whose sublayers changed raises its own events after the room is
                // settled.
                it.Key.adapter<GMRLayerAdapter>().LayersChanged();
            }
        }

        /// <summary>
        /// _name lets a caller build the path for a room name other than the current one, as
        /// Renamed does with the old name. Inherited code resolves to the parent room's file,
        /// recursively.
        /// </summary>
        public string GetCreationCodePath(string _name=null)
        {
            GMRoom res = this.Resource as GMRoom;
            if (res.inheritCode && res.parentRoom != null)
                return res.parentRoom.adapter<GMRoomAdapter>().GetCreationCodePath(_name);
            return MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(res.project.pathToYYP), res.GetDirectory(_name), "RoomCreationCode.gml"));
        }

        /// <summary>
        /// The room-name and instance-name arguments select which folder and file name the path is
        /// built for, so old and new paths can be compared.
        /// </summary>
        public string GetInstanceCreationCodePath(GMRInstance _inst, string _roomName = null, string _instName = null)
        {
            GMRoom res = this.Resource as GMRoom;

            if (res.inheritCode && res.parentRoom != null)
                return res.parentRoom.adapter<GMRoomAdapter>().GetInstanceCreationCodePath(_inst, _roomName);

            return MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(res.project.pathToYYP), res.GetDirectory(_roomName), _inst.GetCodePath(_instName)));
        }

        /// <summary>
        /// Worked case: "InstanceCreationCode_inst_A.gml" becomes "inst_A", which is looked up
        /// project-wide. Names without the prefix, or a match that is not a GMRInstance, give null.
        /// </summary>
        public GMRInstance FindInstanceFromCCFilename(string _filename)
        {
            GMRInstance inst = null;

            string filename = RalvoVel.GetFileNameWithoutExtension(_filename);
            if(filename.StartsWith("InstanceCreationCode_"))
            {
                filename = filename.Remove(0, "InstanceCreationCode_".Length);
                inst = (ProjectInfo.Current.FindResourceByName(filename) as GMRInstance);
            }
            return inst;
        }

        public override void Refresh()
        {
            base.Refresh();

            GMRoom res = this.Resource as GMRoom;

            var associatedFiles = GetAssociatedScriptFiles();
            // Each associated file is given as a path relative to the project.
            foreach (var it in associatedFiles)
            {
                var fullPath = MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(res.project.pathToYYP), it));
                // Only documents already held in memory are reloaded. The read is asynchronous,
                // and if it fails the document is left as it was.
                if (DocumentHelper.IsDocumentInMemory(fullPath))
                {
                    SolbeTec.FileAPI.FileSystem.ReadText(fullPath, (object _text, object _userdata) =>
                        {
                            DocumentHelper.UpdateDocument(fullPath, _text as string);
                        },
                        (FileError _error, string _message, object _data) =>
                        {

                        });
                }

                // The text editor's copy is looked up by the relative path and reloaded from disk
                // as well.
                var doc = TextEditor2.DocumentManager.FindDocument(it);
                if (doc != null)
                {
                    doc.LoadFromDisk();
                    doc.Refresh();
                }
            }
        }

        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMRoom res = this.Resource as GMRoom;

            // The room is ignored only if the watcher was not already ignoring it, so the unignore
            // at the end undoes only this call's own ignore.
            bool ignoreFileWatching = (false == ProjectInfo.Current?.Watcher.GetIgnoredResources().Contains(res));
            if(ignoreFileWatching)
                ProjectInfo.Current?.Watcher.IgnoreResource(res);

            // Inherited room code is saved by the room that owns it, so the room itself writes
            // nothing.
            if (!res.inheritCode)
            {
                var codeFilePath = GetCreationCodePath();

                if (!res.isDnd)
                {
                    SaveHelper.SaveCodeFile(codeFilePath, true, res.isModified);
                }
                else
                {
                    SaveHelper.SaveDnDFile(codeFilePath);
                }
            }

            var instances = AllInstances();

            foreach(var it in instances)
            {
                if (it.hasCreationCode)
                {
                    // The instance adapter's path follows the instance's own code inheritance.
                    var ccFilePath = it.adapter<GMRInstanceAdapter>().GetCreationCodePath();

                    if (!it.isDnd)
                    {
                        SaveHelper.SaveCodeFile(ccFilePath, true, it.isModified);
                    }
                    else
                    {
                        SaveHelper.SaveDnDFile(ccFilePath);
                    }
                }
            }

            if(ignoreFileWatching)
                ProjectInfo.Current?.Watcher.UnignoreResource(res);

            // Always reports success here. Per-file outcomes are left to SaveHelper.
            return true;
        }

        public override void PostDuplicate(ResourceBase _from)
        {
            base.PostDuplicate(_from);

            GMRoom fromRoom = _from as GMRoom;

            GMRoom newRoom = this.Resource as GMRoom;

            // These lists depend on both rooms listing instances in the same layer order, so index
            // i in the original matches index i in the copy.
            var prevInstList = fromRoom.AllInstances().ToList();

            // Only instances owned by the source room are taken from its creation order, and they
            // index workList.
            var origCCInstList =
                fromRoom.instanceCreationOrder.Where(_inst => _inst.OwnerRoom == fromRoom).ToList();

            var newInstList = AllInstances().ToList();

            //we group is into an ordered list, utilising the original creation code
            GMRInstance[] workList = new GMRInstance[origCCInstList.Count];

            for (int i = 0; i < prevInstList.Count; ++i)
            {
                // Worked case: the original order is [B, A] and the list is [A, B]. A is found at
                // position 1, so A's copy goes to workList[1], keeping the order [B', A'].
                int oldLocation = origCCInstList.IndexOf(prevInstList[i]);

                //we only want to put normal instances in the list here.
                if (oldLocation >= 0)
                {
                    workList[oldLocation] = newInstList[i];
                }

                GMRInstance oldInst = prevInstList[i];
                GMRInstance newInst = newInstList[i];

                if (newInst.hasCreationCode && !newInst.inheritCode)
                {
                    // A duplicate instance renamed during the copy has its code file renamed to
                    // match. Inherited code has no file of its own.
                    if (oldInst.name != newInst.name)
                    {
                        var oldFilename = newInst.GetCodePath(oldInst.name);
                        var newFilename = newInst.GetCodePath(null);

                        newRoom.RenameResourceFile(newRoom.name, oldFilename, newFilename);
                    }
                }
            }

            // Slots left empty, meaning creation-order entries not found among the room's
            // instances, are dropped.
            var ccOrder = (from _res in workList where _res != null select _res);

            newRoom.instanceCreationOrder = ResourceListExtensions.ToResourceList(ccOrder.Distinct());

            // The stored creation-code path is only rebuilt if one was already set, so it points
            // into the new room's folder.
            if(!string.IsNullOrWhiteSpace(newRoom.creationCodeFile))
            {
                newRoom.creationCodeFile = FileIO.PathCombine(newRoom.GetDirectory(), newRoom.GetCreationCodePath());
            }
        }

        public override void Renamed(string _oldName)
        {
            base.Renamed(_oldName);

            // Paths are computed before and after from the old and current names. For inherited
            // code both resolve through the parent room.
            var oldCodeFilePath = GetCreationCodePath(_oldName);
            var newCodeFilePath = GetCreationCodePath(null);

            DocumentHelper.RenameDocument(oldCodeFilePath, newCodeFilePath);

            var rm = Resource as GMRoom;

            if (!string.IsNullOrWhiteSpace(rm.creationCodeFile))
            {
                rm.creationCodeFile = FileIO.PathCombine(rm.GetDirectory(), rm.GetCreationCodePath());
            }

            // Instance code files sit in the room's folder, so each one is moved under the room's
            // new name.
            foreach(var it in AllInstances().Where(_inst => _inst.hasCreationCode))
            {
                var oldIccFilePath = GetInstanceCreationCodePath(it, _oldName);
                var newIccFilePath = GetInstanceCreationCodePath(it, null);

                DocumentHelper.RenameDocument(oldIccFilePath, newIccFilePath);
            }
        }

        public IEnumerable<GMRInstance> AllInstances()
        {
            // Flattens every layer, including sublayers, and keeps only instance layers. Their
            // instances are listed in layer order.
            return from _layer in (from _layer in AllLayers() select _layer as GMRInstanceLayer) where _layer != null from _inst in _layer.instances select _inst;
        }

        public List<GMRLayer> AllLayers()
        {
            GMRoom res = this.Resource as GMRoom;
            return GMRoom.RetrieveAllSubLayers(res.layers);
        }

        public GMRLayer FindLayer(string _layerName)
        {
            return AllLayers().Find(_layer => _layer.name == _layerName);
        }

        /// <summary>
        /// Moves all instances owned by a room UI, as one block, to the front or back of the
        /// creation order, keeping their relative order. Nothing changes when there are none.
        /// </summary>
        public void ShiftUIInstanceCreationOrder(bool _shiftUp)
        {
            GMRoom room = this.Resource as GMRoom;

            var uiInstanceOrder = from _inst in room.instanceCreationOrder where _inst.OwnerRoomUI != null select _inst;
            var nonUIInstanceOrder = from _inst in room.instanceCreationOrder where _inst.OwnerRoomUI == null select _inst;

            if (uiInstanceOrder.Any())
            {
                var newOrder = Enumerable.Empty<GMRInstance>();

                if (_shiftUp)
                {
                    newOrder = uiInstanceOrder.Concat(nonUIInstanceOrder);
                }
                else
                {
                    newOrder = nonUIInstanceOrder.Concat(uiInstanceOrder);
                }

                room.instanceCreationOrder = ResourceListExtensions.ToResourceList(newOrder.Distinct());
            }
        }

        /// <summary>
        /// Brings the creation order in line with the room's current instances. Entries that are
        /// gone are removed, and new ones are appended at the end, so the order of existing entries
        /// is kept. _force rebuilds the list even when nothing changed.
        /// </summary>
        public void UpdateInstanceCreationOrder(List<GMRInstance> _uiInstanceOrder = null, bool _force = false)
        {
            GMRoom room = this.Resource as GMRoom;

            // Inactive rooms are left alone.
            if (!room.IsActive)
            {
                return;
            }

            bool changed = _force;

            if (room.instanceCreationOrder == null)
            {
                room.instanceCreationOrder = new ResourceList<GMRInstance>();
            }

            var insts = room.instanceCreationOrder;
            var newInsts = new List<GMRInstance>();

            // UI instances are added only to the project's first room, and only when the project
            // has a GMRoomUI.
            GMRoomUI ui = room.project?.GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;
            if(ui != null)
            {
                GMRoom firstRoomInstance = room.project.FirstRoom;
                if (room == firstRoomInstance)
                {
                    if(_uiInstanceOrder != null)
                    {
                        // A supplied UI order is used first, and any UI instances it leaves out
                        // are added after it.
                        newInsts.AddRange(_uiInstanceOrder);

                        var additionalInstances = ui.allInstances.Except(_uiInstanceOrder).ToList();
                        newInsts.AddRange(additionalInstances);
                    }
                    else
                    {

                        newInsts.AddRange(ui.allInstances);
                    }
                }
            }

            // All instance layers are scanned here, including sublayers, as AllInstances does.
            var obsoleteInstances = AllLayers().OfType<GMRInstanceLayer>()
                .SelectMany(_layer => _layer.instances);

            foreach (var _layerInstance in obsoleteInstances)
            {
                newInsts.Add(_layerInstance);
            }

            // Order in newInsts only matters for additions, because removals keep the existing
            // list's sequence.
            var removals = insts.Except(newInsts).ToList();

            foreach (var inst in removals)
            {
                changed = true;
                insts.Remove(inst);
            }

            var additions = newInsts.Except(insts);

            foreach (var it in additions)
            {
                changed = true;
                insts.Add(it);
            }

            if (changed)
            {
                room.instanceCreationOrder = ResourceListExtensions.ToResourceList(insts.Distinct());
            }
        }

        private void Room_OnChanged(object _sender, string _propertyName)
        {
            // Changes to an instance list or a layer list can add or remove instances, so the
            // creation order is refreshed.
            if ((_sender is GMRInstanceLayer && "instances".Equals(_propertyName)) || ((_sender is GMRoom || _sender is GMRLayer) && "layers".Equals(_propertyName)))
            {
                UpdateInstanceCreationOrder();
            }

            // The flag keeps depth or layer events raised during a renumbering from starting
            // another one.
            if (!this.updatingDepths)
            {
                if ((_sender is GMRoom || _sender is GMRLayer))
                {
                    if ("depth".Equals(_propertyName) || "layers".Equals(_propertyName))
                    {
                        (this.Resource as GMRoom).UpdateLayerDepths();
                    }
                }
            }
        }

        public bool updatingLayers = false;

        public bool updatingDepths = false;

        #region Layer Depths

        /// <summary>
        /// Checks whether user-set depths leave room for the layers around them to get distinct
        /// integer depths. A false result leads to the confirm dialog.
        /// </summary>
        private static bool CheckLayerDepthSpacing(List<GMRLayer> _layers)
        {
            int lastSetIndex = -1;
            int count = _layers.Count;
            int maxIndex = count - 1;

            for (int i = 0; i < count; ++i)
            {
                if (_layers[i].userdefinedDepth)
                {
                    if (lastSetIndex == -1) // This is the first 'set' layer
                    {
                        lastSetIndex = i;

                        // The layers before the first set one need i distinct depths below it. For
                        // example, at i = 2 the depth must be at least int.MinValue + 2.
                        if (i > 0 && _layers[i].depth < (int.MinValue + i))  // Check for underrun
                        {
                            return false;
                        }
                    }
                    else    // This is not the first 'set' layer
                    {
                        // Worked case: set layers at index 2 with depth 100 and index 4 with depth
                        // 101 leave one step for two slots, so the check fails. The subtraction is
                        // done in long to avoid overflow.
                        if (((long)_layers[i].depth - (long)_layers[lastSetIndex].depth) < (i - lastSetIndex))  // Check if necessary steps are available
                        {
                            return false;
                        }
                        lastSetIndex = i;
                    }
                }
            }
            if (lastSetIndex >= 0 && lastSetIndex < maxIndex)
            {
                // The layers after the last set one need increasing depths up to int.MaxValue. For
                // example, a depth of int.MaxValue - 1 at index 1 with maxIndex 3 fails.
                if (_layers[lastSetIndex].depth > (int.MaxValue - (maxIndex - lastSetIndex)))  // Check for overrun
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Renumbers the room and then each child room, using the same override choice.
        /// </summary>
        private static void UpdateLayerDepthsForRooms(GMRoom _room, List<GMRoom> _children, bool _overrideUserDepths)
        {
            UpdateLayerDepths(_room, _overrideUserDepths);

            foreach (GMRoom child in _children)
            {
                UpdateLayerDepths(child, _overrideUserDepths);
            }
        }

        /// <summary>
        /// Assigns strictly increasing depths down the flattened layer list. User-set depths are
        /// kept where they fit, and other layers are spaced up to the preferred step. With override
        /// on, any user-set depth that cannot fit is cleared and recomputed.
        /// </summary>
        internal static void UpdateLayerDepths(GMRoom _room, bool _overrideUserDepths)
        {
            var pref = Core.Utils.Preferences.PreferencesManager.Get<ResourceSettings>();

            List<GMRLayer> layers = GMRoom.RetrieveAllSubLayers(_room.layers);

            long currentDepth = 0;
            int layerCount = layers.Count;
            int maxIndex = layerCount - 1;

            // Work out which layer depths (if any) are out of bounds, and tag them all.
            if (_overrideUserDepths)
            {
                for (int i = layerCount - 1; i >= 0; i--) // Count down to preserve newer layers' depths when conflicts occur
                {
                    GMRLayer layer = layers[i];

                    // A user depth is cleared if the layers after it could not take increasing
                    // values without passing int.MaxValue.
                    if (layer.userdefinedDepth && (layer.depth + (long)(maxIndex - i)) > int.MaxValue)
                        layer.userdefinedDepth = false;
                }
            }

            for (int i = 0; i < layerCount; )
            {
                GMRLayer layer = layers[i];

                if (i == 0)
                {
                    if (!layer.userdefinedDepth)
                    {
                        // The first layer defaults to 0, or sits below the next set layer by one
                        // step per slot. For example, with a step of 100 and layer 3 set to 250,
                        // it becomes 250 - 300 = -50, clamped to the range int.MinValue to 0.
                        layer.depth = 0;
                        for (int j = i + 1; j < layerCount; ++j)
                        {
                            GMRLayer nextLayer = layers[j];

                            if (nextLayer.userdefinedDepth)
                            {
                                layer.depth = (int)MathHelper.Clamp(nextLayer.depth - (long)(j * pref.Room_DefaultLayerDepthStep),
                                            int.MinValue, 0);
                                break;
                            }
                        }
                    }
                    currentDepth = layer.depth;
                    ++i;
                }
                else
                {
                    if (layer.userdefinedDepth)
                    {
                        // A user depth not above the previous layer breaks the order. Only
                        // override clears it. Otherwise it is kept as it is.
                        if ((layer.depth <= currentDepth) && _overrideUserDepths)
                        {
                            layer.userdefinedDepth = false;
                        }
                        else
                        {
                            ++i;
                            currentDepth = layer.depth;
                            continue;
                        }
                    }

                    bool gotStepSize = false;

                    // Look up the next depth defined manually (up to a maximum of 'Room_DefaultLayerDepthStep')
                    for (int j = i + 1; j < layerCount; ++j)
                    {
                        GMRLayer nextLayer = layers[j];

                        if (nextLayer.userdefinedDepth)
                        {
                            long nextDepth = nextLayer.depth;
                            // The gap to the next set layer is shared across the slots up to and
                            // including it. For example, from 0 to a depth of 30 at j = 3 with i =
                            // 1, the step is min(step, 30 / 3) = 10, giving 10 and 20.
                            long depthStep = Math.Min(pref.Room_DefaultLayerDepthStep, (nextDepth - currentDepth) / (j - i + 1));

                            // With no gap left, override clears that layer's flag and the search
                            // goes on to a later set layer.
                            if (depthStep <= 0 && _overrideUserDepths)
                            {
                                nextLayer.userdefinedDepth = false;
                            }
                            else
                            {
                                // Without override the step is at least 1, and Math.Min caps
                                // values at nextDepth, so depths may repeat here.
                                depthStep = Math.Max(depthStep, 1);
                                gotStepSize = true;

                                while (i < j)
                                {
                                    int nd = (int)Math.Min(currentDepth + depthStep, nextDepth);
                                    currentDepth = nd;
                                    layers[i++].depth = nd;
                                }
                                break;
                            }
                        }
                    }

                    if (!gotStepSize)
                    {
                        // With no set layer ahead, the rest are spaced by the preferred step,
                        // shrunk so the last layer stays within int.MaxValue, and never less than
                        // 1.
                        long depthStep = MathHelper.Clamp((int.MaxValue - currentDepth) / (layerCount - i), 1, pref.Room_DefaultLayerDepthStep);

                        while (i < layerCount)
                        {
                            int nd = (int)Math.Min(currentDepth + depthStep, int.MaxValue);
                            currentDepth = nd;
                            layers[i++].depth = nd;
                        }
                    }
                }
            }

            // Only this room's flag is cleared. The public overload sets it on the room and on
            // each child before calling here.
            _room.adapter<GMRoomAdapter>().updatingDepths = false;
        }

        public static void UpdateLayerDepths(GMRoom _room)
        {
            // Nothing is renumbered while the project is still loading.
            if (!IDE.IsProjectLoadingComplete)
                return;

            GMRoomAdapter adapter = _room.adapter<GMRoomAdapter>();

            if (adapter.updatingDepths)
                return;

            adapter.updatingDepths = true;

            // Spacing is checked for the room and then each child until one check fails. Every
            // child is flagged as updating either way.
            bool checkSpacing = CheckLayerDepthSpacing(GMRoom.RetrieveAllSubLayers(_room.layers));

            List<GMRoom> children = GMRoom.RetrieveAllChildRooms(_room, true);

            foreach (GMRoom child in children)
            {
                child.adapter<GMRoomAdapter>().updatingDepths = true;

                if (checkSpacing)
                {
                    checkSpacing = CheckLayerDepthSpacing(GMRoom.RetrieveAllSubLayers(child.layers));
                }
            }

            if (!checkSpacing)
            {
                // If any room lacks space, the user chooses whether to override user depths. Until
                // they answer, the flags stay set and further depth events are ignored.
                ConfirmDialog dlg = ConfirmDialog.ShowDialog("YesNoDialog",
                    delegate (ConfirmDialog.eResult _result)
                    {
                        UpdateLayerDepthsForRooms(_room, children, _result == ConfirmDialog.eResult.Yes);
                    },
                    "Room_AutoDepthUpdateMessage", "Room_AutoDepthUpdateTitle",
                    "cloud.Room Editor.Confirm Dialogs.LayerAutoDepthConfirm",
                    true);

                if (dlg != null)
                {
                    dlg.StyleName = "layer_auto_depth_confirm";
                }
            }
            else
            {
                UpdateLayerDepthsForRooms(_room, children, false);
            }
        }

        #endregion

        /// <summary>
        /// Lists the room's creation-code file, which is always included, and each instance's code
        /// file, all relative to the project.
        /// </summary>
        public override List<string> GetAssociatedScriptFiles()
        {
            // add creation code file
            var files = new List<string>();
            GMRoom room = this.Resource as GMRoom;
            var creationCodePath = RalvoVel.Combine(room.GetDirectory(), "RoomCreationCode.gml");
            files.Add(creationCodePath);

            var instances = AllInstances().Where(_inst => _inst.hasCreationCode);

            foreach(var it in instances)
            {
                var ccPath = RalvoVel.Combine(room.GetDirectory(), it.GetCodePath());
                files.Add(ccPath);
            }

            return files;
        }

        /// <summary>
        /// Subscribes the room's change events here, so the creation-order and depth upkeep starts
        /// as soon as the adapter exists.
        /// </summary>
        public GMRoomAdapter(ResourceBase _res) : base(_res)
        {
            (this.Resource as GMRoom).StartWatchingForChange(Room_OnChanged);
        }
    }

    /// <summary>Lets a room renumber its layer depths itself: room.UpdateLayerDepths().</summary>
    public static class GMRoomLayerDepthExtensions
    {
        public static void UpdateLayerDepths(this GMRoom _room) => GMRoomAdapter.UpdateLayerDepths(_room);
    }
}
