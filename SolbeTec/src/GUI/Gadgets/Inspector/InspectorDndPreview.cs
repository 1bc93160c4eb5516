/*
 * Shows a read-only, indented listing of drag-and-drop action nodes in the inspector.
 * SetSourceNodes flattens the node tree depth first into NodeData rows, each holding story text,
 * icon, depth and colour. It hands the list to the data list box, which creates ItemGadget rows
 * and fills them through InitItemGadget. Colours, opacities and indentation come from the styles
 * applied to a NodeStyle in the constructor.
 */
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI.Styles;
using System.Collections.Generic;
using System;
namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorDndPreview : DataListBox<InspectorDndPreview.NodeData>
{
  class NodeStyle
  {
    [CSS("line_opacity", "the opacity of the line", eCSSMode.Style)]
    public int LineOpacity { get; set; }

    [CSS("selected_opacity_modifier", "the opacity modifier when selected", eCSSMode.Style)]
    public int SelectedOpacityModifier { get; set; }

    [CSS("first_indent", "the indentation size in pixels of the first indentation level", eCSSMode.Style)]
    public GUIMeasurement FirstIndentSize { get; set; }
    [CSS("indent_size", "the indentation size in pixels", eCSSMode.Style)]
    public GUIMeasurement IndentSize { get; set; }

    [CSS("applyto_color", "the color to use when the node is not applying to itself", eCSSMode.Style)]
    public Colour ApplyToColor { get; set; }

    [CSS("breakpoint_color", "the color to use when the node has a breakpoint", eCSSMode.Style)]
    public Colour BreakpointColor { get; set; }

    [CSS("chain_color_true", "the true chain color when in the chain of a condition that evaluated to true", eCSSMode.Style)]
    public Colour TrueChainColor { get; set; }

    [CSS("chain_color_false", "the false chain color when in the chain of a condition that evaluated to false", eCSSMode.Style)]
    public Colour FalseChainColor { get; set; }
  }

  public class NodeData
  {
    public string StoryText;
    public string IconFile;
    public int IndentLevel;
    public Colour NodeColour;
    public bool Disabled;

    public NodeData(string _storyText, string _iconFile, int _indent, bool _disabled = false, Colour _nodeColour = null)
    {
      StoryText = _storyText;
      IconFile = _iconFile;
      IndentLevel = _indent;
      Disabled = _disabled;
      // A null colour falls back to opaque-less black; the alpha is recomputed for each row in
      // InitItemGadget anyway.
      NodeColour = _nodeColour ?? Colour.NOALPHA_Black;
    }
  }

  #region variables

  private List<NodeData> m_nodeList;
  private NodeStyle m_style;

  #endregion Variables

  public InspectorDndPreview()
      : base(false)
  {
    m_style = new NodeStyle();
    StyleManager.Set(m_style, "dnd_story_entry");
    StyleManager.Set(m_style, "dnd_workspace");
    AllowSelection = false;
  }

  class ItemGadget : Grid
  {
    public Image m_image;
    public Label m_label;

    public ItemGadget()
        : base()
    {
      StyleName = "ins_dnd_story_grid";
      m_image = new Image();
      m_image.StyleName = "ins_dnd_story_icon";
      AddChildGadget(m_image, 0, 0, 1, 1);
      m_label = new Label();
      m_label.StyleName = "ins_dnd_story_label";
      AddChildGadget(m_label, 0, 1, 1, 1);
    }
  }

  protected override int RowHeight()
  {
    // Rows are 24 pixels scaled by the DPI factor; for example, a factor of 2 gives 48.
    return (int)(24 * DPIPixelToScreenConversion);
  }

  protected override GUIBase CreateItemGadget()
  {
    ItemGadget item = new ItemGadget();
    return item;
  }

  protected override void InitItemGadget(GUIBase _gadget, NodeData _item, bool _itemNewThisTime)
  {
    // A gadget that is not an ItemGadget, or a null item, is left untouched.
    ItemGadget itemGadget = _gadget as ItemGadget;

    if (itemGadget == null)
    {
      return;
    }

    NodeData nodeData = _item;

    if (nodeData == null)
    {
      return;
    }

    // Alpha is the product of the two style opacities, capped at 255; for example, 100 and 2 give
    // 200, while 100 and 3 give 255.
    int alpha = Math.Min(255, m_style.LineOpacity * m_style.SelectedOpacityModifier);
    // The indent is the first indent plus one indent size per level; with 8 and 16 pixels, level 2
    // starts at 8 + 16 * 2 = 40 pixels.
    float indent = m_style.FirstIndentSize.ToPixels(this) + m_style.IndentSize.ToPixels(this) * nodeData.IndentLevel;

    itemGadget.m_label.Caption = nodeData.StoryText;
    itemGadget.m_label.Left = new GUIMeasurement(indent, eGUIMeasurementMode.Pixel);
    itemGadget.m_image.ImagePath = nodeData.IconFile;

    Colour nodeColour = nodeData.NodeColour;
    if (nodeData.Disabled)
    {
      // A disabled node keeps a third of the alpha, so 200 becomes 66.
      alpha = (int)(alpha * 0.33f);
    }
    itemGadget.GridCells[0].ContentColour = new Colour(nodeColour.red, nodeColour.green, nodeColour.blue, alpha);
    // Cell 1 gets a quarter of cell 0's alpha, so 200 gives 50 and a disabled 66 gives 16.
    alpha = (int)(alpha * 0.25f);
    itemGadget.GridCells[1].ContentColour = new Colour(nodeColour.red, nodeColour.green, nodeColour.blue, alpha);
  }

  public void SetSourceNodes(IList<DnDNode> nodes)
  {
    // SourceList is reassigned only when nodes is non-null; a null input just leaves m_nodeList
    // empty.
    m_nodeList = new List<NodeData>();
    if (nodes == null)
    {
      return;
    }

    BuildNodeList(nodes, m_nodeList, 0);
    SourceList = m_nodeList;
  }

  private void BuildNodeList(IList<DnDNode> nodes, List<NodeData> _nodeList, int _indent)
  {
    if (nodes == null)
    {
      return;
    }

    // Depth first: each node is added before its children, which follow one indent deeper, so the
    // flat list reads in tree order.
    foreach (DnDNode node in nodes)
    {
      string story = node.GetStory();
      if (node.DisableOutput)
      {
        // Disabled nodes get a localised suffix in their text, and InitItemGadget also dims them.
        story += " " + Core.Utils.Language.GetString("GMLVisualModule_NodeDisabled");
      }
      string icon = node.Action.Definition.ImageFileName;

      Colour colour = GetNodeColor(node);
      NodeData data = new NodeData(story, icon, _indent, node.DisableOutput, colour);
      _nodeList.Add(data);

      BuildNodeList(node.Children, _nodeList, _indent + 1);
    }
  }

  private Colour GetNodeColor(DnDNode _node)
  {
    // Colour priority: a breakpoint, then an action not applied to self, then a true chain, then a
    // false chain, and last the node's own styling colour.
    if (_node.HasBreakpoint)
    {
      return new Colour(m_style.BreakpointColor);
    }

    if (!_node.ApplyTo.AppliesToSelf)
    {
      return new Colour(m_style.ApplyToColor);
    }

    if (_node.ActionType.HasFlag(eActionType.TRUE_CHAIN))
    {
      return new Colour(m_style.TrueChainColor);
    }

    if (_node.ActionType.HasFlag(eActionType.FALSE_CHAIN))
    {
      return new Colour(m_style.FalseChainColor);
    }

    return new Colour(_node.Styling.Color);
  }
}
