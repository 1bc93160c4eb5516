using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Sequences;



namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	using Utils = SolbeTec.Core.Utils;
	public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
	{
		public void RenderGhostedElement(TimeSpan _deltatime, GUILayout _canvasLayout)
		{
			if (Visible == false) return;
			if (ChildElements == null) return;

			// Update rect when not nested
			if (ParentItemIfNested == null)
				ScreenCanvasRect = new Utils.rect(Scene.CalculateRelativeView());

			// Push module transform
			bool isPushed = false;
			// A matrix is pushed only when one is available. isPushed keeps the later pop paired
			// with it.
			if (PushRootTransformMatrix &&
				 GetMatrix() is Utils.Matrix4 moduleTransform)
			{
				Scene.PushMatrix(moduleTransform);
				isPushed = true;
			}

			// Render children
			foreach (ICanvasElement item in ChildElements)
				item.RenderGhostedElement(_deltatime, _canvasLayout);

			// Restore matrix
			if (isPushed)
				Scene.PopMatrix();
		}
		
		
		/// <summary>
		/// Render canvas gizmos
		/// </summary>
		/// <param name="_deltatime"></param>
		/// <param name="_canvasLayout"></param>
		public void RenderGizmos(TimeSpan _deltatime, GUILayout _canvasLayout)
		{
			if (ChildElements == null) return;

			// Render children
			foreach (ICanvasElement item in ChildElements)
				item.RenderGizmos(_deltatime, _canvasLayout);
		}
		

		/// <summary>
		/// Render canvas overlays
		/// </summary>
		/// <param name="_deltatime"></param>
		/// <param name="_canvasLayout"></param>
		public void RenderOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
		{
			if (ChildElements == null) return;

			// Render children
			foreach (ICanvasElement item in ChildElements)
				item.RenderOverlays(_deltatime, _canvasLayout);
		}

		private void OnGridWidgetSettingsOpened(ToolWidget.ZoomWidget.GridSettings _gridSet)
		{
			// Ensure grid toggles each other
			if (GridSettings.DisplayGrid == false)
			{
				// Opening the grid settings forces the grid on and keeps the toggle button in step
				// with it.
				GridSettings.DisplayGrid = true;
				m_zoomWidget.GridToggleButton.Pressed = true;
			}

			// Update alpha widget
			_gridSet.AlphaSlider.SliderValue = GridSettings.GridColour.alpha;
			
			// Update grid size widget
			_gridSet.GridSizeX.Text = GridSettings.XSpacing.ToString();
			_gridSet.GridSizeY.Text = GridSettings.YSpacing.ToString();
			
			// Update snap widget toggle
			_gridSet.SnapToGrid.Checked = GridSettings.SnapToGrid;

			// Update delegates
			_gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime((_val) =>
			{
				// A colour picked in the palette takes priority over the current grid colour. Only
				// the alpha comes from the slider.
				Utils.Colour newColour = _gridSet.ColourPalette.ColourSelection ?? GridSettings.GridColour;
				
				// The slider value is truncated to int for alpha. For example, 127.9 gives 127.
				GridSettings.GridColour = new Utils.Colour(newColour.red, newColour.green, newColour.blue, (int)_val);
				RequireRender = true;
			});

			_gridSet.ColourPalette.OnColourChange += 
				(Utils.Colour _newColour) =>
				{
					// Update the colour along with the user-defined alpha
					GridSettings.GridColour = new Utils.Colour(_newColour.red, _newColour.green, _newColour.blue, GridSettings.GridColour.alpha);
					RequireRender = true;
				};

			_gridSet.GridSizeX.TextBox.OnDelayedTextChanged.DoEveryTime((string _text) =>
			{
				// Text that does not parse is ignored and the previous spacing is kept. Zero and
				// negative values parse and are stored as they are.
				if (int.TryParse(_text, out int newVal))
				{
					GridSettings.XSpacing = newVal;
					RequireRender = true;
				}
			});
			
			_gridSet.GridSizeY.TextBox.OnDelayedTextChanged.DoEveryTime((string _text) =>
			{
				if (int.TryParse(_text, out int newVal))
				{
					GridSettings.YSpacing = newVal;
					RequireRender = true;
				}
			});

			_gridSet.SnapToGrid.OnUpdated.DoEveryTime((_checked) =>
			{
				GridSettings.SnapToGrid = _checked;
			});
		}

		public void PanToArea(Utils.rect clientarea)
		{
			Utils.point sz = clientarea.Centre();

			Utils.rect currbounds = RelativeClipRect;
					
			// Zoom is the largest scale that fits the area, minus the buffer, on both axes. For
			// example, with a 800x600 clip rect, a buffer of 40 and a 380x280 area, the scales are
			// 760/380 = 2 and 560/280 = 2, so zoom is 2. A zero-width or zero-height area divides
			// to infinity, and the MaxScale clamp below then catches it.
			float leftscale = (float)(currbounds.w - CentreFitBuffer) / clientarea.w;
			float topscale = (float)(currbounds.h - CentreFitBuffer) / clientarea.h;

			float zoom = Math.Min(leftscale, topscale);

			
			zoom = Math.Min(zoom, MaxScale);
			zoom = Math.Max(zoom, MinScale);

					
			var panDest = PanDestination.MiddleCenter;
			// The zoom is also capped at 1, so panning to an area never zooms in past 100%. It is
			// passed as a change from the current ClipScale, not as an absolute scale.
			PanAreaZoom(panDest, (float)Math.Floor(sz.x), (float)Math.Floor(sz.y), 
				Math.Min(zoom, 1) - m_layout.ClipScale, true);
		}
		
		/// <summary>
		/// Get the area to use for deteriming center-fit variables
		///   for panning to view the contents of the scene
		/// </summary>
		/// <param name="_width"></param>
		/// <param name="_height"></param>
		/// <param name="_centreX"></param>
		/// <param name="_centreY"></param>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			Utils.rect area;
			// determine the overall content area from origin
			if ((ChildElements?.Count ?? 0) > 0)
			{
				// Compute global bounds of all items
				UpdateGlobalBounds();

				// Backdrop is rendered after item bounds calculated, so we
				//   manually calculate the union now
				area = new Utils.rect(GlobalBounds);
				if ((CanvasSettings?.showBackdrop ?? false) &&
					m_backdropStyle != null)
				{
					float w = CanvasSettings.backdropWidth;
					float h = CanvasSettings.backdropHeight;

					// The backdrop is centred on the origin, and the (int) casts truncate toward
					// zero. For example, a backdrop 101 wide gives -50.5 → -50 and 50.5 → 50, so
					// it adds only 100 units of width to the union.
					area.left = Math.Min(area.left, (float)(int)(-w * 0.5f));
					area.top = Math.Min(area.top, (float)(int)(-h * 0.5f));
					area.right = Math.Max(area.right, (float)(int)(w * 0.5f));
					area.bottom = Math.Max(area.bottom, (float)(int)(h * 0.5f));
				}

				// Apply additional margin, if specified
				if (BackdropFitMargin != null)
					area = area.Extrude(BackdropFitMargin.value);
			}
			else
			{
				if ((CanvasSettings?.showBackdrop ?? false) &&
					m_backdropStyle != null)
				{
					// Extrude backdrop by margin
					float w = CanvasSettings.backdropWidth;
					float h = CanvasSettings.backdropHeight;

					// A zero or negative backdrop size cannot form an area, so the content rect is
					// used instead.
					if (w > 0.0f && h > 0.0f)
					{
						area = new Utils.rect(
							(float)(int)(-w * 0.5f), (float)(int)(-h * 0.5f), w, h, true);

						if (BackdropFitMargin != null)
							area = area.Extrude(BackdropFitMargin.value);
					}
					else
						// Fallback to content rect
						area = RelativeContentRect;
				}
				else
				{
					// Center about origin
					area = new Utils.rect(RelativeContentRect);
					// Shifts the content rect so that it is centred on the origin. For example,
					// 800x600 at (0,0) becomes x = -400, y = -300.
					area.x -= area.w * 0.5f;
					area.y -= area.h * 0.5f;
				}
			}

			Utils.point centre = area.Centre();
			_centreX = centre.x;
			_centreY = centre.y;
			_width = area.w;
			_height = area.h;
		}
		
		private void ResetDeltas()
		{
			foreach (var item in m_allItemsInCanvas)
			{
				item.ResetDeltas();
			}
		}

		public void TrackParameterDeltasUpdated(
			GMBaseTrack _parentTrack, string _paramName, int _channel, object _value, bool _autoRecord)
		{
			// TryGetValue leaves canvasItem null for a track that is not on this canvas.
			m_allItemsById.TryGetValue(_parentTrack, out var canvasItem);
			if (canvasItem == null)
				return;

			canvasItem.item.UpdateDeltas(_paramName, _channel, _value, _autoRecord);

			// Redisplays at the current head position so that the new deltas become visible.
			DeferDisplaySequence(Sequence.headPosition);
		}

		/// <summary>
		/// Pass in an xmlnode and a name,
		/// Append a node to input node with said passed in name to store
		/// the pan area info and the pin area info
		/// </summary>
		/// <param name="_xmlDoc"></param>
		/// <param name="_node"></param>
		/// <param name="_name"></param>
		public void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _node, string _name)
		{
			XmlElement thisnode = _xmlDoc.CreateElement(_name);
			_node.AppendChild(thisnode);

			// Save off pan area state
			User.UserPrefs.PanAreaInfo panAreaInfo = new User.UserPrefs.PanAreaInfo(this, "PanArea");
			panAreaInfo.SaveLayout(_xmlDoc, thisnode);

			GridSettings.SaveXml(_xmlDoc, thisnode);

			// Save state of gizmo widgets
			thisnode.SetAttribute("GizmosEnabled", GizmosEnabled.ToString());

			// Save list of selected items
			if (GetSelected() is IList<CanvasItem> selection)
			{
				var selectednodes = _xmlDoc.CreateElement("Selection");
				thisnode.AppendChild(selectednodes);

				foreach (CanvasItem selected in selection)
				{
					var itemnode = _xmlDoc.CreateElement("Item");
					// The track must be a ResourceBase, otherwise the cast throws.
					itemnode.SetAttribute("Id", ((ResourceBase)selected.Track).name);
					selectednodes.AppendChild(itemnode);
				}
			}

			// If toolbox is active, record its location
			m_lastToolboxLocation = m_lastToolboxLocation ??
				ActiveToolbox?.RelativeContentRect.position;
			if (m_lastToolboxLocation != null)
				thisnode.SetAttribute("ToolboxPos", m_lastToolboxLocation.ToString());

			if (ActiveToolbox != null)
			{
				ActiveToolbox.SaveLayout(_xmlDoc, thisnode);

				if (ActiveToolbox.AttachedTo != null)
				{
					thisnode.SetAttribute("ToolboxOwner",
						((ResourceBase)ActiveToolbox.AttachedTo.Track).name);
				}
			}
		}

		private static bool LoadXmlToggle(XmlNode node, string name, out bool property)
		{
			property = false;
			if (node.Attributes?[name] is XmlAttribute attr)
			{
				// Parse toggle, if it exists in file
				try
				{
					// On unparsable text this returns false with property false, so the caller
					// leaves the current gizmo state unchanged.
					return bool.TryParse(attr.Value, out property);
				}
				catch (Exception e)
				{
					Utils.YYDebug.PrintException(
						$"Failed to convert GizmosEnabled attribute to bool", e);
				}
			}
			return false;
		}
		
		public void LoadProjectLayout(XmlNode _node)
		{
			XmlNode panNode = _node.SelectSingleNode("PanArea");

			// load the pan area setting
			if (panNode != null)
			{
				// Load canvas pan settings
				User.UserPrefs.PanAreaInfo panAreaInfo = new User.UserPrefs.PanAreaInfo(this, "PanArea");
				panAreaInfo.LoadLayout(panNode);
				RestorePanAreaInfo(panAreaInfo);
			}

			GridSettings.LoadXml(_node);

			// Handle toggling on the grid/snapping widgets
			if (GridSettings.DisplayGrid)
				ZoomWidget.GridToggleButton.Pressed = true;
			
			// Handle toggling of gizmos if enabled in save file
			if (LoadXmlToggle(_node, "GizmosEnabled", out var gizmosEnabled))
			{
				GizmosEnabled = gizmosEnabled;
				m_btnToggleGizmos.Pressed = gizmosEnabled;
			}
			
			// Reset post-layout
			Action loadPostLayout = null;
			loadPostLayout += () =>
			{
			};

			OnPostLayoutUpdate.DoEveryTime((_w, _h, _x) =>
			{ 
				
			});
		}

		public override XmlElement Save(XmlElement _parentNode,XmlDocument _parentDocument)
		{
			var node = base.Save(_parentNode,_parentDocument);
			
			node.SetAttribute("read_only", ReadOnly.ToString());
			node.SetAttribute("background_image", BackgroundImagePath);
			node.SetAttribute("allow_render_background", AllowRenderBackground.ToString());
			return node;
		}

		/// <summary>
		/// Release owned resource references
		/// </summary>
		public override void Destroy()
		{
			// The base is torn down first, then playback, plugins, gizmos and owned resources are
			// released. Each nullable field is checked so that missing parts are skipped.
			base.Destroy();

			// Stop any ongoing sequence playback
			IsSequencePlaying = false;

			// Cleanup loaded plugins
			DisposePlugins();
			
			// Destroy gizmos
			if (TransformGizmoList != null)
			{
				foreach (TransformGizmo2D item in TransformGizmoList)
					item?.Dispose();
			}

			OriginSelectGizmo?.Dispose();
			
			m_gridbuilder?.Free();
			
			// Restore cursor to initial state
			ChangeCursor(eUserInteraction.Select);
			
			if (GridSettings != null && m_storeGridSettings)
			{
				// Grid settings are stored in the cache only when this canvas was set up to
				// persist them.
				ToolWidget.GridSettingsCache.StoreSettings(m_gridSettingsKey, GridSettings);
			}
			
			// Unsubscribe from gizmo delegates
			SequenceExtensionManager.OnSequenceGizmoToggled.Remove(GizmoToggled);
			
			// Unsubscribe from changes to preferences
			Utils.Preferences.PreferencesManager.OnChange.Remove(PreferencesChanged);
			
			// Get rid of overlap item window
			m_currentItemOverlapWindow?.Close(eWindowCloseReason.Cancel);
			
			// Stop overlap timer
			m_overlapTimer?.Stop();
			TraverseItems((CanvasItem _item) =>
			{
				_item.Destroy();
				return false;
			}, null, true);
			
			// Clear resource references
			if (m_background != null) { m_background.Dispose(); m_background= null; }
			if (backdropTextureRef != null) { backdropTextureRef.Dispose(); backdropTextureRef = null; }
			if (m_zerozero != null) { m_zerozero.Dispose(); m_zerozero = null; }
			if (m_origin != null) { m_origin.Dispose(); m_origin = null; }
			// The fields are set to null after disposal, so a repeated Destroy skips them.
			if (m_selectedTracks != null) { m_selectedTracks.Clear(); m_selectedTracks = null; }
			OnModuleMouseMove = null;
			OnOriginChanged.ClearListeners();
			OnOriginDragged.ClearListeners();

			// Unsubscribe from inspector updates
			SolbeTec.Inspector.InspectorManager.OnInspectorMultiSelectionChange.Remove(OnInspectorSelectionChange);
		}

		public List<Utils.rect> GetAlignableItemBounds(
			bool _bExcludeSelection = true,
			bool _bIncludeCanvas = true)
		{
			if (Sequence == null || m_allItemsInCanvas == null)
				return null;

			IEnumerable<CanvasItem> filteredItems = m_allItemsInCanvas;
			if (_bExcludeSelection)
			{
				// Deactivated items are filtered out only together with the selection. With
				// _bExcludeSelection false, every item is returned.
				filteredItems = filteredItems
					.Where(_item => _item.Deactivated == false &&
					                !Selections.Contains(_item));
			}
			
			List<Utils.rect> aabbs = filteredItems
				.Select(_item => _item.SelfGlobalBounds)
				.ToList();

			if (_bIncludeCanvas)
			{
				// Include canvas dimensions
				float cw = Sequence.backdropWidth, ch = Sequence.backdropHeight;
				// The canvas rect is centred on the origin, matching the backdrop placement in
				// GetCentreFitArea.
				Utils.rect canvasdim = new Utils.rect(
					-cw * 0.5f, -ch * 0.5f, cw, ch, true);

				aabbs.Add(canvasdim);
			}

			return aabbs;
		}

		public bool AllowSmartGuideInput()
		{
			// Smart guides react only while idle, selecting or translating.
			if (m_displayedMouseAction == eUserInteraction.None ||
			    m_displayedMouseAction == eUserInteraction.Select ||
			    m_displayedMouseAction == eUserInteraction.Translate)
			    return true;
			return false;
		}

		public void GetGridSnapParams(out float _xsnap, out float _ysnap)
		{
			// Returns 0,0 when the grid is not displayed, even if snap-to-grid is set.
			_xsnap = _ysnap = 0.0f;
			
			if (GridSettings != null && GridSettings.DisplayGrid)
			{
				_xsnap = GridSettings.XSpacing;
				_ysnap = GridSettings.YSpacing;
			}
		}

		public eUserInteraction DisplayedMouseAction { get { return m_displayedMouseAction; } }
		public eUserInteraction MouseAction { get { return m_mouseAction; } }
		
		/// <summary>
		/// Returns true if this sequence is in the middle of a translation with clone-modifier
		/// </summary>
		public bool IsCloneTranslation { get { return m_isCloneTranslation; } }

		private OriginSelectButton SelectedButtons { get; set; }

		/// <summary>
		/// Cancel current user action
		/// </summary>
		/// <returns>Whether a user action was canceled</returns>
		public bool CancelAction()
		{
			// Cancel undo if it exists
			if (m_currentUndo != null)
			{
				// The state is restored before the undo is cancelled, so the scene returns to how
				// it was before the action began.
				m_currentUndo.RestoreState(Utils.eRestoreType.Undo);
				Utils.UndoManager.CancelUndoableAction(m_currentUndo.id);
				m_currentUndo = null;
			}
			
			// Cancel mouse action
			if (m_mouseAction == eUserInteraction.MoveSequenceOrigin)
			{
				m_grab = null;
				ReleaseOrigin();
			}

			if (m_mouseAction == eUserInteraction.Plugin)
			{
				CancelPlugins();
			}
				
			// Stop dragging toolbox
			ActiveToolbox?.StopDragging(true);

			// Cancel mouse tracking operation
			if (m_selectRectStart != null)
			{
				// Ends the drag with the last known mouse points, or 0 when none has been
				// recorded. It returns true only when a selection rectangle was being tracked.
				EndUserInput(
					m_mousePoint?.x ?? 0.0f,
					m_mousePoint?.y ?? 0.0f, 
					m_mousePointChildSpace?.x ?? 0.0f, 
					m_mousePointChildSpace?.y ?? 0.0f, 
					IDE.WindowManager.MouseButtons);

				return true;
			}

			return false;
		}
		
		public void RefreshCursor()
		{
			ChangeCursor(m_mouseAction);
		}

		private void Canvas_MouseEnter(float _mousex, float _mousey, Utils.eMouseButtons _buttons)
		{
			m_mouseOver = true;
		}
		
		private void Canvas_MouseLeave(float _mousex, float _mousey, Utils.eMouseButtons _buttons)
		{ 
			m_mouseOver = false;
			ChangeCursor(eUserInteraction.None);
			
			HighlightItemsUnderCursor(null, 0, 0);
		}

		private void Canvas_LeftDoubleClick(float _mousex, float _mousey, Utils.eMouseButtons _buttons)
		{  
			// Guard mouse double-click against plugins
			if (PluginDoubleClick())
				return;
			
			if (ReadOnly) return;
			if (IsSequencePlaying) return;

			// Guard mouse double-click against active items
			CanvasItem item = m_itemUnderCursor;
			if (item == null)
			{
				Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float childx, out float childy);
				var itemsundercursor = GetItemsUnderCursor(childx, childy);

				// Find bottom-most item to select
				item = SelectItemUnderCursor(childx, childy, itemsundercursor);
			}

			// Notify item highest up the hierarchy
			if (item != null)
				item.OnDoubleClick();
		}
		
		public void Canvas_MouseDown(float _mousex, float _mousey, Utils.eMouseButtons _buttons)
		{
			if (IsSequencePlaying)
				return;
			
			// Guard from setting mouse action if mouse down at any time during active help
			if (m_smartGuide != null && m_smartGuide.BlockInput(_mousex, _mousey))
				return;
			
			CloseOverlapItemWindow();

			// Coordinates are converted in place, so everything below works in child space.
			this.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

			// Perform selection action with left or right mouse buttons  
			if ((_buttons & (Utils.eMouseButtons.Left | Utils.eMouseButtons.Right)) != 0 &&
				PanArea.ShouldListenToMouseEvents(_buttons))
			{
				// Mouse input is ignored when another gadget or window is active and this pan area
				// is not.
				bool panAreaActive = IsPanAreaActive();  
				// Don't track the mouse if we're not dealing with the mouse over this pananea
				if (!panAreaActive && (IDE.WindowManager.ActiveGadget ?? IDE.WindowManager.ActiveWindow) != null)
					return;

				bool finalMultiSelect = Hotkey.IsPressed("Select Multiple");
				bool finalRangeSelect = Hotkey.IsPressed("Select Range");

				m_selectRectStart = new Utils.point(_mousex, _mousey);
				m_mouseAction = CalculateMouseAction(_mousex, _mousey, _buttons);
				m_selectrect = new Utils.rect(0,0, 0,0,true);
				TempSelections = new List<CanvasItem>(16);
				
				// Plugins hijack mouse down before other actions
				if (m_mouseAction == eUserInteraction.Plugin && MouseDownPlugins(_mousex, _mousey, _buttons))
				{
					m_mouseAction = eUserInteraction.Plugin;
					PluginBeginInteraction();
				}
				else
				{
					// A plain click without the multi-select modifier starts a fresh selection.
					if (!finalMultiSelect && m_mouseAction == eUserInteraction.Select)
						ClearSelectedItems(false);
				
					// If we have clicked on the backdrop and the backdrop is already selected, changing between backdrop and not backdrop doesn't work well
					if ((m_itemUnderCursor != canvasBackdropImage) && Selections.Contains(canvasBackdropImage)) 
						ClearSelectedItems(false);
				
					// If clicking on the backdrop while holding an append modifier, do nothing 
					if (finalMultiSelect && (m_itemUnderCursor == canvasBackdropImage) && (Selections.Count != 0))
						return;

					if (m_mouseAction == eUserInteraction.MoveSequenceOrigin)
					{
						if (!finalMultiSelect)
							ClearSelectedItems(true);

						if (GrabOrigin(_mousex, _mousey, _buttons))
						{
							// Pinch-to-zoom stays off while the origin is grabbed. It is turned
							// back on in Canvas_MouseUp.
							AllowPinchToZoom = false;
							return;
						}
					}
				
					// If a range select modifier is held down. Make the the user action does not get overwritten by item interactions. 
					// If the item below cursor does not affect its selected state
					if (m_mouseAction == eUserInteraction.Select || (finalMultiSelect | finalRangeSelect) && m_mouseAction.HasFlag(eUserInteraction.Translate))
					{
						if (this.m_itemUnderCursor != null)
						{
							SelectItemWithKeyboardShortcuts(m_itemUnderCursor);
					
							// Select items to translate
							if (m_mouseAction == eUserInteraction.Select && !finalRangeSelect 
								 && AllowedInteractions.HasFlag(eUserInteraction.Translate))
							{
								// Promotes to Translate only when every selected item allows it.
								// All() on an empty selection returns true.
								if (GetSelected().All(_s => _s.AllowTranslate))
									m_mouseAction = eUserInteraction.Translate;
							}
					
							// Range select always wins over translate, so the drag becomes a
							// rectangle selection instead of a move.
							if (m_mouseAction.HasFlag(eUserInteraction.Translate) && finalRangeSelect)
							{
								m_mouseAction = eUserInteraction.Select;
							}
						}

						// Close toolbox when selection is destroyed
						if (SelectionsWithoutDestroyed.Count == 0)
							CloseToolbox(); 
					} 
				} 
					
				RequireRenderEditor = true;
				
				// Clear the previous frame's highlighted item before doing anything
				if (m_mouseAction != eUserInteraction.Select)
					HighlightItemsUnderCursor(null, 0.0f, 0.0f);
				
				// Prevent pinch-to-zoom interfering with other input if mouseaction is specified
				if ((m_mouseAction & eUserInteraction.All) == m_mouseAction)
					AllowPinchToZoom = false;
			}
		}
		
		private void PluginBeginInteraction()
		{
			// Update alignment bounds
			bool bGridSnap = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
			// Smart-guide bounds are gathered only when grid snapping is off, because grid
			// snapping takes precedence in PluginUpdateInteraction.
			if (SmartGuidesEnabled && bGridSnap == false)
			{
				m_smartGuide.AABoundsList = GetAlignableItemBounds(false);
			}
		}
		
		private void PluginUpdateInteraction(ref float childx, ref float childy, ref float dx, ref float dy)
		{
			var r = m_mousePlugin?.SelectedPosition;
			if (r == null)
				return;
			
			Utils.point ptSnap = null;
			if (GridSettings.SnapToGrid && GridSettings.DisplayGrid)
			{
				Utils.point targetPosition = new Utils.point(childx, childy);
				
				ptSnap = m_smartGuide.CalculateGridSnapping(targetPosition, r);
			}
			else if (SmartGuidesEnabled)
			{
				Utils.point targetPosition = new Utils.point(childx, childy);

				ptSnap = m_smartGuide.CalculatePointSnapping(targetPosition, r);
				
				// A zero-size rect at the snapped point, so alignment guides are computed for a
				// point and not for a box.
				Utils.rect target = new Utils.rect(ptSnap.x, ptSnap.y, 0.0f, 0.0f, true);
				m_smartGuide.CalculateAlignments(target);
			}
			
			if (ptSnap != null)
			{
				// Modify target mouse coords and deltas if snapping was successful
				childx = ptSnap.x;
				childy = ptSnap.y;
				// Deltas are recomputed from the plugin's selected position, not from the last
				// mouse point. For example, r = (10,10) snapped to (16,16) gives dx = dy = 6.
				dx = childx - r.x;
				dy = childy - r.y;
			}
		}

		private void Canvas_MouseMove(float _mousex, float _mousey, Utils.eMouseButtons _buttons)
		{
			// Keeps processing after the cursor leaves the canvas while a drag begun here is still
			// in progress.
			if (m_mouseOver == false && m_selectRectStart == null) 
				return;

			if (IsSequencePlaying)
			{
				if (m_cursorID != -1) ChangeCursor(eUserInteraction.None);
				return;
			}
			
			// Transform mouse position to canvas layer
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float childx, out float childy);
		
			OnModuleMouseMove?.Invoke(childx, childy);
			
			// Before any point has been recorded, the delta is measured from (0,0).
			float dx = childx - (m_mousePointChildSpace?.x ?? 0.0f);
			float dy = childy - (m_mousePointChildSpace?.y ?? 0.0f);

			// Guard against no-op
			if (dx == 0.0f && dy == 0.0f)
				return;

			// These are stored only after the no-op check above, so a move with no change keeps
			// the previous point.
			m_mousePoint = new Utils.point(_mousex, _mousey);
			m_mousePointChildSpace = new Utils.point(childx, childy);
			
			// Guard against ruler drag starting over co-ordinates outside the window
			if (m_smartGuide != null && m_smartGuide.IsDraggingRuler)
				return;

			// Plugins hijack interaction if they begin
			if (m_mouseAction == eUserInteraction.Plugin)
			{
				PluginUpdateInteraction(ref childx, ref childy, ref dx, ref dy);
				MouseMovePlugins(childx, childy, dx, dy);
				ChangeCursor(m_mouseAction);
				
				return;
			}

			// Toggle so selection UI is always updated
			if (IsDebugMode && Selections != null && Selections.Any())
			{
				RequireRenderEditor = true;
			}

			// Only change cursor when its a different operation
			m_displayedMouseAction = m_mouseAction;

			if (m_selectRectStart != null && ((_buttons & Utils.eMouseButtons.Left) != 0))
			{
				if(m_mouseAction == eUserInteraction.Select && Hotkey.IsPressed("Select Range") && PanArea.ShouldListenToMouseEvents(_buttons) && IsPanAreaActive())
				{
					SelectByRectangle(m_selectrect, childx, childy);
				}
				else
				{
					ChangeCursor(m_mouseAction);
					// Run mouse action
					ExecuteMouseAction(childx, childy, _buttons);
					UpdateViewportGizmo();
				}

			}
			else
			{ 
				// Update cursor state to reflect what the mouse is hovering over
				UpdateCursorState(_mousex, _mousey, childx, childy, _buttons);

				// Update the mouse over flags for the viewport-space gizmo
				if (IsShowingViewportGizmo())
				{
					foreach (TransformGizmo2D gizmo in TransformGizmoList)
					{
						eTransformGizmoAxis newAxis = gizmo.GetMouseOverAxes(GetTransformGizmoViewportSpace(), childx, childy, m_layout.ClipScale, GUILayout.DPIPixelToScreenConversion);
						// A gizmo with no recorded entry counts as having no hovered axis.
						eTransformGizmoAxis oldAxis = m_gizmoToAxes.ContainsKey(gizmo) ? m_gizmoToAxes[gizmo] : 0;
						m_gizmoToAxes[gizmo] = newAxis;

						// Flag for rendering update
						if (oldAxis != newAxis)
							RequireRenderEditor = true;
					}
				}
			}

			// Update mouse over item highlight state
			if ((_buttons & (Utils.eMouseButtons.Left | Utils.eMouseButtons.Right | Utils.eMouseButtons.Middle)) == 0)
			{
				UpdateHighlightedItems(childx, childy, _buttons);
			}
		}

		private void Canvas_MouseUp(float _mousex, float _mousey, Utils.eMouseButtons _buttons)
		{
			// Transform mouse position to canvas layer
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float childx, out float childy);
			
			if (m_mouseAction == eUserInteraction.MoveSequenceOrigin)
				ReleaseOrigin(childx, childy);
				
			EndUserInput(_mousex, _mousey, childx, childy, _buttons);
			EndUndoableMouseInteraction(AutoRecord);

			// A left click that leaves a selection opens the toolbox beside the item selected last
			if (ReadOnly == false && (_buttons & Utils.eMouseButtons.Left) == 0 && (SysFlags & eSystemFlags.Mouse_Left) != 0 &&
				SelectionsWithoutDestroyed.Count > 0 && !Selections.Contains(canvasBackdropImage))
			{
				OpenToolbox(SelectionsWithoutDestroyed[SelectionsWithoutDestroyed.Count - 1]);
			}

			// Show context menu with right mouse
			if (ReadOnly == false && (_buttons & Utils.eMouseButtons.Right) == 0 &&
				(SysFlags & eSystemFlags.Mouse_Right) != 0)
			{
				ShowContextMenu(childx, childy);
			}
			
			// Update any selection rectangles if required
			m_selectedArea = GetSelectedBounds();
			UpdateViewportGizmo();

			// Pinch-to-zoom is re-enabled on every mouse up, whatever the action was.
			AllowPinchToZoom = true;
		}

		private void ApplyCanvasItemDeltasToPath(bool _resetDeltas)
		{
			List<CanvasItem> selected = GetSelected().ToList();
			if (selected.Count > 0)
			{
				{  
					OnBeforeModifySequence.Throw();
					DoUndoableRecord(true, () =>
					{
						foreach (var s in selected)
							s.ApplyDeltasToPath();
					});
					OnAfterModifySequence.Throw();
				}
			}
		}
		
		public void MoveSelectedItems(float _xDelta, float _yDelta)
		{ 
			// Move all selected items in one undoable step
			List<CanvasItem> selected = GetSelected().ToList();
			if (selected.Count > 0)
			{
				{ 
					OnBeforeModifySequence.Throw();
					// All selected items move inside one undo record, so a single undo reverts the
					// whole move.
					DoUndoableRecord(true, () =>
					{
						foreach (var s in selected) 
							s.MoveItem(_xDelta, _yDelta);
					});
					OnAfterModifySequence.Throw();
				} 
			}
		}

		private bool CheckIsPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey)
		{
			// Transform mouse position to canvas layer
			Layout.ConvertRelativePositionToChildSpace(
				_mousex, _mousey, out _mousex, out _mousey);
			
			var items = GetItemsUnderCursor(_mousex, _mousey, true);
			foreach (var item in items)
			{
				if (item.IsPickwhipTarget(_context))
					return true;
			}

			return false;
		}
		
		private void PickWhipDroppedTarget(PickWhipContext _context, float _mousex, float _mousey)
		{
			// Transform mouse position to canvas layer
			Layout.ConvertRelativePositionToChildSpace(
				_mousex, _mousey, out _mousex, out _mousey);
			
			var items = GetItemsUnderCursor(_mousex, _mousey, true);
			foreach (var item in items)
			{
				if (item.IsPickwhipTarget(_context))
				{
					item.PickWhipDropped(_context);
					// Only the first item that accepts the pick-whip receives the drop.
					break;
				}
			}
		}
		
		private void SelectItemWithKeyboardShortcuts(CanvasItem _item)
		{
			bool finalMultiSelect = Hotkey.IsPressed("Select Multiple");
			bool finalRangeSelect = Hotkey.IsPressed("Select Range");
			
			// Toggle current selection
			if (finalMultiSelect && !finalRangeSelect && _item.IsSelected)
			{
				// With multi-select and no range modifier, clicking a selected item deselects it.
				DeselectItem(_item);
			}
			else 
			{
				// Without multi-select, the click replaces the current selection.
				if (!finalMultiSelect)
					ClearSelectedItems(false);
                     
                 if (!_item.IsSelected)
                 	SelectItem(_item);
			}
		}
		
		private void UpdateCursorState(
			float _mousex, float _mousey,
			float _childx, float _childy,
			Utils.eMouseButtons _buttons)
		{
			// Poll modules for interactions
			m_displayedMouseAction =
				RelativeClipRect.Contains(_mousex, _mousey) &&
				PanArea.ShouldListenToMouseEvents(Utils.eMouseButtons.Left) ?
				CalculateMouseAction(_childx, _childy, _buttons) : eUserInteraction.Select;

			// Input blocked by smart guides shows the plain select cursor.
			if (m_smartGuide != null && m_smartGuide.BlockInput(_mousex, _mousey))
				m_displayedMouseAction = eUserInteraction.Select;

			ChangeCursor(m_displayedMouseAction);
		}
		
		private void UpdateHighlightedItems(
			float _childx, float _childy,
			Utils.eMouseButtons _buttons)
		{
			// Hover highlighting happens only while selecting with the left and right buttons up.
			// Otherwise the highlight is cleared.
			if (m_displayedMouseAction == eUserInteraction.Select &&
				(_buttons & (Utils.eMouseButtons.Left | Utils.eMouseButtons.Right)) == 0)
			{
				// Search for items under cursor
				var itemsundercursor = GetItemsUnderCursor(_childx, _childy);

				// Flag items under cursor as being highlighted
				HighlightItemsUnderCursor(itemsundercursor, _childx, _childy);
			}
			// Clear highlight state if not performing selection test
			else
			{
				HighlightItemsUnderCursor(null, _childx, _childy);
			}
		}
		
		private void StartUserInput()
		{
			// Check for clone gizmo before getting initial snapshot of selected state
			if (m_mouseAction == eUserInteraction.Translate && Hotkey.IsPressed(CloneTranslationHotkey))
				m_isCloneTranslation = true; 

			if (SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.AxisTransform) ||
				m_isCloneTranslation)
			{
				// Render ghosts when using clone translation
				foreach (CanvasItem item in GetSelected())
				{
					// The ghost snapshot uses the local matrix and final scale of each selected
					// item and of all its descendants, taken before the drag moves them.
					item.GhostedMatrix = item.LocalMatrix;
					item.GhostScale = new Utils.point(item.FinalScaleX, item.FinalScaleY);
					item.TraverseItems((CanvasItem _c) =>
					{
						_c.GhostedMatrix = _c.LocalMatrix;
						_c.GhostScale = new Utils.point(_c.FinalScaleX, _c.FinalScaleY);
						return false;
					}, null, true);
				}
			}
		}
	}
}
