using System;
using System.Collections.Concurrent;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// What an output panel listens to: the kind of write, the stream, the key of the writer and
	/// the text (or CMD_Clear as key to clear the stream).
	/// </summary>
	public delegate void StudioConsoleWriteDelegate(eOutputType _type, eOutputStream _stream, Guid _key, object _text);

	/// <summary>
	/// The IDE's output: text written to a stream goes to the panels listening on OnWrite, and to
	/// the log.
	/// </summary>
	public static class StudioConsole
	{
		/// <summary>
		/// Sent as the key to tell the panels of a stream to clear.
		/// </summary>
		public static readonly Guid CMD_Clear = new Guid("6c6c6f63-0000-4000-8000-000000000001");

		public static WeakEventStruct<StudioConsoleWriteDelegate> OnWrite = new WeakEventStruct<StudioConsoleWriteDelegate>();

		/// <summary>
		/// Set by the output panel while one is open.
		/// </summary>
		public static bool HasActiveOutputPanel { get; set; }

		private static readonly ConcurrentDictionary<eOutputStream, Guid> ms_keys = new ConcurrentDictionary<eOutputStream, Guid>();

		/// <summary>
		/// The key every write to this stream is made under.
		/// </summary>
		public static Guid GetKey(eOutputStream _stream) => ms_keys.GetOrAdd(_stream, _ => Guid.NewGuid());

		public static void Clear(eOutputStream _stream)
		{
			OnWrite.Throw(eOutputType.WriteLine, _stream, CMD_Clear, string.Empty);
		}

		public static void Write(string _text) => Write(eOutputStream.Output, _text);

		public static void Write(eOutputStream _stream, string _format, params object[] _args)
		{
			Output(eOutputType.Write, _stream, GetKey(_stream), Format(_format, _args));
		}

		public static void Write(eOutputStream _stream, Guid _key, object _text)
		{
			Output(eOutputType.Write, _stream, _key, _text);
		}

		public static void WriteLine(string _format, params object[] _args) => WriteLine(eOutputStream.Output, _format, _args);

		public static void WriteLine(eOutputStream _stream, string _format, params object[] _args)
		{
			Output(eOutputType.WriteLine, _stream, GetKey(_stream), Format(_format, _args));
		}

		public static void WriteLine(eOutputStream _stream, Guid _key, object _text)
		{
			Output(eOutputType.WriteLine, _stream, _key, _text);
		}

		private static string Format(string _format, object[] _args)
		{
			if (_format == null || _args == null || _args.Length == 0)
				return _format ?? string.Empty;
			return string.Format(_format, _args);
		}

		private static void Output(eOutputType _type, eOutputStream _stream, Guid _key, object _text)
		{
			Log.WriteLine(eLog.Developer, "{0}", _text);
			OnWrite.Throw(_type, _stream, _key, _text);
		}
	}
}
