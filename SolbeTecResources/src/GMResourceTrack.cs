/*
 * Base for the asset tracks; it sets each new track's name to "variable".
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMResourceTrack : GMBaseTrack
	{
		public GMResourceTrack()
		{
			name = "variable";
		}
	}
}
