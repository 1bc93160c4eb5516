/*
 * Opens or refocuses a settings-tree window for one project options set, and keeps one window per
 * set in a static map that every instance shares. Initialise picks the set from its parameters: a
 * bookmark, a list of resources, or by default the main options. It then either reuses the open
 * window or builds one through OpenWindow, and forwards any further selected sets to new
 * "open_options_editor" commands. OpenWindow collects the preferences and hooks the tree's save
 * callback, change watching and config changes into this class. The window's destroy handler
 * undoes those hooks, saves if anything was edited, and drops the map entry. Edits go out through
 * reflected setter methods, and refreshes read values back through the getters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("Game Options", "Allows editing of the Game Options")]
    class GameOptionsDialog : SolbeTec.Plugins.IModule, IDisposable, IResourceEditor
    {
        /// <summary>
        /// Shared by all dialog instances. A second open of the same options set finds its entry
        /// here and refocuses that window instead of building another. The window's destroy handler
        /// removes the entry.
        /// </summary>
        private static Dictionary<GMOptionsBase, GameOptions> ms_openOptions = new Dictionary<GMOptionsBase, GameOptions>();
        /// <summary>
        /// While true, OnOptionsChanged still copies values into the preferences but does not
        /// redraw the tree's gadgets.
        /// </summary>
        public static bool PauseRefreshing = false;

        public class GameOptionsBookmark : Bookmark, IEquatable<GameOptionsBookmark>
        {
            private GMOptionsBase m_optionsId;
            public GMOptionsBase _optionsId
            {
                get { return m_optionsId; }
                // The value passes through Preprocess and is cast with as, so anything that is not
                // a GMOptionsBase is stored as null.
                set { m_optionsId = Preprocess(value) as GMOptionsBase; }
            }
             
            public override bool Equals(object obj)
            {
                GameOptionsBookmark bookmark = obj as GameOptionsBookmark;
                if (bookmark == null)
                    return false;
                return Equals(bookmark);
            }

            public override int GetHashCode()
            {
                int hash = _optionsId.GetHashCode()
                         ^ _highlightedOption.GetHashCode();
                return hash.GetHashCode();
            }

            /// <summary>
            /// Two bookmarks are equal when they reference the same options set; _highlightedOption
            /// is not compared.
            /// </summary>
            public bool Equals(GameOptionsBookmark _rhs)
            {
                if (_rhs == null)
                    return false;
                if (this == _rhs)
                    return true;
                if (_optionsId != _rhs._optionsId)
                    return false;
                return true;
            }

            /// <summary>
            /// Tag of the content tree when the bookmark was taken; if it is empty, restoring does
            /// not scroll to any setting.
            /// </summary>
            public string _highlightedOption = string.Empty;
        }

        private ModulePackage m_ide;
        public GMOptionsBase Options = null;
        /// <summary>
        /// The window's destroy handler invokes each action in this list.
        /// </summary>
        IList<Action> m_unsubscribeExtensionOnChange = new List<Action>();
        /// <summary>
        /// Set by SaveSetting only when a value actually changes. If it is still true when the
        /// window is destroyed, the project is saved incrementally.
        /// </summary>
        private bool m_bSettingUpdated = false;
        /// <summary>
        /// Window data built most recently by OpenWindow on this instance; SaveSetting resolves
        /// names only against this one.
        /// </summary>
        private GameOptions m_gameOptions = null;

        /// <summary>
        /// Per-window state: the tree gadget, plus a map from preference name to the object that
        /// owns the property and its Preference, so the reflected getter and setter run on the
        /// right object.
        /// </summary>
        class GameOptions
        {
            public SettingsTree settings_tree;
            public Dictionary<string, KeyValuePair<object, Preference>> settings_lookup;
        }

        private Utils.IBookmarkManager BookmarkManager
        {
            get { return IDE.BookmarkManager; }
        }

        public ModulePackage Package
        {
            get { return m_ide; }
        }

        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new GMOptionsBase[] { Options };
        }

        public string OpenCommand { get { return "open_options_editor"; } }

        /// <summary>
        /// Params layout: [0] is a bookmark or a list of options sets, [2] is an optional parent
        /// tab, [3] is an optional preference namespace to scroll to.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            this.m_ide = _ide;

            if (m_ide.Params != null && m_ide.Params.Length > 0)
            {
                GameOptionsBookmark bookmark = m_ide.Params[0] as GameOptionsBookmark;
                if (bookmark != null)
                {
                    // A bookmark parameter takes the bookmark path and skips the normal selection
                    // below.
                    GetBookmark(bookmark);
                    return;
                }
            }

            // First, get a list of available options sets
            List<GMOptionsBase> oSelectedOptions = new List<GMOptionsBase>();
            IList<GMOptionsBase> oOptionSetCandidates = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();

            // With no parameters, only candidates whose exact type is GMMainOptions are selected.
            if (m_ide.Params.Length == 0)
            {
                // no choice : open generic options
                foreach (var candidate in oOptionSetCandidates)
                {
                    if (candidate.GetType() == typeof(GMMainOptions))
                    {
                        oSelectedOptions.Add(candidate);
                    }
                }
            }
            else
            {
                // there's a selection
                IReadOnlyList<ResourceBase> resourceIds = m_ide.Params[0] as IReadOnlyList<ResourceBase>;

                if (resourceIds != null) 
                {
                    // Each resource is cast to GMOptionsBase, so a resource of any other type
                    // throws InvalidCastException.
                    foreach (GMOptionsBase rid in resourceIds) 
                    {
                        oSelectedOptions.Add(rid);
                    }
                }
            }


			string prefNamespace = null;
			if (m_ide.Params != null && m_ide.Params.Length > 3)
			{
				// A non-string fourth parameter becomes an empty string, which means no scrolling.
				prefNamespace = m_ide.Params[3] is string ? m_ide.Params[3].ToString() : string.Empty;
			}

			// Now find their editor (if any)
			GMOptionsBase oSelectedOptionSet = oSelectedOptions.Count > 0 ? oSelectedOptions[0] : oOptionSetCandidates.Count > 0 ? oOptionSetCandidates[0] : null;
            // If nothing was selected, the first licensed candidate is used; with no candidates at
            // all, the module deactivates itself.
            if (oSelectedOptionSet == null)
            {
                PluginManager.DeactivateModule(GetType(), this);
                return;
            }

			GameOptions options;
			bool bMapPanToPreference = false;
			if (!ms_openOptions.TryGetValue(oSelectedOptionSet, out options))
			{
				options = OpenWindow(oSelectedOptionSet);
				ms_openOptions.Add(oSelectedOptionSet, options);

				// The new window has not been laid out yet, so scrolling waits for the first
				// post-layout event, and the handler removes itself so it runs once.
				if (!string.IsNullOrEmpty(prefNamespace))
				{
					// pan to preference (post layout)
					WindowManager.OnPostLayout += () =>
					{
						WindowManager.OnPostLayout.RemoveThis();
						options.settings_tree.ShowSetting(prefNamespace);
					};
				}
				// This flag also marks a newly opened window, so the reuse branch below is skipped
				// and any remaining selections are still forwarded.
				bMapPanToPreference = true;
			}

			// A window is already open for this set: scroll it, focus and pan to it, then
			// deactivate this instance, because the existing window owns the set.
			if (!bMapPanToPreference)
			{
				if (options.settings_tree != null)
				{
					if (!string.IsNullOrEmpty(prefNamespace))
					{
						options.settings_tree.ShowSetting(prefNamespace);
					}
					_ide.WindowManager.SetFocus(options.settings_tree.m_window, true, false, false);
					_ide.WindowManager.PanToGadget(options.settings_tree.m_window);

					PluginManager.DeactivateModule(GetType(), this);
					bMapPanToPreference = true;
				}
			}

			if (bMapPanToPreference)
			{
				// Pass on the parameters to next instance
				if (oSelectedOptions.Count > 1)
				{
					// Only the first selected set is handled here. The rest are sent again as a
					// new command with the first one removed, so three selected sets open over
					// three successive activations.
					List<ResourceBase> resources = new List<ResourceBase>((IReadOnlyList<ResourceBase>)this.m_ide.Params[0]);
					resources.RemoveAt(0);

					TabItem optionsTarget = this.m_ide.Params.Length > 2
						? this.m_ide.Params[2] as TabItem
												: null;

					if (optionsTarget == null)
					{
						optionsTarget = m_ide.WindowManager.CurrentWorkspace;
					}

					Command.execute("open_options_editor", resources, null, optionsTarget);
				}
			}
		}

		/// <summary>
		/// Sets Options, registers the bookmark type, then builds and wires the tree. The caller
		/// must add the returned data to ms_openOptions.
		/// </summary>
		private GameOptions OpenWindow(GMOptionsBase _option)
		{
			Options = _option;

			Command.execute("register_bookmark_type", this, "open_options_editor");

			GameOptions options = new GameOptions();
			m_gameOptions = options;

			// Get all main options
			List<KeyValuePair<object, List<Preference>>> castPrefsList = Options.adapter<GMOptionsAdapter>().GetGameOptions();

			// Parent tab comes from Params[2] if it is a TabItem; otherwise the current workspace
			// is used.
			TabItem parent = this.m_ide.Params.Length > 2
				? this.m_ide.Params[2] as TabItem
				: null;

			if (parent == null)
			{
				parent = m_ide.WindowManager.CurrentWorkspace;
			}

			options.settings_tree = new GameOptionsTree(m_ide, _option, "gameoptions_tree_layout", "Game_Options", new[] { _option.name });
			SetLayoutStorage(_option, options.settings_tree); // needs adapter to exist, which is created by the previous setter

			StyleManager.Set(options.settings_tree, "options_helptags");
			m_ide.WindowManager.AddChainRoot(options.settings_tree.m_window, parent);
			
			//Process Options OptionSet using settings Tree

			options.settings_lookup = new Dictionary<string, KeyValuePair<object, Preference>>();
			List<KeyValuePair<string, Preference>> prefList = null;
			// Main options show the Addons and Main Options namespaces; any other set shows its
			// own namespace, e.g. a set named "Windows" yields "game.Windows.*".
			if (Options.GetType() == typeof(GMMainOptions))
			{
				prefList = PreferencesManager.Find("game.Addons.*");
				prefList.AddRange(PreferencesManager.Find("game.Main Options.*"));
			}
			else
			{
				prefList = PreferencesManager.Find("game." + _option.name + ".*");
			}

			// Each adapter preference is both listed for display and keyed by name for saving and
			// refreshing. Dictionary.Add throws if two preferences share a name.
			foreach (KeyValuePair<object, List<Preference>> object_prefs in castPrefsList)
			{
				foreach (Preference pref in object_prefs.Value)
				{
					prefList.Add(new KeyValuePair<string, Preference>(pref.name, pref));
					options.settings_lookup.Add(pref.name, new KeyValuePair<object, Preference>( object_prefs.Key, pref));
				}
			}		

			GMProject project = Options.project;
			// Unsubscribed in the destroy handler below.
			project.OnActiveConfigChanged += ConfigChanged;

			options.settings_tree.PopulateNavTree(prefList);
			foreach (TreeViewNode node in options.settings_tree.m_tree.RootNode.Nodes)
			{
				node.Expand();
			}

			
			// _path is used as an unanchored regex, so "Main" matches every key that contains it.
			// If one key equals "game." + _path exactly, only that key is returned.
			options.settings_tree.OnGetSettings += (string _path) =>
			{
				// Return all options which match the namespace
				var found = prefList.Select((kvp) => { return kvp; }).Where((kvp) => { return Regex.Match(kvp.Key, _path).Length > 0; }).ToList();

				//try and prefer an exact match if there is one
				string rightpref = "game." + _path;
				foreach (var k in found)
				{
					if (k.Key == rightpref)
						return new List<KeyValuePair<string, Preference>>() { k };
				}

				return found;
			};

			m_bSettingUpdated = false;
			options.settings_tree.OnSaveSetting += SaveSetting;

			// Paired with StopWatchingForChange in the destroy handler.
			Options.StartWatchingForChange(OnOptionsChanged);

			// Runs once because it removes itself. It undoes the config and change subscriptions,
			// saves the project if a setting changed, and removes the map entry so the next open
			// builds a fresh window.
			options.settings_tree.m_window.OnDestroyed += (GUIBase _g) =>
			{
				options.settings_tree.m_window.OnDestroyed.RemoveThis();
				project.OnActiveConfigChanged -= ConfigChanged;
				Options.StopWatchingForChange(OnOptionsChanged);
				foreach (var remove in m_unsubscribeExtensionOnChange)
				{
					remove();
				}
				if (m_bSettingUpdated)
				{
					IDE.SaveProjectIncremental(null);
				}
				ms_openOptions.Remove(_option);
			};

			// Select the first setting under the first node
			if (options.settings_tree.m_tree.Nodes.Count > 0)
			{
				// A setting is selected only when the first top-level node has a child.
				if (options.settings_tree.m_tree.Nodes[0].Nodes.Count > 0)
					options.settings_tree.m_tree.SelectNode(options.settings_tree.m_tree.Nodes[0].Nodes[0], false, false,
						false);
			}

			m_ide.WindowManager.SetFocus(options.settings_tree.m_window, true, false, false);
			m_ide.WindowManager.PanToGadget(options.settings_tree.m_window);

			// If this is the main options then add the platform shortcuts
			if (Options.GetType() == typeof(GMMainOptions))
			{
				AddPlatformShortcuts(options, m_ide);
			}

			return options;
		}

		/// <summary>
		/// Decide how we should synchronize layout changes (such as name changes)
		/// between multiple dialogs.
		/// 
		/// If you create a new options category, you should define a corresponding <see cref="LayoutMediator"/>
		/// to synchronize layout between dialogs on the same page.
		/// All other options currently use the <see cref="NullLayoutMediator"/>.
		/// </summary>
		private static void SetLayoutStorage(GMOptionsBase _option, SettingsTree settings_tree)
		{
			// TormeVia options share a singleton mediator, set up with this set's adapter and
			// tree; every other set gets its own NullLayoutMediator.
			if (_option.GetType() == typeof(GMTormeViaOptions))
            {
                GUI.Gadgets.Settings.TormeViaSync.TormeViaSettingsMediator.Instance.InitializeDependencies(_option.adapter<GMTormeViaOptionsAdapter>(), settings_tree);
                settings_tree.LayoutMediator = GUI.Gadgets.Settings.TormeViaSync.TormeViaSettingsMediator.Instance;
			}
			else
			{
                settings_tree.LayoutMediator = new GUI.Gadgets.Settings.TormeViaSync.NullLayoutMediator();
			}
		}

		/// <summary>
		/// True while SaveSetting runs, so change notifications raised by the setter update values
		/// without redrawing the tree mid-edit.
		/// </summary>
		private bool m_bIgnoreOptionChange = false;
        private void SaveSetting(string _name, object _value)
        {
            if (m_gameOptions == null)
                return;
            m_bIgnoreOptionChange = true;
            KeyValuePair<object, Preference> kvp;
            // Names that are not in settings_lookup are ignored.
            if (m_gameOptions.settings_lookup.TryGetValue(_name, out kvp))
            {
                Preference pref = kvp.Value;
				// A value is written only if the preference has both a getter and a setter and the
				// current user is allowed its excluded feature and platform, if it has one.
				if (pref.Attributes.GetMethod != null && pref.Attributes.SetMethod != null)
				{
					ExclusionInfo exclusionInfo = pref.Attributes.Exclusion;
					if (exclusionInfo == null || IDE.CurrentUser.IsFeatureAllowed(exclusionInfo.Feature, exclusionInfo.Platform))
					{
						object getValue = pref.Attributes.GetMethod.Invoke(kvp.Key, new object[] { });
						// The setter runs only when the value differs by Equals, or when the
						// current value is null, so m_bSettingUpdated marks real changes only.
						if (getValue == null || !getValue.Equals(_value))
						{
							pref.Attributes.SetMethod.Invoke(kvp.Key, new object[] { _value });
							m_bSettingUpdated = true;
						}
					}
				}
			}
            m_bIgnoreOptionChange = false;
        }

        private void AddPlatformShortcuts(GameOptions _options, ModulePackage _ide)
        {
            // Create the platform settings tree
            Label platformsLabel = new Label();
            platformsLabel.LocalisationCaption = "Platform Settings";
            TreeViewNode platformsNode = _options.settings_tree.m_tree.AddNode(platformsLabel);
            
            //iterate over all options sets and create links within tree
            List<GMOptionsBase> optionsSets = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
            // Sets are ordered by their type name's position in PlatformOptionsOrder. A type that
            // is not listed gets -1 and sorts first.
            optionsSets.Sort((GMOptionsBase _a, GMOptionsBase _b) => Array.IndexOf(ResourceTree.PlatformOptionsOrder, _a.GetType().Name) - Array.IndexOf(ResourceTree.PlatformOptionsOrder, _b.GetType().Name));
            foreach (GMOptionsBase options in optionsSets)
            {
                // Skip options set being edited
                if (options.GetType() == typeof(GMMainOptions))
                    continue;

                Label platformLabel = new Label();
                platformLabel.LocalisationCaption = options.name;
                TreeViewNode platformNode = _options.settings_tree.m_tree.AddNode(platformLabel, platformsNode);
                platformNode.StyleName = "settings_tree_node";
                // The node's Tag holds its set, and a mouse-up opens that set's editor in the
                // current workspace through the same command Initialise uses.
                platformNode.Tag = options;

                // Add the mouse response
                platformNode.OnMouseUp += (float _mousex, float _mousey, eMouseButtons _buttons) =>
                {
                    List<ResourceBase> args = new List<ResourceBase>();
                    args.Add(options);
                    Command.execute("open_options_editor", args, null, _ide.WindowManager.CurrentWorkspace);
                };
            }

            // Expand the platform list
            platformsNode.Expand();
        }

        private void OnOptionsChanged(object _sender, string _property)
        {
            GMOptionsBase options = _sender as GMOptionsBase;
            // Gadget redraw is skipped during serialisation, during this dialog's own save, while
            // PauseRefreshing is set, or while the set reports SettingOption. Preference values
            // are refreshed in every case.
            bool _bUpdateGadgets = _property != "isSerialising" && !m_bIgnoreOptionChange && !PauseRefreshing && !options.SettingOption;
			GameOptions options_tree;
            if (ms_openOptions.TryGetValue(options, out options_tree))
            {
                RefreshSettingsTree(options_tree, _bUpdateGadgets);
            }
        }

        /// <summary>
        /// Refreshes every open options window, not only the one owned by this instance.
        /// </summary>
        public void ConfigChanged(string _newconfig)
        {
            foreach (GameOptions options in ms_openOptions.Values)
            {
                RefreshSettingsTree(options);
            }
        }

        /// <summary>
        /// Reads each property through its getter and pushes it into the Preference when it
        /// differs. If a getter throws, the loop stops, the error goes to the console, and later
        /// preferences stay stale. Gadgets are redrawn afterwards if requested.
        /// </summary>
        private void RefreshSettingsTree(GameOptions _options, bool _bUpdateGadgets = true)
        {
            try
            {
                foreach (var kvp in _options.settings_lookup)
                {
                    Preference pref = kvp.Value.Value;
                    object getvalue = pref.Attributes.GetMethod.Invoke(kvp.Value.Key, new object[] { });
                    if ((getvalue == null && pref.value != null) || (getvalue != null && !getvalue.Equals(pref.value)))
                        pref.update(getvalue);
                }
            }
            catch (Exception e)
            {
                //failed to update the preferences because some setter threw an exception
                System.Console.WriteLine(e.ToString());
            }

            if (_bUpdateGadgets)
                _options.settings_tree.RefreshContent();
        }

        [Function("close_game_options", "close_project_layout", 
            "Close game options", "function", null)]
        public void close_game_options()
        {
            // Closes the windows of every instance, then deactivates this one.
            foreach (GameOptions options in ms_openOptions.Values)
            {
                if (options.settings_tree != null)
                    options.settings_tree.Close();
            }
            PluginManager.DeactivateModule(GetType(), this);
        }

        [Function("get_options_helptag", "get_help_tag",
            "get selected options help tag", "function", null)]
        public string GetOptionsHelpTag()
        {
            // Returns the first non-empty tag in the map's enumeration order, or null if there is
            // none.
            foreach (GameOptions options in ms_openOptions.Values)
            {
                if (options.settings_tree != null)
                {
                    string tag = options.settings_tree.GetHelpTag();
                    if (!string.IsNullOrEmpty(tag))
                    {
                        return tag;
                    }
                }
            }
            return null;
        }

		[Function("options_refresh", "refresh_options",
			"Refresh given options", "function", null)]
		public void RefreshSettings(GMOptionsBase _options)
		{
			// The indexer throws KeyNotFoundException when no window is open for _options.
			GameOptions options = ms_openOptions[_options];
			RefreshGivenOptions(options);
		}

        [Function("all_options_refresh", "refresh_all_options",
            "Refresh all options", "function", null)]
        public void RefreshAllSettings()
        {
	        foreach (KeyValuePair<GMOptionsBase, GameOptions> options in ms_openOptions)
	        {
		        RefreshGivenOptions(options.Value);
	        }
        }

        private void RefreshGivenOptions(GameOptions _options)
        {
	        // The selection is saved and restored around the refresh. With no selection, it falls
	        // back to the first child of the first node; First throws if either is empty.
	        TreeViewNode selectedNode = _options.settings_tree.m_tree.SelectedNode;

			RefreshSettingsTree(_options);

	        if (selectedNode == null)
	        {
		        selectedNode = _options.settings_tree.m_tree.Nodes.First().Nodes.First();
	        }

	        _options.settings_tree.m_tree.SelectNode(selectedNode, true);
		}

        [Function("apply_option_setting", "save_option_setting", 
	        "Apply option setting", "function", null)]
        public void ApplyOptionSetting(string _namespace, object _value)
        {
	        // Saves immediately, then clears the flag so the destroy handler does not save again.
	        SaveSetting(_namespace, _value);
	        IDE.SaveProjectIncremental(null);
	        m_bSettingUpdated = false;
        }

        #region Bookmarks

        [Function("set_bookmark", "", "Set a bookmark", "function", null)]
        public GameOptionsBookmark SetBookmark()
        {
            GameOptionsBookmark bookmark = new GameOptionsBookmark();
            // Records the active gadget, or the active window if no gadget is active, along with
            // the content tree's tag, so GetBookmark can reopen and scroll to the same place.
            bookmark._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            bookmark._owner = this;
            bookmark._optionsId = Options;
            GameOptions tree;
            if (ms_openOptions.TryGetValue(Options, out tree))
            {
                if (tree.settings_tree.m_contentTree != null)
                    bookmark._highlightedOption = (string)tree.settings_tree.m_contentTree.Tag;
            }
            return bookmark;
        }

        /// <summary>
        /// On a fresh instance (Options is null), this either focuses the existing window and
        /// deactivates, or opens a new window and registers it. It then sets Options and calls
        /// itself, which takes the else branch and issues update_bookmark; the recursion ends
        /// because Options is now set.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            GameOptionsBookmark options_bookmark = _bookmark as GameOptionsBookmark;
            if (options_bookmark == null)
                return;
            GameOptions gameOptions;
            GMOptionsBase bookmarkOptions = options_bookmark._optionsId;
            if (Options == null)
            {
                // we are the standAlone deal, lets see if we can find an instance of ourselves that might be a match
                if (ms_openOptions.TryGetValue(bookmarkOptions, out gameOptions))
                {
                    m_ide.WindowManager.SetFocus(gameOptions.settings_tree.m_window, true, false, false);
                    m_ide.WindowManager.PanToGadget(gameOptions.settings_tree.m_window);
                    if (String.Empty != options_bookmark._highlightedOption)
                        gameOptions.settings_tree.ShowSetting(options_bookmark._highlightedOption);
                    PluginManager.DeactivateModule(GetType(), this);
                    Options = bookmarkOptions;
                    GetBookmark(_bookmark);
                }
                else
                {
                    TabItem activeTab = m_ide.WindowManager.CurrentWorkspace;
                    if (bookmarkOptions != null)
                    {
                        gameOptions = OpenWindow(bookmarkOptions);

                        ms_openOptions.Add(bookmarkOptions, gameOptions);

                        Options = bookmarkOptions;
                        options_bookmark._owner = this;
                        if (String.Empty != options_bookmark._highlightedOption)
                            gameOptions.settings_tree.ShowSetting(options_bookmark._highlightedOption);              
                        GetBookmark(_bookmark);
                    }
                    else
                    {
                        PluginManager.DeactivateModule(GetType(), this);
                    }
                }
            }
            else
            {
                Command.execute("update_bookmark", options_bookmark);
            }
        }

        internal void UpdateBookmark(Window _window)
        {
            // Only bookmarks that reference this instance's options set focus and pan the window;
            // the callback returns false for all others.
            BookmarkManager?.ApplyActiveBookmarks<GameOptionsBookmark>(_window, delegate (Bookmark bm)
            {
                GameOptionsBookmark options_bookmark = bm as GameOptionsBookmark;
                if (Options != options_bookmark._optionsId)
                    return false;
                m_ide.WindowManager.SetFocus(_window, true, false, false);
                m_ide.WindowManager.PanToGadget(_window);
                return true;
            });
        }

        #endregion

        #region Destructor

        ~GameOptionsDialog()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        bool disposed = false;
        /// <summary>
        /// Only records disposal. Subscriptions are undone by the window's destroy handler in
        /// OpenWindow.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        #endregion
    }
}
