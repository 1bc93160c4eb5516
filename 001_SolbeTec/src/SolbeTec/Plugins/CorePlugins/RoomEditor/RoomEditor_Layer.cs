using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  /// <summary>
  ///  This Layer Editor GUIBase is used to render the contents of a Layer
  /// </summary>
  /// <seealso cref="SolbeTec.GUI.GUIBase" />
  internal class RoomEditor_Layer : GUIBase
  {
    //////////////////////////////////////////////////////////////////////////
    // Public Properties
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Gets the bound layer. </summary>
    /// <value> The bound layer. </value>
    public GMRLayer BoundLayer
    {
      get
      {
        return BoundObject as GMRLayer;
      }
      protected set
      {
        if (value != BoundObject)
        {
          // Unhook from the previous layer before rebinding, so a replaced layer no longer calls
          // back into this gadget when it changes or is deleted.
          if (BoundObject != null)
          {
            (BoundObject as GMRLayer).StopWatchingForChange(new ChangedEventCallback(this.Layer_OnChanged));
            (BoundObject as GMRLayer).OnDeleted -= this.Layer_OnDeleted;
          }
          // Assigned between the unhook and the hook so both calls act on the right layer; setting
          // the same layer again is skipped, which avoids subscribing twice.
          BoundObject = value;
          if (BoundObject != null)
          {
            (BoundObject as GMRLayer).StartWatchingForChange(new ChangedEventCallback(this.Layer_OnChanged));
            (BoundObject as GMRLayer).OnDeleted += this.Layer_OnDeleted;
          }
        }
      }
    }

    //////////////////////////////////////////////////////////////////////////
    // Private Variables
    //////////////////////////////////////////////////////////////////////////
    List<GUIBase> m_layerContents = new List<GUIBase>();   //The current objects used to render the layer contents
    //////////////////////////////////////////////////////////////////////////
    // Public Functions
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Constructor. </summary>
    public RoomEditor_Layer(RoomEditor_Tools _tools) : base("room_layer")
    {
      m_tools = _tools;

      HandleMouseEvents = false;
    }

    /// <summary>
    /// Binds the model object.
    /// </summary>
    /// <param name="_obj">The object.</param>
    public override void BindModelObject(IChangeable _obj)
    {
      GMRLayer layer = _obj as GMRLayer;
      if (layer != null)
      {
        BoundLayer = layer;
        // Syncs the disabled state with the layer's visibility before any content gadget is added.
        UpdateProperties();

        //Add the gadgets from each ITool
        foreach (KeyValuePair<GUIBase, bool> pair in m_tools.GetLayerGadgets(layer))
          AddLayerGadget(pair.Key, pair.Value);

        //Add the layer specific gadgets
        if (layer is GMRInstanceLayer)
          AddLayerGadget(new RoomEditor_Instances(), false);
        else if (layer is GMRBackgroundLayer)
          AddLayerGadget(new RoomEditor_BackgroundImage(), false);
        else if (layer is GMRAssetLayer)
          AddLayerGadget(new RoomEditor_Graphics(), false);
      }
      // Set even when the object is not a GMRLayer, so a failed bind still triggers a redraw.
      RequireRender = true;
    }

    /// <summary>
    /// Unbind the Model Object.
    /// </summary>
    public override void UnbindModelObject()
    {
      BoundLayer = null;
      base.UnbindModelObject();
    }

    /// <summary>
    /// Retrieves the edit gadget for the Layer.
    /// </summary>
    /// <returns>GUIBase.</returns>
    public GUIBase GetEditableLayerContents()
    {
      if (m_layerContents.Count <= 0)
        return null;

      // The last gadget added is treated as the editable one; BindModelObject adds the
      // layer-specific gadget after all tool gadgets, so that one is returned when present.
      // Returns null if nothing was added.
      return m_layerContents[m_layerContents.Count - 1];
    }

    /// <summary>
    /// Finds the mouse over item.
    /// </summary>
    /// <param name="_mouseX">The mouse x.</param>
    /// <param name="_mouseY">The mouse y.</param>
    /// <param name="_clearPrevious"> Clear the current mouse over item </param>
    /// <returns>ResourceBase.</returns>
    public ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, bool _clearPrevious)
    {
      // Walks the contents in reverse, so the gadget added last, which is presumably drawn on top,
      // gets the first chance at the hover. The first non-null hit wins and the rest are not
      // queried.
      foreach (IRoomLayerContents roomContent in m_layerContents.OfType<IRoomLayerContents>().Reverse())
      {
        ResourceBase mouseOverItem = roomContent.FindMouseOverItem(_mouseX, _mouseY, _clearPrevious);
        if (mouseOverItem != null)
          return mouseOverItem;
      }
      return null;
    }

    /// <summary>
    /// Selects the items within the area.
    /// </summary>
    /// <param name="_area">The area.</param>
    /// <returns>List&lt;ResourceBase&gt;.</returns>
    public List<ResourceBase> SelectItemsInArea(rect _area)
    {
      List<ResourceBase> itemsSelected = new List<ResourceBase>();
      // Unlike hover, every contents gadget contributes here. A null result from one gadget is
      // skipped, so the result is an empty list, never null, when nothing is hit.
      foreach (IRoomLayerContents roomContent in m_layerContents.OfType<IRoomLayerContents>())
      {
        List<ResourceBase> areaItems = roomContent.SelectItemsInArea(_area);
        if (areaItems != null)
          itemsSelected.AddRange(areaItems);
      }
      return itemsSelected;
    }

    /// <summary>
    /// Retrieves the Asset bounds of the items within the layer.
    /// </summary>
    /// <param name="_exclusions">Items to exclude from the process.</param>
    /// <returns>The list of AA bound rectangles for each item, or null if no items were found.</returns>
    public List<rect> GetItemAABounds(List<GMRItem> _exclusions)
    {
      List<rect> aaRects = new List<rect>();
      // Never returns null, despite the summary; with no contents or no bounds the list is simply
      // empty.
      foreach (IRoomLayerContents item in m_layerContents.OfType<IRoomLayerContents>())
      {
        List<rect> itemAAbound = item.GetItemAABounds(_exclusions);
        if (itemAAbound != null)
          aaRects.AddRange(itemAAbound);
      }
      return aaRects;
    }

    //////////////////////////////////////////////////////////////////////////
    // Private Functions
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Event callback for when the layer has changed. </summary>
    /// <param name="_sender"> The Sender. </param>
    /// <param name="_property"> The Property that changed. </param>
    private void Layer_OnChanged(object _sender, string _property)
    {
      // Callbacks from any other sender are ignored, for example one still arriving for a layer
      // that was just unbound.
      if (_sender == BoundLayer)
        UpdateProperties();
    }

    /// <summary> Event callback for when the model has been deleted. </summary>
    /// <param name="_sender"> The Sender. </param>
    private void Layer_OnDeleted(object _sender)
    {
      // A deleted layer destroys this whole gadget rather than only unbinding it.
      if (_sender == BoundLayer)
        Destroy();
    }

    /// <summary>
    /// Updates the properties.
    /// </summary>
    protected void UpdateProperties()
    {
      GMRLayer layer = BoundLayer;
      if (layer != null)
        RequestDisabled = !layer.visible;
    }

    /// <summary>
    /// Adds the layer gadget as a child gadget.
    /// </summary>
    /// <param name="_gadget">The object representing the bound gadget.</param>
    /// <param name="_clip">Whether to clip this gadget.</param>
    protected void AddLayerGadget(GUIBase _gadget, bool _clip)
    {
      if (_clip)
      {
        // Clipped gadgets go in as children, unclipped ones as plain gadgets; either way they get
        // the same binding and mouse setup below.
        AddChildGadget(_gadget);
      }
      else
      {
        AddGadget(_gadget);
      }
      _gadget.BindModelObject(BoundLayer);
      // Mouse input is turned off so the room editor, not the individual content gadget, handles
      // pointer events.
      _gadget.HandleMouseEvents = false;
      m_layerContents.Add(_gadget);
      _gadget.OnInvalidGadgetDropped += RoomLayer_OnInvalidGadgetDropped;
    }

    //Handles dragging instances from the sprite browser treeview into the canvas
    protected void RoomLayer_OnInvalidGadgetDropped(List<GUIBase> _draggedGadgets, float _mouseX, float _mouseY)
    {
      // Only drops that include an IdReference-tagged gadget open the new-layer confirm dialog;
      // other invalid drops are ignored.
      if (_draggedGadgets.Any(_gadget => _gadget.Tag is IdReference))
      {
        ParentRoom.OwnerModule.ActionConfirmDialog = RoomEditorModule.CreateConfirmNewLayerDialog(_draggedGadgets, ParentRoom, _mouseX, _mouseY);
      }
    }

    //////////////////////////////////////////////////////////////////////////
    // Private Properties
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Gets the parent room. </summary>
    /// <value> The parent room. </value>
    internal RoomEditor_Room ParentRoom
    {
      get
      {
        RoomEditor_Room parentRoom = null;
        // Walks up the parent chain and stops at the first RoomEditor_Room ancestor; yields null
        // when the layer is not inside a room.
        for (GUIBase node = parent; node != null && parentRoom == null; node = node.parent)
          parentRoom = node as RoomEditor_Room;
        return parentRoom;
      }
    }

    //////////////////////////////////////////////////////////////////////////
    // Private Variables
    //////////////////////////////////////////////////////////////////////////
    /// <summary> Manager for tool. </summary>
    RoomEditor_Tools m_tools;
  }
}
