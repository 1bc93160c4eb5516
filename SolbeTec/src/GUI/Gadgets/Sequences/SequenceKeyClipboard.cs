/*
 * Holds copied keyframes grouped by the track they came from, for a later paste. Callers add keys
 * one at a time with AddKey, then call ProcessCopiedKeys once. That call shifts every key so the
 * earliest copied key starts at time 0 while gaps between keys are kept. Each track group tracks
 * the time span its keys cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class SequenceKeyClipboard
    {
        public class ClipboardTrack
        {
            public GMBaseTrack TrackId { get; set; }
            public eBuiltinTrack TrackType { get; set; }
            public string TrackName { get; set; }
            public Type KeyframeType { get; set; }
            public Type KeyframeChannelDataType { get; set; }
            public IList<IKeyframe> Keyframes { get; set; }
            /// <summary>
            /// Start at float.MaxValue and float.MinValue so the first AddKey replaces both.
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


            /// <summary>
            /// Bounds grow to cover each key's start and end. For keys at 10 with length 5 and at
            /// 20 with length 0, BoundsMin is 10 and BoundsMax is max(15, 20) = 20. KeyframeType
            /// takes the type of the most recent key added.
            /// </summary>
            public void AddKey(IKeyframe _key)
            {
                KeyframeType = _key.GetValueType();
                BoundsMin = Math.Min(_key.Key, BoundsMin);
                BoundsMax = Math.Max(_key.Key + _key.Length, BoundsMax);
                Keyframes.Add(_key);
                // HasAnimCurve only ever changes from false to true, once any key's first entry is
                // a curve key.
                if (_key.First() is AnimCurveKeyframe animCurveKeyframe)
                {
                    if (animCurveKeyframe.IsCurveKey)
                    {
                        HasAnimCurve = true;
                    }
                }
            }

            /// <summary>
            /// Moves both bounds and every key's time by the same _delta, so a track keeps its
            /// span.
            /// </summary>
            public void TransformKeys(float _delta)
            {
                BoundsMin += _delta;
                BoundsMax += _delta;
                foreach (var keyFrame in Keyframes)
                {
                    keyFrame.Key += _delta;
                }
            }
        }

        public IList<ClipboardTrack> Entries;

        public SequenceKeyClipboard()
        {
            Entries = new List<ClipboardTrack>();
        }

        public void AddKey(GMBaseTrack _parentTrack, IKeyframe _key)
        {
            // Keys from the same track, matched with ==, go into one group. The first key from a
            // new track creates a group.
            var track = Entries.FirstOrDefault(i => i.TrackId == _parentTrack);
            if (track == null)
            {
                track = new ClipboardTrack(_parentTrack);
                Entries.Add(track);
            }

            // Stores the result of Clone, not the key passed in.
            track.AddKey(_key.Clone());
        }

        /// <summary>
        /// Shifts all tracks by the smallest BoundsMin across them. For track minimums of 30 and
        /// 12, every key moves by -12, so the tracks start at 18 and 0. With no entries, nothing is
        /// shifted.
        /// </summary>
        public void ProcessCopiedKeys()
        {
            float lowestMin = float.MaxValue;
            foreach (var track in Entries)
            {
                lowestMin = Math.Min(track.BoundsMin, lowestMin);
            }

            foreach (var track in Entries)
            {
                track.TransformKeys(-lowestMin);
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
