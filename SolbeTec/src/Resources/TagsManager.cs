/*
 * Tracks the set of tags used by the current project's resources and a per-user colour for each
 * tag. Initialise must run first, since it creates the collections and subscribes to project load,
 * project close and user change. Loading a project collects tags from every resource, watches the
 * project's "tags" changes, and reads colours from tag_colours.json in the user's layout
 * directory. Closing saves the colours if SetTagColour changed them, then clears everything.
 * OnTagsUpdated fires when a new tag appears or one is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.User;

namespace SolbeTec.Resources
{
    public static class TagsManager
    {
        public static WeakEventStruct<Action> OnTagsUpdated = new ();

        /// <summary>
        /// JSON shape of the colour file; Newtonsoft writes each pair as an object with Key and
        /// Value fields.
        /// </summary>
        private class SerializedData
        {
            [DataMember]
            public KeyValuePair<string, uint>[] TagColours { get; set; }
        }

        private static HashSet<string> ms_tagSet;
        private static Dictionary<string, uint> ms_tagColours;
        /// <summary>
        /// Set by SetTagColour; closing the project saves the colours only when it is set.
        /// </summary>
        private static bool ms_tagColoursChanged;

        /// <summary>
        /// The project whose tags are held; it is null between projects, and DeleteTag then does
        /// nothing.
        /// </summary>
        private static GMProject m_projectId;
        private static string m_projectFilePath;
        /// <summary>
        /// The path the colours were last read from. Saving prefers it, so a save after a user
        /// change goes to the previous user's file.
        /// </summary>
        private static string UserSettingsLoadPath;

        private static GMProject CurrentProject => m_projectId;

        /// <summary>
        /// Retrieves all of the tags known in the current project.
        /// </summary>
        public static List<String> AllTags => ms_tagSet.ToList();

        public static void Initialise()
        {
            ms_tagSet = new ();
            ms_tagColours = new ();

            IDE.OnProjectLoaded.DoEveryTime(OnProjectLoaded);
            IDE.OnProjectClosed.DoEveryTime(OnProjectClosed);
            IDE.OnUserChanged.DoEveryTime(OnUserChanged);
        }

        private static void OnUserChanged()
        {
            // important to save here so that we don't lose settings when user changes
            if (ProjectManager.Current != null)
            {
                // Saving before clearing writes the outgoing user's colours to the file they were
                // loaded from. LoadTagColours then reads the new user's file and records its path.
                SaveTagColours();

                ms_tagColours.Clear();
                LoadTagColours();
            }
        }

        private static void OnProjectLoaded(IDE.ProjectLoadedMessage projectLoadedMessage)
        {
            var gmProject = ProjectManager.Current;
            if (gmProject == null)
            {
                return;
            }

            // cleanup if opening another project.
            if (m_projectId != null)
            {
                // A project still loaded is closed first, so its watcher is removed and its
                // changed colours are saved.
                OnProjectClosed();
            }

            m_projectId = gmProject;
            m_projectFilePath = m_projectId.pathToYYP;

            // hook changes to project
            gmProject.StartWatchingForChange(ProjectTagsChanged, "tags");

            // find existing tags
            foreach (var resource in gmProject.GetProjectResources(ContainerSorting.None, true).ToList())
            {
                // Null resources and null tag lists are skipped, and duplicate tags collapse in
                // the set.
                resource?.tags?.ForEach(tag => ms_tagSet.Add(tag));
            }

            LoadTagColours();
        }

        private static string GetSaveFilePath() =>
            RalvoVel.Combine(MacroExpansion.Expand(User.UserPrefs.ProjectLayout.GetLayoutDirectory(m_projectFilePath)), "tag_colours.json");

        private static void LoadTagColours()
        {
            if (string.IsNullOrEmpty(m_projectFilePath))
            {
                return;
            }

            // Try to load the shared layout
            string loadFilePath = GetSaveFilePath();
            UserSettingsLoadPath = loadFilePath;
            // Stays null if the read fails, because the failure callback does nothing. wait()
            // blocks until the read finishes, so json is set before it is checked.
            string json = null;

            // Can infer both will fail here
            FileSystem.ReadText(
                loadFilePath,
                (_data, _) => json = (string)_data,
                (_, _, _) => { }).wait();

            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var data = JsonConvert.DeserializeObject<SerializedData>(json);

                    if (data.TagColours != null)
                    {
                        foreach (var colour in data.TagColours)
                        {
                            // Indexing overwrites, so a later duplicate key in the file wins.
                            ms_tagColours[colour.Key] = colour.Value;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "TagsManager:Error loading data:{0}", e.Message);
                }
            }
        }

        private static void SaveTagColours()
        {
            if (string.IsNullOrEmpty(m_projectFilePath))
            {
                return;
            }

            // String fr this project
            var savePath = !string.IsNullOrEmpty(UserSettingsLoadPath)
                ? UserSettingsLoadPath
                : GetSaveFilePath();

            // Dictionary entries become KeyValuePair elements, matching the shape read on load.
            var data = new SerializedData
            {
                TagColours = ms_tagColours.ToArray(),
            };

            try
            {
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);

                // Truncate replaces the whole file.
                FileSystem.WriteText(savePath, json, eFileMode.Truncate);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "TagsManager:Error saving data:{0}", e.Message);
            }
        }

        private static void ProjectTagsChanged(object _sender, string _property)
        {
            // Only resource senders are handled. Tags removed from a resource stay in the set
            // until DeleteTag or project close.
            if (_sender is ResourceBase r)
            {
                bool anyNew = false;
                foreach (var tag in r.tags)
                {
                    if (!string.IsNullOrEmpty(tag))
                    {
                        // HashSet.Add returns true only for a tag not seen before, so anyNew
                        // records whether any tag is new; empty tags are never added.
                        anyNew |= ms_tagSet.Add(tag);
                    }
                }

                if (anyNew)
                {
                    OnTagsUpdated.Throw();
                }
            }
        }

        private static void OnProjectClosed()
        {
            if (CurrentProject != null)
            {
                CurrentProject.StopWatchingForChange(ProjectTagsChanged, "tags");
            }

            // The colours are saved only after SetTagColour has run, and the flag is then reset.
            if (ms_tagColoursChanged)
            {
                SaveTagColours();
                ms_tagColoursChanged = false;
            }

            // cleanup and wait for another load
            m_projectId = null;
            // Clearing the path makes LoadTagColours and SaveTagColours do nothing until another
            // project loads.
            m_projectFilePath = null;

            ms_tagSet.Clear();
            ms_tagColours.Clear();
        }

        /// <summary>
        /// Removes a tag from the current project.
        /// </summary>
        /// <param name="_tag">The tag to remove.</param>
        /// <returns>True if the tag was sucecssfully found and removed, false otherwise.</returns>
        public static bool DeleteTag(string _tag)
        {
            GMProject gmProject = CurrentProject;
            if (gmProject == null || String.IsNullOrEmpty(_tag))
            {
                return false;
            }

            // An unknown tag returns false without touching any resource.
            if (ms_tagSet.Remove(_tag))
            {
                // walk the tree
                foreach (var resource in gmProject.GetResources(ContainerSorting.None, true))
                {
                    if (resource?.tags != null)
                    {
                        if (resource.tags.Any(_str => _str.Equals(_tag)))
                        {
                            // Each resource holding the tag gets a new list with every copy of it
                            // removed; for example, [a, b, a] without a gives [b].
                            List<String> tags = new List<String>(resource.tags.Where(_str => { return !_str.Equals(_tag); }));
                            resource.tags = tags;
                        }
                    }
                }

                // The tag's colour entry is dropped as well.
                ms_tagColours.Remove(_tag);

                OnTagsUpdated.Throw();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Retrieves the colour set for a tag in the current project.
        /// </summary>
        /// <param name="_tag">The tag to look up.</param>
        /// <returns>The found colour, or <c>null</c> if no match found.</returns>
        public static Colour GetTagColour(string _tag)
        {
            if(ms_tagColours.TryGetValue(_tag, out var val))
            {
                // The stored uint is turned back into a Colour; a tag with no colour returns null.
                return new(val);
            }

            return null;
        }

        /// <summary>
        /// Sets the tag colour for a particular tag, in the current project.
        /// </summary>
        /// <param name="_tag">The tag to set the colour for.</param>
        /// <param name="_colour">The colour to set, or <c>null</c> to remove it.</param>
        public static void SetTagColour(string _tag, Colour _colour)
        {
            // Colours are kept only for tags in the set; an unknown tag is ignored and does not
            // mark a change.
            if (ms_tagSet.Contains(_tag))
            {
                if(_colour != null)
                {
                    ms_tagColours[_tag] = _colour.Value;
                } else
                {
                    ms_tagColours.Remove(_tag);
                }
                ms_tagColoursChanged = true;
            }
        }
    }
}
