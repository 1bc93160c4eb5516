/*
 * Each keyframe holds one Guid, serialized under "id". The four subclasses add no members; they
 * exist only as distinct types, which the known-type list lets the data contract serializer record
 * and restore where a GuidKeyframe is expected. Clone copies whichever subclass it is called on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC.Sequences;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	/// <summary>
	/// The KnownType entries let the data contract serializer read and write these subclasses where
	/// a GuidKeyframe is expected.
	/// </summary>
	[DataContract]
	[KnownType(typeof(GuidSpriteKeyframe))]
	[KnownType(typeof(GuidInstanceKeyframe))]
	[KnownType(typeof(GuidSequenceKeyframe))]
	[KnownType(typeof(GuidParticleSystemKeyframe))]
	public class GuidKeyframe : IKeyframeData
	{
		[DataMember(Name = "id")]
		public Guid Guid { get; set; }

		public GuidKeyframe() { }
		public GuidKeyframe(Guid guid) { Guid = guid; }

		public IKeyframeData Clone()
		{
			// MemberwiseClone keeps the runtime type, so a GuidSequenceKeyframe clones to a
			// GuidSequenceKeyframe; since Guid is a value type, the copy shares no state with the
			// original.
			return (IKeyframeData)MemberwiseClone();
		}

		public IList<Guid> GetEmbeddedResourceIds()
		{
			return null;
		}
	}

	[DataContract]
	public class GuidSpriteKeyframe : GuidKeyframe
	{
		public GuidSpriteKeyframe() { }
		public GuidSpriteKeyframe(Guid guid) : base(guid) { }
	}

	[DataContract]
	public class GuidInstanceKeyframe : GuidKeyframe
	{
		public GuidInstanceKeyframe() { }
		public GuidInstanceKeyframe(Guid guid) : base(guid) { }
	}

	[DataContract]
	public class GuidSequenceKeyframe : GuidKeyframe
	{
		public GuidSequenceKeyframe() { }
		public GuidSequenceKeyframe(Guid guid) : base(guid) { }
	}

	[DataContract]
	public class GuidParticleSystemKeyframe : GuidKeyframe
	{
		public GuidParticleSystemKeyframe() { }
		public GuidParticleSystemKeyframe(Guid guid) : base(guid) { }
	}
}
