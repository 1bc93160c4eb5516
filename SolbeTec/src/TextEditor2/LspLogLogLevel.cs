using Microsoft.Extensions.Logging;

namespace SolbeTec.TextEditor2
{
	/// <summary>
	/// The log levels an LSP config's LogLevel is compared with: Message, the most verbose, also
	/// echoes every message sent and received; up to Warning the server's stderr is shown.
	/// </summary>
	public static class LspLogLogLevel
	{
		public const LogLevel Message = LogLevel.Trace;
		public const LogLevel Warning = LogLevel.Warning;
	}
}
