/*
 * Edits, draws and persists the sequence canvas. CenterSelectedItemsPosition writes new "position"
 * keys for the selected items inside an undoable record, between the before-modify and
 * after-modify events, and GetDirtyControllersForUndo collects the resources that undo must
 * snapshot. The private Render* helpers draw the background, gizmos, selection overlays and grid
 * in canvas units scaled by the layout's ClipScale. The public RenderElement family passes each
 * pass on to the child elements, inside an optional push/pop of the root matrix. Grid settings,
 * pan and zoom, gizmo toggle, selection and toolbox state are written to and read from
 * project-layout XML, and Destroy releases native resources and detaches every listener this class
 * registered.
 */
using SolbeTec.GUI.Gadgets.Sequences;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;

using SolbeTec.Inspector;

using SolbeTec.User;

using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Gadgets.ToolWidget.ZoomWidget;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        /// <summary>
        /// Moves every selected item to the point that its parent's child space treats as zero.
        /// With no parent, the item goes to (0,0).
        /// </summary>
        public void CenterSelectedItemsPosition()
        {
            // Listeners get OnBeforeModifySequence before the undoable change and
            // OnAfterModifySequence after it, so they see the whole edit bracketed.
            OnBeforeModifySequence.Throw();
            // The parameter writes happen inside DoUndoableRecord, so the moves of all the
            // selected items are recorded for undo as the lambda runs.
            DoUndoableRecord( true, () =>
                                  {
                                      foreach( CanvasItem canvasItem in this.Selections )
                                      {
                                          // W is 1 so that the translation part of the matrix
                                          // applies when the point is multiplied. The inverted
                                          // ClientToChildMatrix takes the child-space zero back
                                          // into the parent's client space.
                                          Vector4 origin = new Vector4( 0, 0, 0, 1 );
                                          if( CanvasItem.GetParentItem(canvasItem) is CanvasItem parentItem )
                                              origin = parentItem.ClientToChildMatrix.Inverted() * origin;

                                          // Channel 0 of "position" holds X and channel 1 holds Y.
                                          // Both are keyed at the current Head time.
                                          canvasItem.Track.adapter<GMTrackAdapter>().setParameter( "position", Head, 0, origin.X );
                                          canvasItem.Track.adapter<GMTrackAdapter>().setParameter( "position", Head, 1, origin.Y );
                                      }
                                  } );
            OnAfterModifySequence.Throw();
        }
        
        /// <summary>
        /// Only raises OnRewind. Moving the play head back is left to the event's subscribers.
        /// </summary>
        public void Rewind()
        {
            OnRewind.Throw();
        }
        
        /// <summary>
        /// Builds the set of resources whose state undo must record. It walks every entry of
        /// m_allItemsById, skips unselected items when _selectedOnly is set, and gathers each
        /// item's undo controllers. An entry with a null item passes the filter but adds nothing,
        /// because of the null-conditional call. Sequence is always appended, and Distinct drops
        /// duplicates, so a controller shared by several items appears once.
        /// </summary>
        protected virtual IEnumerable<ResourceBase> GetDirtyControllersForUndo( bool _selectedOnly )
        {
            // The item count is only a capacity hint. Items can contribute zero or many
            // controllers.
            List<ResourceBase> undoControllers = new List<ResourceBase>( m_allItemsById.Count );
            foreach( KeyValuePair<ResourceBase, CanvasItemInfo> itemInfo in m_allItemsById )
            {
                // Should we look at this item
                if( _selectedOnly && itemInfo.Value.item != null && !itemInfo.Value.item.IsSelected )
                    continue;
                
                // Get any undo controllers
                IEnumerable<ResourceBase> controllers = itemInfo.Value.item?.GetUndoControllers();
                if( controllers != null )
                    undoControllers.AddRange( controllers );
            }
            // Added last and unconditionally, so even an empty selection gives undo the sequence
            // itself.
            undoControllers.Add( Sequence );
            return undoControllers.Distinct();
        }

        /// <summary>
        /// Samples the background texture from a region that starts at the layout's clip offset and
        /// is the content size divided by ClipScale, so the pattern follows pan and zoom. For
        /// example, an 800x600 content area at ClipScale 2 samples a 400x300 region.
        /// </summary>
        protected void RenderCanvasBackground( TimeSpan _deltatime, rect _contentarea )
        {
            // The same flag is written out by Save as "allow_render_background".
            if( !AllowRenderBackground )
                // No background rendering allowed.
                return;
            
            //draw the background stuff as part of the normal rendering passes
            Scene.DrawTexturedQuadRegion( m_background, _contentarea, new rect( base.Layout.ClipOffsetX, base.Layout.ClipOffsetY, _contentarea.w / base.Layout.ClipScale, _contentarea.h / base.Layout.ClipScale ), BackgroundColor );
        }

        /// <summary>
        /// Draws the zero-zero and origin markers while the sequence is stopped, then the transform
        /// gizmos when the viewport gizmo is showing.
        /// </summary>
        private void RenderCanvasGizmos( TimeSpan _deltatime, rect _contentarea )
        {
            // Read once, then passed to every gizmo render below.
            float dpiPixelScale = DPIPixelToScreenConversion;
            
            //draw the canvas-specific gizmos - origin and zero-zero
            if( !IsSequencePlaying ) // dont draw origin when sequence is running, as we can show the offset to it.
            {
                // Needs the texture, the ShowZeroZero flag and the extension manager's gizmo
                // toggle. The offsets are converted to pixels against this canvas.
                if( m_zerozero != null && ShowZeroZero && SequenceExtensionManager.IsGizmoEnabled(SequenceGizmo.ZeroZeroGizmo) )
                    Scene.DrawTexturedQuad( m_zerozero, new point( (float)ZeroZeroXOffset.ToPixels(this), (float)ZeroZeroYOffset.ToPixels(this) ), null );
            
                // Drawn at GetOrigin() through RenderOriginGizmoAt, which keeps its on-screen size
                // constant at any zoom.
                if( m_origin != null && OriginEnabled && SequenceExtensionManager.IsGizmoEnabled(SequenceGizmo.OriginGizmo) )
                    RenderOriginGizmoAt(GetOrigin(), OriginColor );
            }

            if( IsShowingViewportGizmo() )
            {
                foreach( TransformGizmo2D gizmo in TransformGizmoList )
                {
                    eTransformGizmoAxis axisFocus;
                    // m_gizmoToAxes holds the axis each gizmo is focused on. A gizmo with no entry
                    // renders with Neither.
                    if( m_gizmoToAxes.ContainsKey(gizmo) )
                        axisFocus = m_gizmoToAxes[gizmo];
                    else
                        axisFocus = eTransformGizmoAxis.Neither;
            
                    // When Render returns false, a one-shot handler on the next
                    // WindowManager.OnProcess pass sets RequireRenderEditor, so the editor draws
                    // another frame.
                    if( !gizmo.Render( axisFocus, GetTransformGizmoViewportSpace(), m_layout.ClipScale, dpiPixelScale ) )
                    {
                        WindowManager.OnProcess.DoOnce( _deltatime =>
                                                        {
                                                            this.RequireRenderEditor = true;
                                                        } );
                    }
                }
            }
        }

        /// <summary>
        /// Draws the rubber-band selection rectangle, the group frame and origin handle for a
        /// multi-selection, and, in debug mode, the interaction boxes and the mouse point.
        /// </summary>
        private void RenderCanvasOverlays( TimeSpan _deltatime, rect _contentarea )
        {
            // Selection stuff
            if( m_selectrect != null )
            {
                // m_selectrect is in canvas units, so a ClipScale scale matrix is pushed around
                // it. The PopMatrix below must pair with this push.
                Scene.PushMatrix(Matrix4.CreateScale( m_layout.ClipScale, m_layout.ClipScale, 1.0f ) );
                Scene.DrawQuad( m_selectrect.x, m_selectrect.y, m_selectrect.w, m_selectrect.h, SelectionColor );
                Scene.PopMatrix();
            }

            //now draw selection highlights for each selected item
            IList<CanvasItem> selection = GetSelected();
            // The group frame and the centre origin handle are drawn only when two or more items
            // are selected.
            if( selection.Count > 1 )
            {
                // Without a valid frame style, no group frame or origin handle is drawn.
                if( m_boundsStyle?.Frame?.Valid == true )
                {
                    // ItemConvexHullMargin is converted to pixels. An unset margin counts as 0.
                    rect selbounds = GetSelectedBounds( ItemConvexHullMargin?.ToPixels(this) ?? 0.0f );
                    // Frame
                    if( selbounds != null )
                    {
                        //we need to ensure that the line width for the frame is at least 1 screen space pixel wide.
                        float dpiPixelScale = DPIPixelToScreenConversion;
                        // The position is floored and the size ceiled after scaling to screen, so
                        // the frame lands on whole pixels and never shrinks. For example, x = 10.4
                        // at scale 1.5 gives 15.6, which becomes 15, and w = 20.1 gives 30.15,
                        // which becomes 31.
                        m_boundsStyle.Frame.RenderFrame( (float)Math.Floor( selbounds.x * m_layout.ClipScale ), (float)Math.Floor( selbounds.y * m_layout.ClipScale ), (float)Math.Ceiling( selbounds.w * m_layout.ClipScale ), (float)Math.Ceiling( selbounds.h * m_layout.ClipScale ), m_boundsStyle.ContentColour, dpiPixelScale );
                        
                        // custom handle on center for setting their origin position
                        if( !OriginSelectGizmo.Render( selbounds, m_layout.ClipScale, dpiPixelScale ) )
                        {
                            // Same redraw request as for the transform gizmos, used when the
                            // origin handle's Render returns false.
                            SolbeTec.GUI.WindowManager.OnProcess.DoOnce( _deltatime =>
                                                                           {
                                                                               this.RequireRenderEditor = true;
                                                                           } );
                        }
                    }
                }
            }

            // The debug drawing works in canvas units under its own ClipScale push, popped at the
            // end of this block.
            if( IsDebugMode )
            {
                Scene.PushMatrix(Matrix4.CreateScale( m_layout.ClipScale, m_layout.ClipScale, 1.0f ) );

                IList<MouseInteractionItem> interactionItems = SelectionToInteractionItems(selection);
                for( int i = 0; i < interactionItems.Count; i++ )
                {
                    // Each interaction item gets a colour whose packed value is Red's plus
                    // i*16384, so neighbouring items differ. Item 0 is plain red, and all are half
                    // transparent.
                    Colour col = new Colour( Colour.Red.Value + (uint)(i * 128 * 128) );
                    col.alphaf = 0.5f;

                    point localDims = interactionItems[i].GetLocalDimensions();
                    float w = localDims.x;
                    float h = localDims.y;
                    // The box is centred on the local origin, so an item 40 wide and 20 high spans
                    // (-20,-10) to (20,10).
                    rect localBounds = new rect( -w / 2.0f, -h / 2.0f, w, h );

                    Scene.DrawBox( localBounds.x, localBounds.y, localBounds.w, localBounds.h, col );

                    if( m_mousePointChildSpace != null )
                    {
                        float aaX = m_mousePointChildSpace.x;
                        float aaY = m_mousePointChildSpace.y;
                        // The mouse point is converted from axis-aligned space into the item's
                        // oriented box using the negated item rotation, and then marked with a
                        // small ellipse in the item's colour.
                        interactionItems[i].ConvertAAPosToOBB( ref aaX, ref aaY, interactionItems[i].GetLocalAxisAlignedCenter(), -interactionItems[i].GetRotation() );
                        Scene.DrawEllipse( aaX, aaY, 2.0f, 2.0f, 8.0f, col );
                    }
                }
                // With any interaction items, their combined local bounds and the raw mouse point
                // are drawn in light blue.
                if( interactionItems.Count > 0 )
                {
                    rect selectedBounds = MouseInteractionsHelper.GetSelectedLocalBounds( interactionItems );
                    Scene.DrawBox( selectedBounds.x, selectedBounds.y, selectedBounds.w, selectedBounds.h, Colour.LightBlue );
                    if( m_mousePointChildSpace != null )
                    {
                        float aaX = m_mousePointChildSpace.x;
                        float aaY = m_mousePointChildSpace.y;
                        Scene.DrawEllipse( aaX, aaY, 2.0f, 2.0f, 8.0f, Colour.LightBlue );
                    }
                }

                Scene.PopMatrix();
            }
        }

        /// <summary>
        /// Fills m_gridbuilder with a line list of vertical and horizontal grid lines covering
        /// _contentarea, at multiples of the grid spacing. Each axis is walked twice from the
        /// snapped centre, first towards the low edge and then towards the high edge, and each line
        /// adds two vertices. An axis is skipped when its spacing at the current ClipScale is not
        /// above MinVisibleGridSize, which keeps dense grids from being drawn.
        /// </summary>
        private void RenderGrid( TimeSpan _deltatime, rect _contentarea )
        {
            //lets determine the number of grid lines required on cardinal axiis - this is so that we can start the loop from a position which is a position that is a multiple of the spacing.
            point viewCentrePoint = _contentarea.Centre();
            // The int cast truncates towards zero, which snaps the centre to a multiple of the
            // spacing. A centre x of 130 with spacing 50 gives x = 100 and rx = 50. The right-hand
            // walk then emits 100, 150 and so on, and the left-hand walk emits 50, 0, -50 and so
            // on. A centre of -130 gives -100, still a multiple.
            float x = (int)(viewCentrePoint.x / GridSettings.XSpacing) * GridSettings.XSpacing;
            float y = (int)(viewCentrePoint.y / GridSettings.YSpacing) * GridSettings.YSpacing;
            float rx = x - GridSettings.XSpacing;
            float ly = y - GridSettings.YSpacing;

            // The builder is created once with room for 256 vertices, reset and reused on later
            // frames, and freed in Destroy.
            if( m_gridbuilder == null )
                m_gridbuilder = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.LineList, 256, "Sequence::RenderGrid" );
            else
                m_gridbuilder.Reset();

            //render y-stebs from vertical boundary to left... then right
            if( GridSettings.XSpacing * m_layout.ClipScale > MinVisibleGridSize )
            {
                // When the start lies past the right edge, it is re-snapped inside the area so the
                // leftward walk begins on a visible line.
                if( rx > _contentarea.right )
                    rx = (int)(_contentarea.right / GridSettings.XSpacing) * GridSettings.XSpacing;

                // Inclusive of the left edge. Each vertical line runs from top to bottom.
                for( ; rx >= _contentarea.left; rx -= GridSettings.XSpacing )
                {
                    m_gridbuilder.AddXYC( rx, _contentarea.top, GridSettings.GridColour );
                    m_gridbuilder.AddXYC( rx, _contentarea.bottom, GridSettings.GridColour );
                }

                // The rightward walk starts no further left than the snapped left edge.
                if( x < _contentarea.left )
                    x = (int)(_contentarea.left / GridSettings.XSpacing) * GridSettings.XSpacing;

                for( ; x <= _contentarea.right; x += GridSettings.XSpacing )
                {
                    m_gridbuilder.AddXYC( x, _contentarea.top, GridSettings.GridColour );
                    m_gridbuilder.AddXYC( x, _contentarea.bottom, GridSettings.GridColour );
                }
            }

            // The same two walks for horizontal lines. ly moves towards the top and y towards the
            // bottom.
            if( GridSettings.YSpacing * m_layout.ClipScale > MinVisibleGridSize )
            {
                if( ly > _contentarea.bottom )
                    ly = (int)(_contentarea.bottom / GridSettings.YSpacing) * GridSettings.YSpacing;

                //render x-steps
                for( ; ly >= _contentarea.top; ly -= GridSettings.YSpacing )
                {
                    m_gridbuilder.AddXYC( _contentarea.left, ly, GridSettings.GridColour );
                    m_gridbuilder.AddXYC( _contentarea.right, ly, GridSettings.GridColour );
                }

                if( y < _contentarea.top )
                    y = (int)(_contentarea.top / GridSettings.YSpacing) * GridSettings.YSpacing;

                for( ; y <= _contentarea.bottom; y += GridSettings.YSpacing )
                {
                    m_gridbuilder.AddXYC( _contentarea.left, y, GridSettings.GridColour );
                    m_gridbuilder.AddXYC( _contentarea.right, y, GridSettings.GridColour );
                }
            }
            m_gridbuilder.End(false);
        }

        /// <summary>
        /// OriginSize gives the on-screen pixel size. It is divided by ClipScale into canvas units
        /// to centre the icon on the point, and then multiplied back for drawing, so the icon keeps
        /// the same screen size at any zoom. For example, size 16 at scale 2 is 8 units wide, so
        /// the point (100,50) gives a corner at (96,46), drawn at (192,92) as 16x16 using the whole
        /// texture.
        /// </summary>
        private void RenderOriginGizmoAt( point _point, Colour _color )
        {
            if( m_origin == null )
                return;

            float size = OriginSize.ToPixels( this );
            rect origin = new rect( _point.x, _point.y, size / m_layout.ClipScale, size / m_layout.ClipScale );
            
            // Center gizmo on point
            origin.x -= origin.w * 0.5f;
            origin.y -= origin.h * 0.5f;
            
            Scene.DrawTexturedQuadRegion( m_origin, new rect( origin.x * m_layout.ClipScale, origin.y * m_layout.ClipScale, size, size ), new rect( 0.0f, 0.0f, (float)m_origin.width, (float)m_origin.height ), _color );
        }

        /// <summary>
        /// Draws the canvas's children. Invisible canvases and canvases without children draw
        /// nothing.
        /// </summary>
        public void RenderElement( TimeSpan _deltatime, GUILayout _canvasLayout )
        {
            if( !Visible )
                return;

            if( ChildElements == null )
                return;

            // Only a top-level canvas, one not nested in an item, refreshes ScreenCanvasRect from
            // the current view.
            if( ParentItemIfNested == null )
                this.ScreenCanvasRect = new rect( Scene.CalculateRelativeView() );

            bool pushes = false;
            if( PushRootTransformMatrix )
            {
                // GetMatrix can yield no matrix, in which case nothing is pushed and pushes stays
                // false, so the pop below is skipped.
                if( GetMatrix() is Matrix4 matrix )
                {
                    Scene.PushMatrix( matrix );
                    pushes = true;
                }
            }
            
            //lets draw stencilled elements first...
            if( CanvasSettings != null && CanvasSettings.showBackdrop && CanvasSettings.showBackdropImage && canvasBackdropImage != null )
            {
                // The backdrop image is drawn before every other child so that it sits underneath
                // them.
                canvasBackdropImage.RenderElement( _deltatime, _canvasLayout );
            }

            foreach( ICanvasElement child in ChildElements )
            {
                // A reference comparison skips the backdrop here, so it is not drawn a second time
                // on top of the other children.
                if( (object)child == (object)canvasBackdropImage )
                    continue;

                child.RenderElement( _deltatime, _canvasLayout );
            }
            
            if( pushes )
                Scene.PopMatrix();
        }
        
        /// <summary>
        /// The same as RenderElement, but it renders the ghosted version of each child element. 
        /// </summary>
        public void RenderGhostedElement( TimeSpan _deltatime, GUILayout _canvasLayout )
        {
            // Same guards and matrix handling as RenderElement. Here, though, the backdrop gets no
            // special order: every child in ChildElements, in list order, gets its ghosted render.
            if( !Visible )
                return;

            if( ChildElements == null )
                return;

            if( ParentItemIfNested == null )
                this.ScreenCanvasRect = new rect( Scene.CalculateRelativeView() );

            bool pushes = false;
            if( PushRootTransformMatrix )
            {
                if( GetMatrix() is Matrix4 matrix )
                {
                    Scene.PushMatrix( matrix );
                    pushes = true;
                }
            }
            
            foreach( ICanvasElement child in ChildElements )
            {
                child.RenderGhostedElement( _deltatime, _canvasLayout );
            }
            
            if( pushes )
                Scene.PopMatrix();
        }

        /// <summary>
        /// Passes the gizmo pass to each child with the caller's DPI factor. Unlike RenderElement,
        /// there is no Visible check.
        /// </summary>
        public void RenderGizmos( TimeSpan _deltatime, GUILayout _canvasLayout, float dpiPixelToScreenConversion )
        {
            if( ChildElements == null )
                return;

            foreach( ICanvasElement child in ChildElements )
            {
                child.RenderGizmos( _deltatime, _canvasLayout, dpiPixelToScreenConversion );
            }
        }

        /// <summary>
        /// Passes the overlay pass to each child. As with RenderGizmos, visibility is not checked.
        /// </summary>
        public void RenderOverlays( TimeSpan _deltatime, GUILayout _canvasLayout )
        {
            if( ChildElements == null )
                return;

            foreach( ICanvasElement child in ChildElements )
            {
                child.RenderOverlays( _deltatime, _canvasLayout );
            }
        }

        /// <summary>
        /// Opening the grid settings forces the grid on and presses the toggle button to match. The
        /// dialog's controls are then filled from GridSettings, and handlers are attached that
        /// write the edits back into GridSettings and, apart from snapping, request a render. The
        /// handlers are added each time this runs for the given _gridSet.
        /// </summary>
        private void OnGridWidgetSettingsOpened( GridSettings _gridSet )
        {
            //Show the grid
            if( !GridSettings.DisplayGrid )
            {
                GridSettings.DisplayGrid = true;
                // Keeps the zoom widget's toggle in step with DisplayGrid.
                m_zoomWidget.GridToggleButton.Pressed = true;
            }

            //Init the Colour and Alpha
            _gridSet.AlphaSlider.SliderValue = GridSettings.GridColour.alpha;

            //Init the Grid Size
            _gridSet.GridSizeX.Text = GridSettings.XSpacing.ToString();
            _gridSet.GridSizeY.Text = GridSettings.YSpacing.ToString();

            //Init the snap to grid
            _gridSet.SnapToGrid.Checked = GridSettings.SnapToGrid;

            // Keeps the RGB of the palette's current selection, or of the grid colour when nothing
            // is selected, and takes the alpha from the slider truncated to an int.
            _gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime((float _val) =>
                                                                  {
                                                                      Colour colour = _gridSet.ColourPalette.ColourSelection ?? GridSettings.GridColour;
                                                                      GridSettings.GridColour = new Colour( colour.red, colour.green, colour.blue, (int)_val );
                                                                      RequireRender = true;
                                                                  } );

            // A palette change replaces only the RGB and keeps the grid colour's current alpha.
            _gridSet.ColourPalette.OnColourChange += ( _newColour ) =>
                                                     {
                                                         GridSettings.GridColour = new Colour( _newColour.red, _newColour.green, _newColour.blue, GridSettings.GridColour.alpha );
                                                         RequireRender = true;
                                                     };

            _gridSet.GridSizeX.TextBox.OnDelayedTextChanged.DoEveryTime((_text) =>
                                                                        {
                                                                            int val;
                                                                            // Text that is not an integer is ignored and the
                                                                            // spacing stays as it was.
                                                                            if( int.TryParse( _text, out val ) )
                                                                            {
                                                                                GridSettings.XSpacing = val;
                                                                                RequireRender = true;
                                                                            }
                                                                        } );
            _gridSet.GridSizeY.TextBox.OnDelayedTextChanged.DoEveryTime((_text) =>
                                                                        {
                                                                            int val;
                                                                            if( int.TryParse( _text, out val ) )
                                                                            {
                                                                                GridSettings.YSpacing = val;
                                                                                RequireRender = true;
                                                                            }
                                                                        } );
            // Snapping changes nothing that is drawn, so this handler does not set RequireRender.
            _gridSet.SnapToGrid.OnUpdated.DoEveryTime( ( _checked ) =>
                                                       {
                                                           GridSettings.SnapToGrid = _checked;
                                                       } );
        }
        
        /// <summary>
        /// Pans to the centre of clientarea at the largest scale that fits it into
        /// RelativeClipRect, less CentreFitBuffer. The smaller of the two axis ratios is taken,
        /// clamped to MinScale..MaxScale, and capped at 1. For example, bounds of 1000x800, a
        /// buffer of 100 and an area of 300x200 give ratios of 3 and 3.5, so the scale is 3 and
        /// then capped to 1.
        /// </summary>
        public void PanToArea(rect clientarea)
        {
            point c = clientarea.Centre();
            rect bounds = RelativeClipRect;
            float scalex = (bounds.w - CentreFitBuffer) / clientarea.w;
            float scaley = (bounds.h - CentreFitBuffer) / clientarea.h;
            float newscale = Math.Min(scalex, scaley);
            newscale = Math.Min(newscale, MaxScale);
            newscale = Math.Max(newscale, MinScale);
            // The centre is floored to whole units, and the zoom is passed as its difference from
            // the current ClipScale.
            PanAreaZoom(PanDestination.CustomPoint, (float)Math.Floor(c.x), (float)Math.Floor(c.y), Math.Min(newscale, 1.0f) - m_layout.ClipScale, true); //if we can show the whole of the sequence contents at once, then just centre it rather than scaling up, as upscaling will be pointless anyway (we will just see an empty area!)
        }
        
        /// <summary>
        /// Picks the rectangle that a centre-fit should frame and returns its centre and size. With
        /// children, it uses the global item bounds, grown to include the backdrop rectangle
        /// centred on the origin, plus BackdropFitMargin. With only a sized backdrop, it uses the
        /// backdrop rectangle plus the margin. Otherwise it uses the content rectangle.
        /// </summary>
        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            rect fit;

            if( ChildElements?.Count > 0 )
            {
                // GlobalBounds is refreshed first, so the fit reflects the current item positions.
                UpdateGlobalBounds();
                fit = new rect(GlobalBounds);

                if (CanvasSettings?.showBackdrop == true && m_backdropStyle != null)
                {
                    float width = CanvasSettings.backdropWidth;
                    float height = CanvasSettings.backdropHeight;
                    // The int cast truncates towards zero, so a backdrop 1001 wide gives a left
                    // edge of -500 and a right edge of 500.
                    fit.left = Math.Min(fit.left, (int)(-width / 2.0f));
                    fit.top = Math.Min(fit.top, (int)(-height / 2.0f));
                    fit.right = Math.Max(fit.right, (int)(width / 2.0f));
                    fit.bottom = Math.Max(fit.bottom, (int)(height / 2.0f));
                }

                if( BackdropFitMargin != null )
                {
                    fit = fit.Extrude( BackdropFitMargin.ToPixels(this) );
                }
            }
            else if( CanvasSettings?.showBackdrop == true && m_backdropStyle != null )
            {
                float width = CanvasSettings.backdropWidth;
                float height = CanvasSettings.backdropHeight;
                // A backdrop with a zero or negative size cannot be framed, so RelativeContentRect
                // is used as it is, without re-centring.
                if( width > 0 && height > 0 )
                {
                    fit = new rect( (int)(-width  / 2.0f), (int)(-height  / 2.0f), width, height);

                    if( BackdropFitMargin != null )
                    {
                        fit = fit.Extrude( BackdropFitMargin.ToPixels(this) );
                    }
                }
                else
                {
                    fit = RelativeContentRect;
                }
            }
            else
            {
                fit = new rect( RelativeContentRect );
                // Moves the rectangle left and up by half its size so it centres on its old
                // corner. An 800x600 rectangle at (0,0) becomes (-400,-300).
                fit.x -= fit.w * 0.5f;
                fit.y -= fit.h * 0.5f;
            }
            
            point c = fit.Centre();
            _centreX = c.x;
            _centreY = c.y;
            _width = fit.w;
            _height = fit.h;
        }
        
        /// <summary>
        /// Reset all interaction deltas. 
        /// </summary>
        private void ResetDeltas()
        {
            // Clears the pending interaction deltas of every item on the canvas.
            foreach( CanvasItem item in m_allItemsInCanvas )
            {
                item.ResetDeltas();
            }
        }

        /// <summary>
        /// Notification when track parameter deltas are updated
        /// </summary>
        public void TrackParameterDeltasUpdated(GMBaseTrack _parentTrack, string _paramName, int _channel, object _value, bool _autoRecord)
        {
            //we need to find the child element that applies to this track.
            m_allItemsById.TryGetValue(_parentTrack, out CanvasItemInfo itemInfo);
            // Tracks that have no item on this canvas are ignored.
            if( itemInfo == null )
                return;
            
            itemInfo.item.UpdateDeltas( _paramName, _channel, _value, _autoRecord );
            // The display is deferred to the sequence's current head position, so the new deltas
            // show without moving the head.
            DeferDisplaySequence( Sequence.headPosition );
        }

        /// <summary>
        /// Writes the canvas state under a new child element named _name. This covers the pan area,
        /// grid settings, the GizmosEnabled flag, the selected items' track names, and the toolbox
        /// position, layout and owner. LoadProjectLayout reads the PanArea child, the grid settings
        /// and GizmosEnabled back from such an element.
        /// </summary>
        public void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _node, string _name)
        {
            XmlElement canvasNode = _xmlDoc.CreateElement(_name);
            _node.AppendChild(canvasNode);

            UserPrefs.PanAreaInfo panInfo = new UserPrefs.PanAreaInfo(this, nameof(PanArea));
            panInfo.SaveLayout(_xmlDoc, canvasNode);

            GridSettings.SaveXml( _xmlDoc, canvasNode );            
            canvasNode.SetAttribute("GizmosEnabled", GizmosEnabled.ToString());

            IList<CanvasItem> selection = GetSelected();
            // An empty selection still writes an empty Selection element. Each item is identified
            // by its track name.
            if( selection != null )
            {
                XmlElement selectionNode = _xmlDoc.CreateElement("Selection");
                canvasNode.AppendChild(selectionNode);
                foreach( CanvasItem item in selection )
                {
                    XmlElement itemNode = _xmlDoc.CreateElement("Item");
                    itemNode.SetAttribute( "Id", item.Track.name );
                    selectionNode.AppendChild(itemNode);
                }
            }

            //save the location of the toolbox
            m_lastToolboxLocation = m_lastToolboxLocation ?? ActiveToolbox?.RelativeContentRect.position;
            // m_lastToolboxLocation keeps an earlier value when it has one and only falls back to
            // the open toolbox's position. The attribute is written when either exists.
            if( m_lastToolboxLocation != null )
                canvasNode.SetAttribute( "ToolboxPos", m_lastToolboxLocation.ToString() );

            if( ActiveToolbox != null )
            {
                ActiveToolbox.SaveLayout(_xmlDoc, canvasNode);
                // The toolbox owner is stored by the attached item's track name.
                if( ActiveToolbox.AttachedTo != null )
                    canvasNode.SetAttribute( "ToolboxOwner", ActiveToolbox.AttachedTo.Track.name );
            }
        }

        /// <summary>
        /// Restores pan and zoom through RestorePanAreaInfo, reloads the grid settings, and brings
        /// the grid and gizmo toggle buttons in line with the loaded values.
        /// </summary>
        public void LoadProjectLayout(XmlNode _node)
        {
            XmlNode panareaNode = _node.SelectSingleNode(nameof(PanArea));
            if( panareaNode != null )
            {
                UserPrefs.PanAreaInfo panInfo = new UserPrefs.PanAreaInfo(this, nameof(PanArea));
                panInfo.LoadLayout( panareaNode );
                RestorePanAreaInfo( panInfo );
            }

            GridSettings.LoadXml( _node );
            // The toggle button is only pressed here when the grid is shown. It is never released.
            if( GridSettings.DisplayGrid )
            {
                ZoomWidget.GridToggleButton.Pressed = true;
            }

            // Ensure the gizmo toggle is set
            if( LoadXmlToggle( _node, "GizmosEnabled", out bool enable ) )
            {
                // The property and its toolbar button are set together. When the attribute is
                // missing or not a boolean, both stay as they were.
                GizmosEnabled = enable ;
                m_btnToggleGizmos.Pressed = enable;
            }

            XmlNodeList nodelist = _node.SelectNodes("//Selection/Item");
            if( nodelist != null )
            {
                foreach( XmlNode node in nodelist )
                {
                    XmlAttribute idatt = node.Attributes?["Id"];                    
                }
            }

            // The toolbox is loaded to its last layout exactly after all items on the canvas have been layed out - otherwise the toolbox might not know where the last opened item is on the canvas yet.
            Action loadPostLayout = null;
            loadPostLayout = () =>
                             {
                             };
            
            OnPostLayoutUpdate.DoEveryTime(( timespan ) =>
                                           {
                                               loadPostLayout?.Invoke();
                                           });
        }

        /// <summary>
        /// Returns true only when the attribute exists and parses as a boolean. property is false
        /// in every other case. bool.TryParse accepts the "True"/"False" text that bool.ToString
        /// writes in SaveProjectLayout, so the value round-trips.
        /// </summary>
        private static bool LoadXmlToggle( XmlNode node, string name, out bool property )
        {
            property = false;
            XmlAttribute att = node.Attributes?[name];
            if( att != null )
            {
                try
                {
                    return bool.TryParse( att.Value, out property );
                }
                catch( Exception e )
                {
                    YYDebug.PrintException( "Failed to convert GizmosEnabled attribute to bool", e );
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the read-only flag, the background image path and the background-render flag as
        /// string attributes on the element that the base Save produces.
        /// </summary>
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement root = base.Save(_parentNode, _parentDocument);
            root.SetAttribute( "read_only", ReadOnly.ToString() );
            root.SetAttribute( "background_image", BackgroundImagePath );
            root.SetAttribute( "allow_render_background", AllowRenderBackground.ToString() );
            return root;
        }

        /// <summary>
        /// Tears the canvas down after base.Destroy. It stops playback, disposes plugins and native
        /// gizmo resources, frees the grid builder and resets the cursor. It optionally caches the
        /// grid settings, unsubscribes from the global managers, closes the overlap window,
        /// destroys every item, disposes the textures, and finally drops the delegates and
        /// listeners that would otherwise keep the canvas alive.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            // Playback is marked stopped before the plugins and items are torn down.
            IsSequencePlaying = false;
            
            DisposePlugins();
            
            //DISPOSE OF NATIVE RESOURCES
            if( TransformGizmoList != null )
            {
                foreach( TransformGizmo2D tg in TransformGizmoList )
                {
                    // Null entries in the gizmo list are tolerated.
                    tg?.Dispose();
                }
            }
            OriginSelectGizmo?.Dispose();
            
            //dispose of the grid builder
            m_gridbuilder?.Free();
            
            //reset the mouse cursor just in case
            ChangeCursor(eUserInteraction.Select);

            if( GridSettings != null )
            {
                // Grid settings are stored under m_gridSettingsKey only when m_storeGridSettings
                // is set.
                if( m_storeGridSettings )
                    GridSettingsCache.StoreSettings( m_gridSettingsKey, GridSettings );
            }
            
            // Removes the GizmoToggled and PreferencesChanged handlers, so these managers stop
            // calling back into a destroyed canvas.
            SequenceExtensionManager.OnSequenceGizmoToggled.Remove( GizmoToggled );
            PreferencesManager.OnChange.Remove( PreferencesChanged );
            
            m_currentItemOverlapWindow?.Close((eWindowCloseReason.Required));
            m_overlapTimer?.Stop();

            //Delete all items in the canvas and close windows
            TraverseItems( _item => { _item.Destroy(); return false; }, null );
            
            // Each texture field is nulled after disposal. The gizmo rendering above checks
            // m_zerozero and m_origin for null, so a late render skips them rather than drawing a
            // disposed texture.
            if( m_background != null )
            {
                m_background.Dispose();
                m_background = null;
            }

            if( backdropTextureRef != null )
            {
                backdropTextureRef.Dispose();
                backdropTextureRef = null;
            }

            if( m_zerozero != null )
            {
                m_zerozero.Dispose();
                m_zerozero = null;
            }

            if( m_origin != null )
            {
                m_origin.Dispose();
                m_origin = null;
            }
            
            if( m_selectedTracks != null )
            {
                m_selectedTracks.Clear();
                m_selectedTracks = null;
            }
            
            //this will stop the delegate preventing objects from being released when the sequencecanvas is destroyed
            OnModuleMouseMove = null;

            //Stop listening to the callbacks
            OnOriginChanged.ClearListeners();
            OnOriginDragged.ClearListeners();
            
            // This is the last handler detached. It keeps inspector selection changes from
            // reaching the destroyed canvas.
            InspectorManager.OnInspectorMultiSelectionChange.Remove(OnInspectorSelectionChange);
        }
    }
}
