/*
 * Drives the room editor's canvas for a bound room: it rebuilds layer and view gadgets from the
 * room model, tracks the selection and draws marquee, selection-bounds and rotate-origin overlays.
 * Each selected model item is wrapped in a RoomEditor_SelectedItem gadget whose Tag holds that
 * item, and m_selections is the shared list that bounds, rendering, keyboard moves and deletion
 * all read. Selection changes reach the rest of the editor through SelectionUpdatedCommand, which
 * runs the "select_contents" command and the inspector. Deletion goes through a confirm dialog
 * when child rooms exist, and the removal runs inside an undoable action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Core;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.ConfirmDialogs;
using global::Core.CoreOS.Input;
using global::Core.CoreOS.System;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  public partial class RoomEditor_Room : PanArea, ISmartGuideClient
  {
    #region Methods
    public override void UnbindModelObject()
    {
      this.BoundRoom = null;
      base.UnbindModelObject();
    }

    /// <summary>
    /// Refreshes the canvas when the room, its settings, its view settings, its view list or a
    /// layer's "layers" property changes; serialisation notices are ignored first. Because
    /// &amp;&amp; binds tighter than ||, the last test is (sender is a layer and property is
    /// "layers").
    /// </summary>
    private void Room_OnChanged(object _sender, string _property)
    {
      if ((string) "isSerialising" == _property)
        return;
      if (_sender == (object) this.BoundRoom || _sender == (object) this.BoundRoom?.roomSettings || _sender == (object) this.BoundRoom?.viewSettings || _sender == (object) this.BoundRoom?.views || _sender is GMRLayer && _property == "layers")
        this.UpdateProperties(false);
    }

    /// <summary>
    /// Draws the marquee only while both drag points are set. Min and Abs normalise the corners so
    /// any drag direction works: start (50,80) and end (10,20) give a quad at (10,20) of size
    /// 40x60.
    /// </summary>
    private void Room_PostRender(TimeSpan _delta, rect _contentRect)
    {
      if (this.m_multiselectstart != (point) null && this.m_multiselectend != (point) null)
        Scene.DrawQuad(Math.Min(this.m_multiselectstart.x, this.m_multiselectend.x), Math.Min(this.m_multiselectstart.y, this.m_multiselectend.y), Math.Abs(this.m_multiselectstart.x - this.m_multiselectend.x), Math.Abs(this.m_multiselectstart.y - this.m_multiselectend.y), RoomEditorModule.RoomEditorSettings.MultiSelectColour, (PrimitiveBuilder) null);
    }

    /// <summary>
    /// Draws the properties overlays, then each selection's own frame, then a group frame once two
    /// or more items are selected, and finally the rotate origin during a rotate drag.
    /// </summary>
    private void OverlayContainer_Render(TimeSpan _delta, rect _contentRect)
    {
      foreach (GUIBase property in this.m_properties)
        (property as RoomEditor_SelectedItem).SelectedItem_Render(_delta, (property as RoomEditor_SelectedItem).RenderRect);
      foreach (RoomEditor_SelectedItem selection in this.m_selections)
        selection.SelectedItem_Render(_delta, selection.RenderRect);
      if (this.m_selections.Count > 1 && this.Frame.Valid)
      {
        Colour selectedLockedBoundsColour = RoomEditorModule.RoomEditorSettings.SelectedLockedBoundsColour;
        // The locked-bounds path runs only if the locked colour exists, is not fully transparent,
        // and some selected item fails SelectedItemIsEditable.
        if (selectedLockedBoundsColour != (Colour) null && (int) selectedLockedBoundsColour.alpha != 0 && this.m_selections.Any<RoomEditor_SelectedItem>((Func<RoomEditor_SelectedItem, bool>) (x => !this.SelectedItemIsEditable((GUIBase) x))))
        {
          rect selectedBounds1 = this.GetSelectedBounds(eGUIArea.ContentClipped, false);
          selectedBounds1.Floor();
          rect selectedBounds2 = this.GetSelectedBounds(eGUIArea.ContentClipped, true);
          selectedBounds2.Floor();
          // Both rects are floored before comparing so sub-pixel differences do not add a second
          // frame; the outer frame including frozen items is drawn only when it really differs
          // from the editable-only bounds.
          if (!((rect) selectedBounds2).Equals((object) selectedBounds1))
            this.Frame.RenderFrame(selectedBounds2.x, selectedBounds2.y, selectedBounds2.w, selectedBounds2.h, selectedLockedBoundsColour, (List<rect>) null, (PrimitiveBuilder) null);
          this.Frame.RenderFrame(selectedBounds1.x, selectedBounds1.y, selectedBounds1.w, selectedBounds1.h, RoomEditorModule.RoomEditorSettings.SelectedBoundsColour, (List<rect>) null, (PrimitiveBuilder) null);
        }
        else
        {
          rect selectedBounds = this.GetSelectedBounds(eGUIArea.ContentClipped, true);
          selectedBounds.Floor();
          this.Frame.RenderFrame(selectedBounds.x, selectedBounds.y, selectedBounds.w, selectedBounds.h, RoomEditorModule.RoomEditorSettings.SelectedBoundsColour, (List<rect>) null, (PrimitiveBuilder) null);
        }
      }
      // Nothing more to draw unless a rotate drag is under way with an anchor and a rotate-origin
      // frame that is valid and has a width and height.
      if (this.m_mouseAction != RoomEditor_Room.eRoomMouseAction.Rotate || this.m_dragAnchor == (point) null || (!this.RotateOrigin.Frame.Valid || this.RotateOrigin.Width == (GUIAlignmentInput) null) || this.RotateOrigin.Height == (GUIAlignmentInput) null)
        return;
      rect relativeContentRect1 = this.InternalContainer.RelativeContentRect;
      rect relativeContentRect2 = this.RelativeContentRect;
      rect relativeClipRect = this.RelativeClipRect;
      // Maps the drag anchor from room space to this gadget's clip space: add the internal
      // container's offset, remove the clip offset, scale, then add this gadget's content and clip
      // offsets. For example, anchor x 100 with container x 0, clip offset 20 and scale 2 gives
      // (100-20)*2 = 160 before the final offsets.
      float x1 = this.m_dragAnchor.x + relativeContentRect1.x - this.Layout.ClipOffsetX;
      float y1 = this.m_dragAnchor.y + relativeContentRect1.y - this.Layout.ClipOffsetY;
      float num1 = x1 * this.Layout.ClipScale;
      float num2 = y1 * this.Layout.ClipScale;
      float num3 = num1 + relativeContentRect2.x + relativeClipRect.x;
      float num4 = num2 + relativeContentRect2.y + relativeClipRect.y;
      // The marker is centred on the anchor by subtracting half its size, then floored to whole
      // pixels; with several items selected it uses this gadget's ContentColour.
      this.RotateOrigin.Frame.RenderFrame((float) Math.Floor((double) num3 - ((double) this.RotateOrigin.Width.value * 0.5)), (float) Math.Floor((double) num4 - ((double) this.RotateOrigin.Height.value * 0.5)), this.RotateOrigin.Width.value, this.RotateOrigin.Height.value, this.m_selections.Count > 1 ? this.ContentColour : this.RotateOrigin.ContentColour, (List<rect>) null, (PrimitiveBuilder) null);
    }

    /// <summary>
    /// Gives the OnRoomKeyDown handlers the first chance at the key; a non-null boolean true result
    /// consumes it, while null or false lets the built-in keys run. Returns true when the key was
    /// handled.
    /// </summary>
    protected bool Room_KeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
    {
      if (this.OnRoomKeyDown != null)
      {
        object result = this.OnRoomKeyDown.Throw((object)_key, (object)_scanCode, (object)_modifiers, (object)_repeat);
        if (result != null && (bool) result)
          return true;
      }
      switch (_key)
      {
        case Key.BackSpace:
        case Key.Delete:
      
          // Deletion needs a selection and either BackSpace, macOS, or no Ctrl key held;
          // Ctrl+Delete on other platforms falls out of the switch and returns false. The single &
          // evaluates both operands but gives the same result as &&.
          if (!(this.m_selections.Count > 0 & (_key == Key.BackSpace || Platform.OSType == eOSType.MacOS || (_modifiers & (KeyModifiers.RightControl | KeyModifiers.LeftControl)) == KeyModifiers.None)))
            break;
          this.DeleteSelectedItems();
          return true;
        case Key.Escape:
          this.ClearSelectedItems(true);
          return true;
        case Key.Left:
        case Key.Right:
        case Key.Up:
        case Key.Down:
          // Arrow keys become a one-unit step: Right gives (1,0), Up gives (0,-1), since y grows
          // downwards.
          float x = _key == Key.Right ? 1f : (_key == Key.Left ? -1f : 0.0f);
          float y = _key == Key.Down ? 1f : (_key == Key.Up ? -1f : 0.0f);
          this.MoveSelection(x, y);
          return true;
      }
      return false;
    }

    /// <summary>
    /// Reapplies colour preferences: selection gadgets take the select colours, property gadgets
    /// the properties colours, each refreshing itself, then the smart guides are rebuilt and a
    /// redraw is requested.
    /// </summary>
    private void Room_PreferencesUpdated(global::SolbeTec.Plugins.CorePlugins.RoomEditor.RoomEditorSettings _settings)
    {
      foreach (RoomEditor_SelectedItem selection in this.m_selections)
      {
        selection.EditableColour = _settings.SelectColour;
        selection.FrozenColour = _settings.SelectLockedColour;
        selection.UpdateProperties(false);
      }
      foreach (RoomEditor_SelectedItem property in this.m_properties)
      {
        property.EditableColour = _settings.PropertiesColour;
        property.FrozenColour = _settings.PropertiesLockedColour;
        property.UpdateProperties(false);
      }
      this.InitSmartGuides(_settings.SmartGuidePrefs);
      this.RequireRender = true;
    }

    /// <summary>
    /// Collects the model items behind the current selection, drops those on frozen or locked
    /// layers, and deletes the rest from their layers as one undoable action, asking first if the
    /// room has child rooms.
    /// </summary>
    protected void DeleteSelectedItems()
    {
      GMRoom boundRoom = this.BoundRoom;
      if (boundRoom == null || this.m_selections.Count <= 0)
        return;
      // Selection gadgets whose Tag is not a room item are dropped here.
      List<GMRItem> list = this.m_selections.ConvertAll<GMRItem>((Converter<RoomEditor_SelectedItem, GMRItem>) (x => x.Tag as GMRItem)).Where<GMRItem>((Func<GMRItem, bool>) (x => x != null)).ToList<GMRItem>();
      if (!this.GetEditableItems(list, true))
        return;
      List<GMRInstance> _instances = list.ConvertAll<GMRInstance>((Converter<GMRItem, GMRInstance>) (x => x as GMRInstance)).Where<GMRInstance>((Func<GMRInstance, bool>) (x => x != null)).ToList<GMRInstance>();
      // Anything that is not an instance is treated as a layer asset.
      List<GMRItem> _assets = list.Where<GMRItem>((Func<GMRItem, bool>) (x => !(x is GMRInstance))).ToList<GMRItem>();
      Dictionary<GMRLayer, List<GMRItem>> deleteItems = RoomEditor_Room.RetrieveOwnerLayers(boundRoom, _instances, _assets, true);
      // Checked after RetrieveOwnerLayers because that call strips items on frozen or locked
      // layers from both lists, which can leave nothing to delete.
      if (_instances.Count <= 0 && _assets.Count <= 0)
        return;
      // Ongoing mouse actions end before the dialog or deletion so no drag keeps working on items
      // about to be removed.
      this.EndAllMouseActions();
      List<GMRoom> childRooms = GMRoomHelper.RetrieveAllChildRooms(this.BoundRoom, false);
      bool hasChildren = childRooms.Count > 0;

      // The callback also runs directly, with eResult.None, when there are no child rooms; Cancel
      // aborts without touching the room.
      ConfirmDialog.ConfirmDialogResult _callback = (ConfirmDialog.ConfirmDialogResult) (_result =>
      {
        if (_result == ConfirmDialog.eResult.Cancel)
          return;
        // Everything the deletion may change is passed to the undo action: the room, the owning
        // layers, the item lists and every layer of each child room.
        List<object> objectList = new List<object>()
        {
           (object) this.BoundRoom
        };
        objectList.AddRange((IEnumerable<object>) deleteItems.Keys);
        objectList.AddRange((IEnumerable<object>) deleteItems.Values);
        foreach (GMRoom room in childRooms)
          objectList.AddRange((IEnumerable<object>) GMRoomHelper.RetrieveAllSubLayers((IReadOnlyList<GMRLayer>) room.layers));
        this.WindowInterface.SetFocus((GUIBase) this, true, false, true);
        UndoManager.DoUndoableAction("Delete room item(s)", (object) objectList, (Action) (() =>
        {
          // Deletion proceeds when the result is None, or when child rooms exist and the dialog
          // returned anything other than Cancel.
          if (_result != ConfirmDialog.eResult.None && !hasChildren)
            return;
          // Items are deleted only after they were actually removed from a layer list, so an item
          // absent from its layer is left alone.
          List<GMRItem> _removals = new List<GMRItem>();
          this.RemoveItemsFromLayers(deleteItems, _removals);
          foreach (GMRItem gmrItem in _removals)
            gmrItem.Delete();
        }), (object) null);
      });
      // With child rooms the user sees the child room names and the item names: instances first,
      // then a comma, then assets when both lists are non-empty.
      if (hasChildren)
      {
        List<string> _data = new List<string>();
        _data.Add((" " + RoomEditorModule.CreateNameListString<GMRoom>(childRooms)));
        string _text = "\n" + RoomEditorModule.CreateNameListString<GMRInstance>(_instances);
        if (_instances.Count > 0 && _assets.Count > 0)
          _text += ", ";
        string _left = _text + RoomEditorModule.CreateNameListString<GMRItem>(_assets);
        _data.Add(_left);
        ConfirmDialog _dialog = RoomEditorModule.CreateConfirmDeleteDialog("RoomEditor_ParentItemDeleteWarning", _callback, "RoomEditor_ConfirmDeleteParentItems", _data, "cloud.Room Editor.Confirm Dialogs.parentRoomItemDeleteConfirm");
        OwnerModule.ActionConfirmDialog = _dialog;
      }
      else
        _callback(ConfirmDialog.eResult.None);
    }

    /// <summary>
    /// Groups the given instances and assets by the layer that holds them, searching every nested
    /// layer of the room. When _ignoreFrozen is set, items on a hierarchy-frozen or locked layer
    /// are left out of the result and removed from the caller's lists, so the lists are modified in
    /// place. Items found on no layer stay in the lists but get no entry.
    /// </summary>
    public static Dictionary<GMRLayer, List<GMRItem>> RetrieveOwnerLayers(
      GMRoom _room,
      List<GMRInstance> _instances,
      List<GMRItem> _assets,
      bool _ignoreFrozen)
    {
      Dictionary<GMRLayer, List<GMRItem>> dictionary = new Dictionary<GMRLayer, List<GMRItem>>();
      List<GMRLayer> subLayers = GMRoomHelper.RetrieveAllSubLayers((IReadOnlyList<GMRLayer>) _room.layers);
      List<GMRInstance> _instances1 = new List<GMRInstance>();
      List<GMRItem> _assets1 = new List<GMRItem>();
      foreach (GMRLayer _layer in subLayers)
      {
        GMRInstanceLayer _instanceLayer = _layer as GMRInstanceLayer;
        if (_instanceLayer != null && _instanceLayer.instances != null)
        {
          foreach (GMRInstance _instance in _instances)
          {
            if (_instanceLayer.instances.Contains(_instance))
            {
              // Frozen or locked items are only recorded here; removing them from _instances now
              // would change the list being enumerated and throw.
              if (_ignoreFrozen && (_instanceLayer.hierarchyFrozen || _instanceLayer.adapter<GMRLayerAdapter>().locked))
                _instances1.Add(_instance);
              else
              {
                if (!dictionary.ContainsKey(_layer))
                  dictionary[_layer] = new List<GMRItem>();
                dictionary[_layer].Add((GMRItem) _instance);
              }
            }
          }
        }
        else
        {
          GMRAssetLayer _assetLayer = _layer as GMRAssetLayer;
          if (_assetLayer != null && _assetLayer.assets != null)
          {
            foreach (GMRItem _asset in _assets)
            {
              if (_assetLayer.assets.Contains(_asset))
              {
                if (_ignoreFrozen && (_assetLayer.hierarchyFrozen || _assetLayer.adapter<GMRLayerAdapter>().locked))
                  _assets1.Add(_asset);
                else
                {
                  if (!dictionary.ContainsKey(_layer))
                    dictionary[_layer] = new List<GMRItem>();
                  dictionary[_layer].Add(_asset);
                }
              }
            }
          }
        }
      }
      // Removal happens after the scan, when no enumeration of the input lists is active.
      foreach (GMRInstance gmrInstance in _instances1)
        _instances.Remove(gmrInstance);
      foreach (GMRItem gmrItem in _assets1)
        _assets.Remove(gmrItem);
      return dictionary;
    }

    /// <summary>
    /// Removes each mapped item from its layer's list and records in _removals only those really
    /// removed. Layers that are frozen or locked at this point are skipped, even if they were not
    /// when the map was built.
    /// </summary>
    protected void RemoveItemsFromLayers(Dictionary<GMRLayer, List<GMRItem>> _deleteItems, List<GMRItem> _removals)
    {
      foreach (KeyValuePair<GMRLayer, List<GMRItem>> keyValuePair in _deleteItems)
      {
        GMRLayer key = keyValuePair.Key;
        if (!key.hierarchyFrozen && !key.adapter<GMRLayerAdapter>().locked)
        {
          GMRInstanceLayer gmrInstanceLayer = key as GMRInstanceLayer;
          if (gmrInstanceLayer != null)
          {
            ResourceList<GMRInstance> instances = gmrInstanceLayer.instances;
            foreach (GMRInstance gmrInstance in keyValuePair.Value)
            {
              if (instances.Remove(gmrInstance))
                _removals.Add((GMRItem) gmrInstance);
            }
            // The edited list is assigned back to the layer property after the removals.
            gmrInstanceLayer.instances = instances;
          }
          else
          {
            GMRAssetLayer gmrAssetLayer = key as GMRAssetLayer;
            if (gmrAssetLayer != null)
            {
              ResourceList<GMRItem> assets = gmrAssetLayer.assets;
              foreach (GMRItem gmrItem in keyValuePair.Value)
              {
                if (assets.Remove(gmrItem))
                  _removals.Add(gmrItem);
              }
              gmrAssetLayer.assets = assets;
            }
          }
        }
      }
    }

    /// <summary>
    /// Refreshes every overlay gadget only when the layout actually changed.
    /// </summary>
    protected void InternalContainer_LayoutUpdated(bool _updated, rect _content, rect _clip)
    {
      if (!_updated)
        return;
      List<GUIBase> _results = new List<GUIBase>();
      this.FindGadgets(typeof (RoomEditor_OverlayGadget), _results, false, true, true);
      foreach (GUIBase guiBase in _results)
        (guiBase as RoomEditor_OverlayGadget).UpdateProperties(true);
    }

    /// <summary>
    /// Returns the combined bounds of the selection gadgets in the given area, or an empty rect
    /// when CalculateBounds reports nothing to measure. The accumulator starts at MaxValue/MinValue
    /// so the first item's edges always replace it.
    /// </summary>
    protected rect GetSelectedBounds(eGUIArea _boundsArea, bool _includeFrozen = false)
    {
      float[] _bounds = new float[4]
      {
        float.MaxValue,
        float.MaxValue,
        float.MinValue,
        float.MinValue
      };
      return GUILayout.CalculateBounds((IEnumerable<GUIBase>) (_includeFrozen ? this.m_selections.ToList<GUIBase>() : this.m_selections.Where<RoomEditor_SelectedItem>(new Func<RoomEditor_SelectedItem, bool>(this.SelectedItemIsEditable)).ToList<GUIBase>()), _boundsArea, _bounds) ? new rect(_bounds[0], _bounds[1], _bounds[2], _bounds[3]) : new rect();
    }

    /// <summary>
    /// Like GetSelectedBounds but built from each item's local axis-aligned bounds; the array holds
    /// left, top, right, bottom. Items with zero or negative width or height are skipped, and if
    /// every item is skipped an empty rect is returned.
    /// </summary>
    protected rect GetSelectedLocalBounds(bool _includeFrozen = false)
    {
      float[] _results = new float[4]
      {
        float.MaxValue,
        float.MaxValue,
        float.MinValue,
        float.MinValue
      };
      List<RoomEditor_SelectedItem> list = _includeFrozen ? this.m_selections : this.m_selections.Where<RoomEditor_SelectedItem>(new Func<RoomEditor_SelectedItem, bool>(this.SelectedItemIsEditable)).ToList<RoomEditor_SelectedItem>();
      bool flag = false;
      foreach (RoomEditor_SelectedItem _item in list)
      {
        rect axisAlignedBounds = _item.LocalAxisAlignedBounds;
        if ((double) axisAlignedBounds.w > 0.0 && (double) axisAlignedBounds.h > 0.0)
        {
          flag = true;
          _results[1] = Math.Min(axisAlignedBounds.top, _results[1]);
          _results[0] = Math.Min(axisAlignedBounds.left, _results[0]);
          _results[3] = Math.Max(axisAlignedBounds.bottom, _results[3]);
          _results[2] = Math.Max(axisAlignedBounds.right, _results[2]);
        }
      }
      return !flag ? new rect() : new rect(_results[0], _results[1], _results[2], _results[3]);
    }

    /// <summary>
    /// Reports every gadget as editable; the bounds methods and the locked-frame test filter the
    /// selection through this predicate.
    /// </summary>
    protected bool SelectedItemIsEditable(GUIBase _gadget) => true;

    /// <summary>
    /// Sequence graphics are the one kind excluded from scaling and rotation.
    /// </summary>
    protected bool SelectedItemCanScaleRotate(GUIBase _gadget) => !(_gadget.Tag is GMRSequenceGraphic);

    /// <summary>
    /// Resizes the content container to the room, rebuilds the layer gadgets and the room grid, and
    /// refreshes views. With no room, an empty layer list is passed so all layer gadgets are
    /// destroyed.
    /// </summary>
    protected void UpdateProperties(bool _initialBind = false)
    {
      if (!this.InternalContainer.Destroyed)
      {
        GMRoom boundRoom = this.BoundRoom;
        if (boundRoom != null)
        {
          this.InternalContainer.Width = new GUIAlignmentInput(boundRoom.roomSettings.Width, eGUIAlignmentMode.LayoutSize | eGUIAlignmentMode.Literal);
          this.InternalContainer.Height = new GUIAlignmentInput(boundRoom.roomSettings.Height, eGUIAlignmentMode.LayoutSize | eGUIAlignmentMode.Literal);
        }
        this.CreateLayers((GUIBase) this.InternalContainer, boundRoom != null ? boundRoom.layers : new ResourceList<GMRLayer>());
        // The grid is re-added after the layers have been rebuilt.
        this.InternalContainer.AddGadget((GUIBase) this.RoomGrid);
        if (_initialBind)
        {
          // On first bind a one-shot handler zooms to fit after the next layout pass, when sizes
          // are known, then removes itself so later layouts keep the user's zoom.
          this.OnPostLayoutUpdate += new LayoutCallback((_updated, _content, _clip) =>
          {
            this.ZoomCentreFit(true);
            this.OnPostLayoutUpdate.RemoveThis();
          });
        }
      }
      // Views are refreshed even when the container has been destroyed.
      this.UpdateRoomViews();
    }

    protected List<GUIBase> FindLayerGadgets(GUIBase _gadget, bool _recurse)
    {
      List<GUIBase> _results = new List<GUIBase>();
      _gadget.FindGadgets(typeof (RoomEditor_Layer), _results, _recurse, false, true);
      return _results;
    }

    /// <summary>
    /// Syncs layer gadgets with a layer list, recursing into nested layers with the child gadget as
    /// parent. Gadgets whose bound layer is gone are destroyed; existing gadgets are reused and
    /// re-added, and new ones are created and bound only for layers with no gadget.
    /// </summary>
    protected void CreateLayers(GUIBase _gadget, ResourceList<GMRLayer> _layers)
    {
      List<GUIBase> _gadgetList = this.FindLayerGadgets(_gadget, false);
      foreach (GUIBase _gadget1 in _gadgetList)
      {
        if (!_layers.Contains((_gadget1 as RoomEditor_Layer).BoundLayer))
          _gadget1.Destroy();
      }
      for (int index = 0; index < _layers.Count; ++index)
      {
        GMRLayer _layer = _layers[index];
        GUIBase _child = _gadgetList.FirstOrDefault<GUIBase>((Func<GUIBase, bool>) (x => (x as RoomEditor_Layer).BoundLayer == _layer));
        if (_child == null)
        {
          _child = (GUIBase) new RoomEditor_Layer(this.RoomTools);
          _child.BindModelObject((IChangeable) _layer);
        }
        _gadget.AddGadget(_child, 0);
        if (_layer.layers != null)
          this.CreateLayers(_child, _layer.layers);
      }
    }

    protected void UpdateRoomViews()
    {
      GMRoom boundRoom = this.BoundRoom;
      // Views are shown only with a room, views enabled in its settings and ShowViews set;
      // otherwise an empty list removes all view gadgets.
      this.CreateViews(boundRoom != null && boundRoom.viewSettings.enableViews && this.ShowViews ? boundRoom.views : new ResourceList<GMRView>());
    }

    /// <summary>
    /// Grows or shrinks the pool of view gadgets to match the view count, trimming from the end,
    /// then rebinds only gadgets whose bound view differs from the view at the same index. For
    /// example, three gadgets and one view destroys the last two and keeps the first. The draw
    /// container is re-added afterwards.
    /// </summary>
    protected void CreateViews(IReadOnlyList<GMRView> _views)
    {
      List<GUIBase> _results = new List<GUIBase>();
      this.FindGadgets(typeof (RoomEditor_View), _results, true, false, true);
      while (_views.Count > _results.Count)
      {
        RoomEditor_View roomEditorView = new RoomEditor_View();
        this.AddGadget((GUIBase) roomEditorView, 0);
        _results.Add((GUIBase) roomEditorView);
      }
      while (_views.Count < _results.Count)
      {
        _results[_results.Count - 1].Destroy();
        _results.RemoveAt(_results.Count - 1);
      }
      for (int index = 0; index < _views.Count; ++index)
      {
        if ((_results[index] as RoomEditor_View).BoundView != _views[index])
        {
          _results[index].UnbindModelObject();
          _results[index].BindModelObject((IChangeable) _views[index]);
        }
      }
      this.AddGadget(this.m_drawContainer, 0);
    }

    /// <summary>
    /// Picks the selection gadget type from the item's runtime type; the first successful cast in
    /// this order wins, and any other type returns null. The Tag keeps the model item so other
    /// methods can map a gadget back to it.
    /// </summary>
    protected RoomEditor_SelectedItem CreateSelectedItem(ResourceBase _item)
    {
      GMRInstance gmrInstance = _item as GMRInstance;
      GMRGraphic gmrGraphic = _item as GMRGraphic;
      GMRSpriteGraphic spriteGraphic = _item as GMRSpriteGraphic;
      GMRSequenceGraphic _item1 = _item as GMRSequenceGraphic;
      RoomEditor_SelectedItem _child = (RoomEditor_SelectedItem) null;
      if (gmrInstance != null)
        _child = (RoomEditor_SelectedItem) new RoomEditor_SelectedInstance();
      else if (gmrGraphic != null)
        _child = (RoomEditor_SelectedItem) new RoomEditor_SelectedGraphic();
      else if (spriteGraphic != null)
        _child = (RoomEditor_SelectedItem) new RoomEditor_SelectedSpriteGraphic();
      else if (_item1 != null)
        _child = (RoomEditor_SelectedItem) new RoomEditor_SelectedSequenceGraphic();
      if (_child != null)
      {
        this.ZoomWidget.AddGadgetToParentBefore((GUIBase) _child);
        _child.BindModelObject((IChangeable) _item);
        _child.Tag = (object) _item;
      }
      return _child;
    }

    /// <summary>
    /// Publishes the current selection: the selected layers, the selected items and the most
    /// recently added item go to the "select_contents" command, and all items go to the inspector.
    /// </summary>
    public void SelectionUpdatedCommand(ResourceBase _mostRecentlyAdded)
    {
      List<ResourceBase> _selection = this.m_selections.ConvertAll<ResourceBase>((Converter<RoomEditor_SelectedItem, ResourceBase>) (x => x.Tag as ResourceBase));
      Command.execute("select_contents", (object) this.SelectedLayers, (object) _selection, (object) _mostRecentlyAdded);
      InspectorManager.InspectMultiple((IEnumerable<object>) this.m_selections.Select<RoomEditor_SelectedItem, ResourceBase>((Func<RoomEditor_SelectedItem, ResourceBase>) (o => o.Tag as ResourceBase)), (string) null);
    }

    public void ClearSelectedItems(bool _sendCommand = true)
    {
      // The list is copied and cleared before destroying, so each gadget's OnDestroyed handler
      // finds nothing to remove and does not send one update per item.
      List<GUIBase> guiBaseList = new List<GUIBase>((IEnumerable<GUIBase>) this.m_selections);
      this.m_selections.Clear();
      foreach (GUIBase guiBase in guiBaseList)
        guiBase.Destroy();
      if (_sendCommand)
        this.SelectionUpdatedCommand((ResourceBase) null);
      // Any pending confirm dialog is dropped, since it referred to the old selection.
      this.OwnerModule.ActionConfirmDialog = (ConfirmDialog) null;
    }

    /// <summary>
    /// Adds the item's gadget when not yet selected, or removes it when already selected and
    /// _toggleSelected is set. Returns false only when toggled off; an item already selected
    /// without toggling, or of an unsupported type, still returns true.
    /// </summary>
    public bool SelectItem(ResourceBase _item, bool _toggleSelected = false)
    {
      bool flag = true;
      int index = this.m_selections.FindIndex((Predicate<RoomEditor_SelectedItem>) (x => x.Tag == _item));
      if (index < 0)
      {
        RoomEditor_SelectedItem selected = this.CreateSelectedItem(_item);
        if (selected != null)
        {
          selected.EditableColour = RoomEditorModule.RoomEditorSettings.SelectColour;
          selected.FrozenColour = RoomEditorModule.RoomEditorSettings.SelectLockedColour;
          // If the gadget is destroyed elsewhere while still listed, it drops out of the selection
          // and an update is sent.
          selected.OnDestroyed += (DestroyedCallback) (_sender =>
          {
            if (this.m_selections.Remove(selected))
              this.SelectionUpdatedCommand((ResourceBase) null);
        });
          this.m_selections.Add(selected);
        }
        this.OwnerModule.ActionConfirmDialog = (ConfirmDialog) null;
      }
      else if (_toggleSelected)
      {
        flag = false;
        RoomEditor_SelectedItem selectedItem = this.m_selections[index];
        // Removed from the list before Destroy so the OnDestroyed handler's Remove fails and no
        // update is sent here.
        this.m_selections.RemoveAt(index);
        selectedItem.Destroy();
        this.OwnerModule.ActionConfirmDialog = (ConfirmDialog) null;
      }
      return flag;
    }

    /// <summary>
    /// Replaces the whole selection, sending a single update at the end instead of one per item.
    /// </summary>
    public void SelectItems(List<ResourceBase> _items)
    {
      this.ClearSelectedItems(false);
      foreach (ResourceBase _item in _items)
        this.SelectItem(_item);
      this.SelectionUpdatedCommand((ResourceBase) null);
    }
    #endregion
  }
}
