/*
 * Keeps the start screen's list of downloadable project templates and downloads template packages.
 * Initialise starts two separate asynchronous jobs. One gets the template list by a POST to the
 * marketplace API, or from a cached JSON copy when offline or when the request fails. The other
 * lists the package files already in the TemplateFiles cache folder. UpdateLocalFiles needs both
 * results, so the job that finishes last marks which items exist locally. DownloadPackage and
 * CancelDownload track in-flight downloads in a map shared by all instances.
 */
using System;
using System.IO;

using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.CoreServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.User.Marketplace;
using me = SolbeTec.Core.Utils.Math;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    internal class ProjectTemplateManager
    {
        private const string kTemplatesJsonFile = "project_templates.json";

        /// <summary>
        /// Raw deserialised entries; m_templateItems wraps each one in the same order.
        /// </summary>
        private List<TemplateProjectData> m_templateData;
        /// <summary>
        /// Bare file names, without folders, found in the TemplateFiles cache folder. It stays null
        /// until the folder listing completes, and while it is null UpdateLocalFiles does nothing.
        /// </summary>
        private string[]                  m_templateDirFilenames;

        /// <summary>
        /// The flag is true when a newly parsed list replaced the items, and false when only
        /// HasLocalFile flags changed.
        /// </summary>
        public delegate void TemplateUpdateCallback(bool _newList);
        public WeakEvent<TemplateUpdateCallback> OnTemplatesUpdated;

        /// <summary>
        /// Returns the live list. It starts empty and is replaced by a new list object on each
        /// successful parse, so a caller that keeps the old reference won't see later data.
        /// </summary>
        public List<TemplateProjectItem> GetTemplateItems()
        {
            return m_templateItems;
        }

        public void Initialise()
        {
            if (HttpUtil.CheckForInternetConnection())
            {
                var uri = MacroExpansion.Expand("${marketplaceAPIURI}/api/2/startscreen");
                // The session token is sent as a form field in the request body.
                var content = $"session={IDE.CurrentUser.SessionToken}&component=project_template";
                var contentData = System.Text.Encoding.ASCII.GetBytes(content);

                HttpUtil.Post(uri, contentData, (bool _bSuccess, string _response) =>
                {
                    if (_bSuccess)
                    {
                        // The response is written to the cache only if it parsed, so a malformed
                        // reply never overwrites a good cached copy.
                        if (ParseTemplateData(_response))
                        {
                            string path = RalvoVel.Combine(SSDownloadCache.GetCacheDir(), kTemplatesJsonFile);
                            FileAPI.FileSystem.WriteText(path, _response, eFileMode.NonBlocking);
                        }
                    }
                    else
                    {
                        Log.WriteLine(eLog.Default, "Failed to retrieve project template list: {0}", _response);
                        // A failed request falls back to the last cached list.
                        LoadCachedTemplateData();
                    }
                });
            }
            else
            {
                LoadCachedTemplateData();
            }

            // Runs whatever the connection state, alongside the list request.
            FileAPI.FileSystem.GetFiles(SSDownloadCache.GetCacheDir("TemplateFiles"), "*.*", SearchOption.TopDirectoryOnly, (object _result, object _userData) =>
            {
                var packages = (string[])_result;
                // Only names are kept because they are compared with
                // TemplateProjectItem.GetLocalFilename, which is also a bare file name.
                m_templateDirFilenames = packages.Select((string _path) => RalvoVel.GetFileName(_path)).ToArray();

                if (UpdateLocalFiles())
                {
                    OnTemplatesUpdated?.Throw(false);
                }
            },
            ((FileAPI.FileError _result, string _message, object _userData) =>
            {
                Log.WriteLine(eLog.Critical, "StartScreen: failed to enumerate downloaded template projects: {0}", _message);
            }));
        }

        private void LoadCachedTemplateData()
        {
            // Reads the copy that Initialise wrote after a successful fetch. Empty or null text is
            // rejected by ParseTemplateData without touching the current list.
            string path = RalvoVel.Combine(SSDownloadCache.GetCacheDir(), kTemplatesJsonFile);
            
            FileAPI.FileSystem.ReadText(path, (object _result, object _ud) =>
            {
                var resultText = _result as string;
                ParseTemplateData(resultText);
            });
        }

        /// <summary>
        /// On success, replaces both lists, reapplies local flags and raises
        /// OnTemplatesUpdated(true). Null or empty input returns false with no event. Any exception
        /// during deserialising is logged and also returns false.
        /// </summary>
        private bool ParseTemplateData(string _json)
        {
            if (String.IsNullOrEmpty(_json))
            {
                return false;
            }

            var bSuccess = true;

            try
            {
                TemplateProjectData[] templateData = JsonConvert.DeserializeObject<TemplateProjectData[]>(_json);
                m_templateData = new List<TemplateProjectData>(templateData);
                m_templateItems = m_templateData.Select((TemplateProjectData _item) => new TemplateProjectItem(_item)).ToList();

                // Reapplies local-file flags to the newly built items, in case the folder listing
                // finished first.
                UpdateLocalFiles();

                OnTemplatesUpdated?.Throw(true);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Default, "StartScreen:Error deserialising templateData: {0}", e.Message);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Sets HasLocalFile on each item whose package name appears in the folder listing. Returns
        /// true if at least one flag changed. Flags only go from false to true here, never back.
        /// Returns false until the listing and a non-empty item list both exist.
        /// </summary>
        private bool UpdateLocalFiles()
        {
            if (m_templateDirFilenames == null)
            {
                return false;
            }

            if (m_templateItems == null)
            {
                return false;
            }

            if (!m_templateItems.Any())
            {
                return false;
            }

            var bUpdated = false;

            foreach (var item in m_templateItems)
            {
                if (Array.Find(m_templateDirFilenames, (_fname) => _fname == item.GetLocalFilename()) != null)
                {
                    if (!item.HasLocalFile)
                    {
                        item.HasLocalFile = true;
                        bUpdated = true;
                    }
                }
            }

            return bUpdated;
        }

        /// <summary>
        /// The key is the URL as passed to DownloadPackage, without the session parameter. URLs
        /// that are not in progress are ignored.
        /// </summary>
        public void CancelDownload(string _downloadUrl)
        {
            int id;
            if (m_activeDownloads.TryGetValue(_downloadUrl, out id))
            {
                m_activeDownloads.Remove(_downloadUrl);
                HttpUtil.CancelHttpDownload(id);
            }
        }

        /// <summary>
        /// Starts an asynchronous download. Returns false if either argument is empty or the same
        /// URL is already in progress. The result callback gets Success with the local path once
        /// the file is written. It gets Cancelled when the response is "cancelled" and no data
        /// came. Otherwise it gets Error with the response text, or with null if writing fails.
        /// </summary>
        public bool DownloadPackage(string _downloadUrl, string _localFile,
            MarketplaceDownload.DownloadProgress _progressCB, MarketplaceDownload.DownloadResult _resultCB)
        {
            if (string.IsNullOrEmpty(_downloadUrl) || string.IsNullOrEmpty(_localFile))
                return false;

            // The token is appended with '&', so a URL ending in ?id=3 becomes
            // ?id=3&session=<token>. The map is still keyed by the URL without it.
            string downloadUrl = string.Format("{0}&session={1}", _downloadUrl, IDE.CurrentUser.SessionToken);
            int id;
            if (m_activeDownloads.TryGetValue(_downloadUrl, out id))
            {
                Console.WriteLine("Already downloading {0}", _downloadUrl);
                return false;
            }

            id = HttpUtil.HttpDownloadFile(downloadUrl,
                (bool _success, string _response, byte[] _data) =>
                {
                    // Frees the URL for another download, whatever the outcome.
                    m_activeDownloads.Remove(_downloadUrl);

                    if (_success)
                    {
                        if (_data != null)
                        {
                            string localFile = _response;
                            Console.WriteLine("Downloaded file:{0}", localFile);

                            // The destination's parent folder is created first so the binary write
                            // has a folder to write into.
                            var birdOutputDir = RalvoVel.GetDirectoryName(_localFile);
                            if (!FileIO.CheckFolderExists(birdOutputDir))
                            {
                                FileIO.CreateFolder(birdOutputDir);
                            }

                            FileAPI.FileSystem.WriteBinary(_localFile, _data,
                                (object _result, object _ud) =>
                                {
                                    _resultCB(MarketplaceDownload.eResult.Success, _localFile);
                                },
                                (FileAPI.FileError _result, string _message, object _userData) =>
                                {
                                    Log.WriteLine(eLog.Critical, _message);
                                    _resultCB(MarketplaceDownload.eResult.Error, null);
                                });
                        }
                        else
                        {
                            if (_response == "cancelled")
                            {
                                _resultCB(MarketplaceDownload.eResult.Cancelled, _response);
                            }
                            else
                            {
                                string jsonstr = _response;
                                _resultCB(MarketplaceDownload.eResult.Error, jsonstr);
                            }
                        }
                    }
                    else
                    {
                        Log.WriteLine(eLog.Default, "download failed for {0}", _downloadUrl);
                        Log.WriteLine(eLog.Default, _response);
                        _resultCB(MarketplaceDownload.eResult.Error, _response);
                    }
                },
                (int _progressPC) => { _progressCB(_progressPC * 0.01f); });

            m_activeDownloads[_downloadUrl] = id;

            return true;
        }

        /// <summary>
        /// Static, so every manager instance shares the in-flight downloads. Maps the caller's URL
        /// to the HttpUtil download id used for cancelling.
        /// </summary>
        private static Dictionary<string, int> m_activeDownloads = new Dictionary<string, int>();
        private List<TemplateProjectItem>      m_templateItems = new List<TemplateProjectItem>();
    }
}
