/*
 * Verifies that the program's working folders exist and are usable by performing real file and
 * folder operations on them, and reports the first failure as an eFolderCheckError.
 * ValidateFolders builds a list of macro-named folders, each tagged with a mode suffix and a fatal
 * flag. It passes each one to CheckFolder and retries only the failures, for up to three passes.
 * CheckFolder uses the suffix to choose a full write/read/delete test, a read of existing files,
 * or a check for one named file. The Test helpers log a Critical line with a shared prefix and
 * return a specific code.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using System.Threading;

namespace SolbeTec.FileAPI
{
    public class PermissionChecker
    {
        /// <summary>
        /// Codes returned by every check; NoError is zero and each failure has its own value, so
        /// callers compare against NoError rather than testing ranges.
        /// </summary>
        public enum eFolderCheckError
        {
            NoError = 0,
            
            // a generic folder error
            FolderNotFound = 1,
            CantCreateFolder = 2,
            CantDeleteFolder = 3,
            CantReadFolder = 4,

            // Failure for test write/read/etc seeing IF we have permission
            CantWrite = 5,
            CantRead = 6,
            CantOpen = 7,
            CantClose = 8,
            CantCreate = 9,
            CantDelete = 10,

            NoFilesFound = 11,
            FileNotFound = 12,
        };

        /// <summary>
        /// Pairs a suffixed folder macro, such as "${system_directory}_RW", with whether its
        /// failure should set the caller's fatal flag.
        /// </summary>
        private class FolderItem
        {
            public FolderItem(string _folderPath, bool _fatal = false)
            {
                FolderPath = _folderPath;
                Fatal = _fatal;
            }

            public string FolderPath;
            public bool Fatal;
        }

        /// <summary>
        /// Null until ValidateFolders runs. Each pass refills it with the expanded paths that
        /// failed in that pass, so after return it holds only the last pass's failures.
        /// </summary>
        public static List<string> FailedPathList = null;

        /// <summary>
        /// Creates or overwrites the file, writes one line and closes it, with each stage in its
        /// own try block so the log names the step that failed. A close failure is reported as
        /// CantWrite because a StreamWriter flushes its buffered text on close, so the data may not
        /// have reached the file.
        /// </summary>
        static eFolderCheckError WriteTest(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);
            StreamWriter writer;
            try
            {
                writer = File.CreateText(_filename);
            }
            catch (Exception _ex)
            {

                Log.WriteLine(eLog.Critical, _ErrorText + "Can't create file {0} for writing in folder {1}.  {2}", Path.GetFileName(_filename), folder, _ex.Message);
                // When creation fails, the path is checked for a directory only to add a clearer
                // log line; any error from that extra check is swallowed so CantCreate is still
                // returned.
                try
                {
                    if ( Directory.Exists( _filename ) )
                    {
                        Log.WriteLine(eLog.Critical, _ErrorText + "Expected file '{0}' is actually a folder inside folder '{1}'.", Path.GetFileName(_filename), folder );
                    }
                }
                catch
                {

                }
                return eFolderCheckError.CantCreate;
            }

            try
            {
                writer.WriteLine("Hello World");
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't write to file in folder {0}.  {1}", folder, _ex.Message);
                try
                {
                    // The writer is closed even after a failed write so the handle is not left
                    // open, and a close error here is only logged because CantWrite is already the
                    // result.
                    writer.Close();
                }
                catch (Exception _ex2)
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "Can't write to file in folder {0}.  {1}", folder, _ex2.Message);
                }
                return eFolderCheckError.CantWrite;
            }

            try
            {
                writer.Close();
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't close file after writing in folder {0}.  {1}", folder, _ex.Message);
                return eFolderCheckError.CantWrite;
            }

            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Opens the file and reads a single byte into a 1024-byte buffer. An empty file passes,
        /// because Read then returns 0 instead of throwing, so this tests the permission to open
        /// and read rather than the content.
        /// </summary>
        static eFolderCheckError ReadTest(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);
            FileStream stream;
            byte[] buffer = new byte[1024];
            
            try
            {
                stream = File.OpenRead(_filename);
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't open file '{0}' to read in folder '{1}'.  {2}", Path.GetFileName(_filename), folder, _ex.Message);
                try
                {
                    if ( Directory.Exists( _filename ) )
                    {
                        Log.WriteLine(eLog.Critical, _ErrorText + "Expected file '{0}' is actually a folder inside folder '{1}'.", Path.GetFileName(_filename), folder );
                    }
                }
                catch
                {

                }
                return eFolderCheckError.CantOpen;
            }

            try
            {
                stream.Read(buffer, 0, 1);
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read from open file in folder {0}.  {1}", folder, _ex.Message);
                try
                {
                    stream.Close();
                }
                catch (Exception _ex2)
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "Can't close open file in folder {0}.  {1}", folder, _ex2.Message);
                }
                return eFolderCheckError.CantRead;
            }

            try
            {
                stream.Close();
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't close open file in folder {0}.  {1}", folder, _ex.Message);
                return eFolderCheckError.CantClose;
            }

            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Requires the file to exist first, since File.Delete does not throw for a missing file
        /// and deleting nothing would otherwise pass as success.
        /// </summary>
        static eFolderCheckError DeleteTest(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);

            try
            {
                if (!File.Exists(_filename))
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "Can't find expected file for deletion in folder {0}.", folder);
                    return eFolderCheckError.FileNotFound;
                }
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read contents of folder {0}.  {1}", folder, _ex.Message);
                return eFolderCheckError.CantReadFolder;
            }

            try
            {
                File.Delete(_filename);
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't delete file in folder {0}.  {1}", folder, _ex.Message);
                return eFolderCheckError.CantDelete;
            }

            // Checking for the file again after the delete catches one that is still present even
            // though no exception was raised.
            try
            {
                if (File.Exists(_filename))
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "File can not be deleted in folder {0}.", folder);
                    return eFolderCheckError.CantDelete;
                }
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read contents of folder {0}.  {1}", folder, _ex.Message);
                return eFolderCheckError.CantReadFolder;
            }

            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Removes a test file left by an earlier run so WriteTest starts fresh. An absent file
        /// gives NoError, and a present file that cannot be removed returns DeleteTest's code, such
        /// as CantDelete.
        /// </summary>
        static eFolderCheckError CleanUpFile(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);

            try
            {
                if (File.Exists(_filename))
                {
                    eFolderCheckError reason = DeleteTest(_filename, _ErrorText);

                    if (reason != eFolderCheckError.NoError)
                    {
                        Log.WriteLine(eLog.Critical, _ErrorText + "Previous Test file can not be removed, read only?");
                        return reason;
                    }
                }
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read contents of folder {0}.  {1}", folder, _ex.Message);
                return eFolderCheckError.CantReadFolder;
            }

            return eFolderCheckError.NoError;
        }


        /// <summary>
        /// The path's suffix selects the mode: "_R" reads existing files, "_F" requires one file,
        /// and any other path has "_RW" cut off and gets the full write test. _expandedPath is set
        /// before any return, so a caller can always report which path failed.
        /// </summary>
        public static eFolderCheckError CheckFolder(string _path, out string _expandedPath)
        {
            string ErrorText  = "Critical Error: ";
            string file1      = "IDE_Test_File.txt";
            string folder1    = "IDE_Test_Folder";
            string expanded   = null;
            bool   writeable  = false;
            bool   checkFile  = false;
            string fileToCheck = "";

            // For example, "${x}_R" becomes "${x}". Only reading an existing folder is tested, and
            // a missing folder is not created.
            if (_path.EndsWith("_R"))
            {
                writeable = true;
                int index = _path.IndexOf("_R");
                _path = _path.Remove(index);
            }
            else if (_path.EndsWith("_F"))
            {
                // The "_F" suffix names a file: "${dir}/a.txt_F" gives fileToCheck "${dir}/a.txt"
                // and _path "${dir}", so the folder is checked for existence before the file.
                writeable = true;
                checkFile = true;

                int index = _path.IndexOf("_F");
                _path = _path.Remove(index);
                fileToCheck = _path;
                _path = Path.GetDirectoryName(_path);
            }
            else
            {
                // Only this mode has writeable false, and that is what later allows a missing
                // folder to be created and the full write test to run.
                writeable = false;

                int index = _path.IndexOf("_RW");
                _path = _path.Remove(index);
            }

            expanded = MacroExpansion.Expand(_path);
            // For "_F" the out path is the expanded file; in the other modes fileToCheck stays
            // empty, which selects the expanded folder.
            _expandedPath = (fileToCheck != string.Empty ? MacroExpansion.Expand(fileToCheck) : expanded);
            // From here on _path is used only for log text. Replacing '$', '{' and '}' turns
            // "${system_directory}" into "__system_directory_", which gives the prefix Critical
            // Error: "__system_directory_" followed by four spaces.
            _path = _path.Replace('$', '_');
            _path = _path.Replace('{', '_');
            _path = _path.Replace('}', '_');

            ErrorText += "\"" + _path + "\"    ";
            bool fileExists = false;
            try
            {
                fileExists = Directory.Exists(expanded);
            }
            catch (Exception _ex)
            {
                Log.WriteLine(eLog.Critical, ErrorText + "Can't read contents of folder {0}.  {1}", expanded, _ex.Message);
                return eFolderCheckError.CantReadFolder;
            }

            // A missing folder fails in the "_F" and "_R" modes; only the "_RW" mode falls through
            // and tries to create it.
            if (!fileExists)
            {
                if (checkFile)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Folder '{0}' not found when looking for file {1}", expanded, fileToCheck);
                    return eFolderCheckError.FileNotFound;
                }
                else if (writeable == true)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Can't find folder {0}", expanded);
                    return eFolderCheckError.FolderNotFound;
                }
                
                // try to create the path
                try
                {
                    FileIO.CreateFolder(expanded);
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Can't create folder '{0}'.  {1}", expanded, _ex.Message);
                    return eFolderCheckError.CantCreateFolder;
                }
            }

            if (checkFile)
            {
                try
                {
                    // The expanded file path is tested, so any macro in fileToCheck is resolved
                    // first.
                    if (File.Exists(_expandedPath) == false)
                    {
                        Log.WriteLine(eLog.Critical, ErrorText + "File not found {0}. This file is required.", fileToCheck);
                        return eFolderCheckError.FileNotFound;
                    }
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Can't access file {0}.  {1}", fileToCheck, _ex.Message);
                    return eFolderCheckError.CantReadFolder;
                }           
            }
            else if (writeable == true)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(expanded);
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Can't read folder {0}.  {1}", expanded, _ex.Message);
                    // A failure to list the folder is reported as NoFilesFound rather than
                    // CantReadFolder.
                    return eFolderCheckError.NoFilesFound;
                }

                // how many attempts can we try to read, before giving up
                int attempts = 5;

                eFolderCheckError reason = eFolderCheckError.NoError;

                // Succeeds on the first file that can be read, and each unreadable file costs one
                // attempt. With seven unreadable files, five are tried and the sixth iteration
                // returns the code from the fifth failure. An empty folder returns NoError because
                // the loop never runs.
                foreach (string filename in files)
                {
                    if ( attempts <= 0 )
                    {
                        return reason;
                    }

                    reason = ReadTest(filename, ErrorText);

                    if ( reason != eFolderCheckError.NoError )
                    {
                        --attempts;
                    }
                    else
                    {
                        return eFolderCheckError.NoError;
                    }
                }

                return reason;
            }
            else
            {
                eFolderCheckError reason;

                // Test Write/Read/Delete 
                string filename = Path.Combine(expanded, file1);

                // Scratch-file cycle in the folder itself: clear any leftover, then write, read
                // back and delete, stopping at the first step that fails and returning its code.
                reason = CleanUpFile(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }

                reason = WriteTest(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }

                reason = ReadTest(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }

                reason = DeleteTest(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }

                // Test Folder Create / Delete
                string other = Path.Combine(expanded, folder1);

                // The same cycle is then repeated inside a newly created sub-folder, proving that
                // folders can be made and written into.
                try
                {
                    FileIO.CreateFolder(other);
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Can't create a folder inside folder '{0}'.  {1}", expanded, _ex.Message);
                    return eFolderCheckError.CantCreateFolder;
                }

                filename = Path.Combine(other, file1);

                reason = CleanUpFile(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }

                reason = WriteTest(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }                

                reason = ReadTest(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }
                
                reason = DeleteTest(filename, ErrorText);

                if (reason != eFolderCheckError.NoError)
                {
                    return reason;
                }

                try
                {
                    // Directory.Delete without the recursive flag needs an empty folder, and the
                    // DeleteTest just above has removed the scratch file from it.
                    Directory.Delete(other);
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Critical, ErrorText + "Can't delete folder inside folder '{0}'.  {1}", expanded, _ex.Message);
                    return eFolderCheckError.CantDeleteFolder;
                }
                
                // both test passed
                return eFolderCheckError.NoError;
            }

            // Reached only by the "_F" mode once its file is found; the other modes return from
            // inside their own branches.
            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Returns the first failure code of the last pass, or NoError. _fatalError is reset on
        /// every pass and ends true only if a folder marked fatal failed in the final pass.
        /// </summary>
        public static eFolderCheckError ValidateFolders(ref bool _fatalError, bool _checkUserFolders = false)
        {
            // set an exception on Mac OSX as Mac OSX gives an empty
            // string in "ApplicationData"

            eFolderCheckError result = eFolderCheckError.NoError;

            FailedPathList = new List<string>();
            
            List<FolderItem> folderList = new List<FolderItem>();

            // On macOS, when the ApplicationData path is empty, local_directory is registered
            // before it is checked below. It uses the expanded ".config/${program_dir_name}"
            // folder under MyDocuments if that folder exists, otherwise the unexpanded
            // "Library/Application Support" path under MyDocuments.
            if (OSType.MacOS == global::Core.CoreOS.System.Platform.OSType && string.Empty == Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
            {
                if (!Directory.Exists(MacroExpansion.Expand(RalvoVel.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".config", "${program_dir_name}"))))
                {
                    MacroExpansion.Add("local_directory", RalvoVel.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Application Support", "${program_dir_name}"));
                }
                else
                {
                    MacroExpansion.Add("local_directory", MacroExpansion.Expand(RalvoVel.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".config", "${program_dir_name}")));
                }
            }
            
            // The system, system cache and local folders are always checked and are fatal. With
            // _checkUserFolders, the temp, asset compiler cache, projects and IDE cache folders
            // are added as non-fatal, giving seven entries instead of three.
            folderList.Add(new FolderItem("${system_directory}_RW", true));
            folderList.Add(new FolderItem("${system_cache_directory}_RW", true));
            if (_checkUserFolders == true)
            {
                folderList.Add( new FolderItem("${temp_directory}_RW", false) );
            }
            folderList.Add(new FolderItem("${local_directory}_RW", true));
            if (_checkUserFolders == true)
            {
                folderList.Add(new FolderItem("${asset_compiler_cache_directory}_RW", false));
                folderList.Add(new FolderItem("${my_projects_directory}_RW", false));
                folderList.Add(new FolderItem("${ide_cache_directory}_RW", false));
            }

            int attempts = 3;

            // Up to three passes, and each pass rechecks only the folders that failed in the pass
            // before.
            for (int _attempt = 0; _attempt < attempts; ++_attempt)
            {
                _fatalError = false;
                result = eFolderCheckError.NoError;

                List<FolderItem> failedFolderList = new List<FolderItem>();
                FailedPathList.Clear();

                if (_attempt != 0)
                {
                    // we did NOT manage to read files/folders last time, sleep to allow resources to free up and try again
                    Log.WriteLine(eLog.Critical, "ValidateFolders retry " + _attempt );
                    // The 100 ms pause happens only before the second and third passes.
                    Thread.Sleep(100);
                }

                // foreach folder, see if we have permission to use it
                foreach (var folder in folderList)
                {
                    string expandedPath;

                    var reason = CheckFolder(folder.FolderPath, out expandedPath);
                    if (reason != eFolderCheckError.NoError)
                    {
                        // Only the first failing folder's code is kept as the result, but every
                        // failing folder is recorded for the next pass and in FailedPathList.
                        if (result == eFolderCheckError.NoError)
                        {
                            result = reason;
                        }

                        failedFolderList.Add(folder);
                        FailedPathList.Add(expandedPath);

                        if (folder.Fatal)
                        {
                            _fatalError = true;
                        }
                    }
                }

                // if we passed everything (first try, or on an attempt), exit
                if ( result == eFolderCheckError.NoError )
                {
                    return result;
                }

                // Folders that passed are dropped. For example, if only the local folder fails
                // among three fatal folders, the second pass checks just that one, and _fatalError
                // then reflects only it.
                folderList = new List<FolderItem>(failedFolderList);
            }

            return result;
        }

    }
}
