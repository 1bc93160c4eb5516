/*
 * Keeps one IPlatformDeviceManager per platform in a static dictionary keyed by the lowercased
 * platform name. Initialise first reads devices.json, creating a manager for each saved platform
 * and passing it its saved data, then creates managers for allowed platforms that still have none.
 * Save collects each manager's non-null data under its key and writes the whole set back. Both
 * file calls block on wait() until the read or write finishes.
 */
using System;
using System.Collections.Generic;

using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User
{
    public class DeviceManager
    {
        private static Dictionary<string, IPlatformDeviceManager> ms_devicemanagers = new Dictionary<string, IPlatformDeviceManager>();

        private const string DeviceManagerFilePath = "${user_directory}/devices.json";

        public static void RegisterDeviceManager(string _platform, IPlatformDeviceManager _manager)
        {
            // Keys are lowercased, so "iOS" and "ios" share one slot, and a later registration
            // logs and then replaces the earlier one.
            if (ms_devicemanagers.ContainsKey(_platform.ToLower()))
            {
                Log.WriteLine(eLog.Default, "Overriding existing Device Manager for " + _platform);
            }

            ms_devicemanagers[_platform.ToLower()] = _manager;
        }

        public static void Initialise()
        {
            // Load runs first so the managers restored from the file are the ones kept; the loop
            // then only fills gaps.
            Load();
            foreach (string platform in TargetManager.UserAllowedPlatforms) {
                if (!ms_devicemanagers.ContainsKey(platform.ToLower()))
                {
                    CreatePlatformDeviceManager(platform.ToLower());
                }
            }
        }

        public static void DevicesChanged() {
            foreach (var v in ms_devicemanagers.Values)
            {
                v.DevicesChanged();
            }
        }

        public static void Save()
        {
            var data = new Dictionary<string, object>();
            foreach(var kvp in ms_devicemanagers)
            {
                Dictionary<string, object> device_data = kvp.Value.Save();
                if (device_data != null)
                {
                    data.Add(kvp.Key, device_data);
                }
            }

            // A failed write shows a warning dialog and prints the message; a successful write
            // needs no action.
            FileSystem.WriteJSON(DeviceManagerFilePath, data, delegate (object _res, object _ud) { }, delegate (FileError _res, string _message, object _ud) {
                MessageDialog.ShowWarning("device_manager_error", "device_manager_devicesjson_locked");
                Console.WriteLine(_message);
            }).wait();
        }

        public static void Load()
        {
            FileSystem.ReadJSON(DeviceManagerFilePath, LoadComplete, LoadFailed).wait();
        }

        private static void LoadComplete(object _result, object _userData)
        {
            // A file whose root is not a JSON object is ignored; a platform whose value is not an
            // object gets Load(null).
            Dictionary<string, object> data = _result as Dictionary<string, object>;
            if (data != null)
            {
                foreach(var kvp in data)
                {
                    CreatePlatformDeviceManager(kvp.Key).Load(kvp.Value as Dictionary<string, object>);
                }
            }
        }

        private static void LoadFailed(FileError _result, string _message, object _userData)
        {
            Log.WriteLine(eLog.Default, "Device Manager Load Failed: " + _message);
        }

        public static IPlatformDeviceManager GetPlatformDeviceManager(string _platform)
        {
            IPlatformDeviceManager result;
            // Returns null when no manager exists for the platform.
            ms_devicemanagers.TryGetValue(_platform.ToLower(), out result);
            return result;
        }

        private static IPlatformDeviceManager CreatePlatformDeviceManager(string _platform)
        {
            // "test" is redirected to the real test platform, so both names resolve to one shared
            // manager.
            if (_platform.ToLower() == "test")
            {
                _platform = TargetManager.TestPlatform_Actual.ToLower();
            }

            // An existing manager is returned untouched, so repeated calls never replace it or
            // reach the duplicate-key throw of Add below.
            if (ms_devicemanagers.ContainsKey(_platform.ToLower()))
            {
                return ms_devicemanagers[_platform.ToLower()];
            }

            IPlatformDeviceManager mgr = null;

            if (_platform == TargetManager.TestPlatform_Actual.ToLower())
            {
                mgr = new LocalPlatformDeviceManager();
            }
            else
            {
                // Names not listed fall through to DefaultPlatformDeviceManager; ios gets its own
                // simulator manager type.
                switch (_platform)
                {
                    case "WinPhone8":
                    case "android":
					case "tvos":
                        mgr = new SimulatorPlatformDeviceManager();
                        break;
                    case "ios":
                        mgr = new IOSSimulatorPlatformDeviceManager();
                        break;
                    default:
                        mgr = new DefaultPlatformDeviceManager();
                        break;
                }
            }
            
            ms_devicemanagers.Add(_platform.ToLower(), mgr);

            return mgr;
        }

    }
}
