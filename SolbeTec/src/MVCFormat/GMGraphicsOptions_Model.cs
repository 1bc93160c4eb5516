/*
 * Holds graphics options whose only data of its own is a list of texture group models, treated as
 * owned children. The property reads through GetConfigProperty and writes through
 * SetConfigProperty followed by Throw_OnChange, all under the name textureGroups. Copying,
 * registration, dirty tracking, config deltas, deletion, destruction, disposal and finalisation
 * each forward to every non-null texture group, mostly before the base class runs. As a result, a
 * call on the options reaches the whole group tree.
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
	/// Data of a GMGraphicsOptions: the values its controller (GMGraphicsOptions_Controller) edits and its view
	/// (GMGraphicsOptions_View) shows.
	/// </summary>
	[DataContract]
	public class GMGraphicsOptions_Model : GMOptionsBase_Model
	{
		/// <summary>
		/// Parsed on every read. Only the two non-cloning constructors stamp m_mvcversion with it.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private List<GMTextureGroup_Model> m_textureGroups = new List<GMTextureGroup_Model>();

		/// <summary>
		/// Controller and view are created lazily on first read. The as-cast yields null if the
		/// created object has another type.
		/// </summary>
		public new GMGraphicsOptions_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMGraphicsOptions_Controller; } }
		public new GMGraphicsOptions_View view { get { if (m_view == null) { CreateView(); } return m_view as GMGraphicsOptions_View; } }

		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		public GMGraphicsOptions_Model() : base()
		{
			m_modelName = "GMGraphicsOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMGraphicsOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMGraphicsOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMGraphicsOptions_Model(Guid _id, ModelManager _pModelManager, GMGraphicsOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMGraphicsOptions";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// No equality check, so each accepted assignment raises a change event. Writes are
		/// silently dropped while the model is locked or deleted.
		/// </summary>
		[DataMember]
		public List<GMTextureGroup_Model> textureGroups
		{
			get { return (List<GMTextureGroup_Model>)GetConfigProperty("textureGroups", m_textureGroups); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("textureGroups", value, ref m_textureGroups); Throw_OnChange("textureGroups"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Base state is copied first. A source that is not a GMGraphicsOptions_Model copies only
		/// that part, and no textureGroups event is raised.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMGraphicsOptions_Model copyModel = _copyModel as GMGraphicsOptions_Model;
			if (copyModel != null)
			{
				// Each group is replaced by its own Clone, with nulls kept. The event fires
				// whenever _sendEvents is true, even if nothing changed.
				m_textureGroups = copyModel.m_textureGroups?.ConvertAll(_m => _m != null ? (GMTextureGroup_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("textureGroups"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMGraphicsOptions_Model copyModel = _copyModel as GMGraphicsOptions_Model;
			if (copyModel != null)
			{
				// Unlike Copy, the new list holds the source's own group objects, so both models
				// share those instances. The change entry is always added.
				m_textureGroups = copyModel.m_textureGroups != null ? new List<GMTextureGroup_Model>(copyModel.m_textureGroups) : null; _changeList.Add(new ModelPropertyChange(this, "textureGroups"));
			}
		}

		/// <summary>
		/// Extends the base list depth first: each group is followed by its own sub-models.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMGraphicsOptions_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMGraphicsOptions_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Iterates a snapshot, so changes to m_textureGroups made while a group is destroyed
			// cannot break the loop. Disposal below does the same.
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in new List<GMTextureGroup_Model>(m_textureGroups)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in new List<GMTextureGroup_Model>(m_textureGroups)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Restores list changes only when a delta exists under _configName, then defers to the
		/// base.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_textureGroups, "textureGroups");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// Peeks at the top delta without removing it. An empty stack skips straight to the
			// base call.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_textureGroups, "textureGroups");
			}
			base.PopConfig_Collections();
		}

		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_textureGroups, _configName)) { fieldNames.Add("textureGroups"); }
			return fieldNames;
		}

		/// <summary>
		/// Invokes the reflected method on each non-null group with one shared argument array. The
		/// base version is not called.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Stops at the first dirty group. The base check runs only if none is dirty.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// A null ModelManager skips registration, but each group still registers its own
		/// sub-models.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			if (m_textureGroups != null) { foreach (GMTextureGroup_Model subModel in m_textureGroups) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// Hides the base Clone with a typed cast, which throws if the base returns another type.
		/// </summary>
		public new GMGraphicsOptions_Model Clone() { return (GMGraphicsOptions_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
