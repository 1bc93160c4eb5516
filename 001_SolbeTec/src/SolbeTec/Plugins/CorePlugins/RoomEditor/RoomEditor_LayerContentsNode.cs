/*
 * Shows each room item as a node in a layer's contents tree, with an icon and a two-column label
 * of source name and item name. The node and its label each subscribe to the bound item's change
 * notifications through their BoundItem setters, and refresh the icon or label text when relevant
 * properties change. When a label's text changes or it is reparented, it measures its strings and
 * asks for a deferred width pass on its tree. That pass runs once on the next WindowManager
 * process tick, takes the widest source and item names across all nodes, and gives every label the
 * same width and item-name offset so the columns line up.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  /// <summary>
  /// A node in the contents panel of the room editor's layers.
  /// It binds to a room item.
  /// </summary>
  class RoomEditor_LayerContentsNode : TreeViewNode
  {
    public Image Icon { get; private set; }
    public RoomEditor_LayerItemLabel Label { get; private set; }

    private GMRItem m_boundItem;

    [CSS("default_icon", "the default image path used as the icon for items with no associated sprite", eCSSMode.kCSSMode_AnyGadget)]
    public string DefaultIcon { get; set; }

    public RoomEditor_LayerContentsNode()
    {
      // Fallback icon path, resolved through GUIStyle.ResolveGUIPath in UpdateIcon whenever no
      // sprite is found for the item.
      DefaultIcon = "RoomEditor/icon_roomeditor_nosprite.png";
    }

    /// <summary>
    /// Until this runs, Icon and Label stay null, so UpdateIcon does nothing and the tree-wide
    /// width pass skips this node.
    /// </summary>
    public void Initialise()
    {
      Icon = FindGadget<Image>("icon");
      Label = FindGadget<RoomEditor_LayerItemLabel>("label");
    }

    /// <summary>
    /// Manually stop bound object from listening when destroyed
    /// </summary>
    public override void Destroy()
    {
      // Setting null through the setter unsubscribes OnItemChanged, so the item stops calling back
      // into a destroyed node.
      BoundItem = null;
      base.Destroy();
    }

    /// <summary>
    /// Binds the room item and updates the icon to match it
    /// </summary>
    public override void BindModelObject(IChangeable _obj)
    {
      // The item is bound (and subscribed) before UpdateIcon, because UpdateIcon reads BoundItem.
      BoundItem = _obj as GMRItem;
      UpdateIcon();
      base.BindModelObject(_obj);
    }

    private GMRItem BoundItem
    {
      get { return m_boundItem; }
      set
      {
        // Rebinding the same item is a no-op, which prevents OnItemChanged from being subscribed
        // twice.
        if (m_boundItem != value)
        {
          if (m_boundItem != null)
          {
            m_boundItem.StopWatchingForChange(OnItemChanged);
          }

          m_boundItem = value;

          if (m_boundItem != null)
          {
            m_boundItem.StartWatchingForChange(OnItemChanged);
          }
        }
      }
    }

    private void OnItemChanged(object _sender, string _property)
    {
      if (_sender == BoundItem)
      {
        // Only properties that can change the displayed sprite trigger a refresh; any property
        // whose name contains "iconFile" also counts.
        if (_property == "spriteId" || _property == "objectId" || _property == "objectId.spriteId" || _property.Contains("iconFile"))
        {
          UpdateIcon();
        }
      }
    }

    private void UpdateIcon()
    {
      if (Icon != null)
      {
        GMSprite sprite = null;
        GMRInstance instance = BoundItem as GMRInstance;
        if (instance != null)
        {
          // An instance takes its object's sprite; a missing object, or an object with no sprite,
          // leaves sprite null and falls through to the default icon.
          sprite = instance.objectId != null ? 
            (instance.objectId.resource as GMObject)?.spriteId?.resource as GMSprite : null;
        }
        else
        {
          GMRSpriteGraphic spriteGraph = BoundItem as GMRSpriteGraphic;
          if (spriteGraph != null)
          {
            sprite = spriteGraph.spriteId?.resource as GMSprite;
          }
          else
          {
            GMRSequenceGraphic seqGraph = BoundItem as GMRSequenceGraphic;
            if (seqGraph != null)
            {
              //custom icon
              Icon.FontImagePath = ResourcesHelper.GetResourceIcon(seqGraph.id);
              // Sequence graphics use the icon looked up by the graphic's own id and return early,
              // skipping the sprite/default assignment below.
              return;
            }
            else
            {
              GMRGraphic graph = BoundItem as GMRGraphic;
              if (graph != null)
              {
                sprite = graph.spriteId?.resource as GMSprite;
              }
            }
          }
        }

        Icon.FontImagePath = sprite != null ? ResourcesHelper.GetResourceIcon(sprite.id) : GUIStyle.ResolveGUIPath(DefaultIcon);
      }
    }
  }

  /// <summary>
  /// Handles the logic of displaying the item's name and its parent
  /// </summary>
  public class RoomEditor_LayerItemLabel : GUIBase, IGadget
  {
    /// <summary>
    /// Keyed by tree, so any number of labels in one tree register at most one pending process
    /// callback between passes.
    /// </summary>
    private static HashSet<TreeView> ms_processcallbacks = new HashSet<TreeView>(); //do not store this in RoomEditor_LayerContents

    private GMRItem m_boundItem;

    private string m_itemname = "";
    private string m_sourcename = "";
    /// <summary>
    /// Pixel widths measured with Font in UpdateLabel; the width pass reads these from every label
    /// in the tree.
    /// </summary>
    private float m_sourcenamewidth;
    private float m_itemnamewidth;
    /// <summary>
    /// X position where the item name is drawn, relative to the render area; set for every label by
    /// the shared width pass.
    /// </summary>
    private float m_itemnameoffset;

    [CSS("font"           , "Font used for drawing this label"                              , eCSSMode.kCSSMode_AnyGadget)]
    public Graphics.FontTTF Font { get; set; }
    [CSS("min_spacing"    , "The minimum amount of space between the source and item name"  , eCSSMode.kCSSMode_AnyGadget)]
    public int MinSpacing { get; set; }

    public RoomEditor_LayerItemLabel() : base("layer_item_label")
    {
      MinSpacing = 10;
      StyleName = "layercontents_label";

      OnRender += LayerItemLabel_Render;
      // Reparenting may move the label into another tree, whose column widths must then be
      // recomputed.
      OnSetParent += (_newparent) => RequestUpdateLabelWidths(FindParentTree(_newparent));
    }

    /// <summary>
    /// Changes the label text to match the item's name, sprite name, and object name
    /// </summary>
    public override void BindModelObject(IChangeable _obj)
    {
      BoundItem = _obj as GMRItem;
      UpdateLabel();
      base.BindModelObject(_obj);
    }

    private GMRItem BoundItem
    {
      get { return m_boundItem; }
      set
      {
        if (m_boundItem != value)
        {
          if (m_boundItem != null)
          {
            m_boundItem.StopWatchingForChange(OnItemChanged);
          }

          m_boundItem = value;

          if (m_boundItem != null)
          {
            m_boundItem.StartWatchingForChange(OnItemChanged);
          }
        }
      }
    }

    private void OnItemChanged(object _sender, string _property)
    {
      if (_sender == BoundItem)
      {
        if (_property == "sprView" || _property == "spriteView" || _property == "objectView" || _property.Contains("name"))
        {
          UpdateLabel();
        }
      }
    }

    private TreeView FindParentTree(GUIBase _parent = null)
    {
      // Walks up from the given parent, or the current parent, to the nearest TreeView ancestor;
      // returns null if there is none.
      GUIBase start = _parent ?? base.parent;
      TreeView parent = null;
      for (; start != null && parent == null; start = start.parent)
      {
        parent = start as TreeView;
      }

      return parent;
    }

    private void UpdateLabel()
    {
      string itemname = "";
      string source = "";

      if (BoundItem != null)
      {
        itemname = BoundItem.name;

        GMRInstance instance = BoundItem as GMRInstance;
        if (instance != null)
        {
          source = instance.objectId != null ? instance.objectId.name : "";
        }
        else
        {
          GMRSpriteGraphic spriteGraph = BoundItem as GMRSpriteGraphic;
          if (spriteGraph != null)
          {
            source = spriteGraph.spriteId != null ? spriteGraph.spriteId.name : "";
          }
          else
          {
            GMRSequenceGraphic seqGraph = BoundItem as GMRSequenceGraphic;
            if (seqGraph != null)
            {
              source = seqGraph.sequenceId != null ? seqGraph.sequenceId.name : "";
            }
            else
            {
              GMRGraphic graph = BoundItem as GMRGraphic;
              if (graph != null)
              {
                source = graph.spriteId != null ? graph.spriteId.name : "";
              }
            }
          }
        }
      }

      // Remeasuring and the width request only happen when the text actually changed; the font
      // falls back to IDE.Font if no style set one.
      if (itemname != m_itemname || source != m_sourcename)
      {
        if (Font == null)
        {
          Font = IDE.Font;
        }

        float height;
        Font.MeasureString(source, out m_sourcenamewidth, out height);
        Font.MeasureString(itemname, out m_itemnamewidth, out height);

        // The height from the last measurement (the item name) becomes a minimum height,
        // reassigned only when it differs to avoid needless layout changes.
        if (Height == null || !Height.Equals(height, eGUIAlignmentMode.kGUIAlignmentMode_Minimum))
        {
          Height = new GUIAlignmentInput(height, eGUIAlignmentMode.kGUIAlignmentMode_Minimum);
        }

        m_itemname = itemname;
        m_sourcename = source;

        RequestUpdateLabelWidths(FindParentTree());
      }
    }

    private void LayerItemLabel_Render(TimeSpan _delta, rect _renderArea)
    {
      if (Font == null)
      {
        Font = IDE.Font;
      }

      // Both strings are drawn vertically centred in the render area and share the same left edge
      // plus offset.
      float y = (_renderArea.top + _renderArea.bottom) * 0.5f;
      TextEditor.TextRenderer.DrawText(m_sourcename, _renderArea.x,               y, Font, Graphics.eFontAlign.Left, Graphics.eFontAlign.Middle, ContentColour);
      TextEditor.TextRenderer.DrawText(m_itemname  , _renderArea.x + m_itemnameoffset, y, Font, Graphics.eFontAlign.Left, Graphics.eFontAlign.Middle, ContentColour);
    }

    private void RequestUpdateLabelWidths(TreeView _tree)
    {
      // Example: if ten labels in one tree change in the same frame, the first adds the callback
      // and the other nine find the tree already in the set.
      if (_tree != null && !ms_processcallbacks.Contains(_tree))
      {
        WindowManager.OnProcess += LayerItemLabel_ProcessUpdateLabelWidths;
        ms_processcallbacks.Add(_tree);
      }
    }

    private void LayerItemLabel_ProcessUpdateLabelWidths(TimeSpan _delta)
    {
      // The callback removes itself so it runs once per request; the tree is then found again from
      // this label, which may have been moved since.
      WindowManager.OnProcess.RemoveThis();
      TreeView contents = FindParentTree();
      if (contents != null)
      {
        ms_processcallbacks.Remove(contents);
        var nodes = contents.Nodes;

        float maxSource = 0, maxItem = 0;
        foreach (var n in nodes)
        {
          RoomEditor_LayerContentsNode node = n as RoomEditor_LayerContentsNode;
          RoomEditor_LayerItemLabel label = node != null ? node.Label : null;

          if (label != null)
          {
            maxSource = Math.Max(label.m_sourcenamewidth, maxSource);
            maxItem = Math.Max(label.m_itemnamewidth, maxItem);
          }
        }

        // Example: widest source 80, widest item 50, MinSpacing 10 gives offset 90 and width 140,
        // so every item name starts at x+90.
        float offset = maxSource + MinSpacing;
        float width = offset + maxItem;

        foreach (var n in nodes)
        {
          RoomEditor_LayerContentsNode node = n as RoomEditor_LayerContentsNode;
          RoomEditor_LayerItemLabel label = node != null ? node.Label : null;
          if (label != null)
          {
            // Width is reassigned only when it differs, keeping layout stable when nothing grew or
            // shrank.
            if (label.Width == null || !label.Width.Equals(width, eGUIAlignmentMode.kGUIAlignmentMode_Minimum))
            {
              label.Width = new GUIAlignmentInput(width, eGUIAlignmentMode.kGUIAlignmentMode_Minimum);
            }
            label.m_itemnameoffset = offset;
          }
        }

        // Offsets are read in LayerItemLabel_Render, so the whole tree is re-rendered to show
        // them.
        contents.RequireRender = true;
      }
      else
      {
        // When this label is no longer in a tree, the whole set is cleared so that no tree stays
        // blocked from future width requests.
        ms_processcallbacks.Clear();
      }
    }

    /// <summary>
    /// Layout loading, adding and saving are delegated to LayoutManager's generic helpers for this
    /// gadget type.
    /// </summary>
    public void Load(XmlElement _node)
    {
      LayoutManager.BasicLoad<RoomEditor_LayerItemLabel>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
      LayoutManager.BasicAddLayout<RoomEditor_LayerItemLabel>(this, _node, _instance, true);
    }

    public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
      return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
    }
  }
}
