/*
 * Keeps an ordered timeline of keyframes, each covering a span that starts at its Key, and lets
 * tracks look up, insert, remove, split and trim frames in it. A fixed frame covers [Key, Key +
 * Length); a stretched frame covers up to the next frame's Key, or without end when it is last.
 * KeyframeExtensions holds the binary searches behind every lookup, and they only work while the
 * list stays sorted by Key, which the insert path in KeyframeStore<T> keeps. Add ripples later
 * frames forward to make room, while Set writes onto a frame that already covers the key. Undo
 * hooks and change notices go on to an owning IChangeable.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Payload of one channel of a keyframe; AnimCurveKeyframe and the AssetKeyframe family
	/// implement it.
	/// </summary>
	[KeyframedDataType(typeof(IKeyframeData))]
	public interface IKeyframeData : IJSONSerialise, IChangeable
	{
		IKeyframeData Clone();

		/// <summary>
		/// The implementations store _parent and register their linked resource with it once
		/// loading is done.
		/// </summary>
		void PostDeserialise(GMProject _project, ResourceBase _parent);

		ResourceBase GetResource();
	}

	/// <summary>
	/// A frame holding one payload per channel; when Stretch is set, the lookups ignore Length and
	/// use the gap to the next frame instead.
	/// </summary>
	public interface IKeyframe : IChangeable
	{
		float Key { get; set; }
		float Length { get; set; }
		bool IsCreationKey { get; set; }
		bool Stretch { get; set; }
		bool Disabled { get; set; }

		IKeyframeData GetValue(int _channel);
		ChannelValueCollection<IKeyframeData> GetChannelCollection();

		IKeyframeData First();

		IKeyframe Clone();
		IKeyframe ShallowClone();
		IReadOnlyList<int> GetChannels();
		bool HasChannel(int _channel);
		void OverrideId(Guid _newId);
		void RefreshId();
		Type GetValueType();
		Guid id { get; }
		void PostDeserialise(GMProject _project, ResourceBase _parent);
		ResourceBase GetResource();
	}

	public interface IKeyframeStore : IJSONSerialise, IChangeable
	{
		IReadOnlyList<IKeyframe> GetKeyframes();

		IKeyframe Add(IKeyframe _keyframe);

		IKeyframe Add(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1.0f);
		IKeyframe Add(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1.0f);
		IKeyframe Set(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1.0f);
		IKeyframe Set(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1.0f);

		IKeyframe GetThisOrPrevious(float _key);
		IKeyframe GetThisOrNull(float _key);
		IKeyframe GetThisOrNext(float _key);
		bool KeyExists(float _key, bool _ignoreCreation);
		float GetLengthOfStretched(float _key, float _totalLength);

		IKeyframe Remove(float _key, bool _shift);
		void RemoveAll();

		IKeyframe Split(float _key);
		IKeyframe Trim(float _key, bool _removeAfter, float _sequenceLength);

		float GetLastKey();

		IKeyframeStore Copy();
		IKeyframeStore CloneForUndoable(GMBaseTrack _owner);
}

	public static class KeyframeExtensions
	{
		/// <summary>
		/// Binary search for the frame whose span contains _key, on a list sorted by Key; a fixed
		/// frame spans Length, a stretched one the gap to the next frame, and a stretched last
		/// frame reaches float.MaxValue. Example: with frames at 0 (length 2), 5 (length 1) and 10
		/// (length 3), the key 11 tests 5, moves left to 1, then finds 10 since 10 + 3 &gt; 11; the
		/// key 3 narrows to index 0, whose span [0, 2) misses, so null is returned.
		/// </summary>
		public static IKeyframe GetThisOrNull(this IReadOnlyList<IKeyframe> _keys, float _key)
		{
			if (_keys.Count == 0)
				return null;

			int left = 0;
			int right = _keys.Count;
			int middle = right >> 1;

			float length;
			// right is exclusive, so the loop stops once right - left is 1, when middle equals
			// left; that last candidate is checked after the loop.
			while (middle != left)
			{
				length = (_keys[middle].Stretch) ? (middle + 1 < _keys.Count) ? _keys[middle + 1].Key - _keys[middle].Key : float.MaxValue : _keys[middle].Length;
				if (_keys[middle].Key <= _key && (_keys[middle].Key + length) > _key)
					return _keys[middle];

				if (_keys[middle].Key > _key)
					right = middle;
				else
					left = middle;

				middle = (left + right) >> 1;
			}

			length = (_keys[middle].Stretch) ? (middle + 1 < _keys.Count) ? _keys[middle + 1].Key - _keys[middle].Key : float.MaxValue : _keys[middle].Length;
			if (_keys[middle].Key <= _key && (_keys[middle].Key + length) > _key)
				return _keys[middle];

			return null;
		}

		/// <summary>
		/// Same search as the IKeyframe overload, typed so callers get the Keyframe&lt;T&gt; back.
		/// </summary>
		public static Keyframe<T> GetThisOrNull<T>(this IReadOnlyList<Keyframe<T>> _keys, float _key) where T : IKeyframeData
		{
			if (_keys.Count == 0)
				return null;

			int left = 0;
			int right = _keys.Count;
			int middle = right >> 1;

			float length;
			while (middle != left)
			{
				length = (_keys[middle].Stretch) ? (middle + 1 < _keys.Count) ? _keys[middle + 1].Key - _keys[middle].Key : float.MaxValue : _keys[middle].Length;
				if (_keys[middle].Key <= _key && (_keys[middle].Key + length) > _key)
					return _keys[middle];

				if (_keys[middle].Key > _key)
					right = middle;
				else
					left = middle;

				middle = (left + right) >> 1;
			}

			length = (_keys[middle].Stretch) ? (middle + 1 < _keys.Count) ? _keys[middle + 1].Key - _keys[middle].Key : float.MaxValue : _keys[middle].Length;
			if (_keys[middle].Key <= _key && (_keys[middle].Key + length) > _key)
				return _keys[middle];

			return null;
		}

		/// <summary>
		/// Same search, but when no span contains _key it returns the last frame starting at or
		/// before _key, so a key in a gap yields the frame before the gap. With frames at 0 (length
		/// 2) and 5, the key 3 yields the frame at 0 and -1 yields null.
		/// </summary>
		public static Keyframe<T> GetThisOrPrevious<T>(this IList<Keyframe<T>> _keys, float _key) where T : IKeyframeData
		{
			if (_keys.Count == 0)
				return null;

			int left = 0;
			int right = _keys.Count;

			int middle = (left + right) >> 1;

			while (middle != left)
			{
				float length = (_keys[middle].Stretch) ? (middle + 1 < _keys.Count) ? _keys[middle + 1].Key - _keys[middle].Key : float.MaxValue : _keys[middle].Length;
				if (_keys[middle].Key <= _key && (_keys[middle].Key + length) > _key)
					return _keys[middle];

				if (_keys[middle].Key > _key)
					right = middle;
				else
					left = middle;

				middle = (left + right) >> 1;
			}

			// After narrowing, middle is the last index whose Key is not above _key, unless every
			// frame starts after _key.
			if (_keys[middle].Key > _key)
				return null;

			return _keys[middle];
		}

		/// <summary>
		/// Inclusive binary search returning the frame containing _key, else the first frame
		/// starting after _key, else null. With frames at 0 (length 2), 5 and 10, the key 3 yields
		/// the frame at 5.
		/// </summary>
		public static Keyframe<T> GetThisOrNext<T>(this IList<Keyframe<T>> _keys, float _key) where T : IKeyframeData
		{
			if (_keys.Count == 0)
				return null;

			int left = 0;
			int right = _keys.Count - 1;
			int middle = 0;

			while (left <= right)
			{
				middle = (left + right) >> 1;

				float length = (_keys[middle].Stretch) ? (middle + 1 < _keys.Count) ? _keys[middle + 1].Key - _keys[middle].Key : float.MaxValue : _keys[middle].Length;
				if (_keys[middle].Key <= _key && (_keys[middle].Key + length) > _key)
					return _keys[middle];

				if (_keys[middle].Key < _key)
					left = middle + 1;
				else
					right = middle - 1;
			}

			// On exit left is the first index whose Key is not below _key, or Count when there is
			// none.
			if (left >= _keys.Count || _keys[left].Key < _key)
				return null;

			return _keys[left];
		}
	}

	[DataContract]
	public class KeyframeStore<T> : IKeyframeStore
		where T : IKeyframeData
	{
		//--------------------------------------------
		[DataMember]
		[Inspector.InspectableFixedSizeArray(AllowReorder =false)]
		public ResourceList<Keyframe<T>> Keyframes { get; set; }
		[DataMember]
		public string resourceVersion { get { return version.ToString(); } }
		public SerialiseVersion loadedVersion { get; set; }
		[DataMember]
		public string resourceType { get { return GetType().Name.Replace("`1", "<" + typeof(T).Name + ">"); } }
		SerialiseVersion version = new SerialiseVersion(1, 0);

		#region Changable Bits

		//----
		readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		#endregion
		//--------------------------------------------

		#region Construction

		//----
		public KeyframeStore()
		{
			this.Keyframes = new ResourceList<Keyframe<T>>();
		}

		//----
		public KeyframeStore(KeyframeStore<T> _clone) : this(_clone.Keyframes)
		{ }

		//----
		public KeyframeStore(IList<Keyframe<T>> _copy)
		{
			// Each frame is cloned, so the new store shares no frame objects with the source; a
			// null list gives an empty store.
			this.Keyframes = new ResourceList<Keyframe<T>>();
			if (_copy == null)
				return;

			foreach (Keyframe<T> t in _copy)
				this.Keyframes.Add(t.Clone());
		}

		#endregion

		//----
		public IReadOnlyList<IKeyframe> GetKeyframes()
		{
			// A null list gives a fresh empty array; otherwise the live list itself is returned,
			// not a copy.
			if (this.Keyframes == null)
				return new IKeyframe[0];

			return this.Keyframes;
		}

		//----
		public IKeyframe Add(IKeyframe _keyframe)
		{
			// Goes through the rippling Add, then gives the new frame the source's id and Disabled
			// flag, which the channel-based Add does not carry.
			if (_keyframe == null)
				return null;

			IKeyframe ret = this.Add(_keyframe.Key, _keyframe.GetChannelCollection(), _keyframe.Stretch, _keyframe.Length);
			ret.OverrideId(_keyframe.id);
			ret.Disabled = _keyframe.Disabled;
			return ret;
		}

		//----
		public IKeyframe Add(float _key, int _channel, IKeyframeData _value, bool _stretch = false, float _length = 1.0f)
		{
			// _value must be a T; any other payload type fails the cast.
			return this.Add(_key, new ChannelValueCollection<T>(_channel, (T)_value), _stretch, _length);
		}

		//----
		public IKeyframe Add(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1)
		{
			// The untyped channels are cast to T one by one into a new collection; the caller's
			// collection is only read.
			ChannelValueCollection<T> temp = new ChannelValueCollection<T>();
			foreach (var v in _channels)
				temp[v.Key] = (T)v.Value;
			return this.Add(_key, temp, _stretch, _length);
		}

		//----
		public IKeyframe Set(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1)
		{
			ChannelValueCollection<T> temp = new ChannelValueCollection<T>();
			foreach (var v in _channels)
				temp[v.Key] = (T)v.Value;
			return this.Set(_key, temp, _stretch, _length);
		}

		//----
		public IKeyframe Set(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1)
		{
			return this.Set(_key, _channel, (T)_value, _stretch, _length);
		}

		//----
		private Keyframe<T> Add(float _key, ChannelValueCollection<T> _value, bool _stretch, float _length = 1)
		{
			// Inserts at _key and, when the new frame would overlap another, ripples later frames
			// forward so nothing overlaps.
			bool wasInsertion = false;
			if (this.Keyframes?.Count > 0)
			{
				Keyframe<T> existing;
				// A key inside a fixed frame that started earlier is moved to that frame's end,
				// since the update equals existing.Key + existing.Length; this repeats while the
				// key lands inside another such frame. Example: a frame at 0 of length 3 moves a
				// key of 1 to 3.
				while (true)
				{
					existing = this.GetThisOrNull(_key);
					if (existing == null || !(existing.Key < _key) || existing.Stretch)
						break;
					_key += existing.Length + (existing.Key - _key);
				}

				// A fixed frame found here starts exactly at _key, so it has to be pushed aside.
				if (existing != null && existing.Stretch == false)
				{
					wasInsertion = true;
				}
				else
				{
					// Otherwise the new span is probed in steps of 0.9, and a frame that starts
					// between _key and a probe point also forces a ripple.
					for (float i = 0; i < _length; i += 0.9f)
					{
						existing = this.GetThisOrNull(_key + i);
						if (existing != null)
							if (existing.Key >= _key && existing.Key <= _key + i)
							{
								wasInsertion = true;
								break;
							}
					}
				}
			}
			if (wasInsertion)
			{
				if (this.Keyframes?.Count > 0)
				{
					// shift comes from the first frame at or after _key, which is the earliest
					// since the list is in key order, so that frame lands right at the new frame's
					// end; later frames move by the same amount and keep their gaps. Example:
					// adding at 3 with length 2 when the next frame starts at 4 gives shift 1,
					// moving 4 to 5.
					float shift = -1;
					foreach (Keyframe<T> frame in this.Keyframes)
					{
						if (frame.Key >= _key)
						{
							if (shift == -1)
								shift = _key + _length - frame.Key;
							frame.Key += shift;
						}
					}
				}
			}
			// Room has been made, so the insert skips its fit checks.
			return this.__ActualAdd(true, _key, _value, _stretch, _length);
		}

		//----
		private Keyframe<T> Set(float _key, ChannelValueCollection<T> _value, bool _stretch, float _length = 1)
		{
			return this.__ActualAdd(false, _key, _value, _stretch, _length);
		}

		//----
		public Keyframe<T> Set(float _key, int _channel, T _value, bool _stretch, float _length = 1)
		{
			return this.__ActualAdd(false, _key, new ChannelValueCollection<T>(_channel, _value), _stretch, _length);
		}

		//----
		private Keyframe<T> __ActualAdd(bool _guaranteedfit, float _key, ChannelValueCollection<T> _channels, bool _stretch, float _length = 1)
		{
			if (this.Keyframes == null)
				this.Keyframes = new ResourceList<Keyframe<T>>();

			Keyframe<T> t;
			// Set path: a frame covering _key receives the new values, and a frame starting inside
			// the new span sends the call to the rippling Add instead.
			if (!_guaranteedfit)
			{
				t = this.GetThisOrNull(_key);
				if (t != null)
				{
					// The existing frame object is kept and returned; a temporary frame built from
					// the arguments carries the new values in.
					t.HandleValueAssignedOntoSelf(t, new Keyframe<T>(_key, _length, _stretch, _channels));
					return t;
				}

				// A stretched frame is probed over one unit, a fixed one over its Length.
				for (float limit = _stretch ? 1f : _length, i = 0; i < limit; i += 0.9f)
				{
					t = this.GetThisOrNull(_key + i);
					if (t != null)
						if (t.Key >= _key && t.Key <= _key + i)
							return this.Add(_key, _channels, _stretch, _length);
				}
			}


			t = new Keyframe<T>(_key, _length, _stretch, _channels);
			// Inserts before the first frame starting after _key, so the list stays sorted and an
			// equal key goes after the existing one; the extra iteration allows appending.
			for (int i = 0; i < this.Keyframes.Count + 1; ++i)
			{
				if (i == this.Keyframes.Count || this.Keyframes[i].Key > _key)
				{
					this.Keyframes.Insert(i, t);
					break;
				}
			}
			return t;
		}

		//----
		public Keyframe<T> GetThisOrPrevious(float _key)
		{
			ResourceList<Keyframe<T>> l = this.Keyframes;
			return l == null ? null : l.GetThisOrPrevious(_key);
		}

		//----
		public Keyframe<T> GetThisOrNull(float _key)
		{
			ResourceList<Keyframe<T>> l = this.Keyframes;
			return l == null ? null : l.GetThisOrNull(_key);
		}

		//----
		public Keyframe<T> GetThisOrNext(float _key)
		{
			ResourceList<Keyframe<T>> l = this.Keyframes;
			return l == null ? null : l.GetThisOrNext(_key);
		}

		//----
		public bool KeyExists(float _key, bool _ignoreCreation)
		{
			// True when some span contains _key, unless that frame is a creation key and
			// _ignoreCreation is set.
			IKeyframe thisOrNull = this.Keyframes?.GetThisOrNull(_key);
			if (thisOrNull == null || (_ignoreCreation == true && thisOrNull.IsCreationKey))
				return false;

			return true;
		}

		//----
		public float GetLengthOfStretched(float _key, float _totalLength)
		{
			// Span of a stretched frame at _key: the distance to the first later frame, or to the
			// sequence end when there is none or it starts past _totalLength + 1, and never below
			// 1. Example: with _totalLength 10 and _key 4, a frame at 7 gives 3, no later frame
			// gives 6; with _key 12 the result is 1.
			if (this.Keyframes == null)
				return 0;

			_totalLength += 1;

			Keyframe<T> next = Keyframes.FirstOrDefault((_k) => _k.Key > _key);
			if (next == null || next.Key > _totalLength)
			{
				float ret = (_totalLength) - _key - 1;
				if (ret <= 0)
					return 1;
				else if (_totalLength <= _key)
					return 1;
				return ret;
			}
			return next.Key - _key;
		}

		//----
		public IKeyframe Remove(float _key, bool _shift)
		{
			if (this.Keyframes == null)
				return null;

			Keyframe<T> at = this.GetThisOrNull(_key);
			if (at != null)
			{
				if (_shift)
				{
					int removed = this.Keyframes.IndexOf(at);
					if (removed < this.Keyframes.Count - 1)
					{
						// Later frames move back by the removed frame's span, its Length or, if
						// stretched, the gap to the next frame; removing the last frame shifts
						// nothing. Example: frames at 0, 2 (length 3) and 5, removing at 3 moves 5
						// to 2.
						float shiftLength = (at.Stretch) ? (this.Keyframes[removed + 1].Key - at.Key) : at.Length;
						for (int i = this.Keyframes.Count - 1; i != removed; --i)
							this.Keyframes[i].Key -= shiftLength;
					}
				}

				if (this.Keyframes.Remove(at))
				{
					return at;
				}
			}
			return null;
		}

		//----
		public void RemoveAll()
		{
			if (this.Keyframes == null)
				return;

			this.Keyframes.Clear();
		}

		//----
		public IKeyframe Split(float _key)
		{
			if (this.Keyframes == null)
				return null;

			Keyframe<T> k = this.GetThisOrNull(_key);
			if (k == null) return null;
			// A fixed frame of length 1 cannot be divided, nor one cut at its start, so nothing is
			// split.
			if ((k.Length == 1 || k.Key == _key) && !k.Stretch) return null;

			// The new frame starts at _key with the rest of the span and cloned channels, and the
			// old one is cut to end at _key. Example: a frame at 2 of length 5 split at 4 keeps
			// length 2, and the new frame sits at 4 with length 3.
			Keyframe<T> kk = new Keyframe<T>(_key, k.Length - (_key - k.Key), k.Stretch, k.Channels.Clone());

			k.Length = _key - k.Key;
			// kk is a template: Add(IKeyframe) builds the stored frame from it, copies its id, and
			// may ripple later frames.
			return this.Add(kk);
		}

		//----
		public IKeyframe Trim(float _key, bool _removeAfter, float _sequenceLength)
		{
			if (this.Keyframes == null)
				return null;

			Keyframe<T> k = this.GetThisOrNull(_key);
			if (k == null) return null;
			if (k.Length == 1 && !k.Stretch) return null;

			// totalLength is the frame's current span, used when the part after _key is kept.
			float totalLength = (k.Stretch) ? this.GetLengthOfStretched(k.Key, _sequenceLength) : k.Length;
			// The frame always ends up fixed, its stretched span turned into a Length.
			k.Stretch = false;

			// _removeAfter keeps the part before _key; otherwise the part from _key to the old end
			// is kept and the frame moves to _key; Length stays at least 1. Example: a frame at 2
			// of length 6 trimmed at 5 gets length 3, staying at 2 or moving to 5.
			if (_removeAfter)
			{
				k.Length = Math.Max(1, (_key - k.Key));
			}
			else
			{
				k.Length = Math.Max(1, totalLength - (_key - k.Key));
				k.Key = _key;
			}
			return k;
		}

		//----
		public float GetLastKey()
		{
			if (this.Keyframes == null || this.Keyframes.Count == 0)
				return 0;
			Keyframe<T> lastKey = this.Keyframes[this.Keyframes.Count - 1];
			// A stretched last frame has no fixed end, so its start is used; a fixed one gives Key
			// + Length, e.g. 8 + 2 gives 10.
			return (lastKey.Stretch) ? lastKey.Key : lastKey.Key + lastKey.Length;
		}

		//----
		IKeyframe IKeyframeStore.GetThisOrPrevious(float _key)
		{
			return this.GetThisOrPrevious(_key);
		}

		//----
		IKeyframe IKeyframeStore.GetThisOrNull(float _key)
		{
			return this.GetThisOrNull(_key);
		}

		//----
		IKeyframe IKeyframeStore.GetThisOrNext(float _key)
		{
			return this.GetThisOrNext(_key);
		}

		//----
		public IKeyframeStore Copy()
		{
			// Deep copy through Clone; a null list gives an empty store rather than null.
			if (this.Keyframes == null)
				return new KeyframeStore<T>();

			KeyframeStore<T> ret = new KeyframeStore<T>();
			ret.Keyframes = new ResourceList<Keyframe<T>>(this.Keyframes.Count);
			foreach (Keyframe<T> k in Keyframes)
			{
				Keyframe<T> clone = k.Clone();
				ret.Keyframes.Add(clone);
			}
			return ret;
		}

		//----
		public IKeyframeStore CloneForUndoable(GMBaseTrack _owner)
		{
			// Unlike Copy, frames are shallow-cloned, a null list gives null, and _owner is not
			// used.
			if (this.Keyframes == null)
				return null;

			KeyframeStore<T> ret = new KeyframeStore<T>();
			ret.Keyframes = new ResourceList<Keyframe<T>>(this.Keyframes.Count);
			foreach (Keyframe<T> k in Keyframes)
			{
				Keyframe<T> clone = k.ShallowClone();
				ret.Keyframes.Add(clone);
			}
			return ret;
		}

		public string Serialise()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public object Deserialise(string _object)
		{
			object inst = Newtonsoft.Json.JsonConvert.DeserializeObject<KeyframeStore<T>>(_object, JSONSerialiseInfo.DefaultSettings);
			return inst;
		}

		//----
		public bool Populate(string _object)
		{
			try
			{
				// Fills this instance in place; on an exception its message is shown and false
				// returned.
				Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
				return true;
			}
			catch (Exception e)
			{
				MessageIO.ShowError(e.Message);
				return false;
			}
		}

		//----
		public string Upgrade(string _object)
		{
			JObject v = JObject.Parse(_object);

			// Data with no loaded version that stores frames under "list" has that property
			// renamed to "Keyframes".
			if ((SerialiseVersion)null == this.loadedVersion && v.ContainsKey("list"))
			{
				v["Keyframes"] = v["list"];
				v.Property("list").Remove();
			}

			return Newtonsoft.Json.JsonConvert.SerializeObject(v, JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public bool Verify(string _object)
		{
			string compare = Serialise();

			// Exact text match with a fresh Serialise, so any formatting or ordering difference
			// counts as a mismatch.
			return _object == compare;
		}

		#region Changeable Code

		//----
		[Inspector.InspectableIgnore]
		[UndoDisable]
		[System.Runtime.Serialization.IgnoreDataMember]
		public IChangeable Owner { get; set; }

		//----
		bool IChangeable.EventsSuppressed { get; set; }

		//----
		void IChangeable.PreUndo()
		{
			// Undo and redo hooks pass to Owner; without an owner they do nothing.
			this.Owner?.PreUndo();
		}

		//----
		object IChangeable.Undo()
		{
			return this; // We ARE the data ;)
		}

		//----
		void IChangeable.PostUndo()
		{
			this.Owner?.PostUndo();
		}

		//----
		void IChangeable.PreRedo()
		{
			this.Owner?.PreRedo();
		}

		//----
		object IChangeable.Redo()
		{
			return this; // We ARE the data ;)
		}

		//----
		void IChangeable.PostRedo()
		{
			this.Owner?.PostRedo();
		}

		//----
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
		{
			if (_cmd == null)
				return;

			this.Owner?.StoreUndoCommand(_cmd);
		}

		//----
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			// Local watchers hear first, then the change goes to Owner; _object defaults to this
			// store and _property to the caller's member name.
			if (_object == null)
				_object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}

		//----
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
		{
			Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		//----
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
		{
			Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		#endregion
	}
}
