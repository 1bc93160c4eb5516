/*
 * Builds a property panel for one or more selected canvas items and keeps it in two-way sync with
 * them. CreatePanel loads a layout and wires four numeric boxes and six buttons. It also
 * subscribes updateValues to each item's update event, so the boxes show a shared value or "-"
 * where the selection disagrees. Editing a box runs updateXY or updateScaleXY, which add the gap
 * between the typed value and each item's current value as an undoable delta, then refresh the
 * boxes. The ignoreUpdate flag is shared by all three so that their own writes do not re-enter
 * them. MoveTrackOrder reorders the selected tracks inside their owning track or sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public class DefaultCanvasEditPanel : ICanvasEditPanel
    {
        /// <summary>
        /// Passed to CreateLayout, which must return exactly one root gadget for the panel to be
        /// built.
        /// </summary>
        private const string LayoutName = "CanvasEditPanel_Default";

        /// <summary>
        /// Re-entrancy guard, set while updateValues writes the boxes or an edit handler changes
        /// items, so the OnUpdate and OnItemUpdated callbacks that result return at once.
        /// </summary>
        private bool ignoreUpdate;

        private NumericTextBox txtx;
        private NumericTextBox txty;
        private NumericTextBox txtxscale;
        private NumericTextBox txtyscale;

        /// <summary>
        /// Selection captured by CreatePanel; the edit handlers take the canvas from m_items[0], so
        /// they expect at least one item.
        /// </summary>
        private CanvasItem[] m_items;

        public GUIBase CreatePanel(IWindowInterface _interface, params CanvasItem[] _items)
        {
            IList<IGadget> layout = _interface.CreateLayout(LayoutName);
            // A missing layout, or one with zero or several roots, is reported and yields a null
            // panel.
            if (layout == null || layout.Count != 1)
            {
                YYDebug.MissingLayout(LayoutName, "CreatePanel");
                return null;
            }

            GUIBase gui = (GUIBase) layout[0];

            m_items = _items;

            txtx = gui.FindGadget<NumericTextBox>("txt_x", true);
            txty = gui.FindGadget<NumericTextBox>("txt_y", true);
            txtxscale = gui.FindGadget<NumericTextBox>("txt_xscale", true);
            txtyscale = gui.FindGadget<NumericTextBox>("txt_yscale", true);
            // "-" marks a box whose value differs across the selection; every handler checks Text
            // against "-" to decide which axes to touch.
            txtx.OriginalText = txty.OriginalText = txtxscale.OriginalText = txtyscale.OriginalText = "-";
            txtx.ForceOnUpdateThrow = txty.ForceOnUpdateThrow = txtxscale.ForceOnUpdateThrow = txtyscale.ForceOnUpdateThrow = true;

            Button flipX = gui.FindGadget<Button>("btn_flip_h", true);
            Button flipY = gui.FindGadget<Button>("btn_flip_v", true);
            Button arrangeUp = gui.FindGadget<Button>("btn_arrange_up", true);
            Button arrangeDown = gui.FindGadget<Button>("btn_arrange_down", true);
            Button arrangeTop = gui.FindGadget<Button>("btn_arrange_top", true);
            Button arrangeBottom = gui.FindGadget<Button>("btn_arrange_bottom", true);

            // Fill the boxes once before any handler is attached; updateValues ignores its
            // argument.
            updateValues(null);

            // delegates

            gui.OnDestroyed.DoEveryTime(_ => {
                // Detach from every item when the panel goes away, so later item updates no longer
                // write into its boxes.
                foreach (var item in _items)
                    item.OnItemUpdated.Remove(updateValues);
            });

            // Any change to a selected item recomputes the shared values.
            foreach (var item in _items)
                item.OnItemUpdated.DoEveryTime(updateValues);

            txtx.OnUpdate.DoEveryTime(updateXY);
            txty.OnUpdate.DoEveryTime(updateXY);
            txtxscale.OnUpdate.DoEveryTime(updateScaleXY);
            txtyscale.OnUpdate.DoEveryTime(updateScaleXY);

            // Flipping negates the shown scale, e.g. 1.5 becomes -1.5, then raises OnUpdate by
            // hand so updateScaleXY applies it.
            flipX.OnButtonClick.DoEveryTime(() => {
                txtxscale.Value = -txtxscale.Value;
                txtxscale.OnUpdate.Throw();
            });

            flipY.OnButtonClick.DoEveryTime(() => {
                txtyscale.Value = -txtyscale.Value;
                txtyscale.OnUpdate.Throw();
            });

            // A delta of -1 moves one slot towards index 0; the ±int.MaxValue deltas below are
            // clamped in MoveTrackOrder to the ends of the list.
            arrangeUp.OnButtonClick.DoEveryTime(() => {
                MoveTrackOrder(_items, -1);
            });

            arrangeDown.OnButtonClick.DoEveryTime(() => {
                MoveTrackOrder(_items, 1);
            });

            arrangeTop.OnButtonClick.DoEveryTime(() => {
                MoveTrackOrder(_items, -int.MaxValue);
            });

            arrangeBottom.OnButtonClick.DoEveryTime(() => {
                MoveTrackOrder(_items, int.MaxValue);
            });

            return gui;
        }

        /// <summary>
        /// Reads each item's origin in child space and its local scale. The first item sets the
        /// reference values, and any later item that differs turns that box into "-". Only boxes
        /// still free of "-" get a number. For example, items at (10, 5) and (10, 8) show x = 10
        /// and y = "-".
        /// </summary>
        private void updateValues(CanvasItem _item)
        {
            if (ignoreUpdate) return;
            ignoreUpdate = true;

            // calculate editable values
            bool isFirst = true;
            float x = 0, y = 0, scalex = 0, scaley = 0;

            // Clear first so a "-" from an earlier state does not stick when the items now agree.
            txtx.Text = txty.Text = txtxscale.Text = txtyscale.Text = "";
            foreach (var item in m_items)
            {
                float ox = item.OriginX, oy = item.OriginY;
                // Convert the origin into the same space the position boxes edit in, which
                // updateXY also uses.
                item.TransformGlobalToChild(ref ox, ref oy);

                // cap at e-5, since small fluctuations are usually due to float innaccuracy.
                if (Math.Abs(ox) < 0.00001f) ox = 0;
                if (Math.Abs(oy) < 0.00001f) oy = 0;

                if (isFirst)
                {
                    x = ox;
                    y = oy;

                    scalex = item.LocalVars.ScaleX;
                    scaley = item.LocalVars.ScaleY;

                    isFirst = false;
                }
                else
                {
                    if (x != ox) txtx.Text = "-";
                    if (y != oy) txty.Text = "-";

                    if (scalex != item.LocalVars.ScaleX) txtxscale.Text = "-";
                    if (scaley != item.LocalVars.ScaleY) txtyscale.Text = "-";
                }
            }

            // Text is "-" only if some item differed in the loop above, since it was cleared
            // before it.
            if (txtx.Text != "-")
                txtx.Value = x;

            if (txty.Text != "-")
                txty.Value = y;

            if (txtxscale.Text != "-")
                txtxscale.Value = scalex;

            if (txtyscale.Text != "-")
                txtyscale.Value = scaley;

            ignoreUpdate = false;
        }

        /// <summary>
        /// Applies only the axes whose box is not "-". Each item's scale delta grows by typed minus
        /// current local scale, so every item ends at the typed value: typed 2 with local 1.5 adds
        /// 0.5, while local 3 adds -1.
        /// </summary>
        private void updateScaleXY()
        {
            if (ignoreUpdate) return;

            bool dox = txtxscale.Text != "-", doy = txtyscale.Text != "-";

            if (!dox && !doy) return;

            // Push and Pop bracket the whole batch; the sequence is redrawn once, only when Pop
            // reports it should.
            m_items[0].Canvas.PushIgnoreChanges();

            ignoreUpdate = true;

            // Flag scale as dirty on every item before the undoable change is made.
            foreach (var item in m_items)
                item.DirtyScale = true;

            // The undo controllers of all items are gathered so one undo step reverts the whole
            // selection.
            UndoManager.DoUndoableAction("Edit Scale X/Y", m_items.SelectMany(i => i.GetUndoControllers()), () => {
                foreach (var item in m_items)
                {
                    float lx = item.LocalVars.ScaleX;
                    float ly = item.LocalVars.ScaleY;

                    if (dox)
                        item.Deltas.ScaleX += txtxscale.Value - lx;
                    if (doy)
                        item.Deltas.ScaleY += txtyscale.Value - ly;

                    item.SaveDeltaScale(false);
                }
            }, null);

            if (m_items[0].Canvas.PopIgnoreChanges())
                m_items[0].Canvas.DisplaySequence(-1);

            ignoreUpdate = false;

            // Re-read after the guard is released so the boxes show the values that resulted.
            updateValues(null);
        }

        /// <summary>
        /// Moves each item so its child-space origin matches the typed x and y. Roots come from
        /// SortItemHierarchy, and processNode recurses into children after rebuilding matrices, so
        /// a child's origin is read only after its parents have moved.
        /// </summary>
        private void updateXY()
        {
            if (ignoreUpdate) return;

            bool dox = txtx.Text != "-", doy = txty.Text != "-";

            if (!dox && !doy) return;

            m_items[0].Canvas.PushIgnoreChanges();

            ignoreUpdate = true;

            foreach (var item in m_items)
                item.DirtyPosition = true;

            UndoManager.DoUndoableAction("Edit X/Y", m_items.SelectMany(i => i.GetUndoControllers()), () => {
                void processNode(CanvasItemHierarchyNode ci)
                {
                    CanvasItem item = ci.Item;

                    float ox = item.OriginX, oy = item.OriginY;
                    item.TransformGlobalToChild(ref ox, ref oy);

                    // Offset in child space: typed x 100 with origin x 80 gives gx = 20.
                    float gx = txtx.Value - ox,
                          gy = txty.Value - oy;

                    // only change deltas if we actually need to

                    if (gx != 0 || gy != 0)
                    {
                        // calculate the new value in local coords
                        float lx = gx, ly = gy;
                        // Deltas are stored in the item's local frame, so the offset is turned
                        // into local coordinates before it is added.
                        item.TransformGlobalToLocal(ref lx, ref ly);

                        if (dox)
                            item.Deltas.X += lx;
                        if (doy)
                            item.Deltas.Y += ly;

                        item.SaveDeltaPosition(false);

                        // Rebuild now so children processed below see this item's new position.
                        item.RebuildMatrices();
                    }

                    // children are relative to this new position, so we need
                    // to update their matrices also

                    if (ci.Nodes?.Count > 0)
                    {
                        // Created on first need and cleared for each child that needs it.
                        IList<CanvasItem> intermediates = null;
                        foreach (var child in ci.Nodes)
                        {
                            // find all intermediate parent (inc. follow) tracks
                            GMBaseTrack tk = child.Item.Track.adapter<GMTrackAdapter>().parentTrack;
                            // A child whose parent track is not this item's track has tracks
                            // between them, whose matrices must be rebuilt too.
                            if (tk != null && tk != item.Track)
                            {
                                if (intermediates == null) intermediates = new List<CanvasItem>(8);
                                else intermediates.Clear();

                                // Walk up from the child's parent track to this item's track,
                                // collecting canvas items from nearest to farthest; the reverse
                                // loop then rebuilds the outermost first.
                                do
                                {
                                    intermediates.Add(item.Canvas.FindCanvasItem(tk));
                                    tk = tk.adapter<GMTrackAdapter>().parentTrack;
                                }
                                while (tk != null && tk != item.Track);

                                // reverse iteration. important!
                                for (int i = intermediates.Count - 1; i != -1; i--)
                                    intermediates[i].RebuildMatrices();
                            }

                            // Rebuild the child after its in-between parents, then recurse so its
                            // own children see it.
                            child.Item.RebuildMatrices();
                            processNode(child);
                        }
                    }
                }

                // Each sorted root starts a recursive pass over its subtree.
                foreach (var ci in (m_items as CanvasItem[]).SortItemHierarchy())
                    processNode(ci);
            }, null);

            if (m_items[0].Canvas.PopIgnoreChanges())
                m_items[0].Canvas.DisplaySequence(-1);

            ignoreUpdate = false;

            updateValues(null);
        }

        /// <summary>
        /// Moves each selected track _delta slots inside its owning list (parent track's tracks or
        /// the sequence's), clamped to the list; negative moves towards index 0. Undo is recorded
        /// against the distinct owners.
        /// </summary>
        public static void MoveTrackOrder(CanvasItem[] _items, long _delta)
        {
            // prevent duplicates, canvas supports selecting tracks and followers
            var parents = _items.Select(i => (ResourceBase) i.Track.adapter<GMTrackAdapter>().parentTrack ?? i.Track.adapter<GMTrackAdapter>().getParentSequence()).Distinct();
            // The distinct owners are the undo targets, so one step restores every list that
            // changed.
            UndoManager.DoUndoableAction("Arrange track", parents, () => {
                // Tracks nearest the destination go first, and each later one stops behind them,
                // so selected tracks keep their relative order.
                var ordered = _items.OrderBy(i => {
                    var a = i.Track.adapter<GMTrackAdapter>();
                    var l = a.parentTrack?.tracks ?? a.getParentSequence()?.tracks;
                    int n = l?.IndexOf(i.Track) ?? 0;
                    // Delta -1 with tracks at 2 and 5 orders them 2 then 5; delta +1 uses keys -2
                    // and -5, so 5 goes first.
                    return _delta > 0 ? -n : n;
                }).ToArray();
                // Counts tracks already placed per owner, which narrows the clamp range for the
                // next one.
                var placed = new Dictionary<ResourceBase, int>();
                foreach (var item in ordered)
                {
                    GMBaseTrack tk = item.Track;

                    GMSequence seq = tk.adapter<GMTrackAdapter>().parentTrack == null ? tk.adapter<GMTrackAdapter>().getParentSequence() : null;

                    // handle when track is a child of a parent track VS a sequence
                    ResourceList<GMBaseTrack> trackList = tk.adapter<GMTrackAdapter>().parentTrack?.tracks ?? seq?.tracks;

                    // A track with no owning list, or alone in it, cannot move.
                    if (trackList == null || trackList.Count == 1)
                        continue;

                    int idx = trackList.IndexOf(tk);
                    // Keyed by owner, as a parent track's setter below replaces its list.
                    ResourceBase owner = (ResourceBase) tk.adapter<GMTrackAdapter>().parentTrack ?? seq;
                    // done is 0 for the first track of an owner.
                    placed.TryGetValue(owner, out int done);
                    placed[owner] = done + 1;
                    // With 5 tracks, selection at 1 and 3, delta -int.MaxValue: track 1 clamps to
                    // 0 (done 0), then track 3, still at 3, clamps to 1 (done 1), so they end at 0
                    // and 1 in their old order. Moving down caps at Count-1-done the same way.
                    int moved = (int) MathHelper.Clamp(idx + _delta, _delta < 0 ? done : 0, _delta > 0 ? trackList.Count - 1 - done : trackList.Count - 1);

                    // Already at its target; nothing to reorder.
                    if (moved == idx)
                        continue;

                    // reorder actions
                    trackList.RemoveAt(idx);
                    // Remove first so the insert index refers to the list without this track.
                    trackList.Insert(moved, tk);

                    // The reordered list is assigned back to whichever owner holds it.
                    if (tk.adapter<GMTrackAdapter>().parentTrack != null)
                        tk.adapter<GMTrackAdapter>().parentTrack.tracks = trackList;
                    else if (seq != null)
                        seq.tracks = trackList;
                }
            }, null);
        }
    }
}
