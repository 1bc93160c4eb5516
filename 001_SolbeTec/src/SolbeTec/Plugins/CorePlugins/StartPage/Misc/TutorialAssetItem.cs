/*
 * Wraps one marketplace tutorial listing with its local state: Available, Owned or Installed, an
 * Installing flag and the installed version, and maps these to the state shown on screen.
 * CacheIcon looks for the icon in the cache folder first. If the icon is missing and the URL is
 * absolute, it downloads it through DownloadIcon; if the URL is relative, it uses the URL's file
 * name. Once a path is set it raises OnIconCached. DownloadIcon fetches the bytes with WebClient
 * and writes them from the window manager's post-input hook. The static helpers turn HTML list and
 * paragraph tags in the description into bullets and newlines.
 */
using System;
using System.Net;

using Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.Marketplace;

using FileSystem = SolbeTec.FileAPI.FileSystem;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Misc
{
	public class TutorialAssetItem
	{
		/// <summary>
		/// Raised with this item and the icon path once CacheIcon settles on one.
		/// </summary>
		public WeakEvent<IconCachedCallback> OnIconCached;

		private MarketplaceExtension m_asset;
		/// <summary>
		/// Set while a CacheIcon lookup is pending; while set, further CacheIcon calls return at
		/// once.
		/// </summary>
		public bool CachingIcon { get; private set; }

		/// <summary>
		/// Set by SetInstalled and compared with the marketplace Version in UpdateAvailable.
		/// </summary>
		public string InstalledVersion = String.Empty;

		public enum eStatus
		{
			Available,
			Owned,
			Installed
		}

		public eStatus Status;
		public bool Installing;

		public string DisplayName
		{
			get { return m_asset.Name; }
		}

		public string PublisherName
		{
			get { return m_asset.PublisherName; }
		}

		public string Description
		{
			get { return m_asset.Description; }
		}

		public string DescriptionUnicode
		{
			// HtmlTagReplacer gives a bullet for an opening li and a newline for a closing p;
			// FormatDescription then folds doubled newlines.
			get { return FormatDescription(EvdaRenHttpUtility.HtmlReplaceTags(Description, HtmlTagReplacer, "li", "p")); }
		}

		public string PackageId
		{
			get { return m_asset.PackageName; }
		}

		public string Version
		{
			get { return m_asset.Version; }
		}

		public string IconUrl
		{
			get { return m_asset.IconURL; }
		}

		public string TutorialIconUrl
		{
			get { return m_asset.TutorialIconURL; }
		}

		public string IconFilePath { get; private set; }

		public string AssetPageUrl
		{
			get { return m_asset.AssetPageUrl; }
		}

		public string InstallDir
		{
			get { return TutorialInfo.GetInstallDirectory(PackageId); }
		}

		public bool IsOwned()
		{
			// An installed tutorial also counts as owned.
			return Status == eStatus.Owned || Status == eStatus.Installed;
		}

		public bool UpdateAvailable()
		{
			// Plain string inequality, not version ordering: installed "1.0.3" against marketplace
			// "1.0.2" still reports an update.
			return Status == eStatus.Installed && Version != InstalledVersion;
		}

		/// <summary>
		/// Installed wins over the Installing flag; otherwise Installing overrides both Available
		/// and Owned.
		/// </summary>
		public eTutorialState DisplayState
		{
			get
			{
				eTutorialState state;

				if (Status == eStatus.Installed)
				{
					state = eTutorialState.Installed;
				}
				else if (Status == eStatus.Available)
				{
					state = Installing ? eTutorialState.Installing : eTutorialState.Available;
				}
				else
				{
					state = Installing ? eTutorialState.Installing : eTutorialState.Owned;
				}
				return state;
			}
		}

		public TutorialAssetItem(MarketplaceExtension _asset, eStatus _status)
		{
			m_asset = _asset;
			Status = _status;
			Installing = false;
		}

		public void SetInstalled(string _version)
		{
			Status = eStatus.Installed;
			Installing = false;
			InstalledVersion = _version;
		}

		/// <summary>
		/// Drops back to Owned rather than Available, and InstalledVersion is left as it was.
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

		public void CacheIcon()
		{
			if (CachingIcon)
			{
				return;
			}
			CachingIcon = true;

			string filename = PackageId;
			// Example: a URL ending "icon.png?v=3" gives filename PackageId + "_v=3", so different
			// query strings cache to different files; a null URL gives -1 and just the PackageId.
			int depIdx = TutorialIconUrl?.LastIndexOf('?') ?? -1;
			if (depIdx != -1)
			{
				filename += TutorialIconUrl.Substring(depIdx).Replace('?', '_');
			}

			// The cache file always gets a .png extension, under StartPage/Tutorials in the system
			// cache directory macro.
			filename = RalvoVel.Combine("${system_cache_directory}", "StartPage", "Tutorials", $"{filename}.png");
			FileSystem.FileExists(filename,
				delegate(object result, object data)
				{
					// An existing cached file is reused with no download.
					if ((FileError)result == FileError.NoError)
					{
						IconFilePath = filename;
						if (OnIconCached != null)
						{
							OnIconCached.Throw(this, filename);
						}
						CachingIcon = false;
					}
					else
					{
						// Only absolute URLs are downloaded; a relative one is used through its
						// file name part and nothing is written to the cache.
						if (Uri.IsWellFormedUriString(TutorialIconUrl, UriKind.Absolute))
						{
							DownloadIcon(filename, TutorialIconUrl, () =>
							{
								IconFilePath = filename;
								if (OnIconCached != null)
								{
									OnIconCached.Throw(this, filename);
								}
								CachingIcon = false;
							}, () =>
							{
								CachingIcon = false;
							});
						}
						else if (!string.IsNullOrEmpty(TutorialIconUrl))
						{
							IconFilePath = RalvoVel.GetFileName(TutorialIconUrl);
							if (OnIconCached != null)
							{
								OnIconCached.Throw(this, IconFilePath);
							}
							CachingIcon = false;
						}
					}
				}, delegate
				{
					// The FileExists error path clears the icon path.
					IconFilePath = null;
					CachingIcon = false;
				});
		}

		/// <summary>
		/// _oncomplete runs after the file is written; _onerror runs when offline, on an exception
		/// or on a failed write.
		/// </summary>
		public static void DownloadIcon(string _localpath, string _url, Action _oncomplete, Action _onerror)
		{

			// When offline no download starts and the error callback runs, so a caller waiting on
			// completion or error is told.
			if (IDE.CurrentUser.Offline || !HttpUtil.IsMarketplaceServerAvailable)
			{
				_onerror?.Invoke();
				return;
			}

			try
			{
				using (WebClient client = new WebClient())
				{
					client.DownloadDataCompleted += (_sender, _args) =>
					{
						try
						{
							if (_args.Result == null || _args.Result.Length == 0)
							{
								return;
							}
							// The handler removes itself first, so it runs once on the next
							// post-input pass.
							GUI.WindowManager.OnPostInput += () =>
							{
								//native code runs on another thread
								GUI.WindowManager.OnPostInput.RemoveThis();
								FileAPI.FileSystem.WriteBinary(_localpath, _args.Result, delegate
								{
									_oncomplete();
								}, delegate(FileError _result, string _message, object _userData)
								  {
									  YYDebug.BreakDebugger();
									  Log.WriteLine(eLog.Developer, _message);
									  _onerror?.Invoke();
								  });
							};
						}
						catch (Exception ex)
						{
							GUI.WindowManager.OnPostInput += () =>
							{
								//native code runs on another thread
								GUI.WindowManager.OnPostInput.RemoveThis();
								YYDebug.PrintException("Tutorial icon download failed", ex);
								_onerror?.Invoke();
							};
						}
					};
					// The download starts asynchronously; its bytes arrive in the
					// DownloadDataCompleted handler above.
					client.DownloadDataAsync(new Uri(_url));
				}
			}
			catch (Exception ex)
			{
				// Catches failures while starting the download, such as new Uri rejecting the URL.
				YYDebug.PrintException("Tutorial or demo icon download failed", ex);
				_onerror?.Invoke();
			}
		}

		#region Marketplace asset description html tag replacement and FormatDescription
		/// <summary>
		/// ("li", false) gives "• ", ("p", true) gives "\n", and any other pair, such as a closing
		/// li, gives "".
		/// </summary>
		public static string HtmlTagReplacer(string _tag, bool _closingTag)
		{
			if (!_closingTag && _tag == "li")
			{
				return "• ";
			}

			if (_closingTag && _tag == "p")
			{
				return "\n";
			}

			return "";
		}

		public static string FormatDescription(string _desc)
		{
			// Single pass: "\n\n\n" becomes "\n\n", because Replace does not rescan its own
			// output.
			return _desc.Replace("\n\n", "\n");
		}
		#endregion
	}
}
