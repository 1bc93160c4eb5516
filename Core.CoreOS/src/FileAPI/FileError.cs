/*
 * Status codes and callback signatures for file operations. Zero means success, positive values
 * mean work still pending or in progress, and negative values are failures; OK and NoError share
 * 0.
 */
namespace Core.CoreOS.FileAPI
{
	public enum FileError
	{
		Pending = 2,
		Processing = 1,
		OK = 0,
		NoError = 0,
		FileNotFound = -1,
		Locked = -2,
		DirectoryNotFound = -3,
		PathTooLong = -4,
		Timeout = -5,
		Inaccessible = -6,
		Cancelled = -7,
		InvalidData = -8,
		InvalidRequest = -9,
		UnknownError = -10,
	}

	public delegate void FileOpCompleteCallback(object _result, object _userData = null);
	public delegate void FileOpErrorCallback(FileError _result, string _message, object _userData = null);
	public delegate void FileOpUpdateCallback(int _bytesRead, object _userData);
}
