/*
 * Routes warning, error, fatal-error, debug, info and IDE messages through static delegate fields
 * that a host can replace to redirect output. Each Show method passes its arguments unchanged to
 * the matching field. SetDefaultMessageFunctions fills all six fields with console writers that
 * put the message kind in front of the text. If a Show method is called while its field is still
 * null, it throws NullReferenceException, so handlers must be assigned before first use.
 */
using System;

namespace SolbeTec.Resources
{
	public static class MessageIO
	{
		// Define types for the delegates
		public enum IDEMessageType
		{
			Warning,
			Error,
			FatalError,
			Debug,
			Info,
			Console,
		}

		public delegate void ShowWarningDelegate(string _message);
		public delegate void ShowErrorDelegate(string _message);
		public delegate void ShowFatalErrorDelegate(string _message);
		public delegate void ShowDebugInfoDelegate(string _message);
		public delegate void ShowInfoDelegate(string _message);
		public delegate void ShowIDEMessageDelegate(IDEMessageType _type, string _title, string _message, string[] _args);

		// Declare the delegate variables
		public static ShowWarningDelegate onShowWarning;
		public static ShowErrorDelegate onShowError;
		public static ShowFatalErrorDelegate onShowFatalError;
		public static ShowDebugInfoDelegate onShowDebugInfo;
		public static ShowInfoDelegate onShowInfo;
		public static ShowIDEMessageDelegate onShowIDEMessage;

		// Message output functions

		public static void ShowWarning(string _message)
		{
			onShowWarning(_message);
		}

		public static void ShowError(string _message)
		{
			onShowError(_message);
		}

		public static void ShowFatalError(string _message)
		{
			onShowFatalError(_message);
		}

		public static void ShowDebugInfo(string _message)
		{
			onShowDebugInfo(_message);
		}

		public static void ShowInfo(string _message)
		{
			onShowInfo(_message);
		}

		public static void ShowIDEMessage(IDEMessageType _type, string _title, string _message, string[] _args)
		{
			onShowIDEMessage(_type, _title, _message, _args);
		}

		public static void SetDefaultMessageFunctions()
		{
			onShowWarning = (_message) => Console.WriteLine("Core Resources : Warning - " + _message);
			onShowError = (_message) => Console.WriteLine("Core Resources : Error - " + _message);
			onShowFatalError = (_message) => Console.WriteLine("Core Resources : Fatal Error - " + _message);
			onShowDebugInfo = (_message) => Console.WriteLine("Core Resources : Debug Info - " + _message);
			onShowInfo = (_message) => Console.WriteLine("Core Resources : Info - " + _message);
			// The IDE default prints the title, the message and the args joined by commas inside
			// parentheses. For example, title "Build", message "Done" and args {"a","b"} print
			// "Core Resources : IDE Message - Build : Done ( a, b )". A null args array makes
			// string.Join throw ArgumentNullException.
			onShowIDEMessage = (_type, _title, _message, _args) => Console.WriteLine("Core Resources : IDE Message - " + _title + " : " + _message + " ( " + string.Join(", ", _args) + " )");
		}
	}
}
