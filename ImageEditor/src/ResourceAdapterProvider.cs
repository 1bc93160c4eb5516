/*
 * Maps each sprite-related resource type to the adapter type that represents it, as (resource
 * type, adapter type) pairs. Every call builds a new list of the seven pairs.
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
			new Tuple<Type, Type>(typeof(GMSprite), typeof(GMSpriteAdapter)),
            new Tuple<Type, Type>(typeof(GMImageFolderLayer), typeof(GMImageFolderLayerAdapter)),
            new Tuple<Type, Type>(typeof(GMImageLayer), typeof(GMImageLayerAdapter)),
            new Tuple<Type, Type>(typeof(GMSpriteImage), typeof(GMSpriteImageAdapter)),
			new Tuple<Type, Type>(typeof(GMSpriteBitmap), typeof(GMSpriteBitmapAdapter)),
			new Tuple<Type, Type>(typeof(GMSpriteFrame), typeof(GMSpriteFrameAdapter)),
			new Tuple<Type, Type>(typeof(GMSpriteVector), typeof(GMSpriteVectorAdapter))
		};
	}
}
