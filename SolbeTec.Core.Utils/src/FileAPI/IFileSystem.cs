/*
 * Declares the file-system service that callers go through for reads, writes, existence checks,
 * directory listings, copies, moves, deletes and file queries. Each of these returns an
 * IFileRequest, whose done hands over completion and error callbacks and whose wait blocks until
 * the operation ends. Most calls also take a priority and a user data object. Alongside the
 * requests it exposes a file watcher, a file-processed event, open and save dialogs, and calls
 * that open a file or location. Tick is told whether the application is in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    public interface IFileSystem
    {
        IFileWatcher FileWatcher { get; }
        /// <summary>
        /// Returned by ref, so callers act on the stored event itself when subscribing.
        /// </summary>
        ref WeakEventStruct<Action> OnFileProcessed { get; }

        void Quit();

        /// <param name="_applicationIsBackground">AS SOON AS THE APPLICATION IS A BACKGROUND APP, THIS TICK SLOWS TO 1/3s</param>
        void Tick(bool _applicationIsBackground);


        /// <summary>
        /// The reads share one parameter shape: path, completion and error callbacks, priority,
        /// progress callback and user data.
        /// </summary>
        IFileRequest ReadText(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        IFileRequest ReadBinary(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        IFileRequest ReadJSON(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        IFileRequest ReadXML(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        IFileRequest ReadIFF(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        /// <summary>
        /// Unlike the other reads, takes no progress callback; the IFileRequest notes say waiting
        /// on it blocks threads.
        /// </summary>
        IFileRequest GetStream(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);

        /// <summary>
        /// Writes add the data and an eFileMode choosing how the target is opened; its values 1 to
        /// 6 line up with System.IO.FileMode, and NO_HEADER is 0.
        /// </summary>
        IFileRequest WriteText(string _path, string _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _openMode, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        IFileRequest WriteBinary(string _path, byte[] _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _openMode, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        /// <summary>
        /// JSON is handed over as a string-keyed dictionary of objects rather than as text.
        /// </summary>
        IFileRequest WriteJSON(string _path, Dictionary<string, System.Object> _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _openMode, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        IFileRequest WriteXML(string _path, XmlDocument _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _openMode, int _priority, FileOpUpdateCallback _onupdate, object _userData);

        /// <summary>
        /// Existence checks take only a path and the two callbacks, with no priority, progress
        /// callback or user data.
        /// </summary>
        IFileRequest DirectoryExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
        IFileRequest FileExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);


        IFileRequest CreateDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
        /// <summary>
        /// The SearchOption chooses between the top directory only and every subdirectory; GetFiles
        /// below shares this shape.
        /// </summary>
        IFileRequest GetDirectoryEntries(string _path, string _searchPattern, System.IO.SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata);
        IFileRequest GetFiles(string _path, string _searchPattern, System.IO.SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata);
        IFileRequest CopyFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData);
        /// <summary>
        /// The only call here with an extension to exclude, and it takes no progress callback.
        /// </summary>
        IFileRequest CopyDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData, string _excludeExt);
        /// <summary>
        /// Moves and deletes take a priority and user data but no progress callback.
        /// </summary>
        IFileRequest MoveFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);
        IFileRequest MoveDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);
        IFileRequest DeleteFile(string _srcfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);
        IFileRequest DeleteDirectory(string _srcdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);
        /// <summary>
        /// Issued as a request like the others, so its outcome arrives through the callbacks rather
        /// than a return value.
        /// </summary>
        IFileRequest SetWorkingDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);

        /// <summary>
        /// Size, info and attribute queries share the move and delete shape: priority and user
        /// data, no progress callback.
        /// </summary>
        IFileRequest GetFileSize(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);
        IFileRequest GetFileInfo(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);
        IFileRequest GetFileAttributes(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData);

        /// <summary>
        /// Dialogs are returned as objects directly, not wrapped in requests.
        /// </summary>
        IOpenFileDialog OpenFileDialog();
        ISaveFileDialog SaveFileDialog();

        /// <summary>
        /// These return nothing, so no result or error reaches the caller.
        /// </summary>
        void OpenLocation(string _path);
        void OpenFile(string _path);
    }
}
