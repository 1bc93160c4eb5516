/*
 * Chooses a sound device backend from the OS type reported by Platform and forwards every static
 * query to it. Initialise must run first: it builds the backend, initialises it and registers a
 * machine-zone preference seeded with the backend's preferred device name. Every other member
 * dereferences the stored backend, so calling one before Initialise throws NullReferenceException.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Sound
{
    public class SoundDeviceManager
    {
        #region Preferences

        /// <summary>
        /// Key under which the chosen device is stored; the Mac backend reads and watches this same
        /// key as a literal string, so a change here must be made there too.
        /// </summary>
        public const string SelectedDevicePreference = "machine.General Settings.DefaultAudioDevice";
        #endregion

        #region Fields


        /// <summary>
        /// Backend chosen by Initialise; null until then, and replaced if Initialise runs again.
        /// </summary>
        private static ISoundDeviceManager isoundDeviceManager_0;
        #endregion

        #region Public Properties

        public static string PreferredDevice
        {
            get { return isoundDeviceManager_0.PreferredDevice; }
        }

        public static string DefaultDevice
        {
            get { return isoundDeviceManager_0.DefaultDevice; }
        }

        #endregion

        #region IDE Loading and Shutdown

        public static void Initialise()
        {
            string os = SolbeTec.Core.Utils.Platform.OSType;
            switch (os)
            {
            // Any OS string other than win and mac, including linux, gets NoSoundDeviceManager, so
            // every platform ends up with a backend.
            case "win":
                    isoundDeviceManager_0 = new WindowsSoundDeviceManager();
                    break;
            case "mac":
                    isoundDeviceManager_0 = new MacOSSoundDeviceManager();
                    break;
            case "linux":
            default:
                    isoundDeviceManager_0 = new NoSoundDeviceManager();
                    break;
            }

            // The backend initialises before the preference is added, so the seed value comes from
            // its own setup; on the Mac backend it is still empty at this point, since the stored
            // choice is applied later.
            isoundDeviceManager_0.Initialise();

            var newPref = PreferencesManager.Add(SelectedDevicePreference, isoundDeviceManager_0.PreferredDevice, ePrefZone.eMachine);
            // The attributes mark the entry as an enum-typed setting with its display label.
            newPref.Attributes = new Prefs(SelectedDevicePreference, 2, "Default Audio Device", "defaultaudiodevice", ePrefType.Enum);
        }

        public static void Shutdown()
        {
            isoundDeviceManager_0.Shutdown();
        }

        #endregion

        #region Public Methods

        public static bool DefaultDeviceAvailable()
        {
            return isoundDeviceManager_0.DefaultDeviceAvailable();
        }

        public static bool DeviceRefreshRequired()
        {
            return isoundDeviceManager_0.DeviceRefreshRequired();
        }

        public static IList<IAudioDevice> GetAllDevices()
        {
            return isoundDeviceManager_0.GetAllDevices();
        }

        public static IAudioDevice GetDefaultDevice()
        {
            return isoundDeviceManager_0.GetDefaultDevice();
        }

        #endregion

        #region Native Structures

        /// <summary>
        /// Fixed-size marshalling layout: each string field occupies an inline buffer of the stated
        /// character count instead of a pointer.
        /// </summary>
        private struct DeviceStrings
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Text0;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Text1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Text2;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Text3;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Text4;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string LongText;
        }

        #endregion
    }
}
