/*
 * Holds the settings for one playback request: a path or GMSound to play, plus priority, looping,
 * gain, offset, pitch and an emitter handle.
 */
using SolbeTec.Resources;

namespace SolbeTec.Sound
{
    public struct PlaybackConfiguration
    {
        public string path;
        public double priority;
        public bool loop;
        public float gain;
        public float offset;
        public float pitch;
        public int emitterHandle;
        /// <summary>The sound resource to play (its file), in place of path.</summary>
        public GMSound sound;

        /// <summary>
        /// Only new PlaybackConfiguration() runs this; default(PlaybackConfiguration) and array
        /// elements leave gain, pitch and emitterHandle at 0.
        /// </summary>
        public PlaybackConfiguration()
        {
            path = null;
            priority = 0.0;
            loop = false;
            gain = 1.0f;
            offset = 0.0f;
            pitch = 1.0f;
            emitterHandle = -1;
            sound = null;
        }
    }
}
