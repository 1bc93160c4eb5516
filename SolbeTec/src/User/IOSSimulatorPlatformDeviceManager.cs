/*
 * Describes iOS build targets: a fixed list of device keys, "Device" as the default, and a mapping
 * from the selected key to the name used for builds. Device editing, change notification, saving
 * and loading do nothing, and Save returns null, so only SelectedDevice holds state, in memory.
 */
using System.Collections.Generic;

namespace SolbeTec.User
{
	class IOSSimulatorPlatformDeviceManager : IPlatformDeviceManager
	{
		public string DefaultSelectedDevice => "Device";
		public string SelectedDevice { get; set; }

		/// <summary>
		/// A new list is built on each read, so a caller can change the returned list without
		/// affecting later reads.
		/// </summary>
		public List<string> DefaultDevices => new List<string>() { "Device", "Simulator_iPad2", "Simulator_iPadAir", "Simulator_iPadAir2", "Simulator_iPadPro", "Simulator_iPadRetina", "Simulator_iPhone4S", "Simulator_iPhone5", "Simulator_iPhone5S", "Simulator_iPhone6", "Simulator_iPhone6Plus", "Simulator_iPhone6S", "Simulator_iPhone6SPlus" };

		public string BuildSelectedDeviceName {
			get {
				switch (SelectedDevice)
				{
					case "Simulator_iPad2":
						return "iPad 2";
					case "Simulator_iPadAir":
						return "iPad Air";
					case "Simulator_iPadAir2":
						return "iPad Air 2";
					case "Simulator_iPadPro":
						return "iPad Pro";
					case "Simulator_iPadRetina":
						return "iPad Retina";
					case "Simulator_iPhone4S":
						return "iPhone 4s";
					case "Simulator_iPhone5":
						return "iPhone 5";
					case "Simulator_iPhone5S":
						return "iPhone 5s";
					case "Simulator_iPhone6":
						return "iPhone 6";
					case "Simulator_iPhone6Plus":
						return "iPhone 6 PLus";
					case "Simulator_iPhone6S":
						return "iPhone 6s";
					case "Simulator_iPhone6SPlus":
						return "iPhone 6s Plus";
					// A null or unlisted key falls through to "Device"; for example, "Simulator_X"
					// yields "Device".
					case "Device":
					default:
						return "Device";
				}
			}
		}

		public void DevicesChanged()
		{
		}

		public List<string> UserDevices => null;

		public void EditDevices()
		{
		}

		public Dictionary<string, object> Save()
		{
			return null;
		}

		public void Load(Dictionary<string, object> _data)
		{
		}
	}
}
