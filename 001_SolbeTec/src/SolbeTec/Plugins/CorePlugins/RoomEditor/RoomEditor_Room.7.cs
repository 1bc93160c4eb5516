/*
 * Handles selection editing in the room editor: copying and cutting selected instances and
 * graphics into a static clipboard grouped by source layer, and pasting them onto matching
 * selected layers. It also nudges and flips selections with grid snapping, filters out frozen
 * items, fits the view, and supplies bounds and grid settings to smart guides. Copy fills the
 * clipboard under ms_copyLock. Creation code and DnD layouts not already in memory are read
 * asynchronously, and the generation counter ms_copyId lets a later copy or release discard late
 * results. Paste first waits for those pending reads, then maps each clipboard layer to a target
 * layer and adds the items in one undoable action. Moves and flips first pass the selection
 * through GetEditableItems, which drops frozen items and may show a warning.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Core.CoreOS.Input;
using Core.CoreOS.FileAPI;
using SolbeTec.Core;
using SolbeTec.Utils;
using SolbeTec.Resources;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Mathematics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Services;
using SolbeTec.GUI.Interfaces;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.CorePlugins.CodeEditor;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        // MouseInteractionItem derrived class to use with multi selection
        private class RoomMouseInteractionItem : MouseInteractionItem
        {
            /// <summary>
            /// The wrapped selection entry; dimensions, rotation, bounds and origin are all read
            /// from it, whichever constructor was used.
            /// </summary>
            public readonly RoomEditor_SelectedItem m_item;
            /// <summary>
            /// Set only by the RoomItemInfo constructor; when present it supplies both position and
            /// scale.
            /// </summary>
            public readonly RoomItemInfo m_info;
            /// <summary>
            /// Exactly one of m_controller or m_info is set by the two-argument constructors. The
            /// single-argument constructor sets neither, and then GetPosition needs m_info.
            /// </summary>
            public readonly GMRItem m_controller;  // for GMRInstances the controller is RoomItemInfo, for graphics it's the graphic
            
            public RoomMouseInteractionItem(RoomEditor_SelectedItem _item)
            {
                m_item = _item;
            }
            /// <summary>
            /// Position then comes from the controller item's x and y, and scale falls back to the
            /// selected item's own room info.
            /// </summary>
            public RoomMouseInteractionItem(RoomEditor_SelectedItem _item, GMRItem _controller)
            {
                m_item = _item;
                m_controller = _controller;
            }
            
            public RoomMouseInteractionItem(RoomEditor_SelectedItem _item, RoomItemInfo _info)
            {
                m_item = _item;
                m_info = _info;                
            }
            public override point GetLocalDimensions()
            {
                return m_item.GetLocalDimensions();
            }
            public override point GetOriginalDimensions()
            {
                return m_item.GetOriginalDimensions();
            }
            public override float GetRotation()
            {
                return m_item.GetRotation();
            }
            /// <summary>
            /// The controller is checked first, so the m_info fallback is only reached when the
            /// item was built without a controller.
            /// </summary>
            public override point GetPosition()
            {
                if (m_controller != null)
                {
                    return new point(m_controller.x, m_controller.y);
                }
                return new point(m_info.X, m_info.Y);
            }
            public override point GetScale()
            {
                // Without m_info (the controller constructor) the item's own room info gives it.
                RoomItemInfo info = m_info ?? m_item.GetRoomItemInfo();
                return new point(info.ScaleX, info.ScaleY);
            }
            public override rect GetLocalAxisAlignedBounds()
            {
                return m_item.LocalAxisAlignedBounds;
            }
            /// <summary>
            /// Returns the same rectangle as the local bounds, so these items use one coordinate
            /// space for both queries.
            /// </summary>
            public override rect GetGlobalAxisAlignedBounds()
            {
                return GetLocalAxisAlignedBounds();
            }            
            public override point GetLocalAxisAlignedCenter()
            {
                return m_item.LocalAxisAlignedBounds.Centre();
            }
            public override point GetLocalOrigin()
            {
                return m_item.GetLocalOrigin();
            }
            /// <summary>
            /// Delegates to the shared helper without using any state of this item.
            /// </summary>
            public override void ConvertAAPosToOBB(ref float _x, ref float _y, point _centre, float _rotation)
            {
                MouseInteractionsHelper.ConvertAxisAlignedPosToOBB(ref _x, ref _y, _centre, _rotation);
            }
            /// <summary>
            /// Composes origin, scale, rotation and position into one transform, so it inherits the
            /// fallbacks of GetScale and GetPosition.
            /// </summary>
            public override Matrix4 GetGlobalMatrix()
            {
                point o = GetLocalOrigin();
                point s = GetScale();
                point p = GetPosition();
                float r = GetRotation();
                return Matrix4.BuildMatrix(Matrix4.Identity, o.x, o.y, s.x, s.y, r, p.x, p.y);
            }
            /// <summary>
            /// Computed from the underlying room item through RoomItemHelper rather than from the
            /// selection entry's cached bounds.
            /// </summary>
            public override rect CalculateGlobalAABB()
            {
                return RoomItemHelper.CalculateItemAABB(m_item.RoomItem);
            }
        }

        private static float m_effectTimeMax = 300f;

        public static readonly Key AnyLayerSelectKey = Key.p;

#region Selection copy/paste
        // copy a selection of instances and graphics from one room to another

        private static Dictionary<GMRLayer, List<GMRItem>> ms_selectionClipboard = new Dictionary<GMRLayer, List<GMRItem>>();
        // we need to store some details about the original instance/graphic for use outside the room editor
        private static Dictionary<GMRItem, CopyClipboardData> ms_selectionClipboardDetails = new Dictionary<GMRItem, CopyClipboardData>();
        /// <summary>
        /// Holds one entry per editor that made the current clipboard, keyed by the editor
        /// instance; it is cleared whenever the clipboard is released.
        /// </summary>
        private static Dictionary<RoomEditor_Room, point> ms_pasteOffsets = new Dictionary<RoomEditor_Room, point>();

        // copies of GMRItems are asynchronous - storing layout & code from external files requires IO wait time before the copy is finished
        private static object ms_copyLock = "lock"; // locked by background threads so use object
        /// <summary>
        /// Generation number for the clipboard; each release increments it, and async callbacks
        /// compare it with the value captured when their copy began.
        /// </summary>
        private static int ms_copyId = 0;
        /// <summary>
        /// File requests still filling clipboard data; PasteSelection waits on and removes each one
        /// before reading the clipboard.
        /// </summary>
        private static List<IFileRequest> ms_copying = new List<IFileRequest>();

        /// <summary>
        /// Copies with a zero paste offset and then deletes the originals, so a cut records no
        /// grid-sized shift.
        /// </summary>
        public void CutSelection()
        {
            CopySelection(false);
            DeleteSelectedItems();
        }

        /// <summary>
        /// Replaces the shared clipboard with duplicates of the current selection, grouped by
        /// source layer. By default it records an offset of one grid step for this editor.
        /// </summary>
        public void CopySelection(bool _addOffset = true)
        {
            GMRoom room = BoundRoom;
            if (room != null)
            {
                // Selection tags that are not resources become null here and are dropped by the
                // OfType filters below.
                List<ResourceBase> itemTags = m_selections.ConvertAll(x => x.Tag as ResourceBase);
                List<GMRInstance> instances = itemTags.OfType<GMRInstance>().ToList();
                // Instances are removed from the item list so the graphics list holds only the
                // non-instance items.
                List<GMRItem> graphics = itemTags.OfType<GMRItem>().Except(instances).ToList();

                // Sort the selection based on the layers that they come from
                Dictionary<GMRLayer, List<GMRItem>> sortedByLayerSelection = RetrieveOwnerLayers(room, instances, graphics, false);

                lock (ms_copyLock)
                {
                    // Releasing deletes the previous duplicates and increments ms_copyId, so the
                    // id captured next belongs to this copy.
                    ReleaseClipboardSelection();

                    int copyLock = ms_copyId;

                    foreach (var sortedItemGroup in sortedByLayerSelection)
                    {
                        List<GMRItem> layerNewItems = new List<GMRItem>();

                        // duplicate instances separately so we can read their creation code
                        foreach (var instance in sortedItemGroup.Value.OfType<GMRInstance>())
                        {
                            // Duplicates are detached copies held only by the clipboard until a
                            // paste adds them to a layer.
                            GMRInstance dupInstance = (instance.Duplicate(false) as GMRInstance);

                            // When this path is empty, no creation code or layout is gathered and
                            // neither HasNo call is made for the instance.
                            string codePath = instance.adapter<GMRInstanceAdapter>().GetCreationCodePath(null);

                            var copyData = new CopyClipboardData(dupInstance, ms_selectionClipboardDetails);
                            copyData.OriginalName = instance.name;

                            // copy the layout & creation code from the file it lives in
                            if (!string.IsNullOrEmpty(codePath))
                            {
                                // get code from the document service if it's open
                                string codeText = DocumentHelper.GetDocumentText(codePath);
                                // Text from the document service is used directly, so no file read
                                // is queued for this instance.
                                if (codeText != null)
                                {
                                    copyData.CreationCode = codeText;
                                }
                                else
                                {
                                    // retrieve the code if necessary
                                    var read = FileSystem.ReadText(codePath, (_result, _userData) =>
                                        {
                                            lock (ms_copyLock)
                                            {
                                                if (ms_copyId == copyLock)
                                                {
                                                    copyData.CreationCode = (_result as string);
                                                }
                                            }
                                        }, 
                                        (_result, _error, _userData) =>
                                        {
                                            // On a failed read the error is logged and the data is
                                            // marked as having no creation code, without checking
                                            // the generation.
                                            Log.WriteLine(eLog.Critical, _error);
                                            copyData.HasNoCreationCode();
                                        });
                                    // Tracked so a paste waits for this read before using the
                                    // clipboard.
                                    ms_copying.Add(read);
                                }

                                // get the layout if this object is a DnD object
                                if (!instance.isDnd)
                                {
                                    copyData.HasNoLayout();
                                }
                                else
                                {
                                    string layoutText;
                                    // A null request means the layout text came back synchronously
                                    // through the out parameter; otherwise the text arrives later
                                    // through the request.
                                    IFileRequest getLayout = DnDManager.LoadDocumentLayoutAsText(codePath, out layoutText);
                                    if (getLayout == null)
                                    {
                                        copyData.DndLayout = layoutText;
                                    }
                                    else
                                    {
                                        // The layout callback applies the same generation check as
                                        // the creation-code read, so a late result from an
                                        // abandoned copy is ignored.
                                        getLayout.done((_result, _userData) =>
                                        {
                                            lock (ms_copyLock)
                                            {
                                                if (ms_copyId == copyLock)
                                                {
                                                    copyData.DndLayout = (_result as string);
                                                }
                                            }
                                        },
                                            (_result, _error, _userData) =>
                                            {
                                                copyData.HasNoLayout();
                                            }
                                        );
                                        
                                        ms_copying.Add(getLayout);
                                    }
                                }
                            }

                            layerNewItems.Add(dupInstance);
                        }

                        // duplicate graphics
                        foreach (var graphic in sortedItemGroup.Value.OfType<GMRGraphic>())
                        {
                            // Each graphic kind is duplicated in its own OfType pass and recorded
                            // with its original name, just as instances are.
                            GMRGraphic dupGraphic = (graphic.Duplicate(false) as GMRGraphic);
                            var copyData = new CopyClipboardData(dupGraphic, ms_selectionClipboardDetails);
                            copyData.OriginalName = graphic.name;

                            layerNewItems.Add(dupGraphic);
                        }

                        // duplicate sprite graphics
                        foreach (var spriteGraphic in sortedItemGroup.Value.OfType<GMRSpriteGraphic>())
                        {
                            GMRSpriteGraphic dupGraphic = (spriteGraphic.Duplicate(false) as GMRSpriteGraphic);
                            var copyData = new CopyClipboardData(dupGraphic, ms_selectionClipboardDetails);
                            copyData.OriginalName = spriteGraphic.name;

                            layerNewItems.Add(dupGraphic);
                        }

                        // duplicate sequence graphics
                        foreach (var sequenceGraphic in sortedItemGroup.Value.OfType<GMRSequenceGraphic>())
                        {
                            GMRSequenceGraphic dupGraphic = (sequenceGraphic.Duplicate(false) as GMRSequenceGraphic);
                            var copyData = new CopyClipboardData(dupGraphic, ms_selectionClipboardDetails);
                            copyData.OriginalName = sequenceGraphic.name;

                            layerNewItems.Add(dupGraphic);
                        }

                        // add
                        if (layerNewItems.Count > 0)
                        {
                            ms_selectionClipboard.Add(sortedItemGroup.Key, layerNewItems);
                        }
                    }
                    // An offset is recorded only when something was copied; Add cannot hit a
                    // duplicate key because ms_pasteOffsets was cleared by the release above under
                    // the same lock.
                    if (ms_selectionClipboard.Count > 0)
                    {
                        // specify a pick offset on the room editor that was used to initiate the pick request.  this way we can keep track of it when the pick is committed.
                        point offset = (_addOffset) ? new point(GridSnapX, GridSnapY) : new point(0, 0);
                        ms_pasteOffsets.Add(this, offset);
                    }
                }
            }
        }

        /// <summary>
        /// Waits for any outstanding copy reads, then places each clipboard layer group onto a
        /// layer chosen from this editor's selected layers and adds the items in one undo step.
        /// </summary>
        public void PasteSelection()
        {
            // wait for dnd layout reads to finish
            while (ms_copying.Count > 0)
            {
                // Requests still pending or in progress are waited on. Finished ones are just
                // removed, so the loop always ends with ms_copying empty.
                if (ms_copying[0].Result == FileError.eFileError_INPROGRESS || ms_copying[0].Result == FileError.eFileError_PENDING)
                {
                    ms_copying[0].wait();
                }

                ms_copying.RemoveAt(0);
            }

            lock (ms_copyLock)
            {
                if (ms_selectionClipboard.Count > 0)
                {
                    GMRoom room = BoundRoom;
                    if (room != null)
                    {
                        Dictionary<GMRLayer, List<GMRItem>> layermappings = new Dictionary<GMRLayer, List<GMRItem>>();

                        var allLayers = GMRoomHelper.RetrieveAllSubLayers(room.layers);

                        // The working list is a copy of SelectedLayers kept in the same order, so
                        // the generic fallback search below walks layers in selection order.
                        List<GMRLayer> flatLayers = new List<GMRLayer>(SelectedLayers);
                        // Sort 'findable' layers based on the order they are in the seletected layer list
                        flatLayers.Sort((GMRLayer _x, GMRLayer _y) =>
                            {
                                var xIndex = SelectedLayers.IndexOf(_x);
                                var yIndex = SelectedLayers.IndexOf(_y);
                                return xIndex.CompareTo(yIndex);
                            }
                        );
                        
                        // Find the first layer of the layers we are going to add to
                        int graphicLayers = 0;
                        int instanceLayers = 0;
                        
                        foreach (var selectedItems in ms_selectionClipboard)
                        {
                            GMRLayer targetLayer = null;
                            
                            // Find the layer type we want to add to based on what we're trying to add
                            GMRInstanceLayer selectedLayerItem = selectedItems.Key as GMRInstanceLayer;
                            GMRAssetLayer selectedAssetLayerItem = selectedItems.Key as GMRAssetLayer;
                            // The counters count clipboard groups of each kind seen so far,
                            // including this one. They choose which matching layer a group lands
                            // on when the fallback search is used.
                            if(selectedLayerItem != null)
                            {
                                ++graphicLayers;
                            }
                            if(selectedAssetLayerItem != null)
                            {
                                ++instanceLayers;
                            }
                            
                            // If it makes sense, place in a selected layer
                            // This will only be true if the combination exists in the same manner
                            if (SelectedLayers.Contains(selectedItems.Key))
                            {
                                targetLayer = selectedItems.Key;
                            }
                            else
                            {
                                // Layers are not equal but maybe named differently?
                                // Check if there's a selected layer with the same name that we originally copied from
                                targetLayer = SelectedLayers.Find(l => l.name == selectedItems.Key.name && l.GetType().Name == selectedItems.Key.GetType().Name);
                            }
                            
                            // If we haven't found a place to target yet, check if there is a generically suitable place
                            if (targetLayer == null)
                            {
                                // The search takes the n-th selected layer of the same type, where
                                // n is the running count. For example, with two instance-layer
                                // groups and selected instance layers A then B, the first goes to
                                // A and the second to B. If there are fewer matches, the last
                                // match is kept.
                                int found = 0;
                                foreach (var layerCandidate in flatLayers)
                                {
                                    if (layerCandidate.GetType().Name == selectedItems.Key.GetType().Name)
                                    {
                                        ++found;
                                        targetLayer = layerCandidate;
                                        if (selectedLayerItem != null && found == graphicLayers)
                                        {
                                            break;
                                        }
                                        else if (selectedAssetLayerItem != null && found == instanceLayers)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            
                            // If we have a place, add
                            if (targetLayer != null)
                            {
                                // Several clipboard groups can resolve to the same target, so
                                // their items are merged into one list.
                                if (layermappings.ContainsKey(targetLayer))
                                {
                                    layermappings[targetLayer].AddRange(selectedItems.Value);
                                }
                                else
                                {
                                    layermappings.Add(targetLayer, selectedItems.Value);
                                }
                            }
                        }

                        // When no group found a target, nothing is pasted and no undo step is
                        // recorded.
                        if (layermappings.Count > 0)
                        {
                            EndAllMouseActions();

                            // The target layers are given to the undo manager because adding child
                            // resources to them is the change being recorded.
                            UndoManager.DoUndoableAction("Paste Room Item(s)", layermappings.Keys, () =>
                            {
                                foreach (var item in layermappings)
                                {
                                    // Add to room one by one
                                    foreach (var resource in item.Value)
                                    {
                                        item.Key.AddChildResource(resource);
                                    }
                                }
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The clipboard is static and shared by every room editor, so releasing from any editor
        /// discards everything.
        /// </summary>
        public static void ReleaseClipboardSelection()
        {
            lock (ms_copyLock)
            {
                foreach (var item in ms_selectionClipboard)
                {
                    foreach (var r in item.Value)
                    {
                        // Deletes the held duplicates, which by now have either been pasted or
                        // been replaced.
                        r.Delete();
                    }
                }

                ms_copyId++; // invalidate pending async copy operations
                ms_copying.Clear();
                ms_selectionClipboard.Clear();
                ms_selectionClipboardDetails.Clear();
                ms_pasteOffsets.Clear();
            }
        }
#endregion

        /// <summary>
        /// Nudges the editable part of the selection by a step, snapping the result, as one
        /// undoable move.
        /// </summary>
        public void MoveSelection(float _x, float _y)
        {
            // A zero step on both axes returns without any change or undo entry.
            bool moveHor = _x != 0;
            bool moveVer = _y != 0;

            if (moveHor || moveVer)
            {
                // filter and transpose selected objects to get GMRItems selected
                List<GMRItem> selection = m_selections
                .ConvertAll<GMRItem>(x => x.Tag as GMRItem)
                .Where(x => { return x != null; })
                .ToList();

                // Frozen items are removed from the list in place; if none remain, a warning may
                // show and nothing moves.
                if (this.GetEditableItems(selection))
                {
                    float boundsX = 0;
                    float boundsY = 0;
                    // A single item is moved by its position, and a multi-selection by the
                    // top-left of its combined bounds. The reference point is snapped, and every
                    // item then shifts by the same delta.
                    if (selection.Count == 1)
                    {
                        boundsX = selection[0].x;
                        boundsY = selection[0].y;
                    }
                    else
                    {
                        rect b = GetSelectedLocalBounds(false);
                        // A degenerate combined bounds (zero or negative width or height) aborts
                        // the move.
                        if (b.w <= 0 || b.h <= 0)
                        {
                            return;
                        }

                        boundsX = b.x;
                        boundsY = b.y;
                    }

                    EndAllMouseActions();

                    UndoManager.DoUndoableAction("Move Selection", selection, () =>
                    {
                        // With snapping on and no Ctrl key held, a positive step is raised to at
                        // least one grid cell so a one-pixel nudge still reaches the next cell;
                        // negative steps are left as they are.
                        if (SnapToGrid && !KeyboardManager.IsKeyDown(Key.LCTRL) && !KeyboardManager.IsKeyDown(Key.RightControl))
                        {
                            if (GridSnapX > 0 && _x > 0)
                            {
                                _x = Math.Max(_x, GridSnapX);
                            }
                            if (GridSnapY > 0 && _y > 0)
                            {
                                _y = Math.Max(_y, GridSnapY);
                            }
                        }

                        // Example with grid 16: bounds x 37 and step 1 become step 16, so newX is
                        // 53, which snaps to 48. Every item then moves by 11. With snapping off, a
                        // step of 0.5 from 10 floors back to 10, so nothing moves.
                        var newX = boundsX + _x;
                        var newY = boundsY + _y;

                        CalculateSnapPosition(ref newX, ref newY);

                        if (moveHor && newX != boundsX)
                        {
                            float deltaX = newX - boundsX;
                            foreach (var item in selection)
                            {
                                item.x += (deltaX);
                            }
                        }

                        if (moveVer && newY != boundsY)
                        {
                            float deltaY = newY - boundsY;
                            foreach (var item in selection)
                            {
                                item.y += deltaY;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Toggles flip flags on instances and sprite graphics. With _group set and several items,
        /// it also mirrors positions about the centre of the selection bounds.
        /// </summary>
        public void FlipSelection(bool _x, bool _y, bool _group, string _undoDescription)
        {
            // filter and transpose selected objects to get flippable GMRItems selected (instances and sprite graphics)
            List<GMRItem> selection = m_selections
                .ConvertAll<GMRItem>(x => x.Tag as GMRItem)
                .Where(x => { return x != null && (x is GMRInstance || x is GMRSpriteGraphic || x is GMRSequenceGraphic); })
                .ToList();

            if (this.GetEditableItems(selection))
            {
                point origin = null;
                // A single item, or a non-group flip, leaves origin null so items flip in place
                // without moving.
                if (_group && selection.Count > 1)
                {
                    // when applying to group, we flip around the group origin
                    rect bounds = GetSelectedLocalBounds(false);
                    origin = bounds.Centre();
                }

                // The whole flip runs through ImmediateOrInterruptUndoAction with the caller's
                // description, so all items change under one undo entry.
                ImmediateOrInterruptUndoAction(_undoDescription, selection, () =>
                {
                    foreach (var item in selection)
                    {
                        GMRInstance inst = item as GMRInstance;
                        if (inst != null)
                        {
                            if (_x)
                            {
                                inst.flipX = !inst.flipX;

                                // if we have an origin override due to group selection move to move the instances around pivot accordingly
                                if (origin != null)
                                {
                                    // Mirrors across the group centre: with origin 100, x 130
                                    // becomes 70.
                                    inst.x = origin.x - (inst.x - origin.x);
                                }
                            }
                            if (_y)
                            {
                                inst.flipY = !inst.flipY;

                                // if we have an origin override due to group selection move to move the instances around pivot accordingly
                                if (origin != null)
                                {
                                    inst.y = origin.y - (inst.y - origin.y);
                                }
                            }
                        }
                        else
                        {
                            GMRSpriteGraphic spriteGraphic = item as GMRSpriteGraphic;
                            if (spriteGraphic != null)
                            {
                                if (_x)
                                {
                                    spriteGraphic.flipX = !spriteGraphic.flipX;

                                    // if we have an origin override due to group selection move to move the spriteGraphics around pivot accordingly
                                    if (origin != null)
                                    {
                                        spriteGraphic.x = origin.x - (spriteGraphic.x - origin.x);
                                    }
                                }
                                if (_y)
                                {
                                    spriteGraphic.flipY = !spriteGraphic.flipY;

                                    // if we have an origin override due to group selection move to move the spriteGraphics around pivot accordingly
                                    if (origin != null)
                                    {
                                        spriteGraphic.y = origin.y - (spriteGraphic.y - origin.y);
                                    }
                                }
                            }
                            else
                            {
                                GMRSequenceGraphic sequence = item as GMRSequenceGraphic;
                                // Sequence graphics have no flip flag here; they are only
                                // repositioned, and only during a group flip.
                                if (sequence != null && origin != null)
                                {
                                    // The sequence's bounds centre is mirrored, and its position
                                    // keeps its offset from that centre.
                                    RoomEditor_SelectedItem seq = m_selections.Find(_item => _item.RoomItem == sequence);
                                    if (seq != null)
                                    {
                                        point seqPos = seq.LocalAxisAlignedBounds.Centre();
                                        if (_x)
                                        {
                                            // Example: origin 100, bounds centre 130 and position
                                            // 120 give 100 - 30 + (120 - 130) = 60.
                                            sequence.x = (origin.x - (seqPos.x - origin.x) + (sequence.x - seqPos.x));
                                        }
                                        if (_y)
                                        {
                                            sequence.y = (origin.y - (seqPos.y - origin.y) + (sequence.y - seqPos.y));
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Removes items on frozen layers or frozen items from the caller's list in place. It
        /// returns false for a null or empty list. It also returns false, with a warning dialog,
        /// when nothing editable is left or when _failIfAnyAreUneditable is set and anything was
        /// removed.
        /// </summary>
        protected bool GetEditableItems(List<GMRItem> _items, bool _failIfAnyAreUneditable = false)
        {
            if (_items == null || _items.Count == 0)
            {
                // no valid items
                return false;
            }

            var frozenOwners = new List<string>();
            var frozenItems = new List<string>();

            // grab valid items
            foreach (var item in _items.ToArray())
            {
                bool validItem = true;
                GMRLayer owner = item.parent?.resource as GMRLayer;

                // A frozen owner layer is checked before the item's own flag, so such an item is
                // reported under its layer name. Layer names are listed once each; item names are
                // not de-duplicated.
                if (owner != null && owner.hierarchyFrozen)
                {
                    validItem = false;
                    if (!frozenOwners.Contains(owner.name))
                    {
                        frozenOwners.Add(owner.name);
                    }
                }
                else if (item.frozen)
                {
                    validItem = false;
                    frozenItems.Add(item.name);
                }

                if (!validItem)
                {
                    _items.Remove(item);
                }
            }

            if (_items.Count == 0 || _failIfAnyAreUneditable)
            {
                // all items frozen, warn user
                int count = frozenOwners.Count;
                // Only one dialog shows: frozen layers are reported first and return before frozen
                // items are considered. Names are joined with ", ", for example "Walls, Props".
                if (count > 0)
                {
                    bool plural = count > 1;
                    string list = frozenOwners[0];
                    if (plural)
                    {
                        foreach (var name in frozenOwners.Skip(1))
                        {
                            list = list + ", " + name;
                        }
                    }

                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", plural ? "Validation_ItemOwnerLayersFrozen" : "Validation_ItemOwnerLayerFrozen", new string[] { list }, true, "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm");
                    return false;
                }

                count = frozenItems.Count;
                if (count > 0)
                {
                    bool plural = count > 1;
                    string list = frozenItems[0];
                    if (plural)
                    {
                        foreach (var name in frozenItems.Skip(1))
                        {
                            list = list + ", " + name;
                        }
                    }

                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", plural ? "Validation_ItemsFrozen" : "Validation_ItemFrozen", new string[] { list }, true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Zooms so the area from GetCentreFitArea fits the clip rect, centred on it. If that zoom
        /// is below MinScale, it instead sets MinScale and pans to keep the area's centre in view
        /// within the content.
        /// </summary>
        public override void ZoomCentreFit(bool _allowAnim = true)
        {
            float l, t, r, b;
            GetCentreFitArea(out l, out t, out r, out b);

            // Nothing happens unless both extents are positive, which also prevents dividing by
            // zero below.
            if (l > 0 && t > 0)
            {
                bool allowZooming = AllowZooming;
                // Zooming is enabled for the duration of this call and the caller's setting is
                // restored at the end.
                AllowZooming = true;

                rect clipRect = RelativeClipRect;

                // Each axis gives the scale at which that extent fills the clip size less the
                // buffer; the smaller one wins, capped at MaxScale. For example, 960 / 480 = 2 and
                // 720 / 240 = 3 give a zoom of 2.
                float zws = (clipRect.w - CentreFitBuffer) / l;
                float zhs = (clipRect.h - CentreFitBuffer) / t;
                float zoom = Math.Min(zws, zhs);
                zoom = Math.Min(zoom, MaxScale);

                if (zoom >= MinScale)
                {
                    // The zoom is passed as a change from the current ClipScale, centred on the
                    // floored r and b point.
                    PanAreaZoom(PanDestination.MIDDLE, (float)Math.Floor(r), (float)Math.Floor(b), zoom - m_layout.ClipScale, true);
                }
                else
                {
                    // At MinScale the visible width and height are worked out in content units, so
                    // the view's left and top can be placed to centre on r and b.
                    zoom = MinScale;
                    float width = clipRect.w / zoom;
                    float height = clipRect.h / zoom;

                    float ll = r - width * 0.5f;
                    float lt = b - height * 0.5f;

                    rect contentRect = InternalContainer.RelativeContentRect;

                    // Right and bottom clamps come before left and top, so when the content is
                    // smaller than the view, the view aligns to the content's left and top edges.
                    ll = Math.Min(ll, contentRect.right - width);
                    lt = Math.Min(lt, contentRect.bottom - height);
                    ll = Math.Max(ll, contentRect.left);
                    lt = Math.Max(lt, contentRect.top);

                    PanAreaZoom(ll, lt, zoom - m_layout.ClipScale, true);
                }

                AllowZooming = allowZooming;
            }
        }
#region Smart Guides
        /// <summary>
        /// Updates every selection entry and properties entry, passing whether its bound resource
        /// is dirty; entries with no bound object get false.
        /// </summary>
        public void RefreshSelectedBounds()
        {
            if (m_selections != null)
            {
                // Iterates over a copy so that UpdateProperties can change the selection list
                // without breaking the loop.
                foreach (RoomEditor_SelectedItem room_item in m_selections.ToList<RoomEditor_SelectedItem>())
                {
                    bool dirty = (room_item.BoundObject != null) ? (room_item.BoundObject as ResourceBase).isDirty : false;
                    room_item.UpdateProperties(dirty);
                }
            }

            if (m_properties != null)
            {
                foreach (RoomEditor_SelectedItem room_item in m_properties.ToList<RoomEditor_SelectedItem>())
                {
                    bool dirty = (room_item.BoundObject != null) ? (room_item.BoundObject as ResourceBase).isDirty : false;
                    room_item.UpdateProperties(dirty);
                }
            }
        }

        // This function builds the list of rectangles in the room that we can align items to.  It returns the
        // bounds of the room items, optionally excluding the current selection, and optionally the bounds of
        // the room canvas itself.
        public List<rect> GetAlignableItemBounds(bool _bExcludeSelection = true, bool _bIncludeCanvas = true)
        {
            // Selected entries whose tag is a room item are excluded, so a dragged selection does
            // not align to its own bounds.
            List<GMRItem> exclusion = (_bExcludeSelection) ? m_selections.Where(_sel => _sel.Tag is GMRItem).Select(_sel => _sel.Tag as GMRItem).ToList() : null;

            List<rect> rectangles = GetRoomItemAABounds(exclusion);

            if (_bIncludeCanvas)
            {
                // The canvas rectangle runs from the origin to the room's width and height in the
                // room settings.
                rect room = new rect(0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height, false);
                rectangles.Add(room);
            }
            return rectangles;
        }
#endregion
#region ISmartGuideClient
        /// <summary>
        /// Relies on the enum's order: smart guide input is allowed for dragging and for any action
        /// value that sorts before it.
        /// </summary>
        public bool AllowSmartGuideInput()
        {
            return m_displayedMouseAction <= eRoomMouseAction.eDragging;
        }

        /// <summary>
        /// Both spacings are zero when there is no grid or it is hidden, which callers can read as
        /// no grid snapping.
        /// </summary>
        public void GetGridSnapParams(out float _xsnap, out float _ysnap)
        {
            _xsnap = 0.0f;
            _ysnap = 0.0f;
            if ((RoomGrid != null) && RoomGrid.DisplayGrid)
            {
                _xsnap = RoomGrid.XSpacing;
                _ysnap = RoomGrid.YSpacing;
            }
        }
#endregion

#region MouseInteraction Methods

        /// <summary>
        /// Snaps a position down to the grid when snapping is on and neither Ctrl key is held, then
        /// floors both coordinates to whole pixels in every case.
        /// </summary>
        public void CalculateSnapPosition(ref float _posX, ref float _posY)
        {
            if (SnapToGrid && !KeyboardManager.IsKeyDown(Key.LCTRL) && !KeyboardManager.IsKeyDown(Key.RightControl))
            {
                if (GridSnapY > 0)
                {
                    // The epsilon lets a value just under a grid line snap to it: with grid 16,
                    // 47.99999 becomes about 48.0001 and snaps to 48 rather than 32.
                    _posY += 0.0001f; // add a small epsilon value to snap overboundary

                    float moduloY = _posY % GridSnapY;
                    if (moduloY != 0)
                    {
                        // For negatives the C# remainder is negative, so the position drops to the
                        // grid line below: -5 with grid 16 has remainder about -5 and becomes -16.
                        _posY -= (_posY > 0 ? moduloY : GridSnapY + moduloY);

                    }
                }

                if (GridSnapX > 0)
                {
                    _posX += 0.0001f; // add a small epsilon value to snap overboundary

                    float moduloX = _posX % GridSnapX;
                    if (moduloX != 0)
                    {
                        _posX -= (_posX > 0 ? moduloX : GridSnapX + moduloX);
                    }
                }
            }

            // floor to pixel boundaries
            _posX = (float)Math.Floor(_posX);
            _posY = (float)Math.Floor(_posY);
        }
#endregion

        private static bool ms_commandsInitialised = false;
    }
}
