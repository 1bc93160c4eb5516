/*
 * Maps GMTileSet resources to GMTileSetAdapter as their resource adapter.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

public class ResourceAdapterProvider : IProvideResourceAdapters
{
	public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
	{
		var list = new List<Tuple<System.Type, System.Type>>();
		list.Add(new Tuple<Type, Type>(typeof(GMTileSet), typeof(GMTileSetAdapter)));
		return list;
	}
}
