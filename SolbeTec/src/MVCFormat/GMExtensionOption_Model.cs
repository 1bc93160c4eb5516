/*
 * Holds one extension option as a data-contract model with a lazily created controller and view:
 * its extension id, name, display text, type, default and current value, a parameter list, an
 * output directory and a target mask. Scalar properties read through GetConfigProperty with the
 * field as the fallback. They write only when the model is unlocked, not deleted and the value has
 * changed, then call SetConfigProperty and Throw_OnChange. value is stored as null while it equals
 * default_value, so reading it falls back to the default. parameters is the one collection: Copy
 * and OverwriteWithModel copy it rather than share it, and the PushConfig_Collections and
 * PopConfig_Collections pair restores and records its changes per configuration.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMExtensionOption_Model : ModelBase
	{
		/// <summary>
		/// Parsed anew on each read and stamped onto new models by the first two constructors only.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

	#region [Accessors]
		/// <summary>
		/// Calls CreateController on first read; returns null if the created object is not a
		/// GMExtensionOption_Controller.
		/// </summary>
		public new GMExtensionOption_Controller		controller	{ get { if (m_controller == null) CreateController(); return m_controller as GMExtensionOption_Controller; } }
		public new GMExtensionOption_View			view		{ get { if (m_view == null) CreateView(); return m_view as GMExtensionOption_View; } }

		public Type							parentType			{ get { return typeof(ModelBase); } }
		public ModelBase					parent				{ get { return this; } }
	#endregion

		[DataMember] public Guid          extensionId { get { return (Guid)GetConfigProperty("extensionId", m_extensionId); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, extensionId)) { SetConfigProperty("extensionId", value, ref m_extensionId); Throw_OnChange("extensionId"); } } }
		[DataMember] public string        name { get { return (string)GetConfigProperty("name", m_name); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, name)) { SetConfigProperty("name", value, ref m_name); Throw_OnChange("name"); } } }
		[DataMember] public string        displayName { get { return (string)GetConfigProperty("displayName", m_displayName); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, displayName)) { SetConfigProperty("displayName", value, ref m_displayName); Throw_OnChange("displayName"); } } }
		[DataMember] public string        description { get { return (string)GetConfigProperty("description", m_description); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, description)) { SetConfigProperty("description", value, ref m_description); Throw_OnChange("description"); } } }
		[DataMember] public string        type { get { return (string)GetConfigProperty("type", m_type); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, type)) { SetConfigProperty("type", value, ref m_type); Throw_OnChange("type"); } } }
		[DataMember] public string        default_value { get { return (string)GetConfigProperty("default_value", m_default_value); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, default_value)) { SetConfigProperty("default_value", value, ref m_default_value); Throw_OnChange("default_value"); } } }
		/// <summary>
		/// This setter has no equality check, so every assignment, even of the same list, goes
		/// through SetConfigProperty and raises "parameters". The setter makes no copy itself; the
		/// controller passes in a fresh list.
		/// </summary>
		[DataMember] public List<string> parameters { get { return (List<string>)GetConfigProperty("parameters", m_parameters); } set { if (!m_locked && !m_deleted) { SetConfigProperty("parameters", value, ref m_parameters); Throw_OnChange("parameters"); } } }
		[DataMember] public string        output_dir { get { return (string)GetConfigProperty("output_dir", m_output_dir); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, output_dir)) { SetConfigProperty("output_dir", value, ref m_output_dir); Throw_OnChange("output_dir"); } } }
		[DataMember, Configurable("copyToTargets")] public long      copyToTargets { get { return (long)GetConfigProperty("copyToTargets", m_copyToTargets); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, copyToTargets)) { SetConfigProperty("copyToTargets", value, ref m_copyToTargets); Throw_OnChange("copyToTargets"); } } }
		/// <summary>
		/// Example: with default_value "default" and nothing stored, reading gives "default".
		/// Setting "fast" stores "fast". Setting "default" again stores null, so reading then
		/// follows default_value even if it later becomes "slow". The change check compares against
		/// the resolved value, so setting "default" while nothing is stored is a no-op.
		/// </summary>
		[DataMember, Configurable("value")] public string        value { get { return (string)((GetConfigProperty("value", m_value) ?? default_value)); } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.value)) { if (value == default_value) value = null; SetConfigProperty("value", value, ref m_value); Throw_OnChange("value"); } } }
	
		private Guid m_extensionId = Guid.Empty;
		private string m_name = "option_name";
		private string m_displayName = "option display name";
		private string m_description = "option description";
		private string m_type = "option type";
		private string m_default_value = "default";
		/// <summary>
		/// Starts as an empty list rather than null, but the setter, Copy and OverwriteWithModel
		/// can all still make it null.
		/// </summary>
		private List<string> m_parameters = new List<string>();
		private string m_output_dir = "default";
		private long m_copyToTargets = -1L;
		/// <summary>
		/// Left null so that value reads as default_value until a different value is set.
		/// </summary>
		private string m_value;

		public GMExtensionOption_Model()
		{
			m_modelName = "GMExtensionOption";
			m_mvcversion = GMExtensionOption_Model.LatestMVCVersion;
		}

		public GMExtensionOption_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMExtensionOption";
			m_mvcversion = GMExtensionOption_Model.LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name; the version is left to the base clone constructor.
		/// </summary>
		public GMExtensionOption_Model(Guid _id, ModelManager _pModelManager, GMExtensionOption_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMExtensionOption";
		}



		/// <summary>
		/// Scalar fields copy and signal only when they differ. parameters is not compared: it
		/// always receives a fresh copy of the other list, or null, and raises its event whenever
		/// _sendEvents is true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);

			GMExtensionOption_Model _model = _copyModel as GMExtensionOption_Model;
			if (_model != null)
			{
				if (m_extensionId != _model.m_extensionId)
				{
					m_extensionId = _model.m_extensionId;
					if (_sendEvents) 
					{
						Throw_OnChange("extensionId");
					}
				}

				if (m_name != _model.m_name)
				{
					m_name = _model.m_name;
					if (_sendEvents) 
					{
						Throw_OnChange("name");
					}
				}

				if (m_displayName != _model.m_displayName)
				{
					m_displayName = _model.m_displayName;
					if (_sendEvents) 
					{
						Throw_OnChange("displayName");
					}
				}

				if (m_description != _model.m_description)
				{
					m_description = _model.m_description;
					if (_sendEvents) 
					{
						Throw_OnChange("description");
					}
				}

				if (m_type != _model.m_type)
				{
					m_type = _model.m_type;
					if (_sendEvents) 
					{
						Throw_OnChange("type");
					}
				}

				if (m_default_value != _model.m_default_value)
				{
					m_default_value = _model.m_default_value;
					if (_sendEvents) 
					{
						Throw_OnChange("default_value");
					}
				}

				// Copying means the two models never share one list instance, so a later edit to
				// either stays local.
				m_parameters = (_model.m_parameters != null) ? new List<string>(_model.m_parameters) : null;
				if (_sendEvents) Throw_OnChange("parameters"); // Always throw event for collections.

				if (m_output_dir != _model.m_output_dir)
				{
					m_output_dir = _model.m_output_dir;
					if (_sendEvents) 
					{
						Throw_OnChange("output_dir");
					}
				}

				if (m_copyToTargets != _model.m_copyToTargets)
				{
					m_copyToTargets = _model.m_copyToTargets;
					if (_sendEvents) 
					{
						Throw_OnChange("copyToTargets");
					}
				}

				// Copies the raw field, where null means "follow default_value", not the resolved
				// value.
				if (m_value != _model.m_value)
				{
					m_value = _model.m_value;
					if (_sendEvents) 
					{
						Throw_OnChange("value");
					}
				}
			}
		}

		/// <summary>
		/// Same field rules as Copy, but it records one change per differing field in _changeList.
		/// parameters is recorded unconditionally, so _changeList gains a "parameters" entry
		/// whenever the other model is of this type.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);

			GMExtensionOption_Model _model = _copyModel as GMExtensionOption_Model;
			if (_model != null)
			{
				if (m_extensionId != _model.m_extensionId)
				{
					m_extensionId = _model.m_extensionId;
					_changeList.Add(new ModelPropertyChange(this, "extensionId"));
				}

				if (m_name != _model.m_name)
				{
					m_name = _model.m_name;
					_changeList.Add(new ModelPropertyChange(this, "name"));
				}

				if (m_displayName != _model.m_displayName)
				{
					m_displayName = _model.m_displayName;
					_changeList.Add(new ModelPropertyChange(this, "displayName"));
				}

				if (m_description != _model.m_description)
				{
					m_description = _model.m_description;
					_changeList.Add(new ModelPropertyChange(this, "description"));
				}

				if (m_type != _model.m_type)
				{
					m_type = _model.m_type;
					_changeList.Add(new ModelPropertyChange(this, "type"));
				}

				if (m_default_value != _model.m_default_value)
				{
					m_default_value = _model.m_default_value;
					_changeList.Add(new ModelPropertyChange(this, "default_value"));
				}

				m_parameters = (_model.m_parameters != null) ? new List<string>(_model.m_parameters) : null;
				_changeList.Add(new ModelPropertyChange(this, "parameters"));

				if (m_output_dir != _model.m_output_dir)
				{
					m_output_dir = _model.m_output_dir;
					_changeList.Add(new ModelPropertyChange(this, "output_dir"));
				}

				if (m_copyToTargets != _model.m_copyToTargets)
				{
					m_copyToTargets = _model.m_copyToTargets;
					_changeList.Add(new ModelPropertyChange(this, "copyToTargets"));
				}

				if (m_value != _model.m_value)
				{
					m_value = _model.m_value;
					_changeList.Add(new ModelPropertyChange(this, "value"));
				}
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> res = base.AllSubMVCModels();
			return res;
		}

		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMExtensionOption_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMExtensionOption_View));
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
		/// When a delta exists for _configName, hands the current parameters list to that delta's
		/// RestoreListChanges before the base push. A name with no delta leaves the list untouched.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta _config;
			if (ConfigDeltas.TryGetValue(_configName, out _config))
			{
				_config.RestoreListChanges(parameters, "parameters");
			}

			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// An empty stack returns before anything is recorded, and the base is not called
			// either.
			if (ConfigStack.Count == 0) return;

			// The top delta is popped only so that EnumerateListChanges can record parameters into
			// it. It is pushed straight back, so the stack has the same depth when the base call
			// runs.
			ConfigDelta _config = ConfigStack.Pop();

			_config.EnumerateListChanges(parameters, "parameters");

			ConfigStack.Push(_config);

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
		public new GMExtensionOption_Model Clone()
		{
			return base.Clone() as GMExtensionOption_Model;
		}
	}
}
