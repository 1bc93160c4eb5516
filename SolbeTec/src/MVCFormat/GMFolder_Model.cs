/*
 * Holds the data of a folder: a name, a localised-name key, a filter type, a default-view flag and
 * the ids of its children. Each property getter reads through GetConfigProperty, given its backing
 * field. Each setter writes through SetConfigProperty and then raises a change event. Copy and
 * OverwriteWithModel take values from another folder model. Copy can raise events as it goes,
 * while OverwriteWithModel collects the changes in a list. The controller and view are only
 * created when first read. The config push and pop steps pass the children list to a ConfigDelta.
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
	/// Data of a GMFolder: the values its controller (GMFolder_Controller) edits and its view
	/// (GMFolder_View) shows.
	/// </summary>
	[DataContract]
	public class GMFolder_Model : GMResource_Model
	{
		/// <summary>
		/// Parsed again on each read. Only the first two constructors store it; the clone
		/// constructor leaves m_mvcversion to the base constructor.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private string m_folderName = "";
		private string m_localisedFolderName = "";
		private string m_filterType = "";
		private bool m_isDefaultView;
		private List<Guid> m_children = new List<Guid>();

		/// <summary>
		/// Creates the controller on first access. The `as` cast gives null if m_controller holds
		/// anything other than a GMFolder_Controller.
		/// </summary>
		public new GMFolder_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMFolder_Controller; } }
		public new GMFolder_View view { get { if (m_view == null) { CreateView(); } return m_view as GMFolder_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		/// <summary>
		/// These members hide the base ones with `new`, so they apply only when the object is used
		/// through a GMFolder_Model reference.
		/// </summary>
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMFolder_Model() : base()
		{
			m_modelName = "GMFolder";
			m_mvcversion = LatestMVCVersion;
		}

		public GMFolder_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMFolder";
			m_mvcversion = LatestMVCVersion;
		}

		public GMFolder_Model(Guid _id, ModelManager _pModelManager, GMFolder_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMFolder";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public string folderName
		{
			get { return (string)GetConfigProperty("folderName", m_folderName); }
			// Compares against the getter's value, not m_folderName. Nothing is written and no
			// event is raised when the model is locked, deleted or the value is unchanged.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, folderName)) { SetConfigProperty("folderName", value, ref m_folderName); Throw_OnChange("folderName"); } }
		}

		[DataMember]
		public string localisedFolderName
		{
			get { return (string)GetConfigProperty("localisedFolderName", m_localisedFolderName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, localisedFolderName)) { SetConfigProperty("localisedFolderName", value, ref m_localisedFolderName); Throw_OnChange("localisedFolderName"); } }
		}

		[DataMember]
		public string filterType
		{
			get { return (string)GetConfigProperty("filterType", m_filterType); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, filterType)) { SetConfigProperty("filterType", value, ref m_filterType); Throw_OnChange("filterType"); } }
		}

		[DataMember]
		public bool isDefaultView
		{
			get { return (bool)GetConfigProperty("isDefaultView", m_isDefaultView); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isDefaultView)) { SetConfigProperty("isDefaultView", value, ref m_isDefaultView); Throw_OnChange("isDefaultView"); } }
		}

		[DataMember]
		public List<Guid> children
		{
			get { return (List<Guid>)GetConfigProperty("children", m_children); }
			// There is no equality check here, so assigning the same list still calls
			// SetConfigProperty and raises "children".
			set { if (!m_locked && !m_deleted) { SetConfigProperty("children", value, ref m_children); Throw_OnChange("children"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// The base class is copied first. The folder fields are then taken only if _copyModel is a
		/// GMFolder_Model; any other type leaves them as they are.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMFolder_Model copyModel = _copyModel as GMFolder_Model;
			if (copyModel != null)
			{
				// Compares the backing fields directly, so the config layer used by the property
				// getters is bypassed.
				if (!ComparePropertyValue(m_folderName, copyModel.m_folderName)) { m_folderName = copyModel.m_folderName; if (_sendEvents) { Throw_OnChange("folderName"); } }
				if (!ComparePropertyValue(m_localisedFolderName, copyModel.m_localisedFolderName)) { m_localisedFolderName = copyModel.m_localisedFolderName; if (_sendEvents) { Throw_OnChange("localisedFolderName"); } }
				if (!ComparePropertyValue(m_filterType, copyModel.m_filterType)) { m_filterType = copyModel.m_filterType; if (_sendEvents) { Throw_OnChange("filterType"); } }
				if (!ComparePropertyValue(m_isDefaultView, copyModel.m_isDefaultView)) { m_isDefaultView = copyModel.m_isDefaultView; if (_sendEvents) { Throw_OnChange("isDefaultView"); } }
				// The list is copied into a new one so the two models never share it, and null
				// stays null. A "children" event is raised whenever _sendEvents is true, even when
				// the contents are equal.
				m_children = copyModel.m_children != null ? new List<Guid>(copyModel.m_children) : null; if (_sendEvents) { Throw_OnChange("children"); }
			}
		}

		/// <summary>
		/// Works like Copy, but each changed property is added to _changeList instead of raising an
		/// event.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMFolder_Model copyModel = _copyModel as GMFolder_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_folderName, copyModel.m_folderName)) { m_folderName = copyModel.m_folderName; _changeList.Add(new ModelPropertyChange(this, "folderName")); }
				if (!ComparePropertyValue(m_localisedFolderName, copyModel.m_localisedFolderName)) { m_localisedFolderName = copyModel.m_localisedFolderName; _changeList.Add(new ModelPropertyChange(this, "localisedFolderName")); }
				if (!ComparePropertyValue(m_filterType, copyModel.m_filterType)) { m_filterType = copyModel.m_filterType; _changeList.Add(new ModelPropertyChange(this, "filterType")); }
				if (!ComparePropertyValue(m_isDefaultView, copyModel.m_isDefaultView)) { m_isDefaultView = copyModel.m_isDefaultView; _changeList.Add(new ModelPropertyChange(this, "isDefaultView")); }
				// A "children" entry is always added, whether or not the list differs.
				m_children = copyModel.m_children != null ? new List<Guid>(copyModel.m_children) : null; _changeList.Add(new ModelPropertyChange(this, "children"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMFolder_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMFolder_View)); }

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

		/// <summary>
		/// If no delta is stored under _configName, m_children is left untouched and only the base
		/// push runs.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_children, "children");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// With an empty ConfigStack, the children list is skipped. Otherwise the top delta is
			// peeked rather than popped, so it stays on the stack for base.PopConfig_Collections.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_children, "children");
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
		/// Hides the base Clone and casts its result to this type.
		/// </summary>
		public new GMFolder_Model Clone() { return (GMFolder_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// The folder's name as shown: the translation of localisedFolderName when it is set,
		/// else folderName.
		/// </summary>
		public string GetDisplayName()
		{
			// IsNullOrEmpty treats null like "". For example, with localisedFolderName "" and
			// folderName "Sprites", the result is "Sprites". Any non-empty key is passed to
			// Language.GetString instead.
			return string.IsNullOrEmpty(localisedFolderName) ? folderName : Language.GetString(localisedFolderName);
		}
		#endregion User Code
	}

	#endregion Model
}
