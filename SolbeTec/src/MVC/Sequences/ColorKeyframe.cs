/*
 * Keyframe payload holding a single Colour under the data-contract name "color". Clone makes a new
 * instance with the same colour, and both the embedded resource list and GetEmbeddedModel return
 * null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class ColorKeyframe : IKeyframeData
	{
		[DataMember(Name = "color")]
		public Colour Color { get; set; }

		public ColorKeyframe() : base() { }
		public ColorKeyframe(Colour _value) : base()
		{
			Color = _value;
		}

		public IKeyframeData Clone()
		{
			return new ColorKeyframe(Color)
			{
				Color = Color
			};
		}

		public IList<Guid> GetEmbeddedResourceIds()
		{
			return null;
		}

		public GMAnimCurve_Model GetEmbeddedModel()
		{
			return null;
		}
	}
}
