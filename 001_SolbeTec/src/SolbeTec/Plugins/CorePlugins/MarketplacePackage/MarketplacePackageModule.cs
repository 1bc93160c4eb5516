/*
 * Exposes IDE commands, through Function attributes, that import packages from the marketplace,
 * from local files or as project templates, and that create or update packages. Initialise stores
 * the IDE package and builds the static importer and exporter that every command calls, so it must
 * run before any command. The import commands build a PackageInfo, set its type from the file
 * extension, and hand it to the importer. Marketplace and local imports drop unknown extensions
 * silently, while template import passes them on. PluginInitialised loads marketplace preferences
 * and reloads them when related settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core;
using Core;
using Core.CoreOS;
using Core.CoreOS.Startup;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User;
using SolbeTec.User.Marketplace;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage
{
	[ModuleName("MarketplacePackage", "Marketplace package/gmez import/export handling")]
	internal class MarketplacePackageModule : IModule, IDisposable
	{
		// ---------------------------------------------------------------------------------------------
		// Members
		private		bool			disposed				= false;
		/// <summary>
		/// Assigned in Initialise and returned by Package.
		/// </summary>
		private		ModulePackage	m_ide					= null;
		private		MarketplacePackageModule ms_instance	= null;
		
		/// <summary>
		/// Static, so every instance shares the importer and exporter created by the last
		/// Initialise that got past the instance check.
		/// </summary>
		private	static	PackageExporter		ms_packageExporter;
		private	static	PackageImporter		ms_packageImporter;

		private class PackageToInstall
		{
			public PackageImporter							importer;
			public PackageInfo								info;
			public bool										isLocalFile;
			public MarketplaceDownload.DownloadResult		result;
			public MarketplaceDownload.DownloadProgress		progress;
		};
		private static Queue<PackageToInstall>				ms_importQueue = new Queue<PackageToInstall>();

		// ---------------------------------------------------------------------------------------------
		internal const		string			kPackageExtension					= ".yymps";		// Standard GMS2 packages
		internal const		string			kGMS2PackageExtension				= ".yymp";		// Solitary asset packages using kinda gms1 style naming
		internal const		string			k1xPackageExtension					= ".gmez";		// Standard GMS1 packages
		
		// ---------------------------------------------------------------------------------------------
		public ModulePackage Package
		{
			get
			{
				return m_ide;
			}
		}

		// ---------------------------------------------------------------------------------------------
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;

			// When an instance is already recorded, this module deactivates itself and returns
			// before creating anything, though m_ide has already been assigned above.
			if (ms_instance != null)
			{
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}
		    
			ms_instance = this;

			// Create the importer/exporter
			ms_packageImporter = new PackageImporter(_ide.WindowManager);
			ms_packageExporter = new PackageExporter(_ide.WindowManager);
		}

		/// <summary>
		/// Stays null until PluginInitialised has run.
		/// </summary>
		internal static MarketplacePreferences MarketplaceSettings
		{
			get; private set;
		}

		public static void PluginInitialised()
		{
			MarketplaceSettings = PreferencesManager.Get<MarketplacePreferences>();

			// The handler gets the names of the changed settings and refetches only if one
			// contains the case-sensitive substring "Marketplace". Each call to PluginInitialised
			// adds one more handler.
			PreferencesManager.OnChange += (List<string> _settings) =>
			{
				if (_settings.Any(_s => _s.Contains("Marketplace")))
				{
					MarketplaceSettings = PreferencesManager.Get<MarketplacePreferences>();
				}
			};
		}

		internal static void SendPackageImportAnalytic(string _packageName)
		{
			// Null or empty names send nothing. Otherwise the payload is a flat key/value array.
			if (string.IsNullOrEmpty(_packageName) == false)
			{
				string[] message = { "package_name", _packageName };
				IDE.Analytics_Send("marketplace_import", message);
			}
		}

		public static String GetPackageFolder()
		{
			// The macro in the first segment is left unexpanded here.
			return RalvoVel.Combine("${user_directory}", "Marketplace", "Packages");
		}

		// ---------------------------------------------------------------------------------------------
		PackageInfo.ePackageType PackageTypeFromFilename(String _filename)
		{
			// Lowercasing lets "Pack.YyMp" match ".yymp" and become YYMP. The constants carry
			// their leading dot, so the extension is compared with it.
			String ext = RalvoVel.GetExtension(_filename).ToLower();
			PackageInfo.ePackageType packageType = PackageInfo.ePackageType.Unknown;
			switch (ext)
			{
			case kPackageExtension:		packageType = PackageInfo.ePackageType.YYMPS;		break;
			case kGMS2PackageExtension:	packageType = PackageInfo.ePackageType.YYMP;		break;
			case k1xPackageExtension:	packageType = PackageInfo.ePackageType.GMEZ;		break;

			// Any other extension leaves the type Unknown, which the import commands check before
			// importing.
			default: break;
			}

			return packageType;
		}
		
		// ---------------------------------------------------------------------------------------------
		[Function("import_marketplace_package", "", "import marketplace package", "command")]
		public void ImportPackage(String _packageId, String _filename, String _displayName, bool _allAssets)
		{
			var packageInfo = new PackageInfo(_packageId, _filename, _displayName);
			packageInfo.PackageType = PackageTypeFromFilename(_filename);

			if (packageInfo.PackageType != PackageInfo.ePackageType.Unknown)
			{
				// Analytics go out only for a recognised type and before the import starts, so
				// they count attempts, not completed imports.
				SendPackageImportAnalytic(_packageId);

				// No completion callback and no project path are passed. The trailing true differs
				// from the template import, which passes false.
				ms_packageImporter.ImportPackage(packageInfo, _allAssets, null, null, true);
			}
		}

		// ---------------------------------------------------------------------------------------------
		[Function("import_local_package", "", "import local package", "command")]
		public void ImportLocalPackage()
		{
			// Need to schedule this to happen after we've done the last frame update and rendered..
			WindowManager.OnPostLayout += delegate()
			{
				// Unsubscribes first, so the dialog opens once per command even though the
				// post-layout event keeps firing.
				WindowManager.OnPostLayout.RemoveThis();

				IOpenFileDialog dlg = FileSystem.OpenFileDialog();

				// The pattern strips each constant's dot, giving "*.yymps;*.yymp;*.gmez".
				dlg.Filters.Add(new Tuple<String, String>(Language.GetString("FileFilters_Info", 
					"YYMPS,YYMP,GMEZ"),
					String.Concat("*.", kPackageExtension.Substring(1), ";*.", kGMS2PackageExtension.Substring(1), ";*.", k1xPackageExtension.Substring(1))));

				dlg.MultiSelect		= false;
				dlg.InitialDirectory= null;	// Defaults to last path used

				dlg.ShowDialog(delegate(object _filename, object _user)
				{
					// The chosen path arrives as an object and is converted to a string before the
					// import.
					String filename = _filename.ToString();

					ImportLocalPackageFile(filename);
				},
				delegate(FileError _result, String _message, object _userData)
				{
					// Exit import mode so we are unblocked.
					Command.execute("import_complete");
				});
			};
		}

		// ---------------------------------------------------------------------------------------------
		[Function("import_local_package_file", "", "import local package file", "command")]
		public void ImportLocalPackageFile(String _file)
		{
			// With no marketplace id, the file name without its extension serves as the package
			// id.
			PackageInfo packageInfo = new PackageInfo(RalvoVel.GetFileNameWithoutExtension(_file), _file);
			packageInfo.PackageType = PackageTypeFromFilename(_file);
			packageInfo.FromMarketplace = false;

			// An unrecognised extension is ignored with no message and no analytic.
			if (packageInfo.PackageType != PackageInfo.ePackageType.Unknown)
			{
				ms_packageImporter.ImportPackage(packageInfo, false, null, null, true);
			}
		}

		[Function("import_template_package", "", "import local template package file", "command")]
		public void ImportTemplatePackageFile(String _file, string _newProjectFilePath, Action _onComplete)
		{
			// The type is set but never checked, so an Unknown type still reaches the importer,
			// together with the caller's completion action and new project path.
			PackageInfo packageInfo = new PackageInfo(RalvoVel.GetFileNameWithoutExtension(_file), _file);
			packageInfo.PackageType = PackageTypeFromFilename(_file);

			ms_packageImporter.ImportPackage(packageInfo, true, _onComplete, _newProjectFilePath, false);
		}

		/// <summary>
        /// Create a new Package to upload to the Marketplace
        /// </summary>
        [Function("create_marketplace_package", "", "create new marketplace package", "command")]
		public void CreateMarketplacePackage()
		{
			// The property's value is discarded; only the act of reading it is kept.
			_ = IDE.CurrentUser.Publisher;

			var pubAccountList = IDE.CurrentUser.GetCurrentPublisherAccountsList();
			// A cached non-empty list is used directly. Otherwise the list is refreshed and the
			// page is shown from the callback's result, which may still be empty.
			if (pubAccountList != null && pubAccountList.Count > 0)
			{
				ShowPublisherPage(pubAccountList);
			}
			else
			{
				IDE.CurrentUser.UpdatePublisherAccountsList(result =>
				{
					ShowPublisherPage(result);
				});
			}
        }

		/// <summary>
		/// Shows either registration page (create publisher account for current user)
		/// or edit publisher page (for first account of current list if exists)
		/// </summary>
		/// <param name="pubAccounts">List of publisher accounts</param>
		private void ShowPublisherPage(List<PublisherAccountItem> pubAccounts)
		{
			string url;
			// Only the first account is used. A null or empty list falls through to the
			// registration page.
			if (pubAccounts != null && pubAccounts.Count > 0)
			{
				var id = pubAccounts[0].id;
				url = string.Format("{0}/publishers/tools/{1}", MacroExpansion.Expand("${marketplaceURI}"), id.ToString());
			}
			else
			{
				url = string.Format("{0}/registration", MacroExpansion.Expand("${marketplaceURI}"));
			}

			// The current session token is added as the "s" query parameter on either URL before
			// the browser opens.
			url += "?s=" + IDE.CurrentUser.SessionToken;
			IDE.OpenBrowser(url, true);
		}

        /// <summary>
        /// Create a new Package for Local sharing
        /// </summary>
        [Function("create_local_package", "", "create local package", "command")]
        public void CreateLocalPackage()
        {
	        // Local export passes true for both flags, while the marketplace update below passes
	        // false for both.
	        ms_packageExporter.CreatePackage(true, true);
        }

        /// <summary>
        /// Update an existing Package to upload to the Marketplace
        /// </summary>
        [Function("update_marketplace_package", "", "update an existing marketplace package", "command")]
		public void UpdateMarketplacePackage()
		{
	        ms_packageExporter.CreatePackage(false, false);
        }

        // ---------------------------------------------------------------------------------------------
        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag. Nothing is unsubscribed or released, and later calls do nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose() was not called, since Dispose() suppresses finalization.
        /// </summary>
        ~MarketplacePackageModule()
        {
            Dispose(false);
        }
        #endregion
    }
}
