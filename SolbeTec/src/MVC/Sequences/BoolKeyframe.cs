/*
 * Keyframe payload holding one boolean under the data-contract name "bool"; Clone copies the value
 * into a new instance, and no embedded resources are reported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.MVC.Sequences
{
    [DataContract]
    public class BoolKeyframe : IKeyframeData
	{
		[DataMember(Name = "bool")]
		public bool Value { get; set; }

		public BoolKeyframe() { }
		public BoolKeyframe(bool value) { Value = value; }

		public IKeyframeData Clone()
		{
			return new BoolKeyframe(Value);
		}

		public IList<Guid> GetEmbeddedResourceIds()
		{
			return null;
		}
	}
}
