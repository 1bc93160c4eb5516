/*
 * Adds a single keyframes store to the parameter-track model and exposes it through the same
 * config-aware property pattern as the other models: reads go through GetConfigProperty, and
 * guarded writes go through SetConfigProperty plus a "keyframes" change event. The controller and
 * view are created lazily on first access. The lifecycle and config overrides only defer to the
 * base, because the track owns no child models.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMRealTrack: the values its controller (GMRealTrack_Controller) edits and its view
	/// (GMRealTrack_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMRealTrack_Model : GMParameterTrack_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private KeyframeStore<RealKeyframe> m_keyframes;

		/// <summary>
		/// The first read calls CreateController or CreateView and caches the result. The as-cast
		/// returns null instead of throwing if the created object has another type.
		/// </summary>
		public new GMRealTrack_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRealTrack_Controller; } }
		public new GMRealTrack_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRealTrack_View; } }

		public new Type parentType { get { return typeof(GMParameterTrack_Model); } }
		public new GMParameterTrack_Model parent { get { return this; } }

		#region Construction
		public GMRealTrack_Model() : base()
		{
			m_modelName = "GMRealTrack";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRealTrack_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRealTrack";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Only the model name is set here, so m_mvcversion keeps whatever the base clone
		/// constructor gave it.
		/// </summary>
		public GMRealTrack_Model(Guid _id, ModelManager _pModelManager, GMRealTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRealTrack";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// Writes are ignored while the model is locked or deleted, or when ComparePropertyValue
		/// finds the store unchanged. A changed store is set through SetConfigProperty and
		/// announced as "keyframes".
		/// </summary>
		[DataMember]
		public KeyframeStore<RealKeyframe> keyframes
		{
			get { return (KeyframeStore<RealKeyframe>)GetConfigProperty("keyframes", m_keyframes); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, keyframes)) { SetConfigProperty("keyframes", value, ref m_keyframes); Throw_OnChange("keyframes"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Takes the source's keyframes value as it is, without cloning. The event fires only if
		/// the value differed and _sendEvents is true, and nothing is copied here when _copyModel
		/// is not a GMRealTrack_Model.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRealTrack_Model copyModel = _copyModel as GMRealTrack_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_keyframes, copyModel.m_keyframes)) { m_keyframes = copyModel.m_keyframes; if (_sendEvents) { Throw_OnChange("keyframes"); } }
			}
		}

		/// <summary>
		/// Does the same transfer as Copy, but a difference is recorded in _changeList instead of
		/// raising an event.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRealTrack_Model copyModel = _copyModel as GMRealTrack_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_keyframes, copyModel.m_keyframes)) { m_keyframes = copyModel.m_keyframes; _changeList.Add(new ModelPropertyChange(this, "keyframes")); }
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRealTrack_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRealTrack_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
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

		/// <summary>
		/// Left empty with no base call, so config methods and deltas forwarded through the model
		/// tree stop at this track. AddSubMVCDeltas below is empty for the same reason.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		public new GMRealTrack_Model Clone() { return (GMRealTrack_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
