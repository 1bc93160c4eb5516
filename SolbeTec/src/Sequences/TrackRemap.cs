/*
 * Keeps a static table that redirects a source track channel to one or more destination track
 * channels, plus a struct holding the transform and colours a track evaluates to. RemapTrack adds
 * entries, RemoveRemap deletes one, and GetMappings returns the destinations for a source name and
 * channel. All three share two dictionaries that the static constructor creates empty. SrcMappings
 * lists one SrcMap per added remap for each source name, while Mappings holds the destination list
 * for each source-and-channel pair.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
    public struct TrackEvalResult
    {
        public float x;
        public float y;
        public float rotation;
        public float xscale;
        public float yscale;
        public float xorig;
        public float yorig;
        public Colour colorMultiply;
        public Colour colorAdd;

        /// <summary>
        /// Restores identity values: no offset or rotation, unit scale, white as the multiply
        /// colour, and black with no alpha as the additive colour.
        /// </summary>
        public void Reset()
        {
            // These must be set
            x = y = rotation = 0.0f;
            xscale = yscale = 1.0f;
            colorMultiply = Colour.White;
            colorAdd = Colour.NOALPHA_Black;

            // This isn't in the game.
            xorig = yorig = 0.0f;
        }
    } // TrackEvalResult

    public static class TrackRemap
    {
        public struct SrcMap : IEquatable<SrcMap>
        {
            public readonly string source;
            public readonly int channel;

            public SrcMap(string source, int channel)
            {
                this.source = source;
                this.channel = channel;
            }

            public bool Equals( SrcMap other )
            {
                return this.channel == other.channel
                    && this.source == other.source;
            }
        };


        public class DestMap
        {
            public readonly GMParameterTrack track;
            public readonly int channel;

            public DestMap( GMParameterTrack track, int channel )
            {
                this.channel = channel;
                this.track = track;
            }
        }


        public struct Remap : IEquatable<Remap>
        {
            public readonly string dest;
            public readonly int hashcode;
            public readonly int channel;

            /// <summary>
            /// Caches dest's hash so Equals can reject most unequal pairs before comparing strings.
            /// A null dest throws here.
            /// </summary>
            public Remap( string dest, int channel )
            {
                this.dest = dest;
                this.hashcode = dest.GetHashCode();
                this.channel = channel;
            }


            public bool Equals(Remap other)
            {
                return this.channel == other.channel
                    && this.hashcode == other.hashcode
                    && this.dest == other.dest;
            }
        };

        //! \brief A map of source tracks mapping to a list of channels to mapped tracks
        private static IDictionary< string, IList<SrcMap> > SrcMappings;

        //! \brief A map of "source:channel" mapping to destination tracks and channels
        private static IDictionary< SrcMap, IList<Remap> > Mappings;

        static TrackRemap()
        {
            // Creates the empty tables before the class is first used.
            InitialiseDefaultMappings();
        }


        //! \brief Resets and initialises the track remapping system
        private static void InitialiseDefaultMappings()
        {
            Mappings     = new Dictionary< SrcMap, IList<Remap> >(16);
            SrcMappings = new Dictionary< string, IList<SrcMap> >(16);
        }



        public static void RemapTrack( string source, int srcchannel, string dest, int destchannel )
        {
            Remap remap = new Remap( dest, destchannel );
            SrcMap srcmap = new SrcMap( source, srcchannel );

            IList<TrackRemap.SrcMap> srclst;
            if ( !SrcMappings.TryGetValue( source, out srclst ) )
            {
                // The first remap for a source creates both lists together, so a known source
                // always has a destination list for that channel.
                SrcMappings[source] = new List<TrackRemap.SrcMap>() { srcmap };
                Mappings[srcmap]    = new List<TrackRemap.Remap>() { remap };
                return;
            }

            // One SrcMap is appended per call even when an equal one exists. For example,
            // remapping (a,0) to b:1 and then c:2 leaves two (a,0) entries, with Mappings[(a,0)] =
            // [b:1, c:2].
            srclst.Add( srcmap );
            IList<TrackRemap.Remap> remaplst;
            if ( !Mappings.TryGetValue( srcmap, out remaplst ) )
            {
                remaplst = new List<TrackRemap.Remap>();
                Mappings[srcmap] = remaplst;
            }

            remaplst.Add( remap );
        }

        public static void RemoveRemap( string source, int srcchannel, string dest, int channel )
        {
            IList<TrackRemap.SrcMap> srclst;
            if ( !SrcMappings.TryGetValue( source, out srclst ) )
            {
                return;
            }

            TrackRemap.SrcMap srcmap = new TrackRemap.SrcMap( source, srcchannel );

            // A source track that is known but never remapped on this channel is left alone.
            IList<TrackRemap.Remap> remaplst;
            if ( !Mappings.TryGetValue( srcmap, out remaplst ) )
            {
                return;
            }

            // Removes only the first matching destination, together with one equal SrcMap, which
            // keeps the two counts matched. If nothing matches, both lists stay as they were, and
            // lists emptied by removal stay in the dictionaries.
            for ( int i = 0; i < remaplst.Count; i++ )
            {
                if ( remaplst[i].channel == channel && remaplst[i].dest == dest )
                {
                    srclst.Remove( srcmap );
                    remaplst.RemoveAt( i );
                    return;
                }
            }
        }


        public static IList<Remap> GetMappings( string name, int channel )
        {
            IList<SrcMap> reflist;
            if ( !SrcMappings.TryGetValue( name, out reflist ) )
            {
                // Returns null rather than an empty list, both here and when no entry has this
                // channel.
                return null;
            }

            int idx  = reflist.Count;
            while ( idx > 0 )
            {
                // Scans from the end and returns on the first SrcMap with this channel. Equal
                // SrcMaps share one Mappings entry, so any match gives the same list.
                SrcMap srcmap = reflist[--idx];

                if (srcmap.channel == channel)
                {
                    return Mappings[ srcmap ];
                }
            }

            return null;
        } // GetMappings
    } // TrackRemap
}
