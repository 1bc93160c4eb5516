/*
 * Provides the IDE editor for game options. Initialise picks which options to show from the module
 * parameters or from a bookmark, and OpenWindow builds a GameOptionsTree window whose preference
 * list merges registered preferences with the settings reported by the options adapter. Open
 * windows are kept in the static ms_openOptions map, keyed by options object, so a second request
 * for the same options focuses the existing window and deactivates the new module instance. Edits
 * in the tree flow through SaveSetting into reflected setters. Changes to the options object or to
 * the active config flow back through RefreshSettingsTree, which re-reads values and redraws
 * gadgets. Destroying a window removes its handlers, saves the project if a setting changed, and
 * frees its map entry.
 */
using System;
using global::CorePlugins.Attributes;
using SolbeTec.Resources;
using System.Collections.Generic;
using CorePlugins;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SolbeTec.Utils;
using Platform = Core.CoreOS.System.Platform;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// Each instance edits one options object through Options and m_gameOptions, while the map of
    /// open windows is shared by all instances.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Game Options", "Allows editing of the Game Options")]
    class GameOptionsDialog : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext, IResourceEditor
    {
        /// <summary>
        /// Package given to Initialise; its Params and WindowManager decide which options open and
        /// where the window is attached.
        /// </summary>
        private ModulePackage m_ide = null;
        
        /// <summary>
        /// Default order of recompute platforms options.
        /// </summary>
        public static readonly string[] PlatformOptionsOrder = { "GMMainOptions", "GMWindowsOptions", "GMMacOptions", "GMLinuxOptions", "GMWindowsUAPOptions", "GMHtml5Options", "GMAndroidOptions", "GMAmazonFireOptions", "GMiOSOptions", "GMtvOSOptions", "GMPS4Options", "GMPS5Options", "GMXboxSeriesXSOptions", "GMSwitchOptions", "GMWasmOptions" };

        /// <summary>
        /// The null-conditional call in UpdateBookmark skips bookmark application when this is
        /// null.
        /// </summary>
        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        /// <summary>
        /// Gets the IDE module package.
        /// </summary>
        public ModulePackage Package => m_ide;
        
        /// <summary>
        /// Per-window state: the tree gadget, plus a lookup from preference name to the object its
        /// getter and setter run on and to the preference itself.
        /// </summary>
        private class GameOptions
        {
            public SettingsTree settings_tree;
            /// <summary>
            /// The pair's Key is the settings group key from the adapter, and it is the reflection
            /// target in SaveSetting and RefreshSettingsTree; a duplicate preference name makes
            /// Dictionary.Add throw in OpenWindow.
            /// </summary>
            public Dictionary<string, KeyValuePair<object, Core.Utils.Preferences.Preference>> settings_lookup;
        };

        /// <summary>
        /// Each action here is invoked once when the window is destroyed.
        /// </summary>
        private List<System.Action> m_unsubscribeExtensionOnChange = new List<System.Action>();
        /// <summary>
        /// Static, so there is one window per options object across all dialog instances; entries
        /// are added when a window opens and removed in its OnDestroyed handler.
        /// </summary>
        private static Dictionary<GMOptionsBase, GameOptions> ms_openOptions = new Dictionary<GMOptionsBase, GameOptions>();
        /// <summary>
        /// When true, option change notifications still refresh stored values but skip redrawing
        /// gadgets.
        /// </summary>
        public static bool PauseRefreshing = false;
        public GMOptionsBase Options = null;
        /// <summary>
        /// Set only when SaveSetting actually changes a value; checked on window destroy to decide
        /// whether to save the project, and cleared after ApplyOptionSetting saves.
        /// </summary>
        private bool m_bSettingUpdated;
        private GameOptions m_gameOptions;
        /// <summary>
        /// True only while SaveSetting runs, so change notifications raised by its own setter call
        /// update stored values without redrawing the tree mid-edit.
        /// </summary>
        private bool m_bIgnoreOptionChange = false;

        /// <summary>
        /// Returns the single options object this instance edits, which is still null before a
        /// window has been opened.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new GMOptionsBase[] { Options };
        }

        public string OpenCommand => "open_options_editor";

        /// <summary>
        /// Params are read by position: index 0 is a bookmark or a list of options, index 2 an
        /// optional TabItem to attach the window to, and index 3 an optional preference path to
        /// reveal. A bookmark is handled entirely by GetBookmark.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            if (m_ide.Params != null && m_ide.Params.Length > 0 && m_ide.Params[0] is GameOptionsBookmark)
            {
                var bookmark = (GameOptionsBookmark)m_ide.Params[0];
                GetBookmark(bookmark);
                return;
            }

            var selectedOptions = new List<GMOptionsBase>();
            var allOptions = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();

            // With no parameters only the main options are selected; otherwise the list in index 0
            // is taken as given.
            if (m_ide.Params.Length == 0)
            {
                foreach (var _option in allOptions)
                {
                    if (_option.GetType() == typeof(GMMainOptions))
                        selectedOptions.Add(_option);
                }
            }
            else
            {
                if (m_ide.Params[0] is IReadOnlyList<ResourceBase> definedParams)
                {
                    foreach (var id in definedParams)
                    {
                        selectedOptions.Add((GMOptionsBase)id);
                    }
                }
            }
            // Null when there are fewer than four params and empty when index 3 is not a string;
            // both cases skip ShowSetting below.
            var prefNamespace = (m_ide.Params != null && m_ide.Params.Length > 3) ? (m_ide.Params[3] is String ? m_ide.Params[3].ToString() : string.Empty ) : null;
            // Falls back to the first licensed options when nothing was selected; if nothing is
            // licensed either, the module deactivates itself.
            GMOptionsBase optionToshow = selectedOptions.Count > 0 ? selectedOptions[0] : allOptions.Count > 0 ? allOptions[0] : null;
            if (optionToshow == null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            bool exitingwindow = false;
            GameOptions gameOptions;
            // A fresh window reveals the requested setting only after the next layout pass, while
            // an already open window can reveal it at once.
            if (!ms_openOptions.TryGetValue(optionToshow, out gameOptions))
            {
                gameOptions = OpenWindow(optionToshow);
                ms_openOptions.Add(optionToshow, gameOptions);
                if (!string.IsNullOrEmpty(prefNamespace))
                {
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        gameOptions.settings_tree.ShowSetting(prefNamespace);
                    });
                }
                exitingwindow = true;
            }
            if (!exitingwindow)
            {
                if (gameOptions.settings_tree != null)
                {
                    if (!string.IsNullOrEmpty(prefNamespace))
                    {
                        gameOptions.settings_tree.ShowSetting(prefNamespace);
                    }
                    _ide.WindowManager.SetFocus(gameOptions.settings_tree.m_window);
                    _ide.WindowManager.PanToGadget(gameOptions.settings_tree.m_window);
                    // The existing window belongs to another instance, so this one gives up its
                    // module slot after focusing it.
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    exitingwindow = true;
                }
            }
            // This instance handles only the first selected options and passes the rest back to
            // open_options_editor. For A, B, C it opens A, the next call opens B with C remaining,
            // and the last opens C.
            if (exitingwindow)
            {
                if (selectedOptions.Count > 1)
                {
                    var sistertypes = new List<ResourceBase>((IReadOnlyList<ResourceBase>)m_ide.Params[0]);
                    sistertypes.RemoveAt(0);
                    var relatedWindow = (m_ide.Params.Length > 2 && m_ide.Params[2] is TabItem targetPage) ? targetPage : m_ide.WindowManager.CurrentWorkspace;
                    Command.execute("open_options_editor", sistertypes, null, relatedWindow);
                }
                return;
            }
        }

        /// <summary>
        /// Binds this instance to the options and registers it as the bookmark handler for
        /// open_options_editor. It then builds the tree, gathers preferences, wires the save,
        /// refresh and cleanup handlers, and focuses the window.
        /// </summary>
        private GameOptions OpenWindow(GMOptionsBase _option)
        {
            Options = _option;
            Command.execute("register_bookmark_type", this, "open_options_editor");

            GameOptions options = new GameOptions();
            m_gameOptions = options;

            var settings = _option.adapter<GMOptionsAdapter>().GetGameOptions();
            var relatedWindow = (m_ide.Params.Length > 2 && m_ide.Params[2] is TabItem targetPage) ? targetPage  :m_ide.WindowManager.CurrentWorkspace;
            // Construct base for settings
            options.settings_tree = new GameOptionsTree(m_ide, _option, "gameoptions_tree_layout", "Game_Options", new string[] { _option.name });
            
            // Mediators are assigned before the nav tree is populated and before any content is
            // selected.
            SetLayoutStorage(_option, options.settings_tree);
            
            // remove default padding between cells in settings pages
            StyleManager.Set(options.settings_tree, "options_helptags");
            
            // Attaches the window to the TabItem from params index 2, or to the current workspace.
            m_ide.WindowManager.AddChainRoot(options.settings_tree.m_window, relatedWindow);

            options.settings_lookup = new Dictionary<string, KeyValuePair<object, Core.Utils.Preferences.Preference>>();

            List<KeyValuePair<string, Core.Utils.Preferences.Preference>> prefList = null;

            // Main options take registered preferences matching game.Main Options.*; any other
            // options use game.<name>.*, so options named X give game.X.*.
            if (_option.GetType() == typeof(GMMainOptions))
            {
                prefList = PreferencesManager.Find("game." + "Addons" + ".*");
                prefList = PreferencesManager.Find("game.Main Options.*");
            }
            else
            {
                string name = "game." + _option.name + ".*";
                prefList = PreferencesManager.Find(name);
            }

            // Adapter settings are appended to the registry list and indexed by name so that saves
            // and refreshes can find the group object they belong to.
            foreach (var kvp in settings)
            {
                foreach (var pref in kvp.Value)
                {
                    prefList.Add(new KeyValuePair<string, Core.Utils.Preferences.Preference>(pref.name, pref));
                    options.settings_lookup.Add(pref.name, new KeyValuePair<object, Core.Utils.Preferences.Preference>(kvp.Key, pref));
                }
            }
            
            GMProject project = _option.project;
            // Each open window subscribes its own handler, which the OnDestroyed cleanup removes
            // again.
            project.OnActiveConfigChanged += ConfigChanged;

            options.settings_tree.PopulateNavTree(prefList);
            foreach (var node in options.settings_tree.m_tree.RootNode.Nodes)
            {
                node.Expand();
            }

            // The requested path is used as a regular expression over full preference keys. If one
            // key equals game.<path> exactly, only that preference is returned; otherwise every
            // match is. For Windows.Icon, the key game.Windows.Icon wins over
            // game.Windows.IconSize, which also matches.
            options.settings_tree.OnGetSettings.DoEveryTime((_path) => 
            {
                var allprefs = prefList.Select(kvp => kvp).Where(kvp => Regex.Match(kvp.Key, _path).Length != 0).ToList();
                var fullnamepath = "game." + _path;
                foreach (var pref in allprefs)
                {
                    if (pref.Key == fullnamepath)
                        return new List<KeyValuePair<string, Core.Utils.Preferences.Preference>> { pref };
                }
                return allprefs;
            });

            // Reset before tree saves can start setting it for this window.
            m_bSettingUpdated = false;
            options.settings_tree.OnSaveSetting.DoEveryTime(SaveSetting);

            // Changes to the options object call OnOptionsChanged until the window is destroyed.
            _option.StartWatchingForChange(OnOptionsChanged);
            
            // Cleanup after we close
            options.settings_tree.m_window.OnDestroyed.DoOnce((_g) =>
            {
                // Undoes the subscriptions made above, saves the project once if any setting
                // changed, and frees the map slot so that a later open builds a new window.
                project.OnActiveConfigChanged -= ConfigChanged;
                _option.StopWatchingForChange(OnOptionsChanged);
                foreach(var unsubscribeExtensionOnChange in m_unsubscribeExtensionOnChange)
                    unsubscribeExtensionOnChange.Invoke();
                if (m_bSettingUpdated)
                    IDE.SaveProjectIncremental();
                ms_openOptions.Remove(_option);
            });
            // Selects the first child of the first root node when there is one, so content is
            // shown on open.
            if (options.settings_tree.m_tree.Nodes.Count > 0 && options.settings_tree.m_tree.Nodes[0].Nodes.Count>0 )
            {
                options.settings_tree.m_tree.SelectNode(options.settings_tree.m_tree.Nodes[0].Nodes[0]);
            }

            // Pop it to the front, only works the first time it's opened
            m_ide.WindowManager.SetFocus(options.settings_tree.m_window);
            m_ide.WindowManager.PanToGadget(options.settings_tree.m_window);

            // Only the main options window gets the Platform Settings branch that links to the
            // other options.
            if (_option.GetType() == typeof(GMMainOptions))
            {
                AddPlatformShortcuts(options, m_ide);
            }

            return options;
        }

        /// <summary>
        /// Only GMTormeViaOptions get layout mediators. The shared game and mod mediators are
        /// re-wired to this tree each time one opens; every other tree gets none.
        /// </summary>
        static void SetLayoutStorage(GMOptionsBase _option, SettingsTree settings_tree)
        {
            // The check is an exact type match, so subclasses of GMTormeViaOptions get no
            // mediators.
            if (_option.GetType() == typeof(GMTormeViaOptions))
            {
                // Each mediator receives the matching game or mod options object from the adapter,
                // together with this tree.
                TormeViaSettingsMediator.Game.InitializeDependencies(
                    _option.adapter<GMTormeViaOptionsAdapter>().GameOptions,
                    settings_tree);

                TormeViaSettingsMediator.Mod.InitializeDependencies(
                    _option.adapter<GMTormeViaOptionsAdapter>().ModOptions,
                    settings_tree);
                
                settings_tree.LayoutMediators = new SolbeTec.GUI.ILayoutMediator[]
                {
                    TormeViaSettingsMediator.Game,
                    TormeViaSettingsMediator.Mod,
                };
            }
            else
            {
                settings_tree.LayoutMediators = null;
            }
        }

        /// <summary>
        /// Called by the tree for each saved setting and by ApplyOptionSetting. Unknown names,
        /// preferences missing a getter or setter, and preferences whose exclusion feature the user
        /// lacks are ignored without error.
        /// </summary>
        private void SaveSetting(string _name, object _value)
        {
            if (m_gameOptions == null)
                return;

            // Ignore the following option update because we want to restore the previous value on cancel
            // and due to the fact that we don't yet have the cancel checked in this plugin yet
            m_bIgnoreOptionChange = true;

            var setting = m_gameOptions.settings_lookup.TryGetValue(_name, out var kvp);
            if (setting)
            {
                var pref = kvp.Value;
                
                var getter = pref.Attributes.GetMethod;
                var setter = pref.Attributes.SetMethod;
                if (getter != null && setter != null)
                {
                    var pref_exclusion = pref.Attributes.Exclusion;
                    if ((pref_exclusion == null) ||
                        (IDE.CurrentUser.IsFeatureAllowed(pref_exclusion.Feature, pref_exclusion.Platform)))
                    {
                        // The getter and setter run against the group object stored with the
                        // preference, not against the options object.
                        var currentValue = getter.Invoke(kvp.Key, new object[0]);

                        // Changes preference only if its value is different (or if the current value is not found)
                        if (currentValue == null || !currentValue.Equals(_value))
                        {
                            // Equal values skip the setter, so saving true over true leaves
                            // m_bSettingUpdated false and triggers no save on close.
                            setter.Invoke(kvp.Key, new[] { _value });
                            m_bSettingUpdated = true;
                        }

                    }
                }
            }
            // Cleared so that later outside changes redraw gadgets again.
            m_bIgnoreOptionChange = false;
        }
        
        /// <summary>
        /// Adds a Platform Settings root listing each licensed options object except the main
        /// options; clicking a node opens that options' own editor in the current workspace.
        /// </summary>
        private void AddPlatformShortcuts(GameOptions _options, ModulePackage _ide)
        {
            Label platformsLabel = new Label();
            platformsLabel.LocalisationCaption = "Platform Settings";
            TreeViewNode platformsNode = _options.settings_tree.m_tree.AddNode(platformsLabel);
            
            var platforms = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
            // Sorts by the position of the runtime type name in PlatformOptionsOrder:
            // GMWindowsOptions (1) comes before GMHtml5Options (5) because 1 - 5 is negative. A
            // type missing from the list gets -1 and sorts ahead of every listed one.
            platforms.Sort((_a, _b) =>
            {
                var aType = _a.GetType().Name;
                var bType = _b.GetType().Name;
                var aIndex = Array.IndexOf(PlatformOptionsOrder, aType);
                var bIndex = Array.IndexOf(PlatformOptionsOrder, bType);
                return (aIndex - bIndex);
            });
            
            foreach (var options in platforms)
            {
                if (options.GetType() == typeof(GMMainOptions))
                    continue;


                Label label = new Label();
                label.LocalisationCaption = options.name;
                TreeViewNode node = _options.settings_tree.m_tree.AddNode(label, platformsNode);
                node.StyleName = "settings_tree_node";
                // The click handler captures the options object directly; Tag keeps it on the node
                // as well.
                node.Tag = options;
                node.OnMouseUp.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    List<ResourceBase> targetoptions = new List<ResourceBase>();
                    targetoptions.Add(options);
                    Command.execute("open_options_editor", targetoptions, null, _ide.WindowManager.CurrentWorkspace);
                });
            }
            platformsNode.Expand();
        }

        /// <summary>
        /// Stored values of the matching open window are always re-read. Gadgets are redrawn only
        /// when the property is not isSerialising, SaveSetting is not running, refreshing is not
        /// paused and the options are not mid SettingOption.
        /// </summary>
        private void OnOptionsChanged(object _sender, string _property)
        {
            var opt = _sender as GMOptionsBase;
            bool updateGadgets = (
                    // Ignore option updates due to serialising
                    (_property != "isSerialising")
                    && !m_bIgnoreOptionChange
                    && !PauseRefreshing
                    && !opt.SettingOption);
            if (ms_openOptions.TryGetValue(opt, out GameOptions value))
            {
                RefreshSettingsTree(value, updateGadgets);
            }
        }

        /// <summary>
        /// Called when the active config changes
        /// </summary>
        /// <param name="_newconfig">The newly selected config</param>
        public void ConfigChanged(string _newconfig)
        {
            // Update all the game option pane configs
            foreach (GameOptions options in ms_openOptions.Values)
            {
                // Here gadgets are always redrawn, whatever PauseRefreshing is.
                RefreshSettingsTree(options, true);
            }
        }
        
        /// <summary>
        /// Refresh the settings data and optionally any gadgets
        /// </summary>
        /// <param name="_bUpdateGadgets">Whether or not to refresh the gadgets</param>
        private void RefreshSettingsTree(GameOptions _options, bool _bUpdateGadgets = true)
        {
            // Update copies of data in settings_lookup
            try
            {
                // Re-reads each preference through its getter and pushes the value into the
                // preference only when it differs, with null and non-null counted as different.
                foreach (KeyValuePair<string, KeyValuePair<object, Core.Utils.Preferences.Preference>> kvp in _options.settings_lookup)
                {
                    Core.Utils.Preferences.Preference pref = kvp.Value.Value;

                    object newValue = pref.Attributes.GetMethod.Invoke(kvp.Value.Key, new object[0]);

                    if (((newValue == null) && (pref.value != null))
                        || ((newValue != null) && !newValue.Equals(pref.value)))
                    {
                        pref.update(newValue);
                    }
                }
            }
            catch (Exception e)
            {
                // A failing getter ends the loop and is written to the console; the gadget refresh
                // below still runs.
                System.Console.WriteLine(e.ToString());
            }

            if (_bUpdateGadgets)
            {
                _options.settings_tree.RefreshContent();
            }
        }

        /// <summary>
        /// Closes every open options window across all instances, then deactivates this module.
        /// </summary>
        [PluginFunction("close_game_options", "close_project_layout", "Close game options", "function")]
        public void close_game_options()
        {
            foreach (GameOptions game_options in ms_openOptions.Values)
            {
                if (game_options.settings_tree != null)
                {
                    game_options.settings_tree.Close();
                }
            }
            PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
        }

        /// <summary>
        /// Returns the first non-empty help tag among open windows in map enumeration order, or
        /// null if none has one.
        /// </summary>
        [PluginFunction("get_options_helptag", "get_help_tag", "get selected options help tag", "function")]
        public string GetOptionsHelpTag()
        {
            foreach (GameOptions game_options in ms_openOptions.Values)
            {
                if (game_options.settings_tree != null)
                {
                    var tag = game_options.settings_tree.GetHelpTag();
                    if (!string.IsNullOrEmpty(tag))
                    {
                        return tag;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The options must already be open; the dictionary indexer throws KeyNotFoundException
        /// otherwise.
        /// </summary>
        [PluginFunction("options_refresh", "refresh_options", "Refresh given options", "function")]
        public void RefreshSettings(GMOptionsBase _options)
        {
            GameOptions gameOptions = ms_openOptions[_options];
            RefreshGivenOptions(gameOptions);
        }

        [PluginFunction("all_options_refresh", "refresh_all_options", "Refresh all options", "function")]
        public void RefreshAllSettings()
        {
            foreach(var gameOptions in ms_openOptions)
                RefreshGivenOptions(gameOptions.Value);
        }

        /// <summary>
        /// Keeps the current selection across the refresh. With nothing selected it falls back to
        /// the first child of the first root, which needs such a node to exist, or First throws.
        /// </summary>
        private void RefreshGivenOptions(GameOptions gameOptions)
        {
            TreeViewNode selectedNode = gameOptions.settings_tree.m_tree.SelectedNode;
            RefreshSettingsTree(gameOptions);
            if (selectedNode == null)
            {
                selectedNode = gameOptions.settings_tree.m_tree.Nodes.First().Nodes.First();
            }
            gameOptions.settings_tree.m_tree.SelectNode(selectedNode, true, true);
        }

        /// <summary>
        /// Unlike tree edits, which wait for the window to close, this saves the project
        /// immediately and clears the pending flag.
        /// </summary>
        [PluginFunction("apply_option_setting", "save_option_setting", "Apply option setting", "function")]
        public void ApplyOptionSetting(string _namespace, object _value)
        {

            SaveSetting(_namespace, _value);

            IDE.SaveProjectIncremental();
            m_bSettingUpdated = false;

        }
        /// <summary>
        /// Records which options object was open and which content tree entry was shown; equality
        /// compares only the options object.
        /// </summary>
        public class GameOptionsBookmark : Bookmark, IEquatable<GameOptionsBookmark>
        {
            private GMOptionsBase m_optionsId;
            public string _highlightedOption = string.Empty;

            /// <summary>
            /// Values pass through the base Preprocess and are kept only if the result is a
            /// GMOptionsBase; otherwise null is stored.
            /// </summary>
            public GMOptionsBase _optionsId { get => m_optionsId; set => m_optionsId = Preprocess(value) as GMOptionsBase; }


            public override bool Equals(object obj)
            {
                GameOptionsBookmark rhs = obj as GameOptionsBookmark;
                if (rhs == null)
                {

                    return false;
                }
                return Equals(rhs);
            }

            public override int GetHashCode()
            {
                return (_optionsId.GetHashCode() ^ _highlightedOption.GetHashCode()).GetHashCode();
            }

            public bool Equals(GameOptionsBookmark _rhs)
            {
                if (_rhs == null)
                {
                    return false;
                }
                else if (ReferenceEquals(this, _rhs))
                {
                    return true;
                }
                else if (_optionsId == _rhs._optionsId)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Captures the active gadget or window, this instance as owner, the edited options, and
        /// the current content tree's tag as the option to highlight.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public GameOptionsBookmark SetBookmark()
        {
            GameOptionsBookmark bookmark = new GameOptionsBookmark();

            bookmark._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            // IMPORTANT! Bookmarks do not take ownership of objects stored in their data;
            // keeping the bookmark alive does not keep the window alive
            bookmark._owner = this;
            bookmark._optionsId = Options;

            // The highlight is recorded only when these options have an open window with a content
            // tree.
            if (ms_openOptions.TryGetValue(Options, out GameOptions focusWindow)
                && focusWindow.settings_tree.m_contentTree != null)
            {
                bookmark._highlightedOption = (string)focusWindow.settings_tree.m_contentTree.Tag;
            }

            return bookmark;
        }

        /// <summary>
        /// With Options unset, this reuses or opens the bookmarked window, shows the highlighted
        /// setting, sets Options and calls itself once more; that second call only issues
        /// update_bookmark. A bookmark without options deactivates the module.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            GameOptionsBookmark bookmark = _bookmark as GameOptionsBookmark;
            if (bookmark == null)
                return;

            var optiontoshow = bookmark._optionsId;
            GameOptions gameOptions;
            if (Options == null)
            {

                if (ms_openOptions.TryGetValue(optiontoshow, out gameOptions))
                {
                    m_ide.WindowManager.SetFocus(gameOptions.settings_tree.m_window);
                    m_ide.WindowManager.PanToGadget(gameOptions.settings_tree.m_window);
                    if (string.Empty != bookmark._highlightedOption)
                    {
                        gameOptions.settings_tree.ShowSetting(bookmark._highlightedOption);
                    }
                    PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                    Options = optiontoshow;
                    // For a reused window this instance is deactivated before the retry, yet it
                    // still issues update_bookmark.
                    GetBookmark(_bookmark); // Try again
                }
                else
                {
                    TabItem workspace = m_ide.WindowManager.CurrentWorkspace;
                    if (optiontoshow != null)
                    {

                        gameOptions = OpenWindow(optiontoshow);
                        // OpenWindow does not add to ms_openOptions, so the new window is
                        // registered here.
                        ms_openOptions.Add(optiontoshow, gameOptions);
                        Options = optiontoshow;

                        bookmark._owner = this;
                        if (string.Empty != bookmark._highlightedOption)
                        {
                            gameOptions.settings_tree.ShowSetting(bookmark._highlightedOption);

                        }
                        GetBookmark(_bookmark);
                    }
                    else
                    {
                        PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                    }
                }
            }
            else
            {
                Command.execute("update_bookmark", bookmark);
            }
        }

        /// <summary>
        /// A bookmark whose options match this instance's Options focuses and pans to the window
        /// and reports true; any other bookmark reports false.
        /// </summary>
        internal void UpdateBookmark(Window _window)
        {
            BookmarkManager?.ApplyActiveBookmarks<GameOptionsBookmark>(
                _window,
                (bm) => {
                    var optionsBookmark = bm as GameOptionsBookmark;
                    if (Options == optionsBookmark._optionsId)
                    {
                        m_ide.WindowManager.SetFocus(_window);
                        m_ide.WindowManager.PanToGadget(_window);
                        return true;
                    }
                    return false;
                });
        }


        //Implement IDisposable.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the disposed flag; repeated calls return early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        bool disposed = false;
        // Use C# destructor syntax for finalization code.
        ~GameOptionsDialog()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }

    }

    /// <summary>
    /// Class just exists to detect when changes should be flagged.
    /// </summary>
    class GameOptionsTree : SettingsTree
    {
        /// <summary>
        /// Keeps the options object so that saves and gadget setup can consult it.
        /// </summary>
        public GameOptionsTree(ModulePackage _ide, GMOptionsBase _optionsId, string _layout, string _localiseTitle = null, string[] _localiseArgs = null, bool _argsNeedLocalisation = true) : base(_ide, _layout, _localiseTitle, _localiseArgs, _argsNeedLocalisation)
        {
            OptionsId = _optionsId;
        }

        /// <summary>
        /// The watcher ignores this resource while preferences are written and the window closes,
        /// then resumes watching it.
        /// </summary>
        protected override void SaveSettings(bool _bCloseWindow)
        {
            // Ignore project file watcher changes due to the win8 options generating splash screens and assets
            // If we get these false changed events, the win8 options are wiped out
            ProjectInfo.Current?.Watcher?.IgnoreResource(OptionsId);
            SetPreferences();
            if (_bCloseWindow)
                m_window.Close(eWindowCloseReason.Confirm);
            ProjectInfo.Current?.Watcher?.UnignoreResource(OptionsId);
        }

        /// <summary>
        /// Deprecated options stay visible, but every value gadget and content node is deactivated.
        /// </summary>
        protected override void PostProcessGadgets()
        {
            if (OptionsId.IsDeprecated())
            {
                DeactivateAllGadgets();
            }
        }

        /// <summary>
        /// Base rules run first. Extra rules apply only to full names starting with
        /// game.TormeVia.Mod., so on Windows with only gx_mod_gamestrip enabled such a preference
        /// stays enabled, while on any other OS it is disabled.
        /// </summary>
        protected override bool PrefFeatureIsDisabled(Core.Utils.Preferences.Preference pref)
        {
            if (base.PrefFeatureIsDisabled(pref))
            {
                return true;
            }

         // Only preferences under "game.TormeVia.Mod." get the extra checks; all others fall
         // through to enabled.
         if (pref.Attributes.full_name.StartsWith("game.TormeVia.Mod."))
         {
             // Disable "TormeVia.Mod" when not running on Windows
             if (global::Core.CoreOS.System.Platform.OSType != eOSType.Windows)
             {
                 return true;
             }

             // Disable "TormeVia" if 'gx_mod_wallpaper' and 'gx_mod_gamestrip' are disabled
             if (!IDE.IsFeatureEnabled("gx_mod_wallpaper")
                 && !IDE.IsFeatureEnabled("gx_mod_gamestrip"))
             {
                 return true;
             }
         }


         return false;
        }
        
        /// <summary>
        /// Deactivate all value gadgets and content tree nodes
        /// </summary>
        private void DeactivateAllGadgets()
{

            foreach (var entry in m_valueGadgets)
            {
                entry.ValueGadget.Deactivated = true;
            }
            // Value gadgets are deactivated even when there is no content tree.
            if(m_contentTree is null) return;
            foreach (var node in m_contentTree.Nodes)
            {
                node.Deactivated = true;
            }

        }

    }
}
