/*
 * Edits the list of choices stored on an extension option through a tree of rows, each with a text
 * box and a remove button, plus one add button. Add, remove and rename run as UndoManager actions
 * that write the changed list back to m_option.listItems. Drag-reordering instead writes the
 * nodes' tags back directly. Update rebuilds every row from listItems; Setup wires up the handlers
 * and calls it once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

public class ListExtras : IExtrasHelper
{
    /// <summary>
    /// Snapshot of listItems taken by the last Update; the row handlers compare and index against
    /// it.
    /// </summary>
    private List<string> m_currentList;
    /// <summary>
    /// While true, Update only refreshes m_currentList and leaves the rows alone; ReplaceItem sets
    /// it around its write so that an Update reached during that write keeps the existing rows.
    /// </summary>
    private bool m_ignoreUpdate;
    private Button m_add;
    private TreeView m_tree;
    private GMExtensionOption m_option;
    private IWindowInterface m_interface;
    public void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option)
    {
        m_tree = _root.FindGadget<TreeView>("tree");
        m_tree.RootNode.DefaultInsetMargin = new GUIAlignmentInput(0f, eGUIAlignmentMode.Percentage);
        m_tree.RootNode.TreeLineInsetMargin = new GUIAlignmentInput(0f, eGUIAlignmentMode.Percentage);
        m_tree.OnNodeDropCompleted.DoEveryTime(NodeReordered);
        m_add = _root.FindGadget<Button>("btn_add");
        m_option = _option;
        m_interface = _interface;
        m_add.OnButtonClick.DoEveryTime(AddListItem);
        Update();
    }

    private void NodeReordered(TreeViewNode _gadgetDropped, TreeViewNode _newParent, int _newIndex)
    {
        // Rebuilds the list from each node's Tag in the current tree order, so the tags must match
        // the shown text; the rename handler keeps them up to date.
        m_option.listItems = m_tree.Nodes.Select((TreeViewNode x) => (string)x.Tag).ToList();
    }

    private void SetUndoContext()
    {
        if (m_interface.Owner is IProvideIDE owner)
        {
            UndoManager.SetContext(owner);
        }
    }

    private void AddListItem()
    {
        // A null list is replaced by a new one. New names count from the current length: with two
        // items, the added one is "Item 2".
        List<string> items = m_option.listItems ?? new List<string>();
        UndoManager.DoUndoableAction("Add list option", m_option, delegate
        {
            items.Add("Item " + items.Count);
            m_option.listItems = items;
        });
    }

    private void RemoveItem(int _index)
    {
        List<string> items = m_option.listItems;
        if (items != null)
        {
            UndoManager.DoUndoableAction("Remove list option", m_option, delegate
            {
                // _index is the row position captured when Update built the rows.
                items.RemoveAt(_index);
                m_option.listItems = items;
            });
        }
    }

    private void ReplaceItem(int _index, string _new)
    {
        List<string> items = m_option.listItems;
        if (items != null)
        {
            // Points the undo manager at the owning IDE, when the window's owner is one, before
            // the rename is recorded.
            SetUndoContext();
            UndoManager.DoUndoableAction("Rename list option", m_option, delegate
            {
                m_ignoreUpdate = true;
                // Removing and then inserting at the same index keeps the renamed item in its
                // position.
                items.RemoveAt(_index);
                items.Insert(_index, _new);
                m_option.listItems = items;
                m_ignoreUpdate = false;
            });
        }
    }

    public void Update()
    {
        m_currentList = m_option.listItems;
        if (!m_ignoreUpdate)
        {
            // Moves focus to the tree before the rows are removed, so focus is not left on a text
            // box that is about to be discarded; this happens only while the tree's window is
            // active.
            if (m_interface.ActiveWindow == m_tree.GetParentWindow())
            {
                m_interface.SetFocus(m_tree, false);
            }
            m_tree.RemoveAllNodes();
            if (m_currentList != null && m_currentList.Count > 0)
            {
                for (int i = 0; i < m_currentList.Count; i++)
                {
                    IList<IGadget> layout = m_interface.CreateLayout("ExtensionEditor_Option_List_Item");
                    // Each row needs a layout with exactly one root gadget. Otherwise the error is
                    // logged and no further rows are added, but the rows built so far stay.
                    if (layout == null || layout.Count != 1)
                    {
                        YYDebug.BreakDebugger();
                        Log.WriteLine(eLog.Critical, "No layout ExtensionEditor_Option_List_Item");
                        break;
                    }
                    GUIBase gUIBase = layout[0] as GUIBase;
                    TextBox textBox = gUIBase.FindGadget<TextBox>("textbox");
                    Button button = gUIBase.FindGadget<Button>("btn_remove");
                    TreeViewNode node = new TreeViewNode(gUIBase, "treeViewNode", "treeviewnode_panel")
                    {
                        StyleName = "extension_options_list_tree_node"
                    };
                    // The expand/collapse control is removed, since list rows have no children.
                    node.ExpandCollapseNode.RemoveFromParent();
                    m_tree.AddNode(node);
                    // Copies the loop counter so that each row's handlers keep their own index.
                    int index = i;
                    textBox.Text = m_currentList[i];
                    node.Tag = m_currentList[i];
                    textBox.OnInputComplete.DoEveryTime(delegate(string _value)
                    {
                        // Only changed text triggers a rename, so confirming unchanged text adds
                        // no undo step.
                        if (_value != m_currentList[index])
                        {
                            ReplaceItem(index, _value);
                            node.Tag = _value;
                        }
                    });
                    button.OnButtonClick.DoEveryTime(delegate
                    {
                        RemoveItem(index);
                    });
                }
            }
        }
    }
}
