using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Filesystem;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.UI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.PrefsMgr;
using SolbeTec.Resources;
using SolbeTec.Sequences.Extensions;
using SolbeTec.Sequences;
using SolbeTec.TextEditor;
using SolbeTec.Utils.Sequences.Extensions;
using SolbeTec.Utils;
using SolbeTec.IDE;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas;

public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
{
	#region -- OVERRIDDEN --

	private void NewTransformGizmo()
	{
		TransformGizmo2D gizmo = new TransformGizmo2D("sequence_viewport_gizmo");
		gizmo.LocalSpaceFunc = GetGizmoLocalTransform;
		gizmo.OnGizmoChanged.DoEveryTime(delegate (eTransformGizmo _mode)
		{
			m_toggleTransformGizmosTool.SetCurrentGizmo(_mode);
			RequireRenderEditor = true;
		});
		TransformGizmoList.Add(gizmo);
	}

	public bool TraverseItems(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem, bool _allowNesting = true)
	{
		Func<ICanvasElement, bool> traverse = null;
		traverse = (ICanvasElement _p) =>
		{
			if (_p.ChildElements == null)
			{
				return false;
			}

			// Iterates over a copy so callbacks may add or remove child elements without
			// invalidating the enumeration.
			foreach (ICanvasElement _elem in _p.ChildElements.ToList())
			{
				if (_elem is CanvasItem _item)
				{
					if (_preitem != null && _preitem.Invoke(_item))
					{
						return true;
					}

					// CanvasSequence children are not descended into, so nested sequences run
					// their own traversal; a true from either callback stops the whole walk.
					if (_item.GetType() != typeof(CanvasSequence) && _item.TraverseItems(_preitem, _postitem))
					{
						return true;
					}

					if (_postitem != null && _postitem.Invoke(_item))
					{
						return true;
					}
				}
				else if (_elem.GetType() != typeof(CanvasSequence))
				{
					// A true returned inside a non-item element also ends the outer traversal.
					if (traverse.Invoke(_elem))
					{
						return true;
					}
				}
			}

			return false;
		};

		// Since this needs to be a separate traverse method from ICanvasElement's method, we can't just call base.TraverseItems
		return traverse.Invoke(this);
	}

	private void PostUpdateRootTransforms()
	{
		if (PushRootTransformMatrix && (RootScaleX != 1 || RootScaleY != 1 || RootRotation != 0 || RootOriginX != 0 || RootOriginY != 0))
		{
			// Builds scale * (T(-origin) * R * T(+origin)): rotation pivots about the scaled
			// origin, and the result is only recomputed when some root value differs from
			// identity, so an identity setup keeps whatever m_rootMatrix already held.
			Matrix4 transformMatrix = Matrix4.CreateScale(RootScaleX, RootScaleY, 1);
			Matrix4 rotationMatrix = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-RootRotation));
			Matrix4 translationToOriginMatrix = Matrix4.CreateTranslation(-RootScaledOriginX, -RootScaledOriginY, 0);
			Matrix4 translationFromOriginMatrix = Matrix4.CreateTranslation(RootScaledOriginX, RootScaledOriginY, 0);
			m_rootMatrix = transformMatrix * (translationToOriginMatrix * rotationMatrix * translationFromOriginMatrix);
		}

		RebuildAllItemsInCanvas();
		UpdateGlobalBounds();
	}

	/// <summary>
	/// Walks up through ParentItemIfNested until reaching a canvas that is not nested, and returns
	/// that one.
	/// </summary>
	public SequenceCanvas GetTopLevelCanvas()
	{
		// Yeah we can't directly set this because CanvasItems will be nested items of the canvas that they're nested within
		// So we grab the last match we find from there down to the base of the nested sequences - the canvas that isn't nested in an item
		if (ParentItemIfNested != null)
			return ParentItemIfNested.Canvas.GetTopLevelCanvas();
		return this;
	}

	/// <summary>
	/// Nested canvases always defer to the top-level canvas, so every item shares the root matrix.
	/// </summary>
	public Matrix4? GetMatrix()
	{
		if (ParentItemIfNested != null)
			return ParentItemIfNested.Canvas.GetMatrix();
		// Must mirror the identity test in PostUpdateRootTransforms; returning null here means
		// callers push no matrix, which keeps a matrix left over from an earlier non-identity
		// setup from being used.
		if (!PushRootTransformMatrix || (RootScaleX == 1 && RootScaleY == 1 && RootRotation == 0 && RootOriginX == 0 && RootOriginY == 0))
			return null;
		return m_rootMatrix;
	}

	public rect GetScreenRect()
	{
		if (ParentItemIfNested != null)
			return ParentItemIfNested.Canvas.GetScreenRect();
		return ScreenCanvasRect;
	}

	#endregion // Overridden

	#region --- TOOLS ---

	/// <summary>
	/// The gizmo is hidden for read-only or nested canvases, empty canvases, or when the extension
	/// setting disables viewport tools.
	/// </summary>
	private bool IsShowingViewportGizmo()
	{
		// If these things are null then the gizmo has not been initialized...
		if (TransformGizmoList == null || ReadOnly || NestedSequence || !(ChildElements?.Count > 0) || !SequenceExtensionManager.IsGizmoEnabled(CanvasGizmoSettingsForSequences.ViewportTransformTools))
		{
			return false;
		}

		// Any other tool is currently selected
		if (m_displayedMouseAction != eUserInteraction.Select)
		{
			return true;
		}

		// Something under the cursor means that the gizmo is still displaying
		if (m_itemUnderCursor != null && !m_itemUnderCursor.Locked && m_itemUnderCursor.Visible && !IsSequencePlaying)
		{
			return true;
		}

		// Pah! Hide all those invisible gizmos!
		IList<CanvasItem> selectedItems = GetSelected();
		if (selectedItems == null || selectedItems.Count <= 0)
		{
			return false;
		}

		// If every selected item is hidden or deactivated there is nothing visible to manipulate.
		if (selectedItems.All(_item => !_item.Visible || _item.Deactivated))
		{
			return false;
		}

		// Nope just show the gizmo normally
		return true;
	}

	/// <summary>
	/// Only a selection of two or more items has an origin choice between group and individual.
	/// </summary>
	private bool IsShowingMultiSelectOriginGizmo()
	{
		return OriginSelectGizmo != null && GetSelected().Count > 1;
	}

	/// <summary>
	/// Allows the user to take the new style toolbox and move it back into the app's
	/// main window so its attached. This is not saved, so is a temporary feature.
	/// </summary>
	public void MakeToolboxAttached()
	{
		// Make sure its not this time that we use it to create the new window on top
		if (ActiveToolbox != null)
		{
			m_toolboxForceDetach = true;
		}

		// Reset the last location of toolbox so that it attaches
		m_lastToolboxLocation = null;
	}

	public void CloseToolbox()
	{
		if (ActiveToolbox != null)
		{
			ActiveToolbox.Close(eWindowCloseReason.Code);
			ActiveToolbox = null;
		}
	}

	/// <summary>
	/// With no selection the item under the cursor supplies the axes; with no such item the default
	/// transform is returned.
	/// </summary>
	public LocalSpaceTransform GetGizmoLocalTransform()
	{
		LocalSpaceTransform localSpaceTransform = new LocalSpaceTransform();
		IList<CanvasItem> selectedItems = GetSelected();
		if (selectedItems == null || selectedItems.Count == 0)
		{
			if (m_itemUnderCursor == null)
			{
				// Default values
				return localSpaceTransform;
			}

			// Get the item's local transform.
			m_itemUnderCursor.GetAxes(out localSpaceTransform.XAxisDirection, out localSpaceTransform.YAxisDirection);
			localSpaceTransform.ScaleX = m_itemUnderCursor.LocalVars.ScaleX;
			localSpaceTransform.ScaleY = m_itemUnderCursor.LocalVars.ScaleY;
			return localSpaceTransform;
		}

		if (selectedItems.Count > 1)
		{
			// Sets the transform to match the screen; for multi-selection
			localSpaceTransform.XAxisDirection = 0;
			localSpaceTransform.YAxisDirection = 270;
			localSpaceTransform.ScaleX = 1;
			localSpaceTransform.ScaleY = 1;
		}
		else
		{
			// Get the item's local transform.
			selectedItems[0].GetAxes(out localSpaceTransform.XAxisDirection, out localSpaceTransform.YAxisDirection);
			localSpaceTransform.ScaleX = selectedItems[0].LocalVars.ScaleX;
			localSpaceTransform.ScaleY = selectedItems[0].LocalVars.ScaleY;
		}

		return localSpaceTransform;
	}

	public eViewportSpace GetTransformGizmoViewportSpace()
	{
		IList<CanvasItem> selectedItems = GetSelected();
		// Local space only applies to a single item; any multi-selection falls back to global
		// space.
		if (TransformGizmoList[0].CurrentSpace == eViewportSpace.Local && (selectedItems == null || selectedItems.Count <= 1))
		{
			return eViewportSpace.Local;
		}

		return eViewportSpace.Global;
	}

	public void UpdateViewportGizmo()
	{
		if (TransformGizmoList == null)
		{
			return;
		}

		// Only unlocked, active, visible items get gizmos; hidden ones are excluded even if
		// selected.
		List<CanvasItem> _selectedItems = GetSelected().Where(i => !i.Locked && !i.Deactivated && i.Visible).ToList();
		if (!_selectedItems.Any())
		{
			if (m_itemUnderCursor != null && !m_itemUnderCursor.Locked && m_itemUnderCursor.Visible)
			{
				// Hovering with nothing selected keeps a gizmo on the hovered item by using its
				// bounds as the selected area.
				m_selectedArea = m_itemUnderCursor.GlobalBounds;
			}
			else
			{
				return;
			}
		}

		if (m_selectedArea == null)
		{
			return;
		}

		// Group origin mode puts one gizmo at the centre of the selection bounds and drops the
		// rest.
		if (_selectedItems.Count > 1 && OriginSelectGizmo.CurrentOriginMode == eGizmoOriginMode.GroupOrigin)
		{
			point selectedCentre = GetSelectedBounds(0).Centre();
			TransformGizmoList[0].SetPosition(selectedCentre.x, selectedCentre.y);

			// Remove all but 1 gizmo
			if (TransformGizmoList.Count > 1)
			{
				// m_gizmoToAxes is cleared whenever gizmos are removed so that it cannot refer to
				// discarded gizmos.
				m_gizmoToAxes.Clear();
				TransformGizmoList.RemoveRange(1, TransformGizmoList.Count - 1);
			}
		}
		else if (_selectedItems.Count > 1)
		{
			// One gizmo per selected item, created on demand; surplus gizmos from a larger earlier
			// selection are removed afterwards.
			int _gizmoPointer = 0;
			foreach (CanvasItem _itemUnderCursor in _selectedItems)
			{
				float _originX = _itemUnderCursor.OriginX;
				float _originY = _itemUnderCursor.OriginY;
				// Item origins are converted into child space before positioning the gizmo.
				_itemUnderCursor.TransformGlobalToChild(ref _originX, ref _originY);

				if (TransformGizmoList.Count - 1 < _gizmoPointer)
				{
					NewTransformGizmo();
				}

				// Move the active one
				TransformGizmoList[_gizmoPointer].SetPosition(_originX, _originY);
				_gizmoPointer++;
			}

			if (TransformGizmoList.Count > _gizmoPointer)
			{
				m_gizmoToAxes.Clear();
				TransformGizmoList.RemoveRange(_gizmoPointer, TransformGizmoList.Count - _gizmoPointer);
			}
		}
		else
		{
			CanvasItem _itemUnderCursor = _selectedItems.Count == 0 ? m_itemUnderCursor : _selectedItems[0];
			if (_itemUnderCursor != null)
			{
				float _originX = _itemUnderCursor.OriginX;
				float _originY = _itemUnderCursor.OriginY;
				_itemUnderCursor.TransformGlobalToChild(ref _originX, ref _originY);
				TransformGizmoList[0].SetPosition(_originX, _originY);
			}

			// Remove the extra gizmos
			if (TransformGizmoList.Count > 1)
			{
				m_gizmoToAxes.Clear();
				TransformGizmoList.RemoveRange(1, TransformGizmoList.Count - 1);
			}
		}

		RequireRenderEditor = true;
	}

	/// <summary>
	/// When there's a multi-select (more than 1 visible unlocked items)
	/// this will toggle the multi-select origin gizmos.
	/// </summary>
	public void ToggleMultiSelectOriginGizmos()
	{
		if (OriginSelectGizmo == null)
		{
			return;
		}

		List<CanvasItem> _selectedItems = GetSelected().Where(i => !i.Locked && !i.Deactivated && i.Visible).ToList();
		if (_selectedItems.Count < 2)
		{
			return;
		}

		if (OriginSelectGizmo.CurrentOriginMode == eGizmoOriginMode.GroupOrigin)
		{
			OriginSelectGizmo.SelectMode(OriginSelectButton.IndividualOrigins);
		}
		else
		{
			OriginSelectGizmo.SelectMode(OriginSelectButton.GroupOrigin);
		}
	}

	#endregion // Tools

	#region -- RENDERING --

	private void RenderLayer_Background(TimeSpan _deltatime, rect _contentarea)
	{
		// If axes are displayed, draw these first so that our overlays/backdrop will draw over them
		if (ShowAxes && IsGizmoEnabled(eBuiltinCanvasGizmo.Axes))
		{
			// Converts screen-sized content extents into canvas units, e.g. a ClipScale of 2 makes
			// a 800-wide area span 400 units.
			float _u = 1.0f / Layout.ClipScale;
			float _top = _contentarea.top + m_layout.ClipOffsetY;
			float _bottom = _top + (_contentarea.h * _u);
			float _left = _contentarea.left + m_layout.ClipOffsetX;
			float _right = _left + (_contentarea.w * _u);
			// Axes are only drawn when the origin line at 0 lies inside the visible range on
			// either axis.
			if ((_top < 0 && _bottom > 0) || (_left < 0 && _right > 0))
			{
				PrimitiveBuilder<VertexFormatXYC> _builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 4, "Sequence Axes");

				// X Axis
				_builder.AddXYC(_left, 0, AxesColor);
				_builder.AddXYC(_right, 0, AxesColor);

				// Y Axis
				_builder.AddXYC(0, _top, AxesColor);
				_builder.AddXYC(0, _bottom, AxesColor);

				// End & Draw
				_builder.End();
			}
		}

		// Draw Backdrop
		if (m_backdropStyle != null && CanvasSettings?.showBackdrop == true && m_backdropStyle.Frame.Valid)
		{
			float _width = CanvasSettings.backdropWidth;
			float _height = CanvasSettings.backdropHeight;

			// Adjust size to zoom level
			_width *= m_layout.ClipScale;
			_height *= m_layout.ClipScale;

			// If the backdrop's too small, don't bother trying to call RenderFrame
			if (_width >= m_backdropStyle.FrameSizes[0].w * 2 && _height >= m_backdropStyle.FrameSizes[0].h * 2)
			{
				// Apply inverse of zoom
				if (m_layout.ClipScale != 1)
				{
					// Every PushMatrix here is paired with the PopMatrix below under the same
					// ClipScale condition.
					Scene.PushMatrix(Matrix4.CreateScale(1 / m_layout.ClipScale, 1 / m_layout.ClipScale, 1));
				}

				// Centered around the top-left root
				float _originX = -(int)(_width * 0.5f);
				float _originY = -(int)(_height * 0.5f);

				// Sequence name text
				if (Sequence != null)
				{
					// The label sits above the frame's top-left corner, offset by the configured
					// margins.
					TextRenderer.DrawText($"{Sequence.name} : {CanvasSettings?.backdropWidth}x{CanvasSettings?.backdropHeight}", _originX + BackdropTextMarginX?.ToPixels(this) ?? 0, _originY - BackdropTextMarginY?.ToPixels(this) ?? 0,
						Font.FontForCurrentDPI(), eFontAlign.Left, eFontAlign.Bottom, BackdropTextColor ?? Colour.White);
				}

				// Render!
				m_backdropStyle.Frame.RenderFrame(_originX, _originY, _width, _height, m_backdropStyle.ContentColour, DPIPixelToScreenConversion);

				// Pop the inverse zoom matrix
				if (m_layout.ClipScale != 1)
				{
					Scene.PopMatrix();
				}
			}

			// Update opacity to reflect the settings in sequence
			if (canvasBackdropImage != null)
			{
				canvasBackdropImage.SetOpacity(CanvasSettings.backdropImageOpacity);
			}
		}
	}

	protected void UpdateBackdropImage(string _texturePath)
	{
		// If it doesn't exist or they shouldn't be shown
		if (!CanvasSettings.showBackdropImage || !CanvasSettings.showBackdrop || string.IsNullOrEmpty(_texturePath))
		{
			// Existing item gets deleted
			if (canvasBackdropImage != null)
			{
				// The selection is cleared first so that it holds no reference to the destroyed
				// item.
				if (canvasBackdropImage.IsSelected)
				{
					ClearSelectedItems(true);
				}

				ExplicitRemoveCanvasElement(canvasBackdropImage);
				canvasBackdropImage.Destroy();
				canvasBackdropImage = null;
			}

			// Nothing else to do
			return;
		}

		// New item gets created
		if (canvasBackdropImage == null)
		{
			canvasBackdropImage = new SequenceCanvasBackdrop(this, backdropTextureRef, CanvasSettings, Sequence);
			canvasBackdropImage.AllowSelect = Sequence != null;
			// Inserted at index 0 so the backdrop image draws beneath every other item.
			ExplicitAddCanvasElement(0, canvasBackdropImage);
		}

		// The image has changed so we need a new texture ref
		if (backdropTextureRef != null && backdropTextureRef.ActualTexture.ImageRef.filename != _texturePath)
		{
			backdropTextureRef.Dispose();
			backdropTextureRef = null;
		}

		if (backdropTextureRef == null)
		{
			// Create the texture
			backdropTextureRef = TextureManager.Load(_texturePath);
			Image _image = backdropTextureRef.GetActualTexture().ImageRef;

			// Wait for it to load & then set it on the component
			if (_image != null && !_image.IsLoaded)
			{
				_image.OnLoad.DoEveryTime((_loadedImage) => { UpdateCanvasItemImage(_loadedImage); });
			}
			else if (canvasBackdropImage != null)
			{
				canvasBackdropImage.ImageTexture = backdropTextureRef;
			}

			// Load!
			if (_image != null && !_image.IsLoaded)
			{
				_image.Load(_image.filename);
			}
		}
	}

	private void RenderLayer_Items(TimeSpan _deltatime, rect _contentarea)
	{
		RenderElement(_deltatime, m_layout);
	}

	private void RenderLayer_Grid(TimeSpan _deltatime, rect _contentarea)
	{
		if (GridSettings == null || !GridSettings.DisplayGrid || IsSequencePlaying)
		{
			return;
		}

		// The grid is rendered in child space, so the screen-space corners of the content area are
		// converted first.
		Layout.ConvertRelativePositionToChildSpace(_contentarea.x, _contentarea.y, out float childTopLeftX, out float childTopLeftY);
		Layout.ConvertRelativePositionToChildSpace(_contentarea.right, _contentarea.bottom, out float childBottomRightX, out float childBottomRightY);

		RenderGrid(_deltatime, new rect(childTopLeftX, childTopLeftY, childBottomRightX, childBottomRightY));
	}

	/// <summary>
	/// Overlays are drawn under an inverse zoom matrix so they keep a constant screen size; the
	/// push and pop must stay paired.
	/// </summary>
	protected virtual void RenderLayer_Overlays(TimeSpan _deltatime, rect _contentarea)
	{
		if (m_layout.ClipScale != 1)
		{
			Scene.PushMatrix(Matrix4.CreateScale(1 / m_layout.ClipScale, 1 / m_layout.ClipScale, 1));
		}

		// Call overlay events for plugins
		OnRenderOverlay.Throw(_deltatime, _contentarea);

		// Render the bespoke renderings from this structure
		RenderOverlays(_deltatime, m_layout);
		RenderCanvasOverlays(_deltatime, _contentarea);

		// Display the gizmo, which requires the offsets to be removed
		if (GizmosEnabled)
		{
			if (!IsSequencePlaying)
			{
				RenderGizmos(_deltatime, m_layout, DPIPixelToScreenConversion);
			}

			// This should happen outside of the plays check, as TTW & Gizmos can be rendered at Runtime
			RenderCanvasGizmos(_deltatime, _contentarea);
		}

		if (m_layout.ClipScale != 1)
		{
			Scene.PopMatrix();
		}
	}

	private void RenderAllLayers(TimeSpan _deltatime, rect _contentarea)
	{
		// Embedded and nested canvases draw only their items; the backdrop, grid, plugins and
		// overlays belong to the root canvas.
		bool _rootLevel = !EmbeddedSequence && !NestedSequence;

		if (_rootLevel)
		{
			RenderLayer_Background(_deltatime, _contentarea);
		}

		// Items draw after the background and before the grid and overlays so those sit on top.
		RenderLayer_Items(_deltatime, _contentarea);

		if (_rootLevel)
		{
			RenderLayer_Grid(_deltatime, _contentarea);
			RenderPlugins(_deltatime);
			RenderLayer_Overlays(_deltatime, _contentarea);
		}
	}

	/// <summary>
	/// Double-click is only hooked up with editor features on; mouse, zoom and scroll hooks need
	/// _isEditor.
	/// </summary>
	private void SubscribeEvents(bool _isEditor, bool _enableEditorFeatures, bool _canvasRendersItself)
	{
		// Things required for the editor only
		if (_enableEditorFeatures)
		{
			// GUI<->Canvas interaction combo
			OnMouseLeftDoubleClick.DoEveryTime(Canvas_LeftDoubleClick);
		}

		// Things required for the editor and player
		if (_isEditor)
		{
			// Mouse Entering/Leaving
			OnEnter.DoEveryTime(Canvas_MouseEnter);
			OnLeave.DoEveryTime(Canvas_MouseLeave);

			// Mouse Button Events
			OnMouseDown.DoEveryTime(Canvas_MouseDown);
			OnMouseMove.DoEveryTime(Canvas_MouseMove);
			OnMouseUp.DoEveryTime(Canvas_MouseUp);

			// Event Requirements
			OnRender.DoEveryTime(RenderCanvasBackground);
			OnZoom.DoEveryTime(ZoomChanged);
			OnScroll.DoEveryTime(ScrollChanged);
		}

		if (_canvasRendersItself)
		{
			// Render everything
			OnClientRender.DoEveryTime(RenderAllLayers);
		}
	}

	private void ZoomChanged(float _zoomscale)
	{
		RequireRenderEditor = true;
		CloseOverlapItemWindow();
		UpdateCanvasWindows();
	}

	private void ScrollChanged(eGUIDirection _scrolldirection, float _scrollvalue)
	{
		CloseOverlapItemWindow();
		UpdateCanvasWindows();
	}

	#endregion // Rendering

	#region -- UTILITY --

	public void DoUndoableRecord(bool _selectedOnly, Action a)
	{
		// A null result is replaced by an empty list so the undo call always receives a
		// collection.
		IEnumerable<ResourceBase> _undoObjs = GetDirtyControllersForUndo(_selectedOnly) ?? new List<ResourceBase>();
		// Changes are ignored while the action runs; when PopIgnoreChanges reports true the
		// sequence is redisplayed once at the playhead.
		PushIgnoreChanges();
		UndoManager.DoUndoableAction("Modified", _undoObjs, a);
		if (PopIgnoreChanges())
		{
			DisplaySequence(Sequence.headPosition);
		}
	}

	public void DoUndoableRecord(IEnumerable<ResourceBase> _undoableObjects, Action a)
	{
		PushIgnoreChanges();
		UndoManager.DoUndoableAction("Modified", _undoableObjects, a);
		if (PopIgnoreChanges())
		{
			DisplaySequence(Sequence.headPosition);
		}
	}

	#endregion // Utility

	#region --- SELECTING ---

	public int SelectionCount => SelectionsWithoutDestroyed.Count;

	public IList<CanvasItem> GetSelected()
	{
		return SelectionsWithoutDestroyed;
	}

	private void AddToSelection(CanvasItem _item)
	{
		// Duplicates are ignored, so the two selection lists keep no repeated entries.
		if (Selections?.Contains(_item) == true)
		{
			return;
		}

		if (Selections == null)
			Selections = new List<CanvasItem>();
		Selections.Add(_item);
		SelectionsWithoutDestroyed.Add(_item);
		// Selected bounds are recomputed after every add or remove so the cached area follows the
		// selection.
		m_selectedArea = GetSelectedBounds();
	}

	private void RemoveFromSelection(CanvasItem _item)
	{
		if (!Selections.Remove(_item))
		{
			return;
		}

		SelectionsWithoutDestroyed.Remove(_item);
		m_selectedArea = GetSelectedBounds();
	}
		
	public void SelectCanvasItem(GMBaseTrack _track, bool _select, bool _eventBubble = true)
	{
		// Tracks without a canvas item yet, but which will get one, are queued in
		// SelectWhenCreated to be selected when created.
		if (m_allItemsById.TryGetValue(_track, out CanvasItemInfo _matchingItem))
		{
			if (_matchingItem.item == null)
			{
				return;
			}

			if (_select)
			{
				SelectItem(_matchingItem.item, _eventBubble);
				return;
			}
			DeselectItem(_matchingItem.item, _eventBubble);
			return;
		}
		else if (((ResourceBase)_track).adapter<GMTrackAdapter>().hasCanvasElement)
		{
			if (_select)
				SelectWhenCreated.Add(_track);
			else
				SelectWhenCreated.Remove(_track);
		}
	}

	public void OnSelectedTrackListUpdated(IList<GMBaseTrack> _selectedTracks)
	{
		m_selectedTracks.Clear();
		m_selectedTracks = new List<GMBaseTrack>(_selectedTracks);
	}

	public void DeselectAll(params CanvasItem[] except)
	{
		if ((Selections?.Count ?? 0) == 0)
		{
			return;
		}

		// A copy is iterated because DeselectItem removes entries from the selection list.
		foreach (CanvasItem _item in GetSelected().ToList())
		{
			if (except != null && except.Contains(_item))
			{
				continue;
			}
			DeselectItem(_item);
		}
	}

	public void ClearSelectedItems(bool _closeToolbox)
	{
		if ((Selections?.Count ?? 0) == 0)
		{
			return;
		}

		foreach (CanvasItem _item in GetSelected())
		{
			_item.Deselect();
		}

		// Both lists are replaced rather than cleared, with a starting capacity of 8.
		Selections = new List<CanvasItem>(8);
		SelectionsWithoutDestroyed = new List<CanvasItem>(8);
		SelectWhenCreated.Clear();
		ChangeCursor(eUserInteraction.None);
		OnSelectionCleared.Throw();
		OnSelectionChanged.Throw();

		if (_closeToolbox)
		{
			CloseToolbox();
		}
	}
		
	/// <summary>
	/// Display any selected track in the inspector.
	/// </summary>
	private void InspectSelection()
	{
		IEnumerable<IInspectable> _selected = SelectionsWithoutDestroyed
			.Select(_item => _item.InspectableObject)
			.Where(_obj => _obj != null);
		if (_selected.Any())
		{
			InspectorManager.InspectMultiple(_selected);
		}
	}

	public void SelectItem(ICanvasElement element, bool _eventBubble = true)
	{
		// Locked, hidden and already-selected items are ignored, so repeated calls raise no
		// duplicate events.
		if (element is not CanvasItem _item || _item.IsSelected || _item.Locked || !_item.Visible)
		{
			return;
		}

		AddToSelection(_item);
		_item.Select();

		if (_eventBubble)
		{
			OnCanvasItemSelected.Throw(_item, true);
		}

		OnSelectionChanged.Throw();
		UpdateViewportGizmo();
		InspectSelection();
	}

	public void DeselectItem(ICanvasElement element, bool _eventBubble = true)
	{
		if (element is not CanvasItem _item || !_item.IsSelected)
		{
			return;
		}

		RemoveFromSelection(_item);
		_item.Deselect();

		if (_eventBubble)
		{
			OnCanvasItemDeselected.Throw(_item, false);
		}

		OnSelectionChanged.Throw();
		UpdateViewportGizmo();
		InspectSelection();
	}

	#endregion // Selecting

	public void CenterSelectedItemsOrigin()
	{
		OnBeforeModifySequence.Throw();
		// Only selected sprites are recentred; other selected item types are left unchanged,
		// though their state is still recorded for undo.
		DoUndoableRecord(true, () =>
		{
			foreach (CanvasItem _item in Selections)
			{
				if (_item is CanvasSprite _sprite)
				{
					_sprite.CenterOriginOnSprite();
				}
			}
		});
		OnAfterModifySequence.Throw();
	}
}
