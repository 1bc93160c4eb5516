/*
 * Keeps a dockable list of recently focused IDE windows and workspaces, so the user can jump back
 * to one by restoring its stored bookmark. Focus changes from the WindowManager drive FocusWindow.
 * It maps the focused window or workspace to a resource id, finds or creates a RecentWindowInfo
 * row through FindOrCreateWindowInfo, refreshes the row's label and icon, and trims the list to
 * the configured maximum. Each row's Tag points at its RecentWindowInfo, and mWindows maps the
 * watched window back to that entry, so removals must update both. Window-destroyed,
 * resource-deleted and resource-changed callbacks all end in WindowClosed, and the static settings
 * loaded in PluginInitialised are read on every focus change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Plugins.Attributes;
using SolbeTec.User.UserPrefs;

using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// The panel window is held in a static field, so every instance shares one panel; Initialise
    /// builds it only when none exists and otherwise just focuses it.
    /// </summary>
    [ModuleName("Recent Windows", "Displays recently active windows for quickly jumping back to")]
    class RecentWindowsModule : IModule, IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) so that its body runs once, whether it is reached from Dispose or
        /// from the finalizer.
        /// </summary>
        bool disposed = false;

        #region Window Info
        /// <summary>
        /// Per-row record tying a list row to the bookmark used to restore the window, the resource
        /// it shows, and the callbacks registered on that resource, so they can be detached later.
        /// </summary>
        private class RecentWindowInfo
        {
            public IdReference resourceId;
            public IModule module;

            private GUIBase m_window;
            public GUIBase window
            {
                get => m_window;
                // Moves the OnDestroyed subscription from the old window to the new one, so only
                // the currently assigned window reports its destruction. The equality check stops
                // a repeated assignment from subscribing twice.
                set
                {
                    if (value == m_window) return;

                    // Remove the old
                    if (m_window != null) m_window.OnDestroyed -= CloseWindow;

                    // Assign
                    m_window = value;

                    // Add the new
                    if (m_window != null) m_window.OnDestroyed += CloseWindow;
                }
            }
            /// <summary>
            /// Active document tab captured when a document window is labelled; the title-changed
            /// handler rereads the label text from this tab.
            /// </summary>
            public TabItem tabItem;
            /// <summary>
            /// Window whose title bar already has a title-changed handler from UpdateLabelAndIcon,
            /// so the handler is attached once per window rather than on every focus.
            /// </summary>
            public Window titleWindow;
            public TableRow row;
            public Bookmark bookmark;

            /// <summary>
            /// Kept so RemoveHandlers can pass the exact same delegate instance back to
            /// StopWatchingForChange and to the OnDeleted event.
            /// </summary>
            public ChangedEventCallback onResourceChanged;
            public DeleteEventCallback onResourceDeleted;

            /// <summary>
            /// Set to the module's WindowClosed in CreateWindowInfo; this is how a destroyed window
            /// reaches the module.
            /// </summary>
            public RecentWindowInfoClosed WindowClosed;

            /// <summary>
            /// Detaches both resource callbacks if the id still resolves to a resource. With a null
            /// resourceId or unresolved resource nothing is detached. The window's OnDestroyed
            /// subscription is left alone.
            /// </summary>
            public void RemoveHandlers()
            {
                ResourceBase r = resourceId?.resource;
                if (r != null)
                {
                    if (onResourceChanged != null)
                        r.StopWatchingForChange(onResourceChanged);

                    if (onResourceDeleted != null)
                        r.OnDeleted -= onResourceDeleted;
                }
            }

            /// <summary>
            /// Raised through the window's OnDestroyed event. It passes no forced flag, so the row
            /// stays in the list unless ActiveWindowsOnly is set.
            /// </summary>
            private void CloseWindow(GUIBase _window)
            {
                WindowClosed?.Invoke(this);
            }
        }

        /// <summary>
        /// The optional flag lets resource deletion and explicit removal drop a row even when
        /// closed windows are normally kept.
        /// </summary>
        private delegate void RecentWindowInfoClosed(RecentWindowInfo _info, bool _forced = false);
        #endregion

        #region Fields

        private ModulePackage mIde;

        /// <summary>
        /// Static, so its null check in Initialise tells whether any instance has already built the
        /// panel.
        /// </summary>
        private static Window mWindow;
        private TableListBox mList;

        /// <summary>
        /// Keyed by the window or workspace being watched, which is the same GUIBase that
        /// FocusWindow looks up as the active element.
        /// </summary>
        private Dictionary<GUIBase, RecentWindowInfo> mWindows = new Dictionary<GUIBase, RecentWindowInfo>();
        /// <summary>
        /// Static and swapped for a fresh copy whenever a preference whose name contains "Recent
        /// Windows" changes.
        /// </summary>
        private static RecentWindowsSettings mSettings;
        #endregion

        #region Properties

        public ModulePackage Package => mIde;

        #endregion

        #region Menu

        private ContextMenu mItemMenu;
        /// <summary>
        /// Command names thrown by the context-menu buttons to their owner; they match the Function
        /// attributes on the handlers below.
        /// </summary>
        public const string CMD_REMOVE_ITEM = "recentwindows_remove_item";
        public const string CMD_CLEAR_ALL = "recentwindows_clear_all";
        public const string CMD_MOVE_TO_TOP = "recentwindows_move_to_top";

        #endregion
        #region Init / Shutdown

        /// <summary>
        /// Does work only while the panel exists and then nulls it, so later calls do nothing.
        /// Destroyed is unhooked before Close so the close cannot re-enter Shutdown through that
        /// handler.
        /// </summary>
        private void Shutdown()
        {
            if (mWindow != null)
            {
                OnClearAll();
                PluginManager.DeactivatePlugin(GetType(), this);
                mWindow.OnDestroyed -= Destroyed;
                WindowManager.OnFocusChange -= FocusWindow;
                IDE.OnProjectClosed -= OnProjectClosed;
                // Skipped when the window is already closing, for example when Shutdown was
                // reached from its own destruction.
                if (!mWindow.Closing) mWindow.Close(eWindowCloseReason.Closed);
                mWindow = null;
            }
        }

        #endregion

        #region Event Handlers

        private void Destroyed(GUIBase _g)
        {
            Shutdown();
        }

        #endregion

        #region UI

        /// <summary>
        /// Empties the list, so rows for the old project's resources are not carried over, and then
        /// closes the panel.
        /// </summary>
        private void OnProjectClosed()
        {
            OnClearAll();

            mWindow.Close(eWindowCloseReason.Closed);
        }
        private void CreateUI(ModulePackage _ide)
        {
            // Only the first element of the created layout is used. If it is not a Window, no
            // list, menu or focus handlers are set up.
            mWindow = _ide.WindowManager.CreateLayout("RecentWindows")[0] as Window;
            if (mWindow != null)
            {
                mIde.WindowManager.AddWindow(mWindow, false, false);
                mWindow.OnDestroyed += Destroyed;
                mList = mWindow.FindGadget<TableListBox>("list", true);
                mList.MultiSelect = true;
                // The save key "open_recent_windows" is also registered as the bookmark type,
                // linking saved layouts and bookmarks to this module.
                ProjectLayout.RegisterForSave(mWindow, this, SaveProjectLayout, "open_recent_windows");

                Command.execute("register_bookmark_type", this, "open_recent_windows");

                // The first parameter is expected to be the saved layout node. If it is something
                // else, the cast yields null, which is passed on to LoadProjectLayout.
                if (_ide.Params.Length > 0)
                {
                    LoadProjectLayout(_ide.Params[0] as System.Xml.XmlNode);
                }

                WindowManager.OnFocusChange += FocusWindow;
                IDE.OnProjectClosed += OnProjectClosed;

                // One context menu is shared by every row; each button throws its command to the
                // owner, which reaches the Function-attributed handlers.
                mItemMenu = new ContextMenu();
                Button removeItem = (Button)mItemMenu.AddLocalisedEntry("RecentWindows_RemoveItem");
                removeItem.ThrowCommandToOwner = true;
                removeItem.ClickCommand = CMD_REMOVE_ITEM;

                Button clearAll = (Button)mItemMenu.AddLocalisedEntry("RecentWindows_ClearAll");
                clearAll.ThrowCommandToOwner = true;
                clearAll.ClickCommand = CMD_CLEAR_ALL;

                Button moveToTop = (Button)mItemMenu.AddLocalisedEntry("RecentWindows_MoveToTop");
                moveToTop.ThrowCommandToOwner = true;
                moveToTop.ClickCommand = CMD_MOVE_TO_TOP;
            }
        }

        /// <summary>
        /// Runs on every focus change. Focus on the panel itself or on a bare workspace area is
        /// ignored, so clicking the list never adds the list to itself.
        /// </summary>
        public void FocusWindow(GUIBase _gadget, GUIBase _window)
        {
            if (_window == mWindow) return;

            // ignore workspace focus
            if (_gadget is GUI.Gadgets.Containers.WorkspaceArea) return;

            // Find the workspace from the focused gadget
            TabItem workspace = null;
            // The containing workspace is only a fallback for gadgets that do not sit in a Window.
            if (_gadget != null) workspace = mIde.WindowManager.FindContainingWorkspace(_gadget);

            // Window to bookmark
            Window focusWindow = _window as Window;

            // Doesn't bookmark the window when the window is set to not bookmark
            if (focusWindow != null) if (focusWindow.CanBookmark() == false || focusWindow.Closing == true) return;

            // Work out what window to restore to the previous windows
            GUIBase active = focusWindow;
            // A workspace stands in for the active element only when the focused thing is not a
            // Window.
            if (active == null && workspace != null) active = workspace;
            if (active == null) return;

            // Find Associated IDResource
            IdReference resourceId = GetResource(active);
            IModule module = active.Owner as IModule;

            // Elements without a resource id are not tracked; GetResource returns null for several
            // editor owners, such as script and shader editors.
            if (null == resourceId) return;

            // Set up a list of changes
            bool isNewWindow = false;

            // Find the window
            var info = FindOrCreateWindowInfo(focusWindow, workspace, active, module, resourceId, ref isNewWindow);
            if (info == null) return;

            // Update the row in the list
            if (info != null)
            {
                // With ShuffleOnClick the focused row moves to the top, so the newest sits first.
                // Otherwise rows stay in creation order, with new ones appended at the bottom by
                // AddRow.
                if (mSettings.ShuffleOnClick)
                {
                    mList.MoveListItem(info.row,0);
                }

                mList.ScrollToItem(info.row);

                // Reselects only when the selection is not already exactly this row, so a repeat
                // focus leaves a single matching selection alone.
                if (!(mList.GadgetSelections.Count == 1 && mList.GadgetSelections.Contains(info.row)))
                    for (int i = 0; i < mList.ItemCount; i++)
                        if (mList.Items[i] == info.row) { mList.SelectListItem(i); break; }
            }

            // Update the label and icon
            UpdateLabelAndIcon(info, active, focusWindow, workspace, isNewWindow);

            // Setup For detecting when the window is closed
            info.window = focusWindow;
            // For a workspace focus the window is null, so the workspace becomes both the watched
            // element and the mWindows key.
            if (info.window == null) info.window = workspace;

            // Add to the list of monitored windows
            mWindows[info.window] = info;

            // Limit list length
            while (mList.ItemCount > mSettings.MaxNumberOfItems)
            {
                TableRow remove = null;
                // Picks the oldest row to drop: the last one when rows shuffle to the top, the
                // first one otherwise. For example, with a maximum of 10 and 11 rows, one pass
                // removes one row.
                if (mSettings.ShuffleOnClick)
                {
                    remove = mList.Items.Last() as TableRow;
                }
                else
                {
                    remove = mList.Items.First() as TableRow;
                }

                GUIBase removeWindow = null;
                // Reverse lookup: a linear scan finds the mWindows key whose entry owns the row
                // being dropped, so the map stays in step with the list.
                for (int i = 0; i < mWindows.Count; ++i)
                {
                    if (remove == mWindows.Values.ElementAt(i).row)
                    {
                        removeWindow = mWindows.Keys.ElementAt(i);
                        break;
                    }
                }

                if (removeWindow != null)
                    if (mWindows.ContainsKey(removeWindow))
                        mWindows.Remove(removeWindow);

                // Resource callbacks are detached before the row goes, since the row's Tag is the
                // only remaining link to them.
                RecentWindowInfo removeInfo = remove.Tag as RecentWindowInfo;
                if (removeInfo != null)
                {
                    removeInfo.RemoveHandlers();
                }
                mList.RemoveListItem(remove);
            }

            mList.UpdateRowColouring();
        }

        /// <summary>
        /// Sets the row's icon and caption. Editors with sub-windows get a "Title: name" caption,
        /// and change or delete watching is attached only when the entry is new, so repeated focus
        /// does not stack callbacks.
        /// </summary>
        private void UpdateLabelAndIcon(RecentWindowInfo _info, GUIBase _active, Window _window, TabItem _workspace, bool _isNewWindow)
        {
            Image icon = _info.row.FindGadget<Image>("icon",true);
            icon.StyleName = "resource_icon";
            string image = GetIconForWindow(_active);
            // Falls back to the resource's own icon when the window type has no dedicated icon.
            if (image == null) image = ResourcesHelper.GetResourceIcon(_info.resourceId);
            icon.FontImagePath = image;

            Label label = _info.row.FindGadget<Label>("label", true);
            if (_window != null)
            {
                label.Caption = _window.Title;

                if (_window.Owner is Plugins.CorePlugins.ObjectEditor.ObjectEditorModule)
                {
                    label.Caption = GetObjectTitle(_window);
                    if(_isNewWindow)
                    {
                        GMObject obj = _info.resourceId?.resource as GMObject;
                        if(obj != null)
                        {
                            // The lambda captures this row's icon gadget, so an icon change on the
                            // object updates only this row.
                            _info.onResourceChanged = (object _sender, string _pref) => { ObjectChanged(icon,_sender,_pref); };
                            obj.StartWatchingForChange(_info.onResourceChanged);
                        }
                    }
                }
                else if (_window.Owner is Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule)
                {
                    label.Caption = GetTimeLineTitle(_window);
                    if (_isNewWindow)
                    {
                        GMTimeline timeline = _info.resourceId?.resource as GMTimeline;
                        if (timeline != null)
                        {
                            _info.onResourceChanged = (object _sender, string _pref) => { TimeLineChanged(icon, _sender, _pref); };
                            timeline.StartWatchingForChange(_info.onResourceChanged);
                        }
                    }
                }
                else if (_window.Owner is Plugins.CorePlugins.TileSetEditor.TileSetEditorModule)
                {
                    label.Caption = GetTilesetTitle(_window);
                }
                else if (_window.Owner is Plugins.CorePlugins.SpriteEditor.SpriteEditorModule)
                {
                    if (_isNewWindow)
                    {
                        GMSprite spr = _info.resourceId?.resource as GMSprite;
                        if (spr != null)
                        {
                            _info.onResourceChanged = (object _sender, string _pref) => { SpriteChanged(icon, _sender, _pref); };
                            spr.StartWatchingForChange(_info.onResourceChanged);
                        }
                    }
                }
                else if (_window is GUI.Gadgets.Documents.DocumentWindow)
                {
                    var dw = _window as GUI.Gadgets.Documents.DocumentWindow;
                    // Document windows take their label from the active tab, as a localisation key
                    // plus arguments rather than a plain caption.
                    _info.tabItem = dw.GetActiveTabControl().ActiveTab;

                    GUI.Gadgets.Documents.DocumentWindow.GetUpdatedLabelInfo(_info.tabItem as GUI.Gadgets.Documents.DocumentTabItem,true,out string caption, out string[] args);
                    label.LocalisationArguments = args;
                    label.LocalisationCaption = caption;
                }

                // Hooks the title bar once per window. The handler checks label.Destroyed because
                // the row can be removed while the window stays open.
                if (_window.WindowTitleBar != null && _info.titleWindow != _window)
                {
                    _info.titleWindow = _window;
                    _window.WindowTitleBar.OnTitleChanged += (string _title) =>
                    {
                        if (!label.Destroyed)
                        {
                            label.Caption = _title;
                            if (_window.Owner is Plugins.CorePlugins.ObjectEditor.ObjectEditorModule)
                            {
                                label.Caption = GetObjectTitle(_window);
                            }
                            else if (_window.Owner is Plugins.CorePlugins.TileSetEditor.TileSetEditorModule)
                            {
                                label.Caption = GetTilesetTitle(_window);
                            }
                            else if (_window is GUI.Gadgets.Documents.DocumentWindow)
                            {
                                GUI.Gadgets.Documents.DocumentWindow.GetUpdatedLabelInfo(_info.tabItem as GUI.Gadgets.Documents.DocumentTabItem, true, out string caption, out string[] args);
                                label.LocalisationArguments = args;
                                label.LocalisationCaption = caption;
                            }
                        }
                    };
                }
            }
            else if (_workspace != null)
            {
                // Workspace entries just show the workspace tab's label.
                label.Caption = _workspace.Label;
            }
        }

        /// <summary>
        /// Builds a two-column row, with a fixed-width icon cell and a weighted label cell, and
        /// adds it to the list at once. The row's Tag points back at the info.
        /// </summary>
        private RecentWindowInfo CreateWindowInfo()
        {
            RecentWindowInfo info = new RecentWindowInfo();
            Image img = new Image();
            img.LayoutID = new GUI.Layout.LayoutID("icon");
            Label label = new Label();
            label.LayoutID = new GUI.Layout.LayoutID("label");

            GUIBase[] gadgets = new GUIBase[]{img,label};
            var layout = new GridLayout[]
            {
                new GridLayout(20, eGridLayoutMode.Distribute,true),
                new GridLayout(100, eGridLayoutMode.Weighted)
            };
            info.row = mList.AddRow(gadgets,layout);
            info.row.ColumnSpacing = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixels, true);

            info.row.Tag = info;
            
            // Double-clicking a row restores the bookmark captured when the entry was created.
            info.row.OnMouseLeftDoubleClick += (x, y, butt) =>
            {
                Command.execute("restore_bookmark", info.bookmark);
            };

            mItemMenu.AttachToGadget(info.row,true);

            info.WindowClosed = WindowClosed;

            return info;
        }

        /// <summary>
        /// Find a window that matches the window, workspace, module and resource id. Create one if it was not found.
        /// </summary>
        /// <param name="_window">IDE Window</param>
        /// <param name="_workspace">IDE Workspace Window</param>
        /// <param name="_module">Module behind the window/workspace</param>
        /// <param name="_resourceId">Id reference of resource</param>
        /// <param name="_isNewWindow">Is a new recent window created</param>
        /// <returns>Window Row Information</returns>
        private RecentWindowInfo FindOrCreateWindowInfo(Window _window, TabItem _workspace, GUIBase _active, IModule _module, IdReference _resourceId, ref bool _isNewWindow)
        {
            RecentWindowInfo info = null;

            // A bookmark of the focused window is tried first, then one of the workspace. Without
            // a bookmark no entry is found or created.
            Bookmark b = Command.execute("store_bookmark", _window) as Bookmark;
            if(b == null && _workspace != null)
                b = Command.execute("store_bookmark", _workspace) as Bookmark;

            if(b == null)
                return info;

            // Try and get existing window from this window
            if (mWindows.TryGetValue(_active, out info))
            {
                // An entry under the same key is reused only if its bookmark matches. Document
                // windows compare with isSameWindow and others with Equals, so a different tab in
                // the same document window falls through to the search.
                bool isSameWindow = false;
                if(_window is GUI.Gadgets.Documents.DocumentWindow && info.window is GUI.Gadgets.Documents.DocumentWindow && info.bookmark is Utils.DocumentBookmark)
                {
                    isSameWindow = (info.bookmark as Utils.DocumentBookmark).isSameWindow(b as Utils.DocumentBookmark);
                }
                else
                {
                    isSameWindow = info.bookmark.Equals(b);
                }

                if(isSameWindow)
                {
                    _isNewWindow = false;
                    return info;
                }
                else info = null;
            }

            // Try and find window matching
            if(info == null)
            {
                // Try and find one 
                List<RecentWindowInfo> infoMatches = GetMatchingResources(_active, _module, _resourceId);
                // Looks for any row with the same resource id and owner module type, with the same
                // bookmark test as above.
                foreach(var i in infoMatches)
                {

                    bool isSameWindow = false;
                    if (i.window is GUI.Gadgets.Documents.DocumentWindow && i.bookmark is Utils.DocumentBookmark)
                    {
                        isSameWindow = (i.bookmark as Utils.DocumentBookmark).isSameWindow(b as Utils.DocumentBookmark);
                    }
                    else
                    {
                        isSameWindow = i.bookmark.Equals(b);
                    }

                    if(isSameWindow)
                    {
                        _isNewWindow = false;
                        return i;
                    }
                }
            }

            // Create a new one
            _isNewWindow = true;
            // Creating the info already adds its row to the list, which is why FocusWindow trims
            // the list afterwards.
            info = CreateWindowInfo();
            info.bookmark = b;
            info.resourceId = _resourceId;
            info.module = _module;
            info.window = _active;

            // Remove hash so it'll end up at the top of the bookmark
            Utils.DocumentBookmark db = info.bookmark.GetDocumentBookmark();
            if (db != null)
            {
                db._column = -1;
                db._line = -1;
            }

            // Add the delete handler
            info.onResourceDeleted = (object _sender) => { WindowClosed(info,true); };
            // The id is non-null here because FocusWindow returns early when GetResource yields
            // null.
            ResourceBase r = _resourceId.resource;
            if (r != null)
            {
                r.OnDeleted += info.onResourceDeleted;
            }

            return info;
        }
        
        /// <summary>
        /// Rows match on resource id and on identical owner module types. When either module is
        /// null, a row matches only if the active element is a document window.
        /// </summary>
        private List<RecentWindowInfo> GetMatchingResources(GUIBase _active, IModule _module, IdReference _resourceId)
        {
            List<RecentWindowInfo> infos = new List<RecentWindowInfo>();
            foreach (GUIBase item in mList.Items)
            {
                RecentWindowInfo info = item.Tag as RecentWindowInfo;
                if (info.resourceId == _resourceId)
                {
                    if ((_module != null) && (info.module != null))
                    {
                        if (_module.GetType() == info.module.GetType())
                            infos.Add(info);
                    }
                    else if (_active is GUI.Gadgets.Documents.DocumentWindow)
                        infos.Add(info);
                }
            }
            return infos;
        }

        /// <summary>
        /// The mWindows entry is dropped only while the panel is alive. The row itself is removed
        /// only when ActiveWindowsOnly is set or the call is forced; otherwise it remains as a
        /// restorable bookmark.
        /// </summary>
        private void WindowClosed(RecentWindowInfo _info, bool _forced = false)
        {
            if (mWindow != null && !mWindow.Destroyed)
            {
                // Close window
                if (mWindows.Keys.Contains(_info.window))
                {
                    mWindows.Remove(_info.window);
                }
            }

            // Don't keep closed windows
            if (mSettings.ActiveWindowsOnly || _forced)
            {
                if (mList != null && !mList.Destroyed)
                {
                    mList.RemoveListItem(_info.row);
                    _info.RemoveHandlers();
                }    
            }
        }

        /// <summary>
        /// A window chained to a parent window gets the timeline name appended. For example, a
        /// title "Step" with a timeline named "tl_a" becomes "Step: tl_a"; an unchained window
        /// keeps its plain title.
        /// </summary>
        private string GetTimeLineTitle(Window _window)
        {

            GUIBase link = mIde.WindowManager.GetChainLinkParent(_window);
            Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule te = _window.Owner as Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule;

            if (link?.GetParentWindow() != null)
            {
                return _window.Title + ": " + te.Timeline.name;
            }
            return _window.Title;
        }
        /// <summary>
        /// Same rule as the timeline title, using the edited object's name.
        /// </summary>
        private string GetObjectTitle(Window _window)
        {
            GUIBase link = mIde.WindowManager.GetChainLinkParent(_window);
            Plugins.CorePlugins.ObjectEditor.ObjectEditorModule oe = _window.Owner as Plugins.CorePlugins.ObjectEditor.ObjectEditorModule;

            if (link?.GetParentWindow() != null)
            {
                return _window.Title + ": " + oe.ObjectResource.name;
            }
            return _window.Title;
        }

        /// <summary>
        /// Same rule, using the tile set's name.
        /// </summary>
        private string GetTilesetTitle(Window _window)
        {
            GUIBase link = mIde.WindowManager.GetChainLinkParent(_window);
            Plugins.CorePlugins.TileSetEditor.TileSetEditorModule te = _window.Owner as Plugins.CorePlugins.TileSetEditor.TileSetEditorModule;

            if (link?.GetParentWindow() != null)
            {
                return _window.Title + ": " + te.TileSet.name;
            }
            return _window.Title;
        }

        /// <summary>
        /// An iconPath change refreshes this row's icon. An eventList change checks each row whose
        /// bookmark is an ObjectBookmark with a resolvable event against the sender's event list,
        /// and forces out rows whose event is no longer there.
        /// </summary>
        private void ObjectChanged(Image _icon, object _sender, string _propertyName)
        {
            if(_icon != null && _propertyName =="iconPath")
            {
                string image = ResourcesHelper.GetResourceIcon((_sender as GMObject).id);
                UpdateIconImagePath(_icon, image);
            }
            
            if("eventList" == _propertyName)
            {
                // Iterates a copy because WindowClosed removes rows from the list during the loop.
                var list = mList.Items.ToList();
                foreach (GUIBase gui in list)
                {
                    RecentWindowInfo info = gui.Tag as RecentWindowInfo;
                    Plugins.CorePlugins.ObjectEditor.ObjectEditorModule.ObjectBookmark bookmark = info.bookmark as Plugins.CorePlugins.ObjectEditor.ObjectEditorModule.ObjectBookmark;
                    if(bookmark != null)
                    {
                        GMEvent evnt = bookmark._eventId?.resource as GMEvent;
                        if(evnt != null)
                        {
                            var found = (_sender as GMObject).eventList.Find((x) => { return x == evnt; });
                            if (found == null)
                            {
                                WindowClosed(info, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like the object case: after a momentList change, rows whose TimelineBookmark event no
        /// longer appears in any moment of the sender are forced out.
        /// </summary>
        private void TimeLineChanged(Image _icon, object _sender, string _propertyName)
        {
            if ("momentList" == _propertyName)
            {
                // Copy taken for the same reason: forced closes remove rows mid-loop.
                var list = mList.Items.ToList();
                foreach (GUIBase gui in list)
                {
                    RecentWindowInfo info = gui.Tag as RecentWindowInfo;
                    Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule.TimelineBookmark bookmark = info.bookmark as Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule.TimelineBookmark;
                    if (bookmark != null)
                    {
                        GMEvent evnt = bookmark._eventId?.resource as GMEvent;
                        if (evnt != null)
                        {
                            var found = (_sender as GMTimeline).momentList.Find((x) => { return x.evnt == evnt; });
                            if (found == null)
                            {
                                WindowClosed(info, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only an iconPath change matters; it resolves the sprite's current icon and updates the
        /// captured gadget.
        /// </summary>
        private void SpriteChanged(Image _icon, object _sender, string _propertyName)
        {
            if(_icon != null && _propertyName.Equals("iconPath"))
            {
                string image = ResourcesHelper.GetResourceIcon((_sender as GMSprite).id);
                UpdateIconImagePath(_icon, image);
            }
        }

        /// <summary>
        /// Same iconPath handling as the sprite case, resolving the icon from the sender's resource
        /// id.
        /// </summary>
        private void TileSetChanged(Image _icon, object _sender, string _propertyName)
        {
            if (_icon != null && _propertyName == "iconPath")
            {
                string image = ResourcesHelper.GetResourceIcon((_sender as ResourceBase).id);
                UpdateIconImagePath(_icon, image);
            }
        }

        /// <summary>
        /// Skips gadgets already destroyed with their row. The layout is marked dirty so the list
        /// redraws with the new image.
        /// </summary>
        private void UpdateIconImagePath(Image _icon, string _newPath)
        {
            if(_icon != null && !_icon.Destroyed)
            {
                 _icon.FontImagePath = _newPath;
                 mList.DirtyLayout();
            }
        }

        /// <summary>
        /// The window's own icon wins. Otherwise a few owner types map to fixed icons, and an
        /// ownerless document window whose active text tab edits an event gets the events icon.
        /// Null tells the caller to use the resource icon.
        /// </summary>
        private string GetIconForWindow(GUIBase _window)
        {
            Window basicWindow = _window as Window;
            if(basicWindow != null)
            {
                if (!string.IsNullOrEmpty(basicWindow.Icon)) return basicWindow.Icon;
            }

            
            if(_window.Owner is ImageEditorModule)
            {
                return "ResourceIcons/icon_IDE_edit_image.png";
            }
            else if (_window.Owner is Plugins.CorePlugins.TileSetEditor.TileSetEditorModule)
            {
                return "ResourceIcons/icon_tileset.png";
            }
            else if (_window.Owner is IncludedFilesModule)
            {
                return "ResourceIcons/icon_RT_datafile.png";
            }
            else if (_window.Owner == null)
            {
                GUI.Gadgets.Documents.DocumentWindow dw = _window as GUI.Gadgets.Documents.DocumentWindow;
                if(dw != null)
                {
                    GUI.Gadgets.Documents.TextDocumentTabItem tt = dw.GetActiveTabControl().ActiveTab as GUI.Gadgets.Documents.TextDocumentTabItem;
                    var id = tt?.SubResourceId?.resource;
                    if (id is GMEvent)
                    {
                        return "ObjectEditor/MenuIcons/icon_IDE_events.png";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the resource an element edits from its owner. IResourceEditor is tested first
        /// and only its first id is used; later branches cover owners that do not implement it.
        /// Several owners return null and so are never tracked.
        /// </summary>
        private IdReference GetResource(GUIBase _window)
        {
            if (_window == null) return null;

            if(_window.Owner is IResourceEditor)
            {
                IReadOnlyList<IdReference> res = (_window.Owner as IResourceEditor).GetResourceIds();
                if (res == null) return null;
                return res.FirstOrDefault();
            }
            else if(_window.Owner is Plugins.CorePlugins.SpriteEditor.SpriteEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.SpriteEditor.SpriteEditorModule).Sprite;
            }
            else if (_window.Owner is Plugins.CorePlugins.TileSetEditor.TileSetEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.TileSetEditor.TileSetEditorModule).TileSet;
            }
            else if (_window.Owner is Plugins.CorePlugins.SoundEditor.SoundEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.SoundEditor.SoundEditorModule).Sound;
            }
            else if (_window.Owner is Plugins.CorePlugins.SoundEditor.SoundMixerModule)
            {
                return null;
            }
            else if (_window.Owner is Plugins.CorePlugins.PathEditor.PathEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.PathEditor.PathEditorModule).CurrentPath;
            }
            else if (_window.Owner is ScriptEditorModule)
            {
                return null;
            }
            else if (_window.Owner is ShaderEditorModule)
            {
                return null;
            }
            else if (_window.Owner is FontEditor)
            {
                return (_window.Owner as FontEditor).Font?.id;
            }
            else if (_window.Owner is Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.TimeLineEditor.TimeLineEditorModule).Timeline?.id;
            }
            else if (_window.Owner is Plugins.CorePlugins.ObjectEditor.ObjectEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.ObjectEditor.ObjectEditorModule).ObjectResource?.id;
            }
            else if (_window.Owner is RoomEditorModule)
            {
                return (_window.Owner as RoomEditorModule).RoomId;
            }
            else if (_window.Owner is ImageEditorModule)
            {
                return (_window.Owner as ImageEditorModule).SpriteResource?.id;
            }
            else if (_window.Owner is NotesEditor)
            {
                return null;
            }
            else if (_window.Owner is Plugins.CorePlugins.Extensions.ExtensionEditorModule)
            {
                return (_window.Owner as Plugins.CorePlugins.Extensions.ExtensionEditorModule).Extension?.id;
            }
            else if (_window.Owner is GameOptionsDialog)
            {
                return (_window.Owner as GameOptionsDialog).Options?.id;
            }
            else
            {
                // Ownerless document windows report the active tab's associated resource, or null
                // when the tab is not a DocumentTabItem.
                GUI.Gadgets.Documents.DocumentWindow dw = _window as GUI.Gadgets.Documents.DocumentWindow;
                if (dw != null)
                {
                    GUI.Gadgets.Documents.DocumentTabItem tab = dw.GetActiveTabControl().ActiveTab as GUI.Gadgets.Documents.DocumentTabItem;
                    return tab?.AssociatedResource;
                }
            }
            return null;
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// A left-button selection restores the row's bookmark and a right-button one opens the
        /// row's context menu; an index of -1 means nothing is selected and is ignored.
        /// </summary>
        private void OnSelectionChange(GUIBase _gadget, int _listIndex)
        {
            if (eMouseButtons.Left == WindowManager.MouseButtons)
            {
                RecentWindowInfo info = _gadget.Tag as RecentWindowInfo;

                if (info == null || -1 == _listIndex) return;
                
                if (info.bookmark != null)
                {
                    Command.execute("restore_bookmark", info.bookmark);
                }
            }
            else if (eMouseButtons.Right == WindowManager.MouseButtons)
            {
                _gadget.ContextMenu.ActivateMenuAtMousePos(_gadget);
            }
        }

        [Function("recentwindows_clear_all", "", "Clear the list out", "command")]
        public void OnClearAll()
        {
            // Handlers are detached while the rows, and so their Tags, still exist; mWindows is
            // cleared even when the list is already destroyed.
            if (!mList.Destroyed)
            {
                foreach (GUIBase gui in mList.Items)
                {
                    RecentWindowInfo info = gui.Tag as RecentWindowInfo;
                    if (info != null)
                    {
                        info.RemoveHandlers();
                    }
                }
                
                mList.RemoveAllListItems(true);
            }

            mWindows.Clear();
        }

        [Function("recentwindows_remove_item", "", "Remove the selected item", "command")]
        public void OnRemoveItem()
        {
            // Iterates a copy, since each forced close removes the row from the selection.
            foreach (GUIBase item in mList.GadgetSelections.ToList())
            {
                WindowClosed(item.Tag as RecentWindowInfo,true);
            }
        }

        [Function("recentwindows_move_to_top", "", "Move the selected item to the top of the list", "command")]
        public void OnMovetoTop()
        {
            // Moving each item to index 0 in reverse keeps the selected items in their
            // GadgetSelections order at the top: with [A, B], B moves first, then A lands above
            // it.
            List<GUIBase> selections = mList.GadgetSelections.ToList();
            selections.Reverse();
            foreach (GUIBase item in selections)
            {
                mList.MoveListItem(item, 0);
            }
        }

        private void SaveProjectLayout(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _layoutNode)
        {
            // Saved under the "RecentWindowsWindow" name that LoadProjectLayout reads back.
            WindowInfo info = new WindowInfo(mWindow, "RecentWindowsWindow");
            info.SaveLayout(_xmlDoc, _layoutNode);
        }

        private void LoadProjectLayout(System.Xml.XmlNode xmlNode)
        {
            WindowInfo info = new WindowInfo("RecentWindowsWindow");
            // Geometry is applied only when a saved layout was found; dock state is restored
            // either way.
            if (info.LoadLayout(xmlNode) != null)
            {
                mWindow.Left = info.left;
                mWindow.Top = info.top;
                mWindow.Width = info.width;
                mWindow.Height = info.height;
            }
            mIde.RestoreDockState(mWindow);
        }

        [Function("close_recent_windows", "close_project_layout", "Close recent windows window", "function")]
        public void close_recent_windows()
        {
            Shutdown();
        }

        [Function("set_bookmark", "", "Set a bookmark", "function")]
        public Bookmark SetBookmark()
        {
            // Bookmarks the active gadget, or the active window when no gadget is active, with
            // this module as owner.
            return new Bookmark()
            {
                _gadget = mIde.WindowManager.ActiveGadget ?? mIde.WindowManager.ActiveWindow,
                _owner = this
            };
        }

        #endregion

        #region Plugin events
        /// <summary>
        /// Static, so the settings exist before any instance handles focus. Any changed preference
        /// name containing "Recent Windows" reloads the whole settings object.
        /// </summary>
        static public void PluginInitialised()
        {
            PreferencesManager.Register(typeof(RecentWindowsSettings));
            mSettings = PreferencesManager.Get<RecentWindowsSettings>();

            PreferencesManager.OnChange += (List<string> _changes) => {
                if (_changes.Any((string _pref) => {
                    return _pref.Contains("Recent Windows");
                })) {
                    mSettings = PreferencesManager.Get<RecentWindowsSettings>();
                }
            };
        }

        public void Initialise(ModulePackage _ide)
        {
            mIde = _ide;

            // A second instance does not build a panel: it brings the existing one to the front
            // and deactivates itself in the plugin manager.
            if (mWindow == null)
            {
                CreateUI(mIde);
            }
            else
            {
                // Just make sure that the window is in the front.
                mIde.WindowManager.SetFocus(mWindow, true);

                // This module is now disabled from the plugin manager.
                PluginManager.DeactivatePlugin(GetType(), this);
            }

            
        }

        #region Disposal
        //
        // No continuation from the destructor - use Dispose() pattern
        //
        ~RecentWindowsModule()
        {
            Dispose(false);
        }

        //
        // Public implementation of Dispose pattern callable by consumers.
        // Suppress finalization, because our object is already destroyed.
        //
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //
        // Protected implementation of Dispose pattern.
        //
        protected virtual void Dispose(bool disposing)
        {
            // Dispose(bool) only records that disposal happened, so a second Dispose or the
            // finalizer returns at once.
            if (disposed) return;

            disposed = true;
        }

        #endregion

        #endregion
    }
}
