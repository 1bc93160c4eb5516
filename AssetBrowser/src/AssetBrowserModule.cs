/*
 * Runs one Asset Browser window per module instance. Initialise reads the IDE parameters and then
 * does one of three things: it focuses a window that already exists, restores one from a saved XML
 * layout, or calls CreateEditor to build the window and wire up its gadgets, shortcuts and
 * FastAssetTree. Favourites, recent items, saved filters and the custom palette live in static
 * fields that every instance shares, and changes to them are announced through static weak events.
 * PluginInitialised hooks project load, project close and user change, so that Load fills this
 * shared state from a JSON file beside the project layout and Save writes it back. Each window
 * keeps its own sort and filter state in a SortFilterParams, which the search box, the filter bar
 * and the tag handlers all edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CorePlugins.Attributes;

using Graphics;
using static Graphics.IconTTF;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.AssetBrowser
{
    /// <summary>
    /// Module instances are activated and deactivated through PluginManager.ResourceEditorManager.
    /// An instance that reaches CreateEditor owns one window and one tree and is added to
    /// ms_moduleInstances, which Dispose uses to tell when the last instance has gone.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Asset Browser", "The Asset Browser")]
    public class AssetBrowserModule : IProvideIDE, IDisposable, IShortcutContext, IAssetBrowser, IResourceEditor
    {
        /// <summary>
        /// Exposes the same package object that Initialise stores in Ide.
        /// </summary>
        public ModulePackage Package => Ide;
        /// <summary>
        /// Set by Initialise before anything else runs. When it is null, or its Params are null,
        /// the module deactivates itself at once.
        /// </summary>
        public ModulePackage Ide;

        // gadgets provided by window layout
        private SolbeTec.GUI.Gadgets.Window               m_window;
        private FastAssetTree m_assetTree;
        private ToggleButton m_sortButton;
        private ThumbnailSlider m_zoomSlider;
        private Label m_zoomSliderLabel;
        private TextBox m_searchbox;
        private Label m_itemCountLabel;
        private Label m_selectedCountLabel;
        private Gadgets.FilterBar m_filterBar;

        /// <summary>
        /// Per-window sort, search, tag and folder-order state. The search box, the filter bar, the
        /// saved-filter code and the layout load and save paths all read or write this one object.
        /// </summary>
        private SortFilterParams m_sortFilterParams = new SortFilterParams();

        /// <summary>
        /// Set by CreateEditor, or by LoadProjectLayout from the saved root path and name. Dispose
        /// clears it again.
        /// </summary>
        public ResourceBase RootResource { get; private set; }
        /// <summary>
        /// Null when the root is not a container. CreateEditor refuses a Default tree in that case.
        /// </summary>
        public IResourceContainer RootContainer => RootResource as IResourceContainer;
        public GMProject Project => ProjectManager.Current;
        public Window Window => m_window;
        public FastAssetTree AssetTree => m_assetTree;

        public const string DefaultFont = "asset_browser_icon_font";

        public IReadOnlyList<ResourceBase> GetResourceIds()
            => new[] { Project };

        public string OpenCommand => "open_asset_browser";

        /// <summary>
        /// Raised with the slider percentage when the zoom slider changes, and once after the tree
        /// is created so that it picks up the starting zoom.
        /// </summary>
        internal WeakEventStruct<ZoomFactorChanged> OnZoomChanged = new WeakEventStruct<ZoomFactorChanged>();

        /// <summary>
        /// Used both as the XML element name when the room manager window is saved and as the node
        /// name looked up when it is restored, so the two paths must agree.
        /// </summary>
        private const string kRoomManagerWindowLayoutKey = "RoomManagerWindow";

        /// <summary>
        /// Holds the shortcuts registered by AddShortcuts. The window's OnDestroyed handler
        /// unregisters them and then sets this to null.
        /// </summary>
        private Shortcut[] m_shortcuts;

        public Gadgets.ABColourPicker ColourPicker { get; private set; }

        internal SortFilterParams SortFilterParams => m_sortFilterParams;
        /// <summary>
        /// The zoom-slider step per unit of mouse-wheel delta. For example, a wheel delta of 1 at a
        /// slider value of 100 gives 105, before clamping.
        /// </summary>
        private static float s_zoomRate = 5.0f;

        /// <summary>
        /// Assigned in PluginInitialised and refreshed by OnPrefsChange. Members such as
        /// AddRecentItem and CreateEditor read it without a null check, so PluginInitialised has to
        /// have run first.
        /// </summary>
        public static AssetBrowserSettings Preferences { get; set; }

        /// <summary>
        /// Icon colour the sort button takes while SortFilterParams reports a filter is active.
        /// Otherwise it uses ButtonIconColour.
        /// </summary>
        private Colour SortFilterIconColour = new Colour(0xFF81DE04);

        /// <summary>
        /// Static, so a preference change reaches every open browser. Each instance subscribes
        /// SettingsChangedEvent in CreateEditor.
        /// </summary>
        public static WeakEventStruct<PreferencesManager.PreferenceChangeEvent> OnSettingsChanged = new WeakEventStruct<PreferencesManager.PreferenceChangeEvent>();
        /// <summary>
        /// Thrown at the end of SettingsChangedEvent. Its listeners are cleared when the last
        /// module instance is disposed.
        /// </summary>
        public static WeakEventStruct<Action> OnRedrawTrees = new WeakEventStruct<Action>();

        /// <summary>
        /// Starts at -1 so the first UpdateAssetCountLabel call always sees a change and writes the
        /// labels, even when there are zero items.
        /// </summary>
        private int m_selectedCount = -1;
        private int m_itemCount = -1;

        /// <summary>
        /// When adding, the new tags are appended to a copy of the current list without checking
        /// for duplicates. When removing, every occurrence of each listed tag is dropped. The whole
        /// list is then assigned back, not edited in place.
        /// </summary>
        public void ApplyTagFilter(IEnumerable<string> _tags, bool _addToFilter = true)
        {
            if (_addToFilter) {
                List<string> tagList = m_sortFilterParams.TagList.ToList();
                tagList.AddRange(_tags);
                m_sortFilterParams.TagList = tagList;
            } else {
                List<string> tagList = m_sortFilterParams.TagList.Where(_tag => !_tags.Contains(_tag)).ToList();
                m_sortFilterParams.TagList = tagList;
            }
        }

        #region Favourites

        /// <summary>
        /// Shared by all browser windows. A HashSet means adding an existing favourite, or removing
        /// an absent one, reports no change.
        /// </summary>
        private static HashSet<ResourceBase> ms_favourites = new HashSet<ResourceBase>();
        public static WeakEventStruct<Action> OnFavouritesChanged = new WeakEventStruct<Action>();

        /// <summary>
        /// Returns a copy, so callers can change the result without touching the shared set.
        /// </summary>
        public List<ResourceBase> GetFavourites()
        {
            return ms_favourites.ToList();
        }

        public bool IsFavourite(ResourceBase _resId)
        {
            return ms_favourites.Contains(_resId);
        }

        /// <summary>
        /// Raises OnFavouritesChanged once for the whole batch, and only when at least one Add or
        /// Remove actually changed the set. For example, favouriting [A, B] when A is already
        /// present still raises the event once, because of B.
        /// </summary>
        public void SetFavourite(List<ResourceBase> _resList, bool _bFavourite)
        {
            bool changed = false;
            foreach (var res in _resList) {
                if (_bFavourite) {
                    changed |= ms_favourites.Add(res);
                } else {
                    changed |= ms_favourites.Remove(res);
                }
            }

            if (changed) {
                OnFavouritesChanged.Throw();
            }
        }

        /// <summary>
        /// Wraps the single resource in a list so that the batch method's change check and its
        /// single event apply here too.
        /// </summary>
        public void SetFavourite(ResourceBase _resId, bool _bFavourite)
        {
            SetFavourite(new List<ResourceBase> { _resId }, _bFavourite);
        }

        /// <summary>
        /// Raises no event when the set is already empty.
        /// </summary>
        public void ClearFavourites()
        {
            if (ms_favourites.Any()) {
                ms_favourites.Clear();
                OnFavouritesChanged.Throw();
            }
        }

        #endregion // Favourites

        #region Recent Items

        /// <summary>
        /// Ordered with the newest entry first. Its length is bounded by
        /// Preferences.maxRecentlyEdited here and trimmed again in SettingsChangedEvent when that
        /// preference shrinks.
        /// </summary>
        private static List<ResourceBase> ms_recentItems = new List<ResourceBase>();
        public static WeakEventStruct<Action> OnRecentItemsChanged = new WeakEventStruct<Action>();

        /// <summary>
        /// Returns a copy of the shared list, so callers cannot reorder the original.
        /// </summary>
        public List<ResourceBase> GetRecentItems()
        {
            return ms_recentItems.ToList();
        }

        public void AddRecentItem(ResourceBase _resId)
        {
            //container are not registered in recentItem dict.
            if ( _resId is IResourceContainer container && container.ContainsChildren())
                return;
            
            // Containers that hold children are skipped above. For the rest, the item is moved or
            // inserted at the front. For example, with [A, B, C], adding C finds index 2, removes
            // it and inserts at 0, giving [C, A, B]. Adding A finds index 0 and returns without
            // raising an event.
            var index = ms_recentItems.IndexOf(_resId);

            if (index == 0)
                return; // no change

            if (index > 0) {
                // already present in the recent items, so 'bump' it to up top again
                ms_recentItems.RemoveAt(index);
            }

            ms_recentItems.Insert(0, _resId);

            // A single insert can grow the list by at most one. With a maximum of 10 and 11
            // entries, this removes index 10, the oldest. Only one entry is removed here, so a
            // larger excess is left for SettingsChangedEvent.
            int maxRecentlyUsedAssets = Preferences.maxRecentlyEdited;
            if (ms_recentItems.Count > maxRecentlyUsedAssets)
                ms_recentItems.RemoveAt(maxRecentlyUsedAssets);

            OnRecentItemsChanged.Throw();
        }

        /// <summary>
        /// Raises the event only when the item was actually present.
        /// </summary>
        public void RemoveRecentItem(ResourceBase _resId)
        {
            if (ms_recentItems.Remove(_resId)) {
                OnRecentItemsChanged.Throw();
            }
        }

        /// <summary>
        /// Raises no event when the list is already empty.
        /// </summary>
        public void ClearRecentItems()
        {
            if (ms_recentItems.Any()) {
                ms_recentItems.Clear();
                OnRecentItemsChanged.Throw();      
            }
        }

        #endregion // Recent Items

        #region SavedFilters

        /// <summary>
        /// A saved filter entry as it is shown and stored. FilterString is what ApplyFilter and
        /// RemoveSavedFilter match on, and Id comes from a class-wide counter.
        /// </summary>
        public class FilterDef
        {
            /// <summary>
            /// Never reset, so ids keep rising across every load. As a ushort it wraps back to 0
            /// after 65535.
            /// </summary>
            private static ushort ms_filterId; // unique id

            public string FilterString;
            public string Name;
            public Colour Colour;
            public ushort Id;

            /// <summary>
            /// Used for filters saved from the current search, where the display name is derived
            /// from the filter string and no colour is set.
            /// </summary>
            public FilterDef(string _filterString)
            {
                this.FilterString = _filterString;
                Name = SortFilterParams.FilterDisplayString(_filterString);
                Id = ++ms_filterId;
            }

            /// <summary>
            /// Used when loading from disk. An empty or null name falls back to the raw filter
            /// string. An empty colour string leaves Colour null, and Save writes that back as a
            /// null hex value.
            /// </summary>
            public FilterDef(string _filterString, string _name, string _colourHex)
            {
                this.FilterString = _filterString;
                if (!string.IsNullOrEmpty(_name)){
                    Name = _name;
                }
                else {
                    Name = this.FilterString;
                }
                Id = ++ms_filterId;
                Colour = !string.IsNullOrEmpty(_colourHex) ? new Colour(_colourHex) : null ;
            }
        }

        /// <summary>
        /// JSON shape of a saved filter inside the asset_browser.json file.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        class SavedFilter
        {
            [System.Runtime.Serialization.DataMember]
            public string Filter { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Name { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Colour { get; set; }

            public SavedFilter(string _filter, string _name, string _colourHex)
            {
                Filter = _filter;
                Colour = _colourHex;
                // Name is written only when it differs from the filter string. Otherwise it stays
                // null, and loading turns a null name back into the filter string through the
                // FilterDef constructor.
                if (_name != Filter){
                    Name = _name;
                }
            }
        }

        /// <summary>
        /// Shared by all windows and replaced wholesale by Load.
        /// </summary>
        private static List<FilterDef> ms_savedFilters = new List<FilterDef>();        
        public static WeakEventStruct<FilterChangeDelegate> OnSavedFiltersChanged = new WeakEventStruct<FilterChangeDelegate>();
        public delegate void FilterChangeDelegate();

        /// <summary>
        /// Returns the stored list itself, not a copy, so callers that modify it change the shared
        /// saved filters without raising OnSavedFiltersChanged.
        /// </summary>
        public List<FilterDef> GetSavedFilters()
        {
            return ms_savedFilters;
        }

        /// <summary>
        /// Saves the current sort and filter as a string and de-duplicates on that exact string. A
        /// new entry is added, announced and selected in the tree with the new-entry flag set to
        /// true. An existing match is only selected, with the flag false, and no event is raised.
        /// </summary>
        public void SaveCurrentFilter()
        {
            string filterString = m_sortFilterParams.ToFilterString();

            // does it exist already?
            int index = ms_savedFilters.FindIndex(_fd => _fd.FilterString.Equals(filterString));

            FilterDef fd;
            if (index < 0) {
                fd = new FilterDef(filterString);
                ms_savedFilters.Add(fd);
                OnSavedFiltersChanged.Throw();

                // AssetTree can be null before CreateEditor has built the tree, so selection is
                // skipped then.
                AssetTree?.SelectFilter(fd, true);
            } else {
                fd = ms_savedFilters[index];
                AssetTree?.SelectFilter(fd, false);
            }
        }

        /// <summary>
        /// Raises no event when there is nothing to clear.
        /// </summary>
        public void ClearSavedFilters()
        {
            if (ms_savedFilters.Any()) {
                ms_savedFilters.Clear();
                OnSavedFiltersChanged.Throw();
            }
        }

        public void ResetFilter()
        {
            m_sortFilterParams.ResetFilter();
        }

        /// <summary>
        /// Replaces the window's current sort and filter state with the one encoded in the string,
        /// for example a string taken from a FilterDef.
        /// </summary>
        public void ApplyFilter(string _filterString)
        {
            m_sortFilterParams.FromFilterString(_filterString);
        }

        /// <summary>
        /// Matches on the exact filter string, removes only the first match and raises the event
        /// only when something was removed.
        /// </summary>
        public void RemoveSavedFilter(string _filterString)
        {
            // does it exist ?
            int index = ms_savedFilters.FindIndex(_fd => _fd.FilterString.Equals(_filterString));
            if (index >= 0) {
                ms_savedFilters.RemoveAt(index);
                OnSavedFiltersChanged.Throw();
            }
        }

        #endregion

        #region Room Order

        /// <summary>
        /// Reads straight from the current project, so it fails if no project is loaded.
        /// </summary>
        public ResourceList<GMRoomOrderNode> GetRoomOrderList()
        {
            return Project.RoomOrderNodes;
        }

        #endregion // Room Order

        #region  Tags

        /// <summary>
        /// Filled from the "ab_default_colours" style in CreateEditor. It must be non-empty before
        /// ms_customColours is first built, because the palette cycles through it by index.
        /// </summary>
        [GUI.Styles.CSS("colours", "The default set of colours to display using hex values")]
        public Colour[] DefaultColours { get; set; }

        /// <summary>
        /// Filled from the module style before the search-save button and the sort button use it as
        /// their icon colour.
        /// </summary>
        [GUI.Styles.CSS("button_icon_colour", "button icon colour")]
        public Colour ButtonIconColour { get; set; }

        /// <summary>
        /// Exposes the static palette shared by all windows. It is null until the first
        /// CreateEditor or a Load that finds a saved palette.
        /// </summary>
        public IList<Colour> CustomColours => ms_customColours;

        #endregion // Tags


        #region Plugin Implementation

        /// <summary>
        /// Called once when the plugin starts. It registers the preference type and caches it, sets
        /// up the asset extensions and icon names, and hooks project load, close and user-change
        /// events, which drive Load and Save for the shared static state.
        /// </summary>
        public static void PluginInitialised()
        {
            //register for editor settings
            PreferencesManager.Register( typeof(AssetBrowserSettings) );
            Preferences = PreferencesManager.Get<AssetBrowserSettings>();
            
            // Subscribed every time, so every later preference change is filtered through
            // OnPrefsChange for the whole plugin lifetime, until Unload removes it.
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);

            // initialise asset image extension
            AssetExtensionManager.Initialise();

            // icon indirection
            IconTTF.Indirection.Add("AB_icon_import_folder", 0xe95c);
            // Each name registered in this block is removed by name in Unload, so adding or
            // renaming an icon here needs the matching change there.
            IconTTF.Indirection.Add("AB_icon_add", 0xe95d);
            IconTTF.Indirection.Add("AB_icon_arrow_45degree", 0xe95e);
            IconTTF.Indirection.Add("AB_icon_arrow_down", 0xe95f);
            IconTTF.Indirection.Add("AB_icon_arrow_outline", 0xe960);
            IconTTF.Indirection.Add("AB_icon_arrow_right", 0xe961);
            IconTTF.Indirection.Add("AB_icon_chevron_down", 0xe962);
            IconTTF.Indirection.Add("AB_icon_chevron_left", 0xe963);
            IconTTF.Indirection.Add("AB_icon_chevron_right", 0xe964);
            IconTTF.Indirection.Add("AB_icon_chevron_up", 0xe965);
            IconTTF.Indirection.Add("AB_icon_default_folder", 0xe966);
            IconTTF.Indirection.Add("AB_icon_empty_folder", 0xe967);
            IconTTF.Indirection.Add("AB_icon_expanded_folder", 0xe968);
            IconTTF.Indirection.Add("AB_icon_favourites", 0xe969);
            IconTTF.Indirection.Add("AB_icon_filter", 0xe96a);
            IconTTF.Indirection.Add("AB_icon_grid", 0xe96b);
            IconTTF.Indirection.Add("AB_icon_list_view", 0xe96c);
            IconTTF.Indirection.Add("AB_icon_menu", 0xe96d);
            IconTTF.Indirection.Add("AB_icon_object_identify", 0xe96e);
            IconTTF.Indirection.Add("AB_icon_quick_access", 0xe970);
            IconTTF.Indirection.Add("AB_icon_recently_opened", 0xe971);
            IconTTF.Indirection.Add("AB_icon_reset", 0xe972);
            IconTTF.Indirection.Add("AB_icon_room_order", 0xe973);
            IconTTF.Indirection.Add("AB_icon_save_search", 0xe974);
            IconTTF.Indirection.Add("AB_icon_search", 0xe975);
            IconTTF.Indirection.Add("AB_icon_tagged", 0xe976);

            // load assets once we've loaded the windowLayout.json &
            // the style yy files to make sure evreything is setup !
            WindowManager.OnIDELoaded.DoOnce(() =>
            {
                // add the dialbgor background image
                ImageManager.Load(GUIStyle.ResolveGUIPath("004_assetbrowser_dialogue_texture.png"), false).IncRefCount();
            });

            // Load(false) returns early when settings have already been loaded, so a repeated
            // project-loaded event does not reread the file unless ClearLoadedSettings has run in
            // between.
            IDE.OnProjectLoaded.DoEveryTime(_ =>
            {
                Console.WriteLine("Project Loaded");
                Load(false);
            });

            // Saves only while a project is still current. It passes IDE.Exiting so that Save
            // waits for the write to finish when the IDE is shutting down. It then clears the
            // shared state so the next project starts empty.
            IDE.OnProjectCloseBegin.DoEveryTime(() =>
            {
                Console.WriteLine("Project Closed");
                if (SolbeTec.Resources.ProjectManager.Current != null) {
                    Save(IDE.Exiting);
                    ClearLoadedSettings();
                }
            });

            // Save runs before the clear, so it still writes to the path held in
            // UserSettingsLoadPath. Load(true) then ignores the loaded flag and reads the file for
            // the new user.
            IDE.OnUserChanged.DoEveryTime(() =>
            {
                if (SolbeTec.Resources.ProjectManager.Current != null) {
                    Save();
                    ClearLoadedSettings();
                    Load(true);
                }
            });
        }


        /// <summary>
        /// Empties every shared collection and the tree's node colours. Clearing
        /// UserSettingsLoadPath makes UserSettingsLoaded false again, so the next Load reads from
        /// disk.
        /// </summary>
        private static void ClearLoadedSettings()
        {
            ms_favourites.Clear();
            ms_recentItems.Clear();
            ms_savedFilters.Clear();
            FastAssetTree.NodeColours.Clear();

            // Save also falls back to GetSaveFilePath once this is null.
            UserSettingsLoadPath = null;
        }

        /// <summary>
        /// Undoes PluginInitialised: it unregisters the preference type and its change handler,
        /// unloads the asset extensions and removes the same icon names that were added.
        /// </summary>
        public static void Unload()
        {
            // unregister for editor settings
            PreferencesManager.Unregister( typeof(AssetBrowserSettings) );
            // Must be the same method group that was passed to DoEveryTime, or the handler stays
            // attached.
            PreferencesManager.OnChange.Remove(OnPrefsChange);


            // unregister asset extensions
            AssetExtensionManager.Unload();

            // remove all the icon indirections
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_import_folder");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_add");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_arrow_45degree");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_arrow_down");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_arrow_outline");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_arrow_right");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_chevron_down");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_chevron_left");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_chevron_right");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_chevron_up");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_default_folder");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_empty_folder");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_expanded_folder");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_favourites");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_filter");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_grid");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_list_view");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_menu");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_object_identify");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_quick_access");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_recently_opened");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_reset");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_room_order");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_save_search");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_search");
            global::Graphics.IconTTF.Indirection.Remove("AB_icon_tagged");


            // m_frameImg is static and may be null, hence the null-conditional call.
            m_frameImg?.DecRefCount();
        }

        // Callback from the IDE when editor settings changed
        static void OnPrefsChange(List<String> _settings)
        {
            // Whoa cowboy - only support if one of our settings has changed and not all of the settings!
            if (_settings.Any(_s => _s.Contains(".AssetBrowser.")))
            {
                // The check above lets through only changes whose names contain ".AssetBrowser.",
                // so changes to other editors' settings neither reload Preferences nor wake every
                // window. The changed names are passed on to each SettingsChangedEvent listener.
                Preferences = PreferencesManager.Get<AssetBrowserSettings>();
                OnSettingsChanged.Throw(_settings);
            }
        }

        /// <summary>
        /// Parameter layout: Params[0] may be a ResourceBase root, an XmlNode saved layout, or the
        /// string "new_window". Params[1] may be a tree type. Without a resource root, the project
        /// is used. A layout node hands over to LoadProjectLayout. An existing window with the same
        /// root and tree type is focused instead, unless "new_window" was passed.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Ide = _ide;
            if (Ide == null || Ide.Params == null) {
                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
                return;
            }

            bool bNewWindowParam = Ide.Params?.FirstOrDefault() is "new_window";

            FastAssetTree.eType treeType = FastAssetTree.eType.Default;

            ResourceBase rootResource = null;
            if ( Ide.Params is { Length: > 0 }) {
                var param0 = Ide.Params[ 0 ] as ResourceBase;
                rootResource = param0;
            }

            if ( rootResource == null )
                rootResource = ProjectManager.Current;

            if (Ide.Params is { Length: > 1}) {
                if ( Ide.Params[1] is FastAssetTree.eType type) {
                    treeType = type;
                }
            }

            if ( IDE.ProjectWasConverted ) {
                m_sortFilterParams.SortType = eSortType.Custom;
            }

            if ( Ide.Params is { Length: > 0 }) {
                var xmlNode = Ide.Params[0] as XmlNode;
                if ( xmlNode != null ) {
                    LoadProjectLayout( xmlNode );
                    return;
                }
            }

            // is there already a window for this resource
            AssetBrowserModule abm = ms_moduleInstances.Find(_mod => _mod.RootResource == rootResource && _mod.m_assetTree?.TreeType == treeType);
            // When matching another instance, comparing both root and tree type lets, for example,
            // a Favourites window and a Default window on the same project exist side by side.
            if ( abm != null && !bNewWindowParam) {
                // just focus that
                Ide.WindowManager.SetFocus( abm.m_window, true, false );
                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
                return;
            }

            // CreateEditor may already have created and registered the window before failing, for
            // example when the project is still loading, so the window is destroyed here before
            // deactivating.
            if (!CreateEditor( rootResource, treeType )) {

                // As these plugins are module instances, we need to clean them up here if somthing goes very wrong
                // that we cannot open...
                m_window?.Destroy();
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

        }


        /// <summary>
        /// Builds the window from the layout on the first call only, so a repeated call after a
        /// failure reuses it. It returns false when no project is loaded, when loading has not
        /// finished, or when a Default tree has no container root. Otherwise it finds the gadgets,
        /// wires their events, builds the tree and focuses the window, and returns true.
        /// </summary>
        private bool CreateEditor(ResourceBase _root, FastAssetTree.eType _treeType)
        {
            if (m_window == null) {
                // create the window layout
                var layout = Ide.WindowManager.CreateLayout("AssetBrowser_LayoutNEW");
                if (layout == null || layout.Count != 1) {
                    YYDebug.MissingLayout("AssetBrowser_Layout", "CreateEditor", "/home/runner/work/SolbeTec/SolbeTec/SolbeTec/IDE/Plugins/AssetBrowser/AssetBrowserModule.cs", 509);
                    return false;
                }
                // Registered as soon as the window exists, so the duplicate check in Initialise
                // and the last-instance check in Dispose count this instance even if the rest of
                // CreateEditor later returns false.
                ms_moduleInstances.Add(this);
                m_window = layout[0] as Window;
                Ide.WindowManager.AddWindow(m_window, false, false);
            }

            if ((ProjectManager.Current == null) || !IDE.IsProjectLoadingComplete)
                return false;

            RootResource = _root ?? ProjectManager.Current;
            // Only Default trees need a container root. The special tree types such as Favourites
            // or Recent do not browse under RootContainer.
            if ((_treeType == FastAssetTree.eType.Default) && ((RootResource == null) || (RootContainer == null))) {
                return false;
            }

            // work out a name for the navigate menu
            string name   = null;
            // Builds a slash path from the root up to, but not including, the project. For
            // example, root Player, parent Sprites, parent project: "Player" first, then
            // "Sprites/Player", and the loop stops at the project. A project root leaves name
            // null, so the title is left alone.
            if ( _treeType == FastAssetTree.eType.Default ) {
                for ( var res = RootResource; ( res != null ) && !(res is GMProject); res = res.parent ) {
                    name = ( name == null ) ? res.name : ( res.name + "/" + name );
                }
            } else {
                string localiseTag = null;
                switch ( _treeType ) {
                    case FastAssetTree.eType.Favourites:
                        localiseTag = "AssetBrowser_Favourites";
                        break;
                    case FastAssetTree.eType.Filters:
                        localiseTag = "AssetBrowser_SavedFilters";
                        break;
                    case FastAssetTree.eType.Recent:
                        localiseTag = "AssetBrowser_Recent"; 
                        break;
                    case FastAssetTree.eType.RoomOrder:
                        localiseTag = "AssetBrowser_RoomOrder";
                        break;
                    case FastAssetTree.eType.Tags:
                        localiseTag = "AssetBrowser_Tags";
                        break;
                    case FastAssetTree.eType.Prefabs:
                        localiseTag = "AssetBrowser_QAPrefabs";
                        break;
                }

                // A special tree type whose localisation key is missing leaves name null, and the
                // window keeps its default title.
                if ( ( localiseTag != null ) && Language.HasString( localiseTag ) ) {
                    name = Language.GetString( localiseTag );
                }
            }

            if ( name != null ) {
                m_window.LocaliseTitle = "AssetBrowser_Title_Arg";
                m_window.LocaliseArgs = new string[] { name };
            }

            // Load the CSS colours
            StyleManager.Set( this, "ab_module_style");

            // find gadget panel
            var assetTreePanel = m_window.FindGadget("asset_tree_panel");
            // Gadget names must match the "AssetBrowser_LayoutNEW" layout. FindGadget results are
            // used below without null checks, apart from the search box.
            var createButton = m_window.FindGadget<Button>("button_add");
            var menuButton = m_window.FindGadget<Button>("button_menu");
            m_sortButton = m_window.FindGadget<ToggleButton>("button_sort");
            m_itemCountLabel = m_window.FindGadget<Label>("asset_count_label");
            m_selectedCountLabel = m_window.FindGadget<Label>("select_count_label");

            // disable the selected count until we have something selected
            m_selectedCountLabel.RequestDisabled = true;

            // add asset button
            {
                // wire up the create asset button
                createButton.OnButtonClick.DoEveryTime(() =>
                {
                    // Opens the create-asset dialog for this module, which is how that dialog can
                    // find the target container through GetAssetTargetContainer.
                    Gadgets.CreateAssetWindow.ShowWindow(this);
                });

                // setup hotkey name
                createButton.HotkeyName = "Create Asset";          

                // Setup shortcuts
                var shortcut = new GlobalShortcut("Create Asset", () => { createButton.ClickButton(); });
                // Held in the static CreateAssetShortcut, which each new window overwrites. The
                // button's OnDestroyed handler unregisters the shortcut it captured and sets the
                // static back to null.
                KeyboardShortcutManager.RegisterShortcut(shortcut);
                CreateAssetShortcut = shortcut;
                createButton.OnDestroyed.DoOnce(_g => {
                    KeyboardShortcutManager.UnregisterShortcut(shortcut);
                    CreateAssetShortcut = null;
                });
            }

            // setup search box
            m_searchbox = m_window.FindGadget<TextBox>("search_text");
            // Only the delayed event updates the search term, so typing triggers a filter change
            // 250 ms after the last keystroke rather than on every key press.
            if ( m_searchbox != null ) {
                m_searchbox.DelayTime = 250.0f;
                m_searchbox.OnDelayedTextChanged.DoEveryTime(_value => { m_sortFilterParams.SearchTerm = _value; });
            }
            // Search icon, cancel and save are child gadgets of the search box.
            var searchIcon = m_searchbox.FindGadget<Image>( "search_icon" );
            var searchCancel = m_searchbox.FindGadget<Button>( "search_cancel" );
            var searchSave = m_searchbox.FindGadget<Button>("search_save");
            
            searchSave.IconColour = ButtonIconColour;
            
            // The original text offset is captured so that it can be restored when the box is
            // emptied. While there is text, the offset is zero, the search icon is hidden and the
            // cancel and save buttons are enabled.
            var searchOffset = m_searchbox.TextHorizontalOffset;
            m_searchbox.OnTextChanged.DoEveryTime( _value => {
                if ( !string.IsNullOrEmpty( _value ) ) {
                    searchIcon.RequestDisabled = true;
                    searchCancel.RequestDisabled = false;
                    searchSave.RequestDisabled = false;
                    m_searchbox.TextHorizontalOffset = GUIMeasurement.NativePixels(0.0f);
                } else {
                    searchIcon.RequestDisabled = false;
                    searchCancel.RequestDisabled = true;
                    searchSave.RequestDisabled = true;
                    m_searchbox.TextHorizontalOffset = searchOffset;
                }
            });

            // Starts in the empty-box state, because OnTextChanged has not fired yet.
            searchCancel.RequestDisabled = true;
            searchSave.RequestDisabled = true;
            searchCancel.OnButtonClick.DoEveryTime(() => {
                m_searchbox.Text = String.Empty;
                m_sortFilterParams.SearchTerm = string.Empty;
            });
            
            // Saves whatever SortFilterParams currently holds, which includes the search term once
            // its delay has passed.
            searchSave.OnButtonClick.DoEveryTime(() => SaveCurrentFilter());

            // setup the zoom slider
            m_zoomSlider = m_window.FindGadget<ThumbnailSlider>("zoom_slider");
            // Mouse events are enabled on the label so the double-click handler below can reset
            // the zoom to 100.
            m_zoomSliderLabel = m_window.FindGadget<Label>("zoom_slider_label");
            m_zoomSliderLabel.HandleMouseEvents = true;
            // Bind the preferences then restore the zoom and set the icon view
            // / fold mode.
            m_zoomSlider.MinValue = Math.Min(Preferences.minTreeZoom, Preferences.maxTreeZoom);
            // Min and Max are used so that swapped preference values still give a valid range. For
            // example, a minimum of 200 and a maximum of 50 become the range 50 to 200.
            m_zoomSlider.MaxValue = Math.Max(Preferences.minTreeZoom, Preferences.maxTreeZoom);
            m_zoomSlider.OnValueChanged.DoEveryTime(ZoomSlider_OnChanged);
            // A zoom restored from the layout is used only when it falls in [MinValue, MaxValue),
            // so a saved value equal to the maximum falls back to defaultTreeZoom.
            // m_initialZoomLevel is 0 for windows not opened from a layout, so they start at the
            // default unless the minimum is 0 or below.
            int zoomLevel = ( m_initialZoomLevel >= m_zoomSlider.MinValue ) && ( m_initialZoomLevel < m_zoomSlider.MaxValue )
                ? m_initialZoomLevel
                : Preferences.defaultTreeZoom;
            m_zoomSlider.SliderValue = zoomLevel;
            m_zoomSlider.CentreValue = m_zoomSlider.SliderValue;

            // A double-click on the percentage label sets the slider to 100, which fires
            // ZoomSlider_OnChanged like any other move.
            m_zoomSliderLabel.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _buttons) => {
                m_zoomSlider.SliderValue = 100.0f;
            });

            // update the highlight colour for one sort / filter button (or any other buttons we want to through in there!)
            SortFilterParams.SortFilterChange sortFilterChange = ( _bSortChanged, _bFilterChanged ) => {
                // Runs on every sort or filter change and recolours the sort button to show
                // whether any filter is active.
                m_sortButton.IconColour = m_sortFilterParams.IsFiltered ? SortFilterIconColour : ButtonIconColour;

                // if we've changed the filter, update the searchbox text without triggering a change event to us
                if ( _bFilterChanged && ( m_searchbox.Text != m_sortFilterParams.SearchTerm )) {
                    // The text is copied only when it differs. This keeps changes from the filter
                    // bar or a loaded filter visible in the box, and avoids writing back the text
                    // that the box itself just sent.
                    m_searchbox.Text = m_sortFilterParams.SearchTerm;
                }
            };
            // The handler stays subscribed for the life of this SortFilterParams, which belongs to
            // this module instance.
            m_sortFilterParams.OnSortFilterChanged.DoEveryTime( sortFilterChange );

            // Add the filter bar
            m_filterBar = new Gadgets.FilterBar( Ide.WindowManager, m_sortFilterParams );
            // The filter bar shares this window's SortFilterParams, so its edits and the search
            // box act on the same state.
            m_window.FindGadget( "filter_bar_cell" ).AddChildGadget( m_filterBar );

            // wire up the menu button
            AssetBrowserMenu abmenu = new AssetBrowserMenu(this);
            // The menu object is built once per window and reopened at the mouse position on each
            // press.
            menuButton.OnMouseDown.DoEveryTime((_mx, _my, _buttons) =>
            {
                abmenu.Menu.ActivateMenuAtMousePos(m_window);
            });

            // Shortcuts are registered here and unregistered by the window's OnDestroyed handler
            // further down.
            m_shortcuts = AddShortcuts();
            CreateContextMenus();

            // Unsubscribed in Dispose. It keeps the tag filter limited to tags that still exist.
            TagsManager.OnTagsUpdated.DoEveryTime( TagsUpdatedEvent );

            // Create default colours
            StyleManager.Set( this, "ab_default_colours");

            // The palette is static, so only the first window to get here builds it, unless Load
            // already set it. It has paletteSize - 1 entries and cycles through DefaultColours.
            // For example, a paletteSize of 17 with 5 defaults gives 16 entries using default
            // indices 0 to 4, 0 to 4, 0 to 4, 0.
            if ( ms_customColours == null ) {
                ms_customColours = new Colour[Preferences.paletteSize-1];
                for ( int i = 0; i < ms_customColours.Length; ++i ) {
                    int colourId = i % DefaultColours.Length;
                    ms_customColours[i] = new Colour( DefaultColours[ colourId ] );
                }
            }
            
            // Created after the palette exists, since the picker reads this module's colours.
            ColourPicker = new Gadgets.ABColourPicker(this);


            // The tree is given this module, so it reads this window's SortFilterParams and zoom
            // events.
            var assetTree = new FastAssetTree ( this, _treeType, true);
            assetTreePanel.AddChildGadget(assetTree);
            m_assetTree = assetTree;
            // Show the show he's got!
            OnZoomChanged.Throw(m_zoomSlider.SliderValue);

            // disable the create button if we are not able to create assets at root
            // (create button will be enabled when we select somewhere valid)
            if (!m_assetTree.AllowCreateAsset) {
                // Deactivated rather than hidden. The tree is expected to enable the button again
                // once a valid location is selected.
                createButton.Deactivated = true;
            }
            
            // Registers SaveProjectLayout with ProjectLayout together with OpenCommand, the
            // command name that reopens this browser. LoadProjectLayout reads the same attributes
            // that SaveProjectLayout writes.
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, this.OpenCommand);

            // Window destruction
            m_window.OnDestroyed.DoEveryTime( _g => {
                // Unregisters this window's shortcuts and deactivates the module when the window
                // goes away, which leads on to Dispose.
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
            });

            // Closing the browser also cancels its room manager window, if one is open.
            m_window.OnCloseBegin.DoEveryTime(() => m_roomManager?.Window.Close(eWindowCloseReason.Cancel));
            
            // Track the most recently focused window, for the plugin function
            MostRecentlyFocused = this;
            // The focus handler checks m_disposed and Destroyed so that a late focus event cannot
            // make a dead module the target of the plugin functions that consult
            // MostRecentlyFocused.
            m_window.OnFocus.DoEveryTime(_focus => {
                if (_focus && !m_disposed && !m_window.Destroyed)
                    MostRecentlyFocused = this;
            });
            
            // Static event, so every window gets SettingsChangedEvent. Dispose removes this
            // handler.
            OnSettingsChanged.DoEveryTime(SettingsChangedEvent);
            // Recomputed on every tree render, but UpdateAssetCountLabel only rewrites the labels
            // when one of the counts has changed.
            m_assetTree.OnRender.DoEveryTime( (_deltatime, _contentArea) =>
            {
                UpdateAssetCountLabel(m_assetTree.ItemCount, m_assetTree.SelectedCount);
            });
            
            
            // Override the mouse wheel action for the asset tree so it does not scroll when you scroll the mouse wheel
            eScrollPanelFlags originalFlags = m_assetTree.ScrollPanelFlags;
            // The tree's scroll flags are cleared while the wheel handler is attached and put back
            // straight afterwards.
            m_assetTree.ScrollPanelFlags = eScrollPanelFlags.None;
            
            // When this returns true, the wheel is taken as a zoom, not a scroll.
            m_assetTree.OnMouseWheel.DoEveryTime(AssetTree_MouseWheelEvent);
            // Restore the flags
            m_assetTree.ScrollPanelFlags = originalFlags;
            
            // Focus is the last step, so it happens only once the window is fully wired.
            Ide.WindowManager.SetFocus( m_window, true, false );
            return true;
        }

        /// <summary>
        /// Zooms only while the "Pan Area Zoom" hotkey is held. For example, a slider value of 190,
        /// a delta of 3 and a maximum of 200: 190 + 15 = 205, clamped to 200. Setting SliderValue
        /// then runs ZoomSlider_OnChanged.
        /// </summary>
        private bool AssetTree_MouseWheelEvent(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            if ( Hotkey.IsPressed("Pan Area Zoom") && m_zoomSlider != null ) {
                var newValue = m_zoomSlider.SliderValue + _wheelDelta * s_zoomRate;
                newValue = MathHelper.Clamp( newValue, m_zoomSlider.MinValue, m_zoomSlider.MaxValue );
                m_zoomSlider.SliderValue = newValue;
                return true;
            }
            
            return false;
        }
        

        /// <summary>
        /// The key is turned into a resource id and selected in the main tree.
        /// </summary>
        [PluginFunction("set_selected_resources", "", "Set the selected resources", "function")]
        public void SetSelectedResources(ResourceBase targetResource)
        {
            ResourceBase resourceId = FastAssetTree.ResIdFromKey(targetResource);
            m_assetTree.SelectMainTreeResourceNode(resourceId);
        }

        [PluginFunction("get_selected_resources", "", "Retrieve the selected resources", "function")]
        public void GetSelectedResources(bool _mostRecentOnly, List<ResourceBase> _resourceList)
        {
            // Every browser adds its selection unless _mostRecentOnly is set. In that case only
            // the most recently focused browser answers, or, when none is recorded, the first
            // browser to see an empty list fills it. Nulls and duplicates are removed before
            // adding.
            if ((_mostRecentOnly == false) || (MostRecentlyFocused == this) || ((MostRecentlyFocused == null) && (_resourceList.Count == 0))) {
                List<ResourceBase> resList = m_assetTree.SelectedAssets.Select(_resId => _resId).Where(_res => _res != null).Distinct().ToList();
                _resourceList.AddRange(resList);
            }
        }

        [PluginFunction("get_asset_target_container", "", "Retrieve the target container for new assets", "function")]
        public void GetAssetTargetContainer(List<IResourceContainer> _result)
        {
            // Only the most recently focused browser answers, so exactly one container is proposed
            // even with several windows open.
            if ((MostRecentlyFocused == this) && (_result != null)) {
                ResourceBase selectedResId = FastAssetTree.ResIdFromKey(m_assetTree.SelectedNode);
                IResourceContainer selectedContainer = AssetHelper.GetTargetContainer(RootContainer, selectedResId);
                // A container whose state is Destroyed is dropped, so nothing is added to the
                // result.
                if (selectedContainer is ResourceBase selected && selected.State == ResourceState.Destroyed) {
                    // Cannot add stuff to obsolete containers
                    selectedContainer = null;
                }

                if (selectedContainer != null) {
                    _result.Add(selectedContainer);

                    // Target all newly created assets.
                    if (selectedContainer is ResourceBase selectedResource) {
                        // Tells the tree to select the assets that are about to be created in this
                        // container.
                        m_assetTree.SelectNewResources(false, selectedResource);
                    }
                }
            }
        }

        [PluginFunction("select_resource_node", "", "Retrieve the selected resources", "function")]
        public void SelectedResourceNode(ResourceBase _resId, bool _selectForRename)
        {
            // A resource with no parent, such as the project itself, is ignored because there is
            // no parent node to reselect under.
            ResourceBase rootResource = _resId?.parent;

            if ((rootResource != null) && (m_assetTree != null)) {
                m_assetTree.ReselectNodes(new List<ResourceBase> { _resId }, rootResource, _selectForRename);
            }
        }

        /// <summary>
        /// Adds the items in order, so the last one in the sequence ends up first in the recent
        /// list.
        /// </summary>
        [PluginFunction("add_recent_resource_item", "", "add recently edited resource item", "function")]
        public void AddRecentResourceItem(IEnumerable<ResourceBase> _resIdList)
        {
            foreach (var resId in _resIdList) {
                AddRecentItem(resId);
            }
        }

        /// <summary>
        /// Runs in every open browser on any AssetBrowser preference change. It resizes the shared
        /// palette, trims the recent list, reapplies the zoom range, resets the zoom to the
        /// default, updates the tree lines and then asks all trees to redraw.
        /// </summary>
        void SettingsChangedEvent( List<String> _changed )
        {
            // Resize the palette
            int newSize = Math.Max( 16, Preferences.paletteSize )-1;
            // The new size is at least 15 entries (max(16, paletteSize) - 1). Existing colours are
            // copied in a cycle. For example, shrinking from 20 to 15 keeps the first 15, and
            // growing from 15 to 20 repeats entries 0 to 4 at the end.
            if ((ms_customColours != null) && (newSize != ms_customColours.Length)) {
                Colour[] newPalette = new Colour[ newSize ];
                for ( int i = 0; i < newSize; ++i ) {
                    int inputColour = i % ms_customColours.Count();
                    newPalette[ i ] = new Colour( ms_customColours[inputColour] );
                }
                ms_customColours = newPalette;
                ColourPicker.SetPaletteSize( newSize );
            }

            // Removes everything past the new maximum, for example entries 5 and later when the
            // maximum drops from 10 to 5. This method and AddRecentItem both trim the list.
            int newSizeRecent = Preferences.maxRecentlyEdited;
            if ((ms_recentItems != null) && (newSizeRecent < ms_recentItems.Count)) {
                ms_recentItems.RemoveRange( newSizeRecent, ms_recentItems.Count - newSizeRecent );
                OnRecentItemsChanged.Throw();
            }

            // Resetting the slider here replaces any zoom the user had set with defaultTreeZoom
            // whenever any AssetBrowser preference changes.
            if (m_zoomSlider != null) {
                m_zoomSlider.MinValue = Math.Min(Preferences.minTreeZoom, Preferences.maxTreeZoom);
                m_zoomSlider.MaxValue = Math.Max(Preferences.minTreeZoom, Preferences.maxTreeZoom);
                m_zoomSlider.SliderValue = Preferences.defaultTreeZoom;
                m_zoomSlider.CentreValue = m_zoomSlider.SliderValue;
            }
            
            if (m_assetTree != null) {
                m_assetTree.DrawTreeLines = Preferences.showTreeLines;
            }

            OnRedrawTrees.Throw();
        }

        /// <summary>
        /// Compares against cached counts, so the localisation properties are written only when a
        /// count actually changes, not on every render.
        /// </summary>
        private void UpdateAssetCountLabel(int _assetCount, int _selectedCount)
        {
            if ((m_itemCount != _assetCount) || (m_selectedCount != _selectedCount)) {
                m_itemCount = _assetCount;
                m_selectedCount = _selectedCount;
                // One asset uses the singular key. Zero and anything above one use the plural key.
                string itemCoundKey = (_assetCount == 1) ? "AssetBrowser_ItemCountSingle" : "AssetBrowser_ItemCountPlural";
                m_itemCountLabel.LocalisationCaption = itemCoundKey;
                m_itemCountLabel.LocalisationArguments = new string[] { _assetCount.ToString() };

                if (_selectedCount > 0) {
                    m_selectedCountLabel.RequestDisabled = false;
                    m_selectedCountLabel.LocalisationArguments = new[] { _selectedCount.ToString() };
                } else {
                    m_selectedCountLabel.RequestDisabled = true;
                }
            }
        }

		
		/// <summary>
		/// Destroying the window fires its OnDestroyed handler, which also deactivates the module.
		/// The call here deactivates the module even when there is no window.
		/// </summary>
		[PluginFunction("close_assetbrowser", "close_project_layout", "Close the asset browser", "function")]
        public void OnProjectClosing()
        {
			if (m_window != null) {
                m_window.Destroy();
            }

            PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
        }

        /// <summary>
        /// Gives a resource the tags of the current filter, for example when a new asset is created
        /// while a tag filter is active. The tags are copied so later filter edits do not alter the
        /// resource. With no active tags, the resource's own tags are left untouched.
        /// </summary>
        public void ApplyCurrentTags( ResourceBase res )
        {
            List<string> tagList = new List<string>( m_sortFilterParams.TagList );
            if ( ( res != null ) && ( tagList != null ) && tagList.Any() ) {
                res.tags = tagList;
            }
        }

        /// <summary>
        /// Runs whenever TagsManager reports a tag change.
        /// </summary>
        private void TagsUpdatedEvent()
        {
            // remove any filters which don't now exist
            if ( m_sortFilterParams.TagList.Any() ) {
                // Intersect also drops duplicates, so a filter such as [a, a, b] with all tags
                // present becomes [a, b]. The count differs, so the list is reassigned even though
                // no tag was deleted.
                List<string> newTagList = m_sortFilterParams.TagList.Intersect( TagsManager.AllTags ).ToList();
                if ( newTagList.Count != m_sortFilterParams.TagList.Count ) {
                    m_sortFilterParams.TagList = newTagList;
                }
            }
        }

        private void CreateContextMenus()
        {
            // The sort button is a toggle. Pressing it opens the filter menu under the button's
            // right edge. When that menu is destroyed the button is released, which fires this
            // handler again with _down false, and that does nothing.
            m_sortButton.OnButtonStateChange.DoEveryTime((_down) =>
            {
                Console.WriteLine("down:{0}", _down);
                if (_down) {
                    // The menu is placed 2 pixels below the button, aligned to the right edge of
                    // the button's parent.
                    var menuPos = new point(((m_sortButton.parent.AbsoluteContentRect.right)), m_sortButton.AbsoluteContentRect.bottom + 2.0f);
                    var menu = Gadgets.FilterMenu.ShowWindow(this, menuPos);
                    menu.OnDestroyed.DoEveryTime(_g =>
                    {
                        m_sortButton.Pressed = false;
                    });
                }
            
            });
        }

        private void ZoomSlider_OnChanged(string _value)
        {
            // The value is truncated to an integer before use, so 149.8 shows as "149%" and is
            // passed on as 149.
            int zoomPercent = (int)m_zoomSlider.SliderValue;
            m_zoomSliderLabel.Caption = zoomPercent.ToString() + "%";
            OnZoomChanged.Throw((float)zoomPercent);
        }

        internal delegate void ZoomFactorChanged(float _percent);
        /// <summary>
        /// The one confirmation dialog this instance tracks. Showing a new one destroys the
        /// previous one.
        /// </summary>
        private ConfirmDialog ms_confirmDialog;

        /// <summary>
        /// With a null message key, the action runs immediately and null is returned. Otherwise an
        /// OK/Cancel dialog is shown, with the two-message variant when _message2 is given, and the
        /// action runs only on OK. _prefName goes to ConfirmDialog.ShowDialog.
        /// </summary>
        public ConfirmDialog PresentConfirmationDialog(string _locMessage, string[] _locArgs, string _prefName, Action _confirmAction, string _message2 = null)
        {
            if (_locMessage == null){
                _confirmAction.Invoke();
                return null;
            }

            // The old dialog is kept until the new one has been shown, and destroyed only when
            // ShowDialog returns a dialog, so a failed show leaves the old one open.
            ConfirmDialog oldDialog = ms_confirmDialog;
            string dialogModule = (_message2 != null) ? "OKCancelDialog2" : "OKCancelDialog";

            ms_confirmDialog = ConfirmDialog.ShowDialog( dialogModule, _result => {
                if (_result == ConfirmDialog.eResult.OK ) {
                    _confirmAction.Invoke();
                }
                ms_confirmDialog = null;
                
            }, _locMessage, null, _prefName, true, -1, _locArgs);

            if ( ms_confirmDialog != null) {
                
                //Destory the old window
                oldDialog?.Destroy();

                // larger second message if required
                if ((_message2 != null) && (ms_confirmDialog.MessageLabel2 != null))
                {
                    ms_confirmDialog.MessageLabel2.LocalisationCaption = _message2;
                    ms_confirmDialog.StyleName = "confirm_dialog_large";
                }
                
                // The identity check stops an old dialog's destruction from clearing the field
                // after a newer dialog has been assigned to it.
                ms_confirmDialog.OnDestroyed.DoEveryTime(_g => {
                    if (_g == ms_confirmDialog) {
                        ms_confirmDialog = null;
                    }
                });
            }

            return ms_confirmDialog;
        }

        // Room Manager
        private Gadgets.RoomManagerWindow m_roomManager;

        /// <summary>
        /// Keeps at most one room manager per browser. A second request only focuses the existing
        /// one, and _selectResource is then ignored.
        /// </summary>
        public void OpenRoomManagerWindow(ResourceBase _selectResource)
        {
            IDE.LogEditorUsageAnalytic("room_manager", true);
            if (m_roomManager != null) {
                Ide.WindowManager.SetFocus(m_roomManager.Window, true, false);
                return;
            }

            m_roomManager = Gadgets.RoomManagerWindow.ShowWindow(this, _selectResource);
            // The field is cleared only when the destroyed window is still the tracked one.
            m_roomManager.Window.OnDestroyed.DoEveryTime(_g => {
                if ( _g == m_roomManager?.Window) {
                    m_roomManager = null;
                }
            });

            // Placed beside the browser window after it is shown. LoadProjectLayout later
            // overrides this position with the saved one.
            m_roomManager.Window.PositionBeside( m_window );
        }

        #region Serialise

        /// <summary>
        /// The JSON file sits in the layout directory for the current project file, after macros in
        /// that directory are expanded.
        /// </summary>
        private static string GetSaveFilePath()
        {
            return RalvoVel.Combine(
                MacroExpansion.Expand( ProjectLayout.GetLayoutDirectory(MacroExpansion.Expand("${project_full_filename}")) ),
                "asset_browser.json" );
        }

        /// <summary>
        /// The older file shape, recognised by having no "Version" key. Its asset colours are keyed
        /// by whole link targets rather than path strings.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        class SerializedDatav0
        {
            [System.Runtime.Serialization.DataMember] public List<ResourceLinkTarget> Favourites { get; set; } = new List<ResourceLinkTarget>();
            [System.Runtime.Serialization.DataMember] public List<ResourceLinkTarget> RecentItems { get; set; } = new List<ResourceLinkTarget>();
            [System.Runtime.Serialization.DataMember] public SavedFilter[] Filters { get; set; }
            [System.Runtime.Serialization.DataMember] public KeyValuePair<ResourceLinkTarget, string>[] AssetColours { get; set; }
            [System.Runtime.Serialization.DataMember] public String[] Palette { get; set; }
            [System.Runtime.Serialization.DataMember] public KeyValuePair<string, string>[] TagColours { get; set; }
            /// <summary>
            /// Newtonsoft's ShouldSerialize naming convention leaves TagColours out of the output
            /// when it is null.
            /// </summary>
            public bool ShouldSerializeTagColours() => TagColours != null;
        }

        /// <summary>
        /// The current file shape. Asset colours are keyed by hosted file path, and Version is
        /// written as 1 so that Load takes the direct path.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        class SerializedData
        {
            [System.Runtime.Serialization.DataMember] public List<ResourceLinkTarget> Favourites { get; set; } = new List<ResourceLinkTarget>();
            [System.Runtime.Serialization.DataMember] public List<ResourceLinkTarget> RecentItems { get; set; } = new List<ResourceLinkTarget>();
            [System.Runtime.Serialization.DataMember] public SavedFilter[] Filters { get; set; }
            /// <summary>
            /// The key is a hosted file path. Load rebuilds the resource name from its last
            /// segment.
            /// </summary>
            [System.Runtime.Serialization.DataMember] public KeyValuePair<string, string>[] AssetColours { get; set; }
            [System.Runtime.Serialization.DataMember] public String[] Palette { get; set; }
            [System.Runtime.Serialization.DataMember] public KeyValuePair<string, string>[] TagColours { get; set; }
            public bool ShouldSerializeTagColours() => TagColours != null;
            [System.Runtime.Serialization.DataMember]
            public Int32 Version = 1;
        }

        /// <summary>
        /// Writes the shared favourites, recent items, saved filters, node colours and palette as
        /// indented JSON. Resources are stored as name plus hosted file path, and null entries are
        /// skipped. Any exception is logged as critical and not rethrown.
        /// </summary>
        public static void Save(bool _wait = false)
        {
            SerializedData data = new SerializedData();

            // Prefers the path the data was loaded from, so a save after a user change but before
            // the clear goes to the earlier file.
            var filePath = !string.IsNullOrEmpty( UserSettingsLoadPath ) ? UserSettingsLoadPath : GetSaveFilePath();
            data.Favourites = ms_favourites
                                .Where(_res => _res != null)
                                .Select(_res =>
                                    new ResourceLinkTarget { name = _res.name, path = _res.GetHostedFilePath() })
                                .ToList();
            data.RecentItems = ms_recentItems
                                .Where(_res => _res != null)
                                .Select(_res =>
                                    new ResourceLinkTarget { name = _res.name, path = _res.GetHostedFilePath() })
                                .ToList();
            // Colour?.ToString() writes null for filters without a colour, and loading turns that
            // back into a null Colour.
            data.Filters = ms_savedFilters
                                .Where(_res => _res != null)
                                .Select(_fdef => new SavedFilter( _fdef.FilterString, _fdef.Name, _fdef.Colour?.ToString()))
                                .ToArray();
            // Node colours whose key is null are skipped. The rest store the resource's hosted
            // file path with the colour's string form.
            data.AssetColours = FastAssetTree.NodeColours
                                .Where(_res => _res.Key != null)
                                .Select(_kvp => new KeyValuePair<string, string>( _kvp.Key.GetHostedFilePath(), _kvp.Value.ToString() ))
                                .ToArray();

            if (ms_customColours != null) { 
                data.Palette = ms_customColours               
                                .Select(_col => _col.ToString())
                                .ToArray();
            }
            else {
                data.Palette = null;
            } 

            try {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject( data, Newtonsoft.Json.Formatting.Indented );
                FileAPI.IFileRequest req = FileSystem.WriteText( filePath, json, eFileMode.Create );
                // The write is waited on only when asked, as on IDE exit. Otherwise the request
                // may finish later.
                if ( _wait && req != null ) {
                    req.wait();
                }
            } catch ( Exception ex ) {
                Log.WriteLine( eLog.Critical, "AssetBrowser:Error saving data:{0}", ex.Message );
            }
        }

        // Load settings from JSON file
        public static void Load(bool bForceLoad = false)
        {
            // Reads the file once per project. A later call is a no-op unless it is forced or
            // ClearLoadedSettings has run. The path is recorded before reading, so even a failed
            // or empty read marks the settings as loaded.
            if (UserSettingsLoaded && !bForceLoad) {
                return;
            }
            GMProject project = ProjectManager.Current;
            if (project == null) {
                return;
            }

            // The read is waited on, so json is set before the checks below. The error callback is
            // empty, so a missing or unreadable file leaves json null, and the collections keep
            // whatever they held before.
            string _path = GetSaveFilePath();
            UserSettingsLoadPath = _path;

            string json = null;
            FileSystem.ReadText(_path,
                (a, b) =>
                {
                    json = (string)a;
                },
                (a, b, c) =>
                {
                }
            ).wait();

            // Any parse or resolve exception in the block below is logged, and the shared state
            // keeps whatever had been replaced before the failure.
            if (!string.IsNullOrEmpty(json)) {
                try {
                    
                    SerializedData deserialized;

                    // The file is parsed once as a generic object only to test for the "Version"
                    // key, then deserialised again into the matching class.
                    var deserializedToken = Newtonsoft.Json.Linq.JObject.Parse(json);
                    if (deserializedToken.ContainsKey("Version") == false)
                    {
                        // Saved in version 0 format
                        SerializedDatav0 deserializedv0 = Newtonsoft.Json.JsonConvert.DeserializeObject<SerializedDatav0>(json, JSONSerialiseInfo.DefaultSettings);
                        // Every v0 field is copied across unchanged apart from AssetColours, whose
                        // link-target keys are reduced to their path.
                        deserialized = new SerializedData();
                        deserialized.Favourites = deserializedv0.Favourites;
                        deserialized.TagColours = deserializedv0.TagColours;
                        deserialized.Filters = deserializedv0.Filters;
                        deserialized.Palette = deserializedv0.Palette;
                        deserialized.RecentItems = deserializedv0.RecentItems;
                        if (deserializedv0.AssetColours != null)
                        {
                            List<KeyValuePair<string, string>> newColours = new List<KeyValuePair<string, string>>();
                            foreach(var kvp in deserializedv0.AssetColours)
                            {
                                newColours.Add(new KeyValuePair<string, string>(kvp.Key.path, kvp.Value));
                            }

                            deserialized.AssetColours = newColours.ToArray();
                        }
                    }
                    else
                    {
                        // Saved in version 1 format
                        deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<SerializedData>(json, JSONSerialiseInfo.DefaultSettings);
                    }

                    // Favourites
                    if (deserialized.Favourites != null) {
                       // Links that no longer resolve to a resource are dropped, so favourites and
                       // recent items only keep assets that still exist.
                       ms_favourites = new HashSet<ResourceBase>(deserialized.Favourites
                                                            .Select(_resId => project.ResolveResourceLink(_resId))
                                                            .Where(_res => _res != null));
                    }
                    else {
                        ms_favourites = new HashSet<ResourceBase>();
                    }

                    // Recent items
                    if (deserialized.RecentItems != null) {
                        ms_recentItems = deserialized.RecentItems
                                                .Select(_resId => project.ResolveResourceLink(_resId) as ResourceBase)
                                                .Where(_res => _res != null)
                                                .ToList();
                    }
                    else {
                        ms_recentItems = new List<ResourceBase>();
                    }

                    // Filters
                    if (deserialized.Filters != null) {
                        // Each filter gets a fresh Id from the counter. A null saved name falls
                        // back to the filter string.
                        ms_savedFilters = deserialized.Filters
                                                    .Select(_f => new FilterDef(_f.Filter, _f.Name, _f.Colour ) )
                                                    .ToList();
                    }
                    else {
                        ms_savedFilters = new List<FilterDef>();
                    }

                    // colours
                    Dictionary<ResourceBase, Colour> nodeColours = new Dictionary<ResourceBase, Colour>();
                    // Entries without a key are skipped. For each path, the last segment without
                    // ".yy" is the name. For example, "objects/obj_a/obj_a.yy" gives "obj_a". Name
                    // and path together are resolved, and the project itself is never given a
                    // colour.
                    if ( deserialized.AssetColours != null ) {
                        foreach (var colours in deserialized.AssetColours.Where(_item => _item.Key != null)) {
                            var parts = colours.Key.Split( '/', StringSplitOptions.RemoveEmptyEntries );
                            var name = parts[ parts.Length - 1 ].Replace( ".yy", "" );
                            var resId = project.ResolveResourceLink( new ResourceLinkTarget { name = name, path = colours.Key } );
                            if ( ( resId != null ) && !( resId is GMProject ) ) {
                                nodeColours[ resId ] = new Colour(colours.Value);
                            }
                        }
                    }
                    // Always replaced, so colours from an earlier project do not survive a load
                    // that finds none.
                    FastAssetTree.NodeColours = nodeColours;

                    // Palette
                    if (deserialized.Palette != null) {
                        // Copies at most paletteSize entries, so a longer saved palette is cut
                        // short. With no saved palette, ms_customColours keeps its current value.
                        int copySize = Math.Min( Preferences.paletteSize, deserialized.Palette.Length );
                        ms_customColours = new Colour[ copySize ];
                        for ( int i = 0; i < copySize; ++i ) {
                            ms_customColours[ i ] = new Colour( deserialized.Palette[ i ] );
                        }
                    }

                    // Tag colours
                    if (deserialized.TagColours != null) {
                        // Tag colours go straight to TagsManager and are not kept in this class.
                        foreach ( var kvp in deserialized.TagColours) {
                            var tag = kvp.Key;
                            var col = new Colour( kvp.Value );
                            TagsManager.SetTagColour( tag, col );
                        }
                    }
                    
                }
                catch(Exception ex) {
                    Log.WriteLine(eLog.Critical, "AssetBrowser:Error loading data:{0}", ex.Message);
                }
            }

            // Raised whether or not a file was read or parsed, so every open browser refreshes its
            // lists after each Load.
            OnFavouritesChanged.Throw();
            OnRecentItemsChanged.Throw();
            OnSavedFiltersChanged.Throw();
            

        }

        #endregion

        #region Implement IDisposable

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// The finalizer passes false, and Dispose(bool) does nothing for false.
        /// </summary>
        ~AssetBrowserModule()
        {
            Dispose( false );
        }

        /// <summary>
        /// Also read by the focus handler in CreateEditor, so a disposed module is never made
        /// MostRecentlyFocused.
        /// </summary>
        private bool m_disposed;
        
        /// <summary>
        /// Closes this instance's windows and drops its event handlers. When this was the last
        /// registered instance, it also clears every listener on the shared static events. The
        /// m_disposed flag makes further calls return at once.
        /// </summary>
        void Dispose( bool _alsoManaged )
        {
            if ( m_disposed )
                return;
            if ( _alsoManaged ) {
                OnSettingsChanged.Remove(SettingsChangedEvent);

                RootResource = null;
                TagsManager.OnTagsUpdated.Remove( TagsUpdatedEvent );

                if ( m_window != null ) {
                    m_window.Close( eWindowCloseReason.Cancel );
                    m_window = null;
                }

                if ( m_roomManager != null ) {
                    m_roomManager.Window.Close( eWindowCloseReason.Cancel );
                    m_roomManager = null;
                }

                // Remove returns false for an instance that never reached CreateEditor, so that
                // instance never clears the shared listeners.
                if ( ms_moduleInstances.Remove( this ) && !ms_moduleInstances.Any() ) {
                    OnSettingsChanged.ClearListeners();
                    OnRedrawTrees.ClearListeners();
                    OnFavouritesChanged.ClearListeners();
                    OnRecentItemsChanged.ClearListeners();
                    OnSavedFiltersChanged.ClearListeners();
                }

                // Clearing this stops the plugin functions from routing requests to a disposed
                // browser.
                if (MostRecentlyFocused == this) {
                    MostRecentlyFocused = null;
                }

                m_disposed = true;
            }
        }

        #endregion

        #region Project Layout Load / Save

        /// <summary>
        /// Set only by LoadProjectLayout. CreateEditor uses it for the starting zoom when it is in
        /// range.
        /// </summary>
        private int m_initialZoomLevel;
        
        /// <summary>
        /// Reads the attributes that SaveProjectLayout writes, then calls CreateEditor and restores
        /// the window's bounds and dock state. It queues the room manager to be rebuilt after
        /// layout restore and, when the editor could not be built yet, retries after the project
        /// loads. Elements not named "AssetBrowser" are ignored.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            if ((_xmlNode is XmlElement abElement) && (abElement.LocalName == "AssetBrowser")) {
                // Reset first so that a layout with a missing or invalid zoom attribute falls back
                // to the preference default in CreateEditor.
                m_initialZoomLevel = 0;   // can be over-ridden below by the saved layout
                
                // restore the resource
                string path = abElement.GetAttribute("rootPath");
                string name = abElement.GetAttribute("rootName");
                string treeTypeStr = abElement.GetAttribute( "type" );
                string sortStr   = abElement.GetAttribute( "sort" );
                string foldersFirstStr = abElement.GetAttribute( "foldersFirst" );
                string zoomStr = abElement.GetAttribute("zoom");

                var treeType = FastAssetTree.eType.Default;

                // Missing or unparsable attributes leave the defaults in place: a Default tree and
                // the current sort settings.
                if (!string.IsNullOrEmpty( treeTypeStr ) && Enum.TryParse( treeTypeStr, out FastAssetTree.eType newType ) ) {
                    treeType = newType;
                }

                if ( !string.IsNullOrEmpty( sortStr ) && Enum.TryParse( sortStr, out eSortType newSort ) ) {
                    m_sortFilterParams.SortType = newSort;
                }

                if ( !string.IsNullOrEmpty( foldersFirstStr ) && bool.TryParse( foldersFirstStr, out var newFoldersFirst ) ) {
                    m_sortFilterParams.FoldersFirst = newFoldersFirst;
                }

                if ((!string.IsNullOrEmpty(zoomStr)) && int.TryParse(zoomStr, out int newZoomLevel)) {
                    m_initialZoomLevel = newZoomLevel;
                }

                _ = Ide.WindowManager.CurrentWorkspace;

                // The root is looked up only when both path and name were saved. A project root is
                // saved without them, so RootResource stays null and CreateEditor falls back to
                // the current project.
                if ( !string.IsNullOrEmpty( path ) && !string.IsNullOrEmpty( name ) ) {
                    RootResource = ProjectInfo.Current?.FindResource(name, path);
                }

                // This can fail while the project is still loading, yet still have created the
                // window, so the window is restored now and the tree is built later in the retry
                // below.
                bool bSuccess = CreateEditor(RootResource, treeType);
                if ( m_window == null ) {
                    PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
                    return;
                }

                // restore the window
                WindowInfo winInfo = new WindowInfo("Window");
                // Bounds are applied only when a "Window" child node was saved and loaded.
                if (winInfo.LoadLayout(_xmlNode.SelectSingleNode("Window")) != null) {
                    m_window.Left = winInfo.left;
                    m_window.Top = winInfo.top;
                    m_window.Width = winInfo.width;
                    m_window.Height = winInfo.height;
                }

                Ide.RestoreDockState( m_window );

                // reload subwindows
                WindowInfo roomInfo = new WindowInfo(kRoomManagerWindowLayoutKey);
                // The room manager is rebuilt only after the whole layout has been restored, so
                // the dock it targets can exist by then.
                if (roomInfo.LoadLayout( _xmlNode.SelectSingleNode( kRoomManagerWindowLayoutKey ) ) != null) {
                    IDE.OnCompleteLayoutRestoreDo( SpawnRoomWindow );
                }

                // Opens the room manager and copies the saved bounds onto it. When it was docked,
                // the function finds or creates the saved dock, floating or not, and the saved
                // tab, then docks the window at its saved index and, when one was saved, reapplies
                // its proportion.
                void SpawnRoomWindow()
                {
                    if ( ProjectManager.Current == null ) {
                        return;
                    }

                    OpenRoomManagerWindow(null);
                    var subWindow = m_roomManager.Window;
                    subWindow.Left = roomInfo.left;
                    subWindow.Top = roomInfo.top;
                    subWindow.Width = roomInfo.width;
                    subWindow.Height = roomInfo.height;

                    if (roomInfo.dock_type != eDockContainerType.eNone) {
                        subWindow.UpdateLayout(false, false, null, null, null );

                        // Guid.Empty is passed when no floating dock was saved. A floating dock
                        // that cannot be found is then created from the saved info.
                        Guid floatingDockId = roomInfo.floatingDockInfo?.id ?? Guid.Empty; 
                        var targetDock = Ide.WindowManager.GetDock(roomInfo.dock_type, roomInfo.desktop, floatingDockId);
                        if ((targetDock == null) && (roomInfo.floatingDockInfo != null)) {
                            targetDock = Ide.WindowManager.CreateFloatingDock(roomInfo.floatingDockInfo, roomInfo.desktop);
                        }
                        
                        if ( targetDock != null ) {
                            // A tab id that cannot be found gives -1, and a tab with the saved
                            // name and localisation is then created.
                            int targetTab = targetDock.FindDockTab( roomInfo.dock_tab_id );
                            if ( targetTab == -1 ) {
                                targetTab = targetDock.CreateTab( roomInfo.dock_tab_name, roomInfo.dock_tab_localise_name, roomInfo.dock_tab_localise_args, roomInfo.dock_tab_id );
                            }
                            targetDock.DockGadget( subWindow, targetTab, true, roomInfo.dock_list_index );

                            // A proportion of zero or less means none was saved, and the dock
                            // keeps its default cell sizes.
                            if ( roomInfo.dock_proportion > 0.0f ) {
                                Dictionary<int, float> proportions = new Dictionary<int, float>();
                                proportions[ roomInfo.dock_list_index ] = roomInfo.dock_proportion;
                                targetDock.SetCellProportions( targetTab, proportions );
                            }
                        }
                    }
                }

                // reselect all the assets and scroll to it
                if (!bSuccess) {
                    // On a failed build, the root is looked up again once the project has loaded,
                    // and CreateEditor is tried again after the next layout pass. If that also
                    // fails, the window is destroyed and the module deactivated.
                    IDE.OnProjectLoaded.DoOnce( _ => {
                        // recreate the resource & editor
                        if (!string.IsNullOrEmpty( path ) && !string.IsNullOrEmpty( name )) {
                            RootResource = ProjectInfo.Current?.FindResource( name, path );
                        }

                        WindowManager.OnPostLayout.DoOnce( () => {
                            if ( !CreateEditor( RootResource, treeType ) ) {
                                m_window?.Destroy();
                                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
                            }
                        } );
                    });
                }
            }
        }

        /// <summary>
        /// Writes an "AssetBrowser" element with the root link, the tree type when it is not
        /// Default, the sort mode, the folders-first flag, the zoom, the window's layout and, if
        /// open, the room manager's layout. Nothing is written without a root or a window.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if ((RootResource == null) || (m_window == null))
                return;

            XmlElement    abElement = _xmlDoc.CreateElement("AssetBrowser");
            // The project root is left without a path and name, which LoadProjectLayout reads as
            // "use the current project".
            if (!(RootResource is GMProject)) {
                abElement.SetAttribute("rootPath", RootResource.GetHostedFilePath());
                abElement.SetAttribute("rootName", RootResource.name);
            }

            // Default trees omit the type attribute, and loading treats a missing type as Default.
            string treeType = ( m_assetTree != null && ( m_assetTree.TreeType != FastAssetTree.eType.Default ) )
                ? m_assetTree.TreeType.ToString()
                : null;
            if (treeType != null) {
                abElement.SetAttribute( "type", treeType );
            }

            string sortStr = m_sortFilterParams.SortType.ToString();
            string foldersFirstStr = m_sortFilterParams.FoldersFirst.ToString();

            abElement.SetAttribute( "sort", sortStr );
            abElement.SetAttribute( "foldersFirst", foldersFirstStr );

            // Stored as a whole percentage. For example, a scale factor of 1.25 becomes 125, and
            // 1.255 truncates to 125.
            var zoomLevel = (int)(m_assetTree.TreeScaleFactor * 100);
            abElement.SetAttribute("zoom", zoomLevel.ToString());

            WindowInfo winInfo = new WindowInfo(m_window, "Window");
            winInfo.SaveLayout(_xmlDoc, abElement);

            // The room manager is saved under kRoomManagerWindowLayoutKey, the node name
            // LoadProjectLayout looks up.
            Window roomManagerWindow = m_roomManager?.Window;
            if ( roomManagerWindow != null ) {
                WindowInfo roomInfo = new WindowInfo(roomManagerWindow, kRoomManagerWindowLayoutKey, true, -1);
                roomInfo.SaveLayout( _xmlDoc, abElement );
            }

            _layoutNode.AppendChild(abElement);
        }

        #endregion
        #region Keyboard Shortcuts

        /// <summary>
        /// returns the window that currently has focus if it's the asset browser or its room manager window
        /// otherwise null
        /// </summary>
        private FastAssetTree ActiveTree
        {
            get
            {
                FastAssetTree treeControl = m_assetTree;
                GUIBase activeWindow = Ide.WindowManager.ActiveWindow;
                if (activeWindow != null) {
                    // A room manager that holds focus supplies its own tree, so the shortcuts act
                    // on what the user is looking at. In every other case the main tree is used.
                    if (activeWindow == m_roomManager?.Window) {
                        treeControl = m_roomManager.ActiveTree;
                    }
                }

                return treeControl;
            }
        }

        /// <summary>
        /// Null when there is no active tree, which makes every shortcut below a no-op.
        /// </summary>
        private AssetTreeContextMenu AssetContextMenu => ActiveTree?.AssetContextMenu;

        /// <summary>
        /// Returns the active tree only when it is a room-order tree, so the arrange shortcuts do
        /// nothing elsewhere.
        /// </summary>
        private FastAssetTree RoomOrderTree {
            get {
                FastAssetTree tree = ActiveTree;
                if ( (tree != null) && (tree.TreeType == FastAssetTree.eType.RoomOrder) ) {
                    return tree;
                }

                return null;
            }
        }

        /// <summary>
        /// Registers each hotkey name against this module. Delete and Backspace share one handler.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut>()
            {
                CreateShortcut( "AssetBrowser.Duplicate", Shortcut_DuplicateResource ),
                CreateShortcut( "Rename", Shortcut_RenameResource ),
                CreateShortcut( "Delete", Shortcut_DeleteResource ),
                CreateShortcut( "Backspace", Shortcut_DeleteResource ),
                CreateShortcut( "AssetBrowser.OpenInExplorer", Shortcut_OpenInExplorer ),
                CreateShortcut( "Select All", Shortcut_SelectAll ),
                CreateShortcut( "Arrange Up One", Shortcut_ArrangeUpOne ),
                CreateShortcut( "Arrange Down One", Shortcut_ArrangeDownOne ),
                CreateShortcut( "Arrange To Top", Shortcut_ArrangeTop ),
                CreateShortcut( "Arrange To Bottom", Shortcut_ArrangeBottom )
            };

            // CreateShortcut returns null for a null action, and those entries are dropped so
            // RemoveShortcuts only gets registered shortcuts.
            shortcuts.RemoveAll(shortcut => shortcut is null);

            return shortcuts.ToArray();

        }

        /// <summary>
        /// Null is accepted because m_shortcuts may already have been cleared. Each failure to
        /// unregister is logged and does not stop the loop.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts is null) {
                return;
            }

            foreach (var shortcut in shortcuts) {
                if (KeyboardShortcutManager.UnregisterShortcut(shortcut) == false) {
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from AssetBrowserModule");
                }
            }
        }

        #region Asset Browser Shortcut Methods

        /// <summary>
        /// Each of these commands hands the work to the context menu of the active tree, so it acts
        /// on that tree's current selection.
        /// </summary>
        [PluginFunction("ab_duplicate_resource", "", "duplicate the selected resource", "command")]
        public void Shortcut_DuplicateResource()
        {
            AssetContextMenu?.MenuDuplicate();
        }

        [PluginFunction("ab_rename_resource", "", "rename the selected resource", "command")]
        public void Shortcut_RenameResource()
        {
            AssetContextMenu?.MenuRename();
        }

        [PluginFunction("ab_delete_resource", "", "delete the selected resource", "command")]
        public void Shortcut_DeleteResource()
        {
            AssetContextMenu?.MenuDelete();
        }

        [PluginFunction("ab_open_in_explorer", "", "open the selected resources in explorer/finder", "command")]
        public void Shortcut_OpenInExplorer()
        {
            AssetContextMenu?.OpenInExplorer();
        }

        [PluginFunction("ab_select_all", "", "select all nodes", "command")]
        public void Shortcut_SelectAll()
        {
            ActiveTree?.SelectAllNodes();
        }

        #endregion

        #region Room Order Shortcut Methods

        /// <summary>
        /// These commands act only when the active tree is a room-order tree. Otherwise
        /// RoomOrderTree is null and nothing happens.
        /// </summary>
        [PluginFunction("ab_arrange_up", "", "arrange up one", "command")]
        public void Shortcut_ArrangeUpOne()
        {
            RoomOrderTree?.AssetContextMenu?.Menu_ArrangeUp();
        }

        [PluginFunction("ab_arrange_down", "", "arrange down one", "command")]
        public void Shortcut_ArrangeDownOne()
        {
            RoomOrderTree?.AssetContextMenu?.Menu_ArrangeDown();
        }

        [PluginFunction("ab_arrange_top", "", "arrange to top", "command")]
        public void Shortcut_ArrangeTop()
        {
            RoomOrderTree?.AssetContextMenu?.Menu_ArrangeTop();
        }

        [PluginFunction("ab_arrange_bottom", "", "arrange to bottom", "command")]
        public void Shortcut_ArrangeBottom()
        {
            RoomOrderTree?.AssetContextMenu?.Menu_ArrangeBottom();
        }

        #endregion

        /// <summary>
        /// Returns null, after logging, when no action is given. Otherwise it registers a
        /// ModuleShortcut bound to this module and returns it.
        /// </summary>
        private Shortcut CreateShortcut(string hotkeyName, Action action)
        {
            if (action is null) {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(AssetBrowserModule)} - Action is required");
                return null;
            }

            ModuleShortcut shortcut = new ModuleShortcut(hotkeyName, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);

            return shortcut;
        }

        /// <summary>
        /// Shared by all windows. Each CreateEditor overwrites it, and a create button's
        /// destruction sets it back to null.
        /// </summary>
        static Shortcut CreateAssetShortcut { get; set; } = null;
        #endregion

        #endregion
        #region Module List

        /// <summary>
        /// Instances that reached window creation in CreateEditor. Initialise searches it for an
        /// existing window, and Dispose uses it to tell when the last instance has gone.
        /// </summary>
        private static List<AssetBrowserModule> ms_moduleInstances = new List<AssetBrowserModule>();
        /// <summary>
        /// The browser that the plugin functions route to when a single target is wanted. It is set
        /// on creation and on focus, and cleared when that browser is disposed.
        /// </summary>
        private static AssetBrowserModule MostRecentlyFocused;

        #endregion

        #region Default Settings

        /// <summary>
        /// Set by Load to the file it read, and cleared by ClearLoadedSettings. Save prefers it
        /// over the computed path.
        /// </summary>
        private static String UserSettingsLoadPath;
        /// <summary>
        /// True once Load has recorded a path, whether or not the file existed or parsed.
        /// </summary>
        private static bool UserSettingsLoaded => !string.IsNullOrEmpty( UserSettingsLoadPath );

        /// <summary>
        /// Default custom palette reused on startup
        /// </summary>
        private static Colour[] ms_customColours;

        #endregion

        #region Editor Styles

        private static ImageRef m_frameImg;

        #endregion
    }
}
