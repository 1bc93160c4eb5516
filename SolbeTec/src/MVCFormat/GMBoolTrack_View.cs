/*
 * Exposes a boolean parameter track's data for reading. The keyframe store and each value lookup
 * go straight to the wrapped model, which is found by casting m_pObject, so the view keeps no copy
 * of its own. If m_pObject is not a GMBoolTrack_Model, the cast yields null and both members throw
 * on use.
 */
using System;

using SolbeTec;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat { 
    public class GMBoolTrack_View : GMParameterTrack_View
    {
        private GMBoolTrack_Model objectModel { get { return m_pObject as GMBoolTrack_Model; } }

        internal override System.Type ModelType { get { return typeof(GMBoolTrack_Model); } }

        public System.Type parentType { get { return typeof(GMParameterTrack_View); } }
        public GMParameterTrack_View parent { get { return (GMParameterTrack_View)this; } }
		        public SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.BoolKeyframe> keyframes { get { return this.objectModel.keyframes; } }

		public GMBoolTrack_View(GMBoolTrack_Model _model) : base((GMParameterTrack_Model)_model)
        {

        }

        public GMBoolTrack_View Clone()
        {
            return (GMBoolTrack_View)base.Clone();
        }

        /// <summary>
        /// Passes the channel, key, length and fallback unchanged to the model, so the result is
        /// whatever the model computes.
        /// </summary>
        public override object getValue(int _channel, float _key, float _length, object _default) { return objectModel.getValue(_channel, _key, _length, _default); }
	}
}
