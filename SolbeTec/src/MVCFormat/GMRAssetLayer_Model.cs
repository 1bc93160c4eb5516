/*
 * Extends GMRLayer_Model with a parentLayer reference and a list of GMRItem_Model items, assets,
 * both read and written through the base config layer. Beyond the properties, most methods pass a
 * step to every non-null item and then call the base version: deletion, destruction, disposal,
 * delta absorption and clearing, dirty checks and flags, ModelManager registration and Finalise.
 * AllSubMVCModels flattens the item tree into one list, and the config push and pop hooks hand the
 * assets list to the active ConfigDelta. Copy fills assets with each source item's Clone() result,
 * while OverwriteWithModel reuses the source's item objects.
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
	/// Data of a GMRAssetLayer: the values its controller (GMRAssetLayer_Controller) edits and its view
	/// (GMRAssetLayer_View) shows.
	/// </summary>
	[DataContract]
	public class GMRAssetLayer_Model : GMRLayer_Model
	{
		/// <summary>
		/// new hides the base class's LatestMVCVersion, so the constructors here store this class's
		/// version.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Holds a view object rather than a model; Copy and OverwriteWithModel pass this reference
		/// across unchanged.
		/// </summary>
		private GMRAssetLayer_View m_parentLayer;
		private List<GMRItem_Model> m_assets = new List<GMRItem_Model>();

		public new GMRAssetLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRAssetLayer_Controller; } }
		public new GMRAssetLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRAssetLayer_View; } }

		/// <summary>
		/// Both hide the base members: parentType is typeof(GMRLayer_Model), and parent returns
		/// this same instance typed as GMRLayer_Model.
		/// </summary>
		public new Type parentType { get { return typeof(GMRLayer_Model); } }
		public new GMRLayer_Model parent { get { return this; } }

		#region Construction
		public GMRAssetLayer_Model() : base()
		{
			m_modelName = "GMRAssetLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRAssetLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRAssetLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRAssetLayer_Model(Guid _id, ModelManager _pModelManager, GMRAssetLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRAssetLayer";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public GMRAssetLayer_View parentLayer
		{
			get { return (GMRAssetLayer_View)GetConfigProperty("parentLayer", m_parentLayer); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentLayer)) { SetConfigProperty("parentLayer", value, ref m_parentLayer); Throw_OnChange("parentLayer"); } }
		}

		[DataMember]
		public List<GMRItem_Model> assets
		{
			get { return (List<GMRItem_Model>)GetConfigProperty("assets", m_assets); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("assets", value, ref m_assets); Throw_OnChange("assets"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRAssetLayer_Model copyModel = _copyModel as GMRAssetLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; if (_sendEvents) { Throw_OnChange("parentLayer"); } }
				// Each item is replaced by the result of its Clone(), and null entries stay null.
				// A null source list makes assets null, and the assets change is raised whenever
				// _sendEvents is true.
				m_assets = copyModel.m_assets?.ConvertAll(_m => _m != null ? (GMRItem_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("assets"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRAssetLayer_Model copyModel = _copyModel as GMRAssetLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; _changeList.Add(new ModelPropertyChange(this, "parentLayer")); }
				// Unlike Copy, the new list holds the source's own item objects, not Clone()
				// results; assets is always recorded in _changeList.
				m_assets = copyModel.m_assets != null ? new List<GMRItem_Model>(copyModel.m_assets) : null; _changeList.Add(new ModelPropertyChange(this, "assets"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			// Depth-first: each item is followed by its own sub-models. Example: with assets [A,
			// B] where A holds A1, the base list gets A, A1, B, then B's sub-models.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRAssetLayer_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRAssetLayer_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			// Items are deleted before the base method runs.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Iterates a copy of m_assets, so the loop keeps going even if an item's Destroy
			// changes m_assets; Dispose below does the same.
			if (m_assets != null) { foreach (GMRItem_Model subModel in new List<GMRItem_Model>(m_assets)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_assets != null) { foreach (GMRItem_Model subModel in new List<GMRItem_Model>(m_assets)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				// Only when a delta is stored under _configName does assets go to
				// RestoreListChanges; the base push always follows.
				config.RestoreListChanges(m_assets, "assets");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				// Peek keeps the top delta on the stack while assets goes to EnumerateListChanges;
				// then the base pop runs.
				config.EnumerateListChanges(m_assets, "assets");
			}
			base.PopConfig_Collections();
		}

		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			// Adds assets to the base's field names only when ListHasDeltaChanges finds changes in
			// it for _configName.
			if (ListHasDeltaChanges(m_assets, _configName)) { fieldNames.Add("assets"); }
			return fieldNames;
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			// Invokes the reflected method with the same arguments on every non-null item; no base
			// call follows.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			// Every item absorbs deltas into the same dictionary the caller passed in.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		protected override bool CheckSubMVCDirty()
		{
			// Stops at the first dirty item and returns true without asking the base; the base
			// result decides only when no item is dirty.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			// Items get the flag before the base method runs.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		public override void RegisterSubMVCModels()
		{
			// When ModelManager is null, registration is skipped, but each item's own sub-models
			// are still visited.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			// Items are finalised before the base Finalise runs.
			if (m_assets != null) { foreach (GMRItem_Model subModel in m_assets) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// Typed wrapper over base.Clone; the direct cast throws InvalidCastException if the result
		/// is another type.
		/// </summary>
		public new GMRAssetLayer_Model Clone() { return (GMRAssetLayer_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
