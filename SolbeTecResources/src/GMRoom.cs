/*
 * Models a room resource: its layer tree, views, creation code, instance creation order and three
 * settings objects, all read and written through Changeable so edits raise change events. A room
 * can take a parent room. Assigning parentRoom links the settings objects and views to the parent
 * and subscribes to the parent's layers. Outside loading or conversion, it also turns on every
 * inheritance flag through InheritFrom. With inheritLayers on, UpdateInheritedLayers rebuilds the
 * top-level list so it ends with one layer per parent layer, matched by name, and
 * ParentRoomLayersChanged repeats that when the parent's layers stop lining up. The room also acts
 * as a container whose sub-resources are its layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    [InspectableClass]
    public class GMRoom : ResourceBase, IResourceContainer
    {
        private bool mIsDnd;
        private float mVolume = 1;
        [DataMember]
        public bool isDnd
        {
            get { return Changeable.GetValue(mIsDnd); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mIsDnd, this, nameof(isDnd), true); }
        }

        [DataMember]
        public float volume
        {
            get { return Changeable.GetValue(mVolume); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mVolume, this, nameof(volume), true); }
        }

        private GMRoom mParentRoom;
        [DataMember]
        [JsonConverter(typeof(ResourceLinkConverter))]
        public GMRoom parentRoom
        {
            get => Changeable.GetValue(mParentRoom);
            set
            {
                var oldValue = mParentRoom;
                // valueChanged is true only for a real change made while no project is loading or
                // converting and the room is Active; during loading or conversion the link is just
                // stored, without removing or re-applying inheritance.
                bool valueChanged = value != mParentRoom && (ProjectInfo.Loading == null && !ProjectInfo.Converting && State == ResourceState.Active);
                // Ties to the old parent are broken before the link moves, so settings can still
                // reach the old parent's values while inheritedRoom points at it.
                if (valueChanged && mParentRoom != null)
                {
                    RemoveInheritance();
                }

                UpdateResourceReference(value, ref mParentRoom);
                UpdateInheritance();

                // Moves the listener from the old parent's layers property to the new parent's, so
                // ParentRoomLayersChanged hears the new parent's layer edits.
                SetReferencedResourceListener(oldValue, mParentRoom, ParentRoomLayersChanged, nameof(layers));
                if (valueChanged)
                {
                    // If inheritLayers was on, switching it off first keeps every current layer as
                    // the room's own (UpdateInheritedLayers with _inherit false); InheritFrom then
                    // turns it back on against the new parent.
                    inheritLayers = false;
                    if (mParentRoom != null)
                        InheritFrom(mParentRoom);
                }
            }
        }

        /// <summary>
        /// Runs only while this room inherits layers and is active. A room sender is handled by
        /// checking the whole top-level list against the parent; a layer sender is handled only for
        /// the child layer linked to it.
        /// </summary>
        private void ParentRoomLayersChanged(object _sender, string _property)
        {
            if (inheritLayers && IsActive)
            {
                if (_sender is GMRoom)
                {
                    if (ShouldBreakLayerInheritance())
                    {
                        // Instead of breaking, the list is laid out again from the parent's
                        // current layers, and each layer keeps its own inheritLayerSettings
                        // (second argument false).
                        UpdateInheritedLayers(mInheritLayers, false);
                    }
                }
                else if (_sender is GMRLayer layerSender)
                {
                    GMRLayer childLayer = null;
                    // Returning false at the first layer whose inheritedLayer is the sender ends
                    // the search, so at most one child layer is resynced.
                    TraverseLayers((_layer) =>
                    {
                        if (_layer.inheritedLayer == layerSender)
                        {
                            childLayer = _layer;
                            return false;
                        }

                        return true;
                    });

                    if (childLayer != null && childLayer.isInheritingSubLayers && childLayer.ShouldBreakLayerInheritance())
                    {
                        childLayer.UpdateInheritedLayers(true,false);
                    }
                }
            }
        }

        /// <summary>
        /// Visits the top-level layers in order, handing _func to each layer's own traversal, and
        /// stops at the first layer whose traversal returns false.
        /// </summary>
        internal void TraverseLayers(Func<GMRLayer,bool> _func)
        {
            if (mLayers != null)
            {
                foreach (var layer in mLayers)
                {
                    if (layer.TraverseLayers(_func) == false)
                        return;
                }
            }
        }

        private ResourceList<GMRView> mViews = new ResourceList<GMRView>();
        [DataMember]
        [Inspectable(Category = "RoomProperties_Views", CustomLayout = "Inspector_RoomViewList", Order = 250, AllowCoalesce = false)]
        public ResourceList<GMRView> views
        {
            get => Changeable.GetValue(mViews);
            set { Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mViews, this, nameof(views), true); }
        }

        private ResourceList<GMRLayer> mLayers = new ResourceList<GMRLayer>();
        [DataMember]
        public ResourceList<GMRLayer> layers
        {
            get { return Changeable.GetValue(mLayers); }
            set
            {
                // Every layer in the incoming list is re-parented to this room before the list is
                // stored.
                if (value != null)
                {
                    foreach (var layer in value)
                    {
                        layer.parent = this;
                    }
                }
                Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mLayers, this, nameof(layers), true);

                // If the new list no longer ends in the parent's layers, in order, inheritLayers
                // is turned off. UpdateInheritedLayers sets a guard flag that makes
                // ShouldBreakLayerInheritance return false, so the rebuild's own assignment never
                // trips this.
                if (ResourceState.Active == State && inheritLayers)
                {
                    if (ShouldBreakLayerInheritance())
                    {
                        inheritLayers = false;
                    }
                }
            }
        }

        [DataMember]
        public bool inheritLayers
        {
            get { return Changeable.GetValue(mInheritLayers); }
            set
            {
                var oldValue = mInheritLayers;
                Changeable.SetValueAndThrowChangeIn(value, ref mInheritLayers, this, nameof(inheritLayers), true);
                // Layers are rebuilt only on a real change outside loading. Turning on pulls the
                // parent's layers in, and turning off keeps all current layers as the room's own.
                // In both cases each layer's inheritLayerSettings is set to match (second argument
                // true).
                if (ProjectInfo.Loading == null && mInheritLayers != oldValue)
                {
                    UpdateInheritedLayers(value, true);
                }
            }
        }

        // Creation Code
        private string mCreationCodeFile = "";
        [DataMember]
        public string creationCodeFile
        {
            // While code is inherited from a parent, the parent's value is returned, and that may
            // come from its own parent in turn; the local field is then ignored but kept.
            get { return (!inheritCode || parentRoom == null) ? Changeable.GetValue(mCreationCodeFile) : parentRoom.creationCodeFile; }
            // Values are normalised by FileIO.ResourceReferencePath before being stored.
            set { Changeable.SetValueAndThrowChangeIn(FileIO.ResourceReferencePath(value), ref mCreationCodeFile, this, nameof(creationCodeFile), true); }
        }

        private bool mInheritLayers = false;
        /// <summary>
        /// True only while InheritFrom is applying its flag changes.
        /// </summary>
        public bool ProcessingInheritFrom { get; private set; } = false;
        /// <summary>
        /// Turns on every kind of inheritance from _parentRoom: code, creation order, layers (which
        /// rebuilds the layer list when not loading), each layer's full inheritance, each view, and
        /// the three settings objects.
        /// </summary>
        private void InheritFrom(GMRoom _parentRoom)
        {
            var parent = _parentRoom;

            if (parent == null)
                return;

            ProcessingInheritFrom = true;

            inheritCode = true;
            inheritCreationOrder = true;
            inheritLayers = true;
            // Settings and views are relinked to the parent before the per-layer and per-view
            // flags are set.
            UpdateInheritance();

            foreach (var layer in layers)
            {
                layer.InheritAll(true);
            }

            foreach (var view in views)
            {
                view.inherit = true;
            }

            roomSettings.inheritRoomSettings = true;
            viewSettings.inheritViewSettings = true;
            physicsSettings.inheritPhysicsSettings = true;

            ProcessingInheritFrom = false;
        }

        private bool mInheritCode = false;
        [DataMember]
        [Inspectable(Category = "RoomProperties_Settings", Order = 150, CustomLayout = "Inspector_RoomCCButton", AllowCoalesce = false)]
        public bool inheritCode
        {
            get { return Changeable.GetValue(mInheritCode); }
            set { Changeable.SetValueAndThrowChangeIn(value, ref mInheritCode, this, nameof(inheritCode), true); }
        }

        // Object Creation order
        private ResourceList<GMRInstance> mInstanceCreationOrder = new ResourceList<GMRInstance>();
        [DataMember]
        [UndoDisable]
        [JsonConverter(typeof(ResourceLinkListConverter<GMRInstance>))]
        [CanInherit]
        public ResourceList<GMRInstance> instanceCreationOrder
        {
            get { return Changeable.GetValue(mInstanceCreationOrder); }
            set { Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mInstanceCreationOrder, this, nameof(instanceCreationOrder), true); }
        }

        private bool m_updatingInheritedLayers;
        /// <summary>
        /// Rebuilds the top-level layer list against the parent. Each parent layer is matched by
        /// name to a child layer, which is relinked, or unlinked when _inherit is false. An
        /// unmatched parent layer is deep-copied into this room. Unmatched child layers stay as the
        /// room's own, placed above the inherited ones in their old order. Example: parent [A, B],
        /// child [X, A], _inherit true gives [X, A, copy of B], with A and the copy linked to the
        /// parent's A and B.
        /// </summary>
        private void UpdateInheritedLayers(bool _inherit, bool _inheritLayerSettings)
        {
            var parent = parentRoom;
            if (parent == null)
            {
                return;
            }
            
            // Stops ShouldBreakLayerInheritance from reporting a mismatch while the list is half
            // rebuilt or when it is assigned at the end.
            m_updatingInheritedLayers = true;
            
            var newlayers = new ResourceList<GMRLayer>();
            // With _inherit false the parent list is empty, so every child layer falls through to
            // the orphan loop below and loses its inheritLayerSettings.
            var parentlayers = _inherit ? new ResourceList<GMRLayer>(from layer in parent.layers select layer) : new ResourceList<GMRLayer>();
            var childLayers = new ResourceList<GMRLayer>(from layer in layers select layer);
            foreach (var iLayer in parentlayers)
            {
                // Matching is by exact, case-sensitive name and takes the first match. Removing
                // that match from childLayers means a second parent layer with the same name gets
                // the next match or a new copy.
                var found = childLayers.Find(x => x.name == iLayer.name);
                if (found != null)
                {
                    found.inheritedLayer = _inherit ? iLayer : null;
                    if (_inheritLayerSettings)
                        found.inheritLayerSettings = _inherit;
                    childLayers.Remove(found);
                    // Sub-layers are rebuilt only for a matched layer that inherits its
                    // sub-layers.
                    if (found.inheritSubLayers)
                        found.UpdateInheritedLayers(_inherit, _inheritLayerSettings);
                }
                else
                {
                    // An unmatched parent layer becomes a deep copy owned by this room. It keeps
                    // the parent layer's name, is linked back to it, and has its sub-layers
                    // rebuilt the same way.
                    found = iLayer.Duplicate(true) as GMRLayer;
                    found.name = iLayer.name;
                    found.parent = this;
                    found.inheritedLayer = iLayer;
                    found.OwnerRoom = this;
                    found.UpdateInheritedLayers(_inherit, _inheritLayerSettings);

                    // Outside loading, the copy is post-deserialised and given its
                    // inheritLayerSettings here.
                    if (ProjectInfo.Loading == null)
                    {
                        found.PostDeserialise(project);
                        found.inheritLayerSettings = _inherit;
                    }
                }
                newlayers.Add(found);
            }
            // Walking backwards and inserting at index 0 keeps the leftover child layers in their
            // original order, ahead of the inherited ones: leftovers [X, Y] end up as [X, Y,
            // inherited...].
            for (int i = childLayers.Count - 1; i >= 0; --i)
            {
                var orphan = childLayers[i];
                orphan.inheritLayerSettings = false;
                newlayers.Insert(0, orphan); // put them on top
            }
            // Assigned through the layers setter, which re-parents every layer and raises the
            // change.
            layers = newlayers;
            m_updatingInheritedLayers = false;
        }

        private bool mInheritCreationOrder;
        [DataMember]
        public bool inheritCreationOrder
        {
            get => Changeable.GetValue(mInheritCreationOrder);
            set { Changeable.SetValueAndThrowChangeIn(value, ref mInheritCreationOrder, this, nameof(inheritCreationOrder), true); }
        }

        // Inherited Layer Settings
        internal bool ShouldBreakLayerInheritance()
        {
            if (m_updatingInheritedLayers)
                return false;

            var parent = parentRoom;
            if (parent == null)
            {
                return false;
            }

            return InheritanceLayersDiffer(parent.layers, layers);
        }

        /// <summary>
        /// Checks the layout the rebuild produces: any number of own layers (inheritedLayer null)
        /// first, then exactly the parent's layers in the same order, with nothing mixed in. Parent
        /// [P1, P2] and child [X, C1 to P1, C2 to P2] give startingIndex 1 and 2 == 3 - 1, so
        /// false. Child [C1 to P1, X, C2 to P2] returns true at X. A child with no inherited layers
        /// at all gives false.
        /// </summary>
        internal static bool InheritanceLayersDiffer(ResourceList<GMRLayer> _parentLayers, ResourceList<GMRLayer> _childLayers)
        {
            int childlayercount = _childLayers.Count;
            int parentlayercount = _parentLayers.Count;
            int startingIndex = -1;
            for (int i = 0; i < childlayercount; i++)
            {
                var iLayer = _childLayers[i];
                if (iLayer.inheritedLayer == null)
                {
                    if (startingIndex >= 0)
                    {
                        return true;
                    }
                    continue;
                }

                if (startingIndex < 0)
                {
                    startingIndex = i;
                    // Checked once, at the first inherited layer: the inherited tail must be
                    // exactly as long as the parent list.
                    if (parentlayercount != childlayercount - startingIndex)
                    {
                        return true;
                    }
                }

                int newInheritedIndex = i - startingIndex;
                if (newInheritedIndex >= 0 && newInheritedIndex < _parentLayers.Count)
                {
                    // Links are compared by reference, position by position.
                    if (_parentLayers[newInheritedIndex] != iLayer.inheritedLayer)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public override string GetPath(string _name = null)
        {
            // Name of the room's descriptor file: a room named rm_a gives rm_a.yy.
            return (_name ?? this.name ?? string.Empty) + ".yy";
        }

        public override string GetDirectory(string _name = null)
        {
            // Folder rooms/<name>, combined later with the project folder or used as a relative
            // path.
            return FileIO.PathCombine("rooms", _name ?? this.name ?? string.Empty);
        }

        /// <summary>
        /// While code is inherited, the call passes up the parent chain. The room that ends it
        /// returns the fixed file name, so any result is RoomCreationCode.gml and only the
        /// directory, chosen by the caller, differs.
        /// </summary>
        public string GetCreationCodePath(string _name = null)
        {
            //working on the idea that all inherited items inherit from the same parent
            if (inheritCode && parentRoom != null)
            {
                return parentRoom?.GetCreationCodePath(_name);
            }

            return "RoomCreationCode.gml";
        }

        /// <summary>The creation code file's full path, under _projectDir (the project's folder when null).</summary>
        public string GetFullCreationCodePath(string _projectDir = null, string _name = null)
            => FileIO.PathCombine(_projectDir ?? FileIO.FolderName(ProjectInfo.GetProjectPath(project) ?? string.Empty), GetDirectory(_name), GetCreationCodePath(_name));

        /// <summary>The instance whose creation code file is _filename (a full path or a file name); null when none is.</summary>
        public GMRInstance FindInstanceFromCCFilename(string _filename)
        {
            // Only the file-name part is compared, ignoring case, against each instance's code
            // path as resolved through inheritance; the first instance that matches wins.
            string file = System.IO.Path.GetFileName(_filename ?? string.Empty);
            return AllInstances().FirstOrDefault(_inst => string.Equals(GetInstanceCreationCodePath(_inst), file, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>No other layer of the room (at any depth of the layer tree) is called _name.</summary>
        public static bool ValidateLayerNameIsUnique(string _name, GMRLayer _layer, GMRoom _room)
        {
            // A null room accepts any name. The layer being named is skipped, so keeping its own
            // name passes, and the comparison ignores case.
            return _room == null || !_room.AllLayers().Any(_l => _l != _layer && string.Equals(_l.name, _name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The rooms that inherit from _room; with _recursive, their descendants as well.</summary>
        public static List<GMRoom> RetrieveAllChildRooms(GMRoom _room, bool _recursive)
        {
            // Direct children are the project's rooms whose parentRoom is _room; a null room or
            // project gives an empty list.
            var children = (_room?.project?.GetResourcesByType<GMRoom>() ?? new List<ResourceBase>()).OfType<GMRoom>().Where(_r => _r.parentRoom == _room).ToList();
            if (_recursive)
            {
                // Iterates a copy because the list grows inside the loop; descendants are appended
                // after all direct children.
                foreach (GMRoom child in children.ToList())
                    children.AddRange(RetrieveAllChildRooms(child, true));
            }
            return children;
        }

        /// <summary>
        /// Like GetCreationCodePath, this follows the parent chain while code is inherited; the
        /// last room asks the instance itself for its code path.
        /// </summary>
        public string GetInstanceCreationCodePath(GMRInstance _inst,string _roomName=null)
        {
            //working on the idea that all inherited items inherit from the same parent
            if (inheritCode && parentRoom != null)
            {
                return parentRoom?.GetInstanceCreationCodePath(_inst,_roomName);
            }

            return _inst.GetCodePath();
        }

        /// <summary>
        /// Lists the room's files: the descriptor, the room creation code when creationCodeFile
        /// (possibly the parent's) is not blank, and the code file of each instance in the creation
        /// order that has creation code.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            var filelist = new List<string>();

            filelist.Add(path);

            if (!string.IsNullOrWhiteSpace(creationCodeFile))
            {
                filelist.Add(FileIO.PathCombine(this.GetDirectory(), this.GetCreationCodePath()));
            }

            foreach (var inst in mInstanceCreationOrder)
            {
                if (inst.hasCreationCode)
                {
                    filelist.Add(FileIO.PathCombine(this.GetDirectory(), this.GetInstanceCreationCodePath(inst)));
                }
            }
            return filelist;
        }


        /// <summary>
        /// Order matters: the inherited layer list is rebuilt first, so the loop then re-parents
        /// and post-deserialises every layer, including copies the rebuild just made. Settings and
        /// views are linked to the parent afterwards.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);

            //if layers are inherited, then update 
            if (inheritLayers)
            {
                // The second argument false keeps each layer's saved inheritLayerSettings.
                UpdateInheritedLayers(inheritLayers, false);
            }            

            foreach (var layer in layers)
            {
                layer.parent = this;
                layer.OwnerRoom = this;
                layer.PostDeserialise(_project);
            }            

            UpdateInheritance();

            RemoveBadReferences();
        }

        /// <summary>
        /// Copies the room with post-duplication deferred, then gives every asset and instance in
        /// the copy a fresh name. PostDuplicate then runs against this room unless the caller
        /// defers it.
        /// </summary>
        public override ResourceBase Duplicate(bool _deferPostDuplicate = false)
        {
            var newresource = base.Duplicate(true);
            var newroom = newresource as GMRoom;
            var proj = this.project;
            foreach (var item in newroom.AllAssets().Concat(newroom.AllInstances()))
            {
                // Tries name_1, name_2 and so on until the project has no resource of that name:
                // an instance inst_a whose inst_a_1 already exists becomes inst_a_2. Without a
                // project the first candidate is taken.
                int suffix = 1;
                string prefix = item.name + "_";
                string name = prefix + suffix.ToString();
                while (proj?.FindResourceByName(name) != null)
                {
                    suffix++;
                    name = prefix + suffix.ToString();
                }
                item.name = name;
            }
            if (_deferPostDuplicate == false)
                newresource.PostDuplicate(this);
            return newresource;
        }

        /// <summary>
        /// Instances from every instance layer at any depth, in AllLayers order.
        /// </summary>
        public IEnumerable<GMRInstance> AllInstances()
        {
            return from _layer in from _layer in AllLayers() select _layer as GMRInstanceLayer
                   where _layer != null
                   from _instance in _layer.instances
                   select _instance;
        }

        public IEnumerable<GMRItem> AllAssets()
        {
            return from _layer in from _layer in AllLayers() select _layer as GMRAssetLayer
                   where _layer != null
                   from _asset in _layer.assets
                   select _asset;
        }

        /// <summary>Every item of the room: its instances, then the items of its asset layers.</summary>
        public IEnumerable<GMRItem> AllItems() => AllInstances().Cast<GMRItem>().Concat(AllAssets());

        public List<GMRLayer> AllLayers()
        {
            return RetrieveAllSubLayers(layers);
        }

        /// <summary>
        /// Flattens depth-first in pre-order: each layer, then all of its sub-layers, before the
        /// next sibling. [A [A1], B] gives A, A1, B.
        /// </summary>
        public static List<GMRLayer> RetrieveAllSubLayers(IReadOnlyList<GMRLayer> _layers)
        {
            var all = new List<GMRLayer>();

            foreach (var layer in _layers)
            {
                all.Add(layer);
                all.AddRange(RetrieveAllSubLayers(layer.layers));
            }

            return all;
        }

        /// <summary>
        /// Makes the room the Owner of its settings objects and lists; settings forward change and
        /// undo calls to their Owner.
        /// </summary>
        protected override void SetIChangeableOwners()
        {
            if (roomSettings != null)
                roomSettings.Owner = this;

            if (viewSettings != null)
                viewSettings.Owner = this;

            if (physicsSettings != null)
                physicsSettings.Owner = this;

            if (layers != null)
                layers.Owner = this;

            if (views != null)
                views.Owner = this;

            if (instanceCreationOrder != null)
                instanceCreationOrder.Owner = this;
        }

        private GMSequence mSequence;
        [DataMember]
        [InspectableIgnore]
        [JsonConverter(typeof(ResourceLinkConverter))]
        [CanInherit]
        public GMSequence sequenceId
        {
            get { return Changeable.GetValue(mSequence); }
            // Stored through UpdateResourceReference rather than the set-and-raise call used by
            // the other properties.
            set { UpdateResourceReference(value, ref mSequence); }
        }

        private GMRoomSettings mRoomSettings = new GMRoomSettings();
        [DataMember]
        public GMRoomSettings roomSettings { get => Changeable.GetValue(mRoomSettings); set { Changeable.SetValueAndThrowChangeIn(value, ref mRoomSettings, this, nameof(roomSettings), true); } }

        private GMRoomViewSettings mViewSettings = new GMRoomViewSettings();
        [DataMember]
        public GMRoomViewSettings viewSettings { get => Changeable.GetValue(mViewSettings); set { Changeable.SetValueAndThrowChangeIn(value, ref mViewSettings, this, nameof(viewSettings), true); } }

        private GMRoomPhysicsSettings mPhysicsSettings = new GMRoomPhysicsSettings();
        [DataMember]
        public GMRoomPhysicsSettings physicsSettings { get => Changeable.GetValue(mPhysicsSettings); set { Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsSettings, this, nameof(physicsSettings), true); } }

        /// <summary>
        /// Points the three settings objects at the parent and links views by index, so view i
        /// inherits from the parent's view i and the parent needs at least as many views. Does
        /// nothing without a parent.
        /// </summary>
        private void UpdateInheritance()
        {
            if (parentRoom != null)
            {
                roomSettings.inheritedRoom = parentRoom;
                viewSettings.inheritedRoom = parentRoom;
                physicsSettings.inheritedRoom = parentRoom;

                for (int i = 0; i < views.Count; ++i)
                {
                    views[i].inheritedSettings = parentRoom.views[i];
                }
            }
        }

        /// <summary>
        /// Each settings object breaks inheritance before its inheritedRoom is cleared; for physics
        /// settings, breaking copies the parent's values into its own fields and needs the link to
        /// find them. inheritLayers is left to the caller.
        /// </summary>
        private void RemoveInheritance()
        {
            roomSettings.BreakInheritance();
            roomSettings.inheritedRoom = null;

            viewSettings.BreakInheritance();
            viewSettings.inheritedRoom = null;

            physicsSettings.BreakInheritance();
            physicsSettings.inheritedRoom = null;

            for (int i = 0; i < views.Count; ++i)
            {
                views[i].BreakInheritance();
                views[i].inheritedSettings = null;
            }

            foreach (var layer in layers)
            {
                layer.RemoveInheritance();
            }

            inheritCode = false;
            inheritCreationOrder = false;
        }

        /// <summary>
        /// Layers are deleted after the room itself.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            foreach(var layer in layers)
            {
                layer.Delete();
            }
        }

        /// <summary>
        /// The room holds no child resources of its own kind but exposes its layers as
        /// sub-resources.
        /// </summary>
        public bool ContainsChildren()
        {
            return false;
        }

        public bool ContainsSubResources()
        {
            return true;
        }

        /// <summary>
        /// Each top-level layer is followed, when recursive, by its own unsorted resources; _sort
        /// is applied once to the whole list.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            var resources = new List<ResourceBase>();

            foreach (var res in layers)
            {
                resources.Add(res);
                if (_recursive)
                    resources.AddRange(res.GetResources(ContainerSorting.None, _recursive));
            }

            return _sort(resources);
        }

        /// <summary>
        /// Accepts only layers, and rejects this room itself and anything already parented to it;
        /// the duplicate check is skipped while a project loads.
        /// </summary>
        public bool AddResource(ResourceBase _res)
        {
            if (_res == this)
                return false;

            if (_res.parent == this)
                return false;

            if (_res is GMRLayer)
            {
                // always add if loading a project. Don't check for duplicates.
                if (ProjectInfo.Loading == null)
                {
                    if (layers.Contains(_res as GMRLayer) == true)
                        return false;
                }

                layers.Add(_res as GMRLayer);
                return true;
            }

            return false;
        }

        public bool RemoveResource(ResourceBase _res)
        {
            if (_res is GMRLayer)
            {
                return layers.Remove(_res as GMRLayer);
            }

            return false;
        }

        /// <summary>
        /// Searches only when _resourcePath is blank or is this room's hosted file. It checks the
        /// room's name first, then its layers depth-first: each layer before its descendants, and
        /// its descendants before later siblings. Names are compared exactly.
        /// </summary>
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
            {
                _res = null;
                return false;
            }
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            foreach (var layer in layers)
            {
                if (_resourceName == layer.name)
                {
                    _res = layer;
                    return true;
                }

                if (_recursive && layer.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                {
                    return true;
                }
            }

            _res = null;
            return false;
        }

    }
}
