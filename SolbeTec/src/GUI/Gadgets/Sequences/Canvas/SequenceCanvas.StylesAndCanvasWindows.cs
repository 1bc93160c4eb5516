using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Timers;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        public delegate void OnMouseMoveEvent(float canvasSpaceX, float canvasSpaceY);

		#region Flags
		
		[Flags]
		public enum eEditorFlags : uint
		{
			None					=	0,
			GizmosButton			= 	1u << 0,
			TransformGizmosButton	=	1u << 1,
			TextToolButton			=	1u << 2,
			CanvasBackdropButton	= 	1u << 3,
				
			All						=	0xffffffff
		}

		public enum eNineSliceRenderMode
		{
			Disabled				=	0,
			UseSpriteSetting		=	1,
			Always					=	2,
			Outline					=	3
		}

		public enum eVectorSpriteRenderMode
		{
			Solid					=	0,
			Wireframe				=	1,
			SolidAndWireframe		=	2,
			Count					=	3
		}
		#endregion 
		
		#region Background Image
		
        [CSS("background_image","", eCSSMode.Style)]
        public string BackgroundImagePath
        {
            get
            {
                return mBackgroundImagePath;
            }
            set
            {
                // The old texture is reloaded only when one is already loaded from a non-empty
                // path; otherwise the new path is just stored for later use.
                if ( m_background != null && !string.IsNullOrEmpty(mBackgroundImagePath) )
                    ReloadTexture(ref m_background, mBackgroundImagePath, value);

                mBackgroundImagePath = value;
            }
        }
        #endregion
		
		#region Origin 
		
        [CSS("origin_image","", eCSSMode.Style)]
        public string OriginImagePath { get; set; }
		
		[CSS("origin_size","", eCSSMode.Style)]
		public GUIAlignmentInput OriginSize { get; set; }
		
		[CSS("origin_color","", eCSSMode.Style)]
		public Colour OriginColor { get; set; }
		
		#endregion
		
		#region Bounds and Convex Hull Rendering
		[CSS("bounds_margin","The space between the item and the bounds from which input is determined",eCSSMode.Style)]
		public GUIAlignmentInput BoundsMargin { get; set; }
		
		[CSS("convex_hull_margin","The space between the convex hull and the bounds of the item",eCSSMode.Style)]
		public GUIAlignmentInput ItemConvexHullMargin { get; set; }
		
		[CSS("convex_hull_highlight_margin","The space between the convex hull and the bounds of the item when drawing the highlight",eCSSMode.Style)]
		public GUIAlignmentInput ItemConvexHullHighlightMargin { get; set; }
		
		[CSS("bounds_style","The bounds frame guistyle",eCSSMode.Style)]
		public string BoundsStyle
		{
			get 
			{
				if ( m_boundsStyle != null )
				{
					return m_boundsStyle.StyleName;
				}
				return "";
			}
			set 
			{
				if ( m_boundsStyle == null )
				{
					m_boundsStyle = new GUIStyle();
				}
				m_boundsStyle.StyleName = value;
				
				if ( m_boundsStyle.FrameTexture != null && !m_boundsStyle.FrameTexture.IsLoaded )
				{
					// The frame texture may still be loading; once it arrives the editor is asked
					// to redraw so the bounds frame appears.
					m_boundsStyle.FrameTexture.OnLoad.DoOnce( (image) => { RequireRenderEditor = true; } );
				}
			}
		}
		
		#endregion
		
		#region Canvas Backdrop

		// Input values.
        [CSS("backdrop_text_margin_x","",eCSSMode.Style)]
        public GUIAlignmentInput BackdropTextMarginX { get; set; }

        [CSS("backdrop_text_margin_y","",eCSSMode.Style)]
        public GUIAlignmentInput BackdropTextMarginY { get; set; }

        [CSS("backdrop_fit_margin","",eCSSMode.Style)]
        public GUIAlignmentInput BackdropFitMargin { get; set; }

        [CSS("backdrop_text_color","",eCSSMode.Style)]
        public Colour BackdropTextColor { get; set; }

        [CSS("backdrop_style_name", "", eCSSMode.Style)]
        public string BackdropStyleName
        {
            get
            {
                return m_backdropStyleName;
            }
            set
            {
                m_backdropStyleName = value;
                // An empty or null name clears the backdrop style rather than creating a style
                // with no name.
                m_backdropStyle = string.IsNullOrEmpty(value) ? null : new GUIStyle(value);

                // Are we waiting to load the texture
                if ( m_backdropStyle != null )
                {
                if ( m_backdropStyle.Frame?.Valid ?? false )
                {
                    if (!m_backdropStyle.Frame.FrameTexture.IsLoaded)
                    {
                        // Redraw once the frame texture finishes loading, since the render
                        // requested below may run before it is ready.
                        m_backdropStyle.Frame.FrameTexture.OnLoad.DoOnce( (girb) => RequireRender = true );
                    }
                }
                }
                RequireRender = true;
            }
        }
		#endregion

		#region Bounds Tint
        /// <summary>
        /// Colour to use when drawing the ghost images of inspector items
        /// </summary>
        [CSS("delta_ghost_tint", "", eCSSMode.Style)]
        public Colour DeltaGhostTint { get; set; }

        /// <summary>
        /// Colour to use when drawing the ghost images of inspector items that have been cloned
        /// </summary>
        [CSS("delta_ghost_tint_clone", "", eCSSMode.Style)]
        public Colour DeltaGhostTintClone { get; set; }
		#endregion
		
		#region Zero Zero

        [CSS("zerozero_enabled","",eCSSMode.Style)]
        public bool ShowZeroZero { get; set; }

        [CSS("zerozero_image","",eCSSMode.Style)]
        public string ZeroZeroImagePath { get; set; }

        [CSS("zerozero_x_offset","",eCSSMode.Style)]
        public GUIAlignmentInput ZeroZeroXOffset { get; set; }

        [CSS("zerozero_y_offset","",eCSSMode.Style)]
        public GUIAlignmentInput ZeroZeroYOffset { get; set; }
		
		#endregion
		
		#region Render Style
		[CSS("allow_render_background","",eCSSMode.Style)]
		public bool AllowRenderBackground { get; set; } 
		#endregion
		
		#region Overlap Item Window

        /// <summary>
        /// While the overlap window is opened keep it updated with new items that are clicked through
        /// </summary>
        void UpdateOverlapItemWindowState()
        {
            if (!EnableOverlapWindow)
                return;

			// The chooser only makes sense while selecting; any other interaction closes it and
			// stops the timer.
			bool hideOverlapWindow = (m_displayedMouseAction != eUserInteraction.Select);
			
			if ( hideOverlapWindow )
			{
				CloseOverlapItemWindow();
				return;
			}
			
			// Check if we mouse has moved into the window - otherwise update the region to isolate it to
			if ( m_currentItemOverlapWindow != null )
			{
                // If the mouse is within the window then it's being used, keep it open
                if (m_currentItemOverlapWindow.AbsoluteMouseInputRect.Contains(WindowManager.MouseX, WindowManager.MouseY))
                    return;

                // We checked absolute space
                m_layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float mx, out float my);
                // Closing happens only when the mouse leaves the stored selector rect, which is in
                // gadget-relative space, hence the conversion above.
                if (m_overlapSelectorRect != null && !m_overlapSelectorRect.Contains(mx, my))
                {
                    CloseOverlapItemWindow();
                }
				else if ( m_highlightedItems != null )
				{
					// Add any new items on to the window
				    IList<CanvasItem> sortItems = m_currentItemOverlapWindow.CurrentItems.Union(m_highlightedItems).ToList();
					// Items hovered while the window is open are merged in rather than replacing
					// the list, so the user can click through a stack without losing earlier
					// entries.
					m_currentItemOverlapWindow.SetItems(sortItems);
                    m_pendingOverlapItems = sortItems;
                    return;
				}
			}
			
			// Fewer than two highlighted items means nothing overlaps, so there is nothing to
			// choose between.
			if ( m_itemUnderCursor == null || m_highlightedItems == null || m_highlightedItems.Count < 2)
			{
				CloseOverlapItemWindow();
				return;
			}

			// If we are waiting but the change is too dramatic then do something
            if (m_overlapTimer?.IsTicking ?? false)
            {
                // While the delay runs, a new item under the cursor restarts the wait so the
                // window opens for the latest overlap set, not a stale one.
                if (m_pendingOverlapItems == null || m_highlightedItems.Except(m_pendingOverlapItems).Any())
                {
                    if (m_highlightedItems.Count > 1)
                    {
                        m_overlapTimer.Reset();
                        m_pendingOverlapItems = m_highlightedItems;
                        return;
                    }
                    else
                    {
                        m_overlapTimer.Stop();
                        m_pendingOverlapItems = null;
                        return;
                    }
                }
            }

			if ( m_currentItemOverlapWindow == null )
			{
				if ( m_overlapTimer == null || !m_overlapTimer.IsTicking )
				{
					if ( m_highlightedItems.Count > 1 )
					{
						if ( m_overlapTimer == null )
						{
							// TimeSpan objects are pretty naff to give values to.
							int delayMs = PreferencesManager.Get<int>("cloud.Sequences.Overlap Selection Delay", false);
							// The delay preference is read only when the timer is first created;
							// later changes to it do not affect this canvas.
							m_overlapTimer = new DranoTor(false, delayMs, CreateOverlapItemWindow);
						}
						
						m_overlapTimer.Reset();
						m_overlapTimer.Start();
                        m_pendingOverlapItems = m_highlightedItems;
					}
				}
			}
        }
        
        /// <summary>
        /// Lazy-create the window when the timer triggers
        /// </summary>
        void CreateOverlapItemWindow()
		{
			// The timer can fire after the highlight has cleared, so an empty set must not open a
			// window.
			if ( m_highlightedItems == null || m_highlightedItems.Count == 0 )
				return;

            // Do not show the overlap window if it contains the canvas backdrop (Texture Group editor)
            if (m_highlightedItems.Contains(canvasBackdropImage))
                return;

            // Destroy old window
            m_currentItemOverlapWindow?.Destroy();

            CanvasItemOverlapWindow window = new CanvasItemOverlapWindow();
            window.Initialise(WindowInterface, m_highlightedItems, SelectItemWithKeyboardShortcuts);
            // Only clear the references if this window is still the current one; an older,
            // replaced window being destroyed must not wipe the newer one's state.
            window.OnDestroyed.DoEveryTime( (e)=>
            {
                if ( m_currentItemOverlapWindow == window )
                {
                    m_currentItemOverlapWindow = null;
                    m_overlapSelectorRect = null;
                }
            });
            
            m_pendingOverlapItems = m_highlightedItems;
            
            m_currentItemOverlapWindow = window;

            int desktopId = WindowInterface.FindContainingDesktop(this);
            // The desktop id keeps the window on the same desktop as the canvas when several are
            // open.
            window.ActivateAtMouse(null, false, desktopId);
            
            UpdateOverlapItemWindowPosition(false, desktopId);
		}
		
		void UpdateOverlapItemWindowPosition(bool alignToSmallest, int _desktop = -1)
		{
			if ( m_currentItemOverlapWindow == null )
				return;
            
			// Margin is in screen pixels, so dividing by the clip scale turns it into child canvas
			// units; at scale 2 a 10 px margin becomes 5 units.
			var margin = (m_currentItemOverlapWindow.MarginToItem?.value ?? 0) / m_layout.ClipScale;
            float mx = WindowManager.MouseX;
            float my = WindowManager.MouseY;

            Desktop desktop = _desktop != -1 ? WindowManager.GetDesktop(_desktop) : null;
            if (desktop != null)
            {
                var pos = desktop.PointToClient(DesktopManager.ScreenMouse);
                mx = pos.x;
                my = pos.y;
            }
            m_layout.ConvertScreenPositionToRelative(mx, my, out mx, out my);
			m_layout.ConvertRelativePositionToChildSpace(mx, my, out mx, out my);

            rect selectorRect = new rect(mx - margin, my - margin, margin * 2f, m_currentItemOverlapWindow.Height.value / m_layout.ClipScale, true);
			
			// Convert the above to Gadget space
			point itemPosition = selectorRect.position;
			// Child space to gadget space: subtract the clip offset then scale, the same formula
			// ChildRectToGadgetRect uses but without flooring.
			float gx = itemPosition.x * m_layout.ClipScale - m_layout.ClipOffsetX * m_layout.ClipScale;
			float gy = itemPosition.y * m_layout.ClipScale - m_layout.ClipOffsetY * m_layout.ClipScale;
			
			m_overlapSelectorRect = new rect(gx, gy, (selectorRect.w + margin * 2f) * m_layout.ClipScale, selectorRect.h * m_layout.ClipScale, true);

            // Then update the rect we store - which has to only use the gadget spacem
            bool fitsAtRight = m_overlapSelectorRect.right < RelativeContentRect.right;
            bool fitsAtLeft = m_overlapSelectorRect.left > RelativeContentRect.left;
            // If the selector fits on neither side, retry once with alignToSmallest set; the true
            // argument stops the recursion going deeper.
            if ( fitsAtRight || fitsAtLeft)
            {
				UpdateCanvasWindowPosition(m_currentItemOverlapWindow, selectorRect);
			}
			else if ( !alignToSmallest )
			{
				// The retry drops the desktop id, so the mouse position comes from WindowManager
				// rather than the desktop.
				UpdateOverlapItemWindowPosition(true);
			}
			else
            {
                UpdateCanvasWindowPosition(m_currentItemOverlapWindow, selectorRect);
            }
        }
        
		void CloseOverlapItemWindow()
		{
			if ( m_currentItemOverlapWindow != null )
			{
				m_currentItemOverlapWindow.Close( eWindowCloseReason.Cancel );
				m_currentItemOverlapWindow = null;
			}
			
			if ( m_overlapTimer?.IsTicking ?? false )
			{
				m_overlapTimer.Stop();
			}
		}
		#endregion
		
		#region Overlap Selector Mode
		
        /// <summary>
        /// Run when a window parented to this is positioning itself, so we can get this to click away / hover something 
        /// </summary>
        private void UpdateCanvasWindows()
        {
			if ( m_currentItemOverlapWindow != null )
			{
				UpdateOverlapItemWindowPosition(false);
			}
			
			// Eh, might need an UpdateQueue, but youd only get this issue if you kept multiple windows open at onces
			ActiveToolbox?.Update();
        }

        /// <summary>
        /// CanvasWindow wants to update its position
        /// </summary>
		/// <param name="_window">CanvasWindow to update</param>
		/// <param name="_alignTo">A rect we align to in the gadgetspace</param>
		/// <param name="_gadgetSpace">Is the coordinates of the rect provided in the gadget space or the child canvas space?</param>
        public void UpdateCanvasWindowPosition(CanvasWindow _window, rect _alignTo, bool _gadgetSpace = true, bool _favorRight = true)
        {
            if (_alignTo == null)
                return;

            if ( _gadgetSpace )
            {
                // Despite the flag name, a true value means the rect is in child space and is
                // converted here to gadget space.
                _alignTo = ChildRectToGadgetRect(_alignTo);
            }

            // Pulled into a variable to avoid references
            float xPos = _alignTo.x;
            float yPos = _alignTo.y;

            float width = _alignTo.w;
            float margin = _window.MarginToItem?.value ?? 0;

            // Smart detection of which workspace the canvas is in & the layout size of the canvas
            m_workspace = m_workspace ?? WindowInterface.FindContainingWorkspace(this);

            // Without a containing workspace there is nothing to clamp against, so the window is
            // left where it is.
            if ( m_workspace == null )
                return;

            m_workspaceArea = m_workspaceArea ?? WindowInterface.GetWorkspaceArea(m_workspace);
            rect workspaceBounds = m_workspaceArea?.AbsoluteContentRect ?? AbsoluteContentRect;
		
            rect gadgetBounds = AbsoluteContentRect;
            // canvasBounds is the visible part of the gadget, clipped to the workspace and
            // expressed relative to the workspace's top-left corner.
            rect canvasBounds = new rect
            (
                Math.Max(gadgetBounds.left, workspaceBounds.left) - workspaceBounds.left,
                Math.Max(gadgetBounds.top, workspaceBounds.top) - workspaceBounds.top,
                Math.Min(gadgetBounds.right, workspaceBounds.right) - workspaceBounds.left,
                Math.Min(gadgetBounds.bottom, workspaceBounds.bottom) - workspaceBounds.top
            );
            
            bool isOverlapWindow = _window == m_currentItemOverlapWindow;
            if (isOverlapWindow)
            {
                // The selector rect spans the aligned item plus the window, so moving the mouse
                // from the item to the window does not close it.
                m_overlapSelectorRect = new rect(xPos, yPos, width + margin + _window.Width.value, Math.Max(_alignTo.h, _window.Height.value), true);
            }
            
            // Since the gadget can be larger than the canvas, we need to scale positions between canvas and gadget space.
            if (_gadgetSpace)
            {
                var descendent = m_workspaceArea?.Layout.ClipScale ?? 1;
                xPos *= descendent;
                yPos *= descendent;
                width *= descendent;

                // Offset by the absolute position of the canvas for the next step
                xPos += gadgetBounds.left - workspaceBounds.left;
                yPos += gadgetBounds.top - workspaceBounds.top;
            }
            
            // We try to align to the right first, when that fails we try on the left (favorable positions can be used)
            bool rightAlign = !_window.RightAligned;
            bool leftAlign = !rightAlign;
            if(_window.CanChangeAlignment)
            {
                // This is re-calculated after alignment changes
                rightAlign = xPos - margin - _window.Width.value > canvasBounds.left;
                // With _favorRight the right side is tried even when the left also fits;
                // RightAligned is then set from the chosen side and read next time.
                leftAlign = (!rightAlign || _favorRight) && xPos + width + margin + _window.Width.value < canvasBounds.right;

                _window.RightAligned = leftAlign || !rightAlign;
            }
            
            // Non-overlap windows fall back to the right even when neither side fits, relying on
            // the clamp to keep them on screen; the overlap window goes left instead.
            if (leftAlign || (!rightAlign && !isOverlapWindow)) // Align right
            {
                xPos += width + margin;
                
                // Clamping keeps the window at least a margin inside canvasBounds on every side.
                xPos = MathHelper.Clamp(xPos, canvasBounds.left + margin, canvasBounds.right - _window.Width.value - margin);
                yPos = MathHelper.Clamp(yPos, canvasBounds.top + margin, canvasBounds.bottom - _window.Height.value - margin);
            }
            else if (rightAlign) // Left align
            {
                var marginWidth = _window.Width.value + margin;
                
                xPos -= marginWidth;
                if (isOverlapWindow)
                {
                    // Backup area of the input so we have more of a margin for the mouse cursor
                    m_overlapSelectorRect = new rect(xPos, m_overlapSelectorRect.y, width + marginWidth * 2, m_overlapSelectorRect.h, true);
                }

                xPos = MathHelper.Clamp(xPos, canvasBounds.left + margin, canvasBounds.right - _window.Width.value - margin);
                yPos = MathHelper.Clamp(yPos, canvasBounds.top + margin, canvasBounds.bottom - _window.Height.value - margin);
            }
            else if ( !_window.Frozen )
            {
                // Both failed, We will opt out of positioning
                m_overlapSelectorRect = new rect(gadgetBounds);
                xPos = gadgetBounds.left + margin;
                yPos = gadgetBounds.top + margin;
            }
            
            // Trouble: This system assumes we are aligning to 0, since we are aligning to a stored absolute coordinates, not a canvas space position.
            // Yeah its non-standard, because we only need the behaviour currently
            if (isOverlapWindow && m_overlapSelectorRect.y != yPos)
            {
                m_overlapSelectorRect.y = yPos;
                m_overlapSelectorRect.h += margin;
            }
            
            _window.SetPosition(new point(xPos, yPos), false, false);
        }
        #endregion

        private void ToggleCanvasWindowVisibility(bool _toggle)
        {
            // No change
            if (CanvasWindowsEnabled == _toggle)
                return;

            // The toolbox is disabled alongside the canvas windows so it does not reappear while
            // they are off.
            CanvasWindowsEnabled = _toggle;

            //Temp fix for toolbox appearing after enabling and disabling of CanvasWindows
            if (ActiveToolbox != null)
                ActiveToolbox.RequestDisabled = !_toggle;
        }

		#region Track Color Randomizer
		
		public HSVColourRandomizer TrackColourRandomizer 
		{
			get { return m_trackColourRandomizer; }
			set { m_trackColourRandomizer = value; }
		}
		
		#endregion
		
        #region SensibleChildCoordinateOrigin

        private static float ms_originSnapTolerance = 8;
        #endregion

        public void WorkspaceChanged()
        {
            m_workspace = null;
            m_workspaceArea = null;
        }

        #region Loading Saving
        public rect ChildRectToGadgetRect(rect r)
        {
            // Floors every component so gadget rects land on whole pixels; for example scale 2,
            // offset 10, x 15 gives floor(30 - 20) = 10.
            return new rect((float)Math.Floor(r.x * m_layout.ClipScale - m_layout.ClipOffsetX * m_layout.ClipScale),               // X
                            (float)Math.Floor(r.y * m_layout.ClipScale - m_layout.ClipOffsetY * m_layout.ClipScale),               // Y
                            (float)Math.Floor(r.w * m_layout.ClipScale),                                                   // W
                            (float)Math.Floor(r.h * m_layout.ClipScale),                                                   // H
                            true);
        }

        public rect GadgetRectToChildRect(rect r)
        {
            // Inverse of ChildRectToGadgetRect; flooring both ways means a round trip can lose up
            // to one unit.
            return new rect((float)Math.Floor(r.x / m_layout.ClipScale + m_layout.ClipOffsetX),               // X
                            (float)Math.Floor(r.y / m_layout.ClipScale + m_layout.ClipOffsetY),               // Y
                            (float)Math.Floor(r.w / m_layout.ClipScale),                                                   // W
                            (float)Math.Floor(r.h / m_layout.ClipScale),                                                   // H
                            true);
        }
        #endregion
    }
}
