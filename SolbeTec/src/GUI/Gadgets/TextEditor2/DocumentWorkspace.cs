/*
 * Hosts one resource's text documents in an IDE tab. Editor windows sit in a resizable grid, a
 * snappable navigation bar is beside them, and banners warn about document formats no grammar
 * supports. The constructor builds the container and grid with one initial DocumentWindow, then
 * subscribes to tab, focus, option and resource events. Destroy removes those subscriptions.
 * AddPanel and AttachSplitterButton split the grid into further windows; ResetLayout collapses it
 * back to one cell. SaveLayout writes grid, window positions, scroll values and editor cursors to
 * XML, and the static DoRestoreLayout/RestoreFromLayout path rebuilds a workspace from that XML,
 * waiting for project load if needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;
using SolbeTec.User;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    public sealed class DocumentWorkspace : GUIBase, IDocumentWorkspace, IResourceEditor
    {
        /// <summary>
        /// Marker object compared against WorkspaceTab.Tag in the constructor; a tab tagged with it
        /// does not pop open the inspector when the workspace is created.
        /// </summary>
        public static readonly object DebuggerTag = new();

        ResourceBase resource;
        public ResourceBase Resource
        {
            get => this.resource;
            // Swapping the resource while the active window has unsaved changes first saves the
            // old resource asynchronously. The swap, layout reset and OnResourceChanged event then
            // happen only inside the save callback and only on success, so a failed save leaves
            // the old resource in place.
            internal set
            {
                if (this.resource == value)
                {
                    return;
                }

                // In the constructor the backing field is still null, so this check short-circuits
                // before IsModified reads ActiveWindow, which does not exist yet.
                if (this.resource != null && IsModified)
                {
                    IDE.SaveSelectedResources(
                        new List<ResourceBase>() { this.resource },
                        (success, _) =>
                        {
                            if (!success)
                            {
                                return;
                            }
                            ResourceBase oldResource = this.resource;
                            resource = value;
                            if (oldResource != null)
                            {
                                // Only a replaced resource resets the grid; the first assignment
                                // from the constructor keeps the layout that is about to be built.
                                ResetLayout();
                            }
                            OnResourceChanged.Throw(value, oldResource);
                        });

                    return;
                }

                {
                    ResourceBase oldResource = this.resource;
                    resource = value;
                    if (oldResource != null)
                    {
                        ResetLayout();
                    }
                    // During construction this raise happens before any handler is registered,
                    // which is why the constructor calls DocumentFrame_OnResourceChanged itself
                    // afterwards.
                    OnResourceChanged.Throw(value, oldResource);
                }
            }
        }

        /// <summary>
        /// Reports only the active window's dirty state, so the save-before-switch and
        /// save-before-close checks look at that window alone.
        /// </summary>
        public bool IsModified => this.ActiveWindow.IsModified;

        public TabItem WorkspaceTab { get; }

        readonly SnappableWidgetContainer container;

        readonly Grid grid;

        public DocumentWindow_Navigation Navigation { get; }

        /// <summary>
        /// Every DocumentWindow added through AddPanel, in insertion order; the first entry is the
        /// initial window that RestoreFromLayout treats as the one at cell 0,0.
        /// </summary>
        public List<DocumentWindow> Windows { get; }
        /// <summary>
        /// Set by AddPanel to the newest window and by WindowManager_OnFocusChanged when focus
        /// moves into one of this workspace's windows.
        /// </summary>
        public DocumentWindow ActiveWindow { get; private set; }

        public GUIBase ActivePanel
        {
            get
            {
                return this.ActiveWindow.ActivePanel;
            }
        }

        public delegate void OnActivePanelChangedDel(GUIBase newFocus, GUIBase oldFocus);
        WeakEventStruct<OnActivePanelChangedDel> m_OnActivePanelChanged = new();
        /// <summary>
        /// Returned by reference so DoEveryTime and Remove called through the property act on the
        /// stored field itself.
        /// </summary>
        public ref WeakEventStruct<OnActivePanelChangedDel> OnActivePanelChanged
        {
            get { return ref m_OnActivePanelChanged; }
        }

        public delegate void OnResourceChangedDel(ResourceBase newResource, ResourceBase oldResource);
        WeakEventStruct<OnResourceChangedDel> m_OnResourceChanged = new();
        public ref WeakEventStruct<OnResourceChangedDel> OnResourceChanged
        {
            get { return ref m_OnResourceChanged; }
        }

        /// <summary>
        /// Static, so one package and its window interface are shared by the snappable containers
        /// of all workspaces.
        /// </summary>
        static ModulePackage package = new ModulePackage(new WindowInterface(IDE.WindowManager, null), null);

        /// <summary>
        /// A single instance per workspace; dismissal bookkeeping in DocumentNotfication matches on
        /// this object, so the same instance must be passed when dismissing and when checking.
        /// </summary>
        DocumentNotfication UnknownFormatWarning = new DocumentNotfication() { Caption = "TextEditor_WarningBanner_UnknownScriptFormat", Level = DocumentNotfication.eLevel.Warning };

        // Places a window into the given cell without inserting a row or column.
        const eGUIDirection kDirectionCell = (eGUIDirection)16;

        /// <summary>
        /// Private; CreateNew is the entry point and adds the workspace to its tab after this
        /// returns. Construction order matters: the grid and first window must exist before the
        /// navigation widget and container are built, and handlers are registered before the manual
        /// resource and dirty-state refresh at the end.
        /// </summary>
        DocumentWorkspace(ResourceBase resource, TabItem workspaceTab)
        {
            this.Resource = resource ?? throw new ArgumentNullException(nameof(resource));
            this.WorkspaceTab = workspaceTab ?? throw new ArgumentNullException(nameof(workspaceTab));

            StyleName = "fullscreen_editor_window2";
            grid = new Grid(1, 1, "fullscreen_editor_window2");
            grid.GridColumnLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion, false);
            grid.GridRowLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion, false);

            this.Windows = new List<DocumentWindow>();
            DocumentWindow window = new DocumentWindow(this);
            // Total places the first window into the single existing cell instead of inserting a
            // row or column, and makes it ActiveWindow.
            AddPanel(window, eGUIDirection.Total);

            // The editor option's enum value is cast directly to the snappable orientation enum,
            // so the two enums must keep matching numeric values.
            eCodeEditorSnappableWidgetOrientation eOrientation = TextEditorPanel.Options.NavigationOrientation;
            this.Navigation = new DocumentWindow_Navigation(this) { SnappableOrientation = (eSnappableWidgetOrientation)eOrientation };

            // The grid is passed both to the constructor and as a non-snappable widget, so the
            // navigation bar snaps around the editor grid inside this container.
            container = new SnappableWidgetContainer(package, grid, "texteditor_snappable_widget_container") { UseSplitters = false };
            container.AddSnappableWidget(this.Navigation, "Navigation");
            container.AddNonSnappableWidget(grid);

            this.AddChildGadget(container);

            this.WorkspaceTab.AllowEditTitle = false;
            this.WorkspaceTab.Owner = this;
            AttachContextMenu(this.WorkspaceTab);

            this.OnActivePanelChanged.DoEveryTime(this.DocumentFrame_OnActivePanelChanged);
            this.OnResourceChanged.DoEveryTime(this.DocumentFrame_OnResourceChanged);
            WindowManager.OnFocusChange.DoEveryTime(WindowManager_OnFocusChanged);
            this.WorkspaceTab.OnPreviewClose.DoEveryTime(Tab_OnPreviewClose);
            this.WorkspaceTab.TabControlGadget.OnTabSelected.DoEveryTime(this.Tab_OnTabSelected);
            this.WorkspaceTab.OnButtonDown.DoEveryTime(this.Tab_OnButtonDown);
            TextEditorPanel.Options.OnChange.DoEveryTime(this.Options_OnChange);

            // Registers SaveLayout for project layout saving, with the restore command name so
            // saved layouts can be replayed through DoRestoreLayout.
            UserPrefs.ProjectLayout.RegisterForSave(this, null, this.SaveLayout, Command_RestoreLayout);

            // Pop open the inspector on initial creation of the tab
            if (TextEditorPanel.Options.OpenAssetInInspector && WorkspaceTab.Tag != DebuggerTag)
            {
                InspectorManager.OpenInspector(Resource);
            }

            // Done by hand because the Resource setter's event fired before this handler was
            // attached; null as old resource means nothing is unsubscribed.
            DocumentFrame_OnResourceChanged(Resource, null);
            DocumentFrame_OnDirtyStateChanged(this.IsModified);

            UpdateEditMenu(true, ActivePanel);
        }

        /// <summary>
        /// Undoes the subscriptions made in the constructor and in DocumentFrame_OnResourceChanged,
        /// removes this workspace's edit menu, and deregisters from the manager before the base
        /// class tears down the gadget tree.
        /// </summary>
        public override void Destroy()
        {
            WindowManager.OnFocusChange.Remove(WindowManager_OnFocusChanged);
            TextEditorPanel.Options.OnChange.Remove(this.Options_OnChange);
            this.WorkspaceTab.OnPreviewClose.Remove(Tab_OnPreviewClose);
            this.WorkspaceTab.TabControlGadget.OnTabSelected.Remove(this.Tab_OnTabSelected);
            this.WorkspaceTab.OnButtonDown.Remove(this.Tab_OnButtonDown);
            this.Resource.StopWatchingForChange(Resource_OnNameChanged, "name");
            this.Resource.OnRefreshed -= Resource_OnRefreshed;
            this.Resource.OnDeleted -= this.Resource_OnDeleted;

            UpdateEditMenu(false, ActivePanel);

            DocumentWorkspaceManager.Close(this);

            base.Destroy();
        }

        /// <summary>
        /// Adds a new panel to the grid.
        /// </summary>
        /// <param name="gadget"></param>
        /// <param name="direction"></param>
        /// <param name="originCol">Column to start adding, -1 to use end</param>
        /// <param name="originRow">Row to start adding, -1 to use end</param>
        /// <returns></returns>
        public GridSplitter AddPanel(GUIBase gadget, eGUIDirection direction, int originCol = -1, int originRow = -1)
        {
            // -1 means append: with a one-column grid, originCol -1 gives col 1, so a Vertical
            // split inserts a new last column.
            int col = originCol == -1 ? grid.NumColumns : originCol;
            int row = originRow == -1 ? grid.NumRows : originRow;

            GridSplitter splitter;
            switch (direction)
            {
                // Vertical adds a new column spanning all rows with a splitter; Horizontal adds a
                // new row spanning all columns.
                case eGUIDirection.Vertical:
                    grid.InsertColumn(col, new GridLayout(1, eGridLayoutMode.RemainderProportion, false));
                    splitter = grid.AddSplitter(eGUIDirection.Vertical, 0, col, grid.NumRows, 1);
                    grid.AddChildGadget(gadget, 0, col, grid.NumRows, 1);
                break;
                case eGUIDirection.Horizontal:
                    grid.InsertRow(row, new GridLayout(1, eGridLayoutMode.RemainderProportion, false));
                    splitter = grid.AddSplitter(eGUIDirection.Horizontal, row, 0, 1, grid.NumColumns);
                    grid.AddChildGadget(gadget, row, 0, 1, grid.NumColumns);
                    break;
                case eGUIDirection.Total:
                    grid[0, 0].AddChildGadget(gadget);
                    splitter = null;
                    break;
                default:
                    // Find into what grid cell we'll be injecting into.
                    // This works if we're dragging a window over a spanning cell.
                    int cCellSpanRow = 1;
                    int cCellSpanCol = 1;
                    // Looks for a spanned gadget whose cell origin is exactly col,row; if found
                    // the new gadget takes the same span, otherwise a 1x1 cell.
                    Grid.CellSpanInfo cellInfo = grid.CellSpanGadgets.Find(x => (x.cellLocation.x == col) && (x.cellLocation.y == row));
                    if (cellInfo != null)
                    {
                        cCellSpanRow = cellInfo.spanSize.y;
                        cCellSpanCol = cellInfo.spanSize.x;
                    }

                    grid.AddChildGadget(gadget, row, col, cCellSpanRow, cCellSpanCol);
                    splitter = null;
                    break;
            }

            // Only Vertical and Horizontal produce a splitter, so only those panels get collapse
            // handling.
            if (splitter != null)
            {
                // Trigger removal of grid columns when a splitter is minimised through toggling.
                splitter.OnSplitterCollapsedPanel.DoEveryTime((bool first) =>
                {
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        switch (direction)
                        {
                            case eGUIDirection.Vertical:
                                {
                                    // first selects the neighbour before the panel (col-1) rather
                                    // than after it (col+1).
                                    if (first)
                                    {
                                        grid.RemoveColumn(col - 1);
                                        grid.RemoveColumn(col);
                                    }
                                    else
                                    {
                                        grid.RemoveColumn(col);
                                        grid.RemoveColumn(col + 1);
                                    }
                                }
                                break;
                            case eGUIDirection.Horizontal:
                                {
                                    if (first)
                                    {
                                        grid.RemoveRow(row - 1);
                                        grid.RemoveRow(row);
                                    }
                                    else
                                    {
                                        grid.RemoveRow(row);
                                        grid.RemoveRow(row + 1);
                                    }
                                }
                                break;
                        }
                    });
                });
            }

            // Document windows are tracked for dirty-state labels and become the active window;
            // other gadgets are placed in the grid only.
            if (gadget is DocumentWindow documentWindow)
            {
                documentWindow.OnDirtyStateChanged.DoEveryTime(DocumentFrame_OnDirtyStateChanged);
                ActiveWindow = documentWindow;
                Windows.Add(documentWindow);
            }
            return splitter;
        }

        /// <summary>
        /// Removes the whole grid column that holds the panel; -1 means the panel was not found and
        /// nothing is removed.
        /// </summary>
        public void RemovePanel(GUIBase panel)
        {
            ipoint pos = grid.GadgetGridLocation(panel, true);
            if (pos.x != -1)
            {
                grid.RemoveColumn(pos.x);
            }
        }

        /// <summary>
        /// Searches the newest window first and returns the first match, or null when no window
        /// shows the asset.
        /// </summary>
        public T GetPanelForAsset<T>(ResourceBase asset) where T : GUIBase
        {
            for (int i = Windows.Count - 1; i >= 0; --i)
            {
                T maAsset = Windows[i].GetPanelForAsset<T>(asset);
                if (maAsset != null)
                {
                    return maAsset;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Every window that still has a grid location strips all other rows and columns, removing
        /// from the highest index down so the indices still to visit stay valid. Windows left
        /// without a location are then dropped from Windows, and the surviving single row and
        /// column are reset to fill the space.
        /// </summary>
        public void ResetLayout()
        {
            foreach (var docWin in Windows)
            {
                ipoint pos = grid.GadgetGridLocation(docWin, false);
                if (pos != null && pos.x != -1 && pos.y != -1)
                {
                    for (int i = grid.NumRows - 1; i >= 0; --i)
                    {
                        if (i != pos.y)
                        {
                            grid.RemoveRow(i);
                        }
                    }

                    for (int i = grid.NumColumns - 1; i >= 0; --i)
                    {
                        if (i != pos.x)
                        {
                            grid.RemoveColumn(i);
                        }
                    }
                }
            }

            Windows.RemoveAll(x =>
            {
                ipoint pos = grid.GadgetGridLocation(x, false);
                return (pos == null || pos.x == -1 || pos.y == -1);
            });

            StyleManager.Set(this, StyleName);
            grid.GridColumnLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion, false);
            grid.GridRowLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion, false);
        }

        /// <summary>
        /// Turns presses on a window's splitter button into new split panes. A middle press
        /// immediately appends a horizontal pane. Every press then watches mouse movement until the
        /// pointer leaves the button and travels more than 10 pixels from the press point, at which
        /// point it creates one split and starts dragging its splitter.
        /// </summary>
        public void AttachSplitterButton(DocumentWindow documentWindow, GUIBase splitterButton)
        {
            splitterButton.OnMouseDown.DoEveryTime((_, _, buttons) =>
            {
                // If middle mouse to drag
                if ((buttons & eMouseButtons.Middle) != 0)
                {
                    DocumentWindow newDocumentWindow = new DocumentWindow(this);
                    AddPanel(newDocumentWindow, eGUIDirection.Horizontal);
                }

                int originX = WindowManager.MouseX;
                int originY = WindowManager.MouseY;

                GridSplitter panelSplitter = null;
                MouseCallback onMouseMove = null;
                onMouseMove = (_mouseX, _mouseY, _) =>
                {
                    int mouseX = WindowManager.MouseX;
                    int mouseY = WindowManager.MouseY;
                    int diffX = Math.Abs(originX - mouseX);
                    int diffY = Math.Abs(originY - mouseY);

                    // Don't allow splitters to start up on top of the splitter button.
                    if (splitterButton.AbsoluteContentRect.Contains((float)mouseX, (float)mouseY))
                        return;

                    // Horizontal travel is tested first, so a diagonal move of 12 px right and 15
                    // px down still creates a vertical split (new column).
                    if (diffX > 10)
                    {
                        DocumentWindow newDocumentWindow = new DocumentWindow(this);
                        panelSplitter = AddPanel(newDocumentWindow, eGUIDirection.Vertical, -1, -1);
                        panelSplitter.BeginDragging(0f, 0f);
                    }
                    else if (diffY > 10)
                    {
                        DocumentWindow newDocumentWindow = new DocumentWindow(this);
                        panelSplitter = AddPanel(newDocumentWindow, eGUIDirection.Horizontal, -1, -1);
                        // Converts the mouse position to the splitter's local coordinates before
                        // starting the drag at 18 pixels above that point.
                        panelSplitter.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);
                        panelSplitter.BeginDragging(_mouseX, _mouseY - 18f);
                    }
                    else
                    {
                        return;
                    }

                    // The handler unsubscribes after creating one split, so a single drag never
                    // creates more than one pane.
                    OnMouseMove.Remove(onMouseMove);
                };
                OnMouseMove.DoEveryTime(onMouseMove);
                // Mouse up ends any drag that was started and unsubscribes the move handler in
                // case no split was made.
                splitterButton.OnMouseUp.DoOnce((_, _, _) =>
                {
                    panelSplitter?.EndDragging();
                    OnMouseMove.Remove(onMouseMove);
                });
            });
        }

        /// <summary>
        /// Builds a banner grid of three percentage columns (3, 92, 5): an optional level icon, the
        /// localised caption, and a close button that passes the banner to onDismissed. Only
        /// Warning gets an icon; Info keeps the default slate grey.
        /// </summary>
        Grid CreateNotficationBanner(DocumentLink documentLink, DocumentNotfication warning, Action<GUIBase> onDismissed)
        {
            Colour colour = Colour.SlateGrey;
            string iconStyle = null;
            switch (warning.Level)
            {
                case DocumentNotfication.eLevel.Info:
                    colour = Colour.SlateGrey;
                    break;
                case DocumentNotfication.eLevel.Warning:
                    colour = new Colour(0xFF37626A);
                    iconStyle = "listviewexplorer_warning_icon";
                    break;
                case DocumentNotfication.eLevel.Error:
                    colour = new Colour(0xFF2D1B86);
                    break;
            }

            Grid bannerBase = new Grid
            {
                GridRowLayout = new GridLayout[] { new GridLayout(1, eGridLayoutMode.Auto, false) },
                GridColumnLayout = new GridLayout[] {
                new GridLayout(3, eGridLayoutMode.Percentage, true),
                new GridLayout(92, eGridLayoutMode.Percentage, true),
                new GridLayout(5, eGridLayoutMode.Percentage, true),
            },
                GridResizeMode = eGridResizeMode.ResizeGridHeight,
                Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
                Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
                ContentColour = colour
            };

            if (iconStyle != null)
            {
                Image icon = new Image
                {
                    StyleName = iconStyle,
                    Right = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel, true),
                };
                bannerBase.AddChildGadget(icon, 0, 0);
            }

            bannerBase.AddChildGadget(new Label
            {
                Caption = Language.GetString(warning.Caption),
                Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
                AutoSize = true,
                ContentColour = Colour.White,
                WordWrap = true,
                HAlignment = eFontAlign.Centre,
                VAlignment = eFontAlign.Middle,
            }, 0, 1);

            {
                Button closeButton = new Button(eButtonFlags.None, "tab_close_button");
                closeButton.StyleName = "tab_close_" + closeButton.StyleName;
                closeButton.StyleName = StyleName + "_close_button";
                closeButton.IconColour = Colour.White;
                closeButton.LabelColour = Colour.White;
                closeButton.OnButtonClick.DoEveryTime(() =>
                {
                    onDismissed?.Invoke(bannerBase);
                });
                bannerBase.AddChildGadget(closeButton, 0, 2);
            }

            return bannerBase;
        }

        /// <summary>
        /// Shows the unknown-format warning above the editors for a document whose path extension
        /// has no TextMate grammar, unless that warning was already dismissed for the path.
        /// </summary>
        public void AddNotificationBanners(DocumentLink documentLink)
        {
            // Early out if this has already been visualized before: 
            // Since the associated TabNotebook is re-used to present the data all the banners are also re-used. 
            // If we don't early out here these get piled on maxing out the data they refer to as dismissed
            if (documentLink.IsDocumentVisualized)
                return;

            // If we have a supporting grammar, don't warn the user about it.
            if(TextMateGrammarManager.GetAllViaFileExtension(documentLink.Path).Any() || DocumentNotfication.HasDismissedNotification(documentLink, UnknownFormatWarning))
                return;

            Grid notification = CreateNotficationBanner(documentLink, UnknownFormatWarning, (banner) =>
            {
                // Dismissing removes the banner's row from the container and records the
                // dismissal, so later calls for the same path skip the banner.
                ipoint location = container.GadgetGridLocation(banner, false);
                container.RemoveRow(location.y);
                DocumentNotfication.DismissNotification(documentLink, UnknownFormatWarning);
            });

            // With the navigation bar snapped to the top, the banner goes in row 1 so it sits
            // below the bar; otherwise it becomes the first row.
            int insertRowIndex = Navigation.SnappableOrientation == eSnappableWidgetOrientation.Top ? 1 : 0;
            int col = container.NumColumns;
            // The column count is read before the insert, so the banner spans every column that
            // existed before, in the new row only.
            container.InsertRow(insertRowIndex, new GridLayout(24, eGridLayoutMode.Pixel, true));
            container.AddChildGadget(notification, insertRowIndex, 0, 1, col);
        }


        /// <summary>
        /// Clicking the workspace tab makes the inspector show this resource.
        /// </summary>
        void Tab_OnButtonDown()
        {
            InspectorManager.InspectSingle(Resource);
        }

        /// <summary>
        /// Re-evaluates focus-dependent state whenever any tab in the tab control is selected,
        /// including tabs of other workspaces.
        /// </summary>
        void Tab_OnTabSelected(TabControl ctrl, TabItem tab)
        {
            this.UpdateGadgetFocus(ActivePanel, tab);
        }

        void DocumentFrame_OnActivePanelChanged(GUIBase newFocus, GUIBase oldFocus)
        {
            UpdateGadgetFocus(newFocus, WorkspaceTab.TabControlGadget.ActiveTab);
        }

        /// <summary>
        /// Adds or removes this workspace's Edit menu depending on whether its tab is the selected
        /// one. For an object resource it also makes event editors read-only when their event now
        /// belongs to a different parent.
        /// </summary>
        void UpdateGadgetFocus(GUIBase newFocus, TabItem activeTab)
        {
            // This tab is the one that's active right now - doesn't change if the whole IDE loses focus
            bool tabIsActive = (activeTab == WorkspaceTab);

            this.UpdateEditMenu(tabIsActive, newFocus);

            if (tabIsActive && Resource is GMObject)
            {
                foreach (var docWin in Windows)
                {
                    foreach (TextEditorPanel textEditor in docWin.Editors.OfType<TextEditorPanel>())
                    {
                        if (textEditor.Document.Link.Resource is GMEvent gmEvent)
                        {
                            // Disable events in the main script window whose event
                            // no longer exists on the workspace object
                            textEditor.Document.Lines.ReadOnly = gmEvent.parent != Resource;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the focused gadget to the first DocumentWindow ancestor. If that window
        /// belongs to this workspace it becomes ActiveWindow; if it belongs to another workspace
        /// the search stops. Focus outside any document window leaves ActiveWindow unchanged.
        /// </summary>
        void WindowManager_OnFocusChanged(GUIBase activeGadget,  GUIBase activeWindow)
        {
            while(activeGadget != null)
            {
                if (activeGadget is DocumentWindow aDocWindow)
                {
                    if (this.Windows.Contains(aDocWindow))
                    {
                        this.ActiveWindow = aDocWindow;
                        return;
                    }
                    else
                    {
                        // While we've found a document window it's not inside THIS document workspace window
                        // STOP LOOKING
                        return;
                    }
                }

                activeGadget = activeGadget.parent;
            }
        }

        /// <summary>
        /// Any editor option change only marks the layout dirty, so options such as navigation
        /// orientation take effect on the next layout pass.
        /// </summary>
        void Options_OnChange(List<string> changed)
        {
            DirtyLayout();
        }

        /// <summary>
        /// Passing the same resource as old and new unsubscribes and resubscribes its handlers,
        /// re-runs the banner check and refreshes the tab title with the new name. The navigation
        /// asset list is then refreshed as well.
        /// </summary>
        private void Resource_OnNameChanged(object sender, string property)
        {
            DocumentFrame_OnResourceChanged(Resource, Resource);
            Navigation.CbAsset.UpdateItems();
        }

        void Resource_OnRefreshed(object sender)
        {
            foreach (DocumentWindow curDocWindow in Windows)
            {
                curDocWindow.RefreshView(false);
            }
        }

        /// <summary>
        /// The force flag makes Tab_OnPreviewClose allow the close without asking to save a
        /// resource that no longer exists.
        /// </summary>
        void Resource_OnDeleted(object sender)
        {
            Tab_OnPreviewClose_forceClose = true;
            Destroy();
        }

        bool Tab_OnPreviewClose_forceClose;
        /// <summary>
        /// Returning true lets the tab close. Forced closes, unmodified documents and project
        /// shutdown (which discards changes) close at once; otherwise the close is refused and a
        /// save is started.
        /// </summary>
        bool Tab_OnPreviewClose(eWindowCloseReason reason)
        {
            if (Tab_OnPreviewClose_forceClose)
            {
                return true;
            }

            if (IsModified == false)
            {
                return true;
            }

            if (IDE.ProjectClosing)
            {
                // Discard
                return true;
            }

            // The close is vetoed for now. The callback then closes the tab with the force flag
            // set, if the save succeeded.
            IDE.SaveSelectedResources(
                new List<ResourceBase>() { Resource },
                (success, _serialiseException) =>
                {
                    if (!success)
                    {
                        return;
                    }
                    Tab_OnPreviewClose_forceClose = true;
                    WorkspaceTab.CloseTab();
                });
            return false;
        }

        /// <summary>
        /// Moves the name watch and refresh/delete subscriptions from the old resource to the new
        /// one, adds format banners for each of its text documents, and retitles the tab with the
        /// resource name as the localisation argument.
        /// </summary>
        void DocumentFrame_OnResourceChanged(ResourceBase newResource, ResourceBase oldResource)
        {
            if (oldResource != null)
            {
                oldResource.StopWatchingForChange(Resource_OnNameChanged, "name");
                oldResource.OnRefreshed -= this.Resource_OnRefreshed;
                oldResource.OnDeleted -= this.Resource_OnDeleted;
            }

            if (newResource != null)
            {
                newResource.StartWatchingForChange(Resource_OnNameChanged, "name");
                newResource.OnRefreshed += this.Resource_OnRefreshed;
                newResource.OnDeleted += this.Resource_OnDeleted;

                if (newResource is IProvideText provider)
                {
                    foreach (DocumentLink documentLink in provider.DocumentLinks)
                    {
                        AddNotificationBanners(documentLink);
                    }
                }
            }

            WorkspaceTab.LocalisedLabel = "DocumentWindow2_Title";
            WorkspaceTab.LocalisationArguments = new string[] { newResource?.name };
            InspectorManager.InspectSingle(Resource);
        }

        /// <summary>
        /// Only the label key changes; the name argument set in DocumentFrame_OnResourceChanged is
        /// kept.
        /// </summary>
        void DocumentFrame_OnDirtyStateChanged(bool isDirty)
        {
            WorkspaceTab.LocalisedLabel = isDirty ? "DocumentWindow2_Title_Dirty" : "DocumentWindow2_Title";
        }

        void AttachContextMenu(TabItem tabItem)
        {
            tabItem.ContextMenu.AddSeparator();
            tabItem.ContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_ShowInAssetBrowser", ShowInAssetBrowser);
            tabItem.ContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_ShowInInspector", ShowInInspector);
            tabItem.ContextMenu.AddLocalisedEntry("ResourceNode_OpenInExplorer", ShowInOperatingSystem);
            tabItem.ContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_CopyFullPath", CopyFullPath);
        }
        void ShowInAssetBrowser()
        {
            Command.execute("set_selected_resources", new object[] { Resource });
        }

        void ShowInInspector()
        {
            InspectorManager.OpenInspector(Resource);
        }

        /// <summary>
        /// The hosted path is rewritten in terms of the project_dir macro. A path that does not
        /// start with it is treated as relative and joined under it, e.g. scripts/a.gml becomes a
        /// path beneath ${project_dir}, before RalvoVel.GetFullPath produces the path opened in the
        /// file browser.
        /// </summary>
        void ShowInOperatingSystem()
        {
            string asFullPath = Resource.GetHostedFilePath();
            asFullPath = MacroExpansion.Collapse("project_dir", asFullPath);
            if (!asFullPath.StartsWith("${project_dir}"))
            {
                asFullPath = RalvoVel.Combine("${project_dir}", asFullPath);
            }
            asFullPath = RalvoVel.GetFullPath(asFullPath);
            FileSystem.OpenLocation(asFullPath);
        }

        /// <summary>
        /// Builds the full path the same way as ShowInOperatingSystem, then places it on the system
        /// clipboard.
        /// </summary>
        void CopyFullPath()
        {
            string asFullPath = Resource.GetHostedFilePath();
            asFullPath = MacroExpansion.Collapse("project_dir", asFullPath);
            if (!asFullPath.StartsWith("${project_dir}"))
            {
                asFullPath = RalvoVel.Combine("${project_dir}", asFullPath);
            }
            asFullPath = RalvoVel.GetFullPath(asFullPath);
            SolbeTec.Utils.SystemClipboard.SetText(asFullPath);
        }

        /// <summary>
        /// This workspace's own Edit menu entry, present only while its tab is selected and a text
        /// editor panel has focus.
        /// </summary>
        MenuBarEntry locEditMenu;
        /// <summary>
        /// Static, so the IDE's built-in Edit entry is looked up once and shared by every
        /// workspace.
        /// </summary>
        static MenuBarEntry ideEditMenu;

        /// <summary>
        /// Menu bar entry whose items are built lazily by the focused text editor panel when the
        /// menu opens; kLayoutId is also the id UpdateEditMenu searches for.
        /// </summary>
        sealed class EditMenu : MenuBarEntry
        {
            readonly TextEditorPanel textEditorPanel;

            public const string kLayoutId = "docwin_edit_menu";

            public EditMenu(TextEditorPanel textEditorPanel)
            {
                this.textEditorPanel = textEditorPanel ?? throw new ArgumentNullException(nameof(textEditorPanel));

                this.LocalisedLabel = "IDEMenu_Edit";
                this.LayoutID = new LayoutID(kLayoutId);
                this.LazyMenu = textEditorPanel.BuildEditMenu;
            }
        }

        sealed class DocumentNotfication
        {
            public enum eLevel
            {
                Info = 0,
                Warning = 1,
                Error = 2,
            }

            /// <summary>
            /// Static and keyed by document path, so dismissals persist across all workspaces until
            /// ClearDismissedNotifications. The sets use default reference equality because the
            /// class defines no equality members.
            /// </summary>
            static Dictionary<string, HashSet<DocumentNotfication>> DismissedDocumentNotifications = new Dictionary<string, HashSet<DocumentNotfication>>();

            public string Caption { get; init; }

            public eLevel Level { get; init; }

            public static bool HasDismissedNotification(DocumentLink documentLink, DocumentNotfication warning)
            {
                if (!DismissedDocumentNotifications.ContainsKey(documentLink.Path))
                {
                    return false;
                }
                return DismissedDocumentNotifications[documentLink.Path].Contains(warning);
            }

            public static void DismissNotification(DocumentLink documentLink, DocumentNotfication warning)
            {
                if (!DismissedDocumentNotifications.ContainsKey(documentLink.Path))
                {
                    DismissedDocumentNotifications.Add(documentLink.Path, new HashSet<DocumentNotfication>());
                }
                DismissedDocumentNotifications[documentLink.Path].Add(warning);
            }

            public static void ClearDismissedNotifications()
            {
                DismissedDocumentNotifications.Clear();
            }
        }

        /// <summary>
        /// Returns early when the master desktop has no chrome or its menu bar is already
        /// destroyed. It replaces the workspace's Edit entry: a new one for a focused text editor
        /// panel, none otherwise. Entry index 1 puts it second on the bar.
        /// </summary>
        public void UpdateEditMenu(bool isFocused, GUIBase gadget)
        {
            DesktopDetails desktop = IDE.WindowManager.GetDesktopDetails(IDE.MasterDesktopID);
            if (!desktop.HasChrome())
            {
                return;
            }
            MenuBar masterMenuBar = desktop.MasterMenuBar;
            if (masterMenuBar.Destroyed)
            {
                return;
            }

            if (ideEditMenu == null)
            {
                ideEditMenu = masterMenuBar.RetrieveBarEntry("bar_edit");
            }

            if (isFocused)
            {
                if (gadget is TextEditorPanel tep)
                {
                    locEditMenu?.RemoveFromParent();
                    locEditMenu = new EditMenu(tep);
                    masterMenuBar.AddEntry(locEditMenu, 1);
                }
                else
                {
                    locEditMenu?.RemoveFromParent();
                    locEditMenu = null;
                }
            }
            else
            {
                locEditMenu?.RemoveFromParent();
                locEditMenu = null;
            }

            // The IDE's Edit entry is disabled whenever any document Edit entry is on the bar,
            // including one owned by another workspace.
            MenuBarEntry blockingSubMenu = masterMenuBar.RetrieveBarEntry("docwin_edit_menu", false);
            ideEditMenu.RequestDisabled = blockingSubMenu != null;

            IDE.WindowManager.Throw_MenuUpdated(desktop);
        }

        const string Command_RestoreLayout = "DocumentWindow2_RestoreLayout";
        /// <summary>
        /// Registers the restore command that SaveLayout's registration in the constructor names;
        /// layouts using it can only be replayed after this has run.
        /// </summary>
        public static void Initialize()
        {
            Command.add(DoRestoreLayout, Command_RestoreLayout, "", "restore document window layout", "function");
        }

        /// <summary>
        /// Writes the resource name, the grid's own state, and one DocumentWindow element per
        /// window still in the grid with its cell, scroll positions and each text editor's document
        /// path, cursor and focus flag.
        /// </summary>
        public void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement xmlNode = _xmlDoc.CreateElement("DocumentWorkspace");
            xmlNode.SetAttribute("resource", Resource.name);

            grid.Save(xmlNode, _xmlDoc);

            foreach (DocumentWindow docWindow in Windows)
            {
                ipoint pos = grid.GadgetGridLocation(docWindow, true);
                if (pos != null && pos.x != -1 && pos.y != -1)
                {
                    // Write the store layout.
                    XmlElement writeWindow = _xmlDoc.CreateElement("DocumentWindow");
                    writeWindow.SetAttribute("x", pos.x.ToString());
                    writeWindow.SetAttribute("y", pos.y.ToString());
                    // "F" writes fixed-point text in the current culture, which float.TryParse in
                    // RestoreFromLayout reads back under the same culture.
                    writeWindow.SetAttribute("vscroll", docWindow.ScrollPanel.VerticalScrollValue.ToString("F"));
                    writeWindow.SetAttribute("hscroll", docWindow.ScrollPanel.HorizontalScrollValue.ToString("F"));

                    foreach (GUIBase gadget in docWindow.Editors)
                    {
                        if (gadget is TextEditorPanel te)
                        {
                            XmlElement writeEditor = _xmlDoc.CreateElement("Editor");
                            writeEditor.SetAttribute("resource", te.Document.Link.Path);
                            writeEditor.SetAttribute("cursorLine", te.Cursor.Line.ToString());
                            writeEditor.SetAttribute("cursorColumn", te.Cursor.Column.ToString());
                            // bool.ToString gives "True" or "False", which bool.TryParse accepts
                            // on restore.
                            writeEditor.SetAttribute("isFocused", (ActivePanel == gadget).ToString());
                            writeWindow.AppendChild(writeEditor);
                        }
                    }

                    xmlNode.AppendChild(writeWindow);
                }
            }

            _layoutNode.AppendChild(xmlNode);
        }

        /// <summary>
        /// Always reports success, even when restoration is deferred until project load or is
        /// skipped because the resource cannot be found.
        /// </summary>
        public bool RestoreLayout(XmlNode _node)
        {
            DoRestoreLayout(_node, null);
            return true;
        }

        /// <summary>
        /// Does nothing while the text editor is disabled. Otherwise it restores at once if the
        /// project is loaded, or defers to the next project-loaded event. A target tab destroyed in
        /// the meantime is dropped so a new workspace is opened instead.
        /// </summary>
        static void DoRestoreLayout(XmlNode node, object[] args)
        {
            if (TextEditorPanel.IsEnabled == false)
            {
                return;
            }

            // This is the target DocumentWorkspace we're to restore into.
            // This function may run after a project load, we want to ignore any pointers in that case.
            TabItem targetWorkspace = args?.ElementAtOrDefault(0) as TabItem;

            if (IDE.IsProjectLoadingComplete)
            {
                // Happens when a layout file is opened after everything's loaded.
                RestoreFromLayout(node, targetWorkspace);
            }
            else
            {
                // Waits until the workspace is loaded before doing any of this stuff.
                IDE.OnProjectLoaded.DoOnce((IDE.ProjectLoadedMessage projectLoadedMessage) =>
                {
                    // Catch the case when it's already destroyed.
                    if (targetWorkspace != null && targetWorkspace.Destroyed)
                        targetWorkspace = null;
                    RestoreFromLayout(node, targetWorkspace);
                });
            }
        }

        /// <summary>
        /// Finds the saved resource by name among project resources, then included files, then text
        /// documents of extension files, and gives up silently when none match. Children are
        /// applied in document order, so the grid is loaded before the windows placed in it.
        /// </summary>
        static void RestoreFromLayout(XmlNode _node, TabItem targetWorkspace)
        {
            string asResourceName = _node.Attributes?["resource"]?.Value;
            ResourceBase asResource = ProjectInfo.Current.FindResourceByName(asResourceName);

            // Work out if it's an included file.
            asResource ??= ProjectInfo.Current.IncludedFiles.FirstOrDefault(x => x.name == asResourceName);

            asResource ??= ProjectInfo.Current.GetResourcesByType<GMExtension>().Cast<GMExtension>().SelectMany(x => x.files).Cast<IProvideText>().SelectMany(x => x.DocumentLinks).FirstOrDefault(x => x.Name == asResourceName)?.Resource;

            if (asResource == null)
            {
                // Not possible to restore
                return;
            }

            DocumentWorkspace docMan = DocumentWorkspaceManager.OpenExistingOrNew(asResource, targetWorkspace);
            foreach (XmlNode rootNode in _node.ChildNodes)
            {
                switch (rootNode.Name)
                {
                    case "Grid":
                        {
                            XmlElement rootElem = (XmlElement)rootNode;
                            docMan.grid.Load(rootElem);
                        }
                        break;
                    case "DocumentWindow":
                        {
                            // A window entry without readable x and y is skipped; missing scroll
                            // values fall back to 0.
                            if (!int.TryParse(rootNode.Attributes?["x"]?.Value, out var loadX)) continue;
                            if (!int.TryParse(rootNode.Attributes?["y"]?.Value, out var loadY)) continue;
                            if (!float.TryParse(rootNode.Attributes?["vscroll"]?.Value, out var loadVScroll)) loadVScroll = 0.0f;
                            if (!float.TryParse(rootNode.Attributes?["hscroll"]?.Value, out var loadHScroll)) loadHScroll = 0.0f;

                            DocumentWindow docWindow;
                            // The saved window at cell 0,0 reuses the workspace's first window;
                            // every other one is created and placed into its saved cell, using any
                            // span that cell has.
                            if (loadX == 0 && loadY == 0)
                            {
                                // Always has a main window which is at 0,0.
                                docWindow = docMan.Windows.First();
                            }
                            else
                            {
                                // Otherwise make new.
                                docWindow = new DocumentWindow(docMan);
                                docMan.AddPanel(docWindow, kDirectionCell, loadX, loadY);
                            }

                            docWindow.ScrollPanel.VerticalScrollValue = loadVScroll;
                            docWindow.ScrollPanel.HorizontalScrollValue = loadHScroll;

                            for (XmlNode child = rootNode.FirstChild; child != null; child = child.NextSibling)
                            {
                                string resourcePath = child.Attributes?["resource"]?.Value;
                                if (!int.TryParse(child.Attributes?["cursorLine"]?.Value, out var cursorLine)) cursorLine = 0;
                                if (!int.TryParse(child.Attributes?["cursorColumn"]?.Value, out var cursorColumn)) cursorColumn = 0;
                                if (!bool.TryParse(child.Attributes?["isFocused"]?.Value, out var isFocused)) isFocused = false;

                                TextEditorPanel editor = docWindow.Editors.OfType<TextEditorPanel>().FirstOrDefault(x => x.Document.Link.Path == resourcePath);
                                if (editor != null)
                                {
                                    editor.Cursor.Set(cursorLine, cursorColumn, eCursorMode.Line);

                                    if (isFocused)
                                    {
                                        // Needs to be done after layout is completed.
                                        WindowManager.OnPostLayout.DoOnce(() =>
                                        {
                                            IDE.WindowManager.SetFocus(editor, true);
                                        });
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Opens a fresh desktop tab when none is supplied and returns null if that fails.
        /// Otherwise it builds the workspace, adds it to the tab and focuses it.
        /// </summary>
        public static DocumentWorkspace CreateNew(ResourceBase asset, TabItem workspaceTab)
        {
            if (workspaceTab == null)
            {
                workspaceTab = IDE.WindowManager.OpenDesktopTab(String.Empty);
                if (workspaceTab == null)
                {
                    return null;
                }
            }

            DocumentWorkspace docWorkspace = new DocumentWorkspace(asset, workspaceTab);
            workspaceTab.AddWindow(docWorkspace, true);
            IDE.WindowManager.SetFocus(docWorkspace);
            return docWorkspace;
        }

        /// <summary>
        /// A workspace edits exactly one resource, so the list always has one entry.
        /// </summary>
        IReadOnlyList<ResourceBase> IResourceEditor.GetResourceIds()
        {
            return new[] { Resource };
        }

        string IResourceEditor.OpenCommand => "open_script_editor";
    }
}
