/*
 * Checks that preferences saved to local_settings.json load back on a later start. Each test
 * saves, ticks the file system until the file appears, and then calls Quit and Initialise again.
 * The saved machine. values are readable only after InitialiseUser. The audio test also registers
 * the sound device setting before both the save and the reload, following the IDE's start order.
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
			// Saving goes through FileSystem, so it needs a backend here: the local one, on a
			// queue that runs one file task at a time.
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			PreferencesManager.Initialise(dir);

			PreferencesManager.Set("machine.Tests.Answer", 42L);
			PreferencesManager.Set("machine.Tests.Name", "coreutils");
			PreferencesManager.Save(dir);
			// The write goes through the file system's task queue: tick until it lands.
			var until = System.DateTime.UtcNow.AddSeconds(10);
			// Tick drives the queued write; the loop stops once the file exists or ten seconds
			// have passed.
			do { FileSystem.Tick(false); } while (!File.Exists(Path.Combine(dir, "local_settings.json")) && System.DateTime.UtcNow < until);
			Assert.True(File.Exists(Path.Combine(dir, "local_settings.json")));

			PreferencesManager.Quit();
			PreferencesManager.Initialise(dir);
			// Before InitialiseUser, the saved value is not there.
			Assert.Null(PreferencesManager.Get<string>("machine.Tests.Name", true));
			Assert.True(PreferencesManager.InitialiseUser(dir, "salt"));

			Assert.Equal(42L, PreferencesManager.Get<long>("machine.Tests.Answer"));
			Assert.Equal("coreutils", PreferencesManager.Get<string>("machine.Tests.Name"));
		}

		[Fact]
		public void TheChosenAudioDeviceIsKeptAndLoadsBackAtTheNextStart()
		{
			string dir = MacroAndProxyTests.SetUpSystemDirectory();
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			string key = SolbeTec.Sound.SoundDeviceManager.SelectedDevicePreference;
			PreferencesManager.Initialise(dir);
			// IDE.Initialise's registration, then the user's choice on the preferences page, saved
			SolbeTec.Sound.SoundDeviceManager.Initialise();
			PreferencesManager.Set(key, "Headphones");
			Assert.Equal("Headphones", PreferencesManager.GetSetting<string>(key));
			PreferencesManager.Save(dir);
			var until = System.DateTime.UtcNow.AddSeconds(10);
			do { FileSystem.Tick(false); } while (!File.Exists(Path.Combine(dir, "local_settings.json")) && System.DateTime.UtcNow < until);

			// the next start: registered again, then the user's settings loaded
			PreferencesManager.Quit();
			PreferencesManager.Initialise(dir);
			// Registration comes again before InitialiseUser, in the same order as a real start.
			SolbeTec.Sound.SoundDeviceManager.Initialise();
			Assert.True(PreferencesManager.InitialiseUser(dir, "salt"));
			Assert.Equal("Headphones", PreferencesManager.GetSetting<string>(key));
		}
	}
}
