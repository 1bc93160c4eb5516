/*
 * Sets up the sequence canvas and manages its transform gizmos. The constructor configures the
 * canvas for playback, editing, or editing with extra features; builds toolbar buttons, the
 * transform gizmo list and preference and inspector subscriptions; and hands off to
 * SubscribeEvents. TraverseItems walks child elements depth-first with early exit, and the
 * root-transform members build and expose a matrix that nested canvases read from their top-level
 * parent. UpdateViewportGizmo places one gizmo per visible, unlocked, active selected item in
 * individual-origin mode, and a single gizmo otherwise. GetGizmoLocalTransform supplies every
 * gizmo's orientation, and TransformGizmoList, m_gizmoToAxes, m_itemUnderCursor and m_selectedArea
 * are shared between these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Graphics;
using Newtonsoft.Json;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.Sequences.Helpers;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        
        public bool EnableContextMenu { get; set; } = true;
        
        public eNineSliceRenderMode EnableNineSlice { get; set; } = eNineSliceRenderMode.UseSpriteSetting;

        public bool CacheInView = true;

        /// <summary>
        /// Event hubs other gadgets subscribe to. Of those declared here, only
        /// OnCanvasItemDeselected and OnPlaybackChanged get handlers in this file, and only in the
        /// constructor's editor-features branch.
        /// </summary>
        public WeakEventStruct<CanvasItemSelected> OnCanvasItemSelected   = new WeakEventStruct<CanvasItemSelected>();
        public WeakEventStruct<CanvasSelectTrack>  OnCanvasSelectTrack    = new WeakEventStruct<CanvasSelectTrack>();
        public WeakEventStruct<CanvasItemSelected> OnCanvasItemDeselected = new WeakEventStruct<CanvasItemSelected>();

        public WeakEventStruct<EmptyCallback> OnSelectionChanged                    = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<SharedAnimCurveWarningDel> OnShowSharedAnimCurveWarning = new WeakEventStruct<SharedAnimCurveWarningDel>();

        public WeakEventStruct<CreateResourceEvent>                 OnCreateResourceTrack                   = new WeakEventStruct<CreateResourceEvent>();
        public WeakEventStruct<CanvasItemKeyframeChange>    OnCanvasItemRepresentsNewKeyframe   = new WeakEventStruct<CanvasItemKeyframeChange>();

        public WeakEventStruct<EmptyCallback>    OnSelectionCleared        = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback>    OnPlaybackChanged         = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback>    OnRewind                  = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback>    OnApplyAutoRecord         = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback>    OnBeforeModifySequence    = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback>    OnAfterModifySequence     = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<CanvasItemCallback> OnRenameTrack = new WeakEventStruct<CanvasItemCallback>();
        public WeakEventStruct<CanvasItemCallback>    OnShowTrackProperties     = new WeakEventStruct<CanvasItemCallback>();
        public WeakEventStruct<CanvasItemCallback>    OnFindInDopeSheet     = new WeakEventStruct<CanvasItemCallback>();
        public WeakEventStruct<EmptyCallback>    OnPreRecordSequenceState  = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback>    OnPostRecordSequenceState = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<RecordSequenceState> OnRecordSequenceState = new WeakEventStruct<RecordSequenceState>();
        public WeakEventStruct<CanvasRenderCallback>     OnRenderOverlay = new WeakEventStruct<CanvasRenderCallback>();
        public WeakEventStruct<CanvasItemEditEvent>   OnEditEvent = new WeakEventStruct<CanvasItemEditEvent>();

        /// <summary>
        /// The capacity of 8 only presizes the stack; pushes beyond it grow it as usual.
        /// </summary>
        private Stack<Depth> m_depth = new Stack<Depth>(8);
        
        public bool ShowAxes { get; set; } = true;

        [CSS( "axes_color" )]
        public Colour AxesColor { get; set; } = (Colour)"#FF413A3A";

        public WeakEventStruct<CanvasItemDeltasChanged> OnCanvasItemDeltasChanged = new WeakEventStruct<CanvasItemDeltasChanged>();
        public WeakEventStruct<Action> OnRefreshTracks = new WeakEventStruct<Action>();

        /// <summary>
        /// UpdateInvokableProcesses scans this list for IInvokableProcess items. It is enumerated
        /// live there, so changing the list during that loop would make the List&lt;T&gt;
        /// enumerator throw.
        /// </summary>
        protected readonly IList<CanvasItem> m_allItemsInCanvas = new List<CanvasItem>(64);
        private readonly IDictionary<ResourceBase, CanvasItemInfo> m_allItemsById = new Dictionary<ResourceBase, CanvasItemInfo>(64);
        private readonly HashSet<ResourceBase> m_keepAliveById = new HashSet<ResourceBase>();

        /// <summary>
        /// Replaced with a fresh list in the constructor when editor features are enabled.
        /// </summary>
        private List<CanvasItem> Selections = new List<CanvasItem>();
        
        // Pre-built list of non-destroyed items, updated in OnEditUpdate and used for rendering
        private List<CanvasItem> SelectionsWithoutDestroyed = new List<CanvasItem>();

        /// <summary>
        /// Tracks queued for selection once they exist on the canvas.
        /// </summary>
        private readonly List<GMBaseTrack> SelectWhenCreated = new List<GMBaseTrack>();

        public bool Visible { get; set; } = true;
        /// <summary>
        /// UpdateViewportGizmo empties this map completely whenever it trims TransformGizmoList, so
        /// no entry outlives a removed gizmo, though entries for kept gizmos are dropped too.
        /// </summary>
        private Dictionary<TransformGizmo2D, eTransformGizmoAxis> m_gizmoToAxes = new Dictionary<TransformGizmo2D, eTransformGizmoAxis>();
        private int m_cursorID = -1;
        /// <summary>
        /// Mouse-drag helpers for move, scale and rotate come from a factory, while frame resizing
        /// uses its own concrete type.
        /// </summary>
        private MouseInteractionsHelper m_translationHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Translating);
        private MouseInteractionsHelper m_scaleHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Scaling);
        private MouseInteractionsHelper m_rotateHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Rotating);
        private MouseInteractionsHelper m_frameResizeHelper = new MouseInteractionsHelper_FrameResizing();
        
        [CSS("origin_enabled")]
        public bool OriginEnabled { get; set; } = true;

        public WeakEventStruct<OriginChanged> OnOriginChanged = new WeakEventStruct<OriginChanged>();
        public WeakEventStruct<OriginChanged> OnOriginDragged = new WeakEventStruct<OriginChanged>();

        /// <summary>
        /// Scale cursor names from 0 to 135 degrees in 45-degree steps.
        /// </summary>
        private string[] RotatedScaleCursors = {
            "cursor_scale_r0",
            "cursor_scale_r45",
            "cursor_scale_r90",
            "cursor_scale_r135"
        };

        [CSS("allowed_interactions")]
        public eUserInteraction AllowedInteractions { get; set; } = eUserInteraction.All;

        /// <summary>
        /// OpenToolbox does nothing while this is false; the private setter means only this class
        /// can change it.
        /// </summary>
        public bool CanvasWindowsEnabled { get; private set; } = true;

        protected bool EnableOverlapWindow = true;

        // SequenceCanvas
        public SequenceCanvas( bool _isEditor, bool _enableEditorFeatures, bool _allowRendering, IWindowInterface _windowInterface = null, eEditorFlags _flags = eEditorFlags.All )
        {
            // Two flags pick the mode. When _isEditor is false, scrolling, zooming and mouse
            // handling are turned off. When _enableEditorFeatures is false, the canvas becomes
            // read-only with no interactions and no zoom widget. _allowRendering is only ORed into
            // UseRenderTarget and UseStencil, so it can switch them on but never off. All three
            // flags are passed on to SubscribeEvents at the end.
            WindowInterface = _windowInterface;

            MasterVolume = 1f;
            RootScaleX = 1f;
            RootScaleY = 1f;
            RootColor = Colour.White;

            GUIFlags |= eGUIFlags.IgnoreViewCheck;
            StyleName = "sequence_canvas";

            if ( _isEditor != false )
            {
                // Set up common editor/viewer stuff
                GizmosEnabled = true;

                if (!string.IsNullOrEmpty(BackgroundImagePath))
                {
                    m_background = LoadTexture(BackgroundImagePath);
                }

                if (!string.IsNullOrEmpty(OriginImagePath))
                {
                    m_origin = LoadTexture(OriginImagePath);
                }

                // Replaced at the grid-settings step below when editor features are enabled, so
                // this instance only survives for a non-feature editor canvas.
                GridSettings = new ToolWidget.GridSettings();
            }
            else
            {
                // Disable things for player
                AllowVerticalScrolling = false;
                AllowHorizontalScrolling = false;
                AllowZooming = false;
                HandleMouseEvents = false;
            }

            if ( _enableEditorFeatures != false )
            {
                // Load unique editor/viewer stuff
                LoadTexture("Sequence/canvas_window_bordered_frame.png");
                LoadTexture("Sequence/canvas_window_frame.png");
                // Compound OR keeps a render target or stencil that was already on, even when
                // _allowRendering is false.
                UseRenderTarget |= _allowRendering;
                UseStencil |= _allowRendering;
                
                // Initialise Transform Gizmo
                TransformGizmoList = new List<TransformGizmo2D>();
                GizmosEnabled = true;

                // Connect to the show gizmos button
                if ( _flags.HasFlag(eEditorFlags.GizmosButton) )
                {
                    // A click flips GizmosEnabled and requests a redraw. The button's pressed
                    // state starts from GizmosEnabled, which is true at this point, and extension
                    // gizmo toggles also trigger a redraw through GizmoToggled.
                    SequenceCanvasGizmoToggleTool tool = new SequenceCanvasGizmoToggleTool(this);
                    m_btnToggleGizmos = m_zoomWidget.AddSettingsToolButton("seq_toolwidget_btn_togglegizmos", "gizmo_toggle", "SequenceCanvas_ToggleGizmosSpecific", true, tool);
                    SequenceExtensionManager.OnSequenceGizmoToggled.DoEveryTime(GizmoToggled);
                    m_btnToggleGizmos.Pressed = GizmosEnabled;
                    m_btnToggleGizmos.OnButtonClick.DoEveryTime(()=>
                    {
                        GizmosEnabled = !GizmosEnabled;
                        RequireRenderEditor = true;
                    });
                }
                
                // Init the toggle tool - we have this even aside from gizmo toggle button since it's hooked up to hotkeys, but if not button we will not lock it
                m_toggleTransformGizmosTool = new SequenceCanvasTransformGizmoToggleTool(this, eTransformGizmo.Translate);
                // A mode change from the toggle tool is pushed to every gizmo currently in the
                // list, keeping multi-origin gizmos in the same mode.
                m_toggleTransformGizmosTool.OnGizmoChanged.DoEveryTime( _tool =>
                {
                    foreach (TransformGizmo2D gizmo in TransformGizmoList)
                    {
                        gizmo.CurrentMode = _tool;
                    }
                    RequireRenderEditor = true;
                } );
                // Creates the first gizmo. GetTransformGizmoViewportSpace and UpdateViewportGizmo
                // index TransformGizmoList[0] and rely on this entry existing.
                NewTransformGizmo();
                
                if ( _flags.HasFlag(eEditorFlags.TransformGizmosButton) )
                {
                    m_btnToggleTransformGizmos = m_zoomWidget.AddSettingsToolButton("Buttons/icon_transform_gizmo_move.png", "gizmo_transform_toggle", 
                        "SequenceCanvas_ToggleTransformGizmo", "SequenceCanvas_ToggleTransformGizmoSpecific", false, 
                        m_toggleTransformGizmosTool, -1);
                    m_toggleTransformGizmosTool.SetToggleButton(m_btnToggleTransformGizmos);
                    m_btnToggleTransformGizmos.OnButtonClick.DoEveryTime(() =>
                    {
                        m_toggleTransformGizmosTool.ToggleNextTool();
                    });

                    // Get previously used tool from api
                    if ( TransformGizmoList.Count > 0)
                        m_toggleTransformGizmosTool.SetCurrentGizmo( TransformGizmoList[0].CurrentMode );
                }

                // Toggle Backdrop
                if ( _flags.HasFlag( eEditorFlags.CanvasBackdropButton ) )
                {
                    SequenceCanvasBackdropTool backdropTool = new SequenceCanvasBackdropTool(this);
                    m_btnToggleBackdrop = m_zoomWidget.AddSettingsToolButton("seq_toolwidget_btn_togglebackdrop", "settings_backdrop", "SequenceCanvas_ToggleBackdropSpecific", true, backdropTool);
                    m_btnToggleBackdrop.BindPropertyName = "showBackdrop";
                }

                if (!string.IsNullOrEmpty(ZeroZeroImagePath))
                {
                    m_zerozero = LoadTexture(ZeroZeroImagePath);
                }
                
                // Grid settings
                m_storeGridSettings = true;

                // Overwrites the earlier GridSettings with the Default* values, so the editor
                // branch's instance is discarded here.
                GridSettings = new ToolWidget.GridSettings();
                GridSettings.GridColour = DefaultGridColour;
                GridSettings.XSpacing = DefaultGridX;
                GridSettings.YSpacing = DefaultGridY;
                GridSettings.DisplayGrid = DefaultDisplayGrid;
                GridSettings.SnapToGrid = DefaultSnapToGrid;
                // The toggle button starts from DisplayGrid, and each click copies the button's
                // pressed state back into DisplayGrid, keeping the two in step.
                if ( ZoomWidget?.GridToggleButton != null )
                {
                    ZoomWidget.GridToggleButton.Pressed = GridSettings.DisplayGrid;
                    ZoomWidget.GridToggleButton.OnButtonClick.DoEveryTime(()=>
                    {
                        GridSettings.DisplayGrid = ZoomWidget.GridToggleButton.Pressed;
                    });
                    ZoomWidget.OnGridSettingsOpened.DoEveryTime(OnGridWidgetSettingsOpened);
                }
                
                // Text tool button
                if ( _flags.HasFlag(eEditorFlags.TextToolButton) )
                {
                    var seiz = new IconTTF("asset_type_icon_font", "AT_icon_fonts");
                    // The as-cast yields null if AddToolButton returns something other than a
                    // ToggleButton.
                    m_btnToggleTextTool = m_zoomWidget.AddToolButton(seiz.ToString(), "text_tool", "Sequence_Tooltip_TextTrackTool", true, 0) as ToggleButton;
                    m_zoomWidget.AddSeparator(1).MarginRight = new GUIAlignmentInput(4f, eGUIAlignmentMode.Pixel, true);
                }

                // Both selection lists are replaced by new empty lists, so nothing from the field
                // initialisers carries over.
                Selections = new List<CanvasItem>();
                SelectionsWithoutDestroyed = new List<CanvasItem>();

                // Origin Selection gizmos
                OriginSelectGizmo = new MultiSelectOriginGizmo("multiselect_origin_select_buttons", UpdateViewportGizmo);
                // Read once here and refreshed afterwards by PreferencesChanged whenever this key
                // changes.
                InspectorSelectColour = PreferencesManager.Get<Colour>("machine.Sequences.InspectorSelectionColour");
                PreferencesManager.OnChange.DoEveryTime(PreferencesChanged);

                OnIsPickWhipTarget.DoEveryTime(CheckIsPickWhipTarget);
                OnPickWhipDropped.DoEveryTime(PickWhipDroppedTarget);

                OnCanvasItemDeselected.DoEveryTime(CanvasItemDeselected);

                OnPlaybackChanged.DoEveryTime(CanvasPlaybackChanged);

                InstantiatePlugins();
                
                m_selectedTracks = new List<GMBaseTrack>();
                
                // Inspector multi-selection changes drive OnInspectorSelectionChange, which moves
                // the IsInspectorHighlighted flags.
                InspectorManager.OnInspectorMultiSelectionChange.DoEveryTime( OnInspectorSelectionChange );
            }
            else
            {
                // A canvas without editor features becomes a plain viewer: read-only, with no zoom
                // widget, no axes and no user interactions.
                ReadOnly = true;
                ShowZoomWidget = false;
                ShowAxes = false;
                AllowedInteractions = eUserInteraction.None;
            }
            
            SubscribeEvents( _isEditor, _enableEditorFeatures, _allowRendering );
        }

        private void OnInspectorSelectionChange( List<object> _hiTargets)
        {
            // selectedItems is a lazy query over _hiTargets. Any, the foreach and ToList each
            // re-run it, picking out ICanvasItemInspectable targets and taking their CanvasItem.
            IEnumerable<CanvasItem> selectedItems = _hiTargets.Where(_obj => _obj is ICanvasItemInspectable)
                .Select(_item => ((ICanvasItemInspectable)_item).CanvasItem );
                    
            // Old highlights are cleared before new ones are set, so an item in both sets ends up
            // highlighted. For example, going from {A,B} to {B,C} leaves B and C highlighted and A
            // cleared.
            if ( m_inspectorHighlightItems?.Any() == true )
            {
                foreach ( CanvasItem item in m_inspectorHighlightItems )
                {
                    item.IsInspectorHighlighted = false;
                }
            }

            // If nothing inspectable is selected, the old flags are already cleared but
            // m_inspectorHighlightItems keeps the old list, so the next call clears those items
            // again with no effect.
            if ( selectedItems.Any() )
            {
                foreach ( CanvasItem item in selectedItems )
                {
                    item.IsInspectorHighlighted = true;
                }
                m_inspectorHighlightItems = selectedItems.ToList();
            }
        }

        private void CanvasPlaybackChanged()
        {
            // Any playback change discards accumulated deltas.
            ResetDeltas();
        }

        private void UpdateInvokableProcesses()
        {
            // Calls UpdateInvokableProcess on each IInvokableProcess item, in list order.
            IEnumerable<CanvasItem> invokeProcessItems = m_allItemsInCanvas.Where(_item => _item is IInvokableProcess);
            foreach ( var invokeProcessItem in invokeProcessItems )
            {
                (invokeProcessItem as IInvokableProcess)?.UpdateInvokableProcess();
            }
        }

        // Only instantiates if the settings are _not_ disabled.
        public void InitSmartGuides(SmartGuideSettings _settings)
        {
            // The manager is created at most once, and only when guides or rulers are enabled.
            // Later calls with both disabled do not remove it, but still update its settings and
            // reset it.
            if ( _settings.EnableGuides || _settings.EnableRulers )
            {
                if ( m_smartGuide == null )
                {
                    m_smartGuide = new SmartGuideManager(this, WindowInterface, _settings, this);
                    AddGadget(m_smartGuide.RenderOverlay);
                }
            }

            if ( m_smartGuide != null )
            {
                m_smartGuide.Settings = _settings;
                m_smartGuide.Reset();
            }
            
            // Move the zoom widget to be below the rulers
            if ( m_zoomWidget != null)
            {
                // With rulers on, the zoom widget sits 17 pixels down, below them; otherwise it
                // uses DEFAULT_RESIZE_ROTATE_THICKNESS.
                m_zoomWidget.Top = _settings.EnableRulers ? new GUIAlignmentInput(17f, eGUIAlignmentMode.Pixel) : new GUIAlignmentInput(DEFAULT_RESIZE_ROTATE_THICKNESS, eGUIAlignmentMode.Pixel);
            }
        }
        
        private void CanvasItemDeselected(CanvasItem _item, bool _selected)
        {
            // Close the toolbox if the deselected item is the last selected item
            if ( SelectionsWithoutDestroyed.Count == 0 )
            {
                CloseToolbox(); 
            }
        }

        private void PreferencesChanged( List<string> _changed )
        {
            // The delay is applied only when the overlap timer exists. Reset then restarts it with
            // the new duration.
            if ( m_overlapTimer != null && _changed.Contains( "cloud.Sequences.Overlap Selection Delay" ) )
            {
                int delay = PreferencesManager.Get<int>( "cloud.Sequences.Overlap Selection Delay" );
                m_overlapTimer.Duration = delay;
                m_overlapTimer.Reset();
            }

            if ( _changed.Contains( "machine.Sequences.InspectorSelectionColour" ) )
            {
                InspectorSelectColour = PreferencesManager.Get<Colour>( "machine.Sequences.InspectorSelectionColour" );
            }
        }

        private void GizmoToggled( int _key, bool _enabled )
        {
            // Any extension gizmo toggle, whatever its key or state, just requests a redraw.
            RequireRenderEditor = true;
        }
        
        private void NewTransformGizmo()
        {
            // Every gizmo uses GetGizmoLocalTransform, so all gizmos share one orientation derived
            // from the selection or hovered item. Changing a gizmo's mode pushes that mode back to
            // the toggle tool.
            TransformGizmo2D gizmo2D = new TransformGizmo2D( "sequence_viewport_gizmo" );
            gizmo2D.LocalSpaceFunc = GetGizmoLocalTransform;
            gizmo2D.OnGizmoChanged.DoEveryTime( _mode =>
            {
                m_toggleTransformGizmosTool.SetCurrentGizmo(_mode);
                RequireRenderEditor = true;
            } );
            TransformGizmoList.Add( gizmo2D );
        }

        // NOTE - CanvasItem defines a parallel implementation of this in CanvasItem.cs, a lot of the special cases in here are ignored/undefined there
        
        /// true if val returned true
        public bool TraverseItems( Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem = null, bool _allowNesting = true )
        {
            // The lambda is declared as null first so its body can call itself recursively.
            Func<ICanvasElement, bool> traverse = null;
            traverse = _p =>
            {
                if ( _p.ChildElements == null )
                    return false;

                // ToList snapshots the children, so the callbacks can change ChildElements without
                // breaking this loop.
                foreach ( ICanvasElement child in _p.ChildElements.ToList() )
                {
                    // For each item: _preitem runs first, then the item's own TraverseItems, then
                    // _postitem. The first true from any of them stops the whole walk and returns
                    // true. For example, if _preitem is true on the second child, the third child
                    // is never visited.
                    if ( child is CanvasItem item )
                    {
                        if ( _preitem != null && _preitem( item ) )
                            return true;

                        // Only traverse into the item if the item is of the true type CanvasItem - a derived type will likely
                        // be behaving differently e.g. not showing / moving children when GUIItems are off
                        if ( item.GetType() != typeof(CanvasSequence) && item.TraverseItems( _preitem, _postitem, true ) )
                            return true;

                        if ( _postitem == null || !_postitem( item ) )
                            continue;

                        return true;
                    }

                    // Non-item CanvasSequence elements are skipped too. Other non-item elements
                    // are walked, and a true result from inside them also ends the traversal.
                    if ( child.GetType() == typeof( CanvasSequence ) )
                        continue;

                    if ( traverse(child) )
                        return true;
                    
                }

                return false;
            };
            return traverse( this );
        }

        private void PostUpdateRootTransforms()
        {
            // Calculate rootmatrix
            if ( PushRootTransformMatrix && ( RootScaleX != 1 || RootScaleY != 1 || RootRotation != 0 || RootOriginX != 0 || RootOriginY != 0 ) )
            {
                Matrix4 scale = Matrix4.CreateScale( RootScaleX, RootScaleY, 1 );
                Matrix4 rotation = Matrix4.CreateRotationZ( MathHelper.DegreesToRadians( -RootRotation ) );
                Matrix4 originTransform = Matrix4.CreateTranslation( -RootScaledOriginX, -RootScaledOriginY, 0 );
                Matrix4 originInverse = Matrix4.CreateTranslation( RootScaledOriginX, RootScaledOriginY , 0 );

                m_rootMatrix = scale * (originTransform * rotation * originInverse);
            }

            RebuildAllItemsInCanvas();
            
            // Update the bounds after the root properties are computed
            UpdateGlobalBounds();
        }

        public SequenceCanvas GetTopLevelCanvas()
        {
            // Follows the ParentItemIfNested chain upward until it reaches a canvas that is not
            // nested.
            if ( ParentItemIfNested != null )
                return ParentItemIfNested.Canvas.GetTopLevelCanvas();

            return this;
        }

        public Matrix4? GetMatrix()
        {
            // Nested canvases report the top-level canvas's matrix, not one of their own.
            if ( ParentItemIfNested != null )
                return ParentItemIfNested.Canvas.GetMatrix();

            // only return if the matrix has been set
            if ( !PushRootTransformMatrix || ( RootScaleX == 1 && RootScaleY == 1 && RootRotation == 0 && RootOriginX == 0 && RootOriginY == 0  ) )
                return null;
            
            return m_rootMatrix;
        }
        
        public rect GetScreenRect()
        {
            // As with GetMatrix, a nested canvas reports the screen rectangle of its parent's
            // canvas chain.
            if ( ParentItemIfNested != null )
                return ParentItemIfNested.Canvas.GetScreenRect();

            return ScreenCanvasRect;
        }

        private bool IsShowingViewportGizmo()
        {
            // Requires a gizmo list, an editable and non-nested canvas, at least one child
            // element, and the extension gizmo switch to be on.
            if (TransformGizmoList != null && !ReadOnly && !NestedSequence)
            {
                if (ChildElements?.Count > 0 && SequenceExtensionManager.IsGizmoEnabled(9))
                {
                    // Show when not doing any mouse input
                    if (m_displayedMouseAction != eUserInteraction.Select)
                    {
                        return true;
                    }

                    // Show when hovering over item
                    if (m_itemUnderCursor != null && !m_itemUnderCursor.Locked && m_itemUnderCursor.Visible && !IsSequencePlaying)
                    {
                        return true;
                    }

                    // Show if there is an item selected
                    IList<CanvasItem> lastSelectedItems = GetSelected();
                    if (lastSelectedItems != null && lastSelectedItems.Count > 0)
                    {
                        // If there is a selection but all of them are deactivated or not visible, hide it
                        if (lastSelectedItems.All(_item => !_item.Visible || _item.Deactivated))
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsShowingMultiSelectOriginGizmo()
        {
            // Counts the unfiltered selection. Two selected items, one of them locked, still show
            // this gizmo, while ToggleMultiSelectOriginGizmos counts only one and does nothing.
            return OriginSelectGizmo != null && GetSelected().Count > 1;
        }

        public void MakeToolboxAttached()
        {
            // The force-detach flag is set only while a toolbox is open, but the remembered
            // location is cleared in every case.
            if (ActiveToolbox != null)
            {
                m_toolboxForceDetach = true;
            }

            m_lastToolboxLocation = null;
        }

        /// <summary>Opens the toolbox beside _item, attached to it, unless one is open.</summary>
        public void OpenToolbox(CanvasItem _item)
        {
            // At most one toolbox exists at a time; a second call while one is open does nothing.
            if (ActiveToolbox != null || !CanvasWindowsEnabled)
                return;

            ActiveToolbox = new CanvasItemToolboxWindow(this);
            ActiveToolbox.Initialise(WindowInterface);
            ActiveToolbox.ActivateAtMouse(null, false, WindowInterface.FindContainingDesktop(this));
            ActiveToolbox.AttachedTo = _item;
        }

        public void CloseToolbox()
        {
            if (ActiveToolbox != null)
            {
                // The window is closed with the Cancel reason and the reference cleared, so the
                // next OpenToolbox can create a new window.
                ActiveToolbox.Close(eWindowCloseReason.Cancel);
                ActiveToolbox = null;
            }
        }

        public LocalSpaceTransform GetGizmoLocalTransform()
        {
            // With nothing selected and nothing hovered, a default-constructed transform is
            // returned.
            LocalSpaceTransform lastSelectedItemLocalSpace = new LocalSpaceTransform();
            IList<CanvasItem> lastSelectedItems = GetSelected();
            // Use the hovered item if nothing is selected
            if (lastSelectedItems == null || lastSelectedItems.Count == 0)
            {
                // The hovered item is used here even if locked or hidden, unlike
                // UpdateViewportGizmo, which requires it to be unlocked and visible.
                if(m_itemUnderCursor == null) return lastSelectedItemLocalSpace;
                m_itemUnderCursor.GetAxes(out lastSelectedItemLocalSpace.XAxisDirection, out lastSelectedItemLocalSpace.YAxisDirection);
                lastSelectedItemLocalSpace.ScaleX = m_itemUnderCursor.LocalVars.ScaleX;
                lastSelectedItemLocalSpace.ScaleY = m_itemUnderCursor.LocalVars.ScaleY;
            }
            // If multiple selection reset the orientation
            else if (lastSelectedItems.Count > 1)
            {
                // A multi-selection uses fixed axis directions of 0 and 270 with unit scale, so
                // the gizmo does not follow any single item. The selection is unfiltered here, so
                // two selected items, one locked, take this branch.
                lastSelectedItemLocalSpace.XAxisDirection = 0;
                lastSelectedItemLocalSpace.YAxisDirection = 270;
                lastSelectedItemLocalSpace.ScaleX = 1;
                lastSelectedItemLocalSpace.ScaleY = 1;
            }
            else if (lastSelectedItems.Count == 1)
            {
                lastSelectedItems[0].GetAxes(out lastSelectedItemLocalSpace.XAxisDirection, out lastSelectedItemLocalSpace.YAxisDirection);
                lastSelectedItemLocalSpace.ScaleX = lastSelectedItems[0].LocalVars.ScaleX;
                lastSelectedItemLocalSpace.ScaleY = lastSelectedItems[0].LocalVars.ScaleY;
            }

            return lastSelectedItemLocalSpace;
        }

        public eViewportSpace GetTransformGizmoViewportSpace()
        {
            // Global when orientation is set to Global or when there are multiple items selected
            IList<CanvasItem> lastSelectedItems = GetSelected();
            // Indexes the first gizmo directly, relying on the constructor having created it. A
            // selection of two or more items forces Global whatever that gizmo's setting is.
            if(TransformGizmoList[0].CurrentSpace == eViewportSpace.Global || (lastSelectedItems != null && lastSelectedItems.Count > 1)) return eViewportSpace.Global;

            return eViewportSpace.Local;
        }

        public void UpdateViewportGizmo()
        {
            if (TransformGizmoList == null)
            {
                return;
            }

            // Only unlocked, active, visible selected items get gizmos; all others are ignored for
            // placement.
            List<CanvasItem> lastSelectedItems = GetSelected().Where(i => !i.Locked && !i.Deactivated && i.Visible).ToList();

            // If no tracks are selected, check if Viewport Gizmo is still dragged to show it at the last dragged position
            if (!lastSelectedItems.Any())
            {
                // With no usable selection, the hovered item's GlobalBounds become m_selectedArea.
                // Otherwise nothing is updated and no redraw is requested.
                if (m_itemUnderCursor != null && !m_itemUnderCursor.Locked && m_itemUnderCursor.Visible)
                {
                    m_selectedArea = m_itemUnderCursor.GlobalBounds;
                }
                else
                {
                    return;
                }
            }
            
            // Also stops when there are selected items but m_selectedArea has not been set yet.
            if (m_selectedArea == null) return;

            if (lastSelectedItems.Count > 1)
            {
                // Single origin 
                if(OriginSelectGizmo.CurrentOriginMode == MultiSelectOriginMode.GroupOrigin)
                {
                    // Group-origin mode uses one gizmo at the centre of the selected bounds and
                    // trims the rest.
                    var point = GetSelectedBounds().Centre();
                    TransformGizmoList[0].SetPosition(point.x, point.y);
                    if (TransformGizmoList.Count > 1)
                    {
                        m_gizmoToAxes.Clear();
                        TransformGizmoList.RemoveRange(1, TransformGizmoList.Count - 1);
                    }
                }
                // Multi origins
                else
                {
                    // One gizmo per filtered item, placed at the item's origin after
                    // TransformGlobalToChild. For example, 4 existing gizmos and 3 items
                    // reposition gizmos 0 to 2 and remove the fourth, while 1 existing gizmo and 3
                    // items add two new ones.
                    int index = 0;
                    foreach (CanvasItem currentItem in lastSelectedItems)
                    {
                        float posX = currentItem.OriginX;
                        float posY = currentItem.OriginY;
                        currentItem.TransformGlobalToChild(ref posX, ref posY);
                        // Gizmos are added on demand so there is one per filtered selected item.
                        // Extra gizmos from a larger earlier selection are removed afterwards.
                        if (TransformGizmoList.Count - 1 < index)
                        {
                            NewTransformGizmo();
                        }

                        TransformGizmoList[index].SetPosition(posX, posY);
                        index++;
                    }

                    if (TransformGizmoList.Count > index)
                    {
                        m_gizmoToAxes.Clear();
                        TransformGizmoList.RemoveRange(index, TransformGizmoList.Count - index);
                    }
                }
            }
            else
            {
                // Selected or hovered item
                CanvasItem currentItem = lastSelectedItems.Count == 0 ? m_itemUnderCursor : lastSelectedItems[0];

                if (currentItem != null)
                {
                    // Update position
                    float posX = currentItem.OriginX;
                    float posY = currentItem.OriginY;
                    currentItem.TransformGlobalToChild(ref posX, ref posY);
                    TransformGizmoList[0].SetPosition(posX, posY);
                }

                // A single target keeps only the first gizmo and drops any left over from an
                // earlier multi-origin selection.
                if (TransformGizmoList.Count > 1)
                {
                    m_gizmoToAxes.Clear();
                    TransformGizmoList.RemoveRange(1, TransformGizmoList.Count - 1);
                }
            }
            RequireRenderEditor = true;
        }

        public void ToggleMultiSelectOriginGizmos()
        {
            // Needs at least two unlocked, active, visible selected items, matching what
            // UpdateViewportGizmo would place.
            if (OriginSelectGizmo == null) return;
            if (GetSelected().Where(i => !i.Locked && !i.Deactivated && i.Visible).ToList().Count < 2) return;

            // Flips between group origin and individual origins; any mode other than GroupOrigin
            // switches to GroupOrigin.
            if (OriginSelectGizmo.CurrentOriginMode == MultiSelectOriginMode.GroupOrigin)
            {
                OriginSelectGizmo.SelectMode(OriginSelectButton.IndividualOrigins);
            }
            else
            {
                OriginSelectGizmo.SelectMode(OriginSelectButton.GroupOrigin);
            }
        }
    }
}
