/*
 * Checks that a file written to a watched folder and then deleted from it is reported through
 * FileSystem.OnFilesChanged. Changes are delivered only when FileSystem.Tick runs, so the test
 * polls with a sleep and a tick, up to 100 rounds of 50 ms each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	[Collection("CoreUtilsMacros")]
	public class FolderWatcherTests
	{
		[Fact]
		public void ChangeMadeOnDiskIsReportedOnTick()
		{
			// Uses a fresh temp folder as system_directory.
			string dir = MacroAndProxyTests.SetUpSystemDirectory();
			var local = new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI());
			FileSystem.Initialise(local);
			FileSystem.SetWatcherEventsDelay(50);
			local.FileWatcher.RegisterMonitoredDirectory(dir);
			var changed = new List<string>();
			var deleted = new List<string>();
			FilesChangedCallback onChanged = (c, d) => { changed.AddRange(c); deleted.AddRange(d); };
			FileSystem.OnFilesChanged.DoEveryTime(onChanged);

			string file = Path.Combine(dir, "room.yy");
			File.WriteAllText(file, "{}");
			for (int i = 0; i < 100 && !changed.Contains(file); i++)
			{
				Thread.Sleep(50);
				FileSystem.Tick(false);
			}
			File.Delete(file);
			for (int i = 0; i < 100 && !deleted.Contains(file); i++)
			{
				Thread.Sleep(50);
				FileSystem.Tick(false);
			}
			local.FileWatcher.UnregisterMonitoredDirectory(dir);
			// Keeps the callback reachable until here, in case the event holds it weakly.
			GC.KeepAlive(onChanged);

			Assert.Contains(file, changed);
			Assert.Contains(file, deleted);
		}
	}
}
