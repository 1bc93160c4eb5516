/*
 * Moves a sequence's playhead and folds it back into range according to the playback mode. Normal
 * stops at the end, Loop wraps to the start, and PingPong plays forward then backward. GetHead
 * maps a raw head time into the sequence. Tick advances the head by elapsed time, writes it to the
 * sequence and raises OnStop or OnRewind. Both keep the head 0.0001 short of the end so it never
 * equals the length.
 */
using System;
using SolbeTec.MVCFormat;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC.Sequences
{
    public static class SequencePlayback
    {
        public static WeakEvent<SequencePlaybackDelegate> OnRewind { get; set; }
        public static WeakEvent<SequencePlaybackDelegate> OnStop { get; set; }

        public static float GetHead( GMSequence_Controller _sequence, float animationHead )
        {
            float length = _sequence.length - 0.0001f;
            float wheretodraw = _sequence.length;

            switch (_sequence.playback)
            {
                case eSequencePlayback.PingPong:
                    // Wraps the head into one forward-and-back cycle of twice the length, then
                    // mirrors the back half. With length 10, a head of 25 wraps to 5, and a head
                    // of 15 mirrors to about 5.
                    for (float splat = 0f + wheretodraw * 2; animationHead >= splat; animationHead = 0 + animationHead % splat) ;
                    return animationHead >= length ? length + (length - animationHead) : animationHead;

                case eSequencePlayback.Normal: 
                    if (animationHead > length)
                        animationHead = length;
                break;
                
                case eSequencePlayback.Loop: 
                if (animationHead > length)
                animationHead %= length;
                break;
            }

            return animationHead;
        }
        /// <summary>
        /// animationHead is the unfolded position the caller keeps between ticks; -1 means start
        /// from the sequence's current headPosition. A visibleRange limits play to its x to y span.
        /// </summary>
        public static void Tick( GMSequence_Controller _sequence, TimeSpan _deltatime, ref float animationHead)
        {
            float length = (_sequence.visibleRange != null ? _sequence.visibleRange.y : _sequence.length) - 0.0001f;
            float beginning = _sequence.visibleRange != null ? _sequence.visibleRange.x : 0;

            float puncuationmarks = length - beginning;
            // A zero-width range would leave nothing to advance or wrap over.
            if (puncuationmarks == 0)
            {
                return;
            }

            // Milliseconds times speed, scaled to seconds.
            float shift = (float)(_deltatime.TotalMilliseconds * _sequence.actualSpeed * 0.001f);

            float oldhead = _sequence.headPosition;
            if (animationHead == -1f)
            {
                animationHead = oldhead;
            }

            if (_sequence.playback == eSequencePlayback.PingPong)
            {
                float splat = beginning + puncuationmarks * 2;
                animationHead += shift;
                while (animationHead >= splat)
                {
                    animationHead = beginning + animationHead % splat;
                }
                float wheretodraw = (animationHead >= length) ? length + (length - animationHead) : animationHead;

				_sequence.headPosition = wheretodraw;
            }
            else
            {
                // Normal playback clamps at the end and raises OnStop instead of wrapping.
                if (animationHead + shift >= length && _sequence.playback == eSequencePlayback.Normal)
                {
	                animationHead = length;
                    OnStop?.Throw( _sequence );
                }
                else
                {
                    animationHead += shift;
	                if (animationHead >= length)
	                {
		                if (_sequence.playback == eSequencePlayback.Loop)
		                {
                            animationHead = beginning + animationHead % length;
                        }
	                }
                }
                _sequence.headPosition = animationHead;
            }

            float currentHead = _sequence.headPosition;
            // Raises OnRewind when the head has jumped back to the start. In a Loop over 0 to 10
            // with head 9.9 and shift 0.3, the head wraps to about 0.2. Since 0.2 - 0.3 is below
            // the start, the event fires.
            if (oldhead > beginning && currentHead - shift <= (beginning - 0.0001f) ||
                currentHead < length && oldhead + shift >= (length + 0.0001f))
            {
                OnRewind?.Throw( _sequence );
            }
        }
    }
}
