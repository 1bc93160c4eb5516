/*
 * Holds a graphic item owned by a room view: a sprite reference plus spriteId, w, h, u0, v0, u1,
 * v1 and a colour. Each property either returns a parent graphic view's value while inheriting or
 * holds its own, and each setter is ignored while the model is locked or deleted. spriteId and
 * sprView are kept in step by an OnChange handler that LinkProperties attaches, and Finalise
 * rebuilds the sprite view from the stored id and subscribes to its change and delete events.
 * Copy, CopyParent and OverwriteWithModel write the backing fields directly and report each
 * changed field either as an event or in a change list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMRGraphic_Model : GMRItem_Model
    {
        #region Statics
        /// <summary>
        /// Version stamped into m_mvcversion by the first two constructors.
        /// </summary>
        internal new static MVCVersion LatestMVCVersion{get { return MVCVersion.Parse("1.0"); }}
        #endregion

        #region Controller + View
        /// <summary>
        /// Both controller and view are built lazily on first access by the overridden
        /// CreateController and CreateView, then cast; the cast yields null if the stored object is
        /// of another type.
        /// </summary>
        public new    GMRGraphic_Controller   controller   { get { if (m_controller == null) CreateController();  return m_controller as GMRGraphic_Controller; } }
        public new    GMRGraphic_View         view         { get { if (m_view     == null) CreateView();        return m_view as GMRGraphic_View; } }
        #pragma warning restore 108, 114
        #endregion

        #region Inheritance
        public Type               parentType    { get { return typeof(GMRItem_Model); } }
        /// <summary>
        /// Returns this typed as the base class, so parent.parentItem reaches the base class's
        /// parentItem, which the property below hides.
        /// </summary>
        public GMRItem_Model      parent        { get { return this; } }
        public GMRGraphic_View    parentItem
        {
            // A parent that is not a GMRGraphic_View reads as null, and every inheriting getter
            // then falls back to this model's own value.
            get { return parent.parentItem as GMRGraphic_View; }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, parentItem))
                        parent.parentItem = value;
            }
        }
        #endregion

		#region Member Vars
		#region Controllers
        public GMSprite_View	sprView
        {
            // While inheriting from a parent, the parent's sprite view is returned; otherwise the
            // value is what GetConfigProperty gives for the name and the local field.
            get { return (inheritItemSettings && parentItem != null) ? parentItem.sprView : (GMSprite_View)GetConfigProperty("sprView", m_sprView); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, sprView))
                    {
                        // An explicit assignment ends inheritance so the new value is the one
                        // later reads return; every setter below does the same.
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        // Handlers move from the old view to the new one, so this model only hears
                        // change and delete events from the view it currently holds.
                        if (m_sprView != null)
                        {
                            m_sprView.OnChange -= sprViewChanged;
                            m_sprView.OnDelete -= sprViewDeleted;
                        }
                        m_sprView = value;
                        if (m_sprView != null)
                        {
                            m_sprView.OnChange += sprViewChanged;
                            m_sprView.OnDelete += sprViewDeleted;
                        }
                        // This setter writes m_sprView directly instead of through
                        // SetConfigProperty, and it sets Dirty itself.
                        Dirty = true;
                        Throw_OnChange("sprView");
                    }
            }
        }
        /// <summary>
        /// Relays a change inside the sprite view under a prefixed property name; for example, a
        /// change the view reports as name is raised here as sprView.name.
        /// </summary>
        private         void    sprViewChanged(object _sender, string _property)
        {
            if (!m_deleted)
                Throw_OnChange("sprView." + _property);
        }
        /// <summary>
        /// Deleting the referenced sprite view deletes this graphic item as well.
        /// </summary>
        private         void    sprViewDeleted(object _sender)
        {
            DeleteItem();
        }
        #endregion

		#region Normal Members
        [DataMember]
        public Guid    spriteId
        {
            // Same pattern for every plain member: the parent's value while inheriting with a
            // parent, otherwise the GetConfigProperty result for the local field.
            get { return (inheritItemSettings && parentItem != null) ? parentItem.spriteId : (Guid)GetConfigProperty("spriteId", m_spriteId); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, spriteId))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        // SetConfigProperty receives the field by reference; outside Copy,
                        // CopyParent and OverwriteWithModel, it is the only path that writes these
                        // fields.
                        SetConfigProperty("spriteId", value, ref m_spriteId);
                        Throw_OnChange("spriteId");
                    }
            }
        }
        [DataMember]
        public int    w
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.w : (int)GetConfigProperty("w", m_w); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, w))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("w", value, ref m_w);
                        Throw_OnChange("w");
                    }
            }
        }
        [DataMember]
        public int    h
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.h : (int)GetConfigProperty("h", m_h); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, h))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("h", value, ref m_h);
                        Throw_OnChange("h");
                    }
            }
        }
        [DataMember]
        public int    u0
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.u0 : (int)GetConfigProperty("u0", m_u0); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, u0))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("u0", value, ref m_u0);
                        Throw_OnChange("u0");
                    }
            }
        }
        [DataMember]
        public int    v0
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.v0 : (int)GetConfigProperty("v0", m_v0); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, v0))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("v0", value, ref m_v0);
                        Throw_OnChange("v0");
                    }
            }
        }
        [DataMember]
        public int    u1
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.u1 : (int)GetConfigProperty("u1", m_u1); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, u1))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("u1", value, ref m_u1);
                        Throw_OnChange("u1");
                    }
            }
        }
        [DataMember]
        public int    v1
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.v1 : (int)GetConfigProperty("v1", m_v1); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, v1))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("v1", value, ref m_v1);
                        Throw_OnChange("v1");
                    }
            }
        }
        [DataMember]
        public Colour colour
        {
            get { return (inheritItemSettings && parentItem != null) ? parentItem.colour : (Colour)GetConfigProperty("colour", m_colour); }
            set
            {
                if (!m_locked && !m_deleted)
                    if (!ComparePropertyValue(value, colour))
                    {
                        if (inheritItemSettings)
                            inheritItemSettings = false;
                        SetConfigProperty("colour", value, ref m_colour);
                        Throw_OnChange("colour");
                    }
            }
        }

        /// <summary>
        /// Colour starts from the string #ffffffff, while the other fields start at their type
        /// defaults, Guid.Empty and 0.
        /// </summary>
        private Colour m_colour = new Colour("#ffffffff");

		#region Local Storage
        /// <summary>
        /// Not serialized itself: spriteId is the persisted link, and Finalise rebuilds this field
        /// from it; Copy and OverwriteWithModel leave it alone.
        /// </summary>
        private GMSprite_View   m_sprView;
        private Guid            m_spriteId;
        private int             m_w;
        private int             m_h;
        private int             m_u0;
        private int             m_v0;
        private int             m_u1;
        private int             m_v1;
		#endregion
		#endregion
		#endregion

		#region Construction
		/// <summary>
		/// Both fresh-model constructors stamp the latest version and attach the spriteId/sprView
		/// sync handler.
		/// </summary>
		public GMRGraphic_Model(GMRoom_View _ownerRoom) : base(_ownerRoom)
		{
			m_modelName = "GMRGraphic";
            m_mvcversion = LatestMVCVersion;
			LinkProperties();
		}
		public GMRGraphic_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMRoom_View _ownerRoom) : base(_id, _pModelManager, _ownerRoom)
		{
			m_modelName = "GMRGraphic";
            m_mvcversion = LatestMVCVersion;
			LinkProperties();
		}
        /// <summary>
        /// The clone constructor only sets the model name; it does not call LinkProperties, so the
        /// sync handler is attached later by Finalise when m_loaded is false.
        /// </summary>
        public GMRGraphic_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMRGraphic_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRGraphic";

		}
		#endregion

        #region Set
        public override void Copy(SolbeTec.MVC.ModelBase _copyModel, bool _sendEvents = true)
        {
            // The base copies the shared item state first; a source that is not a GMRGraphic_Model
            // stops there.
            base.Copy(_copyModel, _sendEvents);
            var copy = _copyModel as GMRGraphic_Model;
            if (copy != null)
            {
				// Fields are written directly, skipping the lock, deleted and inheritance checks,
				// and one change event is raised per field that actually differs; sprView is not
				// copied.
				if (m_spriteId != copy.m_spriteId)
				{
					m_spriteId = copy.m_spriteId;
					if (_sendEvents)
						Throw_OnChange("spriteId");
				}
				if (m_w != copy.m_w)
				{
					m_w = copy.m_w;
					if (_sendEvents)
						Throw_OnChange("w");
				}
				if (m_h != copy.m_h)
				{
					m_h = copy.m_h;
					if (_sendEvents)
						Throw_OnChange("h");
				}
				if (m_u0 != copy.m_u0)
				{
					m_u0 = copy.m_u0;
					if (_sendEvents)
						Throw_OnChange("u0");
				}
				if (m_v0 != copy.m_v0)
				{
					m_v0 = copy.m_v0;
					if (_sendEvents)
						Throw_OnChange("v0");
				}
				if (m_u1 != copy.m_u1)
				{
					m_u1 = copy.m_u1;
					if (_sendEvents)
						Throw_OnChange("u1");
				}
				if (m_v1 != copy.m_v1)
				{
					m_v1 = copy.m_v1;
					if (_sendEvents)
						Throw_OnChange("v1");
				}
				if (m_colour != copy.m_colour)
				{
					m_colour = copy.m_colour;
					if (_sendEvents)
						Throw_OnChange("colour");
				}
            }
        }
        public override void CopyParent(bool _sendEvents = true)
        {
            base.CopyParent(_sendEvents);
            // Only acts while inheriting from an existing parent: the parent's effective values
            // are pulled into the local fields so they match what the getters already return.
            if (parentItem != null && inheritItemSettings)
            {
				// The sprite view is swapped here, moving its OnChange and OnDelete handlers to the
				// new view.
				if (m_sprView != parentItem.sprView)
				{
					if (m_sprView != null)
					{
						m_sprView.OnChange -= sprViewChanged;
						m_sprView.OnDelete -= sprViewDeleted;
					}
					m_sprView = parentItem.sprView;
					if (m_sprView != null)
					{
						m_sprView.OnChange += sprViewChanged;
						m_sprView.OnDelete += sprViewDeleted;
					}
					if (_sendEvents)
						Throw_OnChange("sprView");
				}
				if (m_spriteId != parentItem.spriteId)
				{
					m_spriteId = parentItem.spriteId;
					if (_sendEvents)
						Throw_OnChange("spriteId");
				}
				if (m_w != parentItem.w)
				{
					m_w = parentItem.w;
					if (_sendEvents)
						Throw_OnChange("w");
				}
				if (m_h != parentItem.h)
				{
					m_h = parentItem.h;
					if (_sendEvents)
						Throw_OnChange("h");
				}
				if (m_u0 != parentItem.u0)
				{
					m_u0 = parentItem.u0;
					if (_sendEvents)
						Throw_OnChange("u0");
				}
				if (m_v0 != parentItem.v0)
				{
					m_v0 = parentItem.v0;
					if (_sendEvents)
						Throw_OnChange("v0");
				}
				if (m_u1 != parentItem.u1)
				{
					m_u1 = parentItem.u1;
					if (_sendEvents)
						Throw_OnChange("u1");
				}
				if (m_v1 != parentItem.v1)
				{
					m_v1 = parentItem.v1;
					if (_sendEvents)
						Throw_OnChange("v1");
				}
				if (m_colour != parentItem.colour)
				{
					m_colour = parentItem.colour;
					if (_sendEvents)
						Throw_OnChange("colour");
				}
            }
        }

        /// <summary>
        /// Same field comparison as Copy but with no events; each changed field is recorded in
        /// _changeList instead.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
            var copy = _copyModel as GMRGraphic_Model;
            if (copy != null)
            {
				if (m_spriteId != copy.m_spriteId)
				{
					m_spriteId = copy.m_spriteId;
					_changeList.Add(new ModelPropertyChange(this, "spriteId"));
				}
				if (m_w != copy.m_w)
				{
					m_w = copy.m_w;
					_changeList.Add(new ModelPropertyChange(this, "w"));
				}
				if (m_h != copy.m_h)
				{
					m_h = copy.m_h;
					_changeList.Add(new ModelPropertyChange(this, "h"));
				}
				if (m_u0 != copy.m_u0)
				{
					m_u0 = copy.m_u0;
					_changeList.Add(new ModelPropertyChange(this, "u0"));
				}
				if (m_v0 != copy.m_v0)
				{
					m_v0 = copy.m_v0;
					_changeList.Add(new ModelPropertyChange(this, "v0"));
				}
				if (m_u1 != copy.m_u1)
				{
					m_u1 = copy.m_u1;
					_changeList.Add(new ModelPropertyChange(this, "u1"));
				}
				if (m_v1 != copy.m_v1)
				{
					m_v1 = copy.m_v1;
					_changeList.Add(new ModelPropertyChange(this, "v1"));
				}
				if (m_colour != copy.m_colour)
				{
					m_colour = copy.m_colour;
					_changeList.Add(new ModelPropertyChange(this, "colour"));
				}
            }
        }
		#endregion

		#region GMShared
        /// <summary>
        /// Adds no sub-models beyond those of the base.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }
        /// <summary>
        /// Called from the lazy controller getter when no controller exists yet.
        /// </summary>
        protected   override        void    CreateController()
        {
            m_controller = CreateAccess(typeof (GMRGraphic_Controller));
        }
        protected   override        void    CreateView()
        {
            m_view = CreateAccess(typeof (GMRGraphic_View));
        }
		#endregion

		#region MVC Util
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
        #endregion

		#region Other
        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }
		internal override void PopConfig_Collections()
		{
            base.PopConfig_Collections();
        }
        /// <summary>
        /// Both overrides are empty, so this model adds nothing to config handling or to sub-model
        /// deltas.
        /// </summary>
        protected       override                void        MVCConfigsFunction(MethodBase _method, object[] _params)
        {
		}
		protected   override    void    AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta> > _configDeltas)
        {
        }
		#endregion

        #region Finalise
        public override void Finalise()
        {
            // Resolves the sprite view from the persisted spriteId through the resource manager
            // and subscribes to it directly, producing no Dirty flag or change event.
            m_sprView = MVC.ResourceManager.RetrieveResourceView<GMSprite_View>(spriteId);
			if (m_sprView != null)
			{
				m_sprView.OnChange += sprViewChanged;
				m_sprView.OnDelete += sprViewDeleted;
			}
            // LinkProperties runs here only when m_loaded is false, which covers models built by
            // the clone constructor.
            if (!m_loaded)
                LinkProperties();
            base.Finalise();
        }
        #endregion

        #region Other
        private     void    LinkProperties()
        {
			// Keeps spriteId and sprView in step while not inheriting. Setting spriteId finds the
			// sprite model and assigns its view to sprView, whose change event comes back here;
			// the view's id now equals spriteId, so the exchange stops after one round. If no
			// sprite model is found while a view was held, sprView becomes null, and spriteId is
			// then reset to Guid.Empty.
			OnChange += new ChangedEventCallback((_sender, _property) =>
			{
				if (!inheritItemSettings)
				{
					if ("spriteId" == _property)
					{
                        var sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(spriteId);
                        var spr_vw = sprite == null ? null : sprite.view;
						if (spr_vw != sprView)
							sprView = spr_vw;
					}
					else if ("sprView" == _property)
					{
                        var spu = sprView != null ? sprView.id : System.Guid.Empty;
						if (spu != spriteId)
							spriteId = spu;
					}
				}
			});
        }
        #endregion

        #region Cloning
        public new GMRGraphic_Model   Clone()
        {
            return (GMRGraphic_Model)base.Clone();
        }
        #endregion

        #region Serialize
        [OnSerializing]
        public void OnGraphicSerialize(StreamingContext context)
        {
            // Before serialization, spriteId is aligned with the current view's id, or Guid.Empty
            // when there is none, since spriteId is the persisted field; this goes through the
            // setter, so a locked or deleted model keeps its stored id.
            var id = sprView != null ? sprView.id : System.Guid.Empty;
            if (spriteId != id)
                spriteId = id;
        }
        #endregion

        public void CopyGraphicSettings(GMRItem_Controller _copyItem)
        {
            // Only a GMRGraphic_Controller source is used; each value goes through this model's
            // public setters with their lock and change handling, and the colour is rebuilt as a
            // new Colour from the source's.
            var item = _copyItem as GMRGraphic_Controller;
            if (item != null)
            {
                sprView = item.sprView;
                x = item.x;
                y = item.y;
                w = item.w;
                h = item.h;
                u0 = item.u0;
                v0 = item.v0;
                u1 = item.u1;
                v1 = item.v1;
                colour = new Colour(item.colour);
            }
        }
    }
}
