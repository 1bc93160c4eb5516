using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Core.CoreOS.FileAPI;
using Xunit;

namespace SolbeTec.Tests.CoreOS
{
	/// <summary>
	/// The Linux file explorer and file dialogs run outside programs (xdg-open, zenity): stand-ins on
	/// PATH record the arguments they are given.
	/// </summary>
	[Collection("CoreOS PATH")]
	public sealed class FileApiTests : IDisposable
	{
		private readonly string m_dir = Directory.CreateTempSubdirectory("coreos").FullName;
		private readonly string m_oldPath = Environment.GetEnvironmentVariable("PATH");

		public FileApiTests()
		{
			Environment.SetEnvironmentVariable("PATH", m_dir + ":" + m_oldPath);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("PATH", m_oldPath);
			Directory.Delete(m_dir, true);
		}

		private string Args => Path.Combine(m_dir, "args");

		private void FakeProgram(string name, string output, int exitCode)
		{
			string script = Path.Combine(m_dir, name);
			// The script writes each argument on its own line to the args file and then prints
			// output through printf. A backslash-n in output therefore becomes a newline:
			// "/a/x.png|/b/y.jpg\\n" reaches the caller as the two paths and a line break. The
			// script then exits with exitCode.
			File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{Args}'\nprintf '{output}'\nexit {exitCode}\n");
			File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		}

		/// <summary>
		/// This polls up to 100 times at 50 ms, about five seconds, for the args file to appear. It
		/// then sleeps 50 ms more so the script can finish writing. If the file never appears,
		/// ReadAllLines throws.
		/// </summary>
		private string[] WaitForArgs()
		{
			for (int i = 0; i < 100 && !File.Exists(Args); i++)
				Thread.Sleep(50);
			Thread.Sleep(50);
			return File.ReadAllLines(Args);
		}

		[Theory]
		[InlineData("existing.txt")]
		[InlineData("missing/deeper/file.txt")]
		public void OpenFileExplorer_OpensTheNearestExistingFolder(string relative)
		{
			FakeProgram("xdg-open", "", 0);
			File.WriteAllText(Path.Combine(m_dir, "existing.txt"), "");

			new NativeFileAPI().OpenFileExplorerAtLocation(Path.Combine(m_dir, relative));

			// An existing file and a path whose folders do not exist are both expected to open
			// m_dir.
			Assert.Equal(new[] { m_dir }, WaitForArgs());
		}

		[Fact]
		public void OpenFileDialog_MultiSelect_RunsZenityAndSplitsTheFiles()
		{
			FakeProgram("zenity", "/a/x.png|/b/y.jpg\\n", 0);
			var dialog = new OpenFileDialog_Linux
			{
				Title = "Pick",
				MultiSelect = true,
				Filters = new List<Tuple<string, string>> { Tuple.Create("Images", "*.png;*.jpg"), Tuple.Create("Any", "*.png") },
			};
			object result = null;

			dialog.ShowDialog((files, _) => result = files, (error, _, _) => result = error);

			Assert.Equal(new List<string> { "/a/x.png", "/b/y.jpg" }, result);
			// The test expects the two given filters to become one "Supported files" filter with
			// the patterns joined by spaces, followed by a catch-all filter, rather than one
			// filter per entry.
			Assert.Equal(new[] { "--file-selection", "--title=Pick", "--multiple", "--separator=|",
				"--file-filter=Supported files | *.png *.jpg", "--file-filter=* | *" }, WaitForArgs());
		}

		[Fact]
		public void SaveFileDialog_Cancelled_ReportsCancelled()
		{
			FakeProgram("zenity", "", 1);
			object result = null;

			// A cancelled dialog is imitated as zenity exiting with code 1 and printing nothing.
			new SaveFileDialog_Linux().ShowDialog((file, _) => result = file, (error, _, _) => result = error);

			Assert.Equal(FileError.Cancelled, result);
		}
	}
}
