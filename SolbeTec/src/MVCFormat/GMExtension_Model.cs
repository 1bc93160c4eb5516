/*
 * Holds the settings of a GMExtension resource: its descriptive text, build and injection strings,
 * two target values, six lists of child models (options, files and four framework-entry lists) and
 * two lists of plain strings, all serialized as a DataContract. Every property reads through
 * GetConfigProperty and writes through SetConfigProperty, so a value can differ per configuration,
 * and writes are ignored while the model is locked or deleted. The MVC overrides walk the six
 * child-model lists in a fixed order and pass each lifecycle, dirty-flag, registration and
 * configuration call to every non-null child, with the base class before or after. The
 * user-options methods keep option values in a JSON file beside the project: LoadUserOptions reads
 * it and GetUserOptionsSaveRequest builds its text for a caller to write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using Newtonsoft.Json;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMExtension: the values its controller (GMExtension_Controller) edits and its view
	/// (GMExtension_View) shows.
	/// </summary>
	[DataContract]
	public class GMExtension_Model : GMResource_Model
	{
		/// <summary>
		/// The version is parsed again on every access. The two plain constructors stamp it into
		/// m_mvcversion, while the cloning constructor leaves m_mvcversion to the base constructor.
		/// Because `new` hides the base member, code that holds the model as a base type sees the
		/// base's value instead.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// These are the backing fields. The string fields start as empty strings rather than null,
		/// so a new model reads "" through its getters. Copy and OverwriteWithModel compare and
		/// assign these fields directly, which skips the setters' lock, deleted and configuration
		/// handling.
		/// </summary>
		private string m_optionsFile = "";
		private bool m_exportToGame;
		private long m_supportedTargets;
		private string m_extensionName = "";
		private string m_version = "";
		private string m_packageID = "";
		private string m_productID = "";
		private string m_author = "";
		/// <summary>
		/// Unlike the strings, m_date has no initializer, so a new model starts at DateTime's
		/// default value. The two long fields likewise start at 0 and the bools at false.
		/// </summary>
		private System.DateTime m_date;
		private string m_license = "";
		private string m_description = "";
		private string m_helpfile = "";
		private bool m_iosProps;
		private bool m_tvosProps;
		private bool m_androidProps;
		private string m_installdir = "";
		private string m_classname = "";
		private string m_tvosclassname = "";
		private string m_tvosdelegatename = "";
		private string m_iosdelegatename = "";
		private string m_androidclassname = "";
		private string m_sourcedir = "";
		private string m_androidsourcedir = "";
		private string m_macsourcedir = "";
		private string m_maccompilerflags = "";
		private string m_tvosmaccompilerflags = "";
		private string m_maclinkerflags = "";
		private string m_tvosmaclinkerflags = "";
		private string m_iosplistinject = "";
		private string m_tvosplistinject = "";
		private string m_androidinject = "";
		private string m_androidmanifestinject = "";
		private string m_androidactivityinject = "";
		private string m_gradleinject = "";
		private long m_copyToTargets;
		/// <summary>
		/// The list fields start empty. Copy and OverwriteWithModel assign null when the source's
		/// list is null, which is why every loop below tests a list for null before walking it. The
		/// first six lists hold child models that the MVC overrides forward calls to.
		/// m_IncludedResources and m_androidPermissions hold plain strings and only take part in
		/// copying and in the configuration list push and pop.
		/// </summary>
		private List<GMExtensionOption_Model> m_options = new List<GMExtensionOption_Model>();
		private List<GMExtensionFile_Model> m_files = new List<GMExtensionFile_Model>();
		private List<GMExtensionFrameworkEntry_Model> m_iosSystemFrameworkEntries = new List<GMExtensionFrameworkEntry_Model>();
		private List<GMExtensionFrameworkEntry_Model> m_tvosSystemFrameworkEntries = new List<GMExtensionFrameworkEntry_Model>();
		private List<GMExtensionFrameworkEntry_Model> m_iosThirdPartyFrameworkEntries = new List<GMExtensionFrameworkEntry_Model>();
		private List<GMExtensionFrameworkEntry_Model> m_tvosThirdPartyFrameworkEntries = new List<GMExtensionFrameworkEntry_Model>();
		private List<string> m_IncludedResources = new List<string>();
		private List<string> m_androidPermissions = new List<string>();

		/// <summary>
		/// The controller is created on first access through CreateController and then reused. The
		/// `as` cast yields null if m_controller holds an object of another type. Because `new`
		/// hides the base member, this typed controller is returned only when the model is
		/// referenced as GMExtension_Model.
		/// </summary>
		public new GMExtension_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMExtension_Controller; } }
		/// <summary>
		/// The view is built lazily in the same way, through CreateView.
		/// </summary>
		public new GMExtension_View view { get { if (m_view == null) { CreateView(); } return m_view as GMExtension_View; } }

		/// <summary>
		/// Both members hide base members. parentType always reports GMResource_Model, and parent
		/// always returns this same instance.
		/// </summary>
		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		/// <summary>
		/// Every constructor sets m_modelName after the base constructor has run, so the name is
		/// "GMExtension" whatever the base assigned.
		/// </summary>
		public GMExtension_Model() : base()
		{
			m_modelName = "GMExtension";
			m_mvcversion = LatestMVCVersion;
		}

		public GMExtension_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMExtension";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The cloning constructor passes _cloneModel to the base and sets only the model name
		/// here. Unlike the other two constructors, it does not stamp LatestMVCVersion.
		/// </summary>
		public GMExtension_Model(Guid _id, ModelManager _pModelManager, GMExtension_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMExtension";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// Every scalar property follows one pattern. The getter returns
		/// GetConfigProperty("optionsFile", m_optionsFile), handing over the backing field as the
		/// value to use. The setter does nothing when the model is locked or deleted, or when the
		/// new value equals what the getter returns now, so assigning the current value raises no
		/// change. Otherwise SetConfigProperty stores the value, with the field passed by ref.
		/// Throw_OnChange then announces the name, after the store so that listeners read the new
		/// value. The same name literal appears in Copy and OverwriteWithModel.
		/// </summary>
		[DataMember]
		public string optionsFile
		{
			get { return (string)GetConfigProperty("optionsFile", m_optionsFile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, optionsFile)) { SetConfigProperty("optionsFile", value, ref m_optionsFile); Throw_OnChange("optionsFile"); } }
		}

		/// <summary>
		/// The `(bool)` cast unboxes the object that GetConfigProperty returns, so it must come
		/// back as a boxed bool. The long and DateTime getters rely on the same exact-type
		/// unboxing.
		/// </summary>
		[DataMember]
		public bool exportToGame
		{
			get { return (bool)GetConfigProperty("exportToGame", m_exportToGame); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, exportToGame)) { SetConfigProperty("exportToGame", value, ref m_exportToGame); Throw_OnChange("exportToGame"); } }
		}

		/// <summary>
		/// The value is read and compared as a long and starts at 0 for a new model. copyToTargets
		/// further down works the same way.
		/// </summary>
		[DataMember]
		public long supportedTargets
		{
			get { return (long)GetConfigProperty("supportedTargets", m_supportedTargets); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, supportedTargets)) { SetConfigProperty("supportedTargets", value, ref m_supportedTargets); Throw_OnChange("supportedTargets"); } }
		}

		[DataMember]
		public string extensionName
		{
			get { return (string)GetConfigProperty("extensionName", m_extensionName); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, extensionName)) { SetConfigProperty("extensionName", value, ref m_extensionName); Throw_OnChange("extensionName"); } }
		}

		[DataMember]
		public string version
		{
			// The version is held as free text; nothing in this class parses it, unlike
			// LatestMVCVersion.
			get { return (string)GetConfigProperty("version", m_version); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, version)) { SetConfigProperty("version", value, ref m_version); Throw_OnChange("version"); } }
		}

		[DataMember]
		public string packageID
		{
			get { return (string)GetConfigProperty("packageID", m_packageID); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, packageID)) { SetConfigProperty("packageID", value, ref m_packageID); Throw_OnChange("packageID"); } }
		}

		[DataMember]
		public string productID
		{
			get { return (string)GetConfigProperty("productID", m_productID); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, productID)) { SetConfigProperty("productID", value, ref m_productID); Throw_OnChange("productID"); } }
		}

		[DataMember]
		public string author
		{
			get { return (string)GetConfigProperty("author", m_author); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, author)) { SetConfigProperty("author", value, ref m_author); Throw_OnChange("author"); } }
		}

		/// <summary>
		/// ComparePropertyValue decides equality for DateTime values too, so re-assigning the same
		/// date raises no change.
		/// </summary>
		[DataMember]
		public System.DateTime date
		{
			get { return (System.DateTime)GetConfigProperty("date", m_date); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, date)) { SetConfigProperty("date", value, ref m_date); Throw_OnChange("date"); } }
		}

		[DataMember]
		public string license
		{
			get { return (string)GetConfigProperty("license", m_license); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, license)) { SetConfigProperty("license", value, ref m_license); Throw_OnChange("license"); } }
		}

		[DataMember]
		public string description
		{
			get { return (string)GetConfigProperty("description", m_description); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, description)) { SetConfigProperty("description", value, ref m_description); Throw_OnChange("description"); } }
		}

		[DataMember]
		public string helpfile
		{
			get { return (string)GetConfigProperty("helpfile", m_helpfile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, helpfile)) { SetConfigProperty("helpfile", value, ref m_helpfile); Throw_OnChange("helpfile"); } }
		}

		[DataMember]
		public bool iosProps
		{
			get { return (bool)GetConfigProperty("iosProps", m_iosProps); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, iosProps)) { SetConfigProperty("iosProps", value, ref m_iosProps); Throw_OnChange("iosProps"); } }
		}

		[DataMember]
		public bool tvosProps
		{
			get { return (bool)GetConfigProperty("tvosProps", m_tvosProps); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvosProps)) { SetConfigProperty("tvosProps", value, ref m_tvosProps); Throw_OnChange("tvosProps"); } }
		}

		[DataMember]
		public bool androidProps
		{
			get { return (bool)GetConfigProperty("androidProps", m_androidProps); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, androidProps)) { SetConfigProperty("androidProps", value, ref m_androidProps); Throw_OnChange("androidProps"); } }
		}

		[DataMember]
		public string installdir
		{
			get { return (string)GetConfigProperty("installdir", m_installdir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, installdir)) { SetConfigProperty("installdir", value, ref m_installdir); Throw_OnChange("installdir"); } }
		}

		[DataMember]
		public string classname
		{
			get { return (string)GetConfigProperty("classname", m_classname); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, classname)) { SetConfigProperty("classname", value, ref m_classname); Throw_OnChange("classname"); } }
		}

		[DataMember]
		public string tvosclassname
		{
			get { return (string)GetConfigProperty("tvosclassname", m_tvosclassname); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvosclassname)) { SetConfigProperty("tvosclassname", value, ref m_tvosclassname); Throw_OnChange("tvosclassname"); } }
		}

		[DataMember]
		public string tvosdelegatename
		{
			get { return (string)GetConfigProperty("tvosdelegatename", m_tvosdelegatename); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvosdelegatename)) { SetConfigProperty("tvosdelegatename", value, ref m_tvosdelegatename); Throw_OnChange("tvosdelegatename"); } }
		}

		[DataMember]
		public string iosdelegatename
		{
			get { return (string)GetConfigProperty("iosdelegatename", m_iosdelegatename); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, iosdelegatename)) { SetConfigProperty("iosdelegatename", value, ref m_iosdelegatename); Throw_OnChange("iosdelegatename"); } }
		}

		[DataMember]
		public string androidclassname
		{
			get { return (string)GetConfigProperty("androidclassname", m_androidclassname); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, androidclassname)) { SetConfigProperty("androidclassname", value, ref m_androidclassname); Throw_OnChange("androidclassname"); } }
		}

		[DataMember]
		public string sourcedir
		{
			get { return (string)GetConfigProperty("sourcedir", m_sourcedir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sourcedir)) { SetConfigProperty("sourcedir", value, ref m_sourcedir); Throw_OnChange("sourcedir"); } }
		}

		[DataMember]
		public string androidsourcedir
		{
			get { return (string)GetConfigProperty("androidsourcedir", m_androidsourcedir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, androidsourcedir)) { SetConfigProperty("androidsourcedir", value, ref m_androidsourcedir); Throw_OnChange("androidsourcedir"); } }
		}

		[DataMember]
		public string macsourcedir
		{
			get { return (string)GetConfigProperty("macsourcedir", m_macsourcedir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, macsourcedir)) { SetConfigProperty("macsourcedir", value, ref m_macsourcedir); Throw_OnChange("macsourcedir"); } }
		}

		[DataMember]
		public string maccompilerflags
		{
			get { return (string)GetConfigProperty("maccompilerflags", m_maccompilerflags); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, maccompilerflags)) { SetConfigProperty("maccompilerflags", value, ref m_maccompilerflags); Throw_OnChange("maccompilerflags"); } }
		}

		[DataMember]
		public string tvosmaccompilerflags
		{
			get { return (string)GetConfigProperty("tvosmaccompilerflags", m_tvosmaccompilerflags); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvosmaccompilerflags)) { SetConfigProperty("tvosmaccompilerflags", value, ref m_tvosmaccompilerflags); Throw_OnChange("tvosmaccompilerflags"); } }
		}

		[DataMember]
		public string maclinkerflags
		{
			get { return (string)GetConfigProperty("maclinkerflags", m_maclinkerflags); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, maclinkerflags)) { SetConfigProperty("maclinkerflags", value, ref m_maclinkerflags); Throw_OnChange("maclinkerflags"); } }
		}

		[DataMember]
		public string tvosmaclinkerflags
		{
			get { return (string)GetConfigProperty("tvosmaclinkerflags", m_tvosmaclinkerflags); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvosmaclinkerflags)) { SetConfigProperty("tvosmaclinkerflags", value, ref m_tvosmaclinkerflags); Throw_OnChange("tvosmaclinkerflags"); } }
		}

		[DataMember]
		public string iosplistinject
		{
			get { return (string)GetConfigProperty("iosplistinject", m_iosplistinject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, iosplistinject)) { SetConfigProperty("iosplistinject", value, ref m_iosplistinject); Throw_OnChange("iosplistinject"); } }
		}

		[DataMember]
		public string tvosplistinject
		{
			get { return (string)GetConfigProperty("tvosplistinject", m_tvosplistinject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvosplistinject)) { SetConfigProperty("tvosplistinject", value, ref m_tvosplistinject); Throw_OnChange("tvosplistinject"); } }
		}

		[DataMember]
		public string androidinject
		{
			get { return (string)GetConfigProperty("androidinject", m_androidinject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, androidinject)) { SetConfigProperty("androidinject", value, ref m_androidinject); Throw_OnChange("androidinject"); } }
		}

		[DataMember]
		public string androidmanifestinject
		{
			get { return (string)GetConfigProperty("androidmanifestinject", m_androidmanifestinject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, androidmanifestinject)) { SetConfigProperty("androidmanifestinject", value, ref m_androidmanifestinject); Throw_OnChange("androidmanifestinject"); } }
		}

		[DataMember]
		public string androidactivityinject
		{
			get { return (string)GetConfigProperty("androidactivityinject", m_androidactivityinject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, androidactivityinject)) { SetConfigProperty("androidactivityinject", value, ref m_androidactivityinject); Throw_OnChange("androidactivityinject"); } }
		}

		[DataMember]
		public string gradleinject
		{
			get { return (string)GetConfigProperty("gradleinject", m_gradleinject); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, gradleinject)) { SetConfigProperty("gradleinject", value, ref m_gradleinject); Throw_OnChange("gradleinject"); } }
		}

		[DataMember]
		public long copyToTargets
		{
			get { return (long)GetConfigProperty("copyToTargets", m_copyToTargets); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, copyToTargets)) { SetConfigProperty("copyToTargets", value, ref m_copyToTargets); Throw_OnChange("copyToTargets"); } }
		}

		/// <summary>
		/// Unlike the scalar setters, the list setters skip the ComparePropertyValue check.
		/// Assigning any list, even the one already held, stores it through SetConfigProperty and
		/// raises a change. Adding to or removing from the list that the getter returns does not
		/// pass through this setter, so it raises no change here.
		/// </summary>
		[DataMember]
		public List<GMExtensionOption_Model> options
		{
			get { return (List<GMExtensionOption_Model>)GetConfigProperty("options", m_options); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("options", value, ref m_options); Throw_OnChange("options"); } }
		}

		[DataMember]
		public List<GMExtensionFile_Model> files
		{
			get { return (List<GMExtensionFile_Model>)GetConfigProperty("files", m_files); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("files", value, ref m_files); Throw_OnChange("files"); } }
		}

		[DataMember]
		public List<GMExtensionFrameworkEntry_Model> iosSystemFrameworkEntries
		{
			get { return (List<GMExtensionFrameworkEntry_Model>)GetConfigProperty("iosSystemFrameworkEntries", m_iosSystemFrameworkEntries); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("iosSystemFrameworkEntries", value, ref m_iosSystemFrameworkEntries); Throw_OnChange("iosSystemFrameworkEntries"); } }
		}

		[DataMember]
		public List<GMExtensionFrameworkEntry_Model> tvosSystemFrameworkEntries
		{
			get { return (List<GMExtensionFrameworkEntry_Model>)GetConfigProperty("tvosSystemFrameworkEntries", m_tvosSystemFrameworkEntries); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("tvosSystemFrameworkEntries", value, ref m_tvosSystemFrameworkEntries); Throw_OnChange("tvosSystemFrameworkEntries"); } }
		}

		[DataMember]
		public List<GMExtensionFrameworkEntry_Model> iosThirdPartyFrameworkEntries
		{
			get { return (List<GMExtensionFrameworkEntry_Model>)GetConfigProperty("iosThirdPartyFrameworkEntries", m_iosThirdPartyFrameworkEntries); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("iosThirdPartyFrameworkEntries", value, ref m_iosThirdPartyFrameworkEntries); Throw_OnChange("iosThirdPartyFrameworkEntries"); } }
		}

		[DataMember]
		public List<GMExtensionFrameworkEntry_Model> tvosThirdPartyFrameworkEntries
		{
			get { return (List<GMExtensionFrameworkEntry_Model>)GetConfigProperty("tvosThirdPartyFrameworkEntries", m_tvosThirdPartyFrameworkEntries); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("tvosThirdPartyFrameworkEntries", value, ref m_tvosThirdPartyFrameworkEntries); Throw_OnChange("tvosThirdPartyFrameworkEntries"); } }
		}

		/// <summary>
		/// This name starts with a capital letter, unlike the other properties. The literal
		/// "IncludedResources" is used with the same spelling in every configuration, copy and
		/// change call.
		/// </summary>
		[DataMember]
		public List<string> IncludedResources
		{
			get { return (List<string>)GetConfigProperty("IncludedResources", m_IncludedResources); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("IncludedResources", value, ref m_IncludedResources); Throw_OnChange("IncludedResources"); } }
		}

		[DataMember]
		public List<string> androidPermissions
		{
			get { return (List<string>)GetConfigProperty("androidPermissions", m_androidPermissions); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("androidPermissions", value, ref m_androidPermissions); Throw_OnChange("androidPermissions"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Copy runs base.Copy first, then copies this class's own fields only when _copyModel is a
		/// GMExtension_Model; any other model type gets just the base part. Scalars are written
		/// straight to the fields, skipping the setters' lock, deleted and configuration checks.
		/// Each one raises a change only when its value actually differs and _sendEvents is true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMExtension_Model copyModel = _copyModel as GMExtension_Model;
			if (copyModel != null)
			{
				// Example: if only extensionName differs between the two models, the scalars raise
				// a single change, for extensionName. The eight list changes below follow it
				// regardless.
				if (!ComparePropertyValue(m_optionsFile, copyModel.m_optionsFile)) { m_optionsFile = copyModel.m_optionsFile; if (_sendEvents) { Throw_OnChange("optionsFile"); } }
				if (!ComparePropertyValue(m_exportToGame, copyModel.m_exportToGame)) { m_exportToGame = copyModel.m_exportToGame; if (_sendEvents) { Throw_OnChange("exportToGame"); } }
				if (!ComparePropertyValue(m_supportedTargets, copyModel.m_supportedTargets)) { m_supportedTargets = copyModel.m_supportedTargets; if (_sendEvents) { Throw_OnChange("supportedTargets"); } }
				if (!ComparePropertyValue(m_extensionName, copyModel.m_extensionName)) { m_extensionName = copyModel.m_extensionName; if (_sendEvents) { Throw_OnChange("extensionName"); } }
				if (!ComparePropertyValue(m_version, copyModel.m_version)) { m_version = copyModel.m_version; if (_sendEvents) { Throw_OnChange("version"); } }
				if (!ComparePropertyValue(m_packageID, copyModel.m_packageID)) { m_packageID = copyModel.m_packageID; if (_sendEvents) { Throw_OnChange("packageID"); } }
				if (!ComparePropertyValue(m_productID, copyModel.m_productID)) { m_productID = copyModel.m_productID; if (_sendEvents) { Throw_OnChange("productID"); } }
				if (!ComparePropertyValue(m_author, copyModel.m_author)) { m_author = copyModel.m_author; if (_sendEvents) { Throw_OnChange("author"); } }
				if (!ComparePropertyValue(m_date, copyModel.m_date)) { m_date = copyModel.m_date; if (_sendEvents) { Throw_OnChange("date"); } }
				if (!ComparePropertyValue(m_license, copyModel.m_license)) { m_license = copyModel.m_license; if (_sendEvents) { Throw_OnChange("license"); } }
				if (!ComparePropertyValue(m_description, copyModel.m_description)) { m_description = copyModel.m_description; if (_sendEvents) { Throw_OnChange("description"); } }
				if (!ComparePropertyValue(m_helpfile, copyModel.m_helpfile)) { m_helpfile = copyModel.m_helpfile; if (_sendEvents) { Throw_OnChange("helpfile"); } }
				if (!ComparePropertyValue(m_iosProps, copyModel.m_iosProps)) { m_iosProps = copyModel.m_iosProps; if (_sendEvents) { Throw_OnChange("iosProps"); } }
				if (!ComparePropertyValue(m_tvosProps, copyModel.m_tvosProps)) { m_tvosProps = copyModel.m_tvosProps; if (_sendEvents) { Throw_OnChange("tvosProps"); } }
				if (!ComparePropertyValue(m_androidProps, copyModel.m_androidProps)) { m_androidProps = copyModel.m_androidProps; if (_sendEvents) { Throw_OnChange("androidProps"); } }
				if (!ComparePropertyValue(m_installdir, copyModel.m_installdir)) { m_installdir = copyModel.m_installdir; if (_sendEvents) { Throw_OnChange("installdir"); } }
				if (!ComparePropertyValue(m_classname, copyModel.m_classname)) { m_classname = copyModel.m_classname; if (_sendEvents) { Throw_OnChange("classname"); } }
				if (!ComparePropertyValue(m_tvosclassname, copyModel.m_tvosclassname)) { m_tvosclassname = copyModel.m_tvosclassname; if (_sendEvents) { Throw_OnChange("tvosclassname"); } }
				if (!ComparePropertyValue(m_tvosdelegatename, copyModel.m_tvosdelegatename)) { m_tvosdelegatename = copyModel.m_tvosdelegatename; if (_sendEvents) { Throw_OnChange("tvosdelegatename"); } }
				if (!ComparePropertyValue(m_iosdelegatename, copyModel.m_iosdelegatename)) { m_iosdelegatename = copyModel.m_iosdelegatename; if (_sendEvents) { Throw_OnChange("iosdelegatename"); } }
				if (!ComparePropertyValue(m_androidclassname, copyModel.m_androidclassname)) { m_androidclassname = copyModel.m_androidclassname; if (_sendEvents) { Throw_OnChange("androidclassname"); } }
				if (!ComparePropertyValue(m_sourcedir, copyModel.m_sourcedir)) { m_sourcedir = copyModel.m_sourcedir; if (_sendEvents) { Throw_OnChange("sourcedir"); } }
				if (!ComparePropertyValue(m_androidsourcedir, copyModel.m_androidsourcedir)) { m_androidsourcedir = copyModel.m_androidsourcedir; if (_sendEvents) { Throw_OnChange("androidsourcedir"); } }
				if (!ComparePropertyValue(m_macsourcedir, copyModel.m_macsourcedir)) { m_macsourcedir = copyModel.m_macsourcedir; if (_sendEvents) { Throw_OnChange("macsourcedir"); } }
				if (!ComparePropertyValue(m_maccompilerflags, copyModel.m_maccompilerflags)) { m_maccompilerflags = copyModel.m_maccompilerflags; if (_sendEvents) { Throw_OnChange("maccompilerflags"); } }
				if (!ComparePropertyValue(m_tvosmaccompilerflags, copyModel.m_tvosmaccompilerflags)) { m_tvosmaccompilerflags = copyModel.m_tvosmaccompilerflags; if (_sendEvents) { Throw_OnChange("tvosmaccompilerflags"); } }
				if (!ComparePropertyValue(m_maclinkerflags, copyModel.m_maclinkerflags)) { m_maclinkerflags = copyModel.m_maclinkerflags; if (_sendEvents) { Throw_OnChange("maclinkerflags"); } }
				if (!ComparePropertyValue(m_tvosmaclinkerflags, copyModel.m_tvosmaclinkerflags)) { m_tvosmaclinkerflags = copyModel.m_tvosmaclinkerflags; if (_sendEvents) { Throw_OnChange("tvosmaclinkerflags"); } }
				if (!ComparePropertyValue(m_iosplistinject, copyModel.m_iosplistinject)) { m_iosplistinject = copyModel.m_iosplistinject; if (_sendEvents) { Throw_OnChange("iosplistinject"); } }
				if (!ComparePropertyValue(m_tvosplistinject, copyModel.m_tvosplistinject)) { m_tvosplistinject = copyModel.m_tvosplistinject; if (_sendEvents) { Throw_OnChange("tvosplistinject"); } }
				if (!ComparePropertyValue(m_androidinject, copyModel.m_androidinject)) { m_androidinject = copyModel.m_androidinject; if (_sendEvents) { Throw_OnChange("androidinject"); } }
				if (!ComparePropertyValue(m_androidmanifestinject, copyModel.m_androidmanifestinject)) { m_androidmanifestinject = copyModel.m_androidmanifestinject; if (_sendEvents) { Throw_OnChange("androidmanifestinject"); } }
				if (!ComparePropertyValue(m_androidactivityinject, copyModel.m_androidactivityinject)) { m_androidactivityinject = copyModel.m_androidactivityinject; if (_sendEvents) { Throw_OnChange("androidactivityinject"); } }
				if (!ComparePropertyValue(m_gradleinject, copyModel.m_gradleinject)) { m_gradleinject = copyModel.m_gradleinject; if (_sendEvents) { Throw_OnChange("gradleinject"); } }
				if (!ComparePropertyValue(m_copyToTargets, copyModel.m_copyToTargets)) { m_copyToTargets = copyModel.m_copyToTargets; if (_sendEvents) { Throw_OnChange("copyToTargets"); } }
				// Each child-model list is rebuilt with a Clone of every element, so the copy
				// shares no child models with the source. Null elements stay null, and a null
				// source list leaves this list null through `?.`. A list's change event is sent
				// whenever _sendEvents is set, whether or not the contents differ.
				m_options = copyModel.m_options?.ConvertAll(_m => _m != null ? (GMExtensionOption_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("options"); }
				m_files = copyModel.m_files?.ConvertAll(_m => _m != null ? (GMExtensionFile_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("files"); }
				m_iosSystemFrameworkEntries = copyModel.m_iosSystemFrameworkEntries?.ConvertAll(_m => _m != null ? (GMExtensionFrameworkEntry_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("iosSystemFrameworkEntries"); }
				m_tvosSystemFrameworkEntries = copyModel.m_tvosSystemFrameworkEntries?.ConvertAll(_m => _m != null ? (GMExtensionFrameworkEntry_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("tvosSystemFrameworkEntries"); }
				m_iosThirdPartyFrameworkEntries = copyModel.m_iosThirdPartyFrameworkEntries?.ConvertAll(_m => _m != null ? (GMExtensionFrameworkEntry_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("iosThirdPartyFrameworkEntries"); }
				m_tvosThirdPartyFrameworkEntries = copyModel.m_tvosThirdPartyFrameworkEntries?.ConvertAll(_m => _m != null ? (GMExtensionFrameworkEntry_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("tvosThirdPartyFrameworkEntries"); }
				// The string lists are copied into new lists. The strings themselves are shared,
				// and strings cannot be changed in place.
				m_IncludedResources = copyModel.m_IncludedResources != null ? new List<string>(copyModel.m_IncludedResources) : null; if (_sendEvents) { Throw_OnChange("IncludedResources"); }
				m_androidPermissions = copyModel.m_androidPermissions != null ? new List<string>(copyModel.m_androidPermissions) : null; if (_sendEvents) { Throw_OnChange("androidPermissions"); }
			}
		}

		/// <summary>
		/// OverwriteWithModel has the same shape as Copy, but instead of raising events it records
		/// each change as a ModelPropertyChange in _changeList, after whatever
		/// base.OverwriteWithModel already added. _changeList is used without a null check whenever
		/// _copyModel is a GMExtension_Model.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMExtension_Model copyModel = _copyModel as GMExtension_Model;
			if (copyModel != null)
			{
				// Example: for two identical models this method still adds eight entries, one per
				// list, after the base's entries, because the list assignments below record a
				// change unconditionally.
				if (!ComparePropertyValue(m_optionsFile, copyModel.m_optionsFile)) { m_optionsFile = copyModel.m_optionsFile; _changeList.Add(new ModelPropertyChange(this, "optionsFile")); }
				if (!ComparePropertyValue(m_exportToGame, copyModel.m_exportToGame)) { m_exportToGame = copyModel.m_exportToGame; _changeList.Add(new ModelPropertyChange(this, "exportToGame")); }
				if (!ComparePropertyValue(m_supportedTargets, copyModel.m_supportedTargets)) { m_supportedTargets = copyModel.m_supportedTargets; _changeList.Add(new ModelPropertyChange(this, "supportedTargets")); }
				if (!ComparePropertyValue(m_extensionName, copyModel.m_extensionName)) { m_extensionName = copyModel.m_extensionName; _changeList.Add(new ModelPropertyChange(this, "extensionName")); }
				if (!ComparePropertyValue(m_version, copyModel.m_version)) { m_version = copyModel.m_version; _changeList.Add(new ModelPropertyChange(this, "version")); }
				if (!ComparePropertyValue(m_packageID, copyModel.m_packageID)) { m_packageID = copyModel.m_packageID; _changeList.Add(new ModelPropertyChange(this, "packageID")); }
				if (!ComparePropertyValue(m_productID, copyModel.m_productID)) { m_productID = copyModel.m_productID; _changeList.Add(new ModelPropertyChange(this, "productID")); }
				if (!ComparePropertyValue(m_author, copyModel.m_author)) { m_author = copyModel.m_author; _changeList.Add(new ModelPropertyChange(this, "author")); }
				if (!ComparePropertyValue(m_date, copyModel.m_date)) { m_date = copyModel.m_date; _changeList.Add(new ModelPropertyChange(this, "date")); }
				if (!ComparePropertyValue(m_license, copyModel.m_license)) { m_license = copyModel.m_license; _changeList.Add(new ModelPropertyChange(this, "license")); }
				if (!ComparePropertyValue(m_description, copyModel.m_description)) { m_description = copyModel.m_description; _changeList.Add(new ModelPropertyChange(this, "description")); }
				if (!ComparePropertyValue(m_helpfile, copyModel.m_helpfile)) { m_helpfile = copyModel.m_helpfile; _changeList.Add(new ModelPropertyChange(this, "helpfile")); }
				if (!ComparePropertyValue(m_iosProps, copyModel.m_iosProps)) { m_iosProps = copyModel.m_iosProps; _changeList.Add(new ModelPropertyChange(this, "iosProps")); }
				if (!ComparePropertyValue(m_tvosProps, copyModel.m_tvosProps)) { m_tvosProps = copyModel.m_tvosProps; _changeList.Add(new ModelPropertyChange(this, "tvosProps")); }
				if (!ComparePropertyValue(m_androidProps, copyModel.m_androidProps)) { m_androidProps = copyModel.m_androidProps; _changeList.Add(new ModelPropertyChange(this, "androidProps")); }
				if (!ComparePropertyValue(m_installdir, copyModel.m_installdir)) { m_installdir = copyModel.m_installdir; _changeList.Add(new ModelPropertyChange(this, "installdir")); }
				if (!ComparePropertyValue(m_classname, copyModel.m_classname)) { m_classname = copyModel.m_classname; _changeList.Add(new ModelPropertyChange(this, "classname")); }
				if (!ComparePropertyValue(m_tvosclassname, copyModel.m_tvosclassname)) { m_tvosclassname = copyModel.m_tvosclassname; _changeList.Add(new ModelPropertyChange(this, "tvosclassname")); }
				if (!ComparePropertyValue(m_tvosdelegatename, copyModel.m_tvosdelegatename)) { m_tvosdelegatename = copyModel.m_tvosdelegatename; _changeList.Add(new ModelPropertyChange(this, "tvosdelegatename")); }
				if (!ComparePropertyValue(m_iosdelegatename, copyModel.m_iosdelegatename)) { m_iosdelegatename = copyModel.m_iosdelegatename; _changeList.Add(new ModelPropertyChange(this, "iosdelegatename")); }
				if (!ComparePropertyValue(m_androidclassname, copyModel.m_androidclassname)) { m_androidclassname = copyModel.m_androidclassname; _changeList.Add(new ModelPropertyChange(this, "androidclassname")); }
				if (!ComparePropertyValue(m_sourcedir, copyModel.m_sourcedir)) { m_sourcedir = copyModel.m_sourcedir; _changeList.Add(new ModelPropertyChange(this, "sourcedir")); }
				if (!ComparePropertyValue(m_androidsourcedir, copyModel.m_androidsourcedir)) { m_androidsourcedir = copyModel.m_androidsourcedir; _changeList.Add(new ModelPropertyChange(this, "androidsourcedir")); }
				if (!ComparePropertyValue(m_macsourcedir, copyModel.m_macsourcedir)) { m_macsourcedir = copyModel.m_macsourcedir; _changeList.Add(new ModelPropertyChange(this, "macsourcedir")); }
				if (!ComparePropertyValue(m_maccompilerflags, copyModel.m_maccompilerflags)) { m_maccompilerflags = copyModel.m_maccompilerflags; _changeList.Add(new ModelPropertyChange(this, "maccompilerflags")); }
				if (!ComparePropertyValue(m_tvosmaccompilerflags, copyModel.m_tvosmaccompilerflags)) { m_tvosmaccompilerflags = copyModel.m_tvosmaccompilerflags; _changeList.Add(new ModelPropertyChange(this, "tvosmaccompilerflags")); }
				if (!ComparePropertyValue(m_maclinkerflags, copyModel.m_maclinkerflags)) { m_maclinkerflags = copyModel.m_maclinkerflags; _changeList.Add(new ModelPropertyChange(this, "maclinkerflags")); }
				if (!ComparePropertyValue(m_tvosmaclinkerflags, copyModel.m_tvosmaclinkerflags)) { m_tvosmaclinkerflags = copyModel.m_tvosmaclinkerflags; _changeList.Add(new ModelPropertyChange(this, "tvosmaclinkerflags")); }
				if (!ComparePropertyValue(m_iosplistinject, copyModel.m_iosplistinject)) { m_iosplistinject = copyModel.m_iosplistinject; _changeList.Add(new ModelPropertyChange(this, "iosplistinject")); }
				if (!ComparePropertyValue(m_tvosplistinject, copyModel.m_tvosplistinject)) { m_tvosplistinject = copyModel.m_tvosplistinject; _changeList.Add(new ModelPropertyChange(this, "tvosplistinject")); }
				if (!ComparePropertyValue(m_androidinject, copyModel.m_androidinject)) { m_androidinject = copyModel.m_androidinject; _changeList.Add(new ModelPropertyChange(this, "androidinject")); }
				if (!ComparePropertyValue(m_androidmanifestinject, copyModel.m_androidmanifestinject)) { m_androidmanifestinject = copyModel.m_androidmanifestinject; _changeList.Add(new ModelPropertyChange(this, "androidmanifestinject")); }
				if (!ComparePropertyValue(m_androidactivityinject, copyModel.m_androidactivityinject)) { m_androidactivityinject = copyModel.m_androidactivityinject; _changeList.Add(new ModelPropertyChange(this, "androidactivityinject")); }
				if (!ComparePropertyValue(m_gradleinject, copyModel.m_gradleinject)) { m_gradleinject = copyModel.m_gradleinject; _changeList.Add(new ModelPropertyChange(this, "gradleinject")); }
				if (!ComparePropertyValue(m_copyToTargets, copyModel.m_copyToTargets)) { m_copyToTargets = copyModel.m_copyToTargets; _changeList.Add(new ModelPropertyChange(this, "copyToTargets")); }
				// Here each child-model list becomes a new list holding the same element objects,
				// not clones. After the overwrite, both models reference the same
				// GMExtensionOption_Model, GMExtensionFile_Model and framework-entry instances.
				m_options = copyModel.m_options != null ? new List<GMExtensionOption_Model>(copyModel.m_options) : null; _changeList.Add(new ModelPropertyChange(this, "options"));
				m_files = copyModel.m_files != null ? new List<GMExtensionFile_Model>(copyModel.m_files) : null; _changeList.Add(new ModelPropertyChange(this, "files"));
				m_iosSystemFrameworkEntries = copyModel.m_iosSystemFrameworkEntries != null ? new List<GMExtensionFrameworkEntry_Model>(copyModel.m_iosSystemFrameworkEntries) : null; _changeList.Add(new ModelPropertyChange(this, "iosSystemFrameworkEntries"));
				m_tvosSystemFrameworkEntries = copyModel.m_tvosSystemFrameworkEntries != null ? new List<GMExtensionFrameworkEntry_Model>(copyModel.m_tvosSystemFrameworkEntries) : null; _changeList.Add(new ModelPropertyChange(this, "tvosSystemFrameworkEntries"));
				m_iosThirdPartyFrameworkEntries = copyModel.m_iosThirdPartyFrameworkEntries != null ? new List<GMExtensionFrameworkEntry_Model>(copyModel.m_iosThirdPartyFrameworkEntries) : null; _changeList.Add(new ModelPropertyChange(this, "iosThirdPartyFrameworkEntries"));
				m_tvosThirdPartyFrameworkEntries = copyModel.m_tvosThirdPartyFrameworkEntries != null ? new List<GMExtensionFrameworkEntry_Model>(copyModel.m_tvosThirdPartyFrameworkEntries) : null; _changeList.Add(new ModelPropertyChange(this, "tvosThirdPartyFrameworkEntries"));
				m_IncludedResources = copyModel.m_IncludedResources != null ? new List<string>(copyModel.m_IncludedResources) : null; _changeList.Add(new ModelPropertyChange(this, "IncludedResources"));
				m_androidPermissions = copyModel.m_androidPermissions != null ? new List<string>(copyModel.m_androidPermissions) : null; _changeList.Add(new ModelPropertyChange(this, "androidPermissions"));
			}
		}

		/// <summary>
		/// The result is the base's list followed by, for each child-model list in order, each
		/// non-null child and then everything that child's own AllSubMVCModels returns, giving a
		/// depth-first order. Example: one option with no children and two childless files give
		/// [base models..., option, file1, file2]. The string lists contribute nothing because they
		/// hold no models.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		/// <summary>
		/// The controller property calls this lazily. CreateAccess builds an object of the given
		/// type, and the property then casts it to GMExtension_Controller.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMExtension_Controller)); }

		/// <summary>
		/// The view property uses the same lazy path, with GMExtension_View.
		/// </summary>
		protected override void CreateView() { m_view = CreateAccess(typeof(GMExtension_View)); }

		/// <summary>
		/// Delete is called on every non-null child, list by list in the fixed order, before
		/// base.DeleteMVCObjectReferences. The children are therefore handled while this model's
		/// own references are still in place.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { subModel.Delete(); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { subModel.Delete(); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { subModel.Delete(); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { subModel.Delete(); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.Delete(); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		/// <summary>
		/// Each list is walked through a fresh copy of itself, so the foreach is not disturbed if a
		/// child's Destroy changes this model's list. A modified list would otherwise make the
		/// enumerator throw. Children go first, then the base.
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in new List<GMExtensionOption_Model>(m_options)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in new List<GMExtensionFile_Model>(m_files)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_iosSystemFrameworkEntries)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_tvosSystemFrameworkEntries)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_iosThirdPartyFrameworkEntries)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_tvosThirdPartyFrameworkEntries)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		/// <summary>
		/// This uses the same snapshot walk as DestroyMVCObjectReferences, calling Dispose on each
		/// non-null child and then on the base.
		/// </summary>
		internal override void DisposeMVCObjectReferences()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in new List<GMExtensionOption_Model>(m_options)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in new List<GMExtensionFile_Model>(m_files)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_iosSystemFrameworkEntries)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_tvosSystemFrameworkEntries)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_iosThirdPartyFrameworkEntries)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in new List<GMExtensionFrameworkEntry_Model>(m_tvosThirdPartyFrameworkEntries)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// The method looks up the stored ConfigDelta for _configName. When one exists, it restores
		/// the list changes recorded for each of the eight lists, string lists included, before the
		/// base restores its own. A configuration with no delta leaves the lists alone. The fields
		/// are not reassigned here, so any change lands in the same list objects the getters hold.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_options, "options");
				config.RestoreListChanges(m_files, "files");
				config.RestoreListChanges(m_iosSystemFrameworkEntries, "iosSystemFrameworkEntries");
				config.RestoreListChanges(m_tvosSystemFrameworkEntries, "tvosSystemFrameworkEntries");
				config.RestoreListChanges(m_iosThirdPartyFrameworkEntries, "iosThirdPartyFrameworkEntries");
				config.RestoreListChanges(m_tvosThirdPartyFrameworkEntries, "tvosThirdPartyFrameworkEntries");
				config.RestoreListChanges(m_IncludedResources, "IncludedResources");
				config.RestoreListChanges(m_androidPermissions, "androidPermissions");
			}
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// The method acts only when ConfigStack holds something. It peeks at the top ConfigDelta
		/// without removing it and has it enumerate each list's current state under the list's
		/// name, then calls the base last. The names match those used in PushConfig_Collections, so
		/// recorded and restored changes pair up.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_options, "options");
				config.EnumerateListChanges(m_files, "files");
				config.EnumerateListChanges(m_iosSystemFrameworkEntries, "iosSystemFrameworkEntries");
				config.EnumerateListChanges(m_tvosSystemFrameworkEntries, "tvosSystemFrameworkEntries");
				config.EnumerateListChanges(m_iosThirdPartyFrameworkEntries, "iosThirdPartyFrameworkEntries");
				config.EnumerateListChanges(m_tvosThirdPartyFrameworkEntries, "tvosThirdPartyFrameworkEntries");
				config.EnumerateListChanges(m_IncludedResources, "IncludedResources");
				config.EnumerateListChanges(m_androidPermissions, "androidPermissions");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// The name of each child-model list for which ListHasDeltaChanges reports changes in
		/// _configName is added to the base's names. Only the six child-model lists are checked, so
		/// IncludedResources and androidPermissions are never reported here, even though they take
		/// part in the push and pop.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_options, _configName)) { fieldNames.Add("options"); }
			if (ListHasDeltaChanges(m_files, _configName)) { fieldNames.Add("files"); }
			if (ListHasDeltaChanges(m_iosSystemFrameworkEntries, _configName)) { fieldNames.Add("iosSystemFrameworkEntries"); }
			if (ListHasDeltaChanges(m_tvosSystemFrameworkEntries, _configName)) { fieldNames.Add("tvosSystemFrameworkEntries"); }
			if (ListHasDeltaChanges(m_iosThirdPartyFrameworkEntries, _configName)) { fieldNames.Add("iosThirdPartyFrameworkEntries"); }
			if (ListHasDeltaChanges(m_tvosThirdPartyFrameworkEntries, _configName)) { fieldNames.Add("tvosThirdPartyFrameworkEntries"); }
			return fieldNames;
		}

		/// <summary>
		/// _method is invoked reflectively on every non-null child with the same _params array, so
		/// every child receives identical arguments. Whether grandchildren are reached depends on
		/// what the invoked method does itself. No base call follows. MethodBase.Invoke wraps any
		/// exception the target throws in a TargetInvocationException.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// The shared dictionary, keyed by configuration name and then by Guid, is passed to each
		/// non-null child's AbsorbConfigDeltas in list order. No base call follows.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		/// <summary>
		/// The delta for _config is cleared on every child first, and then the base clears its own.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// The method returns true at the first dirty child and stops looking. Only when no child
		/// is dirty does the base decide, and an empty or null list counts as clean.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// The same _dirty flag is pushed to every non-null child through SetDirty(_dirty, true),
		/// and then to the base.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Each non-null child is registered with the ModelManager, and the call then recurses into
		/// the child so that its own children follow it. When ModelManager is null, `?.` skips the
		/// registration but the recursion still runs.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		/// <summary>
		/// This mirrors RegisterSubMVCModels but calls ReregisterObject, again recursing into each
		/// child before the base runs.
		/// </summary>
		internal override void ReregisterSubMVCModels()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Children are finalised first, in list order, and the base runs last.
		/// </summary>
		public override void Finalise()
		{
			if (m_options != null) { foreach (GMExtensionOption_Model subModel in m_options) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_files != null) { foreach (GMExtensionFile_Model subModel in m_files) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_iosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosSystemFrameworkEntries) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_tvosSystemFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosSystemFrameworkEntries) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_iosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_iosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_tvosThirdPartyFrameworkEntries != null) { foreach (GMExtensionFrameworkEntry_Model subModel in m_tvosThirdPartyFrameworkEntries) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// This hides the base Clone with a typed version. The cast throws InvalidCastException if
		/// base.Clone returns an object that is not a GMExtension_Model.
		/// </summary>
		public new GMExtension_Model Clone() { return (GMExtension_Model)base.Clone(); }
		#endregion MVC Functions

		#region User options
		/// <summary>
		/// The user's option values are kept outside the extension, in options/extensions/&lt;name&gt;.json
		/// beside the project: one GMExtensionOptionOutput per configuration ("default" first), each
		/// entry an option's name and value. Null while no project is open.
		/// </summary>
		string GetUserOptionsPath()
		{
			// Example: project directory "C:/Proj" and name "Ext" give
			// "C:/Proj/options/extensions/Ext.json", joined with the platform's separator by
			// Path.Combine. The name comes from the base model and is used as it stands.
			string projectDir = ResourceManager.GetProjectDirectory();
			return projectDir != null ? Path.Combine(projectDir, "options", "extensions", name + ".json") : null;
		}

		/// <summary>
		/// The name an option's value is stored under in the user options file.
		/// </summary>
		public string GetOptionsName(GMExtensionOption_Controller _option)
		{
			// A null option gives null. LoadUserOptions matches entries by this name, and
			// GetUserOptionsSaveRequest writes entries under it, so the file round-trips only
			// while both go through this one method.
			return _option?.name;
		}

		/// <summary>
		/// Reads the user options file into the options' values: the "default" set into the base
		/// values, any other set into that configuration. No file leaves the values as they are.
		/// </summary>
		public void LoadUserOptions()
		{
			// Any of the three conditions returns early and leaves every option's value unchanged.
			// The list searched is the one the options getter returns through GetConfigProperty,
			// not the raw field.
			string path = GetUserOptionsPath();
			if (path == null || !File.Exists(path) || options == null) { return; }

			// The whole file is read and deserialized in one go. Text that deserializes to null
			// ends the load with no change, and malformed JSON throws from JsonConvert.
			List<GMExtensionOptionOutput> outputs = JsonConvert.DeserializeObject<List<GMExtensionOptionOutput>>(File.ReadAllText(path));
			if (outputs == null) { return; }
			foreach (GMExtensionOptionOutput output in outputs)
			{
				foreach (GMExtensionOptionOutputEntry entry in output.entries)
				{
					// Find returns the first option whose stored name matches, so when two options
					// share a name only the first receives values. Entries that name no existing
					// option are skipped.
					GMExtensionOption_Model option = options.Find(_o => _o != null && GetOptionsName(_o.controller) == entry.name);
					if (option == null) { continue; }
					// Sets are applied in file order, so a later write to the same option and
					// place wins. Example: outputs [default{A:"1"}, Release{A:"2"}] leave A's
					// plain value at "1" and its Release value at "2".
					if (output.name == "default")
					{
						option.value = entry.value;
					}
					else
					{
						// The value is set between PushConfig(output.name, false) and
						// PopConfig(true), so the setter runs with that configuration pushed.
						// GetUserOptionsSaveRequest later reads such values back from the option's
						// ConfigDeltas under the configuration's name.
						option.PushConfig(output.name, false);
						option.value = entry.value;
						option.PopConfig(true);
					}
				}
			}
		}

		/// <summary>
		/// The user options file to write: its path and its text (the options' base values under
		/// "default", then the values each configuration sets). Null while no project is open.
		/// </summary>
		public Tuple<string, string> GetUserOptionsSaveRequest()
		{
			// This method only builds the path and text; writing them is left to whoever receives
			// the tuple. With no project open it returns null and builds nothing.
			string path = GetUserOptionsPath();
			if (path == null) { return null; }

			var outputs = new List<GMExtensionOptionOutput>();
			var byConfig = new Dictionary<string, GMExtensionOptionOutput>();
			// The "default" set always comes first, and it is exactly the name LoadUserOptions
			// treats as plain values. A null or empty options list still produces this set, with
			// no entries.
			var defaults = new GMExtensionOptionOutput { name = "default" };
			outputs.Add(defaults);
			foreach (GMExtensionOption_Model option in options ?? new List<GMExtensionOption_Model>())
			{
				if (option == null) { continue; }
				string optionName = GetOptionsName(option.controller);
				// Every non-null option gets a default entry holding option.value, whether or not
				// any configuration overrides it.
				defaults.entries.Add(new GMExtensionOptionOutputEntry { name = optionName, value = option.value });
				// A set is created per configuration name the first time any option has a delta
				// for it, so sets appear in the order names are first met. Deltas without a
				// "value" property are skipped, so a configuration that changes only other
				// properties gets no set. Example: options A and B, with only A holding a Release
				// delta whose value is "2", give [default{A, B}, Release{A:"2"}].
				foreach (KeyValuePair<string, ConfigDelta> delta in option.ConfigDeltas)
				{
					object value;
					if (!delta.Value.TryGetProperty("value", out value)) { continue; }
					GMExtensionOptionOutput output;
					if (!byConfig.TryGetValue(delta.Key, out output))
					{
						output = new GMExtensionOptionOutput { name = delta.Key };
						byConfig.Add(delta.Key, output);
						outputs.Add(output);
					}
					// A null configured value is written as the option's default_value instead.
					output.entries.Add(new GMExtensionOptionOutputEntry { name = optionName, value = (string)value ?? option.default_value });
				}
			}
			// Formatting.Indented produces multi-line JSON. The list shape is the same one
			// LoadUserOptions deserializes.
			return new Tuple<string, string>(path, JsonConvert.SerializeObject(outputs, Formatting.Indented));
		}

		/// <summary>
		/// Points every option at this extension.
		/// </summary>
		public void UpdateOptions()
		{
			// A null list returns at once, and null entries are skipped. Each remaining option's
			// extensionId is overwritten with this model's id, whatever it held before.
			if (options == null) { return; }
			foreach (GMExtensionOption_Model option in options)
			{
				if (option != null) { option.extensionId = id; }
			}
		}
		#endregion User options
	}

	#endregion Model
}
