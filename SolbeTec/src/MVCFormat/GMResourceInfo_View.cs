/*
 * Read-only view over a resource info model: each property mirrors the controller's getter, but
 * resource yields the referenced model's view instead of its controller, and there are no setters.
 * List properties return fresh copies, so callers cannot change the model through them.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{

    public class GMResourceInfo_View : ViewBase
    {
        #region Imports
        /// <summary>
        /// Null when the wrapped object is of another type.
        /// </summary>
        private                 GMResourceInfo_Model      objectModel     { get { return m_pObject as GMResourceInfo_Model; } }
        internal override       System.Type               ModelType       { get { return typeof(GMResourceInfo_Model); } }
        #endregion

        #region Inheritance
        public Type               parentType  { get { return typeof(ViewBase); } }
        public ViewBase           parent      { get { return this; } }
        #endregion

        #region Member Vars
        #region Views
        public IModelAccess resource
        {
            // Returns the referenced model's view, or null when no resource is set.
            get { return objectModel.resource == null ? null : objectModel.resource.view; }
        }
        #endregion

        #region Normal Members
        public string resourcePath
        {
            get { return objectModel.resourcePath; }
        }

        public string resourceType
        {
            get { return objectModel.resourceType; }
        }

        public List<string> resourceCreationConfigs
        {
            // A null list stays null; otherwise each call builds a new copy.
            get { return objectModel.resourceCreationConfigs == null ? null : new List<string>(objectModel.resourceCreationConfigs); }
        }

        public List<string> configDeltas
        {
            get { return objectModel.configDeltas == null ? null : new List<string>(objectModel.configDeltas); }
        }

        public List<string> configDeltaFiles
        {
            get { return objectModel.configDeltaFiles == null ? null : new List<string>(objectModel.configDeltaFiles); }
        }
        #endregion
        #endregion

        #region Construction
        public GMResourceInfo_View(GMResourceInfo_Model _model) : base(_model)
        {
        }
        #endregion


        #region Cloning
        /// <summary>
        /// Casts the base clone back to this type.
        /// </summary>
        public new GMResourceInfo_View Clone()
        {
            return (GMResourceInfo_View)base.Clone();
        }
        #endregion
    }
}
