/*
 * Reads and sets audio state for an integer handle by sending named yyal_audio commands through
 * Command.execute with the arguments packed into an object array; the getters cast the result to
 * float, and SetGain passes a ramp time in milliseconds, 0 by default, and discards any result.
 */
using Core;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Sound
{
    public static class SoundAsset
    {
        public static float GetDuration(int handle)
        {
            return (float)Command.execute("yyal_audio_get_duration", new object[]{handle});
        }

        public static float GetGain(int handle)
        {
            return (float)Command.execute("yyal_audio_get_gain", new object[]{handle});           
        }

        public static void SetGain(int handle, float gain, int rampTimeMs = 0)
        {
            Command.execute("yyal_audio_set_gain", new object[]{handle, gain, rampTimeMs});
        }
    }
}
