/*
 * Holds the data of a GMProjectParent (a path, a list of hidden resource ids and a map of altered
 * resources) as properties that read and write through the base class's config layer
 * (GetConfigProperty and SetConfigProperty). Setters do nothing while the model is locked or
 * deleted, and each accepted write raises a change event named after the property. Copy and
 * OverwriteWithModel take the path and hidden list from another model of the same type: Copy
 * raises events, while OverwriteWithModel appends the changes to the caller's list. The config
 * push and pop hooks pass the hidden list to the active ConfigDelta before the base class runs.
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
	/// Data of a GMProjectParent: the values its controller (GMProjectParent_Controller) edits and its view
	/// (GMProjectParent_View) shows.
	/// </summary>
	[DataContract]
	public class GMProjectParent_Model : ModelBase
	{
		/// <summary>
		/// A new MVCVersion is parsed from the text on every read; the two plain constructors store
		/// it in m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private string m_projectPath = "";
		private List<Guid> m_hiddenResources = new List<Guid>();

		/// <summary>
		/// Created on first access through CreateController; the as cast yields null if the created
		/// object is not a GMProjectParent_Controller.
		/// </summary>
		public new GMProjectParent_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMProjectParent_Controller; } }
		public new GMProjectParent_View view { get { if (m_view == null) { CreateView(); } return m_view as GMProjectParent_View; } }

		/// <summary>
		/// parent returns this same instance, and parentType is typeof(ModelBase), the direct base
		/// class.
		/// </summary>
		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }

		#region Construction
		public GMProjectParent_Model() : base()
		{
			m_modelName = "GMProjectParent";
			m_mvcversion = LatestMVCVersion;
		}

		public GMProjectParent_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMProjectParent";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Clone constructor: it sets the model name but not m_mvcversion, so the version stays as
		/// the base constructor leaves it.
		/// </summary>
		public GMProjectParent_Model(Guid _id, ModelManager _pModelManager, GMProjectParent_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMProjectParent";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public string projectPath
		{
			get { return (string)GetConfigProperty("projectPath", m_projectPath); }
			// The write is skipped when the model is locked or deleted, or when
			// ComparePropertyValue finds the new path equal to the current one, so setting the
			// same path twice raises only one change event.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, projectPath)) { SetConfigProperty("projectPath", value, ref m_projectPath); Throw_OnChange("projectPath"); } }
		}

		[DataMember]
		public List<Guid> hiddenResources
		{
			get { return (List<Guid>)GetConfigProperty("hiddenResources", m_hiddenResources); }
			// Unlike projectPath, no equality check is made: any accepted assignment, even of the
			// same list, stores and announces hiddenResources.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("hiddenResources", value, ref m_hiddenResources); Throw_OnChange("hiddenResources"); } }
		}

		private Dictionary<Guid, GMResourceInfo_Model> m_alteredResources = new Dictionary<Guid, GMResourceInfo_Model>();
		/// <summary>
		/// The parent project's resources this project changes, by id.
		/// </summary>
		[DataMember]
		public Dictionary<Guid, GMResourceInfo_Model> alteredResources
		{
			get { return (Dictionary<Guid, GMResourceInfo_Model>)GetConfigProperty("alteredResources", m_alteredResources); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("alteredResources", value, ref m_alteredResources); Throw_OnChange("alteredResources"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMProjectParent_Model copyModel = _copyModel as GMProjectParent_Model;
			if (copyModel != null)
			{
				// Runs after base.Copy. The path is copied and announced only if it differs. The
				// hidden list is always replaced by a new list with the same ids, or by null when
				// the source's list is null, and it is announced whenever _sendEvents is true.
				if (!ComparePropertyValue(m_projectPath, copyModel.m_projectPath)) { m_projectPath = copyModel.m_projectPath; if (_sendEvents) { Throw_OnChange("projectPath"); } }
				m_hiddenResources = copyModel.m_hiddenResources != null ? new List<Guid>(copyModel.m_hiddenResources) : null; if (_sendEvents) { Throw_OnChange("hiddenResources"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMProjectParent_Model copyModel = _copyModel as GMProjectParent_Model;
			if (copyModel != null)
			{
				// Same rules as Copy, but each change is appended to _changeList instead of
				// raising an event; hiddenResources is always listed.
				if (!ComparePropertyValue(m_projectPath, copyModel.m_projectPath)) { m_projectPath = copyModel.m_projectPath; _changeList.Add(new ModelPropertyChange(this, "projectPath")); }
				m_hiddenResources = copyModel.m_hiddenResources != null ? new List<Guid>(copyModel.m_hiddenResources) : null; _changeList.Add(new ModelPropertyChange(this, "hiddenResources"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMProjectParent_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMProjectParent_View)); }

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
			// Only when a delta is stored under _configName is the hidden list passed to
			// RestoreListChanges; the base push runs either way.
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_hiddenResources, "hiddenResources");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				// Peek leaves the stack unchanged here; the hidden list is handed to the top delta
				// before the base method runs.
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_hiddenResources, "hiddenResources");
			}
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Hides the base Clone with a typed result; the direct cast throws InvalidCastException if
		/// base.Clone returns another type.
		/// </summary>
		public new GMProjectParent_Model Clone() { return (GMProjectParent_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
