using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Gadgets.Sequences.Plugins;
using System.Diagnostics.CodeAnalysis;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
	/// A gadget used to edit the canvas that Sequences occupy
	/// </summary>
	public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
	{
		#region CSS editable properties
		/// <summary>	The thickness of the resize selection area border </summary>
		[CSS("resize_thickness", "The thickness of the resize selection area border")]
		public GUIMeasurement ResizeThickness { get; set; }

		/// <summary>	The thickness of the rotate selection area border </summary>
		[CSS("rotate_thickness", "The thickness of the rotate selection area border")]
		public GUIMeasurement RotateThickness { get; set; }

		/// <summary> The minimum actual grid size that still allows the grid
		/// to render. </summary>
		[CSS("min_visible_size", "The minimum actual grid size that still allows the grid to render.")]
		public int MinVisibleGridSize { get; set; }

		[CSS("default_grid_color", "")]
		public Colour DefaultGridColour { get; set; }
		[CSS("default_grid_x", "")]
		public int DefaultGridX { get; set; }
		[CSS("default_grid_y", "")]
		public int DefaultGridY { get; set; }
        [CSS("default_grid_display", "")]
        public bool DefaultDisplayGrid { get; set; }
        [CSS("default_grid_snap", "")]
        public bool DefaultSnapToGrid { get; set; }


		/// <summary>	The cursor to use for moving canvas items </summary>
		[CSS("move_cursor", "The cursor to use for moving canvas items")]
		public string MoveCursor { get; set; }

		/// <summary>	The cursor to use for scaling canvas items </summary>
		[CSS("scale_cursor", "The cursor to use for scaling canvas items")]
		public string ScaleCursor { get; set; }

		/// <summary>	The cursor to use for rotating canvas items </summary>
		[CSS("rotate_cursor", "The cursor to use for rotating canvas items")]
		public string RotateCursor { get; set; }

		/// <summary>	The cursor to use for moving the sequence origin </summary>
		[CSS("move_origin_cursor", "The cursor to use for moving the sequence origin")]
		public string MoveOriginCursor { get; set; }

		/// <summary>	The cursor to use for moving canvas items via the transform gizmo </summary>
		[CSS("transform_move_cursor", "The cursor to use for moving canvas items via the transform gizmo")]
		public string TransformMoveCursor { get; set; }

		/// <summary>	The cursor to use for scaling canvas items via the transform gizmo </summary>
		[CSS("transform_scale_cursor", "The cursor to use for scaling canvas items via the transform gizmo")]
		public string TransformScaleCursor { get; set; }

		/// <summary>	The cursor to use for rotating canvas items via the transform gizmo </summary>
		[CSS("transform_rotate_cursor", "The cursor to use for rotating canvas items via the transform gizmo")]
		public string TransformRotateCursor { get; set; }

		/// <summary>	The color of the selection rectangle </summary>
		[CSS("selection_color", "The color of the selection rectangle")]
		public Colour SelectionColor { get; set; }

		/// <summary> The path to the image for the background </summary>
		[CSS("background_image", "")]
		public string BackgroundImagePath
		{
			// The getter returns the stored path as is; the setter is the part with side effects.
			get => mBackgroundImagePath;
            set
			{
				// A reload only happens once a texture exists and an old path is known. Before
				// that, only the path is stored, and the texture is presumably loaded later from
				// it.
				if (m_background != null && !String.IsNullOrEmpty(mBackgroundImagePath))
					ReloadTexture(ref m_background, mBackgroundImagePath, value);
				mBackgroundImagePath = value;
			}
		}

		/// <summary> The path to the image of the origin graphic </summary>
		[CSS("origin_image", "")]
		public string OriginImagePath { get; set; }

		/// <summary> The gui dimensions of the origin graphic </summary>
		[CSS("origin_size", "")]
		public GUIMeasurement OriginSize { get; set; }

		/// <summary> The GUI color of the origin graphic. Multiplies the image color </summary>
		[CSS("origin_color", "")]
		public Colour OriginColor { get; set; }

		/// <summary> The amount, in GUI pixels, that the bounds of anything drawable extend beyond their visual bounds.
		/// Added to the visual bounds with anywhere mouse interaction is calculated </summary>
		[CSS("bounds_margin", "The space between the item and the bounds from which input is determined")]
		public GUIMeasurement BoundsMargin { get; set; }

		/// <summary>	The amount, in GUI pixels, that the convex hull extends beyond the bounds of the item.
		/// Only affects the mouse interaction handling for paths, shapes and meshes. </summary>
		[CSS("convex_hull_margin", "The space between the convex hull and the bounds of the item")]
		public GUIMeasurement ItemConvexHullMargin { get; set; }

		/// <summary>	The amount, in GUI pixels, that the convex hull highlight extends beyond the bounds of the item.
		/// Only affects the spacing of the highlight artefact around paths, shapes and meshes. For a more
		/// constrictive highlight, set the margin to be negative. </summary>
		[CSS("convex_hull_highlight_margin", "The space between the convex hull and the bounds of the item when drawing the highlight")]
		public GUIMeasurement ItemConvexHullHighlightMargin { get; set; }
        #endregion

        #region Private members
        /// <summary>
        /// Picks the interaction for a mouse position, in priority order: sequence origin, then the
        /// viewport transform gizmo, then the multi-select origin buttons, then plugins, then the
        /// multi-select hotkey, then hit zones around the selection. The first match wins. Results
        /// ANDed with AllowedInteractions become None when that interaction is not allowed.
        /// </summary>
        private eUserInteraction CalculateMouseAction(float _mouseX, float _mouseY, eMouseButtons _buttons)
		{
			// Check if mouse is over origin, then it's translate origin (and it's allowed)
			if ((AllowedInteractions & eUserInteraction.MoveSequenceOrigin) != eUserInteraction.None &&
				IsMouseWithinOrigin(_mouseX, _mouseY) && Sequence?.lockOrigin != true)
			{
				// We are over the origin so allow movement operation
				return eUserInteraction.MoveSequenceOrigin;
			}

			// Null and empty are both treated as "nothing selected" below.
			IList<CanvasItem> selected = GetSelected();

			// Check if the mouse is over the origin gizmo
			// And check if the mouse is over the transform gizmo
			if ( selected != null && selected.Count > 0 && IsShowingViewportGizmo() )
			{
				// Read once for all gizmos, since it does not change during the loop.
				float pixelToScreenConversion = DPIPixelToScreenConversion;
				foreach (TransformGizmo2D transformGizmo in TransformGizmoList)
				{
					// Make sure we aren't going to interact with the gizmo should both the transform gizmo and
					// select gizmo both require mouse interaction
					eAxisLock gizmoAxes = transformGizmo.GetMouseOverAxes(GetTransformGizmoViewportSpace(), _mouseX, _mouseY, m_layout.ClipScale, pixelToScreenConversion);

					// The first gizmo that reports an axis and whose mode is allowed decides the
					// result. A gizmo whose mode is disallowed falls through to the next gizmo
					// rather than returning.
					if (TransformGizmo2D.IsAxisLock(gizmoAxes))
					{
						switch (transformGizmo.CurrentMode)
						{
							case eTransformGizmo.TRANSLATE:
								if ((AllowedInteractions & eUserInteraction.Translate) != eUserInteraction.None)
									return eUserInteraction.Translate | eUserInteraction.ViewportGizmo;
								break;
							case eTransformGizmo.SCALE:
								if ((AllowedInteractions & eUserInteraction.Scale) != eUserInteraction.None)
									return eUserInteraction.Scale | eUserInteraction.ViewportGizmo;
								break;
							case eTransformGizmo.ROTATE:
								if ((AllowedInteractions & eUserInteraction.Rotate) != eUserInteraction.None)
									return eUserInteraction.Rotate | eUserInteraction.ViewportGizmo;
								break;
							case eTransformGizmo.ORIGIN:
								if ((AllowedInteractions & eUserInteraction.MoveItemOrigin) != eUserInteraction.None)
									return eUserInteraction.MoveItemOrigin | eUserInteraction.ViewportGizmo;
								break;
						}
					}
				}
			}

			if (selected != null && selected.Count > 1 && IsShowingMultiSelectOriginGizmo())
			{
				// Check if the mouse is over any of the buttons that aren't the origin button (because that's handled by the translate below)
				SelectedButtons = OriginSelectGizmo.IsOverButton(_mouseX, _mouseY, m_layout.ClipScale, DPIPixelToScreenConversion);
				// SelectedButtons is kept as state, so the mouse-down handling can tell which
				// button was hit.
				if (SelectedButtons != OriginSelectButton.None)
					return eUserInteraction.OriginSelectGizmo;
			}

			// Plugins never get selected but take precedence if they are overtop
			if ((AllowedInteractions & eUserInteraction.Plugin) != eUserInteraction.None)
			{
				// Stored so that ChangeCursor can ask this plugin for its cursor when the result
				// is Plugin.
				m_mouseOverPlugin = MouseOverPlugin(_mouseX, _mouseY);
				if (m_mouseOverPlugin != null)
					return eUserInteraction.Plugin;
			}
			
			// It's ok to allow selection of multi items even when not over the selected item(s)
			if ((AllowedInteractions & eUserInteraction.Select) != eUserInteraction.None && Hotkey.IsPressed("Select Multiple"))
			{
				// Allow selection multi items
				return eUserInteraction.Select;
			}

			// With no selection, or with the backdrop image selected, the only possible action is
			// selecting. The backdrop image is never moved or scaled from here.
			if (selected == null || selected.Count == 0 || selected.Contains(canvasBackdropImage))
			{
				return eUserInteraction.Select & AllowedInteractions;
			}

			// This margin is in GUI pixels. GetSelectedBounds divides it by ClipScale itself.
			float tempMargin = BoundsMargin?.ToPixels(this) ?? 0f;
			rect bounds = GetSelectedBounds(tempMargin);

			// Handle thicknesses are GUI pixels divided by ClipScale, so they keep a constant
			// on-screen width. For example, 8 px at ClipScale 2 gives 4 canvas units.
			float scaleThickness = (ResizeThickness?.ToPixels(this) ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale;
			float rotateThickness = (RotateThickness?.ToPixels(this) ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale;
			// The outer hull is the bounds grown by the scale band and then by the rotate band.
			// Outside it, only Select is possible.
			rect rotateHull = bounds.Extrude(scaleThickness).Extrude(rotateThickness);

			if (rotateHull.Contains(_mouseX, _mouseY))
			{
				// With one item, the oriented bounding box is used for finer zones.
				// Multi-selections use only the axis-aligned bounds further down.
				if (selected.Count == 1) // Resizing only works on single items for now
				{
					CanvasItem s = selected[0];

					// Just checking if mouse is over the selected item, may have weird result when selecting a mesh under a larger sprite or
					// something, but the same problem already exists when moving it so that's ok.
					STraitBoundingBox boundingBoxItem = s as STraitBoundingBox;
					if (boundingBoxItem != null)
					{
						// The margin isn't handled as part of the polygon! So the polygon should never contain coordinates
						// outside the shape, have sharp corners are always shrunk rather than grown by the scale operation
						polygon poly = boundingBoxItem.OrientedBoundingBox;
						// Inside the oriented box means move. An item that disallows translation
						// gets Select instead.
						if ((AllowedInteractions & eUserInteraction.Translate) != eUserInteraction.None && poly.Hits(_mouseX, _mouseY))
						{
							// Move operation ... if allowed
							return s.AllowTranslate ? eUserInteraction.Translate : eUserInteraction.Select & AllowedInteractions;
						}

						// The scale handles (the edges of the area inside which scaling and rotating are handled uniquely by different
						// operations) are the GUI space thickness, transformed by the canvas scale
						float scaleHandles = (ResizeThickness?.ToPixels(this) ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale;

						// That then gets added onto the size of the apparent bounds for scale calculations:
						tempMargin += scaleHandles;

						if (s.AllowScale)
						{
							// Work out the area for the scale
							poly = boundingBoxItem.OrientedBoundingBox != null ? new polygon(boundingBoxItem.OrientedBoundingBox)
								: boundingBoxItem.GetPolygon(s.ClientToChildMatrix, 0.0f, null, true);

							// The scale zone is the oriented box grown by the bounds margin plus
							// the scale handle width. It is tested after the move test, so only
							// the ring around the box scales.
							poly.Extrude(tempMargin, tempMargin);

							if ((AllowedInteractions & eUserInteraction.ScaleByBbox) != eUserInteraction.None && poly.Hits(_mouseX, _mouseY))
							{
								// Scale operation ... if allowed
								if (_buttons.HasFlag(eMouseButtons.Middle) && (AllowedInteractions & eUserInteraction.Scale) != eUserInteraction.None)
								{
									return eUserInteraction.Scale;
								}

								CanvasMouseInteractionItem mouseInteractionItem = new CanvasMouseInteractionItem(s);
								// The handle width must be set before the direction is calculated,
								// because the direction depends on which edge band the mouse is
								// in.
								m_scaleHelper.ResizeThickness = GUIMeasurement.NativePixels(scaleHandles);
								m_scaleCursorDir = m_scaleHelper.CalculateScaleCursorDirection(mouseInteractionItem, _mouseX, _mouseY);

								// Frames that resize on scale get their own action, with the same
								// cursor as scaling.
								if (s is CanvasFrameItem frame && frame.ScaleResizesFrame)
									return eUserInteraction.ResizeFrame;
								return eUserInteraction.ScaleByBbox;
							}
						}

						if (s.AllowRotate)
						{
							// Rotation through the handles is only offered to items without
							// children.
							if ((s.ChildElements?.Count ?? 0) == 0)
							{
								// The rotate band lies outside the scale band. The margin here is
								// the bounds margin plus the scale width plus the rotate width.
								tempMargin += (RotateThickness?.ToPixels(this) ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale;

								poly = boundingBoxItem.OrientedBoundingBox != null ? new polygon(boundingBoxItem.OrientedBoundingBox)
									: boundingBoxItem.GetPolygon(s.ClientToChildMatrix, 0.0f, null, true);

								poly.Extrude(tempMargin, tempMargin);

								if ((AllowedInteractions & eUserInteraction.Rotate) != eUserInteraction.None && poly.Hits(_mouseX, _mouseY))
								{
									// Rotate operation ... if allowed
									return eUserInteraction.Rotate;
								}
							}
						}
					}


					// Can't translate (so select only) single item that has child, as we can't paste it
					if ((s.ChildElements?.Count ?? 0) == 0)
					{
						// A childless single item that matched none of the zones above ends as
						// Select. An item with children continues to the selection-wide checks
						// below.
						return eUserInteraction.Select & AllowedInteractions;
					}
				}

				// Translate is tested against the inner bounds before Rotate is tested against the
				// outer hull. The inner bounds lie inside the hull, so this order keeps the middle
				// as move.
				if (((AllowedInteractions & eUserInteraction.Translate) != eUserInteraction.None) && bounds.Contains(_mouseX, _mouseY))
				{
					// Move operation ... if allowed
					if (selected.Any(s => s.AllowTranslate))
						return eUserInteraction.Translate;
				}

				if (((AllowedInteractions & eUserInteraction.Rotate) != eUserInteraction.None) && rotateHull.Contains(_mouseX, _mouseY))
				{
					// Rotate operation ... if allowed
					if (selected.Any(s => s.AllowRotate))
						return eUserInteraction.Rotate;
				}
			}

			// Mouse fell only on the canvas, only allow select operation
			return eUserInteraction.Select & AllowedInteractions;
		}

		/// <summary>	Gets the size of the 'tightest packed shape' of the objects in the selection:
		/// if just one object is selected and it has an oriented bounding box, return the width and height of the object,
		/// otherwise return the dimensions of the selection bounds. </summary>
		/// <param name="sourceWidth"> [out] The width of the 'source' shape - selection bounds or object bounds. </param>
		/// <param name="sourceHeight">[out] The height of the 'source' shape - selection bounds or object bounds. </param>
		/// <returns>
		/// The dimensions of the tightest packed shape of the selected objects. Could be the object dimensions or the selection dimensions.
		/// </returns>
		private point GetSelectedTightestSize(out float sourceWidth, out float sourceHeight)
		{
			IList<CanvasItem> selected = GetSelected();
			sourceWidth = sourceHeight = 0.0f; // Initialise the out params
			if (selected.Count == 0)
				return new point();
			else if (selected.Count == 1)
			{
				STraitBoundingBox selectedBoundingBoxItem = selected[0]  as STraitBoundingBox;
				if ( selectedBoundingBoxItem != null )
				{
					// Edge lengths v0-v1 and v1-v2 give the box's own width and height. This
					// relies on the vertices being ordered around the box. The returned size is
					// the oriented size, while the out parameters carry BoundingBoxWidth and
					// BoundingBoxHeight.
					float boundingBoxWidth = (float)selectedBoundingBoxItem.OrientedBoundingBox.vertices[0].Distance(selectedBoundingBoxItem.OrientedBoundingBox.vertices[1]);
					float boundingBoxHeight = (float)selectedBoundingBoxItem.OrientedBoundingBox.vertices[1].Distance(selectedBoundingBoxItem.OrientedBoundingBox.vertices[2]);
					sourceWidth = selectedBoundingBoxItem.BoundingBoxWidth;
					sourceHeight = selectedBoundingBoxItem.BoundingBoxHeight;

					return new point(boundingBoxWidth, boundingBoxHeight);
				}
				else
				{
					// Items without an oriented box fall back to their axis-aligned global bounds
					// for both the return value and the out parameters.
					sourceWidth = selected[0].GlobalBounds.w;
					sourceHeight = selected[0].GlobalBounds.h;
					return selected[0].GlobalBounds.dimension;
				}
			}

			// Multiple selection, use the dimensions of the selection bounds and get the size of the largest
			// bounding box:
			point selectionBoundsDimension = GetSelectedBounds(0.0f).dimension;

			// This flag becomes true once an item with a bounding box has been seen. After that,
			// items without one no longer contribute to the out sizes.
			bool bFirstItem = false;
			foreach (CanvasItem selectedItem in selected)
			{
				STraitBoundingBox boundingBoxItem = selectedItem as STraitBoundingBox;
				if (boundingBoxItem != null)
				{
					if (!bFirstItem || boundingBoxItem.BoundingBoxWidth > sourceWidth)
					{
						sourceWidth = boundingBoxItem.BoundingBoxWidth;
					}
					if (!bFirstItem || boundingBoxItem.BoundingBoxHeight > sourceHeight)
					{
						sourceHeight = boundingBoxItem.BoundingBoxHeight;
					}
					bFirstItem = true;
				}
				else if ( bFirstItem == false ) // Use the global bounds size for things without bounding boxes
				{
					// Just use the size of the selection for those dimensions, can't enclose the selection any more tightly without an orientated bounding box on a single object
					if (selectedItem.GlobalBounds.w > sourceWidth)
					{
						sourceWidth = selectedItem.GlobalBounds.w;
					}
					if (selectedItem.GlobalBounds.h > sourceHeight)
					{
						sourceHeight = selectedItem.GlobalBounds.h;
					}
				}
			}
			// With several items, the return value is the union bounds size. The out parameters
			// hold the largest single item's width and height found above.
			return selectionBoundsDimension;
		}

		private rect GetSelectedBounds(float _margin)
		{
			if (GetSelected().Count == 0)
				return null;

			// The seed is an inverted rectangle, so the first union takes the first item's bounds.
			// If every selected item is locked or hidden, the seed itself is returned.
			rect result = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, false);
			result = GetSelected()
				.Where(i => !i.Locked && i.Visible)
				.Select(c => c.GlobalBounds)
				.Aggregate(result, rect.Union);

			// The margin comes in as GUI pixels and is turned into canvas units. For example, 6 px
			// at ClipScale 3 gives 2 units.
			_margin /= m_layout.ClipScale;
			return _margin != 0.0f ? result.Extrude(_margin) : result;
		}

		private point GetSelectedOrigin()
		{
			IList<CanvasItem> selected = GetSelected();
			// An item origin is only reported for a single selection. Any other count gives null.
			if (selected.Count == 1)
			{
				float x = selected[0].OriginX;
				float y = selected[0].OriginY;
				selected[0].TransformGlobalToChild(ref x, ref y);
				return new point(x, y);
			}
			return null;
		}

		private void ChangeCursor(eUserInteraction _action)
		{
			if (WindowInterface == null)
				return;

			string cursorName = "";

			// Base action is the action without modifying flags
			switch (_action & ~eUserInteraction.ViewportGizmo)
			{
				case eUserInteraction.Plugin:
					cursorName = m_mouseOverPlugin.CurrentCursor;
					break;
				case eUserInteraction.MoveSequenceOrigin:
				case eUserInteraction.MoveItemOrigin:
					cursorName = MoveOriginCursor;
					break;
				case eUserInteraction.Translate:
					cursorName = _action.HasFlag(eUserInteraction.ViewportGizmo) ? TransformMoveCursor : MoveCursor;
					break;
				case eUserInteraction.Rotate:
					cursorName = _action.HasFlag(eUserInteraction.ViewportGizmo) ? TransformRotateCursor : RotateCursor;
					break;
				case eUserInteraction.Scale:
				case eUserInteraction.ScaleByBbox:
				case eUserInteraction.ResizeFrame:
					// The non-gizmo scale cursor depends on the direction stored by
					// CalculateMouseAction.
					cursorName = _action.HasFlag(eUserInteraction.ViewportGizmo) ? TransformScaleCursor : RotatedScaleCursors[m_scaleCursorDir];
					break;
			}

			// A cursor ID of -1 means none is installed. When the name changes, the old cursor is
			// removed before a new one is added, so at most one is held.
			if (cursorName != m_cursorName && m_cursorID != -1)
			{
				WindowInterface.RemoveCursor(m_cursorID);
				m_cursorID = -1;
				m_cursorName = null;
			}

			// An empty name, for example for Select, leaves no custom cursor installed.
			if (m_cursorID == -1 && !String.IsNullOrEmpty(cursorName))
			{
				m_cursorID = WindowInterface.AddCursor(cursorName);
				m_cursorName = cursorName;
			}
		}

		// Remove all children of selected items. Prevent selection overlap errors
		private static IList<MouseInteractionItem> SelectionToInteractionItems(IList<CanvasItem> _selection)
		{
			List<MouseInteractionItem> def = new List<MouseInteractionItem>();
			foreach (CanvasItem canvasItem in _selection)
			{
				bool bAdd = true;
				ResourceBase curTrack = canvasItem.Track;
				// A child track is dropped when any other selected item is one of its ancestors.
				// Without this, a transform applied to the parent would be applied again to the
				// child.
				if (curTrack?.adapter<GMTrackAdapter>().parentTrack != null)
				{
					foreach (CanvasItem possibleParent in _selection)
					{
						if (possibleParent == canvasItem)
							continue;
						if (curTrack.adapter<GMTrackAdapter>().isChildOf(possibleParent.Track))
						{
							bAdd = false;
							break;
						}
					}
				}
				if (bAdd)
				{
					def.Add(new CanvasMouseInteractionItem(canvasItem));
				}
			}
			// The result is returned as a new list built from the collected items.
			return new List<MouseInteractionItem>(def);
		}
		#endregion

		#region Origin management
		/// <summary>	Determines if the canvas should lock the origin from being moved. </summary>
		public bool FreezeOrigin { get; set; } = false;
		/// <summary> If set, the origin for this canvas is calculated from this value instead of where the CanvasSettings says it is </summary>
		public ipoint CustomOrigin { get; set; } = null;
		
		private ipoint GetOrigin() {
			if (m_drag != null)
				return (CustomOrigin ?? new ipoint(CanvasSettings.xorigin, CanvasSettings.yorigin)) + new ipoint(m_drag - m_grab);
			else if (CustomOrigin != null)
				return CustomOrigin;
			else if (CanvasSettings == null)
				return new ipoint();
			return new ipoint(CanvasSettings.xorigin, CanvasSettings.yorigin);
		}

		private bool IsMouseWithinOrigin(float _mousex, float _mousey)
		{
			float pixelsize = OriginSize.ToPixels(this);
			point orig = (point)GetOrigin();
			// The hit area is an OriginSize square centred on the origin, scaled to canvas units.
			rect r = new rect(orig.x, orig.y, pixelsize / m_layout.ClipScale, pixelsize / m_layout.ClipScale, true);
			r.x -= r.w * 0.5f;
			r.y -= r.h * 0.5f;
			return r.Contains(_mousex, _mousey);
		}

		private bool GrabOrigin(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// If locked, do nothing
			if (FreezeOrigin)
				return false;

			// Do nothing if it's not the left mouse button
			if (!_buttons.HasFlag(eMouseButtons.Left))
				return false;

			// The first grab is kept separately because MoveOrigin may move m_grab for snapping
			// and must start from the real grab point on each move.
			m_grab = new point(_mousex, _mousey);
			m_origGrab = m_grab;
			m_drag = new point(_mousex, _mousey);
			return true;
		}

		private  void MoveOrigin(float _mousex, float _mousey)
		{
			// Early out if we haven't grabbed origin or if we let go and are now releasing it
			if (m_grab == null)
				return;

			// Reset the position to where the box started being dragged
			// Then check if shift is pressed - AKA if we are not going to snap, do nothing
			m_grab = m_origGrab;
			if (!Hotkey.IsPressed(SnapOriginHotkey))
			{
				// If origin is near to the right x and y origin, snap m_grab back to the start so that we can't accidentally set origin to 0 0 when near to origin
				float tolerance = ms_originSnapTolerance / m_layout.ClipScale;
				ipoint current = CustomOrigin ?? new ipoint(CanvasSettings.xorigin, CanvasSettings.yorigin);
				point projected = new point(current.x + (_mousex - m_grab.x), current.y + (_mousey - m_grab.y));
				// This is the distance of the would-be origin from (0,0). Inside the tolerance,
				// m_grab is shifted so the origin lands exactly on (0,0). For example, current
				// (3,2) with a mouse move of (-1,-1) projects to (2,1). Shifting the grab by (2,1)
				// yields (3,2)+(-1,-1)-(2,1) = (0,0).
				float distance = (float)Math.Sqrt(projected.x * projected.x + projected.y * projected.y);

				if (distance < tolerance)
					m_grab = new point(m_origGrab.x + projected.x, m_origGrab.y + projected.y);
			}

			// Compared with the last drag point, so listeners and redraws only happen when the
			// mouse actually moved.
			float deltax = _mousex - (m_drag?.x ?? 0);
			float deltay = _mousey - (m_drag?.y ?? 0);
			if (deltax != 0.0f || deltay != 0.0f)
			{
				m_drag = new point(_mousex, _mousey);
				RequireRenderEditor = true;

				if (OnOriginDragged.HasListeners)
				{
					ipoint origin = GetOrigin();
					OnOriginDragged.Throw((float)origin.x, (float)origin.y);
				}
			}
		}

		private void ReleaseOrigin(float _mousex, float _mousey)
		{
			if (m_grab != null)
			{
				// Releasing exactly at the grab point changes nothing. Because m_grab may have
				// been snapped, a snapped release differs from it and still applies.
				if (m_grab.x != _mousex || m_grab.y != _mousey)
				{
                    // A locked origin is not written, but OnOriginChanged below still fires with
                    // the delta.
                    if (Sequence?.lockOrigin != true)
                    {
                        UndoManager.DoUndoableAction("Move origin", BoundResource, () =>
                        {
                            // Adjust origin
                            CanvasSettings.xorigin += (int)(_mousex - m_grab.x);
                            CanvasSettings.yorigin += (int)(_mousey - m_grab.y);
                        });
                    }

                    // Notify listeners
                    OnOriginChanged.Throw(_mousex - m_grab.x, _mousey - m_grab.y);

					RequireRenderEditor = true;
				}
			}

			// Release the origin, we have finished our drag drop
			m_drag = null;
			m_grab = null;
		}
		#endregion

		#region Canvas Plugins
		private void InstantiatePlugins()
		{
			// Find all non abstract classes inheriting from ISequenceCanvasPlugin
			IList<TypeInfo> definedTypes = (from t in Assembly.GetCallingAssembly().DefinedTypes where
											(t != null && t.IsClass && !t.IsAbstract && typeof(ISequenceCanvasPlugin).IsAssignableFrom(t))
											select t).ToList();

			// Enough to include all types
			m_plugins = new List<ISequenceCanvasPlugin>(definedTypes.Count);

			foreach (TypeInfo type in definedTypes)
			{
				// Create it with the magic of reflection
				ISequenceCanvasPlugin plugin = (ISequenceCanvasPlugin) Activator.CreateInstance(type);

				// Add it to the list
				m_plugins.Add(plugin);

				// Setup the plugin
				plugin.Initialize(this);
			}
		}

		private void CancelPlugins()
		{
			if (m_mousePlugin == null)
				return;

			// The plugin that owns the current mouse action is told to cancel, and ownership is
			// then cleared.
			m_mousePlugin.CancelAction();
			m_mousePlugin = null;
		}

		// Returns bool of whether any input was taken by a plugin
		private bool MouseDownPlugins(float _x, float _y, eMouseButtons _b)
		{
			// Early out of this solution
			if (m_plugins == null)
				return false;

			// Consult each plugin for the hit
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
			{
				// If something hits, store it to ensure
				// that you can only operate on the one plugin globally
				if (plugin.OnMouseDown(_x, _y, _b))
				{
					// The first plugin to accept the press owns the action until mouse-up or
					// cancel. Later plugins are not asked.
					m_mousePlugin = plugin;
					return true;
				}
			}

			return false;
		}

		private  ISequenceCanvasPlugin MouseOverPlugin(float _x, float _y)
		{
			// Early out of this solution
			if (m_plugins == null)
				return null;

			// Consult each plugin for the hit
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
			{
				// If something hits, store it to ensure
				// that you can only operate on the one plugin globally
				if (plugin.OnMouseOver(_x, _y))
					return plugin;
			}

			// Only the first plugin in list order that reports the mouse over it is returned.
			return null;
		}

		// Tell the individual plugin of the update / drag
		private void MouseMovePlugins(float _x, float _y, float _deltax, float _deltay)
		{
			// Early out of this solution
			if (m_plugins == null)
				return;

			// Consult each plugin for the hit
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
			{
				// Just call the respective method
				plugin.OnMouseMove(_x, _y, _deltax, _deltay);
			}
		}

		// Tell the individual plugin the mouse was released. Change the status etc.
		private void MouseUpPlugins(float _x, float _y)
		{
			if (m_mousePlugin == null)
				return;

			// Just call the respective method
			m_mousePlugin.OnMouseUp(_x, _y);
			// Ownership ends on release, so the next press asks all plugins again.
			m_mousePlugin = null;
		}

		private void UpdatePlugins()
		{
			// Early out of this solution
			if (m_plugins == null)
				return;

			// Just call the respective method
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
				plugin.OnUpdate();
		}

		private void RenderPlugins(TimeSpan _deltatime)
		{
			// Early out of this solution
			if (m_plugins == null)
				return;

			// Just call the respective method
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
				plugin.OnRender(_deltatime);
		}

		/// <summary>	Checks if any plugin consumes the (context menu oriented) pressing of a given key </summary>
		/// <param name="_input">	The input (usually a key that was pressed). </param>
		/// <returns>True if a plugin consumed the shortcut.</returns>
		public bool PluginConsumeKeyboardShortcut(string _input)
		{
			// Early out of this solution
			if (m_plugins == null)
				return false;

			// Just call the respective method
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
				if (plugin.ConsumeKeyboardShortcut(_input))
					return true;

			return false;
		}

		/// <summary>	Asks the plugins in turn to fill out the context menus they might have with custom items,
		/// stopping at the first one that shows something </summary>
		public bool ShowPluginContextMenu()
		{
			// Early out of this solution
			if (m_plugins == null)
				return false;

			// Just call the respective method
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
				if (plugin.ShowContextMenu())
					return true;

			return false;
		}

		/// <summary>	Causes all plugins to consider whether the mouse has been double clicked. </summary>
		public bool PluginDoubleClick()
		{
			// Early out of this solution
			if (m_plugins == null)
				return false;

			// Just call the respective method
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
				if (plugin.OnDoubleClick())
					return true;

			return false;
		}

		private void DisposePlugins()
		{
			// Early out of this solution
			if (m_plugins == null)
				return;

			// Just call the respective method
			foreach (ISequenceCanvasPlugin plugin in m_plugins)
				plugin.Dispose();

			// Later plugin calls see null and return early.
			m_plugins = null;    // Don't touch them after disposing
		}
		#endregion
	}
}
