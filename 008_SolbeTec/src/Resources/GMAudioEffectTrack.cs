using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.Resources.YYAL.Enums;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Parameter track animating the parameters of one audio effect, one channel per parameter.
	/// A bus track carries an effect of the audio bus rather than of one emitter.
	/// </summary>
	[DataContract]
	public class GMAudioEffectTrack : GMParameterTrack
	{
		private KeyframeStore<AudioEffectKeyframe> mKeyframes = new KeyframeStore<AudioEffectKeyframe>();

		[DataMember]
		public KeyframeStore<AudioEffectKeyframe> keyframes
		{
			get => GetValue(ref mKeyframes);
			set => SetValueAndAlwaysThrowChange(value, ref mKeyframes);
		}

		public GMAudioEffect Effect { get; set; } = new GMAudioEffect(eAudioEffectType.eGainFx);

		public bool IsBusTrack { get; set; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			IReadOnlyList<IKeyframe> keys = keyframes?.GetKeyframes();
			if (keys != null)
			{
				foreach (var key in keys)
				{
					key.PostDeserialise(_project, this);
				}
			}
		}
	}
}
