/*
 * Hosts a DnD workspace, its story panel and a toolbox in a two-level column layout: this grid
 * holds the toolbox column beside an inner grid, whose left column is the story and whose other
 * column is the workspace. The constructor builds the columns and splitters and applies the
 * collapse and side preferences; AddNewWorkspace, AddNewToolbox and AddNewStory then fill the
 * columns, and SaveLayout and ApplyLoadedLayout dereference Workspace and m_story, so those Add
 * methods must run first. Load fetches nodes and then layout XML through nested callbacks. When a
 * window holding only toolboxes is dragged, per-frame processing and post-render hooks track and
 * highlight a dock strip at either edge, and releasing it there docks the toolbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using CoreResources;
using SolbeTec.DnD;
using SolbeTec.DnD.Actions;
using SolbeTec.DnD.DnDFunctions;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Story;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox;
using SolbeTec.Resources;
using SolbeTec.Timers;
using Core.CoreOS.Input;
using SolbeTec.GUI.Layout.Event;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets
{
    public class DnDWorkspaceGrid : SolbeTec.GUI.Gadgets.Grid
    {
        private readonly DnDModule m_module;

        /// <summary>
        /// Story column index inside m_workspaceGrid; it never changes, unlike the two outer
        /// indices below.
        /// </summary>
        const eLocation STORY_INDEX     = eLocation.Left;
        /// <summary>
        /// m_toolboxIndex and m_workspaceGridIndex are always opposite columns of this grid;
        /// FlipToolboxLocation swaps both together.
        /// </summary>
        private eLocation m_toolboxIndex        = eLocation.Right;
        private eLocation m_workspaceGridIndex  = eLocation.Left;

        /// <summary>
        /// Written by OnProcessToolboxDrop while a toolbox window is dragged, read by
        /// Grid_RenderDragDock and DropToolboxIntoGrid.
        /// </summary>
        private eDragDockLocation m_dragDockLocation;

        /// <summary>
        /// Left and Right share numeric values with eLocation, which DropToolboxIntoGrid relies on
        /// when it casts m_toolboxIndex to compare sides.
        /// </summary>
        private enum eDragDockLocation
        {
            None    = -1,
            Left    = 0,
            Right   = 1,
        }

        /// <summary>
        /// Non-null exactly while a floating toolbox window's drag is being tracked; it gates
        /// OnProcessToolboxDrop and DropToolboxIntoGrid.
        /// </summary>
        private Window m_lockedToolboxWindow;

        private readonly Grid m_workspaceGrid;
        private DockSplitter m_storySplitter;
        private DockSplitter m_toolboxSplitter;
        internal DnDToolbox m_toolbox;
        /// <summary>
        /// Same object as the Story property once AddNewStory has run.
        /// </summary>
        private DnDStory m_story;
        
        public DnDWorkspace Workspace
        {
            get;
            private set;
        }

        public DnDStory Story
        {
            get;
            private set;
        }

        /// <summary>
        /// The values double as column indices into GridColumnLayout.
        /// </summary>
        private enum eLocation
        {
            Left    = 0,
            Right   = 1,
        }

        [CSS("default_story_size", "the default pixel size of the grid given to the story")]
        public GUIAlignmentInput StoryDefaultSize { get; set; }

        [CSS("default_toolbox_split", "the default percentage of the grid given to the toolbox")]
        public int ToolboxDefaultSplit { get; set; }

        /// <summary>
        /// Pixel width of each edge strip, used both for mouse hit testing and for the drawn
        /// highlight.
        /// </summary>
        [CSS("dock_area_size", "the size of the dock acceptance area")]
        public GUIAlignmentInput DockAreaSize { get; set; }

        [CSS("dock_area_color", "the color of the dock highlight")]
        public Colour DockAreaColor { get; set; }
        
        public DnDWorkspaceGrid( DnDModule _module )
        {
            // These defaults are read while the columns are built below; ToolboxDefaultSplit is
            // read again after the first layout, so a styled value takes effect there.
            ToolboxDefaultSplit   = 25;
            StoryDefaultSize      = new GUIAlignmentInput( 150.0f, eGUIAlignmentMode.pixels, true );

            m_module = _module;

            StyleName = "dnd_grid";

            // A drag over the grid is reserved only when it carries a resource.
            OnWillAcceptDragGadget += ReserveDragGadget;

            /* ---- layout, story added to m_workspaceGrid ---- */
            InsertColumn((int)m_toolboxIndex,   new GridLayout( ToolboxDefaultSplit + 0.1f, eGridLayoutMode.percentageOfParent, false ));
            // The toolbox column was inserted at ToolboxDefaultSplit + 0.1 percent; the inner grid
            // gets one row and two columns, with the story column given a fixed pixel width.
            m_workspaceGrid = new Grid( 2, 1, "grid_container" );
            m_workspaceGrid.StyleName = "dnd_workspace_grid";
            m_workspaceGrid.GridColumnLayout[(int)STORY_INDEX] = new GridLayout( StoryDefaultSize.value, eGridLayoutMode.fixedSize, false );

            AddChildGadget( m_workspaceGrid, 0, (int)m_workspaceGridIndex, 1, 1 );

            /* ---- splitters ---- */
            AddSplitter( eSite.Story );
            // Splitters must exist before the preference checks below, since FlipToolboxLocation
            // sets the toolbox splitter's anchor and Collapse calls the splitters directly.
            AddSplitter( eSite.Toolbox );

            if (DnDModule.Preferences.ToolboxLocation == DnDModule.eToolboxLocation.Left)
                    FlipToolboxLocation();

            // The docked toolbox is collapsed only when at least one floating toolbox exists;
            // without one it stays visible whatever the preference says.
            if (DnDModule.Preferences.CollapseToolbox && DnDToolbox.FloatingToolboxes != null && DnDToolbox.FloatingToolboxes.Any())
                Collapse(eSite.Toolbox);

            if (DnDModule.Preferences.CollapseStory) Collapse(eSite.Story);

            // These are static events, so Destroy detaches them; the instance OnFocus handler
            // needs no detaching.
            WindowManager.OnGadgetLocked += OnGadgetLockedEvent;
            OnFocus += WorkspaceGrid_OnFocus;

            PreferencesManager.OnChange += PrefsChanged;

            // One-shot handler: after the first layout pass it replaces the toolbox column with
            // exactly ToolboxDefaultSplit percent and removes itself.
            OnPostLayoutUpdate += (_updated, _rect, _rect3) =>
            {
                OnPostLayoutUpdate.RemoveThis();
                GridColumnLayout[(int)m_toolboxIndex] = new GridLayout(ToolboxDefaultSplit, eGridLayoutMode.percentageOfParent, false);
            };
        }

        private bool ReserveDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            // Returns false for an empty list; one gadget tagged with a ResourceBase is enough to
            // accept.
            return _draggadgets.Any( c => c.Tag is ResourceBase );
        }

        private void WorkspaceGrid_OnFocus(bool _focus)
        {
            // Losing focus leaves LastActiveWorkspace unchanged; only gaining focus records this
            // grid's workspace.
            if( !_focus ) return;
            DnDWorkspace.LastActiveWorkspace = Workspace;
        }

        private void AddSplitter(eSite _site)
        {
            switch (_site)
            {
                case eSite.Toolbox:
                    // The toolbox splitter belongs to this grid and anchors after, matching the
                    // toolbox's initial right-hand column.
                    m_toolboxSplitter        = AddDockSplitter( eGUIDirection.horizontal, 0, 1, 1, 1 );
                    m_toolboxSplitter.Anchor = eDockSplitterAnchor.after;
                    m_toolboxSplitter.OnSplitterMoved += Splitter_Moved;
                    m_toolboxSplitter.OnSplitterExpandedPanel += _first =>
                    {
                        // Toolbox refresh is deferred to the window manager's next layout pass and
                        // runs once; m_toolbox may still be unset.
                        WindowManager.OnPostLayout += () =>
                        {
                            WindowManager.OnPostLayout.RemoveThis();
                            if ( m_toolbox != null ) m_toolbox.RefreshGui( false );
                        };
                    };
                    break;

                case eSite.Story:
                    // The story splitter lives in the inner grid and anchors before, matching the
                    // story's left-hand column.
                    m_storySplitter        = m_workspaceGrid.AddDockSplitter( eGUIDirection.horizontal, 0, 1, 1, 1 );
                    m_storySplitter.Anchor = eDockSplitterAnchor.before;
                    m_storySplitter.OnSplitterMoved += Splitter_Moved;
                    break;
            }
        }
        
        public void Load( DocumentRef _document, bool _clear, bool _panIfNoLayout, Action _complete )
        {
            // IsLoading and a disabled render keep the workspace from drawing while nodes are
            // added.
            m_module.IsLoading = true;
            Workspace.AllowRender = false;
            if( _clear ) Workspace.ClearWorkspace(false);

            // If the callback given to DranoTor fires before loading finishes, rendering is
            // re-enabled and a loading UI shown; the completed path below stops it and removes
            // that UI.
            var timer = new DranoTor(false, 250, () =>
            {
                if (Destroyed) return;
                Workspace.AllowRender = true;
                Workspace.AddLoadingUI();
            });
            timer.Start();

            DnDManager.LoadFromDocument( _document, nodes =>
            {
                // Each asynchronous step checks Destroyed, since the grid may be destroyed while
                // the document or layout is still loading.
                if (Destroyed) return;

                DnDManager.LoadDocumentLayout(_document, _xmldocument =>
                {
                    if (Destroyed) return;
                    if (nodes != null && nodes.Any())
                    {
                        foreach (var node in nodes)
                            Workspace.AddNewNodeToRoot(node, null, false, false);
                    }
                    else if (!string.IsNullOrEmpty(_document.DocumentContent))
                    {
                        // With no nodes but some content, the content becomes the single argument
                        // of a node built from the mode's fallback action; for content "abc" the
                        // root gets one node with arguments ["abc"].
                        if (DnDNode.CreateNew(DnDManager.GetFallbackAction(m_module.Mode), _document, out DnDNode node))
                        {
                            node.SetArguments(new List<string>() { _document.DocumentContent });
                            Workspace.AddNewNodeToRoot(node, null, false, false);

                            // If there were no nodes and there was a piece of content, we need to save this content.
                            DnDManager.SaveDocumentAsync(Workspace.RootChain.Nodes.Select(n => n.Node), _document, null);

                            // Since we have modified the file, we need to mark the resource tree as dirty.
                            m_module.SetResourceDirty();
                        }
                    }

					// Layout must be applied after blocks have been added so positions of tree are available but before
					// workspace is shown, too expensive to do more.
                    ApplyLoadedLayout (_xmldocument, _panIfNoLayout);

                    m_module.IsLoading = false;
                    // Rendering stays off after loading and resumes only from the one-shot handler
                    // once the workspace next updates its layout.
                    Workspace.AllowRender = false;

                    Workspace.OnPostLayoutUpdate += (a, b, c) =>
                    {
                        Workspace.OnPostLayoutUpdate.RemoveThis();
                        if (Destroyed) return;
                        Workspace.AllowRender = true;
                    };

                    timer.Stop();
                    Workspace.RemoveLoadingUI();

                    Workspace.VerifyLayoutValidity();
                    Workspace.EarlyUpdateGadget(Workspace.ZoomWidget);

                    // _complete is optional and runs last, after the loading UI is removed and the
                    // layout verified.
                    if (_complete != null) _complete.Invoke();
                });
            } );
        }
        
                public XmlDocument SaveLayout()
        {
            // Attributes written here are exactly those ApplyLoadedLayout reads back; sizes use
            // the GridLayout string form that GridLayout.Parse accepts.
            XmlDocument xmldoc = LayoutManager.CreateLayoutDocument();
            
            XmlElement xmlelement = LayoutManager.CreateLayoutNode( xmldoc, new LayoutID("DnDWorkspace") );
            
            Workspace.SaveLayout( xmldoc, xmlelement );
            m_story.SaveLayout( xmldoc, xmlelement );

            xmlelement.SetAttribute("toolbox_size", GridColumnLayout[(int)m_toolboxIndex] + "");
            // Collapse flags are written only when collapsed; an absent flag just means no
            // collapse is applied on load.
            if (m_toolboxSplitter.IsCollapsed) xmlelement.SetAttribute("toolbox_collapsed", true + "");
            // The anchor is stored as its enum name so Enum.IsDefined and Enum.Parse can read it
            // back.
            xmlelement.SetAttribute("toolbox_anchor", m_toolboxSplitter.Anchor + "");

            xmlelement.SetAttribute("story_size", m_workspaceGrid.GridColumnLayout[(int)STORY_INDEX] + "");
            if (m_storySplitter.IsCollapsed) xmlelement.SetAttribute("story_collapsed", true + "");

            return xmldoc;
        }
        
        private void ApplyLoadedLayout( XmlDocument _document, bool _panIfNoLayout )
        {
            // A null document means no saved layout; a document without a Layout node changes
            // nothing and does not pan either.
            if( _document != null )
            {
                var xmllayoutnode = _document.DocumentElement.SelectSingleNode( "Layout" );
                
                if( xmllayoutnode != null )
                {
                    Workspace.LoadLayout( xmllayoutnode );
                    m_story.LoadLayout( xmllayoutnode.SelectSingleNode( "Story" ) );

                    // Workspace and story layout are already applied even when this returns early.
                    if ( xmllayoutnode.Attributes == null ) return;

                    var anchoratt = xmllayoutnode.Attributes[ "toolbox_anchor" ];
                    if( anchoratt != null && Enum.IsDefined( typeof(eDockSplitterAnchor), anchoratt.Value ) )
                    {
                        m_toolboxSplitter.Anchor =(eDockSplitterAnchor)Enum.Parse( typeof(eDockSplitterAnchor), anchoratt.Value );
                        // A "before" anchor means the toolbox sits on the left, "after" on the right.
                        // The columns are flipped only when the toolbox is not already on that side,
                        // so loading a saved layout never swaps the sides twice.
                        if( (m_toolboxSplitter.Anchor == eDockSplitterAnchor.before) != (m_toolboxIndex == eLocation.Left) )
                            FlipToolboxLocation();
                    }
                    
                    var sizeatt = xmllayoutnode.Attributes[ "toolbox_size" ];
                    if( sizeatt != null ) GridColumnLayout[(int)m_toolboxIndex] = GridLayout.Parse( sizeatt.Value );

                    var collapseatt = xmllayoutnode.Attributes.GetNamedItem("toolbox_collapsed") as XmlAttribute;
                    // Only an attribute that parses as true collapses; "False" or unparsable text
                    // leaves the splitter as it is.
                    if (collapseatt != null && bool.TryParse(collapseatt.Value, out var b) && b) m_toolboxSplitter.Collapse();

                    sizeatt = xmllayoutnode.Attributes[ "story_size" ];
                    if( sizeatt != null ) m_workspaceGrid.GridColumnLayout[(int)STORY_INDEX] = GridLayout.Parse( sizeatt.Value );		  	

                    collapseatt = xmllayoutnode.Attributes.GetNamedItem("story_collapsed") as XmlAttribute;
                    if (collapseatt != null && bool.TryParse(collapseatt.Value, out b) && b) m_storySplitter.Collapse();

                    // Preferences are applied after the saved attributes, so they override a saved
                    // expanded state, for example CollapseStory collapses the story even when no
                    // story_collapsed attribute was saved.
                    if (DnDModule.Preferences.CollapseToolbox && DnDToolbox.FloatingToolboxes != null && DnDToolbox.FloatingToolboxes.Any())
                        Collapse(eSite.Toolbox);

                    if (DnDModule.Preferences.CollapseStory) Collapse(eSite.Story);
                }
            }
            else if( _panIfNoLayout && Workspace.RootChain.Nodes.Any() )
            {
                // With nothing saved, the view pans to the first root node only if the caller
                // asked and the root chain is non-empty.
                Workspace.PanToNode( Workspace.RootChain.Nodes[0], false );
            }
        }

        private void OnProcessToolboxDrop(TimeSpan _delta)
        {
            // Runs on every window manager process tick between the drag starting and
            // OnGadgetLockedEvent unhooking it.
            if( m_lockedToolboxWindow == null ) return;

            var cachedlocation = m_dragDockLocation;

            var desktopindex = m_module.Package.WindowManager.FindContainingDesktop(this);
            var tabitem = m_module.Package.WindowManager.FindContainingWorkspace(this);
            // When the grid's desktop isn't under the mouse or its workspace tab isn't pressed,
            // the previous dock location is kept unchanged.
            if( desktopindex < 0 || desktopindex != WindowManager.MouseOverDesktopID || !tabitem.Pressed )
            {
                return;
            }
            
            var mouscurmpos = DesktopManager.PointToClient( desktopindex, DesktopManager.ScreenMouse );
            var mouserect   = AbsoluteMouseInputRect;
            
            // Bounds are exclusive; with left 0, right 800 and DockAreaSize 40, x 20 gives Left, x
            // 780 gives Right and x 400 gives None; Left is tested first, so it wins where a
            // narrow grid's strips overlap.
            if( mouscurmpos.y > mouserect.top && mouscurmpos.y < mouserect.bottom )
            {
                if( mouscurmpos.x > mouserect.left && mouscurmpos.x < mouserect.left + DockAreaSize.value )
                    m_dragDockLocation = eDragDockLocation.Left;

                else if( mouscurmpos.x < mouserect.right && mouscurmpos.x > mouserect.right - DockAreaSize.value )
                    m_dragDockLocation = eDragDockLocation.Right;

                else m_dragDockLocation = eDragDockLocation.None;
            }
            else m_dragDockLocation = eDragDockLocation.None;

            // A redraw is requested only when the location actually changed, not every tick.
            if( cachedlocation != m_dragDockLocation ) RequireRender = true;
        }
        
        private void OnGadgetLockedEvent( GUIBase _lockedgadget )
        {
            // Tracking starts only when no drag is tracked and the locked gadget is a title bar of
            // a window whose client children are all toolboxes; All is true for an empty child
            // list too.
            if( m_lockedToolboxWindow == null )
            {
                if( _lockedgadget is TitleBar titlebar )
                {
                    var window = titlebar.GetParentWindow();
                    if( window != null && window.ClientPanel != null
                        && window.ClientPanel.ChildGadgets.All( _c => _c is DnDToolbox ) )
                    {
                        // A floating toolbox window is being dragged, track where it may be docked when released.
                        m_lockedToolboxWindow = window;
                        OnPostRender += Grid_RenderDragDock;
                        WindowManager.OnProcess += OnProcessToolboxDrop;
                        return;
                    }
                }
            }
            else if( _lockedgadget == null )
            {
                /* Locked gadget has been released */
                DropToolboxIntoGrid();
            }

            // Reached after a drop, when another gadget is locked mid-drag, or when the locked
            // gadget is not a toolbox title bar; each case clears tracking and the highlight.
            m_dragDockLocation = eDragDockLocation.None;

            OnPostRender                -= Grid_RenderDragDock;
            m_lockedToolboxWindow       = null;
            RequireRender               = true;
            WindowManager.OnProcess     -= OnProcessToolboxDrop;
        }
                
        private void DropToolboxIntoGrid()
        {
            // Check the mouse is inside our rect before applying the dock. Done by calculating containing desktop.
            if( m_lockedToolboxWindow == null || m_dragDockLocation == eDragDockLocation.None ) return;

            // The desktop and tab check is repeated here because the release may happen where
            // OnProcessToolboxDrop last kept a stale location.
            var desktopindex    = m_module.Package.WindowManager.FindContainingDesktop( this );
            var tabitem         = m_module.Package.WindowManager.FindContainingWorkspace( this );
            if ( desktopindex >= 0 && desktopindex == WindowManager.MouseOverDesktopID && tabitem.Pressed )
            {
                // eDragDockLocation and eLocation share values, so a mismatch means the toolbox
                // must move to the other side first.
                if( m_dragDockLocation != (eDragDockLocation)m_toolboxIndex ) FlipToolboxLocation();

                Expand(eSite.Toolbox);
                // The docked column takes the floating window's current width as a fixed size.
                GridColumnLayout[(int)m_toolboxIndex] = new GridLayout( m_lockedToolboxWindow.Width.value, eGridLayoutMode.fixedSize, false );
                DirtyLayout();
                
                if (m_lockedToolboxWindow.ClientPanel != null && m_lockedToolboxWindow.ClientPanel.ChildGadgets.FirstOrDefault(_c => _c is DnDToolbox) is DnDToolbox toolbox)
                {
                    // The docked toolbox inherits the floating toolbox's search query before the
                    // window is destroyed.
                    m_toolbox.Search( toolbox.SearchBar.SearchQuery );
                }
                m_lockedToolboxWindow.Destroy();
            }
        }

        
        private void Grid_RenderDragDock( TimeSpan _deltatime, rect _contentarea )
        {
            if( m_dragDockLocation == eDragDockLocation.None ) return;

            // Drawing uses the relative clip rect while hit testing used the absolute mouse rect;
            // both span the full height of the grid.
            var r = RelativeClipRect;
            
            switch( m_dragDockLocation )
            {
                case eDragDockLocation.Left:
					Scene.DrawQuad( r.left, r.top, DockAreaSize.value, r.h, DockAreaColor );					
                break;

                case eDragDockLocation.Right:
					Scene.DrawQuad( r.right - DockAreaSize.value, r.top, DockAreaSize.value, r.h, DockAreaColor );				    
                break;
            }
        }

        private void PrefsChanged( System.Collections.Generic.List<string> _changed )
        {
            // The comparison casts m_toolboxIndex to the preference enum, so it depends on both
            // enums sharing numeric values; the flip happens only when that key changed and the
            // side differs.
            if (_changed.Any(_s => _s == "cloud.Languages.GMLVisual.Toolbox Location") &&
                PreferencesManager.Get<DnDModule.DnDPreferences>().ToolboxLocation != (DnDModule.eToolboxLocation)m_toolboxIndex)
            {
                FlipToolboxLocation();
            }
        }

        private void Splitter_Moved() {
            // Splitter positions are saved in the layout, so moving one flags the workspace
            // through SetModified.
            if( Workspace != null ) Workspace.SetModified(false, false);
        }

        private void Workspace_Type( char _key )
        {
            // Keys typed with left Ctrl or left Alt held are left alone rather than sent to
            // search.
            if( KeyboardManager.IsKeyDown( Key.LCTRL ) || KeyboardManager.IsKeyDown( Key.LeftAlt ) ) return;

            // When the docked toolbox is collapsed and a floating one exists, the first floating
            // toolbox receives the typing.
            var toolboxPanel = (m_toolboxSplitter.IsCollapsed && DnDToolbox.FloatingToolboxes != null && DnDToolbox.FloatingToolboxes.Any())
                ? DnDToolbox.FloatingToolboxes[0] : m_toolbox;
            // Space is dropped when the query is empty or already ends in a space: "move" plus
            // space is forwarded, "move " plus space is not.
            if ( KeyboardManager.IsKeyDown( Key.Space ) && (string.IsNullOrEmpty( toolboxPanel.SearchBar.SearchQuery ) || toolboxPanel.SearchBar.SearchQuery.Last() == ' ') ) return;

            m_module.Package.WindowManager.SetFocus(toolboxPanel.SearchBar, true );
            // Focus moves first so the search bar handles the key as its own keypress.
            toolboxPanel.SearchBar.OnKeyPressed.Throw( _key );
        }

        public void AddNewWorkspace( DnDModule _module)
        {
            var layout = m_module.Package.WindowManager.CreateLayout( "DnD_Workspace" );
            // If the layout is missing or its first element isn't a GUIBase, no workspace is
            // created and Workspace stays null.
            if( layout == null || !layout.Any() ) return;

            if( !( layout[0] is GUIBase gui ) ) return;
            
            // Grid and module share the same workspace instance.
            Workspace = _module.Workspace = new DnDWorkspace( _module, this );
            gui.AddChildGadget( Workspace, -1 );

            Workspace.OnTypeInWorkspace += Workspace_Type;

            AddWorkspace(gui);
        }

        public void AddNewToolbox( eDnDMode _mode)
        {
            var toolbox = new DnDToolbox( _mode, m_module, this );
            AddToolbox( toolbox );
        }

        public void AddNewStory()
        {
            Story = new DnDStory(m_module);
            AddStory(Story);
        }

        private void AddWorkspace( GUIBase _workspace )
        {
            // Column 1 of the inner grid, the one not used by the story.
            m_workspaceGrid.AddChildGadget( _workspace, 0, 1, 1, 1 );
        }
        
        private void AddToolbox( DnDToolbox _toolbox )
        {
            m_toolbox = _toolbox;
            // Only the docked toolbox is wired for pop-out; the floating ones it creates are added
            // elsewhere.
            m_toolbox.OnPoppedOut += Toolbox_PopOut;
            _toolbox.RequireRender = true;
            // Placed in whichever column currently holds the toolbox, so it follows an earlier
            // flip.
            AddChildGadget( _toolbox, 0, (int)m_toolboxIndex, 1, 1 );
        }
        
        private void AddStory( DnDStory _story )
        {
            m_story = _story;
            m_story.RequireRender = true;
            m_workspaceGrid.AddChildGadget(_story, 0, (int)STORY_INDEX, 1, 1 );
        }



        private void Toolbox_PopOut( DnDToolbox _toolbox, float _relativeX, float _relativeY )
        {
            // The docked column collapses first; if the window layout is missing it stays
            // collapsed with no floating toolbox.
            Collapse(eSite.Toolbox);

            var newwindow = GetNewToolboxWindow(m_module.Package);
            if (newwindow == null) return;

            var toolbox = new DnDToolbox(m_module.Mode, m_module, this, false, true, newwindow);
            toolbox.Search(_toolbox.SearchBar.SearchQuery);
            newwindow.AddChildGadget(toolbox, true);
			// The floating window starts as wide as the docked toolbox's content.
			newwindow.Width = new GUIAlignmentInput(_toolbox.RelativeContentRect.w, eGUIAlignmentMode.pixels);

            m_module.Package.WindowManager.AddWindow( newwindow, false, false);
            m_module.Package.WindowManager.SetFocus( newwindow, true );
            // The grab offset keeps the same point under the mouse: mouse x 500 grabbed 30 pixels
            // in gives left 470.
            newwindow.Left = new GUIAlignmentInput( WindowManager.MouseX - _relativeX, eGUIAlignmentMode.pixels );
            newwindow.Top  = new GUIAlignmentInput( WindowManager.MouseY - _relativeY, eGUIAlignmentMode.pixels );
            
            newwindow.DirtyLayout();
            newwindow.UpdateLayout(false, false);
            // Layout is forced before transferring mouse events, so the new title bar has its
            // final rect when it takes over the ongoing press.
            m_module.Package.WindowManager.TransferGadgetMouseEvents( newwindow.WindowTitleBar );
        }

        public static Window GetNewToolboxWindow(ModulePackage _package)
        {
            var layout = _package.WindowManager.CreateLayout( "DnD_ToolboxWindow" );
            if( layout == null || !layout.Any() )
            {
                Log.WriteLine( eLog.Default, "Missing layout DnD_ToolboxWindow" );
                return null;
            }

            // The as cast returns null when the first element is not a Window, just like a missing
            // layout.
            return layout[0] as Window;
        }

        // --- Docking ---

        private void FlipToolboxLocation()
        {
            // With the toolbox at column 1, the flip sets it to 0, the workspace grid to 1, moves
            // column 1 to 0 and anchors the splitter before.
            int oldtoolboxindex     = (int)m_toolboxIndex;
            m_workspaceGridIndex    = (eLocation)((int)m_workspaceGridIndex  == 0 ? 1 : 0);
            m_toolboxIndex          = (eLocation)((int)m_toolboxIndex        == 0 ? 1 : 0);
            MoveColumn(oldtoolboxindex, (int)m_toolboxIndex);

            RequireRender = true;

            m_toolboxSplitter.Anchor = m_toolboxIndex == (int)eLocation.Left ? eDockSplitterAnchor.before : eDockSplitterAnchor.after;
        }

        // --- Expanding / Collapsing ---

        private enum eSite
        {
            Toolbox,
            Story
        }

        private void Collapse( eSite _site )
        {
            // Both Collapse and Expand flag the workspace, since collapse state is part of the
            // saved layout.
            if( Workspace != null ) Workspace.SetModified(false, false);

            switch( _site )
            {
                case eSite.Toolbox: m_toolboxSplitter.Collapse(); break;
                case eSite.Story:   m_storySplitter.Collapse();   break;
                // Unreachable for current eSite values; it also skips DirtyLayout.
                default: return;
            }
            DirtyLayout();
        }

        private void Expand( eSite _site )
        {
            if ( Workspace != null ) Workspace.SetModified(false, false);

            switch( _site )
            {
                case eSite.Toolbox: m_toolboxSplitter.Expand(); break;
                case eSite.Story:   m_storySplitter.Expand();   break;
                default: return;
            }
            DirtyLayout();
        }

		/// <summary>
		/// Collapses an expanded site and expands a collapsed one by reading its splitter's current
		/// state.
		/// </summary>
		private void ToggleState( eSite _site )
		{
			bool iscollapsed;
			switch (_site)
			{
				case eSite.Toolbox: iscollapsed = m_toolboxSplitter.IsCollapsed; break;
				case eSite.Story: iscollapsed = m_storySplitter.IsCollapsed; break;
				default: return;
			}

			if (!iscollapsed) Collapse(_site);
			else Expand(_site);
		}

        public override void Destroy()
        {
            // Static handlers are removed after the base destroy; OnProcess is removed too in case
            // a toolbox drag was still tracked.
            base.Destroy();
            // The static handlers are detached here.
            PreferencesManager.OnChange -= PrefsChanged;
            WindowManager.OnGadgetLocked -= OnGadgetLockedEvent;
            WindowManager.OnProcess -= OnProcessToolboxDrop;
        }
    }
}
