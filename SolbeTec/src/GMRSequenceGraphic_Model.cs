/*
 * Holds the settings of a sequence placed as a graphic in a room: which sequence, head position,
 * colour, rotation, scale, flip and animation rate. Each setting is a property that raises
 * OnChange with its own name. While inheritItemSettings is on and a parent item exists, each
 * settings getter returns the parent's value. Otherwise it reads its own config-aware backing
 * value, and a setter ignores writes while locked or deleted, switches inheritance off on a real
 * change, stores the value and announces it. The sequence is tracked both by id, which is
 * serialized, and by view, which is not. Finalise resolves the view from the id, a handler
 * installed by LinkProperties keeps the two in step, and subscriptions to the view turn
 * playback-speed changes into animationFPS changes and turn deleting the sequence into deleting
 * this item. Copy, CopyParent and OverwriteWithModel write backing fields directly, and the
 * controller and view objects are created lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;
using System.Runtime.Serialization.Json;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Resources;
using ChangedEventCallback = SolbeTec.MVC.ChangedEventCallback;
using DeleteEventCallback = SolbeTec.MVC.DeleteEventCallback;
#pragma warning disable 1570,1584,1591,1573,0219
// ====================================================================================================================
namespace
// ====================================================================================================================

SolbeTec.MVCFormat
{
    #region GMRSequenceGraphic_Model
    // ====================================================================================================================
    // ====================================================================================================================
    // ====================================================================================================================
    // ====================================================================================================================


    /// <summary>
    /// Defines the model for a sequence that is added to the room
    /// </summary>
    [DataContract]
    public class GMRSequenceGraphic_Model : GMRItem_Model
    {
#region General

        /// <summary>
        /// Version stamped into m_mvcversion by the two non-clone constructors; it is parsed anew
        /// on each read.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get { return MVCVersion.Parse("1.0"); }
        }

        /// <summary>
        /// Built on first read through CreateController; the `as` cast yields null rather than
        /// throwing if m_controller holds an object of another type.
        /// </summary>
        public GMRSequenceGraphic_Controller controller
        {
            get
            {
                if (m_controller == null)
                {
                    CreateController();
                }
                return m_controller as GMRSequenceGraphic_Controller;
            }
        }

        /// <summary>
        /// Built on first read through CreateView, with the same null-on-wrong-type behaviour as
        /// controller.
        /// </summary>
        public GMRSequenceGraphic_View view
        {
            get
            {
                if (m_view == null)
                {
                    CreateView();
                }
                return m_view as GMRSequenceGraphic_View;
            }
        }

#endregion

        /// <summary>
        /// parent is this same object seen through its base type, so parent.parentItem reaches the
        /// base class's parentItem member, which the property below hides.
        /// </summary>
        public Type parentType { get { return typeof(GMRItem_Model); } }
        public GMRItem_Model parent { get { return this; } }

        /// <summary>
        /// Typed parent: null when there is no parent or the parent is not a sequence graphic view,
        /// and in both cases the inheriting getters fall back to this item's own values. The setter
        /// ignores writes while locked or deleted and skips an unchanged value.
        /// </summary>
        public GMRSequenceGraphic_View parentItem
        {
            get
            {
                return parent.parentItem as GMRSequenceGraphic_View;
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, parentItem))
                    {
                        parent.parentItem = value;
                    }
                }
            }
        }

        /// <summary>
        /// Live view of the referenced sequence; it carries no DataMember attribute, so after
        /// loading it is rebuilt from sequenceId in Finalise.
        /// </summary>
        private GMSequence_View m_sequenceView = null;
        public GMSequence_View sequenceView
        {
            get
            {
                // Getter rule shared by every setting below: inheritance on plus a parent present
                // returns the parent's effective value and ignores this item's field; otherwise
                // GetConfigProperty is given the property name and the local field.
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.sequenceView;
                }
                else
                {
                    return (GMSequence_View)GetConfigProperty("sequenceView", m_sequenceView);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    // Compared with the effective value, so writing what the parent already
                    // supplies is a no-op and leaves inheritance on.
                    if (!ComparePropertyValue(value, sequenceView))
                    {
                        // A real change detaches the item from its parent for every setting, not
                        // just this one, because all getters check the same flag.
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }

                        // The handlers move with the reference, so the replaced view's change and
                        // delete events no longer reach this item.
                        if (m_sequenceView != null)
                        {
                            m_sequenceView.OnChange -= new ChangedEventCallback(this.SequenceViewChanged);
                            m_sequenceView.OnDelete -= new DeleteEventCallback(this.sequenceViewDeleted);
                        }

                        // Written to the field directly, not through SetConfigProperty as the
                        // other settings are.
                        m_sequenceView = value;

                        if (m_sequenceView != null)
                        {
                            m_sequenceView.OnChange += new ChangedEventCallback(this.SequenceViewChanged);
                            m_sequenceView.OnDelete += new DeleteEventCallback(this.sequenceViewDeleted);
                        }

                        // When the rate is not user-defined, the animationFPS getter reads the
                        // sequence's playbackSpeed, so swapping the sequence also changes
                        // animationFPS and that change is announced too.
                        Dirty = true;
                        Throw_OnChange("sequenceView");
                        if (!userdefined_animFPS)
                        {
                            Throw_OnChange("animationFPS");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Re-raises a sequence view change under a nested name: a playbackSpeed change on the view
        /// becomes "sequenceView.playbackSpeed" here. Nothing is raised once this item is deleted.
        /// </summary>
        private void sequenceViewChanged(Object _sender, string _property)
        {
            if (!m_deleted)
            {
                Throw_OnChange("sequenceView." + _property);
            }
        }

        /// <summary>
        /// Deleting the referenced sequence deletes this room item through DeleteItem.
        /// </summary>
        private void sequenceViewDeleted(Object _sender)
        {
            DeleteItem();
        }

#region Serialization
        /// <summary>
        /// Serialized identity of the referenced sequence. LinkProperties writes Guid.Empty here
        /// when sequenceView is cleared.
        /// </summary>
        private Guid m_sequenceId = Guid.Empty;
        [DataMember]
        public Guid sequenceId
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.sequenceId;
                }
                else
                {
                    return (Guid)GetConfigProperty("sequenceId", m_sequenceId);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, sequenceId))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }

                        // The OnChange raised after this store is what the LinkProperties handler
                        // reacts to, looking up the matching sequence view.
                        SetConfigProperty("sequenceId", value, ref m_sequenceId);
                        Throw_OnChange("sequenceId");
                    }
                }
            }
        }

        private int m_headPosition = 0;
        [DataMember]
        public int headPosition
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.headPosition;
                }
                else
                {
                    return (int)GetConfigProperty("headPosition", m_headPosition);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, headPosition))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }

                        SetConfigProperty("headPosition", value, ref m_headPosition);

                        Throw_OnChange("headPosition");
                    }
                }
            }
        }

        /// <summary>
        /// The default colour comes from a hex string with every channel at maximum.
        /// </summary>
        private Colour m_colour = new Colour("#ffffffff");
        [DataMember]
        public Colour colour
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.colour;
                }
                else
                {
                    return (Colour)GetConfigProperty("colour", m_colour);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, colour))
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
        }

        private float m_rotation = 0f;
        [DataMember]
        public float rotation
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.rotation;
                }
                else
                {
                    return (float)GetConfigProperty("rotation", m_rotation);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, rotation))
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
        }

        /// <summary>
        /// The sign of scaleX carries horizontal mirroring, and the setter keeps flipX equal to
        /// "scaleX is negative".
        /// </summary>
        private float m_scaleX = 1.0f;
        [DataMember]
        public float scaleX
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.scaleX;
                }
                else
                {
                    return (float)GetConfigProperty("scaleX", m_scaleX);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, scaleX))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }

                        SetConfigProperty("scaleX", value, ref m_scaleX);
                        Throw_OnChange("scaleX");

                        // Example: scaleX = -2 stores -2, then sets flipX = true. The flipX setter
                        // finds the wanted sign -1 already equal to Math.Sign(-2), so it stops
                        // without touching scaleX again. A NaN value makes Math.Sign throw after
                        // the value has been stored and announced, and 0 gives sign 0, so flipX
                        // becomes false.
                        flipX = (Math.Sign(value) < 0);
                    }
                }
            }
        }

        private float m_scaleY = 1.0f;
        [DataMember]
        public float scaleY
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.scaleY;
                }
                else
                {
                    return (float)GetConfigProperty("scaleY", m_scaleY);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, scaleY))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }

                        SetConfigProperty("scaleY", value, ref m_scaleY);
                        Throw_OnChange("scaleY");

                        // Same coupling as scaleX: scaleY = -0.5 sets flipY true, whose setter
                        // sees the sign already negative and does nothing further.
                        flipY = (Math.Sign(value) < 0);
                    }
                }
            }
        }

        /// <summary>
        /// Not serialized. The flipX setter and the scaleX setter keep this value matching the sign
        /// of scaleX.
        /// </summary>
        private bool m_flipX = false;
        public bool flipX
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.flipX;
                }
                else
                {
                    return (bool)GetConfigProperty("flipX", m_flipX);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, flipX))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }
                        SetConfigProperty("flipX", value, ref m_flipX);
                        Throw_OnChange("flipX");

                        // Example: with scaleX = 2, setting flipX = true wants sign -1 but finds
                        // 1, so scaleX becomes -2. That setter then assigns flipX = true, which
                        // equals the current value, so the exchange ends after one round.
                        bool _neg = (value == true);
                        if ((_neg ? -1 : 1) != Math.Sign(scaleX))
                        {
                            scaleX = -scaleX;
                        }
                    }
                }
            }
        }

        private bool m_flipY = false;
        public bool flipY
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.flipY;
                }
                else
                {
                    return (bool)GetConfigProperty("flipY", m_flipY);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, flipY))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }
                        SetConfigProperty("flipY", value, ref m_flipY);
                        Throw_OnChange("flipY");
                        
                        // Mirror of flipX for the vertical axis, negating scaleY when its sign
                        // disagrees with the new flag.
                        bool _neg = (value == true);
                        if ((_neg ? -1 : 1) != Math.Sign(scaleY))
                        {
                            scaleY = -scaleY;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stored rate, 30 by default. The getter reports it only when the rate is user-defined or
        /// no sequence view is attached.
        /// </summary>
        private float m_animationFPS = 30f;
        [DataMember]
        public float animationFPS
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.animationFPS;
                }
                // Not user-defined and a sequence is attached: the rate follows the sequence, so a
                // playbackSpeed of 60 reports 60 whatever m_animationFPS holds.
                if ((!userdefined_animFPS) && (sequenceView != null))
                {
                    return (float)sequenceView.playbackSpeed;
                }
                else
                {
                    return (float)GetConfigProperty("animationFPS", m_animationFPS);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    // Compared with the effective rate, which may be the sequence's speed. A write
                    // made while the flag is off is stored, but the getter keeps reporting
                    // playbackSpeed as long as a sequence view is attached.
                    if (!ComparePropertyValue(value, animationFPS))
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
        }
        /// <summary>
        /// Chooses between a rate taken from the sequence (false) and the stored animationFPS
        /// (true).
        /// </summary>
        private bool m_userdefined_animFPS = false;
        [DataMember]
        public bool userdefined_animFPS
        {
            get
            {
                if ((inheritItemSettings) && (parentItem != null))
                {
                    return parentItem.userdefined_animFPS;
                }
                else
                {
                    return (bool)GetConfigProperty("userdefined_animFPS", m_userdefined_animFPS);
                }
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    if (!ComparePropertyValue(value, userdefined_animFPS))
                    {
                        if (inheritItemSettings)
                        {
                            inheritItemSettings = false;
                        }
                        SetConfigProperty("userdefined_animFPS", value, ref m_userdefined_animFPS);
                        Throw_OnChange("userdefined_animFPS");
                        // Turning the flag on with a sequence attached seeds the stored rate from
                        // playbackSpeed, so the reported rate does not jump. With playbackSpeed 60
                        // and 30 stored, the getter now reads 30, which differs from 60, so 60 is
                        // stored.
                        if ((userdefined_animFPS == true) && (sequenceView != null))
                        {
                            animationFPS = (float)sequenceView.playbackSpeed;
                        }
                        else if (!userdefined_animFPS)
                        {
                            // Turning the flag off hands the rate back to the sequence, so
                            // listeners are told to re-read animationFPS.
                            Throw_OnChange("animationFPS");
                        }
                    }
                }
            }
        }

#endregion
        /// <summary>
        /// New item in a room: sets the model name, stamps the current MVC version and installs the
        /// sequenceId/sequenceView sync handler.
        /// </summary>
        public GMRSequenceGraphic_Model(GMRoom_View _ownerRoom)
            : base(_ownerRoom)
        {
            m_modelName = "GMRSequenceGraphic";
            m_mvcversion = LatestMVCVersion;

            LinkProperties();
        }

        /// <summary>
        /// Same as the room constructor, for an item with a known id and model manager.
        /// </summary>
        public GMRSequenceGraphic_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom)
            : base(_id, _pModelManager, _ownerRoom)
        {
            m_modelName = "GMRSequenceGraphic";
            m_mvcversion = LatestMVCVersion;

            LinkProperties();
        }

        /// <summary>
        /// Clone path: only the model name is set here. This constructor neither stamps
        /// LatestMVCVersion nor calls LinkProperties.
        /// </summary>
        public GMRSequenceGraphic_Model(Guid _id, ModelManager _pModelManager, GMRSequenceGraphic_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMRSequenceGraphic";
        }

        /// <summary>
        /// Copies this type's fields from another model after the base copy. If _copyModel is not a
        /// sequence graphic model, only the base part is copied.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            GMRSequenceGraphic_Model _gmrSequenceGraphic_Model = _copyModel as GMRSequenceGraphic_Model;
            if (_gmrSequenceGraphic_Model != null)
            {
                // Fields are assigned directly, bypassing the setters' lock, inheritance and
                // scale/flip rules. m_sequenceView is not copied; a raised sequenceId event lets
                // the LinkProperties handler, if attached and not inheriting, resolve the view
                // from the new id.
                if (m_sequenceId != _gmrSequenceGraphic_Model.m_sequenceId) 
                { 
                    m_sequenceId = _gmrSequenceGraphic_Model.m_sequenceId; 
                    if (_sendEvents) 
                        Throw_OnChange("sequenceId"); 
                }
                if (m_headPosition != _gmrSequenceGraphic_Model.m_headPosition) 
                { 
                    m_headPosition = _gmrSequenceGraphic_Model.m_headPosition; 
                    if (_sendEvents) 
                        Throw_OnChange("headPosition"); 
                }
                if (m_colour != _gmrSequenceGraphic_Model.m_colour) 
                { 
                    m_colour = _gmrSequenceGraphic_Model.m_colour; 
                    if (_sendEvents) 
                        Throw_OnChange("colour"); 
                }
                if (m_rotation != _gmrSequenceGraphic_Model.m_rotation) 
                { 
                    m_rotation = _gmrSequenceGraphic_Model.m_rotation; 
                    if (_sendEvents) 
                        Throw_OnChange("rotation"); 
                }
                if (m_scaleX != _gmrSequenceGraphic_Model.m_scaleX) 
                { 
                    m_scaleX = _gmrSequenceGraphic_Model.m_scaleX; 
                    if (_sendEvents) 
                        Throw_OnChange("scaleX"); 
                }
                if (m_scaleY != _gmrSequenceGraphic_Model.m_scaleY) 
                { 
                    m_scaleY = _gmrSequenceGraphic_Model.m_scaleY; 
                    if (_sendEvents) 
                        Throw_OnChange("scaleY"); 
                }
                if (m_flipX != _gmrSequenceGraphic_Model.m_flipX) 
                { 
                    m_flipX = _gmrSequenceGraphic_Model.m_flipX; 
                    if (_sendEvents) 
                        Throw_OnChange("flipX"); 
                }
                if (m_flipY != _gmrSequenceGraphic_Model.m_flipY) 
                { 
                    m_flipY = _gmrSequenceGraphic_Model.m_flipY; 
                    if (_sendEvents) 
                        Throw_OnChange("flipY"); 
                }
                if (m_animationFPS != _gmrSequenceGraphic_Model.m_animationFPS) 
                { 
                    m_animationFPS = _gmrSequenceGraphic_Model.m_animationFPS; 
                    if (_sendEvents) 
                        Throw_OnChange("animationFPS"); 
                }
                if (m_userdefined_animFPS != _gmrSequenceGraphic_Model.m_userdefined_animFPS) 
                { 
                    m_userdefined_animFPS = _gmrSequenceGraphic_Model.m_userdefined_animFPS; 
                    if (_sendEvents) 
                        Throw_OnChange("userdefined_animFPS"); 
                }
            }
        }

        /// <summary>
        /// Pulls the parent's effective values into this item's own fields while inheriting, so the
        /// local fields match what the getters already report.
        /// </summary>
        public override void CopyParent(bool _sendEvents = true)
        {
            base.CopyParent(_sendEvents);

            if ((parentItem != null) && (inheritItemSettings))
            {
                // Fields are written directly, bypassing the setters, so m_sequenceView is taken
                // over without the setter's change and delete subscriptions.
                if (m_sequenceView != parentItem.sequenceView) { m_sequenceView = parentItem.sequenceView; if (_sendEvents) Throw_OnChange("sequenceView"); }
                if (m_sequenceId != parentItem.sequenceId) { m_sequenceId = parentItem.sequenceId; if (_sendEvents) Throw_OnChange("sequenceId"); }
                if (m_headPosition != parentItem.headPosition) { m_headPosition = parentItem.headPosition; if (_sendEvents) Throw_OnChange("headPosition"); }
                if (m_colour != parentItem.colour) { m_colour = parentItem.colour; if (_sendEvents) Throw_OnChange("colour"); }
                if (m_rotation != parentItem.rotation) { m_rotation = parentItem.rotation; if (_sendEvents) Throw_OnChange("rotation"); }
                if (m_scaleX != parentItem.scaleX) { m_scaleX = parentItem.scaleX; if (_sendEvents) Throw_OnChange("scaleX"); }
                if (m_scaleY != parentItem.scaleY) { m_scaleY = parentItem.scaleY; if (_sendEvents) Throw_OnChange("scaleY"); }
                if (m_flipX != parentItem.flipX) { m_flipX = parentItem.flipX; if (_sendEvents) Throw_OnChange("flipX"); }
                if (m_flipY != parentItem.flipY) { m_flipY = parentItem.flipY; if (_sendEvents) Throw_OnChange("flipY"); }
                // Reads the parent's effective rate, which can be the parent sequence's
                // playbackSpeed rather than its stored value.
                if (m_animationFPS != parentItem.animationFPS) { m_animationFPS = parentItem.animationFPS; if (_sendEvents) Throw_OnChange("animationFPS"); }
                if (m_userdefined_animFPS != parentItem.userdefined_animFPS) { m_userdefined_animFPS = parentItem.userdefined_animFPS; if (_sendEvents) Throw_OnChange("userdefined_animFPS"); }
			} 
        }

        /// <summary>
        /// Overwrites this type's fields from another model and records what changed instead of
        /// raising events.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMRSequenceGraphic_Model _gmrSequenceGraphic_Model = _copyModel as GMRSequenceGraphic_Model;
            if (_gmrSequenceGraphic_Model != null)
            {
                // Same field-by-field rule as Copy, but each difference adds a ModelPropertyChange
                // entry to _changeList. m_sequenceView is left as it is.
                if (m_sequenceId != _gmrSequenceGraphic_Model.m_sequenceId) 
                { 
                    m_sequenceId = _gmrSequenceGraphic_Model.m_sequenceId; 
					_changeList.Add(new ModelPropertyChange( this, "sequenceId" )); 
                }
                if (m_headPosition != _gmrSequenceGraphic_Model.m_headPosition) 
                { 
                    m_headPosition = _gmrSequenceGraphic_Model.m_headPosition; 
					_changeList.Add(new ModelPropertyChange( this, "headPosition" )); 
                }
                if (m_colour != _gmrSequenceGraphic_Model.m_colour) 
                { 
                    m_colour = _gmrSequenceGraphic_Model.m_colour; 
					_changeList.Add(new ModelPropertyChange( this, "colour" )); 
                }
                if (m_rotation != _gmrSequenceGraphic_Model.m_rotation) 
                { 
                    m_rotation = _gmrSequenceGraphic_Model.m_rotation; 
					_changeList.Add(new ModelPropertyChange( this, "rotation" )); 
                }
                if (m_scaleX != _gmrSequenceGraphic_Model.m_scaleX) 
                { 
                    m_scaleX = _gmrSequenceGraphic_Model.m_scaleX; 
					_changeList.Add(new ModelPropertyChange( this, "scaleX" )); 
                }
                if (m_scaleY != _gmrSequenceGraphic_Model.m_scaleY) 
                { 
                    m_scaleY = _gmrSequenceGraphic_Model.m_scaleY; 
					_changeList.Add(new ModelPropertyChange( this, "scaleY" )); 
                }
                if (m_flipX != _gmrSequenceGraphic_Model.m_flipX) 
                { 
                    m_flipX = _gmrSequenceGraphic_Model.m_flipX; 
					_changeList.Add(new ModelPropertyChange( this, "flipX" )); 
                }
                if (m_flipY != _gmrSequenceGraphic_Model.m_flipY) 
                { 
                    m_flipY = _gmrSequenceGraphic_Model.m_flipY; 
					_changeList.Add(new ModelPropertyChange( this, "flipY" )); 
                }
                if (m_animationFPS != _gmrSequenceGraphic_Model.m_animationFPS) 
                { 
                    m_animationFPS = _gmrSequenceGraphic_Model.m_animationFPS; 
					_changeList.Add(new ModelPropertyChange( this, "animationFPS" )); 
                }
                if (m_userdefined_animFPS != _gmrSequenceGraphic_Model.m_userdefined_animFPS) 
                { 
                    m_userdefined_animFPS = _gmrSequenceGraphic_Model.m_userdefined_animFPS; 
					_changeList.Add(new ModelPropertyChange( this, "userdefined_animFPS" )); 
                }
            }
        }

        /// <summary>
        /// No sub-models of its own; the base list is returned unchanged.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> _subModels = base.AllSubMVCModels();
            return _subModels;
        }

        /// <summary>
        /// Called by the controller getter the first time it finds m_controller null.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMRSequenceGraphic_Controller));
        }

        /// <summary>
        /// Called by the view getter the first time it finds m_view null.
        /// </summary>
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMRSequenceGraphic_View));
        }

        /// <summary>
        /// These lifecycle and config-stack overrides only defer to the base class, since this
        /// model holds no extra references or collections to handle.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
        }

        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
        }

        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
        }

        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Empty override: the call does nothing here and the base version is not invoked.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, Object[] _params)
        {
        }

        /// <summary>
        /// Empty override: no deltas are added to _configDeltas and the base version is not
        /// invoked.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }

        /// <summary>
        /// Finishes setup once the serialized fields are in place, rebuilding the unserialized
        /// sequence view before the base class finalises.
        /// </summary>
        public override void Finalise()
        {
            // Looks up the view by the effective, possibly inherited, sequenceId through the
            // resource manager. A null result leaves the item without a view and without
            // subscriptions.
            m_sequenceView = ResourceManager.RetrieveResourceView<GMSequence_View>(sequenceId);
            if (m_sequenceView != null)
            {
                m_sequenceView.OnChange += new ChangedEventCallback(this.SequenceViewChanged);
                m_sequenceView.OnDelete += new DeleteEventCallback(this.sequenceViewDeleted);
            }

            // The sync handler is installed here only when m_loaded is false, and base.Finalise
            // runs last, after the view is attached.
            if (!m_loaded)
            {
                LinkProperties();
            }

            base.Finalise();
        }

        /// <summary>
        /// Adds an OnChange handler that keeps sequenceId and sequenceView pointing at the same
        /// sequence while the item is not inheriting. Only the exact names "sequenceId" and
        /// "sequenceView" trigger it, so nested names such as "sequenceView.playbackSpeed" pass
        /// through untouched.
        /// </summary>
        private void LinkProperties()
        {
            this.OnChange += (_sender, _property) =>
            {
                if (!inheritItemSettings)
                {
                    // Id changed: the sequence model is found through the model manager, and an
                    // unknown id gives a null view. The view is written only if it differs, which
                    // stops the two branches from calling each other endlessly.
                    if ("sequenceId" == _property)
                    {
                        GMSequence_Model _sequence = IDE.ms_ModelManager.FindObject<GMSequence_Model>(this.sequenceId);
                        GMSequence_View _sequenceView = (_sequence == null) ? null : _sequence.view;
                        if (_sequenceView != sequenceView)
                        {
                            sequenceView = _sequenceView;
                        }
                    }
                    else if ("sequenceView" == _property)
                    {
                        // View changed: a null view maps to Guid.Empty. Example: setting
                        // sequenceView to a view whose id is G sets sequenceId to G. The resulting
                        // "sequenceId" event finds that same view already set and ends.
                        Guid _sequenceId = (sequenceView != null) ? sequenceView.id : Guid.Empty;
                        if (_sequenceId != this.sequenceId)
                        {
                            this.sequenceId = _sequenceId;
                        }
                    }
                }
            };
        }


        /// <summary>
        /// Hides the base Clone only to return the concrete type; the base result is cast.
        /// </summary>
        public new GMRSequenceGraphic_Model Clone()
        {
            return (GMRSequenceGraphic_Model)base.Clone();
        }

        /// <summary>
        /// Handler attached to the sequence view's OnChange. When the rate follows the sequence, a
        /// playbackSpeed change marks the model dirty and announces animationFPS first. Every
        /// change is then forwarded as a nested "sequenceView." name.
        /// </summary>
        public new void SequenceViewChanged(Object _sender, string _property)
        {
            if (!userdefined_animFPS && _property == "playbackSpeed")
            {
                Dirty = true;
                Throw_OnChange("animationFPS");
            }
            sequenceViewChanged(_sender, _property);
        }

        /// <summary>
        /// Takes another sequence graphic's settings through the public setters, so lock, deleted
        /// and inheritance rules apply, and any real change switches inheritance off. Items of
        /// other controller types are ignored.
        /// </summary>
        public void CopyGraphicSettings(GMRItem_Controller _copyItem)
        {
            GMRSequenceGraphic_Controller sequenceGraphicRoomItem = _copyItem as GMRSequenceGraphic_Controller;
            if (sequenceGraphicRoomItem != null)
            {
                // Set first, so the LinkProperties handler, where attached, can update sequenceId
                // to match.
                sequenceView = sequenceGraphicRoomItem.sequenceView;
                x = sequenceGraphicRoomItem.x;
                y = sequenceGraphicRoomItem.y;
                // The flip flags are not copied separately; these scale setters derive them from
                // the sign of each value.
                scaleX = sequenceGraphicRoomItem.scaleX;
                scaleY = sequenceGraphicRoomItem.scaleY;
                rotation = sequenceGraphicRoomItem.rotation;
                headPosition = sequenceGraphicRoomItem.headPosition;
                animationFPS = sequenceGraphicRoomItem.animationFPS;
                userdefined_animFPS = sequenceGraphicRoomItem.userdefined_animFPS;
                // Builds a new Colour from the source's colour rather than assigning the source's
                // colour object itself.
                colour = new Colour(sequenceGraphicRoomItem.colour);
            }
        }
    }
#endregion

}
