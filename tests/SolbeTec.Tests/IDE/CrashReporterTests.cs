/*
 * Sets up the IDE with a fresh temp folder as its system directory and creates a Dumps folder
 * there. It then runs the crash reporter's start-up scan and waits for dump_pid to appear. Finally
 * it passes a caught exception to WriteStackDumpFile and checks the pid and call-stack files.
 */
using System;
using System.Diagnostics;
using System.IO;
using SolbeTec.FileAPI;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.IDE
{
	/// <summary>
	/// The crash reporter's start-up scan picks the dump folder; an exception caught later is
	/// written there as a stack dump the next start can report.
	/// </summary>
	[Collection("CoreUtilsMacros")]
	public class CrashReporterTests : IDisposable
	{
		private readonly string m_dir = IdeSetUp.Start("solbetec-crash-");

		public void Dispose()
		{
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}

		private static void Fail() => throw new InvalidOperationException("boom");

		[Fact]
		public void CaughtExceptionIsWrittenToTheDumpFolder()
		{
			Directory.CreateDirectory(Path.Combine(m_dir, "Dumps"));
			Environment.SetEnvironmentVariable("DOTNET_DbgMiniDumpName", null);

			CrashReporter.ProcessCrashDumps();
			var until = DateTime.UtcNow.AddSeconds(5);
			string pidFile = Path.Combine(m_dir, "Dumps", "dump_pid");
			// Ticking the file system lets queued file work run; the loop ends once dump_pid
			// exists or five seconds pass.
			do { FileSystem.Tick(false); } while (!File.Exists(pidFile) && DateTime.UtcNow < until);

			try { Fail(); }
			catch (Exception e) { CrashReporter.WriteStackDumpFile(e); }

			int pid = Process.GetCurrentProcess().Id;
			Assert.Equal(pid.ToString(), File.ReadAllText(pidFile).Trim());
			string[] lines = File.ReadAllLines(Path.Combine(m_dir, "Dumps", "gmdump_callstack." + pid + ".txt"));
			// The first line names the throwing method as Class.Method and the next holds the
			// message.
			Assert.Equal("CrashReporterTests.Fail", lines[0]);
			Assert.Contains("boom", lines[1]);
		}
	}
}
