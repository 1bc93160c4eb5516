/*
 * Holds one extension constant, made of a name, a value and a hidden flag, as a data-contract
 * model, and creates its controller and view lazily on first access. Each getter goes through
 * GetConfigProperty with the backing field as the fallback. Each setter skips the write when the
 * model is locked or deleted or the value is unchanged; otherwise it stores the value via
 * SetConfigProperty and raises Throw_OnChange. Copy and OverwriteWithModel take backing fields
 * directly from another model of this type, and either raise change events or list the changes for
 * the caller. There are no sub-models or collections, so the remaining overrides only defer to the
 * base.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMExtensionConstant_Model : ModelBase
	{
		/// <summary>
		/// Parsed anew on each read and stamped onto new models by the first two constructors; the
		/// clone constructor does not set it.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

	#region [Accessors]
		/// <summary>
		/// Calls CreateController on first read; returns null if the created object is not a
		/// GMExtensionConstant_Controller.
		/// </summary>
		public new GMExtensionConstant_Controller		controller	{ get { if (m_controller == null) CreateController(); return m_controller as GMExtensionConstant_Controller; } }
		public new GMExtensionConstant_View			view		{ get { if (m_view == null) CreateView(); return m_view as GMExtensionConstant_View; } }

		public Type							parentType			{ get { return typeof(ModelBase); } }
		public ModelBase					parent				{ get { return this; } }
	#endregion

		/// <summary>
		/// The setter compares against the getter's result, which may be a config override, so
		/// writing the value currently seen is a no-op and raises no event.
		/// </summary>
		[DataMember] public string		constantName { get { return (string)GetConfigProperty("constantName", m_constantName); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, constantName)) { SetConfigProperty("constantName", value, ref m_constantName); Throw_OnChange("constantName"); } } }
		[DataMember] public string		value { get { return (string)GetConfigProperty("value", m_value); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.value)) { SetConfigProperty("value", value, ref m_value); Throw_OnChange("value"); } } }
		[DataMember] public bool          hidden { get { return (bool)GetConfigProperty("hidden", m_hidden); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hidden)) { SetConfigProperty("hidden", value, ref m_hidden); Throw_OnChange("hidden"); } } }

		/// <summary>
		/// Empty-string defaults keep a fresh model's name and value non-null.
		/// </summary>
		private string m_constantName = "";
		private string m_value = "";
		private bool m_hidden;

		public GMExtensionConstant_Model()
		{
			m_modelName = "GMExtensionConstant";
			m_mvcversion = GMExtensionConstant_Model.LatestMVCVersion;
		}

		public GMExtensionConstant_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMExtensionConstant";
			m_mvcversion = GMExtensionConstant_Model.LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name; the version is left to the base clone constructor.
		/// </summary>
		public GMExtensionConstant_Model(Guid _id, ModelManager _pModelManager, GMExtensionConstant_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMExtensionConstant";
		}

		/// <summary>
		/// Field-level copy that bypasses the setters' locked and deleted checks and
		/// SetConfigProperty. A field changes and signals only if it differs: copying a model with
		/// hidden true onto one with hidden false raises only "hidden", and only when _sendEvents
		/// is true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);

			GMExtensionConstant_Model _model = _copyModel as GMExtensionConstant_Model;
			if (_model != null)
			{
				// String != compares contents, so an equal but separate string instance counts as
				// unchanged.
				if (m_constantName != _model.m_constantName)
				{
					m_constantName = _model.m_constantName;
					if (_sendEvents) 
					{
						Throw_OnChange("constantName");
					}
				}

				if (m_value != _model.m_value)
				{
					m_value = _model.m_value;
					if (_sendEvents) 
					{
						Throw_OnChange("value");
					}
				}

				if (m_hidden != _model.m_hidden)
				{
					m_hidden = _model.m_hidden;
					if (_sendEvents) 
					{
						Throw_OnChange("hidden");
					}
				}
			}
		}

		/// <summary>
		/// Same field rules as Copy, but it appends one ModelPropertyChange per differing field to
		/// _changeList instead of raising events; _changeList must be non-null whenever the other
		/// model is of this type.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);

			GMExtensionConstant_Model _model = _copyModel as GMExtensionConstant_Model;
			if (_model != null)
			{
				if (m_constantName != _model.m_constantName)
				{
					m_constantName = _model.m_constantName;
					_changeList.Add(new ModelPropertyChange(this, "constantName"));
				}

				if (m_value != _model.m_value)
				{
					m_value = _model.m_value;
					_changeList.Add(new ModelPropertyChange(this, "value"));
				}

				if (m_hidden != _model.m_hidden)
				{
					m_hidden = _model.m_hidden;
					_changeList.Add(new ModelPropertyChange(this, "hidden"));
				}
			}
		}

		/// <summary>
		/// No sub-models are added beyond what the base returns.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> res = base.AllSubMVCModels();
			return res;
		}

		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMExtensionConstant_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMExtensionConstant_View));
		}

		internal override void DeleteMVCObjectReferences()
		{
		}

		internal override void DestroyMVCObjectReferences()
		{
		}

		internal override void DisposeMVCObjectReferences()
		{
		}

		/// <summary>
		/// There are no collection properties here, so only the base push runs.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params) 
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Casts with as, so this returns null if the base clone is of another type.
		/// </summary>
		public new GMExtensionConstant_Model Clone()
		{
			return base.Clone() as GMExtensionConstant_Model;
		}
	}
}
