/*
 * Builds the custom nodes shown in the asset tree's quick-access section. A base node supplies
 * default answers for name, icon, children, drag and drop, context menu and rename/delete/apply
 * delegates, and each subclass overrides only the parts it needs. Most roots build fresh child
 * nodes on every GetChildren call from the asset browser module, the tag manager or the project
 * adapter; the favourites and prefabs roots hand back the tree view's filtered lists instead.
 * Context menus are lists of MenuEntryDef, each pairing a string key with a delegate that receives
 * the selected nodes. Room inheritance nodes check a drop first and reparent the rooms only after
 * the user confirms in a dialog.
 */
using System;
using System.Linq;
using System.Collections.Generic;

// Core imports
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using Graphics;

namespace SolbeTec.Plugins.AssetBrowser
{
    /// <summary>
    /// One context-menu item: the string key shown for it and the delegate run with the selected
    /// nodes. The constructor never sets Disabled, so it stays false unless a caller sets it.
    /// </summary>
    public class MenuEntryDef
    {
        public string Text;
        public QAMenuMethod ApplyMethod;
        public bool      Disabled;

        public MenuEntryDef( string _text, QAMenuMethod _delegate )
        {
            Text = _text;
            ApplyMethod = _delegate;
        }
    }

    /// <summary>
    /// Base quick-access node with fixed defaults. It cannot be dragged or reordered, it expands
    /// when clicked, it rejects drops, and it returns null for its menu and for its rename, delete
    /// and apply delegates. A plain instance is a group whose children are whatever list is stored
    /// in Children.
    /// </summary>
    public class QuickAccessNode : IDataNode
    {
        public string LocName;
        public string IconPath;

        public bool bGroup        = true;
        public bool bSortChildren = false;

        /// <summary>
        /// Starts as null, and the base GetChildren returns it unchanged, so null means no
        /// children. The base IsGroup reads bGroup and ignores this list.
        /// </summary>
        public List<object> Children = null;

        /// <summary>
        /// Set once by the constructor and only read through GetId.
        /// </summary>
        private int m_id = 0;

        private Colour m_iconColour;
        /// <summary>
        /// Virtual so subclasses can keep the colour somewhere else, such as the tag manager or a
        /// saved filter definition, instead of in m_iconColour.
        /// </summary>
        public virtual Colour IconColour
        {
            get { return m_iconColour; }
            set { m_iconColour = value; }
        }

        public virtual ResourceBase ResourceId()
        {
            return null;
        }

        public virtual System.Collections.IEnumerable GetChildren()
        {
            return Children;
        }

        /// <summary>
        /// Treats LocName as a language key. Subclasses whose names come from data rather than the
        /// string table override this.
        /// </summary>
        public virtual string GetName()
        {
            return Language.GetString( LocName );
        }

        public string GetIconPath()
        {
            return IconPath;
        }

        public int GetId()
        {
            return m_id;
        }

        public virtual bool IsGroup()
        {
            return bGroup;
        }

        public bool SortChildren()
        {
            return bSortChildren;
        }

        /// <summary>
        /// _iconPath is an object so callers can pass either a path string or an icon object such
        /// as IconTTF. Either way only its ToString result is stored, and null stays null.
        /// </summary>
        public QuickAccessNode( string _locName, object _iconPath, int _nodeId )
        {
            LocName = _locName;
            IconPath = _iconPath != null ? _iconPath.ToString() : null;
            m_id = _nodeId;
        }

        public virtual bool CanColourIcon()
        {
            return false;
        }

        public virtual bool AllowReorder
        {
            get { return false; }
        }

        public virtual bool AllowDrag
        {
            get { return false; }
        }

        public virtual bool ExpandOnClick
        {
            get { return true; }
        }

        /// <summary>
        /// Returns a delegate bound to this instance's virtual HandleDroppedNodes, so the tree
        /// calls the subclass override.
        /// </summary>
        public HandleDroppedNodesDel DroppedNodesHandler()
        {
            return HandleDroppedNodes;
        }

        /// <summary>
        /// When _bDoDrop is false, the subclasses in this document only report whether they would
        /// accept the keys. When it is true, they also act on them. The return value signals
        /// acceptance.
        /// </summary>
        public virtual bool HandleDroppedNodes( List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation _dropLocation )
        {
            return false;
        }

        /// <summary>
        /// Subclasses that let a menu apply to several selected nodes set _allowMultiSelect to
        /// true. A null result means the node has no context menu.
        /// </summary>
        public virtual List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            return null;
        }

        public virtual RenameDelegate RenameDelegate()
        {
            return null;
        }

        public virtual DeleteDelegate DeleteDelegate()
        {
            return null;
        }

        public virtual ApplyDelegate ApplyDelegate()
        {
            return null;
        }

        /// <summary>
        /// Null by default. QATagNode overrides this and DeleteConfirmPref with a message key and a
        /// preference path for its delete confirmation.
        /// </summary>
        public virtual string DeleteConfirmMsg
        {
            get { return null; }
        }

        public virtual string DeleteConfirmPref
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Favourites root. Its children are the tree view's filtered favourites, and dropping
    /// resources onto it marks them as favourites.
    /// </summary>
    class QAFavouritesNode : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;
        FastAssetTree      m_treeView;

        public QAFavouritesNode( AssetBrowserModule _assetBrowser,
                                 FastAssetTree      _treeView,
                                 string             _locName,
                                 object             _iconPath,
                                 int                _nodeId )
                            : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
            m_treeView = _treeView;
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            return m_treeView.GetFilteredFavourites();
        }

        public override bool HandleDroppedNodes( List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation _dropLocation )
        {
            bool bResult = false;

            // The drop is accepted as soon as any key resolves to a resource. For example, a drop
            // of one category and one sprite is accepted.
            foreach( object key in _nodeKeys )
            {
                // We can only add resources to favourites, not categories, or other custom nodes,
                if( FastAssetTree.ResIdFromKey( key ) != null )
                {
                    bResult = true;
                    break;
                }
            }

            // A query-only call returns here without changes. On a real drop, keys that do not
            // resolve to a resource are filtered out, so in the example above only the sprite is
            // added.
            if( _bDoDrop && bResult )
            {
                List<ResourceBase> resList = _nodeKeys.Select( _key => FastAssetTree.ResIdFromKey( _key ) ).Where( _resId => _resId != null ).ToList();
                
                m_assetBrowser.SetFavourite( resList, true );
            }

            return bResult;
        }

        /// <summary>
        /// A single entry that clears every favourite, whatever the selection.
        /// </summary>
        public override List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            return new List<MenuEntryDef>()
            {
                new MenuEntryDef( "AssetBrowser_ClearFavourites", ( List<QuickAccessNode> _nodes ) =>
                {
                    m_assetBrowser.ClearFavourites();
                } )
            };
        }
    }

    /// <summary>
    /// Prefabs root. It only forwards to the tree view's filtered prefab list and adds no menu or
    /// drop handling.
    /// </summary>
    class QAPrefabsRoot : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;
        FastAssetTree      m_treeView;

        public QAPrefabsRoot( AssetBrowserModule _assetBrowser,
                              FastAssetTree      _treeView,
                              string             _locName,
                              object             _iconPath,
                              int                _nodeId )
                            : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
            m_treeView = _treeView;
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            return m_treeView.GetFilteredPrefabs();
        }
    }

    class QARecentNode : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;
        FastAssetTree      m_treeView;

        public QARecentNode( AssetBrowserModule _assetBrowser,
                             FastAssetTree      _treeView,
                             string             _locName,
                             object             _iconPath,
                             int                _nodeId )
                            : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
            m_treeView = _treeView;
        }

        /// <summary>
        /// Reads the module's recent items and narrows them with the tree view's filter when
        /// FilterQuickAccess is set. It returns null both when there is no list and when filtering
        /// leaves it empty, so an empty recent list shows no children.
        /// </summary>
        public override System.Collections.IEnumerable GetChildren()
        {
            List<ResourceBase> resList = m_assetBrowser.GetRecentItems();

            if( resList != null )
            {
                if( m_treeView.FilterQuickAccess )
                {
                    resList = m_treeView.FilterResourceList( resList );
                }

                if( !resList.Any() )
                {
                    return null;
                }

                return resList;
            }

            return null;
        }

        /// <summary>
        /// A single entry that clears the recent items list.
        /// </summary>
        public override List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            return new List<MenuEntryDef>()
            {
                new MenuEntryDef( "AssetBrowser_ClearRecent", ( List<QuickAccessNode> _nodes ) =>
                {
                    m_assetBrowser.ClearRecentItems();
                } )
            };
        }
    }

    /// <summary>
    /// Tree node wrapping one room, used to edit room parenting by drag and drop. The node id is
    /// fixed at 10, and the name and icon come from the room. It counts as a group only while its
    /// Children list is non-empty, and this class never fills that list itself.
    /// </summary>
    class QARoomInheritanceNode : QuickAccessNode
    {
        GMRoom m_resId;
        /// <summary>
        /// Static, so all room nodes share it. It holds the open confirmation dialog until the
        /// dialog's callback runs, and the callback clears it.
        /// </summary>
        private static ConfirmDialog ms_confirmDialog;

        public QARoomInheritanceNode( GMRoom _resourceId ) : base( null, null, 10 )
        {
            m_resId = _resourceId;
            IconPath = ResourcesHelper.GetResourceIcon( _resourceId );
            bSortChildren = true;
        }

        public override ResourceBase ResourceId()
        {
            return m_resId;
        }

        public override string GetName()
        {
            return m_resId?.name;
        }

        public override bool AllowDrag
        {
            get { return true; }
        }

        public override bool IsGroup()
        {
            return Children != null && Children.Any();
        }

        public override bool ExpandOnClick
        {
            get { return false; }
        }

        /// <summary>
        /// Shows an OK/Cancel dialog with the given message key and arguments, and runs _onYes only
        /// on a Yes result. The reparenting therefore happens after the drop handler has already
        /// returned.
        /// </summary>
        public static void OnReparentRoomDialogue( System.Action _onYes, string _message, string[] _locArgs )
        {
            ms_confirmDialog = ConfirmDialog.ShowDialog( "OKCancelDialog",
                                                   delegate( ConfirmDialog.eResult _result )
                                                   {
                                                        if( _result == ConfirmDialog.eResult.Yes )
                                                        {
                                                            _onYes();
                                                        }

                                                        ms_confirmDialog = null;
                                                   },
                                                   _message,
                                                   null,
                                                   "cloud.AssetBrowser.Confirm Dialogs.setRoomParentConfirm",
                                                   true,
                                                   -1,
                                                   _locArgs,
                                                   false );
        }

        /// <summary>
        /// Accepts a drop only if three checks pass in order: every key is a room inheritance node,
        /// none of them is the target room, and none is an ancestor of the target. Example: A is
        /// the parent of B and B the parent of C. Dropping A onto C fails because C's ancestors are
        /// [B, A]. Dropping C onto A passes, because A has no ancestors, and after confirmation
        /// C.parentRoom becomes A. An empty key list passes every check.
        /// </summary>
        public override bool HandleDroppedNodes( List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation _dropLocation )
        {
            GMRoom roomTarget = m_resId;

            // Only works if dropping rooms.
            if( !_nodeKeys.All( _key => FastAssetTree.NodeTypeFromKey( _key ) == eCustomNodeId.QARoomInheritanceNode ) )
                return false;

            // Mustn't be dropped onto self.
            if( _nodeKeys.Any( _key => FastAssetTree.ResIdFromKey( _key ) == m_resId ) )
                return false;


            List<GMRoom> parents = new List<GMRoom>();
            // Walks parentRoom links upward from the target and collects every ancestor up to the
            // topmost room.
            for( GMRoom parent = roomTarget.parentRoom; parent != null; parent = parent.parentRoom )
            {
                parents.Add( parent );
            }

            foreach( object key in _nodeKeys )
            {
                GMRoom dropped = FastAssetTree.ResIdFromKey( key ) as GMRoom;

                // Mustn't be dropped onto own parents
                if( parents.Contains( dropped ) )
                    return false;
            }

           
            // Builds the comma-separated list of room names for the dialog text and skips the
            // separator after the last key, so rooms R1 and R2 give "R1, R2".
            if( _bDoDrop )
            {
                string droppedRooms = "";
                foreach( object key in _nodeKeys )
                {
                    GMRoom dropped = FastAssetTree.ResIdFromKey( key ) as GMRoom;
                    droppedRooms += dropped.name;
                    
                    if( key != _nodeKeys.Last() )
                    {
                        droppedRooms += ", ";
                    }
                }

                // The closure captures _nodeKeys and sets each dropped room's parent to this room
                // only when the user confirms.
                OnReparentRoomDialogue( () =>
                {
                    foreach( object key in _nodeKeys )
                    {
                        GMRoom dropped = FastAssetTree.ResIdFromKey( key ) as GMRoom;
                        dropped.parentRoom = m_resId;
                    }
                }, 
                                        "ResourceTree_SetRoomParent", 
                                        new string[]{ m_resId.name, droppedRooms } );
            }

            // Returns true for both a query and a real drop, even though the user may still cancel
            // the dialog.
            return true;
        }

        /// <summary>
        /// Static handler for dropping rooms at the tree root. It accepts any drop made only of
        /// room nodes and, after confirmation, clears their parentRoom. It needs no ancestor check
        /// because it only removes links.
        /// </summary>
        public static bool RootDropHandler( List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation _dropLocation )
        {
            // Only works if dropping rooms.
            if( !_nodeKeys.All( _key => FastAssetTree.NodeTypeFromKey( _key ) == eCustomNodeId.QARoomInheritanceNode ) )
                return false;


            if( _bDoDrop )
            {
                string droppedRooms = "";
                foreach( object key in _nodeKeys )
                {
                    GMRoom dropped = FastAssetTree.ResIdFromKey( key ) as GMRoom;
                    droppedRooms += dropped.name;

                    if( key != _nodeKeys.Last() )
                    {
                        droppedRooms += ", ";
                    }
                }

                OnReparentRoomDialogue( () =>
                {
                    foreach( object key in _nodeKeys )
                    {
                        GMRoom dropped = FastAssetTree.ResIdFromKey( key ) as GMRoom;
                        dropped.parentRoom = null;
                    }
                },
                                        "ResourceTree_RemoveRoomParent",
                                        new string[] { droppedRooms });
            }

            return true;
        }
    }

    /// <summary>
    /// Options root. Each call asks the project adapter for its licensed options and wraps them in
    /// sorted QAOptionsNode children, or returns null if the adapter returns none.
    /// </summary>
    class QAOptionsRoot : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;

        public QAOptionsRoot( AssetBrowserModule _assetBrowser,
                              string             _locName,
                              object             _iconPath,
                              int                _nodeId )
            : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
            bSortChildren = true;
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            GMProjectAdapter projectAdapter = m_assetBrowser.Project.adapter<GMProjectAdapter>();
            var licensedOptions = projectAdapter.GetLicensedOptions();
            if ( licensedOptions == null )
            {
                return null;
            }
            
            // The Select overload supplies each option's position, which becomes part of its node
            // id. The third option gets index 2, so its id depends on list order.
            var options = licensedOptions.Select( (_res, _index) => new QAOptionsNode( _res, _index ) ).ToList();
            return options;
        }
    }

    /// <summary>
    /// Leaf node for one options resource. Applying it opens that resource in the options editor.
    /// </summary>
    class QAOptionsNode : QuickAccessNode
    {
        ResourceBase m_res;

        public QAOptionsNode( ResourceBase _res, int _index ) : base( null, ms_optionIcon, NodeKey.MakeNodeId( 12, _index ) )
        {
            m_res = _res;
            bGroup = false;
        }

        /// <summary>
        /// Uses the localised text when the resource name is a language key, otherwise the raw
        /// name, and an empty string when there is no resource.
        /// </summary>
        public override string GetName()
        {
            if( Language.HasString( m_res?.name ) )
            {
                return Language.GetString( m_res.name );
            }
            
            return m_res?.name ?? string.Empty;
        }

        public override ApplyDelegate ApplyDelegate()
        {
            return () =>
            {
                Command.execute( "open_options_editor", new List<ResourceBase>(){ m_res } );
            };
        }

        public override List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            var menuEntries = new List<MenuEntryDef>();
            // Multi-select is allowed. The Edit entry gathers the resources of every selected
            // options node, skips other node types, and opens them with one command.
            _allowMultiSelect = true;

            menuEntries.Add( new MenuEntryDef( "AssetBrowser_Edit", ( List<QuickAccessNode> _nodes ) =>
            {
                List<ResourceBase> resList = _nodes.Select( _node => _node as QAOptionsNode )
                                                   .Where( _node => _node != null )
                                                   .Select( _node => _node.m_res )
                                                   .ToList();

                
                Command.execute( "open_options_editor", resList );
            } ) );

            return menuEntries;
        }

        /// <summary>
        /// A static field, so it is initialised before any constructor passes it to the base call,
        /// even though it is declared after the constructor.
        /// </summary>
        private static string ms_optionIcon = "IDE_Toolbar/icon_IDE_gamesettings.png";
    }
    
    /// <summary>
    /// Tags root. It wraps each tag from TagsManager.AllTags in a sorted QATagNode, or returns null
    /// when there are none.
    /// </summary>
    class QATagRoot : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;

        public QATagRoot( AssetBrowserModule _assetBrowser,
                          string             _locName,
                          object             _iconPath,
                          int                _nodeId )
            : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
            bSortChildren = true;
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            List<string> tagList = TagsManager.AllTags;
            if( tagList != null && tagList.Any() )
            {
                var tags = tagList.Select( _tag => new QATagNode( m_assetBrowser, _tag ) ).ToList();

                return tags;
            }
            
            return null;
        }
    }
    
    /// <summary>
    /// Leaf node for one tag. Applying it adds the tag to the browser's tag filter, deleting it
    /// removes the tag from the tag manager, and its icon colour is the tag's colour.
    /// </summary>
    class QATagNode : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;
        string m_tag;
        Colour m_tagColour;
        
        static IconTTF ms_tagIcon = new IconTTF( "asset_browser_icon_font", "AB_icon_tagged" );


        /// <summary>
        /// The node id comes from the tag string's hash code, so a rebuilt node for the same tag
        /// gets the same id within a run.
        /// </summary>
        public QATagNode( AssetBrowserModule _assetBrowser, string _tag ) : base( String.Empty, ms_tagIcon, NodeKey.MakeNodeId( 9, _tag.GetHashCode() ) )
        {
            m_assetBrowser = _assetBrowser;
            bGroup = false;
            m_tag = _tag;
            // The colour is cached here. The getter returns this copy and does not query the tag
            // manager again.
            m_tagColour = TagsManager.GetTagColour( _tag );
        }

        public override string GetName()
        {
            return m_tag;
        }

        public override bool CanColourIcon()
        {
            return true;
        }
        
        public override Colour IconColour
        {
            get { return m_tagColour; }
            // Updates the cached colour and also stores it through TagsManager, so the change
            // lasts beyond this node instance.
            set
            {
                m_tagColour = value;
                TagsManager.SetTagColour( m_tag, value );
            } 
        }
        
        public override string DeleteConfirmMsg { get { return "AssetBrowser_DeleteTagConfirmMessage"; } }
        public override string DeleteConfirmPref { get { return "cloud.AssetBrowser.Confirm Dialogs.deleteTagConfirm"; } }

        public override DeleteDelegate DeleteDelegate()
        {
            return () =>
            {
                TagsManager.DeleteTag( m_tag );
            };
        }

        public override ApplyDelegate ApplyDelegate()
        {
            return () =>
            {
                // The true argument adds the tag to the filter. The menu below passes false to
                // remove tags.
                m_assetBrowser.ApplyTagFilter( new List<string>(){ m_tag }, true );
            };
        }

        /// <summary>
        /// Offers Apply if any selected tag is not yet in the active filter, and Remove if any is.
        /// A mixed selection gets both: with red and blue selected and only red active, both
        /// entries appear.
        /// </summary>
        public override List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            var menuEntries = new List<MenuEntryDef>();
            _allowMultiSelect = true;

            // Non-tag nodes in the selection are skipped. Both entries act on tagList, which comes
            // from this selection, and ignore the _nodes argument passed to their delegates.
            IEnumerable<QATagNode> tagNodes = _selectedNodes.Select( _node => _node as QATagNode ).Where( _node => _node != null );
            IEnumerable<string> tagList = tagNodes.Select(_tagNode => _tagNode.m_tag);
            
            // Add apply/remove options if not all the tag nodes don't have that filter currently active.
            List<string> filterTags = m_assetBrowser.SortFilterParams.TagList;
            if( tagList.Any( _tag => !filterTags.Contains( _tag ) ) )
            {
                menuEntries.Add( new MenuEntryDef( "AssetBrowser_ApplyTagFilter", ( List<QuickAccessNode> _nodes ) =>
                {
                    m_assetBrowser.ApplyTagFilter( tagList, true );
                } ) );
            }
            
            if( tagList.Any( _tag => filterTags.Contains( _tag ) ) )
            {
                menuEntries.Add( new MenuEntryDef( "AssetBrowser_RemoveTagFilter", ( List<QuickAccessNode> _nodes ) =>
                {
                    m_assetBrowser.ApplyTagFilter( tagList, false );
                } ) );
            }

            return menuEntries;
        }
    }

    /// <summary>
    /// Saved filters root. Each call wraps every saved filter definition in a QAFilterNode, returns
    /// null when there are none, and offers an entry that saves the current filter.
    /// </summary>
    class QASavedFiltersRoot : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;

        public QASavedFiltersRoot( AssetBrowserModule _assetBrowser,
                          string             _locName,
                          object             _iconPath,
                          int                _nodeId )
            : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            List<AssetBrowserModule.FilterDef> filters = m_assetBrowser.GetSavedFilters();
            if( filters != null && filters.Any() )
            {
                return filters.Select( _fdef => new QAFilterNode( m_assetBrowser, _fdef ) ).ToList();
            }
            
            return null;
        }

        public override List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            return new List<MenuEntryDef>()
            {
                new MenuEntryDef( "AssetBrowser_SaveCurrentFilter", ( List<QuickAccessNode> _nodes ) =>
                {
                    m_assetBrowser.SaveCurrentFilter();
                } )
            };
        }
    }
    
    /// <summary>
    /// Leaf node for one saved filter definition. The node id uses the definition's Id, while
    /// applying and deleting use its FilterString.
    /// </summary>
    class QAFilterNode : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;
        AssetBrowserModule.FilterDef m_filterDef;
        
        static IconTTF ms_tagIcon = new IconTTF( "asset_browser_icon_font", "AB_icon_filter" );


        public QAFilterNode( AssetBrowserModule _assetBrowser, AssetBrowserModule.FilterDef _fdef ) : base( String.Empty, ms_tagIcon, NodeKey.MakeNodeId( 7, _fdef.Id ) )
        {
            m_assetBrowser = _assetBrowser;
            m_filterDef = _fdef;
            // This calls the overridden setter, which writes the colour back into m_filterDef.
            // That is why m_filterDef must be assigned on the line before.
            IconColour = _fdef.Colour;
            
            bGroup = false;
        }

        public override string GetName()
        {
            return m_filterDef.Name;
        }

        public override bool CanColourIcon()
        {
            return true;
        }
        
        public override Colour IconColour
        {
            // The colour lives on the filter definition itself, so a change made here is seen by
            // every node built from the same definition.
            get { return m_filterDef.Colour; }
            set
            {
                m_filterDef.Colour = value;
            } 
        }

        public override List<MenuEntryDef> GetMenuEntries( ref bool _allowMultiSelect, List<QuickAccessNode> _selectedNodes )
        {
            var menuEntries = new List<MenuEntryDef>();
           
            // Only the first selected node is applied. If it is not a filter node, or the
            // selection is empty, nothing happens. This node never sets _allowMultiSelect.
            menuEntries.Add( new MenuEntryDef( "AssetBrowser_ApplyFilter", ( List<QuickAccessNode> _nodes ) =>
            {
                QAFilterNode filter = _nodes.Any() ? _nodes[0] as QAFilterNode : null;
                if( filter != null ) 
                { 
                    m_assetBrowser.ApplyFilter( filter.m_filterDef.FilterString );
                }    
            } ) );

            return menuEntries;
        }

        public override RenameDelegate RenameDelegate()
        {
            return delegate( string _newname )
            {
                // Renaming to the same name does nothing. Only a real change updates the
                // definition and raises OnSavedFiltersChanged.
                if( m_filterDef.Name != _newname )
                {
                    m_filterDef.Name = _newname;
                    AssetBrowserModule.OnSavedFiltersChanged.Throw();
                }
            };
        }

        public override DeleteDelegate DeleteDelegate()
        {
            return () =>
            {
                // Removes the saved filter by its filter string, not by its Id.
                m_assetBrowser.RemoveSavedFilter( m_filterDef.FilterString );
            };
        }

        public override ApplyDelegate ApplyDelegate()
        {
            return () =>
            {
                m_assetBrowser.ApplyFilter( m_filterDef.FilterString );
            };
        }
    }
    
    /// <summary>
    /// Room order root. It wraps each entry of the module's room order list in a QARoomOrderChild
    /// node.
    /// </summary>
    class QARoomOrderRoot : QuickAccessNode
    {
        AssetBrowserModule m_assetBrowser;
        FastAssetTree m_treeView;

        public QARoomOrderRoot( AssetBrowserModule _assetBrowser,
                                FastAssetTree _treeView,
                                string _locName,
                                object _iconPath,
                                int _nodeId )
                                : base( _locName, _iconPath, _nodeId )
        {
            m_assetBrowser = _assetBrowser;
            m_treeView = _treeView;
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            var roomOrderList = m_assetBrowser.GetRoomOrderList();

            // Returns null for a missing or empty order list, so the root then shows no children.
            if( roomOrderList != null && roomOrderList.Any() )
            {
                var orderChildren = roomOrderList.Select( _node => new QARoomOrderChild( m_assetBrowser, _node ) )
                                                 .ToList();

                if( !orderChildren.Any() )
                    return null;

                return orderChildren;
            }

            return null;
        }
    }
}
