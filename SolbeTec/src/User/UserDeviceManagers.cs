/*
 * Two device managers that supply a platform's selectable run targets and turn the chosen target
 * into the name used for a build. Each keeps its selection in a private field that the
 * SelectedDevice setter writes and BuildSelectedDeviceName reads. The plain simulator manager
 * passes that selection through unchanged, while the iOS manager translates its simulator
 * identifiers into readable device names. Neither manager offers user devices, and Save returns
 * null while Load ignores its data.
 */
using System;
using System.Collections.Generic;


namespace SolbeTec.User
{
	class
		SimulatorPlatformDeviceManager
		: IPlatformDeviceManager
	{
		/// <summary>
		/// Starts as null and stays so until SelectedDevice is set, because DefaultSelectedDevice
		/// never writes it.
		/// </summary>
		private String
			selectedDevice;

		public String
			DefaultSelectedDevice			{ get { return "Device"; } }

		public String
			SelectedDevice			{ get { return selectedDevice; }		set { selectedDevice = value; } }

		/// <summary>
		/// Returns the raw selection, so "Simulator" reaches the build unchanged and an unset
		/// selection gives null.
		/// </summary>
		public String
			BuildSelectedDeviceName	{ get { return selectedDevice; } }

		/// <summary>
		/// A new list is built on every read, so a caller that edits it does not change later
		/// reads.
		/// </summary>
		public List<String>
			DefaultDevices				{ get { return new List<String>
			{
				"Device",
				"Simulator"
			}; } }

		public List<String>
			UserDevices				{ get { return null; } }

		public void
		DevicesChanged
			()
		{
		}

		public void
		EditDevices
			()
		{
		}

		public Dictionary<string, object>
				Save()
		{
			return null;
		}

		public void
				Load(Dictionary<string, object> _data)
		{
		}
	} // SimulatorPlatformDeviceManager

	class
		IOSSimulatorPlatformDeviceManager
		: IPlatformDeviceManager
	{
		private String
			selectedDevice;

		public String
			DefaultSelectedDevice			{ get { return "Device"; } }

		public String
			SelectedDevice			{ get { return selectedDevice; }		set { selectedDevice = value; } }

		public List<String>
			DefaultDevices
		{
			get
			{
				return new List<String>
				{
					  "Device"
					, "Simulator_iPad2"
					, "Simulator_iPadAir"
					, "Simulator_iPadAir2"
					, "Simulator_iPadPro"
					, "Simulator_iPadRetina"
					, "Simulator_iPhone4S"
					, "Simulator_iPhone5"
					, "Simulator_iPhone5S"
					, "Simulator_iPhone6"
					, "Simulator_iPhone6Plus"
					, "Simulator_iPhone6S"		// i.e. 6s
					, "Simulator_iPhone6SPlus"	// i.e. 6s Plus
				};
			} // get
		} // DefaultDevices

		public String
			BuildSelectedDeviceName
		{
			get
			{
				// Matching is exact and case-sensitive: "Simulator_iPhone6S" gives "iPhone 6s",
				// while "Device", null or any unlisted string falls through to "Device".
				switch( selectedDevice )
				{
				case "Simulator_iPad2": return "iPad 2";
				case "Simulator_iPadAir": return "iPad Air";
				case "Simulator_iPadAir2": return "iPad Air 2";
				case "Simulator_iPadPro": return "iPad Pro";
				case "Simulator_iPadRetina": return "iPad Retina";
				case "Simulator_iPhone4S": return "iPhone 4s";
				case "Simulator_iPhone5": return "iPhone 5";
				case "Simulator_iPhone5S": return "iPhone 5s";
				case "Simulator_iPhone6": return "iPhone 6";
				case "Simulator_iPhone6Plus": return "iPhone 6 PLus";
				case "Simulator_iPhone6S": return "iPhone 6s";
				case "Simulator_iPhone6SPlus": return "iPhone 6s Plus";
				default: return "Device";
				}
			}
		} // BuildSelectedDeviceName

		public void
		DevicesChanged
			()
		{
		}

		public List<String>
			UserDevices				{ get { return null; } }

		public void
		EditDevices
			()
		{
		}

		public Dictionary<string, object>
				Save()
		{
			return null;
		}

		public void
				Load(Dictionary<string, object> _data)
		{
		}
	} // IOSSimulatorPlatformDeviceManager
}
