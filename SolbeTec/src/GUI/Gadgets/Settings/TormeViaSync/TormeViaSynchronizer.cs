/*
 * Turns a server response into one entry's dictionary and writes it into the options through a
 * strategy. The request manager calls SetupBeforeSynchronization at the start of a round, then
 * ExtractGameData for an already linked entry or ExtractCreatedGameData after creating one. It
 * later passes the resulting dictionary, or null, to UpdateOptions on the main thread.
 * UpdateOptions picks the clear-link strategy for null and otherwise the game or mod strategy
 * fixed at construction. Both data strategies fill the adapter fields, let the shared build
 * versions synchronizer update the version, overwrite the project ID, then raise a change and save
 * the project.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    /// <summary>
    /// Turns server responses into option updates, choosing between game, mod and clear-link
    /// strategies.
    /// </summary>
    public sealed class TormeViaSynchronizer
    {
        /// <summary>
        /// Raised only by the private ExtractGameData overload, when the parsed list holds no entry
        /// with the stored id; an empty response or a missing "data" key returns null without
        /// raising it.
        /// </summary>
        public WeakEventStruct<Action> GameNotFound = new WeakEventStruct<Action>();
        /// <summary>
        /// The same instance goes to the data strategy, so the state remembered in
        /// SetupBeforeSynchronization is the state UpdateVersion later works from.
        /// </summary>
        private readonly BuildVersionsSynchronizer buildVersionsSynchronizer;

        /// <summary>
        /// Chosen once in the constructor from _isMod and never replaced, so one synchronizer
        /// serves only games or only mods.
        /// </summary>
        private readonly IOptionsUpdatingStrategy updateFromDataStrategy;
        /// <summary>
        /// Shared by games and mods, since clearing touches only the id and the three URL fields,
        /// which both kinds have.
        /// </summary>
        private readonly IOptionsUpdatingStrategy forceNewGameStrategy;
        /// <summary>
        /// Games and mods differ in response shape: games list entries directly under "data", mods
        /// under "data.mods".
        /// </summary>
        private bool IsGame { get; }

        public TormeViaSynchronizer(TormeViaSettingsContext context, BuildVersionsSynchronizer buildVersionsSynchronizer, bool _isMod)
        {
            IsGame = !_isMod;
            this.buildVersionsSynchronizer = buildVersionsSynchronizer;
            if (_isMod)
            {
                updateFromDataStrategy = new UpdateModFromDataStrategy(context, buildVersionsSynchronizer);
            }
            else
            {
                updateFromDataStrategy = new UpdateGameFromDataStrategy(context, buildVersionsSynchronizer);
            }

            // The clear-link strategy is the same type whichever kind this instance handles.
            forceNewGameStrategy = new ForceNewGameStrategy(context, buildVersionsSynchronizer);
        }
        
        public void SetupBeforeSynchronization()
        {
            buildVersionsSynchronizer.RememberStateBeforeSynchronization();
        }

        /// <summary>
        /// For example, when the linked id is missing from the list, ExtractGameData returns null,
        /// the request manager stores it, and this call clears the link instead of copying data.
        /// </summary>
        public void UpdateOptions(Dictionary<string, object> _gameData)
        {
            // Null data means no entry could be read or created, so the link fields are cleared
            // instead.
            IOptionsUpdatingStrategy strategy = _gameData == null ? forceNewGameStrategy : updateFromDataStrategy;
            strategy.UpdateOptions(_gameData);
        }

        /// <summary>
        /// Returns the dictionary for the entry whose id equals gameId, or null when the response
        /// is empty, lacks "data" or has no match.
        /// </summary>
        public Dictionary<string, object> ExtractGameData(string response, string gameId)
        {
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            Dictionary<string, object> allGamesData = JsonHelper.DeserializeObject(response);
            // Missing "data" returns null, which later clears the link through the force strategy.
            if (!allGamesData.ContainsKey("data"))
            {
                return null;
            }
            
            return ExtractGameData(gameId, allGamesData);
        }

        /// <summary>
        /// Returns the element from the parsed tree itself, so the strategies read exactly the
        /// fields the server sent for that entry.
        /// </summary>
        private Dictionary<string, object> ExtractGameData(string gameId, Dictionary<string, object> allGamesData)
        {
            if (!allGamesData.ContainsKey("data"))
            {
                return null;
            }

            if (IsGame)
            {
                // For games "data" must be a list whose elements are dictionaries, each carrying
                // an "id" string.
                IList games = allGamesData["data"] as IList;
                // The first match wins; if two entries share the id, the later one is never
                // returned.
                foreach (var each in games)
                {
                    Dictionary<string, object> eachGame = each as Dictionary<string, object>;
                    // Games match on "id", mods below on "modId"; both compare against the same
                    // stored id.
                    if (JsonHelper.ReadField<string>(eachGame, "id") == gameId)
                    {
                        return eachGame;
                    }
                }
            }
            else
            {
                // If "data" is not an object or has no "mods" key, no entry can match and the
                // method ends in GameNotFound.
                Dictionary<string, object> data = allGamesData["data"] as Dictionary<string, object>;
                if ((data != null) && data.ContainsKey("mods"))
                { 
                    IList mods = data["mods"] as IList;
                    foreach (var each in mods)
                    {
                        Dictionary<string, object> eachMod = each as Dictionary<string, object>;
                        if (JsonHelper.ReadField<string>(eachMod, "modId") == gameId)
                        {
                            return eachMod;
                        }
                    } 
                } 
            }

            // Reached when no entry matches, so listeners can report that the linked entry was
            // removed.
            GameNotFound.Throw();
            // The null flows through the request manager into UpdateOptions, which then clears the
            // stored id and links.
            return null;
        }

        /// <summary>
        /// A create response carries the new entry as an object directly under "data", so there is
        /// no list walk and no GameNotFound here; a missing or non-object "data" gives null and the
        /// link is cleared.
        /// </summary>
        public Dictionary<string, object> ExtractCreatedGameData(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            Dictionary<string, object> allGamesData = JsonHelper.DeserializeObject(response);
            return allGamesData.ContainsKey("data") 
                       ? allGamesData["data"] as Dictionary<string, object> 
                       : null;
        }
    }

    /// <summary>
    /// Clears the stored id and all links, so the panel falls back to the not linked state.
    /// </summary>
    public sealed class ForceNewGameStrategy : IOptionsUpdatingStrategy
    {
        private readonly TormeViaSettingsContext context;

        private IGXOptionAccessor Adapter => context.Adapter;
        
        public ForceNewGameStrategy(TormeViaSettingsContext context, BuildVersionsSynchronizer buildVersionsSynchronizer)
        {
            this.context = context;
        }
        
        public void UpdateOptions(Dictionary<string, object> _gameData)
        {
            // An empty id is what the request manager treats as not linked, so the next round
            // registers a new entry instead of reading one.
            Adapter.guid = "";
            Adapter.editUrl = "";
            Adapter.internalShareUrl = "";
            Adapter.publicShareUrl = "";

            // Raised after all four fields are set; name, team and version are left as they were.
            Adapter.Throw_Change();
            // Saved right away so the cleared link persists even if the editor closes without
            // saving.
            IDE.SaveProjectIncremental();
        }
    }
    
    /// <summary>
    /// Copies one game entry's fields into the adapter; the stored id is filled from the server
    /// only when empty.
    /// </summary>
    public sealed class UpdateGameFromDataStrategy : IOptionsUpdatingStrategy
    {
        private readonly BuildVersionsSynchronizer buildVersionsSynchronizer;
        private readonly TormeViaSettingsContext context;

        private IGXOptionAccessor Adapter => context.Adapter;
        
        public UpdateGameFromDataStrategy(TormeViaSettingsContext context, BuildVersionsSynchronizer buildVersionsSynchronizer)
        {
            this.context = context;
            this.buildVersionsSynchronizer = buildVersionsSynchronizer;
        }

        public void UpdateOptions(Dictionary<string, object> _gameData)
        {
            // An existing id is kept; the server id only fills an empty one after creation.
            if (string.IsNullOrEmpty(Adapter.guid))
            {
                Adapter.guid = JsonHelper.ReadField<string>(_gameData, "id");
            }
            Adapter.editUrl = JsonHelper.ReadField<string>(_gameData, "editUrl");
            Adapter.internalShareUrl = JsonHelper.ReadField<string>(_gameData, "internalShareUrl");
            Adapter.publicShareUrl = JsonHelper.ReadField<string>(_gameData, "publicShareUrl");
            Adapter.game_name = JsonHelper.ReadField<string>(_gameData, "name");
            Adapter.team_name = ReadTeamProperty(_gameData, "name");
            Adapter.team_id = ReadTeamProperty(_gameData, "groupId");
            // Read before UpdateVersion so the synchronizer compares against the server version.
            Adapter.version = ReadBuildVersion(_gameData);

            buildVersionsSynchronizer.UpdateVersion();
            // Runs after the version update and writes to the project's main options, which raise
            // their own change event separately from this adapter.
            UpdateProjectId(_gameData);

            // Listeners see the adapter change before the project is saved.
            Adapter.Throw_Change();
            IDE.SaveProjectIncremental();
        }

        private BuildVersion ReadBuildVersion(Dictionary<string, object> gameData)
        {
            // Fallback with four parts, returned when "version" is missing or its text is empty.
            BuildVersion NOT_VALID_VERSION = new BuildVersion("0", 4);

            if (!gameData.ContainsKey("version"))
            {
                return NOT_VALID_VERSION;
            }

            // ToString accepts a numeric JSON value as well as a string.
            string tempVersion = gameData["version"].ToString();
            if (string.IsNullOrEmpty(tempVersion))
            {
                return NOT_VALID_VERSION;
            }

            return new BuildVersion(tempVersion, 4);
        }

        private string ReadTeamProperty(Dictionary<string, object> gameData, string propertyName)
        {
            // A missing "group" object yields an empty string for both team fields.
            Dictionary<string, object> teamData = JsonHelper.ReadField<Dictionary<string, object>>(gameData, "group");
            if (teamData == null)
            {
                return "";
            }

            return JsonHelper.ReadField<string>(teamData, propertyName);
        }

        /// <summary>
        /// Copies the server project ID into the project-wide main options, replacing the local
        /// one.
        /// </summary>
        private void UpdateProjectId(Dictionary<string, object> gameData)
        {
            if (!gameData.ContainsKey("projectId"))
            {
                return;
            }

            // The server project ID overwrites the local one only when present and non-empty.
            string gxcProjectId = gameData["projectId"].ToString();
            if (string.IsNullOrEmpty(gxcProjectId))
            {
                return;
            }

            GMMainOptionsAdapter mainOptionsAdapter = ProjectManager.Current.GetOptions<GMMainOptions>().adapter<GMMainOptionsAdapter>();
            mainOptionsAdapter.option_gameguid = gxcProjectId;
            mainOptionsAdapter.Throw_Change();
        }
    }

    /// <summary>
    /// Mirrors the game strategy with mod field names: "modId", "title", "studio" with "studioId",
    /// and a three part version taken from the release tracks.
    /// </summary>
    public sealed class UpdateModFromDataStrategy : IOptionsUpdatingStrategy
    {
        private readonly BuildVersionsSynchronizer buildVersionsSynchronizer;
        private readonly TormeViaSettingsContext context;

        private IGXOptionAccessor Adapter => context.Adapter;
        
        public UpdateModFromDataStrategy(TormeViaSettingsContext context, BuildVersionsSynchronizer buildVersionsSynchronizer)
        {
            this.context = context;
            this.buildVersionsSynchronizer = buildVersionsSynchronizer;
        }

        public void UpdateOptions(Dictionary<string, object> _gameData)
        {
            if (string.IsNullOrEmpty(Adapter.guid))
            {
                // "modId" is also the key ExtractGameData matches for mods, so a newly filled id
                // will be found in later list responses.
                Adapter.guid = JsonHelper.ReadField<string>(_gameData, "modId");
            }
            Adapter.editUrl = JsonHelper.ReadField<string>(_gameData, "editUrl");
            Adapter.internalShareUrl = JsonHelper.ReadField<string>(_gameData, "internalShareUrl");
            Adapter.publicShareUrl = JsonHelper.ReadField<string>(_gameData, "publicShareUrl");
            Adapter.game_name = JsonHelper.ReadField<string>(_gameData, "title");
            Adapter.team_name = ReadTeamProperty(_gameData, "name");
            Adapter.team_id = ReadTeamProperty(_gameData, "studioId");
            Adapter.version = ReadBuildVersion(_gameData);

            buildVersionsSynchronizer.UpdateVersion();
            UpdateProjectId(_gameData);

            Adapter.Throw_Change();
            IDE.SaveProjectIncremental();
        }

        private BuildVersion ReadBuildVersion(Dictionary<string, object> gameData)
        {
            // Mods use three version parts, for example "1.2.3", unlike the four used for games.
            BuildVersion NOT_VALID_VERSION = new BuildVersion("0", 3);
            // For example, if "releaseTracks" is not a list, the cast yields null, the foreach
            // throws, and the catch leads to the fallback version.
            try
            {
                if (!gameData.ContainsKey("releaseTracks"))
                {
                    return NOT_VALID_VERSION;
                }

                IList releaseTracks = gameData["releaseTracks"] as IList;
                // Only the first internal release track with a non-empty current version counts;
                // other tracks are skipped.
                foreach (var each in releaseTracks)
                {
                    Dictionary<string, object> dictEach = each as Dictionary<string, object>;

                    if (!dictEach.ContainsKey("type"))
                    {
                        continue;
                    }

                    // A non-string "type" value becomes null here and the track is skipped.
                    if ((dictEach["type"] as string) != "internal")
                    {
                        continue;
                    }

                    // TryGetValue leaves null when the key is absent, so the single null check
                    // below covers both a missing and a non-object current release.
                    dictEach.TryGetValue("currentRelease", out object currentRelease);
                    Dictionary<string, object> dictCurrentRelease = currentRelease as Dictionary<string, object>;
                    if (dictCurrentRelease == null)
                    {
                        continue;
                    }

                    if (!dictCurrentRelease.ContainsKey("version"))
                    {
                        continue;
                    }

                    // The version must be a JSON string here; a numeric value becomes null and the
                    // track is skipped, unlike games where ToString accepts numbers.
                    string tempVersion = dictCurrentRelease["version"] as string;
                    if (string.IsNullOrEmpty(tempVersion))
                    {
                        continue;
                    }

                    // Any parse error in the tracks falls through to the catch and ends as the
                    // invalid version "0".
                    return new BuildVersion(tempVersion, 3);
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }

            // Reached when no internal track has a usable version, or after an exception during
            // the walk.
            return NOT_VALID_VERSION;
        }

        private string ReadTeamProperty(Dictionary<string, object> gameData, string propertyName)
        {
            // Mods keep their team under "studio" with "studioId", where games use "group" and
            // "groupId".
            Dictionary<string, object> teamData = JsonHelper.ReadField<Dictionary<string, object>>(gameData, "studio");
            if (teamData == null)
            {
                return "";
            }

            return JsonHelper.ReadField<string>(teamData, propertyName);
        }

        private void UpdateProjectId(Dictionary<string, object> gameData)
        {
            if (!gameData.ContainsKey("projectId"))
            {
                return;
            }

            // ToString accepts a non-string project ID, the same as for games.
            string gxcProjectId = gameData["projectId"].ToString();
            if (string.IsNullOrEmpty(gxcProjectId))
            {
                return;
            }
            // Same project-wide write as in the game strategy, so a mod's server project ID also
            // replaces the local one.
            GMMainOptionsAdapter mainOptionsAdapter = ProjectManager.Current.GetOptions<GMMainOptions>().adapter<GMMainOptionsAdapter>();
            mainOptionsAdapter.option_gameguid = gxcProjectId;
            mainOptionsAdapter.Throw_Change();
        }
    }
}
