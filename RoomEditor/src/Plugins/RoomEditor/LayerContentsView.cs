using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using System.Linq;


namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// Base class for contents views in an RoomEditor_LayerPanel.
  /// </summary>
  abstract class LayerContentsView<T> : TreeView where  T : GMRItem
  {
    protected ResourceList<T> m_boundList = null;
    private List<long> m_commandIds = null;



    // - - - - -
    // Properties
    // - - - - -

    /// <summary>
    /// The colour to use to indicate that the item is inheriting its settings from a parent item, and is used to determine which item in an instance stack is providing the settings shown in the node.
    /// </summary>
    [CSS( "inherit_item_colour", "Colour for when the item is inheriting item settings" )]
    public Colour InheritColour { get; set; }

    /// <summary>
    /// The colour to use to indicate that the item has a parent item, but is not inheriting its settings from a parent item, and is used to determine which item in an instance stack is providing the settings shown in the node.
    /// </summary>
    [CSS( "has_parent_colour", "Colour for when the item has a parent but is not inheriting item settings" )]
    public Colour ParentColour { get; set; }


    /// <summary>
    /// The layout to use for nodes displayed under this control.
    /// </summary>
    [CSS( "node_layout", "The layout to load for the contents of a node" )]
    public string NodeLayout { get; set; } = "RoomEditor_ItemNode";




    // - - - - -
    // Accessors
    // - - - - -

    /// <summary>
    /// Grabs the bound object's property value and converts it to a list of elements of type T.
    /// </summary>
    protected ResourceList<T> BoundContents
    {
      get
      {
        // Standard cast first.
        ResourceList<T> list = RetrieveBoundProperty() as ResourceList<T>;
        if( list == null )
        {
          // Try ResourceBase to T
          ResourceList<ResourceBase> all = RetrieveBoundProperty() as ResourceList<ResourceBase>;
          if( all != null )
            list = (from x in all select (ResourceBase)x).OfType<T>().ToResourceList();
        }

        return list;
      }
    }


    /// <summary>
    /// Grabs the bound object as a layer.
    /// </summary>
    protected GMRLayer BoundLayer => BoundObject as GMRLayer;

		/// <summary>
    /// Grabs the bound object as a room.
    /// </summary>
    public GMRoom BoundRoom => BoundObject as GMRoom;

    /// <summary>
    /// Determines if the layer contents can be edited at this time.
    /// </summary>
    protected bool EditEnabled
    {
      get
      {
        GMRLayer layer = BoundLayer;
        // A room view is always editable; a layer view is editable only while its hierarchy is not
        // frozen. With neither bound, editing is off.
        return BoundRoom != null || (layer != null && !layer.hierarchyFrozen);
      }
    }

    /// <summary>
    /// Attempts to grab the IDE interface provided by the window/control's parent.
    /// </summary>
    protected RoomEditorModule OwnerModule
    {
      get { var window = GetParentWindow(); return window?.Owner as RoomEditorModule; }
    }

    /// <summary>
    /// Attempts to grab the window interface of the room editor.
    /// </summary>
    private IWindowInterface WindowInterface
    {
      get
      {
        return (GetParentWindow()?.Owner as IProvideIDE)?.Package.WindowManager;
      }
    }

    /// <summary>
    /// It's like the Model property, but with stream enabling!
    /// </summary>
    protected ResourceList<T> BoundList
    {
      set
      {
        // Remove callbacks on old items and add to new items
        IEnumerable<T> itemsToAdd = m_boundList;
        IEnumerable<T> itemsToRemove = value;
        // When either list is null there is no overlap to subtract, so every item of the new list
        // is watched and every item of the old list is released.
        if( value != null && m_boundList != null )
        {
          itemsToRemove = value.Except( m_boundList );
          itemsToAdd = m_boundList.Except( value );
        }
        if( itemsToRemove != null )
          foreach( var item in itemsToRemove )
            item.StartWatchingForChange( LayerContentsView_ItemChanged );
        if( itemsToAdd != null )
          foreach( var item in itemsToAdd )
            item.StopWatchingForChange( LayerContentsView_ItemChanged );

        m_boundList = value;
      }
    }



    /// <summary>
    /// Constructor.
    /// </summary>
    public LayerContentsView()
    {
      OnNodeDropped.DoEveryTime( LayerContentsView_NodeDropped );
      OnKeyDown.DoEveryTime( LayerContentsView_KeyDown );
      OnSelectedNodesChanged.DoEveryTime( LayerContentsView_SelectionChanged );

      InitialiseCommands();
    }


    /// <summary>
    /// Override of ControlBase::Destroy.
    /// </summary>
    public override void Destroy()
    {
      // Stop watching!
      BoundList = null;

      // The console commands registered in the constructor hold a reference to this view and must
      // be removed with it.
      RemoveCommands();

      base.Destroy();
    }


    /// <summary>
    /// Override of ControlBase::SetFromBoundProperty.
    /// </summary>
    protected override void SetFromBoundProperty( object _propertyValue )
    {
      RootNode.StyleName = StyleName + "_node";

      ResourceList<T> list = _propertyValue as ResourceList<T>;
      if( list == null )
      {
        // Try ResourceBase to T
        ResourceList<ResourceBase> all = _propertyValue as ResourceList<ResourceBase>;
        if( all != null )
          list = (from x in all select (ResourceBase)x).OfType<T>().ToResourceList();
      }
      if( list != null )
      {
        AddContentNodes( list );
        DirtyLayout();
        // Assigned after the nodes are built so that watching starts only for items that now have
        // a node.
        BoundList = list;
      }
    }


    // - - - - -
    // Internals
    // - - - - -

    /// <summary>
    /// Method used to add nodes to represent the contents of the layer.
    /// </summary>
    private void AddContentNodes( ResourceList<T> _contents )
    {
      HashSet<T> selectedItems = new HashSet<T>();
      // Selection is kept by item rather than by node, because existing nodes are reused for
      // whatever item now sits at their index.
      while( SelectedNodes.Count > 0 )
      {
        selectedItems.Add( (T)SelectedNodes[SelectedNodes.Count - 1].Tag );
        SelectedNodes.RemoveAt( SelectedNodes.Count - 1 );
      }
      int currentCount = Nodes.Count;

      // Update or create nodes for each content item
      int i = 0;
      for( ; i < _contents.Count; ++i )
      {
        T item = _contents[i];

        TreeViewNode node;
        // Existing nodes are reused by position; only indices beyond the current node count create
        // new nodes from the layout.
        if( i < currentCount )
        {
          node = Nodes[i];
          RequestUpdateTreeLayout();
        }
        else
        {
          List<IGadget> nodeGadgets = WindowInterface?.CreateLayout( NodeLayout );
          if( nodeGadgets == null || nodeGadgets.Count == 0 )
          {
            YYDebug.MissingLayout( NodeLayout );
            // Without a layout no further nodes can be made, so the loop stops early and i marks
            // how many items got a node. The removal loop below then uses that count.
            break;
          }
          RoomEditor_LayerContentsNode contentNode = new RoomEditor_LayerContentsNode();
          AddNode( contentNode, null );
          foreach( GUIBase g in nodeGadgets )
            contentNode.NodeAddGadget( g );
          contentNode.Initialise();
          contentNode.StyleName = StyleName + "_node";
          contentNode.SetExpandCollapseStyleName( NodeStyleName );

          contentNode.OnMouseLeftDoubleClick.DoEveryTime( ( float _mx, float _my, eMouseButtons _buttons ) => { LayerContents_DoubleClickNode( contentNode, _mx, _my, _buttons ); } );
          contentNode.OnKeyDown.DoEveryTime( LayerContentsView_KeyDown );

          node = contentNode;
        }

        node.Tag = item;

        node.BindModelObject( item );
        SetNodeProperties( node, item );

        if( selectedItems.Contains( item ) )
          SelectedNodes.Add( node );
      }

      // Remove any extraneous nodes
      while( currentCount-- > i )
      {
        TreeViewNode node = Nodes[currentCount];
        RemoveNode( node );
      }

      // Raised only when some previously selected item lost its node, so reselecting unchanged
      // items does not fire a selection event.
      if( selectedItems.Count != SelectedNodes.Count )
      {
        if( !SelectedNodes.Contains( SelectedNode ) )
          SelectedNode = SelectedNodes.Count > 0 ? SelectedNodes[0] : null;
        OnSelectedNodesChanged.Throw( SelectedNodes );
      }
    }


    /// <summary>
    /// Updates the tooltip and the color stripe of a given node based on the "inherit settings" and "source" status of the given item.
    /// </summary>
    protected void SetNodeProperties( TreeViewNode _node, T _item )
    {
      // Margin will have been previously set to transparent by nodes which hold non-post-processed styles. Here, however, we always want to override the margin colour
      if( _item.inheritItemSettings )
        _node.NodePanel.MarginColour = InheritColour;
      else if( _item.inheritedItem != null )
        _node.NodePanel.MarginColour = ParentColour;
      else
        _node.NodePanel.MarginColour = Colour.NOALPHA_Black;

      // Ignored items are still listed but cannot be selected.
      _node.Selectable = !_item.ignore;

      // An empty or null parent description picks the tooltip variant without parent text; the
      // four arguments are passed either way.
      var parentInfo = _item.adapter<GMRItemAdapter>()?.RootParentItemInfo();
      _node.ToolTipLocalisationCaption = String.IsNullOrEmpty( parentInfo ) ? "RoomEditor_NoParentItemToolTip" : "RoomEditor_ItemToolTip";
      _node.ToolTipLocalisationArguments = new string[] {GetSourceInfo( _item ), _item.x.ToString(), _item.y.ToString(), parentInfo};
    }

    /// <summary>
    /// Updates the tooltip and colour stripe of the node associated with the given item.
    /// </summary>
    protected void SetNodeProperties( T _item )
    {
      if( _item != null )
      {
        TreeViewNode node = Nodes.FirstOrDefault( ( x ) => x.Tag == _item );
        if( node != null )
          SetNodeProperties( node, _item );
      }
    }


    /// <summary>
    /// Retrieve a usable string for the given source.
    /// </summary>
    protected abstract string GetSourceInfo( T _item );



    // - - - - -
    // Commands
    // - - - - -

    private void InitialiseCommands()
    {
      SelectContentsNodes cmdSelect = new SelectContentsNodes( SelectContentsNode );
      DeleteContentsNodes cmdDelete = this.DeleteContentsNodes;

      m_commandIds = new List<long>( 2 );
      m_commandIds.Add( Command.add( cmdSelect.Method, this, "select_contents", "", "scroll to and select the tree view node associated with the given layer", "function" ) );
      m_commandIds.Add( Command.add( cmdDelete.Method, this, "delete_selected_contents", "", "delete the currently selected tree view nodes and their associated items", "function" ) );
    }
    private void RemoveCommands()
    {
      foreach( var id in m_commandIds )
        Command.remove( id );
    }

    /// <summary>
    /// Scrolls the tree view  to the tree view node associated with the given layer.
    /// </summary>
    public void SelectContentsNode( ResourceList<GMRLayer> _selectedLayers, List<ResourceBase> _selectedContents, ResourceBase _scrollToSelection )
    {
      // A room view handles every request; a layer view only reacts when its own layer is among
      // the selected layers.
      if( (BoundRoom != null || (_selectedLayers != null && _selectedLayers.Contains( BoundLayer ))) )
      {
        if( OwnerModule != null )
          OwnerModule.ActionConfirmDialog = null;

        // The selection handler is detached while the selection is applied, so this change is not
        // echoed back as a new layer_contents_selected command. It is re-attached at the end.
        OnSelectedNodesChanged.Remove( LayerContentsView_SelectionChanged );

        List<TreeViewNode> nodesToSelectAndFocus = new List<TreeViewNode>();
        TreeViewNode nodeToFocusAndScrollTo = null;
        foreach( TreeViewNode node in Nodes )
        {
          if( _selectedContents.Contains<object>( node.Tag ) )
          {
            nodesToSelectAndFocus.Add( node );
            if( _scrollToSelection == node.Tag )
              nodeToFocusAndScrollTo = node;
          }
        }

        // The selection is rebuilt only when it differs from the requested set; otherwise only the
        // scroll target is updated.
        if( nodesToSelectAndFocus.Count != SelectedNodes.Count || nodesToSelectAndFocus.Except( SelectedNodes ).Any() )
        {
          ClearSelectedNodes();
          foreach( TreeViewNode node in Nodes )
          {
            if( _selectedContents.Contains<object>( node.Tag ) )
              SelectNode( node, false, _scrollToSelection == node.Tag, true );
          }
        }
        else if( nodeToFocusAndScrollTo != null ) 
          ScrollToNode( nodeToFocusAndScrollTo );

        OnSelectedNodesChanged.DoEveryTime( LayerContentsView_SelectionChanged );
      }
    }

      /// <summary>
    /// Deletes any currently-selected nodes. If a node has an item associated with it, the associated item will be deleted.
    /// </summary>
    public void DeleteContentsNodes( GMRLayer _layer )
    {
      // Each layer view receives the delete command, so only the view bound to the named layer
      // acts. Room views never delete.
      if( BoundLayer != null && _layer == BoundLayer )
      {
        if( !EditEnabled )
        {
          ValidationHelper.WarningDialog = MessageDialog.ShowWarning( "Validation_Error", "Validation_ItemOwnerLayerFrozen", new string[] { _layer.name }, true, "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" );
          return;
        }

        List<String> FrozenLayerNames = new List<String>();
        // Any frozen item in the selection blocks the whole delete, and all their names are shown
        // in one warning.
        foreach( TreeViewNode node in SelectedNodes )
        {
          GMRItem item = node.Tag as GMRItem;
          if( item != null && item.frozen ) 
            FrozenLayerNames.Add( item.name );
        }
        int AmountOfFrozenLayers = FrozenLayerNames.Count;
        if( AmountOfFrozenLayers > 0 )
        {
          bool plural = AmountOfFrozenLayers > 1;
          string finalMessageString = FrozenLayerNames[0];
          if( plural )
            foreach( string s in FrozenLayerNames.Skip(1) )
              finalMessageString += (", " + s);
          ValidationHelper.WarningDialog = MessageDialog.ShowWarning( "Validation_Error", plural ? "Validation_ItemsFrozen" : "Validation_ItemFrozen", new string[] { finalMessageString }, true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm" );
          return;
        }

        var deleteNodes = SelectedNodes.Where( x => x.Tag is T ).ToList();
        if( deleteNodes.Count > 0 )
        {
          RoomEditorModule owner = OwnerModule;
          IWindowInterface windowinterface = owner?.IDEPackage.WindowManager;
          if( windowinterface != null )
          {
            // Child rooms may inherit these items, so their sublayers are added to the undo
            // snapshot and the user is asked to confirm first.
            List<GMRoom> children = GMRoom.RetrieveAllChildRooms( owner.RoomId, false );
            bool hasChildren = children.Count > 0;

            ConfirmDialog.ConfirmDialogResult result = ( ConfirmDialog.eResult _result ) =>
            {
              if( _result != ConfirmDialog.eResult.Cancel )
              {
                // The undo snapshot covers the room, this layer and every sublayer of each child
                // room, so undo restores the inherited copies as well.
                List<ResourceBase> resources = new List<ResourceBase>() { owner.RoomId, BoundLayer };
                foreach( var child in children )
                  resources.AddRange( GMRoom.RetrieveAllSubLayers( child.layers ) );

                windowinterface.SetFocus( this, true );
                UndoManager.DoUndoableAction( "Delete room item(s)", resources, () =>
                {
                  // Any result other than Accept or Cancel still deletes when child rooms exist.
                  // Without children it does nothing.
                  if( _result != ConfirmDialog.eResult.Confirm )
                  {
                    // If parent deletion is unaccepted and we have no children we can exit now
                    if( !hasChildren )
                      return;
                  }

                  // Remove nodes from the view
                  foreach( var node in deleteNodes )
                    RemoveNode( node );

                  ClearSelectedNodes();
                  // Node removal alone only changes the view; this writes the new order back to
                  // the bound list and deletes the items whose nodes are gone.
                  UpdateLayerContentsList();
                }, null );
              }
            };

            if( hasChildren )
            {
              List<String> parameters = new List<String>();
              string headingLocalisation = "RoomEditor_ParentItemDeleteWarning";
              string messageLocalisation = "RoomEditor_ConfirmDeleteParentItems";
              string webhelp = "cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm";

              // Build up the parameters by adding each item name together to accomodate multiple children, this will not produce a valid name list if we have no children, hence the hasChildren check.
              parameters.Add( " " + RoomEditorModule.CreateNameListString( children ) );
              string resourceList = "\n";
              foreach( var node in deleteNodes )
              {
                if( node.Tag is T )
                {
                  resourceList += ((GMRItem)node.Tag).name + ", ";
                }
              }
              // Strips the trailing separator, so the names "a" and "b" become "\na, b".
              resourceList = resourceList.TrimEnd( new char[] { ',', ' ' } );
              parameters.Add( resourceList );

              var confirmDialog = RoomEditorModule.CreateConfirmDeleteDialog( headingLocalisation, result, messageLocalisation, parameters, webhelp );
              owner.ActionConfirmDialog = confirmDialog;
            }
            else
            {
              // No children so avoid displaying a confirm dialog
              result( ConfirmDialog.eResult.Confirm );
            }
          }
        }
      }
    }


    // - - - - -
    // Window/Control events
    // - - - - -

    /// <summary>
    /// Override of IBindable::BindModelObject.
    /// </summary>
    public override void BindModelObject( IChangeable _obj )
    {
      if( !String.IsNullOrEmpty( BindPropertyName ) )
        BindObjectProperty( _obj );
    }


    /// <summary>
    /// Callback for item change events for the bound list.
    /// </summary>
    protected void LayerContentsView_ItemChanged( object _sender, string _property )
    {
      // Only properties that feed the margin colour, selectability or tooltip trigger a refresh; a
      // property named with ".name" covers renamed referenced resources.
      if( _property == "inheritItemSettings" || _property == "inheritedItem" || _property == "ignore" || _property == "x" || _property == "y" ||
        _property == "objectId" || _property == "spriteId" || _property.Contains( ".name" ) )
      {
        SetNodeProperties( _sender as T );
      }
    }


    /// <summary>
    /// Override of TreeView::ReceiveDroppedGadgets.
    /// Provides a pre and post-handle for gadgets dropped on the layer contents view.
    /// </summary>
    public override void ReceiveDroppedGadgets( List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerifiction = null )
    {
      // Drops on a frozen layer are refused with a warning before the base class moves any node.
      if( !EditEnabled && BoundLayer != null )
      {
        ValidationHelper.WarningDialog = MessageDialog.ShowWarning( "Validation_Error", "Validation_ItemOwnerLayerFrozen", new string[] { BoundLayer.name }, true, "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" );
        return;
      }

      base.ReceiveDroppedGadgets( _droppedGadgets, _targetNode, _preHandleVerifiction );
    }


    /// <summary>
    /// Received from OnNodeDropped.
    /// </summary>
    protected void LayerContentsView_NodeDropped( TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex )
    {
      // The nodes have already moved; the bound list is rewritten inside an undoable action so the
      // reorder can be undone.
      UndoManager.DoUndoableAction( "Re-order Items", BoundObject, () => { UpdateLayerContentsList(); }, null );
    }


    protected void LayerContentsView_SelectionChanged( List<TreeViewNode> _selectedNodes )
    {
      RoomEditorModule room = OwnerModule;
      if( room != null )
      {
        room.ActionConfirmDialog = null;

        Command.execute_object( "layer_contents_selected", room, _selectedNodes.ConvertAll( x => x?.Tag as ResourceBase ) );
      }
    }


    /// <summary>
    /// Received from OnKeyDown.
    /// </summary>
    protected bool LayerContentsView_KeyDown( global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat )
    {
      if( _key == global::Core.CoreOS.Input.Key.Delete || _key == global::Core.CoreOS.Input.Key.BackSpace )
      {
        // Backspace, or Delete on macOS, always deletes. Elsewhere Delete only deletes with no
        // shift-combined modifier held.
        if ((_key == global::Core.CoreOS.Input.Key.BackSpace || global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS) ?
            true : (_modifiers & global::Core.CoreOS.Input.KeyModifiers.Shift) == global::Core.CoreOS.Input.KeyModifiers.None)
        {
          DeleteContentsNodes( BoundLayer );
          return true;
        }
      }

      return false;
    }


    /// <summary>
    /// Mouse double-clicked on content node.
    /// </summary>
    protected void LayerContents_DoubleClickNode( TreeViewNode _node, float _mousex, float _mousey, eMouseButtons _buttons )
    {
      // Only opens properties when the clicked node can be selected; the properties shown are
      // those of the whole current selection.
      if( _node.Selectable )
      {
        RoomEditorModule room = OwnerModule;
        if( room != null )
        {
          List<ResourceBase> items = SelectedNodes.ConvertAll( x => x.Tag as ResourceBase ).Where( x => x != null ).ToList();
          if( items.Count > 0 )
            Command.execute_object( "open_item_properties", room, items );
        }
      }
    }


    /// <summary>
    /// Updates the contents list of the room to reflect the node ordering.
    /// </summary>
    protected void UpdateLayerContentsList()
    {
      // Taken before the bound property is replaced, so that items dropped from the view can be
      // found and deleted afterwards.
      ResourceList<T> oldResources = BoundContents;

      // build list of current contents
      ResourceList<T> currentContents = new ResourceList<T>();
      foreach( var node in Nodes )
      {
        T item = node.Tag as T;
        if( item != null )
          currentContents.Add( item );
      }

      // check for items that are in the list but not currently represented in the contents
      var itemsToDelete = oldResources.Except( currentContents );

      // Sync bound list
      if( m_bindProperty.PropertyType == typeof( ResourceList<ResourceBase> ) )
      {
        var list = new ResourceList<ResourceBase>( currentContents );
        SetBoundProperty( list );
      }
      else
        SetBoundProperty( currentContents );

      // delete extras
      foreach( var item in itemsToDelete )
        item.Delete();
    }
  }
}
