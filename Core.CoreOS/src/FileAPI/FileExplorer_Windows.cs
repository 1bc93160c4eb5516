/*
 * Opens Windows Explorer at a path, or opens a file with the program the shell associates with it.
 * OpenLocation walks up the given path until it finds something that exists, then builds the
 * explorer.exe argument from what it found. OpenFile hands the file name to the shell and only
 * logs when that fails.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Core.CoreOS.FileAPI
{
    public static class FileExplorer_Windows
    {
        public static void OpenLocation(string _path)
        {
            // Explorer needs backslashes, so "C:/a/b.txt" becomes "C:\a\b.txt". The loop then
            // strips trailing components until a file or directory exists, ending empty or null
            // when nothing on the path exists.
            var selected =  _path.Replace('/', '\\');
            while(!String.IsNullOrEmpty(selected) && (!File.Exists(selected) && !Directory.Exists(selected)))
            {
                selected = Path.GetDirectoryName(selected);
            }
            // The default argument, /select, opens the parent folder with the file highlighted.
            string arg = @"/select,""" + selected + @"""";
            if (!String.IsNullOrEmpty(selected))
            {
                // A directory is passed as a plain quoted path, so Explorer opens inside it rather
                // than selecting it.
                if ((File.GetAttributes(selected) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    arg = @"""" + selected + @"""";
                }
            }
            else
            {
                // When nothing on the path exists, Explorer opens rooted at the user's Documents
                // folder.
                arg = @"/root,""" + Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"""";
            }
            Process.Start("explorer.exe", arg);
        }

        public static void OpenFile(string _filename)
        {
            try
            {
                // Open using windows associated program. This includes launching exes.
                Process p = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        UseShellExecute = true,
                        FileName = _filename
                    }
                };
                // Any exception is caught and written to the console, so the caller never learns
                // that the open failed.
                p.Start();
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to open \"{0}\" Please check your file associations.", _filename);
            }
        }
    }
}
