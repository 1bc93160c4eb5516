/*
 * Exposes the fields of a GMIncludedFile_Model to the inspector through properties that read
 * straight from the model reached via m_pObject. They write back to it only while the model's
 * locked flag is false, and writes to a locked model are dropped without error or notice. Before
 * it is stored, fileName must also pass Validation.Validate against the attributes on its own
 * property. Clone, resourceName and setIncludeFileName hand their work to the base class or to the
 * model.
 */
using System;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.MVCFormat;
namespace  SolbeTec.MVCFormat
{
    [Inspectable("GMIncludedFile", null, 540, IsLocalised=false )]
    public class GMIncludedFile_Controller : GMResource_Controller
    {
        /// <summary>
        /// The as cast yields null when m_pObject holds some other type, so every property below
        /// would then throw on access rather than failing at construction.
        /// </summary>
        private GMIncludedFile_Model objectModel { get{ return m_pObject as GMIncludedFile_Model;} }
        
        internal override Type ModelType { get{ return typeof(GMIncludedFile_Model);} }
        public GMIncludedFile_View view { get {  return m_pObject.view as GMIncludedFile_View; } }
        public Type parentType { get { return typeof(GMResource_Controller); } }
        /// <summary>
        /// Returns this object itself, typed as the base controller, not a separate parent
        /// instance.
        /// </summary>
        public GMResource_Controller parent {get {return this;} }
        [Inspectable("origName", "Inspector_Tooltip_origName", 569, IsLocalised=false)]
        public string origName
        {
            get { return objectModel.origName; }

            // Every plain setter follows this pattern: a locked model keeps its old value and the
            // assignment is silently discarded, so a caller cannot tell from the setter alone
            // whether the write took effect.
            set { if (!objectModel.locked) {objectModel.origName = value;} }
        }

        [Inspectable("exists", "Inspector_Tooltip_exists", 579, IsLocalised=false)]
        public bool exists
        {
            get { return objectModel.exists; }

            set { if (!objectModel.locked) {objectModel.exists = value;} }
        }

        [Inspectable("size", "Inspector_Tooltip_size", 589, IsLocalised=false)]
        public int size
        {
            get { return objectModel.size; }

            set { if (!objectModel.locked) {objectModel.size = value;} }
        }

        [Inspectable("exportAction", "Inspector_Tooltip_exportAction", 599, IsLocalised=false)]
        public int exportAction
        {
            get { return objectModel.exportAction; }

            set { if (!objectModel.locked) {objectModel.exportAction = value;} }
        }

        [Inspectable("exportDir", "Inspector_Tooltip_exportDir", 609, IsLocalised=false)]
        public string exportDir
        {
            get { return objectModel.exportDir; }

            set { if (!objectModel.locked) {objectModel.exportDir = value;} }
        }

        [Inspectable("overwrite", "Inspector_Tooltip_overwrite", 619, IsLocalised=false)]
        public bool overwrite
        {
            get { return objectModel.overwrite; }

            set { if (!objectModel.locked) {objectModel.overwrite = value;} }
        }

        [Inspectable("freeData", "Inspector_Tooltip_freeData", 629, IsLocalised=false)]
        public bool freeData
        {
            get { return objectModel.freeData; }

            set { if (!objectModel.locked) {objectModel.freeData = value;} }
        }

        [Inspectable("removeEnd", "Inspector_Tooltip_removeEnd", 639, IsLocalised=false)]
        public bool removeEnd
        {
            get { return objectModel.removeEnd; }

            set { if (!objectModel.locked) {objectModel.removeEnd = value;} }
        }

        [Inspectable("store", "Inspector_Tooltip_store", 649, IsLocalised=false)]
        public bool store
        {
            get { return objectModel.store; }

            set { if (!objectModel.locked) {objectModel.store = value;} }
        }

        [Inspectable("CopyToMask", "Inspector_Tooltip_CopyToMask", 659, IsLocalised=false)]
        public long CopyToMask
        {
            get { return objectModel.CopyToMask; }

            set { if (!objectModel.locked) {objectModel.CopyToMask = value;} }
        }

        [Inspectable("tags", "Inspector_Tooltip_tags", 669, IsLocalised=false)]
        public string tags
        {
            get { return objectModel.tags; }

            set { if (!objectModel.locked) {objectModel.tags = value;} }
        }

        [LocalisedValidFilename(LocaliseErrorMessage="Validate_InvalidFilename")]
        [Inspectable("fileName", "Inspector_Tooltip_fileName", 680, IsLocalised=false)]
        public string fileName
        {
            get { return objectModel.fileName; }

            // Validate receives this property's PropertyInfo, looked up by reflection, so the
            // LocalisedValidFilename rule above is applied; renaming the property without changing
            // the string would make GetProperty return null. The value is stored only when the
            // model is unlocked and validation passes.
            set { if ((!objectModel.locked) && (Validation.Validate(value, GetType().GetProperty("fileName"), m_pObject, true))) {objectModel.fileName = value;} }
        }

        [Inspectable("filePath", "Inspector_Tooltip_filePath", 690, IsLocalised=false)]
        public string filePath
        {
            get { return objectModel.filePath; }

            set { if (!objectModel.locked) {objectModel.filePath = value;} }
        }

    #region Constructors
        
        public GMIncludedFile_Controller  (   GMIncludedFile_Model _model   ) : base(_model) {}
    #endregion
        new public GMIncludedFile_Controller Clone()
        {
            // The cast assumes base.Clone produced an object of this controller type, otherwise it
            // throws InvalidCastException; being declared new, it hides rather than overrides the
            // base Clone.
            return (GMIncludedFile_Controller)base.Clone(); 
        }

        public override string resourceName () 
        {  
            return objectModel.resourceName(); 
        }

        /// <summary>
        /// Unlike the property setters, this passes the name to the model with no locked check or
        /// filename validation at this level.
        /// </summary>
        public void setIncludeFileName(string _name){
            objectModel.setIncludeFileName(_name);
        }

        
    }
    
}
