/*
 * Keyframe value for real-number tracks that holds either a plain float or the id of an animation
 * curve, which may be embedded in the keyframe or shared. Curves are resolved by id through the
 * model manager whenever they are needed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class RealKeyframe : IKeyframeData
	{
		/// <summary>
		/// A keyframe counts as a curve key whenever its curve id is non-empty.
		/// </summary>
		public bool IsCurveKey
		{
			get
			{
				return AnimCurveId != Guid.Empty;
			}
		}

		[DataMember( Name = "real" )]
		public float RealValue { get; set; }

		[DataMember( Name = "id" )]
		public Guid AnimCurveId { get; private set; }

		[DataMember( Name = "embedded" )]
		public bool IsCurveEmbedded { get; private set; }

		public RealKeyframe()
		{}

		public RealKeyframe( float _value )
		{
			RealValue = _value;
        }

        public RealKeyframe( Guid _animCurveId, bool _embedded )
        {
            AnimCurveId = _animCurveId;
            IsCurveEmbedded = _embedded;
        }

		/// <summary>
		/// An embedded curve is duplicated so the copy owns its own curve model, and the new
		/// keyframe takes only the clone's id; otherwise the id and the float are copied.
		/// </summary>
		public IKeyframeData Clone()
		{
			if (IsCurveEmbedded)
			{
				return new RealKeyframe(IDE.ms_ModelManager.FindObject<GMAnimCurve_Model>(AnimCurveId).Clone().id, true);
			}
			return new RealKeyframe(AnimCurveId, false)
			{
				RealValue = this.RealValue
			};
		}

        /// <summary>
        /// Only embedded curves are reported, so copies register just the curves this keyframe
        /// owns; null otherwise.
        /// </summary>
        public IList<Guid> GetEmbeddedResourceIds()
        {
            if (!IsCurveEmbedded) return null;
            return new List<Guid>() { AnimCurveId };
        }

        public GMAnimCurve_Model GetEmbeddedModel()
        {
            if (!IsCurveEmbedded) return null;
            return IDE.ms_ModelManager.FindObject<GMAnimCurve_Model>(AnimCurveId);
        }

        /// <summary>
        /// Looks up the curve whether or not it is embedded; null when no model has that id.
        /// </summary>
        public GMAnimCurve_Controller GetController()
        {
            GMAnimCurve_Model model = IDE.ms_ModelManager.FindObject<GMAnimCurve_Model>(AnimCurveId);
            if (model == null)
            {
                return null;
            }
            return model.controller;
        }
	}
}
