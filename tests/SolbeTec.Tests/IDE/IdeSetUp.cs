using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;

namespace SolbeTec.Tests.IDE
{
	/// <summary>
	/// What the program has done before these jobs run: IDE's static set-up (BootstrapSDL2 touches
	/// it before any file system runs, so its account reader finds none), the file system, the file
	/// helpers, the system directory macro pointing at a fresh temp folder and the preferences kept there.
	/// </summary>
	internal static class IdeSetUp
	{
		private sealed class NoModules : SolbeTec.Resources.ILicenseModulesSource
		{
			public System.Collections.Generic.IEnumerable<string> Modules => System.Linq.Enumerable.Empty<string>();
		}

		internal static string Start(string _prefix)
		{
			try { FileSystem.Quit(); } catch (NullReferenceException) { }
			RuntimeHelpers.RunClassConstructor(typeof(SolbeTec.IDE).TypeHandle);
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
			SolbeTec.Resources.FileIO.SetDefaultFileFunctions();
			SolbeTec.Resources.MessageIO.SetDefaultMessageFunctions();

			string dir = Path.Combine(Path.GetTempPath(), _prefix + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			MacroExpansion.Initialise();
			MacroExpansion.Add("system_directory", dir);
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Initialise(dir);
			return dir;
		}

		/// <summary>
		/// The account code's step after a sign-in and its licence check (CheckCustomFeeds), with the user the
		/// sign-in made: the user's preferences load from _userDirectory (the start's ${user_directory}). No one
		/// signs in: the test starts at that step. Disposing puts the user back.
		/// </summary>
		internal static IDisposable SignedIn(string _userDirectory)
		{
			MacroExpansion.Add("user_directory", _userDirectory);
			global::A.UserAccountManager man = SolbeTec.IDE.UserManager;
			var user = man.GetCurrentUser();
			var salt = typeof(SolbeTec.Core.Utils.Preferences.PreferencesManager).GetField("m_encryptionSalt", BindingFlags.NonPublic | BindingFlags.Static);
			object userSalt = salt.GetValue(null);
			man.A(new SolbeTec.User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
			// no custom runtime feed or welcome text from the account (the hidden tables name every stored value "")
			man.bov.Remove(string.Empty);
			man.bqu.State = SolbeTec.User.eLoginState.CheckCustomFeeds;
			man.E();
			return new Undo(() => { man.A(user); salt.SetValue(null, userSalt); });
		}

		internal sealed class Undo : IDisposable
		{
			private readonly Action m_undo;
			public Undo(Action _undo) => m_undo = _undo;
			public void Dispose() => m_undo();
		}

		/// <summary>
		/// The resource kinds and their IDE adapters, as the first "ide_loaded" scan finds them,
		/// and a licence that grants no modules (the program's source gives none without a user).
		/// </summary>
		internal static void ScanResources()
		{
			SolbeTec.Resources.ResourceInfo.FindAllResources();
			SolbeTec.Resources.ResourceInfo.FindAllResourceAdapters();
			SolbeTec.Resources.GMProject.LicenseModules = new NoModules();
		}
	}
}
