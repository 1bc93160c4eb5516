/*
 * Stores a GMTimeline's list of GMMoment_Model children and keeps those children in step with the
 * timeline through every model lifecycle hook. Each hook first walks m_momentList and then defers
 * to the GMResource_Model base, skipping a null list or null entries. Copy makes deep clones of
 * the moments. OverwriteWithModel shares the source's moment instances. Config push and pop replay
 * or record list deltas for "momentList", and registration, dirtiness, finalisation and teardown
 * recurse into each moment.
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
	/// Data of a GMTimeline: the values its controller (GMTimeline_Controller) edits and its view
	/// (GMTimeline_View) shows.
	/// </summary>
	[DataContract]
	public class GMTimeline_Model : GMResource_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Owned child moments. The list starts empty, but Copy or OverwriteWithModel sets it to
		/// null when the source's list is null, so every loop below checks for a null list and for
		/// null entries.
		/// </summary>
		private List<GMMoment_Model> m_momentList = new List<GMMoment_Model>();

		/// <summary>
		/// Created on first access. The `as` cast returns null if CreateController stored an object
		/// that is not a GMTimeline_Controller.
		/// </summary>
		public new GMTimeline_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMTimeline_Controller; } }
		public new GMTimeline_View view { get { if (m_view == null) { CreateView(); } return m_view as GMTimeline_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMTimeline_Model() : base()
		{
			m_modelName = "GMTimeline";
			m_mvcversion = LatestMVCVersion;
		}

		public GMTimeline_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMTimeline";
			m_mvcversion = LatestMVCVersion;
		}

		public GMTimeline_Model(Guid _id, ModelManager _pModelManager, GMTimeline_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMTimeline";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public List<GMMoment_Model> momentList
		{
			get { return (List<GMMoment_Model>)GetConfigProperty("momentList", m_momentList); }
			// The setter has no equality check, unlike scalar setters, so assigning the list
			// already held still calls SetConfigProperty and raises "momentList". The assignment
			// is ignored while locked or deleted.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("momentList", value, ref m_momentList); Throw_OnChange("momentList"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMTimeline_Model copyModel = _copyModel as GMTimeline_Model;
			if (copyModel != null)
			{
				// Makes a deep copy. Each moment is cloned and null entries stay null, so the two
				// timelines share no moment objects. The change event fires whenever _sendEvents
				// is set, even if nothing differs.
				m_momentList = copyModel.m_momentList?.ConvertAll(_m => _m != null ? (GMMoment_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("momentList"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMTimeline_Model copyModel = _copyModel as GMTimeline_Model;
			if (copyModel != null)
			{
				// Makes a shallow copy. The new list holds the source's own moment instances, and
				// a change entry is always recorded.
				m_momentList = copyModel.m_momentList != null ? new List<GMMoment_Model>(copyModel.m_momentList) : null; _changeList.Add(new ModelPropertyChange(this, "momentList"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			// Returns the moments depth-first, with each moment followed by its own descendants,
			// after whatever the base returned.
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMTimeline_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMTimeline_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Iterates over a snapshot because changing a List during foreach throws. Dispose
			// below uses the same guard.
			if (m_momentList != null) { foreach (GMMoment_Model subModel in new List<GMMoment_Model>(m_momentList)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in new List<GMMoment_Model>(m_momentList)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			// List changes are restored only when a delta exists for this config name. The base
			// then handles its own collections.
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_momentList, "momentList");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				// Peek reads the top config without removing it.
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_momentList, "momentList");
			}
			base.PopConfig_Collections();
		}

		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_momentList, _configName)) { fieldNames.Add("momentList"); }
			return fieldNames;
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			// Invokes the method by reflection on every moment with the same arguments. The base
			// version is not called.
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		protected override bool CheckSubMVCDirty()
		{
			// Stops at the first dirty moment. The base is asked only when no moment is dirty.
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		public override void RegisterSubMVCModels()
		{
			// If ModelManager is null, registration is skipped but the recursion into each moment
			// still runs.
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			if (m_momentList != null) { foreach (GMMoment_Model subModel in m_momentList) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		public new GMTimeline_Model Clone() { return (GMTimeline_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
