using System.Linq;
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

namespace SolbeTec.Resources
{
	/// <summary>The effect slots of an audio track's bus that its effect tracks take up.</summary>
	public static class GMAudioTrackEffectSlots
	{
		extension(GMAudioTrack _track)
		{
			/// <summary>How many of the track's child tracks are effect tracks (the bus track itself takes no slot).</summary>
			public int EffectSlotsUsed => _track.tracks?.Count(_t => _t is GMAudioEffectTrack effect && !effect.IsBusTrack) ?? 0;
		}
	}
}
