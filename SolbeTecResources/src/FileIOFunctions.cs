/*
 * Supplies the concrete implementations assigned to FileIO's delegate fields.
 * SetDefaultFileFunctions fills every field: existence checks use Shlwapi on Windows and System.IO
 * elsewhere, and most file and folder operations pass their paths through HandleLongPaths, catch
 * exceptions, print them to the console and return false or null instead of throwing.
 * SetCaseInsensitiveFileIOFunctions replaces only the existence, read, create-folder and listing
 * delegates with versions that first resolve each path's letter case against the disk.
 * DirectoryCopy and the two default listing helpers are shared by both setups.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;

namespace SolbeTec.Resources;

public static partial class FileIO
{
    #region "Extra functions for other code"
	/// <summary>
	/// Only swaps separators; case and any \\?\ prefix are left as they are, and a null path comes
	/// back as null through the ?. operator.
	/// </summary>
	public static string ResourceReferencePath(string _path)
	{
		return _path?.Replace('\\', '/');
	}
	#endregion

	#region "Long Path Hotfix"
	//Bugfix for long file paths
	public static string HandleLongPaths(string _path)
	{
		//Check is not null, platform check and check if length is longer than 240 characters.
		if (_path != null && OperatingSystem.IsWindows() && _path.Length > 240) {
			//Check if already preceeding, if not, handle
			if (!_path.StartsWith(@"\\?\")) {
				// The \\?\ prefix makes Windows skip path normalisation and the classic length
				// limit, and it requires backslashes, which is why the replace follows. Example: a
				// 250-character "C:/a/.../f.txt" becomes "\\?\C:\a\...\f.txt". Paths of 240
				// characters or fewer, and every path on other platforms, come back unchanged.
				_path = @"\\?\" + _path;
			}
			//Call the handler, just to make sure paths are proper
			_path = _path.Replace('/', '\\');
		}

		return _path;
	}
	#endregion
	#region "Function setting"
	/// <summary>
	/// Assigns every field in FileIO's Variables region, so calling it again also discards any
	/// earlier overrides, including the case-insensitive ones.
	/// </summary>
	public static void SetDefaultFileFunctions()
	{
		#region Set for Normal file functions
		// The platform is checked once, when the delegates are built, not on each call.
		if (OperatingSystem.IsWindows()) {
			onFileExists = (_path) => {
				try {
					_path = HandleLongPaths(_path);
					// PathFileExists is true for files and folders alike, so the PathIsDirectory
					// test is what tells them apart.
					return PathFileExists(_path) && !PathIsDirectory(_path);
				} catch (Exception e) {
					Console.WriteLine(e);
					return false;
				}
			};

			onFolderExists = (_path) => {
				try {
					_path = HandleLongPaths(_path);
					return PathFileExists(_path) && PathIsDirectory(_path);
				} catch (Exception e) {
					Console.WriteLine(e);
					return false;
				}
			};
		}
		else {
			onFileExists = (_path) => {
				try {
					// File.Exists returns false rather than throwing for invalid input, and no
					// long-path handling is applied on this branch.
					return File.Exists(_path);
				} catch (Exception e) {
					Console.WriteLine(e);
					return false;
				}
			};
			onFolderExists = (_path) => {
				try {
					return Directory.Exists(_path);
				} catch (Exception e) {
					Console.WriteLine(e);
					return false;
				}
			};
		}

		onReadTextFile = (_path) => {
			try {
				_path = HandleLongPaths(_path);
				// FileShare.Read lets other readers keep the file open; StreamReader honours a
				// byte-order mark and otherwise decodes UTF-8.
				using (FileStream fileStream = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					using (StreamReader streamReader = new(fileStream)) {
						return streamReader.ReadToEnd();
					}
				}
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onWriteAllLines = (_path, _lines) => {
			try {
				_path = HandleLongPaths(_path);
				File.WriteAllLines(_path, _lines);
				return true;
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
		};

		onReadAllLines = (_path) => {
			try {
				_path = HandleLongPaths(_path);
				return File.ReadAllLines(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onWriteTextFile = (_path, _data) => {
			try {
				_path = HandleLongPaths(_path);
				File.WriteAllText(_path, _data);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onReadDataFile = (_path) => {
			try {
				_path = HandleLongPaths(_path);
				return File.ReadAllBytes(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onWriteDataFile = (_path, _data) => {
			try {
				_path = HandleLongPaths(_path);
				File.WriteAllBytes(_path, _data);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onCopyFile = (_from, _to) => {
			try {
				_from = HandleLongPaths(_from);
				_to = HandleLongPaths(_to);
				// The true argument overwrites an existing destination file.
				File.Copy(_from, _to, true);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};
		// DirectoryCopy recurses through subfolders; an exception at any depth stops the rest of
		// the copy and yields false, while files already copied stay in place.
		onCopyFolder = (_from, _to, _excludeExt) => {
			try {
				DirectoryCopy(_from, _to, _excludeExt);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onMoveFile = (_from, _to) => {
			try {
				_from = HandleLongPaths(_from);
				_to = HandleLongPaths(_to);
				// This File.Move overload throws when the destination exists, so the delegate
				// returns false in that case.
				File.Move(_from, _to);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onMoveFolder = (_from, _to) => {
			try {
				_from = HandleLongPaths(_from);
				_to = HandleLongPaths(_to);
				Directory.Move(_from, _to);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onDeleteFile = (_path) => {
			try {
				_path = HandleLongPaths(_path);
				File.Delete(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onDeleteFolder = (_path) => {
			try {
				_path = HandleLongPaths(_path);
				// The true argument deletes the folder with all of its contents.
				Directory.Delete(_path, true);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};

		onCreateFolder = (_path) => {
			try {
				_path = HandleLongPaths(_path);
				// CreateDirectory also creates missing parent folders and succeeds when the folder
				// already exists.
				Directory.CreateDirectory(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};
		#endregion

		#region Set for Path Management
		onPlatformSafePath = (_path) => {
			// Example: "C:\\Data\\a.txt" becomes "C:/Data/a.txt". There is no try block here, so a
			// null path throws to the caller.
			return _path.Replace('\\', '/');
		};

		onFolderName = (_path) => {
			try {
				return Path.GetDirectoryName(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onChangeExtension = (_path, _extension) => {
			try {
				// Example: ("x.txt", ".md") gives "x.md"; a null extension removes the extension.
				return Path.ChangeExtension(_path, _extension);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onGetExtension = (_path) => {
			try {
				return Path.GetExtension(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onGetFileName = (_path) => {
			try {
				return Path.GetFileName(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};
		#endregion

		#region Miscellaneous
		onGetFileNamesFromFolder = (_path) => {
			try {
				return DefaultGetFileNamesFromFolder(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		onGetFolderNamesFromFolder = (_path) => {
			try {
				return DefaultGetFolderNamesFromFolder(_path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};

		// A no-op: the completion callback is never invoked.
		onRequestProjectSave = (_onComplete) => {
			//No project to save when in standalone
		};

		// Unlike the other delegates, stream creation has no try block, so IO errors reach the
		// caller, who owns and must dispose the returned stream.
		onNewFileStream = (_filename, _fileMode) => {
			return new(_filename, _fileMode);
		};

		onNewFileStreamFull = (_filename, _fileMode, _fileAccess, _fileShare) => {
			return new(_filename, _fileMode, _fileAccess, _fileShare);
		};
		#endregion
	}

	/// <summary>
	/// Replaces seven delegates; the other fields keep whatever was assigned earlier, so they must
	/// already be set, for example by SetDefaultFileFunctions.
	/// </summary>
	public static void SetCaseInsensitiveFileIOFunctions()
	{
		//Case insensitive finder
		CaseInsensitiveIO caseInsensitiveFileFinder = new(new SystemIOAdapter());


		#region File Exists
		onFileExists = (_path) => {
			try {
				// The resolver turns backslashes into '/', trims trailing slashes and swaps each
				// component for its on-disk spelling when a case-insensitive match exists.
				// Example: "data/Config.JSON" with data/config.json on disk becomes
				// "data/config.json". An empty path resolves to null, and File.Exists(null) is
				// false.
				string path = CaseInsensitiveDecoration.ToCaseInsensitive(_path);
				return File.Exists(path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
		};
		#endregion

		#region Folder Exists
		onFolderExists = (_path) => {
			try {
				string path = CaseInsensitiveDecoration.ToCaseInsensitive(_path);
				return Directory.Exists(path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
		};
		#endregion

		#region Read full text file
		onReadTextFile = (_path) => {
			try {
				string path = CaseInsensitiveDecoration.ToCaseInsensitive(_path);
				return File.ReadAllText(path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};
		#endregion


		#region Read full data file
		onReadDataFile = (_path) => {
			try {
				string path = CaseInsensitiveDecoration.ToCaseInsensitive(_path);
				return File.ReadAllBytes(path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};
		#endregion

		#region Create folder if not exist
		onCreateFolder = (_path) => {
			try {
				// An empty path resolves to null, so ??= falls back to the original argument. For
				// a new folder, the existing parents keep their disk spelling and the new parts
				// keep the given one: "Assets/NewDir" with "assets" on disk resolves to
				// "assets/NewDir", which CreateDirectory then builds.
				string path = caseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
				path ??= _path;
				Directory.CreateDirectory(path);
			} catch (Exception e) {
				Console.WriteLine(e);
				return false;
			}
			return true;
		};
		#endregion

		#region Get file names from folder
		onGetFileNamesFromFolder = (_path) => {
			try {
				// The folder is resolved before listing, and DefaultGetFileNamesFromFolder returns
				// the full paths of that folder's files, not of its subfolders.
				return DefaultGetFileNamesFromFolder(_path.ToCaseInsensitive());
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};
		#endregion

		#region OnGetFolderNamesFromFolder
		onGetFolderNamesFromFolder = (_path) => {
			try {
				return DefaultGetFolderNamesFromFolder(_path.ToCaseInsensitive());
			} catch (Exception e) {
				Console.WriteLine(e);
				return null;
			}
		};
		#endregion
	}

	#endregion
	#region "Folder Copy"
	//Standard Directory Copy found here: https://learn.microsoft.com/en-gb/dotnet/api/system.io.directory.move?view=netframework-4.8&redirectedfrom=MSDN
	static void DirectoryCopy(string sourceDirName, string destDirName, string _excludeExt = null)
	{
		//Get directory info
		DirectoryInfo dir = new DirectoryInfo(sourceDirName);
		DirectoryInfo[] dirs = dir.GetDirectories();

		//Make sure directory exists
		if (!dir.Exists) {
			// This propagates up through the recursive calls to the onCopyFolder delegate, which
			// reports it as false.
			throw new DirectoryNotFoundException(
				$"Source directory does not exist or could not be found: {sourceDirName}");
		}

		//Create directory if the one we want doesn't exist
		if (!onFolderExists(destDirName)) {
			// This goes through the delegate fields, so whichever setup is active decides how the
			// destination is created.
			onCreateFolder(destDirName);
		}
		if (!Directory.Exists(destDirName)) {
			// If the plain path is still missing, for example because a case-insensitive create
			// placed it under a parent spelled differently, the real spelling is resolved so the
			// files land in that folder.
			destDirName = CaseInsensitiveDecoration.ToCaseInsensitive(destDirName);
		}

		//Get files from the source directory
		FileInfo[] files = dir.GetFiles();
		foreach (FileInfo file in files) {
			//Combine into a proper path
			string tempPath = Path.Combine(destDirName, file.Name);

			//Bugfix for long file paths
			tempPath = HandleLongPaths(tempPath);

			//Check if excluding differs
			if (_excludeExt == null || file.Extension != _excludeExt) {
				// Existing files are overwritten. The != test is ordinal and case-sensitive, so
				// ".tmp" skips a.tmp but still copies a.TMP. The copy's write time is then set to
				// the current time.
				file.CopyTo(tempPath, true);
				//Change timestamp
				File.SetLastWriteTime(tempPath, DateTime.Now);
			}
		}

		//Recursive copying
		foreach (DirectoryInfo subdir in dirs) {
			// Subfolders are copied depth-first after this folder's files, each with the same
			// exclusion.
			string tempPath = Path.Combine(destDirName, subdir.Name);
			DirectoryCopy(subdir.FullName, tempPath, _excludeExt);
		}
	}
	#endregion

	#region Default Functions
	/// <summary>
	/// Lists only the files directly in the folder, as full paths; a missing folder throws, and the
	/// delegate wrappers turn that into null.
	/// </summary>
	public static List<string> DefaultGetFileNamesFromFolder(string _path)
	{
		List<string> paths = new();
		DirectoryInfo director = new(_path);

		FileInfo[] files = director.GetFiles();
		for (int iter = 0; iter < files.Length; iter++) {
			paths.Add(files[iter].FullName);
		}

		return paths;
	}

	public static List<string> DefaultGetFolderNamesFromFolder(string _path)
	{
		List<string> paths = new();
		DirectoryInfo director = new(_path);

		// Checks through the onFolderExists delegate, so a missing folder gives an empty list
		// instead of an exception.
		if (CheckFolderExists(_path)) {
			DirectoryInfo[] files = director.GetDirectories();
			for (int iter = 0; iter < files.Length; iter++) {
				paths.Add(files[iter].FullName);
			}
		}

		return paths;
	}
	#endregion
}
