/*
 * Pairs the GMSound resource type with GMSoundAdapter, returned as the only entry in a new list.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

public class ResourceAdapterProvider : IProvideResourceAdapters
{
    public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
    {
	    return new List<Tuple<Type, Type>>()
	    {
		new(typeof(GMSound), typeof(GMSoundAdapter))
	    };
    }
}
