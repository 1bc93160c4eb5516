/*
 * Draws the sequence canvas in layers and keeps track of which canvas items are selected. When the
 * canvas renders itself, RenderAllLayers draws the background (axes and backdrop frame), then the
 * items, grid, plugins and overlays, and draws only the items for embedded or nested sequences.
 * Selection is held in two parallel lists, Selections and SelectionsWithoutDestroyed, which
 * AddToSelection and RemoveFromSelection update together along with the cached selection bounds;
 * SelectItem and DeselectItem then raise events, refresh the viewport gizmo and re-inspect. Edits
 * to the selection run through DoUndoableRecord. Every scale matrix pushed onto Scene here is
 * popped in the same method.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using Textures = SolbeTec.Graphics.TextureManager;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.TextEditor;
using SolbeTec.Utils;

#endregion Using Statements

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	/// <summary>
	/// Represents the canvas element for a sequnce
	/// </summary>
	public partial class SequenceCanvas : global::SolbeTec.GUI.Gadgets.Sequences.Canvas.CanvasArea , global::SolbeTec.GUI.Gadgets.Sequences.ICanvasElement , global::SolbeTec.GUI.ISmartGuideClient
	{
		/// <summary>
		/// Draws the world axes and the backdrop frame behind the items. The axis endpoints span
		/// the visible content in canvas units: the screen size is divided by ClipScale, so with
		/// ClipScale 2 an 800-pixel-wide view covers 400 canvas units starting at ClipOffsetX.
		/// </summary>
		private void RenderLayer_Background(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			if ( ShowAxes && IsGizmoEnabled( global::SolbeTec.Resources.eBuiltinCanvasGizmo.ShowAxes ) )
			{
				float _scale = 1f / Layout.ClipScale;
				float y1 = _contentarea.top + m_layout.ClipOffsetY;
				float y2 = y1 + _contentarea.h * _scale;
				float x1 = _contentarea.left + m_layout.ClipOffsetX;
				float x2 = x1 + _contentarea.w * _scale;
				// Both axis lines are emitted if either one crosses the visible range. For
				// example, y1 = -100 and y2 = 300 straddle zero, so the horizontal axis at y = 0
				// is in view.
				if ( ( y1 < 0f && y2 > 0f ) || ( x1 < 0f && x2 > 0f ) )
				{
					// Four vertices in a line list make two segments: the X axis, then the Y axis.
					var pbAxes = new PrimitiveBuilder < global::SolbeTec.Graphics.VertexFormatXYC >( global::SolbeTec.Graphics.ePrimType.LineList , 4 , "Sequence Axes" );
					pbAxes.AddXYC( x1 , 0f , AxesColor );
					pbAxes.AddXYC( x2 , 0f , AxesColor );
					pbAxes.AddXYC( 0f , y1 , AxesColor );
					pbAxes.AddXYC( 0f , y2 , AxesColor );
					pbAxes.End( true );
				}
			}
			if ( m_backdropStyle != null )
			{
				if ( CanvasSettings?.showBackdrop == true && m_backdropStyle.Frame.Valid )
				{
					// Converts the backdrop size from canvas units to screen pixels so it can be
					// compared with the frame's pixel sizes.
					float width = CanvasSettings.backdropWidth * m_layout.ClipScale;
					float height = CanvasSettings.backdropHeight * m_layout.ClipScale;
					// The frame is skipped when it is smaller than twice the first frame size,
					// which would leave no room for the frame's edges.
					if ( width >= m_backdropStyle.FrameSizes[ 0 ].w * 2 && height >= m_backdropStyle.FrameSizes[ 0 ].h * 2 )
					{
						if ( m_layout.ClipScale != 1f )
						{
							// Undoes the canvas zoom so the frame and its label are drawn in
							// screen pixels, using the already scaled width and height.
							Scene.PushMatrix( Matrix4.CreateScale( 1f / m_layout.ClipScale , 1f / m_layout.ClipScale , 1f ) );
						}
						// Centres the backdrop on the canvas origin, truncated to whole pixels.
						// For example, a width of 1366 gives left = -683.
						float left = -( int )( width * 0.5f );
						float top = -( int )( height * 0.5f );
						if ( Sequence != null )
						{
							// The label sits at the frame's top-left corner and shows the sequence
							// name and the unscaled backdrop size.
							TextRenderer.DrawText(
								Sequence.name + " : " + CanvasSettings?.backdropWidth + "x" + CanvasSettings?.backdropHeight ,
								left + BackdropTextMarginX?.value ?? 0f ,
								top - BackdropTextMarginY?.value ?? 0f ,
								IDE.Font ,
								( global::SolbeTec.Graphics.eFontAlign )8 ,
								( global::SolbeTec.Graphics.eFontAlign )4 ,
								BackdropTextColor ?? Colour.White );
						}
						m_backdropStyle.Frame.RenderFrame( left , top , width , height , m_backdropStyle.ContentColour );
						if ( m_layout.ClipScale != 1f )
						{
							Scene.PopMatrix();
						}
					}
					// Image opacity is reapplied every frame from the settings, even when the
					// frame itself is too small to draw.
					if ( canvasBackdropImage != null )
					{
						canvasBackdropImage.SetOpacity( CanvasSettings.backdropImageOpacity );
					}
				}
			}
		}
		/// <summary>
		/// Keeps the backdrop image element in step with the settings. The element exists only
		/// while the backdrop and backdrop image are both enabled and a path is given. Otherwise it
		/// is removed and destroyed, and the selection is cleared first if the element was
		/// selected.
		/// </summary>
		protected void UpdateBackdropImage ( string _texturePath )
		{
			bool showImage = CanvasSettings.showBackdropImage && CanvasSettings.showBackdrop && !string.IsNullOrEmpty( _texturePath );
			if ( !showImage )
			{
				if ( canvasBackdropImage != null )
				{
					if ( canvasBackdropImage.IsSelected )
					{
						ClearSelectedItems( true );
					}
					ExplicitRemoveCanvasElement( canvasBackdropImage );
					canvasBackdropImage.Destroy();
					canvasBackdropImage = null;
				}
				return;
			}
			if ( canvasBackdropImage == null )
			{
				canvasBackdropImage = new SequenceCanvasBackdrop( this , backdropTextureRef , CanvasSettings , Sequence );
				// The backdrop can only be selected when a sequence is attached.
				canvasBackdropImage.AllowSelect = Sequence != null;
				ExplicitAddCanvasElement( 0 , canvasBackdropImage );
			}
			// A texture loaded from a different path is disposed so the new path gets loaded
			// below. With no texture loaded, the null-conditional leaves the reference null and a
			// load happens anyway.
			if ( backdropTextureRef?.ActualTexture.ImageRef.filename != _texturePath )
			{
				backdropTextureRef?.Dispose();
				backdropTextureRef = null;
			}
			if ( backdropTextureRef == null )
			{
				backdropTextureRef = Textures.Load( _texturePath );
				ImageRef image = backdropTextureRef.GetActualTexture().ImageRef;
				if ( image != null && !image.IsLoaded )
				{
					// For an image that has not loaded yet, the texture is handed to the element
					// once loading finishes. The handler is registered before Load is called
					// further down, so it is in place when the load completes. Because it is
					// registered with DoEveryTime, it runs on every load.
					image.OnLoad.DoEveryTime( delegate ( global::SolbeTec.Core.Utils.ImageRef _image )
					{
						if ( canvasBackdropImage != null )
						{
							canvasBackdropImage.ImageTexture = backdropTextureRef;
						}
					} );
				}
				else if ( canvasBackdropImage != null )
				{
					canvasBackdropImage.ImageTexture = backdropTextureRef;
				}
				if ( image != null && !image.IsLoaded )
				{
					image.Load( image.filename );
				}
			}
		}
		private void RenderLayer_Items(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			RenderElement( _deltatime , m_layout );
		}
		/// <summary>
		/// The grid is hidden while the sequence plays. The content area's corners are converted
		/// into child (canvas) space, so the grid lines are laid out in canvas coordinates.
		/// </summary>
		private void RenderLayer_Grid(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			if ( GridSettings == null || !GridSettings.DisplayGrid || IsSequencePlaying )
				return;
			float x1 , y1 , x2 , y2;
			Layout.ConvertRelativePositionToChildSpace( _contentarea.x , _contentarea.y , out x1 , out y1 );
			Layout.ConvertRelativePositionToChildSpace( _contentarea.right , _contentarea.bottom , out x2 , out y2 );
			RenderGrid( _deltatime , new rect( x1 , y1 , x2 , y2 , false ) );
		}
		/// <summary>
		/// Pushes the inverse zoom so overlays and gizmos are drawn in screen units. Handlers of
		/// OnRenderOverlay run under this matrix, before the built-in overlays.
		/// </summary>
		protected virtual void RenderLayer_Overlays(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			if ( m_layout.ClipScale != 1f )
			{
				Scene.PushMatrix( Matrix4.CreateScale( 1f / m_layout.ClipScale , 1f / m_layout.ClipScale , 1f ) );
			}
			OnRenderOverlay.Throw( new object[]
			{
				_deltatime ,
				_contentarea,
			} );
			RenderOverlays( _deltatime , m_layout );
			RenderCanvasOverlays( _deltatime , _contentarea );
			if ( GizmosEnabled )
			{
				if ( !IsSequencePlaying )
				{
					// Per-item gizmos are suppressed during playback. The canvas-level gizmos
					// still render, and they apply their own playback checks.
					RenderGizmos( _deltatime , m_layout );
				}
				RenderCanvasGizmos( _deltatime , _contentarea );
			}
			if ( m_layout.ClipScale != 1f )
			{
				Scene.PopMatrix();
			}
		}
		/// <summary>
		/// The order is the draw order: the background goes beneath the items, and the grid and
		/// overlays go on top. Only the items layer is drawn for embedded or nested sequences.
		/// </summary>
		private void RenderAllLayers ( TimeSpan _deltatime,rect _contentarea )
		{
			bool allowBackground = !EmbeddedSequence && !NestedSequence;
			if ( allowBackground )
			{
				RenderLayer_Background( _deltatime,_contentarea );
			}
			RenderLayer_Items( _deltatime,_contentarea );
			if ( allowBackground )
			{
				RenderLayer_Grid( _deltatime,_contentarea );
				RenderPlugins( _deltatime );
				RenderLayer_Overlays( _deltatime,_contentarea );
			}
		}
		/// <summary>
		/// The three flags act independently. Double-click editing, editor mouse, zoom and scroll
		/// handling, and self-rendering can each be enabled on their own.
		/// </summary>
		private void SubscribeEvents(bool _isEditor , bool _enableEditorFeatures , bool _canvasRendersItself)
		{
			if ( _enableEditorFeatures )
			{
				OnMouseLeftDoubleClick.DoEveryTime( Canvas_LeftDoubleClick );
			}
			if ( _isEditor )
			{
				OnEnter.DoEveryTime( Canvas_MouseEnter );
				OnLeave.DoEveryTime( Canvas_MouseLeave );
				OnMouseDown.DoEveryTime( Canvas_MouseDown );
				OnMouseMove.DoEveryTime( Canvas_MouseMove );
				OnMouseUp.DoEveryTime( Canvas_MouseUp );
				OnRender.DoEveryTime( RenderCanvasBackground );
				OnZoom.DoEveryTime( ZoomChanged );
				OnScroll.DoEveryTime( ScrollChanged );
			}
			if ( _canvasRendersItself )
			{
				OnClientRender.DoEveryTime( RenderAllLayers );
			}
		}
		/// <summary>
		/// A zoom change requests an editor redraw. Both zoom and scroll close the overlap window
		/// and reposition the canvas windows.
		/// </summary>
		private void ZoomChanged(float _zoomscale)
		{
			RequireRenderEditor = true;
			CloseOverlapItemWindow();
			UpdateCanvasWindows();
		}
		private void ScrollChanged(eGUIDirection _scrolldirection , float _scrollvalue)
		{
			CloseOverlapItemWindow();
			UpdateCanvasWindows();
		}
		/// <summary>
		/// Runs the action as a single undoable step covering the dirty controllers, optionally
		/// only those of the selected items. A null result is treated as an empty list. Change
		/// notifications are suppressed around the action, and if PopIgnoreChanges reports true,
		/// the sequence is redisplayed at its head position.
		/// </summary>
		public void DoUndoableRecord(bool _selectedOnly , global::System.Action a)
		{
			var undoable = GetDirtyControllersForUndo( _selectedOnly ) ?? new global::System.Collections.Generic.List< global::SolbeTec.Resources.ResourceBase >();
			PushIgnoreChanges();
			UndoManager.DoUndoableAction( "Modified" , undoable , a );
			if ( PopIgnoreChanges() )
			{
				DisplaySequence( Sequence.headPosition );
			}
		}
		public void DoUndoableRecord(global::System.Collections.Generic.IEnumerable<global::SolbeTec.Resources.ResourceBase> _undoableObjects , global::System.Action a)
		{
			PushIgnoreChanges();
			UndoManager.DoUndoableAction( "Modified" , _undoableObjects , a );
			if ( PopIgnoreChanges() )
			{
				DisplaySequence( Sequence.headPosition );
			}
		}
		/// <summary>
		/// Counts only the list that excludes destroyed items, not Selections.
		/// </summary>
		public int SelectionCount
		{
			get
			{
				return SelectionsWithoutDestroyed.Count;
			}
		}
		public global::System.Collections.Generic.IList< global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem > GetSelected()
		{
			return SelectionsWithoutDestroyed;
		}
		/// <summary>
		/// Lazily creates Selections and ignores items that are already selected, so no duplicates
		/// are added. The cached selection area is recomputed with no margin.
		/// </summary>
		private void AddToSelection(global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem _item)
		{
			if ( ( Selections == null || !Selections.Contains( _item ) ) )
			{
				if ( Selections == null )
				{
					Selections = new global::System.Collections.Generic.List< global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem >();
				}
				Selections.Add( _item );
				SelectionsWithoutDestroyed.Add( _item );
				m_selectedArea = GetSelectedBounds( 0f );
			}
		}
		/// <summary>
		/// The second list and the bounds change only if the item was actually in Selections.
		/// </summary>
		private void RemoveFromSelection(global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem _item)
		{
			if ( Selections.Remove( _item ) )
			{
				SelectionsWithoutDestroyed.Remove( _item );
				m_selectedArea = GetSelectedBounds( 0f );
			}
		}
		/// <summary>
		/// Selects or deselects the canvas item for a track. If the track has no item yet but its
		/// adapter reports a canvas element, the request is queued in SelectWhenCreated instead.
		/// Tracks that have neither are ignored.
		/// </summary>
		public void SelectCanvasItem(global::SolbeTec.Resources.GMBaseTrack _track , bool _select , bool _eventBubble = true)
		{
			CanvasItemInfo info;
			if ( m_allItemsById.TryGetValue( _track , out info ) )
			{
				if ( info.item != null )
				{
					if ( _select )
					{
						SelectItem( info.item , _eventBubble );
					}
					else
					{
						DeselectItem( info.item , _eventBubble );
					}
				}
			}
			else if ( _track.adapter< global::SolbeTec.Resources.GMTrackAdapter >().hasCanvasElement )
			{
				if ( _select )
				{
					SelectWhenCreated.Add( _track );
				}
				else
				{
					SelectWhenCreated.Remove( _track );
				}
			}
		}
		/// <summary>
		/// Replaces the tracked list with a copy of the caller's list, so later changes to the
		/// caller's list are not seen here.
		/// </summary>
		public void OnSelectedTrackListUpdated(global::System.Collections.Generic.IList< global::SolbeTec.Resources.GMBaseTrack > _selectedTracks)
		{
			m_selectedTracks.Clear();
			m_selectedTracks = new global::System.Collections.Generic.List< GMBaseTrack >( _selectedTracks );
		}
		/// <summary>
		/// Deselects each selected item except the given ones, firing bubbling events for each. It
		/// iterates over a snapshot because DeselectItem removes items from the live list.
		/// </summary>
		public void DeselectAll(params global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem[] except)
		{
			if ( ( Selections?.Count ?? 0 ) == 0 )
			{
				return;
			}
			foreach ( global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem i in GetSelected().ToList() )
			{
				if ( except == null || !except.Contains( i ) )
				{
					DeselectItem( i );
				}
			}
		}
		/// <summary>
		/// Deselects all items without raising per-item events, then raises the cleared and changed
		/// events once each. Pending SelectWhenCreated requests are dropped as well. Both lists are
		/// replaced with new empty ones rather than cleared.
		/// </summary>
		public void ClearSelectedItems(bool _closeToolbox)
		{
			if ( ( Selections?.Count ?? 0 ) == 0 )
			{
				return;
			}
			foreach ( global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem item in GetSelected() )
			{
				item.Deselect();
			}
			Selections = new global::System.Collections.Generic.List< global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem >( 8 );
			SelectionsWithoutDestroyed = new global::System.Collections.Generic.List< global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem >( 8 );
			SelectWhenCreated.Clear();
			ChangeCursor( eUserInteraction.None );
			OnSelectionCleared.Throw();
			OnSelectionChanged.Throw();
			if ( _closeToolbox )
			{
				CloseToolbox();
			}
		}
		/// <summary>
		/// Sends the selected items that have an inspectable object to the inspector. If none do,
		/// no inspector call is made.
		/// </summary>
		private void InspectSelection()
		{
			IEnumerable < global::SolbeTec.Inspector.IInspectable > inspectables =
				SelectionsWithoutDestroyed
					.Select( ( global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem _item ) => _item.InspectableObject )
					.Where( ( global::SolbeTec.Inspector.IInspectable _obj ) => _obj != null );
			if ( inspectables.Any() )
			{
				global::SolbeTec.Inspector.InspectorManager.InspectMultiple( inspectables );
			}
		}
		/// <summary>
		/// Null, already selected, locked and hidden elements are ignored, and no events fire for
		/// them. _eventBubble only controls the item-selected event; OnSelectionChanged always
		/// fires.
		/// </summary>
		public void SelectItem(global::SolbeTec.GUI.Gadgets.Sequences.ICanvasElement element , bool _eventBubble = true)
		{
			var item = element as global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem;
			if ( item == null || item.IsSelected || item.Locked || !item.Visible )
			{
				return;
			}
			AddToSelection( item );
			item.Select();
			if ( _eventBubble )
			{
				OnCanvasItemSelected.Throw( new object[]
				{
					item, true
				} );
			}
			OnSelectionChanged.Throw();
			UpdateViewportGizmo();
			InspectSelection();
		}
		/// <summary>
		/// Mirrors SelectItem, except that locked or hidden items can still be deselected.
		/// </summary>
		public void DeselectItem(global::SolbeTec.GUI.Gadgets.Sequences.ICanvasElement element , bool _eventBubble = true)
		{
			var item = element as global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem;
			if ( item == null || !item.IsSelected )
			{
				return;
			}
			RemoveFromSelection( item );
			item.Deselect();
			if ( _eventBubble )
			{
				OnCanvasItemDeselected.Throw( new object[]
				{
					item, false
				} );
			}
			OnSelectionChanged.Throw();
			UpdateViewportGizmo();
			InspectSelection();
		}
		/// <summary>
		/// Only sprites are changed; other selected item types are skipped. The edit is recorded
		/// for undo against the selected items' controllers and wrapped in the before- and
		/// after-modify events.
		/// </summary>
		public void CenterSelectedItemsOrigin()
		{
			void action ( )
			{
				foreach ( CanvasItem item in Selections )
				{
					if ( item is CanvasSprite sprite )
					{
						sprite.CenterOriginOnSprite();
					}
				}
			}
			OnBeforeModifySequence.Throw();
			DoUndoableRecord( true , action );
			OnAfterModifySequence.Throw();
		}
		/// <summary>
		/// Writes a position key at the playhead for each selected item. With no parent the
		/// position is (0, 0); otherwise the origin point is mapped through the inverse of the
		/// parent's ClientToChildMatrix. Parameter indices 0 and 1 receive X and Y.
		/// </summary>
		public void CenterSelectedItemsPosition()
		{
			void action ( )
			{
				foreach ( CanvasItem item in Selections )
				{
					var position = new Vector4( 0 , 0 , 0 , 1 );
					var parentItem = CanvasItem.GetParentItem( item );
					if ( parentItem != null )
					{
						position = parentItem.ClientToChildMatrix.Inverted() * position;
					}
					item.Track.adapter< GMTrackAdapter >().setParameter( "position" , Head , 0 , position.X , false );
					item.Track.adapter< GMTrackAdapter >().setParameter( "position" , Head , 1 , position.Y , false );
				}
			}
			OnBeforeModifySequence.Throw();
			DoUndoableRecord( true , action );
			OnAfterModifySequence.Throw();
		}
		public void Rewind()
		{
			OnRewind.Throw();
		}
		/// <summary>
		/// Gathers the undo controllers of every item, or only of the selected items when
		/// _selectedOnly is set. Entries with no item pass the filter but add nothing. The sequence
		/// itself is always appended, and Distinct removes controllers shared by several items.
		/// </summary>
		protected virtual global::System.Collections.Generic.IEnumerable< global::SolbeTec.Resources.ResourceBase > GetDirtyControllersForUndo(bool _selectedOnly)
		{
			var objects = new global::System.Collections.Generic.List< global::SolbeTec.Resources.ResourceBase >( m_allItemsById.Count );
			foreach ( global::System.Collections.Generic.KeyValuePair< ResourceBase , CanvasItemInfo > keyvalue in m_allItemsById )
			{
				if ( ( !_selectedOnly || keyvalue.Value.item == null || keyvalue.Value.item.IsSelected ) )
				{
					global::System.Collections.Generic.IEnumerable<ResourceBase> undoControllers = keyvalue.Value.item?.GetUndoControllers();
					if ( undoControllers != null )
					{
						objects.AddRange( undoControllers );
					}
				}
			}
			objects.Add( Sequence );
			return objects.Distinct();
		}
		/// <summary>
		/// The source region moves with the scroll offset and shrinks as zoom grows, so the
		/// background texture pans and scales with the canvas. For example, at ClipScale 2 an
		/// 800-pixel-wide area samples 400 texels.
		/// </summary>
		protected void RenderCanvasBackground (TimeSpan _deltatime , rect _contentarea )
		{
			if ( !AllowRenderBackground )
			{
				return;
			}
			Scene.DrawTexturedQuadRegion(
				m_background ,
				_contentarea ,
				new rect(
					Layout.ClipOffsetX ,
					Layout.ClipOffsetY ,
					_contentarea.w / Layout.ClipScale ,
					_contentarea.h / Layout.ClipScale ,
					true ) ,
				BackgroundColor );
		}
		/// <summary>
		/// The zero-zero marker and the origin are drawn only while not playing, and each also
		/// needs its gizmo enabled. Transform gizmos draw whenever the viewport gizmo is showing.
		/// </summary>
		private void RenderCanvasGizmos(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			if ( !IsSequencePlaying )
			{
				if ( m_zerozero != null && ShowZeroZero && SequenceExtensionManager.IsGizmoEnabled( (int)eBuiltinCanvasGizmo.ZeroZero ) )
				{
					Scene.DrawTexturedQuad( m_zerozero , new point( ZeroZeroXOffset.value , ZeroZeroYOffset.value ) );
				}
				if ( m_origin != null && OriginEnabled && SequenceExtensionManager.IsGizmoEnabled( (int)eBuiltinCanvasGizmo.Origin ) )
				{
					RenderOriginGizmoAt( new point( GetOrigin() ) , OriginColor );
				}
			}
			if ( IsShowingViewportGizmo() )
			{
				foreach ( TransformGizmo2D item in TransformGizmoList )
				{
					eTransformGizmoAxis axis = m_gizmoToAxes.ContainsKey( item ) ? ( eTransformGizmoAxis )m_gizmoToAxes[ item ] : eTransformGizmoAxis.None;
					// When Render returns false, a redraw is requested on the next process tick.
					if ( !item.Render( axis , GetTransformGizmoViewportSpace() , m_layout.ClipScale , GUILayout.DPIPixelToScreenConversion ) )
					{
						WindowManager.OnProcess.DoOnce( ( TimeSpan _) =>
						{
							RequireRenderEditor = true;
						} );
					}
				}
			}
		}
		private void RenderCanvasOverlays(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			// Scaling by ClipScale cancels the inverse scale pushed by RenderLayer_Overlays, so
			// the selection rectangle is drawn in canvas units.
			if ( m_selectrect != null )
			{
				Scene.PushMatrix(
					Matrix4.CreateScale(
						m_layout.ClipScale ,
						m_layout.ClipScale ,
						1f ) );
				Scene.DrawQuad( m_selectrect.x , m_selectrect.y , m_selectrect.w , m_selectrect.h , SelectionColor );
				Scene.PopMatrix();
			}
			global::System.Collections.Generic.IList < global::SolbeTec.GUI.Gadgets.Sequences.CanvasItem > selectedItems = GetSelected();
			// The combined bounds frame and origin picker appear only when more than one item is
			// selected. The frame is snapped outward to whole screen pixels.
			if ( selectedItems.Count > 1 && m_boundsStyle?.Frame?.Valid == true )
			{
				rect bounds = GetSelectedBounds( ItemConvexHullMargin?.value ?? 0f );
				if ( bounds != null )
				{
					m_boundsStyle.Frame.RenderFrame(
						( float )Math.Floor( bounds.x * m_layout.ClipScale ) ,
						( float )Math.Floor( bounds.y * m_layout.ClipScale ) ,
						( float )Math.Ceiling( bounds.w * m_layout.ClipScale ) ,
						( float )Math.Ceiling( bounds.h * m_layout.ClipScale ) ,
						m_boundsStyle.ContentColour );
					if ( !OriginSelectGizmo.Render( bounds , m_layout.ClipScale ) )
					{
						WindowManager.OnProcess.DoOnce( ( TimeSpan _) =>
						{
							RequireRenderEditor = true;
						} );
					}
				}
			}
			// Debug drawing: each selected item's local box, in a colour that varies with its
			// index, plus the mouse point mapped into that item's rotated box. The combined local
			// bounds and the raw mouse point are drawn in light blue.
			if ( IsDebugMode )
			{
				Scene.PushMatrix( Matrix4.CreateScale( m_layout.ClipScale , m_layout.ClipScale , 1f ) );
				System.Collections.Generic.IList< global::SolbeTec.Utils.MouseInteractionItem > itemsSelected = SelectionToInteractionItems( selectedItems );
				for ( int index = 0 ; index < itemsSelected.Count ; index += 1 )
				{
					Colour col = new Colour( Colour.Red.Value | ( uint )( index * 17408 ) );
					col.alphaf = 0.5f;
					point localDimensions = itemsSelected[ index ].GetLocalDimensions();
					float w = localDimensions.x;
					float h = localDimensions.y;
					rect box = new rect( - w * 0.5f , - h * 0.5f , w , h , true );
					Scene.DrawBox( box.x , box.y , box.w , box.h , col , null , 1f );
					if ( ( m_mousePointChildSpace != ( global::SolbeTec.Core.Utils.point )null ) )
					{
						float x = m_mousePointChildSpace.x;
						float y = m_mousePointChildSpace.y;
						itemsSelected[ index ].ConvertAAPosToOBB( ref x , ref y , itemsSelected[ index ].GetLocalAxisAlignedCenter() , - itemsSelected[ index ].GetRotation() );
						Scene.DrawEllipse( x , y , 2f , 2f , 8f , col );
					}
				}
				if ( itemsSelected.Count > 0 )
				{
					rect localBounds = MouseInteractionsHelper.GetSelectedLocalBounds( itemsSelected );
					Scene.DrawBox( localBounds.x , localBounds.y , localBounds.w , localBounds.h , Colour.LightBlue , null , 1f );
					if ( ( m_mousePointChildSpace != ( global::SolbeTec.Core.Utils.point )null ) )
					{
						float x = m_mousePointChildSpace.x;
						float y = m_mousePointChildSpace.y;
						Scene.DrawEllipse( x , y , 2f , 2f , 8f , Colour.LightBlue );
					}
				}
				Scene.PopMatrix();
			}
		}
		/// <summary>
		/// Snaps the view centre to the grid by truncating toward zero. For example, centre x 130
		/// with spacing 32 gives 128, so backX is 96. Vertical lines are then drawn leftward from
		/// backX and rightward from centerX until the edges. Rows follow the same scheme.
		/// </summary>
		private void RenderGrid(global::System.TimeSpan _deltatime , global::SolbeTec.Core.Utils.rect _contentarea)
		{
			point origin = _contentarea.Centre();
			float centerX = ( int )( origin.x / GridSettings.XSpacing ) * GridSettings.XSpacing;
			float centerY = ( int )( origin.y / GridSettings.YSpacing ) * GridSettings.YSpacing;
			float backX = centerX - GridSettings.XSpacing;
			float backY = centerY - GridSettings.YSpacing;
			// The builder is created once with room for 256 vertices and reset on later frames.
			if ( m_gridbuilder == null )
			{
				m_gridbuilder = new PrimitiveBuilder < global::SolbeTec.Graphics.VertexFormatXYC >( global::SolbeTec.Graphics.ePrimType.LineList , 256 , "Sequence::RenderGrid" );
			}
			else
			{
				m_gridbuilder.Reset();
			}
			// An axis is skipped when its on-screen spacing is not above MinVisibleGridSize, which
			// avoids drawing dense grids when zoomed out.
			if ( ( GridSettings.XSpacing * m_layout.ClipScale ) > MinVisibleGridSize )
			{
				// Re-snaps the start inside the view when the centre lies outside it, so the loop
				// begins at the nearest grid line.
				if ( backX > _contentarea.right )
				{
					backX = ( int )( _contentarea.right / GridSettings.XSpacing ) * GridSettings.XSpacing;
				}
				while ( backX >= _contentarea.left )
				{
					m_gridbuilder.AddXYC( backX , _contentarea.top , GridSettings.GridColour );
					m_gridbuilder.AddXYC( backX , _contentarea.bottom , GridSettings.GridColour );
					backX -= GridSettings.XSpacing;
				}
				if ( centerX < _contentarea.left )
				{
					centerX = ( int )( _contentarea.left / GridSettings.XSpacing ) * GridSettings.XSpacing;
				}
				while ( centerX <= _contentarea.right )
				{
					m_gridbuilder.AddXYC( centerX , _contentarea.top , GridSettings.GridColour );
					m_gridbuilder.AddXYC( centerX , _contentarea.bottom , GridSettings.GridColour );
					centerX += GridSettings.XSpacing;
				}
			}
			if ( ( GridSettings.YSpacing * m_layout.ClipScale ) > MinVisibleGridSize )
			{
				if ( backY > _contentarea.bottom )
				{
					backY = ( int )( _contentarea.bottom / GridSettings.YSpacing ) * GridSettings.YSpacing;
				}
				while ( backY >= _contentarea.top )
				{
					m_gridbuilder.AddXYC( _contentarea.left , backY , GridSettings.GridColour );
					m_gridbuilder.AddXYC( _contentarea.right , backY , GridSettings.GridColour );
					backY -= GridSettings.YSpacing;
				}
				if ( centerY < _contentarea.top )
				{
					centerY = ( int )( _contentarea.top / GridSettings.YSpacing ) * GridSettings.YSpacing;
				}
				while ( centerY <= _contentarea.bottom )
				{
					m_gridbuilder.AddXYC( _contentarea.left , centerY , GridSettings.GridColour );
					m_gridbuilder.AddXYC( _contentarea.right , centerY , GridSettings.GridColour );
					centerY += GridSettings.YSpacing;
				}
			}
			m_gridbuilder.End( false );
		}
		/// <summary>
		/// Draws the origin gizmo at a fixed on-screen size of OriginSize whatever the zoom. The
		/// centring is done in canvas units and then multiplied by ClipScale. For example,
		/// OriginSize 16, ClipScale 2 and point (100, 50) give a 16-pixel quad at (192, 92).
		/// </summary>
		private void RenderOriginGizmoAt(global::SolbeTec.Core.Utils.point _point , global::SolbeTec.Core.Utils.Colour _color)
		{
			if ( m_origin == null )
			{
				return;
			}
			rect center = new rect( _point.x , _point.y , OriginSize.value / m_layout.ClipScale , OriginSize.value / m_layout.ClipScale , true );
			center.x -= center.w * 0.5f;
			center.y -= center.h * 0.5f;
			Scene.DrawTexturedQuadRegion(
				m_origin ,
				new rect( center.x * m_layout.ClipScale , center.y * m_layout.ClipScale , OriginSize.value , OriginSize.value , true ) ,
				new rect( 0f , 0f , m_origin.width , m_origin.height , false ) ,
				_color );
		}
		/// <summary>
		/// Skips rendering when hidden or when there are no child elements. Only a top-level canvas
		/// refreshes ScreenCanvasRect from the scene's view. The root matrix is pushed only if
		/// GetMatrix returns one, and dopop makes sure it is popped.
		/// </summary>
		public void RenderElement(global::System.TimeSpan _deltatime , global::SolbeTec.GUI.GUILayout _canvasLayout)
		{
			if ( !Visible )
			{
				return;
			}
			if ( ChildElements == null )
			{
				return;
			}
			if ( ParentItemIfNested == null )
			{
				ScreenCanvasRect = new rect( Scene.CalculateRelativeView() );
			}
			bool dopop = false;
			if ( PushRootTransformMatrix )
			{
				Matrix4? maybe = GetMatrix();
				if ( maybe != null )
				{
					Scene.PushMatrix( maybe.Value );
					dopop = true;
				}
			}
			// The backdrop image is drawn before the other children so it lies underneath them,
			// and the loop below skips it so it is not drawn twice.
			if ( CanvasSettings != null && CanvasSettings.showBackdrop && CanvasSettings.showBackdropImage && canvasBackdropImage != null )
			{
				canvasBackdropImage.RenderElement( _deltatime , _canvasLayout );
			}
			foreach ( ICanvasElement item in ChildElements )
			{
				if ( item != canvasBackdropImage )
				{
					item.RenderElement( _deltatime , _canvasLayout );
				}
			}
			if ( dopop )
			{
				Scene.PopMatrix();
			}
		}
	}
}
