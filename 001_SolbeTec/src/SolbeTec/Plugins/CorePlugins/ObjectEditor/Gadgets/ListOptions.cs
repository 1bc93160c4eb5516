/*
 * Edits the string list held in a property's listItems through a tree of rows, one per item, each
 * with a text box and a remove button. Setup wires the tree and add button and builds the rows
 * through Update. Add, rename and remove never edit the stored list in place: each builds a copy
 * and assigns it inside an undoable action. Dragging rows re-reads node tags in tree order and
 * assigns that list directly. Rows capture their index when built, so the tree must be rebuilt by
 * Update after the list changes for those indexes to stay correct.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.IDE;
using SolbeTec.Info;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    class ListOptions : IOptionsHelper
    {
        private List<string> m_currentList;

        private bool m_ignoreUpdate;

        private Button m_add;
        private TreeView m_tree; 
        private GMObjectProperty_Controller m_property;
        private IWindowInterface m_interface;
        /// <summary>
        /// Inset margins are set to zero on the root node so rows sit flush; the final Update call
        /// fills the tree from the current list.
        /// </summary>
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _property)
        {
            m_tree = _root.FindGadget<TreeView>("tree");
            m_tree.RootNode.DefaultInsetMargin = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
            m_tree.RootNode.TreeLineInsetMargin = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
            m_tree.OnNodeDropCompleted += NodeReordered;
            m_add = _root.FindGadget<Button>("btn_add");

            m_property = _property;
            m_interface = _interface;
           
            m_add.OnButtonClick += AddListItem;

            Update();
        }

        /// <summary>
        /// Each node's Tag holds that row's string, kept current by the rename handler, so reading
        /// tags in the tree's new order gives the reordered list. The selected-nodes argument is
        /// not used.
        /// </summary>
        private void NodeReordered(List<TreeViewNode> _gadgetsselected)
        {
            //go through all the items in the treeview and check the names/labels assigned
            List<string> newList = new List<string>();
            foreach (TreeViewNode node in m_tree.Nodes)
            {
                newList.Add((string)node.Tag);
            }

            m_property.listItems = newList;
        }

        private void AddListItem()
        {
            // A copy of the existing list is changed before the undoable action runs, so the
            // property receives a new list instance.
            List<string> list = m_property.listItems != null ? new List<string>(m_property.listItems) : new List<string>(4);
            // The number is the count before adding, and the text keeps its quote marks: with two
            // items the new entry is "Item 2" inside literal quotes.
            list.Add("\"Item " + list.Count + "\"");
            
            UndoManager.DoUndoableAction("Add list option", m_property, () =>
            {
                m_property.listItems = list;
            }, null);
        }

        /// <summary>
        /// Does nothing when there is no list. The index is the one captured when the row was
        /// built; an index past the end makes RemoveAt throw ArgumentOutOfRangeException before any
        /// undo action is recorded.
        /// </summary>
        private void RemoveItem(int _index)
        {
            List<string> list = m_property.listItems;
            if (list == null) return;

            list = new List<string>(list);
            list.RemoveAt(_index);
            UndoManager.DoUndoableAction("Remove list option",m_property, () =>
            {
                m_property.listItems = list;
            },null);
        }

        private void ReplaceItem(int _index, string _new)
        {
            List<string> list = m_property.listItems;
            if (list == null) return;

            // RemoveAt followed by Insert at the same index replaces one entry, e.g. ["a","b","c"]
            // with index 1 and "x" becomes ["a","x","c"].
            list = new List<string>(list);
            list.RemoveAt(_index);
            list.Insert(_index, _new);

            UndoManager.DoUndoableAction("Rename list option", m_property, () =>
            {
                // If assigning listItems leads to Update being called synchronously, this flag
                // lets Update refresh m_currentList without rebuilding the rows, so the text box
                // the rename came from is not torn down.
                m_ignoreUpdate = true;
                m_property.listItems = list;
                m_ignoreUpdate = false;
            }, null);
        }

        public void Update()
        {
            m_currentList = m_property.listItems;

            // m_currentList is refreshed before this check, so rename handlers compare against the
            // newest list even when the rebuild is skipped.
            if (m_ignoreUpdate) return;

            //save state and unfocus
            bool hasFocus = m_interface.ActiveWindow == m_tree.GetParentWindow();

            // Whether the tree's window was active is read before clearing, and focus is handed
            // back to the tree afterwards.
            m_tree.RemoveAllNodes();

            //restore state
            if (hasFocus)
            {
                m_interface.SetFocus(m_tree);
            }

            if (m_currentList != null && m_currentList.Count > 0)
            {
                for (int i = 0; i < m_currentList.Count; i++)
                {
                    IList<IGadget> listRet = m_interface.CreateLayout("PropertyOptions_List_Item");
                    // A missing or multi-gadget layout stops the rebuild; rows already added stay
                    // and the rest are absent.
                    if(listRet == null || listRet.Count != 1)
                    {
                        YYDebug.BreakDebugger();
                        Log.WriteLine(eLog.Critical, "No layout PropertyOptions_List_Item");
                        return;
                    }

                    GUIBase root = listRet[0] as GUIBase;

                    TextBox txtBox = root.FindGadget<TextBox>("textbox");
                    Button btnRemove = root.FindGadget<Button>("btn_remove");

                    //create a TreeViewNode and put the contents of root in it, 
                    //add it back to the main treeview and unbind root's 
                    //parent from the node so the contents isn't removed
                    TreeViewNode node = new TreeViewNode(root, "treeViewNode", "treeviewnode_panel");
                    node.StyleName = "object_properties_list_tree_node";

                    //remove the expand/collapse button
                    node.ExpandCollapseNode.RemoveFromParent();

                    m_tree.AddNode(node, null, -1);

                    // A per-iteration copy is needed because the lambdas below capture variables,
                    // and a for loop's i is one shared variable: without the copy every row would
                    // see i's final value, equal to Count, and index past the end.
                    int index = i;

                    txtBox.Text = m_currentList[i];
                    node.Tag = m_currentList[i];
                    txtBox.OnInputComplete += (string _value) =>
                    {
                        // Unchanged text is ignored so leaving the box without editing records no
                        // undo step; the Tag is updated so a later reorder keeps the new text.
                        if (_value != m_currentList[index])
                        {
                            ReplaceItem(index, _value); //so the name keeps in line with what the value should be
                            node.Tag = _value;
                        }
                    };

                    btnRemove.OnButtonClick +=() =>
                    {
                        RemoveItem(index);
                    };
                }
            }
        }
    }
}
