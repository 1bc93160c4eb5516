/*
 * Part of the room editor's edit area. It covers drag-rectangle multi-selection, bracketing of
 * undo actions, hit-testing of mouse points and rectangles against nested layer gadgets, cursor
 * switching, and saving and restoring the edit area's layout as project XML. Hit-testing walks
 * layer gadgets from the end of the list back and searches child layers before the layer's own
 * items, converting coordinates into each layer's space on the way. When any-layer selection is
 * on, a hit also selects its layer. The open undo action is shared state in m_undoActionId and
 * m_currentUndoDomain. SaveProjectLayout writes a RoomEditArea element with PanArea, Properties
 * and Selected children, and RestoreLayout reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Events;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TreeView;
using SolbeTec.GUI.Gadgets.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ObjectEditor;
using SolbeTec.Plugins.Extensions;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using Core.CoreOS.Input;
using Core.Rendering;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  public partial class RoomEditor_Room : PanArea, ISmartGuideClient
  {
    #region Multi-Select Methods
    /// <summary>
    /// The first call of a drag only records the anchor. Each later call builds a rectangle between
    /// the anchor and the mouse from min and max coordinates, so an anchor of (100,50) and a mouse
    /// at (40,80) give the same area as the reverse drag. The call then rebuilds the whole
    /// selection from the hits plus the selection held when the drag began.
    /// </summary>
    protected void MultiSelectRange(float _mouseX, float _mouseY, eMouseButtons _buttons)
    {
      if (m_multiselectstart == null)
      {
        m_multiselectstart = new point(_mouseX, _mouseY);
      }
      else
      {
        m_multiselectend = new point(_mouseX, _mouseY);

        rect rectToCheck = new rect(Math.Min(_mouseX, m_multiselectstart.x), Math.Min(_mouseY, m_multiselectstart.y), Math.Max(_mouseX, m_multiselectstart.x),
                                Math.Max(_mouseY, m_multiselectstart.y), false);

        // Only GMRItem hits are kept. Layers returned by the search are filtered out here,
        // although the search may already have auto-selected them as layers.
        List<ResourceBase> selections = FindItemsInArea(rectToCheck, _buttons).Where(_controller => _controller is GMRItem).ToList();

        // Re-adding the initial selection on every call keeps those items selected however the
        // rectangle grows or shrinks.
        if (m_multiselect_initialSelections != null)
          selections.AddRange(m_multiselect_initialSelections);

        // Clearing before reselecting is what deselects items the rectangle no longer covers.
        ClearSelectedItems(true);

        SelectItems(selections);
      }
    }
    #endregion

    #region General Methods
    /// <summary>
    /// Any still-open action is closed first, so at most one action is open through these fields.
    /// The domain is kept so ImmediateOrInterruptUndoAction can reopen an equivalent action.
    /// </summary>
    protected void StartUndoAction(string _description, object _object)
    {
      EndUndoAction();

      m_currentUndoDomain = _object;
      m_undoActionId = UndoManager.StartUndoableAction(_description, _object, null);
    }

    /// <summary>
    /// Records _delegate as an undo step of its own. With no open action it is recorded directly.
    /// Otherwise the open action is closed, the step is recorded, and a new action is started with
    /// the old description and domain, so the step is not folded into the interrupted one.
    /// </summary>
    private void ImmediateOrInterruptUndoAction(string _description, object _object, Action _delegate)
    {
      if (m_undoActionId == System.Guid.Empty)
        UndoManager.DoUndoableAction(_description, _object, _delegate, null);
      else
      {
        UndoAction undoAction = UndoManager.GetAction(m_undoActionId);
        // Description and domain must be captured before EndUndoAction, which clears
        // m_currentUndoDomain and the action id.
        var domain = m_currentUndoDomain;
        var description = undoAction.Description;

        EndUndoAction();

        UndoManager.DoUndoableAction(_description, _object, _delegate, null);
        StartUndoAction(description, domain);
      }
    }

    protected void EndUndoAction()
    {
      // Guid.Empty means no action is open, so repeated calls do nothing after the first.
      if (!m_undoActionId.Equals(Guid.Empty))
      {
        UndoManager.EndUndoableAction(m_undoActionId);
        m_undoActionId = Guid.Empty;
        m_currentUndoDomain = null;
      }
    }

    /// <summary>
    /// Returns contents only when exactly one layer is selected, that layer is visible and not
    /// hierarchy-frozen, and its gadget is found. Every other case gives null.
    /// </summary>
    private GUIBase GetSelectedLayerEditableContents()
    {
      if (SelectedLayers != null && SelectedLayers.Count == 1)
      {
        GMRLayer boundLayer = SelectedLayers[0];
        if (boundLayer != null && boundLayer.visible && !boundLayer.hierarchyFrozen)
        {
          RoomEditor_Layer layerGadget = FindLayerGadgets(InternalContainer, true).FirstOrDefault(x => ((RoomEditor_Layer)x).BoundLayer == SelectedLayers[0]) as RoomEditor_Layer;
          if (layerGadget != null)
            return layerGadget.GetEditableLayerContents();
        }
      }
      return null;
    }

    private GMRLayer GetVisibleLayerController(RoomEditor_Layer _layer)
    {
      // A missing or disabled gadget, a gadget with no bound layer, and a hidden layer all give
      // null, so the search loops skip them.
      GMRLayer controller = _layer != null && !_layer.RequestDisabled ? _layer.BoundLayer : null;
      if (controller == null || !controller.visible)
        return null;
      return controller;
    }

    /// <summary>
    /// Does nothing if the layer is already selected. Otherwise it creates or optionally clears the
    /// selection, adds the layer at the front or the end, broadcasts "select_layers" with the room,
    /// the full list and the new layer, and focuses this gadget.
    /// </summary>
    private void AutoSelectLayer(GMRLayer _layerController, bool _clearPrevious, bool _insertAtTop)
    {
      if (SelectedLayers == null || !SelectedLayers.Contains(_layerController))
      {
        if (SelectedLayers == null)
          SelectedLayers = new ResourceList<GMRLayer>();
        else if (_clearPrevious)
          SelectedLayers.Clear();

        // Inserting at index 0 makes this the layer that RespondToMouseEvent checks via
        // SelectedLayers[0].
        if (_insertAtTop)
          SelectedLayers.Insert(0, _layerController);
        else
          SelectedLayers.Add(_layerController);

        Command.execute("select_layers", new object[] { BoundRoom, SelectedLayers, _layerController });

        WindowInterface.SetFocus(this, true, false, true);
      }
    }
    #endregion

    #region Positional Methods

    /// <summary>
    /// The position is moved into child space and then relative to the container's origin, which is
    /// the space that item hit-testing uses. The offset is added before snapping, so the snapped
    /// result is the offset position and not the raw mouse point.
    /// </summary>
    protected void ConvertLocalPosToGridSnapPos(ref float _posX, ref float _posY, float _offX = 0.0f, float _offY = 0.0f)
    {
      // first convert to ChildSpace
      Layout.ConvertRelativePositionToChildSpace(_posX, _posY, out _posX, out _posY);

      //then convert to gadget origin
      InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_posX, _posY, out _posX, out _posY);

      // this is used mainly when converting from local _mouseX, _mouseY
      // values to a position for an instance on screen
      _posX += _offX;
      _posY += _offY;

      CalculateSnapPosition(ref _posX, ref _posY);
    }
    #endregion

    #region "Respond/Find" Methods

    protected bool RespondToMouseEvent(eMouseButtons _buttons)
    {
      // Only left-button events count, and only while focus is inside this edit area.
      bool flag = _buttons.HasFlag(eMouseButtons.Left) && ShouldListenToMouseEvents(_buttons) && IsRoomEditAreaActive();
      // When a selected layer's gadget exists, its contents may veto the event. Contents that are
      // not IRoomLayerContents allow it.
      if (flag && SelectedLayers != null && SelectedLayers.Count > 0 && SelectedLayers[0] != null)
      {
        RoomEditor_Layer roomEditorLayer = FindLayerGadgets(InternalContainer, true).FirstOrDefault(x => ((RoomEditor_Layer) x).BoundLayer == SelectedLayers[0]) as RoomEditor_Layer;
        if (roomEditorLayer != null)
        {
          IRoomLayerContents editableLayerContents = roomEditorLayer.GetEditableLayerContents() as IRoomLayerContents;
          if (editableLayerContents == null)
            return true;
          return editableLayerContents.AllowRoomMouseEvent(0.0f, 0.0f, _buttons, AllowAnyLayerSelect);
        }
      }
      return flag;
    }

    /// <summary>
    /// Walks up the focus-parent chain from the active gadget, or from the active window if no
    /// gadget is active. It is true only if this gadget is reached before any Window. A focused
    /// gadget in another window therefore returns false.
    /// </summary>
    protected bool IsRoomEditAreaActive()
    {
      GUIBase focusParent = WindowInterface.ActiveGadget ?? WindowInterface.ActiveWindow;
      while (focusParent != null)
      {
        if (focusParent == this)
          return true;
        if (focusParent is Window)
          return false;
        focusParent = focusParent.FocusParent;
      }
      return false;
    }

    protected ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, eMouseButtons _buttons)
    {
      bool anyLayerSelect = AllowAnyLayerSelect;
      // With no selected layers and any-layer selection off, nothing can be hit.
      if (SelectedLayers == null && !anyLayerSelect)
        return null;
      Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
      InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out _mouseX, out _mouseY);
      return FindMouseOverItem(_mouseX, _mouseY, _buttons, InternalContainer, anyLayerSelect);
    }

    /// <summary>
    /// Returns an empty list rather than null when no layer is eligible, so MultiSelectRange can
    /// filter it directly.
    /// </summary>
    protected List<ResourceBase> FindItemsInArea(rect _area, eMouseButtons _buttons)
    {
      bool anyLayerSelect = AllowAnyLayerSelect;
      List<ResourceBase> selections = new List<ResourceBase>();
      if (SelectedLayers != null || anyLayerSelect)
      {
        float x = _area.x;
        float y = _area.y;
        Layout.ConvertRelativePositionToChildSpace(x, y, out x, out y);
        InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(x, y, out x, out y);
        _area.x = x;
        _area.y = y;
        // Width and height are converted as plain values because only the corner takes the origin
        // offset.
        _area.w = Layout.ConvertRelativeValueToChildSpace((float)_area.w);
        _area.h = Layout.ConvertRelativeValueToChildSpace((float)_area.h);
        FindItemsInArea(_area, _buttons, InternalContainer, anyLayerSelect, selections);
      }
      return selections;
    }

    /// <summary>
    /// The first hit wins and is returned at once. Layers later in the list are tried first, and
    /// nested layers are tried before their parent layer's own items.
    /// </summary>
    protected ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, eMouseButtons _buttons, GUIBase _source, bool _anyLayer)
    {
      ResourceBase _result = null;
      List<GUIBase> layers = FindLayerGadgets(_source);
      int count = layers.Count;
      // A right-button hit still auto-selects its layer, but it adds to the layer selection
      // instead of replacing it. The flag is also passed on to the layer's own search.
      bool autoSelectLayer = !_buttons.HasFlag(eMouseButtons.Right);
      for (int i = count - 1; i >= 0; --i)
      {
        RoomEditor_Layer current = layers[i] as RoomEditor_Layer;
        GMRLayer controller = GetVisibleLayerController(current);
        if (controller != null)
        {
          // Each layer converts from the container's space into its own local copy, so later
          // siblings are not affected.
          float layerX, layerY;
          // Each layer converts into its own local variables, so the coordinates passed to the
          // next sibling stay in container space.
          current.Layout.ConvertRelativePositionToGadgetOrigin(_mouseX, _mouseY, out layerX, out layerY);

          //Search children of this RoomEditor_Layer for a valid item
          _result = FindMouseOverItem(layerX, layerY, _buttons, current, _anyLayer);
          if (_result == null)
          {
            // The public entry points reach this with SelectedLayers null only when any-layer
            // selection is on, so Contains is not reached on null from them.
            if (_anyLayer || SelectedLayers.Contains(controller))
            {
              _result = current.FindMouseOverItem(layerX, layerY, autoSelectLayer);
              if (_result != null && _anyLayer)
                AutoSelectLayer(controller, autoSelectLayer, _result is GMRLayer);
            }
          }

          if (_result != null)
            return _result;
        }
      }

      return _result;
    }

    /// <summary>
    /// Collects axis-aligned bounds of items on every visible eligible layer, skipping _exclusions.
    /// Unlike hit-testing there is no early exit: every layer contributes.
    /// </summary>
    private List<rect> GetRoomItemAABounds(List<GMRItem> _exclusions)
    {
      bool anyLayerSelect = AllowAnyLayerSelect;
      List<rect> bounds = new List<rect>();
      if (SelectedLayers != null || anyLayerSelect)
      {
        GetItemAABounds(InternalContainer, anyLayerSelect, bounds, _exclusions);
      }
      return bounds;
    }

    private void GetItemAABounds(GUIBase _source, bool _anyLayer, List<rect> _bounds, List<GMRItem> _exclusions)
    {
      List<GUIBase> layers = FindLayerGadgets(_source);
      for (int i = layers.Count - 1; i >= 0; --i)
      {
        RoomEditor_Layer current = layers[i] as RoomEditor_Layer;
        GMRLayer controller = GetVisibleLayerController(current);
        if (controller != null)
        {
          // Nested layers are gathered before the layer's own items. The layer is asked only when
          // it is eligible, but its nested layers are visited either way.
          GetItemAABounds(current, _anyLayer, _bounds, _exclusions);

          if (_anyLayer || SelectedLayers.Contains(controller))
          {
            List<rect> items = current.GetItemAABounds(_exclusions);
            if (items != null)
              _bounds.AddRange(items);
          }
        }
      }
    }
    #endregion

    #region Old LayerView "Respond/Find" Methods
    /// <summary>
    /// Accumulates hits from every visible eligible layer into _selections rather than stopping at
    /// the first.
    /// </summary>
    protected void FindItemsInArea(rect _area, eMouseButtons _buttons, GUIBase _source, bool _anyLayer, List<ResourceBase> _selections)
    {
      List<GUIBase> layers = FindLayerGadgets(_source);
      int count = layers.Count;
      bool autoSelectLayer = !_buttons.HasFlag(eMouseButtons.Right);
      for (int i = count - 1; i >= 0; --i)
      {
        RoomEditor_Layer current = layers[i] as RoomEditor_Layer;
        GMRLayer controller = GetVisibleLayerController(current);
        if (controller != null)
        {
          //Calculate the rectangle relevant to this layer
          float xTopLeft = _area.x;
          float yTopLeft = _area.y;
          current.Layout.ConvertRelativePositionToGadgetOrigin(xTopLeft, yTopLeft, out xTopLeft, out yTopLeft);
          // Only the top-left corner moves into layer space. Width and height are carried over
          // unchanged.
          rect rectInLayerSpace = new rect(xTopLeft, yTopLeft, _area.w, _area.h, true);

          FindItemsInArea(rectInLayerSpace, _buttons, current, _anyLayer, _selections);
          if (_anyLayer || SelectedLayers.Contains(controller))
          {
            List<ResourceBase> results = current.SelectItemsInArea(rectInLayerSpace);
            if (results != null && results.Count > 0)
            {
              _selections.AddRange(results);
              if (_anyLayer)
                AutoSelectLayer(controller, autoSelectLayer, results.Any(_controller => _controller is GMRLayer));
            }
          }
        }
      }
    }
    #endregion
    #region IPanModuleClient
    /// <summary>
    /// Holding the laptop middle-mouse action key always enables panning. While the room creation
    /// code window is active, panning is off. Otherwise the base rule applies.
    /// </summary>
    protected override bool IsPanAreaActive()
    {
      if (LaptopCompatibility.IsActionKeyDown(eLaptopMouseAction.MouseMiddle, true))
        return true;
      GUIBase activeWindow = WindowInterface.ActiveWindow;
      if (activeWindow != null && OwnerModule.RoomCreationCodeWindow == activeWindow)
        return false;
      return base.IsPanAreaActive();
    }
    #endregion

    /// <summary>
    /// Actions without a case give an empty name, which removes any installed cursor and adds none.
    /// Re-requesting the current cursor changes nothing. m_displayedMouseAction is updated in every
    /// case.
    /// </summary>
    protected void ChangeCursor(eRoomMouseAction _action)
    {
      string _cursor = "";

      switch(_action)
      {
        case eRoomMouseAction.Move: _cursor = MoveCursor; break;
        case eRoomMouseAction.Rotate: _cursor = RotateCursor; break;
        // m_scaleCursorDir picks the scale cursor from RotatedScaleCursors, so the index must stay
        // inside that collection.
        case eRoomMouseAction.Scale: _cursor = RotatedScaleCursors[m_scaleCursorDir]; break;
      }

      // A cursor ID of -1 means none is installed. The old cursor is removed only when the name
      // changes.
      if (_cursor != m_cursorName && m_cursorID != -1)
      {
        WindowInterface.RemoveCursor(m_cursorID);
        m_cursorID = -1;
        m_cursorName = null;
      }

      if (m_cursorID == -1 && !string.IsNullOrEmpty(_cursor))
      {
        m_cursorID = WindowInterface.AddCursor(_cursor);
        m_cursorName = _cursor;
      }

      m_displayedMouseAction = _action;
    }

    /// <summary>
    /// Unsubscribes itself at the start, so it runs once per registration. The any-layer button
    /// stays pressed while its key or Ctrl is still down, and the flags record which one holds it.
    /// When neither is down, the button is released and both flags are reset.
    /// </summary>
    protected void PostInput_CheckClearSelectAnyLayer()
    {
      WindowManager.OnPostInput.RemoveThis();

      // If the button and key are active we really need to unset them...
      if (m_selectanylayer != null && m_selectanylayer.Pressed == true)
      {
        bool pressed = LaptopCompatibility.IsKeyDown(eModifierKey.CtrlKey);
        if (KeyboardManager.IsKeyDown(AnyLayerSelectKey))           // Generally bad practice!
        {
          m_selectAnyTriggeredByKey = true;
        }
        else if (pressed)
        {
          m_selectAnyHeldByCtrl = true;
        }
        else
        {
          m_selectanylayer.Pressed = false;
          m_selectAnyTriggeredByKey = false;
          m_selectAnyHeldByCtrl = false;
        }
      }
    }    

    #region Project Files Methods

    /// <summary>
    /// Layers are saved by name under a "GUID" attribute, and items by id name and hosted path.
    /// RestoreLayout matches these same values back.
    /// </summary>
    internal void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      XmlElement editAreaNode = _xmlDoc.CreateElement("RoomEditArea");

      //Save view transform
      PanAreaInfo panInfo = new PanAreaInfo(this, "PanArea");
      panInfo.SaveLayout(_xmlDoc, editAreaNode);

      //Save properties
      XmlElement propertiesNode = _xmlDoc.CreateElement("Properties");
      // Only properties whose Tag is a GMRInstance or GMRItem are saved. The continue keeps an
      // instance from also reaching the GMRItem branch.
      foreach (var property in m_properties)
      {
        ResourceBase resourceBase = property.Tag as ResourceBase;
        GMRInstance instance = resourceBase as GMRInstance;
        if (instance != null)
        {
          SaveInstanceLayoutXml(instance, _xmlDoc, propertiesNode);
          continue;
        }
        GMRItem item = resourceBase as GMRItem;
        if (item != null) SaveItemLayoutXml(item, _xmlDoc, propertiesNode);
      }
      editAreaNode.AppendChild(propertiesNode);

      XmlElement selectedNode = _xmlDoc.CreateElement("Selected");

      //Save selections
      if (SelectedLayers != null)
      {
        foreach (var resourceRef in SelectedLayers)
        {
          XmlElement resourceNode = _xmlDoc.CreateElement("Layer");
          resourceNode.SetAttribute("GUID", resourceRef.name);
          selectedNode.AppendChild(resourceNode);
        }
      }

      if (m_selections != null)
      {
        foreach (var resourceRef in m_selections)
        {
          var resource = resourceRef.Tag as ResourceBase;
          if (resource != null)
          {
            XmlElement resourceNode = _xmlDoc.CreateElement("Item");
            resourceNode.SetAttribute("name", resource.id.name);
            resourceNode.SetAttribute("path", resource.id.hostedPath);
            selectedNode.AppendChild(resourceNode);
          }
        }
      }
      editAreaNode.AppendChild(selectedNode);

      //Commit
      _layoutNode.AppendChild(editAreaNode);
    }

    /// <summary>
    /// Writes the floating properties area, the layout of an object editor reached from the
    /// "instance_editobject" button's chain links, and the instance's code document window when one
    /// exists.
    /// </summary>
    private void SaveInstanceLayoutXml(GMRInstance _instance, XmlDocument _xmlDoc, XmlElement _properties)
    {
      XmlElement instanceNode = _xmlDoc.CreateElement("Instance");
      instanceNode.SetAttribute("name", _instance.id.name);
      instanceNode.SetAttribute("path", _instance.id.hostedPath);

      WorkspaceChain _workspace = GetItemPropertiesChain(_instance, false, null);
      FloatingWorkspaceAreaInfo _floatingWorkspaceAreaInfo = new FloatingWorkspaceAreaInfo((_workspace.parent as FloatingWorkspaceArea), "FloatingWorkspaceArea");
      _floatingWorkspaceAreaInfo.SaveLayout(_xmlDoc, instanceNode);
      Window _worksapcePropertiesWindow = GetItemPropertiesWindow(_instance, false, null);
      DocumentWindow _documentWindow = GetInstanceCodeWindow(_instance, false);
      Button buttonToGoOnTabLink = _worksapcePropertiesWindow.FindGadget<Button>("instance_editobject", true);
      // The first linked window with layout ID "object_properties_window" is taken. If there is
      // none, no object editor layout is written.
      Window objectPropertiesWindow = _workspace.GetChainLinksFrom(buttonToGoOnTabLink).FirstOrDefault(x => x.LayoutID != null && x.LayoutID.Name == "object_properties_window") as Window;
      if (objectPropertiesWindow != null)
      {
        ObjectEditorModule objectEditorModule = objectPropertiesWindow.Owner as ObjectEditorModule;
        if (objectEditorModule != null)
          objectEditorModule.SaveLayout(_xmlDoc, instanceNode);
      }

      if (_documentWindow != null)
      {
        XmlElement _document = _documentWindow.CreateLayoutXml(_xmlDoc);
        instanceNode.AppendChild(_document);
        DocumentWindow.WriteChainLayout(_documentWindow, _xmlDoc, _document);
      }


      _properties.AppendChild(instanceNode);
    }
    
    /// <summary>
    /// Graphics save only the floating properties area, with no code or object editor windows.
    /// </summary>
    private void SaveItemLayoutXml(GMRItem _item, XmlDocument _xmlDoc, XmlElement _properties)
    {
      XmlElement itemNode = _xmlDoc.CreateElement("Graphic");
      itemNode.SetAttribute("name", _item.id.name);
      itemNode.SetAttribute("path", _item.id.hostedPath);

      WorkspaceChain _workspace = GetItemPropertiesChain(_item, false, null);
      FloatingWorkspaceAreaInfo _floatingWorkspaceAreaInfo = new FloatingWorkspaceAreaInfo((_workspace.parent as FloatingWorkspaceArea), "FloatingWorkspaceArea");
      _floatingWorkspaceAreaInfo.SaveLayout(_xmlDoc, itemNode);

      _properties.AppendChild(itemNode);
    }

    /// <summary>
    /// Ignored unless the node is a RoomEditArea element. The first pass handles PanArea and the
    /// second handles Selected and Properties.
    /// </summary>
    internal void RestoreLayout(XmlNode _layoutNode)
    {
      XmlElement editAreaNode = _layoutNode as XmlElement;
      if (editAreaNode != null && editAreaNode.LocalName == "RoomEditArea")
      {
        foreach (XmlNode child in editAreaNode.ChildNodes)
        {
          if ("PanArea" == child.LocalName)
          {
            PanAreaInfo panInfo = new PanAreaInfo("PanArea");
            panInfo.LoadLayout(child);
            // The pan transform is applied on the next post-layout update, and the handler removes
            // itself so it runs once.
            OnPostLayoutUpdate += (bool _updated, rect _content, rect _clip) =>
            {
              RestorePanAreaInfo(panInfo);
              OnPostLayoutUpdate.RemoveThis();
            };
          }
        }

        List<ResourceBase> selectionItems = new List<ResourceBase>();
        List<GMRLayer> selectionLayers = new List<GMRLayer>();
        List<KeyValuePair<string, string>> _selectedItems = new List<KeyValuePair<string, string>>();
        List<string> _selectedLayers = new List<string>();
        foreach (XmlNode child in editAreaNode.ChildNodes)
        {
          if ("Selected" == child.LocalName)
          {
            GetSelectedItemsAndLayers(child, out _selectedItems, out _selectedLayers);
          }
          else if ("Properties" == child.LocalName)
          {
            RestorePropertiesLayout(child);
          }
        }

        foreach (KeyValuePair<string, string> selection in _selectedItems)
        {
          // Items are looked up by name and path. Anything missing or not a GMRItem is dropped
          // silently.
          GMRItem item = ProjectManager.Current.FindResource(selection.Key, selection.Value) as GMRItem;
          if (item != null) selectionItems.Add(item);
        }

        List<GMRLayer> allLayers = ((ResourceBase)BoundRoom).adapter<GMRoomAdapter>().AllLayers();
        foreach (string layerName in _selectedLayers)
        {
          // Saved names are matched against every layer in the room, and the first layer with that
          // name wins. Unmatched names are dropped.
          GMRLayer layer = allLayers.Find(_layer => _layer.name == layerName);
          if (layer != null)
            selectionLayers.Add(layer);
        }
        // Layers are selected before items.
        SelectLayers(selectionLayers.ToResourceList());
        SelectItems(selectionItems);
      }
    }

    /// <summary>
    /// Layer entries need a non-empty GUID attribute, and item entries need both name and path.
    /// Other elements and non-element nodes are ignored.
    /// </summary>
    private void GetSelectedItemsAndLayers(XmlNode _node, out List<KeyValuePair<string,string>> _selectedItems, out List<string> _selectedLayers)
    {
      _selectedItems = null;
      _selectedLayers = null;
      var selectedItems = new List<KeyValuePair<string, string>>();
      var selectedLayers = new List<string>();
      foreach (XmlNode refNode in _node.ChildNodes)
      {
        XmlElement refElement = refNode as XmlElement;
        if (refElement != null)
        {
          if ("Layer" == refElement.Name)
          {
            var layerGUID = refElement.GetAttribute("GUID");
            if (!string.IsNullOrEmpty(layerGUID))
              selectedLayers.Add(layerGUID);
            continue;
          }
          if ("Item" == refElement.Name)
          {
            var name = refElement.GetAttribute("name");
            var path = refElement.GetAttribute("path");
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(path))
            {
              selectedItems.Add(new KeyValuePair<string, string>(name, path));
            }
          }
        }
      }
      _selectedItems = selectedItems;
      _selectedLayers = selectedLayers;
    }

    /// <summary>
    /// Resource keys and their XML nodes go into parallel lists. An entry lacking name or path is
    /// skipped in both, so index i of one always matches index i of the other.
    /// </summary>
    private void RestorePropertiesLayout(XmlNode _node)
    {
      List<KeyValuePair<string, string>> _resources = new List<KeyValuePair<string, string>>();
      List<XmlNode> _nodes = new List<XmlNode>();

      foreach (XmlNode child in _node.ChildNodes)
      {
        if ("Instance" == child.LocalName || "Graphic" == child.LocalName)
        {
          XmlElement _element = child as XmlElement;
          string _name = _element.GetAttribute("name");
          string _path = _element.GetAttribute("path");
          if (!string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_path))
          {
            _resources.Add(new KeyValuePair<string, string>(_name, _path));
            _nodes.Add(child);
          }
        }
      }
      RestorePropertiesLayouts(_resources, _nodes);
    }
    #endregion
  }
}
