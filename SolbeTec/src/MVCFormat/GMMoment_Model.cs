/*
 * Holds an integer moment and at most one GMEvent_Model sub-model as serialised properties. The
 * setters drop writes while the model is locked or deleted, and they announce only real changes.
 * The inherited MVC hooks are overridden so that copy, overwrite, delete, destroy, dispose,
 * registration, dirty tracking, config deltas and finalise also reach the event when one is set.
 * Copy and overwrite work on the base part first, while the clean-up and tracking hooks visit the
 * event before the base.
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
	/// Data of a GMMoment: the values its controller (GMMoment_Controller) edits and its view
	/// (GMMoment_View) shows.
	/// </summary>
	[DataContract]
	public class GMMoment_Model : GMResource_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private int m_moment;
		private GMEvent_Model m_evnt;

		/// <summary>
		/// Created lazily: the first read calls CreateController, which stores a
		/// GMMoment_Controller access in m_controller. The as-cast yields null rather than throwing
		/// if the stored object has another type.
		/// </summary>
		public new GMMoment_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMMoment_Controller; } }
		public new GMMoment_View view { get { if (m_view == null) { CreateView(); } return m_view as GMMoment_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMMoment_Model() : base()
		{
			m_modelName = "GMMoment";
			m_mvcversion = LatestMVCVersion;
		}

		public GMMoment_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMMoment";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The clone constructor sets only the model name, so m_mvcversion keeps whatever the base
		/// clone constructor assigned.
		/// </summary>
		public GMMoment_Model(Guid _id, ModelManager _pModelManager, GMMoment_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMMoment";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public int moment
		{
			get { return (int)GetConfigProperty("moment", m_moment); }
			// A write is ignored when the model is locked or deleted, or when it equals the
			// current value as read back through the getter. Only a real change is stored and then
			// announced.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, moment)) { SetConfigProperty("moment", value, ref m_moment); Throw_OnChange("moment"); } }
		}

		[DataMember]
		public GMEvent_Model evnt
		{
			get { return (GMEvent_Model)GetConfigProperty("evnt", m_evnt); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, evnt)) { SetConfigProperty("evnt", value, ref m_evnt); Throw_OnChange("evnt"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base fields are copied first. If _copyModel is not a GMMoment_Model the cast
			// yields null and only the base part is copied; otherwise the backing fields are
			// written directly, bypassing the locked/deleted guard.
			base.Copy(_copyModel, _sendEvents);
			GMMoment_Model copyModel = _copyModel as GMMoment_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_moment, copyModel.m_moment)) { m_moment = copyModel.m_moment; if (_sendEvents) { Throw_OnChange("moment"); } }
				// The event is compared by reference and, when different, replaced by the result
				// of calling Clone on the source's event, with null staying null.
				// OverwriteWithModel instead takes the source's own instance.
				if (m_evnt != copyModel.m_evnt) { m_evnt = (GMEvent_Model)copyModel.m_evnt?.Clone(); if (_sendEvents) { Throw_OnChange("evnt"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMMoment_Model copyModel = _copyModel as GMMoment_Model;
			if (copyModel != null)
			{
				// Rather than raising events, each changed field is appended to the caller's
				// _changeList.
				if (!ComparePropertyValue(m_moment, copyModel.m_moment)) { m_moment = copyModel.m_moment; _changeList.Add(new ModelPropertyChange(this, "moment")); }
				if (!ComparePropertyValue(m_evnt, copyModel.m_evnt)) { m_evnt = copyModel.m_evnt; _changeList.Add(new ModelPropertyChange(this, "evnt")); }
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			// The event follows the base entries and precedes its own descendants, giving a
			// depth-first order.
			if (m_evnt != null) { submodels.Add(m_evnt); submodels.AddRange(m_evnt.AllSubMVCModels()); }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMMoment_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMMoment_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			// The child event goes first here and in the clean-up, dirty and registration hooks
			// below; the base step follows.
			if (m_evnt != null) { m_evnt.Delete(); }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			if (m_evnt != null) { m_evnt.Destroy(); }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_evnt != null) { m_evnt.Dispose(); }
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_evnt != null) { _method.Invoke(m_evnt, _params); }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_evnt != null) { m_evnt.AbsorbConfigDeltas(_configDeltas); }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_evnt != null) { m_evnt.ClearConfigDelta(_config); }
			base.ClearSubMVCConfigDeltas(_config);
		}

		protected override bool CheckSubMVCDirty()
		{
			// The first dirty answer from the event returns true without consulting the base.
			if (m_evnt != null) { if (m_evnt.CheckDirty()) { return true; }; }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_evnt != null) { m_evnt.SetDirty(_dirty, true); }
			base.SetSubMVCDirty(_dirty);
		}

		public override void RegisterSubMVCModels()
		{
			if (m_evnt != null) { ModelManager?.RegisterObject(m_evnt); m_evnt.RegisterSubMVCModels(); }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_evnt != null) { ModelManager?.ReregisterObject(m_evnt); m_evnt.ReregisterSubMVCModels(); }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			if (m_evnt != null) { m_evnt.Finalise(); }
			base.Finalise();
		}

		public new GMMoment_Model Clone() { return (GMMoment_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
