/*
 * Keyframe value holding a text string; Clone copies the string, and nothing embedded is reported
 * for copies to register.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class StringKeyframe : IKeyframeData
	{
		[DataMember( Name = "string" )]
		public string String { get; set; }

		public StringKeyframe()
		{}

		public StringKeyframe( string str )
		{
			String = str;
		}

		public IKeyframeData Clone()
		{
			return new StringKeyframe(String);
		}

        public IList<Guid> GetEmbeddedResourceIds()
        {
            return null;
        }
    }
}
