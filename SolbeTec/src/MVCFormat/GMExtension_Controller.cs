/*
 * Exposes an extension resource's model to the inspector as editable properties. Each getter reads
 * the GMExtension_Model held in m_pObject, and each setter writes to it only while the model is
 * not locked. Scalar properties pass values straight through. List properties translate between
 * model objects and their controllers: every get builds a new list, and every set resolves each
 * controller's id back to a model through the ModelManager. The methods at the end forward
 * deserialization and option handling to the model without a lock check.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Registers the class with the inspector under the name GMExtension with no tooltip key; its
    /// number 6271 sits below the range 6300 to 6720 that the properties use, rising by 10 in
    /// declaration order.
    /// </summary>
    [Inspectable("GMExtension", null, 6271, IsLocalised = false)]
    public class GMExtension_Controller : GMResource_Controller
    {
        /// <summary>
        /// Uses an as cast, so it yields null when m_pObject holds some other model type, and every
        /// property below then fails with a null reference rather than an invalid cast.
        /// </summary>
        GMExtension_Model objectModel { get { return m_pObject as GMExtension_Model; } }
        /// <summary>
        /// Reports the same model type that objectModel casts to, so the two must be changed
        /// together.
        /// </summary>
        internal override System.Type ModelType { get { return typeof(GMExtension_Model); } }

        /// <summary>
        /// Hides the base view property with a narrower type; code holding a GMResource_Controller
        /// reference still gets the base member, and the as cast gives null if the model's view is
        /// not a GMExtension_View.
        /// </summary>
        new public GMExtension_View view { get { return m_pObject.view as GMExtension_View; } }

        #region IObject_Controller Interface
        /// <summary>
        /// Only names the base type; it does not walk or look up any separate parent object.
        /// </summary>
        public System.Type parentType { get { return typeof(GMResource_Controller); } }
        /// <summary>
        /// Returns this same instance typed as its base, not a distinct parent object.
        /// </summary>
        public GMResource_Controller parent { get { return this as GMResource_Controller; } }
        #endregion

        #region Properties
        /// <summary>
        /// Like every setter in this class, an assignment while the model is locked is dropped
        /// silently, with no exception and no return value to tell the caller it had no effect.
        /// </summary>
        [Inspectable("optionsFile", "Inspector_Tooltip_optionsFile", 6300, IsLocalised = false)]
        public string optionsFile     { get { return objectModel.optionsFile; }      set { if (!objectModel.locked) objectModel.optionsFile = value; } }
        [Inspectable("options", "Inspector_Tooltip_options", 6310, IsLocalised = false)]
        public List<GMExtensionOption_Controller> options  {
            get {
                // A null model list comes back as null rather than empty, so callers must tell "no
                // list" apart from "empty list".
                if (objectModel.options == null)
                    return null;
                // A fresh list is built on every get, so adding to or removing from the result
                // never changes the model; changes must be assigned back through the setter.
                var ret = new List<GMExtensionOption_Controller>();
                foreach(GMExtensionOption_Model v in objectModel.options) {
                    // Null entries are dropped, so the result can be shorter than the model's
                    // list; a model list [a, null, b] yields two controllers, and assigning that
                    // back stores only two models.
                    if (v != null)
                        ret.Add(v.controller);
                }
                return ret;
            }
            set {
                // When locked, the whole assignment is ignored, including a null that would
                // otherwise clear the list.
                if (!objectModel.locked) {
                    if (value == null)
                        objectModel.options = null;
                    else {
                        var m = new List<GMExtensionOption_Model>();
                        foreach(GMExtensionOption_Controller c in value) {
                            // Each controller is mapped back to its model by id alone, and
                            // whatever FindObject returns is added without a check, so the stored
                            // list follows the order of the given controllers.
                            m.Add(m_pObject.ModelManager.FindObject<GMExtensionOption_Model>(c.id));
                        }
                        // Replaces the model's list with the newly built one, so later edits to
                        // the caller's list do not reach the model.
                        objectModel.options = m;
                    }
                }
            } }
        [Inspectable("exportToGame", "Inspector_Tooltip_exportToGame", 6320, IsLocalised = false)]
        public bool exportToGame      { get { return objectModel.exportToGame; }     set { if (!objectModel.locked) objectModel.exportToGame = value; } }
        /// <summary>
        /// Stored as a long with no range or value check in either direction.
        /// </summary>
        [Inspectable("supportedTargets", "Inspector_Tooltip_supportedTargets", 6330, IsLocalised = false)]
        public long supportedTargets  { get { return objectModel.supportedTargets; } set { if (!objectModel.locked) objectModel.supportedTargets = value; } }
        [Inspectable("extensionName", "Inspector_Tooltip_extensionName", 6340, IsLocalised = false)]
        public string extensionName   { get { return objectModel.extensionName; }    set { if (!objectModel.locked) objectModel.extensionName = value; } }
        [Inspectable("version", "Inspector_Tooltip_version", 6350, IsLocalised = false)]
        public string version         { get { return objectModel.version; }          set { if (!objectModel.locked) objectModel.version = value; } }
        [Inspectable("packageID", "Inspector_Tooltip_packageID", 6360, IsLocalised = false)]
        public string packageID       { get { return objectModel.packageID; }        set { if (!objectModel.locked) objectModel.packageID = value; } }
        [Inspectable("productID", "Inspector_Tooltip_productID", 6370, IsLocalised = false)]
        public string productID       { get { return objectModel.productID; }        set { if (!objectModel.locked) objectModel.productID = value; } }
        [Inspectable("author", "Inspector_Tooltip_author", 6380, IsLocalised = false)]
        public string author          { get { return objectModel.author; }           set { if (!objectModel.locked) objectModel.author = value; } }
        /// <summary>
        /// DateTime is a value type, so the getter returns a copy and only an assignment through
        /// the setter changes the model.
        /// </summary>
        [Inspectable("date", "Inspector_Tooltip_date", 6390, IsLocalised = false)]
        public System.DateTime date   { get { return objectModel.date; }             set { if (!objectModel.locked) objectModel.date = value; } }
        [Inspectable("license", "Inspector_Tooltip_license", 6400, IsLocalised = false)]
        public string license         { get { return objectModel.license; }          set { if (!objectModel.locked) objectModel.license = value; } }
        [Inspectable("description", "Inspector_Tooltip_description", 6410, IsLocalised = false)]
        public string description    { get { return objectModel.description; }      set { if (!objectModel.locked) objectModel.description = value; } }
        [Inspectable("helpfile", "Inspector_Tooltip_helpfile", 6420, IsLocalised = false)]
        public string helpfile        { get { return objectModel.helpfile; }         set { if (!objectModel.locked) objectModel.helpfile = value; } }
        [Inspectable("iosProps", "Inspector_Tooltip_iosProps", 6430, IsLocalised = false)]
        public bool iosProps          { get { return objectModel.iosProps; }         set { if (!objectModel.locked) objectModel.iosProps = value; } }
        [Inspectable("tvosProps", "Inspector_Tooltip_tvosProps", 6440, IsLocalised = false)]
        public bool tvosProps         { get { return objectModel.tvosProps; }        set { if (!objectModel.locked) objectModel.tvosProps = value; } }
        [Inspectable("androidProps", "Inspector_Tooltip_androidProps", 6450, IsLocalised = false)]
        public bool androidProps      { get { return objectModel.androidProps; }     set { if (!objectModel.locked) objectModel.androidProps = value; } }
        [Inspectable("installdir", "Inspector_Tooltip_installdir", 6460, IsLocalised = false)]
        public string installdir      { get { return objectModel.installdir; }       set { if (!objectModel.locked) objectModel.installdir = value; } }
        /// <summary>
        /// Uses the same conversion as options: a new controller list on get with null models
        /// skipped, and models looked up by controller id on set.
        /// </summary>
        [Inspectable("files", "Inspector_Tooltip_files", 6470, IsLocalised = false)]
        public List<GMExtensionFile_Controller> files  {
            get {
                if (objectModel.files == null)
                    return null;
                var ret = new List<GMExtensionFile_Controller>();
                foreach(GMExtensionFile_Model v in objectModel.files) {
                    if (v != null)
                        ret.Add(v.controller);
                }
                return ret;
            }
            set {
                if (!objectModel.locked) {
                    if (value == null)
                        objectModel.files = null;
                    else {
                        var m = new List<GMExtensionFile_Model>();
                        foreach(GMExtensionFile_Controller c in value) {
                            // Same id lookup as in options; the order of the given file
                            // controllers becomes the order of the model's files.
                            m.Add(m_pObject.ModelManager.FindObject<GMExtensionFile_Model>(c.id));
                        }
                        objectModel.files = m;
                    }
                }
            } }
        [Inspectable("classname", "Inspector_Tooltip_classname", 6480, IsLocalised = false)]
        public string classname       { get { return objectModel.classname; }        set { if (!objectModel.locked) objectModel.classname = value; } }
        [Inspectable("tvosclassname", "Inspector_Tooltip_tvosclassname", 6490, IsLocalised = false)]
        public string tvosclassname   { get { return objectModel.tvosclassname; }    set { if (!objectModel.locked) objectModel.tvosclassname = value; } }
        [Inspectable("tvosdelegatename", "Inspector_Tooltip_tvosdelegatename", 6500, IsLocalised = false)]
        public string tvosdelegatename  { get { return objectModel.tvosdelegatename; }  set { if (!objectModel.locked) objectModel.tvosdelegatename = value; } }
        [Inspectable("iosdelegatename", "Inspector_Tooltip_iosdelegatename", 6510, IsLocalised = false)]
        public string iosdelegatename  { get { return objectModel.iosdelegatename; }    set { if (!objectModel.locked) objectModel.iosdelegatename = value; } }
        [Inspectable("androidclassname", "Inspector_Tooltip_androidclassname", 6520, IsLocalised = false)]
        public string androidclassname   { get { return objectModel.androidclassname; }    set { if (!objectModel.locked) objectModel.androidclassname = value; } }
        [Inspectable("sourcedir", "Inspector_Tooltip_sourcedir", 6530, IsLocalised = false)]
        public string sourcedir       { get { return objectModel.sourcedir; }        set { if (!objectModel.locked) objectModel.sourcedir = value; } }
        [Inspectable("androidsourcedir", "Inspector_Tooltip_androidsourcedir", 6540, IsLocalised = false)]
        public string androidsourcedir  { get { return objectModel.androidsourcedir; }  set { if (!objectModel.locked) objectModel.androidsourcedir = value; } }
        [Inspectable("macsourcedir", "Inspector_Tooltip_macsourcedir", 6550, IsLocalised = false)]
        public string macsourcedir    { get { return objectModel.macsourcedir; }     set { if (!objectModel.locked) objectModel.macsourcedir = value; } }
        [Inspectable("maccompilerflags", "Inspector_Tooltip_maccompilerflags", 6560, IsLocalised = false)]
        public string maccompilerflags  { get { return objectModel.maccompilerflags; }  set { if (!objectModel.locked) objectModel.maccompilerflags = value; } }
        [Inspectable("tvosmaccompilerflags", "Inspector_Tooltip_tvosmaccompilerflags", 6570, IsLocalised = false)]
        public string tvosmaccompilerflags  { get { return objectModel.tvosmaccompilerflags; }  set { if (!objectModel.locked) objectModel.tvosmaccompilerflags = value; } }
        [Inspectable("maclinkerflags", "Inspector_Tooltip_maclinkerflags", 6580, IsLocalised = false)]
        public string maclinkerflags   { get { return objectModel.maclinkerflags; }    set { if (!objectModel.locked) objectModel.maclinkerflags = value; } }
        [Inspectable("tvosmaclinkerflags", "Inspector_Tooltip_tvosmaclinkerflags", 6590, IsLocalised = false)]
        public string tvosmaclinkerflags   { get { return objectModel.tvosmaclinkerflags; }    set { if (!objectModel.locked) objectModel.tvosmaclinkerflags = value; } }
        [Inspectable("iosplistinject", "Inspector_Tooltip_iosplistinject", 6600, IsLocalised = false)]
        public string iosplistinject   { get { return objectModel.iosplistinject; }    set { if (!objectModel.locked) objectModel.iosplistinject = value; } }
        [Inspectable("tvosplistinject", "Inspector_Tooltip_tvosplistinject", 6610, IsLocalised = false)]
        public string tvosplistinject   { get { return objectModel.tvosplistinject; }    set { if (!objectModel.locked) objectModel.tvosplistinject = value; } }
        [Inspectable("androidinject", "Inspector_Tooltip_androidinject", 6620, IsLocalised = false)]
        public string androidinject { get { return objectModel.androidinject; } set { if (!objectModel.locked) objectModel.androidinject = value; } }
        [Inspectable("androidmanifestinject", "Inspector_Tooltip_androidmanifestinject", 6630, IsLocalised = false)]
        public string androidmanifestinject { get { return objectModel.androidmanifestinject; } set { if (!objectModel.locked) objectModel.androidmanifestinject = value; } }
        [Inspectable("androidactivityinject", "Inspector_Tooltip_androidactivityinject", 6640, IsLocalised = false)]
        public string androidactivityinject { get { return objectModel.androidactivityinject; } set { if (!objectModel.locked) objectModel.androidactivityinject = value; } }
        [Inspectable("gradleinject", "Inspector_Tooltip_gradleinject", 6650, IsLocalised = false)]
        public string gradleinject { get { return objectModel.gradleinject; } set { if (!objectModel.locked) objectModel.gradleinject = value; } }
        /// <summary>
        /// This and the next three framework-entry lists share one pattern and differ only in which
        /// model list they read and write.
        /// </summary>
        [Inspectable("iosSystemFrameworkEntries", "Inspector_Tooltip_iosSystemFrameworkEntries", 6660, IsLocalised = false)]
        public List<GMExtensionFrameworkEntry_Controller> iosSystemFrameworkEntries  {
            get {
                if (objectModel.iosSystemFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_Controller>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.iosSystemFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.controller);
                }
                return ret;
            }
            set {
                if (!objectModel.locked) {
                    if (value == null)
                        objectModel.iosSystemFrameworkEntries = null;
                    else {
                        var m = new List<GMExtensionFrameworkEntry_Model>();
                        foreach(GMExtensionFrameworkEntry_Controller c in value) {
                            // Each entry controller is resolved by id; nothing stops the same
                            // model from appearing twice if the caller passes duplicate
                            // controllers.
                            m.Add(m_pObject.ModelManager.FindObject<GMExtensionFrameworkEntry_Model>(c.id));
                        }
                        objectModel.iosSystemFrameworkEntries = m;
                    }
                }
            } }
        /// <summary>
        /// Reads and writes the model's tvOS system list independently of the iOS list above;
        /// assigning one never touches the other.
        /// </summary>
        [Inspectable("tvosSystemFrameworkEntries", "Inspector_Tooltip_tvosSystemFrameworkEntries", 6670, IsLocalised = false)]
        public List<GMExtensionFrameworkEntry_Controller> tvosSystemFrameworkEntries  {
            get {
                if (objectModel.tvosSystemFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_Controller>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.tvosSystemFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.controller);
                }
                return ret;
            }
            set {
                if (!objectModel.locked) {
                    if (value == null)
                        objectModel.tvosSystemFrameworkEntries = null;
                    else {
                        var m = new List<GMExtensionFrameworkEntry_Model>();
                        foreach(GMExtensionFrameworkEntry_Controller c in value) {
                            m.Add(m_pObject.ModelManager.FindObject<GMExtensionFrameworkEntry_Model>(c.id));
                        }
                        objectModel.tvosSystemFrameworkEntries = m;
                    }
                }
            } }
        /// <summary>
        /// Same pattern as the system entries, applied to the model's iOS third-party list.
        /// </summary>
        [Inspectable("iosThirdPartyFrameworkEntries", "Inspector_Tooltip_iosThirdPartyFrameworkEntries", 6680, IsLocalised = false)]
        public List<GMExtensionFrameworkEntry_Controller> iosThirdPartyFrameworkEntries  {
            get {
                if (objectModel.iosThirdPartyFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_Controller>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.iosThirdPartyFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.controller);
                }
                return ret;
            }
            set {
                if (!objectModel.locked) {
                    if (value == null)
                        objectModel.iosThirdPartyFrameworkEntries = null;
                    else {
                        var m = new List<GMExtensionFrameworkEntry_Model>();
                        foreach(GMExtensionFrameworkEntry_Controller c in value) {
                            m.Add(m_pObject.ModelManager.FindObject<GMExtensionFrameworkEntry_Model>(c.id));
                        }
                        objectModel.iosThirdPartyFrameworkEntries = m;
                    }
                }
            } }
        /// <summary>
        /// Same pattern again, applied to the model's tvOS third-party list.
        /// </summary>
        [Inspectable("tvosThirdPartyFrameworkEntries", "Inspector_Tooltip_tvosThirdPartyFrameworkEntries", 6690, IsLocalised = false)]
        public List<GMExtensionFrameworkEntry_Controller> tvosThirdPartyFrameworkEntries  {
            get {
                if (objectModel.tvosThirdPartyFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_Controller>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.tvosThirdPartyFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.controller);
                }
                return ret;
            }
            set {
                if (!objectModel.locked) {
                    if (value == null)
                        objectModel.tvosThirdPartyFrameworkEntries = null;
                    else {
                        var m = new List<GMExtensionFrameworkEntry_Model>();
                        foreach(GMExtensionFrameworkEntry_Controller c in value) {
                            m.Add(m_pObject.ModelManager.FindObject<GMExtensionFrameworkEntry_Model>(c.id));
                        }
                        objectModel.tvosThirdPartyFrameworkEntries = m;
                    }
                }
            } }
        /// <summary>
        /// Copies the list on both get and set; because strings are immutable, this shallow copy
        /// keeps the caller's list and the model's list fully independent.
        /// </summary>
        [Inspectable("IncludedResources", "Inspector_Tooltip_IncludedResources", 6700, IsLocalised = false)]
        public List<string> IncludedResources { get { return objectModel.IncludedResources == null ? null : new List<string>(objectModel.IncludedResources); } set { if (!objectModel.locked) { if (value == null) objectModel.IncludedResources = null; else objectModel.IncludedResources = new List<string>(value); } } }
        /// <summary>
        /// Uses the same two-way copy as IncludedResources, with null passed through as null.
        /// </summary>
        [Inspectable("androidPermissions", "Inspector_Tooltip_androidPermissions", 6710, IsLocalised = false)]
        public List<string> androidPermissions { get { return objectModel.androidPermissions == null ? null : new List<string>(objectModel.androidPermissions); } set { if (!objectModel.locked) { if (value == null) objectModel.androidPermissions = null; else objectModel.androidPermissions = new List<string>(value); } } }

        /// <summary>
        /// Like supportedTargets, a plain long stored as given.
        /// </summary>
        [Inspectable("copyToTargets", "Inspector_Tooltip_copyToTargets", 6720, IsLocalised = false)]
        public long copyToTargets { get { return objectModel.copyToTargets; } set { if (!objectModel.locked) objectModel.copyToTargets = value; } }

        #endregion

        #region Constructor
        /// <summary>
        /// Does no work of its own; all setup is left to the base constructor.
        /// </summary>
        public GMExtension_Controller(GMExtension_Model _model) : base(_model)
        {
        }
        #endregion

        /// <summary>
        /// Hides the base Clone with a narrower return type; a call through a base reference gets
        /// the base version, and the as cast gives null if the base returns some other type.
        /// </summary>
        new public GMExtension_Controller Clone()
        {
            return base.Clone() as GMExtension_Controller;
        }

        /// <summary>
        /// Delegates entirely to the model and returns its result unchanged.
        /// </summary>
        override public bool OnDeserialize()
        {
            return objectModel.OnDeserialize();
        }

        /// <summary>
        /// Passes the option controller straight to the model, which resolves the name.
        /// </summary>
        public string GetOptionsName(GMExtensionOption_Controller _option)
        {
            return objectModel.GetOptionsName(_option);
        }

        /// <summary>
        /// Not guarded by locked, unlike the setters, so it runs even while the model is locked.
        /// </summary>
        public void LoadUserOptions()
        {
            objectModel.LoadUserOptions();
        }

        /// <summary>
        /// Returns the model's pair of strings unchanged; the controller neither builds nor checks
        /// it.
        /// </summary>
        public Tuple<string, string> GetUserOptionsSaveRequest()
        {
            return objectModel.GetUserOptionsSaveRequest();
        }

        /// <summary>
        /// Forwards to the model with no lock check, like the other methods in this group.
        /// </summary>
        public void UpdateOptions()
        {
            objectModel.UpdateOptions();
        }
    }
}
