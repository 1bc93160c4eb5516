using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Utils;

public delegate void SequencePlaybackDelegate(GMSequence _sequence);

/// <summary>
/// Playback of a sequence resource: maps a raw head onto the sequence for its playback mode
/// (the resource-model counterpart of SolbeTec.MVC.Sequences.SequencePlayback).
/// </summary>
public static class SequencePlayback
{
	/// <summary>
	/// Maps a raw head onto the sequence for the playback mode, _override when it is not None,
	/// else the sequence's own. The small epsilon keeps the head strictly before the end frame.
	/// </summary>
	public static float GetHead(GMSequence _sequence, float _animationHead, eSequencePlayback _override = eSequencePlayback.None)
	{
		float length = _sequence.length - 0.0001f;
		float wheretodraw = _sequence.length;

		switch (_override != eSequencePlayback.None ? _override : _sequence.playback)
		{
			case eSequencePlayback.PingPong:
				// Folds the head into one forward-and-back cycle of twice the length, then
				// mirrors the second half.
				if (wheretodraw > 0f) _animationHead %= wheretodraw * 2;
				return _animationHead >= length ? length + (length - _animationHead) : _animationHead;

			case eSequencePlayback.Normal:
				if (_animationHead > length)
					_animationHead = length;
				break;

			case eSequencePlayback.Loop:
				if (_animationHead > length && length > 0f)
					_animationHead %= length;
				break;
		}

		return _animationHead;
	}
}
