/*
 * Enumerates Mac output devices through Core Audio property queries and switches the system
 * default output to the device named in a machine preference. Initialise builds the device list: a
 * default-device entry first, then every device ID whose output stream configuration reports at
 * least one channel. When the ide_loaded command fires, the stored preference is applied and a
 * change handler is subscribed, so later edits switch the output again. Each native call gets an
 * address block from smakePropertyAddress and a buffer from AllocHGlobal, and both are released
 * with FreeHGlobal once the bytes are copied into managed arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System.Runtime.InteropServices;
using System.Text;

 

namespace SolbeTec.Sound
{
    internal class MacOSAudioDevice : IAudioDevice
    {
        #region Properties

        /// <summary>
        /// Settable so that DeviceRefreshRequired can repoint the default-device entry when the
        /// system output changes.
        /// </summary>
        public uint DeviceID { get; set; }
        public string FriendlyName { get; protected set; }

        /// <summary>
        /// Queries Core Audio on every read; nothing is cached.
        /// </summary>
        public int ChannelCount
        {
            get { return _GetChannelCount(); }
        }

        #endregion


        public MacOSAudioDevice(uint _devid)
        {
            DeviceID = _devid;
            IntPtr addr;
            uint plen;
            
            var addrstruct = new CoreAudioHelper.AudioObjectPropertyAddress() { mSelector = CoreAudioHelper.fourcc("name"), mScope = CoreAudioHelper.fourcc("outp"), mElement = 0 };

            addr= CoreAudioHelper.smakePropertyAddress(addrstruct);
            // The name is read into a fixed 64-byte buffer; plen goes in as the capacity and comes
            // back as the number of bytes written.
            plen = 0x40;
            IntPtr propertyValue = Marshal.AllocHGlobal(0x40);
            CoreAudioHelper.AudioObjectGetPropertyData(_devid, addr, 0, IntPtr.Zero, ref plen, propertyValue);
            Marshal.FreeHGlobal(addr);
            byte[] retval = new byte[plen];
            Marshal.Copy(propertyValue, retval, 0, (int)plen);
            Marshal.FreeHGlobal(propertyValue);

            // Decodes all but the last returned byte as UTF-8: for plen 9, the name is built from
            // bytes 0 to 7.
            FriendlyName = UTF8Encoding.UTF8.GetString(retval, 0, (int)(plen-1));
        }

        /// <summary>
        /// Sums the channel counts of every buffer in the device's output stream configuration. It
        /// returns 0 when the size query fails, which _RefreshDevices uses to leave the device out.
        /// </summary>
        private int _GetChannelCount()
        {
            IntPtr addr;
            uint plen;
            var addrstruct = new CoreAudioHelper.AudioObjectPropertyAddress() { mSelector = CoreAudioHelper.fourcc("slay"), mScope = CoreAudioHelper.fourcc("outp"), mElement = 0 };
            addr = CoreAudioHelper.smakePropertyAddress(addrstruct);

            // find the size of the output stream configuration, which holds the channel count of each buffer
            int retsz = CoreAudioHelper.AudioObjectGetPropertyDataSize(DeviceID, addr, 0, IntPtr.Zero, out plen);
            if (retsz != 0)
            {
                Marshal.FreeHGlobal(addr);
                return 0;
            }

            // Buffer sized from the query, so the whole variable-length list fits.
            IntPtr result = Marshal.AllocHGlobal((int)plen);
            CoreAudioHelper.AudioObjectGetPropertyData(DeviceID, addr, 0, IntPtr.Zero, ref plen, result);
            Marshal.FreeHGlobal(addr);

            byte[] retval = new byte[plen];
            Marshal.Copy(result, retval, 0, (int)plen);
            Marshal.FreeHGlobal(result);

            // The first four bytes hold the buffer count. Buffer entries start at IntPtr.Size, and
            // each is four bytes of channel count, four bytes of byte size, then a pointer. In a
            // 64-bit process with two buffers, the entries sit at offsets 8 and 24, and channel
            // counts of 2 and 2 give 4.
            uint nblockarr = BitConverter.ToUInt32(retval, 0);
            int offs = IntPtr.Size;
            int count = 0;
            for (long i = 0; i < nblockarr; ++i )
            {
                var abl = new CoreAudioHelper.AudioBuffer() 
                        { mNumberChannels = BitConverter.ToUInt32(retval, offs), mDataByteSize = BitConverter.ToUInt32(retval, offs+4), mData = IntPtr.Zero};

                // Stride is the two 32-bit fields plus one pointer: 16 bytes in a 64-bit process,
                // 12 in a 32-bit one.
                offs += 8 + IntPtr.Size;
                count += (int)abl.mNumberChannels;
            }
            return count;
        }
    }

    /// <summary>
    ///     Mac OS Device Manager
    /// </summary>
    internal sealed class MacOSSoundDeviceManager : ISoundDeviceManager
    {
        #region Fields
        /// <summary>
        /// Core Audio ID of the system object, the target of the global queries for the default
        /// output and the device list.
        /// </summary>
        private const uint kAudioObjectSystemObject = 1;

        /// <summary>
        /// After a refresh, index 0 holds the default-device entry; the rest are enumerated devices
        /// with output channels.
        /// </summary>
        private List<MacOSAudioDevice> _audioDevices = new List<MacOSAudioDevice>();

        #endregion

        #region Properties

        private MacOSAudioDevice DefaultAudioDevice { get; set; }

        /// <summary>
        /// Friendly name of the chosen device; empty until _OnIDELoaded runs.
        /// </summary>
        public string PreferredDevice { get; private set; }

        public string DefaultDevice
        {
            get
            {
                return DefaultAudioDevice == null ? string.Empty : DefaultAudioDevice.FriendlyName;
            }
        }

        #endregion

        #region Public Method
        /// <summary>
        /// Only the device list is built here; the stored preference is applied later, when the
        /// ide_loaded command calls _OnIDELoaded.
        /// </summary>
        public void Initialise()
        {
            PreferredDevice = string.Empty;
            Plugins.Command.add(new Plugins.CommandCall_NoReturn(_OnIDELoaded), "MacSoundDeviceManager_OnIDELoaded", "ide_loaded", "On IDE Loaded");
            
            _RefreshDevices();
        }
        public void _OnIDELoaded()
        {
            // Find preferred device
            PreferredDevice = SolbeTec.Core.Utils.Preferences.PreferencesManager.GetSetting<string>("machine.General Settings.DefaultAudioDevice");
            // With no stored choice, the current default's name is adopted, which is empty when
            // there is no default entry.
            if (string.IsNullOrEmpty(PreferredDevice))
            {
                PreferredDevice = DefaultDevice;
            }
            else if (PreferredDevice != DefaultDevice)
            {
                // Reached when the stored name differs from the default entry's name; a name that
                // matches no listed device leaves the output unchanged.
                MacOSAudioDevice _preferred = _audioDevices.FirstOrDefault(_ => _.FriendlyName == PreferredDevice);
                if (_preferred != null)
                    _SetCurrentDevice(_preferred);
            }

            // Each call subscribes another handler. Each handler reloads the preference and
            // switches by name whenever any changed key contains the device preference key.
            PreferencesManager.OnChange += (List<string> changedPrefs) => 
                {
                    if (changedPrefs.Any(_ => _.Contains("machine.General Settings.DefaultAudioDevice")))
                    {                       
                        PreferredDevice = SolbeTec.Core.Utils.Preferences.PreferencesManager.GetSetting<string>("machine.General Settings.DefaultAudioDevice");
                        _SetCurrentDeviceByName(PreferredDevice);
                    }
                };

        }

        /// <summary>
        /// Rebuilds the list from scratch. The default-device entry goes in first, so
        /// FirstOrDefault name lookups check it before any enumerated device.
        /// </summary>
        private void _RefreshDevices()
        {
            _audioDevices.Clear();
            var defaultAudioDevice = new MacOSDefaultAudioDevice(_GetCurrentDevice() );
            DefaultAudioDevice =  defaultAudioDevice;
            _audioDevices.Add(defaultAudioDevice);

            int cnt = _GetDeviceCount();
            List<uint> deviceIDs = _GetDeviceIDs(cnt);
            for ( int i = 0; i < deviceIDs.Count; ++i)
            {
                MacOSAudioDevice dev = new MacOSAudioDevice(deviceIDs[i]);
                // Devices whose output configuration yields zero channels are left out, including
                // those whose size query failed.
                if (dev.ChannelCount != 0)
                {
                    Log.WriteLine(eLog.Default, "Found output sound device '" + dev.DeviceID + "', " + dev.FriendlyName);
                    _audioDevices.Add(dev);
                }
            }
        }

        /// <summary>
        /// Reads the system default output device ID as a 4-byte value from the system object.
        /// </summary>
        private uint _GetCurrentDevice()
        {
            CoreAudioHelper.AudioObjectPropertyAddress addrstruct = new CoreAudioHelper.AudioObjectPropertyAddress() 
                { mSelector = CoreAudioHelper.fourcc("dOut"), mScope = CoreAudioHelper.fourcc("glob"), mElement = 0 };
            IntPtr addr = CoreAudioHelper.smakePropertyAddress(addrstruct);
            uint plen = 4;
            IntPtr outputID = Marshal.AllocHGlobal(4);
            CoreAudioHelper.AudioObjectGetPropertyData(kAudioObjectSystemObject, addr, 0, IntPtr.Zero, ref plen, outputID);
            Marshal.FreeHGlobal(addr);
            byte[] result = new byte[plen];
            Marshal.Copy(outputID, result, 0, (int)plen);
            Marshal.FreeHGlobal(outputID);
            return BitConverter.ToUInt32(result, 0);
        }
        /// <summary>
        /// The first device whose friendly name matches wins; with no match nothing happens, so a
        /// stale preference is ignored.
        /// </summary>
        private void _SetCurrentDeviceByName(string _name)
        {
            MacOSAudioDevice dev = _audioDevices.FirstOrDefault(_ => _.FriendlyName == _name);

            if (dev != null)
            {
                Log.WriteLine(eLog.Default, "Setting audio device output to use device '" + dev.DeviceID + "', " + _name);
                _SetCurrentDevice( dev);
            }
        }

        /// <summary>
        /// Writes the device ID to the system default-output property, then reads the current
        /// default back and logs it for comparison.
        /// </summary>
        private void _SetCurrentDevice(MacOSAudioDevice _device)
        {
            if (_device != null)
            {
                Log.WriteLine(eLog.Default, "MacOS: Attempting to set audio device output to '" + _device.DeviceID + "', " + _device.FriendlyName);
                uint devid = _device.DeviceID;
                CoreAudioHelper.AudioObjectPropertyAddress addrstruct = new CoreAudioHelper.AudioObjectPropertyAddress() 
                    { mSelector = CoreAudioHelper.fourcc("dOut"), mScope = CoreAudioHelper.fourcc("glob"), mElement = 0 };
                IntPtr addr = CoreAudioHelper.smakePropertyAddress(addrstruct);
                // BitConverter gives the uint as four bytes in the process's native byte order,
                // matching the 4-byte property size.
                byte[] arr = BitConverter.GetBytes(devid);
                uint plen = (uint)arr.Length;
                IntPtr pv = Marshal.AllocHGlobal((int)plen);
                Marshal.Copy(arr, 0, pv, arr.Length);
                CoreAudioHelper.AudioObjectSetPropertyData(kAudioObjectSystemObject, addr, 0, IntPtr.Zero, plen, pv);
                Marshal.FreeHGlobal(addr);
                Marshal.FreeHGlobal(pv);
                uint test = _GetCurrentDevice();
                Log.WriteLine(eLog.Default, "...audio device output set to '" + test + "'");
            }
        }

        /// <summary>
        /// Derives the device count from the byte size of the ID list at four bytes per ID: a
        /// 24-byte list gives 6.
        /// </summary>
        private int _GetDeviceCount()
        {
            CoreAudioHelper.AudioObjectPropertyAddress addrstruct = new CoreAudioHelper.AudioObjectPropertyAddress() 
                { mSelector = CoreAudioHelper.fourcc("dev#"), mScope = CoreAudioHelper.fourcc("glob"), mElement = 0 };
            IntPtr addr = CoreAudioHelper.smakePropertyAddress(addrstruct);
            uint propertySize = 0;
            CoreAudioHelper.AudioObjectGetPropertyDataSize(kAudioObjectSystemObject, addr, 0, IntPtr.Zero, out propertySize);
            Marshal.FreeHGlobal(addr);
            int propCount = (int)(propertySize / 4);
            Log.WriteLine(eLog.Default, "MacOS: Found '" + propCount + "' input/output sound devices");
            return propCount;
        }
        /// <summary>
        /// The buffer is sized from _nprop, so the count should come from _GetDeviceCount just
        /// before this call.
        /// </summary>
        private List<uint> _GetDeviceIDs(int _nprop)
        {
            CoreAudioHelper.AudioObjectPropertyAddress addrstruct = new CoreAudioHelper.AudioObjectPropertyAddress() 
                { mSelector = CoreAudioHelper.fourcc("dev#"), mScope = CoreAudioHelper.fourcc("glob"), mElement = 0 };
            IntPtr addr = CoreAudioHelper.smakePropertyAddress(addrstruct);
            int retsz = _nprop * 4;
            
            uint propertySize = (uint)retsz;
            IntPtr propList = Marshal.AllocHGlobal(_nprop * 4);
            CoreAudioHelper.AudioObjectGetPropertyData(kAudioObjectSystemObject, addr, 0, IntPtr.Zero, ref propertySize, propList);
            Marshal.FreeHGlobal(addr);
            byte[] data = new byte[retsz];
            Marshal.Copy(propList, data, 0, retsz);
            Marshal.FreeHGlobal(propList);
            List<uint> retdev = new List<uint>();
            // IDs are packed back to back, with ID i at byte offset i*4.
            for (int i = 0; i < _nprop; ++i)
            {
                retdev.Add(BitConverter.ToUInt32(data, i * 4));
            }
            return retdev;
        }

        public void Shutdown()
        {

        }

        public bool DefaultDeviceAvailable()
        {
            return DefaultAudioDevice != null;
        }

        /// <summary>
        /// Applies only to the default-device entry. When the system default output ID has changed,
        /// the entry is repointed at the new ID and true is returned; the device list itself is not
        /// rebuilt.
        /// </summary>
        public bool DeviceRefreshRequired()
        {
            var defaultDevice = DefaultAudioDevice as MacOSDefaultAudioDevice;
            if (defaultDevice != null)
            {
                uint newDefaultDeviceIndex = _GetCurrentDevice();
                if (newDefaultDeviceIndex != DefaultAudioDevice.DeviceID)
                {
                    DefaultAudioDevice.DeviceID = newDefaultDeviceIndex;
                    return true;
                }
            }

            return false;
        }

        public IAudioDevice GetDefaultDevice()
        {
            return DefaultAudioDevice;
        }

        public IList<IAudioDevice> GetAllDevices()
        {
            // Returns a new list on each call, so callers cannot change _audioDevices through it.
            return _audioDevices.Select(m => (IAudioDevice)m).ToList();
        }

        #endregion
    }
}
