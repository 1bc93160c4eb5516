/*
 * Audio keyframe payload, stored under data-contract names, that pairs a sound id and an emitter
 * id with a play mode. Clone copies all three values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC.Sequences;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class AudioKeyframe : IKeyframeData
	{
		[DataMember(Name = "sound")]
		public Guid SoundId { get; set; }

		[DataMember(Name = "emitter")]
		public Guid EmitterId { get; set; }

		[DataMember(Name = "mode")]
		public eSoundMode Mode { get; set; }

		public AudioKeyframe()
		{
			// New keyframes start in Single mode.
			Mode = eSoundMode.Single;
		}

		public IKeyframeData Clone()
		{
			return new AudioKeyframe
			{
				SoundId = SoundId,
				EmitterId = EmitterId,
				Mode = Mode
			};
		}

		public IList<Guid> GetEmbeddedResourceIds()
		{
			// Returns null rather than an empty list; Keyframe<T>.GetEmbeddedResourceIds skips
			// null results.
			return null;
		}
	}
}
