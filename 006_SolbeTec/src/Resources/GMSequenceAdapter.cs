using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils.Preferences;
using System.Linq;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{ 
    /// <summary>
    /// Editor adapter for a sequence resource: measures its on-screen area, guards against nested
    /// sequences referencing each other, and builds, inserts, walks and searches its track tree.
    /// </summary>
    public class GMSequenceAdapter : IDEResourceAdapter
    {
        public HashSet<string> blacklistProperties = new HashSet<string>();

        /// <summary>
        /// Set while the deletion handler clears eventStubScript, so the change notification it
        /// raises does not re-subscribe the handler to the script being deleted.
        /// </summary>
        bool m_ignoreEventStub = false;

        /// <summary>
        /// Detaches the deletion handler from the event script it is currently attached to.
        /// </summary>
        Action m_unhookEventScript = null;

        GMSequence SequenceResource => Resource as GMSequence;

        //main constructor
        public GMSequenceAdapter(ResourceBase _res)
            : base(_res)
        {
            // Registered here and removed in Deleted; OnChange keeps the event script's deletion
            // hook attached whenever eventStubScript is reassigned.
            Resource.StartWatchingForChange(this.OnChange);
        }

        /// <summary>
        /// Only these asset types can become resource tracks; canAddResource compares exact runtime
        /// types, so subclasses of these are rejected.
        /// </summary>
        public static Type[] SupportedResources = new Type[]
        {
           typeof(GMSprite),
           typeof(GMObject),
           typeof(GMSound),
           typeof(GMAudioEmitter),
           typeof(GMSequence),
           typeof(GMParticleSystem),
           typeof(GMFont),
        };


        /// <summary>
        /// Gets the bounds of the sequence at its first frame. The result is cached after the first call.
        /// If the given canvas is bound to this sequence it is used to measure the bounds,
        /// otherwise a temporary canvas is built over the sequence's tracks.
        /// </summary>
        /// <param name="_seqCanvas">the canvas to use when building a bounds for this sequence</param>
        /// <returns>the bounds of the sequence, determined by its tracks</returns>
        public rect GetSequenceArea(SequenceCanvas _seqCanvas)
        {
            // Once measured, the area is returned without re-measuring until UpdateSequenceArea
            // replaces it, even if tracks change or a different canvas is passed.
            if (m_areaRect != null)
            {
                return m_areaRect;
            }

            rect areaRect;

            // A canvas bound to another object would measure the wrong sequence, so in that case a
            // throwaway canvas is bound to this one instead.
            if (_seqCanvas != null && _seqCanvas.BoundObject == Resource)
            {
                var tracks = _seqCanvas.Head;

                //make the canvas display the sequence at t == 0.
                _seqCanvas.DisplaySequence(0f);
                // A null bound yields an empty rect, so seqWidth and seqHeight are still written
                // rather than left stale.
                areaRect = _seqCanvas.GlobalBounds ?? new rect();
            }
            else
            {
                var canvas = new SequenceCanvas
                {
                    BindPropertyName = "tracks",
                    CacheInView = false
                };

                canvas.BindModelObject(Resource as IChangeable);

                areaRect = canvas.GlobalBounds ?? new rect();
                // The temporary canvas is destroyed right after measuring because nothing else
                // holds it.
                canvas.Destroy();
            }

            m_areaRect = areaRect;

            // Measuring also writes the size back onto the sequence resource, keeping its stored
            // width and height in step with the cached area.
            SequenceResource.seqWidth = areaRect.w;
            SequenceResource.seqHeight = areaRect.h;
            return areaRect;
        }

        /// <summary>
        /// for when specific bounds are determined from a canvas.
        /// </summary>
        /// <param name="_seqAreaAt0Head">the bounds of the sequence at its first frame</param>
        public void UpdateSequenceArea(rect _seqAreaAt0Head)
        {
            // A null area is stored as an empty rect so the cache and the width and height reads
            // below never see null.
            m_areaRect = _seqAreaAt0Head ?? new rect();
            SequenceResource.seqWidth = m_areaRect.w;
            SequenceResource.seqHeight = m_areaRect.h;
        }

        /// <summary>
        /// Can the given resource be added to a sequence track. This includes a cyclic reference guard
        /// for sequences.
        /// </summary>
        /// <param name="_res">the resource to add to the sequence</param>
        /// <returns>whether the resource can be added</returns>
        public bool canAddResource(ResourceBase _res)
        {
            //'this' is not to be confused with _res. _res is the resource to be added
            var thisSeq = Resource as GMSequence;

            // Only sequences can nest and so form cycles; other types skip straight to the
            // supported-type check.
            if (typeof(GMSequence) == _res.GetType())
            {
                //guard one reference cycle
                if (_res == thisSeq)
                {
                    return false;
                }

                // Checks whether the candidate already contains this sequence anywhere in its
                // tracks; adding it would then make A contain B contain A.
                var seqAdapter = _res.adapter<GMSequenceAdapter>();
                //a nested sequence references this one, cyclic reference
                if (seqAdapter != null && seqAdapter.containsSequence(thisSeq))
                {
                    return false;
                }
            }
            return SupportedResources.ToList().Contains(_res.GetType());
        }

        /// <summary>
        /// Create a resource track reference to a resource.
        /// </summary>
        /// <param name="_res">the GM Resource to add</param>
        /// <param name="_key">the time to place the track at</param>
        /// <returns>the new resource track, or null if the resource can't be added</returns>
        public GMResourceTrack createResourceTrack(ResourceBase _res, float _key)
        {
            // Unsupported types and self or cyclic sequence references produce no track at all.
            if (!canAddResource(_res))
            {
                return null;
            }

            GMBaseTrack inst;
            var thisSeq = Resource as GMSequence;

            //add in the parameter tracks.
            if (SequenceExtensionManager.TryMakeTrack(_res.GetType(), out inst))
            {
                inst.name = _res.name;
                inst.parent = thisSeq;

                bool preferenceAutoStretch = PreferencesManager.Get<bool>("machine.Sequences.Automatically Stretch Newly Added Assets", false);
                float assetDuration = _res.adapter<IDEResourceAdapter>().getAssetDuration();

                float overlap;

                //override the duration if this track has a preference to autostretch new assets
                if (preferenceAutoStretch)
                {
                    // Auto-stretch fills from the insert frame to the sequence end, e.g. length 60
                    // and key 20 give an overlap of 40 frames.
                    overlap = thisSeq.length - _key;
                }
                else
                {
                    // 'assetDuration' is usually in seconds, which depends on the playback speed of the asset being used
                    // we need thisSeq as frames.
                    overlap = assetDuration * thisSeq.playbackSpeed;
                }
                // make sure overlap now falls between 0 and sequence length
                overlap = MathHelper.Clamp(overlap, 1f * thisSeq.playbackSpeed, thisSeq.length);
                // The lower clamp bound is one second's worth of frames; Math.Max keeps the key at
                // least one frame long.
                inst.adapter<GMTrackAdapter>().setKeyframe(_key, 0, _res, false, Math.Max(overlap, 1f), false, true);

                // With the preference off the parameter tracks are still added, but flagged by the
                // negated argument instead of as regular tracks.
                bool willCreatePlaceholderTracks = PreferencesManager.Get<bool>("machine.Sequences.Create Default Parameter Tracks", false);

                //built in parameters are a DPendency of tracks. add them if they dont already exist
                foreach (var inst2 in SequenceExtensionManager.GetBuiltInParameters())
                {
                    // Every built-in parameter gets a track with one default keyframe per key
                    // channel at the insert frame.
                    var track = SequenceExtensionManager.AddParameterTrack(inst, inst2, !willCreatePlaceholderTracks);

                    int numKeys = inst2.KeyChannels.Length;

                    for (int i = 0; i < numKeys; i++)
                    {
                        track.adapter<GMTrackAdapter>().setKeyframe(_key, i, inst2.KeyChannels[i].DefaultValue);
                    }
                }

                //add the parameters of this resource type that are created on init
                foreach (var tracktype in SequenceExtensionManager.GetAllParametersForType(_res.GetType()))
                {
                    // Type-specific parameters are added only when marked CreateOnInit; the rest
                    // are left for the user to add.
                    if (tracktype.CreateOnInit)
                    {
                        var track = SequenceExtensionManager.AddParameterTrack(inst, tracktype, !willCreatePlaceholderTracks);

                        int numKeys = tracktype.KeyChannels.Length;

                        for (int i = 0; i < numKeys; i++)
                        {
                            track.adapter<GMTrackAdapter>().setKeyframe(_key, i, tracktype.KeyChannels[i].DefaultValue);
                        }
                    }
                }

                //do extra initialisation for audiogroups in particular
                inst.adapter<GMResourceTrackAdapter>()?.InitAssetTrack(thisSeq);

                return inst as GMResourceTrack;
            }
            else
            {
                // Reached only if canAddResource accepted a type that has no track factory.
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Default, "createResourceTrack called with unsupported resource type");
            }
            
            return null;
        }

        public GMBaseTrack createTrack(Type _trackType)
        {
            GMBaseTrack inst;
            var thisSeq = Resource as GMSequence;

            if (SequenceExtensionManager.TryMakeTrack(_trackType, out inst))
            {
                inst.parent = thisSeq;
                // Factory-made tracks may come with prebuilt children; their parent links are
                // pointed at the new track.
                if (inst.tracks != null)
                {
                    foreach (var track in inst.tracks)
                    {
                        track.parent = inst;
                    }
                }
            } 
            else
            {
                return null;
            }

            return inst;
        }

        public void onPostTrackCreate(Type _trackType, GMBaseTrack _track)
        {
            var adapter = SequenceExtensionManager.GetExtensionForTrackType(_trackType);
            if (adapter != null)
            {
                adapter.OnPostTrackCreate(_track);
            }
        }

        /// <summary>
        /// Remove the given track from this sequence.
        /// </summary>
        /// <param name="_track">the track to remove</param>
        /// <param name="_delete">whether it should be deleted or just removed from this sequence</param>
        /// <returns>whether removal was successful or not</returns>
        public bool removeTrack(GMBaseTrack _track, bool _delete = true)
        {
            return (Resource as GMSequence).RemoveResource(_track, _delete);
        }

        public void addTrack(GMBaseTrack _track)
        {
            (Resource as GMSequence).AddResource(_track);
        }

        public void insertTrack(GMBaseTrack _track, int _index)
        {
            var seq = Resource as GMSequence;
            var childrenList = seq.tracks ?? new ResourceList<GMBaseTrack>(8);

            // An out-of-range index, negative included, appends the track to the end.
            if (_index >= 0 && _index < childrenList.Count)
            {
                childrenList.Insert(_index, _track);
            }
            else
            {
                childrenList.Add(_track);
            }

            _track.parent = seq;
            // Assigned back because a fresh list is made when the sequence had none.
            seq.tracks = childrenList;
        }

        public int indexOf(GMBaseTrack _track)
        {
            var seq = Resource as GMSequence;
            var trackList = seq.tracks;

            if (trackList == null)
            {
                return -1;
            }

            int count = trackList.Count;
            for (int i = 0; i < count; ++i)
            {
                if (trackList[i] == _track)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Determine if a sequence contains a reference to another sequence anywhere in its track hierarchy.
        /// </summary>
        /// <param name="_sequenceId">the sequence in question</param>
        /// <returns>whether the sequence was found or not</returns>
        public bool containsSequence(GMSequence _sequenceId)
        {
            var seqTracks = (Resource as GMSequence).tracks;
            if (seqTracks == null)
            {
                return false;
            }

            foreach (var track in seqTracks)
            {
                if (track.adapter<GMTrackAdapter>().containsSequence(_sequenceId))
                {
                    return true;
                }
            }

            return false;
        }

        public GMBaseTrack getRootTrackByName(string _trackName)
        {
            var seqTracks = (Resource as GMSequence).tracks;

            if (seqTracks == null)
            {
                return null;
            }

            // The hash is computed once for the whole loop; -2 stands in for a null name.
            int hash = _trackName?.GetHashCode() ?? -2;
            foreach (GMBaseTrack track in seqTracks)
            {
                if (track.adapter<GMTrackAdapter>().compareName(_trackName, hash))
                {
                    return track;
                }
            }

            return null;
        }

        /// <summary>
        /// Flatten the track hierarchy by returning every available track and it's children to the root .
        /// </summary>
        /// <param name="_children">the tracks to flatten</param>
        /// <returns>A flattened hierarchy list with the root child tracks as well as an their descending children</returns>
        public List<GMBaseTrack> getFlattenedTracks(ResourceList<GMBaseTrack> _children)
        {
            if (_children == null)
            {
                return null;
            }

            List<GMBaseTrack> ret = new List<GMBaseTrack>();

            foreach (GMBaseTrack child in _children)
            {
                ret.Add(child);
                ResourceList<GMBaseTrack> ret2 = child.tracks;

                if (ret2 != null)
                {
                    // Depth-first pre-order: each track is followed immediately by all of its
                    // descendants.
                    ret.AddRange(getFlattenedTracks(ret2));
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets all the GM Resources in all track groups and stores them in a list.
        /// </summary>
        /// <returns>A list of GM Resources</returns>
        public List<GMResourceTrack> GetAllResourceTracks()
        {
            List<GMResourceTrack> resTracks = new List<GMResourceTrack>();

            var seqTracks = (Resource as GMSequence).tracks;
            if (seqTracks == null)
            {
                return resTracks;
            }

            foreach (var track in seqTracks)
            {
                GetResourceTracks(track, resTracks);
            }

            return resTracks;
        }

        private void GetResourceTracks(GMBaseTrack track, List<GMResourceTrack> _resTracks)
        {
            if (track is GMResourceTrack)
            {
                _resTracks.Add(track as GMResourceTrack);
            }
            if (track.tracks == null)
            {
                return;
            }
            foreach (var childTrack in track.tracks)
            {
                GetResourceTracks(childTrack, _resTracks);
            }
        }

        public float getSequenceDurationInMilliseconds()
        {
            var seq = Resource as GMSequence;
            // Length is in frames and actualSpeed in frames per second, e.g. 60 frames at 30 fps
            // is 2000 ms.
            return (((seq.length) / seq.actualSpeed) * 1000);
        }

        public float getKeyDurationInMilliseconds()
        {
            var seq = Resource as GMSequence;
            // Milliseconds per frame, e.g. 2000 ms over 60 frames is about 33.3 ms.
            return (((((seq.length) / seq.actualSpeed) * 1000)) / seq.length);
        }

        public override float getAssetDuration()
        {
            var thisSeq = Resource as GMSequence;
            if (thisSeq == null)
            {
                return 0;
            }

            // A zero playback speed returns 0 instead of dividing by zero.
            if (thisSeq.playbackSpeed == 0)
            {
                return 0;
            }

            return (thisSeq.length / thisSeq.playbackSpeed);
        }

        public GMBaseTrack getTrackAtHierarchyIndex(int _hierarchyIdx)
        {
            var thisSeq = Resource as GMSequence;
            if (thisSeq == null)
            {
                return null;
            }

            bool itemFound = false;
            int itemIdx = 0;

            GMBaseTrack outResource = null;
            // The counter starts at 0 and is incremented before each comparison, so hierarchy
            // index 1 is the first visible track; index 0 never matches.
            traverseHierarchyForItem(thisSeq.tracks, ref outResource, _hierarchyIdx, ref itemIdx, ref itemFound);

            return outResource;
        }

        //in charge of gathering the index of a given item in an hierarchy given the desired item, hierarchy list and an index to 'match' against.
        public void traverseHierarchyForItemIndex(ResourceList<GMBaseTrack> _tracks, ResourceBase _itemToFind, ref int _itemIndex, ref bool _itemFound)
        {
            if (_tracks == null || _tracks.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _tracks.Count; i++)
            {
                // Creation tracks are skipped and do not count towards the hierarchy index.
                if (_tracks[i].isCreationTrack)
                {
                    continue;
                }
                if (_tracks[i] == _itemToFind)
                {
                    _itemFound = true;
                }
                else
                {
                    // A track's children are searched only if the track itself is not the target.
                    traverseHierarchyForItemIndex(_tracks[i].tracks, _itemToFind, ref _itemIndex, ref _itemFound);
                }

                // Counted after the check, so when the item is found the index is one past its
                // zero-based position, including the descendants walked before it.
                _itemIndex++;

                if (_itemFound)
                {
                    return;
                }
            }
        }

        //in charge of gathering the keyframe index of a given track in an hierarchy given an index of 'match' against
        public void traverseHierarchyForItem(ResourceList<GMBaseTrack> _tracks, ref GMBaseTrack _outTrack, int _indexToFind, ref int _itemIndex, ref bool _itemFound)
        {
            if (_tracks == null || _tracks.Count == 0)
            {
                return;
            }


            for (int i = 0; i < _tracks.Count; i++)
            {
                if (_tracks[i].isCreationTrack)
                {
                    continue;
                }

                // Counted before the check, so indices are one-based in depth-first order.
                _itemIndex++;

                if (_itemIndex == _indexToFind)
                {
                    _itemFound = true;
                    _outTrack = _tracks[i];
                }
                else
                {
                    traverseHierarchyForItem(_tracks[i].tracks, ref _outTrack, _indexToFind, ref _itemIndex, ref _itemFound);
                }


                if (_itemFound)
                {
                    return;
                }
            }
        }

        //clear reference to deleted script from observable events
        void OnEventsScriptDeleted(object sender)
        {
            // Guards the eventStubScript change below from re-attaching this handler through
            // OnChange.
            m_ignoreEventStub = true;
            if ((Resource as GMSequence).eventStubScript != null)
            {
                (Resource as GMSequence).eventStubScript.OnDeleted -= OnEventsScriptDeleted;
                (Resource as GMSequence).eventStubScript = null;
            }
            m_unhookEventScript = null;
            m_ignoreEventStub = false;
        }

        private rect m_areaRect;

        void OnChange(object _sender, string _propertyName)
        {
            // Changes made while the deletion handler runs are ignored, so a deleted script is
            // never hooked again.
            if (_propertyName == "eventStubScript" && !m_ignoreEventStub)
            {
                m_unhookEventScript?.Invoke();
                m_unhookEventScript = null;
                var script = (Resource as GMSequence).eventStubScript;
                if (script != null)
                {
                    script.OnDeleted += OnEventsScriptDeleted;
                    m_unhookEventScript = () => { script.OnDeleted -= OnEventsScriptDeleted; };
                }
            }
        }


        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);

            //hookup deletion callback for event script
            if ((Resource as GMSequence).eventStubScript != null)
            {
                // After loading there is no property change to fire OnChange, so the deletion hook
                // for an existing event script is attached here.
                var script = (Resource as GMSequence).eventStubScript;
                if (script != null)
                {
                    script.OnDeleted += OnEventsScriptDeleted;
                    m_unhookEventScript = () => { script.OnDeleted -= OnEventsScriptDeleted; };
                }
            }
        }

        public override void Deleted()
        {
            base.Deleted();
            Resource.StopWatchingForChange(this.OnChange);
        }
    }
}
