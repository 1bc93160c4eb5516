/*
 * Builds the gain and arrange-order edit panel for one or more audio canvas items from a
 * single-gadget layout. A shared refresh closure fills the gain box from the items' gain
 * parameters. It runs once at creation and again whenever any item reports an update, and it is
 * unhooked from every item when the panel is destroyed. Edits typed into the gain box are written
 * to every item's track inside one undoable action, and the four arrange buttons forward fixed
 * offsets to DefaultCanvasEditPanel.MoveTrackOrder.
 */
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;
using System.Collections.Generic;

namespace SolbeTec.Sequences.Extensions
{
  public class AudioCanvasEditPanel : ICanvasEditPanel
  {
    private const string LayoutName = "CanvasEditPanel_Audio";

    public GUIBase CreatePanel(IWindowInterface _interface, params CanvasItem[] _items)
    {
      IList<IGadget> _gadgetList = _interface.CreateLayout("CanvasEditPanel_Audio");
      // The layout must yield exactly one root gadget; otherwise the missing layout is reported
      // and no panel is returned.
      if (_gadgetList == null || _gadgetList.Count != 1)
      {
        YYDebug.MissingLayout("CanvasEditPanel_Audio");
        return (GUIBase) null;
      }
      GUIBase _container = (GUIBase) _gadgetList[0];
      NumericTextBox gain = _container.FindGadget<NumericTextBox>("txt_volume");
      Button upButton = _container.FindGadget<Button>("btn_arrange_up");
      Button downButton = _container.FindGadget<Button>("btn_arrange_down");
      Button topButton = _container.FindGadget<Button>("btn_arrange_top");
      Button bottomButton = _container.FindGadget<Button>("btn_arrange_bottom");
      // Shared by both closures to stop re-entry: writing gain.Text or gain.Value inside the
      // refresh raises gain.OnUpdate, which would otherwise write the displayed value straight
      // back into the tracks.
      bool ignoreUpdate = false;
      CanvasItemUpdated updateValues = (CanvasItemUpdated) (a =>
      {
        if (ignoreUpdate)
          return;
        ignoreUpdate = true;
        bool isFirst = true;
        gain.Text = "";
        float value = 0.0f;
        foreach (CanvasItem _item in _items)
        {
          // Every item is sampled at the first item's head position, so all selected items are
          // compared at the same time point.
          float parameter = _item.Track.adapter<GMTrackAdapter>().getParameter<float>("gain", 0, _items[0].Head, _items[0].Canvas.Sequence.length, 1f);
          if (isFirst)
          {
            value = parameter;
            isFirst = false;
          }
          else if ((double) value != (double) parameter)
          {
            // Differing gains show "-" and stop the scan, for example 0.5 and 0.8 across two
            // items; the gain edit handler treats "-" as no edit.
            gain.Text = "-";
            break;
          }
        }
        if (gain.Text != "-")
          gain.Value = value;
        ignoreUpdate = false;
      });
      // Fills the box once before any item update can fire; the argument is ignored.
      updateValues((CanvasItem) null);
      _container.OnDestroyed.DoEveryTime((DestroyedCallback) (a =>
      {
        foreach (CanvasItem _item in _items)
          _item.OnItemUpdated.Remove(updateValues);
      }));
      foreach (CanvasItem _item in _items)
        _item.OnItemUpdated.DoEveryTime(updateValues);
      gain.OnUpdate.DoEveryTime((TextChanged) (() =>
      {
        if (ignoreUpdate)
          return;
        ignoreUpdate = true;
        // A "-" (mixed) display never writes anything back, so merely showing mixed values leaves
        // every track unchanged.
        if (!(gain.Text != "-"))
        {
          ignoreUpdate = false;
          return;
        }
        // The canvas is told to ignore its own change notifications while the parameters are
        // written; afterwards the refresh runs explicitly to show the stored value.
        _items[0].Canvas.PushIgnoreChanges();
        ignoreUpdate = true;
        // Each item's gain parameter track is registered for undo, or the item's own track when it
        // has no gain parameter yet.
        UndoManager.DoUndoableAction("Edit Gain", (object) _items.Select<CanvasItem, GMBaseTrack>((System.Func<CanvasItem, GMBaseTrack>) (i => i.Track.adapter<GMTrackAdapter>().getParameterByName("gain") ?? (GMBaseTrack) i.Track)), (System.Action) (() =>
        {
          foreach (CanvasItem _item in _items)
            _item.Track.adapter<GMTrackAdapter>().setParameter("gain", _item.Head, 0, (object) gain.Value, true);
        }),  null);
        _items[0].Canvas.PopIgnoreChanges();
        ignoreUpdate = false;
        updateValues((CanvasItem) null);
      }));
      // Up and down move by one; top and bottom pass large negative and positive offsets to the
      // same routine.
      upButton.OnButtonClick.DoEveryTime((ButtonClick) (() => DefaultCanvasEditPanel.MoveTrackOrder(_items, -1L)));
      downButton.OnButtonClick.DoEveryTime((ButtonClick) (() => DefaultCanvasEditPanel.MoveTrackOrder(_items, 1L)));
      topButton.OnButtonClick.DoEveryTime((ButtonClick) (() => DefaultCanvasEditPanel.MoveTrackOrder(_items, -2147483647L)));
      bottomButton.OnButtonClick.DoEveryTime((ButtonClick) (() => DefaultCanvasEditPanel.MoveTrackOrder(_items, (long) int.MaxValue)));
      return _container;
    }
  }
}
