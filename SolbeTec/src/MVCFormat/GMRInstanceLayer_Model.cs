/*
 * Holds the data of an instance layer. It is a GMRLayer_Model that also owns a list of
 * GMRInstance_Model children and keeps its own parentLayer, typed as a GMRInstanceLayer_View.
 * Property reads go through GetConfigProperty and writes go through SetConfigProperty, and each
 * write raises a change named after the property. Each lifecycle, dirty, registration and config
 * hook first visits every non-null instance in m_instances and in most cases then hands on to the
 * GMRLayer_Model version, so one call on this model reaches every instance under it.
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
	/// Data of a GMRInstanceLayer: the values its controller (GMRInstanceLayer_Controller) edits and its view
	/// (GMRInstanceLayer_View) shows.
	/// </summary>
	[DataContract]
	public class GMRInstanceLayer_Model : GMRLayer_Model
	{
		/// <summary>
		/// Hides the base static of the same name. It is parsed from "1.0" on every read and
		/// written into m_mvcversion by the two plain constructors.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Separate from the base class's m_parentLayer. Code holding this object as a
		/// GMRLayer_Model reaches the base parentLayer, not this one, and Copy updates the two
		/// fields independently.
		/// </summary>
		private GMRInstanceLayer_View m_parentLayer;
		private List<GMRInstance_Model> m_instances = new List<GMRInstance_Model>();

		/// <summary>
		/// The controller is created on first read. The as-cast returns null if CreateAccess yields
		/// an object of another type.
		/// </summary>
		public new GMRInstanceLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRInstanceLayer_Controller; } }
		public new GMRInstanceLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRInstanceLayer_View; } }

		public new Type parentType { get { return typeof(GMRLayer_Model); } }
		public new GMRLayer_Model parent { get { return this; } }

		#region Construction
		public GMRInstanceLayer_Model() : base()
		{
			m_modelName = "GMRInstanceLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRInstanceLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRInstanceLayer";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The cloning constructor sets only the model name; m_mvcversion is not reset here.
		/// </summary>
		public GMRInstanceLayer_Model(Guid _id, ModelManager _pModelManager, GMRInstanceLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRInstanceLayer";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public GMRInstanceLayer_View parentLayer
		{
			get { return (GMRInstanceLayer_View)GetConfigProperty("parentLayer", m_parentLayer); }
			// The setter is ignored while locked or deleted, or when ComparePropertyValue finds
			// the value equal to the current one. Otherwise the value is stored through
			// SetConfigProperty and a "parentLayer" change is raised.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentLayer)) { SetConfigProperty("parentLayer", value, ref m_parentLayer); Throw_OnChange("parentLayer"); } }
		}

		[DataMember]
		public List<GMRInstance_Model> instances
		{
			get { return (List<GMRInstance_Model>)GetConfigProperty("instances", m_instances); }
			// There is no equality test, so assigning even the same list raises "instances". Edits
			// made inside the list never pass through here.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("instances", value, ref m_instances); Throw_OnChange("instances"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Copies the base layer fields first, then this class's fields straight into the backing
		/// fields, bypassing the locked and deleted checks of the setters.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRInstanceLayer_Model copyModel = _copyModel as GMRInstanceLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; if (_sendEvents) { Throw_OnChange("parentLayer"); } }
				// Each instance is deep-copied through Clone and null entries stay null; a null
				// source list leaves m_instances null. "instances" is raised whenever _sendEvents
				// is true, even if nothing differs.
				m_instances = copyModel.m_instances?.ConvertAll(_m => _m != null ? (GMRInstance_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("instances"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRInstanceLayer_Model copyModel = _copyModel as GMRInstanceLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; _changeList.Add(new ModelPropertyChange(this, "parentLayer")); }
				// Unlike Copy, the new list shares the same GMRInstance_Model objects as the
				// source. An "instances" change is always recorded, so _changeList must be
				// non-null here.
				m_instances = copyModel.m_instances != null ? new List<GMRInstance_Model>(copyModel.m_instances) : null; _changeList.Add(new ModelPropertyChange(this, "instances"));
			}
		}

		/// <summary>
		/// Walks the tree pre-order. For instances [A, B] the result is the base list, then A and
		/// its own sub-models, then B and its sub-models.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRInstanceLayer_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRInstanceLayer_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		/// <summary>
		/// Loops over a snapshot. If a child's Destroy removes it from m_instances, enumerating the
		/// live list would throw InvalidOperationException; DisposeMVCObjectReferences uses a
		/// snapshot for the same reason.
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in new List<GMRInstance_Model>(m_instances)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in new List<GMRInstance_Model>(m_instances)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Restores the stored list changes for the named config into m_instances only when a delta
		/// exists for that config, then lets the base do the same for its collections.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_instances, "instances");
			}
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// Reads the top of ConfigStack without removing it and records the list's changes under
		/// "instances"; an empty stack skips this step.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_instances, "instances");
			}
			base.PopConfig_Collections();
		}

		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_instances, _configName)) { fieldNames.Add("instances"); }
			return fieldNames;
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Returns true at the first dirty child without asking the base; otherwise the base result
		/// decides.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Each child is registered before its own sub-models are. With no ModelManager the
		/// register call is skipped, but the recursion still runs.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			if (m_instances != null) { foreach (GMRInstance_Model subModel in m_instances) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		public new GMRInstanceLayer_Model Clone() { return (GMRInstanceLayer_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
