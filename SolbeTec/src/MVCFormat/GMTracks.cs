using System;
using System.Collections.Generic;

using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{

	internal static class GMTracks
	{
		public static void PostCloneBaseTrack( GMBaseTrack_Model track, IKeyframeStore keyframes )
		{
			// adding in a post-clone, since we will not have the new parent resource before this point
			IKeyframeStore k = keyframes as IKeyframeStore; // Sequence tracks have a key frame store, Message and Sound tracks don't
			// The store may be null when the track kind has no keyframes, and a store with a null
			// keyframe list is treated as empty.
			if( k != null && k.GetKeyframes() != null ) 
			{
				foreach( IKeyframe frame in k.GetKeyframes() ) 
				{
					foreach( var channel in frame.GetChannels() ) 
					{
						// Only ids listed by each channel value are recorded; a value returning
						// null adds nothing.
						IList<Guid> ids = frame.GetValue(channel).GetEmbeddedResourceIds();
						if( ids != null ) 
						{
							foreach( Guid id in ids ) 
							{
								// Runs after cloning because the new parent resource only exists
								// then, and every id from every channel is added, including
								// repeats.
								track.addOwnedResource( id );
							} // end foreach
						} // end if
					} // end foreach
				} // end foreach
			} // end if
		} // end function
	} // end class
} // end namespace
