/*
 * Builds and keeps the start page's tutorial list by merging three sources: the user's owned
 * marketplace extensions, the official tutorials list, and a static map of installed package ids
 * to versions read from tutorial.json files in the tutorials directory. Initialise hooks the
 * marketplace update events, starts the asynchronous folder scan and builds a first list; the scan
 * and each update later rebuild m_items and raise OnTutorialInstallStatesUpdated or
 * OnTutorialsUpdated. Purchase, download and install are chained through callbacks: download
 * reports progress from 0 to 0.5, install from 0.5 to 1. Update notifications are tracked per
 * package, so each one is shown once until it is dismissed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.Marketplace;
using SolbeTec.User.Notifications;

using FileSystem = SolbeTec.FileAPI.FileSystem;


namespace SolbeTec.Plugins.CorePlugins.StartPage.Misc
{
	public class TutorialDataManager
	{
		#region Constants
		public const string kNORVIROPublisherName = "EvdaRen Games";
		#endregion

		#region Variables
		/// <summary>
		/// Static and shared by all instances: package id to installed version.
		/// CheckForInstalledTutorials replaces it whole; InstallItem and UninstallTutorial edit it.
		/// </summary>
		private static Dictionary<string, string> m_installedTutorials = new Dictionary<string, string>();

		public static Dictionary<string, string> GetInstalledTutorials()
		{
			return m_installedTutorials;
		}

		/// <summary>
		/// Keyed by PackageId and null until Initialise, so Initialise must run before the Get and
		/// Find methods.
		/// </summary>
		private Dictionary<string, TutorialAssetItem> m_items = null;

		public delegate void TutorialUpdateCallback(TutorialDataManager _manager, bool _bForceRegen);

		public WeakEvent<TutorialUpdateCallback> OnTutorialsUpdated;
		public WeakEvent<Action<TutorialDataManager>> OnTutorialInstallStatesUpdated;

		private Window m_dialog;
		#endregion

		#region Properties
		/// <summary>
		/// True once the official tutorials list has arrived; HandleUpdates does nothing until
		/// then.
		/// </summary>
		public bool DataReady
		{
			get
			{
				return IDE.CurrentUser.GetOfficialTutorialsList() != null;
			}
		}

		public bool Initialised;
		#endregion

		#region Methods
		public void Initialise()
		{
			IDE.CurrentUser.OnMarketplaceManifestUpdated += (_requestId) => HandleUpdates();
			IDE.CurrentUser.OnMarketplaceTutorialsUpdated += () => HandleUpdates();
			// The scan is asynchronous, so the build below uses the installed map as it stands
			// now; the scan's callback builds the list again when it finishes.
			CheckForInstalledTutorials();
			m_items = BuildItemList();
			Initialised = true;
		}

		public List<TutorialAssetItem> GetAllItems()
		{
			List<TutorialAssetItem> tutorials = m_items.Values.ToList();
			SortByOfficial(tutorials);
			return tutorials;
		}

		public List<TutorialAssetItem> GetOwnedItems()
		{
			List<TutorialAssetItem> tutorials =
				m_items.Values.Where(x => x.Status == TutorialAssetItem.eStatus.Owned || x.Status == TutorialAssetItem.eStatus.Installed)
					.ToList();
			SortByOfficial(tutorials);
			return tutorials;
		}

		public List<TutorialAssetItem> GetInstalledItems()
		{
			// Unsorted, unlike the other getters.
			return m_items.Values.Where(x => x.Status == TutorialAssetItem.eStatus.Installed).ToList();
		}

		public List<TutorialAssetItem> GetAvailableItems()
		{
			List<TutorialAssetItem> tutorials = m_items.Values.Where(x => x.Status == TutorialAssetItem.eStatus.Available).ToList();
			SortByOfficial(tutorials);
			return tutorials;
		}

		public List<TutorialAssetItem> GetUpdateAvailableItems()
		{
			return m_items.Values.Where(x => x.UpdateAvailable()).ToList();
		}

		private void SortByOfficial(List<TutorialAssetItem> _list)
		{
			// Sort so the tutorials by NORVIRO appear first.
			_list.Sort(delegate(TutorialAssetItem _a, TutorialAssetItem _b)
					   {
						   bool isNORVIRO_a = _a.PublisherName.Equals(kNORVIROPublisherName);
						   bool isNORVIRO_b = _b.PublisherName.Equals(kNORVIROPublisherName);
						   // A pair where exactly one has the constant publisher name puts that
						   // one first; otherwise the two sort by culture-sensitive DisplayName
						   // comparison.
						   if (isNORVIRO_a ^ isNORVIRO_b)
						   {
							   return isNORVIRO_a ? -1 : 1;
						   }
						   return _a.DisplayName.CompareTo(_b.DisplayName);
					   });
		}

		private bool IsTutorialInstalling(string _packageId)
		{
			TutorialAssetItem ta;
			// Carries the Installing flag over from the previous list during a rebuild; it is
			// false on the first build, while m_items is null.
			return m_items != null && m_items.TryGetValue(_packageId, out ta) && ta.Installing;
		}

		internal TutorialAssetItem FindItem(string _packageId)
		{
			TutorialAssetItem item = null;
			m_items.TryGetValue(_packageId, out item);
			return item;
		}

		private void HandleUpdates()
		{
			if (!DataReady)
			{
				return;
			}

			Dictionary<string, TutorialAssetItem> newList = BuildItemList();
			m_items = newList;

			if (OnTutorialsUpdated != null)
			{
				// false means subscribers are not told to force a regeneration.
				OnTutorialsUpdated.Throw(this, false);
			}
		}

		private Dictionary<string, TutorialAssetItem> BuildItemList()
		{
			List<MarketplaceExtension> extensions = IDE.CurrentUser.GetMarketplaceExtensions(true).ToList();
			List<MarketplaceExtension> extensionsExtern = IDE.CurrentUser.GetOfficialTutorialsList();
			Dictionary<string, string> tutorialsInstalled = TutorialDataManager.GetInstalledTutorials();

			Dictionary<string, TutorialAssetItem> tutorialList = new Dictionary<string, TutorialAssetItem>();

			// Make sure we don't add hidden marketplace tutorials!
			HashSet<string> hiddenTutorials = new HashSet<string>();
			foreach (MarketplaceExtension asset in extensions)
			{
				if (asset.Hidden)
				{
					// Hidden ids are recorded so the same package in the official list is skipped
					// too.
					hiddenTutorials.Add(asset.PackageName);
					continue;
				}

				// Owned extensions start as Owned; the installed pass below promotes them.
				TutorialAssetItem item = new TutorialAssetItem(asset, TutorialAssetItem.eStatus.Owned);
				tutorialList[item.PackageId] = item;
				item.Installing = IsTutorialInstalling(item.PackageId);
				item.CacheIcon();
			}

			// Update tutorial states
			foreach (var kv in tutorialsInstalled)
			{
				TutorialAssetItem item;
				// Installed tutorials that are not in the owned list are not added.
				if (!string.IsNullOrEmpty(kv.Key) && tutorialList.TryGetValue(kv.Key, out item))
				{
					item.SetInstalled(kv.Value);
				}
			}

			// Add extern tutorials info
			if (extensionsExtern != null)
			{
				foreach (MarketplaceExtension asset in extensionsExtern)
				{
					TutorialAssetItem item;
					// Example: a package present both as owned and in the official list keeps its
					// Owned or Installed item and is not turned into Available.
					if (!hiddenTutorials.Contains(asset.PackageName) &&
						!asset.Hidden &&
						!tutorialList.TryGetValue(asset.PackageName, out item))
					{
						item = new TutorialAssetItem(asset, TutorialAssetItem.eStatus.Available);
						tutorialList[item.PackageId] = item;
						item.CacheIcon();
					}
				}
			}

			return tutorialList;
		}

		public delegate void InstallResult(bool _bSuccess);

		public bool PurchaseAndInstallItem(string _packageId, string _version, Action<float> _progressCallback, InstallResult _resultCB)
		{
			TutorialAssetItem asset;
			if (!m_items.TryGetValue(_packageId, out asset))
			{
				// An unknown id asserts and returns false without calling _resultCB.
				OpenTK.Debug.Assert(false);
				Log.WriteLine(eLog.Critical, "purchase on unknown package id {0}", _packageId);
				return false;
			}

			// Set before the request, so DisplayState shows Installing while the purchase is
			// pending.
			asset.SetDownloading(true);

			MarketplacePurchase.PurchaseAsset(_packageId,
											  delegate(MarketplacePurchaseResponse result, string _errorMsg)
											  {
												  // FindItem reads the current m_items, which may have
												  // been rebuilt since the call.
												  TutorialAssetItem item = FindItem(_packageId);
												  if (result != null)
												  {
													  item.Status = TutorialAssetItem.eStatus.Owned;
													  if (OnTutorialsUpdated != null)
													  {
														  // true asks subscribers to force a regeneration.
														  OnTutorialsUpdated.Throw(this, true);
													  }

													  string url = result.DownloadURL;
													  // Example: a DownloadURL ending
													  // "dl?package_id=p&version=2#x" gives the query
													  // "?package_id=p&version=2", so packId "p" and
													  // version "2".
													  string qstring = url.Substring(url.IndexOf('?')).Split('#')[0];
													  var data = EvdaRenHttpUtility.ParseQueryString(qstring);
													  string packId = data["package_id"];
													  string version = data["version"];

													  // A false return means no download was started, so
													  // the failure is reported here; on true, the
													  // download callbacks report it.
													  if (!DownloadAndInstallTutorial(packId, version, _progressCallback, _resultCB))
													  {
														  item.SetDownloading(false);
														  _resultCB(false);
													  }
												  }
												  else
												  {
													  item.SetDownloading(false);
													  _resultCB(false);

													  // Closes any earlier warning before showing a new
													  // one, so at most one stays open; OnDestroyed clears
													  // the reference.
													  if (m_dialog != null)
													  {
														  m_dialog.Close(eWindowCloseReason.Normal);
													  }

													  m_dialog = MessageDialog.ShowWarning("Dialog_Error", "Tutorial_PurchaseFailed", new string[] {_errorMsg},
																						   showDontShowAgain: true);
													  m_dialog.OnDestroyed += _g => m_dialog = null;
												  }
											  });
			return true;
		}

		public bool DownloadAndInstallTutorial(string _packageId, string _version, Action<float> _progressCallback, InstallResult _resultCB)
		{
			TutorialAssetItem asset;
			if (!m_items.TryGetValue(_packageId, out asset))
			{
				OpenTK.Debug.Assert(false);
				Log.WriteLine(eLog.Verbose, "download on unknown package id {0}", _packageId);
				return false;
			}

			// Returns false without calling _resultCB when the tutorial is already installed.
			if (asset.Status == TutorialAssetItem.eStatus.Installed)
			{
				Log.WriteLine(eLog.Critical, "Tutorial {0} already installed...", _packageId);
				return false;
			}

			// The return value tells whether the download was taken on; the Installing flag is set
			// only in that case.
			bool relinquished = MarketplaceDownload.DownloadAsset(_packageId, _version,
				delegate(MarketplaceDownload.eResult _result, string _msg)
				{
					TutorialAssetItem item = FindItem(_packageId);
					if (_result == MarketplaceDownload.eResult.Success)
					{
						string pkgFile = _msg;
						Log.WriteLine(eLog.Developer, "Tutorial {0} downloaded completed: {1}", _packageId, MacroExpansion.Expand(pkgFile));
						if (_progressCallback != null)
						{
							// A finished download counts as halfway through overall.
							_progressCallback(0.5f);
						}
						InstallItem(item, pkgFile, _progressCallback, _resultCB);
					}
					else
					{
						item.SetDownloading(false);
						_resultCB(false);

						if (!string.IsNullOrEmpty(_msg))
						{
							string errmsg = string.Format("Failed to download tutorial '{0}'({1}) with error: {2}", asset.DisplayName, _packageId, _msg);
							Log.WriteLine(eLog.Critical, errmsg);
							StudioConsole.WriteLine(errmsg);
						}
					}
				},
				delegate(float _progress)
				{
					if (_progressCallback != null)
					{
						// Example: download progress 0.4 reports 0.2 overall.
						_progressCallback(_progress * 0.5f);
					}
				}
			);

			if (relinquished)
			{
				asset.SetDownloading(true);
			}

			return relinquished;
		}


		private void InstallItem(TutorialAssetItem asset, string _packageFile, Action<float> _progressCallback, InstallResult _resultCB)
		{
			string packageId = asset.PackageId;
			MarketplaceDownload.DownloadResult onDownloadResult = delegate(MarketplaceDownload.eResult _result, string _msg)
																   {
																	   TutorialAssetItem item = FindItem(packageId);
																	   if (_result == MarketplaceDownload.eResult.Success)
																	   {
																		   Log.WriteLine(eLog.Developer, "Tutorial install completed: {0}",
																						 MacroExpansion.Expand(asset.InstallDir));
																		   // Records the marketplace Version of the item, not
																		   // the version passed to the download.
																		   item.SetInstalled(item.Version);
																		   m_installedTutorials[item.PackageId] = item.Version;
																		   DismissUpdateNotification(item.PackageId);
																		   _resultCB(true);
																	   }
																	   else
																	   {
																		   item.SetDownloading(false);
																		   _resultCB(false);
																		   string errmsg = string.Format("Tutorial Install '{0}'({1}) failed: {2}", item.DisplayName, item.PackageId, _msg);
																		   Log.WriteLine(eLog.Critical, errmsg);
																		   StudioConsole.WriteLine(errmsg);
																	   }
																   };

			MarketplaceDownload.DownloadProgress onDownloadProgress = delegate(float _progress)
																	  {
																		  if (_progressCallback != null)
																		  {
																			  // Example: install progress 0.5 reports 0.75
																			  // overall.
																			  _progressCallback(0.5f + _progress * 0.5f);
																		  }
																	  };

			// The install runs as a named command; its result and progress use the
			// MarketplaceDownload delegate types.
			Command.execute("install_tutorial_package", packageId, _packageFile, asset.Version, onDownloadResult, onDownloadProgress);
		}

		public void UninstallTutorial(string _packageId)
		{
			string tutdir = TutorialInfo.GetInstallDirectory(_packageId);
			TutorialAssetItem item;
			if (m_items.TryGetValue(_packageId, out item))
			{
				// The state changes at once; the map entry below is removed right after the delete
				// is requested, without waiting for it to finish.
				item.SetUninstalled();
			}
			FileSystem.DeleteDirectory(tutdir, null, null, 0, null);

			m_installedTutorials.Remove(_packageId);
		}

		public void CheckForInstalledTutorials()
		{
			// Work out which tutorials are installed
			EnumerateTutorials(delegate(List<TutorialPackageData> _resultList)
							   {
								   // Replaces the map object, so a reference taken earlier from
								   // GetInstalledTutorials keeps the old contents.
								   m_installedTutorials = new Dictionary<string, string>();

								   foreach (TutorialPackageData tutPkg in _resultList)
								   {
									   // When two folders share a PackageId, the one read later
									   // wins.
									   m_installedTutorials[tutPkg.PackageId] = tutPkg.Version;
								   }

								   // Repopulate our item list from scratch
								   m_items = BuildItemList();

								   // Notify any subscribers of the new state of things
								   if (OnTutorialInstallStatesUpdated != null)
								   {
									   OnTutorialInstallStatesUpdated.Throw(this);
								   }
							   });
		}

		private delegate void EnumTutorialsComplete(List<TutorialPackageData> _tutorialList);

		/// <summary>
		/// Enumerate the tutorials.
		/// </summary>
		/// <param name="_onComplete">on complete delegate.</param>
		private void EnumerateTutorials(EnumTutorialsComplete _onComplete)
		{
			string tutorialFolder = TutorialInfo.GetTutorialsDirectory();

			List<TutorialPackageData> tutorialList = new List<TutorialPackageData>();
			FileSystem.GetDirectoryEntries(tutorialFolder, "*.*", SearchOption.TopDirectoryOnly,
				delegate(object _result, object _userData)
				{
					// Only subdirectories count; files at the top level are ignored.
					string[] directories = (_result as string[]).Where(x => File.GetAttributes(x).HasFlag(FileAttributes.Directory)).ToArray();
					// A countdown of pending reads: each success or failure decrements it, and the
					// callback that reaches zero calls _onComplete. With three folders, this
					// happens after the third read, in whatever order the reads finish.
					int fileCount = directories.Length;
					// With no subfolders, completion fires at once with an empty list.
					if (fileCount == 0)
					{
						_onComplete(tutorialList);
					}

					foreach (string folder in directories)
					{
						string settingsFile = RalvoVel.Combine(folder, "tutorial.json");
						FileSystem.ReadText(settingsFile,
							delegate(object _res, object _user)
							{
								string error;
								TutorialPackageData tutPkg = JsonHelper.Deserialize<TutorialPackageData>(_res as string, out error);
								if (tutPkg != null)
								{
									// RootFolder comes from the scanned folder, not from the JSON.
									tutPkg.RootFolder = folder;
									tutorialList.Add(tutPkg);
								}
								else
								{
									Log.WriteLine(eLog.Critical, "error in Tutorial json file- {0}", settingsFile);
									Log.WriteLine(eLog.Critical, error); // writeLine copes with nulls
								}
								if (--fileCount == 0)
								{
									_onComplete(tutorialList);
								}
							},
							delegate
							{
								if (--fileCount == 0)
								{
									_onComplete(tutorialList);
								}
							});
					}
				},
				delegate(FileError _result, string _message, object _userData) { });
		}

		internal void NotifyUpdatesAvailable()
		{
			// Packages already in ms_tutorialUpdatesNotified are skipped, so each one is notified
			// only once until DismissUpdateNotification removes its entry.
			var updates = GetUpdateAvailableItems().Where(item => !ms_tutorialUpdatesNotified.ContainsKey(item.PackageId));
			if (updates.Any())
			{
				foreach (TutorialAssetItem tut in updates)
				{
					Notification notification = NotificationManager.CreateLocalisedNotification("Notification_Tutorials", "Tutorial_UpdateAvailableNotification", new string[] {tut.DisplayName}, "");
					NotificationManager.AddNotification(notification);
					// Kept so InstallItem can dismiss this notification once the update is
					// installed.
					ms_tutorialUpdatesNotified[tut.PackageId] = notification;
				}
			}
		}

		private void DismissUpdateNotification(string _packageId)
		{
			Notification notification;
			if (ms_tutorialUpdatesNotified.TryGetValue(_packageId, out notification))
			{
				NotificationManager.DismissNotification(notification, true);
				ms_tutorialUpdatesNotified.Remove(_packageId);
			}
		}

		/// <summary>
		/// Static, so notification tracking is shared across instances.
		/// </summary>
		private static Dictionary<string, Notification> ms_tutorialUpdatesNotified = new Dictionary<string, Notification>();
		#endregion
	}
}
