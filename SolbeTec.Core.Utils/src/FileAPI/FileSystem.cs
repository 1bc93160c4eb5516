/*
 * Routes file and directory requests through one IFileSystem backend, so callers use the same
 * calls on every platform. Initialise sets the backend and Quit clears it. Most request methods
 * return null when no backend is set; otherwise they normalise each path and forward the call,
 * handing back the backend's IFileRequest, whose callbacks deliver the outcome. Normalisation runs
 * in a fixed order: VerifyPath rejects null or blank input, Expand is applied, an optional
 * case-insensitive lookup finds the spelling on disk, and PlatformSafePath trims the path and
 * converts its separators. The many overloads only fill in defaults: null callbacks and user data,
 * priority 0 and, for writes, eFileMode.OpenOrCreate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

using Core.CoreOS.FileAPI;

using SolbeTec.Resources;

using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// Standardise file handling across all platforms according to platform 
    /// capabilities. 
    /// 
    /// All read / write operations are asynchronous, allowing desktop to run
    /// multiple threads while platforms that don't support multi-threading
    /// can still get all of the work done in the background.
    /// 
    /// This can cause certain platforms to seem laggy as their workloads are
    /// being prioritised. That is unavoidable. Because all calls to FileSystem
    /// are asynchronous callbacks will have to be supplied for function 
    /// continuation once the request is complete.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// When true, FindCaseInsensitivePath asks caseInsensitiveFinder for the spelling of each
        /// path as it exists on disk, before separators are converted. When false, the default,
        /// paths keep the caller's casing and the disk is not consulted. DeleteFile, FileExists
        /// with an empty path, and BeginLongPath never take the lookup in PreprocessPath, so for
        /// them this switch has no effect or only a partial one.
        /// </summary>
        public static bool ConvertToCaseinsensitive { get; set; } = false;

        /// <summary>
        /// The single backend that every request is forwarded to. It is null until Initialise and
        /// again after Quit. Request methods check it and return null, but the event properties,
        /// OpenFileDialog, SaveFileDialog and Quit dereference it directly, so they need Initialise
        /// to have run first.
        /// </summary>
        static private IFileSystem ms_FileSystem = null;

        /// <summary>
        /// A smaller number means a higher priority: HIGH is below NORMAL and LOW is above it.
        /// Every overload that takes no priority passes the literal 0, the same value as
        /// PRIORITY_NORMAL.
        /// </summary>
        public const int PRIORITY_NORMAL = 0;   // normal priority
        public const int PRIORITY_HIGH = -999;  // higher priority than normal ops
        public const int PRIORITY_LOW = 999;    // lower priority than normal ops

        /// <summary>
        /// The ref return exposes the watcher's own stored field, so handlers that callers add or
        /// remove change the backend's event rather than a returned copy. Reading any of these
        /// properties before Initialise dereferences a null backend.
        /// </summary>
        public static ref WeakEventStruct<FilesChangedCallback> OnFilesChanged => ref ms_FileSystem.FileWatcher.OnFilesChanged;
        public static ref WeakEventStruct<WatcherErrorCallback> OnDirectoryLost => ref ms_FileSystem.FileWatcher.OnDirectoryLost;
        public static ref WeakEventStruct<WatcherErrorCallback> OnDirectoryReconnected => ref ms_FileSystem.FileWatcher.OnDirectoryReconnected;

        /// <summary>
        /// This event lives on the backend itself, not on its FileWatcher, but it is exposed by ref
        /// in the same way and needs the same prior Initialise.
        /// </summary>
        public static ref WeakEventStruct<Action> OnFileProcessed => ref ms_FileSystem.OnFileProcessed;

        /// <summary>
        /// Convert any file path to something safe to use on the current platform.
        /// requests can be made with paths that use either / or \ as directory separator, 
        /// this may have to change at some point if / is used as a file name.
        /// </summary>
        /// <param name="_path"></param>
        /// <returns></returns>
        public static string PlatformSafePath(string _path)
        {
            // Starts empty, so null, empty or whitespace-only input returns "" rather than null.
            // So does input made only of separators: "/" trims to nothing and also yields "".
            string safePath = "";

            if (!string.IsNullOrEmpty(_path))
            {
                // The outer whitespace goes first, so " data/maps/ " is handled like "data/maps/"
                // and its trailing separator is then removed.
                _path = _path.Trim();
                // Trailing backslashes are stripped before trailing slashes, so a mixed tail is
                // fully removed only when the slashes come last. "a/\\" becomes "a", but "a\\/"
                // loses only its slash, keeps "a\\" and is then converted.
                _path = _path.TrimEnd('\\');
                _path = _path.TrimEnd('/');

                // Checked again because trimming can empty a path that was non-empty on entry,
                // such as "\\\\".
                if (!string.IsNullOrEmpty(_path))
                {
                    // A bare drive such as "C:", which is what "C:\\" trims down to, gets a
                    // separator back. It becomes "C:/" here and "C:\\" on Windows, so it still
                    // names the drive root rather than a bare drive spec.
                    if (_path.EndsWith(":"))
                    {
                        _path += "/";
                    }

                    // Only the separators change here; case and all other characters are left as
                    // they are. For example, "data\\maps/level1.bin" becomes
                    // "data\\maps\\level1.bin" on Windows and "data/maps/level1.bin" on every
                    // other platform.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        safePath = _path.Replace('/', '\\');
                    }
                    else
                    {
                        safePath = _path.Replace('\\', '/');
                    }
                }
            }

            return safePath;
        }

        /// <summary>
        /// Stores the backend used by every later call. A second call replaces the backend without
        /// calling Quit on the earlier one. Events, dialogs and Quit require this call to have
        /// happened.
        /// </summary>
        public static void Initialise(IFileSystem _fileSystem)
        {
            ms_FileSystem = _fileSystem;
        }

        /// <summary>
        /// Quits the backend and then clears it, so later request methods return null and Tick does
        /// nothing. It has no null check, so calling it before Initialise, or twice in a row,
        /// dereferences a null backend.
        /// </summary>
        public static void Quit()
        {
            ms_FileSystem.Quit();
            ms_FileSystem = null;
        }

        /// <summary>
        /// Passes the background flag on to the backend. It is skipped when there is no backend, so
        /// it may be called before Initialise or after Quit without effect.
        /// </summary>
        public static void Tick(bool _applicationIsBackground)
        {
            if (ms_FileSystem != null)
            {
                ms_FileSystem.Tick(_applicationIsBackground);
            }
        }

        /// <summary>
        /// Created once when the class is first used, around a SystemIOAdapter. Only
        /// FindCaseInsensitivePath reads it, and only while ConvertToCaseinsensitive is on.
        /// </summary>
        static readonly CaseInsensitiveIO caseInsensitiveFinder = new CaseInsensitiveIO(new SystemIOAdapter());

        // VerifyPath
        // Catch any attempt to load/save a null path here. It could suggest an error elsewhere in the system.
        private static void VerifyPath(string _path)
        {
            // Whitespace-only input is rejected here too, although PlatformSafePath alone would
            // quietly trim it to "". The stack trace is logged at Critical before the throw, so
            // the caller that sent the bad path stays traceable even if the exception is caught
            // higher up.
            if (string.IsNullOrWhiteSpace(_path) == true)
            {
                Log.WriteLine(eLog.Critical, "VerifyPath null path:\n{0}", Environment.StackTrace);
                throw new ArgumentException("Paths submitted to the file system should not be null or empty");
            }
        }


        // 
        // Simple File IO    
        //
        public static IFileRequest ReadText(string _path, 
                                            FileOpCompleteCallback   _oncomplete, 
                                            FileOpErrorCallback      _onerror, 
                                            int                      _priority, 
                                            FileOpUpdateCallback     _onupdate, 
                                            object                   _userData)
        {
            // A null return means no backend is set; no request exists and no callback will ever
            // run, so callers must check for null themselves.
            if(ms_FileSystem == null)
            {
                return null;
            }

            // PreprocessPath throws ArgumentException for a null or blank path before anything
            // reaches the backend. In that case neither callback is invoked and the exception goes
            // straight to the caller.
            _path = PreprocessPath(_path);
            return ms_FileSystem.ReadText(_path, _oncomplete, _onerror, _priority, _onupdate, _userData); 
        }
        /// <summary>
        /// Fire-and-forget form: no callbacks, priority 0 and no user data, so the outcome can only
        /// be read from the returned IFileRequest.
        /// </summary>
        public static IFileRequest ReadText(string _path)
        {
            return ReadText(_path, null, null, 0, null, null);
        }
        public static IFileRequest ReadText(string _path, 
                                            FileOpCompleteCallback  _oncomplete )
        {
            return ReadText(_path, _oncomplete, null, 0, null, null);
        }
        public static IFileRequest ReadText(string _path, 
                                            FileOpCompleteCallback  _oncomplete, 
                                            FileOpErrorCallback     _onerror )
        {
            return ReadText(_path, _oncomplete, _onerror, 0, null, null);
        }
        public static IFileRequest ReadText(string _path, 
                                            FileOpCompleteCallback  _oncomplete, 
                                            FileOpErrorCallback     _onerror, 
                                            int                     _priority )
        {
            return ReadText(_path, _oncomplete, _onerror, _priority, null, null);
        }
        /// <summary>
        /// Each shorter ReadText overload fills the missing trailing parameters with null and
        /// priority 0, then calls the six-argument form, which does the backend check and path
        /// processing.
        /// </summary>
        public static IFileRequest ReadText(string _path, 
                                            FileOpCompleteCallback  _oncomplete, 
                                            FileOpErrorCallback     _onerror, 
                                            int                     _priority, 
                                            FileOpUpdateCallback    _onupdate )
        {
            return ReadText(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        // GetStream
        // Returns a stream that servers can use to read files, along with a callback handler
        // that allows platforms to clean up their particular allocations once the read is complete.
        public static IFileRequest GetStream(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            // Follows the same null-backend rule and path processing as the reads. There is no
            // progress callback and no shorter overload, so every argument must be supplied.
            if (ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.GetStream(_path, _oncomplete, _onerror, _priority, _userData);
        }

        //
        // JSON
        //
        public static IFileRequest ReadJSON(string _path, 
                                            FileOpCompleteCallback  _oncomplete, 
                                            FileOpErrorCallback     _onerror, 
                                            int                     _priority, 
                                            FileOpUpdateCallback    _onupdate, 
                                            object                  _userData)
        {
            // Same pipeline as ReadText. Unlike ReadText and ReadBinary, ReadJSON has no overload
            // taking only a path and a completion callback; the error callback must be passed as
            // well, even as null.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.ReadJSON(_path, _oncomplete, _onerror, _priority, _onupdate, _userData);
        }
        public static IFileRequest ReadJSON(string _path)
        {
            // Defaults: no callbacks, priority 0 and no user data.
            return ReadJSON(_path, null, null, 0, null, null);
        }
        public static IFileRequest ReadJSON(string _path, 
                                            FileOpCompleteCallback  _oncomplete, 
                                            FileOpErrorCallback     _onerror )
        {
            return ReadJSON(_path, _oncomplete, _onerror, 0, null, null);
        }
        public static IFileRequest ReadJSON(string _path, 
                                            FileOpCompleteCallback _oncomplete, 
                                            FileOpErrorCallback    _onerror, 
                                            int _priority )
        {
            return ReadJSON(_path, _oncomplete, _onerror, _priority, null, null);
        }
        public static IFileRequest ReadJSON(string _path, 
                                            FileOpCompleteCallback   _oncomplete, 
                                            FileOpErrorCallback      _onerror, 
                                            int                      _priority, 
                                            FileOpUpdateCallback     _onupdate )
        {
            return ReadJSON(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        //
        // XML
        //
        public static IFileRequest ReadXML(string _path, 
                                           FileOpCompleteCallback  _oncomplete, 
                                           FileOpErrorCallback     _onerror, 
                                           int                     _priority, 
                                           FileOpUpdateCallback    _onupdate, 
                                           object                  _userData)
        {
            // Same validation and forwarding as the other reads; parsing the XML is left entirely
            // to the backend's ReadXML.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.ReadXML(_path, _oncomplete, _onerror, _priority, _onupdate, _userData);  
        }
        public static IFileRequest ReadXML(string _path)
        {
            // Defaults: no callbacks, priority 0 and no user data.
            return ReadXML(_path, null, null, 0, null, null);
        }
        public static IFileRequest ReadXML(string _path, 
                                           FileOpCompleteCallback  _oncomplete, 
                                           FileOpErrorCallback  _onerror )
        {
            return ReadXML(_path, _oncomplete, _onerror, 0, null, null);
        }
        public static IFileRequest ReadXML(string _path, 
                                           FileOpCompleteCallback  _oncomplete, 
                                           FileOpErrorCallback     _onerror, 
                                           int                     _priority )
        {
            return ReadXML(_path, _oncomplete, _onerror, _priority, null, null);
        }
        public static IFileRequest ReadXML(string _path, 
                                           FileOpCompleteCallback  _oncomplete, 
                                           FileOpErrorCallback     _onerror, 
                                           int                     _priority,
                                           FileOpUpdateCallback    _onupdate )
        {
            return ReadXML(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        //
        // BINARY
        //
        public static IFileRequest ReadBinary(string _path, 
                                              FileOpCompleteCallback  _oncomplete, 
                                              FileOpErrorCallback     _onerror, 
                                              int                     _priority, 
                                              FileOpUpdateCallback    _onupdate, 
                                              object                  _userData)
        {
            // Same validation and forwarding as the other reads; the bytes come back through the
            // backend's completion callback.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.ReadBinary(_path, _oncomplete, _onerror, _priority, _onupdate, _userData);
        }
        public static IFileRequest ReadBinary(string _path)
        {
            return ReadBinary(_path, null, null, 0, null, null);
        }
        public static IFileRequest ReadBinary(string _path, FileOpCompleteCallback _oncomplete)
        {
            // Completion only: errors go unreported except through the returned request.
            return ReadBinary(_path, _oncomplete, null, 0, null, null);
        }
        public static IFileRequest ReadBinary(string _path, 
                                              FileOpCompleteCallback   _oncomplete, 
                                              FileOpErrorCallback      _onerror )
        {
            return ReadBinary(_path, _oncomplete, _onerror, 0, null, null);
        }
        public static IFileRequest ReadBinary(string _path, 
                                              FileOpCompleteCallback   _oncomplete, 
                                              FileOpErrorCallback      _onerror, 
                                              int                      _priority )
        {
            return ReadBinary(_path, _oncomplete, _onerror, _priority, null, null);
        }
        public static IFileRequest ReadBinary(string _path, 
                                              FileOpCompleteCallback _oncomplete, 
                                              FileOpErrorCallback    _onerror, 
                                              int                    _priority,
                                              FileOpUpdateCallback   _onupdate )
        {
            return ReadBinary(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        /// <summary>
        /// Same validation and forwarding as the other reads; how the content is interpreted is
        /// decided by the backend's ReadIFF.
        /// </summary>
        public static IFileRequest ReadIFF(string _path, 
                                              FileOpCompleteCallback  _oncomplete, 
                                              FileOpErrorCallback     _onerror, 
                                              int                     _priority,
                                              FileOpUpdateCallback    _onupdate, 
                                              object                  _userData)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.ReadIFF(_path, _oncomplete, _onerror, _priority, _onupdate, _userData);
        }

        public static IFileRequest ReadIFF(string _path)
        {
            return ReadIFF(_path, null, null, 0, null, null);
        }
        public static IFileRequest ReadIFF(string _path, 
                                              FileOpCompleteCallback   _oncomplete, 
                                              FileOpErrorCallback      _onerror )
        {
            return ReadIFF(_path, _oncomplete, _onerror, 0, null, null);
        }
        public static IFileRequest ReadIFF(string _path, 
                                              FileOpCompleteCallback   _oncomplete, 
                                              FileOpErrorCallback      _onerror, 
                                              int                      _priority )
        {
            return ReadIFF(_path, _oncomplete, _onerror, _priority, null, null);
        }
        public static IFileRequest ReadIFF(string _path, 
                                              FileOpCompleteCallback _oncomplete, 
                                              FileOpErrorCallback    _onerror, 
                                              int                    _priority,
                                              FileOpUpdateCallback   _onupdate )
        {
            return ReadIFF(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        //
        // TEXT
        //
        public static IFileRequest WriteText(string _path, 
                                             string             _data, 
                                             FileOpCompleteCallback _oncomplete, 
                                             FileOpErrorCallback    _onerror, 
                                             eFileMode              _openMode,
                                             int                    _priority, 
                                             FileOpUpdateCallback   _onupdate, 
                                             object                 _userData)
        {
            // The only additions compared with the reads are _data, which is passed on unchanged,
            // and _openMode. The path is still processed, and it still throws on blank input.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.WriteText(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData);
        }
        public static IFileRequest WriteText(string _path, 
                                             string             _data,
                                             eFileMode              _openMode)
        {
            // Takes an explicit mode but no callbacks, so completion and failure can only be
            // observed through the returned request.
            return WriteText(_path, _data, null, null, _openMode, 0, null, null);
        }
        public static IFileRequest WriteText(string _path, 
                                             string             _data,
                                             FileOpCompleteCallback _oncomplete = null,
                                             FileOpErrorCallback    _onerror = null)
        {
            // This is the overload that supplies eFileMode.OpenOrCreate. Because both of its
            // callbacks are optional, a call of WriteText(path, data) binds here rather than to
            // the eFileMode overload.
            return WriteText(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, 0, null, null);
        }
        public static IFileRequest WriteText(string _path, 
                                             string             _data,
                                             FileOpCompleteCallback _oncomplete,
                                             FileOpErrorCallback    _onerror,              
                                             eFileMode              _openMode)
        {
            return WriteText(_path, _data, _oncomplete, _onerror, _openMode, 0, null, null);
        }
        public static IFileRequest WriteText(string _path, 
                                             string             _data,
                                             FileOpCompleteCallback _oncomplete,
                                             FileOpErrorCallback    _onerror,
                                             eFileMode              _openMode,             
                                             int                    _priority)
        {
            return WriteText(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }
        public static IFileRequest WriteText(string _path, 
                                             string             _data,
                                             FileOpCompleteCallback _oncomplete,
                                             FileOpErrorCallback    _onerror,
                                             eFileMode              _openMode,             
                                             int                    _priority, 
                                             FileOpUpdateCallback   _onupdate)
        {
            return WriteText(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }

        //
        // JSON
        //
        public static IFileRequest WriteJSON(string _path, 
                                             Dictionary<string, object> _data, 
                                             FileOpCompleteCallback     _oncomplete, 
                                             FileOpErrorCallback        _onerror, 
                                             eFileMode                  _openMode,
                                             int                        _priority, 
                                             FileOpUpdateCallback       _onupdate, 
                                             object                     _userData)
        {
            // The dictionary is forwarded as given; the backend's WriteJSON turns it into file
            // content.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData);
        }
        public static IFileRequest WriteJSON(string _path, 
                                             Dictionary<string, object> _data,
                                             eFileMode              _openMode)
        {
            return WriteJSON(_path, _data, null, null, _openMode, 0, null, null);
        }
        public static IFileRequest WriteJSON(string _path, 
                                             Dictionary<string, object> _data,
                                             FileOpCompleteCallback _oncomplete = null,
                                             FileOpErrorCallback    _onerror = null)
        {
            // Like the matching WriteText, this supplies eFileMode.OpenOrCreate, and
            // WriteJSON(path, data) binds here because both callbacks are optional.
            return WriteJSON(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, 0, null, null);
        }
        public static IFileRequest WriteJSON(string _path, 
                                             Dictionary<string, object> _data,
                                             FileOpCompleteCallback _oncomplete,
                                             FileOpErrorCallback    _onerror,              
                                             eFileMode              _openMode)
        {
            return WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, 0, null, null);
        }
        public static IFileRequest WriteJSON(string _path, 
                                             Dictionary<string, object> _data,
                                             FileOpCompleteCallback _oncomplete,
                                             FileOpErrorCallback    _onerror,
                                             eFileMode              _openMode,             
                                             int                    _priority)
        {
            return WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }
        public static IFileRequest WriteJSON(string _path, 
                                             Dictionary<string, object> _data,
                                             FileOpCompleteCallback _oncomplete,
                                             FileOpErrorCallback    _onerror,
                                             eFileMode              _openMode,             
                                             int                    _priority, 
                                             FileOpUpdateCallback   _onupdate)
        {
            return WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }

        //
        // XML
        //
        public static IFileRequest WriteXML(string _path, 
                                            XmlDocument         _data, 
                                            FileOpCompleteCallback _oncomplete, 
                                            FileOpErrorCallback    _onerror, 
                                            eFileMode              _openMode,
                                            int                    _priority, 
                                            FileOpUpdateCallback   _onupdate, 
                                            object                 _userData)
        {
            // The XmlDocument is forwarded as given; the backend's WriteXML decides how it is
            // written.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.WriteXML(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData);
        }
        public static IFileRequest WriteXML(string _path, 
                                            XmlDocument         _data,
                                            eFileMode              _openMode)
        {
            return WriteXML(_path, _data, null, null, _openMode, 0, null, null);
        }
        public static IFileRequest WriteXML(string _path, 
                                            XmlDocument         _data,
                                            FileOpCompleteCallback _oncomplete,
                                            FileOpErrorCallback    _onerror )
        {
            // The callbacks here have no default values, so there is no two-argument WriteXML
            // call. Callers must give either a mode or both callbacks, and this form then uses
            // eFileMode.OpenOrCreate.
            return WriteXML(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, 0, null, null);
        }
        public static IFileRequest WriteXML(string _path, 
                                            XmlDocument         _data,
                                            FileOpCompleteCallback _oncomplete,
                                            FileOpErrorCallback    _onerror,
                                            eFileMode              _openMode)
        {
            return WriteXML(_path, _data, _oncomplete, _onerror, _openMode, 0, null, null);
        }
        public static IFileRequest WriteText(string _path, 
                                             XmlDocument        _data, 
                                             FileOpCompleteCallback _oncomplete, 
                                             FileOpErrorCallback    _onerror, 
                                             eFileMode              _openMode,
                                             int                    _priority)
        {
            // Named WriteText, but this overload takes an XmlDocument and forwards to WriteXML
            // with no progress callback or user data. C# picks it over the string overloads by the
            // type of _data.
            return WriteXML(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }
        public static IFileRequest WriteXML(string _path, 
                                            XmlDocument        _data, 
                                            FileOpCompleteCallback _oncomplete, 
                                            FileOpErrorCallback    _onerror, 
                                            eFileMode              _openMode,
                                            int                    _priority, 
                                            FileOpUpdateCallback   _onupdate)
        {
            return WriteXML(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }


        //
        // BINARY
        //
        public static IFileRequest WriteBinary(string _path, 
                                               byte[]               _data, 
                                               FileOpCompleteCallback _oncomplete, 
                                               FileOpErrorCallback    _onerror, 
                                               eFileMode              _openMode,
                                               int                    _priority, 
                                               FileOpUpdateCallback   _onupdate, 
                                               object                 _userData)
        {
            // The byte array is forwarded as given; the path goes through the same processing as
            // the other writes.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData);
        }
        public static IFileRequest WriteBinary(string _path,
                                               byte[]             _data,
                                               eFileMode              _openMode)
        {
            return WriteBinary(_path, _data, null, null, _openMode, 0, null, null);

        }
        public static IFileRequest WriteBinary(string _path,
                                               byte[]             _data,
                                               FileOpCompleteCallback _oncomplete = null,
                                               FileOpErrorCallback    _onerror = null)
        {
            // WriteBinary(path, bytes) binds here because both callbacks are optional, and it
            // writes with eFileMode.OpenOrCreate at priority 0.
            return WriteBinary(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, 0, null, null);
        }
        public static IFileRequest WriteBinary(string _path,
                                               byte[]             _data,
                                               FileOpCompleteCallback _oncomplete,
                                               FileOpErrorCallback    _onerror,
                                               eFileMode              _openMode )
        {
            return WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, 0, null, null);
        }
        public static IFileRequest WriteBinary(string _path, 
                                               byte[]             _data, 
                                               FileOpCompleteCallback _oncomplete, 
                                               FileOpErrorCallback    _onerror, 
                                               eFileMode              _openMode,
                                               int                    _priority)
        {
            return WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }
        public static IFileRequest WriteBinary(string _path, 
                                               byte[]             _data, 
                                               FileOpCompleteCallback _oncomplete, 
                                               FileOpErrorCallback    _onerror, 
                                               eFileMode              _openMode,
                                               int                    _priority, 
                                               FileOpUpdateCallback   _onupdate)
        {
            return WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }


        // 
        // Directory IO
        //
        
        //
        // CreateDirectory
        //
        public static IFileRequest CreateDirectory(
            string _path, 
            FileOpCompleteCallback _oncomplete = null, 
            FileOpErrorCallback    _onerror = null)
        {
            // Directory creation takes no priority or user data, so the backend receives only the
            // processed path and the two callbacks.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.CreateDirectory(_path, _oncomplete, _onerror);
        }
        public static IFileRequest CreateDirectory(string _path)
        {
            // A call with only a path binds to this overload, because C# prefers a candidate that
            // needs no omitted optional arguments; the result is the same as the three-argument
            // form.
            return CreateDirectory(_path, null, null);
        }

        //
        // Directory/File queries
        // 
        public static IFileRequest DirectoryExists(
            string _path,
            FileOpCompleteCallback _oncomplete = null, 
            FileOpErrorCallback    _onerror = null)
        {
            // Unlike FileExists, this goes through PreprocessPath, so a null or blank path throws
            // ArgumentException instead of producing a request.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.DirectoryExists(_path, _oncomplete, _onerror);
        }

        // FileExists needs to handle requests that could end up with 2 different 
        // output types, since it may end up with multiple files.
        public static IFileRequest FileExists(
            string _path,
            FileOpCompleteCallback _oncomplete = null, 
            FileOpErrorCallback    _onerror = null)
        {
            // With no backend this returns null even for an empty path, before the local
            // empty-path request below can be built.
            if(ms_FileSystem == null)
            {
                return null;
            }

            // Unlike PreprocessPath, this path is not checked by VerifyPath. So a null or empty
            // path does not throw here.
            _path = FindCaseInsensitivePath(string.IsNullOrEmpty(_path) ? _path : _path.Expand());

            // if we can't find a match, return the input and 
            // report the file not existing.
            if(string.IsNullOrEmpty(_path))
            {
                // For a null or empty path, the request is built here and never handed to the
                // backend. It is created at PRIORITY_HIGH, the callbacks are attached through
                // done, and it carries a result of -1 cast to FileError.
                FileRequest noFile = new FileRequest(PRIORITY_HIGH);
                noFile.done(_oncomplete, _onerror);
                noFile.Result = (FileError)(-1);
                // Completes the request with the stored result, so the callbacks attached by done
                // receive it.
                noFile.OnResult = delegate()
                {
                    noFile.Complete(noFile.Result);
                };
                // There is no work to do; an async delegate that returns at once gives back an
                // already completed task.
                noFile.FileOperation = async delegate()
                {
                    return;
                };
                return noFile;
            }

            // Expand has already run before the lookup, so only separators are converted here.
            _path = PlatformSafePath(_path);
            return ms_FileSystem.FileExists(_path, _oncomplete, _onerror);
        }
        /// <summary>
        /// Same as calling the three-argument form with no callbacks. It still reports through the
        /// returned request, including the local one built for an empty path.
        /// </summary>
        public static IFileRequest FileExists(string _path)
        {
            return FileExists(_path, null, null);
        }

        //
        // Directory Query
        //

        //
        // GetDirectoryEntries
        //
        public static IFileRequest GetDirectoryEntries(
            string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror,
            object _userdata)
        {
            // Only the directory path is processed. The search pattern and search option are
            // passed on unchanged, with no case lookup or separator conversion.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.GetDirectoryEntries(_path, _searchPattern, _searchOption, _oncomplete, _onerror, _userdata);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {
            // Forwards with null user data.
            return GetDirectoryEntries(_path, _searchPattern, _searchOption, _oncomplete, _onerror, null);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete)
        {
            return GetDirectoryEntries(_path, _searchPattern, _searchOption, _oncomplete, null, null);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {    
            // Defaults to the "*.*" pattern and to SearchOption.TopDirectoryOnly, so
            // subdirectories are not searched unless an option is given.
            return GetDirectoryEntries(_path, "*.*", SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path, 
            string _searchPattern,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {    
            return GetDirectoryEntries(_path, _searchPattern, SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path, 
            SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {
            return GetDirectoryEntries(_path, "*.*", _searchOption, _oncomplete, _onerror);
        }
        

        //
        // GetFiles
        //
        public static IFileRequest GetFiles(
            string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror,
            object _userdata)
        {
            // Like GetDirectoryEntries, only the path is processed; the pattern and option reach
            // the backend unchanged.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.GetFiles(_path, _searchPattern, _searchOption, _oncomplete, _onerror, _userdata);
        }

        public static IFileRequest GetFiles(
            string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {
            return GetFiles(_path, _searchPattern, _searchOption, _oncomplete, _onerror, null);
        }

        public static IFileRequest GetFiles(
            string _path, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {    
            // Defaults to "*.*" and TopDirectoryOnly, then goes through the five-argument form,
            // which adds null user data.
            return GetFiles(_path, "*.*", SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetFiles(
            string _path, 
            string _searchPattern,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {    
            return GetFiles(_path, _searchPattern, SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetFiles(
            string _path, 
            SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {
            return GetFiles(_path, "*.*", _searchOption, _oncomplete, _onerror);
        }

        //
        // CopyFile
        //

        public static IFileRequest CopyFile(
            string _srcfile, 
            string _destfile,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror,
            int                    _priority,
            FileOpUpdateCallback   _onupdate,
            object _userData)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            // The source is processed before the destination, so a blank source throws before the
            // destination is looked at. A destination that does not exist yet keeps its own casing
            // whenever the finder returns no match.
            _srcfile = PreprocessPath(_srcfile);
            _destfile = PreprocessPath(_destfile);
            return ms_FileSystem.CopyFile(_srcfile, _destfile, _oncomplete, _onerror, _priority, _onupdate, _userData);        
        }
        public static IFileRequest CopyFile(string _srcfile, string _destfile)
        {
            // Plain copy: no callbacks, priority 0 and no user data.
            return CopyFile(_srcfile, _destfile, null, null, 0, null, null);
        }
        
        public static IFileRequest CopyFile(
            string _srcfile, 
            string _destfile,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror)
        {
            return CopyFile(_srcfile, _destfile, _oncomplete, _onerror, 0, null, null);
        }
        
        //
        // CopyDirectory
        //
        public static IFileRequest CopyDirectory(
            string _srcdir, 
            string _destdir,
            FileOpCompleteCallback _oncomplete = null, 
            FileOpErrorCallback    _onerror = null,
            int                    _priority = 0, 
            object _userData = null, 
            string _excludeExt = null)
        {
            // _excludeExt is forwarded untouched; any filtering it causes happens in the backend.
            // Both directories go through the full path processing first.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _srcdir = PreprocessPath(_srcdir);
            _destdir = PreprocessPath(_destdir);

            return ms_FileSystem.CopyDirectory(_srcdir, _destdir, _oncomplete, _onerror, _priority, _userData, _excludeExt);                
        }        
        
        //
        // MoveFile
        //
        public static IFileRequest MoveFile(
            string _srcfile, 
            string _destfile,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror,
            int                    _priority, 
            object                 _userData)
        {
            // No shorter overloads exist, so all six arguments must be supplied. Both paths are
            // verified and normalised, source first.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _srcfile = PreprocessPath(_srcfile);
            _destfile = PreprocessPath(_destfile);

            return ms_FileSystem.MoveFile(_srcfile, _destfile, _oncomplete, _onerror, _priority, _userData);                
        }

        //
        // MoveDirectory
        //
        public static IFileRequest MoveDirectory(
            string _srcdir, 
            string _destdir,
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror,
            int                    _priority, 
            object                 _userData)
        {
            // Same as MoveFile, applied to directories: both paths are processed, source first,
            // then forwarded with priority and user data.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _srcdir = PreprocessPath(_srcdir);
            _destdir = PreprocessPath(_destdir);

            return ms_FileSystem.MoveDirectory(_srcdir, _destdir, _oncomplete, _onerror, _priority, _userData);                
        }
        
        //
        // DeleteFile
        //
        public static IFileRequest DeleteFile(
            string _srcfile, 
            FileOpCompleteCallback _oncomplete = null, 
            FileOpErrorCallback    _onerror = null,
            int                    _priority = 0, 
            object _userData = null)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            // Verification and Expand run here, but FindCaseInsensitivePath does not. With
            // ConvertToCaseinsensitive on, the backend therefore receives the caller's casing
            // instead of the spelling found on disk, unlike every other path that goes through
            // PreprocessPath.
            VerifyPath(_srcfile);
            _srcfile = PlatformSafePath(_srcfile.Expand());
            return ms_FileSystem.DeleteFile(_srcfile, _oncomplete, _onerror, _priority, _userData);                
        }
        
        //
        // DeleteDirectory
        //
        public static IFileRequest DeleteDirectory(
            string _srcdir, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback    _onerror,
            int                    _priority, 
            object _userData)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            // Unlike DeleteFile, this uses the full PreprocessPath, so the case-insensitive lookup
            // applies when it is enabled.
            _srcdir = PreprocessPath(_srcdir);
            return ms_FileSystem.DeleteDirectory(_srcdir, _oncomplete, _onerror, _priority, _userData);                
        }


        //
        // File Dialog
        //
        public static IOpenFileDialog OpenFileDialog()
        {
            // No backend check: calling this or SaveFileDialog before Initialise or after Quit
            // dereferences null instead of returning null.
            return ms_FileSystem.OpenFileDialog();
        }

        public static ISaveFileDialog SaveFileDialog()
        {
            return ms_FileSystem.SaveFileDialog();
        }


        //
        // Convenient file system dialog calls to open the location of a particular file
        //
        public static void OpenLocation(string _path)
        {
            // Returns void, so without a backend the call silently does nothing and the caller
            // gets no sign of it.
            if(ms_FileSystem == null)
            {
                return;
            }

            _path = PreprocessPath(_path);
            ms_FileSystem.OpenLocation(_path);
        }
        
        //
        // Convenient file system dialog calls to open or edit a file in whatever program 
        // is appropriate
        public static void OpenFile(string _path)
        {
            // Like OpenLocation, this gives no result: the path is processed and forwarded, and
            // nothing happens at all before Initialise.
            if(ms_FileSystem == null)
            {
                return;
            }

            _path = PreprocessPath(_path);
            ms_FileSystem.OpenFile(_path);
        }

        public static void SetWatcherEventsDelay(uint _millisecondWait)
        {
            // Without a backend the delay is dropped rather than stored, so it has to be set again
            // after Initialise for it to take effect.
            if (ms_FileSystem == null)
            {
                return;
            }

            ms_FileSystem.FileWatcher.SetEventsDelayTime(_millisecondWait);
        }

        //
        // Examines the specified directory for
        // modified files, missing files, and new files.
        //
        public static void RegisterMonitoredDirectory(string _path)
        {
            // not yet supported
            return;
        }

        public static void SetMonitoredDirectoryActive(string _path, bool _active)
        {
            // not yet supported
            return;
        }

        public static void SuspendMonitoredDirectory(string _path, bool _block = true)
        {
            // not yet supported
            return;
        }

        public static void ResumeMonitoredDirectory(string _path)
        {
            // not yet supported
            return;
        }

        public static void UnregisterMonitoredDirectory(string _path)
        {
            // not yet supported
            return;
        }

        //
        // IgnoreSubDirectoryChanges/CancelIgnoreSubDirectoryChanges
        //
        // Procedures for turning off/on monitoring the subdirectories of a parent-folder
        // being watched by the FileSystemWatcher.
        //
        public static void IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
        {
            // not supported yet
            return;
        }
        //
        public static void CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
        {
            // not supported yet
            return;
        }

        //
        // Procedures for turning off/on monitoring of individual files within a
        // parent-folder being watched.
        //
        public static void IgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
            // not supported yet
            return;
        }
        //
        public static void CancelIgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
            // not supported yet
            return;
        }

        public static IFileRequest SetWorkingDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            // The path is processed like any request; whether later relative paths resolve against
            // the new directory depends on the backend.
            _path = PreprocessPath(_path);
            return ms_FileSystem.SetWorkingDirectory(_path, _oncomplete, _onerror);
        }

        //
        // File Attributes
        //
        public static IFileRequest GetFileSize(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority = 0, object _userData = null)
        {
            // Priority and user data are optional here, unlike the reads, so a call needs only the
            // path and the two callbacks.
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.GetFileSize(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Same shape as GetFileSize: the path is processed, and priority and user data default to
        /// 0 and null.
        /// </summary>
        public static IFileRequest GetFileInfo(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority = 0, object _userData = null)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.GetFileInfo(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Same shape as GetFileSize: the path is processed, and priority and user data default to
        /// 0 and null.
        /// </summary>
        public static IFileRequest GetFileAttributes(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority = 0, object _userData = null)
        {
            if(ms_FileSystem == null)
            {
                return null;
            }

            _path = PreprocessPath(_path);
            return ms_FileSystem.GetFileAttributes(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Adds an Allow rule granting FullControl to the well-known World SID on the directory at
        /// _fullPath. The path is used exactly as given, with no VerifyPath, Expand or separator
        /// conversion, and no backend is needed.
        /// </summary>
        public static bool GrantEveryoneAccess(string _fullPath)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(_fullPath);
                System.Security.AccessControl.DirectorySecurity ds = di.GetAccessControl();
                var identity = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
                // ObjectInherit and ContainerInherit combined with NoPropagateInherit let the rule
                // pass to the directory's direct files and subdirectories, but not further down to
                // their contents.
                ds.AddAccessRule(
                    new System.Security.AccessControl.FileSystemAccessRule(
                        identity,
                        System.Security.AccessControl.FileSystemRights.FullControl,
                        System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                        System.Security.AccessControl.PropagationFlags.NoPropagateInherit,
                        System.Security.AccessControl.AccessControlType.Allow)
                        );
                // The rule added to ds exists only in memory until this call writes it back to the
                // directory.
                di.SetAccessControl(ds);
            }
            catch(PlatformNotSupportedException pnse)
            {
                // Only PlatformNotSupportedException is caught here, and it is written to the
                // console. Other exceptions from the path or the access-control calls propagate to
                // the caller.
                System.Console.WriteLine("PlatformNotSupportedException: {0}", pnse.Message);
            }

            // true is returned both after success and after the caught exception, so the value
            // does not show whether access was actually granted.
            return true;
        }


        public static void SetFileWatcherTickRate(int _tickRate)
        {
            // Like SetWatcherEventsDelay, this value is discarded when no backend is set rather
            // than kept for later.
            if (ms_FileSystem != null)
            {
                ms_FileSystem.FileWatcher.SetFileWatcherTickRate(_tickRate);
            }
        }


        // a few macro handlers so I don't have to keep typing the same thing
        private static string PreprocessPath(string _path)
        {
            // VerifyPath runs first, so a null path never reaches Expand. The case lookup then
            // sees the expanded path, and PlatformSafePath runs last, so its trimming and
            // separator conversion apply to the final string.
            VerifyPath(_path);
            _path = FindCaseInsensitivePath(_path.Expand());
            return PlatformSafePath(_path);
        }

        /// <summary>
        /// Preprocesses the file system entry into a case insensitive path
        /// when case-insensitive conversion is switched on.
        /// 
        /// Entries that have no match will be passed through unchanged.
        /// </summary>
        private static string FindCaseInsensitivePath(string _path)
        {
            // When the switch is off, the input is returned untouched and the disk is never
            // consulted.
            if (!FileSystem.ConvertToCaseinsensitive)
            {
                return _path;
            }
            
            string convertedPath = caseInsensitiveFinder.FindEntryPlatformSafe(_path);
            // A null result means no entry matched, so the input passes through unchanged; a path
            // to a file not yet created keeps its casing.
            if (convertedPath == null)
            {
                return _path;
            }
            return convertedPath;
        }

        /// <summary>
        /// Maps a path for operations on deep folder trees: on Windows the extended-length form
        /// ("\\?\" before the full path), elsewhere the full path. The mapping is handed to
        /// _oncomplete at once; EndLongPath releases it.
        /// </summary>
        public static IFileRequest BeginLongPath(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // A plain FileRequest that is never handed to the backend, so this works before
            // Initialise and its result is settled before it is returned.
            var request = new FileRequest();
            try
            {
                // Expand runs, then PlatformSafePath, then GetFullPath resolves a relative path
                // against the process's current directory. An input that PlatformSafePath reduces
                // to "" makes GetFullPath throw, which lands in the catch below.
                string full = Path.GetFullPath(PlatformSafePath(MacroExpansion.Expand(_path)));
                // On Windows, "C:\\Games\\Save" becomes "\\\\?\\C:\\Games\\Save". A path that
                // already starts with the prefix is not prefixed twice, and other platforms get
                // the full path as it is.
                if (OperatingSystem.IsWindows() && !full.StartsWith(@"\\?\"))
                    full = @"\\?\" + full;
                request.Result = FileError.OK;
                // The callback runs synchronously, before the request is returned, with null as
                // its second argument. An exception thrown by the callback itself is caught below
                // and reported through _onerror as InvalidRequest.
                _oncomplete?.Invoke(full, null);
            }
            catch (Exception e)
            {
                // Every exception is mapped to InvalidRequest, and only its message is passed on;
                // the exception object is not.
                request.Result = FileError.InvalidRequest;
                _onerror?.Invoke(FileError.InvalidRequest, e.Message, null);
            }
            return request;
        }

        /// <summary>
        /// Releases a mapping made by BeginLongPath; nothing is held, so it completes at once.
        /// </summary>
        public static IFileRequest EndLongPath(string _mappedPath)
        {
            // _mappedPath is not read. The request comes back already marked OK because
            // BeginLongPath keeps nothing to release.
            return new FileRequest { Result = FileError.OK };
        }
    }
}
