/*
 * Exposes an instance track model's data for reading only. Both properties ask the model on every
 * access, so they reflect later changes without keeping a copy. The model creates this view in
 * CreateView through CreateAccess, and Clone casts the base clone.
 */
using System;

using SolbeTec;
using SolbeTec.MVC;


namespace SolbeTec.MVCFormat { 
    public class GMInstanceTrack_View : GMResourceTrack_View
    {
        private GMInstanceTrack_Model objectModel { get { return m_pObject as GMInstanceTrack_Model; } }

        internal override System.Type ModelType { get { return typeof(GMInstanceTrack_Model); } }

        public System.Type parentType { get { return typeof(GMResourceTrack_View); } }
        public GMResourceTrack_View parent { get { return (GMResourceTrack_View)this; } }

        		public bool hasCanvasElement { get { return this.objectModel.hasCanvasElement; } }
		public SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe> keyframes { get { return this.objectModel.keyframes; } }

		public GMInstanceTrack_View(GMInstanceTrack_Model _model) : base(_model)
        {

        }

        public GMInstanceTrack_View Clone()
        {
            return (GMInstanceTrack_View)base.Clone();
        }
    }
}
