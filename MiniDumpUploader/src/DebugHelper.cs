using System;

namespace MiniDumpUploader {
	/// <summary>
	/// Static helper class for logging status messages.
	/// </summary>
	class DebugHelper {
		/// <summary>
		/// True to enable logging, false to disable.
		/// </summary>
		public static bool Enabled = true;
		/// <summary>
		/// Function callback for provided messages.
		/// </summary>
		public static Action<string> LogCallback;
		/// <summary>
		/// Logs a message to the provided callback function.
		/// </summary>
		/// <param name="_msg"></param>
		public static void Log(string _msg) {
			// Enabled is checked before the callback so logging can be switched off even while a
			// callback stays set.
			if (!Enabled) {
				return;
			}
			// A null callback is allowed and drops the message silently.
			LogCallback?.Invoke(_msg);
		}
	}
}
