/*
 * Provides the resource adapter registration table for sequence data. It maps each resource type
 * to the adapter type that handles it. Several types share one adapter: the base and component
 * tracks both use GMTrackAdapter, and the clip mask's mask and subject groups both use
 * GMClipMaskSubGroupTrackAdapter. Other code consumes these pairs through
 * IProvideResourceAdapters.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

public class ResourceAdapterProvider : SolbeTec.Resources.IProvideResourceAdapters
{
	/// <summary>
	/// Builds a new list on every call, so callers may change the result without affecting later
	/// calls. Each tuple pairs a resource type first with its adapter type second. Adding a
	/// resource type means adding one pair here, since a type without a pair gets no adapter from
	/// this provider.
	/// </summary>
	public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
	{
		return new List<Tuple<Type, Type>>()
		{
			new Tuple<Type, Type>(typeof(GMAnimCurve), typeof(GMAnimCurveAdapter)),
			new Tuple<Type, Type>(typeof(GMAnimCurveChannel), typeof(GMAnimCurveChannelAdapter)),
			new Tuple<Type, Type>(typeof(GMBaseTrack), typeof(GMTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMAudioTrack), typeof(GMAudioTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMAudioEffectTrack), typeof(GMAudioEffectTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMBoolTrack), typeof(GMBoolTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMClipMaskTrack), typeof(GMClipMaskTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMClipMask_Mask), typeof(GMClipMaskSubGroupTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMClipMask_Subject), typeof(GMClipMaskSubGroupTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMCodeTrack), typeof(GMCodeTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMColourTrack), typeof(GMColourTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMComponentTrack), typeof(GMTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMGraphicTrack), typeof(GMGraphicTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMGroupTrack), typeof(GMGroupTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMInstanceTrack), typeof(GMInstanceTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMParameterTrack), typeof(GMParameterTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMRealTrack), typeof(GMRealTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMResourceTrack), typeof(GMResourceTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMSequenceTrack), typeof(GMSequenceTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMSpriteFramesTrack), typeof(GMSpriteFramesTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMStringTrack), typeof(GMStringTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMTextTrack), typeof(GMTextTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMParticleTrack), typeof(GMParticleTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMSequence), typeof(GMSequenceAdapter))
		};
	}
}
