/*
 * Runs an editor window for one path resource per module instance. Initialise picks how to open
 * from the first parameter: a saved layout node, a bookmark, or a list of resources.
 * CreateEditorWindow then builds the window, binds the path, creates the spline editor, wires the
 * point list box and registers layout saving and bookmarks. A static map from path to window is
 * shared by all instances, so a path that is already open gets its window focused instead of a
 * second editor. Changes to the path's name or points flow back through PathController_OnChange to
 * refresh the title bar and rebuild the list. Closing the window unregisters shortcuts, clears the
 * path and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.SplineEd;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.CommonPluginFunctionality;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.PathEditor
{
    [global::CorePlugins.Attributes.Module("Path Editor", "Handle editing of paths")]
    internal sealed class PathEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor, IPathEditorModule
    {
        /// <summary>
        /// Property names that the path passes to its change watchers; PathController_OnChange
        /// compares against these to pick a refresh.
        /// </summary>
        private const string NAME_PROPERTY = "name";
        private const string POINTS_PROPERTY = "points";

        /// <summary>
        /// Name of the window layout created for the editor.
        /// </summary>
        private const string PATHEDITOR_LAYOUT = "PathEditor";
        /// <summary>
        /// XML element name written by SaveProjectLayout and read back on project load;
        /// PATHEDITOR_SERIALIZED_ID is the attribute that holds the path's name.
        /// </summary>
        private const string PATHEDITOR_SERIALIZED = "PathEditor";
        private const string PATHEDITOR_SERIALIZED_ID = "pathId";
        /// <summary>
        /// Layout instantiated once per path point to make a row in the point list box.
        /// </summary>
        private const string PATHEDITOR_LISTITEM_LAYOUT = "PathEditor_ListBoxItem";

        public WeakEvent<OnCloseDelegate> OnClose { get { return m_OnClose; } }

        /// <summary>
        /// Holds a single entry, the current path, which is null when no path is bound.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new ResourceBase[] { this.CurrentPath };
        }

        public string OpenCommand
        {
            get { return "open_path_editor"; }
        }

        public GMPath CurrentPath
        {
            get { return m_currentPath; }
            // Swapping paths moves the change and delete subscriptions from the old path to the
            // new one, so events from a previous path no longer reach this instance.
            set
            {
                if (m_currentPath != null)
                {
                    m_currentPath.StopWatchingForChange(PathController_OnChange);
                    m_currentPath.OnDeleted -= PathController_OnDelete;
                }

                m_currentPath = value;

                if (m_currentPath != null)
                {
                    GMPath path = m_currentPath;
                    // Precision is clamped to a minimum of 1, so a stored 0 or -3 becomes 1 before
                    // editing starts.
                    if (path.precision <= 0) path.precision = 1;
                    path.StartWatchingForChange(PathController_OnChange);
                    path.OnDeleted += this.PathController_OnDelete;
                    UpdateWindowTitleBar();
                }
                
                // The window is always unbound first and rebound only for a non-null path, so
                // assigning null leaves the window with no model object.
                if (m_currentWindow != null)
                {
                    m_currentWindow.UnbindModelObject();
                    if (m_currentPath != null)
                        m_currentWindow.BindModelObject(PathResource);
                }
            }
        }

        private GMPath m_currentPath;

        public ModulePackage ModulePackage { get; private set; }

        public ModulePackage Package
        {
            get { return this.ModulePackage; }
        }

        private IBookmarkManager BookmarkManager
        {
            get { return SolbeTec.IDE.BookmarkManager; }
        }

        public static SplineEditorPreferences Preferences
        {
            get { return SplineEditor.Preferences; }
        }

        private Window m_currentWindow;
        /// <summary>
        /// Static and shared by every module instance: maps each open path to its editor window.
        /// Entries are added in CreateEditorWindow and removed when the window begins closing.
        /// Dictionary.Add throws on a duplicate key, so callers check this map before opening a new
        /// window.
        /// </summary>
        private static readonly Dictionary<GMPath, Window> OpenPathEditors = new Dictionary<GMPath, Window>();
        private bool m_disposed;

        /// <summary>
        /// Same value as CurrentPath; the change and delete handlers compare event senders against
        /// it.
        /// </summary>
        private GMPath PathResource
        {
            get { return m_currentPath; }
        }

        private ListBox m_listBox;
        private PathSplineEditor m_splineEditor;
        private TextBox m_nameTextBox;
        private Shortcut[] m_shortcuts;
        /// <summary>
        /// Re-entrancy guards for two-way selection sync. m_ignoreAnchors stops spline selection
        /// events while the list box drives the selection; m_ignoreListBoxEvent stops list box
        /// events while the spline drives it.
        /// </summary>
        private bool m_ignoreAnchors;
        private bool m_ignoreListBoxEvent;

        /// <summary>
        /// Deactivates the module at once when there is no package or parameter array. Shortcuts
        /// are registered before the first parameter is inspected, which is why every failed branch
        /// below must remove them again.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            this.ModulePackage = _ide;

            if (this.ModulePackage == null || this.ModulePackage.Params == null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(PathEditorModule), this);
                return;
            }

            m_shortcuts = AddShortcuts();

            if (_ide.Params[0] is XmlNode data)
            {
                LoadProjectLayout(data);
                return;
            }

            if (_ide.Params[0] is PathBookmark pathBookmark)
            {
                GetBookmark(pathBookmark);
                return;
            }

            // Each resource is cast to GMPath in the loop. Paths that already have a window are
            // only focused and panned to; the rest are collected for opening.
            if (_ide.Params[0] is IReadOnlyList<ResourceBase> _resources)
            {
                List<GMPath> paths = new List<GMPath>();
                foreach (GMPath path in _resources)
                {
                    if (OpenPathEditors.TryGetValue(path, out Window window))
                    {
                        _ide.WindowManager.SetFocus(window, true, false, false);
                        _ide.WindowManager.PanToGadget(window);
                    }
                    else
                    {
                        paths.Add(path);
                    }
                }

                if (paths.Count > 0)
                {
                    // A TabItem in the third parameter slot chooses the workspace; otherwise the
                    // current workspace is used.
                    TabItem tabItem = _ide.Params.Length > 2 && _ide.Params[2] is TabItem
                        ? (TabItem)_ide.Params[2]
                        : _ide.WindowManager.CurrentWorkspace;
                    // This instance holds only one path, so it opens the first one. Each remaining
                    // path is sent back through the open_path_editor command with the same
                    // workspace.
                    CreateEditorWindow(paths[0], tabItem);

                    foreach (GMPath resource in paths.Skip(1))
                    {
                        Command.execute("open_path_editor", new List<GMPath>() { resource }, null, tabItem);
                    }

                    return;
                }
            }

            // Reached when the parameter type is not recognised, or when every requested path
            // already had an open window. In both cases the module unregisters its shortcuts and
            // deactivates itself.
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(PathEditorModule), this);
        }
        
        
        /// <summary>
        /// Delete and Backspace both map to Key_Delete. AddShortcut returns null for a hotkey name
        /// it cannot resolve.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>()
            {
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Delete"), Key_Delete),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Backspace"), Key_Delete),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Pan To"), Key_PanToPath),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Reverse Path"), Key_ReversePath),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Mirror Path"), Key_MirrorPath),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Flip Path"), Key_FlipPath),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Toggle Snap to Grid"), Toggle_SnapToGrid),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Rename"), Rename),
                AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Shift Path"), ShiftPath),
            };

            // Nulls from unresolved hotkeys are dropped, so every element in the stored array is a
            // registered shortcut that RemoveShortcuts can unregister.
            shortcuts.RemoveAll(shortcut => shortcut == null);

            return shortcuts.ToArray();
        }

        /// <summary>
        /// Accepts null because m_shortcuts is set to null after the first removal, and the close
        /// handler can run more than once.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            foreach (Shortcut shortcut in shortcuts)
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            }
        }

        [PluginFunction("pan_area_zoomin", "", "zoom in pan area", "command", null)]
        public void PanAreaZoomIn()
        {
            if (m_splineEditor != null)
                m_splineEditor.ZoomIn();
        }

        [PluginFunction("pan_area_zoomout", "", "zoom out pan area", "command", null)]
        public void PanAreaZoomOut()
        {
            if (m_splineEditor != null)
                m_splineEditor.ZoomOut();
        }

        [PluginFunction("pan_area_reset", "", "zoom reset pan area", "command", null)]
        public void PanAreaZoomReset()
        {
            if (m_splineEditor != null)
                m_splineEditor.ZoomReset();
        }

        /// <summary>
        /// Deletes the selected points, then selects the point just before the index that
        /// DeleteSelected returns. For example, a return of 3 selects point 2; a return of 0
        /// selects nothing.
        /// </summary>
        [PluginFunction("delete_points", "", "remove selected points from the path", "command", null)]
        public void Key_Delete()
        {
            if (m_splineEditor == null || CurrentPath == null)
                return;

            if (m_splineEditor != null)
            {
                int nextPoint = m_splineEditor.DeleteSelected();
                nextPoint--;
                if (nextPoint >= 0)
                    m_splineEditor.SelectPoint(nextPoint);
            }
        }

        [PluginFunction("pan_path", "", "pan to the path", "command", null)]
        public void Key_PanToPath()
        {
            if (m_splineEditor != null)
                m_splineEditor.PanToSpline();
        }

        [PluginFunction("reverse_path", "", "reverse the path", "command", null)]
        public void Key_ReversePath()
        {
            if (m_splineEditor != null)
                m_splineEditor.Reverse();
        }

        [PluginFunction("mirror_path", "", "mirror the path", "command", null)]
        public void Key_MirrorPath()
        {
            if (m_splineEditor != null)
                m_splineEditor.Mirror();
        }

        [PluginFunction("flip_path", "", "flip the path", "command", null)]
        public void Key_FlipPath()
        {
            if (m_splineEditor != null)
                m_splineEditor.Flip();
        }

        [PluginFunction("toggle_snap_to_grid", "", "Toggle snap to grid", "command", null)]	
        public void Toggle_SnapToGrid()
        {
            if (m_splineEditor != null)
                m_splineEditor.ToggleSnapToGrid();
        }

        /// <summary>
        /// Has no PluginFunction attribute, so it is reached through the Shift Path shortcut. It
        /// hands the window manager to the spline editor.
        /// </summary>
        public void ShiftPath()
        {
            m_splineEditor?.ShiftPath(ModulePackage.WindowManager);
        }

        /// <summary>
        /// Moves focus to the name box and selects its whole text, so the next typing replaces the
        /// name.
        /// </summary>
        [PluginFunction("path_editor_rename", "", "Rename a path", "command", null)]
        public void Rename()
        {
            if (m_nameTextBox != null)
            {
                ModulePackage.WindowManager.SetFocus(m_nameTextBox, true, false, false);
                m_nameTextBox.SelectAll();
            }
        }

        /*
         * Private Module Functions
         */

        private void PathEditorWindow_OnCloseBegin()
        {
            if (m_disposed)
            {
                return;
            }

            // Looks the entry up by window rather than by path, iterating over a snapshot of the
            // map while removing from it.
            foreach (KeyValuePair<GMPath, Window> kv in OpenPathEditors.ToList())
            {
                if (kv.Value == m_currentWindow)
                {
                    OpenPathEditors.Remove(kv.Key);
                    break;
                }
            }
            
            // Clearing CurrentPath detaches the path's change and delete handlers before the
            // module deactivates.
            CurrentPath = null;
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);

            // Close listeners are notified last, after the map entry, path binding and shortcuts
            // have been cleared.
            if (m_OnClose.HasListeners)
            {
                m_OnClose.Throw();
            }
        }

        /// <summary>
        /// Ignores events from any object other than the bound path and property names other than
        /// name and points.
        /// </summary>
        private void PathController_OnChange(object _sender, string _property)
        {
            if (_sender == null || _sender != PathResource || _property == null)
                return;

            if (_property == NAME_PROPERTY)
            {
                UpdateWindowTitleBar();
            }
            else if (_property == POINTS_PROPERTY)
            {
                UpdatePointsListBox();
            }
        }

        /// <summary>
        /// Rebuilds the list in the path's point order, so row index i always matches point index
        /// i. The selection sync and ScrollToAnchor rely on that. Rows are reused when their Tag is
        /// the same point object, and new rows are made only for new points.
        /// </summary>
        private void UpdatePointsListBox()
        {
            if (m_listBox == null)
                return;

            if (CurrentPath == null || PathResource.points == null)
                return;

            List<GUIBase> previousItems = m_listBox.Items.ToList();
            m_listBox.RemoveAllListItems(false);

            foreach (PathPoint point in PathResource.points.ToList())
            {
                GUIBase listBoxItem = previousItems.FirstOrDefault(_i => _i.Tag == point);
                if (listBoxItem == null)
                {
                    listBoxItem = CreateNewListBoxItem(point);

                    // Double-clicking the x, y or speed label scrolls the spline view to this
                    // row's current index, which is looked up at click time so it stays right
                    // after reordering.
                    Action scrollTo = () =>
                    {
                        m_splineEditor.ScrollToAnchor(m_listBox.GetListItemIndex(listBoxItem));
                    };
                    var posX = listBoxItem.FindGadget("pointitem_editable_x");
                    var posY = listBoxItem.FindGadget("pointitem_editable_y");
                    var spd = listBoxItem.FindGadget("pointitem_editable_speed");

                    posX.OnMouseLeftDoubleClick.DoEveryTime((x, y, button) => scrollTo());
                    posY.OnMouseLeftDoubleClick.DoEveryTime((x, y, button) => scrollTo());
                    spd.OnMouseLeftDoubleClick.DoEveryTime((x, y, button) => scrollTo());
                }

                m_listBox.AddListItem(listBoxItem);
            }

            // Rows left over from the previous build belong to deleted points and are destroyed.
            List<GUIBase> currentItems = m_listBox.Items.ToList();
            IEnumerable<GUIBase> deletedItems = previousItems.Except(currentItems);
            // Records whether any gadget had focus before destroying rows. If a destroyed row held
            // it and focus is now empty, focus is handed to the list box so keyboard shortcuts
            // keep a target.
            var focusSlot = ModulePackage.WindowManager.ActiveGadget != null;
            foreach (var deletedItem in deletedItems)
            {
                deletedItem.Destroy();
            }

            if (ModulePackage.WindowManager.ActiveGadget == null && focusSlot)
            {
                ModulePackage.WindowManager.SetFocus(m_listBox, true, false, false);
            }

            // Called directly with null arguments to reapply the spline's anchor selection to the
            // freshly rebuilt rows.
            SelectedAnchorsOnCollectionChanged(m_splineEditor, null);
        }

        /// <summary>
        /// Takes the first gadget of the row layout. The Tag links the row to its point so
        /// UpdatePointsListBox can reuse it later.
        /// </summary>
        private GUIBase CreateNewListBoxItem(PathPoint _point)
        {
            GUIBase listItem = (GUIBase)ModulePackage.WindowManager.CreateLayout(PATHEDITOR_LISTITEM_LAYOUT)[0];
            listItem.Tag = _point;
            listItem.BindModelObject(_point);

            Label posX = listItem.FindGadget<Label>("pointitem_editable_x");
            Label posY = listItem.FindGadget<Label>("pointitem_editable_y");
            Label spd = listItem.FindGadget<Label>("pointitem_editable_speed");

            // Each label's context menu gets an Edit entry, when present, that starts in-place
            // editing of that label.
            MenuEntry edit = posX.ContextMenu.FindGadget<MenuEntry>("menu_edit");
            if (edit != null)
            {
                edit.OnButtonClick.DoEveryTime(delegate { posX.EditLabelInPlace(true); });
            }

            edit = posY.ContextMenu.FindGadget<MenuEntry>("menu_edit");
            if (edit != null)
            {
                edit.OnButtonClick.DoEveryTime(delegate { posY.EditLabelInPlace(true); });
            }

            edit = spd.ContextMenu.FindGadget<MenuEntry>("menu_edit");
            if (edit != null)
            {
                edit.OnButtonClick.DoEveryTime(delegate { spd.EditLabelInPlace(true); });
            }

            m_listBox.AttachSubGadgetMouseEvents(posX, listItem);
            m_listBox.AttachSubGadgetMouseEvents(posY, listItem);
            m_listBox.AttachSubGadgetMouseEvents(spd, listItem);

            // Finishing an edit raises a points change on the path. That comes back through
            // PathController_OnChange and rebuilds the list, with this row kept because its Tag is
            // unchanged.
            posX.OnEditComplete.DoEveryTime((x, y) => PathResource?.Throw_Change(POINTS_PROPERTY));
            posY.OnEditComplete.DoEveryTime((x, y) => PathResource?.Throw_Change(POINTS_PROPERTY));
            spd.OnEditComplete.DoEveryTime((x, y) => PathResource?.Throw_Change(POINTS_PROPERTY));

            return listItem;
        }

        /// <summary>
        /// Starts in-place editing of the x label on the row at _index. The index must lie within
        /// the list's current rows.
        /// </summary>
        public void EditPoint(int _index)
        {
            GUIBase listItem = m_listBox.Items[_index];
            if (listItem == null)
                return;

            Label posX = listItem.FindGadget<Label>("pointitem_editable_x");
            if (posX == null)
                return;

            ModulePackage.WindowManager.SetFocus(posX, true, false, false);
            posX.EditLabelInPlace(true);
            posX.OnEditComplete.DoOnce((x, y) => PathResource.Throw_Change(POINTS_PROPERTY));
        }

        /// <summary>
        /// The window title is filled from localisation with the path name as its argument, so a
        /// rename changes the title without rebuilding the window.
        /// </summary>
        private void UpdateWindowTitleBar()
        {
            if (CurrentPath != null && m_currentWindow != null)
            {
                m_currentWindow.WindowTitleBar.LocalisationArguments = new[] { CurrentPath.name };
            }
        }

        /// <summary>
        /// When the bound path is deleted, the binding is cleared first, then the window is closed
        /// with the Cancel reason, which runs the usual close handling.
        /// </summary>
        private void PathController_OnDelete(object _sender)
        {
            if (_sender == PathResource)
            {
                CurrentPath = null;
                m_currentWindow.Close(eWindowCloseReason.Cancel);
            }
        }

        /// <summary>
        /// Writes a PathEditor element with the path name as pathId, plus the pan area and, when
        /// the window is in one, the workspace chain. The path is stored by name, so on load it is
        /// matched by name.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (CurrentPath == null)
                return;

            XmlElement xmlElem = _xmlDoc.CreateElement(PATHEDITOR_SERIALIZED);
            _layoutNode.AppendChild(xmlElem);

            xmlElem.SetAttribute(PATHEDITOR_SERIALIZED_ID, CurrentPath.name);

            PanAreaInfo panAreaInfo = new PanAreaInfo(m_splineEditor, "PanArea");
            panAreaInfo.SaveLayout(_xmlDoc, xmlElem);

            WorkspaceChain chain = ModulePackage.WindowManager.FindParentChain(m_currentWindow);
            if (chain != null)
            {
                WorkspaceChainInfo chainInfo = new WorkspaceChainInfo(chain, "WorkspaceChain");
                chainInfo.SaveLayout(_xmlDoc, xmlElem);
            }
        }

        /// <summary>
        /// Applies zoom and pan offsets from a PanArea child node. It needs m_splineEditor, so it
        /// runs only after CreateEditorWindow.
        /// </summary>
        private void RestoreLayout(XmlNode _xmlNode)
        {
            PanAreaInfo panAreaInfo = new PanAreaInfo("PanArea");
            foreach (XmlNode elem in _xmlNode.ChildNodes)
            {
                if ("PanArea" == elem.LocalName)
                {
                    panAreaInfo.LoadLayout(elem);

                    m_splineEditor.Zoom = panAreaInfo.zoom;
                    m_splineEditor.Layout.ClipOffsetX = panAreaInfo.pan.x;
                    m_splineEditor.Layout.ClipOffsetY = panAreaInfo.pan.y;
                }
            }
        }

        /// <summary>
        /// Reads the path name and workspace chain now, but finds the path and opens the window
        /// only once the IDE finishes restoring the layout.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode rootNode = _xmlNode;
            string pathName = null;

            if (rootNode.Attributes == null)
            {
                return;
            }

            XmlAttribute comboAttribute = rootNode.Attributes[PATHEDITOR_SERIALIZED_ID];
            if (comboAttribute != null)
            {
                pathName = comboAttribute.Value;
            }

            // The workspace is captured before the deferral, so the window opens in the workspace
            // that was current when loading began.
            TabItem currentWorkspace = ModulePackage.WindowManager.CurrentWorkspace;

            XmlNode workspacechainInfo = rootNode.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;
            if (workspacechainInfo != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(workspacechainInfo);    
            }
            
            IDE.OnCompleteLayoutRestoreDo(delegate
            {
                // Finds the first project path whose name equals the saved pathId. A missing
                // project, missing attribute or unmatched name leads to deactivation.
                GMPath path = ProjectInfo.Current?
                    .GetResourcesByType<GMPath>()?.Find(x => x.name == pathName) as GMPath;
                if (path != null)
                {
                    // Passes true so the one-time zoom reset on window restore is skipped; the
                    // saved zoom and pan are then applied by RestoreLayout.
                    CreateEditorWindow(path, currentWorkspace, chainInfo, true);
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }

                RestoreLayout(rootNode);
            });
        }

        /// <summary>
        /// Returns m_currentWindow even when the layout does not start with a Window, so the result
        /// can be null or an earlier window.
        /// </summary>
        private Window CreateEditorWindow(GMPath _resource, TabItem _workspace, WorkspaceChainInfo _chainInfo = null, bool _wasBookmarked = false)
        {
            List<IGadget> layout = ModulePackage.WindowManager.CreateLayout(PATHEDITOR_LAYOUT);
            if (layout != null && (layout[0] is Window w))
            {
                // The window is stored before CurrentPath is assigned so that the setter can bind
                // the path to it and set its title.
                m_currentWindow = w;

                CurrentPath = _resource;

                // The grid settings key is the path name, so grid options are looked up per path
                // name.
                m_splineEditor = new PathSplineEditor(this, CurrentPath, m_currentWindow);
                m_splineEditor.GridSettingsKey = _resource.name;
                m_splineEditor.SelectedAnchors.CollectionChanged += SelectedAnchorsOnCollectionChanged;
                
                if (!_wasBookmarked)
                {
                    // bookmarked editors do not set these values, defaults are saved
                    m_currentWindow.OnRestoreWindow.DoOnce(() => m_splineEditor.ResetZoom());
                }
                
                m_splineEditor.ZoomWidget.ConvertGadgetShortcutsToModuleShortcuts(this);

                // Finds the list box and name box. This must happen before UpdatePointsListBox at
                // the end, which returns early while m_listBox is null.
                SubscribeToEditorGadgets(m_currentWindow);
                
                m_currentWindow.OnCloseBegin.DoEveryTime(PathEditorWindow_OnCloseBegin);
                m_currentWindow.OnDestroyed.DoEveryTime(_reason => PathEditorWindow_OnCloseBegin());
                
                // Adds the window to the workspace, then focuses it and pans to it.
                ModulePackage.WindowManager.AddChainRoot(m_currentWindow, _workspace);
                ModulePackage.WindowManager.SetFocus(m_currentWindow, true, false, false);
                ModulePackage.WindowManager.PanToGadget(m_currentWindow);

                if (_chainInfo != null)
                {
                    ModulePackage.WindowManager.FindParentChain(m_currentWindow).RestoreWorkspaceChainInfo(_chainInfo);
                }

                ProjectLayout.RegisterForSave(m_currentWindow, this, SaveProjectLayout, "open_path_editor");
                Command.execute("register_bookmark_type", this, "open_path_editor");
                // Reapplies any active bookmarks that point to this path onto the new window.
                BookmarkManager?.ApplyActiveBookmarks<PathBookmark>(
                    m_currentWindow,
                    bm => (bm as PathBookmark)._pathId == _resource);

                OpenPathEditors.Add(_resource, m_currentWindow);
                
                UpdatePointsListBox();
                
            }
            return m_currentWindow;
        }

        private void OnConfigChanging(string _newcfg, string _oldcfg)
        {
        }

        /// <summary>
        /// Clears the list selection with index -1, then adds each selected anchor index as a list
        /// row. m_ignoreListBoxEvent is held true meanwhile so these list changes do not feed back
        /// into the spline selection.
        /// </summary>
        private void SelectedAnchorsOnCollectionChanged(object _sender, NotifyCollectionChangedEventArgs _notifyCollectionChangedEventArgs)
        {
            if (m_splineEditor == null)
                return;

            if (m_ignoreAnchors)
                return;

            m_ignoreListBoxEvent = true;
            m_listBox.SelectListItem(-1, true);
            foreach (int selectedAnchor in m_splineEditor.SelectedAnchors)
            {
                m_listBox.SelectListItem(selectedAnchor, false);
            }

            m_listBox.RequireRender = true;
            m_ignoreListBoxEvent = false;
        }

        /// <summary>
        /// Mirrors the list selection onto the spline: clears the spline selection, then selects
        /// each selected row's index. m_ignoreAnchors suppresses the echo from the spline's anchor
        /// collection.
        /// </summary>
        private void ListBoxGadgetSelectedOrDeselected()
        {
            if (m_ignoreListBoxEvent || m_splineEditor == null)
                return;

            m_ignoreAnchors = true;
            m_splineEditor.DeselectSelected();
            foreach (int selectedList in m_listBox.GadgetSelections.Select(_item => m_listBox.GetListItemIndex(_item)))
            {
                m_splineEditor.SelectPoint(selectedList);
            }

            m_ignoreAnchors = false;
        }

        /// <summary>
        /// Any list value change, whether a selection or a deselection, resyncs the spline
        /// selection from the list.
        /// </summary>
        private void SubscribeToEditorGadgets(GUIBase _base)
        {
            m_listBox = _base.FindGadget<ListBox>("listbox_points");
            m_listBox.OnValueChanged.DoEveryTime(_ => ListBoxGadgetSelectedOrDeselected());

            m_nameTextBox = _base.FindGadget<TextBox>("name_textbox");
        }

        /// <summary>
        /// Captures the focused gadget, or else the active window, together with the current path
        /// and a snapshot of the spline view's pan and zoom.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function", null)]
        public PathBookmark SetBookmark()
        {
            return new PathBookmark
            {
                _gadget = ModulePackage.WindowManager.ActiveGadget ?? ModulePackage.WindowManager.ActiveWindow,
                _owner = this,
                _pathId = m_currentPath,
                _panArea = new PanAreaInfo(m_splineEditor, "PanArea")
            };
        }

        /// <summary>
        /// Has three outcomes. If the bookmark's path is already bound here, only the view is
        /// restored. If the path is open in another editor, the bookmark is forwarded there and
        /// this instance deactivates. Otherwise a window is opened and the method calls itself,
        /// which then takes the first branch.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            if (!(_bookmark is PathBookmark pathBookmark))
            {
                return;
            }

            // Returns before updating the bookmark's owner, so that update is done by the outer
            // call that opened or found the window.
            if (m_currentPath != null && pathBookmark._pathId == m_currentPath)
            {
                m_splineEditor.RestorePanAreaInfo(pathBookmark._panArea);
                return;
            }

            if (pathBookmark._pathId != null && OpenPathEditors.TryGetValue(pathBookmark._pathId, out Window window))
            {
                // get path editor by bookmark
                ModulePackage.WindowManager.SetFocus(window, true, false, false);
                ModulePackage.WindowManager.PanToGadget(window);

                (window.Owner as PathEditorModule)!.GetBookmark(_bookmark);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                // open path editor by bookmark
                TabItem currentWorkspace = ModulePackage.WindowManager.CurrentWorkspace;
                if (pathBookmark._pathId != null)
                {
                    window = CreateEditorWindow(pathBookmark._pathId, currentWorkspace, null, true);
                    GetBookmark(_bookmark);
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
            }

            // After the forwarding or opening branch, the bookmark is re-owned by the module that
            // holds the window, then reported through update_bookmark.
            pathBookmark._owner = window.Owner;

            Command.execute("update_bookmark", pathBookmark);
        }

        /// <summary>
        /// Bookmark for a path editor view. Equality and hash depend only on the path, so two
        /// bookmarks on the same path compare equal whatever their pan area.
        /// </summary>
        public class PathBookmark : Bookmark, IEquatable<PathBookmark>
        {
            private GMPath m_pathId;
            public PanAreaInfo _panArea;

            public GMPath _pathId
            {
                get { return m_pathId;}
                set
                {
                    // The value passes through the base class's Preprocess. A result that is not a
                    // GMPath is stored as null.
                    m_pathId = Preprocess(value) as GMPath;
                }
            }

            public override ResourceBase InspectableResource
            {
                get { return m_pathId; }
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as PathBookmark);
            }

            public override int GetHashCode()
            {
                // A null path hashes to 0, which matches Equals treating two null-path bookmarks
                // as equal.
                return _pathId?.GetHashCode() ?? 0;
            }

            public bool Equals(PathBookmark _rhs)
            {
                if (_rhs is null)
                {
                    return false;
                }

                if (ReferenceEquals(this, _rhs))
                {
                    return true;
                }

                if(_pathId == _rhs._pathId)
                {
                    return true;
                }

                return false;
            }
        }

        #region IDisposable
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PathEditorModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the managed pass detaches the anchor-selection handler and marks the instance
        /// disposed. After that, PathEditorWindow_OnCloseBegin returns immediately.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
            {
                return;
            }

            if (_alsoManaged)
            {
                if (m_splineEditor?.SelectedAnchors != null)
                {
                    m_splineEditor.SelectedAnchors.CollectionChanged -= SelectedAnchorsOnCollectionChanged;
                }
                
                m_disposed = true;
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Close listeners are held through a WeakEvent and raised at the end of close handling.
        /// </summary>
        private readonly WeakEvent<OnCloseDelegate> m_OnClose = new WeakEvent<OnCloseDelegate>();
        #endregion
        #region Keys
        /// <summary>
        /// Logs a critical message and returns null when the hotkey name was not found. Otherwise
        /// it registers a shortcut tied to this module as its context.
        /// </summary>
        private Shortcut AddShortcut(Hotkey hotkey, Action action)
        {
            if (hotkey == null)
            {
                Log.WriteLine(eLog.Critical, "Error registering shortcut in PathEditorModule - hotkey was null");
                return null;
            }
            ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }
        #endregion
    }
}
