/*
 * Holds a room: size, persistence, view and physics flags, inheritance switches, four lists
 * (views, layers, and the instance creation order as IDs and as controllers) and three settings
 * models. Scalars use the same config-aware property pattern as the other models. The settings
 * models and the entries of views and layers are child models, and this class walks them in every
 * lifecycle step: collecting, registering, deleting, destroying, disposing, finalising, dirty
 * tracking and config deltas. Each walk visits roomSettings, viewSettings, physicsSettings, then
 * views, then layers, skipping null entries, and mostly runs the base step after the children.
 * Copy clones child models, whereas OverwriteWithModel shares them with the source.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMRoom: the values its controller (GMRoom_Controller) edits and its view
	/// (GMRoom_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMRoom_Model : GMResource_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// The lists start empty rather than null. Every walk below still null-checks them, because
		/// Copy and OverwriteWithModel set a list to null when the source's list is null.
		/// </summary>
		private List<GMRView_Model> m_views = new List<GMRView_Model>();
		private List<GMRLayer_Model> m_layers = new List<GMRLayer_Model>();
		private List<Guid> m_instanceCreationOrderIDs = new List<Guid>();
		/// <summary>
		/// Copy and OverwriteWithModel treat this list and m_instanceCreationOrderIDs alike: each
		/// gets a new list holding the same elements, which are never cloned. Neither list is part
		/// of the child-model walks.
		/// </summary>
		private List<GMRInstance_Controller> m_instanceCreationOrder = new List<GMRInstance_Controller>();
		private Guid m_sequenceId;
		private float m_volume;
		private bool m_IsDnD;
		private GMRoom_View m_parentRoom;
		private Guid m_parentId;
		private bool m_updatingLayers;
		private bool m_updatingDepths;
		private bool m_inheritLayers;
		private string m_creationCodeFile = "";
		private int m_Width;
		private int m_Height;
		private bool m_persistent;
		private bool m_enableViews;
		private bool m_clearViewBackground;
		private bool m_clearDisplayBuffer;
		private bool m_PhysicsWorld;
		private float m_PhysicsWorldGravityX;
		private float m_PhysicsWorldGravityY;
		private float m_PhysicsWorldPixToMeters;
		private bool m_inheritCode;
		private bool m_inheritCreationOrder;
		private bool m_inheritRoomSettings;
		private bool m_inheritViewSettings;
		private bool m_inheritPhysicsSettings;
		/// <summary>
		/// These three settings objects are child models. Unlike the plain fields, they take part
		/// in every walk below and are cloned by Copy.
		/// </summary>
		private GMRoomSettings_Model m_roomSettings;
		private GMRoomViewSettings_Model m_viewSettings;
		private GMRoomPhysicsSettings_Model m_physicsSettings;

		/// <summary>
		/// The first read calls CreateController or CreateView and caches the result in
		/// m_controller or m_view. The as-cast returns null if the created object is not of the
		/// room type.
		/// </summary>
		public new GMRoom_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRoom_Controller; } }
		public new GMRoom_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRoom_View; } }

		/// <summary>
		/// Both members hide base members. parent is this same object typed as GMResource_Model,
		/// not a separate parent room; that relation is held by parentRoom and parentId.
		/// </summary>
		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMRoom_Model() : base()
		{
			m_modelName = "GMRoom";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRoom_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRoom";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Only the model name is set here, so m_mvcversion keeps the value left by the base clone
		/// constructor.
		/// </summary>
		public GMRoom_Model(Guid _id, ModelManager _pModelManager, GMRoom_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRoom";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// List setters skip the ComparePropertyValue check, so assigning any list, even the
		/// current one, goes through SetConfigProperty and raises the change event. Adding to or
		/// removing from a list that was read raises no event, because only these setters call
		/// Throw_OnChange.
		/// </summary>
		[DataMember]
		public List<GMRView_Model> views
		{
			get { return (List<GMRView_Model>)GetConfigProperty("views", m_views); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("views", value, ref m_views); Throw_OnChange("views"); } }
		}

		[DataMember]
		public List<GMRLayer_Model> layers
		{
			get { return (List<GMRLayer_Model>)GetConfigProperty("layers", m_layers); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("layers", value, ref m_layers); Throw_OnChange("layers"); } }
		}

		[DataMember]
		public List<Guid> instanceCreationOrderIDs
		{
			get { return (List<Guid>)GetConfigProperty("instanceCreationOrderIDs", m_instanceCreationOrderIDs); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("instanceCreationOrderIDs", value, ref m_instanceCreationOrderIDs); Throw_OnChange("instanceCreationOrderIDs"); } }
		}

		[DataMember]
		public List<GMRInstance_Controller> instanceCreationOrder
		{
			get { return (List<GMRInstance_Controller>)GetConfigProperty("instanceCreationOrder", m_instanceCreationOrder); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("instanceCreationOrder", value, ref m_instanceCreationOrder); Throw_OnChange("instanceCreationOrder"); } }
		}

		/// <summary>
		/// Scalar setters follow the guarded pattern. They are ignored while the model is locked or
		/// deleted, or when ComparePropertyValue finds the value unchanged. Otherwise the value is
		/// stored via SetConfigProperty and announced with the property's exact name string.
		/// </summary>
		[DataMember]
		public Guid sequenceId
		{
			get { return (Guid)GetConfigProperty("sequenceId", m_sequenceId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sequenceId)) { SetConfigProperty("sequenceId", value, ref m_sequenceId); Throw_OnChange("sequenceId"); } }
		}

		[DataMember]
		public float volume
		{
			get { return (float)GetConfigProperty("volume", m_volume); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, volume)) { SetConfigProperty("volume", value, ref m_volume); Throw_OnChange("volume"); } }
		}

		[DataMember]
		public bool IsDnD
		{
			get { return (bool)GetConfigProperty("IsDnD", m_IsDnD); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, IsDnD)) { SetConfigProperty("IsDnD", value, ref m_IsDnD); Throw_OnChange("IsDnD"); } }
		}

		/// <summary>
		/// Holds the parent room's view object, while parentId holds a Guid. The two are separate
		/// properties, each copied and compared on its own.
		/// </summary>
		[DataMember]
		public GMRoom_View parentRoom
		{
			get { return (GMRoom_View)GetConfigProperty("parentRoom", m_parentRoom); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentRoom)) { SetConfigProperty("parentRoom", value, ref m_parentRoom); Throw_OnChange("parentRoom"); } }
		}

		[DataMember]
		public Guid parentId
		{
			get { return (Guid)GetConfigProperty("parentId", m_parentId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentId)) { SetConfigProperty("parentId", value, ref m_parentId); Throw_OnChange("parentId"); } }
		}

		[DataMember]
		public bool updatingLayers
		{
			get { return (bool)GetConfigProperty("updatingLayers", m_updatingLayers); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, updatingLayers)) { SetConfigProperty("updatingLayers", value, ref m_updatingLayers); Throw_OnChange("updatingLayers"); } }
		}

		[DataMember]
		public bool updatingDepths
		{
			get { return (bool)GetConfigProperty("updatingDepths", m_updatingDepths); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, updatingDepths)) { SetConfigProperty("updatingDepths", value, ref m_updatingDepths); Throw_OnChange("updatingDepths"); } }
		}

		[DataMember]
		public bool inheritLayers
		{
			get { return (bool)GetConfigProperty("inheritLayers", m_inheritLayers); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritLayers)) { SetConfigProperty("inheritLayers", value, ref m_inheritLayers); Throw_OnChange("inheritLayers"); } }
		}

		[DataMember]
		public string creationCodeFile
		{
			get { return (string)GetConfigProperty("creationCodeFile", m_creationCodeFile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, creationCodeFile)) { SetConfigProperty("creationCodeFile", value, ref m_creationCodeFile); Throw_OnChange("creationCodeFile"); } }
		}

		[DataMember]
		public int Width
		{
			get { return (int)GetConfigProperty("Width", m_Width); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, Width)) { SetConfigProperty("Width", value, ref m_Width); Throw_OnChange("Width"); } }
		}

		[DataMember]
		public int Height
		{
			get { return (int)GetConfigProperty("Height", m_Height); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, Height)) { SetConfigProperty("Height", value, ref m_Height); Throw_OnChange("Height"); } }
		}

		[DataMember]
		public bool persistent
		{
			get { return (bool)GetConfigProperty("persistent", m_persistent); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, persistent)) { SetConfigProperty("persistent", value, ref m_persistent); Throw_OnChange("persistent"); } }
		}

		[DataMember]
		public bool enableViews
		{
			get { return (bool)GetConfigProperty("enableViews", m_enableViews); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, enableViews)) { SetConfigProperty("enableViews", value, ref m_enableViews); Throw_OnChange("enableViews"); } }
		}

		[DataMember]
		public bool clearViewBackground
		{
			get { return (bool)GetConfigProperty("clearViewBackground", m_clearViewBackground); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, clearViewBackground)) { SetConfigProperty("clearViewBackground", value, ref m_clearViewBackground); Throw_OnChange("clearViewBackground"); } }
		}

		[DataMember]
		public bool clearDisplayBuffer
		{
			get { return (bool)GetConfigProperty("clearDisplayBuffer", m_clearDisplayBuffer); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, clearDisplayBuffer)) { SetConfigProperty("clearDisplayBuffer", value, ref m_clearDisplayBuffer); Throw_OnChange("clearDisplayBuffer"); } }
		}

		[DataMember]
		public bool PhysicsWorld
		{
			get { return (bool)GetConfigProperty("PhysicsWorld", m_PhysicsWorld); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, PhysicsWorld)) { SetConfigProperty("PhysicsWorld", value, ref m_PhysicsWorld); Throw_OnChange("PhysicsWorld"); } }
		}

		[DataMember]
		public float PhysicsWorldGravityX
		{
			get { return (float)GetConfigProperty("PhysicsWorldGravityX", m_PhysicsWorldGravityX); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, PhysicsWorldGravityX)) { SetConfigProperty("PhysicsWorldGravityX", value, ref m_PhysicsWorldGravityX); Throw_OnChange("PhysicsWorldGravityX"); } }
		}

		[DataMember]
		public float PhysicsWorldGravityY
		{
			get { return (float)GetConfigProperty("PhysicsWorldGravityY", m_PhysicsWorldGravityY); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, PhysicsWorldGravityY)) { SetConfigProperty("PhysicsWorldGravityY", value, ref m_PhysicsWorldGravityY); Throw_OnChange("PhysicsWorldGravityY"); } }
		}

		[DataMember]
		public float PhysicsWorldPixToMeters
		{
			get { return (float)GetConfigProperty("PhysicsWorldPixToMeters", m_PhysicsWorldPixToMeters); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, PhysicsWorldPixToMeters)) { SetConfigProperty("PhysicsWorldPixToMeters", value, ref m_PhysicsWorldPixToMeters); Throw_OnChange("PhysicsWorldPixToMeters"); } }
		}

		[DataMember]
		public bool inheritCode
		{
			get { return (bool)GetConfigProperty("inheritCode", m_inheritCode); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritCode)) { SetConfigProperty("inheritCode", value, ref m_inheritCode); Throw_OnChange("inheritCode"); } }
		}

		[DataMember]
		public bool inheritCreationOrder
		{
			get { return (bool)GetConfigProperty("inheritCreationOrder", m_inheritCreationOrder); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritCreationOrder)) { SetConfigProperty("inheritCreationOrder", value, ref m_inheritCreationOrder); Throw_OnChange("inheritCreationOrder"); } }
		}

		[DataMember]
		public bool inheritRoomSettings
		{
			get { return (bool)GetConfigProperty("inheritRoomSettings", m_inheritRoomSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritRoomSettings)) { SetConfigProperty("inheritRoomSettings", value, ref m_inheritRoomSettings); Throw_OnChange("inheritRoomSettings"); } }
		}

		[DataMember]
		public bool inheritViewSettings
		{
			get { return (bool)GetConfigProperty("inheritViewSettings", m_inheritViewSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritViewSettings)) { SetConfigProperty("inheritViewSettings", value, ref m_inheritViewSettings); Throw_OnChange("inheritViewSettings"); } }
		}

		[DataMember]
		public bool inheritPhysicsSettings
		{
			get { return (bool)GetConfigProperty("inheritPhysicsSettings", m_inheritPhysicsSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritPhysicsSettings)) { SetConfigProperty("inheritPhysicsSettings", value, ref m_inheritPhysicsSettings); Throw_OnChange("inheritPhysicsSettings"); } }
		}

		/// <summary>
		/// Replacing a settings object here only swaps the reference held by this room. The new
		/// object reaches ModelManager only when RegisterSubMVCModels or ReregisterSubMVCModels
		/// walks the children.
		/// </summary>
		[DataMember]
		public GMRoomSettings_Model roomSettings
		{
			get { return (GMRoomSettings_Model)GetConfigProperty("roomSettings", m_roomSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, roomSettings)) { SetConfigProperty("roomSettings", value, ref m_roomSettings); Throw_OnChange("roomSettings"); } }
		}

		[DataMember]
		public GMRoomViewSettings_Model viewSettings
		{
			get { return (GMRoomViewSettings_Model)GetConfigProperty("viewSettings", m_viewSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, viewSettings)) { SetConfigProperty("viewSettings", value, ref m_viewSettings); Throw_OnChange("viewSettings"); } }
		}

		[DataMember]
		public GMRoomPhysicsSettings_Model physicsSettings
		{
			get { return (GMRoomPhysicsSettings_Model)GetConfigProperty("physicsSettings", m_physicsSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsSettings)) { SetConfigProperty("physicsSettings", value, ref m_physicsSettings); Throw_OnChange("physicsSettings"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Runs the base copy first. Nothing beyond it happens when _copyModel is not a
		/// GMRoom_Model.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRoom_Model copyModel = _copyModel as GMRoom_Model;
			if (copyModel != null)
			{
				// Lists are always replaced, with no equality check, and always announced when
				// _sendEvents is true. views and layers get a fresh Clone of each non-null
				// element, null elements stay null, and a null source list gives a null list here.
				// The two creation-order lists become new lists holding the same elements.
				m_views = copyModel.m_views?.ConvertAll(_m => _m != null ? (GMRView_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("views"); }
				m_layers = copyModel.m_layers?.ConvertAll(_m => _m != null ? (GMRLayer_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("layers"); }
				m_instanceCreationOrderIDs = copyModel.m_instanceCreationOrderIDs != null ? new List<Guid>(copyModel.m_instanceCreationOrderIDs) : null; if (_sendEvents) { Throw_OnChange("instanceCreationOrderIDs"); }
				m_instanceCreationOrder = copyModel.m_instanceCreationOrder != null ? new List<GMRInstance_Controller>(copyModel.m_instanceCreationOrder) : null; if (_sendEvents) { Throw_OnChange("instanceCreationOrder"); }
				// From here on, plain fields are assigned as they are and announced only when
				// ComparePropertyValue reports a difference.
				if (!ComparePropertyValue(m_sequenceId, copyModel.m_sequenceId)) { m_sequenceId = copyModel.m_sequenceId; if (_sendEvents) { Throw_OnChange("sequenceId"); } }
				if (!ComparePropertyValue(m_volume, copyModel.m_volume)) { m_volume = copyModel.m_volume; if (_sendEvents) { Throw_OnChange("volume"); } }
				if (!ComparePropertyValue(m_IsDnD, copyModel.m_IsDnD)) { m_IsDnD = copyModel.m_IsDnD; if (_sendEvents) { Throw_OnChange("IsDnD"); } }
				if (!ComparePropertyValue(m_parentRoom, copyModel.m_parentRoom)) { m_parentRoom = copyModel.m_parentRoom; if (_sendEvents) { Throw_OnChange("parentRoom"); } }
				if (!ComparePropertyValue(m_parentId, copyModel.m_parentId)) { m_parentId = copyModel.m_parentId; if (_sendEvents) { Throw_OnChange("parentId"); } }
				if (!ComparePropertyValue(m_updatingLayers, copyModel.m_updatingLayers)) { m_updatingLayers = copyModel.m_updatingLayers; if (_sendEvents) { Throw_OnChange("updatingLayers"); } }
				if (!ComparePropertyValue(m_updatingDepths, copyModel.m_updatingDepths)) { m_updatingDepths = copyModel.m_updatingDepths; if (_sendEvents) { Throw_OnChange("updatingDepths"); } }
				if (!ComparePropertyValue(m_inheritLayers, copyModel.m_inheritLayers)) { m_inheritLayers = copyModel.m_inheritLayers; if (_sendEvents) { Throw_OnChange("inheritLayers"); } }
				if (!ComparePropertyValue(m_creationCodeFile, copyModel.m_creationCodeFile)) { m_creationCodeFile = copyModel.m_creationCodeFile; if (_sendEvents) { Throw_OnChange("creationCodeFile"); } }
				if (!ComparePropertyValue(m_Width, copyModel.m_Width)) { m_Width = copyModel.m_Width; if (_sendEvents) { Throw_OnChange("Width"); } }
				if (!ComparePropertyValue(m_Height, copyModel.m_Height)) { m_Height = copyModel.m_Height; if (_sendEvents) { Throw_OnChange("Height"); } }
				if (!ComparePropertyValue(m_persistent, copyModel.m_persistent)) { m_persistent = copyModel.m_persistent; if (_sendEvents) { Throw_OnChange("persistent"); } }
				if (!ComparePropertyValue(m_enableViews, copyModel.m_enableViews)) { m_enableViews = copyModel.m_enableViews; if (_sendEvents) { Throw_OnChange("enableViews"); } }
				if (!ComparePropertyValue(m_clearViewBackground, copyModel.m_clearViewBackground)) { m_clearViewBackground = copyModel.m_clearViewBackground; if (_sendEvents) { Throw_OnChange("clearViewBackground"); } }
				if (!ComparePropertyValue(m_clearDisplayBuffer, copyModel.m_clearDisplayBuffer)) { m_clearDisplayBuffer = copyModel.m_clearDisplayBuffer; if (_sendEvents) { Throw_OnChange("clearDisplayBuffer"); } }
				if (!ComparePropertyValue(m_PhysicsWorld, copyModel.m_PhysicsWorld)) { m_PhysicsWorld = copyModel.m_PhysicsWorld; if (_sendEvents) { Throw_OnChange("PhysicsWorld"); } }
				if (!ComparePropertyValue(m_PhysicsWorldGravityX, copyModel.m_PhysicsWorldGravityX)) { m_PhysicsWorldGravityX = copyModel.m_PhysicsWorldGravityX; if (_sendEvents) { Throw_OnChange("PhysicsWorldGravityX"); } }
				if (!ComparePropertyValue(m_PhysicsWorldGravityY, copyModel.m_PhysicsWorldGravityY)) { m_PhysicsWorldGravityY = copyModel.m_PhysicsWorldGravityY; if (_sendEvents) { Throw_OnChange("PhysicsWorldGravityY"); } }
				if (!ComparePropertyValue(m_PhysicsWorldPixToMeters, copyModel.m_PhysicsWorldPixToMeters)) { m_PhysicsWorldPixToMeters = copyModel.m_PhysicsWorldPixToMeters; if (_sendEvents) { Throw_OnChange("PhysicsWorldPixToMeters"); } }
				if (!ComparePropertyValue(m_inheritCode, copyModel.m_inheritCode)) { m_inheritCode = copyModel.m_inheritCode; if (_sendEvents) { Throw_OnChange("inheritCode"); } }
				if (!ComparePropertyValue(m_inheritCreationOrder, copyModel.m_inheritCreationOrder)) { m_inheritCreationOrder = copyModel.m_inheritCreationOrder; if (_sendEvents) { Throw_OnChange("inheritCreationOrder"); } }
				if (!ComparePropertyValue(m_inheritRoomSettings, copyModel.m_inheritRoomSettings)) { m_inheritRoomSettings = copyModel.m_inheritRoomSettings; if (_sendEvents) { Throw_OnChange("inheritRoomSettings"); } }
				if (!ComparePropertyValue(m_inheritViewSettings, copyModel.m_inheritViewSettings)) { m_inheritViewSettings = copyModel.m_inheritViewSettings; if (_sendEvents) { Throw_OnChange("inheritViewSettings"); } }
				if (!ComparePropertyValue(m_inheritPhysicsSettings, copyModel.m_inheritPhysicsSettings)) { m_inheritPhysicsSettings = copyModel.m_inheritPhysicsSettings; if (_sendEvents) { Throw_OnChange("inheritPhysicsSettings"); } }
				// Settings objects are compared with != instead of ComparePropertyValue. If they
				// differ, the field is replaced by a Clone of the source's object, or by null when
				// the source has none. Example: if this room has viewSettings and the source's is
				// null, this room ends with null viewSettings and one viewSettings event.
				if (m_roomSettings != copyModel.m_roomSettings) { m_roomSettings = (GMRoomSettings_Model)copyModel.m_roomSettings?.Clone(); if (_sendEvents) { Throw_OnChange("roomSettings"); } }
				if (m_viewSettings != copyModel.m_viewSettings) { m_viewSettings = (GMRoomViewSettings_Model)copyModel.m_viewSettings?.Clone(); if (_sendEvents) { Throw_OnChange("viewSettings"); } }
				if (m_physicsSettings != copyModel.m_physicsSettings) { m_physicsSettings = (GMRoomPhysicsSettings_Model)copyModel.m_physicsSettings?.Clone(); if (_sendEvents) { Throw_OnChange("physicsSettings"); } }
			}
		}

		/// <summary>
		/// Records changes in _changeList instead of raising events. Unlike Copy, it clones
		/// nothing: views and layers become new lists of the source's own model objects, and the
		/// settings objects are taken by reference. Afterwards both rooms point at the same child
		/// models.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRoom_Model copyModel = _copyModel as GMRoom_Model;
			if (copyModel != null)
			{
				// The four lists are replaced unconditionally, so each always adds a
				// ModelPropertyChange even when its contents match. A room whose other fields all
				// equal the source's still gets exactly four entries.
				m_views = copyModel.m_views != null ? new List<GMRView_Model>(copyModel.m_views) : null; _changeList.Add(new ModelPropertyChange(this, "views"));
				m_layers = copyModel.m_layers != null ? new List<GMRLayer_Model>(copyModel.m_layers) : null; _changeList.Add(new ModelPropertyChange(this, "layers"));
				m_instanceCreationOrderIDs = copyModel.m_instanceCreationOrderIDs != null ? new List<Guid>(copyModel.m_instanceCreationOrderIDs) : null; _changeList.Add(new ModelPropertyChange(this, "instanceCreationOrderIDs"));
				m_instanceCreationOrder = copyModel.m_instanceCreationOrder != null ? new List<GMRInstance_Controller>(copyModel.m_instanceCreationOrder) : null; _changeList.Add(new ModelPropertyChange(this, "instanceCreationOrder"));
				if (!ComparePropertyValue(m_sequenceId, copyModel.m_sequenceId)) { m_sequenceId = copyModel.m_sequenceId; _changeList.Add(new ModelPropertyChange(this, "sequenceId")); }
				if (!ComparePropertyValue(m_volume, copyModel.m_volume)) { m_volume = copyModel.m_volume; _changeList.Add(new ModelPropertyChange(this, "volume")); }
				if (!ComparePropertyValue(m_IsDnD, copyModel.m_IsDnD)) { m_IsDnD = copyModel.m_IsDnD; _changeList.Add(new ModelPropertyChange(this, "IsDnD")); }
				if (!ComparePropertyValue(m_parentRoom, copyModel.m_parentRoom)) { m_parentRoom = copyModel.m_parentRoom; _changeList.Add(new ModelPropertyChange(this, "parentRoom")); }
				if (!ComparePropertyValue(m_parentId, copyModel.m_parentId)) { m_parentId = copyModel.m_parentId; _changeList.Add(new ModelPropertyChange(this, "parentId")); }
				if (!ComparePropertyValue(m_updatingLayers, copyModel.m_updatingLayers)) { m_updatingLayers = copyModel.m_updatingLayers; _changeList.Add(new ModelPropertyChange(this, "updatingLayers")); }
				if (!ComparePropertyValue(m_updatingDepths, copyModel.m_updatingDepths)) { m_updatingDepths = copyModel.m_updatingDepths; _changeList.Add(new ModelPropertyChange(this, "updatingDepths")); }
				if (!ComparePropertyValue(m_inheritLayers, copyModel.m_inheritLayers)) { m_inheritLayers = copyModel.m_inheritLayers; _changeList.Add(new ModelPropertyChange(this, "inheritLayers")); }
				if (!ComparePropertyValue(m_creationCodeFile, copyModel.m_creationCodeFile)) { m_creationCodeFile = copyModel.m_creationCodeFile; _changeList.Add(new ModelPropertyChange(this, "creationCodeFile")); }
				if (!ComparePropertyValue(m_Width, copyModel.m_Width)) { m_Width = copyModel.m_Width; _changeList.Add(new ModelPropertyChange(this, "Width")); }
				if (!ComparePropertyValue(m_Height, copyModel.m_Height)) { m_Height = copyModel.m_Height; _changeList.Add(new ModelPropertyChange(this, "Height")); }
				if (!ComparePropertyValue(m_persistent, copyModel.m_persistent)) { m_persistent = copyModel.m_persistent; _changeList.Add(new ModelPropertyChange(this, "persistent")); }
				if (!ComparePropertyValue(m_enableViews, copyModel.m_enableViews)) { m_enableViews = copyModel.m_enableViews; _changeList.Add(new ModelPropertyChange(this, "enableViews")); }
				if (!ComparePropertyValue(m_clearViewBackground, copyModel.m_clearViewBackground)) { m_clearViewBackground = copyModel.m_clearViewBackground; _changeList.Add(new ModelPropertyChange(this, "clearViewBackground")); }
				if (!ComparePropertyValue(m_clearDisplayBuffer, copyModel.m_clearDisplayBuffer)) { m_clearDisplayBuffer = copyModel.m_clearDisplayBuffer; _changeList.Add(new ModelPropertyChange(this, "clearDisplayBuffer")); }
				if (!ComparePropertyValue(m_PhysicsWorld, copyModel.m_PhysicsWorld)) { m_PhysicsWorld = copyModel.m_PhysicsWorld; _changeList.Add(new ModelPropertyChange(this, "PhysicsWorld")); }
				if (!ComparePropertyValue(m_PhysicsWorldGravityX, copyModel.m_PhysicsWorldGravityX)) { m_PhysicsWorldGravityX = copyModel.m_PhysicsWorldGravityX; _changeList.Add(new ModelPropertyChange(this, "PhysicsWorldGravityX")); }
				if (!ComparePropertyValue(m_PhysicsWorldGravityY, copyModel.m_PhysicsWorldGravityY)) { m_PhysicsWorldGravityY = copyModel.m_PhysicsWorldGravityY; _changeList.Add(new ModelPropertyChange(this, "PhysicsWorldGravityY")); }
				if (!ComparePropertyValue(m_PhysicsWorldPixToMeters, copyModel.m_PhysicsWorldPixToMeters)) { m_PhysicsWorldPixToMeters = copyModel.m_PhysicsWorldPixToMeters; _changeList.Add(new ModelPropertyChange(this, "PhysicsWorldPixToMeters")); }
				if (!ComparePropertyValue(m_inheritCode, copyModel.m_inheritCode)) { m_inheritCode = copyModel.m_inheritCode; _changeList.Add(new ModelPropertyChange(this, "inheritCode")); }
				if (!ComparePropertyValue(m_inheritCreationOrder, copyModel.m_inheritCreationOrder)) { m_inheritCreationOrder = copyModel.m_inheritCreationOrder; _changeList.Add(new ModelPropertyChange(this, "inheritCreationOrder")); }
				if (!ComparePropertyValue(m_inheritRoomSettings, copyModel.m_inheritRoomSettings)) { m_inheritRoomSettings = copyModel.m_inheritRoomSettings; _changeList.Add(new ModelPropertyChange(this, "inheritRoomSettings")); }
				if (!ComparePropertyValue(m_inheritViewSettings, copyModel.m_inheritViewSettings)) { m_inheritViewSettings = copyModel.m_inheritViewSettings; _changeList.Add(new ModelPropertyChange(this, "inheritViewSettings")); }
				if (!ComparePropertyValue(m_inheritPhysicsSettings, copyModel.m_inheritPhysicsSettings)) { m_inheritPhysicsSettings = copyModel.m_inheritPhysicsSettings; _changeList.Add(new ModelPropertyChange(this, "inheritPhysicsSettings")); }
				// Unlike Copy, the settings objects are compared with ComparePropertyValue, and a
				// differing one is assigned directly without a Clone.
				if (!ComparePropertyValue(m_roomSettings, copyModel.m_roomSettings)) { m_roomSettings = copyModel.m_roomSettings; _changeList.Add(new ModelPropertyChange(this, "roomSettings")); }
				if (!ComparePropertyValue(m_viewSettings, copyModel.m_viewSettings)) { m_viewSettings = copyModel.m_viewSettings; _changeList.Add(new ModelPropertyChange(this, "viewSettings")); }
				if (!ComparePropertyValue(m_physicsSettings, copyModel.m_physicsSettings)) { m_physicsSettings = copyModel.m_physicsSettings; _changeList.Add(new ModelPropertyChange(this, "physicsSettings")); }
			}
		}

		/// <summary>
		/// Returns the base list, then each child followed right away by all of that child's own
		/// descendants, which gives a depth-first pre-order. Example: with only roomSettings R,
		/// which has no children, and one layer L holding a child C, the result is the base
		/// entries, then R, L, C.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_roomSettings != null) { submodels.Add(m_roomSettings); submodels.AddRange(m_roomSettings.AllSubMVCModels()); }
			if (m_viewSettings != null) { submodels.Add(m_viewSettings); submodels.AddRange(m_viewSettings.AllSubMVCModels()); }
			if (m_physicsSettings != null) { submodels.Add(m_physicsSettings); submodels.AddRange(m_physicsSettings.AllSubMVCModels()); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		/// <summary>
		/// CreateAccess builds the object that the controller and view getters cache. The getters
		/// call these two methods only while the matching field is still null.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRoom_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRoom_View)); }

		/// <summary>
		/// Asks every child to Delete before the base step runs, in the fixed order roomSettings,
		/// viewSettings, physicsSettings, views, layers.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_roomSettings != null) { m_roomSettings.Delete(); }
			if (m_viewSettings != null) { m_viewSettings.Delete(); }
			if (m_physicsSettings != null) { m_physicsSettings.Delete(); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { subModel.Delete(); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			if (m_roomSettings != null) { m_roomSettings.Destroy(); }
			if (m_viewSettings != null) { m_viewSettings.Destroy(); }
			if (m_physicsSettings != null) { m_physicsSettings.Destroy(); }
			// These loops walk a copy of each list, so views or layers may change while children
			// are destroyed. Changing a List during a foreach over that same list throws
			// InvalidOperationException.
			if (m_views != null) { foreach (GMRView_Model subModel in new List<GMRView_Model>(m_views)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in new List<GMRLayer_Model>(m_layers)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			// Uses the same child-first order and list copies as Destroy, and ends with the base
			// dispose.
			if (m_roomSettings != null) { m_roomSettings.Dispose(); }
			if (m_viewSettings != null) { m_viewSettings.Dispose(); }
			if (m_physicsSettings != null) { m_physicsSettings.Dispose(); }
			if (m_views != null) { foreach (GMRView_Model subModel in new List<GMRView_Model>(m_views)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in new List<GMRLayer_Model>(m_layers)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// When a delta is stored for _configName, each of the four lists has its recorded changes
		/// applied through RestoreListChanges before the base step runs. With no such delta, the
		/// lists are left as they are.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_views, "views");
				config.RestoreListChanges(m_layers, "layers");
				config.RestoreListChanges(m_instanceCreationOrderIDs, "instanceCreationOrderIDs");
				config.RestoreListChanges(m_instanceCreationOrder, "instanceCreationOrder");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// With an empty ConfigStack nothing is enumerated. Otherwise the top delta is read
			// with Peek, which leaves the stack unchanged here, and receives the current contents
			// of all four lists through EnumerateListChanges before the base step runs.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_views, "views");
				config.EnumerateListChanges(m_layers, "layers");
				config.EnumerateListChanges(m_instanceCreationOrderIDs, "instanceCreationOrderIDs");
				config.EnumerateListChanges(m_instanceCreationOrder, "instanceCreationOrder");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Starts from the base result and adds "views" and "layers" when ListHasDeltaChanges
		/// reports changes for that config. The two creation-order lists are not checked, so this
		/// override never adds their names.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_views, _configName)) { fieldNames.Add("views"); }
			if (ListHasDeltaChanges(m_layers, _configName)) { fieldNames.Add("layers"); }
			return fieldNames;
		}

		/// <summary>
		/// Calls the reflected method on every non-null child with the same argument array, so one
		/// config operation reaches the whole child tree; base is not called. A parameter mismatch
		/// makes Invoke throw, and an exception inside the method arrives wrapped in
		/// TargetInvocationException.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_roomSettings != null) { _method.Invoke(m_roomSettings, _params); }
			if (m_viewSettings != null) { _method.Invoke(m_viewSettings, _params); }
			if (m_physicsSettings != null) { _method.Invoke(m_physicsSettings, _params); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// Each child merges its own deltas into the shared dictionary, keyed first by config name
		/// and then by Guid. The base is not called from here.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_roomSettings != null) { m_roomSettings.AbsorbConfigDeltas(_configDeltas); }
			if (m_viewSettings != null) { m_viewSettings.AbsorbConfigDeltas(_configDeltas); }
			if (m_physicsSettings != null) { m_physicsSettings.AbsorbConfigDeltas(_configDeltas); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		/// <summary>
		/// Clears the named config's delta on every child, then calls the base step.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_roomSettings != null) { m_roomSettings.ClearConfigDelta(_config); }
			if (m_viewSettings != null) { m_viewSettings.ClearConfigDelta(_config); }
			if (m_physicsSettings != null) { m_physicsSettings.ClearConfigDelta(_config); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Returns true at the first dirty child, skipping the remaining children and the base
		/// check; the base decides only when every child is clean. Example: a dirty roomSettings
		/// returns true before any view or layer is inspected.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_roomSettings != null) { if (m_roomSettings.CheckDirty()) { return true; }; }
			if (m_viewSettings != null) { if (m_viewSettings.CheckDirty()) { return true; }; }
			if (m_physicsSettings != null) { if (m_physicsSettings.CheckDirty()) { return true; }; }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Pushes the same dirty flag to every child, passing true as SetDirty's second argument,
		/// and then lets the base step run.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_roomSettings != null) { m_roomSettings.SetDirty(_dirty, true); }
			if (m_viewSettings != null) { m_viewSettings.SetDirty(_dirty, true); }
			if (m_physicsSettings != null) { m_physicsSettings.SetDirty(_dirty, true); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Each child is registered before its own children, so registration runs top-down through
		/// the tree. Without a ModelManager, the ?. operator skips the RegisterObject calls, but
		/// the recursion into children still happens.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_roomSettings != null) { ModelManager?.RegisterObject(m_roomSettings); m_roomSettings.RegisterSubMVCModels(); }
			if (m_viewSettings != null) { ModelManager?.RegisterObject(m_viewSettings); m_viewSettings.RegisterSubMVCModels(); }
			if (m_physicsSettings != null) { ModelManager?.RegisterObject(m_physicsSettings); m_physicsSettings.RegisterSubMVCModels(); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		/// <summary>
		/// Follows the same top-down walk as RegisterSubMVCModels, but calls ReregisterObject on
		/// the ModelManager.
		/// </summary>
		internal override void ReregisterSubMVCModels()
		{
			if (m_roomSettings != null) { ModelManager?.ReregisterObject(m_roomSettings); m_roomSettings.ReregisterSubMVCModels(); }
			if (m_viewSettings != null) { ModelManager?.ReregisterObject(m_viewSettings); m_viewSettings.ReregisterSubMVCModels(); }
			if (m_physicsSettings != null) { ModelManager?.ReregisterObject(m_physicsSettings); m_physicsSettings.ReregisterSubMVCModels(); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Finalises all children, in the same fixed order, before the base Finalise runs.
		/// </summary>
		public override void Finalise()
		{
			if (m_roomSettings != null) { m_roomSettings.Finalise(); }
			if (m_viewSettings != null) { m_viewSettings.Finalise(); }
			if (m_physicsSettings != null) { m_physicsSettings.Finalise(); }
			if (m_views != null) { foreach (GMRView_Model subModel in m_views) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// Hides the base Clone to return GMRoom_Model. The cast throws InvalidCastException if
		/// base.Clone produces any other type.
		/// </summary>
		public new GMRoom_Model Clone() { return (GMRoom_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
