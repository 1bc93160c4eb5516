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
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, moment)) { SetConfigProperty("moment", value, ref m_moment); Throw_OnChange("moment"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMMoment_Model copyModel = _copyModel as GMMoment_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_moment, copyModel.m_moment)) { m_moment = copyModel.m_moment; if (_sendEvents) { Throw_OnChange("moment"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMMoment_Model copyModel = _copyModel as GMMoment_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_moment, copyModel.m_moment)) { m_moment = copyModel.m_moment; _changeList.Add(new ModelPropertyChange(this, "moment")); }
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMMoment_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMMoment_View)); }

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

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		public new GMMoment_Model Clone() { return (GMMoment_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
