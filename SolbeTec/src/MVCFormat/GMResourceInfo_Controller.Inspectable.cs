/*
 * Exposes a resource info model to the inspector through attributed properties that read straight
 * from the model and write to it only while it is unlocked; a locked model silently ignores
 * assignments. The list properties copy in both directions, so neither the inspector nor the model
 * can change the other's list.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMResourceInfo", null, 496, IsLocalised = false)]
    public partial class GMResourceInfo_Controller
    {
        #region Imports
        /// <summary>
        /// Every property below reads through this cast, which is null when the wrapped object is
        /// not a GMResourceInfo_Model.
        /// </summary>
        private                 GMResourceInfo_Model      objectModel     { get { return m_pObject as GMResourceInfo_Model; } }
        #pragma warning restore 108, 114
        internal override       System.Type               ModelType       { get { return typeof(GMResourceInfo_Model); } }
        public        new GMResourceInfo_View             view            { get { return m_pObject.view as GMResourceInfo_View; } }
        #endregion

        #region Inheritance
        /// <summary>
        /// parent is this object typed as ControllerBase, matching parentType.
        /// </summary>
        public Type               parentType  { get { return typeof(ControllerBase); } }
        public ControllerBase     parent      { get { return this; } }
        #endregion

        #region Member Vars
        #region Controllers
        /// <summary>
        /// Setter stores the model looked up by the given id, not the passed object itself; a null
        /// value clears the reference, and while the model is locked any
        /// value is ignored.
        /// </summary>
        [Inspectable("resource", "Inspector_Tooltip_resource", 525, IsLocalised = false)]
        public IModelAccess resource
        {
            // Returns the referenced model's controller, or null when no resource is set.
            get { return objectModel.resource == null ? null : objectModel.resource.controller; }
            set { if (!objectModel.locked) objectModel.resource = value == null ? null : m_pObject.ModelManager.FindObject<ModelBase>(value.id); }
        }
        #endregion

        #region Normal Members
        [Inspectable("resourcePath", "Inspector_Tooltip_resourcePath", 535, IsLocalised = false)]
        public string resourcePath
        {
            // Strings pass through unchanged, including null.
            get { return objectModel.resourcePath; }
            set { if (!objectModel.locked) objectModel.resourcePath = value; }
        }

        [Inspectable("resourceType", "Inspector_Tooltip_resourceType", 545, IsLocalised = false)]
        public string resourceType
        {
            get { return objectModel.resourceType; }
            set { if (!objectModel.locked) objectModel.resourceType = value; }
        }

        [Inspectable("resourceCreationConfigs", "Inspector_Tooltip_resourceCreationConfigs", 555, IsLocalised = false)]
        public List<string> resourceCreationConfigs
        {
            // Null stays null in both directions; otherwise a new list is made on every get and
            // set, so editing a returned list does not change the model.
            get { return objectModel.resourceCreationConfigs == null ? null : new List<string>(objectModel.resourceCreationConfigs); }
            set { if (!objectModel.locked) objectModel.resourceCreationConfigs = value == null ? null : new List<string>(value); }
        }

        [Inspectable("configDeltas", "Inspector_Tooltip_configDeltas", 565, IsLocalised = false)]
        public List<string> configDeltas
        {
            // Same null-preserving copy rule as resourceCreationConfigs.
            get { return objectModel.configDeltas == null ? null : new List<string>(objectModel.configDeltas); }
            set { if (!objectModel.locked) objectModel.configDeltas = value == null ? null : new List<string>(value); }
        }

        [Inspectable("configDeltaFiles", "Inspector_Tooltip_configDeltaFiles", 575, IsLocalised = false)]
        public List<string> configDeltaFiles
        {
            get { return objectModel.configDeltaFiles == null ? null : new List<string>(objectModel.configDeltaFiles); }
            set { if (!objectModel.locked) objectModel.configDeltaFiles = value == null ? null : new List<string>(value); }
        }
        #endregion
        #endregion
    }
}
