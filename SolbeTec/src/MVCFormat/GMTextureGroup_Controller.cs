/*
 * Wraps a GMTextureGroup_Model for property editing. Each Inspectable property reads from the
 * model, and writes to it only while the model's locked flag is false. The model is passed to the
 * base constructor and later recovered from m_pObject by casting. The matching read-only
 * GMTextureGroup_View is reached through the model's view member.
 */
using SolbeTec.Inspector;
using System;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMTextureGroup", null, 328, IsLocalised = false)]
    public class GMTextureGroup_Controller : GMBaseGroup_Controller
    {
        #region Private Properties

        private GMTextureGroup_Model objectModel
        {
            get { return m_pObject as GMTextureGroup_Model; }
        }
        #endregion

        #region Reflection required Properties

        internal override Type ModelType
        {
            get { return typeof(GMTextureGroup_Model); }
        }

        /// <summary>
        /// Hides the base view with a typed one; the as cast gives null if the model's view is not
        /// a GMTextureGroup_View.
        /// </summary>
        public new GMTextureGroup_View view
        {
            get { return m_pObject.view as GMTextureGroup_View; }
        }

        public Type parentType
        {
            get { return typeof(GMBaseGroup_Controller); }
        }

        /// <summary>
        /// Returns this instance typed as GMBaseGroup_Controller, the type that parentType names.
        /// </summary>
        public GMBaseGroup_Controller parent
        {
            get { return this; }
        }
        #endregion

        #region Properties

        [Inspectable("scaled", "Inspector_Tooltip_scaled", 357, IsLocalised = false)]
        public bool scaled
        {
            get { return objectModel.scaled; }
            // While the model is locked, a write is dropped without an exception, so setting
            // scaled and reading it back can return the old value; the same rule holds for every
            // setter below.
            set
            {
                if (!objectModel.locked)
                    objectModel.scaled = value;
            }
        }

        [Inspectable("autocrop", "Inspector_Tooltip_autocrop", 367, IsLocalised = false)]
        public bool autocrop
        {
            get { return objectModel.autocrop; }
            set
            {
                if (!objectModel.locked)
                    objectModel.autocrop = value;
            }
        }

        [Inspectable("border", "Inspector_Tooltip_border", 377, IsLocalised = false)]
        public int border
        {
            get { return objectModel.border; }
            set
            {
                if (!objectModel.locked)
                    objectModel.border = value;
            }
        }

        [Inspectable("groupParent", "Inspector_Tooltip_groupParent", 387, IsLocalised = false)]
        public Guid groupParent
        {
            get { return objectModel.groupParent; }
            // Under the same lock rule, the Guid is handed to the model as given.
            set
            {
                if (!objectModel.locked)
                    objectModel.groupParent = value;
            }
        }

        [Inspectable("mipsToGenerate", "Inspector_Tooltip_mipsToGenerate", 397, IsLocalised = false)]
        public int mipsToGenerate
        {
            get { return objectModel.mipsToGenerate; }
            // When the model is unlocked, any int, including zero or a negative count, is
            // forwarded to it unchanged.
            set
            {
                if (!objectModel.locked)
                    objectModel.mipsToGenerate = value;
            }
        }

        #endregion

        #region Constructors

        public GMTextureGroup_Controller(GMTextureGroup_Model _model) :
          base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone to give a typed result; the explicit cast throws
        /// InvalidCastException if the base returns an object of another type.
        /// </summary>
        public new GMTextureGroup_Controller Clone()
        {
            return (GMTextureGroup_Controller)base.Clone();
        }
        #endregion
    }
}
