/*
 * Keeps per-bundle upgrade records in an in-memory list mirrored to a JSON file. The constructor
 * checks the path, creates the folder and an empty file when absent, then loads the list. Each
 * update rewrites the whole file. One lock guards the list and another guards file access. Entries
 * enter and leave the cache only as copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace SolbeTec.Plugins.PluginUpgrading;

internal class PluginUpgradeCache
{
    /// <summary>
    /// Held for each whole lookup or update, so no query sees a half-edited list.
    /// </summary>
    private object pluginCacheMemoryLock = new();
    private object pluginCacheDiskLock = new();
    private List<PluginCacheEntry> pluginCache;

    private string CachePath { get; init; }

    public PluginUpgradeCache(string cacheFilePath)
    {
        if (string.IsNullOrEmpty(cacheFilePath))
        {
            throw new ArgumentNullException(nameof(cacheFilePath));
        }
        
        // The extension must match exactly and by case: "cache.json" passes, while "cache.JSON"
        // throws.
        if (!string.Equals(Path.GetExtension(cacheFilePath), ".json"))
        {
            throw new ArgumentException($"{nameof(cacheFilePath)} must end in .json");
        }
        
        if (!Directory.Exists(Path.GetDirectoryName(cacheFilePath)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));
        }

        if (!File.Exists(cacheFilePath))
        {
            lock (pluginCacheDiskLock)
            {
                // Disposing the stream at once frees the file for the read that follows.
                File.Create(cacheFilePath).Dispose();
            }
        }
        
        CachePath = cacheFilePath;
        ReadPluginCache();
    }

    /// <summary>
    /// Re-checks the folder and file; if the file is gone, it is recreated and the list is reset to
    /// empty without reading.
    /// </summary>
    private void ReadPluginCache()
    {
        if (!Directory.Exists(Path.GetDirectoryName(CachePath)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
        }

        if (!File.Exists(CachePath))
        {
            lock (pluginCacheDiskLock)
            {
                File.Create(CachePath).Dispose();

                lock (pluginCacheMemoryLock)
                {
                    pluginCache = new List<PluginCacheEntry>();
                }
            }
            
            return;
        }

        string fileContents = "";
        // Reads under the disk lock only; parsing runs afterwards under the memory lock.
        lock (pluginCacheDiskLock)
        {
            using (StreamReader sr = new StreamReader(CachePath))
            {
                fileContents = sr.ReadToEnd();
            }
        }

        lock (pluginCacheMemoryLock)
        {
            pluginCache = JsonConvert.DeserializeObject<List<PluginCacheEntry>>(fileContents);
            
            // An empty file deserializes to null, so a freshly created cache yields an empty list
            // rather than null; malformed JSON throws out of this method.
            if (pluginCache == null) 
            { 
                pluginCache = new List<PluginCacheEntry>();
            }
        }
    }

    /// <summary>
    /// Snapshots the list as indented JSON under the memory lock, then writes it to the file under
    /// the disk lock. The StreamWriter replaces any earlier content.
    /// </summary>
    private void WritePluginCache()
    {
        if (!Directory.Exists(Path.GetDirectoryName(CachePath)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
        }

        string serializedCache = "";

        if (!File.Exists(CachePath))
        {
            lock (pluginCacheDiskLock)
            {
                File.Create(CachePath).Dispose();
            }
        }
        
        lock (pluginCacheMemoryLock)
        {
            serializedCache = JsonConvert.SerializeObject(pluginCache, Formatting.Indented);
        }
        
        lock (pluginCacheDiskLock)
        {
            using (StreamWriter sw = new StreamWriter(CachePath))
            {
                sw.WriteLine(serializedCache);
            }
        }
    }

    /// <summary>
    /// BundleName is matched exactly and by case. No match returns null, more than one match
    /// throws, and a single match returns a duplicate.
    /// </summary>
    internal PluginCacheEntry? GetCacheEntryCopy(string bundleName)
    {
        if (string.IsNullOrEmpty(bundleName))
        {
            throw new ArgumentNullException(nameof(bundleName));
        }

        lock (pluginCacheMemoryLock)
        {
            List<PluginCacheEntry> foundEntries =
                pluginCache.Where((PluginCacheEntry e) => e.BundleName == bundleName).ToList();
            if (foundEntries.Count() == 0)
            {
                return null;
            }

            if (foundEntries.Count() > 1)
            {
                throw new Exception(
                    $"{foundEntries.Count()} entries of {bundleName} found in cache - there shouldn't be more than one.");
            }

            // A copy, so a caller's edits reach the cache only through UpdateCacheEntry.
            return foundEntries.First().Duplicate();
        }
    }

    /// <summary>
    /// Adds a copy when no entry has this BundleName; otherwise it overwrites the match's four
    /// mutable fields in place. Either way, the whole file is rewritten while the memory lock is
    /// held.
    /// </summary>
    internal void UpdateCacheEntry(PluginCacheEntry entry)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        lock (pluginCacheMemoryLock)
        {
            List<PluginCacheEntry> foundEntries =
                pluginCache.Where((PluginCacheEntry e) => e.BundleName == entry.BundleName).ToList();
            if (foundEntries.Count() == 0)
            {
                pluginCache.Add(entry.Duplicate());
                WritePluginCache();
                return;
            }

            if (foundEntries.Count() > 1)
            {
                throw new Exception(
                    $"{foundEntries.Count()} entries found matching name {entry.BundleName} - there shouldn't be more than one.");
            }

            // BundleName is init-only, so the stored record keeps its key and only the other four
            // fields change.
            PluginCacheEntry cacheEntryToEdit = foundEntries.First();
            cacheEntryToEdit.BundleVersion = entry.BundleVersion;
            cacheEntryToEdit.ETag = entry.ETag;
            cacheEntryToEdit.Url = entry.Url;
            cacheEntryToEdit.DownloadPath = entry.DownloadPath;

            WritePluginCache();
        }
    }

    /// <summary>
    /// One bundle's cached data, with BundleName as the lookup key.
    /// </summary>
    internal class PluginCacheEntry
    {
        public string BundleName { get; init; }
        public string BundleVersion { get; set; }
        public string ETag { get; set; }
        public string Url { get; set; }
        public string DownloadPath { get; set; }

        internal PluginCacheEntry Duplicate()
        {
            return new PluginCacheEntry
            {
                BundleName = BundleName,
                BundleVersion = BundleVersion,
                ETag = ETag,
                Url = Url,
                DownloadPath = DownloadPath
            };
        }
    }
}
