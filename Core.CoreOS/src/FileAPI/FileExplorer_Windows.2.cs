using System;
using System.Diagnostics;
using System.IO;

namespace Core.CoreOS.FileAPI
{
	public static class FileExplorer_Windows
	{
		/// <summary>
		/// "C:/a/b/gone.txt" becomes "C:\a\b\gone.txt". If only "C:\a\b" exists, that folder opens.
		/// When nothing exists up to the root, GetDirectoryName returns null and Documents opens
		/// instead.
		/// </summary>
		public static void OpenLocation(string _path)
		{
			// Canonicalise the path over to Windows format
			string path = _path.Replace('/', '\\');

			// Traverse to the nearest existent item (if it hasn't been deleted)
			while (!string.IsNullOrEmpty(path)
			       && !File.Exists(path)
			       && !Directory.Exists(path))
			{
				path = Path.GetDirectoryName(path);
			}

			string args = "/select,\"" + path + "\"";
			if (!string.IsNullOrEmpty(path))
			{
				// If the path is a directory rather than a file, then we must select the item in
				// the parent directory "root", otherwise it selects the "contents" of _this_ directory
				FileAttributes attr = File.GetAttributes(path);
				if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
				{
					args = "\"" + path + "\"";
				}
			}
			else
			{
				args = "/root,\"" + Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\"";
			}

			Process.Start("explorer.exe", args);
		}

		public static void OpenFile(string _filename)
		{
			try
			{
				Process p = new Process();
				// Shell execute opens the file with its associated application; .NET defaults it
				// to false. Failures are only logged to the console.
				p.StartInfo = new ProcessStartInfo()
				{
					UseShellExecute = true,
					FileName = _filename,
				};
				p.Start();
			}
			catch (Exception)
			{
				Console.WriteLine($"Failed to open \"{_filename}\" Please check your file associations.");
			}
		}
	}
}
