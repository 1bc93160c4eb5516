/*
 * Keeps a time-ordered list of keyframes for one track and edits it in place. Lookups use a binary
 * search that treats each keyframe as covering Key up to Key+Length. A stretch keyframe covers
 * from its key up to the next keyframe's key, or without end when it is last. Add slides and
 * shifts keyframes so the new one gets its own span, Set overwrites whatever covers the time, and
 * Remove and Split move later keys to match. Every search relies on the list staying sorted by
 * Key, which the ordered insert in __ActualAdd and the uniform shifts in Add and Remove keep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	/// <summary>
	/// Searches shared by the store below; each expects the list sorted by Key.
	/// </summary>
	public static class KeyframeExtensions
	{
		/// <summary>
		/// Binary search for the keyframe whose span contains _key, or null. low and high narrow a
		/// window until mid equals low, and index low is then tested last, which is how index 0 and
		/// single-element lists get checked. With keys 0, 2 and 4, each of length 1, searching 0.5
		/// first tests index 1 (key 2, too late) and sets high to 1. mid then becomes 0 and the
		/// loop ends, and the final test finds key 0 covering 0.5.
		/// </summary>
		public static IKeyframe GetThisOrNull( this IReadOnlyList<IKeyframe> _keys, float _key )
		{
            // An empty list has no index to read, so return before _keys[mid] is touched.
            if (_keys.Count == 0)
            {
                return null;
            }

            Int32 low = 0;
            // high is exclusive, so mid starts at the middle index and never reaches Count.
            Int32 high = _keys.Count;

            Int32 mid = ( high >> 1 );

            // mid equal to low means the window is down to one candidate, which is handled after
            // the loop.
            while (mid != low)
			{
				//Determine lengths of each keyframe - stretch overhangs
                float midlength = _keys[mid].Stretch ? ( mid + 1 >= _keys.Count ? float.MaxValue : _keys[mid+1].Key - _keys[mid].Key ) : _keys[mid].Length;

                //Check this keyframe
				if (_keys[mid].Key <= _key && _keys[mid].Key + midlength > _key)
				{
					return _keys[mid];
				}

				//Read next
				if (_keys[mid].Key > _key)
				{
					// Keyframe starts after _key, so the answer can only lie below mid.
					high = mid;
				}
				else
				{
					// Keyframe starts at or before _key but ended earlier, so look above it; low
					// only ever lands on a key at or below _key.
					low = mid;
				}
				mid = ( low + high ) >> 1;
			}
            
            //Read this one last, as it may be the only one
			float lastmidlength = _keys[mid].Stretch ? ( mid + 1 >= _keys.Count ? float.MaxValue : _keys[mid+1].Key - _keys[mid].Key ) : _keys[mid].Length;
			// Same span rule as in the loop. A time in a gap, before the first key or past the end
			// of a non-stretch last key ends with null.
			if (_keys[mid].Key <= _key && _keys[mid].Key + lastmidlength > _key)
			{
				return _keys[mid];
			}
			return null;

        }

        /// <summary>
        /// Same search as above, typed so callers get Keyframe&lt;T&gt; back without a cast.
        /// </summary>
        public static Keyframe<T> GetThisOrNull<T>( this IReadOnlyList<Keyframe<T>> _keys, float _key ) where T : IKeyframeData
        {
            if (_keys.Count == 0)
            {
                return null;
            }

            Int32 low = 0;
            Int32 high = _keys.Count;

            Int32 mid = (high >> 1);

            while (mid != low)
            {
                //Determine lengths of each keyframe - stretch overhangs
                float midlength = _keys[mid].Stretch ? (mid + 1 >= _keys.Count ? float.MaxValue : _keys[mid + 1].Key - _keys[mid].Key) : _keys[mid].Length;

                //Check this keyframe
                if (_keys[mid].Key <= _key && _keys[mid].Key + midlength > _key)
                {
                    return _keys[mid];
                }

                //Read next
                if (_keys[mid].Key > _key)
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
                mid = (low + high) >> 1;
            }

            //Read this one last, as it may be the only one
            float lastmidlength = _keys[mid].Stretch ? (mid + 1 >= _keys.Count ? float.MaxValue : _keys[mid + 1].Key - _keys[mid].Key) : _keys[mid].Length;
            if (_keys[mid].Key <= _key && _keys[mid].Key + lastmidlength > _key)
            {
                return _keys[mid];
            }
            return null;

        }

        /// <summary>
        /// Like GetThisOrNull, but once the window narrows to one index it returns that keyframe
        /// whenever it starts at or before _key, even if its span ended earlier. With key 0 (length
        /// 1) and key 4, searching 2 moves high to 1, ends at index 0, and returns key 0 although
        /// it only covers up to 1.
        /// </summary>
        public static Keyframe<T> GetThisOrPrevious<T>( this IList<Keyframe<T>> _keys, float _key ) where T : IKeyframeData
        {
            if (_keys.Count == 0)
            {
                return null;
            }

            Int32 low = 0;
            Int32 high = _keys.Count;

            Int32 mid = (low + high) >> 1;

            while (mid != low)
            {
                //Determine lengths of each keyframe - stretch overhangs
                float midlength = _keys[mid].Stretch ? (mid + 1 >= _keys.Count ? float.MaxValue : _keys[mid + 1].Key - _keys[mid].Key) : _keys[mid].Length;

                //Check this keyframe
                if (_keys[mid].Key <= _key && _keys[mid].Key + midlength > _key)
                {
                    return _keys[mid];
                }

                //Read next
                if (_keys[mid].Key > _key)
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
                mid = (low + high) >> 1;
            }

            //Catch the case where _key is earlier than the first keyframe.
            if (_keys[mid].Key > _key)
            {
                // low only moves to an index whose key is at or below _key, so this can only
                // trigger at index 0, meaning _key lies before every keyframe.
                return null;
            }

            //Read this one last, as it may be the only one
            return _keys[mid];
        }

    }

    /// <summary>
    /// Serialised by DataContract; the keyframe list is written under the name list.
    /// </summary>
    [DataContract]
    public class KeyframeStore<T> : IKeyframeStore where T : IKeyframeData
    {
        [DataMember( Name = "list" )]
        public List<Keyframe<T>> Keyframes { get; set; }

        public KeyframeStore()
        {
            Keyframes = new List<Keyframe<T>>();
        }

        public KeyframeStore(KeyframeStore<T> _clone) : this(_clone.Keyframes)
        {

        }

        // Only instance clone is defined, because of the way generics behave
        public KeyframeStore(IList<Keyframe<T>> _copy)
        {
            // Each keyframe is cloned, so the new store shares no keyframe objects with the
            // source; a null source gives an empty store.
            Keyframes = new List<Keyframe<T>>();
            if (_copy == null)
            {
                return;
            }
            foreach (Keyframe<T> clone in _copy)
            {
                this.Keyframes.Add(clone.Clone());
            }
        }

        public IList<IKeyframe> GetKeyframes()
        {
            // A new list holding the same keyframe objects, so reordering it leaves the store
            // alone but edits to a keyframe show in both.
            return new List<IKeyframe>(Keyframes);
        }

        /// <summary>
        /// Re-adds a keyframe through the sliding Add below, then carries over its id and disabled
        /// flag. The result is a new object, not _keyframe, and may sit at a later key if
        /// _keyframe's key fell inside an existing span.
        /// </summary>
        public IKeyframe Add( IKeyframe _keyframe )
        {
            if (_keyframe == null)
            {
                return null;
            }

            IKeyframe frame = Add(_keyframe.Key, _keyframe.GetChannelCollection(), _keyframe.Stretch, _keyframe.Length);

            frame.OverrideId(_keyframe.id);
            frame.Disabled = _keyframe.Disabled;

            return frame;
        }

		public IKeyframe Add( float _key, Int32 _channel, IKeyframeData _value, bool _stretch, float _length = 1f )
		{
            // The cast needs _value to be a T; data of another keyframe type fails the cast.
            return Add(_key, new ChannelValueCollection<T>(_channel, (T)_value), _stretch, _length);
		}

        public IKeyframe Add( float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1f )
        {
            // Channel values are recast one by one into a typed collection, so every value must be
            // a T.
            ChannelValueCollection<T> converted = new ChannelValueCollection<T>();
            foreach (KeyValuePair<int, IKeyframeData> kvp in _channels) converted[kvp.Key] = (T)kvp.Value;
            return Add(_key, converted, _stretch, _length);
        }

        public IKeyframe Set( float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1f )
        {
            ChannelValueCollection<T> converted = new ChannelValueCollection<T>();
            foreach (KeyValuePair<int, IKeyframeData> kvp in _channels) converted[kvp.Key] = (T)kvp.Value;
            return Set(_key, converted, _stretch, _length);
        }

        public IKeyframe Set( float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1f )
        {
            return Set(_key, _channel, (T)_value, _stretch, _length);
        }

        /// <summary>
        /// Inserts without overwriting. It first slides _key past any non-stretch keyframe it lands
        /// inside. If the new span would still reach a keyframe start, that keyframe and all later
        /// ones are pushed forward. Example: key 2 (length 1) and key 3.5 (length 1); adding at 2.5
        /// with length 1 slides to 3. The span 3 to 4 contains 3.5, so keys from 3 on shift by
        /// 3+1-3.5 = 0.5, leaving that key at 4.
        /// </summary>
        private Keyframe<T> Add( float _key, ChannelValueCollection<T> _value, bool _stretch, float _length = 1f )
		{
            bool doShift = false;

            if (this.Keyframes?.Count > 0)
			{
                //Attempt insert. If the keyframe we insert over has its own length, then we actually slot in at its end.
                Keyframe<T> below;
                // Repeats because the slid position can fall inside the next keyframe too; each
                // pass moves _key to the end (below.Key + below.Length) of the keyframe covering
                // it.
                while (true)
                {
                    below = GetThisOrNull(_key);

                    //Nothing below, or insert pos is at or before the keyframe start, or the keyframe is a stretch key: we should not re-slide.
                    if (below == null || below.Key >= _key || below.Stretch)
                    {
                        break;
                    }
                    //Keyframe below at old position has its own length, slide up to the end of the keyframe
                    _key += below.Length + (below.Key - _key); 
                }

                // A non-stretch below that survives the loop can only start exactly at _key, so
                // the new keyframe takes that start and the existing ones are pushed back.
                if (below != null && !below.Stretch )//if key clashes
                {
                    doShift = true;//we need to make space for the new keyframe
                }
                else
                { 
                    //Check for overlaps across the span of the new keyframe; nothing is moved if no overlap happens.
                    for (float ik = 0; ik < _length; ik += 0.225f)
                    {
                        // Samples the new span every 0.225 units (0, 0.225, 0.45, 0.675 and 0.9
                        // for length 1) looking for a keyframe that starts inside it; a start
                        // between samples counts only if that keyframe still covers a later
                        // sample.
                        below = GetThisOrNull(_key+ik);
                        if (below != null && below.Key >= _key && below.Key <= _key + ik)
                        {
                            doShift = true;
                            break;
                        }
                    }
                }
            }

            // Every keyframe at or after _key moves by one amount, chosen so the earliest of them
            // starts exactly at _key + _length; order is kept. shift at -1 marks "not yet
            // computed".
            if (doShift && this.Keyframes?.Count > 0)
            {
                float shift = -1;
                foreach (Keyframe<T> f in this.Keyframes)
                {
                    if (f.Key >= _key)
                    {
                        if (shift == -1)
                        {
                            shift = _key + _length - f.Key;
                        }
                        f.Key += shift;
                    }
                }
            }
            // Space has been cleared, so insert without the overwrite checks.
            return __ActualAdd(true, _key, _value, _stretch, _length);
		}

		/// <summary>
		/// Overwrite form: a keyframe covering _key takes the new values instead of a second
		/// keyframe being inserted.
		/// </summary>
		private Keyframe<T> Set( float _key, ChannelValueCollection<T> _value, bool _stretch, float _length = 1f )
		{
			return __ActualAdd(false, _key, _value, _stretch, _length);
		}

		public Keyframe<T> Set( float _key, Int32 _channel, T _value, bool _stretch, float _length = 1f )
		{
			return __ActualAdd(false, _key, new ChannelValueCollection<T>(_channel, _value), _stretch, _length);
		}

		/// <summary>
		/// Last step of both Add and Set. With _guaranteedfit false it first tries to overwrite the
		/// keyframe covering _key. It hands off to Add when the new span would run into a later
		/// keyframe start. Otherwise it inserts a new keyframe at its sorted position.
		/// </summary>
		private Keyframe<T> __ActualAdd( bool _guaranteedfit, float _key, ChannelValueCollection<T> _channels, bool _stretch, float _length = 1f )
		{
            // A deserialised store lacking the list member has a null list, since DataContract
            // skips the constructor.
            if (Keyframes == null)
            {
                Keyframes = new List<Keyframe<T>>();
            }

            if (!_guaranteedfit)
			{	
				//Try and set over existing keyframes
                Keyframe<T> replaceframe = GetThisOrNull(_key);

                if (replaceframe != null)
				{
					// The covering keyframe stays where it is: a temporary keyframe built from the
					// arguments is passed to its HandleValueAssignedOntoSelf, and the existing
					// object is returned.
					replaceframe.HandleValueAssignedOntoSelf(replaceframe, new Keyframe<T>(_key, _length, _stretch, _channels));
					return replaceframe;
				}
				else
				{
					// A stretch keyframe is probed over only 0.25 units and a fixed one over its
					// full length, both at 0.225 steps; a keyframe start in that range switches to
					// Add so later keys are pushed back.
					for (float span = (_stretch ? 0.25f : _length), ik = 0f; ik < span; ik += 0.225f)
					{
			            replaceframe = GetThisOrNull(_key+ik);
						if (replaceframe != null && replaceframe.Key >= _key && replaceframe.Key <= _key + ik)
						{
							return Add(_key, _channels, _stretch, _length);
						}
					}
				}				
			}

			//Insert New Key
			Keyframe<T> newframe = new Keyframe<T>(_key, _length, _stretch, _channels);
            // Inserts before the first keyframe with a greater key, or appends, so a keyframe with
            // an equal key goes after existing ones.
            for (int i = 0; i < this.Keyframes.Count+1; i++)
			{
                if (i == this.Keyframes.Count || this.Keyframes[i].Key > _key)
				{
                    this.Keyframes.Insert(i, newframe);
					break;
                }
            }
            
            return newframe;
		}

		/// <summary>
		/// Null when the list itself is null.
		/// </summary>
		public Keyframe<T> GetThisOrPrevious( float _key )
		{
            return this.Keyframes?.GetThisOrPrevious( _key );
        }

        public Keyframe<T> GetThisOrNull( float _key )
		{
            return this.Keyframes?.GetThisOrNull(_key);
		}

		/// <summary>
		/// Span a stretch keyframe at _key would cover: up to the next keyframe, or up to
		/// _totalLength when there is none or it starts more than one unit past _totalLength. With
		/// _totalLength 10 and _key 4, a next key of 7 gives 3, while a next key of 12 or none
		/// gives 6. A _key of 10 or more gives 1.
		/// </summary>
		public float GetLengthOfStretched(float _key, float _totalLength)
		{
            if (this.Keyframes == null)
            {
                return 0;
            }

            // One unit of tolerance for the next-key test; it is taken back in the fallback below.
            _totalLength += 1f;
            // FirstOrDefault over the sorted list yields the earliest later key.
            Keyframe<T> nextframe = Keyframes.FirstOrDefault(_k => _k.Key > _key);

            if (nextframe == null || nextframe.Key > _totalLength)
            {
                float ret = _totalLength - _key - 1f;
                if (ret <= 0f)
                {
                    return 1f;
                }
                else if (_totalLength <= _key)
                {
                    return 0.25f;
                }
                return ret;
            }
			else return nextframe.Key - _key;
		}

		/// <summary>
		/// Removes the keyframe covering _key. With _shift, every later keyframe first moves back
		/// by the removed span: its length, or the gap to the next key for a stretch keyframe. Keys
		/// 0 (length 2), 2 and 5: removing at 1 moves the others to 0 and 3. Nothing shifts when
		/// the removed keyframe is last.
		/// </summary>
		public IKeyframe Remove( float _key, bool _shift )
		{
            if (Keyframes == null)
            {
                return null;
            }

			Keyframe<T> keyframe = GetThisOrNull(_key);
			if (keyframe != null)
			{
				if (_shift)
				{
					//Close the gap in keyframe list only where a keyframe had its own length
                    int ind = Keyframes.IndexOf(keyframe);
					if (ind < this.Keyframes.Count-1)
					{
						float shift = keyframe.Stretch ? this.Keyframes[ind+1].Key - keyframe.Key : keyframe.Length;
                        // Walks from the end down to just after ind, so only later keyframes move.
                        for (int i = this.Keyframes.Count-1; i != ind; --i)
						{
                            this.Keyframes[i].Key -= shift;
                        }
					}
				}
                if (Keyframes.Remove(keyframe))
				{
					return keyframe;
				}
			}

			return null;
		}

		/// <summary>
		/// Cuts the keyframe covering _key at _key: the original keeps the part before and a new
		/// keyframe with cloned channels takes the rest. Key 2 with length 4 split at 3 leaves 2 to
		/// 3 and adds 3 to 6. Null when nothing covers _key, or for a non-stretch keyframe 0.25
		/// long or split at its start.
		/// </summary>
		public IKeyframe Split( float _key )
		{
            if (Keyframes == null)
            {
                return null;
            }

			Keyframe<T> keyframe = GetThisOrNull(_key);
			if (keyframe == null)
			{
				return null;
			}

			
			// Keys that are not stretch keys are not split when of length 0.25 or at their start.
			if ((keyframe.Length == 0.25f || keyframe.Key == _key) && !keyframe.Stretch)
			{
				return null;
			}
			Keyframe<T> newstore = new Keyframe<T>(_key, keyframe.Length - (_key-keyframe.Key), keyframe.Stretch, keyframe.Channels.Clone());
			// For a non-stretch keyframe, truncating first means the original no longer covers
			// _key, so Add won't slide the new part past it.
			keyframe.Length = _key - keyframe.Key;
			// Goes through Add(IKeyframe), so the returned keyframe is a new object copied from
			// newstore, carrying its id.
			return Add(newstore);
		}

		/// <summary>
		/// Time where the content ends: a stretch final keyframe counts only its key, a fixed one
		/// its key plus length; 0 when empty.
		/// </summary>
		public float GetLastKey()
		{
			if (Keyframes == null || Keyframes.Count == 0)
			{
				return 0f;
			}
			
			Keyframe<T> final = Keyframes[Keyframes.Count-1];
			return final.Stretch ? final.Key : final.Key + final.Length;
		}

        IKeyframe IKeyframeStore.GetThisOrPrevious( float _key )
        {
            return GetThisOrPrevious(_key);
        }

        /// <summary>
        /// Deep copy for another track: each keyframe is cloned, and the ids of resources embedded
        /// in the clone are registered with _track, skipped when _track is null.
        /// </summary>
        public IKeyframeStore CopyIntoTrack( GMBaseTrack_Controller _track )
        {
            if (this.Keyframes == null)
            {
                return new KeyframeStore<T>();
            }

            KeyframeStore<T> newstore = new KeyframeStore<T>();
            newstore.Keyframes = new List<Keyframe<T>>(Keyframes.Count);

            foreach (Keyframe<T> keyframe in Keyframes)
            {
                Keyframe<T> clone = keyframe.Clone();
                _track?.addOwnedResources(clone.GetEmbeddedResourceIds());
                newstore.Keyframes.Add(clone);
            }


            return newstore;
        }

        /// <summary>
        /// Snapshot for undo built from ShallowClone of each keyframe; returns null, not an empty
        /// store, when the list is null.
        /// </summary>
        public IKeyframeStore CloneForUndoable(GMBaseTrack_Controller _owner)
        {
            if (this.Keyframes == null)
            {
                return null;
            }

            KeyframeStore<T> result = new KeyframeStore<T>()
            {
                Keyframes = new List<Keyframe<T>>(Keyframes.Count)
            };


            foreach (Keyframe<T> keyframe in Keyframes)
            {
                Keyframe<T> clone = keyframe.ShallowClone();
                result.Keyframes.Add(clone);
            }

            return result;
        }

    }
}
