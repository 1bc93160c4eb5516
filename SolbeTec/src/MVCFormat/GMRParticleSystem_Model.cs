/*
 * Holds the editable settings of a particle-system item placed in a room: which particle system it
 * shows, its time offset, update and draw switches, colour, rotation, scale, flip flags and
 * animation speed. While inheritItemSettings is on and a parent exists, each property reads from
 * the linked parent particle-system view. Otherwise it reads from GetConfigProperty, keyed by the
 * property name, with its backing field passed in. Setters refuse changes on locked or deleted
 * models, ignore values equal to the current effective one, switch inheritance off, store through
 * SetConfigProperty and then raise a change event. Copy, CopyParent and OverwriteWithModel write
 * backing fields directly, while CopyGraphicSettings goes through the setters. The controller and
 * view are built lazily on first access.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization; flipX and flipY
    /// carry no such mark, unlike the scale values whose signs they mirror.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class GMRParticleSystem_Model : GMRItem_Model
    {
        /// <summary>
        /// Version stamped into m_mvcversion by the two create-and-load constructors; it is parsed
        /// anew on each access.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        //---------------------------------------
        // Accessors
        //---------------------------------------
        public GMRParticleSystem_Controller controller
        {
            get
            {
                // Created on first access through CreateController; the as-cast yields null if
                // what was stored is not a GMRParticleSystem_Controller.
                if (m_controller == null)
                {
                    CreateController();
                }
                return (m_controller as GMRParticleSystem_Controller);
            }
        }
        public GMRParticleSystem_View view
        {
            get
            {
                // Built lazily the same way as the controller, through CreateView.
                if (m_view == null)
                {
                    CreateView();
                }
                return (m_view as GMRParticleSystem_View);
            }
        }

        //---------------------------------------
        public Type parentType { get { return typeof(GMRItem_Model); } }
        /// <summary>
        /// Returns this instance typed as GMRItem_Model, so members reached through it bind to the
        /// base class declarations rather than the ones declared in this class.
        /// </summary>
        public GMRItem_Model parent { get { return this; } }
        public GMRParticleSystem_View parentItem
        {
            get
            {
                // Reads the base class's parentItem through parent; the as-cast gives null when no
                // parent is set or it is not a particle-system view, and every getter below then
                // falls back to its own stored value.
                return (parent.parentItem as GMRParticleSystem_View);
            }
            set
            {
                // Skips locked or deleted models and values equal to the current parent, then
                // writes through to the base class property.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentItem))
                {
                    parent.parentItem = value;
                }
            }
        }

        //--------------------------------------
        // Delegates
        //--------------------------------------
        private void particleSystemViewChanged(object _sender, string _property)
        {
            // Forwards a change from the linked view with the property name prefixed, so a view
            // change of colour is raised as particleSystemView.colour; nothing is raised once the
            // model is deleted.
            if (!m_deleted)
            {
                Throw_OnChange("particleSystemView." + _property);
            }
        }

        private void particleSystemViewDeleted(object _sender)
        {
            // Deleting the particle-system view this handler is attached to deletes this item as
            // well.
            DeleteItem();
        }

        //---------------------------------------
        // Accessible Properties
        //---------------------------------------
        [System.Runtime.Serialization.DataMember]
        public Guid particleSystemId
        {
            get
            {
                // Getter pattern shared by every property below: while inheriting with a parent
                // present, the parent view's value wins and the backing field is ignored; with no
                // parent, the stored value is used even if inheritItemSettings is true.
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.particleSystemId;
                }
                else
                {
                    // Inheritance is off or no parent exists, so the value comes from
                    // GetConfigProperty under the property's own name, with the backing field
                    // passed in and the result cast to the property type.
                    return (Guid) GetConfigProperty("particleSystemId", m_particleSystemId);
                }
            }
            set
            {
                // Setter pattern shared below: the comparison is against the effective value,
                // which may be inherited, so assigning what the parent already supplies changes
                // nothing and inheritance stays on. Any real change turns inheritItemSettings off,
                // which detaches every property from the parent, not just this one.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, particleSystemId))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    // The backing field is passed by ref so SetConfigProperty can write it itself;
                    // the change event is raised only after storing, so listeners read the new
                    // value.
                    SetConfigProperty("particleSystemId", value, ref m_particleSystemId);

                    Throw_OnChange("particleSystemId");
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public float timeOffset
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.timeOffset;
                }
                else
                {
                    return (float)GetConfigProperty("timeOffset", m_timeOffset);
                }
            }

            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, timeOffset))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("timeOffset", value, ref m_timeOffset);

                    Throw_OnChange("timeOffset");
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public bool automaticUpdate
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.automaticUpdate;
                }
                else
                {
                    return (bool) GetConfigProperty("automaticUpdate", m_automaticUpdate);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, automaticUpdate))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("automaticUpdate", value, ref m_automaticUpdate);

                    Throw_OnChange("automaticUpdate");
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public bool automaticDraw
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.automaticDraw;
                }
                else
                {
                    return (bool) GetConfigProperty("automaticDraw", m_automaticDraw);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, automaticDraw))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("automaticDraw", value, ref m_automaticDraw);

                    Throw_OnChange("automaticDraw");
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public Colour colour
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.colour;
                }
                else
                {
                    return (Colour) GetConfigProperty("colour", m_colour);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, colour))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("colour", value, ref m_colour);

                    Throw_OnChange("colour");
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public float rotation
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.rotation;
                }
                else
                {
                    return (float) GetConfigProperty("rotation", m_rotation);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, rotation))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("rotation", value, ref m_rotation);

                    Throw_OnChange("rotation");
                }
            }
        }

        /// <summary>
        /// Its sign is kept in step with flipX by the setters of both properties.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public float scaleX
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.scaleX;
                }
                else
                {
                    return (float) GetConfigProperty("scaleX", m_scaleX);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, scaleX))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("scaleX", value, ref m_scaleX);

                    Throw_OnChange("scaleX");

                    // Keeps flipX matching the sign. Example: setting scaleX to -2 stores -2 and
                    // then sets flipX true; the flipX setter sees Math.Sign(-2) already equal to
                    // -1 and leaves scaleX alone, so the pair stops after one round. A scale of
                    // zero counts as not flipped.
                    flipX = Math.Sign(value) < 0;
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public float scaleY
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.scaleY;
                }
                else
                {
                    return (float) GetConfigProperty("scaleY", m_scaleY);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, scaleY))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("scaleY", value, ref m_scaleY);

                    Throw_OnChange("scaleY");

                    // Same sign-to-flag link as scaleX, here for flipY.
                    flipY = Math.Sign(value) < 0;
                }
            }
        }

        /// <summary>
        /// Not serialized as a DataMember; the scaleX and flipX setters call each other to keep
        /// this flag and the sign of scaleX consistent.
        /// </summary>
        public bool flipX
        {
            get 
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.flipX;
                }
                else
                {
                    return (bool) GetConfigProperty("flipX", m_flipX);
                }
            }
            set
            {
                // Compared with the effective flag, which may come from the parent view.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, flipX))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("flipX", value, ref m_flipX);

                    // The flipX event fires before scaleX is negated, so a listener reacting to it
                    // still sees the old scale sign.
                    Throw_OnChange("flipX");

                    // Target sign for scaleX is -1 when flipped and 1 when not. Example: flipX set
                    // true with scaleX 3 gives a mismatch, so scaleX becomes -3; that setter then
                    // assigns flipX true again, which now equals the stored flag and stops.
                    int sign = value == true ? -1: 1;

                    if (sign != Math.Sign(scaleX))
                    {
                        scaleX = -scaleX;
                    }
                }
            }
        }

        public bool flipY
        {
            get 
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.flipY;
                }
                else
                {
                    return (bool) GetConfigProperty("flipY", m_flipY);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, flipY))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("flipY", value, ref m_flipY);

                    Throw_OnChange("flipY");

                    // Same as flipX: scaleY is negated only when its sign disagrees with the
                    // requested flag.
                    int sign = value == true ? -1 : 1;

                    if (sign != Math.Sign(scaleY))
                    {
                        scaleY = -scaleY;
                    }
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public float animationFPS
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.animationFPS;
                }
                else
                {
                    return (float) GetConfigProperty("animationFPS", m_animationFPS);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, animationFPS))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("animationFPS", value, ref m_animationFPS);

                    Throw_OnChange("animationFPS");
                }
            }
        }

        /// <summary>
        /// Read by ParticleSystemViewChanged: while false, playbackSpeed changes on the view are
        /// also announced as animationFPS changes.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool userdefined_animFPS
        {
            get
            {
                if (inheritItemSettings && parentItem != null)
                {
                    return parentItem.userdefined_animFPS;
                }
                else
                {
                    return (bool) GetConfigProperty("userdefined_animFPS", m_userdefined_animFPS);
                }
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, userdefined_animFPS))
                {
                    if (inheritItemSettings)
                    {
                        inheritItemSettings = false;
                    }

                    SetConfigProperty("userdefined_animFPS", value, ref m_userdefined_animFPS);

                    Throw_OnChange("userdefined_animFPS");

                    // Turning the flag off also announces animationFPS so listeners re-read the
                    // speed; inheritance has just been switched off, so this reads the stored
                    // flag.
                    if (userdefined_animFPS == false)
                    {
                        Throw_OnChange("animationFPS");
                    }
                }
            }
        }


        
        //---------------------------------------
        // Members
        //---------------------------------------
        private Guid m_particleSystemId;
        private float m_timeOffset;
        /// <summary>
        /// New items update and draw automatically unless changed.
        /// </summary>
        private bool m_automaticUpdate = true;
        private bool m_automaticDraw = true;
        /// <summary>
        /// Opaque white by default.
        /// </summary>
        private Colour m_colour = new Colour("#ffffffff");
        private float m_rotation;
        /// <summary>
        /// Unit scale by default, which with the false flip flags gives a consistent unflipped
        /// start.
        /// </summary>
        private float m_scaleX = 1;
        private float m_scaleY = 1;
        private bool m_flipX;
        private bool m_flipY;
        /// <summary>
        /// Starting animation speed before any user or parent value applies.
        /// </summary>
        private float m_animationFPS = 30;
        private bool m_userdefined_animFPS;
    
        //------------------------------
        // Constructor
        //------------------------------
        /// <summary>
        /// Constructor used when creating a new instance.
        /// </summary>
        public GMRParticleSystem_Model(GMRoom_View _ownerRoom) : base(_ownerRoom)
        {			
            // Both create-and-load constructors set the model name and stamp the newest version.
            m_modelName = "GMRParticleSystem";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Constructor used during file loading and cloning with a model manager.
        /// </summary>
        /// <param name="_id">The unique id of the MVCModel</param>
        /// <param name="_pModelManager">The model manager instance for this MVCmodel</param>
        /// <param name="_ownerRoom">Owning room view instance</param>
        public GMRParticleSystem_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom) : base(_id, _pModelManager, _ownerRoom)
        {
            m_modelName = "GMRParticleSystem";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Constructor used to clone models from another model or create/load from a file.
        /// </summary>
        /// <param name="_id">The unique id of the MVCModel</param>
        /// <param name="_pModelManager">The model manager instance for this MVCmodel</param>
        /// <param name="_cloneModel">The model used to clone all values from</param>
        public GMRParticleSystem_Model(Guid _id, ModelManager _pModelManager, GMRParticleSystem_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            // Only the model name is assigned here; the version is not set in this constructor,
            // and the values come through the base constructor call.
            m_modelName = "GMRParticleSystem";
        }
			
        //------------------------------
        // Methods
        //------------------------------
        /// <summary>
        /// Copies model data from another instance.
        /// </summary>
        /// <param name="_copyModel">The object to copy the data from.</param>
        /// <param name="_sendEvents">Set to true to send notification events for any model changes.</param>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // Base fields are copied first; the particle fields follow only when _copyModel is a
            // GMRParticleSystem_Model, so a null or other model gets just the base copy.
            base.Copy(_copyModel, _sendEvents);
		
            GMRParticleSystem_Model copyFrom = _copyModel as GMRParticleSystem_Model;
            if (copyFrom != null)
            {
                // Fields are assigned directly, bypassing the setters: lock and deleted checks,
                // SetConfigProperty and the flip/scale link do not run. Events fire only for
                // fields that actually differ, and only when _sendEvents is true.
                if (m_particleSystemId != copyFrom.m_particleSystemId ) 
                {
                    m_particleSystemId = copyFrom.m_particleSystemId;
                    if (_sendEvents) { Throw_OnChange("particleSystemId"); }
                }
                if (m_timeOffset != copyFrom.m_timeOffset ) 
                {
                    m_timeOffset = copyFrom.m_timeOffset;
                    if (_sendEvents) { Throw_OnChange("timeOffset"); }
                }
                if (m_automaticUpdate != copyFrom.m_automaticUpdate ) 
                {
                    m_automaticUpdate = copyFrom.m_automaticUpdate;
                    if (_sendEvents) { Throw_OnChange("automaticUpdate"); }
                }
                if (m_automaticDraw != copyFrom.m_automaticDraw ) 
                {
                    m_automaticDraw = copyFrom.m_automaticDraw;
                    if (_sendEvents) { Throw_OnChange("automaticDraw"); }
                }
                if (m_colour != copyFrom.m_colour ) 
                {
                    m_colour = copyFrom.m_colour;
                    if (_sendEvents) { Throw_OnChange("colour"); }
                }
                if (m_rotation != copyFrom.m_rotation ) 
                {
                    m_rotation = copyFrom.m_rotation;
                    if (_sendEvents) { Throw_OnChange("rotation"); }
                }
                if (m_scaleX != copyFrom.m_scaleX ) 
                {
                    m_scaleX = copyFrom.m_scaleX;
                    if (_sendEvents) { Throw_OnChange("scaleX"); }
                }
                if (m_scaleY != copyFrom.m_scaleY ) 
                {
                    m_scaleY = copyFrom.m_scaleY;
                    if (_sendEvents) { Throw_OnChange("scaleY"); }
                }
                // Flip flags are copied as stored, independently of the scale signs copied above.
                if (m_flipX != copyFrom.m_flipX ) 
                {
                    m_flipX = copyFrom.m_flipX;
                    if (_sendEvents) { Throw_OnChange("flipX"); }
                }
                if (m_flipY != copyFrom.m_flipY ) 
                {
                    m_flipY = copyFrom.m_flipY;
                    if (_sendEvents) { Throw_OnChange("flipY"); }
                }

                if (m_animationFPS != copyFrom.m_animationFPS ) 
                {
                    m_animationFPS = copyFrom.m_animationFPS;
                    if (_sendEvents) { Throw_OnChange("animationFPS"); }
                }
                if (m_userdefined_animFPS != copyFrom.m_userdefined_animFPS ) 
                {
                    m_userdefined_animFPS = copyFrom.m_userdefined_animFPS;
                    if (_sendEvents) { Throw_OnChange("userdefined_animFPS"); }
                }
                
            }
        }
        //------------------------------
        public override void CopyParent(bool _sendEvents = true)
        {
            // Runs only when a parent view exists and inheritance is on. The parent's effective
            // values, which may themselves be inherited, are written straight into the backing
            // fields, so the stored fields match what the getters currently return.
            base.CopyParent(_sendEvents);

            if (parentItem != null && inheritItemSettings)
            {
                if (m_particleSystemId != parentItem.particleSystemId) 
                {
                    m_particleSystemId = parentItem.particleSystemId;
                    if (_sendEvents) { Throw_OnChange("particleSystemId"); }
                }
                if (m_timeOffset != parentItem.timeOffset) 
                {
                    m_timeOffset = parentItem.timeOffset;
                    if (_sendEvents) { Throw_OnChange("timeOffset"); }
                }
                if (m_automaticUpdate != parentItem.automaticUpdate) 
                {
                    m_automaticUpdate = parentItem.automaticUpdate;
                    if (_sendEvents) { Throw_OnChange("automaticUpdate"); }
                }
                if (m_automaticDraw != parentItem.automaticDraw) 
                {
                    m_automaticDraw = parentItem.automaticDraw;
                    if (_sendEvents) { Throw_OnChange("automaticDraw"); }
                }
                if (m_colour != parentItem.colour) 
                {
                    m_colour = parentItem.colour;
                    if (_sendEvents) { Throw_OnChange("colour"); }
                }
                if (m_rotation != parentItem.rotation) 
                {
                    m_rotation = parentItem.rotation;
                    if (_sendEvents) { Throw_OnChange("rotation"); }
                }
                // As in Copy, scale and flip fields are taken separately from the parent, without
                // the setter link.
                if (m_scaleX != parentItem.scaleX) 
                {
                    m_scaleX = parentItem.scaleX;
                    if (_sendEvents) { Throw_OnChange("scaleX"); }
                }
                if (m_scaleY != parentItem.scaleY) 
                {
                    m_scaleY = parentItem.scaleY;
                    if (_sendEvents) { Throw_OnChange("scaleY"); }
                }
                if (m_flipX != parentItem.flipX) 
                {
                    m_flipX = parentItem.flipX;
                    if (_sendEvents) { Throw_OnChange("flipX"); }
                }
                if (m_flipY != parentItem.flipY) 
                {
                    m_flipY = parentItem.flipY;
                    if (_sendEvents) { Throw_OnChange("flipY"); }
                }

                if (m_animationFPS != parentItem.animationFPS) 
                {
                    m_animationFPS = parentItem.animationFPS;
                    if (_sendEvents) { Throw_OnChange("animationFPS"); }
                }
                if (m_userdefined_animFPS != parentItem.userdefined_animFPS) 
                {
                    m_userdefined_animFPS = parentItem.userdefined_animFPS;
                    if (_sendEvents) { Throw_OnChange("userdefined_animFPS"); }
                }
            }
        }

        //------------------------------
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // Same direct field overwrite as Copy, but each changed property is appended to
            // _changeList as a ModelPropertyChange instead of raising an event, leaving
            // notification to the caller. A null or mismatched model adds nothing beyond what the
            // base records.
            base.OverwriteWithModel(_copyModel, _changeList);

            GMRParticleSystem_Model copyFrom = _copyModel as GMRParticleSystem_Model;
            if (copyFrom != null)
            {
                if (m_particleSystemId != copyFrom.m_particleSystemId ) 
                {
                    m_particleSystemId = copyFrom.m_particleSystemId;
                    _changeList.Add(new ModelPropertyChange(this, "particleSystemId"));
                }
                if (m_timeOffset != copyFrom.m_timeOffset ) 
                {
                    m_timeOffset = copyFrom.m_timeOffset;
                    _changeList.Add(new ModelPropertyChange(this, "timeOffset"));
                }
                if (m_automaticUpdate != copyFrom.m_automaticUpdate ) 
                {
                    m_automaticUpdate = copyFrom.m_automaticUpdate;
                    _changeList.Add(new ModelPropertyChange(this, "automaticUpdate"));
                }
                if (m_automaticDraw != copyFrom.m_automaticDraw ) 
                {
                    m_automaticDraw = copyFrom.m_automaticDraw;
                    _changeList.Add(new ModelPropertyChange(this, "automaticDraw"));
                }
                if (m_colour != copyFrom.m_colour ) 
                {
                    m_colour = copyFrom.m_colour;
                    _changeList.Add(new ModelPropertyChange(this, "colour"));
                }
                if (m_rotation != copyFrom.m_rotation ) 
                {
                    m_rotation = copyFrom.m_rotation;
                    _changeList.Add(new ModelPropertyChange(this, "rotation"));
                }
                if (m_scaleX != copyFrom.m_scaleX ) 
                {
                    m_scaleX = copyFrom.m_scaleX;
                    _changeList.Add(new ModelPropertyChange(this, "scaleX"));
                }
                if (m_scaleY != copyFrom.m_scaleY ) 
                {
                    m_scaleY = copyFrom.m_scaleY;
                    _changeList.Add(new ModelPropertyChange(this, "scaleY"));
                }
                if (m_flipX != copyFrom.m_flipX ) 
                {
                    m_flipX = copyFrom.m_flipX;
                    _changeList.Add(new ModelPropertyChange(this, "flipX"));
                }
                if (m_flipY != copyFrom.m_flipY ) 
                {
                    m_flipY = copyFrom.m_flipY;
                    _changeList.Add(new ModelPropertyChange(this, "flipY"));
                }

                // Speed and its user-defined flag are overwritten separately, so the extra
                // animationFPS event the setter would raise does not occur here.
                if(m_animationFPS != copyFrom.m_animationFPS)
                {
                    m_animationFPS = copyFrom.m_animationFPS;
                    _changeList.Add(new ModelPropertyChange(this, "animationFPS"));
                }
                if (m_userdefined_animFPS != copyFrom.m_userdefined_animFPS)
                {
                    m_userdefined_animFPS = copyFrom.m_userdefined_animFPS;
                    _changeList.Add(new ModelPropertyChange(this, "userdefined_animFPS"));
                }
                
            }
        }
		
        //------------------------------
        public override List<ModelBase> AllSubMVCModels()
        {
            // No particle-specific sub-models exist, so the base list is returned unchanged.
            List<ModelBase> result = base.AllSubMVCModels();
            
            return result;
        }

        //------------------------------
        protected override void CreateController()
        {
            // Called lazily from the controller getter; CreateAccess builds the instance from the
            // given type.
            m_controller = CreateAccess(typeof(GMRParticleSystem_Controller));
        }
        //------------------------------
        protected override void CreateView()
        {
            // Called lazily from the view getter.
            m_view = CreateAccess(typeof(GMRParticleSystem_View));
        }

        //------------------------------
        internal override void DeleteMVCObjectReferences()
        {
            // No particle-specific references to release; this and the next two hooks only forward
            // to the base.
            base.DeleteMVCObjectReferences();
        }
        //------------------------------
        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
        }
        //-----------------------------
        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
        }

        //------------------------------
        internal override void PushConfig_Collections(string _configName)
        {
            // Only base collections are pushed for the named config; this class adds none, and
            // PopConfig_Collections mirrors it.
            base.PushConfig_Collections(_configName);
        }
        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        //------------------------------
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        //------------------------------
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }

        //------------------------------
        /// <summary>
        /// Implicit Cloning method that returns a new copy instance.
        /// </summary>
        public GMRParticleSystem_Model Clone()
        {
            // base.Clone builds the copy; the cast throws InvalidCastException if that copy is not
            // a GMRParticleSystem_Model.
            return (GMRParticleSystem_Model) base.Clone();
        }

        /// <summary>
        /// Public entry for view change notifications. Example: with userdefined_animFPS false and
        /// _property playbackSpeed, the model is marked Dirty and raises animationFPS, then the
        /// forwarded particleSystemView.playbackSpeed. With a user-defined speed, only the
        /// forwarded event is raised.
        /// </summary>
        public void ParticleSystemViewChanged(object _sender, string _property)
        {
            // Update control panel with new animationFPS from resource.
            if (!userdefined_animFPS && _property == "playbackSpeed")
            {
                // Dirty and the animationFPS event are applied even on a deleted model; only the
                // forwarded event checks m_deleted.
                Dirty = true;
                Throw_OnChange("animationFPS");
            }

            particleSystemViewChanged(_sender, _property);
        }

        /// <summary>
        /// Copies placement and drawing settings from another particle-system controller through
        /// the public setters, so locks, deleted state, change events and the inheritance
        /// switch-off all apply. A null or other controller type changes nothing.
        /// </summary>
        public void CopyGraphicSettings(GMRItem_Controller _copyItem)
        {
            GMRParticleSystem_Controller copyFrom = _copyItem as GMRParticleSystem_Controller;
            if (copyFrom != null)
            {
                x = copyFrom.x;
                y = copyFrom.y;
                automaticUpdate = copyFrom.automaticUpdate;
                automaticDraw = copyFrom.automaticDraw;
                // Setting the scales also sets flipX and flipY from their signs, so flips need no
                // separate copy; particleSystemId is not copied.
                scaleX = copyFrom.scaleX;
                scaleY = copyFrom.scaleY;
                rotation = copyFrom.rotation;
                timeOffset = copyFrom.timeOffset;
                animationFPS = copyFrom.animationFPS;
                // Set after animationFPS; if this turns the flag off, the setter raises one more
                // animationFPS event.
                userdefined_animFPS = copyFrom.userdefined_animFPS;
                // A new Colour is built from the source's colour instead of assigning that value.
                colour = new Colour(copyFrom.colour);
            }
        }
    } // GMRParticleSystem_Model

} // SolbeTec.MVCFormat
