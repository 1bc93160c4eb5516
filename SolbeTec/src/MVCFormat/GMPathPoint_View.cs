/*
 * Read-only view of a path point that adds the speed value on top of the inherited point view.
 */
using System;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    public class GMPathPoint_View : GMPoint_View
    {
        /// <summary>
        /// speed reads through this cast on each access, so it follows the model's config-aware
        /// getter.
        /// </summary>
        private GMPathPoint_Model objectModel {get {return m_pObject as GMPathPoint_Model;}}
        internal override Type ModelType {get { return typeof(GMPathPoint_Model); }}

        #region Model Accessors
        // Our inherited members from GMPoint
        public Type parentType { get { return typeof(GMPoint_View); } }
        /// <summary>
        /// Returns this instance typed as the point view, not a separate object.
        /// </summary>
        public GMPoint_View parent { get { return this; } }

        // Model property accessors.
        public float speed { get { return objectModel.speed; } }
        #endregion
        

        #region Constructor
        public GMPathPoint_View(GMPathPoint_Model _model) : base(_model)
        {
        }

        public new GMPathPoint_View Clone()
        {
            // The cast throws InvalidCastException if base.Clone yields another view type.
            return (GMPathPoint_View)base.Clone();
        }

        #endregion
    }
}
