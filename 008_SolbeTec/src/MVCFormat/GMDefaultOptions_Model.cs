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
	/// Data of a GMDefaultOptions: the values its controller (GMDefaultOptions_Controller) edits and its view
	/// (GMDefaultOptions_View) shows.
	/// </summary>
	[DataContract]
	public class GMDefaultOptions_Model : GMOptionsBase_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }


		public new GMDefaultOptions_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMDefaultOptions_Controller; } }
		public new GMDefaultOptions_View view { get { if (m_view == null) { CreateView(); } return m_view as GMDefaultOptions_View; } }

		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		public GMDefaultOptions_Model() : base()
		{
			m_modelName = "GMDefaultOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMDefaultOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMDefaultOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMDefaultOptions_Model(Guid _id, ModelManager _pModelManager, GMDefaultOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMDefaultOptions";
		}

		#endregion Construction

		#region Properties
		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMDefaultOptions_Model copyModel = _copyModel as GMDefaultOptions_Model;
			if (copyModel != null)
			{
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMDefaultOptions_Model copyModel = _copyModel as GMDefaultOptions_Model;
			if (copyModel != null)
			{
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMDefaultOptions_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMDefaultOptions_View)); }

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

		public new GMDefaultOptions_Model Clone() { return (GMDefaultOptions_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
