/*
 * Keeps one cache entry per bundle name in memory and mirrors the whole list to a JSON file. The
 * constructor checks the path, creates the directory and an empty file if needed, then loads the
 * file. Reads return copies, and updates write fields into the stored entry and then rewrite the
 * file, so callers never hold the live objects. One lock guards the list and another the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CorePlugins.PluginUpgrading
{
    /// <summary>
    /// Text file of all the plugins and their downloaded and latest-known versions.
    /// This is also where etags or any other release metadata with storage that priority makes sense will
    /// be stored. Sets a precedent for storing this data in cache for other endpoints, even if the format is
    /// different.
    /// </summary>
    public class PluginUpgradeCache
    {
        public class PluginCacheEntry
        {
            public string BundleName { get; init; }
            public GMPluginBundleVersion BundleVersion { get; set; }
            public string? ETag { get; set; }
            public string? Url { get; set; }
            public string? DownloadPath { get; set; }

            /// <summary>
            /// Builds a new entry with the same field values, so changes to the copy don't reach
            /// the stored entry.
            /// </summary>
            internal PluginCacheEntry Duplicate()
            {
                return new PluginCacheEntry()
                {
                    BundleName = BundleName,
                    BundleVersion = BundleVersion,
                    ETag = ETag,
                    Url = Url,
                    DownloadPath = DownloadPath
                };
            }
        };

        private object pluginCacheMemoryLock = new();
        private object pluginCacheDiskLock = new();

        internal PluginUpgradeCache(string cacheFilePath)
        {
            if (String.IsNullOrEmpty(cacheFilePath)) { throw new ArgumentNullException(nameof(cacheFilePath)); }
            // The extension check is exact and case-sensitive, so a path ending in .JSON is
            // rejected.
            if (!String.Equals(Path.GetExtension(cacheFilePath), ".json")) { throw new ArgumentException("cacheFilePath must end in .json"); }
            if (!Directory.Exists(Path.GetDirectoryName(cacheFilePath))) { Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath)); }
            if (!File.Exists(cacheFilePath))
            {
                // Close releases the handle File.Create opens, so the read that follows doesn't
                // meet an open file.
                lock (pluginCacheDiskLock) { File.Create(cacheFilePath).Close(); }
            }
            CachePath = cacheFilePath;
            // Runs after CachePath is set, because ReadPluginCache reads the path from it.
            ReadPluginCache();
        }

        private List<PluginCacheEntry> PluginCache { get; set; }

        private string CachePath { get; init; }

        private void ReadPluginCache()
        {
            if (!Directory.Exists(Path.GetDirectoryName(CachePath))) { Directory.CreateDirectory(Path.GetDirectoryName(CachePath)); }

            // A file deleted since construction is recreated and the in-memory list reset to
            // empty.
            if (!File.Exists(CachePath))
            {
                lock (pluginCacheDiskLock)
                {
                    File.Create(CachePath).Close();
                    lock (pluginCacheMemoryLock)
                    {
                        PluginCache = new();
                    }
                }

                return;
            }

            string jsonContent = "";
            lock (pluginCacheDiskLock)
            {
                using (StreamReader reader = new StreamReader(CachePath))
                {
                    jsonContent = reader.ReadToEnd();
                }
            }

            lock (pluginCacheMemoryLock)
            {
                try
                {
                    // Whitespace-only content, as in a freshly created file, leaves PluginCache
                    // untouched; the null check below then gives an empty list.
                    if (!String.IsNullOrWhiteSpace(jsonContent))
                    {
                        this.PluginCache = JsonSerializer.Deserialize<List<PluginCacheEntry>>(jsonContent, CorePlugins.DefaultSerialiserOptions);
                    }
                }
                catch (Exception e)
                {
                    var exceptionString = "Error reading JSON from " + CachePath + " - " + e.Message;
                    Log.WriteLine(ILog.eLog.PluginDev, exceptionString);
                    // Logs and rethrows with the path included, so a malformed file makes
                    // construction fail.
                    throw new Exception(exceptionString, e);
                }

                // Also covers a file holding the JSON literal null, which deserialises to a null
                // list.
                if (PluginCache == null)
                {
                    this.PluginCache = new();
                }
            }

        }

        private void WritePluginCache()
        {
            if (!Directory.Exists(Path.GetDirectoryName(CachePath))) { Directory.CreateDirectory(Path.GetDirectoryName(CachePath)); }
            if (!File.Exists(CachePath)) { lock (pluginCacheDiskLock) { File.Create(CachePath).Close(); } }

            var jsonString = "";
            // Serialising and writing take separate locks, so the file lock is held only for the
            // disk write.
            lock (pluginCacheMemoryLock)
            {
                jsonString = JsonSerializer.Serialize(PluginCache, CorePlugins.DefaultSerialiserOptions);
            }

            lock (pluginCacheDiskLock)
            {
                // StreamWriter opened without append truncates the file, so each write replaces
                // the whole content.
                using (StreamWriter sw = new StreamWriter(CachePath))
                {
                    sw.WriteLine(jsonString);
                }
            }
        }



        internal PluginCacheEntry? GetCacheEntryCopy(string bundleName)
        {
            if (String.IsNullOrEmpty(bundleName)) { throw new ArgumentNullException(nameof(bundleName)); }

            lock (pluginCacheMemoryLock)
            {
                var entryList = PluginCache.Where(e => e.BundleName == bundleName).ToList();

                if (entryList.Count() == 0) { return null; }
                // More than one entry for a name breaks the one-per-bundle rule, and the call
                // throws rather than choosing one.
                if (entryList.Count() > 1)
                {
                    throw new Exception($"{entryList.Count()} entries of {bundleName} found in cache - there shouldn't be more than one.");
                }

                // Returns a copy, so changes by the caller reach the cache only through
                // UpdateCacheEntry.
                return entryList.First().Duplicate();
            }
        }

        internal void UpdateCacheEntry(PluginCacheEntry entry)
        {
            if (entry == null) { throw new ArgumentNullException("entry"); }

            lock (pluginCacheMemoryLock)
            {
                var entryList = PluginCache.Where(e => e.BundleName == entry.BundleName).ToList();

                if (entryList.Count() == 0)
                {
                    // Stores a copy, so later changes to the caller's object don't reach the
                    // cache.
                    this.PluginCache.Add(entry.Duplicate());
                    // Runs while the memory lock is held; WritePluginCache takes that lock again,
                    // which the same thread can re-enter.
                    WritePluginCache();
                    return;
                }
                if (entryList.Count() > 1) { throw new Exception($"{entryList.Count()} entries found matching name {entry.BundleName} - there shouldn't be more than one."); }

                // Copies every field except BundleName, which already matches.
                var update = entryList.First();
                update.BundleVersion = entry.BundleVersion;
                update.ETag = entry.ETag;
                update.Url = entry.Url;
                update.DownloadPath = entry.DownloadPath;

                WritePluginCache();
                return;
            }
        }
    }
}
