/*
 * Gives read-only access to an extension model. It has the same fields as the controller but no
 * setters and no lock checks. List getters turn model objects into their views through each
 * model's view property, skipping nulls and building a new list on every call. String lists are
 * returned as copies, so callers cannot change the model through them.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Read-only counterpart of GMExtension_Controller; a new field added to the model needs a
    /// matching property in both classes.
    /// </summary>
    public class GMExtension_View : GMResource_View
    {
        /// <summary>
        /// Gives null when m_pObject is not a GMExtension_Model, so every property then throws a
        /// null reference.
        /// </summary>
        GMExtension_Model objectModel { get { return m_pObject as GMExtension_Model; } }
        /// <summary>
        /// Must stay in step with the type that objectModel casts to.
        /// </summary>
        internal override System.Type ModelType { get { return typeof(GMExtension_Model); } }

        #region IObject_View Interface
        /// <summary>
        /// Only names the base type and looks nothing up.
        /// </summary>
        public System.Type parentType { get { return typeof(GMResource_View); } }
        /// <summary>
        /// Returns this same instance typed as its base.
        /// </summary>
        public GMResource_View parent { get { return this as GMResource_View; } }
        #endregion

        #region Properties
        public string     optionsFile       { get { return objectModel.optionsFile; } }
        public List<GMExtensionOption_View> options  {
            get {
                // Passes a null model list through as null rather than as an empty list.
                if (objectModel.options == null)
                    return null;
                var ret = new List<GMExtensionOption_View>();
                foreach(GMExtensionOption_Model v in objectModel.options) {
                    // Null models are skipped, so a model list [a, null, b] gives two views.
                    if (v != null)
                        ret.Add(v.view);
                }
                // A new list on each call, so edits to it never reach the model.
                return ret;
            } }
        public bool       exportToGame      { get { return objectModel.exportToGame; } }
        public long       supportedTargets  { get { return objectModel.supportedTargets; } }
        public string     extensionName   { get { return objectModel.extensionName; } }
        public string     version         { get { return objectModel.version; } }
        public string     packageID       { get { return objectModel.packageID; } }
        public string     productID       { get { return objectModel.productID; } }
        public string     author          { get { return objectModel.author; } }
        public System.DateTime date   { get { return objectModel.date; } }
        public string     license         { get { return objectModel.license; } }
        public string     description    { get { return objectModel.description; } }
        public string     helpfile        { get { return objectModel.helpfile; } }
        public bool       iosProps          { get { return objectModel.iosProps; } }
        public bool       tvosProps         { get { return objectModel.tvosProps; } }
        public bool       androidProps      { get { return objectModel.androidProps; } }
        public string     installdir      { get { return objectModel.installdir; } }
        /// <summary>
        /// Uses the same conversion as options, collecting each file model's view.
        /// </summary>
        public List<GMExtensionFile_View> files  {
            get {
                if (objectModel.files == null)
                    return null;
                var ret = new List<GMExtensionFile_View>();
                foreach(GMExtensionFile_Model v in objectModel.files) {
                    if (v != null)
                        ret.Add(v.view);
                }
                return ret;
            } }
        public string     classname       { get { return objectModel.classname; } }
        public string     tvosclassname   { get { return objectModel.tvosclassname; } }
        public string tvosdelegatename { get { return objectModel.tvosdelegatename; } }
        public string iosdelegatename { get { return objectModel.iosdelegatename; } }
        public string androidclassname { get { return objectModel.androidclassname; } }
        public string     sourcedir       { get { return objectModel.sourcedir; } }
        public string     androidsourcedir  { get { return objectModel.androidsourcedir; } }
        public string     macsourcedir    { get { return objectModel.macsourcedir; } }
        public string     maccompilerflags  { get { return objectModel.maccompilerflags; } }
        public string     tvosmaccompilerflags  { get { return objectModel.tvosmaccompilerflags; } }
        public string     maclinkerflags   { get { return objectModel.maclinkerflags; } }
        public string     tvosmaclinkerflags   { get { return objectModel.tvosmaclinkerflags; } }
        public string     iosplistinject   { get { return objectModel.iosplistinject; } }
        public string     tvosplistinject   { get { return objectModel.tvosplistinject; } }
        public string     androidinject { get { return objectModel.androidinject; } }
        public string     androidmanifestinject { get { return objectModel.androidmanifestinject; } }
        public string     androidactivityinject { get { return objectModel.androidactivityinject; } }
        public string     gradleinject { get { return objectModel.gradleinject; } }
        /// <summary>
        /// This and the next three framework-entry lists share the options pattern, each reading a
        /// different model list.
        /// </summary>
        public List<GMExtensionFrameworkEntry_View> iosSystemFrameworkEntries  {
            get {
                if (objectModel.iosSystemFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_View>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.iosSystemFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.view);
                }
                return ret;
            } }
        public List<GMExtensionFrameworkEntry_View> tvosSystemFrameworkEntries  {
            get {
                if (objectModel.tvosSystemFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_View>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.tvosSystemFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.view);
                }
                return ret;
            } }
        public List<GMExtensionFrameworkEntry_View> iosThirdPartyFrameworkEntries  {
            get {
                if (objectModel.iosThirdPartyFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_View>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.iosThirdPartyFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.view);
                }
                return ret;
            } }
        public List<GMExtensionFrameworkEntry_View> tvosThirdPartyFrameworkEntries  {
            get {
                if (objectModel.tvosThirdPartyFrameworkEntries == null)
                    return null;
                var ret = new List<GMExtensionFrameworkEntry_View>();
                foreach(GMExtensionFrameworkEntry_Model v in objectModel.tvosThirdPartyFrameworkEntries) {
                    if (v != null)
                        ret.Add(v.view);
                }
                return ret;
            } }
        /// <summary>
        /// Copied on each call; because strings are immutable, the copy is fully detached from the
        /// model.
        /// </summary>
        public List<string> IncludedResources { get { return objectModel.IncludedResources == null ? null : new List<string>(objectModel.IncludedResources); } }
        public List<string> androidPermissions { get { return objectModel.androidPermissions == null ? null : new List<string>(objectModel.androidPermissions); } }
        public long copyToTargets { get { return objectModel.copyToTargets; } }
        #endregion

        #region Constructor
        /// <summary>
        /// Leaves all setup to the base constructor.
        /// </summary>
        public GMExtension_View(GMExtension_Model _model) : base(_model)
        {
        }
        #endregion

        /// <summary>
        /// Hides the base Clone; a call through a base reference gets the base version, and the
        /// cast gives null if the base returns another type.
        /// </summary>
        new public GMExtension_View Clone()
        {
            return base.Clone() as GMExtension_View;
        }
    }
}
