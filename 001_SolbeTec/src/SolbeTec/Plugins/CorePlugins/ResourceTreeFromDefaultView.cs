/*
 * Builds a popup tree of the resources that appear in a default resource view but have no node in
 * a current view, and lets the user pick one by double-click. ShowPopup stores the pick callback
 * and opens the popup. RefreshPopup records both views and queues two jobs: removing the previous
 * tree's top nodes, and copying the default view's top-level folders. TickPopupWorker then runs on
 * each WindowManager pre-process tick, first clearing, then copying in batches, until both stacks
 * are empty. Closing the popup unsubscribes the tick and discards any pending work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins
{
    internal class ResourceTreeFromDefaultView
    {
        private PopupWindow m_popupWindow;
        private Image m_busyIcon;
        private Label m_noResourceToAddLabel;
        private ResourceTreeView m_treeView;
        private ResourceTreeView m_defaultView;
        private ResourceTreeView m_currentView;
        /// <summary>
        /// Top-level folder nodes from the default view still waiting to be copied; popped
        /// last-pushed-first.
        /// </summary>
        private Stack<TreeViewNode> m_nodeStack = new Stack<TreeViewNode>();
        /// <summary>
        /// Top nodes of the previously built tree that must be removed before any copying starts.
        /// </summary>
        private Stack<TreeViewNode> m_clearStack = new Stack<TreeViewNode>();
        private Action<GMResource_Controller> m_selectAction;
        /// <summary>
        /// Counts every node AddNewNode creates during one tick, nested ones included, so the
        /// per-tick budget is only checked between top-level folders and one large folder can
        /// overshoot it.
        /// </summary>
        private int m_nodesAdded;
        private const int kMinNodesPerTick = 100;
        public ResourceTreeFromDefaultView()
        {
            m_popupWindow = new PopupWindow();
            m_popupWindow.StyleName = "notification_popup";

            m_busyIcon = new Image();
            m_busyIcon.AnimatedImagePath = new AnimatedImageInfo { filepath = "Progress_Bar/save_spinner_atlas.png", imagesPerRow = 3, totalImages = 9, frameSize = new ipoint(40, 40) };
            m_popupWindow.AddChildGadget(m_busyIcon, true);
            
            m_treeView = new ResourceTreeView(null);
            m_treeView.ShowTreeLines = true;
            m_popupWindow.AddChildGadget(m_treeView, true);

            m_noResourceToAddLabel = new Label();
            m_noResourceToAddLabel.LocalisationCaption = "No_Resources_To_Add";
            m_popupWindow.AddChildGadget(m_noResourceToAddLabel, true);

            // A closed popup stops building, so the tick handler is detached and queued nodes are
            // dropped; the next RefreshPopup rebuilds from scratch.
            m_popupWindow.OnActiveStateChange += (_bActive) =>
            {
                if (!_bActive)
                {
                    WindowManager.OnPreProcess -= TickPopupWorker;
                    m_nodeStack.Clear();
                    m_clearStack.Clear();
                }
            };
        }

        #region Public Interface

        internal void ShowPopup(Action<GMResource_Controller> _onSelect)
        {
            m_selectAction = _onSelect;
            m_popupWindow.ActivateAtMouse(null, true, -1);
        }

        internal void RefreshPopup(ResourceTreeView _defaultView, ResourceTreeView _currentView)
        {
            // A missing view, or the same view passed twice, returns early and leaves the existing
            // tree and render flags untouched.
            if (_defaultView == null || _currentView == null)
                return;

            if (_defaultView == _currentView)
                return;

            m_defaultView = _defaultView;
            m_currentView = _currentView;
            RefreshPopupWorker();
        }

        internal void RemovedFromView(List<TreeViewNode> _selectedNodes)
        {
        }

        internal void CancelRefresh()
        {
            if (m_popupWindow != null)
                m_popupWindow.DeactivatePopup();
        }

        private void RefreshPopupWorker()
        {
            // Detaching first keeps a refresh during a running build from subscribing the handler
            // twice; fresh stacks drop that build's pending nodes.
            WindowManager.OnPreProcess -= TickPopupWorker;
            m_nodeStack = new Stack<TreeViewNode>();
            m_clearStack = new Stack<TreeViewNode>();

            foreach (var node in m_treeView.Nodes)
            {
                m_clearStack.Push(node);
            }

            foreach (var node in m_defaultView.Nodes)
            {
                // Only folder-tagged top nodes are queued, and sprite, tileset and background
                // folders are skipped entirely.
                var folder = node.Tag as GMFolder_Controller;
                if(folder != null)
                {
                    switch (ResourceHelper.GetTypeFromModelName(folder.filterType))
                    {
                        case eResource.Sprite:
                        case eResource.TileSet:
                        case eResource.Background:
                            continue;
                    }

                    m_nodeStack.Push(node);
                }
            }

            // With no qualifying folders no tick is scheduled, so the old tree is neither cleared
            // nor replaced.
            if(m_nodeStack.Count() > 0)
            {
                m_busyIcon.AllowRender = true;
                m_treeView.AllowRender = false;
                m_noResourceToAddLabel.AllowRender = false;
                WindowManager.OnPreProcess += TickPopupWorker;
            }
        }

        private void TickPopupWorker(TimeSpan _delta)
        {
            var count = 0;
            // The clearing budget is weighted by the resource count of each removed folder's type
            // rather than by nodes: with types holding 100 and 200 resources, count reaches 100,
            // then 300, and the loop stops after two pops.
            while (m_clearStack.Count > 0 && count < 250)
            {
                var node = m_clearStack.Pop();
                var filter = (node.Tag as GMFolder_Controller).filterType;
                var resourceType = ResourceHelper.GetTypeFromModelName(filter);
                m_treeView.RootNode.RemoveNode(node);
                node.Destroy();
                count += ResourceManager.GetResourceCount(resourceType);
                // After the last queued top node is gone, the rest of the tree is reset in one
                // call.
                if (m_clearStack.Count == 0)
                {
                    m_treeView.ClearTreeView();
                }
            }

            // Copying only starts on a tick where no clearing work was counted, so at least one
            // tick separates a counted clear from the first copy.
            if (m_clearStack.Count > 0 || count > 0)
            {
                return;
            }

            m_nodesAdded = 0;
            while (m_nodeStack.Count > 0 && m_nodesAdded < kMinNodesPerTick)
            {
                var node = m_nodeStack.Pop();
                var folder = node.Tag as GMFolder_Controller;
                var newNode = AddNewNode(folder, Language.GetString(folder.localisedFolderName), m_treeView.RootNode);
                // A copied folder is kept only if something under it was copied; otherwise it is
                // removed again.
                var childrenAdded = AddChildNodes(node, newNode);
                if (!childrenAdded)
                {
                    m_treeView.RemoveNode(newNode);
                }
            }

            // Once every folder is processed, the spinner gives way to the tree, and the
            // empty-state label shows only when nothing was copied.
            if (m_nodeStack.Count() == 0)
            {
                m_busyIcon.AllowRender = false;
                m_treeView.AllowRender = true;
                m_noResourceToAddLabel.AllowRender = m_treeView.Nodes.Count == 0;
                WindowManager.OnPreProcess -= TickPopupWorker;
            }
        }

        /// <summary>
        /// Attached to every created node; double-clicking a folder only closes the popup, while a
        /// resource is passed to the callback and dropped from the tree first.
        /// </summary>
        private void OnNodeDoubleClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if(m_selectAction != null && m_treeView.SelectedNode != null)
            {
                var resource = m_treeView.SelectedNode.Tag as GMResource_Controller;
                if(resource != null)
                {
                    m_selectAction?.Invoke(resource);
                    m_treeView.RemoveNode(m_treeView.SelectedNode);
                }
            }

            m_popupWindow.DeactivatePopup();
        }

        #endregion Public Interface

        #region Private Interface

        /// <summary>
        /// Recursively copies the children of _srcNode under _parentNode. Source folders with no
        /// children are skipped, and copied folders that end up empty are removed. Plain resources
        /// are copied only when m_currentView has no node tagged with them. The return value tells
        /// the caller whether _parentNode ended with any children.
        /// </summary>
        private bool AddChildNodes(TreeViewNode _srcNode, TreeViewNode _parentNode)
        {
            foreach(var childNode in _srcNode.Nodes)
            {
                var resource = childNode.Tag as GMResource_Controller;
                if (resource != null)
                {
                    bool result = false;
                    string name = "";
                    var folder = resource as GMFolder_Controller;
                    if(folder != null)
                    {
                        result = childNode.Nodes.Count > 0;
                        name = folder.folderName;
                    }
                    else
                    {
                        result = m_currentView.FindNodeFromTag(resource) == null;
                        name = resource.name;
                    }
                    
                    if(result)
                    {
                        var newNode = AddNewNode(resource, name, _parentNode);
                        if(folder != null && !AddChildNodes(childNode, newNode))
                        {
                            m_treeView.RemoveNode(newNode);
                        }
                    }
                }
            }

            return _parentNode.Nodes.Count > 0;
        }

        private TreeViewNode AddNewNode(GMResource_Controller _resource, string _caption, TreeViewNode _parentNode)
        {
            string icon;
            // Folders get an empty icon path; other resources look up their icon from their model
            // name.
            if(_resource as GMFolder_Controller != null)
            {
                icon = "";
            }
            else
            {
                icon = ResourceHelper.GetIconFilePathFromModelName(_resource.modelName);
            }
            var node = new ResourceTreeViewNode(m_treeView.TreeNodeScale, _caption, _resource, icon, "resourceTreeViewNode", _parentNode);
            node.OnMouseLeftDoubleClick += OnNodeDoubleClicked;
            m_treeView.AddNode(node, _parentNode, -1);
            m_nodesAdded++;
            return node;
        }

        #endregion Private Interface
    }
}
