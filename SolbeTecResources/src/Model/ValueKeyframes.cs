using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Number keyframe of a real track: a plain value, or the value given by an animation curve,
	/// linked from the project or embedded in the keyframe.
	/// </summary>
	[DataContract]
	public class RealKeyframe : AnimCurveKeyframe
	{
		[DataMember] public float RealValue { get; set; }

		public RealKeyframe() { }
		public RealKeyframe(float _value) { RealValue = _value; }
		public RealKeyframe(GMAnimCurve _animCurve, bool _embedded = false, GMRealTrack _realTrack = null) : base(_animCurve, _embedded, _realTrack) { }
		RealKeyframe(GMAnimCurve _animCurve, GMAnimCurve _curve, float _value) : base(_animCurve, _curve) { RealValue = _value; }

		public override IKeyframeData Clone() => new RealKeyframe(AnimCurveId, CloneEmbeddedCurve(), RealValue);
	}

	/// <summary>
	/// Colour keyframe of a colour track, the colour as 0xAABBGGRR, or a colour driven by an animation curve.
	/// </summary>
	[DataContract]
	public class ColourKeyframe : AnimCurveKeyframe
	{
		[DataMember] public uint Colour { get; set; } = 0xFFFFFFFF;

		public ColourKeyframe() { }
		public ColourKeyframe(uint _colour) { Colour = _colour; }
		public ColourKeyframe(GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack) : base(_animCurve, _embedded, _realTrack) { }
		ColourKeyframe(GMAnimCurve _animCurve, GMAnimCurve _curve, uint _colour) : base(_animCurve, _curve) { Colour = _colour; }

		public override IKeyframeData Clone() => new ColourKeyframe(AnimCurveId, CloneEmbeddedCurve(), Colour);
	}
}
