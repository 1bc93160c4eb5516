/*
 * Builds the edit panel for selected audio canvas items. It loads one layout, binds its volume box
 * to the "gain" parameter of each selected item's track, and wires four buttons that reorder those
 * tracks. A shared ignoreUpdate flag connects the two sync directions, so refreshing the box from
 * the tracks does not trigger a write back to the tracks, and a write does not re-enter itself.
 * The refresh closure is registered on every item's update event and removed when the panel is
 * destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public class AudioCanvasEditPanel : ICanvasEditPanel
    {
        public
        GUIBase
        CreatePanel
        (
            IWindowInterface _interface,
            params CanvasItem[] _items
        )
        {
            IList<IGadget> gadgets = _interface.CreateLayout(LayoutName);
            // The layout must yield exactly one root gadget. Anything else is reported as a
            // missing layout and null is returned, so callers must handle a null panel.
            if (gadgets == null || gadgets.Count != 1)
            {
                YYDebug.MissingLayout(LayoutName);
                return null;
            }

            var panel = (GUIBase)gadgets[0];

            var gain = panel.FindGadget<NumericTextBox>("txt_volume");

            Button raise_track_order_btn = panel.FindGadget<Button>("btn_arrange_up");
            Button lower_track_order_btn = panel.FindGadget<Button>("btn_arrange_down");
            Button raise_track_order_btn_top = panel.FindGadget<Button>("btn_arrange_top");
            Button lower_track_order_btn_bottom = panel.FindGadget<Button>("btn_arrange_bottom");

            bool ignoreUpdate = false;
            // Refreshes the box from the tracks. Each item's gain is sampled at the first item's
            // Head, and the box shows a value only if all items agree. For gains 0.5 and 0.8 the
            // text becomes "-" and Value is left alone; for a single item, its gain is shown.
            CanvasItemUpdated updateValues = a =>
            {
                if (ignoreUpdate) return;
                ignoreUpdate = true;

                bool first = true;
                gain.Text = "";

                var vol = 0.0f;
                foreach (var t in _items)
                {
                    var cur = t.Track.adapter<GMTrackAdapter>()
                        .getParameter<float>("gain", 0, _items[0].Head, _items[0].Canvas.Sequence.length, 1.0f);
                    if (first)
                    {
                        vol = cur;
                        first = false;
                    }
                    else
                    {
                        if (vol != cur)
                        {
                            gain.Text = "-";
                            break;
                        }
                    }
                }

                if (gain.Text != "-")
                {
                    gain.Value = vol;
                }

                ignoreUpdate = false;
            };
            // Fills the box once before any handlers are attached; the argument is never read.
            updateValues.Invoke(null);

            panel.OnDestroyed.DoEveryTime(a =>
            {
                // Remove any canvas item events when the panel is destroyed to avoid dead references
                foreach (var t in _items)
                {
                    t.OnItemUpdated.Remove(updateValues);
                }
            });
            foreach (var t in _items)
            {
                t.OnItemUpdated.DoEveryTime(updateValues);
            }

            // Writes the box back to the tracks. A "-" (mixed values) is never written. The
            // handler indexes _items[0], so it needs at least one item.
            gain.OnUpdate.DoEveryTime(() =>
            {
                if (ignoreUpdate) return;
                if (gain.Text == "-") return;
                ignoreUpdate = true;

                _items[0].Canvas.PushIgnoreChanges();
                ignoreUpdate = true;

                // Records one undoable action over each item's gain parameter, falling back to the
                // track itself when none is found, then sets the gain at each item's own Head.
                UndoManager.DoUndoableAction("Edit Gain", _items.Select(i => i.Track.adapter<GMTrackAdapter>().getParameterByName("gain") ?? i.Track)
                    .ToArray(),
                    delegate
                    {
                        foreach (var i in _items)
                        {
                            i.Track.adapter<GMTrackAdapter>().setParameter("gain", i.Head, 0, gain.Value, true);
                        }
                    }
                );

                _items[0].Canvas.PopIgnoreChanges();
                ignoreUpdate = false;
                updateValues.Invoke(null);
            });

            // -1 and 1 move by one step; the top and bottom buttons pass -int.MaxValue and
            // int.MaxValue as the step.
            raise_track_order_btn.OnButtonClick.DoEveryTime(() => { DefaultCanvasEditPanel.MoveTrackOrder(_items, -1); });
            lower_track_order_btn.OnButtonClick.DoEveryTime(() => { DefaultCanvasEditPanel.MoveTrackOrder(_items, 1); });
            raise_track_order_btn_top.OnButtonClick.DoEveryTime(() => { DefaultCanvasEditPanel.MoveTrackOrder(_items, -int.MaxValue); });
            lower_track_order_btn_bottom.OnButtonClick.DoEveryTime(()=>{DefaultCanvasEditPanel.MoveTrackOrder(_items, int.MaxValue);});


            return panel;
        }

        #region Fields

        const string LayoutName = "CanvasEditPanel_Audio";

        #endregion
    }
}
