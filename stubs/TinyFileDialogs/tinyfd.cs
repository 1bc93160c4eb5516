// Stand-in for tinyfiledialogs (the native library has no package): the three dialog calls the
// program makes, each shown by running Debian's zenity. Like the library, a call returns a pointer
// to a UTF-8 string that stays valid until the next call, or zero when the dialog was cancelled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

public static class tinyfd
{
	private static IntPtr ms_lastResult = IntPtr.Zero;
	private static readonly object ms_lock = new object();

	/// <summary>
	/// Several selected files come back separated by '|'.
	/// </summary>
	public static IntPtr tinyfd_openFileDialog(string aTitle, string aDefaultPathAndFile, int aNumOfFilterPatterns,
		string[] aFilterPatterns, string aSingleFilterDescription, int aAllowMultipleSelects)
	{
		var args = Start(aTitle, aDefaultPathAndFile);
		if (aAllowMultipleSelects != 0)
		{
			args.Add("--multiple");
			args.Add("--separator=|");
		}
		AddFilter(args, aNumOfFilterPatterns, aFilterPatterns, aSingleFilterDescription);
		return Run(args);
	}

	public static IntPtr tinyfd_saveFileDialog(string aTitle, string aDefaultPathAndFile, int aNumOfFilterPatterns,
		string[] aFilterPatterns, string aSingleFilterDescription)
	{
		var args = Start(aTitle, aDefaultPathAndFile);
		args.Add("--save");
		AddFilter(args, aNumOfFilterPatterns, aFilterPatterns, aSingleFilterDescription);
		return Run(args);
	}

	public static IntPtr tinyfd_selectFolderDialog(string aTitle, string aDefaultPath)
	{
		var args = Start(aTitle, aDefaultPath);
		args.Add("--directory");
		return Run(args);
	}

	private static List<string> Start(string title, string defaultPath)
	{
		var args = new List<string> { "--file-selection" };
		if (!string.IsNullOrEmpty(title))
			args.Add("--title=" + title);
		if (!string.IsNullOrEmpty(defaultPath))
		{
			// zenity opens a folder given with a trailing separator, and preselects a file otherwise
			args.Add("--filename=" + (Directory.Exists(defaultPath) ? Path.TrimEndingDirectorySeparator(defaultPath) + "/" : defaultPath));
		}
		return args;
	}

	private static void AddFilter(List<string> args, int count, string[] patterns, string description)
	{
		if (patterns == null || count <= 0)
			return;
		string list = string.Join(" ", patterns, 0, Math.Min(count, patterns.Length));
		args.Add("--file-filter=" + (string.IsNullOrEmpty(description) ? list : description + " | " + list));
		args.Add("--file-filter=* | *");
	}

	private static IntPtr Run(List<string> args)
	{
		var psi = new ProcessStartInfo("zenity")
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		foreach (string arg in args)
			psi.ArgumentList.Add(arg);

		string result = null;
		try
		{
			using var process = Process.Start(psi);
			process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode == 0)
				result = output.TrimEnd('\r', '\n');
		}
		catch (System.ComponentModel.Win32Exception)
		{
			// zenity is not installed: the dialog counts as cancelled
		}

		lock (ms_lock)
		{
			if (ms_lastResult != IntPtr.Zero)
				Marshal.FreeCoTaskMem(ms_lastResult);
			ms_lastResult = string.IsNullOrEmpty(result) ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(result);
			return ms_lastResult;
		}
	}
}
