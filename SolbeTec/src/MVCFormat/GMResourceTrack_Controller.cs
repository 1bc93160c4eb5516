/*
 * Editing access shared by the graphic and instance track controllers, which derive from it. It
 * adds no properties, only typed access to the view and a parent property that returns this same
 * object typed as GMBaseTrack_Controller. Clone casts the base clone.
 */
using System;

using SolbeTec;
using SolbeTec.MVC;

using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat { 
    [InspectableAttribute("GMResourceTrack", null, 0x1401ul, IsLocalised = false)]
	public class GMResourceTrack_Controller : GMBaseTrack_Controller
    {
        private GMResourceTrack_Model objectModel { get { return m_pObject as GMResourceTrack_Model; } }

        internal override System.Type ModelType { get { return typeof(GMResourceTrack_Model); } }

        public GMResourceTrack_View view { get { return this.m_pObject.view as GMResourceTrack_View; } }
        public System.Type parentType { get { return typeof(GMBaseTrack_Controller); } }
        public GMBaseTrack_Controller parent { get { return (GMBaseTrack_Controller)this; } }

		public GMResourceTrack_Controller(GMResourceTrack_Model _model) : base(_model)
        {

        }

        public GMResourceTrack_Controller Clone()
        {
            return (GMResourceTrack_Controller)base.Clone();
        }
    }
}
