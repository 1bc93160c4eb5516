/*
 * Stores a sequence track's settings and its child models (owned resources, sub-tracks and
 * events), and creates controller and view access objects lazily through CreateAccess. Each
 * property reads through GetConfigProperty and writes through SetConfigProperty and
 * Throw_OnChange, keyed by the property's name, and ignores writes while the model is locked or
 * deleted. Copy and OverwriteWithModel pull another track's fields into this one: Copy raises
 * change events, and OverwriteWithModel lists the changes instead. The remaining overrides carry
 * each lifecycle, config, dirty and registration call to every non-null child. They walk the lists
 * in the order owned resources, tracks, events, mostly before the base call.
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
	/// Data of a GMBaseTrack: the values its controller (GMBaseTrack_Controller) edits and its view
	/// (GMBaseTrack_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMBaseTrack_Model : ModelBase
	{
		/// <summary>
		/// The version is parsed on every read, so each call returns a new MVCVersion. The first
		/// two constructors store it in m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private string m_displayName = "";
		private string m_name = "";
		/// <summary>
		/// This is kept apart from name, and setting name leaves it unchanged.
		/// </summary>
		private int m_nameHashCode;
		private SolbeTec.MVC.Sequences.eBuiltinTrack m_builtinName;
		private SolbeTec.MVC.Sequences.eTrackTraits m_traits;
		private SolbeTec.MVC.Sequences.eInterpolationMode m_interpolation;
		private bool m_allowChildren;
		private bool m_allowParameters;
		private bool m_allowReorder;
		/// <summary>
		/// Holds the parent's controller, not its model. Copy and OverwriteWithModel share this
		/// reference rather than cloning it.
		/// </summary>
		private GMBaseTrack_Controller m_parentTrack;
		private bool m_hasCanvasElement;
		private bool m_isCanvasElementPersistent;
		private bool m_isCanvasElementActive;
		/// <summary>
		/// The three child lists start empty, but Copy, OverwriteWithModel or the setters can make
		/// them null. That is why every walk below checks for null first.
		/// </summary>
		private List<ModelBase> m_ownedResourceModels = new List<ModelBase>();
		private List<GMBaseTrack_Model> m_tracks = new List<GMBaseTrack_Model>();
		private List<GMEvent_Model> m_events = new List<GMEvent_Model>();

		/// <summary>
		/// new hides the base member. The access object is made on first read and then cached in
		/// m_controller; the view below works the same way.
		/// </summary>
		public new GMBaseTrack_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMBaseTrack_Controller; } }
		public new GMBaseTrack_View view { get { if (m_view == null) { CreateView(); } return m_view as GMBaseTrack_View; } }

		/// <summary>
		/// parentType names ModelBase, and parent returns this model itself.
		/// </summary>
		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }

		#region Construction
		public GMBaseTrack_Model() : base()
		{
			m_modelName = "GMBaseTrack";
			m_mvcversion = LatestMVCVersion;
		}

		public GMBaseTrack_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMBaseTrack";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Unlike the other two constructors, this one does not set m_mvcversion.
		/// </summary>
		public GMBaseTrack_Model(Guid _id, ModelManager _pModelManager, GMBaseTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMBaseTrack";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public string displayName
		{
			// The getter hands the backing field to GetConfigProperty and casts the result. The
			// setter does nothing while the model is locked or deleted, or when the value equals
			// the current getter value. Otherwise it stores through SetConfigProperty and raises
			// Throw_OnChange with the same name string. Copy and OverwriteWithModel use the same
			// strings, so keep them in step when renaming a property.
			get { return (string)GetConfigProperty("displayName", m_displayName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, displayName)) { SetConfigProperty("displayName", value, ref m_displayName); Throw_OnChange("displayName"); } }
		}

		[DataMember]
		public string name
		{
			get { return (string)GetConfigProperty("name", m_name); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, name)) { SetConfigProperty("name", value, ref m_name); Throw_OnChange("name"); } }
		}

		[DataMember]
		public int nameHashCode
		{
			get { return (int)GetConfigProperty("nameHashCode", m_nameHashCode); }
			// Each scalar property below follows the displayName pattern with its own name string.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, nameHashCode)) { SetConfigProperty("nameHashCode", value, ref m_nameHashCode); Throw_OnChange("nameHashCode"); } }
		}

		[DataMember]
		public SolbeTec.MVC.Sequences.eBuiltinTrack builtinName
		{
			get { return (SolbeTec.MVC.Sequences.eBuiltinTrack)GetConfigProperty("builtinName", m_builtinName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, builtinName)) { SetConfigProperty("builtinName", value, ref m_builtinName); Throw_OnChange("builtinName"); } }
		}

		[DataMember]
		public SolbeTec.MVC.Sequences.eTrackTraits traits
		{
			get { return (SolbeTec.MVC.Sequences.eTrackTraits)GetConfigProperty("traits", m_traits); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, traits)) { SetConfigProperty("traits", value, ref m_traits); Throw_OnChange("traits"); } }
		}

		[DataMember]
		public SolbeTec.MVC.Sequences.eInterpolationMode interpolation
		{
			get { return (SolbeTec.MVC.Sequences.eInterpolationMode)GetConfigProperty("interpolation", m_interpolation); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, interpolation)) { SetConfigProperty("interpolation", value, ref m_interpolation); Throw_OnChange("interpolation"); } }
		}

		/// <summary>
		/// This property is virtual, so a subclass may replace its getter and setter; the same
		/// holds for allowParameters and the three canvas flags.
		/// </summary>
		[DataMember]
		public virtual bool allowChildren
		{
			get { return (bool)GetConfigProperty("allowChildren", m_allowChildren); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, allowChildren)) { SetConfigProperty("allowChildren", value, ref m_allowChildren); Throw_OnChange("allowChildren"); } }
		}

		[DataMember]
		public virtual bool allowParameters
		{
			get { return (bool)GetConfigProperty("allowParameters", m_allowParameters); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, allowParameters)) { SetConfigProperty("allowParameters", value, ref m_allowParameters); Throw_OnChange("allowParameters"); } }
		}

		[DataMember]
		public bool allowReorder
		{
			get { return (bool)GetConfigProperty("allowReorder", m_allowReorder); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, allowReorder)) { SetConfigProperty("allowReorder", value, ref m_allowReorder); Throw_OnChange("allowReorder"); } }
		}

		[DataMember]
		public GMBaseTrack_Controller parentTrack
		{
			get { return (GMBaseTrack_Controller)GetConfigProperty("parentTrack", m_parentTrack); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentTrack)) { SetConfigProperty("parentTrack", value, ref m_parentTrack); Throw_OnChange("parentTrack"); } }
		}

		[DataMember]
		public virtual bool hasCanvasElement
		{
			get { return (bool)GetConfigProperty("hasCanvasElement", m_hasCanvasElement); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hasCanvasElement)) { SetConfigProperty("hasCanvasElement", value, ref m_hasCanvasElement); Throw_OnChange("hasCanvasElement"); } }
		}

		[DataMember]
		public virtual bool isCanvasElementPersistent
		{
			get { return (bool)GetConfigProperty("isCanvasElementPersistent", m_isCanvasElementPersistent); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isCanvasElementPersistent)) { SetConfigProperty("isCanvasElementPersistent", value, ref m_isCanvasElementPersistent); Throw_OnChange("isCanvasElementPersistent"); } }
		}

		[DataMember]
		public virtual bool isCanvasElementActive
		{
			get { return (bool)GetConfigProperty("isCanvasElementActive", m_isCanvasElementActive); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isCanvasElementActive)) { SetConfigProperty("isCanvasElementActive", value, ref m_isCanvasElementActive); Throw_OnChange("isCanvasElementActive"); } }
		}

		[DataMember]
		public List<ModelBase> ownedResourceModels
		{
			get { return (List<ModelBase>)GetConfigProperty("ownedResourceModels", m_ownedResourceModels); }
			// List setters skip the equality check, so even assigning the same list stores it
			// again and raises a change.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("ownedResourceModels", value, ref m_ownedResourceModels); Throw_OnChange("ownedResourceModels"); } }
		}

		[DataMember]
		public List<GMBaseTrack_Model> tracks
		{
			get { return (List<GMBaseTrack_Model>)GetConfigProperty("tracks", m_tracks); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("tracks", value, ref m_tracks); Throw_OnChange("tracks"); } }
		}

		[DataMember]
		public List<GMEvent_Model> events
		{
			get { return (List<GMEvent_Model>)GetConfigProperty("events", m_events); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("events", value, ref m_events); Throw_OnChange("events"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// base.Copy runs first. If _copyModel is not a GMBaseTrack_Model, only the base part is
		/// copied. Fields are written directly, which bypasses the locked and deleted checks and
		/// SetConfigProperty. Each event is raised only for a value that differed, and only when
		/// _sendEvents is true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMBaseTrack_Model copyModel = _copyModel as GMBaseTrack_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_displayName, copyModel.m_displayName)) { m_displayName = copyModel.m_displayName; if (_sendEvents) { Throw_OnChange("displayName"); } }
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; if (_sendEvents) { Throw_OnChange("name"); } }
				if (!ComparePropertyValue(m_nameHashCode, copyModel.m_nameHashCode)) { m_nameHashCode = copyModel.m_nameHashCode; if (_sendEvents) { Throw_OnChange("nameHashCode"); } }
				if (!ComparePropertyValue(m_builtinName, copyModel.m_builtinName)) { m_builtinName = copyModel.m_builtinName; if (_sendEvents) { Throw_OnChange("builtinName"); } }
				if (!ComparePropertyValue(m_traits, copyModel.m_traits)) { m_traits = copyModel.m_traits; if (_sendEvents) { Throw_OnChange("traits"); } }
				if (!ComparePropertyValue(m_interpolation, copyModel.m_interpolation)) { m_interpolation = copyModel.m_interpolation; if (_sendEvents) { Throw_OnChange("interpolation"); } }
				if (!ComparePropertyValue(m_allowChildren, copyModel.m_allowChildren)) { m_allowChildren = copyModel.m_allowChildren; if (_sendEvents) { Throw_OnChange("allowChildren"); } }
				if (!ComparePropertyValue(m_allowParameters, copyModel.m_allowParameters)) { m_allowParameters = copyModel.m_allowParameters; if (_sendEvents) { Throw_OnChange("allowParameters"); } }
				if (!ComparePropertyValue(m_allowReorder, copyModel.m_allowReorder)) { m_allowReorder = copyModel.m_allowReorder; if (_sendEvents) { Throw_OnChange("allowReorder"); } }
				// Takes the same controller reference as the source.
				if (!ComparePropertyValue(m_parentTrack, copyModel.m_parentTrack)) { m_parentTrack = copyModel.m_parentTrack; if (_sendEvents) { Throw_OnChange("parentTrack"); } }
				if (!ComparePropertyValue(m_hasCanvasElement, copyModel.m_hasCanvasElement)) { m_hasCanvasElement = copyModel.m_hasCanvasElement; if (_sendEvents) { Throw_OnChange("hasCanvasElement"); } }
				if (!ComparePropertyValue(m_isCanvasElementPersistent, copyModel.m_isCanvasElementPersistent)) { m_isCanvasElementPersistent = copyModel.m_isCanvasElementPersistent; if (_sendEvents) { Throw_OnChange("isCanvasElementPersistent"); } }
				if (!ComparePropertyValue(m_isCanvasElementActive, copyModel.m_isCanvasElementActive)) { m_isCanvasElementActive = copyModel.m_isCanvasElementActive; if (_sendEvents) { Throw_OnChange("isCanvasElementActive"); } }
				// Child lists are deep copies: each element is cloned, null elements stay null,
				// and a null source list gives a null list here. Their change events are raised
				// whenever _sendEvents is true, even if nothing differed.
				m_ownedResourceModels = copyModel.m_ownedResourceModels?.ConvertAll(_m => _m != null ? (ModelBase)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("ownedResourceModels"); }
				m_tracks = copyModel.m_tracks?.ConvertAll(_m => _m != null ? (GMBaseTrack_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("tracks"); }
				m_events = copyModel.m_events?.ConvertAll(_m => _m != null ? (GMEvent_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("events"); }
			}
		}

		/// <summary>
		/// Walks the same fields as Copy, but records each difference in _changeList instead of
		/// raising an event.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMBaseTrack_Model copyModel = _copyModel as GMBaseTrack_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_displayName, copyModel.m_displayName)) { m_displayName = copyModel.m_displayName; _changeList.Add(new ModelPropertyChange(this, "displayName")); }
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; _changeList.Add(new ModelPropertyChange(this, "name")); }
				if (!ComparePropertyValue(m_nameHashCode, copyModel.m_nameHashCode)) { m_nameHashCode = copyModel.m_nameHashCode; _changeList.Add(new ModelPropertyChange(this, "nameHashCode")); }
				if (!ComparePropertyValue(m_builtinName, copyModel.m_builtinName)) { m_builtinName = copyModel.m_builtinName; _changeList.Add(new ModelPropertyChange(this, "builtinName")); }
				if (!ComparePropertyValue(m_traits, copyModel.m_traits)) { m_traits = copyModel.m_traits; _changeList.Add(new ModelPropertyChange(this, "traits")); }
				if (!ComparePropertyValue(m_interpolation, copyModel.m_interpolation)) { m_interpolation = copyModel.m_interpolation; _changeList.Add(new ModelPropertyChange(this, "interpolation")); }
				if (!ComparePropertyValue(m_allowChildren, copyModel.m_allowChildren)) { m_allowChildren = copyModel.m_allowChildren; _changeList.Add(new ModelPropertyChange(this, "allowChildren")); }
				if (!ComparePropertyValue(m_allowParameters, copyModel.m_allowParameters)) { m_allowParameters = copyModel.m_allowParameters; _changeList.Add(new ModelPropertyChange(this, "allowParameters")); }
				if (!ComparePropertyValue(m_allowReorder, copyModel.m_allowReorder)) { m_allowReorder = copyModel.m_allowReorder; _changeList.Add(new ModelPropertyChange(this, "allowReorder")); }
				if (!ComparePropertyValue(m_parentTrack, copyModel.m_parentTrack)) { m_parentTrack = copyModel.m_parentTrack; _changeList.Add(new ModelPropertyChange(this, "parentTrack")); }
				if (!ComparePropertyValue(m_hasCanvasElement, copyModel.m_hasCanvasElement)) { m_hasCanvasElement = copyModel.m_hasCanvasElement; _changeList.Add(new ModelPropertyChange(this, "hasCanvasElement")); }
				if (!ComparePropertyValue(m_isCanvasElementPersistent, copyModel.m_isCanvasElementPersistent)) { m_isCanvasElementPersistent = copyModel.m_isCanvasElementPersistent; _changeList.Add(new ModelPropertyChange(this, "isCanvasElementPersistent")); }
				if (!ComparePropertyValue(m_isCanvasElementActive, copyModel.m_isCanvasElementActive)) { m_isCanvasElementActive = copyModel.m_isCanvasElementActive; _changeList.Add(new ModelPropertyChange(this, "isCanvasElementActive")); }
				// Unlike Copy, each list here is a new list over the same child objects, not
				// clones. Each list is always added to _changeList, whether or not it changed.
				m_ownedResourceModels = copyModel.m_ownedResourceModels != null ? new List<ModelBase>(copyModel.m_ownedResourceModels) : null; _changeList.Add(new ModelPropertyChange(this, "ownedResourceModels"));
				m_tracks = copyModel.m_tracks != null ? new List<GMBaseTrack_Model>(copyModel.m_tracks) : null; _changeList.Add(new ModelPropertyChange(this, "tracks"));
				m_events = copyModel.m_events != null ? new List<GMEvent_Model>(copyModel.m_events) : null; _changeList.Add(new ModelPropertyChange(this, "events"));
			}
		}

		/// <summary>
		/// Returns the base list followed by each non-null child and then that child's own
		/// descendants, depth first. For example, tracks [T1, whose events are [E1]] with events
		/// [E2] adds T1, then E1, then E2.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMBaseTrack_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMBaseTrack_View)); }

		/// <summary>
		/// Deletes every child before calling the base, walking the live lists.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { subModel.Delete(); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { subModel.Delete(); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Walks a copy of each list, so changes made to a list while a child is destroyed
			// don't end the loop with an exception. DisposeMVCObjectReferences does the same.
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in new List<ModelBase>(m_ownedResourceModels)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in new List<GMBaseTrack_Model>(m_tracks)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in new List<GMEvent_Model>(m_events)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in new List<ModelBase>(m_ownedResourceModels)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in new List<GMBaseTrack_Model>(m_tracks)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in new List<GMEvent_Model>(m_events)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// List changes are restored only when ConfigDeltas holds an entry for _configName. The
		/// base call runs either way, after the lists.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_ownedResourceModels, "ownedResourceModels");
				config.RestoreListChanges(m_tracks, "tracks");
				config.RestoreListChanges(m_events, "events");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// Peek leaves the stack unchanged. The three lists are recorded into its top entry
			// before base.PopConfig_Collections runs, and with an empty stack only the base runs.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_ownedResourceModels, "ownedResourceModels");
				config.EnumerateListChanges(m_tracks, "tracks");
				config.EnumerateListChanges(m_events, "events");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Starts from the base's names and appends the name of each list that has delta changes
		/// for _configName.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_ownedResourceModels, _configName)) { fieldNames.Add("ownedResourceModels"); }
			if (ListHasDeltaChanges(m_tracks, _configName)) { fieldNames.Add("tracks"); }
			if (ListHasDeltaChanges(m_events, _configName)) { fieldNames.Add("events"); }
			return fieldNames;
		}

		/// <summary>
		/// Invokes the reflected _method on each non-null child with the same _params; this method
		/// does not invoke it on this model.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// Every child absorbs into the one shared dictionary.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		/// <summary>
		/// Clears _config on every child before the base call.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Returns true at the first dirty child and skips the rest. The base check runs only when
		/// no child is dirty.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Passes _dirty to every child, with true as the second SetDirty argument, and then calls
		/// the base.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// When ModelManager is null, children are not registered, but their own sub-models are
		/// still walked.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		/// <summary>
		/// Follows the same rules as RegisterSubMVCModels, but calls ReregisterObject.
		/// </summary>
		internal override void ReregisterSubMVCModels()
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Finalises every child first, then the base.
		/// </summary>
		public override void Finalise()
		{
			if (m_ownedResourceModels != null) { foreach (ModelBase subModel in m_ownedResourceModels) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_tracks != null) { foreach (GMBaseTrack_Model subModel in m_tracks) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_events != null) { foreach (GMEvent_Model subModel in m_events) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// new hides ModelBase.Clone and casts its result, so it throws InvalidCastException if the
		/// clone is not a GMBaseTrack_Model.
		/// </summary>
		public new GMBaseTrack_Model Clone() { return (GMBaseTrack_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
