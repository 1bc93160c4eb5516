/*
 * Checks that saved preferences are written to local_settings.json and load back after
 * PreferencesManager restarts, but only once the user is initialised with a salt.
 */
using System.IO;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	[Collection("CoreUtilsMacros")]
	public class PreferencesTests
	{
		[Fact]
		public void SavedPreferencesLoadBackForTheUser()
		{
			string dir = MacroAndProxyTests.SetUpSystemDirectory();
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			PreferencesManager.Initialise(dir);

			PreferencesManager.Set("machine.Tests.Answer", 42L);
			PreferencesManager.Set("machine.Tests.Name", "coreutils");
			PreferencesManager.Save(dir);
			// The write goes through the file system's task queue: tick until it lands.
			var until = System.DateTime.UtcNow.AddSeconds(10);
			do { FileSystem.Tick(false); } while (!File.Exists(Path.Combine(dir, "local_settings.json")) && System.DateTime.UtcNow < until);
			Assert.True(File.Exists(Path.Combine(dir, "local_settings.json")));

			// Quit and Initialise run again, so the values must now come from the file.
			PreferencesManager.Quit();
			PreferencesManager.Initialise(dir);
			// After a fresh Initialise the values are not available until InitialiseUser runs.
			Assert.Null(PreferencesManager.Get<string>("machine.Tests.Name", true));
			Assert.True(PreferencesManager.InitialiseUser(dir, "salt"));

			Assert.Equal(42L, PreferencesManager.Get<long>("machine.Tests.Answer"));
			Assert.Equal("coreutils", PreferencesManager.Get<string>("machine.Tests.Name"));
		}
	}
}
