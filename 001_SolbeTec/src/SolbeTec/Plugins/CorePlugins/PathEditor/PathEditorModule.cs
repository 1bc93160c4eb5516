/*
 * Opens and runs an editor window for one path resource per module instance, with a spline editor
 * canvas and a list box holding one row per path point. Initialise chooses its start-up from the
 * first package parameter. A saved layout node delays window creation until the IDE finishes
 * restoring its layout. A bookmark jumps to its path. A list of path ids opens one window here and
 * sends the rest through the open command. The static OpenPathEditors map is shared by all
 * instances, so a path that already has a window gets that window focused instead of a second one.
 * Two guard flags stop the list box and the spline editor from echoing selection changes back to
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.SplineEditor;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.PathEditor.Gadgets;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;


namespace SolbeTec.Plugins.CorePlugins.PathEditor
{
    [ModuleName("Path Editor", "Handle editing of paths")]
    sealed class PathEditorModule : IModule, IDisposable, IResourceEditor
    {
        /// <summary>
        /// The name and points strings are compared against the property names in change
        /// notifications. The serialized id attribute holds the path's name, not its id, and
        /// LoadProjectLayout looks the path up by that name.
        /// </summary>
        private const string
            NAME_PROPERTY              = "name",
            POINTS_PROPERTY            = "points",
            PATHEDITOR_LAYOUT          = "PathEditor",
            PATHEDITOR_SERIALIZED      = "PathEditor",
            PATHEDITOR_SERIALIZED_ID   = "pathId",
            PATHEDITOR_LISTITEM_LAYOUT = "PathEditor_ListBoxItem";

        /// <summary>
        /// Only change this through CurrentPath, so the change and delete subscriptions move with
        /// it.
        /// </summary>
        IdReference m_currentPath;

        /// <summary>
        /// maps path ids to their editor windows
        /// </summary>
        static readonly Dictionary<IdReference, Window> OpenPathEditors = new Dictionary<IdReference, Window>();

        /// <summary>
        /// Set by CreateEditorWindow. Each module instance owns at most one editor window.
        /// </summary>
        Window m_currentWindow;
        /// <summary>
        /// Set only by Dispose(true). Once set, the close handler returns at once, so a second
        /// close notification does nothing.
        /// </summary>
        bool m_disposed;

        /// <summary>
        /// The three gadgets are found in the window layout by SubscribeToEditorGadgets or built
        /// with the window. They stay null until a window exists, which is why the command handlers
        /// check them first.
        /// </summary>
        ListBox                m_listBox;
        PathSplineEditor       m_splineEditor;
        TextBox                m_nameTextBox;
        /// <summary>
        /// Raised last in the close handler, after this editor's map entry is removed and the
        /// plugin is deactivated.
        /// </summary>
        public WeakEvent<OnCloseDelegate> OnClose { get;set; }
        /// <summary>
        /// True while list box selections are being copied into the spline editor, so
        /// SelectedAnchorsOnCollectionChanged does not copy them straight back.
        /// </summary>
        bool m_ignoreAnchors;
        /// <summary>
        /// True while spline selections are being copied into the list box, so
        /// ListBoxGadgetSelectedOrDeselected ignores the list box events this causes.
        /// </summary>
        bool m_ignoreListBoxEvent;

        public delegate void OnCloseDelegate();


        public IReadOnlyList<IdReference> GetResourceIds()
        {
            // Always one element. That element is null when no path is being edited.
            return new IdReference[]{ CurrentPath };
        }

        /// <summary>
        /// The same command string opens further editors from Initialise and keys both the layout
        /// save and the bookmark type registration.
        /// </summary>
        public string OpenCommand
        {
            get
            {
                return "open_path_editor";
            }
        }

        public IdReference CurrentPath
        {
            get
            {
                return m_currentPath;
            }
            // The old path's handlers are removed before the field changes, so a replaced path
            // stops notifying this editor. Setting null detaches everything and leaves the window
            // unbound.
            set
            {
                if ( m_currentPath != null )
                {
                    m_currentPath.resource.StopWatchingForChange( PathController_OnChange );
                    m_currentPath.resource.OnDeleted -= PathController_OnDelete;
                }
                m_currentPath = value;
                if ( m_currentPath != null )
                {
                    var pathResource = m_currentPath.resource as GMPath;
                    // A precision of zero or below is raised to 1 before editing begins; for
                    // example, 0 or -3 both become 1.
                    if ( pathResource.precision <= 0 )
                    {
                        pathResource.precision = 1;
                    }
                    pathResource.StartWatchingForChange( PathController_OnChange );
                    pathResource.OnDeleted += PathController_OnDelete;
                    // This does nothing until m_currentWindow is set. CreateEditorWindow therefore
                    // assigns the window before it sets the path, so the title shows the path
                    // name.
                    UpdateWindowTitleBar();
                }

                if ( m_currentWindow != null )
                {
                    // The window is unbound first so that it never stays bound to the previous
                    // path's resource.
                    m_currentWindow.UnbindModelObject();
                    if ( m_currentPath != null )
                    {
                        m_currentWindow.BindModelObject( PathResource );
                    }
                }
            }
        }

        public ModulePackage ModulePackage
        {
            get;
            private set;
        }

        public ModulePackage Package
        {
            get
            {
                return this.ModulePackage;
            }
        }

        public static SplineEditorPreferences Preferences
        {
            get
            {
                return SplineEditor.Preferences;
            }
        }

        /// <summary>
        /// Reads m_currentPath directly, so callers check CurrentPath before using this.
        /// </summary>
        private GMPath PathResource
        {
            get
            {
                return m_currentPath.resource as GMPath;
            }
        }

        /// <summary>
        /// Only Params[0] is examined to choose how to start. An XML node restores a saved layout,
        /// a PathBookmark opens a bookmark, and a list of ids opens editors. Anything else
        /// deactivates this instance.
        /// </summary>
        public void Initialise( ModulePackage _ide )
        {
            ModulePackage = _ide;
            if ( ModulePackage == null || ModulePackage.Params == null )
            {
                PluginManager.DeactivatePlugin( typeof( PathEditorModule ), this );
                return;
            }

            XmlNode xmlNode = _ide.Params[ 0 ] as XmlNode;
            if ( xmlNode != null )
            {
                LoadProjectLayout( xmlNode );
                return;
            }

            PathBookmark bookmark = _ide.Params[ 0 ] as PathBookmark;
            if ( bookmark != null )
            {
                GetBookmark( bookmark );
                return;
            }

            IReadOnlyList<IdReference> pathIds = _ide.Params[ 0 ] as IReadOnlyList<IdReference>;
            if ( pathIds != null )
            {
                List<IdReference> newPathResources = new List<IdReference>();
                foreach ( IdReference pathId in pathIds )
                {
                    Window existing;
                    // A path that already has an editor is focused and panned to instead of being
                    // opened again.
                    if ( OpenPathEditors.TryGetValue( pathId, out existing ) )
                    {
                        _ide.WindowManager.SetFocus( existing );
                        _ide.WindowManager.PanToGadget( existing );
                        continue;
                    }

                    newPathResources.Add( pathId );
                }

                // Example: for ids [A, B, C] where B is already open, B is focused, A opens in
                // this instance, and C goes through the open command to its own instance.
                if ( newPathResources.Count > 0 )
                {
                    // An optional third parameter picks the workspace; without it the current
                    // workspace is used.
                    TabItem workspace = _ide.Params.Length > 2 ? _ide.Params[ 2 ] as TabItem : null;
                    if ( workspace == null )
                    {
                        workspace = _ide.WindowManager.CurrentWorkspace;
                    }

                    CreateEditorWindow( newPathResources[ 0 ], workspace, null );
                    foreach ( IdReference pathId in newPathResources.Skip( 1 ) )
                    {
                        // Each extra path is opened by a separate command call with the same
                        // workspace argument, because this instance can own only one window.
                        Command.execute( "open_path_editor", new List<IdReference>() { pathId }, null, workspace );
                    }
                    return;
                }
            }

            // Reached when no parameter type matched or when every id already had an editor, so
            // this instance never received a window.
            PluginManager.DeactivatePlugin( typeof( PathEditorModule ), this );
        }

        /// <summary>
        /// The zoom, pan, reverse, mirror, flip and grid commands only pass through to the spline
        /// editor, and do nothing until a window has created it.
        /// </summary>
        [Function( "pan_area_zoomin", "", "zoom in pan area", "command" )]
        [InputDefault( "CTRL+Equals", eInputLevel.Window, "", "Zoom In" )]
        public void PanAreaZoomIn()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.ZoomIn();
            }
        }

        [Function( "pan_area_zoomout", "", "zoom out pan area", "command" )]
        [InputDefault( "CTRL+Minus", eInputLevel.Window, "", "Zoom Out" )]
        public void PanAreaZoomOut()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.ZoomOut();
            }
        }

        [Function( "pan_area_reset", "", "zoom reset pan area", "command" )]
        [InputDefault( "CTRL+Enter", eInputLevel.Window, "", "Zoom Reset" )]
        public void PanAreaZoomReset()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.ZoomReset();
            }
        }

        [Function( "delete_points", "", "remove selected points from the path", "command" )]
        [InputDefault( "Delete", eInputLevel.Window, "", "Delete" )]
        public void Key_Delete()
        {
            if ( m_splineEditor == null || CurrentPath == null )
            {
                return;
            }

            if ( m_splineEditor != null )
            {
                // DeleteSelected returns an index, and the point before it is selected. A result
                // of 3 selects point 2; a result of 0 selects nothing.
                int index = m_splineEditor.DeleteSelected();
                index--;
                if ( index >= 0 )
                {
                    m_splineEditor.SelectPoint( index );
                }
            }
        }

        [Function( "pan_path", "", "pan to the path", "command" )]
        [InputDefault( "CTRL+P", eInputLevel.Window, "", "Pan To Path" )]
        public void Key_PanToPath()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.PanToSpline();
            }
        }

        [Function( "reverse_path", "", "reverse the path", "command" )]
        [InputDefault( "CTRL+R", eInputLevel.Window, "", "Reverse Path" )]
        public void Key_ReversePath()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.Reverse();
            }
        }

        [Function( "mirror_path", "", "mirror the path", "command" )]
        [InputDefault( "X", eInputLevel.Window, "", "" )]
        public void Key_MirrorPath()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.Mirror();
            }
        }

        [Function( "flip_path", "", "flip the path", "command" )]
        [InputDefault( "Y", eInputLevel.Window, "", "" )]
        public void Key_FlipPath()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.Flip();
            }
        }

        [Function( "toggle_snap_to_grid", "", "Toggle snap to grid", "command" )]
        [InputDefault( "CTRL+G", eInputLevel.Window, "", "Toggle Grid Snap" )]
        public void Toggle_SnapToGrid()
        {
            if ( m_splineEditor != null )
            {
                m_splineEditor.ToggleSnapToGrid();
            }
        }

        [Function( "path_editor_rename", "", "Rename a path", "command" )]
        [InputDefault( "F2", eInputLevel.Window, "", "Rename" )]
        public void Rename()
        {
            // Moves focus to the name box and selects its text so typing replaces the whole name.
            if ( m_nameTextBox != null )
            {
                ModulePackage.WindowManager.SetFocus( m_nameTextBox );
                m_nameTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Hooked to both OnCloseBegin and OnDestroyed, so it can run more than once for the same
        /// window.
        /// </summary>
        private void PathEditorWindow_OnCloseBegin()
        {
            if ( m_disposed )
            {
                return;
            }

            // The map is searched by window value and copied with ToList, so the entry can be
            // removed while the loop runs.
            foreach ( KeyValuePair<IdReference, Window> editor in OpenPathEditors.ToList() )
            {
                if ( editor.Value == m_currentWindow )
                {
                    OpenPathEditors.Remove( editor.Key );
                    break;
                }
            }

            // Clearing the path removes the change and delete handlers before the plugin is
            // deactivated.
            CurrentPath = null;
            PluginManager.DeactivatePlugin( GetType(), this );

            if ( OnClose != null )
            {
                OnClose.Throw();
            }
        }

        private void PathController_OnChange( object _sender, string _property )
        {
            // Notifications from any other resource, or with no property name, are ignored.
            // PathResource reads m_currentPath, so this handler relies on a path still being set.
            if ( _sender == null || _sender != PathResource || _property == null )
            {
                return;
            }

            if ( _property == NAME_PROPERTY )
            {
                UpdateWindowTitleBar();
            }
            else if ( _property == POINTS_PROPERTY )
            {
                UpdatePointsListBox();
            }
        }

        /// <summary>
        /// Matches list rows to points by reference, using each row's Tag. Existing rows are
        /// reused, missing ones are created, and rows for removed points are dropped. The selection
        /// is then copied back from the spline editor.
        /// </summary>
        private void UpdatePointsListBox()
        {
            if ( m_listBox == null || CurrentPath == null || PathResource.points == null )
            {
                return;
            }

            List<GUIBase> allItems = new List<GUIBase>();
            // Iterates a copy of the points so the list it reads cannot change during the loop.
            foreach ( var point in PathResource.points.ToList() )
            {
                var guiBase = m_listBox.Items.FirstOrDefault( _i => _i.Tag == point );
                if ( guiBase == null )
                {
                    guiBase = CreateNewListBoxItem( point );
                    m_listBox.AddListItem( guiBase );
                    // The row index is read when the double-click happens, not when the row is
                    // made, so scrolling still finds the right anchor after rows move.
                    var scrollTo = new Action( () => { m_splineEditor.ScrollToAnchor( m_listBox.GetListItemIndex( guiBase ) ); } );
                    guiBase.FindGadget( "pointitem_editable_x", true ).OnMouseLeftDoubleClick += ( a, b, c ) => { scrollTo(); };
                    guiBase.FindGadget( "pointitem_editable_y", true ).OnMouseLeftDoubleClick += ( a, b, c ) => { scrollTo(); };
                    guiBase.FindGadget( "pointitem_editable_speed", true ).OnMouseLeftDoubleClick += ( a, b, c ) => { scrollTo(); };
                }
                allItems.Add( guiBase );
            }

            // Rows whose Tag point no longer appears in the path are removed.
            if ( allItems.Count < m_listBox.ItemCount )
            {
                foreach ( GUIBase itemToRemove in m_listBox.Items.Where( _i => !allItems.Contains( _i ) ).ToList() )
                {
                    m_listBox.RemoveListItem( itemToRemove );
                }
            }

            // When the kept rows are out of point order, all rows are rebuilt so row N matches
            // point N. A point listed twice shares one row and is left as it is.
            if ( !m_listBox.Items.SequenceEqual( allItems ) && allItems.Distinct().Count() == allItems.Count )
            {
                // Example: with points [P1, P2] and rows [R2, R1], every row is removed and the
                // recursive call builds fresh rows in point order. On that pass the sequences
                // match, so the recursion stops.
                foreach ( GUIBase itemToRemove in m_listBox.Items.ToList() )
                {
                    m_listBox.RemoveListItem( itemToRemove );
                }
                UpdatePointsListBox();
                return;
            }

            if ( m_splineEditor != null )
            {
                // Row positions may have changed, so the spline editor's selected anchors are
                // copied onto the rows again.
                SelectedAnchorsOnCollectionChanged( m_splineEditor, null );
            }
        }

        /// <summary>
        /// Builds one row from its layout and tags it with its point; that Tag is the key
        /// UpdatePointsListBox matches on. The x, y and speed labels get an edit entry in their
        /// context menus, and each completed edit raises a points change so every watcher
        /// refreshes.
        /// </summary>
        private GUIBase CreateNewListBoxItem( PathPoint _point )
        {
            GUIBase newItem = (GUIBase)ModulePackage.WindowManager.CreateLayout( PATHEDITOR_LISTITEM_LAYOUT )[ 0 ];
            newItem.Tag = _point;

            newItem.BindModelObject( _point );

            Label posX = newItem.FindGadget<Label>( "pointitem_editable_x", true );
            Label posY = newItem.FindGadget<Label>( "pointitem_editable_y", true );
            Label spd = newItem.FindGadget<Label>( "pointitem_editable_speed", true );

            MenuEntry entry;

            var xContextMenu = posX.ContextMenu;
            entry = xContextMenu.FindGadget<MenuEntry>( "menu_edit", true );
            if ( entry != null )
            {
                entry.OnButtonClick += () => posX.EditLabelInPlace();
            }

            var yContextMenu = posY.ContextMenu;
            entry = yContextMenu.FindGadget<MenuEntry>( "menu_edit", true );
            if ( entry != null )
            {
                entry.OnButtonClick += () => posY.EditLabelInPlace();
            }

            var spdContextMenu = spd.ContextMenu;
            entry = spdContextMenu.FindGadget<MenuEntry>( "menu_edit", true );
            if ( entry != null )
            {
                entry.OnButtonClick += () => spd.EditLabelInPlace();
            }

            // Routes mouse events from the labels to the row, so clicking a label selects its row.
            m_listBox.AttachSubGadgetMouseEvents( posX, newItem );
            m_listBox.AttachSubGadgetMouseEvents( posY, newItem );
            m_listBox.AttachSubGadgetMouseEvents( spd, newItem );

            posX.OnEditComplete += ( a, b ) =>
            {
                PathResource?.Throw_Change( POINTS_PROPERTY );
            };

            posY.OnEditComplete += ( a, b ) =>
            {
                PathResource?.Throw_Change( POINTS_PROPERTY );
            };

            spd.OnEditComplete += ( a, b ) =>
            {
                PathResource?.Throw_Change( POINTS_PROPERTY );
            };

            return newItem;
        }

        /// <summary>
        /// _index must be a valid row index of the list box. Starts in-place editing of that row's
        /// x label.
        /// </summary>
        public void EditPoint( int _index )
        {
            GUIBase listItem = m_listBox.Items[ _index ];
            if ( listItem == null )
            {
                return;
            }
            Label posX = listItem.FindGadget<Label>( "pointitem_editable_x", true );
            if ( posX == null )
            {
                return;
            }

            ModulePackage.WindowManager.SetFocus( posX );
            posX.EditLabelInPlace();
            // A one-shot handler: it removes itself, then raises a points change so the list and
            // canvas refresh.
            posX.OnEditComplete += ( a, b ) =>
            {
                posX.OnEditComplete.RemoveThis();
                PathResource.Throw_Change( POINTS_PROPERTY );
            };
        }

        private void UpdateWindowTitleBar()
        {
            if ( CurrentPath != null && m_currentWindow != null )
            {
                // The path name becomes the title bar's localisation argument.
                m_currentWindow.WindowTitleBar.LocalisationArguments = new string[] { CurrentPath.name };
            }
        }

        private void PathController_OnDelete( object _sender )
        {
            // Only the deletion of the path being edited matters. The path is cleared before the
            // window is force-closed, so no handler still points at the deleted resource.
            if ( _sender == PathResource )
            {
                CurrentPath = null;
                m_currentWindow.Close( eWindowCloseReason.Forced );
            }
        }

        /// <summary>
        /// Writes one PathEditor element holding the path name, the pan area state and, when the
        /// window sits in a workspace chain, that chain. With no path, nothing is written.
        /// </summary>
        private void SaveProjectLayout( XmlDocument _xmlDoc, XmlElement _layoutNode )
        {
            if ( CurrentPath == null )
            {
                return;
            }

            XmlElement pathNode = _xmlDoc.CreateElement( PATHEDITOR_SERIALIZED );
            _layoutNode.AppendChild( pathNode );
            pathNode.SetAttribute( PATHEDITOR_SERIALIZED_ID, CurrentPath.name );
            new PanAreaInfo( m_splineEditor, "PanArea" ).SaveLayout( _xmlDoc, pathNode );
            WorkspaceChain parentChain = ModulePackage.WindowManager.FindParentChain( m_currentWindow );
            if ( parentChain != null )
            {
                new WorkspaceChainInfo( parentChain, "WorkspaceChain" ).SaveLayout( _xmlDoc, pathNode );
            }
        }

        /// <summary>
        /// Only PanArea children are read. m_splineEditor must already exist, which holds because
        /// this runs after CreateEditorWindow.
        /// </summary>
        private void RestoreLayout( XmlNode _xmlNode )
        {
            PanAreaInfo panArea = new PanAreaInfo( "PanArea" );

            foreach ( XmlNode node in _xmlNode.ChildNodes )
            {
                if ( "PanArea" == node.LocalName )
                {
                    panArea.LoadLayout( node );
                    m_splineEditor.Zoom = m_splineEditor.ZoomTo = panArea.zoom;
                    m_splineEditor.Layout.ClipOffsetX = panArea.pan.x;
                    m_splineEditor.Layout.ClipOffsetY = panArea.pan.y;
                }
            }
        }

        /// <summary>
        /// The path name and workspace chain are read now, but the path is looked up only when the
        /// IDE reports that layout restore is complete. If the node has no attributes, nothing is
        /// scheduled.
        /// </summary>
        private void LoadProjectLayout( XmlNode _xmlNode )
        {
            XmlNode rootNode = _xmlNode;
            string pathName = null;
            if ( rootNode.Attributes == null )
            {
                return;
            }

            XmlAttribute id = rootNode.Attributes[ PATHEDITOR_SERIALIZED_ID ];
            if ( id != null )
            {
                pathName = id.Value;
            }

            // The workspace is captured now and later used for the window opened in the callback.
            TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace;

            XmlNode workspaceNode = rootNode.SelectSingleNode( "WorkspaceChain" );
            WorkspaceChainInfo chainInfo = null;
            if ( workspaceNode != null )
            {
                chainInfo = new WorkspaceChainInfo( "WorkspaceChain" );
                chainInfo.LoadLayout( workspaceNode );
            }

            // Declared before the lambda is assigned, so the lambda and the project-closed handler
            // can both clear and check the same variable.
            Action onCompleteRestore = null;

            onCompleteRestore = () =>
            {
                // Unsubscribes the running handler so it fires only once.
                IDE.OnCompleteLayoutRestore.RemoveThis();
                // Each step is null-conditional. If there is no project, no path list, or no path
                // with the saved name, the result is null and the instance deactivates.
                IdReference pathResource = ProjectInfo.Current?.GetResourcesByType<GMPath>()?.Find( x => x.name == pathName )?.id;
                if ( pathResource != null )
                {
                    CreateEditorWindow( pathResource, workspace, chainInfo, true );
                }
                else
                {
                    PluginManager.DeactivatePlugin( GetType(), this );
                    return;
                }

                RestoreLayout( rootNode );
                // Cleared to mark the restore as done, so the project-closed handler has nothing
                // left to remove.
                onCompleteRestore = null;
            };

            IDE.OnCompleteLayoutRestore += onCompleteRestore;

            // If the project closes before layout restore completes, the pending restore handler
            // is removed so it never runs against another project.
            IDE.OnProjectClosed += () =>
            {
                IDE.OnProjectClosed.RemoveThis();
                if ( onCompleteRestore != null )
                {
                    IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                    onCompleteRestore = null;
                }
            };
        }

        /// <summary>
        /// The order matters: the window is assigned before the path so binding and the title work,
        /// and the spline editor is built after the path is set. Returns m_currentWindow, which
        /// keeps its previous value when the layout does not produce a window.
        /// </summary>
        private Window CreateEditorWindow( IdReference _resource, TabItem _workspace, WorkspaceChainInfo _chainInfo = null, bool _wasBookmarked = false )
        {
            List<IGadget> gadgets = ModulePackage.WindowManager.CreateLayout( PATHEDITOR_LAYOUT );
            if ( gadgets != null && gadgets[ 0 ] is Window )
            {
                m_currentWindow = (Window)gadgets[ 0 ];
                CurrentPath = _resource;

                m_splineEditor = new PathSplineEditor( this, CurrentPath, m_currentWindow );
                m_splineEditor.GridSettingsKey = _resource.name;
                m_splineEditor.SelectedAnchors.CollectionChanged += SelectedAnchorsOnCollectionChanged;
                // Windows opened fresh reset their zoom once on their first restore. Bookmarked or
                // layout-restored windows keep the pan state they are given.
                if ( !_wasBookmarked )
                {
                    m_currentWindow.OnRestoreWindow += () =>
                    {
                        m_splineEditor.ResetZoom();
                        m_currentWindow.OnRestoreWindow.RemoveThis();
                    };
                }

                SubscribeToEditorGadgets( m_currentWindow );

                m_currentWindow.OnCloseBegin += PathEditorWindow_OnCloseBegin;
                // Destroying the window without a normal close still runs the close handler.
                m_currentWindow.OnDestroyed += ( _reason ) => PathEditorWindow_OnCloseBegin();

                ModulePackage.WindowManager.AddChainRoot( m_currentWindow, _workspace );
                ModulePackage.WindowManager.SetFocus( m_currentWindow );
                ModulePackage.WindowManager.PanToGadget( m_currentWindow );
                if ( _chainInfo != null )
                {
                    ModulePackage.WindowManager.FindParentChain( m_currentWindow ).RestoreWorkspaceChainInfo( _chainInfo );
                }

                ProjectLayout.RegisterForSave( m_currentWindow, this, SaveProjectLayout, OpenCommand );
                Command.execute( "register_bookmark_type", this, OpenCommand );
                BookmarkManager.ApplyActiveBookmarks<PathBookmark>( m_currentWindow, bm => ( bm as PathBookmark )._pathId == _resource );
                // Dictionary.Add throws if the path is already mapped, so callers check
                // OpenPathEditors before creating a window.
                OpenPathEditors.Add( _resource, m_currentWindow );

                // The rows are filled only after SubscribeToEditorGadgets has found the list box.
                UpdatePointsListBox();
            }
            return m_currentWindow;
        }

        private void OnConfigChanging( string _newcfg, string _oldcfg )
        {
        }

        /// <summary>
        /// Copies the spline selection onto the list box. All rows are first deselected with index
        /// -1, then each selected anchor index is added; for example, anchors {0, 2} select rows 0
        /// and 2.
        /// </summary>
        private void SelectedAnchorsOnCollectionChanged( object _sender, NotifyCollectionChangedEventArgs _notifyCollectionChangedEventArgs )
        {
            if ( m_splineEditor == null )
            {
                return;
            }

            if ( m_ignoreAnchors )
            {
                return;
            }

            m_ignoreListBoxEvent = true;
            m_listBox.SelectListItem( -1, true );
            foreach ( int index in m_splineEditor.SelectedAnchors )
            {
                m_listBox.SelectListItem( index, false );
            }
            m_listBox.RequireRender = true;
            m_ignoreListBoxEvent = false;
        }

        private void ListBoxGadgetSelectedOrDeselected()
        {
            if ( m_ignoreListBoxEvent || m_splineEditor == null )
            {
                return;
            }

            // clear the anchors first, but don't do any listbox stuff
            m_ignoreAnchors = true;
            m_splineEditor.DeselectSelected();

            // Each selected row's position becomes an anchor selection; for example, rows 1 and 3
            // call SelectPoint(1) and SelectPoint(3).
            foreach ( int i in m_listBox.GadgetSelections.Select( _item => m_listBox.GetListItemIndex( _item ) ) )
            {
                m_splineEditor.SelectPoint( i );
            }
            m_ignoreAnchors = false;
        }

        private void SubscribeToEditorGadgets( GUIBase _base )
        {
            // Any value change in the list box copies its selection into the spline editor.
            m_listBox = _base.FindGadget<ListBox>( "listbox_points", true );
            m_listBox.OnValueChanged += ( _a ) => { ListBoxGadgetSelectedOrDeselected(); };

            m_nameTextBox = _base.FindGadget<TextBox>( "name_textbox", true );
        }

        /// <summary>
        /// Equality and hash depend only on _pathId, so two bookmarks on the same path count as
        /// equal whatever their pan area or gadget.
        /// </summary>
        public class PathBookmark : Bookmark, IEquatable<PathBookmark>
        {
            public IdReference _pathId;
            public PanAreaInfo _panArea;

            public override bool Equals( object obj )
            {
                PathBookmark rhs = obj as PathBookmark;
                if ( rhs == null )
                {
                    return false;
                }

                return Equals( rhs );
            }

            public override int GetHashCode()
            {
                return _pathId.GetHashCode();
            }

            public bool Equals( PathBookmark _rhs )
            {
                if ( _rhs == null )
                {
                    return false;
                }

                if ( ReferenceEquals( this, _rhs ) )
                {
                    return true;
                }

                if ( _pathId == _rhs._pathId )
                {
                    return true;
                }

                return false;
            }
        }

        [Function( "set_bookmark", "", "Set a bookmark", "function" )]
        public PathBookmark SetBookmark()
        {
            // Captures the focused gadget, or the active window when no gadget is focused, plus
            // this module, the path and the current pan area.
            return new PathBookmark
            {
                _gadget = ModulePackage.WindowManager.ActiveGadget ?? ModulePackage.WindowManager.ActiveWindow,
                _owner = this,
                _pathId = m_currentPath,
                _panArea = new PanAreaInfo( m_splineEditor, "PanArea" )
            };
        }

        /// <summary>
        /// Handles three cases. If this editor shows the bookmarked path, its pan area is restored.
        /// If another editor shows it, the bookmark is handed to that editor's owner and this
        /// instance deactivates. Otherwise a window is opened here and the method calls itself,
        /// which then takes the first case.
        /// </summary>
        public void GetBookmark( Bookmark _bookmark )
        {
            PathBookmark pathsBookmark = _bookmark as PathBookmark;
            if ( pathsBookmark == null )
            {
                return;
            }

            Window existing;
            if ( null != m_currentPath && pathsBookmark._pathId == m_currentPath )
            {
                m_splineEditor.RestorePanAreaInfo( pathsBookmark._panArea );
                return;
            }
            else
            {
                if ( OpenPathEditors.TryGetValue( pathsBookmark._pathId, out existing ) )
                {
                    ModulePackage.WindowManager.SetFocus( existing );
                    ModulePackage.WindowManager.PanToGadget( existing );
                    ( existing.Owner as PathEditorModule ).GetBookmark( _bookmark );
                    PluginManager.DeactivatePlugin( GetType(), this );
                }
                else
                {
                    TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace;
                    if ( null != pathsBookmark._pathId )
                    {
                        existing = CreateEditorWindow( pathsBookmark._pathId, workspace, null, true );
                        // CreateEditorWindow has just set m_currentPath to this id, so the
                        // recursive call restores the pan area and returns.
                        GetBookmark( _bookmark );
                    }
                    else
                    {
                        PluginManager.DeactivatePlugin( GetType(), this );
                        return;
                    }
                }
            }

            // Reached after handing off or after opening a window. The bookmark's owner becomes
            // the module that owns the window before the bookmark is updated.
            pathsBookmark._owner = existing.Owner;
            Command.execute( "update_bookmark", pathsBookmark );
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        ~PathEditorModule()
        {
            Dispose( false );
        }

        /// <summary>
        /// Only the managed path marks the instance disposed and unregisters its shortcut buttons
        /// under the Path Editor module name. The finalizer path changes nothing.
        /// </summary>
        private void Dispose( bool _alsoManaged )
        {
            if ( m_disposed )
            {
                return;
            }

            if ( _alsoManaged )
            {
                m_disposed = true;
                KeyboardShortcutManager.UnregisterModuleButtons( "Path Editor", this );
            }
        }
    }
}
