using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolbeTec.Sound
{
    /// <summary>
    /// The Core Audio calls the macOS sound device manager makes, and their structures.
    /// </summary>
    internal static class CoreAudioHelper
    {
        const string CoreAudioLibrary = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

        [StructLayout(LayoutKind.Sequential)]
        public struct AudioObjectPropertyAddress
        {
            public uint mSelector;
            public uint mScope;
            public uint mElement;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct AudioBuffer
        {
            public uint mNumberChannels;
            public uint mDataByteSize;
            public IntPtr mData;
        }

        /// <summary>
        /// Packs a four-character code as Core Audio does: the first character in the highest byte.
        /// </summary>
        public static uint fourcc(string _code)
        {
            uint value = 0;
            for (int i = 0; i < 4; i++)
                value = (value << 8) | (i < _code.Length ? (byte)_code[i] : (byte)' ');
            return value;
        }

        /// <summary>
        /// Copies the address to unmanaged memory; the caller frees it with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr smakePropertyAddress(AudioObjectPropertyAddress _address)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<AudioObjectPropertyAddress>());
            Marshal.StructureToPtr(_address, ptr, false);
            return ptr;
        }

        [DllImport(CoreAudioLibrary)]
        public static extern int AudioObjectGetPropertyDataSize(uint _objectID, IntPtr _address, int _qualifierDataSize, IntPtr _qualifierData, out uint _dataSize);

        [DllImport(CoreAudioLibrary)]
        public static extern int AudioObjectGetPropertyData(uint _objectID, IntPtr _address, int _qualifierDataSize, IntPtr _qualifierData, ref uint _dataSize, IntPtr _data);

        [DllImport(CoreAudioLibrary)]
        public static extern int AudioObjectSetPropertyData(uint _objectID, IntPtr _address, int _qualifierDataSize, IntPtr _qualifierData, uint _dataSize, IntPtr _data);
    }

    /// <summary>
    /// The entry for the system's default output device, listed first.
    /// </summary>
    internal class MacOSDefaultAudioDevice : MacOSAudioDevice
    {
        public MacOSDefaultAudioDevice(uint _devid) : base(_devid)
        {
        }
    }

    /// <summary>
    /// The sound device manager where the platform has no device choice: its one device is the
    /// default ("Default"), whatever the audio engine opens.
    /// </summary>
    internal sealed class NoSoundDeviceManager : ISoundDeviceManager
    {
        private readonly IAudioDevice m_default = new AudioDevice(null);
        public void Initialise() { }
        public string PreferredDevice => string.Empty;
        public string DefaultDevice => string.Empty;
        public void Shutdown() { }
        public bool DefaultDeviceAvailable() => true;
        public bool DeviceRefreshRequired() => false;
        public IAudioDevice GetDefaultDevice() => m_default;
        public IList<IAudioDevice> GetAllDevices() => new List<IAudioDevice> { m_default };
    }

    /// <summary>
    /// The Windows sound device manager. Device enumeration goes through the Windows multimedia
    /// device API, which this build does not bind, so it lists no devices.
    /// </summary>
    internal sealed class WindowsSoundDeviceManager : ISoundDeviceManager
    {
        /// <summary>
        /// A Windows property key: format id and property id.
        /// </summary>
        public struct PROPERTYKEY
        {
            public Guid fmtid;
            public int pid;

            public PROPERTYKEY(Guid _fmtid, int _pid)
            {
                fmtid = _fmtid;
                pid = _pid;
            }

            public override string ToString()
            {
                return string.Format("{0} {1}", fmtid.ToString("B"), pid);
            }
        }

        public void Initialise() { }
        public string PreferredDevice => string.Empty;
        public string DefaultDevice => string.Empty;
        public void Shutdown() { }
        public bool DefaultDeviceAvailable() => false;
        public bool DeviceRefreshRequired() => false;
        public IAudioDevice GetDefaultDevice() => null;
        public IList<IAudioDevice> GetAllDevices() => new List<IAudioDevice>();
    }
}
