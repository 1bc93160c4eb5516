/*
 * Immutable record of a component track's localised name, icon and the track type to create.
 */
using System;

namespace SolbeTec.Sequences
{
	public struct ComponentTrackDescriptor
	{
		public readonly string LocalisedName;
		public readonly string Icon;
		public readonly Type TrackType;

		public ComponentTrackDescriptor(string _localisedname, string _icon, Type _tracktype)
		{
			LocalisedName = _localisedname;
			Icon = _icon;
			TrackType = _tracktype;
		}
	}
}
