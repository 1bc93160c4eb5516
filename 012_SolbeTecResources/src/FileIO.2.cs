using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using DirectoryInfo = System.IO.DirectoryInfo;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Every operation forwards to a public delegate; one of the setup methods must run first,
    /// since invoking a still-null delegate throws NullReferenceException.
    /// </summary>
    public static class FileIO
    {
        public delegate string PlatformSafePathDelegate(string _path);

        public delegate string FolderNameDelegate(string _path);

        public delegate string ChangeExtensionDelegate(string _path, string _extension);

        public delegate string GetExtensionDelegate(string _path);

        public delegate string GetFileNameDelegate(string _path);

        public delegate void RequestProjectSaveDelegate(Action<bool, Exception> _onCompletion = null);

        /// <summary>
        /// Assigning any of these fields changes the matching wrapper below for every caller.
        /// </summary>
        public static Func<string, bool> onFileExists;

        public static Func<string, bool> onFolderExists;

        public static Func<string, string> onReadTextFile;

        public static Func<string, string[]> onReadAllLines;

        public static Func<string, IEnumerable<string>, bool> onWriteAllLines;

        public static Func<string, string, bool> onWriteTextFile;

        public static Func<string, byte[]> onReadDataFile;

        public static Func<string, byte[], bool> onWriteDataFile;

        public static Func<string, string, bool> onCopyFile;

        public static Func<string, string, string, bool> onCopyFolder;

        public static Func<string, string, bool> onMoveFile;

        public static Func<string, string, bool> onMoveFolder;

        public static Func<string, bool> onDeleteFile;

        public static Func<string, bool> onDeleteFolder;

        public static Func<string, bool> onCreateFolder;

        public static PlatformSafePathDelegate onPlatformSafePath;

        public static FolderNameDelegate onFolderName;

        public static ChangeExtensionDelegate onChangeExtension;

        public static GetExtensionDelegate onGetExtension;

        public static GetFileNameDelegate onGetFileName;

        public static Func<string, List<string>> onGetFileNamesFromFolder;

        public static Func<string, List<string>> onGetFolderNamesFromFolder;

        public static RequestProjectSaveDelegate onRequestProjectSave;

        public static Func<string, FileMode, FileStream> onNewFileStream;

        public static Func<string, FileMode, FileAccess, FileShare, FileStream> onNewFileStreamFull;

        /// <summary>
        /// Checks if a file exists.
        /// </summary>
        /// <param name="_path">The file path to check.</param>
        /// <returns>True if the file exists, false otherwise.</returns>
        public static bool CheckFileExists(string _path)
        {
            return onFileExists(_path);
        }

        /// <summary>
        /// Checks if a folder exists.
        /// </summary>
        /// <param name="_path">The folder path to check.</param>
        /// <returns>True if the folder exists, false otherwise.</returns>
        public static bool CheckFolderExists(string _path)
        {
            return onFolderExists(_path);
        }

        /// <summary>
        /// Reads a text file and returns its content.
        /// </summary>
        /// <param name="_path">The file path to read.</param>
        /// <returns>The content of the text file. Null if an error occurred.</returns>
        public static string ReadTextFile(string _path)
        {
            return onReadTextFile(_path);
        }

        /// <summary>
        /// Reads all lines from a specified text file.
        /// </summary>
        /// <param name="_path">The file path to read.</param>
        /// <returns>An array of strings containing all the lines from the specified file. Null if an error occurred.</returns>
        public static string[] ReadAllLines(string _path)
        {
            return onReadAllLines(_path);
        }

        /// <summary>
        /// Writes all lines to a specified text file.
        /// </summary>
        /// <param name="_path">The file path to write to.</param>
        /// <param name="_lines">The lines to write to the file.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool WriteAllLines(string _path, IEnumerable<string> _lines)
        {
            return onWriteAllLines(_path, _lines);
        }

        /// <summary>
        /// Writes a string to a text file.
        /// </summary>
        /// <param name="_path">The file path to write to.</param>
        /// <param name="_data">The string data to write to the file.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool WriteTextFile(string _path, string _data)
        {
            return onWriteTextFile(_path, _data);
        }

        /// <summary>
        /// Reads a data file and returns its content as a byte array.
        /// </summary>
        /// <param name="_path">The file path to read.</param>
        /// <returns>The content of the data file as a byte array. Null if an error occurred.</returns>
        public static byte[] ReadDataFile(string _path)
        {
            return onReadDataFile(_path);
        }

        /// <summary>
        /// Writes a byte array to a data file.
        /// </summary>
        /// <param name="_path">The file path to write to.</param>
        /// <param name="_data">The byte array to write to the file.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool WriteDataFile(string _path, byte[] _data)
        {
            return onWriteDataFile(_path, _data);
        }

        /// <summary>
        /// Copies a file to a new location.
        /// </summary>
        /// <param name="_from">The source file path.</param>
        /// <param name="_to">The destination file path.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool CopyFile(string _from, string _to)
        {
            return onCopyFile(_from, _to);
        }

        /// <summary>
        /// Copies a folder to a new location.
        /// </summary>
        /// <param name="_from">The source folder path.</param>
        /// <param name="_to">The destination folder path.</param>
        /// <param name="_excludeExt">The file extenstion to exclude from copy.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool CopyFolder(string _from, string _to, string _excludeExt = null)
        {
            return onCopyFolder(_from, _to, _excludeExt);
        }

        /// <summary>
        /// Moves a file to a new location.
        /// </summary>
        /// <param name="_from">The source file path.</param>
        /// <param name="_to">The destination file path.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool MoveFile(string _from, string _to)
        {
            return onMoveFile(_from, _to);
        }

        /// <summary>
        /// Moves a folder to a new location.
        /// </summary>
        /// <param name="_from">The source folder path.</param>
        /// <param name="_to">The destination folder path.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool MoveFolder(string _from, string _to)
        {
            return onMoveFolder(_from, _to);
        }

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <param name="_path">The file path to delete.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool DeleteFile(string _path)
        {
            return onDeleteFile(_path);
        }

        /// <summary>
        /// Deletes a folder.
        /// </summary>
        /// <param name="_path">The folder path to delete.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool DeleteFolder(string _path)
        {
            return onDeleteFolder(_path);
        }

        /// <summary>
        /// Creates a folder.
        /// </summary>
        /// <param name="_path">The folder path to create.</param>
        /// <returns>True if the operation was successful, false otherwise.</returns>
        public static bool CreateFolder(string _path)
        {
            return onCreateFolder(_path);
        }

        /// <summary>
        /// Returns the portable platform separators '/' for any given path. 
        /// </summary>
        /// <param name="_path">The path to convert.</param>
        /// <returns>The path using '/' as separator.</returns>
        public static string PlatformSafePath(string _path)
        {
            return onPlatformSafePath(_path);
        }

        /// <summary>
        /// Returns the folder of the specified path.
        /// </summary>
        /// <param name="_path">The file path.</param>
        /// <returns>The folder of the specified path, or null if path denotes a root directory.</returns>
        public static string FolderName(string _path)
        {
            return onFolderName(_path);
        }

        /// <summary>
        /// Returns a string with a modified trailing extension
        /// </summary>
        /// <param name="_path">The file path.</param>
        /// <param name="_extension">New file extension (as new ".extension" not "extension")</param>
        /// <returns>A copy of path with the extension property changed, or null if path is null. If extension is null, the returned string contains the specified path with its extension removed. If path has no extension, and extension is not null, the returned path string contains extension appended to the end of path.</returns>
        public static string ChangeExtension(string _path, string _extension)
        {
            return onChangeExtension(_path, _extension);
        }

        /// <summary>
        /// Returns the extension of the specified path string.
        /// </summary>
        /// <param name="_path">The file path.</param>
        /// <returns>The extension of the specified path.</returns>
        public static string GetExtension(string _path)
        {
            return onGetExtension(_path);
        }

        /// <summary>
        /// Returns the file name of the specified path string.
        /// </summary>
        /// <param name="_path">The file path.</param>
        /// <returns>The filename of the specified path, including the file extension</returns>
        public static string GetFileName(string _path)
        {
            return onGetFileName(_path);
        }

        /// <summary>
        /// Return a list of all file names contained within the specified folder path.
        /// </summary>
        /// <param name="_path">The folder path.</param>
        /// <returns>A list of filenames, including the file extension</returns>
        public static List<string> GetFileNamesFromFolder(string _path)
        {
            return onGetFileNamesFromFolder(_path);
        }

        /// <summary>
        /// Return a list of all folder names contained within the specified folder path.
        /// </summary>
        /// <param name="_path">The folder path.</param>
        /// <returns>A list of folder names</returns>
        public static List<string> GetFolderNamesFromFolder(string _path)
        {
            return onGetFolderNamesFromFolder(_path);
        }

        /// <summary>
        /// Save the project and return if the operation has succeeded.
        /// </summary>
        /// <param name="_onCompletion">A user callback that will tell you if the save has succeeded</param>
        public static void RequestProjectSave(Action<bool, Exception> _onCompletion = default)
        {
            onRequestProjectSave(_onCompletion);
        }

        public static FileStream NewFileStream(string _filename, FileMode fileMode)
        {
            return onNewFileStream(_filename, fileMode);
        }

        /// <summary>
        /// Other processes may still read the file unless a different share mode is given.
        /// </summary>
        public static FileStream NewFileStream(string _filename, FileMode fileMode, FileAccess fileAccess,
            FileShare fileShare = FileShare.Read)
        {
            return onNewFileStreamFull(_filename, fileMode, fileAccess, fileShare);
        }

        /// <summary>
        /// Path.Combine uses the OS separator, then '/' is forced: "a" and "b.txt" give "a/b.txt"
        /// on Windows too. A rooted later component drops the earlier ones.
        /// </summary>
        public static string PathCombine(params string[] _components)
        {
            return PlatformSafePath(Path.Combine(_components));
        }

        /// <summary>
        /// Does not go through the delegates and passes null through, so it works before setup.
        /// </summary>
        public static string ResourceReferencePath(string _path)
        {
            return _path?.Replace('\\', '/');
        }

        /// <summary>
        /// Except the stream factories, PlatformSafePath and the save request, each default catches
        /// every exception, prints it to the console and returns false or null.
        /// </summary>
        public static void SetDefaultFileFunctions()
        {
            // Shlwapi is only present on Windows; PathFileExists is true for folders too, so
            // PathIsDirectory separates the two checks.
            if (OperatingSystem.IsWindows())
            {
                onFileExists = _path =>
                {
                    try
                    {
                        return PathFileExists(_path) && !PathIsDirectory(_path);
                    }
                    catch (Exception _e)
                    {
                        Console.WriteLine(_e);
                        return false;
                    }
                };
                onFolderExists = _path =>
                {
                    try
                    {
                        return PathFileExists(_path) && PathIsDirectory(_path);
                    }
                    catch (Exception _e)
                    {
                        Console.WriteLine(_e);
                        return false;
                    }
                };
            }
            else
            {
                onFileExists = _path =>
                {
                    try
                    {
                        return File.Exists(_path);
                    }
                    catch (Exception _e)
                    {
                        Console.WriteLine(_e);
                        return false;
                    }
                };
                onFolderExists = _path =>
                {
                    try
                    {
                        return Directory.Exists(_path);
                    }
                    catch (Exception _e)
                    {
                        Console.WriteLine(_e);
                        return false;
                    }
                };
            }

            onReadTextFile = _path =>
            {
                try
                {
                    // FileShare.Read lets other readers in; opening fails, and null is returned,
                    // while another handle holds the file for writing.
                    using (var l_FileStream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var l_StreamReader = new StreamReader(l_FileStream))
                        {
                            return l_StreamReader.ReadToEnd();
                        }
                    }
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onWriteAllLines = (_path, _lines) =>
            {
                try
                {
                    File.WriteAllLines(_path, _lines);
                    return true;
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }
            };
            onReadAllLines = _path =>
            {
                try
                {
                    return File.ReadAllLines(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onWriteTextFile = (_path, _data) =>
            {
                try
                {
                    File.WriteAllText(_path, _data);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onReadDataFile = _path =>
            {
                try
                {
                    return File.ReadAllBytes(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onWriteDataFile = (_path, _data) =>
            {
                try
                {
                    File.WriteAllBytes(_path, _data);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onCopyFile = (_from, _to) =>
            {
                try
                {
                    // An existing destination file is overwritten.
                    File.Copy(_from, _to, true);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onCopyFolder = (_from, _to, _excludeExt) =>
            {
                try
                {
                    DirectoryCopy(_from, _to, _excludeExt);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onMoveFile = (_from, _to) =>
            {
                try
                {
                    // File.Move does not overwrite, so an existing destination makes this return
                    // false.
                    File.Move(_from, _to);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onMoveFolder = (_from, _to) =>
            {
                try
                {
                    // An existing destination folder makes the move fail and return false.
                    Directory.Move(_from, _to);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onDeleteFile = _path =>
            {
                try
                {
                    // File.Delete does not throw for a missing file, so that case still returns
                    // true.
                    File.Delete(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onDeleteFolder = _path =>
            {
                try
                {
                    // Recursive, so all contents go; a missing folder throws and returns false.
                    Directory.Delete(_path, true);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onCreateFolder = _path =>
            {
                try
                {
                    if (OperatingSystem.IsWindows() && 240 < _path.Length) // use extended length paths in new .NET
                    {
                        // Above 240 characters the \\?\ prefix is added; such paths skip
                        // normalization, so '/' must be turned into '\' for it to act as a
                        // separator.
                        if (!_path.StartsWith(@"\\?\"))
                        {
                            _path = @"\\?\" + _path;
                        }

                        _path = _path.Replace('/', '\\');
                    }

                    // Creates every missing parent and succeeds if the folder already exists.
                    Directory.CreateDirectory(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            // Only separators change; case, drive letters and ".." stay as given.
            onPlatformSafePath = _path => _path.Replace('\\', '/');
            onFolderName = _path =>
            {
                try
                {
                    return Path.GetDirectoryName(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onChangeExtension = (_path, _extension) =>
            {
                try
                {
                    return Path.ChangeExtension(_path, _extension);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onGetExtension = _path =>
            {
                try
                {
                    return Path.GetExtension(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onGetFileName = _path =>
            {
                try
                {
                    return Path.GetFileName(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onGetFileNamesFromFolder = _path =>
            {
                try
                {
                    return DefaultGetFileNamesFromFolder(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onGetFolderNamesFromFolder = _path =>
            {
                try
                {
                    return DefaultGetFolderNamesFromFolder(_path);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onRequestProjectSave = _onComplete =>
            {
                // nothing to do for the default file system
            };
            // The stream is returned open; the caller owns it and must dispose it.
            onNewFileStream = (_filename, _fileMode) => new FileStream(_filename, _fileMode);
            onNewFileStreamFull = (_filename, _fileMode, _fileAccess, _fileShare) =>
                new FileStream(_filename, _fileMode, _fileAccess, _fileShare);
        }

        /// <summary>
        /// Replaces only the delegates below; writes, copies, moves, deletes and stream factories
        /// keep what was set before, so SetDefaultFileFunctions should run first.
        /// </summary>
        public static void SetCaseInsensitiveFileIOFunctions()
        {
            var caseInsensitiveFileFinder = new CaseInsensitiveIO(new SystemIOAdapter());
            onFileExists = _path =>
            {
                try
                {
                    // Matched components are re-cased to the names on disk and unmatched ones kept
                    // literally; a null path throws in the lookup and is reported as absent.
                    return File.Exists(_path.ToCaseInsensitive());
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }
            };
            onFolderExists = _path =>
            {
                try
                {
                    return Directory.Exists(_path.ToCaseInsensitive());
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }
            };
            onReadTextFile = _path =>
            {
                try
                {
                    // Unlike the default reader, no share mode is given here.
                    return File.ReadAllText(_path.ToCaseInsensitive());
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onReadDataFile = _path =>
            {
                try
                {
                    return File.ReadAllBytes(_path.ToCaseInsensitive());
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onCreateFolder = _path =>
            {
                try
                {
                    // Existing components take their case from disk and missing ones stay as
                    // given, so "Assets/new" with "assets" on disk creates "assets/new" instead of
                    // a second folder.
                    var relativePath = caseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
                    if (relativePath == null)
                    {
                        // The lookup yields null only for an empty path or a missing starting
                        // directory.
                        relativePath = _path;
                    }
                    Directory.CreateDirectory(relativePath);
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return false;
                }

                return true;
            };
            onGetFileNamesFromFolder = _path =>
            {
                try
                {
                    return DefaultGetFileNamesFromFolder(_path.ToCaseInsensitive());
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
            onGetFolderNamesFromFolder = _path =>
            {
                try
                {
                    return DefaultGetFolderNamesFromFolder(_path.ToCaseInsensitive());
                }
                catch (Exception _e)
                {
                    Console.WriteLine(_e);
                    return null;
                }
            };
        }

        /// <summary>
        /// Copies recursively, overwriting existing files; the exclusion compares the extension
        /// exactly, including the dot and case, so ".tmp" skips "a.tmp" but not "a.TMP".
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, string _excludeExt = null)
        {
            // Get the subdirectories for the specified directory.
            var dir = new DirectoryInfo(sourceDirName);
            var dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!onFolderExists(destDirName))
            {
                // Goes through the replaceable delegates, so a custom folder check or creation
                // applies here as well.
                onCreateFolder(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var temppath = Path.Combine(destDirName, file.Name);
                if (_excludeExt == null || file.Extension != _excludeExt)
                {
                    file.CopyTo(temppath, true);
                    // CopyTo keeps the source timestamp; resetting it marks each copy as just
                    // written.
                    File.SetLastWriteTime(temppath, DateTime.Now);
                }
            }

            // Copy the subdirectories and their contents to the new location.
            foreach (var subdir in dirs)
            {
                var temppath = Path.Combine(destDirName, subdir.Name);
                // Recursion depth equals the folder nesting depth.
                DirectoryCopy(subdir.FullName, temppath, _excludeExt);
            }
        }

        /// <summary>
        /// Entries are full paths from FileInfo.FullName, not bare names; a missing folder throws,
        /// which the wrappers turn into null.
        /// </summary>
        public static List<string> DefaultGetFileNamesFromFolder(string _path)
        {
            var fileNames = new List<string>();
            var dir = new DirectoryInfo(_path);
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                fileNames.Add(file.FullName);
            }

            return fileNames;
        }

        public static List<string> DefaultGetFolderNamesFromFolder(string _path)
        {
            var folderNames = new List<string>();
            var dir = new DirectoryInfo(_path);
            // A missing folder yields an empty list rather than an exception, unlike the file
            // listing.
            if (CheckFolderExists(_path))
            {
                var folders = dir.GetDirectories();
                foreach (var folder in folders)
                {
                    folderNames.Add(folder.FullName);
                }
            }

            return folderNames;
        }

        /// <summary>
        /// CharSet.Auto selects the Unicode entry points on Windows.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool PathFileExists(string path);

        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool PathIsDirectory(string path);
    }

    public interface ISystemIO
    {
        bool EntryExists(string path);
        string[] GetEntriesNames(string path);
    }

    /// <summary>
    /// Each Decorate captures the current delegate, so it must already be set; decorating twice
    /// resolves the path twice.
    /// </summary>
    public static class CaseInsensitiveDecoration
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public static readonly CaseInsensitiveIO CaseInsensitiveFileFinder = new CaseInsensitiveIO(new SystemIOAdapter());

        public static void Decorate<TResult>(ref Func<string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = _path => oldFunc(ToCaseInsensitive(_path));
        }

        /// <summary>
        /// Only the first argument is treated as a path; the second passes through.
        /// </summary>
        public static void Decorate<TResult, TData>(ref Func<string, TData, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_path, _data) => oldFunc(ToCaseInsensitive(_path), _data);
        }

        /// <summary>
        /// Chosen over the TData overload when both arguments are strings, so both are resolved as
        /// paths.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_from, _to) => oldFunc(ToCaseInsensitive(_from), ToCaseInsensitive(_to));
        }

        /// <summary>
        /// Only the first two strings are resolved; the third, like the excluded extension of
        /// onCopyFolder, passes through unchanged.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, string, string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_from, _to, _) => oldFunc(ToCaseInsensitive(_from), ToCaseInsensitive(_to), _);
        }

        /// <summary>
        /// Fits the full stream factory: only the file name is resolved, mode, access and share
        /// pass through.
        /// </summary>
        public static void Decorate<TResult, TData1, TData2, TData3>(
            ref Func<string, TData1, TData2, TData3, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (_path, _arg1, _arg2, _arg3) => oldFunc(ToCaseInsensitive(_path), _arg1, _arg2, _arg3);
        }

        /// <summary>
        /// Returns null for an empty path and throws for null.
        /// </summary>
        public static string ToCaseInsensitive(this string _path)
        {
            return CaseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
        }
    }
}
