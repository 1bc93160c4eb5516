using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CorePlugins;
using CorePlugins.ErrorHandling;
using CorePlugins.FsIo;
using CorePlugins.Loading;
using CorePlugins.Loading.PluginLoaders;
using CorePlugins.Loading.PluginLoaders.Lazy;
using HotkeyPluginLoader;
using HotkeyPluginLoader.Classes;
using LanguagePluginLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SystemAndResourceEditorPluginLoader;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.PluginActions;
using SolbeTec.GUI.PluginActions.Implementation;
using Error = CorePlugins.ErrorHandling.Error;
using Log = SolbeTec.Core.Utils.Log;
using PluginLoadCollection = SolbeTec.Plugins.Loading.PluginLoadCollection;

#nullable enable
namespace SolbeTec.Plugins
{
	public static class PluginManager
	{
		public static class Macros
		{
			public const string BundlePath = "GmBundlePath_{0}";
			public const string PluginPath = "GmPluginPath_{0}";
		}

		public static IReadOnlyList<GmBundle> Bundles => CorePlugins.CorePlugins.Bundles;
		
		public static IEnumerable<GmBundle> LoadedBundles => Bundles.Where(bundle => bundle.IsLoaded);
		public static IEnumerable<GmPlugin> LoadedPlugins => LoadedBundles.SelectMany(bundle => bundle.Plugins);

		public static ResourceEditorManager ResourceEditorManager { get; } = new();

		// We might have updated some of the bundles after launch, so we keep a record of the bundles loaded
		// at launch time to support the find new plugins function
		public static IReadOnlyList<GmBundle> BundlesLoadedAtStartup { get; private set; }
		
		public static eStartupLoad StartupLoadMode { get; private set; }
		
		public static PluginLoadCollection UserLoadCollection { get; private set; }
		public static string UserPluginFilePath { get; private set; }

		internal static PluginPreferences Preferences { get; private set; }

		public static WeakEventStruct<BundlesLoadedDelegate> OnBundlesLoadedForFirstTime = new();
		public static WeakEventStruct<PluginBundleCallback> OnBundleLoaded = new();
		public static WeakEventStruct<PluginBundleCallback> OnBundleUnloaded = new();
		
		private const string StartupLoaders = "./StartupLoaders.gmplugin";
		private const string MinimumStartupLoaders = "./MinimumStartupLoaders.gmplugin";
		
		private const string StartupPlugin = "./Startup.gmplugin";
		private const string MinimumStartupPlugin = "./MinimumStartup.gmplugin";
		
		private const string UserPluginFileName = "user_plugins.json";
		
		public enum eStartupLoad
		{
			Default,	// load user specified plugins or fall back on plugin-loaders.json/plugins.json
			Startup,	// start up with default loaders and plugins, but don't load anything else
			MinimumStartup, // start up with minimum loaders and plugins, but don't load anything else
		}
		
		internal static bool Initialise()
		{
            Command.Initialise();
			
			CorePlugins.Log.LogImplementation = new CorePluginsLogger();
			CorePlugins.CorePlugins.ErrorQueue.WriteErrorsToLog = true;
			
			InitializePreferences();
			
			CorePlugins.CorePlugins.IsMasterBuild = true;
			
			// We have to route these through here because these events are raised very early, on the main IDE thread
			// during the splash screen before the docking manager has been initialised. When we add things to docked windows,
			// it can cause issues with invalid handles and we end up with an app that won't close
			CorePlugins.CorePlugins.OnBundleLoaded += (_bundle) => OnBundleLoaded.Throw(_bundle);
			CorePlugins.CorePlugins.OnBundleUnloaded += (_bundle) => OnBundleUnloaded.Throw(_bundle);
			
			// Must run before UserLoadCollection is set up so that a converted
			// user_plugins_beta.json is already in place as user_plugins.json.
			HandleUserPluginFileConversion();
			
			UserPluginFilePath = Path.Combine(
				Path.Combine(
					MacroExpansion.Expand("${system_directory}"),
					"Plugins"
				),
				UserPluginFileName);
			
			UserLoadCollection = new PluginLoadCollection();

			IDE.OnLicenseChanged.DoEveryTime(UpdateFeatureFlags);
			
			return true;
		}

		private static void UpdateFeatureFlags()
		{
			HashSet<string> enabled = [];
			var license = IDE.UserManager.GetLoginSession().License;
			
			// Entries are trimmed, so a list like "a, b" gives "a" and "b". An empty macro value
			// adds an empty string to the set.
			Array.ForEach(
				MacroExpansion.Expand("${feature_flags_enable}").Split(','),
				ff =>
				{
					ff = ff.Trim();
					enabled.Add(ff);
				}
			);
			
			// Licence-enabled features join the macro set; the set removes duplicates between the
			// two sources.
			Array.ForEach(license.GetEnabledFeatures().Keys.ToArray(),
				_feature => enabled.Add(_feature)
			);

			CorePlugins.CorePlugins.UpdateFeatureFlags(
				enabled.ToList(),
				license.GetDisabledFeatures().Keys.ToList(),
				IDE.CurrentUser.InternalDeveloper
			);
		}

		private static void HandleUserPluginFileConversion()
		{
			var userPluginDirectory = Path.Combine(
				MacroExpansion.Expand("${system_directory}"),
				"Plugins"
			);
			var oldStartupPluginsFile = Path.Combine(userPluginDirectory, "startup_plugins.json");
			var oldPluginBetaFile = Path.Combine(userPluginDirectory, "user_plugins_beta.json");
			var pluginFile = Path.Combine(userPluginDirectory, UserPluginFileName);
			
			void TryDeleteFile(string path)
			{
				try
				{
					File.Delete(path);
				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Critical, $"Error deleting user plugin file {path} - {e.Message}");
				}
			}

			if (Path.Exists(oldStartupPluginsFile))
			{
				TryDeleteFile(oldStartupPluginsFile);
			}

			// need to convert the file over from PluginLoadCollection to PluginToLoad
			if (Path.Exists(oldPluginBetaFile))
			{
				// An existing user_plugins.json takes priority; the beta file is then discarded
				// without conversion.
				if (Path.Exists(pluginFile))
				{
					TryDeleteFile(oldPluginBetaFile);
				}
				else
				{
					PluginLoadCollection converted = PluginLoadCollection.LoadFromFile(oldPluginBetaFile);
					converted?.SaveToFile(pluginFile);
					
					TryDeleteFile(oldPluginBetaFile);
				}
			}
		}

		private static void InitializePreferences()
		{
			// Ensure our specific preferences are loaded first. This seems a bit odd, but it'll guarantee that
			// our preferences are overwritten at load by ones in the temp file.
			//
			// It's a bit exceptional in this place, but there's no reason that onLoaded can't be called from a
			// different page/dll/whatever
			PreferencesManager.OnLoaded.DoOnce(
				() =>
				{
					PreferencesManager.Register(typeof(PluginPreferences));

					Preferences = PreferencesManager.Get<PluginPreferences>();
				});

			PreferencesManager.OnChange.DoEveryTime(
				(all_settings) =>
				{
					// Reloads only when a changed setting name contains ".Plugin.", so unrelated
					// changes keep the current preferences object.
					if (all_settings.Any(_s => _s.Contains(".Plugin.")))
					{
						Preferences = PreferencesManager.Get<PluginPreferences>();
					}
				});
		}

		public static bool LoadPlugins(out string errorMessage)
		{
			errorMessage = string.Empty;
			
			var loadType = DetermineStartupLoadType();
			StartupLoadMode = loadType;
			
			LoadMetadataFromInstall();
			LoadMetadataFromUserDirectories();
			
			switch (loadType)
			{
				case eStartupLoad.Startup:
				case eStartupLoad.Default:
					if (!DoFullLoad(loadType, out errorMessage))
						return false;
					break;
				
				case eStartupLoad.MinimumStartup:
					if (!DoMinimumLoad())
					{
						errorMessage = "SplashScreen_PluginVerySafeLoadFailed";
						return false;
					}
					break;

				default:
					Log.WriteLine(eLog.Critical, "Unknown Startup load type. Aborting.");
					return false;
			}

			// Only now can we swipe up the list of loaded bundle - we need a successful minimum or full load before we do
			// Minimum will modify that list internally so we don't have to worry about that, but we want to set
			// this only when those are loaded
			BundlesLoadedAtStartup = CorePlugins.CorePlugins.Bundles.Where(bundle => bundle.IsLoaded).ToList();
			
			return true;
		}
		
		private static bool DoMinimumLoad()
		{
			// This should always succeed
			var loaders = LoadAndValidatePluginsFromFiles(new List<string>
			{
				"./minimum-loaders.json"
			});

			if (loaders == null)
			{
				Log.WriteLine(eLog.Critical, "Failed loading minimum loader set. Aborting.");
				return false;
			}
			
			if (!LoadBundles(loaders))
			{
				Log.WriteLine(eLog.Critical, "Failed loading minimum loaders. Aborting.");
				return false;
			}
			
			// Callbacks are attached only after the loaders are loaded, since each one looks up a
			// loaded loader and quietly does nothing when it is absent.
			SetResourceEditorLoaderCallbacks();
			SetSystemLoaderCallbacks();
			SetLanguageLoaderCallbacks();
			
			GUIPluginHandler.TrySetup();
			HotkeyPluginHandler.TrySetup();
			
			// This one can fail if there are any workspace issues - the file we use to
			// come up in minimum load mode really should be fine though
			var plugins = LoadAndValidatePluginsFromFiles(new List<string>
			{
				"./minimum-plugins.json"
			});
			
			if (plugins == null)
			{
				Log.WriteLine(eLog.Critical, "Failed loading minimum plugin set. Aborting.");
				return false;
			}

			if (!LoadBundles(plugins))
			{
				Log.WriteLine(eLog.Critical, "Failed loading minimum plugins. Aborting.");
				return false;
			}

			// Automatically bring up the "Create a Bug Report" page as a reminder that this mode is for troubleshooting
			Command.execute("open_yy_create_bug_report");
			return true;
		}
		
		private static bool LoadFullLoaders()
		{
			var loaders = LoadAndValidatePluginsFromFiles(new List<string>
			{
				"./plugin-loaders.json"
			});

			if (loaders == null)
			{
				Log.WriteLine(eLog.Critical, "Failed loading loader set. Aborting.");
				return false;
			}
			
			if (!LoadBundles(loaders))
			{
				Log.WriteLine(eLog.Critical, "Failed loading loaders. Aborting.");
				return false;
			}
			
			SetResourceEditorLoaderCallbacks();
			SetSystemLoaderCallbacks();
			SetLanguageLoaderCallbacks();
			
			GUIPluginHandler.TrySetup();
			HotkeyPluginHandler.TrySetup();

			return true;
		}
		
		private static bool LoadOurPlugins()
		{
			var plugins = LoadAndValidatePluginsFromFiles(new List<string>
			{
				"./plugins.json"
			});
			
			if (plugins == null)
			{
				Log.WriteLine(eLog.Critical, "Failed loading our plugin set. Aborting.");
				return false;
			}

			if (!LoadBundles(plugins))
			{
				Log.WriteLine(eLog.Critical, "Failed loading our plugins. Aborting.");
				return false;
			}

			return true;
		}

		private static bool DoFullLoad(eStartupLoad loadType, out string errorMessage)
		{
			// Minimum mode must go through DoMinimumLoad, which reads different loader and plugin
			// files.
			if (loadType == eStartupLoad.MinimumStartup)
				throw new ArgumentException();
			
			errorMessage = string.Empty;
			
			if (!LoadFullLoaders())
			{
				// Loaders failing means even the default plugin set cannot be trusted, so the next
				// launch is dropped to the minimum set.
				WriteStartupLoadType(eStartupLoad.MinimumStartup);
				errorMessage = "SplashScreen_PluginSafeLoadFailed";
				return false;
			}

			var userFile = System.IO.Path.Join(
				MacroExpansion.Expand("${system_directory}"),
				"Plugins",
				"plugins.json"
			);
			
			// load the default plugins after we know the loaders are ok
			// Or if the user has specified Startup mode
			if (loadType == eStartupLoad.Startup || !File.Exists(userFile))
			{
				if (!LoadOurPlugins())
				{
					WriteStartupLoadType(eStartupLoad.MinimumStartup);
					errorMessage = "SplashScreen_PluginSafeLoadFailed";
					return false;
				}
				
				return true;
			}
			
			/*
			 * If we get here, it's because we're in the default load mode and the user has a file,
			 * so we can attempt to load everything in their file, but allow them to fall back on our plugins
			 * if theirs can't be loaded
			 */
			var lists = LoadAndValidatePluginsFromFiles(new List<string>
			{
				userFile,
				"./plugins.json"
			});

			// A null list falls back to the default plugins.json: no user bundle was loaded, and the
			// error message is set so the splash screen can report the fallback while startup continues.
			if (lists == null)
			{
				errorMessage = "SplashScreen_PluginLoadFailedFallback";
				Log.WriteLine(eLog.Critical, "Failed loading user plugin set.");
				if (!LoadOurPlugins())
				{
					WriteStartupLoadType(eStartupLoad.MinimumStartup);
					errorMessage = "SplashScreen_PluginSafeLoadFailed";
					return false;
				}
				return true; // ok to fall back to default plugins.json
			}

			// A bundle failing partway leaves earlier bundles loaded; the next launch is forced
			// into Startup mode, which skips the user file.
			if (!LoadBundles(lists))
			{
				errorMessage = "SplashScreen_PluginLoadFailedRestart";
				WriteStartupLoadType(eStartupLoad.Startup);
				Log.WriteLine(eLog.Critical, "Failed loading user plugins. Aborting.");
				return false;
			}
			
			return true;
		}
		
		private static IReadOnlyList<GmBundle>? LoadAndValidatePluginsFromFiles(IReadOnlyList<string> files)
		{
			var allBundles = new List<GmBundle>();
			foreach (var file in files)
			{
				if (LoadBundleListFromFile(file) is not {} bundleList)
					continue;
				
				// Keeps the first bundle seen for each name, so an entry in an earlier file wins
				// over a same-named entry in a later one. With files [user plugins.json,
				// ./plugins.json], a user's choice of a bundle overrides the install list, and
				// bundles only in the install list are still added.
				allBundles.AddRange(bundleList.Where(_x => allBundles.FirstOrDefault(_y => _y.Name == _x.Name) is null));
			}
			
			// Returns null when no file gave any bundle, whether the files were missing,
			// unreadable or held only unmatched entries, so callers treat that the same as a
			// dependency failure.
			if (!allBundles.Any())
				return null;
			
			// The returned list is the dependency load order, not file order; any graph error
			// discards every file's bundles and returns null rather than a partial list.
			return PluginDependencyGraph.TryFromBundles(allBundles).Match<IReadOnlyList<GmBundle>?>(
				(result) => result.LoadOrder,
				(error) =>
				{
					Log.WriteLine(eLog.Critical, $"Error validating plugin files {files} - the dependency" +
					                          $"graph is invalid");
					CorePlugins.CorePlugins.ErrorQueue.Enqueue(error);
					return null;
				});
		}
		
		private static IReadOnlyList<GmBundle>? LoadBundleListFromFile(string path)
		{
			if (!File.Exists(path))
			{
				Log.WriteLine(eLog.Critical, $"Failed loading plugin list '{path}' - the path does not exist.");
				return null;
			}
			
			var load = PluginLoadCollection.LoadFromFile(path);
			
			if (load is null)
			{
				Log.WriteLine(eLog.Critical, $"Failed loading plugin list '{path}' - the collection was null.");
				return null;
			}
			
			var bundles = new List<GmBundle>();
			foreach(var plugin in load)
			{
				// Entries are matched only against bundles whose metadata was already read, so
				// LoadMetadataFromInstall and LoadMetadataFromUserDirectories must run before any
				// list file is loaded. An unmatched entry is skipped and logged, not treated as
				// failure.
				if (Bundles.FirstOrDefault(b => plugin.MatchesBundle(b)) is not {} bundle)
				{
					// bundle not loaded for some reason
					Log.WriteLine(eLog.Critical, $"Failed loading plugin list '{path}' - no matching plugin" +
					                          $" was found for entry '{plugin}'.");
					continue;
				}
				bundles.Add(bundle);
			}
			
			return bundles;
		}
		
		private static bool LoadBundles(IReadOnlyList<GmBundle> bundles)
		{
			foreach (var bundle in bundles)
			{
				// these also require the queues to power the dialogs
				if (!CorePlugins.CorePlugins.LoadPluginBundle(bundle, false).Match(
					_ => true,
					failure =>
					{
						CorePlugins.CorePlugins.ErrorQueue.Enqueue(failure); 
						return false;
					}))
					return false;
			}

			return true;
		}
		
		/// <summary>
		/// Loads (masterwise) all bundle metadata from gmplugin files in the given directory.
		/// </summary>
		/// <param name="directory">The directory.</param>
		private static void LoadMetadataFromDirectory(string directory)
		{
			if (!Directory.Exists(directory))
				return;
			
			foreach(var filePath in Directory.EnumerateFiles(directory, "*.gmplugin", SearchOption.TopDirectoryOnly))
				CorePlugins.CorePlugins.LoadBundleFromMetadata(filePath, true);
		}

		/// <summary>
		/// Finds and loads (masterwise) all bundle metadata from gmplugin files in the given directory and all sub-directories. 
		/// </summary>
		/// <param name="directory">The directory.</param>
		private static void LoadMetadataFromSubdirectories(string directory)
		{
			if (!Directory.Exists(directory))
				return;

			// A sub-directory holding any .gmplugin file is treated as a bundle folder and not
			// searched further; only folders without one are searched deeper.
			foreach (var subdir in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
			{
				if (Directory.EnumerateFiles(subdir, "*.gmplugin", SearchOption.TopDirectoryOnly).Any())
					LoadMetadataFromDirectory(subdir);
				else
					LoadMetadataFromSubdirectories(subdir);
			}
		}
		
		/// <summary>
		/// Finds and loads (masterwise) all bundle metadata from gmplugin files in the install directory,
		/// and all sub-directories of it.
		/// </summary>
		private static void LoadMetadataFromInstall()
		{
			LoadMetadataFromDirectory(".");

			// The packages folder is only searched when a Plugins folder exists in the install
			// directory.
			if (Directory.Exists("./Plugins"))
			{
				LoadMetadataFromSubdirectories("./Plugins");
				LoadMetadataFromSubdirectories("./packages");
			}
		}

		/// <summary>
		/// Finds and loads (masterwise) all bundle metadata from gmplugin files in the local and system
		/// directories, and all sub-directories of them.
		/// </summary>
		private static void LoadMetadataFromUserDirectories()
		{
			var system = System.IO.Path.Combine(
				MacroExpansion.Expand("${system_directory}"),
				"Plugins"
			);
			var local = System.IO.Path.Combine(
				MacroExpansion.Expand("${local_directory}"),
				"Plugins"
			);

			// System is read before local; which copy wins for a duplicate bundle depends on
			// LoadBundleFromMetadata.
			LoadMetadataFromSubdirectories(system);
			LoadMetadataFromSubdirectories(local);
		}
		
		private static void SetResourceEditorLoaderCallbacks()
		{
			// Hooks the first matching loader only; calling this twice would attach the handlers
			// twice.
			if (PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is ResourceEditorPluginLoader)
				    is not ResourceEditorPluginLoader loader) return;
			
			loader.OnResourceEditorLoaded += ResourceEditorManager.RegisterResourceEditor;
			loader.OnResourceEditorUnloaded += ResourceEditorManager.UnregisterResourceEditor;
		}

		private static void SetSystemLoaderCallbacks()
		{
			if (PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is SystemPluginLoader)
				    is not SystemPluginLoader loader) return;
			
			loader.OnSystemLoaded += ResourceEditorManager.RegisterResourceEditor;
			loader.OnSystemUnloaded += ResourceEditorManager.UnregisterResourceEditor;
		}
		
		private static void SetLanguageLoaderCallbacks()
		{
			if (PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is LanguagePluginLoader.LanguagePluginLoader)
				    is not LanguagePluginLoader.LanguagePluginLoader loader) return;
			
			loader.OnLanguageLoaded += LanguagePluginManager.LoadLanguagePack;
			loader.OnLanguageUnloaded += LanguagePluginManager.UnloadLanguagePack;
		}
		
		private static eStartupLoad DetermineStartupLoadType()
		{
			var result = eStartupLoad.Default;

			try
			{
				var safeModeFilePath = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Plugins", "plugin_safe_mode");
				var userPluginFilePath = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Plugins", UserPluginFileName);
				var ourPluginFilePath = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Plugins", "plugins.json");

				// The safe-mode file is a one-shot request: it is deleted as soon as it is read,
				// so a launch after this one returns to Default unless a failure writes it again.
				if (Path.Exists(safeModeFilePath))
				{
					var text = File.ReadAllText(safeModeFilePath);
					File.Delete(safeModeFilePath);
					
					// these should not exist since we're in a bad state, so cleanup
					if (Path.Exists(userPluginFilePath))
						File.Delete(userPluginFilePath);

					if (Path.Exists(ourPluginFilePath))
						File.Delete(ourPluginFilePath);

					// The text is compared whole and case-insensitively against the enum names
					// written by WriteStartupLoadType; anything else, including surrounding
					// whitespace, leaves Default.
					if (string.Equals(text, "Startup", StringComparison.OrdinalIgnoreCase))
						result = eStartupLoad.Startup;
					else if (string.Equals(text, "MinimumStartup", StringComparison.OrdinalIgnoreCase))
						result = eStartupLoad.MinimumStartup;
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Critical, "Error loading start up load type: " + ex.Message);
			}

			return result;
		}

		private static void WriteStartupLoadType(eStartupLoad loadType)
		{
			try
			{
				string text = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Plugins", "plugin_safe_mode");
				if (!Directory.Exists(Path.GetDirectoryName(text)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(text));
				}

				// Writes the enum name, which DetermineStartupLoadType reads back on the next
				// launch. Failures are only logged, so the next launch may not change mode.
				File.WriteAllText(text, loadType.ToString());
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Critical, "Error writing to plugin safe mode file - " + ex.Message);
			}
		}

		// Callbacks - shut all the plugin stuff down
		public static void Quit()
		{
			ResourceEditorManager.Quit();
		}
		
		public static void DisablePlugin(string _typeName, bool _disable = true)
		{
			ResourceEditorManager.DisablePlugin(_typeName, _disable);
		}

		public delegate void BundlesLoadedDelegate();
		public delegate void PluginBundleCallback(GmBundle _bundle);
	}
}
