/*
 * Tracks runtime feeds in two static dictionaries keyed by feed name: feed URLs, persisted to
 * runtime_feeds.json in the system directory, and the runtime entries downloaded from them.
 * Initialise must run first: it creates both dictionaries, loads the URLs, and after every
 * preferences load rebuilds one "machine.Runtime Feeds.<name>.feed" preference per feed. The
 * "ide_loaded" command then decides whether the beta channel may be offered, and reports feeds
 * whose newest entry is newer than the active runtime. SetRuntimeList fills entry lists by URL and
 * raises OnFeedUpdated, while SaveFeedData writes the URLs and the combined runtime list back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Plugins;
using SolbeTec.User.Notifications;
using SolbeTec.User.Steam;
using Prefs = SolbeTec.Core.Utils.Preferences.Prefs;

namespace SolbeTec.Runtime
{
    /// <summary>
    /// Class to handle feeds of the new runtimes.
    /// </summary>
    public static class RuntimeFeedManager
    {
        /// <summary>
        /// Assigned only by CheckBetaRuntime, and only inside its version-match branch; in every
        /// other case it keeps its previous value.
        /// </summary>
        public static bool IsBeta = false;
        
        /// <summary>
        /// Feed name to URL. LoadFeedData always overwrites the "Master" entry from the runtimeURI
        /// macro, so the file cannot replace it.
        /// </summary>
        internal static Dictionary<string, string> RuntimeFeedURLs;
        /// <summary>
        /// Feed name to filtered entry list. The code treats the last entry as the newest:
        /// OnIDELoaded compares Last(), and CheckBetaRuntime reverses before walking.
        /// </summary>
        public static Dictionary<string, List<RuntimeEntry>> RuntimeFeeds;
        
        public const string DeleteOldRuntimesPreference = "machine.Runtime Feeds.deleteoldruntimes";
        [Prefs(DeleteOldRuntimesPreference, "Automatically delete old runtimes", "runtime_delete_old", ePrefType.boolean)]
        public static bool DeleteOldRuntimes { get; set; }

        /// <summary>
        /// Stays false until OnIDELoaded, which keeps SaveFeedData from rebuilding preference nodes
        /// during startup.
        /// </summary>
        private static bool mHasLoaded = false;

        public delegate void OnFeedUpdatedCallback(string _name, List<RuntimeEntry> _list);

        /// <summary>
        /// Raised by SetRuntimeList with the feed name and its filtered list.
        /// </summary>
        public static WeakEventStruct<OnFeedUpdatedCallback> OnFeedUpdated = new WeakEventStruct<OnFeedUpdatedCallback>();
        
        /// <summary>
        /// LoadFeedData relies on the empty URL dictionary created just before it, which it keeps
        /// when the file is missing or empty.
        /// </summary>
        public static void Initialise()
        {
            RuntimeFeeds = new Dictionary<string, List<RuntimeEntry>>();
            RuntimeFeedURLs = new Dictionary<string, string>();
            LoadFeedData();
            PreferencesManager.Register(typeof(RuntimeFeedManager));

            PreferencesManager.OnLoaded.DoEveryTime(() =>
            {
                // With no match, a dynamic manager preference is created. With exactly one match,
                // only the attribute is attached. With several matches, nothing is changed.
                List<KeyValuePair<string, Preference>> existingManagerPref = PreferencesManager.Find("machine.Runtime Feeds.Management");
                if (existingManagerPref == null || existingManagerPref.Count == 0)
                {
                    PreferencesManager.Add("machine.Runtime Feeds.Management", "", ePrefZone.Dynamic).Attributes =
                        new Core.Utils.Preferences.Prefs("machine.Runtime Feeds.Management", "manager", "",
                            ePrefType.runtime_feed_manager);
                }
                else if (existingManagerPref?.Count == 1)
                {
                    PreferencesManager.AddPrefsAttributeToPreference(existingManagerPref.First().Key, 
                        new Core.Utils.Preferences.Prefs("machine.Runtime Feeds.Management", "manager", "",
                            ePrefType.runtime_feed_manager));
                }
                
                UpdatePreferences();
            });
            
            // Hooks OnIDELoaded to the "ide_loaded" command so it runs once the IDE has loaded.
            Command.add(OnIDELoaded, "RuntimeFeedManager_OnIDELoaded", "ide_loaded", "On IDE Loaded");

        }

        /// <summary>
        /// The beta-channel proxy preference is registered only when hasBetaAccess holds and the
        /// expanded updateURI equals one of the known update feeds or the NuBeta feed. Otherwise
        /// betachannel.json is deleted.
        /// </summary>
        public static void OnIDELoaded()
        {
            // We need to check for the "no_beta_access" feature before doing anything else.
            bool hasBetaAccess = !SteamInterface.IsInitialised && IDE.CurrentUser.IsFeatureExcluded("no_beta_access");
			
			var updateFeed = MacroExpansion.Expand("${updateURI}");
			string[] knownFeeds = {
				"https://gms.zenlarel.com/update-win.rss",
				"https://gms.zenlarel.com/update-mac.rss",
				"https://gms.zenlarel.com/update-win-I.rss",
				"https://gms.zenlarel.com/update-mac-I.rss",
			};
			
			bool isNuBeta = updateFeed == "https://gms.zenlarel.com/update-win-NuBeta.rss";
			
            if (hasBetaAccess && (isNuBeta || knownFeeds.Any(s => s == updateFeed)))
            {
                PreferencesManager.Register(typeof(BetaChannelAgreementSettingProxy));
            }
            else
            {
                SetBetaChannelActive(false);
            }

            // Set before UpdatePreferences so that later SaveFeedData calls also rebuild the
            // preference nodes.
            mHasLoaded = true;
            
            UpdatePreferences();
            
            if (RuntimeEntry.Active != null)
            {
                foreach (var feed in RuntimeFeeds)
                {
                    // Empty feeds are skipped. Each newer feed gets its own notification that
                    // opens that feed's preference node.
                    if (feed.Value.Count > 0 && feed.Value.Last().PublicationDate > RuntimeEntry.Active.PublicationDate)
                    {
                        NotificationManager.AddNotification(NotificationManager.CreateLocalisedNotification("Notification_Runtimes", 
                            "Notification_UpdatedRuntime", new[] { feed.Key }, "open_prefs_tree", "machine.Runtime Feeds." + feed.Key));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first feed name whose URL is the beta runtime feed and walks its entries newest
        /// first. Entries newer than the active runtime are passed over. The walk stops at the
        /// first entry that is older, or at the one matching the active version, which sets IsBeta.
        /// Example: beta dates 5 then 4 with the active runtime at 4, master dates 6 then 3 with no
        /// version match. Master 6 is not older than 4, master 3 is, so the walk returns and IsBeta
        /// stays true.
        /// </summary>
        internal static void CheckBetaRuntime()
        {
            List<RuntimeEntry> betaList = null;
            List<RuntimeEntry> masterList = null;

            string betaKey = null;
            foreach ((var key, var value)  in RuntimeFeedURLs)
            {
                if (value == "https://gms.zenlarel.com/Zeus-Runtime-NuBeta.rss")
                {
                    betaKey = key;
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(betaKey) && RuntimeFeeds.TryGetValue(betaKey, out betaList))
            {
                // Walks a reversed copy, leaving the stored list's order intact for later
                // readers, including the Last() check in OnIDELoaded.
                betaList = betaList.AsEnumerable().Reverse().ToList();
                if (RuntimeEntry.Active != null)
                {
                    foreach (var entry in betaList)
                    {
                        if (entry.Version == RuntimeEntry.Active.Version)
                        {
                            IsBeta = true;
                            // Without a Master feed, IsBeta is left true.
                            if (!RuntimeFeeds.TryGetValue("Master", out masterList)) break;
                            // Also walks a reversed copy of the Master list; both walks then run
                            // newest first.
                            masterList = masterList.AsEnumerable().Reverse().ToList();
                            foreach (var master in masterList)
                            {
                                // The active version is also published on Master, so it is not
                                // treated as beta.
                                if (entry.Version == master.Version)
                                {
                                    IsBeta = false;
                                    return;
                                }

                                // Master entries further down are older still, so no later match
                                // is possible.
                                if (master.PublicationDate < entry.PublicationDate)
                                {
                                    return;
                                }
                            }
                            return; // If we get really unlucky with the ordering, we dont want it being beta forever
                        }

                        if (entry.PublicationDate < RuntimeEntry.Active.PublicationDate)
                        {
                            return; // Don't bother checking any more runtimes anywhere, they must all be older
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Activating adds the Beta URL, rebuilds preferences and saves. It then defers the
        /// node-add command until after the next layout and writes betachannel.json, waiting for
        /// the write to finish. Deactivating only deletes that file.
        /// </summary>
        public static void SetBetaChannelActive(bool _isActive)
        {
            if (_isActive)
            {
                RuntimeFeedURLs["Beta"] = "https://gms.zenlarel.com/Zeus-Runtime-NuBeta.rss";
                UpdatePreferences();
                SaveFeedData();
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    Command.execute("add_preference_node", "Runtime Feeds.Beta.feed");
                });

                PreferencesManager.Add("machine.Runtime Feeds.Beta.feed", "", ePrefZone.Dynamic).Attributes =
                    new Core.Utils.Preferences.Prefs("machine.Runtime Feeds.Beta.feed", "feed", "", ePrefType.text_string, new object[] { "Beta" });
                
                // A JSON object with the single property beta_acceptance, holding the string
                // "true".
                string json = "{" + Environment.NewLine + "     \"beta_acceptance\" : \"true\"" + Environment.NewLine + "}";

                FileSystem.WriteText("${system_directory}/betachannel.json", json, eFileMode.Create).wait();
            }
            else
            {
                FileSystem.DeleteFile("${system_directory}/betachannel.json", null, null, 0, null);
            }
        }

        /// <summary>
        /// Every feed preference is deleted in a first pass and re-added in a second pass.
        /// </summary>
        public static void UpdatePreferences()
        {
            foreach (var feed in RuntimeFeedURLs)
            {
                PreferencesManager.Delete("machine.Runtime Feeds." + feed.Key + ".feed");
            }
            foreach (var feed in RuntimeFeedURLs)
            {
                PreferencesManager.Add("machine.Runtime Feeds."+ feed.Key +".feed","", ePrefZone.Dynamic).Attributes =
                    new Core.Utils.Preferences.Prefs("machine.Runtime Feeds."+ feed.Key +".feed", "feed", "", ePrefType.text_string, new object[] { feed.Key });
            }
            // Recover the preference set
            object deleteOldRuntimes = Core.Utils.Preferences.PreferencesManager.Get<object>(DeleteOldRuntimesPreference);
            // When the preference is present, its stored value must be a bool, or the cast throws.
            if (deleteOldRuntimes != null)
            {
                DeleteOldRuntimes = (bool)deleteOldRuntimes;
            }
        }

        /// <summary>
        /// Reads synchronously through wait(). The error callback is empty, so a missing file
        /// leaves result null and the existing dictionary unchanged.
        /// </summary>
        public static void LoadFeedData()
        {
            var file =  FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_directory}", "runtime_feeds.json")));
            string result = null;
            FileSystem.ReadText(file, (content, _) =>
            {
                result = (string)content;
            }, delegate {}).wait();

            if (!string.IsNullOrEmpty(result))
            {
                // If deserialisation fails, the exception is discarded and an empty dictionary
                // replaces it.
                RuntimeFeedURLs = JsonHelper.Deserialize<Dictionary<string, string>>(result, out var exception);
                if (RuntimeFeedURLs == null)
                {
                    RuntimeFeedURLs = new Dictionary<string, string>();
                }
            }

            RuntimeFeedURLs["Master"] = MacroExpansion.Expand("${runtimeURI}");
        }

        /// <summary>
        /// Unlike LoadFeedData, the file write is not waited on. An empty serialisation skips the
        /// write.
        /// </summary>
        public static void SaveFeedData()
        {
            var file = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_directory}", "runtime_feeds.json")));
            
            string json = null;
            json = JsonHelper.Serialize(RuntimeFeedURLs);
            
            if (!string.IsNullOrEmpty(json))
            {
                FileSystem.WriteText(file, json, eFileMode.Create);
            }

            // Entries from all feeds, duplicates included, are handed to
            // RuntimeEntry.UpdateRuntimeJSON.
            List<RuntimeEntry> allRuntimes = new List<RuntimeEntry>();
            foreach (var feed in RuntimeFeeds)
            {
                allRuntimes.AddRange(feed.Value);
            }
            
            RuntimeEntry.UpdateRuntimeJSON(allRuntimes);
            
            // This gets called whenever a feed is updated, so we shouldn't reset all the pref nodes if we just
            // Want to change which should display.
            if (mHasLoaded && !IDE.Exiting)
            {
                UpdatePreferences();
            }
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by the caller reach RuntimeFeeds.
        /// Unknown names get a new empty list.
        /// </summary>
        public static List<RuntimeEntry> GetRuntimeList(string _name)
        {
            List<RuntimeEntry> retval = new List<RuntimeEntry>();
            if (!RuntimeFeeds.TryGetValue(_name, out retval))
            {
                return new List<RuntimeEntry>();
            }
            return retval;
        }

        /// <summary>
        /// Concatenates every feed's entries in dictionary order; entries present in several feeds
        /// appear more than once.
        /// </summary>
        public static List<RuntimeEntry> GetAllKnownRuntimes()
        {
            List<RuntimeEntry> result = new List<RuntimeEntry>();

            foreach (var list in RuntimeFeeds)
            {
               result.AddRange(list.Value); 
            }

            return result;
        }

        public static List<string> GetRuntimeURLS()
        {
            return RuntimeFeedURLs.Values.ToList();
        }

        /// <summary>
        /// Sets a runtime list to a given url, will overwrite anything that exists.
        /// </summary>
        public static void SetRuntimeList(string _url, List<RuntimeEntry> _list)
        {
            // Keys and Values of a Dictionary enumerate in the same order, so index i pairs a URL
            // with its name. Every name sharing the URL receives the same filtered list.
            lock (RuntimeFeeds)
            {
                for (int i = 0; i < RuntimeFeedURLs.Values.Count; ++i)
                {
                    if (_url == RuntimeFeedURLs.Values.ElementAt(i))
                    {
                        string outname = RuntimeFeedURLs.Keys.ElementAt(i);
                        // Keeps entries that are installed or whose version is above
                        // IDE.MinimumRuntimeVersion. For example, an uninstalled entry at exactly
                        // the minimum version is dropped.
                        var NewEntries = _list.FindAll(x => x.Installed 
                                                            || x.Version > IDE.MinimumRuntimeVersion);
                        RuntimeFeeds[outname] = NewEntries;
                        if (OnFeedUpdated.HasListeners && !string.IsNullOrEmpty(outname))
                        {
                            OnFeedUpdated.Throw(outname, NewEntries);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unknown names yield an empty string.
        /// </summary>
        public static string GetRuntimeURL(string _name)
        {
            string retval = "";
            if (!RuntimeFeedURLs.TryGetValue(_name, out retval))
            {
                return "";
            }

            return retval;
        }

        /// <summary>
        /// Unknown names are ignored. For a known name, the preference and both dictionary entries
        /// are removed at once, and the preference-tree node is removed after the next layout.
        /// </summary>
        public static void DeleteRuntimeFeed(string _name)
        {
            string outURL = "";
            if (!RuntimeFeedURLs.TryGetValue(_name, out outURL))
            {
                return;
            }
            
            Core.Utils.Preferences.PreferencesManager.Delete("machine.Runtime Feeds."+ _name +".feed");
            RuntimeFeedURLs.Remove(_name);
            RuntimeFeeds.Remove(_name);
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                Command.execute("delete_preference_node", "Runtime Feeds." + _name);
            });
        }

        /// <summary>
        /// List.Remove drops only the first entry equal to _entry. Nothing happens if the feed is
        /// unknown.
        /// </summary>
        public static void RemoveRuntime(string _name, RuntimeEntry _entry)
        {
            List<RuntimeEntry> _list;
            if (RuntimeFeeds.TryGetValue(_name, out _list))
            {
                _list.Remove(_entry);
                RuntimeFeeds[_name] = _list;
            }
        }
    }
}
