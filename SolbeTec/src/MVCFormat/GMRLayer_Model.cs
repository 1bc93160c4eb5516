/*
 * Holds the data of a room layer: frozen and visibility flags, depth settings, grid size, name, a
 * nested list of sub-layers and a parent layer view. It also keeps a link to the owning room's
 * model. Properties read and write through GetConfigProperty and SetConfigProperty and raise a
 * change named after themselves. The MVC hooks recurse through m_layers, children before the base,
 * so a call on a top layer reaches every nested layer. The user-code methods walk the room's layer
 * tree to find the layer that holds this one, and list the controllers of the direct children.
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
	/// Data of a GMRLayer: the values its controller (GMRLayer_Controller) edits and its view
	/// (GMRLayer_View) shows.
	/// </summary>
	[DataContract]
	public class GMRLayer_Model : ModelBase
	{
		/// <summary>
		/// Parsed from "1.0" on every read; derived models hide it with their own.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private bool m_frozen;
		private bool m_hierarchyFrozen;
		private bool m_visible;
		private bool m_inheritVisibility;
		private bool m_hierarchyVisible;
		private int m_depth;
		private bool m_userdefined_depth;
		private bool m_inheritLayerDepth;
		private bool m_inheritLayerSettings;
		private int m_grid_x;
		private int m_grid_y;
		private string m_name = "";
		private bool m_inheritSubLayers;
		/// <summary>
		/// The sub-layers owned by this layer. Entries may be GMRLayer_Model subclasses, and each
		/// one is reached by the recursive hooks.
		/// </summary>
		private List<GMRLayer_Model> m_layers = new List<GMRLayer_Model>();
		private bool m_suppressLayerEvents;
		/// <summary>
		/// GMRInstanceLayer_Model hides this field rather than overriding it and keeps its own, so
		/// the base Copy only touches this one.
		/// </summary>
		private GMRLayer_View m_parentLayer;

		/// <summary>
		/// The controller and view are created on first read; the as-cast gives null if
		/// CreateAccess returns another type.
		/// </summary>
		public new GMRLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRLayer_Controller; } }
		public new GMRLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRLayer_View; } }

		/// <summary>
		/// These are plain, non-virtual members, and parent returns this object itself. Subclasses
		/// hide them with new, so which member runs depends on the static type of the reference.
		/// </summary>
		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }

		#region Construction
		public GMRLayer_Model() : base()
		{
			m_modelName = "GMRLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRLayer";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The cloning constructor sets only the model name and leaves m_mvcversion as it is.
		/// </summary>
		public GMRLayer_Model(Guid _id, ModelManager _pModelManager, GMRLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRLayer";
		}

		/// <summary>
		/// A layer made for a room: the room is kept so the layer can find the layer holding it.
		/// </summary>
		public GMRLayer_Model(GMRoom_View _ownerRoom) : this()
		{
			// Chaining to this() sets the model name and version before the room is resolved
			// through the ownerRoom setter.
			ownerRoom = _ownerRoom;
		}

		public GMRLayer_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom) : this(_id, _pModelManager)
		{
			// Same as the constructor above, with the id and ModelManager passed to the base.
			ownerRoom = _ownerRoom;
		}

		// The owning room's model, found from the view given (as GMRItem_Model does).
		public GMRoom_Model m_ownerRoom;

		/// <summary>
		/// Only the room model is stored and the view is read back from it, so the getter returns
		/// null when no room is set. m_ownerRoom is a public field without DataMember, so
		/// DataContract serialization leaves it out, and neither Copy nor OverwriteWithModel copies
		/// it.
		/// </summary>
		public GMRoom_View ownerRoom
		{
			get { return m_ownerRoom?.view; }
			// Takes the model from the view's BaseModel. If that is not a GMRoom_Model, it looks
			// the room up by the view's id in IDE.ms_ModelManager, which can still give null.
			// Assigning null clears the link.
			set { m_ownerRoom = value != null ? ((value.BaseModel as GMRoom_Model) ?? IDE.ms_ModelManager.FindObject<GMRoom_Model>(value.id)) : null; }
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public bool frozen
		{
			get { return (bool)GetConfigProperty("frozen", m_frozen); }
			// All scalar setters follow one rule. They are ignored while m_locked or m_deleted is
			// set, or when ComparePropertyValue finds the value equal to the current getter value;
			// otherwise they store through SetConfigProperty and then raise the change.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, frozen)) { SetConfigProperty("frozen", value, ref m_frozen); Throw_OnChange("frozen"); } }
		}

		[DataMember]
		public bool hierarchyFrozen
		{
			get { return (bool)GetConfigProperty("hierarchyFrozen", m_hierarchyFrozen); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hierarchyFrozen)) { SetConfigProperty("hierarchyFrozen", value, ref m_hierarchyFrozen); Throw_OnChange("hierarchyFrozen"); } }
		}

		[DataMember]
		public bool visible
		{
			get { return (bool)GetConfigProperty("visible", m_visible); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, visible)) { SetConfigProperty("visible", value, ref m_visible); Throw_OnChange("visible"); } }
		}

		[DataMember]
		public bool inheritVisibility
		{
			get { return (bool)GetConfigProperty("inheritVisibility", m_inheritVisibility); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritVisibility)) { SetConfigProperty("inheritVisibility", value, ref m_inheritVisibility); Throw_OnChange("inheritVisibility"); } }
		}

		[DataMember]
		public bool hierarchyVisible
		{
			get { return (bool)GetConfigProperty("hierarchyVisible", m_hierarchyVisible); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hierarchyVisible)) { SetConfigProperty("hierarchyVisible", value, ref m_hierarchyVisible); Throw_OnChange("hierarchyVisible"); } }
		}

		[DataMember]
		public int depth
		{
			get { return (int)GetConfigProperty("depth", m_depth); }
			// The depth is stored as given; no range is enforced here.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, depth)) { SetConfigProperty("depth", value, ref m_depth); Throw_OnChange("depth"); } }
		}

		[DataMember]
		public bool userdefined_depth
		{
			get { return (bool)GetConfigProperty("userdefined_depth", m_userdefined_depth); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, userdefined_depth)) { SetConfigProperty("userdefined_depth", value, ref m_userdefined_depth); Throw_OnChange("userdefined_depth"); } }
		}

		[DataMember]
		public bool inheritLayerDepth
		{
			get { return (bool)GetConfigProperty("inheritLayerDepth", m_inheritLayerDepth); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritLayerDepth)) { SetConfigProperty("inheritLayerDepth", value, ref m_inheritLayerDepth); Throw_OnChange("inheritLayerDepth"); } }
		}

		[DataMember]
		public bool inheritLayerSettings
		{
			get { return (bool)GetConfigProperty("inheritLayerSettings", m_inheritLayerSettings); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritLayerSettings)) { SetConfigProperty("inheritLayerSettings", value, ref m_inheritLayerSettings); Throw_OnChange("inheritLayerSettings"); } }
		}

		[DataMember]
		public int grid_x
		{
			get { return (int)GetConfigProperty("grid_x", m_grid_x); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, grid_x)) { SetConfigProperty("grid_x", value, ref m_grid_x); Throw_OnChange("grid_x"); } }
		}

		[DataMember]
		public int grid_y
		{
			get { return (int)GetConfigProperty("grid_y", m_grid_y); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, grid_y)) { SetConfigProperty("grid_y", value, ref m_grid_y); Throw_OnChange("grid_y"); } }
		}

		[DataMember]
		public string name
		{
			get { return (string)GetConfigProperty("name", m_name); }
			// The name is compared through ComparePropertyValue, so setting the same text again
			// raises nothing.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, name)) { SetConfigProperty("name", value, ref m_name); Throw_OnChange("name"); } }
		}

		[DataMember]
		public bool inheritSubLayers
		{
			get { return (bool)GetConfigProperty("inheritSubLayers", m_inheritSubLayers); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritSubLayers)) { SetConfigProperty("inheritSubLayers", value, ref m_inheritSubLayers); Throw_OnChange("inheritSubLayers"); } }
		}

		[DataMember]
		public List<GMRLayer_Model> layers
		{
			get { return (List<GMRLayer_Model>)GetConfigProperty("layers", m_layers); }
			// There is no equality check, so assigning a list always raises "layers". Adding to or
			// removing from the list in place bypasses this setter; LayersChanged raises the event
			// in that case.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("layers", value, ref m_layers); Throw_OnChange("layers"); } }
		}

		[DataMember]
		public bool suppressLayerEvents
		{
			get { return (bool)GetConfigProperty("suppressLayerEvents", m_suppressLayerEvents); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, suppressLayerEvents)) { SetConfigProperty("suppressLayerEvents", value, ref m_suppressLayerEvents); Throw_OnChange("suppressLayerEvents"); } }
		}

		[DataMember]
		public GMRLayer_View parentLayer
		{
			get { return (GMRLayer_View)GetConfigProperty("parentLayer", m_parentLayer); }
			// Typed as GMRLayer_View; GMRInstanceLayer_Model declares its own parentLayer with a
			// narrower view type.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentLayer)) { SetConfigProperty("parentLayer", value, ref m_parentLayer); Throw_OnChange("parentLayer"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Copies the base fields first, then copies each scalar field only when it differs,
		/// raising its event if _sendEvents is true. For example, grid_x 16 here and 32 in the
		/// source becomes 32 with a "grid_x" event.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRLayer_Model copyModel = _copyModel as GMRLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_frozen, copyModel.m_frozen)) { m_frozen = copyModel.m_frozen; if (_sendEvents) { Throw_OnChange("frozen"); } }
				if (!ComparePropertyValue(m_hierarchyFrozen, copyModel.m_hierarchyFrozen)) { m_hierarchyFrozen = copyModel.m_hierarchyFrozen; if (_sendEvents) { Throw_OnChange("hierarchyFrozen"); } }
				if (!ComparePropertyValue(m_visible, copyModel.m_visible)) { m_visible = copyModel.m_visible; if (_sendEvents) { Throw_OnChange("visible"); } }
				if (!ComparePropertyValue(m_inheritVisibility, copyModel.m_inheritVisibility)) { m_inheritVisibility = copyModel.m_inheritVisibility; if (_sendEvents) { Throw_OnChange("inheritVisibility"); } }
				if (!ComparePropertyValue(m_hierarchyVisible, copyModel.m_hierarchyVisible)) { m_hierarchyVisible = copyModel.m_hierarchyVisible; if (_sendEvents) { Throw_OnChange("hierarchyVisible"); } }
				if (!ComparePropertyValue(m_depth, copyModel.m_depth)) { m_depth = copyModel.m_depth; if (_sendEvents) { Throw_OnChange("depth"); } }
				if (!ComparePropertyValue(m_userdefined_depth, copyModel.m_userdefined_depth)) { m_userdefined_depth = copyModel.m_userdefined_depth; if (_sendEvents) { Throw_OnChange("userdefined_depth"); } }
				if (!ComparePropertyValue(m_inheritLayerDepth, copyModel.m_inheritLayerDepth)) { m_inheritLayerDepth = copyModel.m_inheritLayerDepth; if (_sendEvents) { Throw_OnChange("inheritLayerDepth"); } }
				if (!ComparePropertyValue(m_inheritLayerSettings, copyModel.m_inheritLayerSettings)) { m_inheritLayerSettings = copyModel.m_inheritLayerSettings; if (_sendEvents) { Throw_OnChange("inheritLayerSettings"); } }
				if (!ComparePropertyValue(m_grid_x, copyModel.m_grid_x)) { m_grid_x = copyModel.m_grid_x; if (_sendEvents) { Throw_OnChange("grid_x"); } }
				if (!ComparePropertyValue(m_grid_y, copyModel.m_grid_y)) { m_grid_y = copyModel.m_grid_y; if (_sendEvents) { Throw_OnChange("grid_y"); } }
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; if (_sendEvents) { Throw_OnChange("name"); } }
				if (!ComparePropertyValue(m_inheritSubLayers, copyModel.m_inheritSubLayers)) { m_inheritSubLayers = copyModel.m_inheritSubLayers; if (_sendEvents) { Throw_OnChange("inheritSubLayers"); } }
				// Sub-layers are deep-cloned through Clone, so the copy gets its own layer
				// objects, and "layers" is raised whenever events are on. m_ownerRoom is not part
				// of the copy.
				m_layers = copyModel.m_layers?.ConvertAll(_m => _m != null ? (GMRLayer_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("layers"); }
				if (!ComparePropertyValue(m_suppressLayerEvents, copyModel.m_suppressLayerEvents)) { m_suppressLayerEvents = copyModel.m_suppressLayerEvents; if (_sendEvents) { Throw_OnChange("suppressLayerEvents"); } }
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; if (_sendEvents) { Throw_OnChange("parentLayer"); } }
			}
		}

		/// <summary>
		/// Follows the same rules as Copy, but appends each change to _changeList rather than
		/// raising it.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRLayer_Model copyModel = _copyModel as GMRLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_frozen, copyModel.m_frozen)) { m_frozen = copyModel.m_frozen; _changeList.Add(new ModelPropertyChange(this, "frozen")); }
				if (!ComparePropertyValue(m_hierarchyFrozen, copyModel.m_hierarchyFrozen)) { m_hierarchyFrozen = copyModel.m_hierarchyFrozen; _changeList.Add(new ModelPropertyChange(this, "hierarchyFrozen")); }
				if (!ComparePropertyValue(m_visible, copyModel.m_visible)) { m_visible = copyModel.m_visible; _changeList.Add(new ModelPropertyChange(this, "visible")); }
				if (!ComparePropertyValue(m_inheritVisibility, copyModel.m_inheritVisibility)) { m_inheritVisibility = copyModel.m_inheritVisibility; _changeList.Add(new ModelPropertyChange(this, "inheritVisibility")); }
				if (!ComparePropertyValue(m_hierarchyVisible, copyModel.m_hierarchyVisible)) { m_hierarchyVisible = copyModel.m_hierarchyVisible; _changeList.Add(new ModelPropertyChange(this, "hierarchyVisible")); }
				if (!ComparePropertyValue(m_depth, copyModel.m_depth)) { m_depth = copyModel.m_depth; _changeList.Add(new ModelPropertyChange(this, "depth")); }
				if (!ComparePropertyValue(m_userdefined_depth, copyModel.m_userdefined_depth)) { m_userdefined_depth = copyModel.m_userdefined_depth; _changeList.Add(new ModelPropertyChange(this, "userdefined_depth")); }
				if (!ComparePropertyValue(m_inheritLayerDepth, copyModel.m_inheritLayerDepth)) { m_inheritLayerDepth = copyModel.m_inheritLayerDepth; _changeList.Add(new ModelPropertyChange(this, "inheritLayerDepth")); }
				if (!ComparePropertyValue(m_inheritLayerSettings, copyModel.m_inheritLayerSettings)) { m_inheritLayerSettings = copyModel.m_inheritLayerSettings; _changeList.Add(new ModelPropertyChange(this, "inheritLayerSettings")); }
				if (!ComparePropertyValue(m_grid_x, copyModel.m_grid_x)) { m_grid_x = copyModel.m_grid_x; _changeList.Add(new ModelPropertyChange(this, "grid_x")); }
				if (!ComparePropertyValue(m_grid_y, copyModel.m_grid_y)) { m_grid_y = copyModel.m_grid_y; _changeList.Add(new ModelPropertyChange(this, "grid_y")); }
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; _changeList.Add(new ModelPropertyChange(this, "name")); }
				if (!ComparePropertyValue(m_inheritSubLayers, copyModel.m_inheritSubLayers)) { m_inheritSubLayers = copyModel.m_inheritSubLayers; _changeList.Add(new ModelPropertyChange(this, "inheritSubLayers")); }
				// A shallow list copy that shares the source's layer objects. It is always
				// recorded as a change, so _changeList must be non-null for any GMRLayer_Model
				// source.
				m_layers = copyModel.m_layers != null ? new List<GMRLayer_Model>(copyModel.m_layers) : null; _changeList.Add(new ModelPropertyChange(this, "layers"));
				if (!ComparePropertyValue(m_suppressLayerEvents, copyModel.m_suppressLayerEvents)) { m_suppressLayerEvents = copyModel.m_suppressLayerEvents; _changeList.Add(new ModelPropertyChange(this, "suppressLayerEvents")); }
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; _changeList.Add(new ModelPropertyChange(this, "parentLayer")); }
			}
		}

		/// <summary>
		/// Depth-first, each parent before its subtree: layers [L1 [L1a], L2] give the base items,
		/// then L1, L1a, L2. An instance layer calls this first and appends its instances after.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRLayer_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRLayer_View)); }

		/// <summary>
		/// Iterates the live list; Destroy and Dispose below iterate a snapshot.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		/// <summary>
		/// A snapshot of m_layers is iterated so that a sub-layer removing itself during Destroy or
		/// Dispose cannot break the enumeration with InvalidOperationException.
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in new List<GMRLayer_Model>(m_layers)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in new List<GMRLayer_Model>(m_layers)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Restores the stored changes into m_layers only when a delta exists under _configName,
		/// then lets the base restore its collections.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_layers, "layers");
			}
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// Peeks at the top of ConfigStack without removing it and records the list's changes under
		/// "layers"; an empty stack skips this step.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_layers, "layers");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Adds "layers" to the base names when ListHasDeltaChanges finds changes for that config.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_layers, _configName)) { fieldNames.Add("layers"); }
			return fieldNames;
		}

		/// <summary>
		/// Runs the reflected method on each direct, non-null sub-layer with the same argument
		/// array.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// Lets each sub-layer add its config deltas into the shared dictionary, which is keyed by
		/// config name and then by Guid.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Returns true at the first dirty sub-layer and skips the base check; otherwise the base
		/// decides.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			// Children receive the flag, with true as the second argument, before the base applies
			// it.
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Each sub-layer is registered with the ModelManager before its own sub-models are; when
		/// ModelManager is null only the recursion runs.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			// Sub-layers are finalised before this layer.
			if (m_layers != null) { foreach (GMRLayer_Model subModel in m_layers) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// Hides the base Clone and casts its result, which throws InvalidCastException if
		/// base.Clone returns another type.
		/// </summary>
		public new GMRLayer_Model Clone() { return (GMRLayer_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// Tells the layer's listeners that its sub-layers changed.
		/// </summary>
		public void LayersChanged()
		{
			// Raises the same "layers" change the setter would, without replacing the list, so
			// listeners hear about in-place edits.
			Throw_OnChange("layers");
		}

		/// <summary>
		/// The layer whose sub-layers hold this one; null for a layer at the top of its room.
		/// </summary>
		public GMRLayer_Controller OwnerLayer()
		{
			// With no owning room, or a room with no layer list, the result is null straight away.
			if (m_ownerRoom == null || m_ownerRoom.layers == null)
			{
				return null;
			}
			// Searches each top-level room layer's subtree in order and returns the first match. A
			// layer listed directly in the room is never a child of another layer, so it gets
			// null. A deeper layer, for example room to A to B to this layer, gets B's controller.
			foreach (GMRLayer_Model layer in m_ownerRoom.layers)
			{
				GMRLayer_Model owner = layer != null ? FindOwner(layer) : null;
				if (owner != null)
				{
					// Reading owner.controller creates the controller on first use.
					return owner.controller;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the layer, among _layer and its descendants, whose direct children include this
		/// object. Each child is tested before its own subtree is searched. It reads the layers
		/// property, so it sees each list through GetConfigProperty.
		/// </summary>
		private GMRLayer_Model FindOwner(GMRLayer_Model _layer)
		{
			if (_layer == null || _layer.layers == null)
			{
				return null;
			}
			foreach (GMRLayer_Model child in _layer.layers)
			{
				if (child == this)
				{
					return _layer;
				}
				GMRLayer_Model owner = FindOwner(child);
				if (owner != null)
				{
					return owner;
				}
			}
			return null;
		}

		/// <summary>
		/// The controllers of this layer's direct sub-layers.
		/// </summary>
		public List<GMRLayer_Controller> GetChildLayers()
		{
			// Always returns a new list, which is empty when layers is null. Only direct
			// sub-layers are included, and null entries are skipped.
			List<GMRLayer_Controller> children = new List<GMRLayer_Controller>();
			if (layers != null)
			{
				foreach (GMRLayer_Model layer in layers)
				{
					if (layer != null)
					{
						// Reading controller creates it on first access, so this call can build
						// controllers for layers that had none.
						children.Add(layer.controller);
					}
				}
			}
			return children;
		}
		#endregion User Code
	}

	#endregion Model
}
