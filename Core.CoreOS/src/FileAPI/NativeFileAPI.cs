using System;
using Core.CoreOS.FileAPI.Windows;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// VolumeDeviceEventArgs.
    /// </summary>
    public class VolumeDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Set once by the constructor; the drive list arrives as a single string, not a
        /// collection.
        /// </summary>
        public string Drives { get; private set; }
        public VolumeDeviceEventArgs(string _drives)
        {
            this.Drives = _drives;
        }
    }

    /// <summary>
    /// NativeFileAPI.
    /// </summary>
    public class NativeFileAPI : INativeFileAPI
    {
        /// <summary>
        /// Both instance events forward to static backing events, so every NativeFileAPI instance
        /// shares one subscriber list. A handler added through any instance sees every
        /// OnVolumeDeviceAdded call.
        /// </summary>
        public event OnVolumeDeviceChanged VolumeDeviceAdded
        {
            add
            {
                ms_volumeDeviceAdded += value;
            }
            remove
            {
                ms_volumeDeviceAdded -= value;
            }
        }

        public event OnVolumeDeviceChanged VolumeDeviceRemoved
        {
            add
            {
                ms_volumeDeviceRemoved += value;
            }
            remove
            {
                ms_volumeDeviceRemoved -= value;
            }
        }

        /// <summary>
        /// The open file dialog that is used in the Load Dialog.
        /// </summary>
        public static IOpenFileDialog OpenFileDialog;

        /// <summary>
        /// The save file dialog that is used in the Load Dialog.
        /// </summary>
        public static ISaveFileDialog SaveFileDialog;
        
        /// <summary>
        /// 
        /// 
        /// 
        /// Events.
        /// 
        /// 
        /// 
        /// 
        /// 
        /// 
        /// </summary>
        #region Events

        // Called when Volume Device is added (using -usewatcher not specifying -poll).
        private static event OnVolumeDeviceChanged ms_volumeDeviceAdded;

        // Called when Volume Device is removed (using -usewatcher not specifying -poll).
        private static event OnVolumeDeviceChanged ms_volumeDeviceRemoved;
        #endregion

        /// <summary>
        /// 
        /// 
        /// 
        /// Windows Dialogue Factory.
        /// 
        /// 
        /// 
        /// 
        /// 
        /// 
        /// </summary>
        #region Windows Dialogue Factory
        /// <summary>
        /// Windows dialogues factory that can be used to create
        /// instance of various Windows specific dialogues.
        /// </summary>
        public static IWindowsDialoguesFactory windowsDialoguesFactory { get; set; }
        #endregion

        /// <summary>
        /// 
        /// 
        /// 
        /// Methods.
        /// 
        /// 
        /// 
        /// 
        /// 
        /// 
        /// </summary>
        #region Methods
        public IOpenFileDialog CreateOpenFileDialog()
        {
            // Builds a new object of the same concrete type as the registered prototype, so
            // options set on one dialog never carry into the next. OpenFileDialog must be assigned
            // first, and its type needs a public parameterless constructor, or this throws.
            return Activator.CreateInstance(OpenFileDialog.GetType()) as IOpenFileDialog;
        }

        public ISaveFileDialog CreateSaveFileDialog()
        {
            // Same rule as above: SaveFileDialog must be assigned, and its type must be creatable
            // without arguments.
            return Activator.CreateInstance(SaveFileDialog.GetType()) as ISaveFileDialog;
        }

        // Opens File Explorer at path where file exists.
        public void OpenFileExplorerAtLocation(string _filename)
        {
            // An OS type not listed here falls through, and nothing is opened.
            switch (System.Platform.OSType)
            {
                case System.OSType.Windows:
                {
                    FileExplorer_Windows.OpenLocation(_filename);
                    break;
                }
                case System.OSType.MacOS:
                {
                    FileExplorer_MacOS.OpenLocation(_filename);
                    break;
                }
                case System.OSType.Linux:
                {
                    FileExplorer_Linux.OpenLocation(_filename);
                    break;
                }
            }
        }

        /// <summary>
        /// Opens file using the system's default program.
        /// </summary>
        /// <param name="_filename">The path to the file.</param>
        public void OpenFile(string _filename)
        {
            // An OS type not listed here falls through, and the file is not opened.
            switch(System.Platform.OSType)
            {
                case System.OSType.Windows:
                {
                    FileExplorer_Windows.OpenFile(_filename);
                    break;
                }
                case System.OSType.MacOS:
                {
                    FileExplorer_MacOS.OpenFile(_filename);
                    break;
                }
                case System.OSType.Linux:
                {
                    FileExplorer_Linux.OpenFile(_filename);
                    break;
                }
            }
        }

        // Called when Volume Device is added (using -usewatcher not specifying -poll).
        public static void OnVolumeDeviceAdded(VolumeDeviceEventArgs _e)
        {
            // The null-conditional makes raising with no subscribers a no-op. Handlers run
            // synchronously on the caller's thread.
            ms_volumeDeviceAdded?.Invoke(_e);
        }

        // Called when Volume Device is removed (using -usewatcher not specifying -poll).
        public static void OnVolumeDeviceRemoved(VolumeDeviceEventArgs _e)
        {
            ms_volumeDeviceRemoved?.Invoke(_e);
        }
        #endregion
    }
}
