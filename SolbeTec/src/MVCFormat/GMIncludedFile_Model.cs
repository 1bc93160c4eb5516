/*
 * Stores the settings of one included file as a resource model and names the resource by its file
 * name. Each property reads through GetConfigProperty. It writes only when the model is neither
 * locked nor deleted and the value differs, firing Throw_OnChange after the store. Copy and
 * OverwriteWithModel pull another included file's raw fields across after the base resource
 * fields, reporting each difference as an event or as a change-list entry. The model holds no
 * sub-models, so its lifecycle and config-collection overrides only forward to the base class, and
 * its controller and view are created on first use.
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
	/// Data of a GMIncludedFile: the values its controller (GMIncludedFile_Controller) edits and its view
	/// (GMIncludedFile_View) shows.
	/// </summary>
	[DataContract]
	public class GMIncludedFile_Model : GMResource_Model
	{
		/// <summary>
		/// new hides the base class's LatestMVCVersion, so the constructors here stamp this one,
		/// which is parsed from text on each read.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Strings start empty, flags false and numbers zero, so a fresh model has no file name, a
		/// size of 0 and every option off until values are set or copied in.
		/// </summary>
		private string m_origName = "";
		private bool m_exists;
		private int m_size;
		private int m_exportAction;
		private string m_exportDir = "";
		private bool m_overwrite;
		private bool m_freeData;
		private bool m_removeEnd;
		private bool m_store;
		private long m_CopyToMask;
		private string m_tags = "";
		private string m_fileName = "";
		private string m_filePath = "";

		/// <summary>
		/// Created by CreateController on first read and cached in m_controller; the as cast
		/// returns null if the cached object is of another type.
		/// </summary>
		public new GMIncludedFile_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMIncludedFile_Controller; } }
		public new GMIncludedFile_View view { get { if (m_view == null) { CreateView(); } return m_view as GMIncludedFile_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		/// <summary>
		/// parent returns this same object typed as the resource base, and parentType names that
		/// base.
		/// </summary>
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		public GMIncludedFile_Model() : base()
		{
			m_modelName = "GMIncludedFile";
			m_mvcversion = LatestMVCVersion;
		}

		public GMIncludedFile_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMIncludedFile";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The clone constructor sets the model name but not m_mvcversion, which stays as the base
		/// constructor set it.
		/// </summary>
		public GMIncludedFile_Model(Guid _id, ModelManager _pModelManager, GMIncludedFile_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMIncludedFile";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public string origName
		{
			// Reads through GetConfigProperty with the key and the field rather than m_origName
			// directly; Copy and OverwriteWithModel use the raw field instead.
			get { return (string)GetConfigProperty("origName", m_origName); }
			// Every property here writes in the same order: lock and deleted checks, then equality
			// against the current getter value so an unchanged set fires nothing, then
			// SetConfigProperty storing by ref, then the change event.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, origName)) { SetConfigProperty("origName", value, ref m_origName); Throw_OnChange("origName"); } }
		}

		[DataMember]
		public bool exists
		{
			get { return (bool)GetConfigProperty("exists", m_exists); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, exists)) { SetConfigProperty("exists", value, ref m_exists); Throw_OnChange("exists"); } }
		}

		[DataMember]
		public int size
		{
			// The cast unboxes the returned object, so the stored value must be a boxed int; a
			// boxed long would throw InvalidCastException.
			get { return (int)GetConfigProperty("size", m_size); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, size)) { SetConfigProperty("size", value, ref m_size); Throw_OnChange("size"); } }
		}

		[DataMember]
		public int exportAction
		{
			get { return (int)GetConfigProperty("exportAction", m_exportAction); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, exportAction)) { SetConfigProperty("exportAction", value, ref m_exportAction); Throw_OnChange("exportAction"); } }
		}

		[DataMember]
		public string exportDir
		{
			get { return (string)GetConfigProperty("exportDir", m_exportDir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, exportDir)) { SetConfigProperty("exportDir", value, ref m_exportDir); Throw_OnChange("exportDir"); } }
		}

		[DataMember]
		public bool overwrite
		{
			get { return (bool)GetConfigProperty("overwrite", m_overwrite); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, overwrite)) { SetConfigProperty("overwrite", value, ref m_overwrite); Throw_OnChange("overwrite"); } }
		}

		[DataMember]
		public bool freeData
		{
			get { return (bool)GetConfigProperty("freeData", m_freeData); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, freeData)) { SetConfigProperty("freeData", value, ref m_freeData); Throw_OnChange("freeData"); } }
		}

		[DataMember]
		public bool removeEnd
		{
			get { return (bool)GetConfigProperty("removeEnd", m_removeEnd); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, removeEnd)) { SetConfigProperty("removeEnd", value, ref m_removeEnd); Throw_OnChange("removeEnd"); } }
		}

		[DataMember]
		public bool store
		{
			get { return (bool)GetConfigProperty("store", m_store); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, store)) { SetConfigProperty("store", value, ref m_store); Throw_OnChange("store"); } }
		}

		[DataMember]
		public long CopyToMask
		{
			// The stored value must come back as a boxed long for this cast; a boxed int throws
			// rather than widening.
			get { return (long)GetConfigProperty("CopyToMask", m_CopyToMask); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, CopyToMask)) { SetConfigProperty("CopyToMask", value, ref m_CopyToMask); Throw_OnChange("CopyToMask"); } }
		}

		[DataMember]
		public string tags
		{
			get { return (string)GetConfigProperty("tags", m_tags); }
			// tags is held as one string, and this model does not split or parse it.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tags)) { SetConfigProperty("tags", value, ref m_tags); Throw_OnChange("tags"); } }
		}

		[DataMember]
		public string fileName
		{
			get { return (string)GetConfigProperty("fileName", m_fileName); }
			// resourceName returns this property, so a change here also changes the resource's
			// name, and it raises only the fileName event.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, fileName)) { SetConfigProperty("fileName", value, ref m_fileName); Throw_OnChange("fileName"); } }
		}

		[DataMember]
		public string filePath
		{
			get { return (string)GetConfigProperty("filePath", m_filePath); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, filePath)) { SetConfigProperty("filePath", value, ref m_filePath); Throw_OnChange("filePath"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base resource fields are copied first; a _copyModel of another type leaves the
			// fields below untouched because the cast gives null.
			base.Copy(_copyModel, _sendEvents);
			GMIncludedFile_Model copyModel = _copyModel as GMIncludedFile_Model;
			if (copyModel != null)
			{
				// Each field is compared and assigned directly, without the lock or deleted checks
				// the setters make. Copying a file of size 2048 onto one of size 0, with
				// everything else equal, fires only the size event, and none if _sendEvents is
				// false.
				if (!ComparePropertyValue(m_origName, copyModel.m_origName)) { m_origName = copyModel.m_origName; if (_sendEvents) { Throw_OnChange("origName"); } }
				if (!ComparePropertyValue(m_exists, copyModel.m_exists)) { m_exists = copyModel.m_exists; if (_sendEvents) { Throw_OnChange("exists"); } }
				if (!ComparePropertyValue(m_size, copyModel.m_size)) { m_size = copyModel.m_size; if (_sendEvents) { Throw_OnChange("size"); } }
				if (!ComparePropertyValue(m_exportAction, copyModel.m_exportAction)) { m_exportAction = copyModel.m_exportAction; if (_sendEvents) { Throw_OnChange("exportAction"); } }
				if (!ComparePropertyValue(m_exportDir, copyModel.m_exportDir)) { m_exportDir = copyModel.m_exportDir; if (_sendEvents) { Throw_OnChange("exportDir"); } }
				if (!ComparePropertyValue(m_overwrite, copyModel.m_overwrite)) { m_overwrite = copyModel.m_overwrite; if (_sendEvents) { Throw_OnChange("overwrite"); } }
				if (!ComparePropertyValue(m_freeData, copyModel.m_freeData)) { m_freeData = copyModel.m_freeData; if (_sendEvents) { Throw_OnChange("freeData"); } }
				if (!ComparePropertyValue(m_removeEnd, copyModel.m_removeEnd)) { m_removeEnd = copyModel.m_removeEnd; if (_sendEvents) { Throw_OnChange("removeEnd"); } }
				if (!ComparePropertyValue(m_store, copyModel.m_store)) { m_store = copyModel.m_store; if (_sendEvents) { Throw_OnChange("store"); } }
				if (!ComparePropertyValue(m_CopyToMask, copyModel.m_CopyToMask)) { m_CopyToMask = copyModel.m_CopyToMask; if (_sendEvents) { Throw_OnChange("CopyToMask"); } }
				if (!ComparePropertyValue(m_tags, copyModel.m_tags)) { m_tags = copyModel.m_tags; if (_sendEvents) { Throw_OnChange("tags"); } }
				if (!ComparePropertyValue(m_fileName, copyModel.m_fileName)) { m_fileName = copyModel.m_fileName; if (_sendEvents) { Throw_OnChange("fileName"); } }
				if (!ComparePropertyValue(m_filePath, copyModel.m_filePath)) { m_filePath = copyModel.m_filePath; if (_sendEvents) { Throw_OnChange("filePath"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// Base fields go first, then every differing field is assigned and recorded in
			// _changeList instead of firing an event, so the caller decides when to publish.
			base.OverwriteWithModel(_copyModel, _changeList);
			GMIncludedFile_Model copyModel = _copyModel as GMIncludedFile_Model;
			if (copyModel != null)
			{
				// Entries follow field order; if only origName and tags differ, the list gains two
				// entries, origName first. _changeList must be non-null whenever anything differs.
				if (!ComparePropertyValue(m_origName, copyModel.m_origName)) { m_origName = copyModel.m_origName; _changeList.Add(new ModelPropertyChange(this, "origName")); }
				if (!ComparePropertyValue(m_exists, copyModel.m_exists)) { m_exists = copyModel.m_exists; _changeList.Add(new ModelPropertyChange(this, "exists")); }
				if (!ComparePropertyValue(m_size, copyModel.m_size)) { m_size = copyModel.m_size; _changeList.Add(new ModelPropertyChange(this, "size")); }
				if (!ComparePropertyValue(m_exportAction, copyModel.m_exportAction)) { m_exportAction = copyModel.m_exportAction; _changeList.Add(new ModelPropertyChange(this, "exportAction")); }
				if (!ComparePropertyValue(m_exportDir, copyModel.m_exportDir)) { m_exportDir = copyModel.m_exportDir; _changeList.Add(new ModelPropertyChange(this, "exportDir")); }
				if (!ComparePropertyValue(m_overwrite, copyModel.m_overwrite)) { m_overwrite = copyModel.m_overwrite; _changeList.Add(new ModelPropertyChange(this, "overwrite")); }
				if (!ComparePropertyValue(m_freeData, copyModel.m_freeData)) { m_freeData = copyModel.m_freeData; _changeList.Add(new ModelPropertyChange(this, "freeData")); }
				if (!ComparePropertyValue(m_removeEnd, copyModel.m_removeEnd)) { m_removeEnd = copyModel.m_removeEnd; _changeList.Add(new ModelPropertyChange(this, "removeEnd")); }
				if (!ComparePropertyValue(m_store, copyModel.m_store)) { m_store = copyModel.m_store; _changeList.Add(new ModelPropertyChange(this, "store")); }
				if (!ComparePropertyValue(m_CopyToMask, copyModel.m_CopyToMask)) { m_CopyToMask = copyModel.m_CopyToMask; _changeList.Add(new ModelPropertyChange(this, "CopyToMask")); }
				if (!ComparePropertyValue(m_tags, copyModel.m_tags)) { m_tags = copyModel.m_tags; _changeList.Add(new ModelPropertyChange(this, "tags")); }
				if (!ComparePropertyValue(m_fileName, copyModel.m_fileName)) { m_fileName = copyModel.m_fileName; _changeList.Add(new ModelPropertyChange(this, "fileName")); }
				if (!ComparePropertyValue(m_filePath, copyModel.m_filePath)) { m_filePath = copyModel.m_filePath; _changeList.Add(new ModelPropertyChange(this, "filePath")); }
			}
		}

		/// <summary>
		/// Returns the base list unchanged: every field here is a plain value, so no sub-model is
		/// added.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		/// <summary>
		/// The created objects are cached by the lazy controller and view properties above.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMIncludedFile_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMIncludedFile_View)); }

		/// <summary>
		/// The delete, destroy and dispose overrides only call the base class and add no work of
		/// their own.
		/// </summary>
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
		/// Config pushes and pops forward to the base class unchanged, since no collection fields
		/// are declared here.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// The body is empty and does not call the base implementation, so nothing runs for this
		/// model.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		/// <summary>
		/// Also empty: no sub-model deltas are added to _configDeltas.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Hides the base Clone to return the concrete type; the cast throws if base.Clone returns
		/// any other type.
		/// </summary>
		public new GMIncludedFile_Model Clone() { return (GMIncludedFile_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// An included file is known by its file name.
		/// </summary>
		public override string resourceName()
		{
			// Reads the fileName property, so the name comes through GetConfigProperty like any
			// other read.
			return fileName;
		}

		/// <summary>
		/// Sets the file name without the controller's validation.
		/// </summary>
		public void setIncludeFileName(string _name)
		{
			// Goes through the fileName setter, so a locked or deleted model ignores the call and
			// an unchanged name raises no event.
			fileName = _name;
		}
		#endregion User Code
	}

	#endregion Model
}
