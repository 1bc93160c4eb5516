/*
 * Opens a path in the desktop's default handler by starting it through the shell; for a location
 * it first walks up to the nearest existing ancestor and opens that folder.
 */
using System.Diagnostics;
using IO = System.IO;

namespace Core.CoreOS.FileAPI;

public static class FileExplorer_Linux
{
	public static void OpenLocation( string _path )
	{
		string path = _path;
		while (!string.IsNullOrEmpty(path) && !IO.File.Exists(path) && !IO.Directory.Exists(path))
		{
			path = IO.Path.GetDirectoryName(path);
		}
		if (!string.IsNullOrEmpty(path))
		{
			// An existing file is swapped for its parent, so the folder holding it is opened; when
			// no ancestor exists, the Documents folder is opened.
			if ((IO.File.GetAttributes(path) & IO.FileAttributes.Directory) != IO.FileAttributes.Directory)
			{
				path = IO.Path.GetDirectoryName(path);
			}
		}
		else
		{
			path = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments);
		}
		Process.Start(new ProcessStartInfo(path){UseShellExecute = true});
	}

	public static void OpenFile(string _path)
	{
		Process.Start(new ProcessStartInfo(_path){UseShellExecute = true});
	}
}
