/*
 * Gadget bound to one tree node: its key presses and focus acceptance go to that node's handlers,
 * it accepts flow only while the node has children, and it can select the node in a given tree.
 */
using System.Linq;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets;

internal class ExpandCollapseThumb : FlowGadget
{
    private readonly TreeViewNode m_node;

    public override bool AcceptsFlow => m_node.Nodes.Any();

    public ExpandCollapseThumb(TreeViewNode _node, string _type) : base(_type)
    {
        m_node = _node;
        OnKeyDown.DoEveryTime(m_node.Flow_OnKeyDown);
        OnFocusAccept.DoEveryTime(m_node.AcceptFlow);
    }

    public void HighlightNodeOnTree(TreeView _tree)
    {
        if (_tree != null)
            _tree.SelectNode(m_node, false, true);
    }
}
