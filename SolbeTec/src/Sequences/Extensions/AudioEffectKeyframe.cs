using SolbeTec.Resources;
using SolbeTec.Resources.YYAL.Data;

namespace SolbeTec.Sequences.Extensions
{
	/// <summary>
	/// Keyframe value of an audio effect track: a copy of the effect parameter at that key, or
	/// an animation curve driving the channel.
	/// </summary>
	public class AudioEffectKeyframe : AnimCurveKeyframe
	{
		public AudioEffectParameter Parameter { get; set; }

		public AudioEffectKeyframe() { }

		public AudioEffectKeyframe(AudioEffectParameter _parameter)
		{
			Parameter = _parameter;
		}

		public AudioEffectKeyframe(GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack) : base(_animCurve, _embedded, _realTrack)
		{
		}

		AudioEffectKeyframe(GMAnimCurve _animCurve, GMAnimCurve _curve, AudioEffectParameter _parameter) : base(_animCurve, _curve)
		{
			Parameter = _parameter;
		}

		/// <summary>
		/// Copies the parameter, and the curve the way the base keyframe does.
		/// </summary>
		public override IKeyframeData Clone()
		{
			return new AudioEffectKeyframe(AnimCurveId, CloneEmbeddedCurve(), Parameter != null ? new AudioEffectParameter(Parameter) : null);
		}
	}
}
