using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Runs an outside program: its output lines go to the given console stream (none for
	/// eOutputStream.None), to StdoutLines and to the hook builders; OnCompletion gets the exit
	/// code. The program path and arguments may hold ${macros}.
	/// </summary>
	public class CmdProcess
	{
		public delegate void OnCmdCompletion(int _exitCode);

		public WeakEventStruct<OnCmdCompletion> OnCompletion = new WeakEventStruct<OnCmdCompletion>();

		public string Process { get; set; }
		public string Args { get; set; }
		public eOutputStream OutputStream { get; set; }
		public List<string> StdoutLines { get; set; } = new List<string>();

		private readonly bool m_showCommandPrompt;
		private readonly Dictionary<string, string> m_environment;
		private readonly StringBuilder m_outputHookStdOut;
		private readonly StringBuilder m_outputHookStdErr;
		private System.Diagnostics.Process m_process;

		public CmdProcess(string _process, string _args, eOutputStream outputStream = eOutputStream.Output, bool showCommandPrompt = false,
			Dictionary<string, string> _environment = null, StringBuilder outputHookStdOut = null, StringBuilder outputHookStdErr = null)
		{
			Process = _process;
			Args = _args;
			OutputStream = outputStream;
			m_showCommandPrompt = showCommandPrompt;
			m_environment = _environment;
			m_outputHookStdOut = outputHookStdOut;
			m_outputHookStdErr = outputHookStdErr;
		}

		/// <summary>
		/// Nothing to set up on this platform.
		/// </summary>
		public static void Initialise()
		{
		}

		public bool isRunning => m_process != null && !m_process.HasExited;
		public bool HasExited => m_process != null && m_process.HasExited;
		public int ExitCode => m_process != null && m_process.HasExited ? m_process.ExitCode : -1;

		/// <summary>
		/// Runs the program to its end and returns its exit code (-1 when it could not start or
		/// ran past _timeoutMs, when that is above 0). With _captureOutput the output is read.
		/// </summary>
		public int Run(bool _captureOutput = true, string _workingDirectory = null, int _timeoutMs = 0)
		{
			if (!Start(_captureOutput, _workingDirectory))
				return -1;
			if (_timeoutMs > 0 && !m_process.WaitForExit(_timeoutMs))
			{
				Terminate();
				return -1;
			}
			m_process.WaitForExit();
			int code = m_process.ExitCode;
			OnCompletion.Throw(code);
			return code;
		}

		/// <summary>
		/// Starts the program and returns at once; the task ends with the exit code after
		/// OnCompletion ran.
		/// </summary>
		public Task<int> RunAsync(bool _captureOutput = true, string _workingDirectory = null)
		{
			if (!Start(_captureOutput, _workingDirectory))
			{
				OnCompletion.Throw(-1);
				return Task.FromResult(-1);
			}
			System.Diagnostics.Process process = m_process;
			return Task.Run(async () =>
			{
				await process.WaitForExitAsync().ConfigureAwait(false);
				int code = process.ExitCode;
				OnCompletion.Throw(code);
				return code;
			});
		}

		public void Terminate()
		{
			try
			{
				if (m_process != null && !m_process.HasExited)
					m_process.Kill(true);
			}
			catch (InvalidOperationException)
			{
			}
		}

		private bool Start(bool _captureOutput, string _workingDirectory)
		{
			string file = MacroExpansion.Expand(Process);
			string args = MacroExpansion.Expand(Args ?? "");
			var info = new ProcessStartInfo(file, args)
			{
				UseShellExecute = false,
				CreateNoWindow = !m_showCommandPrompt,
				RedirectStandardOutput = _captureOutput,
				RedirectStandardError = _captureOutput,
			};
			if (!string.IsNullOrEmpty(_workingDirectory))
				info.WorkingDirectory = _workingDirectory;
			if (m_environment != null)
				foreach (KeyValuePair<string, string> kv in m_environment)
					info.Environment[kv.Key] = kv.Value;

			if (m_showCommandPrompt && OutputStream != eOutputStream.None)
				StudioConsole.WriteLine(OutputStream, "{0}", file + " " + args);

			try
			{
				m_process = new System.Diagnostics.Process { StartInfo = info, EnableRaisingEvents = true };
				if (_captureOutput)
				{
					m_process.OutputDataReceived += (s, e) => OnLine(e.Data, m_outputHookStdOut, true);
					m_process.ErrorDataReceived += (s, e) => OnLine(e.Data, m_outputHookStdErr, false);
				}
				m_process.Start();
				if (_captureOutput)
				{
					m_process.BeginOutputReadLine();
					m_process.BeginErrorReadLine();
				}
				return true;
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "CmdProcess: cannot start {0}: {1}", file, e.Message);
				m_process = null;
				return false;
			}
		}

		private void OnLine(string _line, StringBuilder _hook, bool _stdout)
		{
			if (_line == null)
				return;
			lock (StdoutLines)
			{
				if (_stdout)
					StdoutLines.Add(_line);
				_hook?.AppendLine(_line);
			}
			if (OutputStream != eOutputStream.None)
				StudioConsole.WriteLine(OutputStream, "{0}", _line);
		}
	}
}
