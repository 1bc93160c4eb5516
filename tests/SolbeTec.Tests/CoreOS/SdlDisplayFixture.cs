/*
 * Prepares SDL once for every class in the "CoreOS SDL" collection. The constructor keeps a
 * working DISPLAY, otherwise starts Xvfb on a free display number, otherwise selects SDL's dummy
 * video driver, and then maps the native libraries and initialises SDL. Dispose shuts SDL down
 * before it stops any Xvfb that the constructor started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Core.CoreOS.System;
using SDL2;
using Xunit;

namespace SolbeTec.Tests.CoreOS
{
	/// <summary>
	/// Starts SDL once for the CoreOS window tests: on the display there is, else on an Xvfb it starts,
	/// else on SDL's dummy video driver.
	/// </summary>
	public sealed class SdlDisplayFixture : IDisposable
	{
		/// <summary>
		/// Null unless this fixture started Xvfb, and only then does Dispose stop a server.
		/// </summary>
		private readonly Process m_xvfb;

		// SDL reads the C environment, which Environment.SetEnvironmentVariable does not change here
		[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "setenv")]
		private static extern int setenv(string name, string value, int overwrite);

		[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "kill")]
		private static extern int kill(int pid, int signal);

		private static void SetEnv(string name, string value)
		{
			Environment.SetEnvironmentVariable(name, value);
			setenv(name, value, 1);
		}

		public SdlDisplayFixture()
		{
			string display = Environment.GetEnvironmentVariable("DISPLAY");
			// A DISPLAY of ":1.0" becomes "1", so the check looks for the socket
			// /tmp/.X11-unix/X1; with no socket there is no usable server.
			if (string.IsNullOrEmpty(display) || !File.Exists("/tmp/.X11-unix/X" + display.TrimStart(':').Split('.')[0]))
			{
				if (File.Exists("/usr/bin/Xvfb"))
					m_xvfb = StartXvfb();
				if (m_xvfb == null)
					SetEnv("SDL_VIDEODRIVER", "dummy");
			}
			SetEnv("SDL_AUDIODRIVER", "dummy");
			FNADllMapper.Initialize(typeof(SDL).Assembly);
			FNADllMapper.Initialize(typeof(SDLExtra).Assembly);
			SystemPlatform.InitialiseSDL2();
		}

		private static Process StartXvfb()
		{
			// The first number tried is 90 plus the process id mod 50, so process 1234 starts at
			// 124. A number that already has a socket or a lock file is taken and is skipped.
			for (int display = 90 + Environment.ProcessId % 50; display < 200; display++)
			{
				if (File.Exists($"/tmp/.X11-unix/X{display}") || File.Exists($"/tmp/.X{display}-lock"))
					continue;
				var xvfb = Process.Start(new ProcessStartInfo("/usr/bin/Xvfb", $":{display} -screen 0 1280x1024x24 -nolisten tcp")
					{ RedirectStandardError = true, RedirectStandardOutput = true });
				// Both output streams are read and thrown away so that Xvfb cannot stall on a full
				// pipe.
				xvfb.ErrorDataReceived += (_, _) => { };
				xvfb.OutputDataReceived += (_, _) => { };
				xvfb.BeginErrorReadLine();
				xvfb.BeginOutputReadLine();
				for (int i = 0; i < 50 && !xvfb.HasExited; i++)
				{
					if (File.Exists($"/tmp/.X11-unix/X{display}"))
					{
						SetEnv("DISPLAY", $":{display}");
						return xvfb;
					}
					Thread.Sleep(100);
				}
				if (!xvfb.HasExited)
					xvfb.Kill();
			}
			return null;
		}

		public void Dispose()
		{
			SystemPlatform.Shutdown();
			if (m_xvfb != null && !m_xvfb.HasExited)
			{
				// SIGTERM, so that Xvfb removes its lock file and socket
				kill(m_xvfb.Id, 15);
				// Kill is the fallback when Xvfb has not exited five seconds after the signal.
				if (!m_xvfb.WaitForExit(5000))
					m_xvfb.Kill();
			}
		}
	}

	[CollectionDefinition("CoreOS SDL")]
	public sealed class SdlDisplayCollection : ICollectionFixture<SdlDisplayFixture>
	{
	}
}
