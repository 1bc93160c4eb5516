using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Debug reports: each goes to the log with the place it came from, and stops in an attached
	/// debugger where it is a fault.
	/// </summary>
	public static class YYDebug
	{
		private static string Where(string _member, string _file, int _line)
		{
			string file = string.IsNullOrEmpty(_file) ? "" : Path.GetFileName(_file.Replace('\\', '/'));
			return $"{file}:{_line} ({_member})";
		}

		/// <summary>
		/// A layout file the code asked for could not be found.
		/// </summary>
		public static void MissingLayout(string _layoutName, [CallerMemberName] string _member = "", [CallerFilePath] string _file = "", [CallerLineNumber] int _line = 0)
		{
			Log.WriteLine(eLog.Critical, "Missing layout \"" + _layoutName + "\" at " + Where(_member, _file, _line));
		}

		public static void BreakDebugger(string _message = null, [CallerMemberName] string _member = "", [CallerFilePath] string _file = "", [CallerLineNumber] int _line = 0)
		{
			Log.WriteLine(eLog.Critical, "BreakDebugger at " + Where(_member, _file, _line) + (_message == null ? "" : ": " + _message));
			if (System.Diagnostics.Debugger.IsAttached)
				System.Diagnostics.Debugger.Break();
		}

		public static void Assert(bool _condition, string _message = null, [CallerMemberName] string _member = "", [CallerFilePath] string _file = "", [CallerLineNumber] int _line = 0)
		{
			if (!_condition)
				BreakDebugger("Assert failed" + (_message == null ? "" : ": " + _message), _member, _file, _line);
		}

		public static void PrintException(string _message, Exception _e, [CallerMemberName] string _member = "", [CallerFilePath] string _file = "", [CallerLineNumber] int _line = 0)
		{
			Log.WriteLine(eLog.Critical, (_message ?? "Exception") + " at " + Where(_member, _file, _line) + ": " + _e);
		}
	}
}
