/*
 * Runs a language server as a child process and exposes its standard output and input as the
 * streams an LSP client reads from and writes to. Initialize resolves macros in the configured
 * path and arguments and starts the process. It can wrap the streams to echo traffic, forward
 * standard error to the studio console, and tell LanguageManager on the next pre-process pass.
 * Shutdown asks the process to close, kills it after about a second and clears the streams; it
 * also runs when the IDE process exits.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2;

public sealed class ProcessLanguageServer : ILanguageProvider
{
	public Stream ClientOut { get; private set; }

	public Stream ServerIn { get; private set; }

	public LspConfig Config { get; }

	public string RootDir { get; }
	
	/// <summary>
	/// False before Initialize and after Shutdown, since both leave process null.
	/// </summary>
	public bool IsRunning => process != null && !process.HasExited;
	
	private Process process;

	/// <summary>
	/// Forwards to the process, so it can be used only after Initialize has started one.
	/// </summary>
	public event EventHandler Exited
	{
		add
		{
			process.Exited += value;
		}
		remove
		{
			process.Exited -= value;
		}
	}

	public ProcessLanguageServer(LspConfig config, string rootDir)
	{
		this.Config = config;
		this.RootDir = rootDir;
	}

	public void Initialize()
	{
		// Calling Initialize again restarts the server: a running process is shut down first.
		if (process != null && !process.HasExited)
		{
			Shutdown();
		}

		string path = ResolveLanguageServerConfigMacros(Config.Path);
		string args = ResolveLanguageServerConfigMacros(Config.Args);

		// Standard error is redirected under the same condition as BeginErrorReadLine below, which
		// needs the redirect.
		var startInfo = new ProcessStartInfo(path, args)
		{
			CreateNoWindow = true,
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = Config.LogLevel <= LspLogLogLevel.Warning
		};

		process = Process.Start(startInfo);

		if (process == null || process.HasExited)
		{
			throw new InvalidOperationException("Failed to initialize LSP Server: " + Config.Scopes?.ToString());
		}

		// At Message level, every byte sent or received is echoed to the console through
		// ConsoleForwardStream.
		if (Config.LogLevel == LspLogLogLevel.Message)
		{
			this.ClientOut = new ConsoleForwardStream(process.StandardOutput.BaseStream, "CLIENT :: RECEIVE");
			this.ServerIn = new ConsoleForwardStream(process.StandardInput.BaseStream, "CLIENT :: SEND");
		}
		else
		{
			this.ClientOut = process.StandardOutput.BaseStream;
			this.ServerIn = process.StandardInput.BaseStream;
		}

		if (Config.LogLevel <= LspLogLogLevel.Warning)
		{
			// Lines are buffered until the console has an active output panel. The first line
			// after that flushes the backlog once and nulls it, and later lines go straight
			// through.
			StringBuilder sbBacklog = new StringBuilder();
			process.ErrorDataReceived += (_, e) =>
			{
				string dataLine = "SERVER :: " + e.Data;

				if (sbBacklog != null && !StudioConsole.HasActiveOutputPanel)
				{
					sbBacklog.AppendLine(dataLine);
				}
				else
				{
					if (sbBacklog != null)
					{
						StudioConsole.WriteLine(sbBacklog.ToString());
						sbBacklog = null;
					}

					StudioConsole.WriteLine(dataLine);
				}
			};
			process.BeginErrorReadLine();
		}

		WindowManager.OnPreProcess.DoOnce(_ =>
		{
			LanguageManager.OnServerInitialized.Throw(process);
		});

		// Needed for Exited to fire; the ProcessExit hook makes the child shut down when the IDE
		// exits.
		process.EnableRaisingEvents = true;
		AppDomain.CurrentDomain.ProcessExit += AppDomain_ProcessExit;
	}

	private string ResolveLanguageServerConfigMacros(string s)
	{
		if (string.IsNullOrWhiteSpace(s))
			return s;

		// "${Path:N}" becomes entry N of Config.Paths, itself resolved and made platform-safe. For
		// example, Paths ["${ConfigDir}/server.js"] turns "${Path:0}" into RootDir followed by
		// "/server.js". An index out of range leaves the text as it is.
		s = Regex.Replace(s, @"\$\{Path:(\d+)\}", match =>
		{
			int index = int.Parse(match.Groups[1].Value);
			if (index >= 0 && index < Config.Paths.Length)
			{
				return FileSystem.PlatformSafePath(ResolveLanguageServerConfigMacros(Config.Paths[index]));
			}

			return match.Value;
		});

		s = s.Replace("${LogLevel:String}", Config.LogLevel.ToString());
		s = s.Replace("${LogLevel:Integer}", ((int)Config.LogLevel).ToString());
		// ${WaitDebugger} is always replaced with nothing.
		s = s.Replace("${WaitDebugger}", "");

		string cacheNodePath = GMPMUtil.GetCacheNodePath(RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "node"));
		s = s.Replace("${NodePath}", cacheNodePath);

		s = s.Replace("${ConfigDir}", RootDir);

		return s;
	}

	public Task WaitForExitAsync()
	{
		if (process == null)
		{
			throw new InvalidOperationException();
		}

		return process.WaitForExitAsync();
	}

	public void Shutdown()
	{
		try
		{
			if (process != null)
			{
				process.CloseMainWindow();

				// Waits up to 1000 ms, checking every 10 ms, for a clean exit before killing the
				// process.
				var timer = Stopwatch.StartNew();

				while (!process.HasExited && timer.ElapsedMilliseconds < 1000)
				{
					System.Threading.Thread.Sleep(10);
				}

				if (!process.HasExited)
				{
					process.Kill();
				}

				process.Close();
			}
		}
		catch
		{
			// ignored
		}
		finally
		{
			// Runs even when stopping threw, because errors are swallowed; unhooking ProcessExit
			// and clearing process and streams makes IsRunning read false.
			AppDomain.CurrentDomain.ProcessExit -= AppDomain_ProcessExit;
			process = null;

			ClientOut = null;
			ServerIn = null;
		}
	}

	private void AppDomain_ProcessExit(object sender, EventArgs e)
	{
		Shutdown();
	}

	/// <summary>
	/// Passes every call through to the wrapped stream and writes the bytes read or written to the
	/// console as UTF-8, prefixing every line.
	/// </summary>
	public sealed class ConsoleForwardStream : Stream
	{
		private readonly Stream stream;
		private readonly string prefix;

		public ConsoleForwardStream(Stream stream, string prefix)
		{
			this.stream = stream;
			this.prefix = prefix;
		}

		public override void Flush()
		{
			this.stream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int result = this.stream.Read(buffer, offset, count);

			string readStr = new string(Encoding.UTF8.GetChars(buffer, offset, result));

			var readPrefix = prefix + " R :: ";
			// CR is dropped and each LF becomes CRLF plus the prefix, so "a\r\nb" logs as "CLIENT
			// :: RECEIVE R :: a" and "CLIENT :: RECEIVE R :: b" on two lines.
			StudioConsole.WriteLine(readPrefix + readStr.Replace("\r", "").Replace("\n", "\r\n" + readPrefix));

			return result;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return this.stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			this.stream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.stream.Write(buffer, offset, count);

			string readStr = new string(Encoding.UTF8.GetChars(buffer, offset, count));

			var writePrefix = prefix + " W :: ";
			StudioConsole.WriteLine(writePrefix + readStr.Replace("\r", "").Replace("\n", "\r\n" + writePrefix));
		}

		public override bool CanRead => stream.CanRead;

		public override bool CanSeek => stream.CanSeek;

		public override bool CanWrite => stream.CanWrite;

		public override long Length => stream.Length;

		public override long Position
		{
			get => stream.Position;
			set => stream.Position = value;
		}
	}
}
