using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Keyframe stores and value lookup of the real and colour parameter tracks: the value at a
	/// key is held from the key at or before it (interpolation None) or blended linearly with the
	/// next key (Linear); before the first key and after the last the end value is held.
	/// </summary>
	internal static class ParameterTrackInterpolation
	{
		// UniqueTagTypeId of DisableTag.
		private const int DISABLE_TAG_ID = 2;

		/// <summary>
		/// The keys holding _channel, in key order, and the two that bracket _key (the same one
		/// twice at the ends); false when there is none.
		/// </summary>
		public static bool Bracket<T>(GMBaseTrack_Model _track, KeyframeStore<T> _store, int _channel, float _key, bool _onlyIfEnabled, out T _a, out T _b, out float _t) where T : IKeyframeData
		{
			_a = default(T); _b = default(T); _t = 0.0f;
			if (_onlyIfEnabled && _track.hasTag(DISABLE_TAG_ID)) { return false; }
			List<Keyframe<T>> keys = _store?.Keyframes?.FindAll(_k => _k.Channels != null && _k.Channels.ContainsKey(_channel));
			if (keys == null || keys.Count == 0) { return false; }
			int mid = 0;
			while (mid + 1 < keys.Count && keys[mid + 1].Key <= _key) { ++mid; }
			_a = keys[mid].Channels[_channel];
			_b = _a;
			if (_track.interpolation == eInterpolationMode.Linear && mid + 1 < keys.Count && keys[mid].Key <= _key)
			{
				_b = keys[mid + 1].Channels[_channel];
				float span = keys[mid + 1].Key - keys[mid].Key;
				_t = span > 0.0f ? (_key - keys[mid].Key) / span : 0.0f;
			}
			return true;
		}
	}

	public partial class GMRealTrack_Model
	{
		public override bool supportsKeyframe(Type _keyframeType) { return _keyframeType == typeof(RealKeyframe); }
		public override IKeyframeStore getKeyframeStore() { return keyframes; }
		public override IKeyframeStore createEmptyKeyframeStore() { return new KeyframeStore<RealKeyframe>(); }
		public override void setKeyframeStore(IKeyframeStore _store) { keyframes = (KeyframeStore<RealKeyframe>)_store; }

		/// <summary>
		/// Values are read from the keys each time, so there is nothing cached to drop; kept for
		/// the callers that change curves under a track.
		/// </summary>
		public void clearCache()
		{
		}

		public float interpolateKeys(int _channel, float _key, float _length, float _default, bool _onlyIfEnabled)
		{
			RealKeyframe a, b;
			float t;
			if (!ParameterTrackInterpolation.Bracket(this, keyframes, _channel, _key, _onlyIfEnabled, out a, out b, out t)) { return _default; }
			return a.RealValue + (b.RealValue - a.RealValue) * t;
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			return interpolateKeys(_channel, _key, _length, _default is float ? (float)_default : 0.0f, true);
		}
	}

	public partial class GMColorTrack_Model
	{
		public override bool supportsKeyframe(Type _keyframeType) { return _keyframeType == typeof(ColorKeyframe); }
		public override IKeyframeStore getKeyframeStore() { return keyframes; }
		public override IKeyframeStore createEmptyKeyframeStore() { return new KeyframeStore<ColorKeyframe>(); }
		public override void setKeyframeStore(IKeyframeStore _store) { keyframes = (KeyframeStore<ColorKeyframe>)_store; }

		public Colour interpolateKeys(int _channel, float _key, float _length, Colour _default, bool _onlyIfEnabled)
		{
			ColorKeyframe a, b;
			float t;
			if (!ParameterTrackInterpolation.Bracket(this, keyframes, _channel, _key, _onlyIfEnabled, out a, out b, out t)) { return _default; }
			return Colour.Lerp(a.Color, b.Color, t);
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			return interpolateKeys(_channel, _key, _length, _default is Colour ? (Colour)_default : default(Colour), true);
		}
	}
}

namespace SolbeTec.MVCFormat
{
	public partial class GMSpriteFramesTrack_Model
	{
		/// <summary>
		/// The keyframe showing the sprite frame with id _id, or null.
		/// </summary>
		public Keyframe<SpriteFrameKeyframe> findFrameById(Guid _id)
		{
			return keyframes?.Keyframes?.Find(_k => _k.GetValue(0)?.FrameId == _id);
		}
	}
}
