using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolbeTec.Tests.Startup
{
	/// <summary>
	/// The IDE's own Main, run in a child process as the README's start command runs it.
	/// </summary>
	public class ProgramStartTests
	{
		[Fact]
		public void StartStopsAtTheSignedConfigurationCheck()
		{
			// The program reads defaults/ beside itself; the "zh" region picks configuration-zh.json.
			var root = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
			var config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
			string dir = Path.Combine(root.FullName, "SolbeTec", "bin", config, "net10.0");
			string unsigned = Path.Combine(dir, "defaults", "configuration-zh.json");
			string home = Path.Combine(Path.GetTempPath(), "solbetec-start-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(home);
			File.WriteAllText(unsigned, "{ \"default_font\": \"DejaVu Sans\", \"Signature\": \"AAAA\" }");
			try
			{
				var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "SolbeTec.dll") + "\"")
				{
					WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
				};
				info.Environment["HOME"] = home;
				info.Environment["YYREGION"] = "zh";
				info.Environment["SDL_VIDEODRIVER"] = "dummy";
				info.Environment["SDL_AUDIODRIVER"] = "dummy";
				using var proc = Process.Start(info);
				var stderr = proc.StandardError.ReadToEndAsync();
				string output = proc.StandardOutput.ReadToEnd();
				Assert.True(proc.WaitForExit(60000));

				Assert.Contains("Critical Error: Configuration file not found defaults/configuration-zh.json", output + stderr.Result);
				// it ends there: the log, plugins and windows are never set up
				Assert.DoesNotContain("Initialise()", output);
				Assert.Equal(0, proc.ExitCode);
			}
			finally
			{
				File.Delete(unsigned);
				Directory.Delete(home, true);
			}
		}
	}
}
