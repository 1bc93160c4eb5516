/*
 * Installs the delegate hooks on FileIO that the rest of the program calls for file and folder
 * work, choosing between a plain set and a case-insensitive set. Initialize installs the plain set
 * at once. Then, each time preferences load, it applies the CaseInsensitiveMode preference and
 * listens for later changes to that key. UpdateFromPreferences always copies the preference into
 * FileSystem.ConvertToCaseinsensitive, but it installs the case-insensitive hooks only off
 * Windows, so on Windows the plain set stays. Most read and query hooks expand macros in the path,
 * catch any exception, print it to the console and return false or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.Core.Utils.FileAPI;

public sealed class FileIOStrategiesManager
{
    public static void Initialize()
    {
        // The plain hooks go in before preferences exist, so FileIO works during startup; the
        // preference may replace them later.
        SetIDEFileIOFunctions();
        // This callback runs on every preferences load, and each run re-applies the setting and
        // registers the change handler.
        PreferencesManager.OnLoaded.DoEveryTime(() =>
        {
            UpdateFromPreferences();
            PreferencesManager.OnChange.DoEveryTime(SwitchFileIOFunctions);
        });
    }

    private static void SwitchFileIOFunctions(List<string> _changed)
    {
        // Only a change to this exact key triggers a switch; other keys in the same list are
        // ignored.
        if(_changed.Contains("machine.General Settings.CaseInsensitiveMode"))
        {
            UpdateFromPreferences();
        }
    }

    private static void UpdateFromPreferences()
    {
        var caseInsensitiveMode = PreferencesManager.Get<bool>("machine.General Settings.CaseInsensitiveMode", false);
        FileSystem.ConvertToCaseinsensitive = caseInsensitiveMode;
        // Example: with the preference true on Linux, the case-insensitive hooks go in and the
        // method returns. With it true on Windows, or false anywhere, control reaches
        // SetIDEFileIOFunctions.
        if(caseInsensitiveMode && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            SetCaseInsensitiveFileIOFunctions();
            return;
        }
        SetIDEFileIOFunctions();
    }

    public static void SetIDEFileIOFunctions()
    {
        // Called first so every hook below is laid over the defaults; hooks this method does not
        // assign, such as onGetFolderNamesFromFolder, keep whatever SetDefaultFileFunctions gives
        // them.
        FileIO.SetDefaultFileFunctions();

        // Macro expansion happens inside the try, so an expansion failure is handled like a
        // missing file: it is logged and answered with false.
        FileIO.onFileExists = _path =>
        {
            try
            {
                return  System.IO.File.Exists(MacroExpansion.Expand(_path));    
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        };
        FileIO.onFolderExists = _path =>
        {
            try
            {
                return  System.IO.Directory.Exists(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        };
        // Callers must treat null as failure; read errors such as a missing file or denied access
        // never reach them as exceptions.
        FileIO.onReadTextFile = _path =>
        {
            try
            {
                return System.IO.File.ReadAllText(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        FileIO.onReadDataFile = _path =>
        {
            try
            {
                return System.IO.File.ReadAllBytes(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        
        FileIO.onCreateFolder = _path =>
        {
            try
            {
                // On Windows, paths over 240 characters get the extended-length prefix so
                // CreateDirectory is not held to the legacy length limit, and slashes become
                // backslashes because prefixed paths skip normalization. Example: a 250-character
                // C:/x/... becomes \\?\C:\x\..., while a 200-character path is passed unchanged.
                if (OperatingSystem.IsWindows())
                {
                    // lfn path
                    if (_path.Length > 240)
                    {
                        if (!_path.StartsWith(@"\\?\"))
                        {
                            _path = @"\\?\" + _path;
                        }

                        _path = _path.Replace('/', '\\');
                    }
                }

                System.IO.Directory.CreateDirectory(_path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
            // True only when CreateDirectory returned without throwing; a folder that already
            // exists also counts as success.
            return true;
        };

        FileIO.onFolderName = _path =>
        {
            try
            {
                return System.IO.Path.GetDirectoryName(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        FileIO.onChangeExtension = (_path, _extension) =>
        {
            try
            {
                return System.IO.Path.ChangeExtension(MacroExpansion.Expand(_path),_extension);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        FileIO.onGetExtension = _path =>
        {
            try
            {
                return System.IO.Path.GetExtension(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        FileIO.onGetFileName = _path =>
        {
            try
            {
                return System.IO.Path.GetFileName(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        
        FileIO.onGetFileNamesFromFolder = _path =>
        {
            try
            {
                return FileIO.DefaultGetFileNamesFromFolder(MacroExpansion.Expand(_path));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };

        FileIO.onPlatformSafePath = _path => FileSystem.PlatformSafePath(_path);

        // The write, delete, move and copy hooks go through FileSystem rather than System.IO and
        // block on wait(); any FileError other than NoError becomes false.
        FileIO.onWriteTextFile = (_path,_data) => FileSystem.WriteText(_path, _data).wait() == FileError.NoError;
        FileIO.onWriteDataFile = (_path,_data) => FileSystem.WriteBinary(_path,_data).wait() == FileError.NoError;
        FileIO.onDeleteFile = (_path) => FileSystem.DeleteFile(_path,null,null,0,null).wait() == FileError.NoError;
        FileIO.onDeleteFolder = (_path) => FileSystem.DeleteDirectory(_path,null,null,0,null).wait() == FileError.NoError;
        FileIO.onMoveFile = (_from,_to) => FileSystem.MoveFile(_from, _to,null,null,0,null).wait() == FileError.NoError;
        FileIO.onMoveFolder = (_from,_to) => FileSystem.MoveDirectory(_from,_to ,null,null,0,null).wait() == FileError.NoError;
        FileIO.onCopyFile = (_from,_to) => FileSystem.CopyFile(_from, _to, null, null, 0, null, null).wait() == FileError.NoError;
        FileIO.onCopyFolder = (_from,_to,_excludeExt) => FileSystem.CopyDirectory(_from, _to, null, null, 0, null, _excludeExt).wait() == FileError.NoError;
        
        
        // Captured by the save hook below, this flag lives as long as that delegate, and each call
        // of this method starts a fresh one.
        bool saveNextFrame = false;
        FileIO.onRequestProjectSave = (_onComplete) =>
        {
            // Requests made while a save is already queued, or with no open project, do nothing,
            // and their _onComplete is never called. Example: three requests in one frame queue
            // one SaveProjectIncremental after the next layout pass, and only the first request's
            // callback is passed to it.
            if (!saveNextFrame && ProjectInfo.Current != null)
            {
                GUI.WindowManager.OnPostLayout.DoOnce(() =>
                {
                    IDE.SaveProjectIncremental(_onComplete);
                    // Cleared only after the save call, so a request that arrives during the save
                    // itself is still dropped.
                    saveNextFrame = false;
                });
                // Set after scheduling, so it is the queued save, not the caller, that clears the
                // flag.
                saveNextFrame = true;
            }
        };
    }
    
    public static void SetCaseInsensitiveFileIOFunctions()
    {
        // One finder is made per installation and is shared by the create-folder hook below.
        CaseInsensitiveIO caseInsensitiveFileFinder = new CaseInsensitiveIO(new SystemIOAdapter());

        // Only the hooks assigned here are replaced; the rest keep the delegates already
        // installed, normally the plain set from SetIDEFileIOFunctions. Each path is
        // macro-expanded first and then passed to CaseInsensitiveDecoration.ToCaseInsensitive.
        FileIO.onFileExists = _path =>
        {
            try
            {
                return  System.IO.File.Exists(CaseInsensitiveDecoration.ToCaseInsensitive(MacroExpansion.Expand(_path)));    
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        };
        FileIO.onFolderExists = _path =>
        {
            try
            {
                return  System.IO.Directory.Exists(CaseInsensitiveDecoration.ToCaseInsensitive(MacroExpansion.Expand(_path)));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        };
        FileIO.onReadTextFile = _path =>
        {
            try
            {
                return System.IO.File.ReadAllText(CaseInsensitiveDecoration.ToCaseInsensitive(MacroExpansion.Expand(_path)));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        FileIO.onReadDataFile = _path =>
        {
            try
            {
                return System.IO.File.ReadAllBytes(CaseInsensitiveDecoration.ToCaseInsensitive(MacroExpansion.Expand(_path)));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        
        FileIO.onCreateFolder = _path =>
        {
            try
            {
                // The lookup uses the unexpanded path. When no existing entry matches, the path is
                // used as written, so the folder is created with the caller's casing.
                var path = caseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
                if (path == null)
                {
                    path = _path;
                }
                
                if (OperatingSystem.IsWindows())
                {
                    // lfn path
                    if (path.Length > 240)
                    {
                        if (!path.StartsWith(@"\\?\"))
                        {
                            path = @"\\?\" + path;
                        }
                    }

                    // Unlike the plain hook, slashes are converted on Windows for every path
                    // length, not only for prefixed paths.
                    path = path.Replace('/', '\\');
                }

                System.IO.Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
            return true;
        };

        FileIO.onGetFileNamesFromFolder = _path =>
        {
            try
            {
                return FileIO.DefaultGetFileNamesFromFolder(CaseInsensitiveDecoration.ToCaseInsensitive(MacroExpansion.Expand(_path)));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
        
        FileIO.onGetFolderNamesFromFolder = _path =>
        {
            try
            {
                return FileIO.DefaultGetFolderNamesFromFolder(CaseInsensitiveDecoration.ToCaseInsensitive(MacroExpansion.Expand(_path)));
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        };
    }
}
