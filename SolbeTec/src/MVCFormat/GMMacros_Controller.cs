/*
 * Controller for a GMMacros resource. It binds to a GMMacros_Model through the shared m_pObject
 * and adds no behaviour beyond typed access to its model and view.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.FileAPI;

namespace SolbeTec.MVCFormat
{
    // A Controller modifies the Model when the user interacts with the program.
    [Inspectable("GMMacros", null, 272, IsLocalised = false)]
    public class GMMacros_Controller : GMResource_Controller
    {
        private GMMacros_Model objectModel { get { return m_pObject as GMMacros_Model; } }
        internal override Type ModelType { get { return typeof(GMMacros_Model); } }
        /// <summary>
        /// Asks the held object for its view and casts it. The result is null if that view is not a
        /// GMMacros_View.
        /// </summary>
        public GMMacros_View view { get { return m_pObject.view as GMMacros_View; } }
        public Type parentType { get { return typeof(GMResource_Controller); } }
        public GMResource_Controller parent { get { return this; } }

        #region Constructor / Clone
        public GMMacros_Controller(GMMacros_Model _model)
            : base(_model)
        {
        }

        public new GMMacros_Controller Clone()
        {
            return base.Clone() as GMMacros_Controller;
        }
        #endregion
    }
}
