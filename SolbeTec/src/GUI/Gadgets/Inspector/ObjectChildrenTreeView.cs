/*
 * A tree view of the children returned by the adapter's RetrieveChildren, nested through each
 * child's own children. Double-clicking opens the object editor, and a context menu entry clears
 * the parent of the selected children. Populate remembers which object nodes are expanded,
 * rebuilds the whole tree through the recursive AddChildList, then re-expands nodes tagged with
 * the same objects. RemoveChildClick calls Populate again after any change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class ObjectChildrenTreeView : TreeView
    {
        private ContextMenu m_childItemMenu;
        private GMObject    m_objectId;

        public ObjectChildrenTreeView()
        {
        }

        public override void Destroy()
        {
            base.Destroy();
            m_childItemMenu?.Destroy();
            m_childItemMenu = null;
        }

        public void Populate(GMObject _object)
        {
            m_objectId = _object;
            // Expansion is keyed by the GMObject tag, since the nodes themselves are recreated.
            HashSet<GMObject> expandedNodes = new HashSet<GMObject>();
            VisitNodes(RootNode, _node =>
            {
                if (_node.Expanded && _node.Tag is GMObject)
                    expandedNodes.Add((GMObject)_node.Tag);
            });

            RemoveAllNodes();

            // A null object leaves the tree empty.
            if (_object == null) return;

            List<GMObject> childList = _object.adapter<GMObjectAdapter>().RetrieveChildren(false);
            if (childList != null)
            {
                AddChildList(null, childList);
            }

            VisitNodes(RootNode, _node =>
            {
                if (_node.Tag is GMObject && expandedNodes.Contains((GMObject)_node.Tag))
                    _node.Expand();
            });
        }

        private void AddChildList(TreeViewNode _parentNode, List<GMObject> _childList)
        {
            // The menu is created once and shared by every node.
            if (m_childItemMenu == null)
            {
                m_childItemMenu = new ContextMenu();
                m_childItemMenu.AddLocalisedEntry("ObjectEditor_RemoveChildTooltip", RemoveChildClick);
            }

            foreach (GMObject obj in _childList)
            {
                IList<IGadget> childList = LayoutManager.CreateLayout("ChildList_Item");
                GMObject childObj = obj;
                // A failed layout logs and returns, which stops the remaining siblings at this
                // level as well.
                if (childList == null || childList.Count == 0 || childObj == null)
                {
                    Log.WriteLine(eLog.Critical, "Cannot show child item in object editor parent dialog, ChildList_Item");
                    YYDebug.Assert(false, "Cannot show child item in object editor parent dialog, ChildList_Item");
                    return;
                }

                GUIBase newGUI = childList[0] as GUIBase;
                newGUI.BindModelObject(childObj);
                TreeViewNode newNode = AddNode(newGUI, _parentNode);
                newNode.Tag = obj;
                // The lambda captures this iteration's node.
                newNode.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _buttons) => OnChildDoubleClick(newNode));
                m_childItemMenu.AttachToGadget(newNode, true);

                List<GMObject> subChildList = obj.adapter<GMObjectAdapter>().RetrieveChildren(false);
                if (subChildList != null)
                {
                    AddChildList(newNode, subChildList);
                }
            }
        }

        private void OnChildDoubleClick(TreeViewNode _node)
        {
            if (_node.Tag is GMObject)
            {
                GMObject childObj = (GMObject)_node.Tag;
                Command.execute("open_object_editor", new List<ResourceBase>() {childObj});
            }
        }

        private void RemoveChildClick()
        {
            List<TreeViewNode> nodeList = SelectedNodes; 
            bool changed = false;

            if (nodeList != null)
            {
                foreach (TreeViewNode node in nodeList)
                {
                    // Each selected child with a parent is cleared in its own undo action.
                    GMObject child = (GMObject)node.Tag;

                    if (child != null && child.parentObjectId != null)
                    {
                        UndoManager.DoUndoableAction("Remove child object", child, () =>
                        {
                            child.parentObjectId = null;
                        });

                        changed = true;
                    }
                }
            }

            // Rebuilds only if some parent was cleared, then focus returns to the tree either way.
            if (changed)
            {
                Populate(m_objectId);
            }

            WindowManager.SetActiveGadget(this);
        }
    }
}
