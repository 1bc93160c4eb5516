/*
 * Holds a GMObject's settings: sprite and parent links kept as views, flags, and physics values.
 * It also holds four lists of sub-models (shape points, events, properties, overridden properties)
 * and a list of inherited controllers. Every property setter drops writes while the model is
 * locked or deleted, and it raises Throw_OnChange after SetConfigProperty stores the value. The
 * overridden MVC hooks walk the four model lists in one fixed order and skip null lists and null
 * items, so delete, destroy, dispose, dirty tracking, registration and finalise reach the whole
 * tree. Copy and OverwriteWithModel differ in two ways: whether list items are cloned, and whether
 * events are raised or a change list is filled.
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
	/// Data of a GMObject: the values its controller (GMObject_Controller) edits and its view
	/// (GMObject_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMObject_Model : GMResource_Model
	{
		/// <summary>
		/// Parsed from the literal on each read. The two non-clone constructors stamp it into
		/// m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Sprite and parent-object links are held as views rather than models. Copy and
		/// OverwriteWithModel assign them by reference, and none of the sub-model walks below visit
		/// them.
		/// </summary>
		private GMSprite_View m_spriteModelView;
		private bool m_solid;
		private bool m_visible;
		private GMSprite_View m_maskSpriteView;
		private bool m_persistent;
		private GMObject_View m_parentObjectView;
		private bool m_physicsObject;
		private bool m_physicsSensor;
		private int m_physicsShape;
		private int m_physicsGroup;
		private float m_physicsDensity;
		private float m_physicsRestitution;
		private float m_physicsLinearDamping;
		private float m_physicsAngularDamping;
		private float m_physicsFriction;
		private bool m_physicsStartAwake;
		private bool m_physicsKinematic;
		/// <summary>
		/// The collection fields start as empty lists. However, Copy and OverwriteWithModel set a
		/// field to null when the source's list is null, which is why every walk below checks for
		/// null first.
		/// </summary>
		private List<GMPoint_Model> m_physicsShapePoints = new List<GMPoint_Model>();
		private List<GMEvent_Model> m_eventList = new List<GMEvent_Model>();
		private List<GMObjectProperty_Model> m_properties = new List<GMObjectProperty_Model>();
		private List<GMOverriddenProperty_Model> m_overriddenProperties = new List<GMOverriddenProperty_Model>();
		/// <summary>
		/// This list holds ControllerBase items. It takes part in Copy, OverwriteWithModel and the
		/// config push and pop, but not in the sub-model walks.
		/// </summary>
		private List<ControllerBase> m_inheritedProperties = new List<ControllerBase>();

		/// <summary>
		/// Created lazily on first read through CreateController. The as-cast yields null if the
		/// stored access is not a GMObject_Controller.
		/// </summary>
		public new GMObject_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMObject_Controller; } }
		public new GMObject_View view { get { if (m_view == null) { CreateView(); } return m_view as GMObject_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMObject_Model() : base()
		{
			m_modelName = "GMObject";
			m_mvcversion = LatestMVCVersion;
		}

		public GMObject_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMObject";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The clone constructor sets only the model name; m_mvcversion keeps whatever the base
		/// clone constructor assigned.
		/// </summary>
		public GMObject_Model(Guid _id, ModelManager _pModelManager, GMObject_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMObject";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public GMSprite_View spriteModelView
		{
			get { return (GMSprite_View)GetConfigProperty("spriteModelView", m_spriteModelView); }
			// A write is ignored when the model is locked or deleted, or when ComparePropertyValue
			// finds it equal to the current value read through the getter. The same rule holds for
			// every scalar and view property below.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, spriteModelView)) { SetConfigProperty("spriteModelView", value, ref m_spriteModelView); Throw_OnChange("spriteModelView"); } }
		}

		[DataMember]
		public bool solid
		{
			get { return (bool)GetConfigProperty("solid", m_solid); }
			// Reads pass the property name and the backing field to GetConfigProperty, then cast
			// the result back to the property's type.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, solid)) { SetConfigProperty("solid", value, ref m_solid); Throw_OnChange("solid"); } }
		}

		[DataMember]
		public bool visible
		{
			get { return (bool)GetConfigProperty("visible", m_visible); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, visible)) { SetConfigProperty("visible", value, ref m_visible); Throw_OnChange("visible"); } }
		}

		[DataMember]
		public GMSprite_View maskSpriteView
		{
			get { return (GMSprite_View)GetConfigProperty("maskSpriteView", m_maskSpriteView); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, maskSpriteView)) { SetConfigProperty("maskSpriteView", value, ref m_maskSpriteView); Throw_OnChange("maskSpriteView"); } }
		}

		[DataMember]
		public bool persistent
		{
			get { return (bool)GetConfigProperty("persistent", m_persistent); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, persistent)) { SetConfigProperty("persistent", value, ref m_persistent); Throw_OnChange("persistent"); } }
		}

		[DataMember]
		public GMObject_View parentObjectView
		{
			get { return (GMObject_View)GetConfigProperty("parentObjectView", m_parentObjectView); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentObjectView)) { SetConfigProperty("parentObjectView", value, ref m_parentObjectView); Throw_OnChange("parentObjectView"); } }
		}

		[DataMember]
		public bool physicsObject
		{
			get { return (bool)GetConfigProperty("physicsObject", m_physicsObject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsObject)) { SetConfigProperty("physicsObject", value, ref m_physicsObject); Throw_OnChange("physicsObject"); } }
		}

		[DataMember]
		public bool physicsSensor
		{
			get { return (bool)GetConfigProperty("physicsSensor", m_physicsSensor); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsSensor)) { SetConfigProperty("physicsSensor", value, ref m_physicsSensor); Throw_OnChange("physicsSensor"); } }
		}

		[DataMember]
		public int physicsShape
		{
			get { return (int)GetConfigProperty("physicsShape", m_physicsShape); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsShape)) { SetConfigProperty("physicsShape", value, ref m_physicsShape); Throw_OnChange("physicsShape"); } }
		}

		[DataMember]
		public int physicsGroup
		{
			get { return (int)GetConfigProperty("physicsGroup", m_physicsGroup); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsGroup)) { SetConfigProperty("physicsGroup", value, ref m_physicsGroup); Throw_OnChange("physicsGroup"); } }
		}

		[DataMember]
		public float physicsDensity
		{
			get { return (float)GetConfigProperty("physicsDensity", m_physicsDensity); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsDensity)) { SetConfigProperty("physicsDensity", value, ref m_physicsDensity); Throw_OnChange("physicsDensity"); } }
		}

		[DataMember]
		public float physicsRestitution
		{
			get { return (float)GetConfigProperty("physicsRestitution", m_physicsRestitution); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsRestitution)) { SetConfigProperty("physicsRestitution", value, ref m_physicsRestitution); Throw_OnChange("physicsRestitution"); } }
		}

		[DataMember]
		public float physicsLinearDamping
		{
			get { return (float)GetConfigProperty("physicsLinearDamping", m_physicsLinearDamping); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsLinearDamping)) { SetConfigProperty("physicsLinearDamping", value, ref m_physicsLinearDamping); Throw_OnChange("physicsLinearDamping"); } }
		}

		[DataMember]
		public float physicsAngularDamping
		{
			get { return (float)GetConfigProperty("physicsAngularDamping", m_physicsAngularDamping); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsAngularDamping)) { SetConfigProperty("physicsAngularDamping", value, ref m_physicsAngularDamping); Throw_OnChange("physicsAngularDamping"); } }
		}

		[DataMember]
		public float physicsFriction
		{
			get { return (float)GetConfigProperty("physicsFriction", m_physicsFriction); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsFriction)) { SetConfigProperty("physicsFriction", value, ref m_physicsFriction); Throw_OnChange("physicsFriction"); } }
		}

		[DataMember]
		public bool physicsStartAwake
		{
			get { return (bool)GetConfigProperty("physicsStartAwake", m_physicsStartAwake); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsStartAwake)) { SetConfigProperty("physicsStartAwake", value, ref m_physicsStartAwake); Throw_OnChange("physicsStartAwake"); } }
		}

		[DataMember]
		public bool physicsKinematic
		{
			get { return (bool)GetConfigProperty("physicsKinematic", m_physicsKinematic); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, physicsKinematic)) { SetConfigProperty("physicsKinematic", value, ref m_physicsKinematic); Throw_OnChange("physicsKinematic"); } }
		}

		[DataMember]
		public List<GMPoint_Model> physicsShapePoints
		{
			get { return (List<GMPoint_Model>)GetConfigProperty("physicsShapePoints", m_physicsShapePoints); }
			// List setters have no equality check. Assigning any list, even the current one, is
			// stored and raises a change whenever the model is neither locked nor deleted.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("physicsShapePoints", value, ref m_physicsShapePoints); Throw_OnChange("physicsShapePoints"); } }
		}

		[DataMember]
		public List<GMEvent_Model> eventList
		{
			get { return (List<GMEvent_Model>)GetConfigProperty("eventList", m_eventList); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("eventList", value, ref m_eventList); Throw_OnChange("eventList"); } }
		}

		[DataMember]
		public List<GMObjectProperty_Model> properties
		{
			get { return (List<GMObjectProperty_Model>)GetConfigProperty("properties", m_properties); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("properties", value, ref m_properties); Throw_OnChange("properties"); } }
		}

		[DataMember]
		public List<GMOverriddenProperty_Model> overriddenProperties
		{
			get { return (List<GMOverriddenProperty_Model>)GetConfigProperty("overriddenProperties", m_overriddenProperties); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("overriddenProperties", value, ref m_overriddenProperties); Throw_OnChange("overriddenProperties"); } }
		}

		[DataMember]
		public List<ControllerBase> inheritedProperties
		{
			get { return (List<ControllerBase>)GetConfigProperty("inheritedProperties", m_inheritedProperties); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("inheritedProperties", value, ref m_inheritedProperties); Throw_OnChange("inheritedProperties"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// The base part is copied first, then this type's fields are written straight into the
		/// backing fields, bypassing the locked/deleted guard and SetConfigProperty. If the source
		/// is of another type, the cast yields null and only the base part is copied.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMObject_Model copyModel = _copyModel as GMObject_Model;
			if (copyModel != null)
			{
				// A scalar or view field is copied only when ComparePropertyValue reports a
				// difference, and its event fires only then and only with _sendEvents. The view
				// links end up shared with the source.
				if (!ComparePropertyValue(m_spriteModelView, copyModel.m_spriteModelView)) { m_spriteModelView = copyModel.m_spriteModelView; if (_sendEvents) { Throw_OnChange("spriteModelView"); } }
				if (!ComparePropertyValue(m_solid, copyModel.m_solid)) { m_solid = copyModel.m_solid; if (_sendEvents) { Throw_OnChange("solid"); } }
				if (!ComparePropertyValue(m_visible, copyModel.m_visible)) { m_visible = copyModel.m_visible; if (_sendEvents) { Throw_OnChange("visible"); } }
				if (!ComparePropertyValue(m_maskSpriteView, copyModel.m_maskSpriteView)) { m_maskSpriteView = copyModel.m_maskSpriteView; if (_sendEvents) { Throw_OnChange("maskSpriteView"); } }
				if (!ComparePropertyValue(m_persistent, copyModel.m_persistent)) { m_persistent = copyModel.m_persistent; if (_sendEvents) { Throw_OnChange("persistent"); } }
				if (!ComparePropertyValue(m_parentObjectView, copyModel.m_parentObjectView)) { m_parentObjectView = copyModel.m_parentObjectView; if (_sendEvents) { Throw_OnChange("parentObjectView"); } }
				if (!ComparePropertyValue(m_physicsObject, copyModel.m_physicsObject)) { m_physicsObject = copyModel.m_physicsObject; if (_sendEvents) { Throw_OnChange("physicsObject"); } }
				if (!ComparePropertyValue(m_physicsSensor, copyModel.m_physicsSensor)) { m_physicsSensor = copyModel.m_physicsSensor; if (_sendEvents) { Throw_OnChange("physicsSensor"); } }
				if (!ComparePropertyValue(m_physicsShape, copyModel.m_physicsShape)) { m_physicsShape = copyModel.m_physicsShape; if (_sendEvents) { Throw_OnChange("physicsShape"); } }
				if (!ComparePropertyValue(m_physicsGroup, copyModel.m_physicsGroup)) { m_physicsGroup = copyModel.m_physicsGroup; if (_sendEvents) { Throw_OnChange("physicsGroup"); } }
				if (!ComparePropertyValue(m_physicsDensity, copyModel.m_physicsDensity)) { m_physicsDensity = copyModel.m_physicsDensity; if (_sendEvents) { Throw_OnChange("physicsDensity"); } }
				if (!ComparePropertyValue(m_physicsRestitution, copyModel.m_physicsRestitution)) { m_physicsRestitution = copyModel.m_physicsRestitution; if (_sendEvents) { Throw_OnChange("physicsRestitution"); } }
				if (!ComparePropertyValue(m_physicsLinearDamping, copyModel.m_physicsLinearDamping)) { m_physicsLinearDamping = copyModel.m_physicsLinearDamping; if (_sendEvents) { Throw_OnChange("physicsLinearDamping"); } }
				if (!ComparePropertyValue(m_physicsAngularDamping, copyModel.m_physicsAngularDamping)) { m_physicsAngularDamping = copyModel.m_physicsAngularDamping; if (_sendEvents) { Throw_OnChange("physicsAngularDamping"); } }
				if (!ComparePropertyValue(m_physicsFriction, copyModel.m_physicsFriction)) { m_physicsFriction = copyModel.m_physicsFriction; if (_sendEvents) { Throw_OnChange("physicsFriction"); } }
				if (!ComparePropertyValue(m_physicsStartAwake, copyModel.m_physicsStartAwake)) { m_physicsStartAwake = copyModel.m_physicsStartAwake; if (_sendEvents) { Throw_OnChange("physicsStartAwake"); } }
				if (!ComparePropertyValue(m_physicsKinematic, copyModel.m_physicsKinematic)) { m_physicsKinematic = copyModel.m_physicsKinematic; if (_sendEvents) { Throw_OnChange("physicsKinematic"); } }
				// Each model list is rebuilt with ConvertAll, which calls Clone on every non-null
				// item and keeps null entries as null; a null source list leaves the field null.
				// The list events fire on every call with _sendEvents, whether or not anything
				// changed.
				m_physicsShapePoints = copyModel.m_physicsShapePoints?.ConvertAll(_m => _m != null ? (GMPoint_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("physicsShapePoints"); }
				m_eventList = copyModel.m_eventList?.ConvertAll(_m => _m != null ? (GMEvent_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("eventList"); }
				m_properties = copyModel.m_properties?.ConvertAll(_m => _m != null ? (GMObjectProperty_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("properties"); }
				m_overriddenProperties = copyModel.m_overriddenProperties?.ConvertAll(_m => _m != null ? (GMOverriddenProperty_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("overriddenProperties"); }
				// The inherited list becomes a new list holding the same ControllerBase instances,
				// with no per-item Clone.
				m_inheritedProperties = copyModel.m_inheritedProperties != null ? new List<ControllerBase>(copyModel.m_inheritedProperties) : null; if (_sendEvents) { Throw_OnChange("inheritedProperties"); }
			}
		}

		/// <summary>
		/// Works like Copy, except that it records changes in the caller's _changeList instead of
		/// raising events, and it reuses the source's list items instead of cloning them.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMObject_Model copyModel = _copyModel as GMObject_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_spriteModelView, copyModel.m_spriteModelView)) { m_spriteModelView = copyModel.m_spriteModelView; _changeList.Add(new ModelPropertyChange(this, "spriteModelView")); }
				if (!ComparePropertyValue(m_solid, copyModel.m_solid)) { m_solid = copyModel.m_solid; _changeList.Add(new ModelPropertyChange(this, "solid")); }
				if (!ComparePropertyValue(m_visible, copyModel.m_visible)) { m_visible = copyModel.m_visible; _changeList.Add(new ModelPropertyChange(this, "visible")); }
				if (!ComparePropertyValue(m_maskSpriteView, copyModel.m_maskSpriteView)) { m_maskSpriteView = copyModel.m_maskSpriteView; _changeList.Add(new ModelPropertyChange(this, "maskSpriteView")); }
				if (!ComparePropertyValue(m_persistent, copyModel.m_persistent)) { m_persistent = copyModel.m_persistent; _changeList.Add(new ModelPropertyChange(this, "persistent")); }
				if (!ComparePropertyValue(m_parentObjectView, copyModel.m_parentObjectView)) { m_parentObjectView = copyModel.m_parentObjectView; _changeList.Add(new ModelPropertyChange(this, "parentObjectView")); }
				if (!ComparePropertyValue(m_physicsObject, copyModel.m_physicsObject)) { m_physicsObject = copyModel.m_physicsObject; _changeList.Add(new ModelPropertyChange(this, "physicsObject")); }
				if (!ComparePropertyValue(m_physicsSensor, copyModel.m_physicsSensor)) { m_physicsSensor = copyModel.m_physicsSensor; _changeList.Add(new ModelPropertyChange(this, "physicsSensor")); }
				if (!ComparePropertyValue(m_physicsShape, copyModel.m_physicsShape)) { m_physicsShape = copyModel.m_physicsShape; _changeList.Add(new ModelPropertyChange(this, "physicsShape")); }
				if (!ComparePropertyValue(m_physicsGroup, copyModel.m_physicsGroup)) { m_physicsGroup = copyModel.m_physicsGroup; _changeList.Add(new ModelPropertyChange(this, "physicsGroup")); }
				if (!ComparePropertyValue(m_physicsDensity, copyModel.m_physicsDensity)) { m_physicsDensity = copyModel.m_physicsDensity; _changeList.Add(new ModelPropertyChange(this, "physicsDensity")); }
				if (!ComparePropertyValue(m_physicsRestitution, copyModel.m_physicsRestitution)) { m_physicsRestitution = copyModel.m_physicsRestitution; _changeList.Add(new ModelPropertyChange(this, "physicsRestitution")); }
				if (!ComparePropertyValue(m_physicsLinearDamping, copyModel.m_physicsLinearDamping)) { m_physicsLinearDamping = copyModel.m_physicsLinearDamping; _changeList.Add(new ModelPropertyChange(this, "physicsLinearDamping")); }
				if (!ComparePropertyValue(m_physicsAngularDamping, copyModel.m_physicsAngularDamping)) { m_physicsAngularDamping = copyModel.m_physicsAngularDamping; _changeList.Add(new ModelPropertyChange(this, "physicsAngularDamping")); }
				if (!ComparePropertyValue(m_physicsFriction, copyModel.m_physicsFriction)) { m_physicsFriction = copyModel.m_physicsFriction; _changeList.Add(new ModelPropertyChange(this, "physicsFriction")); }
				if (!ComparePropertyValue(m_physicsStartAwake, copyModel.m_physicsStartAwake)) { m_physicsStartAwake = copyModel.m_physicsStartAwake; _changeList.Add(new ModelPropertyChange(this, "physicsStartAwake")); }
				if (!ComparePropertyValue(m_physicsKinematic, copyModel.m_physicsKinematic)) { m_physicsKinematic = copyModel.m_physicsKinematic; _changeList.Add(new ModelPropertyChange(this, "physicsKinematic")); }
				// Each list becomes a new List over the source's own items, so both models then
				// hold the same item instances. All five list entries are always appended: if only
				// solid differs, this type adds six entries (solid plus the five lists) after any
				// the base added.
				m_physicsShapePoints = copyModel.m_physicsShapePoints != null ? new List<GMPoint_Model>(copyModel.m_physicsShapePoints) : null; _changeList.Add(new ModelPropertyChange(this, "physicsShapePoints"));
				m_eventList = copyModel.m_eventList != null ? new List<GMEvent_Model>(copyModel.m_eventList) : null; _changeList.Add(new ModelPropertyChange(this, "eventList"));
				m_properties = copyModel.m_properties != null ? new List<GMObjectProperty_Model>(copyModel.m_properties) : null; _changeList.Add(new ModelPropertyChange(this, "properties"));
				m_overriddenProperties = copyModel.m_overriddenProperties != null ? new List<GMOverriddenProperty_Model>(copyModel.m_overriddenProperties) : null; _changeList.Add(new ModelPropertyChange(this, "overriddenProperties"));
				m_inheritedProperties = copyModel.m_inheritedProperties != null ? new List<ControllerBase>(copyModel.m_inheritedProperties) : null; _changeList.Add(new ModelPropertyChange(this, "inheritedProperties"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			// The order is depth-first and grouped by list: points, then events, properties and
			// overridden properties, each item followed by its own descendants. With eventList
			// holding e1 and e2, where e1 has one sub-model s1 and the other lists are empty, the
			// result is the base entries, e1, s1, e2. Null items are skipped.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMObject_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMObject_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			// Children of all four lists are deleted, in list order, before the base clean-up
			// runs.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { subModel.Delete(); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { subModel.Delete(); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { subModel.Delete(); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Destroy and Dispose loop over a fresh copy of each list. If a child alters the list
			// during the call, the loop is unaffected; enumerating the live list would throw
			// InvalidOperationException.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in new List<GMPoint_Model>(m_physicsShapePoints)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in new List<GMEvent_Model>(m_eventList)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in new List<GMObjectProperty_Model>(m_properties)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in new List<GMOverriddenProperty_Model>(m_overriddenProperties)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in new List<GMPoint_Model>(m_physicsShapePoints)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in new List<GMEvent_Model>(m_eventList)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in new List<GMObjectProperty_Model>(m_properties)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in new List<GMOverriddenProperty_Model>(m_overriddenProperties)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			// List changes are restored by field name only when a delta is stored under
			// _configName; otherwise the lists are left as they are. In both cases the base push
			// runs afterwards.
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_physicsShapePoints, "physicsShapePoints");
				config.RestoreListChanges(m_eventList, "eventList");
				config.RestoreListChanges(m_properties, "properties");
				config.RestoreListChanges(m_overriddenProperties, "overriddenProperties");
				config.RestoreListChanges(m_inheritedProperties, "inheritedProperties");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// With an empty ConfigStack nothing is enumerated. The top delta is peeked, not
			// popped, and read before the base pop runs, so the list changes go to the config that
			// was on top on entry.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_physicsShapePoints, "physicsShapePoints");
				config.EnumerateListChanges(m_eventList, "eventList");
				config.EnumerateListChanges(m_properties, "properties");
				config.EnumerateListChanges(m_overriddenProperties, "overriddenProperties");
				config.EnumerateListChanges(m_inheritedProperties, "inheritedProperties");
			}
			base.PopConfig_Collections();
		}

		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			// Adds to the base's names each of the four model lists that has delta changes for
			// _configName. For example, a change only in eventList adds just "eventList".
			if (ListHasDeltaChanges(m_physicsShapePoints, _configName)) { fieldNames.Add("physicsShapePoints"); }
			if (ListHasDeltaChanges(m_eventList, _configName)) { fieldNames.Add("eventList"); }
			if (ListHasDeltaChanges(m_properties, _configName)) { fieldNames.Add("properties"); }
			if (ListHasDeltaChanges(m_overriddenProperties, _configName)) { fieldNames.Add("overriddenProperties"); }
			return fieldNames;
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			// The reflected method is invoked on every non-null child, list by list in order, with
			// the same _params array for each call.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			// Every child is handed the same dictionary, so the deltas of the whole subtree gather
			// in one structure.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			// Each child's delta for _config is cleared before the base clears its own part.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		protected override bool CheckSubMVCDirty()
		{
			// Stops at the first dirty child in list order and returns true without asking the
			// base. Only when no child is dirty does the base decide.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			// Passes the flag down to every child, with the second argument true, before the base
			// applies it.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		public override void RegisterSubMVCModels()
		{
			// Each child is registered with ModelManager, which is skipped when ModelManager is
			// null, and is then asked to register its own sub-models. Registration thus reaches
			// the whole tree depth-first before the base part runs.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			// Mirrors RegisterSubMVCModels, using ReregisterObject for each child.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			// Children are finalised, list by list, before the base.
			if (m_physicsShapePoints != null) { foreach (GMPoint_Model subModel in m_physicsShapePoints) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_eventList != null) { foreach (GMEvent_Model subModel in m_eventList) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_properties != null) { foreach (GMObjectProperty_Model subModel in m_properties) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_overriddenProperties != null) { foreach (GMOverriddenProperty_Model subModel in m_overriddenProperties) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// A typed Clone that hides the base one. The cast throws InvalidCastException if
		/// base.Clone returns something other than a GMObject_Model.
		/// </summary>
		public new GMObject_Model Clone() { return (GMObject_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
