/*
 * Holds the stored form of an animation: a list of sets that play in parallel, each an ordered
 * list of steps giving property, target, blend and duration in milliseconds.
 */
using System.Collections.Generic;

namespace SolbeTec.GUI.Animation
{
    public class AnimationSequenceStorage
    {
        public List<List<KeyFrameStorage>> Frames;

        public AnimationSequenceStorage(List<List<KeyFrameStorage>> _frames)
        {
            this.Frames = _frames;
        }
    }

    public class KeyFrameStorage
    {
        public eTransition Transition;
        public string Property;
        public string DestinationProperty; //Used for most recent state
        public object Destination;
        public int Time;
        public bool Relative;

        public KeyFrameStorage()
        {

        }
    }
}
