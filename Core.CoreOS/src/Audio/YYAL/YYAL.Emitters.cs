using System.Runtime.InteropServices;

namespace Core.CoreOS.Audio.YYAL
{
    /// <summary>
    /// Emitters and buses: an instance played with an emitter's handle (PositionType.PositionalEmitter)
    /// takes its place, gain, pitch and falloff from the emitter; an emitter linked to a bus sends its
    /// sound through that bus (and so through the bus's effects).
    /// </summary>
    public partial class YYAL
    {
        #region Cpp Imports

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterCreate")]
        private static extern int __EmitterCreate();

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterFree")]
        private static extern void __EmitterFree(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterSetGain")]
        private static extern void __EmitterSetGain(int handle, float gain);

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterSetPitch")]
        private static extern void __EmitterSetPitch(int handle, float pitch);

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterSetPosition")]
        private static extern void __EmitterSetPosition(int handle, float x, float y, float z);

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterSetFalloff")]
        private static extern void __EmitterSetFalloff(int handle, float falloffRef, float falloffMax, float falloffFac);

        [DllImport("yyal.dll", EntryPoint = "YYAL_EmitterSetBus")]
        private static extern void __EmitterSetBus(int handle, int busHandle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_BusCreate")]
        private static extern int __BusCreate();

        [DllImport("yyal.dll", EntryPoint = "YYAL_BusFree")]
        private static extern void __BusFree(int handle);

        #endregion

        /// <summary>A new emitter's handle, -1 when the engine could not make one.</summary>
        public static int EmitterCreate() => __EmitterCreate();

        public static void EmitterFree(int handle)
        {
            if (handle != -1)
                __EmitterFree(handle);
        }

        public static void EmitterSetGain(int handle, float gain)
        {
            if (handle != -1)
                __EmitterSetGain(handle, gain);
        }

        public static void EmitterSetPitch(int handle, float pitch)
        {
            if (handle != -1)
                __EmitterSetPitch(handle, pitch);
        }

        public static void EmitterSetPosition(int handle, float x, float y, float z)
        {
            if (handle != -1)
                __EmitterSetPosition(handle, x, y, z);
        }

        public static void EmitterSetFalloff(int handle, float falloffRef, float falloffMax, float falloffFac)
        {
            if (handle != -1)
                __EmitterSetFalloff(handle, falloffRef, falloffMax, falloffFac);
        }

        /// <summary>Sends the emitter through the bus (-1 for the main output).</summary>
        public static void EmitterSetBus(int handle, int busHandle)
        {
            if (handle != -1)
                __EmitterSetBus(handle, busHandle);
        }

        /// <summary>A new bus's handle, -1 when the engine could not make one.</summary>
        public static int BusCreate() => __BusCreate();

        public static void BusFree(int handle)
        {
            if (handle != -1)
                __BusFree(handle);
        }
    }
}
