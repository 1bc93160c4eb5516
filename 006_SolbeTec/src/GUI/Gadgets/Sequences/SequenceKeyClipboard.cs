/*
 * Gathers cloned keyframes grouped by source track, then shifts all of them so that the earliest
 * key across every group starts at time 0. Callers add keys one at a time, then call
 * ProcessCopiedKeys once. Each group tracks the earliest start and latest end of its keys. A
 * second ProcessCopiedKeys call shifts by 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class SequenceKeyClipboard
    {
        /// <summary>
        /// Holds one entry per source track, matched with ==. An entry exists only after AddKey has
        /// put a key in it.
        /// </summary>
        public IList<ClipboardTrack> Entries;

        public class ClipboardTrack
        {
            public GMBaseTrack TrackId { get; set; }
            public eBuiltinTrack TrackType { get; set; }
            public string TrackName { get; set; }
            public Type KeyframeType { get; set; }
            public Type KeyframeChannelDataType { get; set; }
            public IList<IKeyframe> Keyframes { get; set; }
            
            /// <summary>
            /// Starts at float.MaxValue (and BoundsMax at float.MinValue), so the first key
            /// replaces both bounds.
            /// </summary>
            public float BoundsMin { get; private set; }
            public float BoundsMax { get; private set; }

            public bool HasAnimCurve { get; private set; }

            public ClipboardTrack(GMBaseTrack _parentTrack)
            {
                TrackId = _parentTrack;
                TrackType = _parentTrack.builtinName;
                TrackName = _parentTrack.name;
                KeyframeChannelDataType = null;
                Keyframes = new List<IKeyframe>();
                BoundsMin = float.MaxValue;
                BoundsMax = float.MinValue;
                HasAnimCurve = false;
            }

            public void AddKey(IKeyframe _key)
            {
                // This is overwritten by each key, so it holds the value type of the last key
                // added.
                KeyframeType = _key.GetValueType();

                BoundsMin = Math.Min(_key.Key, this.BoundsMin);
                // BoundsMax tracks where a key ends, not where it starts. A key at 2 with length 3
                // gives 5.
                BoundsMax = Math.Max(_key.Key + _key.Length, this.BoundsMax);
                
                Keyframes.Add(_key);

                // Checks only the keyframe's first element. Once set, HasAnimCurve stays true.
                if ((_key.First() is AnimCurveKeyframe animCurve) && animCurve.IsCurveKey)
                {
                    HasAnimCurve = true;
                }
            }

            /// <summary>
            /// Moves both the bounds and every key by the same amount, so the bounds stay in step
            /// with the keys.
            /// </summary>
            public void TransformKeys(float _delta)
            {
                BoundsMin += _delta;
                BoundsMax += _delta;

                foreach (IKeyframe key in Keyframes)
                {
                    key.Key += _delta;
                }
            }
        }

       public SequenceKeyClipboard()
        {
            Entries = new List<ClipboardTrack>();
        }

        public void AddKey(GMBaseTrack _parentTrack, IKeyframe _key)
        {
            // Try to find the track in the list of existing entries
            ClipboardTrack track = Entries.FirstOrDefault(i => (i.TrackId == _parentTrack));

            // Otherwise, create a new track in the clipboard
            if (track == null)
            {
                track = new ClipboardTrack(_parentTrack);
                Entries.Add(track);
            }

            // Append the key to the matching track in the clipboard
            track.AddKey(_key.Clone());
        }

        /// <summary>
        /// If the groups start at 4 and 7, every key shifts by -4, so the groups then start at 0
        /// and 3. With no entries, nothing changes.
        /// </summary>
        public void ProcessCopiedKeys()
        {
            float boundsMin = float.MaxValue;

            foreach (ClipboardTrack track in Entries)
            {
                boundsMin = Math.Min(track.BoundsMin, boundsMin);
            }

            foreach (ClipboardTrack track in Entries)
            {
                track.TransformKeys(-boundsMin);
            }
        }

        public void Clear()
        {
            Entries.Clear();
        }

        public bool IsEmpty()
        {
            return Entries.Count == 0;
        }
    }
}
