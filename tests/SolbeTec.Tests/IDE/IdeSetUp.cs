using System;
using System.IO;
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
