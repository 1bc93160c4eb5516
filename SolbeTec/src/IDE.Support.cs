using System;
using System.Diagnostics;
using SolbeTec.Core.Utils;

namespace SolbeTec
{
	/// <summary>
	/// Opening web pages in the user's browser, reporting fatal errors (the error is logged at
	/// once and the main loop raises the "fatal_error" command on its next frame), input blocking.
	/// </summary>
	public static partial class IDE
	{
		private static bool RaiseFatalError = false;

		// #############################################################################################
		/// <summary>
		///		Open _url in the system's browser (xdg-open, open or the shell, through the OS).
		/// </summary>
		// #############################################################################################
		public static void OpenBrowser(string _url, bool _external = true)
		{
			try
			{
				Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true })?.Dispose();
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Critical, "Could not open {0}: {1}", _url, ex.Message);
			}
		}

		public static void OpenTormeViaBrowser(string _url)
		{
			OpenBrowser(_url, true);
		}

		// #############################################################################################
		/// <summary>
		///		Log a fatal error and have the main loop report it ("fatal_error") on its next frame.
		///		_breakPoint stops in an attached debugger.
		/// </summary>
		// #############################################################################################
		public static void FatalErrorWarning(string _message = null, string _stackTrace = null, Exception _e = null, bool _breakPoint = false)
		{
			string message = _message ?? _e?.Message ?? "Fatal error";
			Log.WriteLine(eLog.Critical, "Fatal Error: {0}{1}{2}", message, Environment.NewLine, _stackTrace ?? _e?.StackTrace ?? "");

			if (_breakPoint && Debugger.IsAttached)
				Debugger.Break();

			FatalErrorException = _e ?? new Exception(message);
			RaiseFatalError = true;
		}

		public static void FatalErrorWarning(string _message, string _stackTrace, bool _breakPoint)
		{
			FatalErrorWarning(_message, _stackTrace, null, _breakPoint);
		}

		// #############################################################################################
		/// <summary>
		///		Input to the IDE's windows is held while any blocker is active (InputBlocked), e.g.
		///		while a layout is restored; each BlockInput is ended by one UnblockInput.
		/// </summary>
		// #############################################################################################
		public static void BlockInput()
		{
			WindowManager.InputBlocked++;
		}

		public static void UnblockInput()
		{
			if (WindowManager.InputBlocked > 0)
				WindowManager.InputBlocked--;
		}
	}
}
