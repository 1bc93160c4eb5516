// Error codes for file operation
using System;
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.FileAPI.Windows;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// File Error NO Error.
    /// </summary>
    public enum FileError
    {
        /// <summary>
        /// Positive values are in-progress states, zero is success and negative values are
        /// failures. NoError aliases OK, so the two compare equal.
        /// </summary>
        Pending         =  2,
        Processing      =  1,
        OK              =  0,
        NoError         = OK,
        FileNotFound    = -1,  ///< File is not found.
        Locked          = -2,  ///< File is locked.
        DirectoryNotFound = -3,  ///< Directory is not found.
        PathTooLong     = -4,  ///< Path is too long.
        Timeout         = -5,  ///< Process is timed out.
        Inaccessible    = -6,  ///< File is not accessible.
        Cancelled       = -7,  ///< Request is cancelled.
        InvalidData     = -8,  ///< Invalid data.
        InvalidRequest  = -9,  ///< Invalid request.

        /// <summary>
        /// The failure codes run contiguously from -1 to -10.
        /// </summary>
        UnknownError    = -10, ///< Unknown error certainly happened.
    }
        
    /// <summary>
    /// This delegate is called when a fileop is successfully completed.
    /// </summary>
    public delegate void FileOpCompleteCallback(object _result, object _userData);

    /// <summary>
    /// This delegate is called when a fileop is aborted.
    /// </summary>
    public delegate void FileOpErrorCallback(FileError _result, string _message, object _userData);

    /// <summary>
    /// This delegate is called while doing a fileop.
    /// </summary>
    public delegate void FileOpUpdateCallback(int _bytesRead, object _userData);

    /// <summary>
    /// 
    /// 
    /// 
    /// INativeFileAPI.
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// </summary>
    #region INativeFileAPI
    public interface INativeFileAPI
    {
        /// <summary>
        /// Both events use OnVolumeDeviceChanged, which passes only the event args with no sender.
        /// </summary>
        event OnVolumeDeviceChanged VolumeDeviceAdded;
        event OnVolumeDeviceChanged VolumeDeviceRemoved;

        /// <summary>
        /// In NativeFileAPI each call returns a fresh instance of the registered dialog type.
        /// </summary>
        IOpenFileDialog CreateOpenFileDialog();
        ISaveFileDialog CreateSaveFileDialog();

        /// <summary>
        /// On Windows a missing path falls back to its nearest existing parent folder, or to
        /// Documents when none exists.
        /// </summary>
        void OpenFileExplorerAtLocation(string _filename);
        /// <summary>
        /// On Windows a failure to launch is only logged to the console and is not reported back to
        /// the caller.
        /// </summary>
        void OpenFile(string _filename);
    }
    #endregion

    public delegate void OnVolumeDeviceChanged(VolumeDeviceEventArgs _volume);

    /// <summary>
    /// 
    /// 
    /// 
    /// IOpenFileDialog.
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// </summary>
    #region IOpenFileDialog
    public interface IOpenFileDialog
    {
        /// <summary>
        /// Gets or sets directory where search is to begin.
        /// </summary>
        string InitialDirectory { get; set; }

        /// <summary>
        /// Gets or sets whether multiple files can be selected in the interface or not.
        /// </summary>
        bool MultiSelect { get; set; }

        /// <summary>
        /// Gets or sets whether the dialog is used to select files or folders.
        /// </summary>
        bool SelectFolder { get; set; }

        /// <summary>
        /// Gets or sets a Message String for the dialog.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Gets or sets whether applications should appear in the dialog as folders or as files.
        /// </summary>
        bool AppsAsFolder { get; set; }

        /// <summary>
        /// Gets or sets whether the new button should be shown at all.
        /// </summary>
        bool ShowNewFolder { get; set; }

        /// <summary>
        /// Gets or sets the find initial directory strategy, which is a delegate returning a valid path, to be
        /// used if the initial search path does not exist.
        /// </summary>
        Func<string> FindInitialDirectoryStrategy { get; set; }

        /// <summary>
        /// Gets or sets the list of filters to display in the dialog.  This is a list of pairs of strings, with
        /// the first string in the pair representing a description, and the second representing the actual types
        /// of files the dialog allows to be loaded.
        /// </summary>
        List<Tuple<string, string>> Filters { get; set; }
        
        /// <summary>
        /// Shows the open file dialog.
        /// </summary>
        /// <param name="_oncomplete">Called when a selection is made.</param>
        /// <param name="_onerror">Called when the dialog fails or is cancelled.</param>
        void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
    }
    #endregion

    /// <summary>
    /// 
    /// 
    /// 
    /// ISaveFileDialog.
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// </summary>
    #region ISaveFileDialog
    public interface ISaveFileDialog
    {
        /// <summary>
        /// Gets or sets directory where search is to begin.
        /// </summary>
        string InitialDirectory { get; set; }

        /// <summary>
        /// Gets or sets file name.
        /// </summary>
        string FileName { get; set; }

        /// <summary>
        /// Gets or sets the list of filters to display in the dialog.  This is a list of pairs of strings, with
        /// the first string in the pair representing a description, and the second representing the actual types
        /// of files the dialog allows to be loaded.
        /// </summary>
        List<Tuple<string, string>> Filters { get; set; }

        /// <summary>
        /// Gets or sets a Message String for the dialog.
        /// </summary>
        string MessageString { get; set; }

        /// <summary>
        /// Gets or sets the find initial directory strategy, which is a delegate returning a valid path, to be
        /// used if the initial search path does not exist.
        /// </summary>
        Func<string> FindInitialDirectoryStrategy { get; set; }
        
        /// <summary>
        /// On macOS, _oncomplete gets the full path as _result and the matched filter index as
        /// _userData. _onerror gets Cancelled or FileNotFound with an empty message and null user
        /// data.
        /// </summary>
        void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
    }
    #endregion
}
