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
	/// Data of a GMRTileLayer: the values its controller (GMRTileLayer_Controller) edits and its view
	/// (GMRTileLayer_View) shows.
	/// </summary>
	[DataContract]
	public class GMRTileLayer_Model : GMRLayer_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }


		public new GMRTileLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRTileLayer_Controller; } }
		public new GMRTileLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRTileLayer_View; } }

		public new Type parentType { get { return typeof(GMRLayer_Model); } }
		public new GMRLayer_Model parent { get { return this; } }

		#region Construction
		public GMRTileLayer_Model() : base()
		{
			m_modelName = "GMRTileLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRTileLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRTileLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRTileLayer_Model(Guid _id, ModelManager _pModelManager, GMRTileLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRTileLayer";
		}

		#endregion Construction

		#region Properties
		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRTileLayer_Model copyModel = _copyModel as GMRTileLayer_Model;
			if (copyModel != null)
			{
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRTileLayer_Model copyModel = _copyModel as GMRTileLayer_Model;
			if (copyModel != null)
			{
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRTileLayer_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRTileLayer_View)); }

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

		public new GMRTileLayer_Model Clone() { return (GMRTileLayer_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
