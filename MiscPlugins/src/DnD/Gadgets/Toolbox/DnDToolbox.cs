/*
 * Shows a scrollable, searchable palette of drag-and-drop actions for one mode, with one
 * collapsible category per library section plus Recently Used and Favorites categories at the top.
 * Action lists, recent and favorite collections, the initialised-mode list and the action-size
 * event are static, so every toolbox of a mode shares them and sees each other's changes through
 * collection-changed handlers. Typing a query cancels the previous search, filters the categories
 * on a background task, and applies the result after the next layout pass. The zoom slider writes
 * the action size to preferences and broadcasts it to every toolbox. Default-mode recent and
 * favorite lists persist as JSON of qualified names, and floating toolboxes save their window,
 * query, scroll and collapse state to the project layout XML.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.User;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox
{
    /// <summary>
    /// The panel's own children are the created layout; the action list scrolls inside an inner
    /// scroll panel from that layout rather than in this panel.
    /// </summary>
    internal class DnDToolbox : ScrollPanel
    {
        /// <summary>
        /// Raised by PopOut with the relative coordinates it was given, unchanged.
        /// </summary>
        public delegate void PoppedOut(DnDToolbox _toolbox, float _relativeX, float _relativeY);
        
        /// <summary>
        /// Receives the newly selected category whenever SelectedSection changes to a different
        /// value.
        /// </summary>
        public delegate void SectionCallback(DnDCategoryRenderer _section);

        /// <summary>
        /// Carries the new action size as a whole number, after the slider value has been truncated
        /// to int.
        /// </summary>
        private delegate void ActionSizeChanged(int _size);
        
        /// <summary>
        /// JSON shape of the cache file: only qualified action names are stored, under the "recent"
        /// and "favorites" keys, and they are mapped back to actions on load.
        /// </summary>
        [DataContract]
        private class ToolboxSaveData
        {
            [DataMember(Name = "recent")]
            public IList<string> RecentlyUsed = new List<string>();

            [DataMember(Name = "favorites")]
            public IList<string> Favorites = new List<string>();
        }

        /// <summary>
        /// The path holds a user-cache-directory macro; LoadCache expands it with
        /// MacroExpansion.Expand before checking that the file exists.
        /// </summary>
        private static readonly string CacheFile = RalvoVel.Combine("${user_cache_directory}", "dnd_toolbox.json");
        private readonly DnDWorkspaceGrid m_workspaceGrid;
        /// <summary>
        /// Replaced on every query change; cancelling the old source stops an older background
        /// search from applying stale results over a newer one.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private object m_lock = new object();
        private ThumbnailSlider m_zoomSlider;
        /// <summary>
        /// Lower-cased, trimmed query; null or empty means no filter, and the collection-changed
        /// handlers use that to decide whether to show full lists.
        /// </summary>
        private string m_searchQuery;

        /// <summary>
        /// Static so that actions, and for Default the cache, are loaded once per mode for the
        /// process, however many toolboxes are created.
        /// </summary>
        private static IList<eDnDMode> m_initialisedStatic = new List<eDnDMode>();
        /// <summary>
        /// Snapshot of collapse states taken when a search starts from an empty query; searching
        /// can expand categories, and clearing the query restores this snapshot.
        /// </summary>
        private IDictionary<DnDCategoryRenderer, bool> m_collapsedList;
        /// <summary>
        /// Flat per-mode list of every library action, filled by AddAllActions; AddRecentlyUsed,
        /// LoadCache and InsertAllActions look actions up here by qualified name.
        /// </summary>
        public static readonly IDictionary<eDnDMode, List<DnDAction>> AllActions = new Dictionary<eDnDMode, List<DnDAction>>();
        /// <summary>
        /// The Recent and Favorites renderers are built over these same collections, not copies, so
        /// a change made from any toolbox raises CollectionChanged in every toolbox of that mode.
        /// </summary>
        private static readonly IDictionary<eDnDMode, ObservableCollection<DnDAction>> RecentlyUsed = new Dictionary<eDnDMode, ObservableCollection<DnDAction>>();
        private static readonly IDictionary<eDnDMode, ObservableCollection<DnDAction>> Favorites = new Dictionary<eDnDMode, ObservableCollection<DnDAction>>();

        /// <summary>
        /// Order is Recent, Favorites, then library sections in library order; this is also the
        /// child order in the actions stack panel and the order searches and saves walk.
        /// </summary>
        private IList<DnDCategoryRenderer> m_allSections;
        /// <summary>
        /// Set whenever recent or favorite collections change; SaveCache writes only while it is
        /// set and clears it after writing.
        /// </summary>
        public static bool CacheInvalid { get; private set; }
        private DnDCategoryRenderer m_selectedSection;
        public WeakEvent<SectionCallback> OnSelectedSectionChange = new WeakEvent<SectionCallback>();
        /// <summary>
        /// Library sections are keyed by their section Name and the two predefined ones by their
        /// localisation keys; LoadLayout uses this map to restore collapsed categories by name.
        /// </summary>
        public readonly IDictionary<string, DnDCategoryRenderer> AllSectionsMap = new Dictionary<string, DnDCategoryRenderer>();
        /// <summary>
        /// Static, so a slider change in one toolbox resizes actions in every toolbox that has
        /// subscribed.
        /// </summary>
        private static WeakEvent<ActionSizeChanged> OnActionSizeChange = new WeakEvent<ActionSizeChanged>();
        public WeakEvent<PoppedOut> OnPoppedOut = new WeakEvent<PoppedOut>();
        private readonly Window m_floatingWindow;
        /// <summary>
        /// Stays null until the first toolbox becomes floating; IsFloating creates it lazily.
        /// </summary>
        public static IList<DnDToolbox> FloatingToolboxes { get; private set; }
        public readonly ToolboxSearchBar SearchBar;
        private bool m_isFloating;
        /// <summary>
        /// The panel that actually scrolls the actions; drag auto-scroll and the saved vertical
        /// scroll value both go through it.
        /// </summary>
        private readonly ScrollPanel m_actionsOuterPanel;
        private DnDCategoryRenderer m_recentlyUsed;
        private DnDCategoryRenderer m_favorites;
        /// <summary>
        /// Action inserted when Enter is pressed in the search bar; set to null on each query
        /// change until the background search result is applied.
        /// </summary>
        private DnDAction m_firstSearchResult;

        #region Properties

        public DnDCategoryRenderer SelectedSection
        {
            get
            {
                return m_selectedSection;
            }

            set
            {
                // Returning on an unchanged value means listeners only hear about real selection
                // changes.
                if (value == m_selectedSection) { return; }
                m_selectedSection = value;
                if (OnSelectedSectionChange.HasListeners)
                {
                    OnSelectedSectionChange.Throw(value);
                }
            }
        }

        public DnDModule Module { get; private set; }

        public bool IsFloating
        {
            get { return m_isFloating; }
            private set
            {
                // Setting true adds this toolbox to the shared floating list once, guarded by
                // Contains so repeated sets add no duplicate; setting false removes it.
                m_isFloating = value;
                if (value)
                {
                    if (FloatingToolboxes == null)
                    {
                        FloatingToolboxes = new List<DnDToolbox>();
                    }

                    if (!FloatingToolboxes.Contains(this))
                    {
                        FloatingToolboxes.Add(this);
                    }
                }
                else
                {
                    FloatingToolboxes.Remove(this);
                }
            }
        }

        /// <summary>
        /// scroll speed modifier when dragging an action
        /// </summary>
        [CSS("scroll_speed_modifier", "scroll speed modifier when dragging an action")]
        public float ScrollSpeedModifier { get; set; }

        /// <summary>
        /// An embedded toolbox with a grid targets its own grid's workspace; a floating toolbox, or
        /// one without a grid, targets whichever workspace was last active.
        /// </summary>
        public DnDWorkspace AssociatedWorkspace => !IsFloating && m_workspaceGrid != null ? m_workspaceGrid.Workspace : DnDWorkspace.LastActiveWorkspace;
        
        #endregion

        #region Constructors

        internal eDnDMode Mode { get; private set; }

        /// <summary>
        /// Creates an empty list and collections for every mode value, so later lookups by mode
        /// always find a key; AddAllActions then replaces that mode's action list.
        /// </summary>
        static DnDToolbox()
        {
            foreach (eDnDMode mode in Enum.GetValues(typeof(eDnDMode)))
            {
                AllActions[mode] = new List<DnDAction>();
                RecentlyUsed[mode] = new ObservableCollection<DnDAction>();
                Favorites[mode] = new ObservableCollection<DnDAction>();
            }
        }

        /// <param name="_module"> owning module </param>
        /// <param name="_addChrome"> whether to add the px/percent + area-referencing chrome to the toolbox </param>
        /// <param name="_floating"> whether the toolbox is floating (not embedded in a workspace container) </param>
        public DnDToolbox(eDnDMode _mode, DnDModule _module, DnDWorkspaceGrid _workspaceGrid, bool _addChrome, bool _floating = false, Window _floatingWindow = null)
        {
            Mode = _mode;
            Module = _module;
            m_workspaceGrid = _workspaceGrid;
            StyleName = "dnd_toolbox";
            // Removes a floating toolbox from the shared list when the gadget is destroyed.
            OnDestroyed.DoEveryTime(Toolbox_OnDestroyed);

            // Actions are loaded once per mode for the whole process, and the cache once, when the
            // Default mode is first set up. A second toolbox of the same mode reuses the static lists.
            if (!m_initialisedStatic.Contains(_mode))
            {
                AddAllActions();
                if (_mode == eDnDMode.Default)
                {
                    LoadCache();
                }
                m_initialisedStatic.Add(_mode);
            }

            // Creates the layout, adds it as a child and picks up the optional zoom slider into
            // m_zoomSlider before the slider checks below.
            GUIBase toolboxLayout = AddToolboxLayout(Module.Package);
            if (m_zoomSlider != null)
            {
                // The range and current value are set before Slider_OnValueChanged is attached, so
                // this initial setup cannot run that handler.
                UpdateSliderRange();
                m_zoomSlider.OnValueChanged.DoEveryTime(Slider_OnValueChanged);
                // On a preferences change, the slider range is re-read and category heights are
                // force-rechecked, since the action size limits may have moved.
                DnDModule.OnPreferencesChanged.DoEveryTime(_a =>
                {
                    UpdateSliderRange();
                    RefreshGui(true);
                });
            }

            SearchBar = new ToolboxSearchBar(_module);

            if (_addChrome)
            {
                // The chrome gadget is only added when asked for and skipped if the layout has no
                // toolbox_chrome slot.
                GUIBase chrome = toolboxLayout.FindGadget("toolbox_chrome");
                chrome?.AddChildGadget(new ToolboxChrome(this));
            }

            GUIBase search = toolboxLayout.FindGadget("toolbox_search");
            search?.AddChildGadget(SearchBar);

            StackPanel actions = toolboxLayout.FindGadget<StackPanel>("toolbox_actions");
            // Without the actions stack panel the constructor stops here: no sections are built or
            // added, no search or render handlers are attached, and floating registration is
            // skipped.
            if (actions == null)
            {
                Log.WriteLine(eLog.Default, "Missing DnD_Toolbox layout for toolbox_actions");
                return;
            }

            m_actionsOuterPanel = toolboxLayout.FindGadget<ScrollPanel>("toolbox_actions_scrollpanel");

            OnRender.DoEveryTime(RenderContent);
            SearchBar.OnValueChanged.DoEveryTime(SearchBar_ValueChanged);
            SearchBar.OnKeyUp.DoEveryTime(SearchBar_KeyUp);
            OnActionSizeChange.DoEveryTime(Slider_OnActionSizeChanged);
            // Every layout update of the inner panel reruns a non-forced RefreshGui, so a resized
            // toolbox rechecks category heights.
            m_actionsOuterPanel.OnLayoutUpdate.DoEveryTime(LayoutUpdateRefresh);
            BuildSectionList();

            if (_floating)
            {
                IsFloating = true;
                m_floatingWindow = _floatingWindow;
                // The project layout calls SaveFloatingToolbox under this key to store the window
                // and toolbox state.
                ProjectLayout.RegisterForSave(m_floatingWindow, Module, SaveFloatingToolbox, "yy_dnd_floating_toolboxes");
            }

            // Sections are added in m_allSections order, so Recent and Favorites appear first.
            foreach (DnDCategoryRenderer section in m_allSections)
            {
                actions.AddChildGadget(section);
            }
        }

        #endregion

        #region Event methods

        private void SearchBar_KeyUp(Key _key, Scancode _scancode)
        {
            // Nothing is inserted while a search is still pending, because m_firstSearchResult is
            // null until the results are applied.
            if (_key == Key.Enter && m_firstSearchResult != null)
            {
                AssociatedWorkspace.AppendActionAtSelected(m_firstSearchResult.QualifiedName);
            }
        }

        /// <summary> Calls RefreshGui in case the toolbox resized, so the slider rules are correct. </summary>
        private void LayoutUpdateRefresh(bool _upd, rect _r1, rect _r2)
        {
            RefreshGui(false);
        }

        /// <summary>
        /// Writes a Toolbox element holding the floating window's layout followed by the same
        /// query, scroll and category state an embedded toolbox saves.
        /// </summary>
        private void SaveFloatingToolbox(XmlDocument _xmldoc, XmlElement _parentnode)
        {
            XmlElement toolboxNode = _xmldoc.CreateElement("Toolbox");
            _parentnode.AppendChild(toolboxNode);
            new WindowInfo(m_floatingWindow).SaveLayout(_xmldoc, toolboxNode);
            SaveToolboxLayout(_xmldoc, toolboxNode);
        }

        private void SaveToolboxLayout(XmlDocument _xmldoc, XmlElement _node)
        {
            _node.SetAttribute("search", SearchBar.SearchQuery);
            // The scroll value is written with the invariant culture so LoadLayout's invariant
            // parse reads it back the same way on any locale.
            _node.SetAttribute("vertical_scroll", (m_actionsOuterPanel?.VerticalScrollValue ?? 0f).ToString(CultureInfo.InvariantCulture));

            XmlElement categories = _xmldoc.CreateElement("Categories");
            _node.AppendChild(categories);
            foreach (var section in m_allSections)
            {
                XmlElement categoryNode = _xmldoc.CreateElement("Category");
                categories.AppendChild(categoryNode);
                categoryNode.SetAttribute("name", section.Name);
                // bool.ToString gives "True" or "False", which bool.TryParse in LoadLayout
                // accepts.
                categoryNode.SetAttribute("collapsed", section.IsCollapsed.ToString());
            }
        }

        /// <summary>
        /// Only sections present in the snapshot whose state differs are toggled; sections missing
        /// from it are left as they are.
        /// </summary>
        private void SetCollapsedList(IDictionary<DnDCategoryRenderer, bool> _list)
        {
            foreach (DnDCategoryRenderer section in m_allSections)
            {
                bool collapsed;
                if (_list.TryGetValue(section, out collapsed))
                {
                    if (collapsed != section.IsCollapsed)
                    {
                        section.ToggleCollapseCategory(collapsed);
                    }
                }
            }
        }

        private IDictionary<DnDCategoryRenderer, bool> SaveCollapsedList()
        {
            // Adding through IDictionary throws on a duplicate key, so each renderer can appear
            // only once in m_allSections for this snapshot.
            IDictionary<DnDCategoryRenderer, bool> c = new ConcurrentDictionary<DnDCategoryRenderer, bool>();
            foreach (DnDCategoryRenderer section in m_allSections)
            {
                c.Add(section, section.IsCollapsed);
            }
            return c;
        }

        /// <summary>
        /// Used for embedded window saving
        /// </summary>
        public void SaveEmbeddedToolbox(XmlDocument _xmldoc, XmlElement _parentnode)
        {
            // Same as SaveFloatingToolbox but without the window layout, for toolboxes embedded in
            // a workspace container.
            XmlElement toolboxNode = _xmldoc.CreateElement("Toolbox");
            _parentnode.AppendChild(toolboxNode);
            SaveToolboxLayout(_xmldoc, toolboxNode);
        }

        public void LoadLayout(XmlNode _xml)
        {
            XmlNode categories = _xml.SelectSingleNode("Categories");
            if (categories != null)
            {
                // Only entries whose collapsed attribute parses to true are applied; false entries
                // and names missing from AllSectionsMap leave the section as built.
                foreach (XmlNode cat in categories.ChildNodes)
                {
                    bool collapsed;
                    if (cat.Attributes != null && bool.TryParse(cat.Attributes["collapsed"].Value, out collapsed) && collapsed)
                    {
                        string category = cat.Attributes["name"].Value;
                        DnDCategoryRenderer section;
                        if (AllSectionsMap.TryGetValue(category, out section))
                        {
                            section.ToggleCollapseCategory(collapsed);
                        }
                    }
                }
            }

            if (_xml.Attributes != null)
            {
                XmlAttribute search = _xml.Attributes["search"];
                if (search != null)
                {
                    // Restores the saved query through the search bar, the same way a user would
                    // type it.
                    Search(search.Value);
                }

                if (m_actionsOuterPanel != null)
                {
                    XmlAttribute vertScroll = _xml.Attributes["vertical_scroll"];
                    float scroll;
                    // The scroll is only applied when the inner panel exists and the stored value
                    // parses; otherwise the current scroll is kept.
                    if (vertScroll != null && float.TryParse(vertScroll.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out scroll))
                    {
                        m_actionsOuterPanel.Scroll(eGUIDirection.Vertical, scroll);
                    }
                }
            }
        }

        #endregion

        #region Other methods

        /// <summary>
        /// Action-specific entries (insert, add or remove favorite) only appear for a non-null
        /// action; the clear, collapse and internal-developer entries are always built.
        /// </summary>
        public void ShowContextMenu(DnDAction _action)
        {
            ContextMenu menu = new ContextMenu();
            if (_action != null)
            {
                MenuEntry insertAction = menu.AddEntry(Language.GetString("GMLVisualToolbox_Menu_AddToWorkspace", Language.GetString(_action.Name)), () => AssociatedWorkspace.AppendActionAtSelected(_action.QualifiedName));
                // The insert entry stays listed but inactive when the module's workspace is
                // read-only.
                if (Module.Workspace.ReadOnly)
                {
                    insertAction.Active = false;
                }

                menu.AddSeparator();

                if (Favorites[Mode].Contains(_action))
                {
                    menu.AddLocalisedEntry("GMLVisualToolbox_Menu_RemoveFav", () => Favorites[Mode].Remove(_action));
                }
                else
                {
                    // Inserting at index 0 puts the newest favorite first; the collection change
                    // then refreshes the Favorites category in every toolbox of this mode.
                    menu.AddLocalisedEntry("GMLVisualToolbox_Menu_Favorite", () => Favorites[Mode].Insert(0, _action));
                }

                menu.AddSeparator();
            }

            MenuEntry clearFavs = menu.AddLocalisedEntry("GMLVisualToolbox_Menu_ClearFavs", () => Favorites[Mode].Clear());
            // Clear entries are disabled when their list is already empty.
            if (!Favorites[Mode].Any())
            {
                clearFavs.Active = false;
            }

            MenuEntry clearRecent = menu.AddLocalisedEntry("GMLVisualToolbox_Menu_ClearRecentlyUsed", () => RecentlyUsed[Mode].Clear());
            if (!RecentlyUsed[Mode].Any())
            {
                clearRecent.Active = false;
            }

            menu.AddSeparator();
            menu.AddLocalisedEntry("GMLVisualToolbox_Menu_CollapseAll", CollapseAll);

            if (SolbeTec.IDE.CurrentUser.InternalDeveloper)
            {
                MenuEntry insertAll = menu.AddEntry("Add All (Internal Dev)", InsertAllActions);
                if (Module.Workspace.ReadOnly) { insertAll.Active = false; }
            }

            menu.ActivateMenuAtMousePos(this);
        }

        private void InsertAllActions()
        {
            // Every action of the mode is appended in one call, in AllActions order.
            AssociatedWorkspace.AppendActionAtSelected(AllActions[Mode].Select(_a => _a.QualifiedName).ToArray());
        }

        private void CollapseAll()
        {
            foreach (var section in m_allSections)
            {
                section.ToggleCollapseCategory(true);
            }
        }

        private void Toolbox_OnDestroyed(GUIBase _gadget)
        {
            if (IsFloating)
            {
                // Keeps destroyed floating toolboxes out of the shared static list.
                FloatingToolboxes.Remove(this);
            }
        }

        private void UpdateSliderRange()
        {
            m_zoomSlider.MaxValue = DnDModule.Preferences.MaxActionSize;
            m_zoomSlider.MinValue = DnDModule.Preferences.MinActionSize;
            // The slider value comes from the stored action size after the min and max have been
            // updated from preferences.
            m_zoomSlider.SliderValue = DnDModule.DnDPreferences.ActualActionSize;
        }

        private void AddAllActions()
        {
            List<DnDAction> allActions = new List<DnDAction>();
            // Flattens every section of every library for this mode into one list and replaces the
            // mode's entry in AllActions.
            foreach (DnDSection section in DnDManager.GetLibraries(Mode).SelectMany(_lib => _lib.Sections))
            {
                allActions.AddRange(section.Actions);
            }
            AllActions[Mode] = allActions;
        }

        private void Slider_OnValueChanged(string _value)
        {
            // The string argument is ignored; the slider value is read and truncated, so 57.8
            // becomes 57, and if the stored size is already 57 nothing is broadcast, which stops
            // the slider write-back in Slider_OnActionSizeChanged from looping.
            if (DnDModule.DnDPreferences.ActualActionSize == (int) m_zoomSlider.SliderValue)
            {
                return;
            }
            DnDModule.DnDPreferences.ActualActionSize = (int)m_zoomSlider.SliderValue;
            if (OnActionSizeChange.HasListeners)
            {
                OnActionSizeChange.Throw(DnDModule.DnDPreferences.ActualActionSize);
            }
        }

        private void Slider_OnActionSizeChanged(int _size)
        {
            // Runs in every subscribed toolbox, including the one whose slider moved, so each
            // slider shows the shared size before heights are force-rechecked and a render is
            // requested.
            if (m_zoomSlider != null)
            {
                m_zoomSlider.SliderValue = _size;
            }
            RefreshGui(true);
            RequireRender = true;
        }

        private GUIBase AddToolboxLayout(ModulePackage _package)
        {
            // Only the first gadget of the DnD_Toolbox layout is used; a missing or non-GUIBase
            // result is logged and null is returned.
            IList<IGadget> gadgets = _package.WindowManager.CreateLayout("DnD_Toolbox");
            if (gadgets == null || !gadgets.Any())
            {
                Log.WriteLine(eLog.Default, "Missing layout DnD_Toolbox");
                return null;
            }
            GUIBase layout = gadgets[0] as GUIBase;
            if (layout == null)
            {
                Log.WriteLine(eLog.Default, "Missing layout DnD_Toolbox");
                return null;
            }
            AddChildGadget(layout);

            m_zoomSlider = layout.FindGadget<ThumbnailSlider>("slider_thumbs");
            return layout;
        }
        
        private void BuildSectionList()
        {
            // The default Enter target is the first action of the first section that has any,
            // since FirstOrDefault on an empty section leaves it null and the loop tries the next.
            m_firstSearchResult = null;
            m_allSections = new List<DnDCategoryRenderer>();
            AddPredefinedCategories();
            foreach (DnDSection section in DnDManager.GetLibraries(Mode).SelectMany(_lib => _lib.Sections))
            {
                if (m_firstSearchResult == null)
                {
                    m_firstSearchResult = section.Actions.FirstOrDefault();
                }
                // Each renderer gets its own copy of the section's action list and is titled with
                // the display name, while the map key below is the section Name.
                DnDCategoryRenderer newRenderer = new DnDCategoryRenderer(this, section.DisplayName, new List<DnDAction>(section.Actions), false);
                AllSectionsMap[section.Name] = newRenderer;
                m_allSections.Add(newRenderer);
            }
        }
        
        private void AddPredefinedCategories()
        {
            // These two renderers wrap the static collections directly, so later Add, Insert,
            // Remove or Clear on them shows up here without rebuilding.
            m_recentlyUsed = new DnDCategoryRenderer(this, "GMLVisualModule_Toolbox_Recent", RecentlyUsed[Mode], false);
            m_favorites = new DnDCategoryRenderer(this, "GMLVisualModule_Toolbox_Favorites", Favorites[Mode], true);
            AllSectionsMap[ "GMLVisualModule_Toolbox_Recent"] = m_recentlyUsed;
            AllSectionsMap["GMLVisualModule_Toolbox_Favorites"] = m_favorites;
            // Both are marked AllowEmpty, as they often hold no actions.
            m_recentlyUsed.AllowEmpty = true;
            m_favorites.AllowEmpty = true;
            m_allSections.Add(m_recentlyUsed);
            m_allSections.Add(m_favorites);
            RecentlyUsed[Mode].CollectionChanged += RecentCollectionChanged;
            Favorites[Mode].CollectionChanged += FavoritesCollectionChanged;
            // The collections are static, so without this unsubscribe they would keep calling the
            // handlers of a destroyed toolbox.
            OnDestroyed.DoEveryTime(_g =>
            {
                RecentlyUsed[Mode].CollectionChanged -= RecentCollectionChanged;
                Favorites[Mode].CollectionChanged -= FavoritesCollectionChanged;
            });
        }
        
        private void RecentCollectionChanged(object _sender, NotifyCollectionChangedEventArgs _e)
        {
            // With no query the full recent list is shown; during a search the visible recent list
            // is not re-filtered, only its height is rechecked.
            if (string.IsNullOrEmpty(m_searchQuery))
            {
                m_recentlyUsed.VisibleActions = m_recentlyUsed.AllActions;
            }
            m_recentlyUsed.UpdateHeight(true);
            CacheInvalid = true;
        }
        
        private void FavoritesCollectionChanged(object _sender, NotifyCollectionChangedEventArgs _e)
        {
            // With no query all favorites are shown; during a search the whole search is rerun
            // with the current query so the new favorite is filtered like everything else.
            if (string.IsNullOrEmpty(m_searchQuery))
            {
                m_favorites.VisibleActions = m_favorites.AllActions;
            }
            else
            {
                SearchBar_ValueChanged(m_searchQuery);
            }
            m_favorites.UpdateHeight(true);
            CacheInvalid = true;
        }

        public static void AddRecentlyUsed(eDnDMode _mode, string _action)
        {
            // looked at EnumerableExtensions.MoveTo, seems overly complicated for what should be a simple replace or reinsert
            ObservableCollection<DnDAction> recent = RecentlyUsed[_mode];
            DnDAction existing;
            // An action already in the list is moved to the front, so the count doesn't change and
            // no trim is needed.
            if ((existing = recent.FirstOrDefault(_a => _a.QualifiedName == _action)) != null)
            {
                int i = recent.IndexOf(existing);
                recent.RemoveAt(i);
                recent.Insert(0, existing);
                return;
            }
            // Names not found among this mode's actions are ignored.
            DnDAction newAction = AllActions[_mode].FirstOrDefault(_a => _a.QualifiedName == _action);
            if (newAction == null)
            {
                return;
            }
            recent.Insert(0, newAction);
            // Trims from the end, so the oldest entries go first: with a limit of 10 and 10
            // entries, inserting an eleventh removes the last one.
            while (recent.Count > DnDModule.Preferences.MaxRecentlyUsedItems)
            {
                recent.RemoveAt(recent.Count - 1);
            }
            CacheInvalid = true;
        }

        public bool ScrollUp(point _cursor)
        {
            if (m_actionsOuterPanel.VerticalScrollValue <= 0)
            {
                return false;
            }
            // The target moves up by how far the cursor is above the clip top, times the speed
            // modifier, clamped at 0; at scroll 100, 20 pixels above and modifier 0.5 it becomes
            // 90.
            float mod = Math.Max(0, m_actionsOuterPanel.VerticalScrollValue - (m_actionsOuterPanel.AbsoluteClipRect.top - _cursor.y) * ScrollSpeedModifier);
            // Returns true only when a scroll was applied, which needs the cursor above the panel
            // and the panel not already at the top.
            if (_cursor.y < m_actionsOuterPanel.AbsoluteClipRect.top)
            {
                m_actionsOuterPanel.Scroll(eGUIDirection.Vertical, mod);
                return true;
            }
            return false;
        }


        public bool ScrollDown(point _cursor)
        {
            // Top of the scroll plus the visible height; when this reaches the total scroll height
            // the list is already at its bottom.
            float val = m_actionsOuterPanel.VerticalScrollValue + m_actionsOuterPanel.AbsoluteContentRect.h;
            if (val >= m_actionsOuterPanel.TotalScrollAreaRect.h)
            {
                return false;
            }
            // Moves down by the cursor's distance below the clip bottom times the modifier, capped
            // at val: with scroll 100, height 300, 40 pixels below and modifier 0.5 the target is
            // min(400, 120) = 120.
            float mod = Math.Min(val, m_actionsOuterPanel.VerticalScrollValue + (_cursor.y - m_actionsOuterPanel.AbsoluteClipRect.bottom) * ScrollSpeedModifier);
            if (_cursor.y > m_actionsOuterPanel.AbsoluteClipRect.bottom)
            {
                m_actionsOuterPanel.Scroll(eGUIDirection.Vertical, mod);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Call when changing the size of actions or searching
        /// </summary>
        /// <param name="_force"> used to recheck for categories previously too small - should be false for most recursive calls except from the parent call </param>
        public void RefreshGui(bool _force)
        {
            bool needsDirty = false;
            foreach (DnDCategoryRenderer section in m_allSections)
            {
                // The non-short-circuit |= makes every section update its height even after one
                // has already reported a change, and the layout is dirtied once at the end.
                needsDirty |= section.UpdateHeight(_force);
            }
            if (needsDirty) { DirtyLayout(); }
        }

        private void SearchBar_ValueChanged(string _query)
        {
            // cancel any current searching task
            m_cancellationToken?.Cancel();
            m_cancellationToken = new CancellationTokenSource();

            // start loading in the background
            bool wasEmpty = false;
            // Order matters: the empty check reads the previous query before it is overwritten, so
            // "" to "var" takes the snapshot, "var" to "" restores it, and "var" to "va" does
            // neither.
            if (string.IsNullOrEmpty(m_searchQuery))
            {
                m_collapsedList = SaveCollapsedList();
                wasEmpty = true;
            }
            m_searchQuery = _query.ToLower().Trim();
            if (!wasEmpty && string.IsNullOrEmpty(m_searchQuery) && m_collapsedList != null)
            {
                SetCollapsedList(m_collapsedList);
            }
            m_firstSearchResult = null;
            // The token is passed to StartNew as well, so a search cancelled before it starts
            // never runs.
            Task.Factory.StartNew(() => SearchSections(m_searchQuery, m_cancellationToken.Token), m_cancellationToken.Token);
        }

        /// <summary>
        /// Safely searches on the attached sections without changing the GUI, then applies the changes on the next
        /// GUI layout update
        /// </summary>
        private void SearchSections(string _s, CancellationToken _token)
        {
            if (_token.IsCancellationRequested) { return; }
            IDictionary<DnDCategoryRenderer, IList<DnDAction>> data = new Dictionary<DnDCategoryRenderer, IList<DnDAction>>();
            IDictionary<DnDCategoryRenderer, bool> match = new Dictionary<DnDCategoryRenderer, bool>();
            DnDAction firstResult = null;
            bool stringEmpty = string.IsNullOrEmpty(_s);
            // Works only on local dictionaries so no GUI state changes on the worker thread.
            foreach (DnDCategoryRenderer c in m_allSections)
            {
                string displayName = Language.GetString(c.Name);
                // An empty query, or a localised category name starting with the query, shows the
                // whole category; otherwise its actions are filtered one by one.
                bool fullSectionMatch = stringEmpty ||  displayName.StartsWith(_s, StringComparison.OrdinalIgnoreCase);
                match.Add(c, fullSectionMatch);
                IList<DnDAction> foundActions = fullSectionMatch ? null : c.FindActions(_a => ActionSearchAlgorithm(_a, _s)).ToList();
                IList<DnDAction> searchActions = foundActions ?? c.AllActions;
                if (firstResult == null)
                {
                    // Recent and Favorites come first in m_allSections, so their first action wins
                    // the Enter target when they have a match.
                    firstResult = searchActions.FirstOrDefault();
                }
                data.Add(c, searchActions);
            }

            // prevent slide-in visual bugs when using the search
            if (_token.IsCancellationRequested) { return; }

            // Results are applied once, on the GUI side after the next layout pass; the token is
            // checked again there because a newer query may have arrived in the meantime.
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                if (_token.IsCancellationRequested) { return; }
                m_firstSearchResult = firstResult;
                foreach (KeyValuePair<DnDCategoryRenderer, IList<DnDAction>> kvp in data)
                {
                    kvp.Key.VisibleActions = match[kvp.Key] ? kvp.Key.AllActions : kvp.Value;
                    // A non-empty search expands collapsed categories that have matches; it never
                    // collapses anything, which is why the collapse snapshot is restored when the
                    // query is cleared.
                    if (kvp.Key.IsCollapsed && !stringEmpty)
                    {
                        if (kvp.Key.VisibleActions != null && kvp.Key.VisibleActions.Any())
                        {
                            kvp.Key.ToggleCollapseCategory(false);
                        }
                    }
                    kvp.Key.UpdateHeight(true);
                }
            });
        }

        /// <summary>
        /// Splits the name on spaces and commas and checks whether all the words in the search string start with any of
        /// those prefixes
        /// </summary>
        private static bool ActionSearchAlgorithm(DnDAction _action, string _query)
        {
            // The localised name and each comma-separated tag are separate candidates, so an
            // action matches if any one of them does.
            string[] names = (Language.GetString(_action.Name) + (!string.IsNullOrEmpty(_action.Tags) ? "," + _action.Tags : "")).ToLower().Split(',');
            string query = _query.ToLower();
            string[] split = query.Split(',', ' ');

            foreach (string name in names)
            {
                // first check if the string matches the full search term as a blob
                if (name.IndexOf(query) >= 0)
                {
                    return true;
                }
                // if that doesn't work, split the search word on any delimiters and check if the action contains all of those keywords in order
                // so 'inst var' would match 'Set Instance Variable' but not 'variable for instance'
                var splitName = name.Split(' ').ToList();
                bool wordSplitFound = true;
                foreach (string word in split)
                {
                    // Each query word must be a prefix of a different remaining word, because
                    // matched words are removed; "var var" fails on "set instance variable" as the
                    // second "var" finds nothing. FindIndex scans every remaining word, so word
                    // order isn't checked.
                    int indexOf = splitName.FindIndex(_nword => _nword.StartsWith(word));
                    if (indexOf < 0)
                    {
                        wordSplitFound = false;
                        break;
                    }
                    splitName.RemoveAt(indexOf);
                }
                if (wordSplitFound)
                {
                    return true;
                }
            }

            return false;
        }

        public void PopOut(float _relativeX, float _relativeY)
        {
            // The toolbox does nothing itself here; listeners decide what popping out means.
            if (OnPoppedOut.HasListeners)
            {
                OnPoppedOut.Throw(this, _relativeX, _relativeY);
            }
        }

        public void Search(string _searchQuery)
        {
            // Sets the search bar text and moves its cursor to the end; LoadLayout uses this to
            // restore a saved query.
            SearchBar.SearchQuery = _searchQuery;
            SearchBar.DocView.SetCursorToEnd();
        }

        #endregion

        #region Static caching functions

        /// <summary>
        /// Only Default-mode lists are written, as qualified names; nothing is written unless
        /// something changed since the last save or load.
        /// </summary>
        public static void SaveCache()
        {
            if (!CacheInvalid)
            {
                return;
            }
            var json = new ToolboxSaveData
            {
                RecentlyUsed = RecentlyUsed[eDnDMode.Default].Select(_a => _a.QualifiedName).ToList(),
                Favorites = Favorites[eDnDMode.Default].Select(_a => _a.QualifiedName).ToList(),
            };
            string s;
            // The serializer writes to memory, the stream is rewound and read back as text so it
            // can be formatted before being written with Create mode.
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ToolboxSaveData), new DataContractJsonSerializerSettings());
                ser.WriteObject(stream, json);
                using (StreamReader sr = new StreamReader(stream))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    s = sr.ReadToEnd();
                }
            }
            s = JsonHelper.FormatJson(s, true);
            FileSystem.WriteText(CacheFile, s, null, null, eFileMode.Create);
            CacheInvalid = false;
        }

        private static void LoadCache()
        {
            string path = MacroExpansion.Expand(CacheFile);
            // The check is asynchronous, so the lists are filled in the callback, possibly after
            // the toolbox is built; any result other than OK leaves them unchanged.
            FileSystem.FileExists(path, (_result, _data) =>
            {
                if ((FileError) _result != FileError.OK)
                {
                    return;
                }
                try
                {
                    ToolboxSaveData data;
                    using (StreamReader sr = new StreamReader(path))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ToolboxSaveData), new DataContractJsonSerializerSettings());
                        data = ser.ReadObject(sr.BaseStream) as ToolboxSaveData;
                    }

                    if (data == null) { return; }

                    // if you don't install the GM Library, this will mess up and break the visual editor... skip it for now
                    if (AllActions == null || !AllActions.Any())
                    {
                        Log.WriteLine(eLog.Critical, "No DnD libraries were loaded.");
                        YYDebug.BreakDebugger();
                        return;
                    }

                    // Clearing first makes the file's contents replace anything added before the
                    // callback ran.
                    RecentlyUsed[eDnDMode.Default].Clear();
                    Favorites[eDnDMode.Default].Clear();

                    RecentlyUsed[eDnDMode.Default].Clear();
                    Favorites[eDnDMode.Default].Clear();

                    if (data.RecentlyUsed != null && data.RecentlyUsed.Any())
                    {
                        // Restored order follows AllActions, not the saved order, and saved names
                        // no longer found among the actions are dropped.
                        RecentlyUsed[eDnDMode.Default].AddRange(AllActions[eDnDMode.Default].Where(_a => data.RecentlyUsed.Contains(_a.QualifiedName)));
                    }

                    if (data.Favorites != null && data.Favorites.Any())
                    {
                        Favorites[eDnDMode.Default].AddRange(AllActions[eDnDMode.Default].Where(_a => data.Favorites.Contains(_a.QualifiedName)));
                    }
                }
                catch (Exception e)
                {
                    // Read or parse failures are logged and leave the lists as they were before
                    // the failure.
                    Log.WriteLine(eLog.Default, "DnD Toolbox couldn't load cache: " + e);
                }
            }, null);
        }

        #endregion
        
        /// <summary>
        /// Same steps as the preferences handler in the constructor: re-read the slider range and
        /// force a height recheck.
        /// </summary>
        private void Module_OnPreferencesChanged(DnDModule.DnDPreferences _preferences)
        {
            UpdateSliderRange();
            RefreshGui(true);
        }
    }
}
