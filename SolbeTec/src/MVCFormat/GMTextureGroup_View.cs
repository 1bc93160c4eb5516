/*
 * Gives read-only access to the texture settings of a GMTextureGroup_Model. Each getter reads the
 * model at call time, so later changes to that model show up here at once. With no setters here,
 * the locked check applies only to writes made through GMTextureGroup_Controller.
 */
using System;

namespace SolbeTec.MVCFormat
{
    public class GMTextureGroup_View : GMBaseGroup_View
    {
        #region Private Properties

        /// <summary>
        /// Null when m_pObject is not a GMTextureGroup_Model, and then every getter below throws
        /// NullReferenceException.
        /// </summary>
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

        public Type parentType
        {
            get { return typeof(GMBaseGroup_View); }
        }

        public GMBaseGroup_View parent
        {
            get { return this; }
        }
        #endregion

        #region Properties

        public bool scaled
        {
            get { return objectModel.scaled; }
        }

        public bool autocrop
        {
            get { return objectModel.autocrop; }
        }

        public int border
        {
            get { return objectModel.border; }
        }

        public Guid groupParent
        {
            get { return objectModel.groupParent; }
        }

        public int mipsToGenerate
        {
            get { return objectModel.mipsToGenerate; }
        }

        #endregion

        #region Constructors

        public GMTextureGroup_View(GMTextureGroup_Model _model) :
          base(_model)
        {
        }

        /// <summary>
        /// Gives a typed copy through the base Clone; the cast throws InvalidCastException if the
        /// base returns another type.
        /// </summary>
        public new GMTextureGroup_View Clone()
        {
            return (GMTextureGroup_View)base.Clone();
        }
        #endregion
    }
}
