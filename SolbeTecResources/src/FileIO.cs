/*
 * Exposes a static file and path API where nearly every public method forwards straight to a
 * replaceable delegate field, so the backing behaviour can be swapped at run time by assigning
 * those fields. Calling a wrapper before its field is assigned invokes a null delegate and throws
 * NullReferenceException, so a setup routine such as SetDefaultFileFunctions has to run first.
 * PathCombine is the one helper with its own logic: it joins with Path.Combine and then normalises
 * through the platform-safe-path delegate. Two Shlwapi imports back the Windows existence checks
 * that the default setup installs.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using System.IO;

namespace SolbeTec.Resources;

public static partial class FileIO
{
    #region "Delegates"
    /// <summary>
    /// The completion callback receives a success flag and any exception; it defaults to null so
    /// callers may ignore the outcome.
    /// </summary>
    public delegate void RequestProjectSaveDelegate(Action<bool, Exception> _onCompletion = null);
    /// <summary>
    /// These named delegate types have the same shape as Func&lt;string, string&gt; but are
    /// distinct types, so the ref Func overloads of CaseInsensitiveDecoration.Decorate cannot be
    /// applied to the fields that use them.
    /// </summary>
    public delegate string FolderNameDelegate(string _path);
    public delegate string ChangeExtensionDelegate(string _path, string _extension);
    public delegate string GetExtensionDelegate(string _path);
    public delegate string GetFileNameDelegate(string _path);
    public delegate string PlatformSafePathDelegate(string _path);
    #endregion

    #region "Variables"
    /// <summary>
    /// Backing delegates for the wrappers below; reassigning one changes the behaviour of every
    /// later call through its wrapper.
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
	/// <summary>
	/// The third argument is a file extension to skip while copying; null copies everything.
	/// </summary>
	public static Func<string, string, string, bool> onCopyFolder;
	public static Func<string, string, bool> onMoveFile;
	public static Func<string, bool> onDeleteFile;
	public static Func<string, string, bool> onMoveFolder;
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
	#endregion

	#region "C# Standard API calls (Some extra code for long file path handling or other stuff)"
	/// <summary>
	/// None of the wrappers checks its delegate for null, and failures are reported only as the
	/// assigned delegate reports them, as false, null or an exception.
	/// </summary>
	public static bool CheckFileExists(string _path) => onFileExists(_path);
	public static bool CheckFolderExists(string _path) => onFolderExists(_path);
	public static string ReadTextFile(string _path) => onReadTextFile(_path);
	public static string[] ReadAllLines(string _path) => onReadAllLines(_path);
	public static bool WriteAllLines(string _path, IEnumerable<string> _lines) => onWriteAllLines(_path, _lines);
	public static bool WriteTextFile(string _path, string _data) => onWriteTextFile(_path, _data);
	public static byte[] ReadDataFile(string _path) => onReadDataFile(_path);
	public static bool WriteDataFile(string _path, byte[] _data) => onWriteDataFile(_path, _data);
	public static bool CopyFile(string _from, string _to) => onCopyFile(_from, _to);
	/// <summary>
	/// The default copier compares _excludeExt with FileInfo.Extension, which includes the leading
	/// dot, so pass ".tmp" rather than "tmp".
	/// </summary>
	public static bool CopyFolder(string _from, string _to, string _excludeExt = null)
		=> onCopyFolder(_from, _to, _excludeExt);
	public static bool MoveFile(string _from, string _to) => onMoveFile(_from, _to);
	public static bool MoveFolder(string _from, string _to) => onMoveFolder(_from, _to);
	public static bool DeleteFile(string _path) => onDeleteFile(_path);
	public static bool DeleteFolder(string _path) => onDeleteFolder(_path);
	public static bool CreateFolder(string _path) => onCreateFolder(_path);
	public static string PlatformSafePath(string _path) => onPlatformSafePath(_path);
	public static string FolderName(string _path) => onFolderName(_path);
	public static string ChangeExtension(string _path, string _extension)
		=> onChangeExtension(_path, _extension);
	public static string GetExtension(string _path) => onGetExtension(_path);
	public static string GetFileName(string _path) => onGetFileName(_path);
	public static List<string> GetFileNamesFromFolder(string _path) => onGetFileNamesFromFolder(_path);
	public static List<string> GetFolderNamesFromFolder(string _path) => onGetFolderNamesFromFolder(_path);
	public static void RequestProjectSave(Action<bool, Exception> _onCompletion = null) 
		=> onRequestProjectSave(_onCompletion);
	public static FileStream NewFileStream(string _filename, FileMode fileMode) => onNewFileStream(_filename, fileMode);
	/// <summary>
	/// FileShare defaults to Read, which lets other readers open the file while this stream is
	/// open.
	/// </summary>
	public static FileStream NewFileStream(string _filename, FileMode fileMode, FileAccess fileAccess, FileShare fileShare = FileShare.Read)
		=> onNewFileStreamFull(_filename, fileMode, fileAccess, fileShare);

	#endregion

	#region "Windows API Calls"
	//Using Windows API here
	[DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool PathFileExists(string path);

	/// <summary>
	/// CharSet.Auto marshals the path as Unicode on Windows; both imports are called from the
	/// Windows branch of SetDefaultFileFunctions.
	/// </summary>
	[DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool PathIsDirectory(string path);
	#endregion

	#region "Other"
	/// <summary>
	/// Example on Windows: ("a", "b\\c") combines to "a\\b\\c", and the default platform-safe
	/// delegate then turns it into "a/b/c"; Path.Combine drops earlier parts when a later one is
	/// rooted.
	/// </summary>
	public static string PathCombine(params string[] _components) => PlatformSafePath(Path.Combine(_components));
	#endregion

}
