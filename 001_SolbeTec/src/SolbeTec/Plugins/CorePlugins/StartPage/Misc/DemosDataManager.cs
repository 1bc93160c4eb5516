/*
 * Tracks the marketplace demos shown on the start page and manages purchasing, downloading,
 * launching and uninstalling them. Item lists are rebuilt from the current user's marketplace demo
 * lists plus a static list of downloaded demos that is kept in a JSON file in the marketplace user
 * folder. Initialise subscribes to marketplace update events, starts reading that JSON file and
 * builds the items. When the read completes, entries whose files are missing are pruned, the item
 * list is rebuilt and listeners are told. Each item caches its own icon and raises OnIconCached.
 * Successful downloads and uninstalls edit the static list and rewrite the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.FileAPI;
using Gadgets = SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.User;
using SolbeTec.User.Marketplace;
using SolbeTec.User.Notifications;
using SolbeTec.Core.Utils;

using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Misc
{
	/// <summary>
	/// One entry in the persisted downloaded-demos list; the DataMember names are the JSON keys
	/// written by RewriteDemosFile and read back by CheckForDownloadedDemos.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class DownloadedDemoAsset
	{
		[System.Runtime.Serialization.DataMember(Name = "package_id")]
		public string PackageId { get; set; }
		[System.Runtime.Serialization.DataMember(Name = "version")]
		public string LocalVersion { get; set; }
		[System.Runtime.Serialization.DataMember(Name = "filename")]
		public string LocalFilename { get; set; }

		/// <summary>
		/// Stores the values unchecked; PackageId must match a marketplace package name for
		/// BuildItemList to mark that item as Downloaded.
		/// </summary>
		internal DownloadedDemoAsset(string _packageName, string _localVersionNumber, string _localFilename)
		{
			PackageId = _packageName;
			LocalVersion = _localVersionNumber;
			LocalFilename = _localFilename;
		}
	}

	/// <summary>
	/// Pairs a marketplace extension with local state: Status, Installing, the installed version
	/// and file, and the cached icon path together decide what the start page shows.
	/// </summary>
	public class DemoAssetItem
	{
		private const string kPlaceHolderImageUrl = "https://placehold.it/190x120";
		private const string kGenericDemoImage = "refs/images/demo-thumb.png";

		/// <summary>
		/// Raised with this item and the local icon path once an icon is on disk or a fallback
		/// image has been chosen.
		/// </summary>
		public WeakEvent<DemoIconCachedCallback> OnIconCached;

		/// <summary>
		/// Stops CacheIcon from starting a second lookup for the same item while one is pending.
		/// </summary>
		public bool CachingIcon { get; private set; }
		/// <summary>
		/// Available means not owned, Owned means owned with no local file recorded, and Downloaded
		/// means a local file and version are recorded.
		/// </summary>
		public enum eStatus { Available = 0, Owned, Downloaded }

		private MarketplaceExtension m_asset;
		public string DisplayName { get { return m_asset.Name; } }
		public string PublisherName { get { return m_asset.PublisherName; } }
		public string Description { get { return m_asset.Description; } }
		/// <summary>
		/// Replaces the li and p tags in the marketplace description through the tutorial helpers,
		/// then formats the result.
		/// </summary>
		public string DescriptionUnicode { get { return TutorialAssetItem.FormatDescription(EvdaRenHttpUtility.HtmlReplaceTags(Description, TutorialAssetItem.HtmlTagReplacer, "li", "p")); } }
		public string PackageId { get { return m_asset.PackageName; } }
		public string Version { get { return m_asset.Version; } }
		/// <summary>
		/// Empty until SetInstalled runs; UpdateAvailable compares it against the marketplace
		/// Version.
		/// </summary>
		public string InstalledVersion = string.Empty;

		public string IconFilePath { get; private set; }
		public string IconUrl { get { return m_asset.IconURL; } }
		/// <summary>
		/// Returns the bundled generic image when the tutorial icon URL is empty or begins with the
		/// placeholder prefix (case-insensitive); otherwise returns the URL unchanged, so the
		/// result is never empty.
		/// </summary>
		public string DemoIconUrl
		{
			get
			{
				// Unlike the other marketplace responses, we still get these "icon_url was not given" url's
				const string ph = kPlaceHolderImageUrl;
				string demoIconUrl = m_asset.TutorialIconURL;
				if (string.IsNullOrEmpty(demoIconUrl) || demoIconUrl.StartsWith(ph, StringComparison.OrdinalIgnoreCase))
				{
					return kGenericDemoImage;
				}
				else
				{
					return demoIconUrl;
				}
			}
		}
		public string AssetPageUrl { get { return m_asset.AssetPageUrl; } }

		/// <summary>
		/// Public and also set directly by the purchase callback, which marks an item Owned before
		/// its download starts.
		/// </summary>
		public eStatus Status;
		public string LocalFile;
		public bool Installing;
		public DemoAssetItem(MarketplaceExtension _asset, eStatus _status)
		{
			m_asset = _asset;
			Status = _status;
			Installing = false;
		}

		/// <summary>
		/// Called both when downloaded entries are applied during a rebuild and when a download
		/// finishes; it also ends the installing state.
		/// </summary>
		public void SetInstalled(string _version, string _localFile)
		{
			Status = eStatus.Downloaded;
			Installing = false;
			InstalledVersion = _version;
			LocalFile = _localFile;
		}

		/// <summary>
		/// Only Status and Installing change here; LocalFile and InstalledVersion keep their
		/// values.
		/// </summary>
		internal void SetUninstalled()
		{
			Status = eStatus.Owned;
			Installing = false;
		}

		public void SetDownloading(bool _bDownloading)
		{
			Installing = _bDownloading;
		}

		public bool IsOwned()
		{
			return Status == eStatus.Owned || Status == eStatus.Downloaded;
		}

		/// <summary>
		/// Uses plain string inequality, so any difference counts: a Downloaded item with Version
		/// "1.2" and InstalledVersion "1.1" gives true, and so would the reverse.
		/// </summary>
		public bool UpdateAvailable()
		{
			return (Status == eStatus.Downloaded && Version != InstalledVersion);
		}

		/// <summary>
		/// Downloaded shows Installed whatever Installing is; Owned and Available items show
		/// Installing while a download is flagged, and otherwise show Launch or Purchase.
		/// </summary>
		public eTutorialState DisplayState
		{
			get
			{
				if (Status == eStatus.Downloaded)
					return eTutorialState.Installed;
				if (Status == eStatus.Owned)
					return Installing ? eTutorialState.Installing : eTutorialState.Launch;
				return Installing ? eTutorialState.Installing : eTutorialState.Purchase;
			}
		}

		/// <summary>
		/// Builds a cache file name from PackageId plus the URL query with '?' turned into '_'. For
		/// example, package "abc" with an icon URL ending in "icon.png?v=3" gives "abc_v=3.png"
		/// under StartPage/Demos in the system cache. A cached file is used as it is; an absolute
		/// URL is downloaded; any other URL falls back to a bundled thumbnail.
		/// </summary>
		public void CacheIcon()
		{
			if (CachingIcon)
				return;

			CachingIcon = true;
			string iconName = PackageId;
			// LastIndexOf means only the text from the final '?' onwards becomes the suffix; with
			// no '?' the name is just the package id.
			int queryIndex = !string.IsNullOrEmpty(DemoIconUrl) ? DemoIconUrl.LastIndexOf('?') : -1;
			if (queryIndex != -1)
				iconName += DemoIconUrl.Substring(queryIndex).Replace('?', '_');


			string localIconPath = RalvoVel.Combine("${system_cache_directory}", "StartPage", "Demos", iconName + ".png");

			FileSystem.FileExists(localIconPath,
				(object _result, object _data) =>
				{
					// The success callback receives a FileError, and Success means the cached file
					// already exists.
					if ((FileError)_result == FileError.Success)
					{
						IconFilePath = localIconPath;
						if (OnIconCached != null)
							OnIconCached.Throw(this, localIconPath);
						CachingIcon = false;
					}
					else
					{
						// Only absolute URLs are downloaded. The bundled generic image path is
						// relative, so it reaches the next branch, which points at the start-page
						// thumbnail instead.
						if (Uri.IsWellFormedUriString(DemoIconUrl, UriKind.Absolute))
						{
							TutorialAssetItem.DownloadIcon(
								localIconPath, DemoIconUrl,
								() =>
								{
									IconFilePath = localIconPath;
									if (OnIconCached != null)
										OnIconCached.Throw(this, localIconPath);
									CachingIcon = false;
								},
								() =>
								{
									// If this fails, etc, whatever! :)
									CachingIcon = false;
								}
							);
						}
						else if (!string.IsNullOrEmpty( DemoIconUrl ))
						{
							IconFilePath = "StartPage/demo-thumb.png";
							if (OnIconCached != null)
								OnIconCached.Throw(this, IconFilePath);
							CachingIcon = false;
						}
					}
				},
				(FileError _result, string _message, object _data) => // error
				{
					// A failed existence check leaves no icon and clears the flag, so a later
					// CacheIcon call can try again.
					IconFilePath = null;
					CachingIcon = false;
				}
			);
		}
	};


	/// <summary>
	/// Holds the current item dictionary and turns user actions into marketplace purchase and
	/// download requests. Results are reported through callbacks and the OnDemosUpdated and
	/// OnDemoDownloadedStatesUpdated events.
	/// </summary>
	public class DemosDataManager
	{
		private const string DEMOS_FILE_NAME = "Demos.json";
		/// <summary>
		/// Keyed by package id and replaced as a whole on each rebuild, so item objects held from
		/// an earlier build go stale.
		/// </summary>
		private Dictionary<string, DemoAssetItem> m_items;
		/// <summary>
		/// Each getter returns a new list, so callers may sort or change it without touching
		/// m_items.
		/// </summary>
		public List<DemoAssetItem> GetAllItems() { var ret = m_items.Values.ToList(); SortByOfficial(ret); return ret; }
		public List<DemoAssetItem> GetOwnedItems() { var ret = m_items.Values.Where(x => x.Status == DemoAssetItem.eStatus.Owned || x.Status == DemoAssetItem.eStatus.Downloaded).ToList(); SortByOfficial(ret); return ret; }
		public List<DemoAssetItem> GetAvailableItems() { var ret = m_items.Values.Where(x => x.Status == DemoAssetItem.eStatus.Available).ToList(); SortByOfficial(ret); return ret; }
		/// <summary>
		/// Unlike the other getters, this list is not sorted.
		/// </summary>
		public List<DemoAssetItem> GetUpdateAvailableItems() { return m_items.Values.Where(x => x.UpdateAvailable()).ToList(); }
		/// <summary>
		/// The same list instance is returned, shared by every manager, and changed by downloads,
		/// uninstalls and verification.
		/// </summary>
		public static List<DownloadedDemoAsset> GetDownloadedDemos() { return m_downloadedDemos; }
		private static List<DownloadedDemoAsset> m_downloadedDemos = new List<DownloadedDemoAsset>();
		/// <summary>
		/// Static map from package id to the update notification already raised for it. It keeps
		/// NotifyUpdatesAvailable from posting a second notice for a package until a download
		/// dismisses the first.
		/// </summary>
		private static Dictionary<string, Notification> ms_demoUpdatesNotified = new Dictionary<string, Notification>();

		/// <summary>
		/// The purchase-failure warning that is open now, if any; it is cleared when that dialog is
		/// destroyed.
		/// </summary>
		private Gadgets.Window m_dialog;

		/// <summary>
		/// Items whose publisher equals the fixed publisher name come first, and the rest are
		/// ordered by DisplayName. For example, an official "Zeta" sorts before a non-official
		/// "Alpha", while two non-official items compare by name.
		/// </summary>
		private void SortByOfficial(List<DemoAssetItem> _list)
		{
			_list.Sort(delegate(DemoAssetItem _a, DemoAssetItem _b)
			{
				bool aOfficial = _a.PublisherName.Equals("EvdaRen Games");
				bool bOfficial = _b.PublisherName.Equals("EvdaRen Games");
				if (aOfficial ^ bOfficial)
				{
					return aOfficial ? -1 : 1;
				}
				else
				{
					return _a.DisplayName.CompareTo(_b.DisplayName);
				}
			});
		}

		/// <summary>
		/// Returns false before the first build, when m_items is still null; rebuilds use it to
		/// carry an in-flight download's flag onto the new item.
		/// </summary>
		private bool IsDemoInstalling(string _packageId)
		{
			DemoAssetItem item;
			return m_items != null && m_items.TryGetValue(_packageId, out item) && item.Installing;
		}

		/// <summary>
		/// Returns null for an unknown id; the purchase and download callbacks use it to get the
		/// current item, because m_items may have been rebuilt while a request was pending.
		/// </summary>
		internal DemoAssetItem FindItem(string _packageId)
		{
			DemoAssetItem item = null;
			m_items.TryGetValue(_packageId, out item);
			return item;
		}

		public delegate void DemosUpdateCallback(DemosDataManager _manager, bool _bForceRegen);
		public WeakEvent<DemosUpdateCallback> OnDemosUpdated;
		public WeakEvent<System.Action<DemosDataManager>> OnDemoDownloadedStatesUpdated;
		public bool Initialised;

		// ------------------------------------------------------------------------------------
		public bool DataReady
		{
			get
			{
				if (IDE.CurrentUser.GetOfficialTutorialsList() == null)
				{
					return false;
				}
				return true;
			}
		}

		// ------------------------------------------------------------------------------------
		public void Initialise()
		{
			// The handlers are never detached, so calling Initialise twice makes every update
			// rebuild twice.
			IDE.CurrentUser.OnMarketplaceManifestUpdated += delegate(int _requestId) { HandleUpdates(); };
			IDE.CurrentUser.OnMarketplaceDemosUpdated += delegate { HandleUpdates(); };

			CheckForDownloadedDemos();
			m_items = BuildItemList();

			Initialised = true;
		}


		// ------------------------------------------------------------------------------------
		private void HandleUpdates()
		{
			// We can't do anything without the "available" bit from marketplace manifest
			if (!DataReady)
				return;

			var newItems = BuildItemList();
			m_items = newItems; // we don't want the gui to update before we've finished building anything.

			// False tells listeners that no forced regeneration is needed, unlike the purchase
			// path.
			if (OnDemosUpdated != null)
				OnDemosUpdated.Throw(this, false);
		}

		// ------------------------------------------------------------------------------------
		private Dictionary<string, DemoAssetItem> BuildItemList()
		{
			List<MarketplaceExtension> demos = IDE.CurrentUser.GetMarketplaceDemos().ToList();
			List<MarketplaceExtension> officialTutorialsAvailableToUser = IDE.CurrentUser.GetAvailableDemosList();
			List<DownloadedDemoAsset> downloadedDemosList = GetDownloadedDemos();

			// Assemble a new list
			var newList = new Dictionary<string, DemoAssetItem>();
			HashSet<string> hiddenPackages = new HashSet<string>();

			// Add 'Owned' items.
			foreach (MarketplaceExtension ext in demos)
			{
				if (ext.Hidden)
				{
					hiddenPackages.Add(ext.PackageName);
				}
				else
				{
					DemoAssetItem item = new DemoAssetItem(ext, DemoAssetItem.eStatus.Owned);
					newList[item.PackageId] = item;
					// Reads the old m_items, which has not been replaced yet, so an item whose
					// download is still running keeps its installing state across the rebuild.
					item.Installing = IsDemoInstalling(item.PackageId);
					item.CacheIcon();
				}
			}

			// Update states for downloaded items
			foreach (DownloadedDemoAsset downloadedDemo in downloadedDemosList)
			{
				DemoAssetItem item;
				// Downloaded entries for packages that are not owned are skipped but stay in the
				// list and the file.
				if (!string.IsNullOrEmpty(downloadedDemo.PackageId) && newList.TryGetValue(downloadedDemo.PackageId, out item))
				{
					item.SetInstalled(downloadedDemo.LocalVersion, downloadedDemo.LocalFilename);
				}
			}

			// Add 'Available' items
			if (officialTutorialsAvailableToUser != null)
			{
				foreach (MarketplaceExtension ext in officialTutorialsAvailableToUser)
				{
					DemoAssetItem item;
					// A package hidden in the owned list stays excluded even when its available
					// entry is not marked hidden.
					if (!hiddenPackages.Contains(ext.PackageName) && !ext.Hidden && !newList.TryGetValue(ext.PackageName, out item))
					{
						item = new DemoAssetItem(ext, DemoAssetItem.eStatus.Available);
						newList[item.PackageId] = item;
						item.CacheIcon();
					}
				}
			}

			return newList;
		}

		// ------------------------------------------------------------------------------------
		public delegate void InstallResult(bool _bSuccess);
		/// <summary>
		/// Returns false only for an unknown id; otherwise it returns true at once, and the final
		/// outcome arrives through _resultCB from either the purchase failure or the download.
		/// </summary>
		public bool PurchaseAndDownloadItem(string _packageId, string _version, Action<float> _progressCallback, InstallResult _resultCB)
		{
			DemoAssetItem item;
			if (!m_items.TryGetValue(_packageId, out item))
			{
				Log.WriteLine(eLog.Default, "purchase on unknown package id {0}", _packageId);
				return false;
			}

			item.SetDownloading(true);
			MarketplacePurchase.PurchaseAsset(_packageId, delegate(MarketplacePurchaseResponse result, string _errorMsg)
			{
				// m_items may have been rebuilt while the purchase was pending, so this looks up
				// the current item by id instead of using the captured one.
				var _item = FindItem(_packageId);
				if (result != null)
				{
					_item.Status = DemoAssetItem.eStatus.Owned;
					if (OnDemosUpdated != null)
						OnDemosUpdated.Throw(this, true);

					string downloadURL = result.DownloadURL;
					// Parses the query from the first '?' up to any '#'. A URL ending in
					// "?package_id=abc&version=1.0#top" yields package_id "abc" and version "1.0".
					Dictionary<string, string> parameters = EvdaRenHttpUtility.ParseQueryString(downloadURL.Substring(downloadURL.IndexOf('?')).Split('#')[0]);
					string package_id = parameters["package_id"];
					string version = parameters["version"];

					// DownloadDemo returns false for an unknown id, for a demo that is already
					// downloaded, or when the request is not issued; in that case failure is
					// reported here, and otherwise its own callback reports it.
					if (!DownloadDemo(package_id, version, _progressCallback, _resultCB))
					{
						_item.SetDownloading(false);
						_resultCB(false);
					}
				}
				else
				{
					_item.SetDownloading(false);
					_resultCB(false);

					// Only one warning is shown at a time; an earlier one is closed before the new
					// dialog is stored.
					if (m_dialog != null)
						m_dialog.Close();
					m_dialog = Gadgets.MessageDialog.ShowWarning("Dialog_Error", "Demo_PurchaseFailed", new string[] { _errorMsg }, true, null);
					m_dialog.OnDestroyed += delegate { m_dialog = null; };
					return;
				}
			});
			return true;
		}

		// ------------------------------------------------------------------------------------
		public bool DownloadDemo(string _packageId, string _version, Action<float> _progressCallback, InstallResult _resultCB)
		{
			DemoAssetItem item;
			if (!m_items.TryGetValue(_packageId, out item))
			{
				Log.WriteLine(eLog.Critical, "download on unknown package id {0}", _packageId);
				return false;
			}

			if (item.Status == DemoAssetItem.eStatus.Downloaded)
			{
				Log.WriteLine(eLog.Default, "Demo {0} already downloaded...", _packageId);
				return false;
			}

			// The item is flagged as installing only once the marketplace has accepted the
			// request.
			bool bIssued = MarketplaceDownload.DownloadAsset(_packageId, _version,
				delegate(MarketplaceDownload.eResult _result, string _msg)
			{
				var _item = FindItem(_packageId);
				if (_result == MarketplaceDownload.eResult.Ok)
				{
					// On success the message carries the local path of the downloaded file.
					string localFile = _msg;
					Log.WriteLine(eLog.Default, "Demo {0} downloaded completed: {1}", _packageId, MacroExpansion.Expand(localFile));
					if (_progressCallback != null)
						_progressCallback(1.0f);

					// Only the file name is stored; launch, uninstall and verification rebuild the
					// full path from GetDemosFolder.
					string filename = RalvoVel.GetFileName(localFile);
					// Records the item's marketplace Version rather than the _version argument.
					_item.SetInstalled(_item.Version, filename);

					// The old entry is removed before the new one is added, which keeps a single
					// entry for the package.
					RemoveFromDownloadedList(_packageId);

					// Add to list
					m_downloadedDemos.Add(new DownloadedDemoAsset(_item.PackageId, _item.Version, filename));

					RewriteDemosFile();

					DismissUpdateNotification(_item.PackageId);

					_resultCB(true);
				}
				else
				{
					_item.SetDownloading(false);
					_resultCB(false);

					// Let the user know what went wrong in case it was something they can handle.
					if (!string.IsNullOrEmpty(_msg))
					{
						string message = string.Format("Failed to download demo '{0}'({1}) with error: {2}", _item.DisplayName, _packageId, _msg);
						Log.WriteLine(eLog.Default, message);
						StudioConsole.WriteLine(message);
					}
				}
			},
			delegate(float _progress)
			{
				if (_progressCallback != null)
					_progressCallback(_progress);
			});

			if (bIssued)
				item.SetDownloading(true);

			return bIssued;
		}

		// ------------------------------------------------------------------------------------
		public bool LaunchDemo(string _packageId)
		{
			DemoAssetItem asset;
			if (!m_items.TryGetValue(_packageId, out asset))
			{
				Log.WriteLine(eLog.Critical, "launch on unknown package id {0}", _packageId);
				return false;
			}

			if (string.IsNullOrEmpty(asset.LocalFile))
				return false;

			OpenNewProject(asset.DisplayName, delegate(bool _result)
			{
				if (_result)
				{
					// Find assets that need to be deleted
					foreach (GMRoom_Controller r in ResourceManager.RetrieveResourceListByType<GMRoom_Controller>())
						ResourceManager.DeleteResource(r.id);

					Command.execute("import_demo_package", asset.PackageId, RalvoVel.Combine(GetDemosFolder(), asset.LocalFile));
				}
			});
			return true;
		}

		// ------------------------------------------------------------------------------------
		private void OpenNewProject(string _packageName, Action<bool> _callback)
		{
			string demoDir = MacroExpansion.Expand("${my_projects_directory}");

			// Gives the dialog a starting name that does not match any entry in the projects
			// folder.
			string candidateName = GetProjectSaveName(demoDir, _packageName);

			ISaveFileDialog saveFileDialog = FileSystem.SaveFileDialog();
			saveFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ProjectName"), "*.*"));
			saveFileDialog.InitialDirectory = demoDir;
			saveFileDialog.FileName = candidateName;
			saveFileDialog.ShowDialog(
				(_result, _userData) =>
				{
					// The project gets its own folder, named after the chosen file, next to the
					// chosen path. Choosing "Projects/MyDemo" gives the folder "Projects/MyDemo"
					// and the file "Projects/MyDemo/MyDemo.yyp".
					var saveName = _result as string;
					var projectName = RalvoVel.GetFileNameWithoutExtension(saveName);
					var projectFolder = RalvoVel.Combine(RalvoVel.GetDirectoryName(saveName), projectName);
					var projectFilename = RalvoVel.Combine(projectFolder, (projectName + ".yyp"));
					// Close current project
					// FYI: NewProject does not call CloseProject before opening the new one so we must close
					// ourselves
					IDE.CloseProject(() =>
						{
							// Both calls block, so the folder exists before NewProject runs.
							if (FileSystem.DirectoryExists(projectFolder).wait() != FileError.Success)
							{
								FileSystem.CreateDirectory(projectFolder).wait();
							}

							// Add a one-shot to the OnProjectLoaded function, which will handle importing the demo.
							IDE.OnProjectLoaded += () =>
							{
								// Detaches itself on first run so that later project loads do not
								// trigger another import.
								IDE.OnProjectLoaded.RemoveThis();
								_callback(true);
							};
							IDE.NewProject(projectFilename, eNewProjectFlags.AvoidContents, string.Empty, false);
						}, true);
				},
				(_result, _message, _userData) =>
				{
					// LaunchDemo's callback does nothing for false, so a cancelled dialog leaves
					// the current project open.
					_callback(false);
				});
		}

		// When we create a new project, the folder must not be created already.
		private static string GetProjectSaveName(string _projectDir, string _candidateName)
		{
			string baseName = _candidateName;

			// Remove invalid path chars
			char[] invalidFileChars = RalvoVel.GetInvalidFileNameChars();

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (char c in baseName)
			{
				if (!invalidFileChars.Contains(c))
				{
					sb.Append(c);
				}
			}
			baseName = sb.ToString();

			string projectName = baseName;

			// Verify directories and retry with a new name if needed
			FileSystem.GetDirectoryEntries(_projectDir, "*", SearchOption.TopDirectoryOnly,
				delegate(object _result, object _userData)
				{
					string[] paths = _result as string[];
					// Starts at 1 so that the first suffix used is "_2".
					int collisions = 1;
					for (int i = 0; i < paths.Length; ++i)
					{
						if (RalvoVel.GetFileName(paths[i]).Equals(projectName, StringComparison.OrdinalIgnoreCase))
						{
							collisions++;
							projectName = string.Format("{0}_{1}", baseName, collisions);
							// Setting -1 lets the loop increment bring it back to 0, so every
							// entry is checked again against the new name.
							i = -1; // restart the loop with the new basename
						}
					}
				},
				delegate { }
			)
			.wait();

			return projectName;
		}

		// ------------------------------------------------------------------------------------
		private void RewriteDemosFile()
		{
			// Rewrite downloaded file.
			string stateFileContents = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(m_downloadedDemos, true);
			FileSystem.WriteText(DemosListFilename(), stateFileContents, eFileMode.Create).wait();
		}

		// ------------------------------------------------------------------------------------
		public bool UninstallDemo(string _packageId)
		{
			DemoAssetItem item = null;
			if (m_items.TryGetValue(_packageId, out item))
			{
				item.SetUninstalled();

				if (!string.IsNullOrEmpty(item.LocalFile))
				{
					// Delete local file now if file name was found available
					FileSystem.DeleteFile(RalvoVel.Combine(GetDemosFolder(), item.LocalFile), null);
				}
			}

			// Remove from list
			RemoveFromDownloadedList(_packageId);

			RewriteDemosFile();
			return true;
		}

		// ------------------------------------------------------------------------------------
		private static string GetDemosFolder()
		{
			return RalvoVel.Combine("${user_directory}", "Marketplace");
		}

		// ------------------------------------------------------------------------------------
		private static string DemosListFilename()
		{
			return RalvoVel.Combine(GetDemosFolder(), DEMOS_FILE_NAME);
		}

		// ------------------------------------------------------------------------------------
		private void RemoveFromDownloadedList(string _packageId)
		{
			int index = m_downloadedDemos.FindIndex((_item) => { return (_item.PackageId == _packageId); });
			if (index != -1)
				m_downloadedDemos.RemoveAt(index);
		}

		// ------------------------------------------------------------------------------------
		private void VerifyLocalFiles(Action<bool> _onComplete)
		{
			List<DownloadedDemoAsset> initialList = new List<DownloadedDemoAsset>(m_downloadedDemos);
			int count = initialList.Count;
			bool bRewriteFile = false;
			if (count == 0)
				_onComplete(bRewriteFile);

			Action<string, bool> fileChecked = delegate(string _packageId, bool _fileExists)
			{
				if (!_fileExists)
				{
					RemoveFromDownloadedList(_packageId);
					bRewriteFile = true;
				}

				if (--count <= 0)
					_onComplete(bRewriteFile);
			};

			foreach (DownloadedDemoAsset item in initialList)
			{
				FileSystem.FileExists(RalvoVel.Combine(GetDemosFolder(), item.LocalFilename),
					(object _res, object _ud) =>
					{
						fileChecked(item.PackageId, (FileError)_res == FileError.Success);
					},
					(FileError _res, string _msg, object _ud) => // error
					{
						// A failed existence check is treated the same as a missing file, so the
						// entry is dropped.
						fileChecked(item.PackageId, false);
					});
			}
		}

		// ------------------------------------------------------------------------------------
		public void CheckForDownloadedDemos()
		{
			string filename = DemosListFilename();
			FileSystem.ReadText(filename,
				delegate(object _result, object _userData)
				{
					string error;
					List<DownloadedDemoAsset> demos = SolbeTec.Core.Utils.FileAPI.JsonHelper.Deserialize<List<DownloadedDemoAsset>>(_result as string, out error);

					if (demos != null)
					{
						// Set values AFTER deserialise to prevent conflict with other thread
						m_downloadedDemos = demos;

						VerifyLocalFiles(delegate(bool _bRewriteFile)
						{
							// Rewrite list if there was anything missing
							if (_bRewriteFile)
							{
								RewriteDemosFile();
							}

							// Rebuild demo item list
							m_items = BuildItemList();

							if (OnDemoDownloadedStatesUpdated != null)
								OnDemoDownloadedStatesUpdated.Throw(this);
						});
					}
					else
					{
						Log.WriteLine(eLog.Default, "Failed to deserialize demos file:{0}", filename);
					}
				},
				delegate { Log.WriteLine(eLog.Default, "Failed to load demos file:{0}", filename); }
			);
		}

		// ------------------------------------------------------------------------------------
		internal void NotifyUpdatesAvailable()
		{
			var updatesAvailable = GetUpdateAvailableItems().Where(item => !ms_demoUpdatesNotified.ContainsKey(item.PackageId));

			if (updatesAvailable.Any())
			{
				foreach (var demo in updatesAvailable)
				{
					var notification = NotificationManager.CreateLocalisedNotification(
						"Notification_Demos",
						"Tutorial_UpdateAvailableNotification",
						new[] { demo.DisplayName }
					);
					NotificationManager.AddNotification(notification);
					ms_demoUpdatesNotified[demo.PackageId] = notification;
				}
			}
		}

		/// <summary>
		/// Called after a successful download; removing the map entry lets a later version post a
		/// new update notification.
		/// </summary>
		private void DismissUpdateNotification(string _packageId)
		{
			Notification notification;
			if (ms_demoUpdatesNotified.TryGetValue(_packageId, out notification))
			{
				NotificationManager.DismissNotification(notification, true);
				ms_demoUpdatesNotified.Remove(_packageId);
			}
		}
	}
}
