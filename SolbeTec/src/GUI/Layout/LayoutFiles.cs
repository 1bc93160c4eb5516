using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Layout
{
    public class ConcurrentLayoutFilesDirectory
    {
        private object m_lock = new();

        private Dictionary<string, LayoutFileDirectory> m_registeredLayoutFiles = new();

        /// <summary>
        /// Retention term of XML documents loaded from disk; should we want to refresh layout.xml settings on
        /// projects that are already loaded, then we'll need tie the refreshing jig into this object somehow.
        /// </summary>
        const int RetentionTimeMilliseconds = 10_000;

        private ConcurrentSimpleCache<string, XmlDocument> m_xmlDocumentCache =
            new(RetentionTimeMilliseconds, LoadXmlDocument);

        public void Clear()
        {
            lock (m_lock)
            {
                m_registeredLayoutFiles.Clear();
                m_xmlDocumentCache.Clear();
            }
        }

        /// <summary> Algorithmic (non-event driven) update journeyman. Must be called every so often. </summary>
        public void Tick()
        {
            m_xmlDocumentCache.Tick();
        }


        /// <summary>
        /// Registers a layout file directory entry using the specified file path as a lookup key.
        /// </summary>
        /// <param name="layoutFilePathKey"> The path to the layout file. </param>
        /// <param name="layoutFileDirectory">
        ///     A LayoutFileDirectory that contains a field with the same path as
        ///     layout_file_path_key, in absolute form. Speaking of which, this may be a good place to use
        ///     FileSystemPath in
        ///     the future, just to ensure that the associated lookup key is the real OS filepath.
        /// </param>
        public void AssociateFileWithKey(string layoutFilePathKey, LayoutFileDirectory layoutFileDirectory)
        {
            lock (m_lock)
            {
                m_registeredLayoutFiles[layoutFilePathKey] = layoutFileDirectory;
            }
        }


        /// <summary> Removes a file from the list of registered layout files. </summary>
        /// <param name="layoutFilePathKey"> Key to remove. </param>
        /// <returns> True if the file was registered. </returns>
        public bool RemoveFile(string layoutFilePathKey)
        {
            lock (m_lock)
            {
                return m_registeredLayoutFiles.Remove(layoutFilePathKey);
            }
        }

        /// <summary>
        /// Enumerates the layout names across all open layout files and feeds them through an action delegate one by
        /// one.
        /// The delegate must be synchronous. Intended for internal use only. 
        /// </summary>
        public void ForEachRegisteredLayoutID(Action<LayoutID> action)
        {
            lock (m_lock)
            {
                // The action runs while m_lock is held. Other threads calling into this directory
                // wait until every action has returned.
                foreach (var layoutName in m_registeredLayoutFiles.SelectMany(x => x.Value.AvailableLayouts))
                    action(layoutName);
            }
        }

        public XmlElement? GetXmlForLayout(LayoutID layoutID)
        {
            lock (m_lock)
            {
                foreach (var kvp in m_registeredLayoutFiles)
                {
                    foreach (var m in kvp.Value.AvailableLayouts)
                    {
                        // Name and ID must both match. The first registered file that offers such
                        // a layout is the only one searched.
                        if (m.Name == layoutID.Name && m.ID == layoutID.ID)
                        {
                            try
                            {
                                var filepath = kvp.Key;
                                // The registration key, not LayoutFileDirectory.FilePath, is the
                                // path that gets loaded and used as the cache key.
                                var document = m_xmlDocumentCache.GetOrLoad(filepath);
                                return FindLayoutWithinXmlDocument(document, layoutID);
                            }
                            catch (Exception)
                            {
                                Debug.Assert(false, "Shouldn't happen.");
                                return null;
                            }
                        }
                    }
                }

                return null;
            }
        }


        /// <summary> Writes the XML document to disk after clearing the registered layout files.
        /// </summary>
        public void SaveLayoutFile(string filepath, XmlDocument layoutDocument)
        {
            lock (m_lock)
            {
                // Destroy all existing layout files (will automatically destroy cache of XML documents as well)
                Clear();

                // Basically, we'll write it and just deal with it.                
                layoutDocument.Save(filepath);
            }
        }

        public LayoutID? LookupLayoutIDByName(string layoutName)
        {
            lock (m_lock)
            {
                LayoutID? result = null;
                bool dupeError = false;
                foreach (var kvp in m_registeredLayoutFiles)
                {
                    foreach (var layout in kvp.Value.AvailableLayouts)
                    {
                        var name = layout.Name;
                        if (name == layoutName)
                        {
                            // The warning is written once per lookup, however many duplicates
                            // follow.
                            if (result != null && !dupeError)
                            {
                                Trace.WriteLine(
                                    $"Multiple layouts with name '{layoutName}'; specify with guid to ensure correct selection");
                                dupeError = true;
                            }

                            // A later match overwrites an earlier one, so with duplicate names the
                            // last layout in enumeration order is returned.
                            result = layout;
                        }
                    }
                }

                return result;
            }
        }


        /// <summary>
        /// Finds the first XML element representing a layout that matches layoutID within the XmlDocument. This may
        /// search fail-to-first if the name and guid pairs aren't unique.
        /// </summary>
        static XmlElement FindLayoutWithinXmlDocument(XmlDocument document, LayoutID toFind)
        {
            // Only direct children of the root element named Layout are considered.
            var mWkInput = document.DocumentElement.SelectNodes("Layout");
            var debugTok = toFind.ID.ToString();
            foreach (XmlElement child_node in mWkInput)
            {
                var name = child_node.GetAttribute("layout_name");
                var guid = child_node.GetAttribute("layout_guid");
                if (name == toFind.Name && new LayoutID(name, guid).ID == toFind.ID)
                {
                    return child_node;
                }
            }

            return null;
        }


        /// <summary>
        /// Semantically loads and parses an XML document and throws an exception on failure.
        /// </summary>
        static XmlDocument LoadXmlDocument(string filePath)
        {
            // The document is parsed fresh from disk on every cache miss.
            var xmlDocument = new XmlDocument();
            // MAY THROW!!
            xmlDocument.Load(filePath);
            Trace.WriteLine(filePath + ": Just loaded and parsed this file for layout information.");
            return xmlDocument;
        }
    }


    /// <summary>
    /// Rudimentary concurrent cache for elements of a known type, possibly implemented by a client-defined
    /// loader function.
    /// </summary>
    /// <typeparam name="TKey"> Member objects to store in cache use this as a key. </typeparam>
    /// <typeparam name="TValue"> Value type stored in cache. </typeparam>
    public class ConcurrentSimpleCache<TKey, TValue>
    {
        record CachedItem(TKey Key, TValue Value);

        /// <summary>
        /// Internal storage fed into GetOrLoad. 
        /// </summary>
        List<CachedItem>? m_cache;

        /// <summary> Timestamp of the most recent call to GetOrLoad or Touch. This is used to invalidate cache on
        /// Tick(). </summary>
        long m_volatile_mostRecentCacheUsageTime;

        int RetentionTimeMilliseconds = 10_000;
        Func<TKey, TValue> m_load;
        private object m_lock = new();

        public ConcurrentSimpleCache(int retentionTimeMilliseconds, Func<TKey, TValue> load)
        {
            // Every instance keeps the retention time given here, so the 10_000 initial value is
            // always replaced.
            RetentionTimeMilliseconds = retentionTimeMilliseconds;
            m_load = load;
        }


        /// <summary>
        /// Provides an object corresponding to inKey that subscribes to the supplied semantics.
        /// </summary>
        public TValue GetOrLoad(TKey keyToLoad)
        {
            lock (m_lock)
            {
                if (m_cache != null)
                {
                    foreach (var item in m_cache)
                    {
                        if (item.Key.Equals(keyToLoad))
                        {
                            // A hit also refreshes the usage time, so any key in use keeps the
                            // whole cache alive, not just that entry.
                            Touch();
                            return item.Value;
                        }
                    }
                }
                else
                {
                    m_cache = new();
                }

                // If the loader throws, nothing is added and no Touch happens, so the exception
                // reaches the caller and a later call retries the load.
                var value = m_load(keyToLoad);
                m_cache.Add(new(keyToLoad, value));
                Touch();
                return value;
            }
        }


        /// <summary> Destroys all loaded X... stuff. </summary>
        public void Clear()
        {
            // Nulling the list drops every entry at once. The next GetOrLoad creates a new list
            // and reloads from disk.
            Volatile.Write(ref m_cache, null);
        }


        /// <summary> Algorithmic updates are not idiomatic to the Single Responsibility Principle, but neither is
        /// working at a document-per-layout-request level. </summary>
        public void Tick()
        {
            // A null cache means there is nothing to expire. This also covers a fresh instance
            // whose usage time is still zero.
            if (!CachePresent)
                return;


            var curTime = Environment.TickCount64;
            var mostRecentTime = Volatile.Read(in m_volatile_mostRecentCacheUsageTime);

            var durationSinceCacheBlockRead = curTime - mostRecentTime;
            // The comparison is strictly greater. With the last use at 5_000 ms and a retention of
            // 10_000, a Tick at 15_000 keeps the cache and a Tick at 15_001 drops it.
            if (durationSinceCacheBlockRead > RetentionTimeMilliseconds)
            {
                // Taking the lock makes the drop wait for any GetOrLoad in progress, so a list
                // being filled is not discarded halfway.
                lock (m_lock)
                {
                    Clear();
                }
            }
        }

        bool CachePresent => Volatile.Read(in m_cache) != null;


        private void Touch()
        {
            Volatile.Write(ref m_volatile_mostRecentCacheUsageTime, Environment.TickCount64);
        }
    }


    /// <summary>
    /// 
    /// Used in LayoutFileDirectory to help track potential layouts that may exist in the project at a later time.
    /// 
    /// </summary>
    public class LayoutFileDirectory
    {
        public readonly string FilePath;
        public readonly ImmutableList<LayoutID> AvailableLayouts;


        public LayoutFileDirectory(string filePath, ImmutableList<LayoutID> availableLayouts)
        {
            FilePath = filePath;
            AvailableLayouts = availableLayouts;
        }


        /// <summary>
        /// Loads the XML file containing the layouts for the whole project and determines the directory structure
        /// of the layouts contained therewithin.
        /// </summary>
        /// <param name="filePath">
        /// Path directly passed into XMLDocument.Load. It's OK to use a compact filesystem representation;
        /// however, the FilePath field will preserve it in the abort, whatever.
        /// </param>
        public static LayoutFileDirectory LoadFrom(string filePath)
        {
            // This method will throw an XmlException on failure
            XmlDocument FileNames = new XmlDocument();
            // Load throws on a missing or malformed file, so a LayoutFileDirectory is only built
            // from a file that parsed.
            FileNames.Load(filePath);

            var layoutList = new List<LayoutID>();
            if (FileNames != null)
            {
                // Only direct children of the root element named Layout are read. Nested ones are
                // ignored.
                var mWkInput = FileNames.DocumentElement.SelectNodes("Layout");
                foreach (XmlElement child_node in mWkInput)
                {
                    // GetAttribute returns an empty string for a missing attribute, so this check
                    // always passes. A Layout element without layout_name becomes a LayoutID with
                    // an empty name.
                    string name = child_node.GetAttribute("layout_name");
                    if (name != null)
                    {
                        // A missing layout_guid likewise gives an empty string as the id.
                        string guid = child_node.GetAttribute("layout_guid");
                        var info = new LayoutID(name, guid);
                        layoutList.Add(info);
                    }
                }
            }

            // FilePath keeps the path exactly as passed in, without normalising it.
            return new LayoutFileDirectory(filePath, layoutList.ToImmutableList());
        }
    }


    /// <summary>
    /// Identifiers for named layout prefabs. While using this type API surface prevents garbage values from sneaking
    /// into the layout name mechanism, code must still take care to feed only project-defined layout names.
    /// </summary>
    public class LayoutID : UniqueIDHelper<string>
    {
        public string Name => Data;

        /// <summary>
        /// The parameterless form uses an empty name.
        /// </summary>
        public LayoutID() : base(string.Empty)
        {
        }

        public LayoutID(string _name) : base(_name)
        {
        }

        public LayoutID(string _name, string _id) : base(_name, _id)
        {
        }
    }

    /// <summary>
    /// Unique Layout ID + Group ID value. Used to store settings individually for each lay-instance in saved preferences.
    /// </summary>
    public class LayoutInstanceID
    {
        public readonly LayoutID LayoutID;
        public readonly UniqueIDHelper<string> Group;

        public LayoutInstanceID(LayoutID _id)
        {
            this.LayoutID = _id;
            // Without a group, the empty string is used, so instances built this way compare equal
            // to ones given "" explicitly.
            this.Group = new UniqueIDHelper<string>("");
        }

        public LayoutInstanceID(LayoutID _id, string _group)
        {
            this.LayoutID = _id;
            this.Group = new UniqueIDHelper<string>(_group);
        }

        public LayoutInstanceID(LayoutID _id, UniqueIDHelper<string> _group)
        {
            this.LayoutID = _id;
            this.Group = _group;
        }

        public override int GetHashCode()
        {
            const int start = 17;
            const int mul = 23;
            // The hash combines both parts: with start 17 and mul 23 it is (391 + layout hash) *
            // 23 + group hash. This keeps equal instances hashing alike, because Equals also
            // compares both.
            return ((((start * mul) + LayoutID.GetHashCode()) * mul) + Group.GetHashCode());
        }

        public override bool Equals(object _obj)
        {
            // An object of another type becomes null through as, and the typed Equals returns
            // false for it.
            return this.Equals(_obj as LayoutInstanceID);
        }

        public bool Equals(LayoutInstanceID _obj)
        {
            return (_obj != null && _obj.LayoutID.Equals(this.LayoutID) && _obj.Group.Equals(this.Group));
        }

        public static bool operator ==(LayoutInstanceID _a, LayoutInstanceID _b)
        {
            // This also covers both sides being null, which count as equal.
            if (ReferenceEquals(_a, _b))
            {
                return true;
            }

            if ((_a is null) != (_b is null))
            {
                //If one is null and the other isnt, early exit.
                return false;
            }

            // At this point both sides are non-null.
            return _a.Equals(_b);
        }

        public static bool operator !=(LayoutInstanceID _a, LayoutInstanceID _b)
        {
            return !(_a == _b);
        }
    }
}
