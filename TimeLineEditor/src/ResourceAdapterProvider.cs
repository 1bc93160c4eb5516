/*
 * Registers a single resource adapter pairing, so GMTimeline resources are handled by
 * GMTimelineAdapter, returned as a one-item list of type pairs.
 */
using System;
using System.Collections.Generic;
using CorePlugins;
using SolbeTec.Plugins;

public class ResourceAdapterProvider : SolbeTec.Resources.IProvideResourceAdapters
{
    public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
    {
        return new List<Tuple<Type, Type>>
        {
            new Tuple<Type, Type>( typeof(SolbeTec.Resources.GMTimeline), typeof(SolbeTec.Resources.GMTimelineAdapter))
        };
    }
}
