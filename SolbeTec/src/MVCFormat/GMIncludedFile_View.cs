/*
 * Gives a read-only face over the same GMIncludedFile_Model that the controller edits. Each getter
 * reads the model through m_pObject on every call, so the values follow the model's current state
 * rather than a snapshot taken at construction. Only filePath can be written, and only while the
 * model is unlocked.
 */
using System;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.MVCFormat;
namespace  SolbeTec.MVCFormat
{
    public class  GMIncludedFile_View : GMResource_View
    {
        private GMIncludedFile_Model objectModel { get{ return m_pObject as GMIncludedFile_Model;} }
        
        internal override Type ModelType { get{ return typeof(GMIncludedFile_Model);} }
        public Type parentType { get { return typeof(GMResource_View);} }
        public GMResource_View parent {get {return this;} }
        public string origName { get { return objectModel.origName; } }
        public bool exists { get { return objectModel.exists; } }
        public int size { get { return objectModel.size; } }
        public int exportAction { get { return objectModel.exportAction; } }
        public string exportDir { get { return objectModel.exportDir; } }
        public bool overwrite { get { return objectModel.overwrite; } }
        public bool freeData { get { return objectModel.freeData; } }
        public bool removeEnd { get { return objectModel.removeEnd; } }
        public bool store { get { return objectModel.store; } }
        public long CopyToMask { get { return objectModel.CopyToMask; } }
        public string tags { get { return objectModel.tags; } }
        public string fileName { get { return objectModel.fileName; } }
        /// <summary>
        /// The only writable property here; when the model is locked, the new path is dropped
        /// without notice.
        /// </summary>
        public string filePath { get { return objectModel.filePath; } set { if (!objectModel.locked) {objectModel.filePath = value;} } }
    #region Constructors
        public GMIncludedFile_View (   GMIncludedFile_Model _model   )  : base(_model) {}
    #endregion
        new public GMIncludedFile_View Clone()
        {
            return (GMIncludedFile_View)base.Clone(); 
        }
        public override string resourceName () 
        {  
            return objectModel.resourceName(); 
        }
        /// <summary>
        /// Lets a view change the included file name despite its otherwise read-only properties,
        /// with no locked check at this level.
        /// </summary>
        public void setIncludeFileName(string _name){
            objectModel.setIncludeFileName(_name);
        }
    }
} 
