namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// What Log hands its messages to; Logger writes them to the console, a file and memory.
	/// </summary>
	public interface ILog
	{
		string LogFile { get; }

		void Initialise();
		void Write(eLog level, string text, params object[] list);
		void WriteLine(eLog level, string text, params object[] list);
		string GetLog();
	}
}
