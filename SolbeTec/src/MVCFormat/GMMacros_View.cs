/*
 * View for a GMMacros resource. It supplies only the typed model link, the parent accessors and a
 * typed Clone, because the model defines no properties to show.
 */
using System;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    // The View responds to changes in the Model to update values.
    public class GMMacros_View : GMResource_View
    {
        private GMMacros_Model objectModel { get { return m_pObject as GMMacros_Model; } }
        internal override Type ModelType { get { return typeof(GMMacros_Model); } }
        public Type parentType { get { return typeof(GMResource_View); } }
        public GMResource_View parent { get { return this; } }

        #region Constructor / Clone
        public GMMacros_View(GMMacros_Model _model)
            : base(_model)
        {
        }

        /// <summary>
        /// Returns null rather than throwing if the base clone is not a GMMacros_View.
        /// </summary>
        public new GMMacros_View Clone()
        {
            return base.Clone() as GMMacros_View;
        }
        #endregion
    }
}
