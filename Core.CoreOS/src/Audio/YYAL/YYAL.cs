using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Core.CoreOS.Audio.YYAL
{
    /// <summary>
    /// Yet Yet Another Audio Library (YYAL) is a low-level c++ library originally taken from UndertaleModTool and modified to work with C# and .NET
    /// As of right now it can only be used internally as a 'sound manager'. Eventually I would like for it to be used as core of the MM5 audio system
    /// There are re still bugs you may run into when manipulating positional audio related functions. Under heavy CPU load sounds will SNAP somewhere in its panning and its really glitchy 
    /// There are still some funtions that don't work at all such as PullEndOfPlaybackEvent. Audio from engine OS/Origin layer will continue on before this is implemented however
    /// </summary>
    public partial class YYAL
    {
        /// <summary>
        /// Im fairly certain we're not going to need anything beyond the memory audio asset type
        /// <types not supported yet: file, streamed, groups, group members, broken variants, sequences.>
        /// </summary>
        internal static readonly int AssetTypeUncompMem = 101;

        private enum PositionType
        {
            NonPositional,      // sound is everywhere - it has no location
            PositionalSpecified,// sound is somewhere in the world - the location is specified in the settings
            PositionalEmitter   // sound is at the location of an external 'emitter' which will move the sound around - the instance references an external 'emitter'
        }

        /// <summary>
        /// Field order and MarshalAs types follow the native struct layout. Reordering, adding or
        /// retyping a field breaks the interop.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class Asset
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string name;
            [MarshalAs(UnmanagedType.LPStr)]
            public string path;
            [MarshalAs(UnmanagedType.I4)]
            public int type;
            [MarshalAs(UnmanagedType.R4)]
            public float gain;
            [MarshalAs(UnmanagedType.I4)]
            public int groupHandle;
            [MarshalAs(UnmanagedType.I4)]
            public int groupIndex;

            public Asset(string filepath)
            {
                name = filepath;
                path = filepath;
                type = AssetTypeUncompMem;
                // Since this is memory, there won't be a streaming thread
                // We store the file data in the group!
                // With YYAL, groups are a resizeable array of more complex objects. I've decided to treat "groups" as adhoc storage for individual audio files as opposed to the actual group function(s)

                gain = 1;
                // Each Asset gets its own group, and its audio data sits at index 0 of that group.
                groupHandle = GroupCreate(filepath); // think of each group this (im changing) as a simple storage bay. THATS IT
                groupIndex = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public class Vec3
        {
            [MarshalAs(UnmanagedType.R4)]
            public float x;
            [MarshalAs(UnmanagedType.R4)]
            public float y;
            [MarshalAs(UnmanagedType.R4)]
            public float z;
        }

        /// <summary>
        /// Positional calculations for audio
        /// Audio panning is horrendously glitchy right now - not sure whats causing it yet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class Position
        {
            private Vec3 vec = new();
            [MarshalAs(UnmanagedType.R4)]
            private float falloffRef;
            [MarshalAs(UnmanagedType.R4)]
            private float falloffMax;
            [MarshalAs(UnmanagedType.R4)]
            private float falloffFac = 1;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class EndOfPlaybackData
        {
            [MarshalAs(UnmanagedType.I4)]
            public int instanceHandle = -1;
            [MarshalAs(UnmanagedType.I4)]
            public int assetHandle = -1;
            [MarshalAs(UnmanagedType.U1)]
            public bool wasStopped;
        }

        /// <summary>
        /// This is marshalled field by field in this order, including the private position block,
        /// which goes out with its default values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class PlaybackProperties
        {
            [MarshalAs(UnmanagedType.I4)]
            public PositionType type;
            [MarshalAs(UnmanagedType.I4)]
            public int assetHandle = -1;

            [MarshalAs(UnmanagedType.R8)]
            public double priority;
            [MarshalAs(UnmanagedType.U1)]
            public bool loop;

            [MarshalAs(UnmanagedType.R8)]
            public double gain = 1;
            [MarshalAs(UnmanagedType.R8)]
            public double offset = -1;
            [MarshalAs(UnmanagedType.R8)]
            public double pitch = 1;
            [MarshalAs(UnmanagedType.I4)]
            public int listenerMask = 1;

            private Position position = new();
            [MarshalAs(UnmanagedType.I4)]
            public int emitterHandle = -1;

            public PlaybackProperties(int handle, InstanceProperties instanceProps, int emitHandle)
            {
                assetHandle = handle;

                loop = instanceProps.m_loop;

                gain = instanceProps.m_gain;
                offset = instanceProps.m_offset;
                pitch = instanceProps.m_pitch;
                listenerMask = instanceProps.m_listenerMask;

                emitterHandle = emitHandle;
                // The type stays NonPositional unless an emitter handle is given. -1 means no
                // emitter.
                if (emitHandle != -1)
                    type = PositionType.PositionalEmitter;
            }
        }

        #region Cpp Imports

        [DllImport("yyal.dll", EntryPoint = "YYAL_Init")]
        private static extern void __Init();

        [DllImport("yyal.dll", EntryPoint = "YYAL_Quit")]
        private static extern void __Quit();

        [DllImport("yyal.dll", EntryPoint = "YYAL_Tick")]
        private static extern void __Tick();

        // Refactored this a bit so that we don't have  to pass out around these ugly objects everywhere
        // We use these in a a stack based manner
        // When a group is completed processing we pop it, if its a load further process it
        [DllImport("yyal.dll", EntryPoint = "YYAL_GroupPopLoadQueue")]
        private static extern int __GroupPopLoadQueue();

        [DllImport("yyal.dll", EntryPoint = "YYAL_GroupPopUnloadQueue")]
        private static extern IntPtr __GroupPopUnloadQueue();

        [DllImport("yyal.dll", EntryPoint = "YYAL_PopEndOfPlaybackEvent", CallingConvention = CallingConvention.Cdecl)]
        private static extern int __PopEndOfPlaybackEvent(IntPtr data);

        // For non-streamed audio that fits almost entirely in RAM
        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioCreate")]
        private static extern int __AudioCreate(Asset assetData);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioFree")]
        private static extern void __AudioFree(int handle);


        [DllImport("yyal.dll", EntryPoint = "YYAL_GroupCreate")]
        private static extern int __GroupCreate([MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport("yyal.dll", EntryPoint = "YYAL_GroupDestroy")]
        private static extern int __GroupFree(int groupHandle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_GroupLoad")]
        private static extern bool __GroupLoad(int groupHandle, IntPtr data, ulong size);

        [DllImport("yyal.dll", EntryPoint = "YYAL_GroupUnload")]
        private static extern bool __GroupUnload(int groupHandle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_WADLoadAssetAudioData")]
        private static extern void __LoadAssetAudioData(int groupHandle, int groupIndex, IntPtr assetAudioData);

        // original preceding argument: int emitterIndex, but i'm only planning on using the simple kind
        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioPlay")]
        private static extern int __AudioPlay(IntPtr playbackProps);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioIsPlaying")]
        private static extern bool __AudioIsPlaying(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioPause")]
        private static extern void __AudioPause(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioStop")]
        public static extern void __AudioStop(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioResume")]
        public static extern void __AudioResume(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioSetGain")]
        private static extern void __AudioSetGain(int handle, float gain, int rampTimeMs);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioGetGain")]
        private static extern float __AudioGetGain(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_LoopGetState")]
        private static extern bool __LoopGetState(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_LoopSetState")]
        private static extern void __LoopSetState(int handle, bool state);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioGetPlaybackPosition")]
        private static extern float __AudioGetPlaybackPosition(int handle);

        [DllImport("yyal.dll", EntryPoint = "YYAL_AudioSetPlaybackPosition")]
        private static extern void __AudioSetPlaybackPosition(int handle, float timeSecs);
        #endregion

        #region core functionality

        private static List<int> finishedInstances = new();

        public static void Init()
        {
            __Init();
        }

        public static void Quit()
        {
            __Quit();
        }

        /// <summary>
        /// The native tick runs first, then the group load and unload queues, then the
        /// end-of-playback events.
        /// </summary>
        public static void Tick()
        {
            // Can't go wrong by freeing memory first and then allocating after
            __Tick();
            TickGroups();
            TickPlaybackEvents();
        }

        /// <summary>
        /// Hands the groups the native side has finished loading or unloading to the asset
        /// manager, until both queues are empty.
        /// </summary>
        private static void TickGroups()
        {
            for (int groupHandle = __GroupPopLoadQueue(); groupHandle >= 0; groupHandle = __GroupPopLoadQueue())
                AssetManager.GroupDidLoad(groupHandle);
            for (IntPtr freeMe = __GroupPopUnloadQueue(); freeMe != IntPtr.Zero; freeMe = __GroupPopUnloadQueue())
                AssetManager.GroupDidUnload(freeMe);
        }

        private static void TickPlaybackEvents()
        {
            // One unmanaged buffer is reused for every event. A nonzero return means the queue is
            // empty, and the buffer is freed only then.
            EndOfPlaybackData data = new();
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, pointer, false);

            while (true)
            {
                if (__PopEndOfPlaybackEvent(pointer) != 0)
                {
                    Marshal.FreeHGlobal(pointer);
                    break;
                }

                // The event copied out of native memory overwrites the same managed object on each
                // pass.
                Marshal.PtrToStructure(pointer, data);

                // Add to IOrigin keepalive list
                finishedInstances.Add(data.instanceHandle);

                // Free asset if not follow memory loop
                AssetManager.PlaybackEnded(data.assetHandle);
            }
        }

        #endregion

        internal static int AudioCreate(Asset assetData)
        {
            return __AudioCreate(assetData);
        }

        internal static void AudioFree(int handle)
        {
            __AudioFree(handle);
        }

        #region asset management

        /// <summary>
        /// Loads an audio file from the specified filepath as an Asset
        /// Assets contain data marshaled to their native counterparts and ultimately serve as a container for our audio data. 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="stream"></param>
        /// <returns>A AssetProperties object with a valid handle on success, default props otherwise</returns>
        public static async Task<AssetProperties> RegisterAsset(string path, IAudioStream stream)
        {
            return await AssetManager.CreateAsset(path, stream);
        }

        public static bool DeregisterAsset(AssetProperties? assetProps)
        {
            return AssetManager.FreeAsset(assetProps);
        }

        public static async Task<AssetProperties> AudioReplace(
            AssetProperties assetProps,
            string newPath, IAudioStream stream)
        {
            // An invalid asset skips the refresh and free steps and is simply created from
            // newPath.
            if (assetProps.IsValid)
            {
                // For the same path, a refresh is tried first, and the existing props are returned
                // if it works. If it fails, the asset is freed and created again.
                if (assetProps.path == newPath)
                {
                    // attempt refresh asset
                    if (await AssetManager.RefreshAsset(newPath))
                        return assetProps;
                }

                AssetManager.FreeAsset(assetProps);
            }

            return await AssetManager.CreateAsset(newPath, stream);
        }

        #endregion

        #region groups

        internal static int GroupCreate(string name)
        {
            return __GroupCreate(name);
        }

        internal static int GroupFree(int groupHandle)
        {
            return __GroupFree(groupHandle);
        }

        internal static bool GroupLoad(int groupHandle, IntPtr data, ulong size)
        {
            return __GroupLoad(groupHandle, data, size);
        }

        internal static bool GroupUnload(int groupHandle)
        {
            return __GroupUnload(groupHandle);
        }

        internal static void LinkAssetAudioData(int groupHandle, int groupIndex, IntPtr assetAudioData)
        {
            __LoadAssetAudioData(groupHandle, groupIndex, assetAudioData);
        }


        #endregion

        public static void RequestAudioImage(string pathToSound, AudioImageCallback _result)
        {
            if (!string.IsNullOrEmpty(pathToSound))
            {
                AssetManager.RequestAudioImage(pathToSound, _result);
            }
        }


        /// <summary>
        /// Sound instances are initialized in this funtion. All instances must have a valid AssetProperty with a valid handle with a valid linked audio stream
        /// </summary>
        /// <param name="assetProps"></param>
        /// <param name="instanceProps"></param>
        /// <param name="emitterHandle"></param>
        /// <returns></returns>
        public static async Task<int> AudioPlay(AssetProperties assetProps, InstanceProperties instanceProps, int emitterHandle)
        {
            // -1 means preparation failed, and no native instance was made.
            if (!await AssetManager.PrepareToPlay(assetProps))
                return -1;

            // The instance settings are copied in at start. Later changes to InstanceProperties
            // reach the native side only through its setters.
            PlaybackProperties props = new(assetProps.handle, instanceProps, emitterHandle);

            // The props are copied into unmanaged memory just for the call, and that memory is
            // freed right after.
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(props));
            Marshal.StructureToPtr(props, pointer, false);
            int handle = __AudioPlay(pointer);
            Marshal.FreeHGlobal(pointer);

            return handle;
        }

        internal static bool AudioIsPlaying(int handle)
        {
            return __AudioIsPlaying(handle);
        }

        public static void AudioPause(InstanceProperties props)
        {
            // A handle of -1 means the instance was never started, so pause, stop and resume do
            // nothing on it.
            if (props.handle == -1)
                return;

            __AudioPause(props.handle);
        }

        public static void AudioStop(InstanceProperties props)
        {
            if (props.handle == -1)
                return;

            __AudioStop(props.handle);
        }

        public static void AudioResume(InstanceProperties props)
        {
            if (props.handle == -1)
                return;

            __AudioResume(props.handle);
        }

        /// <summary>
        /// Returns true once if an instance stopped 
        /// </summary>
        /// <param name="props"></param>
        /// <returns></returns>
        public static bool InstanceDidStop(InstanceProperties props)
        {
            // Remove returns true only for the first call per finished handle, because the handle
            // leaves the list at that point.
            return finishedInstances.Remove(props.handle);
        }

        /// <summary>The gain of a sound (its asset handle) or of one playing instance.</summary>
        public static void AudioSetGain(int handle, float gain, int rampTimeMs)
        {
            if (handle == -1)
                return;

            __AudioSetGain(handle, gain, rampTimeMs);
        }

        public static float AudioGetGain(int handle)
        {
            return __AudioGetGain(handle);
        }

        private static bool AudioLoopGetState(int handle)
        {
            if (handle == -1)
                return false;

            return __LoopGetState(handle);
        }
        private static void AudioLoopSetState(int handle, bool state)
        {
            __LoopSetState(handle, state);
        }

        private static float AudioGetPlaybackPosition(int handle)
        {
            return __AudioGetPlaybackPosition(handle);
        }
        private static void AudioSetPlaybackPosition(int handle, float timeSecs)
        {
            __AudioSetPlaybackPosition(handle, timeSecs);
        }

        public class InstanceProperties
        {
            public int handle = -1;
            internal double m_gain = 1;
            internal double m_offset = -1;
            internal double m_pitch = 1;
            internal bool m_loop;
            internal int m_listenerMask = 1;

            /// <summary>
            /// Loop, Gain and PlaybackPosition always store their value. They also pass it to
            /// native code, but only once the instance has a handle, so values set before play go
            /// in at start.
            /// </summary>
            public bool Loop
            {
                get
                {
                    return m_loop;
                }
                set
                {
                    m_loop = value;
                    if (handle != -1)
                        AudioLoopSetState(handle, value);
                }
            }

            public float Gain
            {
                get
                {
                    return (float)m_gain;
                }
                set
                {
                    m_gain = value;
                    if (handle != -1)
                        AudioSetGain(handle, value, 0);
                }
            }

            public float PlaybackPosition
            {
                get
                {
                    // The getter asks the native side even when handle is -1.
                    return AudioGetPlaybackPosition(handle);
                }
                set
                {
                    // m_offset keeps the seek position so it can be used as the start offset at
                    // play. The default -1 is sent unchanged when no position is set.
                    m_offset = value;
                    if (handle != -1)
                        AudioSetPlaybackPosition(handle, value);
                }
            }

        }

        public class AssetProperties
        {
            public int handle = -1;
            public string? path;
            public float Duration { get
                {
                    if (!string.IsNullOrEmpty(path))
                        return AssetManager.GetDuration(path);
                    return 0;
                } }

            /// <summary>
            /// A handle needs a non-empty path as well to count as valid. Duration is 0 when there
            /// is no path.
            /// </summary>
            public bool IsValid => handle != -1 && !string.IsNullOrEmpty(path);
        }
    }
}
