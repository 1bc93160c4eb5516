using System.Collections.Generic;

namespace SolbeTec.MVCFormat
{
    #nullable enable
    /// <summary>
    /// This is the read-only counterpart of GMFolder_Controller; it offers no setters, so the lock
    /// state does not matter here.
    /// </summary>
    public class GMFolder_View : GMResource_View
    {
        /// <summary>
        /// The cast yields null for a non-folder model, and the getters below would then throw.
        /// </summary>
        GMFolder_Model objectModel { get{ return m_pObject as GMFolder_Model; } }
        internal override System.Type ModelType { get { return typeof(GMFolder_Model); } }
        public System.Type parentType { get { return typeof(GMResource_View); } }
        public GMResource_View parent { get{ return this; } }

        /// <summary>
        /// The name given to the folder.
        /// </summary>
        public string folderName { get { return objectModel.folderName; } }
        /// <summary>
        /// The translatable localised name for the folder
        /// </summary>
        public string localisedFolderName { get { return objectModel.localisedFolderName; } }
        /// <summary>
        /// The filters to apply to the folder
        /// </summary>
        public string filterType { get { return objectModel.filterType; } }
        /// <summary>
        /// Whether this folder is the default view for a resource
        /// </summary>
        public bool isDefaultView { get { return objectModel.isDefaultView; } }
        /// <summary>
        /// The list of children resource GUIDs within this folder
        /// </summary>
        public List<System.Guid> children { get {
                // Null is passed through unchanged, and any other list is returned as a copy, so
                // changing the result never changes the model.
                if (objectModel.children == null) return null;
                return new List<System.Guid>(objectModel.children);
            } }

        /// <summary>
        /// Instantiate a new GMFolder_View. These View objects are accessible using the corresponding Controller, e.g. via the .view property on a GMFolder_Controller object.
        /// </summary>
        /// <param name="_model">The model that this view contains.</param>
        public GMFolder_View(GMFolder_Model _model) : base(_model){ }
        
        /// <summary>
        /// Clone this object, creating a new object in memory with the same values.
        /// </summary>
        /// <returns>The new cloned object.</returns>
        public new GMFolder_View Clone() { return (GMFolder_View)base.Clone(); }
    }
    #nullable disable
}
