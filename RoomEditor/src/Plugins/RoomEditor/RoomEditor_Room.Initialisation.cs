/*
 * Sets up and tears down the room editor's canvas gadget and draws its selection overlays. The
 * constructor adds toolbar buttons to the zoom widget when there is one. It hooks window-manager,
 * mouse, keyboard, drag-drop, inspector and settings events, and builds an internal container
 * holding the grid plus an overlay container. Initialise must follow construction: it stores the
 * owning module, finds the status-bar labels and sets up smart guides and room effects. Destroy
 * removes the global registrations made here. Three lists of selected-item gadgets (selections,
 * property items and inspector highlights) are shared between the inspector handlers and the
 * overlay renderer.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences.Helpers;
using SolbeTec.Utils;
using KeyboardShortcutManager = SolbeTec.KeyboardShortcuts.KeyboardShortcutManager;
using System.Runtime.InteropServices;
using SolbeTec.Graphics;
namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditor_Room : PanArea, ISmartGuideClient
	{
		internal List<RoomEditor_Layer> RoomLayerGadgets { get; private set; } = new List<RoomEditor_Layer>();
		
		public WeakEventStruct<KeyDownCallback> OnRoomKeyDown = new WeakEventStruct<KeyDownCallback>();
		public WeakEventStruct<RoomEditorModule.RoomSelectionChanged> OnItemSelectionChange = new WeakEventStruct<RoomEditorModule.RoomSelectionChanged>();
		
		/// <summary>
		/// Current selection; OverlayContainer_Render draws these after the property items and,
		/// when more than one is selected, frames their combined bounds.
		/// </summary>
		private List<RoomEditor_SelectedItem> m_selections = new List<RoomEditor_SelectedItem>();
		private List<RoomEditor_SelectedItem> m_properties = new List<RoomEditor_SelectedItem>();
		/// <summary>
		/// Highlights mirroring the inspector's multi-selection; InspectorSelectionChange rebuilds
		/// this list and the overlay draws it in the inspector select colour.
		/// </summary>
		private List<RoomEditor_SelectedItem> m_highlightItems = new List<RoomEditor_SelectedItem>();
		private TextureRef[] m_roomRTs = new TextureRef[ 2 ];
		
		
		public bool PreviewFilters { get; set ; } = true;
		internal bool CheckEffectLayers { get; set; } = true;
		
		private rect m_roomRenderRect = new rect();
		
		private string[] RotatedScaleCursors = new [] { "cursor_scale_r0", "cursor_scale_r45", "cursor_scale_r90", "cursor_scale_r135" };
		
		[CSS("mouse_status_colour_in", "The mouse position status bar label colour when within room bounds", _mode: eCSSMode.Style)]
		public Colour MousePosLabelColourInBounds { get; set; } = Colour.White;
		
		[CSS("mouse_status_colour_out", "The mouse position status bar label colour when outwith room bounds", _mode: eCSSMode.Style)]
		public Colour MousePosLabelColourOutBounds { get; set; } = Colour.Gray;
		
		protected int m_cursorID = -1;
		protected string m_cursorName = "";
		protected point m_lastMousePos = new point();
		private Guid m_undoActionId = Guid.Empty;
		/// <summary>
		/// The four drag helpers share grid-snap settings, which
		/// UpdateInteractionHelperGridSettings copies from RoomGrid.
		/// </summary>
		private MouseInteractionsHelper m_scaleHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Scaling);
		private MouseInteractionsHelper m_translateHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Translating);
		private MouseInteractionsHelper m_rotateHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Rotating);
		private MouseInteractionsHelper m_frameResizeHelper = new MouseInteractionsHelper_FrameResizing();
		
		/// <summary>
		/// Builds the toolbar, event hooks and child containers; Initialise still has to be called
		/// before the status labels, smart guides and room effects exist.
		/// </summary>
		public RoomEditor_Room()
		:base()
		{	
			UseMiniZoomWidget = false;
			ShowZoomWidget = true;
			ShowViewIcon = "icon_IDE_viewshow.png";
			PlayAnimationIcon = "IDE_Toolbar\\icon_IDE_play.png";
			PauseAnimationIcon = "Buttons\\icon_IDE_paused.png";
			SelectFromAnyLayerIcon = "icon_RE_anylayer.png";
			m_texLine = TextureManager.Load( GUIStyle.ResolveGUIPath( LineTextureName ) );
			ResizeThickness = GUIMeasurement.DpiPixels( 6 );
			RotateThickness = GUIMeasurement.DpiPixels( 6 );
		    RotateOrigin = new GUIStyle();
			RotateOrigin_StyleName = "roomeditor_room_rotate";
			
			MousePosLabelColourInBounds = Colour.White;
			MousePosLabelColourOutBounds = Colour.Gray;

			Type = "roomeditor_room";
			
			StyleName = "room_editor_room";
			
			// The toolbar buttons are created only when a zoom widget exists; otherwise their
			// fields stay null.
			if( ZoomWidget != null )
			{
				m_showview = ZoomWidget.AddToolButton(ShowViewIcon, "show_view", "RoomEditor_ShowViews", true) as ToggleButton;
				Button playanimation = ZoomWidget.AddToolButton(PlayAnimationIcon, "play_animation", "RoomEditor_PlayAnimation", true);
				
				m_selectanylayer = ZoomWidget.AddToolButton(SelectFromAnyLayerIcon, "any_layer_select", "RoomEditor_SelectFromAnyLayer", true) as ToggleButton;
				if(m_selectanylayer != null)
				{
					UpdateSelectAnyLayerTooltip();
				}

				if ( playanimation != null )
				{
					playanimation.UpIcon = PlayAnimationIcon;
					playanimation.DownIcon = PauseAnimationIcon;
				}

				if( m_showview != null )
				{
					// The saved ShowViews state is applied after the handler is attached, so the
					// handler is already registered when Pressed is set.
					m_showview.OnButtonStateChange.DoEveryTime( (_active) => UpdateRoomViews() );
					m_showview.Pressed = RoomEditorModule.RoomEditorSettings.ShowViews;
				}

				m_showUINodes = m_zoomWidget.AddToolButton(null, "ui_show_nodes", "RoomEditor_ShowUINodes", true) as ToggleButton;
				m_showUINodes.StyleName = "roomui_shownodes_icon";
				m_showUINodes.Pressed = RoomEditorModule.RoomEditorSettings.UIShowNodeOutlines;
				// Each toggle writes the node-outline preference and saves the user preferences at
				// once, so the choice persists without a separate save.
				m_showUINodes.OnButtonStateChange.DoEveryTime( (_active) =>
				{
					PreferencesManager.Set<bool>( "cloud.Room Editor.UILayers.nodeOutlines", _active );
					PreferencesManager.Save("${user_directory}", true);
				});
				// Disabled while the project has no room UI.
				m_showUINodes.RequestDisabled = !RoomUIMan.ProjectHasRoomUI;

				{
					RoomUICanvasPreviewSettingsGadget settingsGadget = new RoomUICanvasPreviewSettingsGadget( RoomEditorModule.UICanvasPreviewSettings, this );
					// Opening the settings popup turns the preview on and presses the button; the
					// open callback reads m_uiCanvasSettingsButton, which this call assigns before
					// any popup can open.
					m_uiCanvasSettingsButton = m_zoomWidget.AddSettingsToolButton( "roomui_preview_toggle_icon", "ui_canvas_settings", "RoomEditor_UICanvasPreviewTT", true, settingsGadget, 
						(_settings,_toolId) =>
						{
							RoomEditorModule.UICanvasPreviewSettings.PreviewEnabled = true;
							m_uiCanvasSettingsButton.Pressed = true;
							settingsGadget.OnSettingsOpened();
						}, 
						(_settings,_toolId) =>
						{
							settingsGadget.OnSettingsClosed();
						}) as ToggleButton;
					ShowUICanvasSettingsButton( RoomUIMan.ProjectHasRoomUI );
					m_uiCanvasSettingsButton.Pressed = RoomEditorModule.UICanvasPreviewSettings.PreviewEnabled;
					// Clicks copy the button state into the preview setting, and
					// OnUIPreviewSettingsChange copies it back the other way, so the two stay in
					// step from either side.
					m_uiCanvasSettingsButton.OnButtonClick.DoEveryTime( () =>
					{
						RoomEditorModule.UICanvasPreviewSettings.PreviewEnabled = m_uiCanvasSettingsButton.Pressed;
					});
					RoomEditorModule.UICanvasPreviewSettings.OnSettingsChange.DoEveryTime( OnUIPreviewSettingsChange );
				}
			}
			
			// Registrations are kept so Destroy can remove them; the focus handler is removed by
			// delegate instead.
			m_registration_OnPostLayout_UpdateStatusBar = WindowManager.OnPostLayout.DoEveryTime(OnPostLayout_UpdateStatusBar);
			m_registration_Room_PostInput = WindowManager.OnPostInput.DoEveryTime(Room_PostInput);
			WindowManager.OnFocusChange.DoEveryTime(Room_FocusChange);
			m_registration_Room_EffectProcess =  WindowManager.OnProcess.DoEveryTime(Room_EffectProcess);
			
			OnPreviewDropTarget.DoEveryTime(Room_PreviewDropTarget);
			OnWillAcceptDragGadget.DoEveryTime(Room_WillAcceptDragGadget);
			OnGadgetDropped.DoEveryTime(Room_OnGadgetDropped);
			OnMouseDown.DoEveryTime(Room_MouseDown);
			OnMouseUp.DoEveryTime(Room_MouseUp);
			OnMouseLeftDoubleClick.DoEveryTime(Room_LeftDoubleClick);
			OnMouseOver.DoEveryTime(Room_MouseOver);
			OnMouseMove.DoEveryTime(Room_MouseMove);
			
			OnEnter.DoEveryTime(Room_MouseEnter);
			OnLeave.DoEveryTime(Room_MouseLeave);
			OnFocus.DoEveryTime(Room_OnFocus);
			
			OnKeyDown.DoEveryTime(Room_KeyDown);
			OnInvalidGadgetDropped.DoEveryTime(Room_InvalidGadgetDropped);
			
			InternalContainer = new GUIBase( "room_internalcontainer" );
			InternalContainer.Left = GUIMeasurement.NativePixels( 0 );
			InternalContainer.Top = GUIMeasurement.NativePixels( 0 );
			InternalContainer.HandleMouseEvents = false; //Don't let the container handle mouse events...
			InternalContainer.OnLayoutUpdate.DoEveryTime(InternalContainer_LayoutUpdated);
			
			RoomGrid = new RoomEditor_Grid( ZoomWidget );
			InternalContainer.AddGadget( RoomGrid, -1 );

			OnPostRender.DoEveryTime(Room_PostRender);
			AddChildGadget( InternalContainer, -1 );
			
			OverlayContainer = new GUIBase("Room_OverlayContainer");
			// Mouse events are not handled by the overlay, so clicks over drawn selections still
			// reach the room's own handlers.
			OverlayContainer.HandleMouseEvents = false;
			OverlayContainer.OnRender.DoEveryTime(OverlayContainer_Render);
			AddGadget(OverlayContainer, 0);
			
			RoomEditorModule.OnSettingsChanged.DoEveryTime(Room_PreferencesUpdated);
			OnLayoutUpdate.DoEveryTime(OnLayoutUpdated);
			
			// Static flag, so the clipboard-release command is added to Command only once, however
			// many room editors are created.
			if(!ms_commandsInitialised)
			{
				ms_commandsInitialised = true;
				CommandCall_NoReturn commandReleaseClipboardSelection = new CommandCall_NoReturn( ReleaseClipboardSelection );
				Command.add( commandReleaseClipboardSelection, "release_clipboard", "close_project_layout", "release the room editor clipboard on closing the project" );
			}

			InspectorManager.OnInspectorMultiSelectionChange.DoEveryTime( InspectorSelectionChange );
			InspectorManager.OnInspectorMultiSelectionRemoved.DoEveryTime( InspectorMultiTargetRemoved );
			
		}

	    /// <summary>
	    /// Keeps the toggle in line with the shared preview settings and redraws because the
	    /// preview output changes.
	    /// </summary>
	    private void OnUIPreviewSettingsChange( RoomUICanvasPreviewSettings _settings )
	    {
		    if( m_uiCanvasSettingsButton != null )
		    {
			    m_uiCanvasSettingsButton.Pressed = _settings.PreviewEnabled;
		    }
		    RequireRender = true;
	    }

	    private void UpdateSelectAnyLayerTooltip()
	    {
		    // If the shortcut has no caption, the tooltip gets no localisation arguments instead
		    // of a hold-key prompt.
		    string hotkeyName = KeyboardShortcutManager.GetHotkeyByName( "Select From Any Layer" )?.Caption;
		    string[] locArgs = string.IsNullOrEmpty( hotkeyName ) ? new string[] { } : new string[] { Language.GetString( "RoomEditor_SelectFromAnyLayer_HoldPrompt", hotkeyName ) };
		    m_selectanylayer.ToolTipCaption = "RoomEditor_SelectFromAnyLayer";
		    m_selectanylayer.ToolTipLocalisationArguments = locArgs;
	    }

	    private void InspectorSelectionChange( List<object> _targets )
	    {
		    List<GMRItem> targetsAsGmrItems = _targets.Where( _obj => _obj is GMRItem ).Select( _item => _item as GMRItem ).ToList();

		    // Every previous highlight is copied here and destroyed after the loop; highlights for
		    // the current targets are created fresh from the filtered GMRItem list.
		    List<RoomEditor_SelectedItem> toRemove = m_highlightItems.ToList();
		    bool dirty = false;

		    m_highlightItems.Clear();
		    
		    foreach( GMRItem item in targetsAsGmrItems )
		    {
			    RoomEditor_SelectedItem found = m_highlightItems.Find( _sitem=> _sitem.Tag == item );
			    if( found == null )
			    {
				    RoomEditor_SelectedItem newHighlight = CreateSelectedItem( item, OwnerModule );
				    m_highlightItems.Add( newHighlight );
				    dirty = true;
			    }
			    else
			    {
				    m_highlightItems.Add( found );
				    toRemove.Remove( found );
				    dirty = true;
			    }
		    }

		    foreach( RoomEditor_SelectedItem sitem in toRemove )
		    {
			    sitem.Destroy();
		    }

		    // dirty is set only when at least one GMRItem target was processed.
		    RequireRender |= dirty;
	    }

	    /// <summary>
	    /// When one target leaves the inspector's multi-selection, the remaining targets of the
	    /// same kind are reselected, but only if the removed object belongs to the bound room and
	    /// something is left.
	    /// </summary>
	    private void InspectorMultiTargetRemoved( object _removedItem, IList<object> _targets )
		{
			GMRItem removedAsItem = _removedItem as GMRItem;
			GMRLayer removedAsLayer = _removedItem as GMRLayer;

			if( removedAsItem != null )
			{
				if( removedAsItem.OwnerRoom == BoundRoom )
				{
					List<ResourceBase> remainingItems = _targets.Where( _o => _o is GMRItem ).Select( _i=> (ResourceBase)_i ).ToList();
					if( remainingItems.Any() )
					{
						SelectItems( remainingItems, false );
					}
				}
			}
			else if ( removedAsLayer != null )
			{
				if( removedAsLayer.OwnerRoom == BoundRoom )
				{
					List<GMRLayer> remainingItems = _targets.Where( _o => _o is GMRLayer ).Select( _i=> (GMRLayer)_i ).ToList();
					if( remainingItems.Any() )
					{
						SelectLayers( new ResourceList<GMRLayer>( remainingItems ) );
						// Layers are also passed back to the inspector, whereas items are only
						// reselected.
						InspectorManager.InspectMultiple( remainingItems );
					}
				}
			}
		}
		
		/// <summary>
		/// Call after grid settings change so scaling, frame resizing, moving and rotating all snap
		/// to the same spacing.
		/// </summary>
		private void UpdateInteractionHelperGridSettings()
		{
			RoomEditor_Grid grid = RoomGrid;
			
			m_scaleHelper.SnapToGrid = grid.SnapToGrid;
			m_frameResizeHelper.SnapToGrid = grid.SnapToGrid;
			m_translateHelper.SnapToGrid = grid.SnapToGrid;
			m_rotateHelper.SnapToGrid = grid.SnapToGrid;
			
			m_scaleHelper.GridSnapX = grid.XSpacing;
			m_frameResizeHelper.GridSnapX = grid.XSpacing;
			m_translateHelper.GridSnapX = grid.XSpacing;
			m_rotateHelper.GridSnapX = grid.XSpacing;
			
			m_scaleHelper.GridSnapY = grid.YSpacing;
			m_frameResizeHelper.GridSnapY = grid.YSpacing;
			m_translateHelper.GridSnapY = grid.YSpacing;
			m_rotateHelper.GridSnapY = grid.YSpacing;
		}
		
		/// <summary>
		/// The first call only records the absolute content rect. Later calls turn any shift of its
		/// origin into a scroll change divided by ClipScale. For example, x moving from 100 to 80
		/// with ClipScale 2 gives delta 20, and the horizontal scroll value drops by 10.
		/// </summary>
		private void OnLayoutUpdated( bool _updated, rect _contentArea, rect _clip )
		{
			if( m_absContentArea == null )
			{
				m_absContentArea = AbsoluteContentRect.Clone();
				return;
			}

			//Horizontal Panning
			float delta = m_absContentArea.x - AbsoluteContentRect.x;
			if( delta != 0 )
			{
				Scroll( eGUIDirection.Horizontal, HorizontalScrollValue - delta / m_layout.ClipScale );
				m_absContentArea.x = AbsoluteContentRect.x;
			}

			//Vertical panning
			delta = m_absContentArea.y - AbsoluteContentRect.y;
			if( delta != 0 )
			{
				Scroll( eGUIDirection.Vertical, VerticalScrollValue - delta / m_layout.ClipScale );
				m_absContentArea.y = AbsoluteContentRect.y;
			}
		}
		
		/// <summary>
		/// Labels are looked up by name in the root panel, so they stay null if the panel lacks
		/// them.
		/// </summary>
		public void Initialise(RoomEditorModule _room, GUIBase _rootpanel)
		{
			OwnerModule = _room;
			m_mousePosStatus = _rootpanel.FindGadget<Label>("mouse_pos", true);
			m_mousePosGridStatus = _rootpanel.FindGadget<Label>( "mouse_grid_pos", true );
			m_layerStatus = _rootpanel.FindGadget<Label>("layer_info", true);
			
			InitSmartGuides(RoomEditorModule.RoomEditorSettings.SmartGuidePrefs);
			InitRoomEffects();
		}

		/// <summary>
		/// The guide manager is created only when guides or rulers are enabled. Once created it is
		/// kept even if both are later switched off, and it then just takes the new settings and is
		/// reset. Its overlay is inserted before the last child gadget.
		/// </summary>
		private void InitSmartGuides(SmartGuideSettings _settings)
		{
			if( _settings.EnableGuides || _settings.EnableRulers )
			{
				if( m_smartGuide == null )
				{
					m_smartGuide = new SmartGuideManager(this, WindowInterface, _settings, this);
					AddGadget( m_smartGuide.RenderOverlay, Gadgets.Count-1 );
				}
			}
			
			if( m_smartGuide != null )
			{
				m_smartGuide.Settings = _settings;
				m_smartGuide.Reset();
			}

			if( m_zoomWidget != null )
			{
				// With rulers on, the zoom widget drops to 17 pixels and the centre-fit margin
				// becomes 17; without them it is 10 pixels and 0.
				m_zoomWidget.Top = _settings.EnableRulers ? new GUIMeasurement( 17, eGUIMeasurementMode.Pixel ) : new GUIMeasurement( 10, eGUIMeasurementMode.Pixel );
				CentreFitMargin = _settings.EnableRulers ? 17 : 0;
			}	
		}
		
		/// <summary>
		/// Removes every global registration made in the constructor before base teardown, and
		/// frees the rotate-origin style, room effects and line texture.
		/// </summary>
		public override void Destroy()
		{
			m_registration_OnPostLayout_UpdateStatusBar?.Remove();
			m_registration_Room_PostInput?.Remove();
			
			WindowManager.OnFocusChange.Remove(Room_FocusChange);
			m_registration_Room_EffectProcess?.Remove();
			
			RoomEditorModule.OnSettingsChanged.Remove(Room_PreferencesUpdated);
			
			InspectorManager.OnInspectorMultiSelectionChange.Remove( InspectorSelectionChange );
			InspectorManager.OnInspectorMultiSelectionRemoved.Remove( InspectorMultiTargetRemoved );

			RoomEditorModule.UICanvasPreviewSettings.OnSettingsChange.Remove( OnUIPreviewSettingsChange );
			RotateOrigin.Destroy();
			DisposeRoomEffects();
			m_texLine?.Dispose();
			
			//Clear out cursor on closing room editor
			ChangeCursor(eRoomMouseAction.None);
			
			// Listeners are cleared so external subscribers are not called on a destroyed room.
			OnItemSelectionChange.ClearListeners();	
			
			OnKeyDown.ClearListeners();	
			
			base.Destroy();
		}
		
		/// <summary>
		/// Any object that is not a GMRoom is ignored and the current binding stays; a room forces
		/// a full property update.
		/// </summary>
		public override void BindModelObject(IChangeable _obj)
		{
			if(_obj is GMRoom newRoom)
			{
				BoundRoom = newRoom;
				
				UpdateProperties(true);
			}
		}
		
		public override void UnbindModelObject()
		{
			BoundRoom = null;
			
			base.UnbindModelObject();
		}
		
		/// <summary>
		/// Serialisation notices are ignored. Updates run for changes on the room, its room
		/// settings, view settings or views, or a layer reporting its "layers" property.
		/// </summary>
		private void Room_OnChanged(object _sender, string _property)
		{
			if("isSerialising" == _property)
				return;
			
			if(_sender == BoundRoom || _sender == BoundRoom?.roomSettings || _sender == BoundRoom?.viewSettings || _sender == BoundRoom?.views || (_sender is GMRLayer && _property == "layers"))
			{
				UpdateProperties();
			}
		}

		/// <summary>
		/// The box is normalised to its top-left corner and absolute size, so it draws whichever
		/// way the mouse was dragged. For example, start (50,80) and end (10,100) give a quad at
		/// (10,80) sized 40 by 20.
		/// </summary>
		private void Room_PostRender(TimeSpan _delta, rect _contentRect)
		{
			//Handle rendering mousedrag selection box
			if(m_multiselectstart != null && m_multiselectend != null)
			{
				Scene.DrawQuad(
				Math.Min( m_multiselectstart.x, m_multiselectend.x ),
				Math.Min( m_multiselectstart.y, m_multiselectend.y ),
				Math.Abs( m_multiselectstart.x - m_multiselectend.x ),
				Math.Abs( m_multiselectstart.y - m_multiselectend.y ),
				RoomEditorModule.RoomEditorSettings.MultiSelectColour );
			}
		}

		//Render selected items into overlay
		private void OverlayContainer_Render(TimeSpan _delta, rect _contentRect)
		{
			// Drawn in this order: property items, selections, group bounds, rotation origin,
			// inspector highlights, then the active tool.
			foreach( RoomEditor_SelectedItem properties in m_properties )
			{
				properties.SelectedItem_Render(_delta, properties.RenderRect);
			}

			foreach( RoomEditor_SelectedItem item in m_selections )
			{
				item.SelectedItem_Render(_delta, item.RenderRect);
			}
			
			float dpiScale = DPIPixelToScreenConversion;
			// Group bounds are only framed for two or more selected items.
			if( m_selections.Count > 1 && Frame.Valid )
			{
				Colour selectedLockedBoundsColour = RoomEditorModule.RoomEditorSettings.SelectedLockedBoundsColour;
				//Draw 2 sets of bounds when we have locked objects present in the selection
				if( selectedLockedBoundsColour != null && selectedLockedBoundsColour.alpha != 0 && m_selections.Any( x => !SelectedItemIsEditable( x ) ) )
				{
					rect bounds = GetSelectedBounds( eGUIArea.Total );
					bounds.Floor();
					rect boundsLocked = GetSelectedBounds( eGUIArea.Total, true );
					boundsLocked.Floor();
					// Both rectangles are floored first, so the locked-inclusive frame is drawn
					// only when it differs by at least a whole pixel.
					if( !boundsLocked.Equals( bounds ) )
					{
						Frame.RenderFrame( boundsLocked.x, boundsLocked.y, boundsLocked.w, boundsLocked.h, selectedLockedBoundsColour, dpiScale );
					}
					Frame.RenderFrame( bounds.x, bounds.y, bounds.w, bounds.h, RoomEditorModule.RoomEditorSettings.SelectedBoundsColour, dpiScale );
				}
				else
				{
					rect bounds = GetSelectedBounds( eGUIArea.Total, true );
					bounds.Floor();
					Frame.RenderFrame( bounds.x, bounds.y, bounds.w, bounds.h, RoomEditorModule.RoomEditorSettings.SelectedBoundsColour, dpiScale );
				}
			}

			//Render the rotation origin around the active selection
			if( m_mouseAction == eRoomMouseAction.Rotate )
			{
				// The drag anchor is converted from room coordinates to overlay coordinates: add
				// the internal container offset, subtract the clip offset, scale, then add the
				// room content and clip origins. For example, anchor x 100, container x 0, clip
				// offset 40, scale 2 gives 120, plus origins 10 and 5 gives 135.
				if( m_dragAnchor != null && RotateOrigin.Frame.Valid && RotateOrigin.Width != null && RotateOrigin.Height != null )
				{
					rect vsr = InternalContainer.RelativeContentRect;
					rect roomSquare = RelativeContentRect;
					rect vcr = RelativeClipRect;

					float anchorX = ( m_dragAnchor.x + vsr.x - Layout.ClipOffsetX ) * Layout.ClipScale;
					float anchorY = ( m_dragAnchor.y + vsr.y - Layout.ClipOffsetY ) * Layout.ClipScale;

					anchorX += roomSquare.x + vcr.x;
					anchorY += roomSquare.y + vcr.y;

					float w = RotateOrigin.Width.ToPixels( this );
					float h = RotateOrigin.Height.ToPixels( this );

					// The marker is centred on the anchor and floored to whole pixels; with
					// several items selected it takes the room's content colour instead of its own
					// style colour.
					RotateOrigin.Frame.RenderFrame( (float)Math.Floor( anchorX - w * 0.5f ), (float)Math.Floor( anchorY - h * 0.5f ), w, h, m_selections.Count > 1 ? ContentColour : RotateOrigin.ContentColour, dpiScale );
				}
			}
			
			foreach( RoomEditor_SelectedItem item in m_highlightItems )
			{
				// The colour is reapplied every frame, so a changed inspector select colour shows
				// up without rebuilding the highlights.
				item.ContentColour = RoomEditorModule.RoomEditorSettings.InspectorSelectColour;
				item.SelectedItem_Render(_delta, item.RenderRect);
			}
			
			// Null-safe, so no tool or no active tool simply draws nothing.
			RoomTools?.ActiveTool?.Render(_delta, _contentRect);
		}
	}
}
