/*
 * Holds the data of a GMProject as properties read and written through the base config layer: the
 * option_ecma and IsDnDProject flags, a tutorial string, lists of config names and script ids, two
 * Guid-sorted resource maps and a parentProject link. Setters are ignored while the model is
 * locked or deleted. Scalar setters also skip equal values, while collection setters always store
 * and announce. Copy and OverwriteWithModel take the first five fields from another
 * GMProject_Model, raising events or recording changes. The config push and pop hooks pass configs
 * and script_order to the active ConfigDelta before the base runs. SetResourceInactive drops an id
 * from resources and records its info in allresources.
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
	/// Data of a GMProject: the values its controller (GMProject_Controller) edits and its view
	/// (GMProject_View) shows.
	/// </summary>
	[DataContract]
	public class GMProject_Model : ModelBase
	{
		/// <summary>
		/// Parsed from the text on each read rather than cached; the two plain constructors copy it
		/// into m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private bool m_option_ecma;
		private string m_tutorial = "";
		private List<string> m_configs = new List<string>();
		private List<Guid> m_script_order = new List<Guid>();
		private bool m_IsDnDProject;

		/// <summary>
		/// Lazily created: the first read calls CreateController, and later reads return the stored
		/// object cast with as, which gives null on a type mismatch.
		/// </summary>
		public new GMProject_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMProject_Controller; } }
		public new GMProject_View view { get { if (m_view == null) { CreateView(); } return m_view as GMProject_View; } }

		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }

		#region Construction
		/// <summary>
		/// Both plain constructors set the model name and latest version; the clone constructor
		/// below sets only the name.
		/// </summary>
		public GMProject_Model() : base()
		{
			m_modelName = "GMProject";
			m_mvcversion = LatestMVCVersion;
		}

		public GMProject_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMProject";
			m_mvcversion = LatestMVCVersion;
		}

		public GMProject_Model(Guid _id, ModelManager _pModelManager, GMProject_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMProject";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public bool option_ecma
		{
			get { return (bool)GetConfigProperty("option_ecma", m_option_ecma); }
			// Example: with option_ecma false, assigning false does nothing, while assigning true
			// stores it through SetConfigProperty and raises one option_ecma change.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ecma)) { SetConfigProperty("option_ecma", value, ref m_option_ecma); Throw_OnChange("option_ecma"); } }
		}

		[DataMember]
		public string tutorial
		{
			get { return (string)GetConfigProperty("tutorial", m_tutorial); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tutorial)) { SetConfigProperty("tutorial", value, ref m_tutorial); Throw_OnChange("tutorial"); } }
		}

		[DataMember]
		public List<string> configs
		{
			get { return (List<string>)GetConfigProperty("configs", m_configs); }
			// No equality check: reassigning configs, even with the same list, still stores it and
			// raises a change.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("configs", value, ref m_configs); Throw_OnChange("configs"); } }
		}

		[DataMember]
		public List<Guid> script_order
		{
			get { return (List<Guid>)GetConfigProperty("script_order", m_script_order); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("script_order", value, ref m_script_order); Throw_OnChange("script_order"); } }
		}

		[DataMember]
		public bool IsDnDProject
		{
			get { return (bool)GetConfigProperty("IsDnDProject", m_IsDnDProject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, IsDnDProject)) { SetConfigProperty("IsDnDProject", value, ref m_IsDnDProject); Throw_OnChange("IsDnDProject"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMProject_Model copyModel = _copyModel as GMProject_Model;
			if (copyModel != null)
			{
				// Scalars follow base.Copy and are copied and announced only when
				// ComparePropertyValue reports a difference.
				if (!ComparePropertyValue(m_option_ecma, copyModel.m_option_ecma)) { m_option_ecma = copyModel.m_option_ecma; if (_sendEvents) { Throw_OnChange("option_ecma"); } }
				if (!ComparePropertyValue(m_tutorial, copyModel.m_tutorial)) { m_tutorial = copyModel.m_tutorial; if (_sendEvents) { Throw_OnChange("tutorial"); } }
				// Both lists are always replaced by a new List holding the source's elements, or
				// by null when the source list is null, and are announced whenever _sendEvents is
				// true.
				m_configs = copyModel.m_configs != null ? new List<string>(copyModel.m_configs) : null; if (_sendEvents) { Throw_OnChange("configs"); }
				m_script_order = copyModel.m_script_order != null ? new List<Guid>(copyModel.m_script_order) : null; if (_sendEvents) { Throw_OnChange("script_order"); }
				if (!ComparePropertyValue(m_IsDnDProject, copyModel.m_IsDnDProject)) { m_IsDnDProject = copyModel.m_IsDnDProject; if (_sendEvents) { Throw_OnChange("IsDnDProject"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMProject_Model copyModel = _copyModel as GMProject_Model;
			if (copyModel != null)
			{
				// Mirrors Copy, but records each change in _changeList instead of raising events;
				// configs and script_order are always recorded.
				if (!ComparePropertyValue(m_option_ecma, copyModel.m_option_ecma)) { m_option_ecma = copyModel.m_option_ecma; _changeList.Add(new ModelPropertyChange(this, "option_ecma")); }
				if (!ComparePropertyValue(m_tutorial, copyModel.m_tutorial)) { m_tutorial = copyModel.m_tutorial; _changeList.Add(new ModelPropertyChange(this, "tutorial")); }
				m_configs = copyModel.m_configs != null ? new List<string>(copyModel.m_configs) : null; _changeList.Add(new ModelPropertyChange(this, "configs"));
				m_script_order = copyModel.m_script_order != null ? new List<Guid>(copyModel.m_script_order) : null; _changeList.Add(new ModelPropertyChange(this, "script_order"));
				if (!ComparePropertyValue(m_IsDnDProject, copyModel.m_IsDnDProject)) { m_IsDnDProject = copyModel.m_IsDnDProject; _changeList.Add(new ModelPropertyChange(this, "IsDnDProject")); }
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMProject_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMProject_View)); }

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
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				// Runs only when a delta exists under _configName; both lists go to
				// RestoreListChanges before the base push.
				config.RestoreListChanges(m_configs, "configs");
				config.RestoreListChanges(m_script_order, "script_order");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				// The top delta is only peeked, not removed, and both lists go to
				// EnumerateListChanges before the base pop runs.
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_configs, "configs");
				config.EnumerateListChanges(m_script_order, "script_order");
			}
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		public new GMProject_Model Clone() { return (GMProject_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// Sorted by Guid, so enumeration follows Guid order. Copy, OverwriteWithModel and the push
		/// and pop hooks above do not touch resources, allresources or parentProject.
		/// </summary>
		private SortedDictionary<Guid, GMResourceInfo_Model> m_resources = new SortedDictionary<Guid, GMResourceInfo_Model>();
		[DataMember]
		public SortedDictionary<Guid, GMResourceInfo_Model> resources
		{
			get { return (SortedDictionary<Guid, GMResourceInfo_Model>)GetConfigProperty("resources", m_resources); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("resources", value, ref m_resources); Throw_OnChange("resources"); } }
		}

		private SortedDictionary<Guid, GMResourceInfo_Model> m_allresources = new SortedDictionary<Guid, GMResourceInfo_Model>();
		[DataMember]
		public SortedDictionary<Guid, GMResourceInfo_Model> allresources
		{
			get { return (SortedDictionary<Guid, GMResourceInfo_Model>)GetConfigProperty("allresources", m_allresources); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("allresources", value, ref m_allresources); Throw_OnChange("allresources"); } }
		}

		private GMProjectParent_Model m_parentProject;
		[DataMember]
		public GMProjectParent_Model parentProject
		{
			get { return (GMProjectParent_Model)GetConfigProperty("parentProject", m_parentProject); }
			// The write is skipped when ComparePropertyValue reports the new model equal to the
			// current one, or when the model is locked or deleted.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentProject)) { SetConfigProperty("parentProject", value, ref m_parentProject); Throw_OnChange("parentProject"); } }
		}

		/// <summary>
		/// Takes a resource out of the active set; allresources keeps it.
		/// </summary>
		public void SetResourceInactive(Guid _id, GMResourceInfo_Model _resInfo)
		{
			// Works on the backing fields, not the properties, so neither the lock and deleted
			// checks nor SetConfigProperty apply. A change is raised only if the id was actually
			// in m_resources, so an unknown id raises nothing.
			if (m_resources != null && m_resources.Remove(_id))
			{
				Throw_OnChange("resources");
			}
			// Indexer assignment adds or overwrites, so an existing allresources entry with this
			// id is replaced. A null _resInfo leaves allresources alone even though the id was
			// already removed from resources, and no change is raised for allresources.
			if (m_allresources != null && _resInfo != null)
			{
				m_allresources[_id] = _resInfo;
			}
		}
		#endregion User Code
	}

	#endregion Model
}
