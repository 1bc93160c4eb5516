/*
 * Adapts a sequence resource for the editor. It measures and caches the sequence's on-canvas area,
 * converts its length and speed into durations, and builds, inserts, removes and looks up tracks.
 * Track trees are walked depth-first, with creation tracks skipped when counting hierarchy
 * indices. A change watcher registered at construction keeps a deletion handler on whichever event
 * script the sequence references. The watcher is removed when the resource is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using IO = System.IO;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Sequences;
using MathHelper = SolbeTec.Core.Utils.MathHelper;

namespace SolbeTec.Resources
{
    public class GMSequenceAdapter : IDEResourceAdapter
    {
		public HashSet<string> blacklistProperties = new HashSet<string>();
        /// <summary>
        /// Set while OnEventsScriptDeleted clears the sequence's script reference, so that OnChange
        /// ignores any change notification that assignment raises.
        /// </summary>
        private bool m_ignoreEventStub = false;
        // Detaches the deletion handler from the event script it is currently attached to.
        private Action m_unhookEventScript = null;
		/// <summary>
		/// Cached area from GetSequenceArea or UpdateSequenceArea. Once set, GetSequenceArea
		/// returns it without measuring again.
		/// </summary>
		private rect m_areaRect;
        /// <summary>
        /// Resource types that canAddResource accepts. The match is on the exact runtime type, so
        /// subclasses of these types are rejected.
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
		
		private GMSequence SequenceResource => Resource as GMSequence;

        public GMSequenceAdapter(ResourceBase _res) : base(_res)
        {
            Resource.StartWatchingForChange(OnChange);
        }
		
		/// <summary>
		/// The first call measures the area, stores it in m_areaRect and copies its width and
		/// height into the sequence's seqWidth and seqHeight. Later calls return the cached rect
		/// even if the canvas has changed. If the given canvas shows this resource, it is displayed
		/// at head 0 and its bounds are used. Otherwise a temporary canvas is bound to the
		/// resource's "tracks" and destroyed after reading its bounds. Missing bounds give an empty
		/// rect.
		/// </summary>
		public rect GetSequenceArea(SequenceCanvas _seqCanvas)
		{
			if (m_areaRect != null)
			{
				return m_areaRect;
			}

			rect result;
			if (_seqCanvas != null && _seqCanvas.BoundObject == Resource)
			{
				// Get Bounds of sequence from the first canvas tab
				var headNode = _seqCanvas.Head;
				_seqCanvas.DisplaySequence(0f);
				result = _seqCanvas.GlobalBounds ?? new rect();
			}
			else
			{
				// Make a simple headless canvas just to get the bounds and be done with it
				var tempCanvas = new SequenceCanvas
				{
					BindPropertyName = "tracks",
					CacheInView = false
				};
				tempCanvas.BindModelObject(Resource);
				result = tempCanvas.GlobalBounds ?? new rect();
				tempCanvas.Destroy();
			}

			m_areaRect = result;
			SequenceResource.seqWidth = result.w;
			SequenceResource.seqHeight = result.h;
			return result;
		}
		
		/// <summary>
		/// Replaces the cache only when the rect is non-null and has positive width and height. A
		/// zero-sized measurement leaves the earlier area and the sequence's size unchanged.
		/// </summary>
		public void UpdateSequenceArea(rect _seqAreaAt0Head)
		{
			if (_seqAreaAt0Head != null && _seqAreaAt0Head.w > 0 && _seqAreaAt0Head.h > 0)
			{
				m_areaRect = _seqAreaAt0Head;
				SequenceResource.seqWidth = m_areaRect.w;
				SequenceResource.seqHeight = m_areaRect.h;
			}
		}

		// ----------------------------------------------------------------------
		// Editing actions

		public float actualSpeed
        {
            // For FramesPerGameFrame the speed is scaled by the project's game speed. For example,
            // 1 frame per game frame at game speed 60 gives 60. Any other speed type returns
            // playbackSpeed as is.
            get
            {
                GMSequence seqRes = Resource as GMSequence;
                GMProjectAdapter projectAdapter = Resource.project.adapter<GMProjectAdapter>();
                if (seqRes.playbackSpeedType == eAnimSpeedType.FramesPerGameFrame)
                {
                    return (seqRes.playbackSpeed * projectAdapter.GetMainOptions().option_game_speed);
                }
                else
                {
                    return seqRes.playbackSpeed;
                }
            }
        }

        /// <summary>
        /// Blocks two cases before the type check. A sequence cannot be added to itself. A sequence
        /// whose own tracks already contain this one is also refused, since each would then
        /// reference the other.
        /// </summary>
        public bool canAddResource(ResourceBase _res)
        {
            GMSequence seqRes = Resource as GMSequence;
            if (typeof(GMSequence) == _res.GetType())
            {
                if (_res == seqRes)
                {
                    // no, you cannot add yourself to your own sequence that's irritation and confusion waiting to happen
                    return false;
                }

                // we should also not allow a sequence to be added to another sequence when it's already referenced elsewhere
                // i.e. if sequence A references sequence B and you try and add sequence B to a sequence that references sequence A then problems
                GMSequenceAdapter seqAdapter = _res.adapter<GMSequenceAdapter>();
                if (seqAdapter != null && seqAdapter.containsSequence(seqRes))
                {
                    return false;
                }
            }

            return (SupportedResources.ToList().Contains(_res.GetType()));
        }

		/// <summary>
		/// Returns null for types canAddResource refuses. Otherwise it builds the track and starts
		/// it with one keyframe at _key, then adds the parameter tracks.
		/// </summary>
		public GMResourceTrack createResourceTrack(ResourceBase _res, float _key)
		{
			if (canAddResource(_res) == false)
			{
				return null;
			}
			GMBaseTrack track;
			GMSequence sequence = Resource as GMSequence;
			if (SequenceExtensionManager.TryMakeTrack(_res.GetType(), out track))
			{
				track.name = _res.name;
				track.parent = sequence;				
				// start the new track with a keyframe
				
				bool _stretchToMax = PreferencesManager.Get<bool>("machine.Sequences.Automatically Stretch Newly Added Assets", false);
				float _duration = _res.adapter<IDEResourceAdapter>().getAssetDuration();

				float _targetDuration = 0f;
				if (_stretchToMax)
				{
					// With stretching enabled, the key runs from _key to the end of the sequence,
					// e.g. length 100 at key 40 gives 60.
					_targetDuration = sequence.length - _key;
				}
				else
				{
					// The asset's own duration is multiplied by this sequence's playbackSpeed. For
					// example, 2 at speed 30 gives 60.
					_targetDuration = _duration * sequence.playbackSpeed;
				}
				// The target is kept between one playbackSpeed's worth and the sequence length.
				// With speed 30 and length 100, a stretched 10 becomes 30, and the Max keeps it at
				// least 1.
				_targetDuration = MathHelper.Clamp(_targetDuration, 1f * sequence.playbackSpeed, sequence.length);
				track.adapter<GMTrackAdapter>().setKeyframe(_key, 0, _res, false, Math.Max(_targetDuration, 1.0f), false, true);
				
				// Add custom property tracks
				bool parametersTucked = PreferencesManager.Get<bool>("machine.Sequences.Create Default Parameter Tracks", false);
				
				// Add built-in parameters
				foreach (var param in SequenceExtensionManager.GetBuiltInParameters())
				{
					// Every built-in parameter gets a child track, with a keyframe at _key holding
					// each channel's default value. The show flag passed is the inverse of the
					// "Create Default Parameter Tracks" preference.
					var newChild = SequenceExtensionManager.AddParameterTrack(track, param, !parametersTucked);
					var channelCount = param.KeyChannels.Length;
					for (var ch = 0; ch < channelCount; ++ch)
					{
						newChild.adapter<GMTrackAdapter>().setKeyframe(_key, ch, param.KeyChannels[ch].DefaultValue, false);
					}
				}
				
				// Add type specific parameters
				var parameters = SequenceExtensionManager.GetAllParametersForType(_res.GetType());
				foreach (var param in parameters)
				{
					// Type-specific parameters are added only when marked CreateOnInit, and are
					// given the same default keyframes.
					if (!param.CreateOnInit) continue;
					var newChild = SequenceExtensionManager.AddParameterTrack(track, param, !parametersTucked);
					var channelCount = param.KeyChannels.Length;
					for (var ch = 0; ch < channelCount; ++ch)
					{
						newChild.adapter<GMTrackAdapter>().setKeyframe(_key, ch, param.KeyChannels[ch].DefaultValue, false);
					}
				}
				
				track.adapter<GMResourceTrackAdapter>()?.InitAssetTrack(sequence);
				
				return track as GMResourceTrack;
			}
			// Reached when no extension can make a track for the resource type. It breaks into the
			// debugger, logs a critical message and returns null.
			YYDebug.BreakDebugger();
			SolbeTec.Core.Utils.Log.WriteLine(eLog.Critical, "createResourceTrack called with unsupported resource type");

			return null;
		}
		
		/// <summary>
		/// Parents the new track to this sequence and each direct child to the new track; deeper
		/// children keep whatever parent the extension set. Unlike createResourceTrack, it adds no
		/// keyframes or parameter tracks.
		/// </summary>
		public GMBaseTrack createTrack(Type _trackType)
		{
			GMBaseTrack track;
			GMSequence sequence = Resource as GMSequence;
			if (SequenceExtensionManager.TryMakeTrack(_trackType, out track))
			{
				track.parent = sequence;
				if (track.tracks != null)
				{
					foreach (GMBaseTrack child in track.tracks)
					{
						child.parent = track;
					}
				}

				return track;
			}
			return null;
		}

		public void onPostTrackCreate(Type _trackType, GMBaseTrack _track)
		{
			// Passes the track to the extension registered for its type, if there is one, for
			// setup after creation.
			ISequenceExtension exts = SolbeTec.Sequences.SequenceExtensionManager.GetExtensionForTrackType(_trackType);
			if (exts != null)
			{
				exts.OnPostTrackCreate(_track);
			}
		}

		public bool removeTrack(GMBaseTrack _track, bool _delete = true)
		{
			GMSequence sequence = Resource as GMSequence;
			return sequence.RemoveResource(_track, _delete);
		}

		public void addTrack(GMBaseTrack _track)
		{
			GMSequence sequence = Resource as GMSequence;
			sequence.AddResource(_track);
		}

		public void insertTrack(GMBaseTrack _track, int _index)
		{
			GMSequence sequence = Resource as GMSequence;
			// A missing track list is replaced with a new one and assigned back to the sequence at
			// the end. This assignment is what attaches a newly created list.
			var tracks = sequence.tracks ?? new ResourceList<GMBaseTrack>(8);

			// An index outside 0..Count-1, including Count itself or a negative value, appends the
			// track.
			if ((_index >= 0) && (_index < tracks.Count))
			{
				tracks.Insert(_index, _track);
			}
			else
			{
				tracks.Add(_track);
			}

			_track.parent = sequence;

			sequence.tracks = tracks;
		}

		/// <summary>
		/// Searches only the root tracks by reference. It returns -1 when the track is absent or
		/// the sequence has no tracks.
		/// </summary>
		public int indexOf(GMBaseTrack _track)
		{
			GMSequence sequence = Resource as GMSequence;
			if (sequence.tracks == null)
			{
				return -1;
			}

			for (int i = 0; i < sequence.tracks.Count; ++i)
			{
				if (sequence.tracks[i] == _track)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// True as soon as any root track's adapter reports that it contains the given sequence.
		/// canAddResource calls this on the candidate to detect that it already references this
		/// one.
		/// </summary>
		public bool containsSequence(GMSequence _sequenceId)
        {
            GMSequence sequence = Resource as GMSequence;
            ResourceList<GMBaseTrack> tracks = sequence.tracks;

            if (tracks == null)
            {
                return false;
            }

            foreach (GMBaseTrack track in tracks)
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
			// A null name is compared using the hash -2. Only root tracks are searched, and the
			// first match wins.
			int hash = (_trackName != null) ? _trackName.GetHashCode() : -2;

			GMSequence sequence = Resource as GMSequence;
			ResourceList<GMBaseTrack> tracks = sequence.tracks;

			if (tracks == null)
			{
				return null;
			}

			foreach (GMBaseTrack track in tracks)
			{
				if (track.adapter<GMTrackAdapter>().compareName(_trackName, hash))
				{
					return track;
				}
			}

			return null;
		}

        /// <summary>
        /// Returns the tracks in depth-first pre-order, each parent before its children. Creation
        /// tracks are included. A null input returns null, while an empty list returns an empty
        /// list.
        /// </summary>
        public List<GMBaseTrack> getFlattenedTracks(ResourceList<GMBaseTrack> _children)
        {
            if (_children == null)
            {
                return null;
            }

            List<GMBaseTrack> list = new List<GMBaseTrack>();
            foreach (GMBaseTrack _track in _children)
            {
                list.Add(_track);
                ResourceList<GMBaseTrack> _tmp = _track.tracks;
                if (_tmp != null)
                {
                    list.AddRange(getFlattenedTracks(_tmp));
                }
            }

            return list;
        }

        public List<GMResourceTrack> GetAllResourceTracks()
        {
            var ret = new List<GMResourceTrack>();
            // A null track list yields an empty result, as in the other lookups.
            // GetResourceTracks likewise skips null child lists.
            var trks = ((GMSequence)Resource).tracks;
            if (trks == null)
            {
                return ret;
            }

            foreach (var trk in trks)
            {
                GetResourceTracks(trk, ret);
            }

            return ret;
        }

        /// <summary>
        /// Adds the track if it is a resource track, then recurses into its children, so nested
        /// resource tracks are collected in pre-order.
        /// </summary>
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

            foreach (var child in track.tracks)
            {
                GetResourceTracks(child, _resTracks);
            }
        }

        public float getSequenceDurationInMilliseconds()
        {
            GMSequence seqRes = Resource as GMSequence;
            // Converts frames to milliseconds at actualSpeed. For example, length 120 at speed 60
            // gives 2000 ms.
            float duration = (seqRes.length / actualSpeed) * 1000;
            return duration;
        }

        public float getKeyDurationInMilliseconds()
        {
            GMSequence seqRes = Resource as GMSequence;
            // The length cancels out, so this equals 1000 / actualSpeed, e.g. about 16.67 ms per
            // key at speed 60.
            float duration = ((((seqRes.length / actualSpeed) * 1000) / seqRes.length));
            return duration;
        }

        public override float getAssetDuration()
        {
            GMSequence seqRes = Resource as GMSequence;
            if (seqRes == null)
            {
                return 0.0f;
            }

            if (seqRes.playbackSpeed == 0.0f)
            {
                return 0.0f;
            }

            // Returns length divided by playbackSpeed, ignoring the speed type. A non-sequence
            // resource or zero speed returns 0, which avoids dividing by zero.
            return (((float)seqRes.length) / seqRes.playbackSpeed);
        }

		/// <summary>
		/// Hierarchy indices are 1-based in depth-first pre-order, skipping creation tracks. Index
		/// 1 is the first non-creation root track, and an index beyond the count returns null.
		/// </summary>
		public GMBaseTrack getTrackAtHierarchyIndex(int _hierarchyIdx)
		{
			GMSequence seqRes = Resource as GMSequence;
			if (seqRes == null)
			{
				return null;
			}

			bool found = false;
			int itemIndex = 0;
			GMBaseTrack outTrack = null;
			this.traverseHierarchyForItem(seqRes.tracks, ref outTrack, _hierarchyIdx, ref itemIndex, ref found);

			return outTrack;
		}

        /// <summary>
        /// The inverse of traverseHierarchyForItem. After the search, _itemIndex holds the item's
        /// 1-based pre-order position. For roots A (with child C) and B, the result is A=1, C=2,
        /// B=3. Each visited track adds one after its subtree is searched, and the count stops once
        /// the item is found.
        /// </summary>
        public void traverseHierarchyForItemIndex(ResourceList<GMBaseTrack> _tracks, ResourceBase _itemToFind, ref int _itemIndex, ref bool _itemFound)
        {
            if (_tracks == null || _tracks.Count == 0)
            {
                return;
            }

            for (int t = 0; t < _tracks.Count; t++)
            {   // first pass to find ourselves
                if (_tracks[t].isCreationTrack)
                {
                    continue;
                }

                if (_tracks[t] == _itemToFind)
                {
                    _itemFound = true;
                }
                else
                {
                    this.traverseHierarchyForItemIndex(_tracks[t].tracks, _itemToFind, ref _itemIndex, ref _itemFound);
                }

                _itemIndex++;

                if (_itemFound)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The counter is incremented before the comparison, so the first non-creation track gets
        /// index 1. Children are searched only when the current track is not the match. _itemFound
        /// stops every level of the recursion.
        /// </summary>
        public void traverseHierarchyForItem(ResourceList<GMBaseTrack> _tracks, ref GMBaseTrack _outTrack, int _indexToFind, ref int _itemIndex, ref bool _itemFound)
        {
            if (_tracks == null || _tracks.Count == 0)
            {
                return;
            }

            for (int t = 0; t < _tracks.Count; t++)
            {   // first pass to find ourselves
                if (_tracks[t].isCreationTrack)
                {
                    continue;
                }

                _itemIndex++;
                if (_itemIndex == _indexToFind)
                {
                    _itemFound = true;
                    _outTrack = _tracks[t];
                }
                else
                {
                    this.traverseHierarchyForItem(_tracks[t].tracks, ref _outTrack, _indexToFind, ref _itemIndex, ref _itemFound);
                }

                if (_itemFound)
                {
                    return;
                }
            }
        }

		/// <summary>
		/// Clears the sequence's reference to the deleted script and detaches the handler, then
		/// drops the stored unhook action because the handler has just been detached.
		/// </summary>
		private void OnEventsScriptDeleted(object sender)
		{
			m_ignoreEventStub = true;
			if ((Resource as GMSequence).eventStubScript != null)
			{
				(Resource as GMSequence).eventStubScript.OnDeleted -= OnEventsScriptDeleted;
				(Resource as GMSequence).eventStubScript = null;
			}
			m_unhookEventScript = null;

			m_ignoreEventStub = false;
		}

		private void OnChange(object _sender, string _propertyName)
		{
			// Only a change to the event script reference matters here. Each assignment moves the
			// handler from the previous script to the new one.
			if ((_propertyName == "eventStubScript") && (m_ignoreEventStub == false))
			{
				// Detaches the handler from the previously referenced script before hooking the
				// new one, so one handler is attached at most and an old script's deletion cannot
				// clear the new reference.
				m_unhookEventScript?.Invoke();
				m_unhookEventScript = null;
				GMScript script = (Resource as GMSequence).eventStubScript;
				if (script != null)
				{
					script.OnDeleted += OnEventsScriptDeleted;
					m_unhookEventScript = () => { script.OnDeleted -= OnEventsScriptDeleted; };
				}
			}
		}

		/// <summary>
		/// Hooks the deletion handler to the loaded script and stores the matching unhook action,
		/// so a later OnChange can detach it.
		/// </summary>
		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			
			if ((Resource as GMSequence).eventStubScript != null)
			{
				GMScript _script = (Resource as GMSequence).eventStubScript;
				if (_script != null)
				{
					_script.OnDeleted += OnEventsScriptDeleted;
					m_unhookEventScript = () => { _script.OnDeleted -= OnEventsScriptDeleted; };
				}
			}
		}

		public override void Deleted()
		{
			base.Deleted();
			// Ends the change watching that the constructor started.
			Resource.StopWatchingForChange(OnChange);
		}
    }
}
