/*
 * Turns mouse input on a room editor panel into selection, painting and move, scale or rotate
 * drags of room items, and keeps the status bar in step with the mouse. A press hit-tests the
 * pointer against the selection's bounds to pick an action and stores it in m_mouseAction. Each
 * later move dispatches on that field to a handler that drives the matching translate, scale or
 * rotate helper, or paints while the paint shortcut is held. The End methods reset this shared
 * drag state when buttons are released or painting stops. Scale and rotate begin on the next
 * post-layout callback, and the status bar is refreshed after layout from m_lastMousePos.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        /// <summary>
        /// Mouse-down handler. It picks the action for this press, then settles the selection:
        /// without Shift it may clear it, and on an empty-space press or a plain click it picks the
        /// item under the pointer and may turn the press into a move.
        /// </summary>
        private void Room_MouseDown(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // Nothing happens while Space is held or when RespondToMouseEvent rejects the buttons,
            // so m_mouseAction keeps its previous value.
            if (RespondToMouseEvent(_buttons) && !LaptopCompatibility.IsKeyDown(eModifierKey.Space))
            {
                if (m_smartGuide != null)
                {
                    // When the smart guide claims the press, the handler returns before
                    // recalculating the action, so neither the selection nor m_mouseAction
                    // changes.
                    if (m_smartGuide.BlockInput(_mouseX, _mouseY))
                    {
                        return;
                    }
                }

                bool multiSelect = LaptopCompatibility.IsKeyDown(eModifierKey.Shift);

                // Stored in the field because Room_MouseMove dispatches on it for the rest of the
                // drag.
                m_mouseAction = CalculateMouseAction(_mouseX, _mouseY, _buttons);

                if (!multiSelect)
                {
                    // Without Shift, a press on empty space or a Ctrl select drops the old
                    // selection, while a press on the move, scale or rotate area keeps it so that
                    // area acts on the current set.
                    if (m_mouseAction == eRoomMouseAction.None || m_mouseAction == eRoomMouseAction.Select)
                    {
                        ClearSelectedItems(false);
                    }
                }

                // Item picking runs for None and Select, and for Move only with Shift held; Scale,
                // Rotate and a plain Move go straight to the else branch and work on the existing
                // selection.
                if (m_mouseAction == eRoomMouseAction.None || m_mouseAction == eRoomMouseAction.Select || (multiSelect && m_mouseAction == eRoomMouseAction.Move))
                {
                    ResourceBase item = FindMouseOverItem(_mouseX, _mouseY, _buttons);
                    if (item != null)
                    {
                        // A Shift-click adds to the selection, but with Ctrl also held the action
                        // is Select, so add is false.
                        bool add = multiSelect && m_mouseAction != eRoomMouseAction.Select;

                        bool select = SelectItem(item, add);

                        // A failed selection nulls the item so SelectionUpdatedCommand is not
                        // handed an item that did not get selected.
                        if (!select)
                        {
                            item = null;
                        }

                        // For a Select action this registration is made in EndMouseAction instead,
                        // when the drag finishes.
                        if (m_mouseAction != eRoomMouseAction.Select)
                        {
                            WindowManager.OnPostInput += PostInput_CheckClearSelectAnyLayer;
                        }

                        // A click on an item in empty space becomes a Move, so the user can drag
                        // the newly selected item at once; a Shift press inside the selection
                        // whose pick fails drops back to None, so no drag starts.
                        if (select && m_mouseAction == eRoomMouseAction.None)
                        {
                            m_mouseAction = eRoomMouseAction.Move;
                        }
                        else if (!select && m_mouseAction == eRoomMouseAction.Move)
                        {
                            m_mouseAction = eRoomMouseAction.None;
                        }
                    }

                    // The snapshot is held only for a Shift press; ConvertAll maps each
                    // selection's Tag with "as", so a tag that is not a ResourceBase gives a null
                    // entry. EndMouseAction clears it.
                    if (!multiSelect)
                    {
                        m_multiselect_initialSelections = null;
                    }
                    else
                    {
                        // Establish multiselection initial selections list
                        m_multiselect_initialSelections = m_selections.ConvertAll(
                            (_gadget) =>
                            {
                                return _gadget.Tag as ResourceBase;
                            });
                    }

                    // Runs even when no item was hit or the selection failed, with item null in
                    // those cases.
                    SelectionUpdatedCommand(item);

                    return;
                }
                else
                {
                    // Scale, Rotate and plain Move presses keep no initial selection snapshot.
                    m_multiselect_initialSelections = null;
                }
            }
        }

        /// <summary>
        /// Takes the pointer position from WindowManager and converts it to this panel's relative
        /// space through m_layout, instead of using the passed coordinates, then handles the press
        /// as a room press.
        /// </summary>
        internal void RoomLayer_MouseDown(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            float relx, rely;
            m_layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out relx, out rely);
            Room_MouseDown(relx, rely, _buttons);
        }

        /// <summary>
        /// Opens properties only when the item under the pointer is a GMRItem; other resources and
        /// empty space do nothing.
        /// </summary>
        private void Room_LeftDoubleClick(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            GMRItem find = FindMouseOverItem(_mouseX, _mouseY, _buttons) as GMRItem;
            if (find != null)
            {
                OpenItemProperties(find, true, false);
            }
        }

        /// <summary>
        /// Mouse-move handler with three paths: paint while the paint shortcut is held and no drag
        /// is active, run the current drag while buttons respond, or otherwise update the hover
        /// cursor and close any open drag and undo group. The position is always saved at the end.
        /// </summary>
        private void Room_MouseMove(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // Requires no action in progress, so pressing the paint shortcut during a drag does
            // not cut into it.
            if (KeyboardShortcutManager.IsActionDown("Room Editor", PaintWithResource) && m_mouseAction == eRoomMouseAction.None)
            {
                EndMouseAction();
                PaintItems(_mouseX, _mouseY, _buttons);
                ChangeCursor(eRoomMouseAction.None);
            }
            else
            {
                // Any paint session ends as soon as the shortcut is released or a drag is active.
                EndPaintItems();

                if (RespondToMouseEvent(_buttons))
                {
                    // The "> Select" test depends on the declared order of eRoomMouseAction:
                    // actions ordered after Select carry on even where the smart guide would block
                    // input, while None, Select and anything ordered before Select stop when it
                    // blocks.
                    if (m_mouseAction > eRoomMouseAction.Select || m_smartGuide == null || m_smartGuide.BlockInput(_mouseX, _mouseY) == false)
                    {
                        ChangeCursor(m_mouseAction);

                        switch (m_mouseAction)
                        {
                            case eRoomMouseAction.Select:
                                MultiSelectRange(_mouseX, _mouseY, _buttons);
                                break;

                            case eRoomMouseAction.Move:
                                MoveItems(_mouseX, _mouseY, _buttons);
                                break;

                            case eRoomMouseAction.Scale:
                                ScaleItems(_mouseX, _mouseY, _buttons);
                                break;

                            case eRoomMouseAction.Rotate:
                                RotateItems(_mouseX, _mouseY, _buttons);
                                break;
                        }
                    }
                }
                else
                {
                    // With no button pressed, the cursor previews the action a press here would
                    // start, but only while the pointer is over the panel and left clicks are
                    // being listened to.
                    m_displayedMouseAction = m_mouseOver && ShouldListenToMouseEvents(eMouseButtons.Left) ? CalculateMouseAction(_mouseX, _mouseY, _buttons) : eRoomMouseAction.None;

                    if (m_smartGuide != null && m_smartGuide.BlockInput(_mouseX, _mouseY))
                    {
                        m_displayedMouseAction = eRoomMouseAction.None;
                    }

                    ChangeCursor(m_displayedMouseAction);

                    // Runs on every idle move; EndMouseAction asks for a render only if an action
                    // was still set, so plain hovering does not force one.
                    EndMouseAction();
                    EndUndoAction();
                }
            }

            // Kept in the panel's relative space; OnPostLayout_UpdateStatusBar converts it to room
            // space after layout.
            m_lastMousePos.x = _mouseX;
            m_lastMousePos.y = _mouseY;
        }

        /// <summary>
        /// Converts the last mouse position into room space with the same two steps the drag
        /// handlers use, then fills two status labels: the mouse position, coloured by whether it
        /// lies inside the room, and a layer status line.
        /// </summary>
        protected void OnPostLayout_UpdateStatusBar()
        {
            if (BoundRoom != null)
            {
                float mousex, mousey;
                Layout.ConvertRelativePositionToChildSpace(m_lastMousePos.x, m_lastMousePos.y, out mousex, out mousey);
                InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mousex, mousey, out mousex, out mousey);

                if (m_mousePosStatus != null)
                {
                    m_mousePosStatus.LocalisationCaption = "RoomEditor_MousePosStatus";
                    // Floor gives whole room pixels, e.g. 12.7 shows as "12" and -0.3 as "-1".
                    m_mousePosStatus.LocalisationArguments = new string[] { Math.Floor(mousex).ToString(), Math.Floor(mousey).ToString() };

                    Colour mousecol;
                    // The edges count as inside: in a room 1024 wide, x = 1024 uses the in-bounds
                    // colour and 1024.5 does not.
                    if (mousex < 0 || mousey < 0 || mousex > BoundRoom.roomSettings.Width || mousey > BoundRoom.roomSettings.Height)
                    {
                        mousecol = MousePosLabelColourOutBounds;
                    }
                    else
                    {
                        mousecol = MousePosLabelColourInBounds;
                    }

                    // Assigned only on change, so an unchanged colour is not set again on every
                    // layout.
                    if (m_mousePosStatus.ContentColour != mousecol)
                    {
                        m_mousePosStatus.ContentColour  = mousecol;
                    }
                }

                if (m_layerStatus != null)
                {
                    // The text comes from the first source that has any: the selected layer's
                    // contents, then the selection, then a hint for a single selected instance or
                    // asset layer.
                    IRoomLayerContents contents = GetSelectedLayerEditableContents() as IRoomLayerContents;
                    string layerStatus = "";
                    string[] layerStatusArgs = null;
                    if (contents != null)
                    {
                        contents.GetLayerStatusInfo(mousex, mousey, out layerStatus, out layerStatusArgs);
                    }

                    if (string.IsNullOrEmpty(layerStatus))
                    {
                        if (m_selections != null && m_selections.Count > 0)
                        {
                            // The "0.###" format keeps at most three decimals, e.g. 3.0 gives "3"
                            // and 1.23456 gives "1.235".
                            if (m_selections.Count == 1)
                            {
                                GMRItem item = m_selections[0].Tag as GMRItem;

                                layerStatus = "RoomEditor_SelectedItemStatus";
                                layerStatusArgs = new string[] { item.name, item.x.ToString("0.###"), item.y.ToString("0.###") };
                            }
                            else
                            {
                                // With several items selected, the status gives the selection's
                                // bounds and the number of items.
                                rect useBounds = GetSelectedLocalBounds(true);

                                layerStatus = "RoomEditor_SelectedAreaStatus";
                                layerStatusArgs = new string[]
                                {
                                    useBounds.left.ToString("0.###"),
                                    useBounds.top.ToString("0.###"),
                                    useBounds.right.ToString("0.###"),
                                    useBounds.bottom.ToString("0.###"),
                                    m_selections.Count.ToString()
                                };
                            }
                        }
                        else if (SelectedLayers != null && SelectedLayers.Count == 1)
                        {
                            // Only instance and asset layers get a hint key; for any other single
                            // layer the key stays empty but the shortcut argument is still set.
                            GMRLayer gmrlayer = SelectedLayers[0];

                            if (gmrlayer is GMRInstanceLayer)
                            {
                                layerStatus = LaptopCompatibility.Enabled ? "RoomEditor_InstanceLayerStatus_Laptop" : "RoomEditor_InstanceLayerStatus";
                            }
                            else if (gmrlayer is GMRAssetLayer)
                            {
                                layerStatus = LaptopCompatibility.Enabled ? "RoomEditor_AssetLayerStatus_Laptop" : "RoomEditor_AssetLayerStatus";
                            }

                            // The hint text includes the key bound to the paint action.
                            layerStatusArgs = new string[] { KeyboardShortcutManager.GetShortcut(PaintWithResource) };
                        }
                    }

                    // When the key is the same, the caption is not reset and only the arguments
                    // are reassigned.
                    if (m_layerStatus.LocalisationCaption != layerStatus)
                    {
                        // Force update
                        m_layerStatus.LocalisationCaption = null;
                    }

                    m_layerStatus.LocalisationArguments = layerStatusArgs;
                    m_layerStatus.LocalisationCaption = layerStatus;

                    // An empty key also clears the shown caption text explicitly.
                    if (string.IsNullOrEmpty(layerStatus))
                    {
                        m_layerStatus.Caption = "";
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless a painting layer is held, so it can be called on every move;
        /// otherwise it ends that layer's painting and clears both painting fields together.
        /// </summary>
        protected void EndPaintItems()
        {
            if (m_paintingLayer != null)
            {
                m_paintingLayer.EndPaintControllers();
                m_paintingLayer = null;
                m_painting = false;
            }
        }

        /// <summary>
        /// Ends whatever drag is active and returns all drag state to idle. Every helper is told to
        /// end its interaction whichever one was in use, and m_interactionItems is left as it is.
        /// </summary>
        protected void EndMouseAction()
        {
            // Asks for a render only if a drag was running, so the final state gets drawn.
            if (m_mouseAction != eRoomMouseAction.None)
            {
                RequireRender = true;
            }

            if (m_mouseAction == eRoomMouseAction.Select)
            {
                WindowManager.OnPostInput += PostInput_CheckClearSelectAnyLayer;
            }

            m_translateHelper.EndInteraction();
            m_scaleHelper.EndInteraction();
            m_rotateHelper.EndInteraction();

            m_mouseAction = eRoomMouseAction.None;
            m_dragAnchor = null;
            m_mouseDownPos = null;
            m_multiselect_initialSelections = null;
            m_multiselectstart = null;
            m_multiselectend = null;
            m_dragstartoffset = null;
        }

        /// <summary>
        /// Ends painting, then the drag, then the undo group.
        /// </summary>
        protected void EndAllMouseActions()
        {
            EndPaintItems();
            EndMouseAction();
            EndUndoAction();
        }

        /// <summary>
        /// Paints the resources selected elsewhere into the selected layer's editable contents.
        /// While a button is pressed it opens a paint session on first use or on a layer change,
        /// then paints at the pointer and selects what was painted. With no button pressed it
        /// closes any session and shows a preview instead.
        /// </summary>
        protected void PaintItems(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            List<ResourceBase> clones = new List<ResourceBase>();
            // Fills clones with the currently selected resources; with none, nothing is painted or
            // previewed.
            Command.execute("get_selected_resources", true, clones);

            if (clones.Count > 0)
            {
                IRoomLayerContents contents = GetSelectedLayerEditableContents() as IRoomLayerContents;
                if (contents != null)
                {
                    // Same two-step conversion from panel-relative to room coordinates used by the
                    // move, scale and rotate handlers.
                    Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
                    InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

                    if (RespondToMouseEvent(_buttons))
                    {
                        // A session starts on the first pressed move, or when the pointer's
                        // editable layer changes mid-drag; in that case the old layer's painting
                        // is ended first.
                        if (m_paintingLayer != contents || m_painting == false)
                        {
                            if (contents.CanPaintControllers(clones))
                            {
                                if (m_paintingLayer != contents && m_paintingLayer != null)
                                {
                                    m_paintingLayer.EndPaintControllers();
                                }

                                // The selection is cleared when a session opens, and the undo
                                // group is tied to SelectedLayers[0].
                                ClearSelectedItems(true);

                                StartUndoAction("Paint Items", SelectedLayers[0]);

                                m_paintingLayer = contents;
                                m_painting = true;
                            }
                            else
                            {
                                // If these contents refuse these resources, any current session is
                                // closed and nothing is painted.
                                EndPaintItems();
                            }
                        }

                        if (m_painting)
                        {
                            // The current selections' GMRItems, with non-items filtered out, are
                            // passed to PaintControllers for every paint step.
                            List<GMRItem> commandOptions = m_selections.ConvertAll((x) => x.Tag as GMRItem).Where((x) => x != null).ToList();

                            List<GMRItem> newselections = contents.PaintControllers(clones, _mouseX, _mouseY, commandOptions);

                            if (newselections != null && newselections.Count > 0)
                            {
                                foreach (GMRItem ns in newselections)
                                {
                                    SelectItem(ns, false);
                                }

                                // The last painted item is reported as the updated selection.
                                SelectionUpdatedCommand(newselections[newselections.Count - 1]);
                            }
                        }
                    }
                    else
                    {
                        // On hover, the contents are remembered with m_painting false, so the next
                        // press on the same layer starts a new session through the check above.
                        if (m_paintingLayer != contents || m_painting == true)
                        {
                            if (m_paintingLayer != null)
                            {
                                m_paintingLayer.EndPaintControllers();
                            }

                            m_paintingLayer = contents;
                            m_painting = false;
                        }

                        // The preview is drawn only when none of the numbered mouse buttons is
                        // down.
                        if ((_buttons & eMouseButtons.BTN_NUMBERED_BUTTONS) == 0)
                        {
                            contents.PreviewPaintControllers(clones, _mouseX, _mouseY);
                        }

                        // Any undo group still open from painting is closed while hovering.
                        EndUndoAction();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the union of every interaction item's global axis-aligned bounds, or null when
        /// there are none.
        /// </summary>
        private rect GetInteractionItemBounds()
        {
            if (m_interactionItems == null || m_interactionItems.Any() == false)
            {
                return null;
            }
            
            // Extreme values give the fold an empty starting rectangle, so the result comes from
            // the items' bounds.
            rect overallbounds = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, false);

            overallbounds = m_interactionItems.Select((MouseInteractionItem c) => { return c.GetGlobalAxisAlignedBounds(); }).Aggregate(overallbounds, rect.Union);

            return overallbounds;
        }

        /// <summary>
        /// Moves the editable selected items. The first call of a drag (helper not yet started)
        /// builds interaction items, sets up smart guides and begins the translate helper. Later
        /// calls refresh the alignments and apply the helper's per-update offsets to each
        /// controller.
        /// </summary>
        protected void MoveItems(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            if (m_selections.Count > 0)
            {
                Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
                InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

                if (m_translateHelper.Started == false)
                {
                    // Only selections whose Tag is a GMRItem that passes CanEdit take part; the
                    // rest stay where they are.
                    IList<RoomEditor_SelectedItem> editableselections = m_selections.Where((RoomEditor_SelectedItem selection) => { return selection.Tag is GMRItem && (selection.Tag as GMRItem).CanEdit(); }).ToList();

                    List<GMRItem> editablelist = editableselections.Select((RoomEditor_SelectedItem selection) => { return selection.Tag as GMRItem; }).ToList();

                    m_interactionItems = MoveInfoToInteractionItems(editableselections, editablelist);

                    // Smart guides are used only when grid snapping is off and SmartGuidesEnabled
                    // is set; otherwise the helper gets null and the alignment steps below are
                    // skipped.
                    m_translateHelper.SmartGuide = !m_translateHelper.SnapToGrid && SmartGuidesEnabled ? m_smartGuide : null;
                    if (m_translateHelper.SmartGuide != null)
                    {
                        // The room's own rectangle goes into the alignment targets with the bounds
                        // returned for the moved items.
                        rect roomBounds = new rect(0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height, false);
                        List<rect> aaBounds = GetRoomItemAABounds(editablelist);
                        aaBounds.Add(roomBounds);

                        m_smartGuide.AABoundsList = aaBounds;

                        rect itembounds = GetInteractionItemBounds();
                        m_translateHelper.SelectionBounds = itembounds;
                        m_smartGuide.CalculateAlignments(itembounds, null);
                    }

                    // Each item's pivot is the centre of its global axis-aligned bounds; the undo
                    // group covers only the editable items.
                    m_translateHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                        delegate(MouseInteractionItem _iitem)
                        {
                            return _iitem.GetGlobalAxisAlignedBounds().Centre();
                        },
                        delegate()
                        {
                            StartUndoAction("Move Room Item(s)", editablelist);
                        });
                }
                else
                {
                    // Alignments are computed again from the items' current bounds before each
                    // update, because the items have moved since the last one.
                    if (m_translateHelper.SmartGuide != null)
                    {
                        rect itembounds = GetInteractionItemBounds();
                        m_translateHelper.SelectionBounds = itembounds;
                        m_smartGuide.CalculateAlignments(itembounds, null);
                    }

                    m_translateHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                        delegate(MouseInteractionItem _iitem)
                        {
                            return _iitem.GetGlobalAxisAlignedBounds().Centre();
                        },
                        delegate(MouseInteractionItem _item, float _xdiff, float _ydiff, float _scalex, float _scaley, float _angle, eResizeFlags _resizeFlags)
                        {
                            // Offsets are added to the controller, e.g. a controller at (100, 50)
                            // with diffs (3, -2) ends at (103, 48).
                            RoomMouseInteractionItem item = (RoomMouseInteractionItem)_item;
                            item.m_controller.x += _xdiff;
                            item.m_controller.y += _ydiff;
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Scales the selection with the scale helper. It begins on the next post-layout pass and
        /// afterwards applies absolute positions and scales to the bound items.
        /// </summary>
        protected void ScaleItems(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            if (m_selections.Count > 0)
            {
                Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
                InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

                if (m_scaleHelper.Started == false)
                {
                    // Request to do this on the next layout cycle so that the bounds calculation uses latest information
                    // (This request is only done if the interaction has just started to avoid issues with flickering controllers)
                    WindowManager.OnPostLayout += delegate()
                    {
                        // The handler removes itself, so each registration runs only once.
                        WindowManager.OnPostLayout.RemoveThis();

                        List<GMRItem> items;
                        // Unlike moving, every selection is passed in, and the returned items list
                        // feeds both the smart guide targets and the undo group.
                        m_interactionItems = SelectionToInteractionItems(m_selections, out items);

                        m_scaleHelper.SmartGuide = !m_scaleHelper.SnapToGrid && SmartGuidesEnabled ? m_smartGuide : null;
                        if (m_scaleHelper.SmartGuide != null)
                        {
                            rect roomBounds = new rect(0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height, false);
                            List<rect> aaBounds = GetRoomItemAABounds(items);
                            aaBounds.Add(roomBounds);
                            
                            m_smartGuide.AABoundsList = aaBounds;

                            rect itembounds = GetInteractionItemBounds();
                            m_scaleHelper.SelectionBounds = itembounds;
                            m_smartGuide.CalculateAlignments(itembounds, null);
                        }

                        // It captures the room-space mouse position of the move that registered
                        // it, and passes no pivot function.
                        m_scaleHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, null,
                            delegate()
                            {
                                StartUndoAction("Scale Room Item(s)", items);
                            });
                    };
                }
                else
                {
                    if (m_scaleHelper.SmartGuide != null)
                    {
                        rect itembounds = GetInteractionItemBounds();
                        m_scaleHelper.SelectionBounds = itembounds;
                        m_smartGuide.CalculateAlignments(itembounds, null);
                    }

                    m_scaleHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems, null,
                        delegate(MouseInteractionItem _item, float _x, float _y, float _scalex, float _scaley, float _angle, eResizeFlags _resizeFlags)
                        {
                            // Values are absolute, not offsets: x, y, scaleX and scaleY are
                            // overwritten on instances, sprite graphics and sequence graphics, and
                            // other bound types are left unchanged.
                            RoomMouseInteractionItem item = (RoomMouseInteractionItem)_item;

                            GMRInstance gminst;
                            GMRSpriteGraphic gmsprite;
                            GMRSequenceGraphic gmseq;

                            if ((gminst = item.m_item.BoundItem as GMRInstance) != null)
                            {
                                gminst.x = _x;
                                gminst.y = _y;
                                gminst.scaleX = _scalex;
                                gminst.scaleY = _scaley;
                            }
                            else if ((gmsprite = item.m_item.BoundItem as GMRSpriteGraphic) != null)
                            {
                                gmsprite.x = _x;
                                gmsprite.y = _y;
                                gmsprite.scaleX = _scalex;
                                gmsprite.scaleY = _scaley;
                            }
                            else if ((gmseq = item.m_item.BoundItem as GMRSequenceGraphic) != null)
                            {
                                gmseq.x = _x;
                                gmseq.y = _y;
                                gmseq.scaleX = _scalex;
                                gmseq.scaleY = _scaley;
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Rotates the selection with the rotate helper, starting on the next post-layout pass like
        /// scaling but without smart guides. Each update sets rotation to the item's stored
        /// rotation plus the helper's angle, and also moves items when several are selected.
        /// </summary>
        protected void RotateItems(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            if (m_selections.Count > 0)
            {
                Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
                InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);

                if (m_rotateHelper.Started == false)
                {
                    // Request to do this on the next layout cycle so that the bounds calculation uses latest information
                    // (This request is only done if the interaction has just started to avoid issues with flickering controllers)
                    WindowManager.OnPostLayout += delegate()
                    {
                        WindowManager.OnPostLayout.RemoveThis();

                        List<GMRItem> items;
                        m_interactionItems = SelectionToInteractionItems(m_selections, out items);

                        // Each item's pivot is the centre of its global axis-aligned bounds, and
                        // the undo group covers the items from SelectionToInteractionItems.
                        m_rotateHelper.BeginInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                            (_iitem) =>
                            {
                                return _iitem.GetGlobalAxisAlignedBounds().Centre();
                            },
                            delegate()
                            {
                                StartUndoAction("Rotate Room Item(s)", items);
                            });
                    };
                }
                else
                {
                    m_rotateHelper.UpdateInteraction(_mouseX, _mouseY, _buttons, m_interactionItems,
                        (_iitem) =>
                        {
                            return _iitem.GetGlobalAxisAlignedBounds().Centre();
                        },
                    (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                    {
                        RoomMouseInteractionItem item = (RoomMouseInteractionItem)_item;
                        GMRInstance inst;
                        GMRSpriteGraphic sprite;
                        GMRSequenceGraphic seq;

                        if ((inst = item.m_item.BoundItem as GMRInstance) != null)
                        {
                            // The angle is added to m_info.Rotation, not to the current rotation,
                            // so repeated updates do not build on each other; e.g. a stored 30
                            // with _angle 15 gives 45 on every update until _angle changes.
                            inst.rotation = item.m_info.Rotation + _angle;

                            // A single item keeps its position and only turns; with several
                            // selected, the helper's x and y are applied too.
                            if (m_selections.Count > 1)
                            {
                                inst.x = _x;
                                inst.y = _y;
                            }
                        }
                        else if ((sprite = item.m_item.BoundItem as GMRSpriteGraphic) != null)
                        {
                            sprite.rotation = item.m_info.Rotation + _angle;

                            if (m_selections.Count > 1)
                            {
                                sprite.x = _x;
                                sprite.y = _y;
                            }
                        }
                        else if ((seq = item.m_item.BoundItem as GMRSequenceGraphic) != null)
                        {
                            seq.rotation = item.m_info.Rotation + _angle;

                            if (m_selections.Count > 1)
                            {
                                seq.x = _x;
                                seq.y = _y;
                            }
                        }
                    }
                    );
                }
            }
        }

        /// <summary>
        /// Moves a point into an oriented box's local frame: it subtracts the box centre, then
        /// rotates by minus _obbrotation degrees. E.g. _obbrotation 90 with the point 10 right of
        /// the centre gives dirangle -π/2, cos 0 and sin -1, so (10, 0) becomes (0, -10).
        /// </summary>
        protected void ConvertAxisAlignedPosToOBB(ref float _x, ref float _y, point _obbcentre, float _obbrotation)
        {
            float dirangle = MathHelper.DegreesToRadians(-_obbrotation);
            double cosa = Math.Cos(dirangle);
            double sina = Math.Sin(dirangle);

            _x -= _obbcentre.x;
            _y -= _obbcentre.y;

            float newx = (float)((_x * cosa) - (_y * sina));
            float newy = (float)((_x * sina) + (_y * cosa));

            _x = newx;
            _y = newy;
        }

        /// <summary>
        /// Hit-tests the pointer against the selection to choose the action for a press or the
        /// hover cursor. Ctrl always gives Select. Otherwise, when any selected item is editable,
        /// the inner area means Move, then a resize band (if every item can scale and rotate) means
        /// Scale, and a further rotate band means Rotate; anything else is None.
        /// </summary>
        protected eRoomMouseAction CalculateMouseAction(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            eRoomMouseAction action = eRoomMouseAction.None;

            if (LaptopCompatibility.IsKeyDown(eModifierKey.Control))
            {
                action = eRoomMouseAction.Select;
                return action;
            }

            // Check item transform controllers
            if (m_selections.Any(SelectedItemIsEditable))
            {
                rect bounds;
                float bridgethickness;
                float angle = 0;

                // A single rotated item is tested in its own frame: a box of its size centred on
                // the origin, with the mouse mapped into that frame around the item's centre.
                if (m_selections.Count == 1 && m_selections[0].GetRotation() != 0.0f)
                {
                    point basesize = m_selections[0].GetDimensions();
                    point centre = m_selections[0].RelativeContentRect.Centre();
                    bounds = new rect(-basesize.x * .5f, -basesize.y * .5f, basesize.x, basesize.y, true);
                    
                    // This angle, zero for unrotated or multiple selections, is what the scale
                    // cursor direction uses.
                    angle = -m_selections[0].GetRotation();
                    ConvertAxisAlignedPosToOBB(ref _mouseX, ref _mouseY, centre, -m_selections[0].GetRotation());
                }
                else
                {
                    bounds = GetSelectedBounds();
                }

                bridgethickness = ResizeThickness.value;
                float bridgehalf = bridgethickness * .5f;

                // The move area is the bounds shrunk by half the resize thickness on each side;
                // e.g. a thickness of 8 on a box from x 100 to 150 gives 104 to 146.
                rect translationBounds = bounds;
                translationBounds.x += bridgehalf;
                translationBounds.y += bridgehalf;
                translationBounds.w -= bridgethickness;
                translationBounds.h -= bridgethickness;

                if (translationBounds.Contains(_mouseX, _mouseY))
                {
                    action = eRoomMouseAction.Move;
                }
                else 
                {
                    // See if all items can be scaled/rotated
                    if (m_selections.All(SelectedItemCanScaleRotate))
                    {
                        // The rectangle is grown outward by the resize thickness for the scale
                        // band, then by the rotate thickness for the rotate band, so the bands are
                        // tested from inside out.
                        float thickness = bridgethickness * 2;
                        bounds.x -= bridgethickness;
                        bounds.y -= bridgethickness;
                        bounds.w += thickness;
                        bounds.h += thickness;

                        if (bounds.Contains(_mouseX, _mouseY))
                        {
                            action = eRoomMouseAction.Scale;
                            // The cursor direction is stored alongside the action, computed from
                            // the grown bounds and the item's angle.
                            m_scaleCursorDir = m_scaleHelper.CalculateScaleCursorDirection(bounds, angle, _mouseX, _mouseY);
                        }
                        else 
                        {
                            bridgethickness = RotateThickness.value;
                            thickness = bridgethickness * 2;
                            bounds.x -= bridgethickness;
                            bounds.y -= bridgethickness;
                            bounds.w += thickness;
                            bounds.h += thickness;

                            if (bounds.Contains(_mouseX, _mouseY))
                            {
                                action = eRoomMouseAction.Rotate;
                            }
                        }
                    }
                }
            }

            return action;
        }

        /// <summary>
        /// Picks the resize edge or corner nearest the pointer. The nearer horizontal edge is West
        /// unless the right edge is strictly closer, and the nearer vertical edge is North unless
        /// the bottom is strictly closer.
        /// </summary>
        protected eResizeFlags CalculateScaleFlags(rect _bounds, float _mouseX, float _mouseY)
        {
            // Which is closer, top or bottom of the item
            float lleft, lright, ltop, lbottom;
            lleft = Math.Abs(_bounds.left - _mouseX);
            lright = Math.Abs(_bounds.right - _mouseX);
            ltop = Math.Abs(_bounds.top - _mouseY);
            lbottom = Math.Abs(_bounds.bottom - _mouseY);

            eResizeFlags flags = eResizeFlags.West;
            eResizeFlags vflags = eResizeFlags.North;
            float horzdist = lleft;
            float vertdist = ltop;

            float bridgethickness = ResizeThickness.value;

            if (lleft > lright)
            {
                flags = eResizeFlags.East;
                horzdist = lright;
            }
            
            if (ltop > lbottom)
            {
                vflags = eResizeFlags.South;
                vertdist = lbottom;
            }

            // Handle closer to corner situations
            if (vertdist < bridgethickness && horzdist < bridgethickness)
            {
                // Both distances under the resize thickness means a corner; e.g. bounds 0 to 100
                // by 0 to 50, thickness 8, and a mouse at (97, 3) give East at 3 and North at 3,
                // so North | East.
                return vflags | flags;
            }
            else if (vertdist < horzdist)
            {
                // Otherwise the closer edge wins and a tie goes horizontal; e.g. a mouse at (50,
                // -2) has horizontal distance 50 and vertical distance 2, so North.
                return vflags;
            }
            else
            {
                return flags;
            }
        }
    }
}
