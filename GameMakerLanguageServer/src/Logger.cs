/*
 * Sends Microsoft.Extensions.Logging output to DebugLsp. The factory returns a new Logger for
 * every category name and ignores providers, and only messages at Warning or above are written.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GameMakerLanguageServer;

[PublicAPI]
public sealed class Logger : ILogger
{
	public static readonly LoggerFactory Factory = new();

	public sealed class LoggerFactory : ILoggerFactory
	{
		public ILogger CreateLogger(string categoryName)
		{
			return new Logger();
		}

		public void AddProvider(ILoggerProvider provider) { }
		public void Dispose() { }
	}

	private Logger() { }

	/// <summary>
	/// Scopes carry no state; the returned empty disposable does nothing when disposed.
	/// </summary>
	public IDisposable BeginScope<TState>(TState state) { return new System.Reactive.Disposables.CompositeDisposable(); }
	public bool IsEnabled(LogLevel logLevel) { return true; }
	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
		Func<TState, Exception?, string> formatter)
	{
		// Trace, Debug and Information messages are dropped here, although IsEnabled reports every
		// level as enabled.
		if (logLevel < LogLevel.Warning) return;

		DebugLsp.WriteLine(logLevel, "LOG: " + formatter(state, exception));
	}
}
