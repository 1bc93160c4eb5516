/*
 * Lays out the visual editor as a two-column grid: one column holds the toolbox, and the other
 * holds an inner grid with the story on the left and the workspace on the right, each behind a
 * collapsible dock splitter. The constructor builds the columns and splitters, then applies the
 * toolbox-side and collapse preferences; the AddNew methods add the gadgets afterwards. Load pulls
 * nodes and a saved layout through asynchronous callbacks, and SaveLayout and ApplyLoadedLayout
 * round-trip splitter sizes, anchor and collapse state as layout attributes. Dragging a floating
 * toolbox window by its title bar turns on per-frame hit testing against dock strips at the grid
 * edges, and releasing over a strip docks the toolbox back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Story;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox;
using SolbeTec.Resources;
using SolbeTec.Timers;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
    public class DnDWorkspaceGrid : Grid
    {
        /// <summary>
        /// Selects which splitter Collapse, Expand and ToggleState act on.
        /// </summary>
        private enum eSite
        {
            Toolbox,
            Story
        };

        /// <summary>
        /// Column index in the outer grid, and in the inner grid for story (Left) and workspace
        /// (Right); values are cast straight to column numbers.
        /// </summary>
        private enum eLocation
        {
            Left,
            Right
        };

        /// <summary>
        /// Edge strip the dragged toolbox is over. Left and Right have the same numbers as
        /// eLocation, so the two are compared after an int cast; None means no highlight and no
        /// docking.
        /// </summary>
        private enum eDragDockLocation
        {
            None = -1,
            Left,
            Right
        }

        private readonly DnDModule m_module;

        private const eLocation STORY_INDEX = eLocation.Left;
        /// <summary>
        /// The two outer columns always hold opposite values; FlipToolboxLocation swaps them
        /// together.
        /// </summary>
        private eLocation m_workspaceGridIndex = eLocation.Left;
        private eLocation m_toolboxIndex = eLocation.Right;
        /// <summary>
        /// Updated every frame while a toolbox window is dragged, and read by the render hook and
        /// by the drop.
        /// </summary>
        private eDragDockLocation m_dragDockLocation = eDragDockLocation.None;


        [CSS("default_story_size", "the default pixel size of the grid given to the story", eCSSMode.Style)]
        public GUIAlignmentInput StoryDefaultSize { get; set; }

        [CSS("default_toolbox_split", "the default percentage of the grid given to the toolbox", eCSSMode.Style)]
        public int ToolboxDefaultSplit { get; set; }

        /// <summary>
        /// Pixel width of the strip at each side edge that accepts a dropped toolbox and is
        /// highlighted.
        /// </summary>
        [CSS("dock_area_size", "the size of the dock acceptance area", eCSSMode.Style)]
        public GUIAlignmentInput DockAreaSize { get; set; }
        [CSS("dock_area_color", "the color of the dock highlight", eCSSMode.Style)]
        public Colour DockAreaColor { get; set; }

        public DnDWorkspace Workspace { get; private set; }
        public DnDStory Story { get; private set; }

        /// <summary>
        /// Non-null only while the title bar of a window holding toolboxes is being dragged; its
        /// presence gates the drag hooks.
        /// </summary>
        private Window m_lockedToolboxWindow;
        private readonly Grid m_workspaceGrid;
        private DockSplitter m_storySplitter;
        private DockSplitter m_toolboxSplitter;

        internal DnDToolbox m_toolbox;
        private DnDStory m_story;

        public DnDWorkspaceGrid(DnDModule _module)
        {
            // workspace
            ToolboxDefaultSplit = 25;
            StoryDefaultSize = new GUIAlignmentInput(150f, eGUIAlignmentMode.Pixel, true);

            m_module = _module;

            StyleName = "dnd_grid";

            // Claims drags that carry resources; see ReserveDragGadget.
            OnWillAcceptDragGadget.DoEveryTime(ReserveDragGadget);

            // The extra 0.1 makes this first layout differ from the one set after the first layout
            // pass, which always replaces it with the plain ToolboxDefaultSplit percentage (25 by
            // default).
            InsertColumn((int) m_toolboxIndex, new GridLayout(ToolboxDefaultSplit + 0.1f, eGridLayoutMode.Percentage));

            // Column 0 of the inner grid holds the story at a fixed pixel width, and column 1
            // holds the workspace added later by AddWorkspace.
            m_workspaceGrid = new Grid(2, 1, "grid_container") {StyleName = "dnd_workspace_grid"};
            m_workspaceGrid.GridColumnLayout[0] = new GridLayout(StoryDefaultSize.value, eGridLayoutMode.Pixel);

            AddChildGadget(m_workspaceGrid, 0, (int) m_workspaceGridIndex, 1, 1);

            // The splitters must exist before FlipToolboxLocation and Collapse below, because both
            // dereference them.
            AddSplitter(eSite.Story);
            AddSplitter(eSite.Toolbox);

            if (DnDModule.Preferences.ToolboxLocation == DnDModule.DnDPreferences.eToolboxLocation.Left)
            {
                FlipToolboxLocation();
            }

            // The docked toolbox is collapsed only when at least one floating toolbox exists, so
            // collapsing does not hide the only toolbox.
            if (DnDModule.Preferences.CollapseToolbox && DnDToolbox.FloatingToolboxes != null && DnDToolbox.FloatingToolboxes.Any())
            {
                Collapse(eSite.Toolbox);
            }
            if (DnDModule.Preferences.CollapseStory)
            {
                Collapse(eSite.Story);
            }
            
            // Static event hooks; Destroy removes them again.
            WindowManager.OnGadgetLocked.DoEveryTime(OnGadgetLockedEvent);

            OnFocus.DoEveryTime(WorkspaceGrid_OnFocus);

            PreferencesManager.OnChange.DoEveryTime(PrefsChanged);

            OnPostLayoutUpdate.DoOnce(delegate
            {
                GridColumnLayout[(int)m_toolboxIndex] = new GridLayout(ToolboxDefaultSplit, eGridLayoutMode.Percentage);
            });
        }

        /// <summary>
        /// Accepts a drag when any dragged gadget is tagged with a ResourceBase; an empty list
        /// returns false.
        /// </summary>
        private bool ReserveDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            foreach (var _draggadget in _draggadgets) if (_draggadget.Tag is ResourceBase) return true;

            return false;
        }

        private void WorkspaceGrid_OnFocus(bool _focus)
        {
            if (!_focus) return;

            // Records this grid's workspace as the most recently focused one; losing focus leaves
            // the record unchanged.
            DnDWorkspace.LastActiveWorkspace = Workspace;
        }

        private void AddSplitter(eSite _site)
        {
            switch (_site)
            {
                case eSite.Toolbox:
                    // The toolbox splitter sits in the outer grid and anchors to the Last panel
                    // because the toolbox starts in the right column; FlipToolboxLocation keeps
                    // the anchor matched to the side.
                    m_toolboxSplitter = AddDockSplitter(eGUIDirection.Vertical, 0, 1, 1, 1);
                    m_toolboxSplitter.Anchor = eDockSplitterAnchor.Last;
                    m_toolboxSplitter.OnSplitterMoved.DoEveryTime(Splitter_Moved);
                    // After the toolbox panel is expanded, its GUI is refreshed once the next
                    // layout has run, so the refresh sees the restored size.
                    m_toolboxSplitter.OnSplitterExpandedPanel.DoEveryTime(delegate(bool _first)
                    {
                        WindowManager.OnPostLayout.DoOnce(() => 
                        {
                            if (m_toolbox != null)
                                m_toolbox.RefreshGui(false);
                        });
                    });
                    break;
                case eSite.Story:
                    // The story splitter sits in the inner grid and anchors to its first column,
                    // where the story is.
                    m_storySplitter = m_workspaceGrid.AddDockSplitter(eGUIDirection.Vertical, 0, 1, 1, 1);
                    m_storySplitter.Anchor = eDockSplitterAnchor.First;
                    m_storySplitter.OnSplitterMoved.DoEveryTime(Splitter_Moved);
                    break;
            }
        }

        /// <summary>
        /// Loads the document's nodes and then its saved layout through two nested callbacks, with
        /// rendering held off meanwhile. _clear empties the workspace first, _panIfNoLayout pans to
        /// the first node when no layout exists, and _complete runs last.
        /// </summary>
        public void Load(DocumentRef _document, bool _clear = true, bool _panIfNoLayout = false, Action _complete = null)
        {
            m_module.IsLoading = true;
            Workspace.AllowRender = false;

            if (_clear)
            {
                Workspace.ClearWorkspace(false);
            }

            // Shows the loading UI only when loading outlasts the timer's 250 delay; the
            // completion callback stops the timer, so quick loads never show it.
            var timer = new DranoTor(false, 250.0f, () =>
            {
                // Each callback checks Destroyed because the grid can be torn down before the
                // asynchronous load returns.
                if (Destroyed)
                    return;

                Workspace.AllowRender = true;

                Workspace.AddLoadingUI();
            });
            timer.Start();

            DnDManager.LoadFromDocument(_document, delegate(IList<DnDNode> nodes)
            {
                if (Destroyed)
                    return;

                DnDManager.LoadDocumentLayout(_document, delegate(XmlDocument _xmldocument)
                {
                    if (Destroyed)
                        return;

                    if (nodes != null && nodes.Any())
                    {
                        foreach (var node in nodes)
                        {
                            Workspace.AddNewNodeToRoot(node);
                        }
                    }
                    else if (!string.IsNullOrEmpty(_document.DocumentContent))
                    {
                        // With no nodes but raw content, the content is wrapped in a single node
                        // of the mode's fallback action. That node is saved back to the document
                        // and the resource is marked dirty, so the text becomes an editable node.
                        DnDNode newnode;
                        if (DnDNode.CreateNew(DnDManager.GetFallbackAction(m_module.Mode), _document, out newnode))
                        {
                            newnode.SetArguments(new List<string> {_document.DocumentContent});
                            Workspace.AddNewNodeToRoot(newnode);
                            DnDManager.SaveDocumentAsync(Workspace.RootChain.Nodes.Select(n => n.Node), _document, null);
                            m_module.SetResourceDirty();
                        }
                    }

                    // IsLoading stays set until the layout has also been applied.
                    ApplyLoadedLayout(_xmldocument, _panIfNoLayout);
                    m_module.IsLoading = false;

                    // Rendering is held back again until the workspace's next layout pass, so the
                    // first frame drawn already has the loaded layout.
                    Workspace.AllowRender = false;
                    Workspace.OnPostLayoutUpdate.DoOnce((a,b,c) =>
                    {
                        if (Destroyed)
                            return;

                        Workspace.AllowRender = true;
                    });

                    timer.Stop();

                    Workspace.RemoveLoadingUI();
                    Workspace.VerifyLayoutValidity();

                    Workspace.EarlyUpdateGadget(Workspace.ZoomWidget);

                    if (_complete != null)
                    {
                        _complete();
                    }
                });
            });
        }

        /// <summary>
        /// Builds a layout document whose DnDWorkspace node carries the workspace and story layouts
        /// plus the attributes that ApplyLoadedLayout reads back. Collapse flags are written only
        /// when true, so a missing attribute means expanded.
        /// </summary>
        public XmlDocument SaveLayout()
        {
            XmlDocument document = LayoutManager.CreateLayoutDocument();
            XmlElement node = LayoutManager.CreateLayoutNode(document, new LayoutID("DnDWorkspace"));

            Workspace.SaveLayout(document, node);
            m_story.SaveLayout(document, node);

            node.SetAttribute("toolbox_size", GridColumnLayout[(int)m_toolboxIndex].ToString());
            if (m_toolboxSplitter.IsCollapsed)
                node.SetAttribute("toolbox_collapsed", true.ToString());
            node.SetAttribute("toolbox_anchor", m_toolboxSplitter.Anchor.ToString());

            // story_size is column 0 of the inner grid, the story's column.
            node.SetAttribute("story_size", m_workspaceGrid.GridColumnLayout[0].ToString());
            if (m_storySplitter.IsCollapsed)
                node.SetAttribute("story_collapsed", true.ToString());

            return document;
        }

        /// <summary>
        /// Reverses SaveLayout; when there is no saved layout, it can pan to the first root node
        /// instead.
        /// </summary>
        private void ApplyLoadedLayout(XmlDocument _document, bool _panIfNoLayout)
        {
            if (_document != null)
            {                
                XmlNode node = _document.DocumentElement.SelectSingleNode("Layout");
                if (node != null)
                {
                    Workspace.LoadLayout(node);
                    m_story.LoadLayout(node.SelectSingleNode("Story"));

                    // Without attributes, only the workspace and story layouts are restored;
                    // splitters and preferences are left as they are.
                    if (node.Attributes == null)
                        return;

                    // The anchor is applied and the columns flipped before toolbox_size is read,
                    // so the size lands on the toolbox's new column. An unknown anchor name is
                    // ignored and leaves the side unchanged.
                    var toolboxAnchor = node.Attributes["toolbox_anchor"];
                    if (toolboxAnchor != null)
                    {
                        if (Enum.IsDefined(typeof(eDockSplitterAnchor), toolboxAnchor.Value))
                        {
                            m_toolboxSplitter.Anchor = (eDockSplitterAnchor)Enum.Parse(typeof(eDockSplitterAnchor), toolboxAnchor.Value);

                            // A Left anchor puts the toolbox on the left, a Right anchor on the
                            // right; the columns are flipped only when it is on the other side.
                            if ((m_toolboxSplitter.Anchor == eDockSplitterAnchor.First) != ((int)m_toolboxIndex == (int)eLocation.Left))
                            {
                                FlipToolboxLocation();
                            }
                        }
                    }

                    var toolboxSize = node.Attributes["toolbox_size"];
                    if (toolboxSize != null)
                        GridColumnLayout[(int)m_toolboxIndex] = GridLayout.Parse(toolboxSize.Value);
                        
                    // Only a value that parses to true collapses the splitter; missing or
                    // unparsable values leave it as it is.
                    var toolboxCollapsed = node.Attributes.GetNamedItem("toolbox_collapsed") as XmlAttribute;
                    bool isToolboxCollapsed;
                    if ((toolboxCollapsed != null && bool.TryParse(toolboxCollapsed.Value, out isToolboxCollapsed)) && isToolboxCollapsed)
                        m_toolboxSplitter.Collapse();


                    var storySize = node.Attributes["story_size"];
                    if (storySize != null)
                        m_workspaceGrid.GridColumnLayout[0] = GridLayout.Parse(storySize.Value);

                    var storyCollapsed = node.Attributes.GetNamedItem("story_collapsed") as XmlAttribute;
                    bool isStoryCollapsed;
                    if ((storyCollapsed != null && bool.TryParse(storyCollapsed.Value, out isStoryCollapsed)) && isStoryCollapsed)
                        m_storySplitter.Collapse();

                    // Preferences are applied last, so they override a saved expanded state.
                    if (DnDModule.Preferences.CollapseToolbox && DnDToolbox.FloatingToolboxes != null && DnDToolbox.FloatingToolboxes.Any())
                    {
                        Collapse(eSite.Toolbox);
                    }

                    if (DnDModule.Preferences.CollapseStory)
                    {
                        Collapse(eSite.Story);
                    }
                }
            }
            else if (_panIfNoLayout && Workspace.RootChain.Nodes.Any())
                Workspace.PanToNode(Workspace.RootChain.Nodes[0], false);
        }

        /// <summary>
        /// Per-frame hook while a toolbox window is dragged: it classifies the mouse as over the
        /// left strip, the right strip or neither, and requests a render only when that changes.
        /// When the mouse is on another desktop or the workspace is not pressed, the previous
        /// location is kept.
        /// </summary>
        private void OnProcessToolboxDrop(TimeSpan _delta)
        {
            if (m_lockedToolboxWindow == null)
            {
                return;
            }

            var oldmode = m_dragDockLocation;

            var windowid = m_module.Package.WindowManager.FindContainingDesktop(this);
            var workspace = m_module.Package.WindowManager.FindContainingWorkspace(this);
            if (windowid < 0 || windowid != WindowManager.MouseOverDesktopID || !workspace.Pressed)
            {
                return;
            }
            // Converts the screen mouse position into the desktop's client coordinates so it can
            // be compared with AbsoluteMouseInputRect.
            var mousepos = DesktopManager.PointToClient(windowid, DesktopManager.ScreenMouse);

            var rect = AbsoluteMouseInputRect;
            if (mousepos.y > rect.top && mousepos.y < rect.bottom)
            {
                // Example: with rect.left 100, rect.right 900 and DockAreaSize 40, x = 120 selects
                // Left, x = 880 selects Right and x = 500 selects None. The bounds are exclusive,
                // so x = 100 also gives None.
                if (mousepos.x > rect.left && mousepos.x < rect.left + DockAreaSize.value)
                {
                    m_dragDockLocation = eDragDockLocation.Left;
                }
                else if (mousepos.x < rect.right && mousepos.x > rect.right - DockAreaSize.value)
                {
                    m_dragDockLocation = eDragDockLocation.Right;
                }
                else
                {
                    m_dragDockLocation = eDragDockLocation.None;
                }
            }
            else
            {
                m_dragDockLocation = eDragDockLocation.None;
            }

            if (oldmode != m_dragDockLocation)
            {
                RequireRender = true;
            }
        }

        /// <summary>
        /// Starts drag tracking when a title bar is locked and its window holds only toolboxes; a
        /// later call with null, meaning the lock was released, tries to dock that window. Every
        /// other path falls through to the reset below.
        /// </summary>
        private void OnGadgetLockedEvent(GUIBase _lockedgadget)
        {
            if (m_lockedToolboxWindow == null)
            {
                if ((_lockedgadget as TitleBar) != null)
                {
                    var parent = ((TitleBar)_lockedgadget).GetParentWindow();
                    if (parent != null && parent.ClientPanel != null &&
                        parent.ClientPanel.ChildGadgets.All(_c => _c is DnDToolbox))
                    {
                        m_lockedToolboxWindow = parent;

                        // Both hooks are added here and removed together in the reset below.
                        OnPostRender.DoEveryTime(Grid_RenderDragDock);
                        WindowManager.OnProcess.DoEveryTime(OnProcessToolboxDrop);
                        return;
                    }
                }
            }
            else if (_lockedgadget == null)
            {
                DropToolboxIntoGrid();
            }

            // Reached on release, on a different lock during tracking, or on a lock that is not a
            // toolbox window; it clears the highlight and stops both hooks.
            m_dragDockLocation = eDragDockLocation.None;
            OnPostRender.Remove(Grid_RenderDragDock);
            m_lockedToolboxWindow = null;
            RequireRender = true;
            WindowManager.OnProcess.Remove(OnProcessToolboxDrop);
        }

        /// <summary>
        /// Docks the dragged window's toolbox on the highlighted side: it flips columns if needed,
        /// expands the docked toolbox to the window's pixel width, copies the search query and
        /// destroys the floating window. It does nothing when no side is highlighted or the mouse
        /// is off this grid's desktop.
        /// </summary>
        private void DropToolboxIntoGrid()
        {
            if (m_lockedToolboxWindow == null || m_dragDockLocation == eDragDockLocation.None)
            {
                return;
            }

            var windowid = m_module.Package.WindowManager.FindContainingDesktop(this);
            var workspace = m_module.Package.WindowManager.FindContainingWorkspace(this);
            if (windowid < 0 || windowid != WindowManager.MouseOverDesktopID || !workspace.Pressed)
            {
                return;
            }

            // Can't use relative calculations here. m_dragDockLocation needs to change sides now.
            if ((int)m_dragDockLocation != (int)m_toolboxIndex)
            {
                // Example: a toolbox in column 1 (Right) dropped on the left strip (0) moves to
                // column 0 before it is sized.
                FlipToolboxLocation();
            }

            Expand(eSite.Toolbox);

            // Set after the flip, so the width goes to the toolbox's current column.
            GridColumnLayout[(int)m_toolboxIndex] = new GridLayout(m_lockedToolboxWindow.Width.value, eGridLayoutMode.Pixel);

            DirtyLayout();
            
            if (m_lockedToolboxWindow.ClientPanel != null)
            {
                var other_toolbox = m_lockedToolboxWindow.ClientPanel.ChildGadgets.FirstOrDefault(_c => _c is DnDToolbox) as DnDToolbox;
                if (other_toolbox != null)
                {
                    m_toolbox.Search(other_toolbox.SearchBar.SearchQuery);
                }
            }

            m_lockedToolboxWindow.Destroy();
        }

        /// <summary>
        /// Draws the highlight strip, DockAreaSize wide and the full clip height, at the edge under
        /// the mouse.
        /// </summary>
        private void Grid_RenderDragDock(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_dragDockLocation == eDragDockLocation.None)
            {
                return;
            }

            var rect = RelativeClipRect;
            switch (m_dragDockLocation)
            {
                case eDragDockLocation.Left:
                    Scene.DrawQuad(rect.left, rect.top, DockAreaSize.value, rect.h, DockAreaColor);
                    break;
                case eDragDockLocation.Right:
                    Scene.DrawQuad(rect.right - DockAreaSize.value, rect.top, DockAreaSize.value, rect.h, DockAreaColor);
                    break;
            }
        }

        /// <summary>
        /// Flips only when the toolbox location preference changed and differs from the current
        /// side; the comparison casts the column index to the preference enum by number.
        /// </summary>
        private void PrefsChanged(List<string> _changed)
        {
            if (_changed.Any(_s => _s == "cloud.Languages.GMLVisual.Toolbox Location") && PreferencesManager.Get<DnDModule.DnDPreferences>().ToolboxLocation != (DnDModule.DnDPreferences.eToolboxLocation)m_toolboxIndex)
            {
                FlipToolboxLocation();
            }
        }

        /// <summary>
        /// Moving a splitter marks the workspace modified, as collapsing and expanding also do.
        /// </summary>
        private void Splitter_Moved()
        {
            if (Workspace != null)
                Workspace.SetModified(false, false);
        }

        /// <summary>
        /// Typing in the workspace is redirected to a toolbox search bar: the docked toolbox, or
        /// the first floating one when the docked one is collapsed and a floating one exists. Keys
        /// typed with left Control or left Alt held are ignored.
        /// </summary>
        private void Workspace_Type(char _key)
        {
            if (KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.LeftControl) || KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.LeftAlt))
                return;

            var toolbox = m_toolboxSplitter.IsCollapsed ? (DnDToolbox.FloatingToolboxes != null && DnDToolbox.FloatingToolboxes.Any() ? DnDToolbox.FloatingToolboxes[0] : m_toolbox) : m_toolbox;
            // A space is dropped when the query is empty or already ends in a space, so a query
            // never starts with a space or gains a second one in a row.
            if (KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.Space))
            {
                if (string.IsNullOrEmpty(toolbox.SearchBar.SearchQuery) || toolbox.SearchBar.SearchQuery.Last() == ' ')
                    return;
            }

            // Focus moves to the search bar, and the key is then raised again on it.
            m_module.Package.WindowManager.SetFocus(toolbox.SearchBar, true, false);

            toolbox.SearchBar.OnKeyPressed.Throw(_key);
        }

        /// <summary>
        /// Builds the workspace inside the first gadget of the DnD_Workspace layout and registers
        /// it on both this grid and the module. It places that host in the inner grid's right
        /// column, and does nothing if the layout is missing or its first item is not a gadget.
        /// </summary>
        public void AddNewWorkspace(DnDModule _module)
        {
            var layout = m_module.Package.WindowManager.CreateLayout("DnD_Workspace");
            if (layout == null || !layout.Any())
            {
                return;
            }
            
            var layoutgadget = layout[0] as GUIBase;
            if (layoutgadget == null)
            {
                return;
            }

            Workspace = _module.Workspace = new DnDWorkspace(_module, this);
            layoutgadget.AddChildGadget(Workspace);
            Workspace.OnTypeInWorkspace.DoEveryTime(Workspace_Type);

            AddWorkspace(layoutgadget);
        }

        /// <summary>
        /// The toolbox is docked into whichever column currently holds the toolbox.
        /// </summary>
        public void AddNewToolbox(eDnDMode _mode)
        {
            var toolbox = new DnDToolbox(_mode, m_module, this, true, false, null);

            AddToolbox(toolbox);
        }
        public void AddNewStory()
        {
            this.Story = new DnDStory(m_module);

            AddStory(this.Story);
        }

        private void AddWorkspace(GUIBase _workspace)
        {
            m_workspaceGrid.AddChildGadget(_workspace, 0, (int)eLocation.Right, 1, 1);
        }

        private void AddToolbox(DnDToolbox _toolbox)
        {
            m_toolbox = _toolbox;

            // Popping out the docked toolbox collapses it and opens a floating copy; see
            // Toolbox_PopOut.
            m_toolbox.OnPoppedOut.DoEveryTime(Toolbox_PopOut);

            _toolbox.RequireRender = true;

            AddChildGadget(_toolbox, 0, (int)m_toolboxIndex, 1, 1);
        }

        private void AddStory(DnDStory _story)
        {
            m_story = _story;
            m_story.RequireRender = true;

            m_workspaceGrid.AddChildGadget(_story, 0, (int)eLocation.Left, 1, 1);
        }

        /// <summary>
        /// Replaces the docked toolbox with a floating window that holds a new toolbox with the
        /// same search query and width. The window is placed so the grab point stays under the
        /// mouse: mouse x 500 with _relativeX 30 gives left 470. The current mouse interaction is
        /// then handed to the window's title bar.
        /// </summary>
        private void Toolbox_PopOut(DnDToolbox _toolbox, float _relativeX, float _relativeY)
        {
            // The docked toolbox is collapsed even when no window can be created.
            Collapse(eSite.Toolbox);

            var window = GetNewToolboxWindow(m_module.Package);
            if (window == null)
                return;

            var toolbox = new DnDToolbox(m_module.Mode, m_module, this, false, true, window);
            toolbox.Search(_toolbox.SearchBar.SearchQuery);

            window.AddChildGadget(toolbox, true);

            window.Width = new GUIAlignmentInput(_toolbox.RelativeContentRect.w, eGUIAlignmentMode.Pixel);

            m_module.Package.WindowManager.AddWindow(window, false, false);
            m_module.Package.WindowManager.SetFocus(window, true, false, false);

            window.Left = new GUIAlignmentInput(SolbeTec.IDE.WindowManager.MouseX - _relativeX, eGUIAlignmentMode.Pixel);
            window.Top = new GUIAlignmentInput(SolbeTec.IDE.WindowManager.MouseY - _relativeY, eGUIAlignmentMode.Pixel);
            window.DirtyLayout();
            window.UpdateLayout();

            m_module.Package.WindowManager.TransferGadgetMouseEvents(window.WindowTitleBar);
        }

        /// <summary>
        /// Logs and returns null when the DnD_ToolboxWindow layout is missing or empty; a first
        /// item that is not a Window also yields null.
        /// </summary>
        public static Window GetNewToolboxWindow(ModulePackage _package)
        {
            var layout = _package.WindowManager.CreateLayout("DnD_ToolboxWindow");
            if (layout == null || !layout.Any())
            {
                Log.WriteLine(eLog.Critical, "Missing layout DnD_ToolboxWindow");
                return null;
            }

            return layout[0] as Window;
        }

        /// <summary>
        /// Swaps the toolbox and inner-grid columns and realigns the toolbox splitter's anchor. A
        /// toolbox moving from column 1 to column 0 calls MoveColumn(1, 0) and anchors First; the
        /// reverse anchors Last.
        /// </summary>
        private void FlipToolboxLocation()
        {
            var oldindex = (int)m_toolboxIndex;

            m_workspaceGridIndex = m_workspaceGridIndex == eLocation.Left ? eLocation.Right : eLocation.Left;
            m_toolboxIndex = m_toolboxIndex == eLocation.Left ? eLocation.Right : eLocation.Left;

            MoveColumn(oldindex, (int)m_toolboxIndex);

            RequireRender = true;

            m_toolboxSplitter.Anchor = m_toolboxIndex == eLocation.Left ? eDockSplitterAnchor.First : eDockSplitterAnchor.Last;
        }

        /// <summary>
        /// Marks the workspace modified first; an unknown site then returns without dirtying the
        /// layout.
        /// </summary>
        private void Collapse(eSite _site)
        {
            if (Workspace != null)
                Workspace.SetModified(false, false);

            switch (_site)
            {
                case eSite.Toolbox:
                    m_toolboxSplitter.Collapse();
                    break;
                case eSite.Story:
                    m_storySplitter.Collapse();
                    break;
                default:
                    return;
            }

            DirtyLayout();
        }

        /// <summary>
        /// Expands the site's splitter, with the same modified marking and layout dirtying as
        /// Collapse.
        /// </summary>
        private void Expand(eSite _site)
        {
            if (Workspace != null)
                Workspace.SetModified(false, false);

            switch (_site)
            {
                case eSite.Toolbox:
                    m_toolboxSplitter.Expand();
                    break;
                case eSite.Story:
                    m_storySplitter.Expand();
                    break;
                default:
                    return;
            }

            DirtyLayout();
        }

        /// <summary>
        /// Collapses an expanded site or expands a collapsed one, reading the current state from
        /// that site's splitter.
        /// </summary>
        private void ToggleState(eSite _site)
        {
            bool isCollapsed;
            switch (_site)
            {
                case eSite.Toolbox:
                    isCollapsed = m_toolboxSplitter.IsCollapsed;
                    break;
                case eSite.Story:
                    isCollapsed = m_storySplitter.IsCollapsed;
                    break;
                default:
                    return;
            }

            if (!isCollapsed)
            {
                Collapse(_site);
            }
            else
            {
                Expand(_site);
            }
        }

        /// <summary>
        /// The static handlers hooked in the constructor and during a toolbox drag are removed here.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            PreferencesManager.OnChange.Remove(PrefsChanged);
            WindowManager.OnGadgetLocked.Remove(OnGadgetLockedEvent);
            WindowManager.OnProcess.Remove(OnProcessToolboxDrop);
        }
    }
}
