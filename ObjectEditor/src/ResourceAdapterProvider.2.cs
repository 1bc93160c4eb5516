/*
 * Registers which adapter class the editor pairs with each resource type: object resources get
 * GMObjectAdapter and event resources get GMEventAdapter.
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
            new Tuple<Type, Type>(typeof(GMObject), typeof(GMObjectAdapter)),
            new Tuple<Type, Type>(typeof(GMEvent), typeof(GMEventAdapter))
        };
    }
}
