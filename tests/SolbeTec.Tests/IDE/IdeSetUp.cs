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
	/// helpers and the system directory macro pointing at a fresh temp folder.
	/// </summary>
	internal static class IdeSetUp
	{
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
			return dir;
		}

		/// <summary>
		/// The resource kinds and their IDE adapters, as the first "ide_loaded" scan finds them,
		/// and the licence's module list (no user signed in).
		/// </summary>
		internal static void ScanResources()
		{
			SolbeTec.Resources.ResourceInfo.FindAllResources();
			SolbeTec.Resources.ResourceInfo.FindAllResourceAdapters();
			SolbeTec.Resources.GMProject.LicenseModules = new SolbeTec.LicenseModulesSource();
		}
	}
}
