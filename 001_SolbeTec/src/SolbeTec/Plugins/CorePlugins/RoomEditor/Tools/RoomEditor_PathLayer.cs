/*
 * Adds a room-editor tool for path layers. For each path layer it creates a spline-editor gadget
 * inside the room and forwards the room's mouse, key, zoom and post-render events into it,
 * converting positions to the editor's space first. One tool instance can own several editors.
 * Only the editor whose PathLayer equals the layer bound by ActivateTool takes input, and a static
 * active-tool reference lets keyboard shortcuts and the shared properties panel reach it.
 * AllowEventForwarding gates every forwarded event except zoom. A second class is a properties
 * panel that shows the name of the path a bound layer refers to and rebinds that name when the
 * layer's pathId changes.
 */
#region Using Declarations

using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins.CorePlugins.PathEditor.Gadgets;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;

using GUILayout = SolbeTec.GUI.Layouts.GUILayout;

#endregion // Using Declarations

namespace SolbeTec.Plugins.CorePlugins.RoomEditor.Tools
{
  /// <summary>
  /// Path tools.
  /// </summary>
  internal class RoomEditor_PathLayer : IRoomEditorTool
  {
    #region Member Variables

    /// <summary>
    /// Static, so it is shared by all tool instances. Each read of LayerPropertiesPanel rebuilds
    /// it, and its OnDestroyed handler clears it together with ms_colour.
    /// </summary>
    static protected ScrollPanel  ms_propertiesPanel  = null;

    /// <summary>
    /// Holds one editor per call to CreateLayerGadget. GetSplineEditor picks the entry whose
    /// PathLayer matches m_boundLayer.
    /// </summary>
    protected readonly List<PathSplineEditor> m_editors = new List<PathSplineEditor>();

    static protected ColourSelectButton   ms_colour                 = null;
    /// <summary>
    /// Set by ActivateTool. The keyboard shortcuts, the path picker and the colour picker all act
    /// on the editor of this instance, not on their own arguments.
    /// </summary>
    static protected RoomEditor_PathLayer ms_activetool             = null;

    /// <summary>
    /// Set by ActivateTool and reset to null by DeactivateTool. It decides which editor in
    /// m_editors receives input.
    /// </summary>
    protected GMRPathLayer      m_boundLayer      = null;
    protected IWindowInterface  m_windowManager   = null;

    public static List<ToolKeyboardShortcut> ToolKeyboardShortcuts
    {
      get {
        // Each read builds a fresh list. Every callback ignores _tool and goes through
        // ms_activetool. It passes true to AllowEventForwarding, so pressing a key on a frozen
        // layer shows the frozen-layer warning instead of changing the path.
        return new List<ToolKeyboardShortcut>
        {
          new ToolKeyboardShortcut { KeyboardShortcut = "CTRL+R", Callback = delegate( object _tool )
            {
              PathSplineEditor _editor = ms_activetool.GetSplineEditor( );

              if ( AllowEventForwarding( _editor, ms_activetool, true ) == false )
                return;

              _editor.Reverse( );
            }, AutoActivateTool = false },
          new ToolKeyboardShortcut { KeyboardShortcut = "X", Callback = delegate( object _tool )
            {
              PathSplineEditor _editor = ms_activetool.GetSplineEditor( );

              if ( AllowEventForwarding( _editor, ms_activetool, true ) == false )
                return;

              _editor.Mirror( );
            }, AutoActivateTool = false },
          new ToolKeyboardShortcut { KeyboardShortcut = "Y", Callback = delegate( object _tool )
            {
              PathSplineEditor _editor = ms_activetool.GetSplineEditor( );

              if ( AllowEventForwarding( _editor, ms_activetool, true ) == false )
                return;

              _editor.Flip( );
            }, AutoActivateTool = false },
          new ToolKeyboardShortcut { KeyboardShortcut = "Delete", Callback = delegate( object _tool )
            {
              PathSplineEditor _editor = ms_activetool.GetSplineEditor( );

              if ( AllowEventForwarding( _editor, ms_activetool, true ) == false )
                return;

              _editor.DeleteSelected( );
            }, AutoActivateTool = false }
        };
      }
    }

    #endregion // Member Variables

    #region Properties

    public RoomEditorModule                   Module                  { get; set; }
    public List<ToolButton>                   Buttons                 {
      get {
        // Builds one non-toggle button per read. Its click shifts the bound layer's path through
        // ShiftPathCallback.
        return new List<ToolButton>
        {
          new ToolButton( )
          {
            Style     = @"button_shift_path",
            Callback  = ShiftPathCallback,
            Toggle    = false
          },
        };
      }
    }
    public List<Button>                       ButtonInstances         { get; set; }
    public string                             LayerType               { get { return "GMRPathLayer"; } }
    public bool                               AutoActivate            { get { return true; } }
    public string                             ToolMenuLocalisationCaption { get { return ""; } }
    public ContextMenu                        ToolMenu                { get { return null; } }
    public ScrollPanel                        LayerPropertiesPanel    {
      get
      {
        // Each read loads the layout again and rewires the picker handlers, replacing the static
        // panel and colour references.
        SetPropertiesPanel( m_windowManager );

        return ms_propertiesPanel;
      }
    }
    public GUIBase                            ToolInfoPanel           { get; private set; }

    #endregion // Properties

    #region Common Interface

    /// <summary>
    /// Must run before LayerPropertiesPanel or the shift button is used, because both rely on
    /// m_windowManager.
    /// </summary>
    public void Initialise( RoomEditorModule _module )
    {
      Module          = _module;
      m_windowManager = _module.IDEPackage.WindowManager;
    }

    public void ResetWindows( bool _active ) { }

    public void GetWindows( List<Window> _windows ) { }

    public void RoomFocused( bool _active ) { }

    public void UpdateRoomName( string _name ) { }

    public void SaveRoomWindowLayout( int _moduleDesktop ) { }

    public void OnRoomEditorDisposed( ) { }

    /// <summary>
    /// The editor starts at zero size, with zooming, scrolling and the grid off. OnPathUpdated
    /// later resizes it to the curve's area. The room's own events drive it through the closures
    /// below, so both out flags stay false.
    /// </summary>
    public GUIBase CreateLayerGadget( RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent )
    {
      _requiresMouse  = false;
      _clipToParent   = false;

      PathSplineEditor _editor  = new PathSplineEditor( true );

      _editor.LineColour        = new Colour( ((GMRPathLayer)_layer).colour );
      _editor.ShowRulers        = false;
      _editor.ShowGrid          = false;

      m_editors.Add( _editor );

      _editor.Left                        = new GUIAlignmentInput( 0, eGUIAlignmentMode.Percentage );
      _editor.Top                         = new GUIAlignmentInput( 0, eGUIAlignmentMode.Percentage );
      _editor.Width                       = new GUIAlignmentInput( 0, eGUIAlignmentMode.Percentage );
      _editor.Height                      = new GUIAlignmentInput( 0, eGUIAlignmentMode.Percentage );
      _editor.AllowZooming                = false;
      _editor.AllowHorizontalScrolling    = false;
      _editor.AllowVerticalScrolling      = false;
      _editor.OnWillAcceptDragGadget     += PathSplineEditor_WillAcceptGadget;
      _editor.OnGadgetDropped            += PathSplineEditor_GadgetDropped;

      _editor.ToggleGrid( false );
      _editor.ShowRulers  = false;
      _editor.SnapToGrid  = false;

      _editor.RequireRender   = true;

      // Captured by the closures. Mouse-move writes it and post-render reads it to draw the drag
      // delta, so nothing is drawn until the first move.
      point _mousepos   = null;
      // Cleared because drawing of the drag delta is driven by the room's post-render callback
      // below.
      _editor.OnPostRender       = null;

      _editor.OnPathUpdated += ( object _a, EventArgs _b ) =>
      {
        PathSplineEditor_UpdateBounds( _editor );
      };

      RenderCallback _postrender      = delegate( TimeSpan _delta, rect _content )
      {
        if ( AllowEventForwarding( _editor, this, false ) == false )
          return;

        if ( _mousepos == null )
          return;

        _editor.RenderDragDelta( _mousepos.x, _mousepos.y );
      };

      // Passes true for the frozen-layer warning, so a click on a frozen layer raises the dialog.
      // Mouse-up and mouse-move pass false to avoid repeated dialogs.
      MouseCallback _mousedown    = delegate( float _x, float _y, eMouseButtons _b )
      {
        if ( AllowEventForwarding( _editor, this, true ) == false )
          return;

        float _localX, _localY;

        // Room-relative coordinates go first into the room's child space and then to the internal
        // container's gadget origin, which is the space the editor gadget lives in.
        _parentRoom.Layout.ConvertRelativePositionToChildSpace( _x, _y, out _localX, out _localY );
        _parentRoom.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin( _localX, _localY, out _localX, out _localY );

        _editor.OnMouseDown.Throw( _localX, _localY, _b );
      };

      MouseCallback _mouseup     = delegate( float _x, float _y, eMouseButtons _b )
      {
        if ( AllowEventForwarding( _editor, this, false ) == false )
          return;

        float _localX, _localY;

        _parentRoom.Layout.ConvertRelativePositionToChildSpace( _x, _y, out _localX, out _localY );
        _parentRoom.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin( _localX, _localY, out _localX, out _localY );

        _editor.OnMouseUp.Throw( _localX, _localY, _b );
      };

      MouseCallback _mousemove    = delegate( float _x, float _y, eMouseButtons _b )
      {
        if ( AllowEventForwarding( _editor, this, false ) == false )
          return;

        // Stored before the clip check, so the drag-delta render still follows the cursor even
        // when the editor has no clip rectangles yet.
        _mousepos = new point( _x, _y );

        // Skips forwarding while the editor's layout has no clip rectangles.
        if ( _editor.Layout.AbsoluteContainingClipRect == null || _editor.Layout.AbsoluteClipRect == null )
          return;

        float _localX, _localY;

        _parentRoom.Layout.ConvertRelativePositionToChildSpace( _x, _y, out _localX, out _localY );
        _parentRoom.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin( _localX, _localY, out _localX, out _localY );

        _editor.OnMouseOver.Throw( _localX, _localY, _b );
      };

      // Not gated by AllowEventForwarding, so every editor hears zoom changes. Anchors are
      // recalibrated only when the editor is not disabled, and a render is requested only if the
      // editor is active.
      ZoomCallback _zoom          = delegate( float _zoom )
      {
        if ( _editor.OnZoom != null )
          _editor.OnZoom.Throw( _zoom );

        if ( _editor.RequestDisabled == true )
          return;

        _editor.RecalibrateAnchorSize( );

        _editor.RequireRender   = _editor.Active;
      };

      KeyDownCallback _keys       = delegate( global::Core.CoreOS.Input.Key _key, uint _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat )
      {
        // Returns false when forwarding is refused, so the room can handle the key itself.
        // Otherwise it returns the editor's own handled result.
        return ( AllowEventForwarding( _editor, this, false ) == false ) ? false : (bool)_editor.OnKeyDown.Throw( _key, _scanCode, _modifiers, _repeat );
      };

      _parentRoom.OnPostRender    += _postrender;
      _parentRoom.OnMouseDown     += _mousedown;
      _parentRoom.OnMouseUp       += _mouseup;
      _parentRoom.OnMouseMove     += _mousemove;
      _parentRoom.OnZoom          += _zoom;
      _parentRoom.OnRoomKeyDown   += _keys;

      // Subscribes to grid changes and syncs once straight away. PathLayer_RoomGridChanged updates
      // the bound layer's editor, which need not be the one being created here.
      RoomEditor_Grid _grid   = _parentRoom.RoomGrid;

      if ( _grid != null )
      {
        _grid.OnGridChanged += PathLayer_RoomGridChanged;

        PathLayer_RoomGridChanged( _grid );
      }

      // Removes every room and grid subscription made above, so the room stops calling into an
      // editor that has been destroyed.
      _editor.OnDestroyed += ( GUIBase _sender ) =>
      {
        _parentRoom.OnPostRender  -= _postrender;
        _parentRoom.OnMouseDown   -= _mousedown;
        _parentRoom.OnMouseUp     -= _mouseup;
        _parentRoom.OnMouseMove   -= _mousemove;
        _parentRoom.OnZoom        -= _zoom;
        _parentRoom.OnRoomKeyDown -= _keys;

        if ( _grid != null )
          _grid.OnGridChanged -= PathLayer_RoomGridChanged;
      };

      return _editor;
    }

    public void ActivateTool( GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers )
    {
      // Runs first so the previously bound editor is deselected and gets its layer colour back
      // before the binding moves.
      DeactivateTool( );

      ms_activetool   = this;

      m_boundLayer    = (GMRPathLayer)_mainLayer;

      // The lookup depends on m_boundLayer, which must be assigned on the line above.
      PathSplineEditor _editor  = GetSplineEditor( );

      if ( _editor == null )
        return;

      // ms_colour is filled only once the properties panel has been requested, so it may still be
      // null here.
      if ( ms_colour != null )
        _editor.LineColour  = ms_colour.SelectedColour;
      _editor.Active      = true;

      // Re-applies the current room grid's spacing and snap setting to the newly active editor.
      if ( Module.RoomEditArea != null )
      {
        RoomEditor_Grid _grid   = Module.RoomEditArea.RoomGrid;

        if ( _grid != null )
          PathLayer_RoomGridChanged( _grid );
      }
    }

    public void DeactivateTool( )
    {
      PathSplineEditor _editor  = GetSplineEditor( );

      if ( _editor == null )
        return;

      // An empty index array is passed so the editor clears its whole selection.
      _editor.DeselectSelected( new int[0] );

      _editor.Active      = false;
      _editor.RequireRender = true;
      // Restores the layer's stored colour, so a picker colour is only a preview while the tool is
      // active. This reads m_boundLayer, so it has to come before the line that nulls it.
      _editor.LineColour  = new Colour( m_boundLayer.colour );

      m_boundLayer        = null;
    }

    #endregion // Common Interface

    #region Private Methods

    private void SetPropertiesPanel( IWindowInterface _windowManager )
    {
      // Uses the first gadget of the layout as the panel. The destroy handler clears the statics
      // only if the destroyed panel is still the current one, so an older panel being torn down
      // does not wipe out a newer one.
      ms_propertiesPanel = _windowManager.CreateLayout( "PathEditor_RoomPlugin_Properties" )[0] as ScrollPanel;
      ms_propertiesPanel.OnDestroyed        += delegate( GUIBase _destroy ) { if ( _destroy == ms_propertiesPanel ) { ms_propertiesPanel = null; ms_colour = null; } };

      Button _findPath    = ms_propertiesPanel.FindGadget<Button>( @"button_select_path" );

      if ( _findPath != null )
      {
        _findPath.OnButtonClick        += delegate( )
        {
          if ( ms_activetool != null )
          {
            // Limits the explorer to path resources and offers "none" and "new". Choosing none
            // gives a null item, which ChangePath turns into a cleared pathId.
            ResourceListViewParams _params    = new ResourceListViewParams( ms_activetool.Module, new Type[1] { typeof( GMPath ) }, new IdReference[0] )
              {
                FocusParent = _findPath,
                AddNone     = true,
                AddNew      = true
              };

            ResourcesHelper.ShowResourceAssetExplorer( _params, delegate( IdReference _item )
              {
                GMPath _path                      = ( _item == null ) ? null : _item.resource as GMPath;
                ms_activetool.ChangePath( _path );
              } );
          }
        };
      }

      ms_colour           = ms_propertiesPanel.FindGadget<ColourSelectButton>( @"colour_picker" );

      if ( ms_colour != null )
      {
        ms_colour.SpawnDialogInParent = false;
        // A colour change only recolours the active editor's line; DeactivateTool later reverts
        // it.
        ms_colour.OnValueChanged     += delegate( string _a )
        {
          if ( ms_activetool != null )
          {
            PathSplineEditor _editor  = ms_activetool.GetSplineEditor( );

            if ( _editor != null )
              _editor.LineColour = ms_colour.SelectedColour;
          }
        };
      }
    }

    private PathSplineEditor GetSplineEditor( )
    {
      // Returns null when no editor belongs to the bound layer, and every caller checks for that.
      return m_editors.FirstOrDefault( delegate( PathSplineEditor _n ) { return _n.PathLayer == m_boundLayer; } );
    }

    private void ChangePath( GMPath _path )
    {
      // A null path clears the reference. PathPropertiesPanel watches for this pathId change to
      // update its label.
      m_boundLayer.pathId = _path == null ? null : _path.id;
    }

    private void ShiftPathCallback( bool _state )
    {
      PathSplineEditor _editor  = GetSplineEditor( );

      if ( _editor == null )
        return;

      _editor.ShiftPath( m_windowManager );
    }

    #endregion // Private Methods

    #region Path Spline Editor Callbacks

    protected bool PathSplineEditor_WillAcceptGadget( List<GUIBase> _dragGadgets, float _mousex, float _mousey )
    {
      // Accepts a drop if at least one dragged gadget carries a path in its Tag.
      return _dragGadgets.Select( delegate( GUIBase x ) { return x.Tag as GMPath; } ).Any( delegate( GMPath x ) { return x != null; } );
    }

    protected void PathSplineEditor_GadgetDropped( List<GUIBase> _dragGadgets, float _mousex, float _mousey )
    {
      // Takes the first gadget tagged with a path. The drop is ignored when no layer is bound.
      GUIBase _foundObject  = _dragGadgets.FirstOrDefault( x => x.Tag is GMPath );
      GMPath  _foundPath    = _foundObject == null ? null : _foundObject.Tag as GMPath;

      if ( _foundPath != null && m_boundLayer != null )
      {
        ChangePath( _foundPath );
      }
    }

    protected void PathSplineEditor_UpdateBounds( PathSplineEditor _editor )
    {
      if ( _editor != null )
      {
        // A non-empty curve places the editor over the curve's area, with the values given in
        // percentage mode. An empty curve puts the editor back at the origin with child-relative
        // sizes of 100.
        if ( _editor.Curve.Count > 0 )
        {
          rect _area    = _editor.Curve.Area( );

          _editor.Left    = new GUIAlignmentInput( _area.left, eGUIAlignmentMode.Percentage );
          _editor.Top     = new GUIAlignmentInput( _area.top, eGUIAlignmentMode.Percentage );
          _editor.Width   = new GUIAlignmentInput( _area.w, eGUIAlignmentMode.Percentage );
          _editor.Height  = new GUIAlignmentInput( _area.h, eGUIAlignmentMode.Percentage );
        }
        else
        {
          _editor.Left    = new GUIAlignmentInput( 0, eGUIAlignmentMode.Percentage );
          _editor.Top     = new GUIAlignmentInput( 0, eGUIAlignmentMode.Percentage );
          _editor.Width   = new GUIAlignmentInput( 100, eGUIAlignmentMode.ChildRelative );
          _editor.Height  = new GUIAlignmentInput( 100, eGUIAlignmentMode.ChildRelative );
        }
      }
    }

    protected void PathLayer_RoomGridChanged( RoomEditor_Grid _grid )
    {
      PathSplineEditor _editor  = GetSplineEditor( );

      if ( _editor != null )
      {
        // Copies the room grid's spacing and snap flag into the bound layer's editor, if there is
        // one.
        _editor.GridX       = _grid.XSpacing;
        _editor.GridY       = _grid.YSpacing;
        _editor.SnapToGrid  = _grid.SnapToGrid;
      }
    }

    #endregion // Path Spline Editor Callbacks

    #region Static Methods

    static private bool AllowEventForwarding( PathSplineEditor _editor, RoomEditor_PathLayer _pathLayer, bool _lockedWarning )
    {
      // Refuses forwarding when any-layer selection is on, when the editor is disabled or has no
      // path, or when the editor's layer is not the bound layer (including when none is bound).
      if ( _pathLayer.Module.AllowAnyLayerSelect || _editor.RequestDisabled ||
        _editor.Path == null ||
        _pathLayer.m_boundLayer != _editor.PathLayer ||
        _pathLayer.m_boundLayer == null )
        return false;

      // A frozen hierarchy always blocks the event. The warning dialog is shown only when the
      // caller asks for it.
      if ( _pathLayer.m_boundLayer.hierarchyFrozen )
      {
        if ( _lockedWarning )
        {
          // The dialog is stored in ValidationHelper.WarningDialog and names the frozen layer.
          ValidationHelper.WarningDialog = MessageDialog.ShowWarning( @"Validation_Error", @"Validation_LayerFrozen", new string[1] { _pathLayer.m_boundLayer.name }, true, @"cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm" );
        }

        return false;
      }

      return true;
    }

    #endregion // Static Methods
  }

  /// <summary>
  /// Common behaviour for all path property panel gadgets
  /// </summary>
  public class PathPropertiesPanel : ScrollPanel
  {
    /// <summary>
    /// Found when the layout is created. Until then it is null and BindPathName does nothing.
    /// </summary>
    protected Label m_pathlabel = null;

    public PathPropertiesPanel( )
      : base( )
    {
      OnLayoutCreated += PathPropertiesPanel_LayoutCreated;
    }

    private GMRPathLayer BoundLayer
    {
      get { return BoundObject as GMRPathLayer; }
    }

    public override void BindModelObject( IChangeable _obj )
    {
      // Rebinds only for a different object. It stops watching the old layer, unbinds, resolves
      // the new path, then watches the new layer before the base bind runs and the label is set.
      if ( _obj != BoundObject )
      {
        GMRPathLayer _oldBoundObject  = BoundLayer;

        if ( _oldBoundObject != null )
          _oldBoundObject.StopWatchingForChange( PathPropertiesPanel_OnChange );

        if ( BoundObject != null )
          UnbindModelObject( );

        GMRPathLayer  _newBoundObject = _obj as GMRPathLayer;
        // Null when the object is not a path layer, has no pathId, or its resource is not a path.
        GMPath        _foundPath      = _newBoundObject == null ? null : _newBoundObject.pathId == null ? null : _newBoundObject.pathId.resource as GMPath;

        BoundObject = _obj;

        if ( _newBoundObject != null )
          _newBoundObject.StartWatchingForChange( PathPropertiesPanel_OnChange );

        base.BindModelObject( _obj );

        BindPathName( _foundPath );
      }
    }

    #region Path Name

    protected void BindPathName( GMPath _path )
    {
      if ( m_pathlabel != null )
      {
        if ( _path != null )
        {
          m_pathlabel.BindModelObject( _path );
        }
        else
        {
          m_pathlabel.UnbindModelObject( );
          // With no path, the label falls back to a localised "no path" caption.
          m_pathlabel.LocalisationCaption = @"PathEditor_RoomPlugin_NoPath";
        }
      }
    }

    protected void PathPropertiesPanel_OnChange( object _sender, string _property )
    {
      GMRPathLayer  _layer  = BoundLayer;

      // Reacts only to pathId changes on the bound layer and ignores other senders and properties.
      if ( _sender == _layer && _property == "pathId" )
      {
        BindPathName( _layer.pathId == null ? null : _layer.pathId.resource as GMPath );
      }
    }

    #endregion // Path Name

    #region Create Layout Callbacks

    protected void PathPropertiesPanel_LayoutCreated( )
    {
      m_pathlabel = FindGadget<Label>( @"label_path" );
    }

    #endregion // Create Layout Callbacks
  }
}
