/*
 * Keeps a static table of track remaps, in which each source track name and channel may map to
 * several destination names and channels. SrcMappings lists the source entries recorded under each
 * name, and Mappings holds the destination list for each source entry. RemapTrack and RemoveRemap
 * update both, and GetMappings reads them. The static constructor seeds image_angle to rotation
 * and image_blend to blend_multiply, both on channel 0.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
    /**
     * \brief A map of Remaps <i>to</i> Sources - multiple remaps can go <i>from</i> the same source or <i>to</i> the same destination.
     * <pre>
     *        Source          || Remap to i.e. from the former into the latter
     *  -----------------------------------------------------------
     *  image_angle:0 -> Sprite.rotation:0
     *  image_blend:0 -> Sprite.blend_multiply:0
     * </pre>
     */
    public static class TrackRemap
    {
        static TrackRemap()
        {
            InitialiseDefaultMappings();
        }

        /**
         * \brief A source for track remapping
         */
        public struct SrcMap : IEquatable<SrcMap>
        {
            public readonly string source;
            public readonly int    channel;

            public SrcMap(string source, int channel)
            {
                this.source = source;
                this.channel = channel;
            }

            /// <summary>
            /// Two sources are equal only when both name and channel match; this is the key
            /// comparison the Mappings dictionary uses.
            /// </summary>
            public bool Equals(SrcMap other)
            {
                return this.channel==other.channel && this.source==other.source;
            }
        }

        /**
         * \brief A destination for track remapping
         */
        public struct Remap : IEquatable<Remap>
        {
            public readonly string dest;
            public readonly int    hashcode;
            public readonly int    channel;

            public Remap(string dest, int channel)
            {
                this.dest = dest;
                // The destination name's hash is cached at construction so Equals can reject most
                // mismatches with two integer compares before comparing strings.
                this.hashcode=dest.GetHashCode();
                this.channel = channel;
            }

            public bool Equals(Remap other)
            {
                if (this.channel != other.channel) return false;
                if (this.hashcode != other.hashcode) return false;
                return this.dest==other.dest;
            }
        }


        private static IDictionary<string, IList<SrcMap>> SrcMappings;
        private static IDictionary<SrcMap,  IList<Remap>> Mappings;

        private static void InitialiseDefaultMappings()
        {
            Mappings    = new Dictionary<SrcMap,IList<Remap>>(16);
            SrcMappings = new Dictionary<string, IList<SrcMap>>(16);

            // transfer image angle/blend to the sprite
            RemapTrack("image_angle", 0, "rotation", 0);
            RemapTrack("image_blend", 0, "blend_multiply", 0);
        }


        public static void RemapTrack(string source, int srcchannel, string dest, int destchannel)
        {
            Remap remap=new Remap(dest, destchannel);
            SrcMap srcMap=new SrcMap(source, srcchannel);

            // The first remap for a source name creates both its source list and its destination
            // list and returns.
            if (!SrcMappings.TryGetValue(source, out var sources))
            {
                SrcMappings[source]=new List<SrcMap> { srcMap };
                Mappings[srcMap]=new List<Remap> { remap };
                return;
            }
            // For a known name the source entry is appended on every call, so an entry appears
            // once per remap added under it. The destination joins that entry's list, which is
            // created on first use for a new channel.
            sources.Add(srcMap);

            if (!Mappings.TryGetValue(srcMap, out var remaps))
            {
                remaps = new List<Remap>();
                Mappings[srcMap] = remaps;
            }
            remaps.Add(remap);
        }

        /// <summary>
        /// Removes the first destination matching dest and channel from the source's list, together
        /// with one matching source entry. It does nothing when the name, the source entry or the
        /// destination is not found.
        /// </summary>
        public static void RemoveRemap(string source, int srcchannel, string dest, int channel)
        {
            if (!SrcMappings.TryGetValue(source, out var sources))
            {
                return;
            }
            SrcMap srcMap=new SrcMap(source, srcchannel);

            // this better not be empty
            if (!Mappings.TryGetValue(srcMap, out var remaps))
            {
                return;
            }

            for (int n=0; n<remaps.Count; n++)
            {
                if (remaps[n].channel==channel && remaps[n].dest==dest)
                {
                    // List.Remove takes out only the first equal entry, matching the one copy
                    // appended per remap.
                    sources.Remove(srcMap);
                    remaps.RemoveAt(n);
                    return;
                }
            }
        }

        /**
         * \brief The destination for a source track remap/name lookup.
         */
        public class DestMap
        {
            /// <summary>
            /// Pairs a destination parameter track with the channel to write on it.
            /// </summary>
            public readonly GMParameterTrack_Controller track;
            public readonly int channel;

            public DestMap(GMParameterTrack_Controller track, int channel)
            {
                this.channel = channel;
                this.track = track;
            }
        }

        /**
         * \returns a set of Remaps for a track name/lookup, or NULL if there are none (This is a more common case)
         */
        public static IList<Remap> GetMappings(string name, int channel)
        {
            // Returns the destination list of the first recorded source entry with the given
            // channel. That list is the one stored in Mappings, so later RemapTrack calls show up
            // in it.
            if (!SrcMappings.TryGetValue(name, out var sources))
            {
                return null;
            }
            foreach (var source in sources)
            {
                if (source.channel==channel)
                {
                    return Mappings[source];
                }
            }
            return null;
        }
    }
}
