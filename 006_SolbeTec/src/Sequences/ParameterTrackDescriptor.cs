/*
 * Immutable pairing of a parameter track's localised name with its value type.
 */
using System;

namespace SolbeTec.Sequences
{
	public struct ParameterTrackDescriptor
	{
		public readonly Type ValueType;
		public readonly string LocalisedName;

		public ParameterTrackDescriptor(string _localisedname, Type _valuetype)
		{
			LocalisedName = _localisedname;
			ValueType = _valuetype;
		}
	}
}
