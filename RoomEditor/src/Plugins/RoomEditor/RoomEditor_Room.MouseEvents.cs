using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        private void Room_MouseDown(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // Pinch-to-zoom stays off while a button is held, so a drag is never read as a zoom
            // gesture. Room_MouseUp turns it back on.
            AllowPinchToZoom = false;
            
            // RoomUIMan is optional. When it is null, every UI branch below is skipped and clicks
            // go to room resources only.
            RoomUIMan roomUIMan = OwnerModule?.RoomUIMan;
            bool isInUIFolderMode = roomUIMan != null && RoomEditorModule.IsUIFolderSelected;

            // Ignore clicks for paint with resource (left click is used to paint)
            if ((!isInUIFolderMode && Hotkey.IsPressed("Paint With Resource")) || Hotkey.IsPressed("Paint With Resource Precise Item Placement"))
            {
                // While either paint hotkey is held, the left button paints through
                // Room_MouseOver. A mouse down must not also start a selection. The
                // precise-placement hotkey blocks even in UI folder mode; the plain one does not.
                return;
            }

            // Ignore click events if smart guides are displayed, and the mouse is positioned over them
            if (m_smartGuide != null && m_smartGuide.BlockInput(_mouseX, _mouseY))
            {
                // The smart guide handles the click itself when the pointer is over it, so no
                // selection or action starts.
                return;
            }

            // The press position is stored before the RespondToMouseEvent check. Room_MouseOver
            // clears it as soon as the pointer moves, and mouse actions only run after that, so a
            // click without movement never drags.
            m_mouseActionStartPos = new point(_mouseX, _mouseY);

            // A button this canvas does not listen to ends the handling here, with the start
            // position already stored.
            if (!RespondToMouseEvent(_buttons))
            {
                return;
            }
            
            bool multiSelect = Hotkey.IsPressed("Select Multiple");

            // calc current mouse action - if active item has focus
            m_mouseAction = CalculateMouseAction(_mouseX, _mouseY, _buttons);

            // A press counts as valid when it would start no action, start a rubber-band select,
            // or move while multi-select or any-layer select is active. Scale, rotate and
            // frame-resize presses are not valid and skip item picking below.
            bool isValidMouseAction = m_mouseAction == eRoomMouseAction.None || m_mouseAction == eRoomMouseAction.Select || (multiSelect && m_mouseAction == eRoomMouseAction.Move) || (AllowAnyLayerSelect && m_mouseAction == eRoomMouseAction.Move);
            
            // The UI gets first refusal when the UI folder is selected, or when any-layer select
            // lets UI items be clicked alongside room resources.
            if (roomUIMan != null && (isInUIFolderMode || AllowAnyLayerSelect))
            {
                // It's OK to have an invalid mouse action when in UI folder mode, as the mouse action can be changed to
                // a valid type below.

                ResourceBase roomUIClickedItem = null;

                // Only valid presses reach the UI, so a press on a scale or rotate handle is never
                // passed on.
                if (isValidMouseAction)
                {
                    // Dispatch the mouse down event to the UI type
                    roomUIClickedItem = roomUIMan.RoomCanvasMouseDown(this, _mouseX, _mouseY, _buttons);

                    // If the mouse action hasn't already been set, but a UI item was hit, move it.
                    if (m_mouseAction == eRoomMouseAction.None && roomUIClickedItem is GMRItem)
                    {
                        // A UI item hit with no handle under the pointer becomes a move, the same
                        // as a room item does further down.
                        m_mouseAction = eRoomMouseAction.Move;
                    }
                }

                // Only carry on with resources when any layer can be selected and the UI didn't take the click.
                if (!(AllowAnyLayerSelect && isValidMouseAction) || roomUIClickedItem != null)
                {
                    // In UI folder mode without any-layer select, handling always stops here. With
                    // any-layer select it stops only when the UI took the click or the action was
                    // not valid.
                    return;
                }
            }

            // if the hotkey isn't held (or the mouse action is null) we should deselect all items
            bool clear = !multiSelect &&
                         (m_mouseAction == eRoomMouseAction.None || m_mouseAction == eRoomMouseAction.Select);

            // Allow the UI type to control custom selections.
            if (roomUIMan != null)
            {
                // Clear UI selections
                roomUIMan.ClearUITreeSelection();

                // If any of the resource selections are a UI type, the UI should handle selection logic instead
                if (m_selections.Any(_item => _item.Tag is GMRItem gmrItem && OwnerModule.RoomUIMan.ItemTypeSupported(gmrItem)))
                {
                    // A UI-type item in the old selection forces a full clear, even with the
                    // multi-select hotkey held, so UI and room selections are never mixed.
                    clear = true;
                }
            }

            if (clear)
            {
                // ClearSelectedItems is passed false here; PaintItems passes true to stop a
                // selection change event, so here the event is left to fire.
                ClearSelectedItems(false);
            }

            // See if we hit an item tracked by the room designer.
            // We actually do want to check even when we were dragging a guide here because sometimes
            // the guide/resize handles actually obscure a relevant item that we're trying to click/drag.
            if (isValidMouseAction)
            {
                // The search runs even when a guide or handle was under the pointer, because
                // handles can cover the item the user meant to click.
                ResourceBase mouseoverItem = FindMouseOverItem(_mouseX, _mouseY, _buttons, true);

                // add or select it into the selection
                if (mouseoverItem != null)
                {
                    // Adding to the selection only happens for a move or plain click with the
                    // hotkey held. A rubber-band select replaces the selection instead.
                    bool selectmultiple = multiSelect && !(m_mouseAction == eRoomMouseAction.Select);
                    bool selected = SelectItem(mouseoverItem, selectmultiple);

                    // If the item wasn't selected (already selected when multiple held) don't allow
                    // it to be potentially dragged
                    if (!selected)
                    {
                        // SelectItem returns false when the item was not newly selected, for
                        // example when it was already selected under multi-select. Clearing the
                        // reference stops that item from being reported as the drag target.
                        mouseoverItem = null;
                    }

                    // Path and tile layers picked through any layer select may reset that mode on mouse up
                    bool anyLayerSelectedLayer = AllowAnyLayerSelect && (mouseoverItem is GMRPathLayer || mouseoverItem is GMRTileLayer);

                    // The any-layer mode is only flagged for reset when the setting asks for it
                    // and the any-layer hotkey is not being held.
                    if (anyLayerSelectedLayer && RoomEditorModule.RoomEditorSettings.AnyLayerSelectReset && !m_selectAnyHotkeyHeld)
                    {
                        // The flag only marks the reset; the reset itself is handled outside this
                        // handler on mouse up.
                        m_clearSelectAnyOnMouseUp = true;
                    }

                    // A fresh selection with no handle hit turns the click into a move. A move
                    // that selected nothing drops back to no action.
                    if (selected && m_mouseAction == eRoomMouseAction.None)
                    {
                        m_mouseAction = eRoomMouseAction.Move;
                    }
                    else if (!selected && m_mouseAction == eRoomMouseAction.Move)
                    {
                        m_mouseAction = eRoomMouseAction.None;
                    }
                }

                // if we aren't holding shift, selected multiple items and then just click we want to deselect all but the one we are clicking on
                // so that we can then use 'move', which would be the most common operation for having just clicked.
                if (!multiSelect)
                {
                    // Without the hotkey there is no earlier selection to combine with a
                    // rubber-band select.
                    m_multiselect_initialSelections = null;
                }
                else
                {
                    // This snapshots the selection at press time. A multi-select range can then
                    // add to it on each move without losing what was already chosen.
                    m_multiselect_initialSelections = m_selections.ConvertAll(_gadget => _gadget.Tag as ResourceBase);
                }

                // update the UI
                SelectionUpdatedCommand(mouseoverItem, false);
                
            }
            else
            {
                // Invalid presses, such as handle drags, keep the current selection unchanged.
                m_multiselect_initialSelections = null;
                // Updating the inspector within OnMouseDown fails if it was previously in inspect adhoc mode
                if (m_mouseAction == eRoomMouseAction.Move)
                {
                    // The inspector is refreshed here for every selected item, because updating it
                    // through the usual selection path fails after ad hoc inspection.
                    InspectorManager.InspectMultiple(m_selections.Select(o => o.Tag as ResourceBase));
                }
            }

        }
        private void Room_MouseUp(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // This pairs with the pinch-to-zoom lock set in Room_MouseDown.
            AllowPinchToZoom = true;

            RoomUIMan roomUIMan = OwnerModule?.RoomUIMan;
            if (roomUIMan != null && RoomEditorModule.IsUIFolderSelected)
            {
                float relativeX, relativeY;
                Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out relativeX, out relativeY);

                // The UI counts a release as inside the content only when the right button is not
                // part of it and this canvas has the mouse over flag set.
                bool mouseReleasedInContent = (_buttons & eMouseButtons.Right) == 0 && (SysFlags & eSystemFlags.MouseIn) != 0;
                roomUIMan.Room_OnMouseUp(relativeX, relativeY, mouseReleasedInContent);
            }
        }

        internal void RoomLayer_MouseDown(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            float outX, outY;
            // The arguments are ignored. The current window mouse position is converted from the
            // room layer's layout into this panel's relative space.
            m_layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out outX, out outY);
            Room_MouseDown(outX, outY, _buttons);
        }

        internal void RoomLayer_MouseOver(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            float outX, outY;
            // This uses the same conversion as RoomLayer_MouseDown, so both entry points see the
            // same coordinates.
            m_layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out outX, out outY);
            Room_MouseOver(outX, outY, _buttons);
        }

        private void Room_LeftDoubleClick(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            RoomUIMan roomUIMan = OwnerModule?.RoomUIMan;

            // In UI folder mode the UI decides what a double click does. Otherwise only GMRItems
            // open their properties; a layer hit gives null from the cast.
            if (roomUIMan != null && RoomEditorModule.IsUIFolderSelected)
            {
                roomUIMan.RoomCanvasDoubleClick(this, _mouseX, _mouseY, _buttons);
            }
            else
            {
                GMRItem mouseoverItem = FindMouseOverItem(_mouseX, _mouseY, _buttons, true) as GMRItem;

                if (mouseoverItem != null)
                {
                    OpenItemProperties(mouseoverItem, true, false);
                }
            }
        }

        private void Room_MouseOver(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // First check whether the painting hotkey is held
            
            if (
                (Hotkey.IsPressed("Paint With Resource") || Hotkey.IsPressed("Paint With Resource Precise Item Placement"))
                && m_mouseAction == eRoomMouseAction.None
                )
            {
                // Painting only starts when no drag is in progress. Any leftover helper state is
                // cleared first so painting does not also move items.
                EndMouseAction();
                PaintItems(_mouseX, _mouseY, _buttons);
                // While painting, the cursor always shows the idle action.
                ChangeCursor(eRoomMouseAction.None);
            }
            else
            {
                // First check if we're currently painting any items, and if so respond
                EndPaintItems();

                if (RespondToMouseEvent(_buttons))
                {
                    // If no item interaction is in progress and the smart guides block the input

                    if (m_mouseAction <= eRoomMouseAction.Select &&
                        (m_smartGuide != null && m_smartGuide.BlockInput(_mouseX, _mouseY)))
                    {
                        // Let the smart guides handle the mouse input
                    }
                    else
                    {
                        ChangeCursor(m_mouseAction);

                        if (m_mouseActionStartPos != null)
                        {
                            // The exact comparison means any movement at all, even a fraction of a
                            // unit, starts the action.
                            if ((m_mouseActionStartPos.x != _mouseX || m_mouseActionStartPos.y != _mouseY))
                            {
                                m_mouseActionStartPos = null;
                            }
                        }

                        if (m_mouseActionStartPos == null)
                        {
                            // Each action helper is called on every move. Its first call sets up
                            // the interaction and later calls update it.
                            switch (m_mouseAction)
                            {
                                case eRoomMouseAction.Select:
                                    {
                                        MultiSelectRange(_mouseX, _mouseY, _buttons);
                                        break;
                                    }
                                case eRoomMouseAction.Move:
                                    {
                                        MoveItems(_mouseX, _mouseY, _buttons);
                                        break;
                                    }
                                case eRoomMouseAction.Scale:
                                    {
                                        ScaleItems(_mouseX, _mouseY, _buttons);
                                        break;
                                    }
                                case eRoomMouseAction.Rotate:
                                    {
                                        RotateItems(_mouseX, _mouseY, _buttons);
                                        break;
                                    }
                                case eRoomMouseAction.ResizeFrame:
                                    {
                                        ResizeFrameItem(_mouseX, _mouseY, _buttons);
                                        break;
                                    }
                            }
                        }
                    }
                }
                else
                {
                    // Check if any room tools are active
                    string toolCursor = RoomTools.ActiveTool?.ToolCursor;

					// Get the mouse over state as if the left button were used. If the window doesn't have exclusive mouse access,
					// the flag won't be set. We still want the cursor to change though.
					m_displayedMouseAction = m_mouseOver && ShouldListenToMouseEvents(eMouseButtons.Left) ? CalculateMouseAction(_mouseX, _mouseY, _buttons) : eRoomMouseAction.None;
                    
                    if ((m_smartGuide != null && m_smartGuide.BlockInput(_mouseX, _mouseY)))
                    {
                        m_displayedMouseAction = eRoomMouseAction.None;
                    }
					
                    if (string.IsNullOrEmpty(toolCursor))
                    {
                        // An active room tool's cursor takes priority over the handle preview
                        // cursor.
                        ChangeCursor(m_displayedMouseAction);
                    }
                    else
                    {
                        SetCursor(toolCursor);
                    }

                    // With no listened-to button held, the drag is over. Its helper state and undo
                    // step close here, which acts as the end of a drag.
                    EndMouseAction();
                    EndUndoAction();
                }
            }

            if (OwnerModule?.RoomUIMan != null)
            {
                if (RoomEditorModule.IsUIFolderSelected)
                {
                    // The UI only receives moves while no room action is running, so a drag over
                    // UI content does not also drive UI hover.
                    if (m_mouseAction == eRoomMouseAction.None)
                    {
                        // Dispatch call to UI
                        bool mouseInRect = RelativeContentRect.Contains(new point(_mouseX, _mouseY));

                        float relativeX, relativeY;
                        Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out relativeX, out relativeY);

                        // isOver tells the UI whether the pointer is inside the content rect,
                        // measured in relative coordinates before conversion.
                        OwnerModule.RoomUIMan.RoomCanvasMouseMove(relativeX, relativeY, _buttons, _mouseOverCanvas: mouseInRect);
                    }
                }
                else
                {
                    // Leaving UI folder mode sends a leave on every move, so UI hover state never
                    // lingers.
                    OwnerModule.RoomUIMan.RoomCanvasMouseLeave();
                }
            }
        }

        internal void Room_MouseMove(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // Only an existing position object is updated. This method never creates it.
            if (null != m_lastMousePos)
            {
                m_lastMousePos.x = _mouseX;
                m_lastMousePos.y = _mouseY;
            }
        }
                
        protected void OnPostLayout_UpdateStatusBar()
        {
            // A null BoundRoom skips the whole status update rather than reading room settings.
            if (BoundRoom != null) // this fails acomes out of nowhere so let's make sure it's set (i can only reproduce it by triggering the code that loads a room when a room node is selected in the resource tree, and it appears intermittant)
            {
                float mouseX, mouseY;
                // First convert relative mouse position into child space (accounting for the zoom factor and panning offset)
                
                Layout.ConvertRelativePositionToChildSpace(m_lastMousePos.x, m_lastMousePos.y, out mouseX, out mouseY);
                // Two conversions are needed: one removes zoom and pan, and the second moves to
                // the room's origin. The result is room units.
                InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mouseX, mouseY, out mouseX, out mouseY);
                if (m_mousePosStatus != null)
                {
                    m_mousePosStatus.LocalisationCaption = "RoomEditor_MousePosStatus";
                    m_mousePosStatus.LocalisationArguments = new string[] { Math.Floor(mouseX).ToString(), Math.Floor(mouseY).ToString() };
                    // The bounds test is inclusive. A position exactly equal to Width or Height
                    // still counts as inside.
                    Colour newColour = (mouseX < 0 || mouseY < 0 || mouseX > BoundRoom.roomSettings.Width || mouseY > BoundRoom.roomSettings.Height) ? MousePosLabelColourOutBounds : MousePosLabelColourInBounds;
                    if (m_mousePosStatus.ContentColour != newColour)
                    {
                        // ContentColour is only written when it changes, because writing it can
                        // detach the label from its parent.
                        m_mousePosStatus.ContentColour = newColour; // we only set this when it changes becuase it can detach the label from it's parent
                    }
                }
                if (m_mousePosGridStatus != null)
                {
                    m_mousePosGridStatus.LocalisationCaption = "RoomEditor_MousePosStatus";
                    // Update the coordinates displayed so that they show it snapping to the major grid lines
                    float mouseSnapX;
                    float mouseSnapY;
                    if (RoomGrid != null && RoomGrid.DisplayGrid)
                    {
                        int majorgrid_width;
                        int majorgrid_height;
                        bool majorgrid_visible;
                        RoomGrid.GetGridSpacing(out majorgrid_width, out majorgrid_height, out majorgrid_visible);
                        // Floor keeps snapping at the lower grid line for negative positions too.
                        // For example, 70 with a spacing of 32 gives 64, and -5 gives -32.
                        mouseSnapX = (float)Math.Floor(mouseX / (float)majorgrid_width) * (float)majorgrid_width;
                        mouseSnapY = (float)Math.Floor(mouseY / (float)majorgrid_height) * (float)majorgrid_height;
                    }
                    else
                    {
                        // Without a grid, only whole units are shown, so 12.7 shows as 12.
                        mouseSnapX = (float)Math.Floor(mouseX);
                        mouseSnapY = (float)Math.Floor(mouseY);
                    }
                    m_mousePosGridStatus.LocalisationArguments = new string[] { mouseSnapX.ToString(), mouseSnapY.ToString() };

                    Colour newColour = (mouseX < 0 || mouseY < 0 || mouseX > BoundRoom.roomSettings.Width || mouseY > BoundRoom.roomSettings.Height) ? MousePosLabelColourOutBounds : MousePosLabelColourInBounds;
                    if (m_mousePosGridStatus.ContentColour != newColour)
                    {
                        m_mousePosGridStatus.ContentColour = newColour; // we only set this when it changes becuase it can detach the label from it's parent
                    }
                }

                // Trying to provide some information about the layer. The selected layer contents have first crack at getting the info,
                // then the UI type when in UI folder mode, then the current tool, and finally the selection or the selected layer.
                if (m_layerStatus != null)
                {
                    // Check whether we can get layer status from the selected contents
                    IRoomLayerContents selectedContents = GetSelectedLayerEditableContents() as IRoomLayerContents;
                    
                    // An empty caption means nothing provided status yet. Each later source only
                    // runs while the caption is still empty.
                    string localisationCaption = "";
                    string[] localisationArguments = null;

                    if (selectedContents != null)
                    {
                        selectedContents.GetLayerStatusInfo(mouseX, mouseY, out localisationCaption, out localisationArguments);
                    }
                    
                    if (selectedContents == null && RoomEditorModule.IsUIFolderSelected)
                    {
                        // The UI is only asked when there are no selected layer contents. A null
                        // RoomUIMan leaves the caption empty.
                        OwnerModule.RoomUIMan?.GetStatusInfo(out localisationCaption, out localisationArguments);
                    }
                    
                    if (string.IsNullOrEmpty(localisationCaption))
                    {
                        RoomTools.ActiveTool?.GetToolStatusInfo(mouseX, mouseY, out localisationCaption, out localisationArguments);
                    }

                    if (string.IsNullOrEmpty(localisationCaption))
                    {
                        // Show some information about the item (selection provides offsets) that are nice to understand
                        if (m_selections != null && m_selections.Count > 0)
                        {
                            if (m_selections.Count == 1)
                            {
                                GMRItem theItem = m_selections[0].Tag as GMRItem;
                                localisationCaption = "RoomEditor_SelectedItemStatus";
                                // The format "0.###" keeps up to three decimals and no trailing
                                // zeros. For example, 12.34567 shows as "12.346" and 5 shows as
                                // "5".
                                localisationArguments = new string[] { theItem.name, theItem.x.ToString("0.###"), theItem.y.ToString("0.###") };
                            }
                            else
                            {
                                // Use bounds, because offsets don't actually make sense if you select multiple
                                rect selectBounds = GetSelectedLocalBounds(true);
                                localisationCaption = "RoomEditor_SelectedAreaStatus";
                                localisationArguments = new string[] { selectBounds.left.ToString("0.###"), selectBounds.top.ToString("0.###"), selectBounds.right.ToString("0.###"),
                            selectBounds.bottom.ToString("0.###"), m_selections.Count.ToString() };
                            }
                        }
                        else if (SelectedLayers != null && SelectedLayers.Count == 1)
                        {
                            // No selection, but we have a layer
                            GMRLayer selectedLayer = SelectedLayers[0];
                            
                            // Layers that currently have no specific status other than how to paint with a resource
                            if (selectedLayer is GMRInstanceLayer) { localisationCaption = "RoomEditor_InstanceLayerStatus"; }
                            else if (selectedLayer is GMRAssetLayer) { localisationCaption = "RoomEditor_AssetLayerStatus"; }

                            // The hotkey caption fills the paint hint for instance and asset
                            // layers. It is set for any single selected layer, and may be null
                            // when no hotkey is bound.
                            string hotkeyText = PaintWithResourceHotkey?.Caption;
                            localisationArguments = new string[] { hotkeyText };
                        }
                    }

                    // Setting the caption to null forces the label to reload when the key changes.
                    // Without this, the new text does not appear.
                    if (m_layerStatus.LocalisationCaption != localisationCaption)
                    {
                        // For some reason when you change the loc string, the label doesn't update. This fixes that issue.
                        m_layerStatus.LocalisationCaption = null;
                    }
                    // Arguments are assigned before the caption so the label formats with the new
                    // values.
                    m_layerStatus.LocalisationArguments = localisationArguments;

                    m_layerStatus.LocalisationCaption = localisationCaption;

                    if (string.IsNullOrEmpty(localisationCaption))
                    {
                        // An empty caption leaves no localisation text, so the visible text is
                        // cleared directly.
                        m_layerStatus.Caption = ""; // Should probably use LoadDefaultAppearance() but that is protected at the moment..
                    }
                }
            }
        }

        protected void EndPaintItems()
        {
            // m_painting is reset together with the layer, so painting always needs a fresh start
            // through PaintItems.
            if (m_paintingLayer != null)
            {
                m_paintingLayer.EndPaintControllers();
                m_paintingLayer = null;
                m_painting = false;
            }
        }

        protected void EndMouseAction()
        {
            // This flag determines whether we should refresh, no need to do this all the time.
            if (m_mouseAction != eRoomMouseAction.None)
            {
                // A redraw is only requested when an action was actually running.
                RequireRender = true;
            }

            // Every helper is ended whichever one was in use, so a later drag always starts from a
            // clean Started state.
            m_translateHelper.EndInteraction();
            m_scaleHelper.EndInteraction();
            m_frameResizeHelper.EndInteraction();
            m_rotateHelper.EndInteraction();
            m_mouseAction = eRoomMouseAction.None;
            m_dragAnchor = null;
            m_mouseDownPos = null;
            m_multiselect_initialSelections = null;
            m_multiselectstart = null;
            m_multiselectend = null;
            m_dragstartoffset = null;
        }

        protected void EndAllMouseActions()
        {
            // Painting ends first, then the mouse action, and last the undo step that either of
            // them may have opened.
            EndPaintItems();
            EndMouseAction();
            EndUndoAction();
        }

        protected void PaintItems(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            List<ResourceBase> selectedResources = new List<ResourceBase>();

            // The selected resources from the resource tree are what gets painted. With none
            // selected, nothing happens.
            Command.execute("get_selected_resources", true, selectedResources);

            if (selectedResources.Count > 0)
            {
                // We need to get the currently selected layer. I expect we'll go with selecting
                // the layer in the tree view, like we did in the old GM and as modern tools
                // do, but as an interim solution, take the last selected layer, account for 
                // undo/redo issues, and figure out the best way to select it elsewhere
                IRoomLayerContents layer = GetSelectedLayerEditableContents() as IRoomLayerContents;

                if (layer != null)
                {
                    // Now get the mouse coordinates in child space.
                    Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
                    InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

                    if (RespondToMouseEvent(_buttons))
                    {
                        // A new paint stroke starts when the target layer changed or no stroke is
                        // active. Inside a stroke, later moves keep adding to it.
                        if (m_paintingLayer != layer || m_painting == false)
                        {
                            // Check if the resources can be painted.
                            if (layer.CanPaintControllers(selectedResources))
                            {
                                // A different layer's paint controllers must end before switching,
                                // or the old layer stays in paint mode.
                                if (m_paintingLayer != layer && m_paintingLayer != null)
                                {
                                    // Ensure we clean up the previous layer before using it.
                                    m_paintingLayer.EndPaintControllers();
                                }

                                // Selection is cleared silently so painting does not flood the
                                // inspector. Painted items are then selected as they are added.
                                ClearSelectedItems(true); // Don't trigger a selection change event to stop inspector spam

                                // One undo step spans the whole stroke. It is keyed to the first
                                // selected layer, not necessarily the one being painted.
                                StartUndoAction(kPaintItemsUndo, SelectedLayers[0]);

                                m_paintingLayer = layer;
                                m_painting = true;
                                m_paintedItems = new List<GMRItem>();
                            }
                            else
                            {
                                EndPaintItems();
                            }
                        }

                        if (m_painting) // Either we were already painting after the first check, or we just started above
                        {
                            // The current selection is passed in so the layer can relate new items
                            // to those already painted in this stroke.
                            List<GMRItem> selectedGMRItems = m_selections.ConvertAll(_x => (_x.Tag as GMRItem))
                                .Where(_x => _x != null).ToList();
                            
                            List<GMRItem> addedItems = layer.PaintControllers(selectedResources, _mouseX, _mouseY, selectedGMRItems);

                            if (addedItems != null && addedItems.Count > 0)
                            {
                                // Select the paint items as we go. This way the user can move to select 
                                // the last item they created, which is what GM2.0 does.

                                foreach (var item in addedItems)
                                {
                                    SelectItem(item);
                                }

                                // Only the last painted item is reported, so the inspector shows
                                // one item rather than the whole stroke.
                                SelectionUpdatedCommand(addedItems[addedItems.Count - 1], false);
                                m_paintedItems?.AddRange(addedItems);
                            }
                        }
                    }
                    else
                    {
                        // When the button is released or not listened to, the stroke ends but the
                        // layer is kept as the paint target for preview.
                        if (m_paintingLayer != layer || m_painting)
                        {
                            // Ensure we clean up the previous layer before using it.
                            if (m_paintingLayer != null)
                            {
                                m_paintingLayer.EndPaintControllers();
                            }

                            m_paintingLayer = layer;
                            m_painting = false;
                        }

                        // Preview previous instance at new location. Only do this for the responsive item
                        if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle)) == 0)
                        {
                            layer.PreviewPaintControllers(selectedResources, _mouseX, _mouseY);
                        }

                        // Each stroke gets its own undo step, which closes when the stroke ends.
                        EndUndoAction();
                        m_paintedItems = null;
                    }
                }
            }
        }

        /// <summary>
        /// Get the bounds of all mouse interaction items, for use with smart guides and other elements
        /// such as transform locks.
        /// </summary>
        /// <returns>Enclosing rect of all selected items.</returns>
        private rect GetInteractionItemBounds()
        {
            // With no interaction items, callers get null instead of an empty rect.
            if (m_interactionItems == null || !m_interactionItems.Any())
            {
                return null;
            }

            // The seed rect is inverted, so the first union takes that item's bounds exactly.
            rect boundsRect = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, false);
            boundsRect = m_interactionItems.Select(_c => _c.GetGlobalAxisAlignedBounds()).Aggregate(boundsRect, rect.Union);
            return boundsRect;
        }

        /// <summary>
        /// Updates the dragging position of items whilst dragging.
        /// </summary>
        /// <param name="_mouseX"></param>
        /// <param name="_mouseY"></param>
        /// <param name="_buttons"></param>
        protected void MoveItems(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            if (m_selections.Count > 0)
            {
                // Now get the mouse coordinates in child space.
                Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
                InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

                // The first move of a drag builds the interaction state. Later moves only update
                // it.
                if (!m_translateHelper.Started)
                {
                    // May have changed since the last time we interacted with the room
                    UpdateInteractionHelperGridSettings();

                    // Get items to track GUI interaction
                    // Filter to items that can be edited
                    IList<RoomEditor_SelectedItem> itemsToMove = m_selections.Where(_selection =>
                        _selection.Tag is GMRItem gmrItem && gmrItem.CanEdit()).ToList();
                    // Only editable GMRItems are moved. Locked ones stay selected but do not move.
                    List<GMRItem> editable = itemsToMove.Select(_selection => (GMRItem)_selection.Tag).ToList();
                    m_interactionItems = MoveInfoToInteractionItems(itemsToMove, editable);

                    // Register smart guides if we have them
                    m_translateHelper.SmartGuide = !m_translateHelper.SnapToGrid && SmartGuidesEnabled ? m_smartGuide : null;

                    if (m_translateHelper.SmartGuide != null)
                    {
                        // Create a list of aa bounds to target for guide creation
                        rect roomBounds = new rect(0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height);
                        RoomUIMan roomUIMan = OwnerModule.RoomUIMan;
                        // UI items with flex properties get their guide targets from the UI, which
                        // knows their laid-out bounds.
                        List<rect> itemBounds = roomUIMan != null && editable.Any(_x => _x.flexProperties != null)
                            ? roomUIMan.GetUISmartGuideBounds(editable)
                            : GetRoomItemAABounds(editable);

                        // The room's own edges are always a guide target.
                        itemBounds.Add(roomBounds);
                        m_smartGuide.AABoundsList = itemBounds;

                        rect selectBounds = GetInteractionItemBounds();
                        m_translateHelper.SelectionBounds = selectBounds;
                        m_smartGuide.CalculateAlignments(selectBounds);
                    }

                    // begin the translate interaction
                    m_translateHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                        null, () =>
                        {
                            // The undo step opens from the helper's callback rather than here, so
                            // a press that never moves leaves no empty undo entry.
                            StartUndoAction("Move Room Item(s)", editable);
                        });
                }
                else
                {
                    if (m_translateHelper.SmartGuide != null)
                    {
                        // Alignments are recomputed from the current bounds on every move, since
                        // the items have moved since the last call.
                        rect selectBounds = GetInteractionItemBounds();
                        m_translateHelper.SelectionBounds = selectBounds;
                        m_smartGuide.CalculateAlignments(selectBounds);
                    }
                    
                    m_translateHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                        null, (_item, _xdiff, _ydiff, _scalex, _scaley, _angle, _resizeFlags) =>
                        {
                            GMRItem gmr = ((RoomMouseInteractionItem) _item).m_controller;
                            eTransformInteractions allowedInteractions = ItemAllowedInteractions(gmr);
                            
                            // Perform the transform operation.
                            if (_xdiff != 0 && (allowedInteractions & eTransformInteractions.TranslateX) != 0)
                            {
                                // Each axis is applied only when the item allows it, so an
                                // axis-locked item moves along one axis only.
                                gmr.x += _xdiff;
                            }
                            if (_ydiff != 0 && (allowedInteractions & eTransformInteractions.TranslateY) != 0)
                            {
                                gmr.y += _ydiff;
                            }
                        });
                }
            }
        }

        protected void ResizeFrameItem(float _mouseX, float _mouseY, eMouseButtons _buttons)
		{
            // Frame resizing only applies to exactly one selected item. Zero or several selected
            // items do nothing.
            if (m_selections.Count != 1)
            {
                // Multiple selections are ignored.
                return;
            }
            
			// Check which corner is being dragged and resize the item		
			Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
            InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

			if (!m_frameResizeHelper.Started)
			{
                // May have changed since the last time we interacted with the room
                UpdateInteractionHelperGridSettings();

                // Will be returned as a list of editable items, but we assume only one item is selected
                WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                {
                    // Get items to track GUI interaction
                    m_interactionItems = SelectionToInteractionItems(m_selections, out var items);

                    // begin the resize frame interaction
                    m_frameResizeHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, null, () =>
                    {
                        // The undo step covers the items returned by the selection conversion, and
                        // opens when the helper's callback fires.
                        StartUndoAction("Resize Frame Room Item", items);
                    });
                }));

				return;
			}
			
            m_frameResizeHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                null, (_item, _xdiff, _ydiff, _frameWDelta, _frameHDelta, _angle, _resizeFlags) =>
                {
                    GMRTextItem theItem = ((RoomMouseInteractionItem) _item).m_item.BoundItem as GMRTextItem;
                    if (theItem != null)
                    {
                        // Frame size changes regardless of the translate locks. Only the position
                        // change that goes with resizing from a top or left edge honours them.
                        theItem.frameW += _frameWDelta;
                        theItem.frameH += _frameHDelta;

                        eTransformInteractions allowedInteractions = ItemAllowedInteractions(theItem);
                        
                        // Perform the transform operation.
                        if (_xdiff != 0 && (allowedInteractions & eTransformInteractions.TranslateX) != 0)
                        {
                            theItem.x += _xdiff;
                        }
                        if (_ydiff != 0 && (allowedInteractions & eTransformInteractions.TranslateY) != 0)
                        {
                            theItem.y += _ydiff;
                        }
                    }
                });
		}
    }
}
