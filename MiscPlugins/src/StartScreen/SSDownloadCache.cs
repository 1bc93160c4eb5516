/*
 * Keeps a disk cache of files fetched from URLs, in named subfolders of a StartPage folder under
 * the expanded system cache directory. GetFile turns a URL into a cache path, checks
 * asynchronously whether that file exists, and either hands back the path or starts a download.
 * Downloads in progress are kept in m_activeDownloads keyed by URL, so a second request for the
 * same URL joins the running download instead of fetching again. Each download writes its result
 * to disk, then every waiting callback receives the path, or null on failure. RemovedUnusedFiles
 * deletes files whose names are not in a keep list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
	static class SSDownloadCache
	{
		public const string kBannerCache = "Banner";
		public const string kMediaCache = "Media";
		public const string kTemplateImageCache = "TemplateImages";
		public const string kTemplatePackageCache = "TemplateFiles";

		public const string kCacheRoot = "${system_cache_directory}";

		public delegate void GetFileResult(string _filename);
		/// <summary>
		/// One transfer from a URL to a local file; the constructor registers it and starts it
		/// immediately.
		/// </summary>
		class Download
		{
			public string url;
			public string localFile;
			public event GetFileResult OnComplete;

			public Download(string _url, string _localFile, GetFileResult _result)
			{
				url = _url;
				localFile = _localFile;
				OnComplete += _result;
				// Dictionary.Add throws on a duplicate URL, so callers must look the URL up first,
				// as GetFile does.
				m_activeDownloads.Add(url, this);

				// On completion the entry is removed before the callbacks run, and the handlers
				// are dropped afterwards. When the user is offline, all of this happens inside the
				// constructor.
				DownloadFile((bool _success) =>
				{
					m_activeDownloads.Remove(url);
					OnComplete(_success ? localFile : null);
					OnComplete = null;
				});
			}

			private void DownloadFile(Action<bool> _resultCB)
			{
				if (IDE.CurrentUser.Offline)
				{
					_resultCB(false);
					return;
				}

				try
				{
					using (WebClient wc = new WebClient())
					{
						wc.DownloadDataCompleted += (object _sender, DownloadDataCompletedEventArgs _args) =>
						{
							try
							{
								// The result is handled on a later GUI post-input pass rather than
								// inside the WebClient completion handler.
								GUI.WindowManager.OnPostInput.DoOnce(() =>
								{
									// Errors, cancellation and empty bodies all count as failure,
									// so an empty file is never written.
									if (_args.Error != null || _args.Cancelled || _args.Result == null || _args.Result.Length == 0)
									{
										_resultCB(false);
										return;
									}

									FileAPI.FileSystem.WriteBinary(localFile, _args.Result,
									(object _result, object _data) =>
									{
										_resultCB(true);
									},
									(FileError _result, string _message, object _userData) =>
									{
										Log.WriteLine(eLog.Default, _message);
										_resultCB(false);
									}
									);
								});
							}
							catch (Exception _e)
							{
								GUI.WindowManager.OnPostInput.DoOnce(() =>
								{
									Console.WriteLine("DownloadFile: " + _e.Message);
									_resultCB(false);
								});
							}
						};
						wc.DownloadDataAsync(new Uri(url));
					}
				}
				catch (Exception _e)
				{
					Console.WriteLine("DownloadFile: " + _e.Message);
					_resultCB(false);
				}
			}
		}

		/// <summary>
		/// Maps each URL to its download in progress; an entry exists only from a Download's
		/// construction until its completion.
		/// </summary>
		static Dictionary<string, Download> m_activeDownloads = new Dictionary<string, Download>();

		/// <summary>
		/// A null folder gives the StartPage root itself.
		/// </summary>
		public static string GetCacheDir(string _folder)
		{
			if(_folder == null)
			{
				return RalvoVel.Combine(MacroExpansion.Expand(kCacheRoot), "StartPage");
			}
			return RalvoVel.Combine(MacroExpansion.Expand(kCacheRoot), "StartPage", _folder);
		}

		public static string UrlToFilename(string _url, string _ext = null)
		{
			if (string.IsNullOrEmpty(_url))
				return null;

			var segments = _url.Split(new[] { '\\', '/' });

			string fileName = null;

			// Try specific File-Names:
			try
			{
				var uri = new Uri(_url);
				if (!string.IsNullOrEmpty(uri.Query))
				{
					var query = EvdaRenHttpUtility.ParseQueryString(uri.Query);
					string packageId;
					if (query.TryGetValue("package_id", out packageId))
					{
						fileName = packageId;

						string version;
						if (query.TryGetValue("version", out version))
						{
							fileName += "_" + version.Replace('.', '_');
						}
					}
				}
			}
			catch (Exception)
			{
				fileName = null;
			}

			if (!string.IsNullOrEmpty(fileName))
				fileName = StripInvalidFileNameChars(fileName);

			// Default behaviour
			if (string.IsNullOrEmpty(fileName))
				fileName = StripInvalidFileNameChars(segments.Last());

			if (_ext != null)
				fileName += _ext;

			return fileName;
		}

		private static string StripInvalidFileNameChars(string _name)
		{
			// Splitting on every invalid character and joining the pieces removes those
			// characters. "." and ".." become empty, so a name cannot refer to the folder itself
			// or its parent.
			string name = string.Concat(_name.Split(RalvoVel.GetInvalidFileNameChars()));
			return (name == "." || name == "..") ? string.Empty : name;
		}

		public static string UrlToCacheFile(string _url, string _cacheFolder, string _ext = null)
		{
			if (string.IsNullOrEmpty(_url))
				return null;

			var cacheFile = UrlToFilename(_url, _ext);

			return RalvoVel.Combine(GetCacheDir(_cacheFolder), cacheFile);
		}

		/// <summary>
		/// Creates each of the four cache subfolders that does not already exist.
		/// </summary>
		public static void CreateCacheFolders()
		{
			string dir = GetCacheDir(kMediaCache);
			if (!FileIO.CheckFolderExists(dir))
				FileIO.CreateFolder(dir);

			dir = GetCacheDir(kTemplateImageCache);
			if (!FileIO.CheckFolderExists(dir))
				FileIO.CreateFolder(dir);

			dir = GetCacheDir(kTemplatePackageCache);
			if (!FileIO.CheckFolderExists(dir))
				FileIO.CreateFolder(dir);

			dir = GetCacheDir(kBannerCache);
			if (!FileIO.CheckFolderExists(dir))
				FileIO.CreateFolder(dir);
		}

		/// <summary>
		/// Get the cached version of the file from the url.
		/// This will get the cached version and check it for correctness.  Which means if the
		/// file does not exist in the cache it will begin the download.
		/// Incorrect files will be deleted and the download will begin.
		/// Callback is called once the correct file has been made available.
		/// </summary>
		public static void GetImageFile(string _url, string _cacheFolder, GetFileResult _resultCB)
		{
			// Appends ".png" to the cache name, so the same URL fetched through GetFile maps to a
			// different cache file.
			GetFile(_url, _cacheFolder, ".png", _resultCB);
		}

		public static void GetFile(string _url, string _cacheFolder, GetFileResult _resultCB)
		{
			GetFile(_url, _cacheFolder, null, _resultCB);
		}

		private static void GetFile(string _url, string _cacheFolder, string _ext, GetFileResult _resultCB)
		{
			string filename = UrlToCacheFile(_url, _cacheFolder, _ext);
			
			// Only a null or empty URL gets here, and the callback then runs at once with null.
			if (filename == null)
			{
				_resultCB.Invoke(null);
				return;
			}

			FileAPI.FileSystem.FileExists(filename, (_result, _data) =>
			{
				if ((FileError)_result == FileError.OK)
				{
					_resultCB.Invoke(filename);
				}
				else
				{
					Download download;
					// When the file is missing, the request joins a running download for the same
					// URL if there is one, so its callback fires together with the others.
					if (!m_activeDownloads.TryGetValue(_url, out download))
					{
						download = new Download(_url, filename, _resultCB);
					}
					else
					{
						download.OnComplete += _resultCB;
					}
				}
			}, 
			(FileError _result, string _message, object _userData) =>
			{
				// If the existence check itself fails, the callback receives null and no download
				// starts.
				_resultCB.Invoke(null);
			});
		}
		
		/// <summary>
		/// Files are compared by name without their folder, so _usedFilenames must hold bare names
		/// like those UrlToFilename returns. Only the top level of the folder is scanned, and
		/// deletions are started without waiting for their results.
		/// </summary>
		public static void RemovedUnusedFiles(string _cacheFolder, List<string> _usedFilenames)
		{
			string dir = GetCacheDir(_cacheFolder);

			FileAPI.FileSystem.GetFiles(dir, "*.*", System.IO.SearchOption.TopDirectoryOnly, (_o, _userData) =>
			{
				var existingFiles = (_o as string[]).Select(_filepath => { return RalvoVel.GetFileName(_filepath); }).ToList();
				foreach(string f in existingFiles.Except(_usedFilenames).ToList())
				{
					var cacheFile = RalvoVel.Combine(dir, f);
					Console.WriteLine("removing old file: {0}", cacheFile);
					FileAPI.FileSystem.DeleteFile(cacheFile, null, null);
				}
			}, null);
		}
	}
}
