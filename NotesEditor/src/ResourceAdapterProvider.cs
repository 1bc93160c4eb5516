/*
 * Pairs the GMNotes resource type with GMNotesAdapter, returned as a one-element list of type
 * tuples.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;

public class ResourceAdapterProvider: IProvideResourceAdapters
{
	public IEnumerable<Tuple<Type,Type>> ProvidedResourceAdapters()
	{
		return new List<Tuple<Type,Type>>()
		{
			new Tuple<Type,Type>( typeof(GMNotes), typeof(GMNotesAdapter) )
		};
	}
}
