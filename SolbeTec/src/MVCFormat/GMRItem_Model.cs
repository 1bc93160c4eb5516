/*
 * Holds the shared data of a room item: its name, ignore and frozen flags, position, owning room
 * and layer, and an optional parent item whose settings it can inherit. Settable properties go
 * through the config store with GetConfigProperty and SetConfigProperty, refuse changes while
 * locked or deleted, and raise OnChange with their own name. While inheritItemSettings is on, x
 * and y are read from the parent item, and CopyParent copies the parent's values into the local
 * fields when the link or the flag changes. Copy and OverwriteWithModel bring stored fields across
 * from another model; the first fires events and the second records the changes in a list. An item
 * that is restored and whose name clashes gets a numbered name.
 */
using SolbeTec.MVC;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// The data contract serializer asks SerializationTypes for the derived models it may meet when
    /// reading or writing through this base type.
    /// </summary>
    [DataContract]
    [KnownType("SerializationTypes")]
    public class GMRItem_Model : ModelBase
    {
        internal static MVCVersion LatestMVCVersion
        {
            get { return MVCVersion.Parse("1.0"); }
        }

        /// <summary>
        /// Created on first access and then cached in m_controller; the view property works the
        /// same way.
        /// </summary>
        public GMRItem_Controller controller
        {
            get
            {
                if (m_controller == null) CreateController();
                return (GMRItem_Controller)m_controller;
            }
        }
        public GMRItem_View view
        {
            get
            {
                if (m_view == null) CreateView();
                return (GMRItem_View)m_view;
            }
        }

        /// <summary>
        /// Holds a copy of frozen, taken by OnSerialize and written back to frozen in Finalise,
        /// because frozen itself is not a data member.
        /// </summary>
        [DataMember]
        private bool m_serialiseFrozen;        

        public Type parentType => typeof(ModelBase);
        public ModelBase parent => this;

        /// <summary>
        /// Set to the id of each newly assigned parent item. It is left alone when the parent is
        /// cleared, so it keeps the last parent's id.
        /// </summary>
        [DataMember]
        public Guid m_originalParentID = Guid.Empty;

        public GMRoom_Model m_ownerRoom;

        private GMRLayer_View m_ownerLayer;
        public GMRLayer_View ownerLayer
        {
            get
            {
                return m_ownerLayer;
            }
            set
            {
                // Does nothing when locked, deleted or unchanged. The handlers move from the old
                // layer to the new one, so only the current owner's change and delete events reach
                // this item.
                if (m_locked || m_deleted || ComparePropertyValue(value, ownerLayer))
                    return;

                //remove old callback link
                if (m_ownerLayer != null)
                {
                    m_ownerLayer.OnChange -= ownerLayerChanged;
                    m_ownerLayer.OnDelete -= ownerLayerDeleted;
                }

                //set property
                m_ownerLayer = value;

                //add new callback link
                if (m_ownerLayer != null)
                {
                    m_ownerLayer.OnChange += ownerLayerChanged;
                    m_ownerLayer.OnDelete += ownerLayerDeleted;
                }

                Dirty = true;
                Throw_OnChange("ownerLayer");
            }
        }
        /// <summary>
        /// Passes a layer change on with a prefix: a change of "name" on the layer is raised here
        /// as "ownerLayer.name".
        /// </summary>
        private void ownerLayerChanged(object _sender, string _property)
        {
            if (!m_deleted)
                Throw_OnChange("ownerLayer." + _property);
        }
        private void ownerLayerDeleted(object _sender)
        {
            //We cannot 'delete' this object but removing the dependency will prevent the code crashing.    
            ownerLayer = null;
        }

        /// <summary>
        /// Not serialised directly; its saved value travels in m_serialiseFrozen.
        /// </summary>
        private bool m_frozen = false;

        public bool frozen
        {
            get { return (bool)GetConfigProperty("frozen", m_frozen); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue((object)value, (object)frozen))
                {
                    this.SetConfigProperty<bool>("frozen", value, ref m_frozen);
                    Throw_OnChange("frozen");
                }
            }
        }

        private bool m_ignore = false;

        [DataMember]
        public bool ignore
        {
            get { return (bool)GetConfigProperty("ignore", (object)m_ignore); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue((object)value, (object)ignore))
                {
                    this.SetConfigProperty<bool>("ignore", value, ref m_ignore);
                    Throw_OnChange("ignore");
                }
            }
        }

        private string m_name = "";

        [DataMember]
        public virtual string name
        {
            get
            {
                return (string)GetConfigProperty("name", (object)m_name);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue((object)value, (object)name))
                {
                    this.SetConfigProperty<string>("name", value, ref m_name);
                    Throw_OnChange("name");
                }
            }
        }

        private GMRItem_View m_parentItem = null;

        public GMRItem_View parentItem
        {
            get { return m_parentItem; }
            set
            {
                if (m_locked || m_deleted || ComparePropertyValue(value, parentItem))
                    return;

                // If the parent is cleared while settings are inherited, the parent's x and y are
                // first copied into the local fields. The item then keeps its position once reads
                // stop going to the parent.
                if (value == null && parentItem != null && inheritItemSettings)
                    CopyParent();

                //remove old callback link
                if (m_parentItem != null)
                {
                    m_parentItem.OnChange -= parentItemChanged;
                    m_parentItem.OnDelete -= parentItemDeleted;
                }

                //set property
                m_parentItem = value;

                //add new callback link
                if (m_parentItem != null)
                {
                    m_parentItem.OnChange += parentItemChanged;
                    m_parentItem.OnDelete += parentItemDeleted;
                }


                Dirty = true;
                Throw_OnChange("parentItem");

                // With a new parent linked, an inheriting item takes that parent's values at once.
                // With a null parent, inheritItemSettings reads false and this step is skipped.
                if (inheritItemSettings)
                    CopyParent();

                if (m_parentItem!=null)
                    m_originalParentID = m_parentItem.id;
            }
        }

        /// <summary>
        /// While inheriting, a parent change is also raised under the bare property name and marks
        /// this item dirty, because this item's visible value changed as well. Unless this item is
        /// deleted, the change is also raised as "parentItem.&lt;property&gt;".
        /// </summary>
        private void parentItemChanged(object _sender, string _property)
        {
            if (!m_deleted)
            {
                if (inheritItemSettings)
                {
                    Throw_OnChange(_property);
                    Dirty = true;
                }
                Throw_OnChange("parentItem." + _property);                
            }
        }

        /// <summary>
        /// Deleting the parent item deletes this item too, through its owner room.
        /// </summary>
        private void parentItemDeleted(object _sender)
        {
            DeleteItem();
        }

        private bool m_inheritItemSettings = true;

        [DataMember]
        public bool inheritItemSettings
        {
            get
            {
                // Reads false whenever there is no parent, whatever the stored flag holds.
                if (parentItem == null)
                    return false;

                return (bool)GetConfigProperty("inheritItemSettings", m_inheritItemSettings);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue((object)value, (object)inheritItemSettings))
                {

                    // oldValue is true only when inheritance is being switched off, and newValue
                    // only when it is being switched on. For example, a current value of true and
                    // a new value of false give oldValue true and newValue false.
                    bool oldValue = inheritItemSettings && !value;
                    bool newValue = !inheritItemSettings && value;
                    // CopyParent runs before the flag drops, while inheritance is still on, so the
                    // parent's x and y land in m_x and m_y and the item stays where it was. If an
                    // undo action is being built, undoing it switches inheritance back on.
                    if (oldValue)
                    {
                        var action = UndoManager.CurrentAction;
                        if (action != null && action.ActionState == eUndoActionState.Creating)
                            action.OnUndoActionComplete += () => { inheritItemSettings = true; };
                            
                        CopyParent();
                    }
                            

                    this.SetConfigProperty<bool>("inheritItemSettings", value, ref m_inheritItemSettings);
                    Throw_OnChange("inheritItemSettings");

                    // After the switch, the local x and y are refreshed from the parent. If an
                    // undo action is being built, redoing it switches inheritance on again.
                    if (newValue)
                    {
                        var action = UndoManager.CurrentAction;
                        if (action != null && action.ActionState == eUndoActionState.Creating)
                            action.OnRedoActionComplete += () => { inheritItemSettings = true; };
                            
                        CopyParent();
                    }

                }
            }
        }

        private float m_x = 0.0f;

        [DataMember]
        public float x
        {
            get
            {
                // An inheriting item reports its parent's position, not its own m_x.
                if (inheritItemSettings && parentItem != null)
                    return parentItem.x;

                return (float)GetConfigProperty("x", m_x);
            }
            set
            {
                // The comparison is made against the value the getter reports, which may be the
                // inherited one. Setting x to the parent's current x therefore changes nothing and
                // leaves inheritance on.
                if (!m_locked && !m_deleted && !ComparePropertyValue((object)value, (object)x))
                {
                    // Turning inheritance off first copies the parent's position into the local
                    // fields; the new x then overwrites m_x.
                    if (inheritItemSettings)
                        inheritItemSettings = false;

                    this.SetConfigProperty<float>("x", value, ref m_x);
                    Throw_OnChange("x");
                }
            }
        }

        private float m_y = 0.0f;

        [DataMember]
        public float y
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                    return parentItem.y;

                return (float)GetConfigProperty("y", m_y);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue((object)value, (object)y))
                {
                    // Same order as in x: inheritance is broken first, then m_y is overwritten.
                    if (inheritItemSettings)
                        inheritItemSettings = false;

                    this.SetConfigProperty<float>("y", value, ref m_y);
                    Throw_OnChange("y");
                }
            }
        }

#region ModelBase functions
        /// <summary>
        /// Looks up the owner room model through the global model manager, registers the item with
        /// ResourceManager, and watches OnRestore so a name clash can be settled after a restore.
        /// </summary>
        public GMRItem_Model(GMRoom_View _ownerRoom) : base()
        {
            m_modelName = "GMRItem";

            m_mvcversion = LatestMVCVersion;

            m_ownerRoom = _ownerRoom != null
                ? IDE.ms_ModelManager.FindObject<GMRoom_Model>(_ownerRoom.id)
                : null;

            ResourceManager.RegisterRoomItem(this);

            OnRestore += Item_Restored;
        }

        /// <summary>
        /// Same as the constructor above, but looks the room up in the given model manager.
        /// </summary>
        public GMRItem_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom) : base(_id, _pModelManager)
        {
            m_modelName = "GMRItem";

            m_mvcversion = LatestMVCVersion;

            // This and the single-argument constructor resolve the owner room; the clone
            // constructor leaves it null, which DeleteItem and RootParentItemInfo then rely on being set.
            m_ownerRoom = _ownerRoom != null
                ? ModelManager.FindObject<GMRoom_Model>(_ownerRoom.id)
                : null;

            ResourceManager.RegisterRoomItem(this);

            OnRestore += Item_Restored;
        }


        /// <summary>
        /// The base constructor copies from _cloneModel. Registering with ResourceManager and the
        /// restore hook are left to Finalise here.
        /// </summary>
        public GMRItem_Model(Guid _id, ModelManager _pModelManager, GMRItem_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMRItem";
        }


        /// <summary>
        /// The base runs first, then each stored field is copied. Events fire only for fields whose
        /// values differ, and only when _sendEvents is set. m_serialiseFrozen and
        /// m_originalParentID are copied without events.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            GMRItem_Model copyModel = _copyModel as GMRItem_Model;
            if (copyModel != null)
            {
                m_serialiseFrozen = copyModel.m_serialiseFrozen;

                m_originalParentID = copyModel.m_originalParentID;

                if (m_ignore != copyModel.m_ignore)
                {
                    m_ignore = copyModel.m_ignore;
                    if (_sendEvents)
                        Throw_OnChange("ignore");
                }

                if (m_name != copyModel.m_name)
                {
                    m_name = copyModel.m_name;
                    if (_sendEvents)
                        Throw_OnChange("name");
                }

                if (m_inheritItemSettings != copyModel.m_inheritItemSettings)
                {
                    m_inheritItemSettings = copyModel.m_inheritItemSettings;
                    if (_sendEvents)
                        Throw_OnChange("inheritItemSettings");
                }

                if (m_x != copyModel.m_x)
                {
                    m_x = copyModel.m_x;
                    if (_sendEvents)
                        Throw_OnChange("x");
                }

                if (m_y != copyModel.m_y)
                {
                    m_y = copyModel.m_y;
                    if (_sendEvents)
                        Throw_OnChange("y");
                }
            }
        }

        /// <summary>
		/// Copies variables maintained in the parent, in the child
		/// </summary>
        public override void CopyParent(bool _sendEvents = true)
        {
            base.CopyParent(_sendEvents);

            // Acts only while linked and inheriting. An event fires for each coordinate that
            // actually differs: a parent at (32, 64) with m_x 0 and m_y 64 raises only "x".
            if (parentItem != null && inheritItemSettings)
            {
                if(m_x != parentItem.x)
                {
                    m_x = parentItem.x;
                    if(_sendEvents)
                        Throw_OnChange("x");
                }

                if(m_y != parentItem.y)
                {
                    m_y = parentItem.y;
                    if(_sendEvents)
                        Throw_OnChange("y");
                }
            }            
        }

        /// <summary>
        /// Copies the same fields as Copy, but instead of firing OnChange it adds a
        /// ModelPropertyChange to _changeList for each field that differs, leaving the caller to
        /// report them.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMRItem_Model copyModel = _copyModel as GMRItem_Model;
            if (copyModel != null)
            {
                m_serialiseFrozen = copyModel.m_serialiseFrozen;

                m_originalParentID = copyModel.m_originalParentID;

                if (m_ignore != copyModel.m_ignore)
                {
                    m_ignore = copyModel.m_ignore;
                    _changeList.Add(new ModelPropertyChange(this, "ignore"));
                }

                if (m_name != copyModel.m_name)
                {
                    m_name = copyModel.m_name;
                    _changeList.Add(new ModelPropertyChange(this, "name"));
                }

                if (m_inheritItemSettings != copyModel.m_inheritItemSettings)
                {
                    m_inheritItemSettings = copyModel.m_inheritItemSettings;
                    _changeList.Add(new ModelPropertyChange(this, "inheritItemSettings"));
                }

                if (m_x != copyModel.m_x)
                {
                    m_x = copyModel.m_x;
                    _changeList.Add(new ModelPropertyChange(this, "x"));
                }

                if (m_y != copyModel.m_y)
                {
                    m_y = copyModel.m_y;
                    _changeList.Add(new ModelPropertyChange(this, "y"));
                }
            }
        }

        /// <summary>
        /// Collects an ordered list of all child MVC Models in the model.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            // Adds no child models of its own to the base list.
            List<ModelBase> ret = base.AllSubMVCModels();

            return ret;
        }

        protected override void CreateController()
        {
            // CreateAccess builds the typed controller around this model; the controller property
            // caches it.
            m_controller = CreateAccess(typeof(GMRItem_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMRItem_View));
        }

        internal override void DeleteMVCObjectReferences()
        {
        }

        internal override void DestroyMVCObjectReferences()
        {
        }

        internal override void DisposeMVCObjectReferences()
        {
        }

        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }


        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }


        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }


        public override void Finalise()
        {
            //We can't finalise this until we know the frozen state so any loaded layers are hidden correctly: eg resolving resource references
            frozen = m_serialiseFrozen;
            // This repeats the registration done by the main constructors, which the clone
            // constructor skips. OnRestore is hooked only while m_loaded is false.
            ResourceManager.RegisterRoomItem(this);
            //Watch restoring this
            if (!m_loaded)
            {
                OnRestore += Item_Restored;
            }

            base.Finalise();
        }

        public GMRItem_Model Clone()
        {
            return (GMRItem_Model)base.Clone();
        }

        /// <summary>
        /// The types listed here are the ones the data contract serializer can read and write
        /// through a GMRItem_Model member.
        /// </summary>
        public static IEnumerable<Type> SerializationTypes()
        {
            return new List<Type>()
            {
                typeof(GMRGraphic_Model),
                typeof(GMRSpriteGraphic_Model),
                typeof(GMRInstance_Model),
                typeof(GMRSequenceGraphic_Model),
                typeof(GMRParticleSystem_Model)
            };
        }

#endregion

        /// <summary>
        /// The owner room is told first, then the model deletes itself.
        /// </summary>
        public void DeleteItem()
        {
            m_ownerRoom.OnItemDeleted(this);
            Delete();
        }

        /// <summary>
        /// Runs just before the data contract serializer writes this object, so the saved copy
        /// holds the current frozen value.
        /// </summary>
        [OnSerializing]
        public void OnSerialize(StreamingContext context)
        {
            m_serialiseFrozen = frozen;
        }

        /// <summary>
        /// Runs on OnRestore. During an undo or redo, the name check waits until that action
        /// completes and then unhooks itself; otherwise it runs at once.
        /// </summary>
        public void Item_Restored(object _item, object _userdata)
        {
            UndoAction action = UndoManager.CurrentAction;

            Action resolveName = null;
            resolveName = () =>
            {
                if (action != null)
                {
                    if (action.ActionState == eUndoActionState.Undoing)
                        action.OnUndoActionComplete -= resolveName;
                        
                    else if (action.ActionState == eUndoActionState.Redoing)
                        action.OnRedoActionComplete -= resolveName;
                        
                }
                // Suffixes are tried from 1 upward on the base name and are not stacked. If "wall"
                // and "wall_1" are taken, the item becomes "wall_2". The rename is written to the
                // console before it is applied.
                bool resolvedName = false;
                int numberIndex = 1;
                string resolvedString = name;
                while (!ResourceHelper.ValidateResourceNameIsUnique(resolvedString, controller))
                {
                    resolvedName = true;
                    resolvedString = string.Format("{0}_{1}", name, numberIndex);
                    numberIndex++;
                } 
                if (resolvedName)
                {
                    StudioConsole.WriteLine(String.Format(Language.GetString("RoomItem_RestoreNameUpdated"), this.name, resolvedString));
                    name = resolvedString;
                }
            };

            if (action != null)
            {
                if (action.ActionState == eUndoActionState.Undoing)
                    action.OnUndoActionComplete += resolveName;
                    
                else if (action.ActionState == eUndoActionState.Redoing)
                    action.OnRedoActionComplete += resolveName;
                else
                    resolveName();
            }
            else
                resolveName();
        }

        /// <summary>
        /// Gets the first Room contained in a parent chain of this model.
        /// </summary>
        public string RootParentItemInfo()
        {
            // Recurses up the parent chain, and the topmost answer wins. For the item just below
            // the top, the answer is its parent model's name and that model's owner room name
            // joined by ": ", as in "door: Hall". Returns null with no parent, or when the parent
            // model is not found.
            if (parentItem == null)
                return null;

            string info = parentItem.RootParentItemInfo();

            if (!string.IsNullOrEmpty(info))
                return info;

            GMRItem_Model model = ModelManager.FindObject<GMRItem_Model>(parentItem.id );
            if (model == null)
                return null;
            return  model.name + ": " + model.m_ownerRoom.name;
        }

        /// <summary>
        /// Gets the owning layer.
        /// </summary>
        public GMRLayer_View OwnerLayer()
        {
            return this.ownerLayer;
        }

        /// <summary>
        /// Gets whether or not this room object can be edited based on a combination of hierarchy
        /// and 'this.frozen'
        /// </summary>
        public bool CanEdit()
        {
            // False when the item is frozen, has no owner layer, or its layer reports a frozen
            // hierarchy.
            return !frozen && (ownerLayer != null && !ownerLayer.hierarchyFrozen);
        }

    }
}
