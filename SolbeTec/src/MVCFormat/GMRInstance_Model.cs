/*
 * Holds the data of one placed instance: its object reference, creation-code settings, colour,
 * rotation, scale, image index and speed, and flips. It also holds two lists, overridden property
 * models and their controllers. It extends GMRItem_Model and is built with a null room view. Each
 * scalar property reads through GetConfigProperty, writes through SetConfigProperty, and raises a
 * change named after itself. The GMOverriddenProperty_Model entries in m_properties are its
 * sub-models, so lifecycle, dirty, registration and config-delta calls visit them first and then
 * pass on to the base; m_propertyControllers is only copied and has its list changes pushed and
 * popped with configs.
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
	/// Data of a GMRInstance: the values its controller (GMRInstance_Controller) edits and its view
	/// (GMRInstance_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMRInstance_Model : GMRItem_Model
	{
		/// <summary>
		/// Hides the base static and is parsed from "1.0" on every read; the two plain constructors
		/// write it into m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private Boolean m_IsDnD;
		private Boolean m_inheritCode;
		private GMObject_View m_objectView;
		private Guid m_objId;
		private String m_creationCodeFile;
		private String m_creationCodeType;
		private SolbeTec.Core.Utils.Colour m_colour;
		private Single m_rotation;
		private Single m_scaleX;
		private Single m_scaleY;
		private Int32 m_imageIndex;
		private Single m_imageSpeed;
		private Boolean m_flipX;
		private Boolean m_flipY;
		/// <summary>
		/// These are owned sub-models: Copy deep-clones them and every lifecycle and dirty hook
		/// walks them, skipping null entries.
		/// </summary>
		private List<GMOverriddenProperty_Model> m_properties = new List<GMOverriddenProperty_Model>();
		/// <summary>
		/// These are not treated as sub-models. Copy and OverwriteWithModel both copy this list
		/// shallowly, so the copy shares the same controller objects.
		/// </summary>
		private List<GMOverriddenProperty_Controller> m_propertyControllers = new List<GMOverriddenProperty_Controller>();

		/// <summary>
		/// The controller and view are created on first read; the as-cast gives null if
		/// CreateAccess returns another type.
		/// </summary>
		public new GMRInstance_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRInstance_Controller; } }
		public new GMRInstance_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRInstance_View; } }

		public new Type parentType { get { return typeof(GMRItem_Model); } }
		public new GMRItem_Model parent { get { return this; } }

		#region Construction
		/// <summary>
		/// Passes a null GMRoom_View to the base constructor; the cast picks the base overload that
		/// takes a room view.
		/// </summary>
		public GMRInstance_Model() : base((GMRoom_View)null)
		{
			m_modelName = "GMRInstance";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Same null room view as above, with the id and ModelManager handed to the base.
		/// </summary>
		public GMRInstance_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager, (GMRoom_View)null)
		{
			m_modelName = "GMRInstance";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The cloning constructor sets only the model name; m_mvcversion is not reset here.
		/// </summary>
		public GMRInstance_Model(Guid _id, ModelManager _pModelManager, GMRInstance_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRInstance";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public Boolean IsDnD
		{
			get { return (Boolean)GetConfigProperty("IsDnD", m_IsDnD); }
			// All scalar setters follow one rule. They are ignored while m_locked or m_deleted is
			// set, or when ComparePropertyValue finds the new value equal to the current getter
			// value; otherwise they store through SetConfigProperty and then fire the change
			// event.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, IsDnD)) { SetConfigProperty("IsDnD", value, ref m_IsDnD); Throw_OnChange("IsDnD"); } }
		}

		[DataMember]
		public Boolean inheritCode
		{
			get { return (Boolean)GetConfigProperty("inheritCode", m_inheritCode); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritCode)) { SetConfigProperty("inheritCode", value, ref m_inheritCode); Throw_OnChange("inheritCode"); } }
		}

		[DataMember]
		public GMObject_View objectView
		{
			get { return (GMObject_View)GetConfigProperty("objectView", m_objectView); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, objectView)) { SetConfigProperty("objectView", value, ref m_objectView); Throw_OnChange("objectView"); } }
		}

		[DataMember]
		public Guid objId
		{
			get { return (Guid)GetConfigProperty("objId", m_objId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, objId)) { SetConfigProperty("objId", value, ref m_objId); Throw_OnChange("objId"); } }
		}

		[DataMember]
		public String creationCodeFile
		{
			get { return (String)GetConfigProperty("creationCodeFile", m_creationCodeFile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, creationCodeFile)) { SetConfigProperty("creationCodeFile", value, ref m_creationCodeFile); Throw_OnChange("creationCodeFile"); } }
		}

		[DataMember]
		public String creationCodeType
		{
			get { return (String)GetConfigProperty("creationCodeType", m_creationCodeType); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, creationCodeType)) { SetConfigProperty("creationCodeType", value, ref m_creationCodeType); Throw_OnChange("creationCodeType"); } }
		}

		[DataMember]
		public SolbeTec.Core.Utils.Colour colour
		{
			get { return (SolbeTec.Core.Utils.Colour)GetConfigProperty("colour", m_colour); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, colour)) { SetConfigProperty("colour", value, ref m_colour); Throw_OnChange("colour"); } }
		}

		[DataMember]
		public Single rotation
		{
			get { return (Single)GetConfigProperty("rotation", m_rotation); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, rotation)) { SetConfigProperty("rotation", value, ref m_rotation); Throw_OnChange("rotation"); } }
		}

		[DataMember]
		public Single scaleX
		{
			get { return (Single)GetConfigProperty("scaleX", m_scaleX); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, scaleX)) { SetConfigProperty("scaleX", value, ref m_scaleX); Throw_OnChange("scaleX"); } }
		}

		[DataMember]
		public Single scaleY
		{
			get { return (Single)GetConfigProperty("scaleY", m_scaleY); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, scaleY)) { SetConfigProperty("scaleY", value, ref m_scaleY); Throw_OnChange("scaleY"); } }
		}

		[DataMember]
		public Int32 imageIndex
		{
			get { return (Int32)GetConfigProperty("imageIndex", m_imageIndex); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, imageIndex)) { SetConfigProperty("imageIndex", value, ref m_imageIndex); Throw_OnChange("imageIndex"); } }
		}

		[DataMember]
		public Single imageSpeed
		{
			get { return (Single)GetConfigProperty("imageSpeed", m_imageSpeed); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, imageSpeed)) { SetConfigProperty("imageSpeed", value, ref m_imageSpeed); Throw_OnChange("imageSpeed"); } }
		}

		[DataMember]
		public Boolean flipX
		{
			get { return (Boolean)GetConfigProperty("flipX", m_flipX); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, flipX)) { SetConfigProperty("flipX", value, ref m_flipX); Throw_OnChange("flipX"); } }
		}

		[DataMember]
		public Boolean flipY
		{
			get { return (Boolean)GetConfigProperty("flipY", m_flipY); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, flipY)) { SetConfigProperty("flipY", value, ref m_flipY); Throw_OnChange("flipY"); } }
		}

		[DataMember]
		public List<GMOverriddenProperty_Model> properties
		{
			get { return (List<GMOverriddenProperty_Model>)GetConfigProperty("properties", m_properties); }
			// The list setters have no equality check, so reassigning the same list still raises
			// the event.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("properties", value, ref m_properties); Throw_OnChange("properties"); } }
		}

		[DataMember]
		public List<GMOverriddenProperty_Controller> propertyControllers
		{
			get { return (List<GMOverriddenProperty_Controller>)GetConfigProperty("propertyControllers", m_propertyControllers); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("propertyControllers", value, ref m_propertyControllers); Throw_OnChange("propertyControllers"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Copies the base fields first, then copies each scalar only when ComparePropertyValue
		/// says it differs. For example, scaleX 1 here and 2 in the source sets 2 and raises
		/// "scaleX" if _sendEvents is true, while equal values raise nothing.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRInstance_Model copyModel = _copyModel as GMRInstance_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_IsDnD, copyModel.m_IsDnD)) { m_IsDnD = copyModel.m_IsDnD; if (_sendEvents) { Throw_OnChange("IsDnD"); } }
				if (!ComparePropertyValue(m_inheritCode, copyModel.m_inheritCode)) { m_inheritCode = copyModel.m_inheritCode; if (_sendEvents) { Throw_OnChange("inheritCode"); } }
				if (!ComparePropertyValue(m_objectView, copyModel.m_objectView)) { m_objectView = copyModel.m_objectView; if (_sendEvents) { Throw_OnChange("objectView"); } }
				if (!ComparePropertyValue(m_objId, copyModel.m_objId)) { m_objId = copyModel.m_objId; if (_sendEvents) { Throw_OnChange("objId"); } }
				if (!ComparePropertyValue(m_creationCodeFile, copyModel.m_creationCodeFile)) { m_creationCodeFile = copyModel.m_creationCodeFile; if (_sendEvents) { Throw_OnChange("creationCodeFile"); } }
				if (!ComparePropertyValue(m_creationCodeType, copyModel.m_creationCodeType)) { m_creationCodeType = copyModel.m_creationCodeType; if (_sendEvents) { Throw_OnChange("creationCodeType"); } }
				if (!ComparePropertyValue(m_colour, copyModel.m_colour)) { m_colour = copyModel.m_colour; if (_sendEvents) { Throw_OnChange("colour"); } }
				if (!ComparePropertyValue(m_rotation, copyModel.m_rotation)) { m_rotation = copyModel.m_rotation; if (_sendEvents) { Throw_OnChange("rotation"); } }
				if (!ComparePropertyValue(m_scaleX, copyModel.m_scaleX)) { m_scaleX = copyModel.m_scaleX; if (_sendEvents) { Throw_OnChange("scaleX"); } }
				if (!ComparePropertyValue(m_scaleY, copyModel.m_scaleY)) { m_scaleY = copyModel.m_scaleY; if (_sendEvents) { Throw_OnChange("scaleY"); } }
				if (!ComparePropertyValue(m_imageIndex, copyModel.m_imageIndex)) { m_imageIndex = copyModel.m_imageIndex; if (_sendEvents) { Throw_OnChange("imageIndex"); } }
				if (!ComparePropertyValue(m_imageSpeed, copyModel.m_imageSpeed)) { m_imageSpeed = copyModel.m_imageSpeed; if (_sendEvents) { Throw_OnChange("imageSpeed"); } }
				if (!ComparePropertyValue(m_flipX, copyModel.m_flipX)) { m_flipX = copyModel.m_flipX; if (_sendEvents) { Throw_OnChange("flipX"); } }
				if (!ComparePropertyValue(m_flipY, copyModel.m_flipY)) { m_flipY = copyModel.m_flipY; if (_sendEvents) { Throw_OnChange("flipY"); } }
				// Each overridden property is deep-cloned through Clone and nulls are kept. The
				// event fires whenever _sendEvents is true, even for identical lists.
				m_properties = copyModel.m_properties?.ConvertAll(_m => _m != null ? (GMOverriddenProperty_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("properties"); }
				// A shallow copy: the new list holds the source's own controller objects, and a
				// null source list makes this one null.
				m_propertyControllers = copyModel.m_propertyControllers != null ? new List<GMOverriddenProperty_Controller>(copyModel.m_propertyControllers) : null; if (_sendEvents) { Throw_OnChange("propertyControllers"); }
			}
		}

		/// <summary>
		/// Follows the same field-by-field rules as Copy, but appends changes to _changeList
		/// instead of raising events, so the caller decides when to announce them.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRInstance_Model copyModel = _copyModel as GMRInstance_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_IsDnD, copyModel.m_IsDnD)) { m_IsDnD = copyModel.m_IsDnD; _changeList.Add(new ModelPropertyChange(this, "IsDnD")); }
				if (!ComparePropertyValue(m_inheritCode, copyModel.m_inheritCode)) { m_inheritCode = copyModel.m_inheritCode; _changeList.Add(new ModelPropertyChange(this, "inheritCode")); }
				if (!ComparePropertyValue(m_objectView, copyModel.m_objectView)) { m_objectView = copyModel.m_objectView; _changeList.Add(new ModelPropertyChange(this, "objectView")); }
				if (!ComparePropertyValue(m_objId, copyModel.m_objId)) { m_objId = copyModel.m_objId; _changeList.Add(new ModelPropertyChange(this, "objId")); }
				if (!ComparePropertyValue(m_creationCodeFile, copyModel.m_creationCodeFile)) { m_creationCodeFile = copyModel.m_creationCodeFile; _changeList.Add(new ModelPropertyChange(this, "creationCodeFile")); }
				if (!ComparePropertyValue(m_creationCodeType, copyModel.m_creationCodeType)) { m_creationCodeType = copyModel.m_creationCodeType; _changeList.Add(new ModelPropertyChange(this, "creationCodeType")); }
				if (!ComparePropertyValue(m_colour, copyModel.m_colour)) { m_colour = copyModel.m_colour; _changeList.Add(new ModelPropertyChange(this, "colour")); }
				if (!ComparePropertyValue(m_rotation, copyModel.m_rotation)) { m_rotation = copyModel.m_rotation; _changeList.Add(new ModelPropertyChange(this, "rotation")); }
				if (!ComparePropertyValue(m_scaleX, copyModel.m_scaleX)) { m_scaleX = copyModel.m_scaleX; _changeList.Add(new ModelPropertyChange(this, "scaleX")); }
				if (!ComparePropertyValue(m_scaleY, copyModel.m_scaleY)) { m_scaleY = copyModel.m_scaleY; _changeList.Add(new ModelPropertyChange(this, "scaleY")); }
				if (!ComparePropertyValue(m_imageIndex, copyModel.m_imageIndex)) { m_imageIndex = copyModel.m_imageIndex; _changeList.Add(new ModelPropertyChange(this, "imageIndex")); }
				if (!ComparePropertyValue(m_imageSpeed, copyModel.m_imageSpeed)) { m_imageSpeed = copyModel.m_imageSpeed; _changeList.Add(new ModelPropertyChange(this, "imageSpeed")); }
				if (!ComparePropertyValue(m_flipX, copyModel.m_flipX)) { m_flipX = copyModel.m_flipX; _changeList.Add(new ModelPropertyChange(this, "flipX")); }
				if (!ComparePropertyValue(m_flipY, copyModel.m_flipY)) { m_flipY = copyModel.m_flipY; _changeList.Add(new ModelPropertyChange(this, "flipY")); }
				// Both lists are always recorded as changed, so _changeList must be non-null
				// whenever _copyModel is a GMRInstance_Model. Both lists are shallow copies that
				// share the source's entries, unlike Copy's cloned m_properties.
				m_properties = copyModel.m_properties != null ? new List<GMOverriddenProperty_Model>(copyModel.m_properties) : null; _changeList.Add(new ModelPropertyChange(this, "properties"));
				m_propertyControllers = copyModel.m_propertyControllers != null ? new List<GMOverriddenProperty_Controller>(copyModel.m_propertyControllers) : null; _changeList.Add(new ModelPropertyChange(this, "propertyControllers"));
			}
		}

		/// <summary>
		/// Pre-order: with properties [P1, P2] the result is the base list, then P1 and its
		/// sub-models, then P2 and its sub-models.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRInstance_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRInstance_View)); }

		/// <summary>
		/// Deletes the children first, iterating the live list; the Destroy and Dispose hooks below
		/// iterate a snapshot instead.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		/// <summary>
		/// A snapshot of m_properties is iterated so that a child removing itself during Destroy or
		/// Dispose cannot break the enumeration with InvalidOperationException.
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in new List<GMOverriddenProperty_Model>(m_properties)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in new List<GMOverriddenProperty_Model>(m_properties)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Both lists have their stored changes restored only when a delta exists under
		/// _configName; then the base restores its own.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_properties, "properties");
				config.RestoreListChanges(m_propertyControllers, "propertyControllers");
			}
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// Peeks at the top config delta without removing it and records both lists' changes into
		/// it; nothing happens when the stack is empty.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_properties, "properties");
				config.EnumerateListChanges(m_propertyControllers, "propertyControllers");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Adds "properties" to the names the base reported when ListHasDeltaChanges finds changes
		/// for that config.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_properties, _configName)) { fieldNames.Add("properties"); }
			return fieldNames;
		}

		/// <summary>
		/// Invokes the reflected method on each non-null overridden property with the same argument
		/// array. The method must suit those models, or MethodBase.Invoke throws.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// Lets each overridden property add its config deltas into the shared dictionary, which is
		/// keyed by config name and then by Guid.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		/// <summary>
		/// Clears the named config's delta on the children before the base clears its own.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Returns true at the first dirty overridden property and skips the base check; otherwise
		/// the base decides.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Passes the flag to every child, with true as the second argument, before the base
		/// applies it.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Each child is registered with the ModelManager before its own sub-models are. When
		/// ModelManager is null only the recursion runs.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		/// <summary>
		/// Mirrors RegisterSubMVCModels but uses ReregisterObject.
		/// </summary>
		internal override void ReregisterSubMVCModels()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Children are finalised before this model.
		/// </summary>
		public override void Finalise()
		{
			if (m_properties != null) { foreach (GMOverriddenProperty_Model subModel in m_properties) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// Hides the base Clone and casts its result, which throws InvalidCastException if
		/// base.Clone returns some other type.
		/// </summary>
		public new GMRInstance_Model Clone() { return (GMRInstance_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
