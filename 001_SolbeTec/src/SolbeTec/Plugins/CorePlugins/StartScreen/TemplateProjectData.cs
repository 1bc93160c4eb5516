/*
 * Holds one start-screen project template as it arrives in the JSON list, and wraps it for
 * display. Newtonsoft fills TemplateProjectData by matching property names to JSON keys, so
 * renaming a property changes which key it reads. TemplateProjectItem maps the package URL to a
 * file in the TemplateFiles download cache. It fetches the thumbnail and info images through
 * SSDownloadCache and remembers each path once found.
 */
using System;

using Newtonsoft.Json;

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
    internal class TemplateProjectData
    {
        public string thumbnail_title { get; set; }
        public string project_type { get; set; }
        public string difficulty_level { get; set; }
        public string download_url { get; set; }
        public string info_title { get; set; }
        public string info_description { get; set; }
        public string thumbnail_image_url { get; set; }
        public string info_image_url { get; set; }
        /// <summary>
        /// An entry without a position key keeps the default 0.
        /// </summary>
        public int position { get; set; }

        /// <summary>
        /// Newtonsoft calls this public parameterless constructor when deserialising.
        /// </summary>
        public TemplateProjectData()
        {

        }
    }

    internal class TemplateProjectItem : ITemplateProject
    {
        /// <summary>
        /// Without a download URL the cache path and file name stay null, so the manager's
        /// local-file check never marks this item.
        /// </summary>
        public TemplateProjectItem(TemplateProjectData _data)
        {
            m_data = _data;
            if (!string.IsNullOrEmpty(m_data.download_url))
            {
                m_pkgCachePath = SSDownloadCache.UrlToCacheFile(m_data.download_url, "TemplateFiles");
                m_pkgCacheFilename = RalvoVel.GetFileName(m_pkgCachePath);
            }

            // Starts fetching the thumbnail straight away so that IconFilePath is often set before
            // anyone asks for it.
            CacheIcon();
        }

        public void CacheIcon()
        {
            SSDownloadCache.GetImageFile(m_data.thumbnail_image_url, "TemplateImages", (string _filename) =>
            {
                if (_filename != null)
                {
                    IconFilePath = _filename;
                }
            });
        }

        public string DescriptionUnicode => m_data.info_description;
        public string DisplayName => m_data.info_title;
        public string Difficulty => m_data.difficulty_level;
        /// <summary>
        /// Set by ProjectTemplateManager.UpdateLocalFiles when the cached package file is found.
        /// </summary>
        public bool HasLocalFile { get; set; }
        public string DownloadURL => m_data.download_url;
        public string IconFilePath { get; private set; }
        public string ImageFilePath { get; private set; }
        /// <summary>
        /// The download URL doubles as the item's identifier.
        /// </summary>
        public string Id => m_data.download_url;
        public int Position => m_data.position;
        public string GetLocalFilePath() { return m_pkgCachePath; }
        public string GetLocalFilename() { return m_pkgCacheFilename; }
        /// <summary>
        /// Calls back at once when the thumbnail path is known. Otherwise it fetches the thumbnail
        /// and calls back with the path, which stays null if the fetch returned none.
        /// </summary>
        public void GetIconFilePath(SSDownloadCache.GetFileResult _result)
        {
            if (IconFilePath != null)
            {
                _result(IconFilePath);
            }
            else
            {
                SSDownloadCache.GetImageFile(m_data.thumbnail_image_url, "TemplateImages", (string _filename) =>
                {
                    if (_filename != null)
                    {
                        IconFilePath = _filename;
                    }

                    _result(IconFilePath);
                });
            }
        }
        /// <summary>
        /// Works like GetIconFilePath for the larger info image, which is fetched only on the first
        /// request.
        /// </summary>
        public void GetImageFilePath(SSDownloadCache.GetFileResult _result)
        {
            if (ImageFilePath != null)
            {
                _result(ImageFilePath);
            }
            else
            {
                SSDownloadCache.GetImageFile(m_data.info_image_url, "TemplateImages", (string _filename) =>
                {
                    if (_filename != null)
                    {
                        ImageFilePath = _filename;
                    }

                    _result(ImageFilePath);
                });
            }
        }

        private TemplateProjectData m_data;
        private string              m_pkgCachePath;
        private string              m_pkgCacheFilename;
    }
}
