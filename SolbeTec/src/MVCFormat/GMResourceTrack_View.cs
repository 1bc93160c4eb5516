/*
 * A read-only view base for resource tracks. It adds only a typed handle to the model, the model
 * type it serves, a parent property returning this same object typed as GMBaseTrack_View, and a
 * clone that casts the base clone.
 */
using System;

using SolbeTec;
using SolbeTec.MVC;


namespace SolbeTec.MVCFormat { 
    public class GMResourceTrack_View : GMBaseTrack_View
    {
        private GMResourceTrack_Model objectModel { get { return m_pObject as GMResourceTrack_Model; } }

        internal override System.Type ModelType { get { return typeof(GMResourceTrack_Model); } }

        public System.Type parentType { get { return typeof(GMBaseTrack_View); } }
        public GMBaseTrack_View parent { get { return (GMBaseTrack_View)this; } }

		public GMResourceTrack_View(GMResourceTrack_Model _model) : base(_model)
        {

        }

        public GMResourceTrack_View Clone()
        {
            return (GMResourceTrack_View)base.Clone();
        }
    }
}
