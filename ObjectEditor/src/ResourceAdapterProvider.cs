/*
 * Pairs each of two resource types with the adapter type that handles it.
 */
using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.Resources;

public class ResourceAdapterProvider : IProvideResourceAdapters
{
    public IEnumerable <Tuple <Type, Type>> ProvidedResourceAdapters()
    {
        // Each tuple lists the resource type first and its adapter second; a new list is built on
        // every call.
        return new List <Tuple <Type, Type>>
        {
            new Tuple <Type, Type>(typeof (GMObject), typeof (GMObjectAdapter)),
            new Tuple <Type, Type>(typeof (GMEvent), typeof (GMEventAdapter)),
        };
    }
}
