/*
 * Exposes package import and export as plugin commands that all go through one static importer and
 * one static exporter. Initialise creates both of these, so it must run before any import or
 * export command. Imports work out the package type from the file extension. Marketplace and
 * local-file imports do nothing when the type is unknown. Creating a marketplace package opens the
 * marketplace publisher page in a browser, while local creation and update go to the exporter.
 * PluginInitialised loads the certificate preferences and reloads them whenever a certificate
 * setting changes.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Reflection;

using SolbeTec.Core.Debug;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.User.Packaging;
using SolbeTec.User.Marketplace;
using SolbeTec.Utils;

using CorePlugins.Attributes;
using HtmlAgilityPack;
using SolbeTec.Dialogs;


using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
	[global::CorePlugins.Attributes.Module("MarketplacePackage", "Marketplace package/gmez import/export handling")]
	class MarketplacePackageModule : IProvideIDE, IDisposable, KeyboardShortcuts.IShortcutContext
	{
		bool disposed = false;

		ModulePackage m_ide;
		public ModulePackage Package { get { return m_ide; } }

		MarketplacePackageModule ms_instance;

		static Queue<PackageToInstall> ms_importQueue = new Queue<PackageToInstall>();

		private class PackageToInstall
		{
			public PackageImporter importer;
			public PackageInfo info;
			public bool isLocalFile;
			public MarketplaceDownload.DownloadResult result;
			public MarketplaceDownload.DownloadProgress progress;
		}

		// Shared packaging
		private static PackageExporter ms_packageExporter;
		private static PackageImporter ms_packageImporter;
		/// <summary>
		/// These constants carry the leading dot and are lowercase, and PackageTypeFromFilename
		/// compares them against a lowercased extension, so any new extension constant must follow
		/// the same form.
		/// </summary>
		internal const string kPackageExtension = ".yymps";
		internal const string kGMS2PackageExtension = ".yymp";
		internal const string k1xPackageExtension = ".gmez";
		/// <summary>
		/// Stays null until PluginInitialised runs, and is replaced rather than mutated on reload.
		/// </summary>
		internal static CertificatePreferences MarketplaceSettings { get; private set; }

		#region init

		public void Initialise(ModulePackage _ide)
        {
			m_ide = _ide;
			// A second Initialise on a module whose ms_instance is already set deactivates the
			// module and returns, leaving the existing importer and exporter in place.
			if (ms_instance != null)
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}
			ms_instance = this;

			ms_packageImporter = new PackageImporter(_ide.WindowManager);
			ms_packageExporter = new PackageExporter(_ide.WindowManager);
		}

		public static void PluginInitialised()
		{
			MarketplaceSettings = PreferencesManager.Get<CertificatePreferences>();
			PreferencesManager.OnChange.DoEveryTime(delegate (List<string> _settings)
			{
				// Reloads only when a changed setting is a certificate setting, so unrelated
				// preference changes keep the cached object.
				if ((from _s in _settings where _s.Contains (CertificatePreferences.kCertificateSettingsPref) select _s).Any ())
				{
					MarketplaceSettings = PreferencesManager.Get<CertificatePreferences>();
				}
			} );
		}

		#endregion

		#region analytics

		/// <summary>
		/// A null or empty name sends nothing; otherwise the event carries one flattened key/value
		/// pair, e.g. "package_name", "abc".
		/// </summary>
		internal static void SendPackageImportAnalytic(string _packageName)
		{
			if (!string.IsNullOrEmpty (_packageName))
			{
				string[] value = {
						"package_name", _packageName
                    };
				IDE.Analytics_Send("marketplace_import", value);
            }
		}

		#endregion

		#region import

		/// <summary>
		/// Returns the path with the ${user_directory} macro still unexpanded.
		/// </summary>
		public static string GetPackageFolder()
		{
			return RalvoVel.Combine("${user_directory}", "Marketplace", "Packages");
		}

		/// <summary>
		/// Matching is case-insensitive on the extension alone, e.g. "Foo.YYMPS" lowers to ".yymps"
		/// and gives YYMPS, while "foo.zip" gives Unknown.
		/// </summary>
		PackageInfo.ePackageType PackageTypeFromFilename(string _filename)
		{
			string ext = RalvoVel.GetExtension(_filename).ToLower();
			PackageInfo.ePackageType localType = PackageInfo.ePackageType.Unknown;
			switch (ext)
			{
				case kPackageExtension:
					localType = PackageInfo.ePackageType.YYMPS;
					break;
				case kGMS2PackageExtension:
					localType = PackageInfo.ePackageType.YYMP;
					break;
				case k1xPackageExtension:
					localType = PackageInfo.ePackageType.GMEZ;
					break;
				default:
					break;
			}
			return localType;
        }

        /// <summary>
        /// The analytic records the package id, not the display name, and is only sent when the
        /// type is recognised; an unknown extension skips both the analytic and the import.
        /// </summary>
        [PluginFunction("import_marketplace_package", "", "import marketplace package", "command", null)]
        public void ImportPackage(string _packageId, string _filename, string _displayName, bool _allAssets)
        {
            PackageInfo info = new PackageInfo(_packageId, _filename, _displayName);
            info.PackageType = PackageTypeFromFilename(_filename);
            if (info.PackageType != PackageInfo.ePackageType.Unknown)
            {
				SendPackageImportAnalytic(_packageId);

                // Import
                ms_packageImporter.ImportPackage(info, _allAssets, null, null, true);
            }
        }

        [PluginFunction("import_local_package", "", "import local package", "command", null)]
        public void ImportLocalPackage()
        {
            // The dialog is deferred until the next post-layout pass and registered with DoOnce,
            // so it opens at most once per call.
            WindowManager.OnPostLayout.DoOnce(delegate
            {
                IOpenFileDialog openFileDialog = global::SolbeTec.FileAPI.FileSystem.OpenFileDialog();
                openFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", new object[]
                {
                    "YYMPS,YYMP,GMEZ"
                }), "*" + kPackageExtension + ";*" + kGMS2PackageExtension + ";*" + k1xPackageExtension));
                openFileDialog.MultiSelect = false;
                openFileDialog.InitialDirectory = null;

                // The chosen file goes through ImportLocalPackageFile, so an unrecognised
                // extension is ignored there; on a dialog error the import_complete command runs
                // instead of an import.
                openFileDialog.ShowDialog(delegate (object _filename, object _user) {
                    string filename = _filename.ToString();
                    ImportLocalPackageFile(filename);
                }, delegate (FileError _result, string _message, object _userData)
                {
                    Command.execute("import_complete");
                });
            });
        }

        [PluginFunction("import_local_package_file", "", "import local package file", "command", null)]
        public void ImportLocalPackageFile(string _file)
        {
            // The package id is the file name without its extension, and FromMarketplace is
            // cleared so the importer treats the file as a local package.
            PackageInfo info = new PackageInfo(RalvoVel.GetFileNameWithoutExtension(_file), _file, null);
            info.PackageType = PackageTypeFromFilename(_file);
            info.FromMarketplace = false;

            if (info.PackageType != PackageInfo.ePackageType.Unknown)
            {
                // Import (all assets etc)
                ms_packageImporter.ImportPackage(info, false, null, null, true);
            }
        }

        /// <summary>
        /// Unlike the other imports, the type is not checked, so even an Unknown type reaches the
        /// importer; it passes the completion callback and new project path, and its last flag is
        /// false where the others pass true.
        /// </summary>
        [PluginFunction("import_template_package", "", "import local template package file", "command", null)]
        public void ImportTemplatePackageFile(string _file, string _newProjectFilePath, Action _onComplete)
        {
            PackageInfo info = new PackageInfo(RalvoVel.GetFileNameWithoutExtension(_file), _file, null);
            info.PackageType = PackageTypeFromFilename(_file);

            // Import (all assets etc)
            ms_packageImporter.ImportPackage(info, true, _onComplete, _newProjectFilePath, false);
        }

        #endregion

        #region export

        /// <summary>
        /// A cached, non-empty publisher list is used directly; otherwise the list is refreshed and
        /// the page opens from the callback, which may still receive an empty or null list.
        /// </summary>
        [PluginFunction("create_marketplace_package", "", "create new marketplace package", "command", null)]
		public void CreateMarketplacePackage()
        {
            // Check if we have a publisher
            Publisher publisher = IDE.CurrentUser.Publisher;
            List<PublisherAccountItem> pubAccounts = IDE.CurrentUser.GetCurrentPublisherAccountsList();
            if (pubAccounts != null && pubAccounts.Count > 0)
            {
                ShowPublisherPage(pubAccounts);
            }
            else
            {
                // Make sure we have a recent publisher list.
                IDE.CurrentUser.UpdatePublisherAccountsList((List<PublisherAccountItem> _result) => {
                    ShowPublisherPage(_result);
                });
            }
        }

        /// <summary>
        /// Only the first account is used, e.g. id 42 gives
        /// "&lt;marketplaceURI&gt;/publishers/tools/42?s=&lt;token&gt;"; with no accounts the
        /// registration page is opened instead, and the session token is appended either way.
        /// </summary>
        void ShowPublisherPage(List<PublisherAccountItem> pubAccounts)
        {
            // Open Marketplace create package account page in browser
            string url;
            if (pubAccounts != null && pubAccounts.Count > 0)
            {
                int accountId = pubAccounts[0].id;
                url = string.Format("{0}/publishers/tools/{1}", MacroExpansion.Expand("${marketplaceURI}"), accountId.ToString());
            }
            else
            {
                url = string.Format("{0}/registration", MacroExpansion.Expand("${marketplaceURI}"));
            }
            url += "?s=" + IDE.CurrentUser.SessionToken;

			IDE.OpenBrowser(url, true);
        }

		[PluginFunction("create_local_package", "", "create local package", "command", null)]
		public void CreateLocalPackage()
		{
			ms_packageExporter.CreatePackage(true, true);
		}

		/// <summary>
		/// Local creation and update share the same exporter and differ only in the two flags
		/// passed.
		/// </summary>
		[PluginFunction("update_marketplace_package", "", "update an existing marketplace package", "command", null)]
		public void UpdateMarketplacePackage()
		{
			ms_packageExporter.CreatePackage(false, false);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Follows the standard dispose pattern; SuppressFinalize stops the finaliser from running
		/// after an explicit Dispose.
		/// </summary>
		public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only flips the disposed flag, and only the first call has any effect; no resources are
        /// released in either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
				disposed = true;
            }
        }

		~MarketplacePackageModule()
		{
			Dispose(false);
		}
		#endregion
	}
}
