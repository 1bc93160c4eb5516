/*
 * Supplies one pairing of the GMFont resource type with GMFontAdapter through
 * IProvideResourceAdapters.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Resources;

public class ResourceAdapterProvider : IProvideResourceAdapters
{
    public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
    {
        return new List<Tuple<Type, Type>>
        {
            new Tuple<Type, Type>(typeof(GMFont), typeof(GMFontAdapter))
        };
    }
}
