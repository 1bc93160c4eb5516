/*
 * Keyframe payload that refers to a script by Guid under the data-contract name "id"; Clone copies
 * the id, and no embedded resources are reported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class CodeKeyframe : IKeyframeData
	{
		[DataMember(Name = "id")]
		public Guid ScriptId { get; set; }

		public IKeyframeData Clone()
		{
			return new CodeKeyframe
			{
				ScriptId = ScriptId
			};
		}

		public IList<Guid> GetEmbeddedResourceIds()
		{
			return null;
		}
	}
}
