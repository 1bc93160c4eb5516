/*
 * Fetches a list of project templates from a web API, or from a cached copy of the last good
 * response when offline or when the request fails, and wraps each entry in a TemplateProjectItem.
 * ProjectTemplateManager.Initialise starts two independent asynchronous jobs: the HTTP fetch and a
 * listing of the TemplateFiles cache folder. UpdateLocalFiles needs the results of both, so only
 * the second to finish can mark which packages are already on disk. OnTemplatesUpdated fires with
 * true after a list is parsed, and with false when only local-file flags changed. DownloadPackage
 * saves one package to a given path and keeps at most one download per URL, which CancelDownload
 * can stop.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using System.Linq;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.User.Marketplace;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Core.CoreOS.FileAPI;
using static SolbeTec.Core.Utils.HttpUtil;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    /// <summary>
    /// Top-level shape of the API response. Newtonsoft honours the DataContract attributes, so only
    /// DataMember properties are mapped, by their exact names.
    /// </summary>
    [DataContract]
    class TemplateProjectsJSON
    {
        [DataMember]
        public TemplateProjectItemJSON[] data { get; set; }
    }
    
    /// <summary>
    /// One entry of the response's data array. The manager reads only attributes; id and type are
    /// not used.
    /// </summary>
    [DataContract]
    class TemplateProjectItemJSON
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public TemplateProjectData attributes { get; set; }
    }
    /// <summary>
    /// Details of one template. A template may carry a code download URL, a visual download URL, or
    /// both, and each becomes one entry in TemplateProjectItem.ProjectTypes.
    /// </summary>
    [DataContract]
    class TemplateProjectData
    {
        [DataMember]
        public string thumbnail_title { get; set; }
        [DataMember]
        public string gml_code_download_url { get; set; }
        [DataMember]
        public string info_title { get; set; }
        [DataMember]
        public string info_description { get; set; }
        [DataMember]
        public string thumbnail_image_url { get; set; }
        [DataMember]
        public string info_image_url { get; set; }
        [DataMember]
        public int position { get; set; }
        [DataMember]
        public string project_type { get; set; }
        [DataMember]
        public string gml_visual_download_url { get; set; }
    }


    /// <summary>
    /// Adapts one TemplateProjectData to ITemplateProject. Cache paths are derived once, in the
    /// constructor, while the local-file flags start false and are set later by
    /// ProjectTemplateManager.UpdateLocalFiles.
    /// </summary>
    class TemplateProjectItem : ITemplateProject
    {
        private TemplateProjectData m_data;

        /// <summary>
        /// Stays null when gml_code_download_url is null or empty, so GetLocalFilename returns null
        /// for GML.
        /// </summary>
        private string m_pkgCachePathGML;

        /// <summary>
        /// Stays null when gml_visual_download_url is null or empty, which likewise gives a null
        /// DnD file name.
        /// </summary>
        private string m_pkgCachePathDND;

        /// <summary>
        /// Changed only through SetHasLocalFile.
        /// </summary>
        private bool m_bHasLocalFileGML;

        private bool m_bHasLocalFileDND;

        /// <summary>
        /// An entry with both URLs yields ProjectTypes [GML, DnD] in that order, and one with
        /// neither yields an empty list. The icon fetch runs in the background, so IconFilePath may
        /// still be null after construction.
        /// </summary>
        public TemplateProjectItem(TemplateProjectData _data)
        {
            m_data = _data;

            ProjectTypes = new List<eProjectScriptType>();

            if (!string.IsNullOrEmpty(m_data.gml_code_download_url))
            {
                m_pkgCachePathGML = SSDownloadCache.UrlToCacheFile(m_data.gml_code_download_url, "TemplateFiles");
                ProjectTypes.Add(eProjectScriptType.GML);
            }

            if(!string.IsNullOrEmpty(m_data.gml_visual_download_url))
            {
                m_pkgCachePathDND = SSDownloadCache.UrlToCacheFile(m_data.gml_visual_download_url, "TemplateFiles");
                ProjectTypes.Add(eProjectScriptType.DnD);
            }

            TemplateType = NewProjectPanel.TemplateTypeFromString(m_data.project_type);

            CacheIcon();
        }
        /// <summary>
        /// A null result keeps any earlier IconFilePath. Unlike GetIconFilePath, this notifies no
        /// one when the download finishes.
        /// </summary>
        public void CacheIcon()
        {
            SSDownloadCache.GetImageFile(m_data.thumbnail_image_url, "TemplateImages", (_filename) =>
            {
                if (_filename != null)
                {
                    IconFilePath = _filename;
                }
            });
        }
        public string DescriptionUnicode
        {
            get { return m_data.info_description; }
        }

        public string DisplayName
        {
            get { return m_data.info_title; }
        }


        /// <summary>
        /// True when either package is in the cache.
        /// </summary>
        public bool HasLocalFile
        {
            get { return m_bHasLocalFileDND || m_bHasLocalFileGML; }
        }
        /// <summary>
        /// Any script type other than GML is answered with the DnD flag.
        /// </summary>
        public bool GetHasLocalFile(eProjectScriptType _scriptType)
        {
            if (_scriptType == eProjectScriptType.GML)
            {
                return m_bHasLocalFileGML;
            }
            else
            {
                return m_bHasLocalFileDND;
            }
        }

        /// <summary>
        /// Returns whether the combined HasLocalFile changed, not the single flag. With GML already
        /// true, setting DnD to true leaves HasLocalFile true and returns false; going from both
        /// false to GML true returns true.
        /// </summary>
        public bool SetHasLocalFile(eProjectScriptType _scriptType, bool _value)
        {
            bool bChanged = HasLocalFile;
            if (_scriptType == eProjectScriptType.GML)
            {
                m_bHasLocalFileGML = _value;
            }
            else
            {
                m_bHasLocalFileDND = _value;
            }

            return (HasLocalFile != bChanged);
        }

        /// <summary>
        /// As in GetHasLocalFile, every non-GML type maps to the visual URL.
        /// </summary>
        public string GetDownloadURL(eProjectScriptType _scriptType)
        {
            if (_scriptType == eProjectScriptType.GML)
            {
                return m_data.gml_code_download_url;
            }
            else
            {
                return m_data.gml_visual_download_url;
            }
        }

        public string IconFilePath { get; private set; }
        public string ImageFilePath { get; private set; }
        /// <summary>
        /// Prefers the code URL and falls back to the visual URL, so it can be null or empty when
        /// neither is set.
        /// </summary>
        public string Id
        {
            get 
            {
                if(string.IsNullOrEmpty(m_data.gml_code_download_url))
                {
                    return m_data.gml_visual_download_url;
                }
                return m_data.gml_code_download_url;
            }
        }
        public int Position
        {
            get { return m_data.position; }
        }

        public eTemplateType TemplateType
        {
            get;
            set;
        }

        public List<eProjectScriptType> ProjectTypes { get; private set; }

        /// <summary>
        /// Items from the fetched list are never treated as the blank project.
        /// </summary>
        public bool BlankProject => false;

        /// <summary>
        /// Here the test is on DnD, so every other type gets the GML path.
        /// </summary>
        public string GetLocalFilePath(eProjectScriptType _scriptType)
        {
            if (_scriptType == eProjectScriptType.DnD)
                return m_pkgCachePathDND;

            return m_pkgCachePathGML;
        }
        /// <summary>
        /// UpdateLocalFiles compares this name against the cache-folder listing, so a kind with no
        /// cache path has no name to match.
        /// </summary>
        public string GetLocalFilename(eProjectScriptType _scriptType)
        {
            string path = GetLocalFilePath(_scriptType);
            if(!string.IsNullOrEmpty(path))
            {
                return RalvoVel.GetFileName(path);
            }
            return null;
        }
        /// <summary>
        /// Answers straight away once a path is known; otherwise it fetches, and the callback can
        /// still receive null if the download fails.
        /// </summary>
        public void GetIconFilePath(SSDownloadCache.GetFileResult _result)
        {
            if(IconFilePath != null)
            {
                _result(IconFilePath);
                return;
            }

            SSDownloadCache.GetImageFile(m_data.thumbnail_image_url, "TemplateImages", (_filename) =>
            {
                if (_filename != null)
                {
                    IconFilePath = _filename;
                }
                _result(IconFilePath);
            });
        }
        /// <summary>
        /// Unlike the icon, the info image is not prefetched by the constructor, so the first call
        /// always goes through the download cache.
        /// </summary>
        public void GetImageFilePath(SSDownloadCache.GetFileResult _result)
        {
            if (ImageFilePath != null)
            {
                _result(ImageFilePath);
                return;
            }

            SSDownloadCache.GetImageFile(m_data.info_image_url, "TemplateImages", (_filename) =>
            {
                if (_filename != null)
                {
                    ImageFilePath = _filename;
                }

                _result(ImageFilePath);
            });
        }
    }
    

    // Responsible for fetching and handling template project data
    class ProjectTemplateManager
    {
        /// <summary>
        /// True means the item list was replaced; false means only local-file flags changed.
        /// </summary>
        public delegate void TemplateUpdateCallback(bool _newList);

        /// <summary>
        /// Replaced wholesale on each successful parse. GetTemplateItems hands out the live list,
        /// so a caller keeping an old reference keeps the old items.
        /// </summary>
        private List<TemplateProjectItem> m_templateItems = new List<TemplateProjectItem>();
        private const string kTemplatesJsonFile = "project_templates.json"; // file containing a copy of result from backend.
        /// <summary>
        /// Bare file names from the TemplateFiles cache folder; null until the folder listing
        /// completes.
        /// </summary>
        string[] m_templateDirFilenames;
        public List<TemplateProjectItem> GetTemplateItems()
        {
            return m_templateItems;
        }

public WeakEvent<TemplateUpdateCallback> OnTemplatesUpdated = new WeakEvent<TemplateUpdateCallback>();

        // Load template project data
        public void Initialise()
        {
            // Without a connection no request is made and the cached JSON is loaded at once.
            if (HttpUtil.CheckForInternetConnection())
            {
                string url = MacroExpansion.Expand($"${{gm_io_api}}/api/gamemaker/project-templates");
                HttpUtil.Get(url, (bool _bSuccess, string _response) => 
                {
                    if(_bSuccess)
                    {
                        // Only a response that parses is written over the cached copy
                        // (eFileMode.Create). A successful response that fails to parse is neither
                        // saved nor replaced by the cached copy.
                        if( ParseTemplateData(_response) )
                        {
                            string localPath = RalvoVel.Combine(SSDownloadCache.GetCacheDir(null), kTemplatesJsonFile);
                            FileSystem.WriteText(localPath, _response, eFileMode.Create);
                            return;
                        }
                    }
                    else
                    {
                        // Any request failure falls back to the last saved response.
                        Log.WriteLine(eLog.Critical, "Failed to retrieve project template list: {0}", _response);
                        LoadCachedTemplateData();
                    }
                });
            }
            else
            {
                LoadCachedTemplateData();
            }


            // Work out which packages exist already
            string cacheDir = SSDownloadCache.GetCacheDir("TemplateFiles");
            // Runs alongside the fetch. If the items are not parsed yet, UpdateLocalFiles returns
            // false and ParseTemplateData does the matching later, so Throw(false) fires here only
            // when items existed and a flag changed.
            FileSystem.GetFiles(cacheDir, "*.*", SearchOption.TopDirectoryOnly, (_result, _userData) =>
            {
                string[] files = (string[])_result;
                m_templateDirFilenames = files.Select(_path => RalvoVel.GetFileName(_path)).ToArray();
                if (UpdateLocalFiles())
                {
                    OnTemplatesUpdated.Throw(false);
                }
            },(_result, _message, _userData) =>
            {
                Log.WriteLine(eLog.Default, "StartScreen: failed to enumerate downloaded template projects: {0}", _message);
            });
        }

        /// <summary>
        /// The read result is cast with as, so a non-string result becomes null and
        /// ParseTemplateData returns false; that result is ignored here.
        /// </summary>
        private void LoadCachedTemplateData(string _filePath = null)
        {
            string jsonPath = _filePath ?? RalvoVel.Combine(SSDownloadCache.GetCacheDir(null), kTemplatesJsonFile);
            FileSystem.ReadText(jsonPath, (_result, _ud) => 
            {
                string json = _result as string;
                ParseTemplateData(json);
            });
        }
        
        /// <summary>
        /// Empty input returns false and leaves the current list alone. Any exception, such as a
        /// body with no data array, is logged and returns false, and one thrown before the
        /// assignment below leaves the previous list in place.
        /// </summary>
        private bool ParseTemplateData(string _json)
        {
            if(string.IsNullOrEmpty(_json))
            {
                return false;
            }

            bool bSuccess = true;
            try
            {
                TemplateProjectsJSON obj = JsonConvert.DeserializeObject<TemplateProjectsJSON>(_json);
                // An entry whose attributes is null makes the TemplateProjectItem constructor
                // throw, so the whole parse fails rather than skipping that entry.
                TemplateProjectData[] data = obj.data.Select(_item => _item.attributes).ToArray();

                m_templateItems = data.Select(_item => new TemplateProjectItem(_item)).ToList();

                // Flags are refreshed before listeners are told, so handlers already see current
                // HasLocalFile values.
                UpdateLocalFiles();
                OnTemplatesUpdated.Throw( true );

            }
            catch(Exception e)
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "StartScreen:Error deserialising templateData: {0}", e.Message);
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Needs both the folder listing and a non-empty item list; otherwise nothing is changed
        /// and false is returned.
        /// </summary>
        private bool UpdateLocalFiles()
        {
            if (m_templateDirFilenames == null)
                return false;
            
            if (m_templateItems == null)
                return false;
            
            if (!m_templateItems.Any())
                return false;

            bool bChanged = false;
            foreach (TemplateProjectItem item in m_templateItems)
            {
                string localGMLFilename = item.GetLocalFilename(eProjectScriptType.GML);
                string localDNDFilename = item.GetLocalFilename(eProjectScriptType.DnD);

                // Exact, case-sensitive string equality against the name from GetLocalFilename;
                // Array.Find returns null when nothing matches.
                string gmlFile = Array.Find(m_templateDirFilenames, (_fname) =>
                {
                    return _fname == localGMLFilename;
                });

                string dndFile = Array.Find(m_templateDirFilenames, (_fname) =>
                {
                    return _fname == localDNDFilename;
                });

                // Using |= rather than || means both SetHasLocalFile calls run for every item.
                bChanged |= item.SetHasLocalFile(eProjectScriptType.GML, (gmlFile != null));
                bChanged |= item.SetHasLocalFile(eProjectScriptType.DnD,(dndFile != null));
            }
            return bChanged;
        }

        /// <summary>
        /// Static, so it is shared by every manager instance. It is keyed by the caller's URL
        /// without the session suffix and holds HttpUtil download ids.
        /// </summary>
        private static Dictionary<string, int> m_activeDownloads = new Dictionary<string, int>();

        /// <summary>
        /// An unknown URL does nothing. The entry is removed before cancelling, so the completion
        /// callback's own Remove finds nothing left to do.
        /// </summary>
        public void CancelDownload(string _downloadUrl)
        {
            int downloadID;
            if (m_activeDownloads.TryGetValue(_downloadUrl, out downloadID))
            {
                m_activeDownloads.Remove(_downloadUrl);
                HttpUtil.CancelHttpDownload(downloadID);
            }
        }

        /// <summary>
        /// Returns false for empty arguments or a URL already in progress. True only means a
        /// download started; the outcome arrives later through _resultCB.
        /// </summary>
        public bool DownloadPackage(string _downloadUrl, string _localFile, MarketplaceDownload.DownloadProgress _progressCB, MarketplaceDownload.DownloadResult _resultCB)
        {
            if (string.IsNullOrEmpty(_downloadUrl) || string.IsNullOrEmpty(_localFile))
                return false;

            // The session token is added as one more query parameter. The table key stays the
            // caller's URL, so CancelDownload works with the same string.
            string downloadUrl = $"{_downloadUrl}&session={IDE.CurrentUser.SessionToken}";

            int downloadID;
            if (m_activeDownloads.TryGetValue(_downloadUrl, out downloadID))
            {
                Console.WriteLine("Already downloading {0}", _downloadUrl);
                return false; // already downloading this
            }

            int id = HttpUtil.HttpDownloadFile(downloadUrl, (bool _success, string _response, byte[] _data) =>
            {
                // Removed first on every outcome, so the same URL can be requested again, even
                // from within _resultCB.
                m_activeDownloads.Remove(_downloadUrl);
                if (_success)
                {
                    if (_data != null)
                    {
                        string downloadedFile = _response;
                        Console.WriteLine("Downloaded file:{0}", downloadedFile);

                        // The target folder is created if it is missing before the bytes are
                        // written to _localFile.
                        string localDir = RalvoVel.GetDirectoryName(_localFile);
                        if (!FileIO.CheckFolderExists(localDir))
                        {
                            FileIO.CreateFolder(localDir);
                        }

                        FileSystem.WriteBinary(_localFile, _data, (_result, _ud) =>
                        {
                            // Success reports _localFile, not the name in _response.
                            _resultCB(MarketplaceDownload.eResult.Success, _localFile);
                        },
                        (_result, _message, _userData) =>
                        {
                            Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, _message);
                            _resultCB(MarketplaceDownload.eResult.Failed, null);
                        });

                    }
                    else
                    {
                        // A successful call that returns no data reports Cancelled when the
                        // response text is "cancelled", and otherwise Failed with that text.
                        if (_response == "cancelled")
                        {
                            _resultCB(MarketplaceDownload.eResult.Cancelled, _response);
                        }
                        else
                        {
                            string error = _response;
                            _resultCB(MarketplaceDownload.eResult.Failed, error);
                        }
                    }
                }
                else
                {
                    Log.WriteLine(eLog.Critical, "download failed for {0}", _downloadUrl);
                    Log.WriteLine(eLog.Critical, _response);
                    _resultCB(MarketplaceDownload.eResult.Failed, _response);
                }
            }, 
            (_progPC) => 
            { 
                // Scales the value by 0.01 before passing it on, so 50 becomes 0.5.
                _progressCB(_progPC * 0.01f);
            });

            // Recorded under the caller's URL, the key that CancelDownload and the duplicate check
            // look up.
            m_activeDownloads[_downloadUrl] = id;

            return true;

        }
    }
}
