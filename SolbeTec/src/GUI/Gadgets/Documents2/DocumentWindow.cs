/*
 * Hosts code-editor tabs in a window whose grid holds one or more side-by-side columns, each
 * column being a TabControl, either as a floating window chained to a workspace or as a fullscreen
 * window filling a workspace tab. Tabs arrive by opening resources, by dropping resource-tree
 * items or tabs from other windows, and by moving every tab into a new fullscreen editor. Static
 * lists of fullscreen editors and of the last focused windows let later opens reuse a window, and
 * Destroy clears this window from all of them. The title follows the tabs through add, remove and
 * label-change events. The layout is written to XML and rebuilt from it, with tab creation
 * deferred until the project has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Core.CoreOS.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Documents2
{
    public class DocumentWindow : Window
    {
        delegate void RestoreFromLayoutFn(XmlNode _node, object _args);
        /// <summary>
        /// Set by DocumentTabFocused only when a fullscreen window's editor gains focus, and
        /// cleared by Destroy; FindOrCreateFullScreenEditor tries it before any other fullscreen
        /// window.
        /// </summary>
        private static DocumentWindow ms_lastFocusedFullscreenEditor = null;
        /// <summary>
        /// Last window of either kind whose text editor gained focus; LastFocusedDocumentWindow
        /// falls back to it when the current workspace holds no fullscreen editor.
        /// </summary>
        private static DocumentWindow ms_lastFocusedEditor = null;
        /// <summary>
        /// A fullscreen window joins this list in InitWindow and leaves it in Destroy;
        /// FindOrCreateFullScreenEditor scans it in creation order.
        /// </summary>
        private static List<DocumentWindow> ms_fullScreenEditors = new();

        private Grid m_grid;
        /// <summary>
        /// Holds one control per grid column, index for index. AddTabControl appends, AddColumn
        /// always inserts at the end and RemoveColumn drops the last entry, so m_tabControls[i]
        /// stays column i's control and GetTabControl can index it by column.
        /// </summary>
        private List<TabControl> m_tabControls = new List<TabControl>();
        private ContextMenu m_emptyPanelContextMenu;
        private string m_tabControlStyleName;

        public bool CloseIfEmpty { get; set; } = true;
        public string UserTitle { get; internal set; }
        private bool m_bFullscreen;
        /// <summary>
        /// Rewritten when a tab is selected or focused and when columns are added or removed.
        /// IndexOf yields -1 for a control not in the list, so readers go through ActiveColumn,
        /// which checks the range.
        /// </summary>
        private int m_activeColumn;
        /// <summary>
        /// Name under which saved layout entries are dispatched back to RestoreFromLayout;
        /// Initialise registers the command and both constructors can register windows for saving
        /// under it.
        /// </summary>
        private const string Command_RestoreLayout = "DocumentWindow2_RestoreLayout";

        public DocumentWindow(bool _saveLayout = true, string _tabControlStyle = null)
        {
            this[1,1].LayoutID = new LayoutID(ClientPanelID);
            StyleName = "fullscreen_editor_window";
            m_tabControlStyleName = _tabControlStyle;
            // InitWindow reads m_bFullscreen to add the window to ms_fullScreenEditors and to pick
            // the fullscreen tab-control and client-panel styles, so the flag is set before the
            // call.
            m_bFullscreen = true;
            LayoutCreated();
            InitWindow();

            // Layout saving is on by default for fullscreen windows; the windowed constructor only
            // registers when the caller asks, and RestoreFromLayout registers the windowed ones it
            // rebuilds.
            if (_saveLayout)
            {
                ProjectLayout.RegisterForSave(this, null, SaveLayout, Command_RestoreLayout);
            }
        }

        /// <summary>
        /// MaximizeButton is always added to the caller's flags, and InitWindow wires
        /// OnMaximizeWindow to MenuFullScreenClick, so maximising moves every tab into a new
        /// fullscreen editor instead of enlarging this window.
        /// </summary>
        public DocumentWindow(eWindowFlags _flags, rect _hostArea = null, bool _bRegisterLayoutSave = false) : base(_flags | eWindowFlags.MaximizeButton)
        {
            StyleName = "document_window";
            m_bFullscreen = false;
            // Preference sizes are in DPI pixels and are scaled to screen pixels. With a default
            // width of 800, a conversion of 1.5, a minimum width of 400 and a host area 1000 wide,
            // the width becomes 1200, is clamped into 600..997, and ends as 997.
            float conv = GUILayout.DPIPixelToScreenConversion;
            float width = PreferencesManager.Get<int>("cloud.Text Editors.DefaultWindowWidth", false) * conv;
            float height = PreferencesManager.Get<int>("cloud.Text Editors.DefaultWindowHeight", false) * conv;

            if (_hostArea != null)
            {
                float minw = PreferencesManager.Get<int>("cloud.Text Editors.MinWindowWidth", false) * conv;
                float minh = PreferencesManager.Get<int>("cloud.Text Editors.MinWindowHeight", false) * conv;
                // The width keeps two scaled pixels of margin inside the host area, while the
                // height may use the host's full height.
                width = MathHelper.Clamp(width, minw, _hostArea.w - 2 * conv);
                height = MathHelper.Clamp(height, minh, _hostArea.h);
            }

            Width = new GUIAlignmentInput(width, eGUIAlignmentMode.Pixel);
            Height = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel);
            InitWindow();

            if (_bRegisterLayoutSave)
            {
                ProjectLayout.RegisterForSave(this, null, SaveLayout, Command_RestoreLayout);
            }
        }

        /// <summary>
        /// Drops every static reference to this window, so the static lookups stop returning it,
        /// and nulls OnTabSelected before base.Destroy tears down the children.
        /// </summary>
        public override void Destroy()
        {
            if (m_emptyPanelContextMenu != null)
            {
                m_emptyPanelContextMenu.Destroy();
            }

            ms_fullScreenEditors.Remove(this);
            if (ms_lastFocusedFullscreenEditor == this)
            {
                ms_lastFocusedFullscreenEditor = null;
            }
            if (ms_lastFocusedEditor == this)
            {
                ms_lastFocusedEditor = null;
            }

            OnTabSelected = null;
            base.Destroy();
        }

        public delegate void TabSelectedCallback(TabControl control, Documents.DocumentTabItem tabItem);
        /// <summary>
        /// Raised from each column's OnTabSelected; subscribers get the tab cast to the first-set
        /// Documents.DocumentTabItem, which is null for any other kind of tab.
        /// </summary>
        public WeakEvent<TabSelectedCallback> OnTabSelected = new WeakEvent<TabSelectedCallback>();

        public bool IsFullscreen()
        {
            return m_bFullscreen;
        }

        /// <summary>
        /// Falls back to 0 when the stored column is out of range, for example -1 from IndexOf, or
        /// 3 in a two-column grid after a column was removed.
        /// </summary>
        public int ActiveColumn
        {
            get
            {
                if (m_activeColumn < 0 || m_activeColumn >= m_grid.NumColumns)
                {
                    return 0;
                }
                return m_activeColumn;
            }
        }

        public int ColumnCount
        {
            get { return m_grid.NumColumns; }
        }

        /// <summary>
        /// The read-only wrapper is a live view, so it changes as fullscreen windows are created
        /// and destroyed.
        /// </summary>
        public static IReadOnlyList<DocumentWindow> GetFullScreenEditors()
        {
            return ms_fullScreenEditors.AsReadOnly();
        }

        /// <summary>
        /// Run once before any saved layout is restored, so that ProjectLayout can call
        /// RestoreFromLayout by the command name.
        /// </summary>
        public static void Initialise()
        {
            SolbeTec.Plugins.Command.add(new RestoreFromLayoutFn(RestoreFromLayout), Command_RestoreLayout, "", "restore document window layout", "function");
        }

        /// <summary>
        /// CTRL+PageUp runs ActiveWindowChangeTab(-1), the previous tab in the window's list, and
        /// CTRL+PageDown runs ActiveWindowChangeTab(1), the next; each command is registered from
        /// the lambda's Method and Target.
        /// </summary>
        private static void RegisterKeyBindings()
        {
            KeyboardShortcutManager.AddGlobalCommand("CTRL+PageUp", "DocWindowNextTab");
            var fnAct = new Action(() => ActiveWindowChangeTab(-1));
            SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.Attributes.Function("DocWindowNextTab",
                documentation: "doc window next tab") { method = new(fnAct.Method) }, fnAct.Target);

            KeyboardShortcutManager.AddGlobalCommand("CTRL+PageDown", "DocWindowPrevTab");
            var fnAct2 = new Action(() => ActiveWindowChangeTab(1));
            SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.Attributes.Function("DocWindowPrevTab",
                documentation: "doc window prev tab") { method = new(fnAct2.Method) }, fnAct2.Target);
        }

        /// <summary>
        /// Finds the window to act on. It uses the active window if that is a DocumentWindow;
        /// otherwise a focused TextEditorPanel leads to its tab's window, and any other active
        /// gadget leads to its first child window. When none is found, nothing happens.
        /// </summary>
        private static void ActiveWindowChangeTab(int _increment)
        {
            DocumentWindow docWin = IDE.WindowManager.ActiveWindow as DocumentWindow;
            if (docWin == null)
            {
                GUIBase activeGadget = IDE.WindowManager.ActiveGadget;
                if (activeGadget != null)
                {
                    if (activeGadget is TextEditorPanel tep)
                    {
                        TabItem docTab = tep.AssociatedTab;
                        if (docTab != null)
                        {
                            docWin = docTab.GetParentWindow() as DocumentWindow;
                        }
                    }
                    else if (activeGadget.ChildWindows.Count > 0)
                    {
                        docWin = activeGadget.ChildWindows[0] as DocumentWindow;
                    }
                }
            }

            if (docWin != null)
            {
                docWin.ChangeTab(_increment);
            }
        }

        /// <summary>
        /// Cycles through the second-set tabs of every column in GetTabList order, so stepping past
        /// the last tab of one column lands on the first tab of the next. If the active tab of the
        /// current column is not in that list, IndexOf gives -1 and nothing changes.
        /// </summary>
        private void ChangeTab(int _increment)
        {
            DocumentTabItem curTab = m_tabControls[m_activeColumn].ActiveTab as DocumentTabItem;
            List<DocumentTabItem> documentTabItems = GetTabList<DocumentTabItem>();
            int curIndex = documentTabItems.IndexOf(curTab);
            if (curIndex != -1)
            {
                // The C# remainder keeps the sign of the dividend, so negative steps need the
                // correction below. With 3 tabs, index 0 and a step of -1, (0 - 1) % 3 is -1,
                // which becomes 2, the last tab; with index 2 and a step of 1, it is 3 % 3 = 0.
                int newIndex = (curIndex + _increment) % documentTabItems.Count;
                if (newIndex < 0)
                {
                    newIndex += documentTabItems.Count;
                }

                DocumentTabItem newTab = documentTabItems[newIndex];
                newTab.TabControlGadget.ActivateTab(newTab);
                // The new tab's panel is also made the active gadget, so keyboard input follows
                // the switch instead of staying with the old editor.
                IDE.WindowManager.SetActiveGadget(newTab.TabPanel, false, false, false);
            }
        }

        private void InitWindow()
        {
            if (m_bFullscreen)
            {
                ms_fullScreenEditors.Add(this);
            }

            // Starts as a 1×1 grid; AddColumn later inserts more columns at its end.
            m_grid = new Grid(1, 1, "grid_container");
            ClientPanel.AddChildGadget(m_grid);

            // The empty-panel menu must exist before AddTabControl, which attaches it to each
            // column's client cell; Destroy disposes of it.
            m_emptyPanelContextMenu = new ContextMenu();
            AddMenuOptions(m_emptyPanelContextMenu);

            AddTabControl(0);

            // The window's own context menu gets the fullscreen entry only when the base window
            // created one.
            if (ContextMenu != null)
            {
                ContextMenu.AddLocalisedEntry("CodeWindow_Fullscreen", MenuFullScreenClick);
            }

            // These drag handlers decide what the window accepts, move tabs between columns while
            // dragging, and open dropped scripts and shaders.
            OnDragOver.DoEveryTime(OnDragOverEvent);
            OnPreviewDropTarget.DoEveryTime(OnPreviewDropTargetEvent);
            OnWillAcceptDragGadget.DoEveryTime(OnWillAcceptDragGadgetEvent);
            OnGadgetDropped.DoEveryTime(OnGadgetDroppedEvent);
            OnMaximizeWindow.DoEveryTime(MenuFullScreenClick);
        }

        internal void AddMenuOptions(ContextMenu menu)
        {
            // The separator goes in only when the menu already has entries, so the column entries
            // are not preceded by a divider in the empty-panel menu.
            if (menu.EntryCount > 0)
            {
                menu.AddSeparator();
            }

            menu.AddLocalisedEntry("CodeWindow_SingleColumn", (() => { SetColumnCount(1); }));
            menu.AddLocalisedEntry("CodeWindow_2Column", (() => { SetColumnCount(2); }));
            menu.AddLocalisedEntry("CodeWindow_3Column", (() => { SetColumnCount(3); }));
        }

        /// <summary>
        /// Lets a fullscreen editor's workspace tab take a second-set tab dragged onto it. Only the
        /// first dragged gadget is checked, both for preview and acceptance.
        /// </summary>
        private static void AttachWorkspaceTabDragHandlers(TabItem _wsTab)
        {
            _wsTab.OnPreviewDropTarget.DoEveryTime((List<GUIBase> _gadgets, float mx, float my) =>
            {
                return (_gadgets[0] is DocumentTabItem) ? _wsTab : null;
            });

            _wsTab.OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _dragGadgets, float mx, float my) =>
            {
                return _dragGadgets[0] is DocumentTabItem;
            });

            _wsTab.OnGadgetDropped.DoEveryTime((List<GUIBase> _dragGadgets, float mx, float my) =>
            {
                HandleWorkspaceTabDrop(_dragGadgets, _wsTab);
            });
        }

        /// <summary>
        /// Moves the dropped tab into column 0 of the first DocumentWindow found under the
        /// workspace panel, stores a bookmark when moving from a windowed editor into a fullscreen
        /// one, and then brings the workspace tab to the front.
        /// </summary>
        private static void HandleWorkspaceTabDrop(List<GUIBase> _dragGadgets, TabItem _wsTab)
        {
            DocumentTabItem docTab = _dragGadgets[0] as DocumentTabItem;
            if (docTab == null)
                return;

            var wins = new List<GUIBase>();
            _wsTab.TabPanel.FindGadgets(typeof(DocumentWindow), wins, true, false, true);

            if (wins.Count > 0)
            {
                TabControl destTabCon = ((wins[0] as DocumentWindow).GetTabControl(0));
                TabControl srcTabCon = docTab.TabControlGadget;
                // The transfer is skipped when the tab already sits in that control or either side
                // has no control.
                if (srcTabCon != null && destTabCon != null && srcTabCon != destTabCon)
                {
                    StoreTabBookmark(srcTabCon, destTabCon, docTab);
                    srcTabCon.TransferTab(docTab, destTabCon, true);
                    _wsTab.TabControlGadget.ActivateTab(_wsTab);
                }
            }
        }

        /// <summary>
        /// Returns null when no workspace tab could be opened. Otherwise the new fullscreen window
        /// is added to the workspace and focused, a non-null title is marked as user edited so that
        /// automatic title updates leave it alone, and focus on the workspace panel is redirected
        /// to the active editor tab.
        /// </summary>
        public static DocumentWindow CreateFullScreenWindow(TabItem _workspaceTab = null, int _desktopID = -1, string _title = null)
        {
            TabItem wsTab;
            if (_workspaceTab == null)
            {
                wsTab = IDE.WindowManager.OpenLocalisedDesktopTab("CodeWindow_Title", true, _desktopID);
            }
            else
            {
                // Don't like directly setting tab name, but not sure how else to do this
                // in a robust way without a whole work over of how this works!
                wsTab = _workspaceTab;
                wsTab.LocalisedLabel = "CodeWindow_Title";
            }

            if (wsTab == null)
            {
                return null;
            }

            // The parameterless constructor makes a fullscreen window and registers it for layout
            // saving.
            DocumentWindow win = new DocumentWindow();
            AttachWorkspaceTabDragHandlers(wsTab);
            wsTab.AddWindow(win, true);

            IDE.WindowManager.SetFocus(win);

            if (_title != null)
            {
                wsTab.Label = _title;
                wsTab.UserEdited = true;
            }

            // Each time the workspace panel gains focus, focus goes to the panel of the active tab
            // in the active column of the panel's first child DocumentWindow, if there is one.
            wsTab.TabPanel.OnFocus.DoEveryTime((bool _focus) =>
            {
                if (_focus)
                {
                    if (wsTab.TabPanel?.ChildWindows?.FirstOrDefault() is DocumentWindow dw)
                    {
                        TabItem activeTab = dw?.GetActiveTabControl()?.ActiveTab;
                        if (activeTab != null)
                        {
                            IDE.WindowManager.SetFocus(activeTab.TabPanel);
                        }
                    }
                }
            });

            return win;
        }

        /// <summary>
        /// Creates a fullscreen editor, optionally inside a given workspace tab, and moves a single
        /// tab into its first column, storing a bookmark on the way in. The tab itself then takes
        /// focus.
        /// </summary>
        internal static void NewFullscreenEditor(TabItem documentTabItem, TabItem _workspaceTab = null)
        {
            DocumentWindow fullscreenEditor = CreateFullScreenWindow(_workspaceTab);

            // Move tab to full screen editor
            TabControl fromTabControl = documentTabItem.TabControlGadget;
            TabControl toTabControl = fullscreenEditor.GetTabControl(0);

            StoreTabBookmark(fromTabControl, toTabControl, documentTabItem as DocumentTabItem);
            fromTabControl.TransferTab(documentTabItem, toTabControl);
            IDE.WindowManager.SetFocus(documentTabItem);
        }

        /// <summary>
        /// Stores a bookmark only when a second-set tab moves from a windowed DocumentWindow into a
        /// fullscreen one. The "store_bookmark" command's result is kept on RestoreBookmark, and
        /// true is returned only in that case.
        /// </summary>
        private static bool StoreTabBookmark(TabControl _srcTabControl, TabControl _destTabControl, DocumentTabItem _docTab)
        {
            DocumentWindow srcDocWin = _srcTabControl.GetParentWindow() as DocumentWindow;
            DocumentWindow destDocWin = _destTabControl.GetParentWindow() as DocumentWindow;
            if (srcDocWin != null && destDocWin != null)
            {
                if (_docTab != null)
                {
                    if (!srcDocWin.IsFullscreen() && destDocWin.IsFullscreen())
                    {
                        object bookmark = SolbeTec.Plugins.Command.execute("store_bookmark", _docTab);
                        _docTab.RestoreBookmark = bookmark;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Every second-set tab gets a bookmark first, whichever column it sits in. A fullscreen
        /// editor is then made with this window's UserTitle and the same column count, so that each
        /// column's tabs land in the matching column.
        /// </summary>
        void MenuFullScreenClick()
        {
            // Store script edit window position
            foreach (DocumentTabItem docTab in GetTabList<DocumentTabItem>())
            {
                object bookmark = SolbeTec.Plugins.Command.execute("store_bookmark", docTab);
                docTab.RestoreBookmark = bookmark;
            }

            DocumentWindow fullscreenEditor = CreateFullScreenWindow(null, -1, UserTitle);
            fullscreenEditor.SetColumnCount(m_grid.NumColumns);

            // For each column, transfer active tab to new editor + transfer all remaining tabs in reverse order
            for (int column = 0; column < m_grid.NumColumns; column++)
            {
                TabControl fromTabControl = GetTabControl(column);
                if (fromTabControl != null)
                {
                    TabItem activeTab = fromTabControl.ActiveTab;
                    TabControl toTabControl = fullscreenEditor.GetTabControl(column);

                    // The counter only sets how many moves happen; each move takes whichever tab
                    // is first at that moment. Tabs A, B and C therefore leave in the order A, B,
                    // C and keep their order in the target.
                    for (int count = fromTabControl.TabCount - 1; count > -1; count--)
                    {
                        TabItem tabItem = fromTabControl.GetTab(0);
                        fromTabControl.TransferTab(tabItem, toTabControl, false);
                    }
                    // The tab that was active in the source column is made active again in the
                    // target column.
                    toTabControl.ActivateTab(activeTab);
                }
            }
        }

        internal static void CreateNewEditorDesktop(TabItem _docTab)
        {
            // Changing desktops is delayed for now (creating a desktop and moving gadgets likely crashes!)
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                // The new desktop is 1024 by 768 and named after the expanded ${project_name}; its
                // workspace tab carries the localised code-window title.
                int desktopId = IDE.WindowManager.AddDesktop(1024, 768, MacroExpansion.Expand("${project_name}"));
                Desktop desktop = DesktopManager.Get(desktopId);
                SolbeTec.GUI.DesktopDetails details = IDE.WindowManager.GetDesktopDetails(desktopId);

                TabItem tab = IDE.WindowManager.OpenLocalisedDesktopTab("CodeWindow_Title", true, desktopId);

                desktop.Visible = false;
                // this is a hack to abuse the current game window code - this makes sure the window is displayed where the user wants..
                desktop.Visible = true;

                if (tab != null)
                {
                    // attach the editor view
                    NewFullscreenEditor(_docTab, tab);
                }

                // The desktop's left edge goes to the mouse x. Its top goes to the mouse y minus
                // the tab's absolute y, which is read after the tab has moved, so the tab ends up
                // near the pointer.
                desktop.SetPosition((int)(DesktopManager.ScreenMouse.x), (int)(DesktopManager.ScreenMouseY - (int)_docTab.AbsoluteContentRect.y));
            });
        }

        /// <summary>
        /// Adds or removes columns at the right until the count matches. Going from 3 to 1 runs
        /// RemoveColumn twice: column 2's tabs move to column 1, and then all of those move to
        /// column 0.
        /// </summary>
        void SetColumnCount(int _numColumns)
        {
            if (_numColumns > m_grid.NumColumns)
            {
                while (m_grid.NumColumns < _numColumns)
                {
                    this.AddColumn();
                }
            }
            else if (_numColumns < m_grid.NumColumns)
            {
                while (m_grid.NumColumns > _numColumns)
                {
                    this.RemoveColumn();
                }
            }
        }

        /// <summary>
        /// Runs while something is dragged over the window. A second-set tab that hovers over a
        /// column with a tab control is moved there at once, before the drop, and a bookmark is
        /// stored when this move brings it from a windowed editor into a fullscreen one.
        /// </summary>
        public void OnDragOverEvent(List<GUIBase> _dragList, float _mousex, float _mousey)
        {
            DocumentTabItem dti = _dragList[0] as DocumentTabItem;
            if (dti != null)
            {
                if (dti.TabControlGadget != null)
                {
                    TabControl srcTabControl = dti.TabControlGadget;

                    int mx = WindowManager.MouseX;
                    int my = WindowManager.MouseY;
                    int column = 0;
                    TabControl destTabControl = null;
                    // The column counter advances once per grid cell, so it names the right tab
                    // control only while grid cells and columns correspond one to one.
                    foreach (GUIBase cell in m_grid.GridCells)
                    {
                        if (WindowManager.MouseIsOverGadget(cell, mx, my))
                        {
                            destTabControl = GetTabControl(column);
                            if (destTabControl != null)
                            {
                                break;
                            }
                        }
                        ++column;
                    }

                    if (destTabControl != null && destTabControl != srcTabControl)
                    {
                        StoreTabBookmark(dti.TabControlGadget, destTabControl, dti);
                        dti.TabControlGadget.TransferTab(dti, destTabControl, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the grid cell under the mouse, or 0 when the mouse is over none, so
        /// a drop outside every cell goes to the first column.
        /// </summary>
        private int GetColumnIndex(int mx, int my)
        {
            for (int i = 0; i < m_grid.GridCells.Count; ++i)
            {
                if (WindowManager.MouseIsOverGadget(m_grid.GridCells[i], mx, my))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Opens dropped scripts and shaders, including those found in dropped folders, in the
        /// column under the mouse. A resource already open in that column is only brought to the
        /// front.
        /// </summary>
        private void OnGadgetDroppedEvent(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            List<SolbeTec.Resources.ResourceBase> resourceList = GetValidResourceList(_gadgets);
            int targetCol = GetColumnIndex(WindowManager.MouseX, WindowManager.MouseY);
            TabItem tabToFocus = null;
            // Once any resource opens a new tab, the flag stays set for the rest of the loop. With
            // existing script A then new script B, A is activated; with new B then existing A, A
            // is not.
            bool bOpenedNewGmObject = false;

            foreach (SolbeTec.Resources.ResourceBase res in resourceList)
            {
                var res_script = res as SolbeTec.Resources.GMScript;
                var res_shader = res as SolbeTec.Resources.GMShader;
                if (res_script != null)
                {
                    // Only the target column is searched, so a script already open in another
                    // column gets a second tab here.
                    DocumentTabItem tab = FindDocumentTab(res_script, eDocumentType.None, targetCol);
                    if (tab != null)
                    {
                        tabToFocus = tab;
                    }
                    else
                    {
                        AddScriptTab(res_script, targetCol);
                        bOpenedNewGmObject = true;
                    }
                }
                else if (res_shader != null)
                {
                    // the shader's text tabs (AddShaderTabs makes first-set tabs)
                    Documents.DocumentTabItem fragTab = FindDocumentTab(res_shader, Documents.eDocumentType.FragmentShader, targetCol);
                    // Uses the first-set lookup, which matches the shader half by document type.
                    // When both halves are open, the fragment tab is the one focused.
                    Documents.DocumentTabItem vertTab = FindDocumentTab(res_shader, Documents.eDocumentType.VertexShader, targetCol);
                    if (fragTab != null && vertTab != null)
                    {
                        tabToFocus = fragTab;
                    }
                    else
                    {
                        // Only the missing halves are opened: with the vertex tab already open,
                        // the call passes false for the vertex and true for the fragment.
                        AddShaderTabs(res_shader, targetCol, vertTab == null, fragTab == null);
                        bOpenedNewGmObject = true;
                    }
                }
                // This runs after each resource rather than once, so each existing match is
                // activated in turn and the last one is left in front.
                if (!bOpenedNewGmObject && tabToFocus != null)
                {
                    // bring the last dragged object to focus in the case we already had it opened
                    tabToFocus.ActivateTab();
                }
            }
        }

        /// <summary>
        /// The window itself becomes the drop target whenever OnWillAcceptDragGadgetEvent would
        /// accept the gadgets.
        /// </summary>
        public GUIBase OnPreviewDropTargetEvent(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            return (OnWillAcceptDragGadgetEvent(_gadgets, _mousex, _mousey)) ? this : null;
        }

        /// <summary>
        /// A dragged second-set tab is always accepted. Resource-tree items are accepted only when
        /// they yield scripts or shaders and no child of an active tab panel wants them, so drops
        /// meant for the editor content reach that content.
        /// </summary>
        private bool OnWillAcceptDragGadgetEvent(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            DocumentTabItem dti = _gadgets[0] as DocumentTabItem;
            if (dti != null)
            {
                return true;
            }

            List<SolbeTec.Resources.ResourceBase> _resourceList = GetValidResourceList(_gadgets);
            return (_resourceList.Count > 0) && !WillChildAcceptDragGadget(_gadgets, _mousex, _mousey);
        }

        /// <summary>
        /// Reads the resource from each gadget's Tag. Exact type comparison means that subclasses
        /// of GMFolder, GMScript or GMShader are not taken.
        /// </summary>
        private List<SolbeTec.Resources.ResourceBase> GetValidResourceList(List<GUIBase> _gadgets)
        {
            List<SolbeTec.Resources.ResourceBase> resourceList = new List<SolbeTec.Resources.ResourceBase>();
            foreach (GUIBase g in _gadgets)
            {
                SolbeTec.Resources.ResourceBase res = g.Tag as SolbeTec.Resources.ResourceBase;
                if (res != null)
                {
                    if (res.GetType() == typeof(SolbeTec.Resources.GMFolder))
                    {
                        // Dragging folders should find the scripts within the folders
                        ListSubfolderResources(res, resourceList);
                    }
                    else if (res.GetType() == typeof(SolbeTec.Resources.GMScript) || (res.GetType() == typeof(SolbeTec.Resources.GMShader)))
                    {
                        resourceList.Add(res);
                    }
                }
            }

            return resourceList;
        }

        /// <summary>
        /// Every resource the folder reports is added whatever its type; OnGadgetDroppedEvent then
        /// ignores anything that is neither a script nor a shader.
        /// </summary>
        private void ListSubfolderResources(ResourceBase _folder, List<ResourceBase> _resList)
        {
            foreach (ResourceBase r in (_folder as SolbeTec.Resources.GMFolder).GetResources(SolbeTec.Resources.ContainerSorting.None, true))
            {
                _resList.Add(r);
            }
        }

        /// <summary>
        /// Asks each child of each column's active panel in turn. The scan stops with false at the
        /// first column that has no active tab or panel, so later columns are not asked.
        /// </summary>
        private bool WillChildAcceptDragGadget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            foreach (TabControl tc in m_tabControls)
            {
                TabItem activeTab = tc.ActiveTab;
                if (activeTab == null || activeTab.TabPanel == null)
                {
                    return false;
                }

                foreach (GUIBase child in activeTab.TabPanel.ChildGadgets)
                {
                    if (child.WillAcceptDragGadget(_gadgets, _mousex, _mousey))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The new column goes on the right, gets a vertical splitter and its own tab control, and
        /// becomes the active column.
        /// </summary>
        public void AddColumn()
        {
            int column = m_grid.NumColumns;
            m_grid.InsertColumn(column, new GridLayout());
            m_grid.AddSplitter(eGUIDirection.Vertical, 0, column, 1, 1);
            AddTabControl(column);
            m_activeColumn = column;
        }

        /// <summary>
        /// Builds a column's tab control and wires it into the window: selection and focus update
        /// the active column, adds, removes and label changes drive the title, an empty control
        /// paints the editor background, and removing the last tab may close the window.
        /// </summary>
        private void AddTabControl(int _column)
        {
            // add tab control
            TabControl tabCon = new TabControl("text_editor_control", "text_editor_control", true);
            m_tabControls.Add(tabCon);
            tabCon.OnTabSelected.DoEveryTime((TabControl _tabCon, TabItem _tab) =>
            {
                // Selecting a tab makes its column active before subscribers to this window's
                // OnTabSelected hear of it.
                m_activeColumn = m_tabControls.IndexOf(_tabCon);

                if (OnTabSelected != null)
                {
                    OnTabSelected.Throw(new object[] { _tabCon, _tab as Documents.DocumentTabItem });
                }
            });
            tabCon.OnTabGainFocus.DoEveryTime((TabControl _tabCon, TabItem _tab) =>
            {
                m_activeColumn = m_tabControls.IndexOf(_tabCon);
            });
            tabCon.OnTabAdded.DoEveryTime(UpdateTitleOnTabAdded);
            tabCon.OnTabRemove.DoEveryTime(UpdateTitleOnTabRemoved);
            tabCon.StyleName = "code_tab_control";
            tabCon.TabItemStyle = "code_tab_item";
            tabCon.TabContainer.StyleName = "code_tab_container";
            tabCon.FocusStroke.StyleName = "code_tab_stroke_frame";
            // Style precedence: the plain code style is overridden by the fullscreen style, and a
            // style passed to the fullscreen constructor overrides both.
            if (m_bFullscreen == true)
            {
                tabCon.StyleName = "fullscreen_code_tab_control";
                ClientPanel.StyleName = "fullscreen_code_client_panel";
            }
            if (!string.IsNullOrEmpty(m_tabControlStyleName))
            {
                tabCon.StyleName = m_tabControlStyleName;
            }
            // The ShowTabs flag is cleared on every column's control.
            tabCon.TabControlFlags &= ~eTabControlFlags.ShowTabs;
            tabCon.LayoutID = new LayoutID("document_tab_control");
            tabCon.OnRender.DoEveryTime((TimeSpan _deltatime, rect _contentArea) =>
            {
                EmptyPanelRender(tabCon, _deltatime, _contentArea);
            });
            tabCon.OnTabRemove.DoEveryTime(OnTabRemovedEvent);

            // add empty panel context-menu
            GUIBase emptyPanel = tabCon[tabCon.ClientPanelGridCell.x, tabCon.ClientPanelGridCell.y];
            // The shared empty-panel menu offers the column-count choices when the user
            // right-clicks a column's client area.
            m_emptyPanelContextMenu.AttachToGadget(emptyPanel, true);

            // add tab to grid
            m_grid.AddChildGadget(tabCon, 0, _column);

        }

        private void UpdateTitleOnTabAdded(TabControl _control, TabItem _tab)
        {
            // Only second-set tabs drive the title. A tab with an overridden title updates it
            // once, while other tabs also subscribe to OnLabelChanged so that later label changes
            // update it too.
            if (!(_tab is DocumentTabItem docTab))
                return;

            // a new tab is being added, so the title may need to change
            UpdateTitleOnTabLabelChange(_control, docTab);

            // the new tab label might already be set to something custom
            // and in that case, we don't need to wait for further changes
            // to trigger an update.
            if (docTab.OverriddenTabTitle)
                return;

            // we must wait for when the label is set, if not a user tab
            docTab.OnLabelChanged.DoEveryTime(UpdateTitleOnTabLabelChange);
        }

        // called when a tab is removed from the control
        private void UpdateTitleOnTabRemoved(TabControl _control, TabItem _tab)
        {
            // Unsubscribes so that a tab moved to another control or window no longer updates this
            // window's title.
            if (_tab is DocumentTabItem docTab)
            {
                docTab.OnLabelChanged.Remove(UpdateTitleOnTabLabelChange);
            }

            // The removed tab is still counted here, as the TabCount == 2 test in the title update
            // also assumes, so a recompute happens only when at least one other tab remains.
            if (1 < _control.TabItems.Count)
            {
                var gmTab = _tab as DocumentTabItem;
                UpdateTitleOnTabLabelChange(_control, gmTab, true);
            }
        }

        // called when a tab label might change from a user/system event
        private void UpdateTitleOnTabLabelChange(TabControl _control, DocumentTabItem _tab)
        {
            UpdateTitleOnTabLabelChange(_control, _tab, false);
        }

        // note that we need this isRemoved param as we cannot use the tab index to discover whether the tab
        // currently has System::isRemoving set as the tab is removed from the tab control.. :(
        private void UpdateTitleOnTabLabelChange(TabControl _control, DocumentTabItem _tab, bool _isRemoved)
        {
            // we don't need to update the title as it is undergoing a quit cycle
            if (IDE.Exiting)
                return;

            // Decides which label the title shows and where it goes: a windowed editor's own title
            // bar, or the workspace tab of a fullscreen editor. Nothing changes while the IDE is
            // exiting, for a null tab, or for a workspace tab whose label the user edited.
            if (_tab == null)
                return;

            TabItem wsTab = null;

            if (m_bFullscreen)
            {
                wsTab = IDE.WindowManager.FindContainingWorkspace(_tab);
                // We don't need to update title in this case
                if (wsTab == null)
                {
                    // While a layout is being restored the tab may not be in a workspace yet, so
                    // the same update is retried once the restore completes; outside a restore it
                    // is logged and dropped.
                    if (WindowManager.RestoringLayout)
                    {
                        // Trying deferring this until we are complete
                        IDE.OnCompleteLayoutRestore.DoOnce(() =>
                        {
                            UpdateTitleOnTabLabelChange(_control, _tab, _isRemoved);
                        });
                        return;
                    }
                    SolbeTec.Core.Utils.Log.WriteLine(eLog.Default, "Document tab has no workspace in title changed");
                    return;
                }

                if (wsTab.UserEdited)
                    return;
            }

            bool tabsFromSameResource = CheckTabsFromSameResource(_control, _tab, _isRemoved);

            // When a tab is being removed it is still in the control, so two tabs there mean one
            // will be left.
            bool onlyOneTab = (_control.TabCount == 1) || (_isRemoved && (_control.TabCount == 2));

            DocumentTabItem tabToUseForTitle = null;

            if (tabsFromSameResource || onlyOneTab)
            {
                var l = _control.TabItems;

                // Scans from the last tab backwards and picks the newest tab without an overridden
                // title, skipping the tab being removed. With tabs for two events of obj_a, the
                // title shows obj_a's name.
                for (int i = l.Count - 1; i >= 0; --i)
                {
                    var tab = l[i] as DocumentTabItem;
                    if (!tab.OverriddenTabTitle)
                    {
                        // If tab is about to be removed, don't use this for the title
                        if (_isRemoved && tab == _tab)
                            continue;

                        tabToUseForTitle = tab;
                        break;
                    }
                }
            }

            string[] arguments = null;
            string locTitle;

            // UserTitle wins over any tab. With no suitable tab, for example tabs from two
            // different resources, the generic "CodeWindow_Title" is shown.
            if (UserTitle != null)
            {
                locTitle = "_Argument0";
                arguments = new string[] { UserTitle };
            }
            else if (tabToUseForTitle != null)
            {
                GetUpdatedLabelInfo(tabToUseForTitle, onlyOneTab, out locTitle, out arguments);
            }
            else
            {
                locTitle = "CodeWindow_Title";
            }

            if (!m_bFullscreen)
            {
                // The title and its arguments are reset to null before the new values are set. The
                // title stays editable only when no tab drives it or a user title is set.
                LocaliseTitle = null;
                WindowTitleBar.LocalisationArguments = null;
                LocaliseTitle = locTitle;
                WindowTitleBar.LocalisationArguments = arguments;
                WindowTitleBar.AllowEditTitle = (tabToUseForTitle == null || UserTitle != null);
            }
            else
            {
                // In fullscreen the label goes to the workspace tab. wsTab is non-null here,
                // because the fullscreen branch above returned when it was null.
                wsTab.LocalisationArguments = null;
                wsTab.LocalisedLabel = locTitle;
                wsTab.LocalisationArguments = arguments;
            }
        }

        /// <summary>
        /// True when every tab that remains has the same non-null AssociatedResource, and trivially
        /// true with a single tab. One non-document tab, or a tab without a resource, makes the
        /// answer false. With A, A, B it is false; with A, A and B being removed it is true.
        /// </summary>
        private bool CheckTabsFromSameResource(TabControl _control, DocumentTabItem _tab, bool _isRemoved)
        {
            bool isSameResource = true;

            var l = _control.TabItems;

            // only one tab, so trivially "the same"
            if (1 == l.Count)
            {
                return isSameResource;
            }

            ResourceBase baseResource = null;

            foreach (var tab in l)
            {
                var dt = tab as DocumentTabItem;

                // Skip this tab, if we're removing it
                if (_isRemoved && (tab == _tab))
                    continue;

                if (dt == null || dt.AssociatedResource == null)
                {
                    isSameResource = false;
                    break;
                }

                ResourceBase res = dt.AssociatedResource;

                if (baseResource == null)
                {
                    baseResource = res;
                }
                else if ((res == null) || (res != baseResource))
                {
                    isSameResource = false;
                    break;
                }
            }

            return isSameResource;
        }

        /// <summary>
        /// Title key and arguments for one tab. A tab with an overridden title or no resource shows
        /// its own LocalisedLabel; otherwise "_Argument0" is filled with the resource's name. A
        /// null tab gives the generic title.
        /// </summary>
        public static void GetUpdatedLabelInfo(DocumentTabItem _tab, bool _isSingle, out string _locTitle, out string[] _locArgs)
        {
            if (_tab == null)
            {
                _locTitle = "CodeWindow_Title";
                _locArgs = null;
                return;
            }

            if (_tab.OverriddenTabTitle || _tab.AssociatedResource == null)
            {
                _locTitle = _tab.LocalisedLabel;
                _locArgs = null;
                return;
            }

            ResourceBase resource = _tab.AssociatedResource;
            if (resource == null)
            {
                _locTitle = "CodeWindow_Title";
                _locArgs = null;
                return;
            }

            _locTitle = "_Argument0";
            _locArgs = new string[] { resource.name };
        }

        /// <summary>
        /// Runs when a column loses a tab and the window is set to close when empty. The check
        /// waits until after input processing, when the tab has left, and closes only if no
        /// second-set tab remains in any column; first-set and preview tabs do not keep the window
        /// open.
        /// </summary>
        private void OnTabRemovedEvent(TabControl _control, TabItem _tabItem)
        {
            if (!CloseIfEmpty)
            {
                return;
            }

            // The leaving tab still counts here, so 1 means this column is about to be empty.
            if (_control.TabCount <= 1)
            {
                WindowManager.OnPostInput.DoOnce(
                () =>
               {
                   if (GetTabList<DocumentTabItem>().Count <= 0)
                   {
                       if (m_bFullscreen)
                       {
                           TabItem wsTab = IDE.WindowManager.FindContainingWorkspace(this);
                           if (wsTab != null)
                           {
                               IDE.WindowManager.CloseWorkspace(wsTab);
                           }
                       }
                       else
                       {
                           Close(eWindowCloseReason.Cancel);
                       }
                   }
               });
            }
        }

        /// <summary>
        /// Closing a fullscreen editor also closes the workspace tab that holds it.
        /// </summary>
        public override void Close(eWindowCloseReason _reason = eWindowCloseReason.Cancel)
        {
            if (m_bFullscreen)
            {
                TabItem wsTab = IDE.WindowManager.FindContainingWorkspace(this);
                if (wsTab != null)
                {
                    IDE.WindowManager.CloseWorkspace(wsTab);
                }
            }
            base.Close(_reason);
        }

        /// <summary>
        /// An empty column shows no editor, so the area below the tab strip is painted in the code
        /// editor theme's background colour.
        /// </summary>
        private void EmptyPanelRender(TabControl _tabCon, TimeSpan _deltatime, rect _contentArea)
        {
            if (_tabCon.TabCount == 0)
            {
                // The colour comes from the code editor 2 panel's theme.
                Colour bgCol = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.Theme.TmTheme.Background;
                float titleHeight = _tabCon.TabContainer.AbsoluteContentRect.h;
                float height = _contentArea.h - titleHeight;
                // render empty background colour
                Scene.DrawQuad(_contentArea.x, _contentArea.y + titleHeight, _contentArea.w, height, bgCol);
            }
        }

        /// <summary>
        /// Does nothing with one column. Otherwise the last column's tabs move to the column on its
        /// left, and both the grid column and the last list entry go, which keeps m_tabControls
        /// aligned with the columns. With 3 columns and column 2 active, the active column becomes
        /// 1.
        /// </summary>
        public void RemoveColumn()
        {
            int col = m_grid.NumColumns;
            if (col > 1)
            {
                // remove last column and move tabs to the previous column
                TabControl srcColumn = GetTabControl(col - 1);
                TabControl destColumn = GetTabControl(col - 2);
                srcColumn.TransferAllTabs(destColumn);
                m_grid.RemoveColumn(col - 1);
                m_tabControls.RemoveAt(m_tabControls.Count - 1);

                if (m_activeColumn >= m_grid.NumColumns)
                {
                    m_activeColumn = m_grid.NumColumns > 0 ? m_grid.NumColumns - 1 : 0;
                }
            }
        }

        /// <summary>
        /// Null outside 0..count-1, which callers treat as "no such column".
        /// </summary>
        public TabControl GetTabControl(int _column)
        {
            if (_column >= 0 && _column < m_tabControls.Count)
            {
                return m_tabControls[_column];
            }
            return null;
        }

        public TabControl GetActiveTabControl()
        {
            return GetTabControl(ActiveColumn);
        }

        // The first documents set's tabs (Documents.DocumentTabItem) in every column.
        public List<Documents.DocumentTabItem> GetTabList() => GetTabList<Documents.DocumentTabItem>();

        /// <summary>
        /// Tabs come column by column and, within a column, in tab order. ChangeTab cycles in this
        /// order and the close-if-empty check counts it.
        /// </summary>
        public List<T> GetTabList<T>() where T : TabItem
        {
            List<T> list = new List<T>();
            for (int i = 0; i < m_grid.NumColumns; ++i)
            {
                list.AddRange(GetTabList<T>(i));
            }
            return list;
        }

        public List<T> GetTabList<T>(int _column) where T : TabItem
        {
            List<T> list = new List<T>();
            TabControl tabCon = GetTabControl(_column);
            if (tabCon != null)
            {
                for (int i = 0; i < tabCon.TabCount; ++i)
                {
                    if (tabCon.GetTab(i) is T tab)
                    {
                        list.Add(tab);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A negative column means the active one. The tab comes from the tab control's
        /// OpenDocumentTab2 and is tagged for the script editor's help.
        /// </summary>
        public DocumentTabItem AddScriptTab(SolbeTec.Resources.ResourceBase _script, int _targetColumn = -1)
        {
            if (_targetColumn < 0)
            {
                _targetColumn = ActiveColumn;
            }

            TabControl tabCon = GetTabControl(_targetColumn);
            if (tabCon != null)
            {
                DocumentTabItem docTab = tabCon.OpenDocumentTab2(_script);
                if (docTab != null)
                {
                    docTab.HelpTag = "script_editor";
                }
                return docTab;
            }
            return null;
        }

        /// <summary>
        /// Reuses an open tab from any column, or opens one in the active column, and makes its
        /// panel the active gadget so that typing goes to the script.
        /// </summary>
        internal DocumentTabItem ShowOrAddScriptTab(SolbeTec.Resources.GMScript _script)
        {
            DocumentTabItem docTab = FindDocumentTab(_script);
            if (docTab != null)
            {
                docTab.ActivateTab();
            }
            else
            {
                docTab = AddScriptTab(_script);
            }

            GUIBase tabPanel = docTab?.TabPanel;
            if (tabPanel != null)
            {
                IDE.WindowManager.SetActiveGadget(tabPanel, false, false, false);
            }
            return docTab;
        }

        /// <summary>
        /// Prefers an open fragment tab, then an open vertex tab, and otherwise opens both.
        /// AddShaderTabs puts the vertex tab first; with code editor 2 on, both entries are null,
        /// so no tab is returned and nothing is focused.
        /// </summary>
        internal Documents.DocumentTabItem ShowOrAddShaderTabs(SolbeTec.Resources.GMShader _shader)
        {
            Documents.DocumentTabItem fragTab = FindDocumentTab(_shader, Documents.eDocumentType.FragmentShader);
            Documents.DocumentTabItem vertTab = FindDocumentTab(_shader, Documents.eDocumentType.VertexShader);
            Documents.DocumentTabItem docTab = null;
            if (fragTab != null)
            {
                fragTab.ActivateTab();
                docTab = fragTab;
            }
            else if (vertTab != null)
            {
                vertTab.ActivateTab();
                docTab = vertTab;
            }
            else
            {
                var tabs = AddShaderTabs(_shader);
                if (tabs.Length > 0)
                {
                    docTab = tabs[0];
                }
            }

            GUIBase tabPanel = docTab?.TabPanel;
            if (tabPanel != null)
            {
                IDE.WindowManager.SetActiveGadget(tabPanel, false, false, false);
            }
            return docTab;
        }

        public DocumentTabItem AddNotesTab(SolbeTec.Resources.GMNotes _notes, int _targetColumn = -1)
        {
            if (_targetColumn < 0)
            {
                _targetColumn = ActiveColumn;
            }

            TabControl tabCon = GetTabControl(_targetColumn);
            if (tabCon != null)
            {
                DocumentTabItem _notesTab = tabCon.OpenDocumentTab2(_notes);
                _notesTab.HelpTag = "notes";
                
                // Keeps the preview in the column to the right of the notes, capped at three
                // columns. With 1 column, columns is 1, the window grows to 2 and the preview goes
                // in column 1; with 3 columns, columns is 2, the count stays at 3 and the preview
                // goes in column 2.
                int columns = Math.Min(2, ColumnCount);
                SetColumnCount(columns + 1);
                MarkdownPreviewTabItem mdtab = AddMarkdownPreviewTab(_notes, columns);

                // Closing the notes tab also closes its preview.
                _notesTab.OnTabClosing.DoEveryTime(() => { mdtab.CloseTab(); });

                return _notesTab;
            }
            return null;
        }

        public MarkdownPreviewTabItem AddMarkdownPreviewTab(SolbeTec.Resources.GMNotes _notes, int _targetColumn = -1)
        {
            if (_targetColumn < 0)
            {
                _targetColumn = ActiveColumn;
            }

            TabControl tabCon = GetTabControl(_targetColumn);
            if (tabCon != null)
            {
                MarkdownPreviewTabItem mdTab = tabCon.AddMarkdownPreviewTab(_notes);
                mdTab.HelpTag = "markdown_preview";
                return mdTab;
            }
            return null;
        }

        /// <summary>
        /// Returns the first column whose control has no tabs, otherwise _default. With columns
        /// holding 2, 0 and 1 tabs, the answer is 1.
        /// </summary>
        int FindFirstEmptyColumn(int _default)
        {
            for (int i = 0; i < ColumnCount; i++)
            {
                TabControl tcon = GetTabControl(i);

                if (tcon == null)
                    return i;

                if (tcon.TabItems.Count == 0)
                    return i;
            }

            return _default;
        }

        public DocumentTabItem OpenDocumentTab(SolbeTec.Resources.ResourceBase _resource, int _column = -1)
        {
            // With no column given, a new tab prefers an empty column and then the active one.
            TabControl tabCon = GetTabControl(_column < 0 ? FindFirstEmptyColumn(ActiveColumn) : _column);

            if (tabCon != null)
            {
                return tabCon.OpenDocumentTab2(_resource);
            }
            return null;
        }

        /// <summary>
        /// The first documents set (Documents.DocumentTabItem, the old code editor's tabs) opens its
        /// tab for a resource's (sub-resource's) document here: an open one is reused.
        /// </summary>
        public Documents.DocumentTabItem OpenDocumentTab(SolbeTec.Resources.ResourceBase _resource, SolbeTec.Resources.ResourceBase _subResource, string _document, int _column = -1, bool _setActive = false, bool _readOnly = false)
        {
            // Returns null when the chosen column does not exist.
            TabControl tabCon = GetTabControl(_column < 0 ? FindFirstEmptyColumn(ActiveColumn) : _column);
            if (tabCon == null)
                return null;
            // Looks for an existing tab in every column, of any document type, keyed on the
            // sub-resource when there is one, so each event or moment gets its own tab.
            var tab = FindDocumentTab(_subResource ?? _resource, Documents.eDocumentType.None, -1);
            if (tab == null)
                tab = Documents.TextDocumentTabs.AddTextDocumentTab(tabCon, _resource, _subResource, _document, SolbeTec.TextEditor.TextEditorManager.DefaultEditorSettings, _readOnly);
            tabCon.ActivateTab(tab);
            // a window of one such tab takes its resource's name as its title, as a window of one second-set tab does
            // (UpdateTitleOnTabLabelChange, which takes second-set tabs only)
            if (!m_bFullscreen && tabCon.TabCount == 1)
            {
                // The title bar shows the owning resource's name, or no name when the tab has no
                // resource.
                LocaliseTitle = "_Argument0";
                WindowTitleBar.LocalisationArguments = new[] { tab.AssociatedResource?.name };
            }
            return tab;
        }

        /// <summary>
        /// Walks the columns, or only _targetColumn when it is not -1, and returns the first
        /// first-set tab whose resource matches. With eDocumentType.None any document type matches;
        /// otherwise only that shader half does.
        /// </summary>
        public Documents.DocumentTabItem FindDocumentTab(SolbeTec.Resources.ResourceBase _resource, Documents.eDocumentType _targetType, int _targetColumn = -1)
        {
            for (int column = 0; column < m_grid.NumColumns; ++column)
            {
                if (_targetColumn != -1 && _targetColumn != column)
                    continue;
                TabControl tabCon = GetTabControl(column);
                for (int tabIndex = 0; tabIndex < tabCon.TabCount; ++tabIndex)
                {
                    if (tabCon.GetTab(tabIndex) is Documents.DocumentTabItem tab && tab.LookupResource == _resource
                        && (_targetType == Documents.eDocumentType.None || tab.DocumentType == _targetType))
                        return tab;
                }
            }
            return null;
        }

        public Documents.DocumentTabItem[] AddShaderTabs(SolbeTec.Resources.GMShader _shader, int _targetColumn = -1, bool _vertex = true, bool _fragment = true)
        {
            if (_targetColumn < 0)
            {
                _targetColumn = ActiveColumn;
            }

            TabControl tabCon = GetTabControl(_targetColumn);
            // with code editor 2 on, its tab on the shader holds both files, as a script's (AddScriptTab); no first-set tabs
            if (tabCon != null && TextEditor2.TextEditorPanel.IsEnabled)
            {
                // With code editor 2 on, a single second-set tab holds the shader, and the caller
                // gets an array of two nulls instead of first-set tabs.
                tabCon.OpenDocumentTab2(_shader).HelpTag = "shaders_editor";
                return new Documents.DocumentTabItem[2];
            }
            if (tabCon != null)
            {
                Documents.DocumentTabItem vertTab = null;
                Documents.DocumentTabItem fragTab = null;
                if (_vertex == true)
                {
                    string vertFile = _shader.adapter<GMShaderAdapter>().GetVertexPath(null);
                    vertTab = Documents.TextDocumentTabs.AddTextDocumentTab(tabCon, _shader, null, vertFile, SolbeTec.TextEditor.TextEditorManager.DefaultEditorSettings, false);
                    vertTab.HelpTag = "shaders_editor";
                }
                if (_fragment == true)
                {
                    string fragFile = _shader.adapter<GMShaderAdapter>().GetFragmentPath(null);
                    fragTab = Documents.TextDocumentTabs.AddTextDocumentTab(tabCon, _shader, null, fragFile, SolbeTec.TextEditor.TextEditorManager.DefaultEditorSettings, false);
                    fragTab.HelpTag = "shaders_editor";
                }
                // The vertex tab always comes first, and a half that was not asked for leaves a
                // null in its slot.
                Documents.DocumentTabItem[] tabItems = { vertTab, fragTab };
                return tabItems;
            }
            return null;
        }

        // Used for movement of file info chains between document windows
        public void TransferDocumentTab(DocumentTabItem _docTab)
        {
            // The tab goes to column 0 of this window, unless it is already there or has no
            // control.
            TabControl srcTabControl = _docTab.TabControlGadget;
            TabControl destTabControl = GetTabControl(0);
            if (srcTabControl != null && destTabControl != null && srcTabControl != destTabControl)
            {
                srcTabControl.TransferTab(_docTab, destTabControl);
            }
        }

        /// <summary>
        /// Returns the first DocumentWindow among the workspace panel's child windows, or null for
        /// a null workspace.
        /// </summary>
        private static DocumentWindow CurrentFullScreenEditor(TabItem _wsTab)
        {
            if (_wsTab != null)
            {
                return (_wsTab.TabPanel.ChildWindows.Find(gadget => { return gadget is DocumentWindow; })) as DocumentWindow;
            }
            return null;
        }

        /// <summary>
        /// Prefers the fullscreen editor of the current workspace, then the last focused window of
        /// either kind, and returns null for a destroyed window.
        /// </summary>
        public static DocumentWindow LastFocusedDocumentWindow()
        {
            DocumentWindow docWin = CurrentFullScreenEditor(IDE.WindowManager.CurrentWorkspace);
            docWin = docWin ?? ms_lastFocusedEditor;
            return ((docWin != null) && (!docWin.Destroyed)) ? docWin : null;
        }

        /// <summary>
        /// Search order: the last focused fullscreen editor, then any registered fullscreen editor,
        /// and only then a new one, which sets _bNewWindow. A desktop ID of -1 accepts a window on
        /// any desktop.
        /// </summary>
        public static DocumentWindow FindOrCreateFullScreenEditor(out bool _bNewWindow, int _desktopID)
        {
            _bNewWindow = false;

            if (ms_lastFocusedFullscreenEditor != null)
            {
                if (_desktopID == -1 || IDE.WindowManager.FindContainingDesktop(ms_lastFocusedFullscreenEditor) == _desktopID)
                {
                    return ms_lastFocusedFullscreenEditor;
                }
            }

            foreach (DocumentWindow dw in ms_fullScreenEditors)
            {
                if (_desktopID == -1 || IDE.WindowManager.FindContainingDesktop(dw) == _desktopID)
                {
                    return dw;
                }
            }

            _bNewWindow = true;
            return CreateFullScreenWindow(null, _desktopID);
        }

        public static DocumentWindow FindOrCreateEditorWindow(out bool _bNewWindow, TabItem _workspace, bool _bShader = false, bool _bIsFullscreen = false)
        {
            _bNewWindow = false;
            DocumentWindow win = CurrentFullScreenEditor(_workspace);
            if (win == null)
            {
                // When the workspace has no fullscreen editor, these preferences decide,
                // separately for shaders and scripts, whether to use a fullscreen editor;
                // _bIsFullscreen forces one.
                bool bScript = PreferencesManager.Get<bool>("cloud.Text Editors.OpenScriptsFullScreen", false);
                bool bShader = PreferencesManager.Get<bool>("cloud.Text Editors.OpenShadersFullScreen", false);
                if ((_bShader && bShader) || (!_bShader && bScript) || _bIsFullscreen)
                {
                    int desktopId = (_workspace != null) ? IDE.WindowManager.FindContainingDesktop(_workspace) : -1;
                    win = FindOrCreateFullScreenEditor(out _bNewWindow, desktopId);
                }
                else
                {
                    _bNewWindow = true;
                    rect hostArea = _workspace != null && _workspace.TabPanel != null ? _workspace.TabPanel.AbsoluteContentRect : null;
                    // Otherwise a new floating window, sized against the workspace panel and
                    // registered for layout saving, becomes the root of a chain in that workspace.
                    win = new DocumentWindow(eWindowFlags.Default, hostArea, true);
                    IDE.WindowManager.AddChainRoot(win, _workspace);
                }
            }
            return win;
        }

        /// <summary>
        /// Hooks a focused text editor back to the DocumentWindow holding its tab, so that window
        /// becomes the last focused one and its active column follows the tab.
        /// </summary>
        private static void OnTextEditorFocusEvent(TextEditorPanel _textEd)
        {
            TabItem docTab = _textEd.AssociatedTab;
            if (docTab != null)
            {
                DocumentWindow docWin = docTab.GetParentWindow() as DocumentWindow;
                docWin?.DocumentTabFocused(docTab);
            }
        }

        void DocumentTabFocused(TabItem _tab)
        {
            if (m_bFullscreen)
                ms_lastFocusedFullscreenEditor = this;
            
            ms_lastFocusedEditor = this;

            if (m_grid.NumColumns > 1)
            {
                // With several columns the active column is the column of the focused tab; with
                // one column it is 0.
                m_activeColumn = m_tabControls.IndexOf(_tab.TabControlGadget);
            }
            else
            {
                m_activeColumn = 0;
            }
        }

        /// <summary>
        /// This is how we do layout saving..
        /// </summary>
        public void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // The window's XML element is appended under the layout node. A floating window also
            // nests its chained child windows and saves its chain's position and state, which
            // RestoreFromLayout reads back from the "WorkspaceChain" node.
            XmlElement elem = this.CreateLayoutXml(_xmlDoc);
            _layoutNode.AppendChild(elem);

            if (!m_bFullscreen)
            {
                WriteChainLayout(this, _xmlDoc, elem);

                WorkspaceChain chain = IDE.WindowManager.FindParentChain(this);
                if (chain != null)
                {
                    WorkspaceChainInfo chainInfo = new WorkspaceChainInfo(chain, "WorkspaceChain");

                    // Save position and chain state
                    chainInfo.SaveLayout(_xmlDoc, elem);
                }
            }
        }

        /// <summary>
        /// And this is how we restore that layout..
        /// </summary>
        public bool RestoreLayout(XmlNode _node)
        {
            // A missing attribute gives the default shown, but a present attribute that fails to
            // parse gives 0 or false, because TryParse resets its output. columns="x" therefore
            // yields 0.
            int columns = ParseIntAttribute(_node, "columns", 1);

            int activeTab = ParseIntAttribute(_node, "activeTab", 0);

            bool isActive = ParseBoolAttribute(_node, "isActive", false);

            bool fullscreen = false;
            if (_node.Attributes["fullscreen"] != null)
            {
                bool.TryParse(_node.Attributes["fullscreen"].Value, out fullscreen);
            }

            // add necessary columns
            for (int i = ColumnCount; i < columns; ++i)
            {
                // Columns are only added, never removed, so a window that already has more columns
                // keeps them.
                AddColumn();
            }

            // let's try to set the stored column grid sizings
            XmlAttribute columnAttrib = _node.Attributes["columnSizes"];

            // Saved widths such as "a;b;c" are applied only when their count equals the restored
            // column count and every one of them parses; otherwise the grid keeps its current
            // widths.
            if (columnAttrib != null)
            {
                string[] columnStrings = columnAttrib.Value.Split(';');

                if (columnStrings != null && columnStrings.Length == columns)
                {
                    GridLayout[] glayouts = new GridLayout[columns];
                    bool bParsedOK = true;
                    
                    for (int i = 0; i < columnStrings.Length && bParsedOK; ++i)
                    {
                        glayouts[i] = GridLayout.Parse(columnStrings[i]);
                        if (glayouts[i] == null)
                        {
                            bParsedOK = false;
                        }
                    }
                    
                    if (bParsedOK)
                    {
                        m_grid.GridColumnLayout = glayouts;
                    }
                }
            }

            if (_node.Attributes["title"] != null)
            {
                UserTitle = _node.Attributes["title"].Value;
            }

            // add tabs
            XmlNodeList scriptNodes = _node.SelectNodes("Script");
            // Each "Script" node becomes a tab at once when the project has loaded. Otherwise a
            // one-shot hook adds it on project load, and a close hook removes that hook if the
            // project closes first, so a stale layout never adds tabs to the next project.
            foreach (XmlNode scriptNode in scriptNodes)
            {
                int column = ParseIntAttribute(scriptNode, "column", 0);

                string fname = scriptNode.Attributes["file"].Value;

                XmlAttribute isOverridden = scriptNode.Attributes["overridden_title"];

                bool overridden = false;
                if (isOverridden != null)
                {
                    bool.TryParse(isOverridden.Value, out overridden);
                }

                XmlAttribute resourceAttrib = scriptNode.Attributes["resource"];
                string resourceName = resourceAttrib?.Value;

                XmlAttribute subResourceAttrib = scriptNode.Attributes["subResource"];
                string subResourceName = subResourceAttrib?.Value;

                bool viewreadonly = (scriptNode.Attributes["view_readonly"] != null) && bool.Parse(scriptNode.Attributes["view_readonly"].Value);

                if (IDE.IsProjectLoadingComplete == true)
                {
                    AddTabFromLayoutXml(resourceName, subResourceName, fname, column, viewreadonly, this, overridden);
                }
                else
                {
                    bool onProjectLoadedDone = false;

                    // Lambda to add it when project loaded
                    Action fnProjLoadHook = null;
                    fnProjLoadHook = () =>
                    {
                        // The hook removes itself first, so it runs only once even though it was
                        // added with DoEveryTime, and a window destroyed in the meantime gets no
                        // tab.
                        IDE.OnProjectLoaded.Remove(fnProjLoadHook);

                        if (!Destroyed)
                        {
                            AddTabFromLayoutXml(resourceName, subResourceName, fname, column, viewreadonly, this, overridden);
                        }

                        onProjectLoadedDone = true;
                    };
                    IDE.OnProjectLoaded.DoEveryTime(fnProjLoadHook);

                    // Lambda to clean up
                    var fnProjCloseHook = () =>
                    {
                        if (!onProjectLoadedDone)
                        {
                            IDE.OnProjectLoaded.Remove(fnProjLoadHook);
                            onProjectLoadedDone = true;
                        }
                    };
                    IDE.OnProjectClosed.DoOnce(fnProjCloseHook);
                }
            }

            // add markdown preview tabs
            XmlNodeList mdNodes = _node.SelectNodes("MarkdownPreview");
            // Preview tabs go through the same deferral as script tabs, keyed on the notes
            // resource's name.
            foreach (XmlNode mdNode in mdNodes)
            {
                int column = ParseIntAttribute(mdNode, "column", 0);

                XmlAttribute resourceAttrib = mdNode.Attributes["resource"];
                string resourceName = resourceAttrib?.Value;

                if (IDE.IsProjectLoadingComplete == true)
                {
                    AddMarkdownPreviewTabFromLayoutXml(resourceName, column, this);
                }
                else
                {
                    bool onProjectLoadedDone = false;

                    // Lambda to add it when project loaded
                    Action fnProjLoadHook = null;
                    fnProjLoadHook = () =>
                    {
                        IDE.OnProjectLoaded.Remove(fnProjLoadHook);

                        if (!Destroyed)
                        {
                            AddMarkdownPreviewTabFromLayoutXml(resourceName, column, this);
                        }

                        onProjectLoadedDone = true;
                    };
                    IDE.OnProjectLoaded.DoEveryTime(fnProjLoadHook);

                    // Lambda to clean up
                    var fnProjCloseHook = () =>
                    {
                        if (!onProjectLoadedDone)
                        {
                            IDE.OnProjectLoaded.Remove(fnProjLoadHook);
                            onProjectLoadedDone = true;
                        }
                    };
                    IDE.OnProjectClosed.DoOnce(fnProjCloseHook);
                }
            }

            // are any child documents here?
            if (!fullscreen)
            {
                // A floating window restores its nested "DocumentWindow2" nodes as child windows.
                // Each one is linked into this window's chain after the restore, with this window
                // made a chain root first if it has none.
                XmlNodeList docNodes = _node.SelectNodes("DocumentWindow2");

                if (0 < docNodes.Count)
                {
                    foreach (XmlNode docNode in docNodes)
                    {
                        var clo = (DocumentWindow)RestoreFromLayoutXml(docNode);

                        if (clo != null)
                        {
                            OnRestoreWindow.DoOnce(() =>
                            {
                                // if this isn't in a chain, let's force it here (and force it as a root)
                                // (i.e. it would have already been resized in ::RestoreLayout at this point)
                                WorkspaceChain chain = IDE.WindowManager.FindParentChain(this);
                                if (chain == null)
                                {
                                    IDE.WindowManager.AddChainRoot(this);
                                    chain = IDE.WindowManager.FindParentChain(this);
                                }

                                if (!chain.Contains(clo))
                                {
                                    IDE.WindowManager.AddChainLink(this, clo);

                                    // Ensure newly created window gets activated in the chain

                                    TabItem workspace = IDE.WindowManager.FindContainingWorkspace(this);

                                    if (workspace != null)
                                    {
                                        // The workspace holding the chain is brought to the front
                                        // when it is not the current one, so the newly linked
                                        // window becomes visible.
                                        if (workspace != IDE.WindowManager.CurrentWorkspace)
                                        {
                                            workspace.TabControlGadget.ActivateTab(workspace);
                                        }
                                    }
                                }
                            });
                        }
                    }
                }
            }

            // After the restore the window is activated and panned to if it was active when saved,
            // and the saved tab index is activated in the active column's control.
            OnRestoreWindow.DoOnce(() =>
            {
                if (isActive)
                {
                    IDE.WindowManager.SetActiveGadget(this, true, false, false);
                    IDE.WindowManager.PanToGadget(this);
                }

                TabItem activeTabItem = GetActiveTabControl().GetTab(activeTab);
                if (activeTabItem != null)
                {
                    GetActiveTabControl().ActivateTab(activeTabItem);
                    if (activeTabItem.TabPanel != null)
                    {
                        IDE.WindowManager.SetActiveGadget(activeTabItem.TabPanel, false, false, false);
                    }
                }
            });


            // A loaded project with no second-set tabs restored means the window is not wanted,
            // and false tells RestoreFromLayoutXml to drop it. Before loading, the same check runs
            // once on project load and closes the window if it is still empty.
            if (IDE.IsProjectLoadingComplete)
            {
                bool bHasTabs = GetTabList<DocumentTabItem>().Any();

                if (!bHasTabs)
                {
                    // May only find the file later - at the point of ProjectLoaded
                    // Remove this window - if it has no tabs
                    return false;
                }
            }
            else
            {
                IDE.OnProjectLoaded.DoOnce(() =>
                {
                    // Second cull check - if not done above
                    bool bHasTabs = GetTabList<DocumentTabItem>().Any();
                    if (!bHasTabs)
                    {
                        Close(eWindowCloseReason.Cancel);
                    }
                });
            }

            return true;
        }

        /// <summary>
        /// True when at least one "Script" node names a file that exists; RestoreFromLayoutXml
        /// skips the whole window otherwise.
        /// </summary>
        private static bool ScriptFileExistsForAtLeastOneNodeOf(XmlNodeList snodes)
        {
            return snodes.Cast<XmlNode>().Any(ScriptExists);
        }

        private static bool ScriptExists(XmlNode scriptNode)
        {
            return FileExists(scriptNode.Attributes["file"].Value);
        }

        /// <summary>
        /// The saved path may hold macros such as ${project_dir}; it is expanded and made
        /// platform-safe before the file check.
        /// </summary>
        private static bool FileExists(string scriptFile)
        {
            scriptFile = FileSystem.PlatformSafePath(MacroExpansion.Expand(scriptFile));
            return FileIO.CheckFileExists(scriptFile);
        }

        // Write out any child windows linked to an existing document window
        public static void WriteChainLayout(DocumentWindow _docWin, XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Each chained DocumentWindow's element is nested inside its parent's element,
            // recursively, which gives the "DocumentWindow2" children that RestoreLayout reads
            // back.
            foreach (var chainWindow in IDE.WindowManager.GetChainLinksFrom(_docWin))
            {
                if (chainWindow is DocumentWindow docWin)
                {
                    XmlElement elem = docWin.CreateLayoutXml(_xmlDoc);
                    _layoutNode.AppendChild(elem);

                    WriteChainLayout(docWin, _xmlDoc, elem);
                }
            }
        }

        public XmlElement CreateLayoutXml(XmlDocument _xmlDoc)
        {
            XmlElement elem = _xmlDoc.CreateElement("DocumentWindow2");

            // store the column index
            int columnCount = ColumnCount;
            // Column widths are written only for two or more columns, joined by ';' in column
            // order, for example "w0;w1;w2" for three columns.
            elem.SetAttribute("columns", columnCount.ToString());
            if (columnCount > 1)
            {
                string columnString = string.Empty;
                // store the column widths
                for (int i = 0; i < columnCount; ++i)
                {
                    if (i != 0)
                    {
                        columnString += ";";
                    }
                    columnString += m_grid.GridColumnLayout[i].ToString();
                }
                elem.SetAttribute("columnSizes", columnString);
            }

            elem.SetAttribute("fullscreen", m_bFullscreen.ToString());

            // The saved active tab is always taken from the first column's control.
            elem.SetAttribute("activeTab", m_tabControls[0].TabIndex(m_tabControls[0].ActiveTab).ToString());

            bool bIsActiveWindow = IDE.WindowManager.ActiveWindow == this;
            elem.SetAttribute("isActive", bIsActiveWindow.ToString());

            if (!m_bFullscreen)
            {
                int w = (int)RelativeContentRect.w;
                int h = (int)RelativeContentRect.h;

                // A window that has not been laid out yet has a zero content rect, so a fixed
                // pixel width or height set on it is saved instead.
                if (w == 0 && Width.mode == eGUIMeasurementMode.Pixel)
                {
                    w = (int)Width.value;
                }
                if (h == 0 && Height.mode == eGUIMeasurementMode.Pixel)
                {
                    h = (int)Height.value;
                }
                GUIAlignmentInput widthInput = new GUIAlignmentInput(w, eGUIAlignmentMode.Pixel);
                GUIAlignmentInput heightInput = new GUIAlignmentInput(h, eGUIAlignmentMode.Pixel);
                elem.SetAttribute("w", widthInput.ToString(true));
                elem.SetAttribute("h", heightInput.ToString(true));

                if (UserTitle != null)
                {
                    elem.SetAttribute("title", UserTitle);
                }
            }

            // store all tabs
            for (int column = 0; column < columnCount; ++column)
            {
                // Every second-set tab becomes a "Script" element carrying its column, its file,
                // its resource name and whether its title was overridden; preview tabs are saved
                // separately.
                List<DocumentTabItem> scriptTabs = GetTabList<DocumentTabItem>(column);
                for (int i = 0; i < scriptTabs.Count; ++i)
                {
                    DocumentTabItem scriptTab = scriptTabs[i];
                    XmlElement scriptElem = _xmlDoc.CreateElement("Script");
                    elem.AppendChild(scriptElem);
                    scriptElem.SetAttribute("column", column.ToString());

                    // a tab without a code editor 2 document (a note's, an event's) names the file it shows
                    scriptElem.SetAttribute("file", scriptTab.Document?.SourceFile ?? (scriptTab.AssociatedResource as GMNotes)?.GetFullNotesPath() ?? (scriptTab.AssociatedResource as GMEvent)?.GetFullCodePath());


                    // The file falls back from the document's source file to the notes path, then
                    // to the event's code path.
                    if (scriptTab.AssociatedResource != null)
                    {
                        string resName = scriptTab.AssociatedResource.name;
                        GMEvent evnt = scriptTab.AssociatedResource as GMEvent;
                        if (evnt != null)
                        {
                            // the event is saved under its object, as AddTabFromLayoutXml finds it again
                            string colObjName = evnt.collisionObjectId?.name;
                            // An event is saved under its parent object's name, with a
                            // sub-resource of eventType_eventNum, plus _ and the collision
                            // object's name when there is one. Type 3, number 0 with obj_wall
                            // gives "3_0_obj_wall".
                            string subResName = string.Format("{0}_{1}", evnt.eventType, evnt.eventNum);
                            if (!string.IsNullOrEmpty(colObjName))
                            {
                                subResName += ("_" + colObjName);
                            }
                            scriptElem.SetAttribute("subResource", subResName);
                            resName = evnt.parent?.name;
                        }

                        scriptElem.SetAttribute("resource", resName);
                    }
                    scriptElem.SetAttribute("overridden_title", scriptTab.OverriddenTabTitle.ToString());
                }
    
                var mdTabs = GetTabList<MarkdownPreviewTabItem>(column);
                foreach (var mdTab in mdTabs)
                {
                    XmlElement mdElem = _xmlDoc.CreateElement("MarkdownPreview");
                    elem.AppendChild(mdElem);
                    mdElem.SetAttribute("resource", mdTab.AssociatedResource?.name);
                    // The column is written with the "G" format, the same as ToString().
                    mdElem.SetAttribute("column", column.ToString("G"));
                }
            }

            return elem;
        }

        /// <summary>
        /// This is called as part of the layout manager stuff
        /// </summary>
        private static void RestoreFromLayout(XmlNode _node, object _args)
        {
            // Entry point of the restore-layout command. A fullscreen window is added to the
            // current workspace, while a floating window is registered for saving, made a chain
            // root if it is not in a chain, and given back its saved chain state.
            XmlNode node = _node;

            TabItem workspace = IDE.WindowManager.CurrentWorkspace;

            var clo = RestoreFromLayoutXml(node);
            if (clo == null)
            {
                return;
            }

            if (clo.m_bFullscreen)
            {
                workspace.AddWindow(clo, true);
                return;
            }

            ProjectLayout.RegisterForSave(clo, null, clo.SaveLayout, Command_RestoreLayout);

            if (IDE.WindowManager.FindParentChain(clo) == null)
            {
                IDE.WindowManager.AddChainRoot(clo);
            }

            XmlNode wsNode = node.SelectSingleNode("WorkspaceChain");

            // Restore workspace chain state
            if (wsNode != null)
            {
                WorkspaceChain chain = IDE.WindowManager.FindParentChain(clo);
                WorkspaceChainInfo chainInfo = new WorkspaceChainInfo("WorkspaceChain");

                chainInfo.LoadLayout(wsNode);
                chain.RestoreWorkspaceChainInfo(chainInfo);
            }
        }

        /// <summary>
        /// Returns the default only when the attribute is missing. A present value that does not
        /// parse yields 0, because TryParse overwrites the default.
        /// </summary>
        private static int ParseIntAttribute(XmlNode _node, string _attr, int _defaultValue)
        {
            int v = _defaultValue;
            if (_node.Attributes[_attr] != null)
            {
                int.TryParse(_node.Attributes[_attr].Value, out v);
            }
            return v;
        }

        /// <summary>
        /// A present value that does not parse yields false, not the default.
        /// </summary>
        private static bool ParseBoolAttribute(XmlNode _node, string _attr, bool _defaultValue)
        {
            bool v = _defaultValue;
            if (_node.Attributes[_attr] != null)
            {
                bool.TryParse(_node.Attributes[_attr].Value, out v);
            }
            return v;
        }

        /// <summary>
        /// Parses the saved sub-resource name back into the event's type, number and optional
        /// collision object.
        /// </summary>
        private static bool ParseEventInfo(string _eventInfoString, out int _eventType, out int _eventNum, out SolbeTec.Resources.GMObject colObj)
        {
            _eventNum = _eventType = -1;
            colObj = null;

            string[] parts = _eventInfoString.Split('_');
            if (parts.Length >= 2)
            {
                int.TryParse(parts[0], out _eventType);
                int.TryParse(parts[1], out _eventNum);

                if (parts.Length > 2)
                {
                    // Everything after the second part is rejoined, so collision names with
                    // underscores survive: "3_0_obj_wall" splits into 3, 0, obj and wall, and the
                    // object is looked up as "obj_wall".
                    var colObjStr = String.Join("_", parts.Skip(2));
                    colObj = ResourcesHelper.RetrieveResourceByName(colObjStr) as GMObject;
                }

                // True when both numbers are non-negative and, if a name was present, the object
                // was found. A number that fails to parse becomes 0 through TryParse, so "x_1"
                // passes as type 0.
                return ((_eventNum >= 0) && (_eventType >= 0) && ((parts.Length < 3) || (colObj != null)));
            }

            return false;
        }

        /// <summary>
        /// Adds one saved tab, but only when its file exists, its named resource still exists and
        /// any saved sub-resource can be found again; a resource already open gets no second tab.
        /// </summary>
        private static void AddTabFromLayoutXml(string _resourceName, string _subResourceName, string _fname, int _column, bool _viewreadonly, DocumentWindow _win, bool _overrideTitle)
        {
            if (!FileExists(_fname))
                return;

            SolbeTec.Resources.ResourceBase resource = null;
            SolbeTec.Resources.ResourceBase subresource = null;

            // The path is expanded and collapsed back to its ${project_dir} form.
            _fname = MacroExpansion.Expand(_fname);
            _fname = MacroExpansion.Collapse("project_dir", _fname);

            if (!String.IsNullOrEmpty(_resourceName)) // resources do not always have one..
            {
                resource = ResourcesHelper.RetrieveResourceByName(_resourceName);
                if (resource == null)
                {
                    // resource might have been deleted or renamed - don't add the tab.
                    return;
                }

                if (!String.IsNullOrEmpty(_subResourceName))
                {
                    int eventType;
                    int eventNum;
                    SolbeTec.Resources.GMObject colObj;

                    if (resource is GMObject)
                    {
                        if (ParseEventInfo(_subResourceName, out eventType, out eventNum, out colObj))
                        {
                            subresource = (resource as GMObject).FindEvent(eventType, eventNum, colObj);
                        }
                    }
                    else if (resource is GMTimeline)
                    {
                        if (ParseEventInfo(_subResourceName, out eventType, out eventNum, out colObj))
                        {
                            // A timeline moment is matched by event number alone; its type and
                            // collision object are parsed but not compared.
                            subresource = (resource as GMTimeline).momentList.FirstOrDefault(_m => _m.evnt.eventNum == eventNum)?.evnt;
                        }
                    }
                    else if (resource is GMRoom)
                    {
                        // A room's sub-resource is looked up by name among all resources and kept
                        // only if it is a GMRInstance.
                        subresource = ResourcesHelper.RetrieveResourceByName(_subResourceName) as GMRInstance;
                    }

                    if (subresource == null)
                    {
                        // Special thing for events or subresource - when the sub-resource no longer exists -
                        // Don't create the tab!
                        return;
                    }
                }
            }

            if (resource != null)
            {
                // If have subresource - use this!
                SolbeTec.Resources.ResourceBase targetResource = subresource != null ? subresource : resource;
                // For a shader the saved file's extension picks the half, ".vsh" for the vertex
                // program and anything else for the fragment program. The second-set lookup used
                // here matches by resource only.
                eDocumentType docType = eDocumentType.None;
                if (resource is GMShader)
                {
                    docType = (RalvoVel.GetExtension(_fname).ToLower() == ".vsh") ? eDocumentType.VertexShader : eDocumentType.FragmentShader;
                }
                DocumentTabItem foundTab = _win.FindDocumentTab(targetResource, docType);
                if (foundTab != null)
                {
                    // don't create a tab for resource which is already open
                    return;
                }
            }
            
            // The tab opens through the second-set OpenDocumentTab with no column given, so it
            // lands in the first empty column or the active one, and the saved title-override flag
            // is then applied.
            DocumentTabItem tab = _win.OpenDocumentTab(subresource ?? resource);
            tab.OverriddenTabTitle = _overrideTitle;
        }

        private static void AddMarkdownPreviewTabFromLayoutXml(string resourceName, int column, DocumentWindow _win)
        {
            // Skips notes that no longer exist by name; otherwise the preview goes in the saved
            // column, and AddMarkdownPreviewTab returns null when that column is missing.
            var mdNotes = ResourcesHelper.RetrieveResourceByName(resourceName) as SolbeTec.Resources.GMNotes;
            if (mdNotes == null)
            {
                return;
            }

            // grab tab control and if it exists - create the tab
            _win.AddMarkdownPreviewTab(mdNotes, column);
        }

        /// <summary>
        /// Returns the active window for reuse only when it is a DocumentWindow and the node holds
        /// no "Script" entries; null tells the caller to build a new window.
        /// </summary>
        public static DocumentWindow CheckIfWindowNeededFromLayout(XmlNode _node)
        {
            // We need to make a window if there are scripts or no current document window
            DocumentWindow activeDocumentWindow = IDE.WindowManager.ActiveWindow as DocumentWindow;
            if (activeDocumentWindow == null)
            {
                // We need a new window..
                // Any change they open a new one, even if it's empty, won't matter as when everything was loaded it will remain empty
                return null;
            }

            XmlNodeList snodes = _node.SelectNodes("Script");
            if (snodes.Count > 0)
            {
                return null;
            }

            // We should use this window to add to
            return activeDocumentWindow;
        }

        // Checks if a tab exists for the resource
        public DocumentTabItem FindDocumentTab(SolbeTec.Resources.ResourceBase _resource, eDocumentType _targetType = eDocumentType.None, int _targetColumn = -1)
        {
            // Checks the given column, or every column for -1, and returns the first second-set
            // tab whose resource matches; _targetType takes no part in the match.
            for (int column = 0; column < m_grid.NumColumns; ++column)
            {
                if (_targetColumn == -1 || (_targetColumn == column))
                {
                    TabControl tabCon = GetTabControl(column);
                    for (int tabIndex = 0; tabIndex < tabCon.TabCount; ++tabIndex)
                    {
                        if (tabCon.GetTab(tabIndex) is DocumentTabItem tab)
                        {
                            if (tab.LookupResource == _resource)
                            {
                                return tab;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This is the generic layout xml helper - used for all possible windows being restored on layout retrieve
        /// </summary>
        public static DocumentWindow RestoreFromLayoutXml(XmlNode _node)
        {
            bool fullscreen = false;
            if (_node.Attributes["fullscreen"] != null)
            {
                bool.TryParse(_node.Attributes["fullscreen"].Value, out fullscreen);
            }

            // A node with no existing script file restores no window at all, and its nested
            // windows are not restored either.
            if (!ScriptFileExistsForAtLeastOneNodeOf(_node.SelectNodes("Script")))
            {
                return null;
            }

            // should we create a new document window or use an existing one?
            DocumentWindow clo = CheckIfWindowNeededFromLayout(_node);
            // If invalid - then may have removed the window on close - so this is handled here
            if (clo == null || clo.Destroyed)
            {
                // A floating window falls back to 600 by 400 pixels when no size was saved. It is
                // built with no host area and no layout registration, so the caller decides about
                // chaining and saving.
                if (!fullscreen)
                {
                    var w = _node.Attributes["w"];
                    GUIAlignmentInput width = (w != null) ? GUIAlignmentInput.Parse(w.Value) : new GUIAlignmentInput(600.0f, eGUIAlignmentMode.Pixel, true);
                    var h = _node.Attributes["h"];
                    GUIAlignmentInput height = (h != null) ? GUIAlignmentInput.Parse(h.Value) : new GUIAlignmentInput(400.0f, eGUIAlignmentMode.Pixel, true);
                    // Don't pass an available area in here! Messes up restoring chain w/d
                    clo = new DocumentWindow(eWindowFlags.Default, null);
                    clo.Width = width;
                    clo.Height = height;
                }
                else
                {
                    clo = new DocumentWindow();
                }
            }

            // Resource name retrieve and validate..
            if (!clo.RestoreLayout(_node))
            {
                // This window has been removed
                clo = null;
            }

            // Null when the node's scripts were all missing, or when RestoreLayout found the
            // window had no tabs once the project had loaded.
            return clo;
        }
    }
}
