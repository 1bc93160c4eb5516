/*
 * Shared timeline constants, plus a helper that rounds a key position to a whole key when it lies
 * close enough to one.
 */
using System;

namespace SolbeTec.Resources
{
    public static class SequenceConsts
    {
        public const float SEQUENCE_LENGTH_MAX = 5400f;
        public const float KEY_MIN_LENGTH = 1f;
        public const float KEY_LENGTH_EPSILON = -1/10000f;
        public const float KEY_LENGTH_MIN_DRAG = 0.1f;
        public const float KEY_SNAP_THRESHOLD = 0.5f;
        // store the offset in units of track keys, so when zoom changes it scales appropriately
        public const float TRACK_OFFSET_IN_KEYS = 1f;
        public const float TRACK_HEIGHT_DEFAULT = 21f;
        public static readonly float[] TIMELINE_INCREMENTS_FRAMES = new float[] { 1f, 2.5f, 5f };
        public static readonly float[] TIMELINE_INCREMENTS_TIME = new float[] { 1f, 2f, 5f, 15f, 30f };
        public static readonly float[] TIMELINE_INCREMENTS_SUBDIVS = new float[] { 2f, 3f, 4f, 5f, 6f };
    }

    public static class SequenceUtils
    {
        /// <summary>
        /// Rounds away from zero when the fractional part exceeds 1 minus the threshold, and toward
        /// zero when it is nonzero and below the threshold. With 0.5, 2.7 gives 3, -2.7 gives -3
        /// and 2.3 gives 2. Whole numbers and a fraction of exactly 0.5 come back unchanged with
        /// _snapped false.
        /// </summary>
        public static float SnapToKey(float _key, float _threshold, ref bool _snapped)
        {
            int keySign = Math.Sign(_key);
            float absFractionalPart = (_key * keySign) - (int)(_key * keySign);
            if (absFractionalPart > (1f - _threshold))
            {
                _snapped = true;
                return ((int)_key) + (1f * keySign);
            }
            if (absFractionalPart != 0 && absFractionalPart < _threshold)
            {
                _snapped = true;
                return ((int)_key) + (0f * keySign);
            }
            _snapped = false;
            return _key;
        }

        /// <summary>
        /// Uses KEY_SNAP_THRESHOLD and discards whether a snap happened.
        /// </summary>
        public static float SnapToKey(float _key)
        {
            bool dummy = false;
            return SnapToKey(_key, SequenceConsts.KEY_SNAP_THRESHOLD, ref dummy);
        }
    }
}
