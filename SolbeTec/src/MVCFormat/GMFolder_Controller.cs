using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    #nullable enable
    public class GMFolder_Controller : GMResource_Controller
    {
        /// <summary>
        /// The cast yields null if the wrapped object is not a GMFolder_Model, so every property
        /// below would then throw on access.
        /// </summary>
        GMFolder_Model objectModel { get{ return m_pObject as GMFolder_Model; } }
        internal override System.Type ModelType { get { return typeof(GMFolder_Model); } }
        public GMFolder_View view { get{ return m_pObject.view as GMFolder_View; } }
        public System.Type parentType { get { return typeof(GMResource_Controller); } }
        public GMResource_Controller parent { get{ return this; } }

        /// <summary>
        /// The name given to the folder.
        /// </summary>
        [LocalisedStringLength(1, 50, LocaliseErrorMessage = "Validate_NameLength")]
        [LocalisedValidFolderName(LocaliseErrorMessage = "Validate_InvalidFolderName")]
        [Inspectable("folderName", "Inspector_Tooltip_folderName", 426, IsLocalised = false)]
        public string folderName
        {
            get { return objectModel.folderName; }
            set
            {
                // An edit goes through only when the model is unlocked and validation passes;
                // otherwise the value is dropped without any error, so callers must read the
                // property back to confirm the change.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("folderName"), m_pObject, true))
                {
                    objectModel.folderName = value;
                }
            }
        }

        /// <summary>
        /// The translatable localised name for the folder
        /// </summary>
        [Inspectable("localisedFolderName", "Inspector_Tooltip_localisedFolderName", 436, IsLocalised = false)]
        public string localisedFolderName
        {
            get { return objectModel.localisedFolderName; }
            // A locked model ignores the assignment without reporting it.
            set { if (!objectModel.locked) objectModel.localisedFolderName = value; }
        }

        /// <summary>
        /// The filters to apply to the folder
        /// </summary>
        [Inspectable("filterType", "Inspector_Tooltip_filterType", 446, IsLocalised = false)]
        public string filterType
        {
            get { return objectModel.filterType; }
            set { if (!objectModel.locked) objectModel.filterType = value; }
        }


        /// <summary>
        /// Whether this folder is the default view for a resource
        /// </summary>
        [Inspectable("isDefaultView", "Inspector_Tooltip_isDefaultView", 456, IsLocalised = false)]
        public bool isDefaultView
        {
            get { return objectModel.isDefaultView; }
            set { if (!objectModel.locked) objectModel.isDefaultView = value; }
        }


        /// <summary>
        /// The list of children resource GUIDs within this folder
        /// </summary>
        [Inspectable("children", "Inspector_Tooltip_children", 466, IsLocalised = false)]
        public List<System.Guid> children
        {
            get 
            {
                // A null list is handed back as null rather than as an empty list, so callers can
                // tell "no list" apart from "empty list".
                if (objectModel.children == null) return null;
                // This returns a copy, so adding to or removing from the result never changes the
                // model; assign the property to change the children.
                return new List<System.Guid>(objectModel.children);
            }
            set
            {
                // A locked model ignores the assignment; null is stored as null, and any other
                // list is copied so the caller keeps no reference to the model's list.
                if (!objectModel.locked)
                {
                    if (value == null) objectModel.children = null;
                    else objectModel.children = new List<System.Guid>(value);
                }
            }
        }


        /// <summary>
        /// Instantiate a new GMFolder_Controller.
        /// </summary>
        /// <param name="_model">The model that this controller contains.</param>
        public GMFolder_Controller(GMFolder_Model _model) : base(_model){ }
        /// <summary>
        /// Clone this object, creating a new object in memory with the same values.
        /// </summary>
        /// <returns>The new cloned object.</returns>
        public new GMFolder_Controller Clone() { return (GMFolder_Controller)base.Clone(); }
        
        /// <summary>
        /// Delegates to the model, so the displayed name follows whatever rule the model applies.
        /// </summary>
        public string GetDisplayName()
        {
            return objectModel.GetDisplayName();
        }
    }
    #nullable disable
}
