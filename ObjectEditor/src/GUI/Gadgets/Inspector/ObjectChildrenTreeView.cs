/*
 * Shows a GameMaker-style object's child objects as a tree, recursively placing each child's own
 * children beneath it, and keeps branches that were expanded still open across rebuilds. Each
 * node's Tag holds its object. Double-clicking a node runs the "open_object_editor" command on
 * that object. A single context menu, created the first time children are added, detaches the
 * selected children from their parent through the undo manager and then rebuilds the tree from the
 * last object passed to Populate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.IDE;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class ObjectChildrenTreeView : TreeView
    {
        /// <summary>
        /// Shared by every child node; created on first use in AddChildList and destroyed in
        /// Destroy.
        /// </summary>
        ContextMenu		m_childItemMenu = null;
        /// <summary>
        /// Last object given to Populate; RemoveChildClick rebuilds from it.
        /// </summary>
        GMObject        m_objectId = null;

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

            // Expansion is remembered by object, not node, because RemoveAllNodes discards the old
            // nodes; for example, if child B was expanded and is still a child after the rebuild,
            // its new node is expanded again.
            HashSet<GMObject> expandedNodes = new HashSet<GMObject>();
            TreeView.VisitNodes(RootNode, (TreeViewNode _node) =>
            {
                if (_node.Expanded && _node.Tag is GMObject)
                {
                    expandedNodes.Add(_node.Tag as GMObject);
                }
            });

            // Runs before the null check, so Populate(null) leaves an empty tree.
            RemoveAllNodes();

            if (_object == null)
            {
                return;
            }

            List<GMObject> childObjects = _object.adapter<GMObjectAdapter>().RetrieveChildren(false);

            if (childObjects != null)
            {
                AddChildList(null, childObjects);
            }

            TreeView.VisitNodes(RootNode, (TreeViewNode _node) =>
            {
                if (_node.Tag is GMObject && expandedNodes.Contains(_node.Tag as GMObject))
                {
                    _node.Expand();
                }
            });
        }

        void AddChildList(TreeViewNode _parentNode, List<GMObject> _childList)
        {
            if (m_childItemMenu == null)
            {
                m_childItemMenu = new ContextMenu();

                // already localized
                MenuEntry removeChildEntry = m_childItemMenu.AddLocalisedEntry("ObjectEditor_RemoveChildTooltip", new ButtonClick(RemoveChildClick));
                // Re-evaluated each time the menu becomes active, so the remove entry is enabled
                // only when every currently selected object belongs to the current project.
                m_childItemMenu.OnActiveStateChange.DoEveryTime((bool _active) =>
                {
                    if (_active)
                    {
                        IEnumerable<GMObject> objects = SelectedNodes.Select((TreeViewNode _node) => { return _node.Tag as GMObject; });
                        removeChildEntry.Active = objects.All((GMObject _obj) => { return _obj.project == ProjectInfo.Current; });
                    }
                });
            }

            foreach (GMObject childObject in _childList)
            {
                IList<IGadget> gadgets = LayoutManager.CreateLayout("ChildList_Item");

                GMObject capture = childObject;

                // On a failed layout or null child this logs, asserts and returns, so the items
                // after it in this list are not added.
                if (gadgets == null || gadgets.Count == 0 || capture == null)
                {
                    SolbeTec.Core.Utils.Log.WriteLine(eLog.Critical, "Cannot show child item in object editor parent dialog, ChildList_Item");
					YYDebug.Assert(false, "Cannot show child item in object editor parent dialog, ChildList_Item");
                    return;
                }

                // The first gadget of the item layout becomes the node's visual, bound to the
                // child object.
                GUIBase iconGadget = gadgets[0] as GUIBase;
				iconGadget.BindModelObject(capture);

                TreeViewNode newNode = AddNode(iconGadget, _parentNode, -1);
                newNode.Tag = childObject;

                newNode.OnMouseLeftDoubleClick.DoEveryTime((float _x, float _y, eMouseButtons _buttons) =>
                {
                    OnChildDoubleClick(newNode);
                });

                // The same menu instance is attached to every node.
                m_childItemMenu.AttachToGadget(newNode, true);

                // Recursing here nests each child's children under its node, so the tree depth
                // matches the hierarchy depth.
                List<GMObject> grandchildren = childObject.adapter<GMObjectAdapter>().RetrieveChildren(false);

                if (grandchildren != null)
                {
                    AddChildList(newNode, grandchildren);
                }
            }
        }

        void OnChildDoubleClick(TreeViewNode _node)
        {
            if (_node.Tag is GMObject)
            {
                GMObject childObject = (GMObject)_node.Tag;
                Command.execute("open_object_editor", new List<ResourceBase>() { childObject });
			}
        }

        void RemoveChildClick()
        {
            List<TreeViewNode> selectedNodes = SelectedNodes;
            bool needsUpdate = false;
            if (selectedNodes != null)
            {
                foreach (TreeViewNode node in selectedNodes)
                {
                    GMObject child = (GMObject)node.Tag;
                    if (child != null && child.parentObjectId != null)
                    {
                        // Each detached child is recorded as its own undoable action that clears
                        // parentObjectId.
                        UndoManager.DoUndoableAction("Remove child object", child, () => { child.parentObjectId = null; }, null);
                        needsUpdate = true;
                    }
                }
            }

            // Rebuilds only when a child was detached; Populate restores the expanded branches.
            if (needsUpdate)
            {
                // update list
                Populate(m_objectId);
            }

            // Gives focus back to the tree after the menu action.
            WindowManager.SetActiveGadget(this);
        }
    }
}
