/*
 * Adapts a room resource for the editor, keeping its layers, instance creation order and
 * creation-code files consistent as the room is edited. The settings properties read and write the
 * room's room, physics and view setting groups and raise a change notification with the property's
 * name. A listener registered in the constructor reacts to instance and layer edits in two ways:
 * it rebuilds the instance creation order and recomputes layer depths across the room and its
 * child rooms. The updatingDepths flag stops those depth writes from setting off another pass. The
 * remaining overrides save, rename and refresh the room's and instances' creation-code files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using Core.CoreOS.FileAPI;

using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Utils;
using SolbeTec.Resources;
using SolbeTec.Validation;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Works on the resource as a GMRoom; every member casts Resource to that type.
    /// </summary>
    public class GMRoomAdapter : IDEResourceAdapter
    {
        #region Settings
        /// <summary>
        /// Setting the flag also points the setting group at the room's current parent, so the
        /// inherited source is refreshed each time the toggle is written, before listeners hear of
        /// the change.
        /// </summary>
        public bool inheritRoomSettings
        {
            get { return (Resource as GMRoom).roomSettings.inheritRoomSettings; }
            set
            {
                GMRoom room = Resource as GMRoom;
                room.roomSettings.inheritRoomSettings = value;
                room.roomSettings.inheritedRoom = room.parentRoom;
                Throw_Change("inheritRoomSettings");
            }
        }
        
        public int Width
        {
            get { return (Resource as GMRoom).roomSettings.Width; }
            set
            {
                (Resource as GMRoom).roomSettings.Width = value;
                Throw_Change("Width");
            }
        }

        public int Height
        {
            get { return (Resource as GMRoom).roomSettings.Height; }
            set
            {
                (Resource as GMRoom).roomSettings.Height = value;
                Throw_Change("Height");
            }
        }

        public bool persistent
        {
            get { return (Resource as GMRoom).roomSettings.persistent; }
            set
            {
                (Resource as GMRoom).roomSettings.persistent = value;
                Throw_Change("persistent");
            }
        }

        /// <summary>
        /// Like inheritRoomSettings, writing the flag also records the parent room as the physics
        /// settings source.
        /// </summary>
        public bool inheritPhysicsSettings
        {
            get { return (Resource as GMRoom).physicsSettings.inheritPhysicsSettings; }
            set
            {
                GMRoom room = Resource as GMRoom;
                room.physicsSettings.inheritPhysicsSettings = value;
                room.physicsSettings.inheritedRoom = room.parentRoom;
                Throw_Change("inheritPhysicsSettings");
            }
        }

        public bool PhysicsWorld
        {
            get { return (Resource as GMRoom).physicsSettings.PhysicsWorld; }
            set
            {
                (Resource as GMRoom).physicsSettings.PhysicsWorld = value;
                Throw_Change("PhysicsWorld");
            }
        }

        public float PhysicsWorldGravityX
        {
            get { return (Resource as GMRoom).physicsSettings.PhysicsWorldGravityX; }
            set
            {
                (Resource as GMRoom).physicsSettings.PhysicsWorldGravityX = value;
                Throw_Change("PhysicsWorldGravityX");
            }
        }

        public float PhysicsWorldGravityY
        {
            get { return (Resource as GMRoom).physicsSettings.PhysicsWorldGravityY; }
            set
            {
                (Resource as GMRoom).physicsSettings.PhysicsWorldGravityY = value;
                Throw_Change("PhysicsWorldGravityY");
            }
        }

        private float mPhysicsWorldPixToMetres = 0.1f;
        public float PhysicsWorldPixToMetres
        {
            get { return (Resource as GMRoom).physicsSettings.PhysicsWorldPixToMetres; }
            set
            {
                (Resource as GMRoom).physicsSettings.PhysicsWorldPixToMetres = value;
                Throw_Change("PhysicsWorldPixToMetres");
            }
        }

        /// <summary>
        /// Like the other inherit toggles, writing the flag also records the parent room as the
        /// view settings source.
        /// </summary>
        public bool inheritViewSettings
        {
            get { return (Resource as GMRoom).viewSettings.inheritViewSettings; }
            set
            {
                GMRoom room = Resource as GMRoom;
                room.viewSettings.inheritViewSettings = value;
                room.viewSettings.inheritedRoom = room.parentRoom;
                Throw_Change("inheritViewSettings");
            }
        }

        public bool enableViews
        {
            get { return (Resource as GMRoom).viewSettings.enableViews; }
            set
            {
                (Resource as GMRoom).viewSettings.enableViews = value;
                Throw_Change("enableViews");
            }
        }

        public bool clearViewBackground
        {
            get { return (Resource as GMRoom).viewSettings.clearViewBackground; }
            set
            {
                (Resource as GMRoom).viewSettings.clearViewBackground = value;
                Throw_Change("clearViewBackground");
            }
        }

        public bool clearDisplayBuffer
        {
            get { return (Resource as GMRoom).viewSettings.clearDisplayBuffer; }
            set
            {
                (Resource as GMRoom).viewSettings.clearDisplayBuffer = value;
                Throw_Change("clearDisplayBuffer");
            }
        }
        #endregion

        #region Layers

        public bool updatingLayers;
        /// <summary>
        /// True for a room and each of its child rooms from the start of UpdateLayerDepths(GMRoom)
        /// until that room's depths are rewritten; while set, Room_OnChanged and
        /// UpdateLayerDepths(GMRoom) skip depth recomputation.
        /// </summary>
        public bool updatingDepths;

        /// <summary>
        /// Applies an edited top-level layer list plus replacement sublayer lists keyed by parent
        /// layer; if only sublayers changed, depths are recomputed directly, and each changed
        /// parent layer's adapter is told afterwards.
        /// </summary>
        public void UpdateLayers(ResourceList<GMRLayer> _newlayers, Dictionary<GMRLayer, ResourceList<GMRLayer>> _subchanges)
        {
            var room = Resource as GMRoom;

            // We might have changed some sublayer states that since ruled themselves out of our layer list, so fix that before we start comparing to the new layer list (which has been created earlier, based on the previous state of the sublayers).
            foreach (var sub in _subchanges)
                sub.Key.layers = sub.Value;

            // A differing top-level list replaces the room's list and is announced as
            // "inheritLayers"; an equal list with sublayer edits is announced as "layers".
            if (!ResourcesHelper.CompareResourcePropertyValue(room.layers, _newlayers))
            {
                room.layers = _newlayers;
                room.Throw_Change("inheritLayers");
            }
            else if (_subchanges.Count > 0)
            {
                room.Throw_Change("layers");
                UpdateLayerDepths(room);
            }

            foreach (var sub in _subchanges)
            {
                // Runs after the room has been updated, so each layer adapter sees the final layer
                // tree.
                sub.Key.adapter<GMRLayerAdapter>().LayersChanged();
            }
        }

        #endregion

        /// <summary>
        /// For each associated script file, builds the path under the project file's directory and
        /// collapses it to the ${project_dir} form. If that document is open, the file is read
        /// asynchronously and its text pushed into the open document; read errors are ignored. The
        /// ce_refresh_document command runs for every file, open or not, with the relative path.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            var room = Resource as GMRoom;
            foreach (string codePath in GetAssociatedScriptFiles())
            {
                string absPath = Core.Utils.MacroExpansion.Collapse("${project_dir}",
                    Core.Utils.RalvoVel.Combine(Core.Utils.RalvoVel.GetDirectoryName(room.project.pathToYYP), codePath));
                // if this code is currently being edited, push the result of the changes now.
                if (DocumentHelper.IsDocumentInMemory(absPath))
                {
                    FileSystem.ReadText(absPath,
                        delegate (object _text, object _userdata)
                        {
                            DocumentHelper.UpdateDocument(absPath, (string)_text);
                        },
                        delegate (FileError _error, string _message, object _data)
                        {
                            // do nothing really. assume the file is actively being edited and will sort itself out later.
                        }
                    );
                }
                Plugins.Command.execute("ce_refresh_document", codePath);
            }
        }

        /// <summary>
        /// Yields a single command; the room is captured when the sequence is enumerated, and files
        /// are written only when the command executes, inside WhileNotWatchingFilesDo.
        /// </summary>
        public override IEnumerable<IExecutableCommand> GetSaveCommands()
        {
            GMRoom room = Resource as GMRoom;

            yield return ExecutableCommand.Of("GMRoomAdapter -- save "+room.name, () =>
            {

                Resource.WhileNotWatchingFilesDo(() =>
            {
                // A room that inherits its code has no creation-code file of its own to save.
                if (!room.inheritCode)
                {
                    var fileName = room.GetFullCreationCodePath("${project_dir}", null);

                    // Drag-and-drop code goes through a separate save path; only plain code files
                    // take the modified flag.
                    if (!room.isDnd) SaveHelper.SaveCodeFile(fileName, true, room.isModified); else SaveHelper.SaveDnDFile(fileName, true);

                }
                foreach (var instance in room.AllInstances())
                {
                    if (instance.hasCreationCode)
                    {
                        var fileName = instance.GetFullCreationCodePath("${project_dir}", null);

                        if (!instance.isDnd) SaveHelper.SaveCodeFile(fileName, true, instance.isModified); else SaveHelper.SaveDnDFile(fileName, true);
                    }
                }

            });});
        }

        /// <summary>
        /// Pairs the source room's instances with the copy's by position in AllInstances, so both
        /// enumerations must match index for index.
        /// </summary>
        public override void PostDuplicate(ResourceBase _from)
        {
            base.PostDuplicate(_from);

            var fromRoom = _from as GMRoom;
            var room = Resource as GMRoom;

            var fromInstances = fromRoom.AllInstances().ToList();
            // Only instances owned by the source room itself count here. For example, source order
            // [B, A] with AllInstances [A, B] gives A index 1 and B index 0, so the copy's order
            // becomes [B', A'].
            var fromInstanceOrder = fromRoom.instanceCreationOrder.Where((GMRInstance _inst) => _inst.OwnerRoom == fromRoom).ToList();
            var instances = room.AllInstances().ToList();

            var newInstanceOrder = new GMRInstance[fromInstanceOrder.Count];
            // The loop is bounded by the source count and indexes the copy's list with the same i.
            for (int i = 0; i < fromInstances.Count; ++i)
            {
                var idx = fromInstanceOrder.IndexOf(fromInstances[i]);
                // Instances absent from the source order leave their slot empty; those nulls are
                // filtered out below.
                if (idx >= 0)
                    newInstanceOrder[idx] = instances[i];

                var oldInst = fromInstances[i];
                var newInst = instances[i];
                // When a copied instance got a new name, its own creation-code file still carries
                // the old name and is renamed to match.
                if (newInst.hasCreationCode == true && !newInst.inheritCode && oldInst.name != newInst.name)
                {
                    var oldPath = newInst.GetCodePath(oldInst.name);
                    var newPath = newInst.GetCodePath(null);
                    room.RenameResourceFile(room.name, oldPath, newPath);
                }
            }

            // Tidy up the new order
            var order = newInstanceOrder.Where((GMRInstance _res) => _res != null);
            room.instanceCreationOrder = order.Distinct().ToResourceList();

            // Repoints the room's creation-code path at the copy's directory, but only when a path
            // was already set.
            if (!string.IsNullOrWhiteSpace(room.creationCodeFile))
                room.creationCodeFile = FileIO.PathCombine(
                    room.GetDirectory(),
                    room.GetCreationCodePath(null)
                    );
        }

        /// <summary>
        /// base.Renamed runs first, so paths built with null use the new name, while paths built
        /// with _oldName give the previous file locations.
        /// </summary>
        public override void Renamed(string _oldName)
        {
            GMRoom room = Resource as GMRoom;
            base.Renamed(_oldName);

            // Rename the room creation file
            string oldfilename = room.GetFullCreationCodePath("${project_dir}", _oldName);
            string newfilename = room.GetFullCreationCodePath("${project_dir}", null);

            // Moves any open document to the new path.
            DocumentHelper.RenameDocument(oldfilename, newfilename);

            if (!string.IsNullOrWhiteSpace(room.creationCodeFile))
                room.creationCodeFile = FileIO.PathCombine(
                    room.GetDirectory(),
                    room.GetCreationCodePath(null)
                    );


            // Rename all the instance files
            foreach (var instance in room.AllInstances().Where((GMRInstance _inst) => _inst.hasCreationCode == true))
            {
                // Instance code paths are also built from the room's old name, since instance
                // files sit under the room's directory.
                oldfilename = instance.GetFullCreationCodePath("${project_dir}", _oldName);
                newfilename = instance.GetFullCreationCodePath("${project_dir}", null);

                DocumentHelper.RenameDocument(oldfilename, newfilename);
            }
        }

        /// <summary>Moves the UI instances to the start of the creation order, or to the end when _shiftUp is false.</summary>
        public void ShiftUIInstanceCreationOrder(bool _shiftUp)
        {
            var r = Resource as GMRoom;
            // An instance counts as a UI instance when OwnerRoomUI is set; both queries are lazy
            // and are evaluated when the new list is built.
            IEnumerable<GMRInstance> uiInstances = r.instanceCreationOrder.Where((GMRInstance inst) => inst.OwnerRoomUI != null);
            IEnumerable<GMRInstance> nonUiInstances = r.instanceCreationOrder.Where((GMRInstance inst) => inst.OwnerRoomUI == null);

            // With no UI instances the stored order is left untouched and not reassigned.
            if (uiInstances.Any())
            {
                IEnumerable<GMRInstance> newInstanceOrder = System.Linq.Enumerable.Empty<GMRInstance>();

                if (_shiftUp)
                {
                    newInstanceOrder = System.Linq.Enumerable.Concat(uiInstances, nonUiInstances);
                }
                else
                {
                    newInstanceOrder = System.Linq.Enumerable.Concat(nonUiInstances, uiInstances);
                }

                r.instanceCreationOrder = newInstanceOrder.Distinct().ToResourceList();
            }
        }

        /// <summary>
        /// Reconciles the stored order with the instances currently present while keeping the
        /// existing relative order. Entries no longer present are removed, and newly present ones
        /// are appended in the order of the expected list. For example, stored [A, B, C] with
        /// present {C, D, A} becomes [A, C, D]. Because kept entries hold their place,
        /// _uiInstanceOrder only decides the order in which newly added UI instances are appended.
        /// </summary>
        internal void UpdateInstanceCreationOrder(List<GMRInstance> _uiInstanceOrder = null, bool _force = false)
        {
            var currentRoom = Resource as GMRoom;
            // Rooms that are not active are skipped entirely.
            if (!currentRoom.IsActive) return;

            bool needsUpdate = _force;

            if (currentRoom.instanceCreationOrder == null)
            {
                currentRoom.instanceCreationOrder = new ResourceList<GMRInstance>();
            }
            ResourceList<GMRInstance> instOrder = currentRoom.instanceCreationOrder;

            List<GMRInstance> newOrder = new List<GMRInstance>();

            var project = Resource.project;
            // Only the project's first GMRoomUI resource is considered.
            GMRoomUI uiToOrder = project?.GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;

            if (uiToOrder != null && uiToOrder.State != ResourceState.Deleted)
            {
                GMRoom firstRoom = project.FirstRoom;
                // UI instances are expected only in the project's first room; in any other room
                // they are dropped from the order by the removal step.
                if (currentRoom == firstRoom) // put UI instances at the top of the list. They are customizable anyway
                {
                    if (_uiInstanceOrder != null)
                    {
                        newOrder.AddRange(_uiInstanceOrder);
                        // UI instances not named in the supplied order follow after it.
                        var remainingUiInstances = uiToOrder.allInstances.Except(_uiInstanceOrder).ToList();
                        newOrder.AddRange(remainingUiInstances);
                    }
                    else
                    {
                        newOrder.AddRange(uiToOrder.allInstances);
                    }
                }
            }

            // Includes instance layers nested at any depth of the layer tree.
            IEnumerable<GMRInstanceLayer> layers = GMRoom.RetrieveAllSubLayers(currentRoom.layers).OfType<GMRInstanceLayer>();
            foreach (GMRInstanceLayer layer in layers)
            {
                foreach (GMRInstance inst in layer.instances)
                {
                    newOrder.Add(inst);
                }
            }

            var toRemove = instOrder.Except(newOrder).ToList();
            foreach (GMRInstance inst in toRemove)
            {
                needsUpdate = true;
                instOrder.Remove(inst);
            }

            var toAdd = newOrder.Except(instOrder).ToList();
            foreach (GMRInstance inst in toAdd)
            {
                needsUpdate = true;
                instOrder.Add(inst);
            }

            // Reassigns the list only when entries changed or _force is set; Distinct removes any
            // duplicate entries.
            if (needsUpdate)
            {
                currentRoom.instanceCreationOrder = instOrder.Distinct().ToResourceList();
            }
        }

        #region Layer Depths

        /// <summary>
        /// Returns whether the user-set depths leave enough distinct int values for every layer to
        /// get a strictly increasing depth. Layers without a user-set depth are only counted.
        /// Before the first set layer at index i, i values must fit below its depth; between set
        /// layers at indices a and b, the depth gap must be at least b - a; after the last set
        /// layer, the remaining layers must fit below int.MaxValue. For example, depth 100 at index
        /// 1 and 102 at index 4 gives a gap of 2 for 3 steps, which fails.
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

                        if (i > 0 && _layers[i].depth < (int.MinValue + i))  // Check for underrun
                        {
                            return false;
                        }
                    }
                    else    // This is not the first 'set' layer
                    {
                        // Long arithmetic keeps the subtraction from overflowing for widely
                        // separated int depths.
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
                if (_layers[lastSetIndex].depth > (int.MaxValue - (maxIndex - lastSetIndex)))  // Check for overrun
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the same pass on the room and then on each child room, with one override choice for
        /// all.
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
        /// Assigns depths to the flattened layer list in order. Layers without user-set depths are
        /// spaced by the preference step, shrunk to fit before the next user-set depth and never
        /// below 1. When _overrideUserDepths is set, user-set depths that do not fit lose their
        /// flag and are recomputed. With step 100 and layers [auto, auto, user 250, auto], the
        /// result is [0, 100, 250, 350]. The pass ends by clearing this room's updatingDepths flag.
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
                // Clears the flag on any user-set layer whose depth plus the number of later
                // layers would pass int.MaxValue.
                for (int i = layerCount - 1; i >= 0; i--) // Count down to preserve newer layers' depths when conflicts occur
                {
                    GMRLayer layer = layers[i];

                    if (layer.userdefinedDepth && (layer.depth + (long)(maxIndex - i)) > int.MaxValue)
                        layer.userdefinedDepth = false;
                }
            }

            // The index is advanced inside the branches, since one step can assign several layers
            // at once.
            for (int i = 0; i < layerCount; )
            {
                GMRLayer layer = layers[i];

                if (i == 0)
                {
                    // An automatic first layer starts at 0, or, if a later layer is user-set, far
                    // enough below it to leave a full step per layer. It is clamped to at most 0;
                    // for example, 50 at index 2 gives 50 - 200 = -150.
                    if (!layer.userdefinedDepth)
                    {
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
                        // Without _overrideUserDepths a user-set depth is kept as is even when it
                        // is not above the previous layer's depth.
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
                            // Layers i to j-1 plus the gap up to layer j make j - i + 1 steps. For
                            // example, current 0, next depth 250, i = 1 and j = 2 give 250 / 2 =
                            // 125, so the preference step of 100 is used.
                            long depthStep = Math.Min(pref.Room_DefaultLayerDepthStep, (nextDepth - currentDepth) / (j - i + 1));

                            // A non-positive step means no space is left before the next user-set
                            // depth; under override that layer loses its flag and the search moves
                            // on to a further one.
                            if (depthStep <= 0 && _overrideUserDepths)
                            {
                                nextLayer.userdefinedDepth = false;
                            }
                            else
                            {
                                depthStep = Math.Max(depthStep, 1);
                                gotStepSize = true;

                                while (i < j)
                                {
                                    // Each assigned depth is capped at the next user-set depth.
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
                        // With no user-set depth ahead, the remaining layers share the space up to
                        // int.MaxValue, with a step between 1 and the preference value.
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

            _room.adapter<GMRoomAdapter>().updatingDepths = false;
        }

        /// <summary>
        /// Entry point for depth recomputation. It is skipped until project loading completes and
        /// while a pass for this room is running. It marks the room and all its child rooms as
        /// updating and checks the spacing of each, stopping at the first room that fails. If all
        /// fit, user-set depths are kept. Otherwise the user is asked, and choosing OPTION1
        /// overrides user-set depths that do not fit. The flags stay set until the dialog callback
        /// runs the pass.
        /// </summary>
        public static void UpdateLayerDepths(GMRoom _room)
        {
            if (!IDE.IsProjectLoadingComplete)
                return;

            GMRoomAdapter adapter = _room.adapter<GMRoomAdapter>();

            if (adapter.updatingDepths)
                return;

            adapter.updatingDepths = true;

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
                ConfirmDialog dlg = ConfirmDialog.ShowDialog("YesNoDialog",
                    delegate (ConfirmDialog.eResult _result)
                    {
                        UpdateLayerDepthsForRooms(_room, children, _result == ConfirmDialog.eResult.OPTION1);
                    },
                    "Room_AutoDepthUpdateMessage", "Room_AutoDepthUpdateTitle",
                    "cloud.Room Editor.Confirm Dialogs.LayerAutoDepthConfirm",
                    true);

                // Styled only when ShowDialog returns a dialog object.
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
        /// Subscribes Room_OnChanged to the room's change notifications for the adapter's lifetime.
        /// </summary>
        public GMRoomAdapter(ResourceBase _res) : base(_res)
        {
            (Resource as GMRoom).StartWatchingForChange(Room_OnChanged);
        }

        /// <summary>
        /// Instance-list changes on an instance layer, and layer-list changes on the room or a
        /// layer, rebuild the creation order. Depth or layer-list changes recompute depths unless a
        /// depth pass is running, since that pass's own writes would otherwise re-enter it.
        /// </summary>
        private void Room_OnChanged(object _sender, string _propertyName)
        {
            // Update the creation order if there is a change to the instances or layers in a room
            if ((_sender is GMRInstanceLayer && _propertyName == "instances") ||
                ((_sender is GMRoom || _sender is GMRLayer) && _propertyName == "layers"))
            {
                UpdateInstanceCreationOrder();
            }

            if (!updatingDepths)
            {
                if (_sender is GMRoom || _sender is GMRLayer)
                {
                    if (_propertyName == "depth" || _propertyName == "layers")
                    {
                        UpdateLayerDepths(Resource as GMRoom);
                    }
                }
            }
        }

        #region ResourceBase

        /// <summary>
        /// Returns paths relative to the project directory. The room creation-code file is always
        /// listed, whether or not the room has its own code, followed by one file for each instance
        /// with creation code, named by the instance's current name.
        /// </summary>
        public override List<string> GetAssociatedScriptFiles()
        {
            List<string> scriptFiles = new List<string>();

            var room = Resource as GMRoom;

            // the room creation code
            var fullpath = Core.Utils.RalvoVel.Combine(room.GetDirectory(), "RoomCreationCode.gml");
            scriptFiles.Add(fullpath);

            // each instance's creation code
            var instances = room.AllInstances().Where((GMRInstance _inst) => _inst.hasCreationCode == true);
            foreach (var inst in instances)
            {
                fullpath = Core.Utils.RalvoVel.Combine(room.GetDirectory(), inst.GetCodePath(null));
                scriptFiles.Add(fullpath);
            }

            return scriptFiles;
        }

        #endregion
    }
}
