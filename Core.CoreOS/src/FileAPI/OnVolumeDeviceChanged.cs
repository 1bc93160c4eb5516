using System;
using Core.CoreOS.FileAPI.Windows;
using Core.CoreOS.System;

namespace Core.CoreOS.FileAPI
{
#if NATIVEFILEAPI_OLDER_COPY // VolumeDeviceEventArgs is built from NativeFileAPI.cs
    public class VolumeDeviceEventArgs : EventArgs
    {
        public string Drives { get; private set; }
        public VolumeDeviceEventArgs(string _drives)
        {
            Drives = _drives;
        }
    }
    
#endif
    public delegate void OnVolumeDeviceChanged(VolumeDeviceEventArgs _volume);
    
#if NATIVEFILEAPI_OLDER_COPY // NativeFileAPI is built from NativeFileAPI.cs
	/// <summary>
	/// Provides native File API
	/// </summary>
	public class NativeFileAPI : INativeFileAPI
	{
		/// <summary>
		/// These are prototypes. Create*Dialog builds a new instance of their runtime type, so they
		/// must be set first, and that type needs a public parameterless constructor.
		/// </summary>
		public static IOpenFileDialog OpenFileDialog;
		public static ISaveFileDialog SaveFileDialog;
		/// <summary>
		/// Instance-style events backed by static fields: subscribing through any instance
		/// subscribes for all, and the static On* methods raise to every subscriber.
		/// </summary>
		public event OnVolumeDeviceChanged VolumeDeviceAdded
		{
			add => ms_volumeDeviceAdded += value;
			remove => ms_volumeDeviceAdded -= value;
		}

		public event OnVolumeDeviceChanged VolumeDeviceRemoved
		{
			add => ms_volumeDeviceRemoved += value;
			remove => ms_volumeDeviceRemoved -= value;
		}
		
		private static event OnVolumeDeviceChanged ms_volumeDeviceAdded;
		private static event OnVolumeDeviceChanged ms_volumeDeviceRemoved;

		public static IWindowsDialoguesFactory windowsDialoguesFactory { get; set; }

		public IOpenFileDialog CreateOpenFileDialog()
		{
			var type = OpenFileDialog.GetType();
			return Activator.CreateInstance(type) as IOpenFileDialog;
		}

		public ISaveFileDialog CreateSaveFileDialog()
		{
			var type = SaveFileDialog.GetType();
			return Activator.CreateInstance(type) as ISaveFileDialog;
		}

		public void OpenFileExplorerAtLocation(string _filename)
		{
			// Platform types other than these three do nothing.
			switch (Platform.OSType)
			{
				case PlatformType.Windows:
					FileExplorer_Windows.OpenLocation(_filename);
					break;
				case PlatformType.OSX:
					FileExplorer_MacOS.OpenLocation(_filename);
					break;
				case PlatformType.Linux:
					FileExplorer_Linux.OpenLocation(_filename);
					break;
			}
		}
        
		public void OpenFile(string _filename)
		{
			switch (Platform.OSType)
			{
				case PlatformType.Windows:
					FileExplorer_Windows.OpenFile(_filename);
					break;
				case PlatformType.OSX:
					FileExplorer_MacOS.OpenFile(_filename);
					break;
				case PlatformType.Linux:
					FileExplorer_Linux.OpenFile(_filename);
					break;
			}
		}


		/// <summary>
		/// Invoke delegates registered for VolumeDeviceAdded event
		/// </summary>
		public static void OnVolumeDeviceAdded(VolumeDeviceEventArgs _e)
		{
			ms_volumeDeviceAdded?.Invoke(_e);
		}


		/// <summary>
		/// Invoke delegates registered for VolumeDeviceRemoved event
		/// </summary>
		public static void OnVolumeDeviceRemoved(VolumeDeviceEventArgs _e)
		{
			ms_volumeDeviceRemoved?.Invoke(_e);
		}
	}
#endif
}
