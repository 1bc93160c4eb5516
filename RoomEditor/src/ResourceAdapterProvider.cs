/*
 * Lists which adapter type serves each room resource type, as pairs of resource type and adapter
 * type. Several types share one adapter: the item and graphic types map to GMRItemAdapter, and the
 * generic, asset, background, instance and effect layers map to GMRLayerAdapter. Path layers, tile
 * layers, the room and the room UI each get their own adapter.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

public class ResourceAdapterProvider : IProvideResourceAdapters
{
    public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters() {
        // A new list is built on every call, so a caller that changes the returned list does not
        // change what later calls return.
        return new List<Tuple<Type, Type>>() {
            new Tuple<Type, Type> ( typeof( GMRItem ), typeof( GMRItemAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRGraphic ), typeof( GMRItemAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRSpriteGraphic ), typeof( GMRItemAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRSequenceGraphic ), typeof( GMRItemAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRInstance ), typeof( GMRInstanceAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRLayer ), typeof( GMRLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRAssetLayer ), typeof( GMRLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRBackgroundLayer ), typeof( GMRLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRInstanceLayer ), typeof( GMRLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMREffectLayer ), typeof( GMRLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRPathLayer ), typeof( GMRPathLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRTileLayer ), typeof( GMRTileLayerAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRoom ), typeof( GMRoomAdapter ) ),
            new Tuple<Type, Type> ( typeof( GMRoomUI ), typeof( GMRoomUIAdapter ) ),
        };
    }
}
