using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.GUI.Animation
{
    /// <summary>
    /// Runs the named animations of the skin on gadgets. An animation that is not known, or
    /// whose tier is switched off in the preferences, completes at once: its callback is called
    /// straight away, so what waits on it (a window closing) still happens.
    /// </summary>
    public static class AnimationManager
    {
        /// <summary>
        /// The animation options of the preferences.
        /// </summary>
        public class AnimationPreferences
        {
            public static bool TransitionsEnabled { get; set; } = true;
            public static bool AnimationsEnabled { get; set; } = true;
        }

        private static readonly Dictionary<string, AnimationSequenceStorage> ms_animations = new Dictionary<string, AnimationSequenceStorage>();
        private static readonly List<AnimationSequence> ms_running = new List<AnimationSequence>();

        //---------------------------------------------------------------------------
        public static void Initialise()
        {
            ms_running.Clear();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes a named animation known (from the skin).
        /// </summary>
        public static void Register(string _name, AnimationSequenceStorage _storage)
        {
            ms_animations[_name] = _storage;
        }

        //---------------------------------------------------------------------------
        private static bool TierEnabled(eAnimationTier _tier)
        {
            return _tier == eAnimationTier.Animation ? AnimationPreferences.AnimationsEnabled : AnimationPreferences.TransitionsEnabled;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Starts the named animation on _target; _onComplete is called when it ends.
        /// </summary>
        public static AnimationSequence Begin(object _target, string _name, AnimationComplete _onComplete, AnimationTick _onTick = null, eAnimationTier _tier = eAnimationTier.Transition)
        {
            if (_name == null || !ms_animations.TryGetValue(_name, out var storage) || !TierEnabled(_tier))
            {
                _onComplete?.Invoke();
                return null;
            }
            var sequence = new AnimationSequence(_target, storage, _onComplete, _onTick);
            sequence.Tier = _tier;
            ms_running.Add(sequence);
            return sequence;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Stops an animation where it is; its callback is not called.
        /// </summary>
        public static void Abort(AnimationSequence _sequence)
        {
            if (_sequence != null)
                ms_running.Remove(_sequence);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Moves every running animation on; finished ones call their callback and stop.
        /// </summary>
        public static void Tick()
        {
            var now = DateTime.Now;
            foreach (var sequence in ms_running.ToList())
            {
                if (!sequence.Tick(now))
                    continue;
                ms_running.Remove(sequence);
                sequence.pCallback?.Invoke();
            }
        }
    }
}
