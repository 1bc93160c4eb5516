using System;
using System.Collections.Concurrent;
using SolbeTec.Core.Utils;

namespace SolbeTec.User.Marketplace
{
	/// <summary>
	/// Downloads a marketplace asset the signed-in user owns from the marketplace API
	/// (${marketplaceAPIURI}), one download per asset at a time. The server decides what the
	/// user may download: a refused or failed request reports DownloadFail.
	/// </summary>
	public static class MarketplaceDownload
	{
		/// <summary>The outcome; callers spell some of the values in capitals.</summary>
		public enum eResult
		{
			Success,
			Failed,
			Cancelled,
			DownloadFail,

		}

		public delegate void DownloadResult(eResult _result, string _path);
		public delegate void DownloadProgress(float _progress);

		/// <summary>Downloads under way, by asset id, with their download ids.</summary>
		private static readonly ConcurrentDictionary<string, int> ms_downloads = new ConcurrentDictionary<string, int>();

		public static bool IsAssetDownloading(string _assetId)
		{
			return !string.IsNullOrEmpty(_assetId) && ms_downloads.ContainsKey(_assetId);
		}

		/// <summary>
		/// Starts the download of the asset (its latest version when _version is empty). False
		/// when it is already downloading or the marketplace can't be reached; otherwise
		/// _onResult gets Success and the downloaded file's path, or DownloadFail.
		/// </summary>
		public static bool DownloadAsset(string _assetId, string _version, DownloadResult _onResult, DownloadProgress _onProgress = null)
		{
			if (string.IsNullOrEmpty(_assetId) || IsAssetDownloading(_assetId))
				return false;

			if (!HttpUtil.CheckForInternetConnection() || !HttpUtil.IsMarketplaceServerAvailable)
			{
				_onResult?.Invoke(eResult.DownloadFail, null);
				return false;
			}

			string url = "${marketplaceAPIURI}/assets/" + Uri.EscapeDataString(_assetId) + "/download";
			if (!string.IsNullOrEmpty(_version))
				url += "?version=" + Uri.EscapeDataString(_version);

			ms_downloads[_assetId] = -1;
			int id = HttpUtil.HttpDownloadFile(url, (int _id, int _code, string _file) =>
			{
				ms_downloads.TryRemove(_assetId, out _);
				if (_code == 200 && _file != null)
					_onResult?.Invoke(eResult.Success, _file);
				else
					_onResult?.Invoke(eResult.DownloadFail, null);
			}, _percent => _onProgress?.Invoke(_percent / 100f));
			ms_downloads.TryUpdate(_assetId, id, -1);
			return true;
		}
	}
}
