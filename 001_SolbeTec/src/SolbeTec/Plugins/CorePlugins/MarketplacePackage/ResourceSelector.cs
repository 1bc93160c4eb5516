using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage
{
    public class ResourceSelector
    {
        public delegate void ResultCallback(bool bOK);
        public delegate void ResourceRemovedCallback(List<TreeViewNode> _removedNodes);
        public delegate void ResourceAddedCallback(List<TreeViewNode> _removedNodes);

        public class ResPath
        {
            public GMResource_View Resource;        // NOTE: this one is null when coming in from opened project files
            public string ViewPathName;
            public Guid ResourceId;                 // from opened, it is a resource id; from unopened project files, it is guid to distinguish same resource name but in different directories
            public string ResourceType;
            public int OrderIndex;                  // order in which nodes were clicked/selected (destination tree)

            public string ResourcePath;             // Relative directory path to the resource

            public string ViewPath
            {
                get
                {
                    string viewPath = string.Empty;
                    // The parent folder part of the view path. For example "Sprites\Player\spr_a"
                    // gives "Sprites\Player"; a name with no backslash gives an empty string.
                    int index = ViewPathName.LastIndexOf('\\');

                    if (index != -1)
                        viewPath = ViewPathName.Substring(0, index);

                    return viewPath;
                }
            }

            public ResPath(GMResource_View _res, string _pathName)
            {
                Resource = _res;
                        ViewPathName = _pathName;
                // A null resource leaves ResourceId empty. The add and remove visitors treat such
                // entries as folders, not resources.
                ResourceId = (_res != null) ? _res.id : Guid.Empty;
            }

            public ResPath(Guid _resId, string _resourcePath, string _viewPath, string _resType)
            {
                Resource = null;

                string name = string.Empty;
                int index = _resourcePath.LastIndexOf('\\');

                // When there is no backslash, index is -1 and Substring(0) keeps the whole string.
                // For example resource path "rooms\rm_a\rm_a.yy" with view path "Rooms" gives
                // ViewPathName "Rooms\rm_a".
                name = _resourcePath.Substring(index + 1);
                name = RalvoVel.GetFileNameWithoutExtension(name);

                ViewPathName = _viewPath + "\\" + name;

                ResourceId = _resId;
                ResourcePath = _resourcePath;
                ResourceType = _resType;
            }

            // construct from opened project
            public ResPath(Guid _resId, string _resourcePath)
            {
                ResourceId = _resId;
                ViewPathName = _resourcePath;
                ResourcePath = string.Empty;
                ResourceType = string.Empty;
            }
        }

        private Window m_win;
        public Window Window { get { return m_win; } }

        private IWindowInterface m_windowMan;
        private ResourceSelectorTreeView m_sourceTree;
        private ResourceSelectorTreeView m_destTree;
        private Button m_addButton;
        private Button m_addAllButton;
        private Button m_removeButton;
        private Button m_removeAllButton;
        private CheckBox m_newProjectCheckbox;

        private string m_packageName;

        private GUIBase m_leftOverlay;
        private GUIBase m_rightOverlay;


        // Copy of resource set for toggling button/CheckBox state
        private Dictionary<Guid, ResPath> m_storedResourceSet;
        private Dictionary<Guid, ResPath> m_resourcesSet = new Dictionary<Guid, ResPath>();

        // The List representation of the resources
        private List<ResPath> m_resourcesList = new List<ResPath>();

        private bool m_bDuplicateNameCheck;
        private ResultCallback m_resultCallback;
        private ResourceRemovedCallback m_resourceRemoved;
        private ResourceAddedCallback m_resourceAdded;

        // source resources        
        private List<ResPath> m_sourceList;
        

        /// <summary>
        /// Create resource selector from a .layout window
        /// </summary>
        /// <param name="_layout"></param>
        /// <param name="_windowMan"></param>
        public ResourceSelector(string _layout, IWindowInterface _windowMan, string _packageName)
        {
            m_windowMan = _windowMan;
            m_packageName = _packageName;
            List<IGadget> roots = _windowMan.CreateLayout(_layout);

            // If the layout has no Window at its root, Initialise is not run and the gadget fields
            // stay null.
            if (roots != null && roots.Count > 0)
            {
                Window win = roots[0] as Window;
                if (win != null) {
                    Initialise(win);
                }
            }
        }

        /// <summary>
        /// Create resource selector within a new window
        /// </summary>
        /// <param name="_window">the window to add all the gadgets to</param>
        /// <param name="_windowMan">the window interface needed for creating layout</param>
        /// <param name="_noResourcesSelectedMsg">An optional message to display if no resources are selected and the ok Button is clicked. If this value is null, then no validation check will be performed.</param>
        public ResourceSelector(GUIBase _window, IWindowInterface _windowMan, string _noResourcesSelectedMsg = null)
        {
            m_windowMan = _windowMan;

            Initialise(_window, _noResourcesSelectedMsg);
        }

        private void Initialise(GUIBase _window, string _noResourcesSelectedMsg = null)
        {
            m_sourceTree = _window.FindGadget<ResourceSelectorTreeView>("source_treeview");
            m_destTree = _window.FindGadget<ResourceSelectorTreeView>("dest_treeview");

            m_addButton = _window.FindGadget<Button>("button_add");
            m_removeButton = _window.FindGadget<Button>("button_remove");

            m_addAllButton = _window.FindGadget<Button>("button_add_all");
            m_removeAllButton = _window.FindGadget<Button>("button_remove_all");

            Button ok_button = _window.FindGadget<Button>("ok_button");
            Button cancel_button = _window.FindGadget<Button>("cancel_button");

            m_addButton.OnButtonClick += AddResourceClick;
            m_removeButton.OnButtonClick += RemoveResourceClick;

            if (m_addAllButton != null)
                m_addAllButton.OnButtonClick += AddAllClick;
            
            if (m_removeAllButton != null)
                m_removeAllButton.OnButtonClick += RemoveAllClick;

            m_sourceTree.AcceptDraggedNodes = true;
            // Nodes dropped onto the source tree are removed from the selection, and nodes dropped
            // onto the destination are added.
            m_sourceTree.InitDragDrop(m_destTree, () => RemoveResourceClick());
            // Selecting in one tree clears the selection in the other, so Add and Remove only ever
            // apply to one side.
            m_sourceTree.OnSelectedNodesChanged += (List<TreeViewNode> _nodes) =>
            {
                m_destTree.SelectedNode = null;
                m_destTree.SelectedNodes.Clear();
                m_destTree.RequireRender = true;
                UpdateButtonStates();
                return;
            };

            m_destTree.AcceptDraggedNodes = true;
            m_destTree.InitDragDrop(m_sourceTree, () => AddResourceClick());
            m_destTree.OnSelectedNodesChanged += (List<TreeViewNode> _nodes) =>
            {
                m_sourceTree.SelectedNode = null;
                m_sourceTree.SelectedNodes.Clear();
                m_sourceTree.RequireRender = true;
                UpdateButtonStates();
                return;
            };

            if (ok_button != null)
            {
                // With "new project" checked, the empty-selection and duplicate-name checks are
                // skipped, since everything goes into a freshly created empty project.
                // ReturnResult is only reached if the project was actually created.
                ok_button.OnButtonClick += () =>
                {
                    bool resourcesSelected = m_resourcesList.Count > 0;
                    if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
                    {
                        SelectNewProject(m_packageName, 
                            (bool _bNewProjectCreated) => {
                                if (_bNewProjectCreated)
                                {
                                    ReturnResult(true); 
                                }
                            }
                        );
                    }
                    else if (_noResourcesSelectedMsg != null && !resourcesSelected)
                    {
                        ShowMessage(_noResourcesSelectedMsg);
                        return;
                    }
                    else
                    {
                        // When clashes are found, a dialog is shown and the selector stays open so
                        // the user can change the selection.
                        var hasDuplicateNames = DuplicateNameCheck();

                        if(hasDuplicateNames == false)
                            ReturnResult(true); 
                    }
                };
            }

            if (cancel_button != null)
            {
                cancel_button.OnButtonClick += () =>
                {
                    ReturnResult(false); 
                };
            }

            // If the window is destroyed from outside, any open message dialog is closed and the
            // caller gets a false result. After a normal ReturnResult this does nothing more.
            _window.OnDestroyed += (GUIBase _g) =>
            {
                if (m_msgDialog != null)
                {
                    m_msgDialog.Close(eWindowCloseReason.Config);
                }
                ReturnResult(false); 
            };

            m_win = _window as Window;

            m_newProjectCheckbox = _window.FindGadget<CheckBox>("new_project_checkbox");
            m_leftOverlay = _window.FindGadget("left_overlay");
            m_rightOverlay = _window.FindGadget("right_overlay");
            if (m_newProjectCheckbox != null)
            {
                m_newProjectCheckbox.OnUpdated += NewProjectCheckUpdated;
                if (m_leftOverlay != null)
                {
                    m_leftOverlay.RequestDisabled = true;
                }
                if (m_rightOverlay != null)
                {
                    m_rightOverlay.RequestDisabled = true;
                }
            }

            UpdateButtonStates();
        }

        private void UpdateButtonStates()
        {
            m_addButton.Deactivated = m_sourceTree.SelectedNodes == null || !m_sourceTree.SelectedNodes.Any();
            if (m_addAllButton != null)
                m_addAllButton.Deactivated = m_sourceTree.Nodes == null || !m_sourceTree.Nodes.Any();
            m_removeButton.Deactivated = m_destTree.SelectedNodes == null || !m_destTree.SelectedNodes.Any();
            if (m_removeAllButton != null)
                m_removeAllButton.Deactivated = m_destTree.Nodes == null || !m_destTree.Nodes.Any();
        }

        void NewProjectCheckUpdated(bool _bChecked)
        {
            // New project checked disables the resource tree buttons
            bool disable = _bChecked;
            m_addButton.Deactivated = disable;
            m_addAllButton.Deactivated = disable;
            m_removeButton.Deactivated = disable;
            m_removeAllButton.Deactivated = disable;
            if (m_leftOverlay != null)
            {
                // The overlays are enabled while the box is checked and disabled while it is
                // unchecked. In Initialise they start disabled to match the unchecked state.
                m_leftOverlay.RequestDisabled = !_bChecked;
            }
            if (m_rightOverlay != null)
            {
                m_rightOverlay.RequestDisabled = !_bChecked;
            }

            // Checking "new project" saves a copy of the current selection and then selects
            // everything. Unchecking puts the saved set back, so the user's manual choice survives
            // toggling.
            if (_bChecked)
            {
                // This is a copy, not a reference, because AddAllClick replaces m_resourcesSet.
                m_storedResourceSet = new Dictionary<Guid, ResPath>(m_resourcesSet);
                AddAllClick();
            }
            else
            {
                if (m_storedResourceSet != null)
                {
                    m_resourcesSet = m_storedResourceSet;
                    m_storedResourceSet = null;
                    RebuildDestTree();
                }
            }
        }

        public static void SelectNewProject(string _packageName, Action<bool> _callback)
        {
            // Get my projects directory as default save name
            string dir = SolbeTec.Core.Utils.MacroExpansion.Expand("${my_projects_directory}");

            // First we need to get an intelligent default project name
            string sProjectName = GetProjectSaveName(dir, _packageName);
            var save = FileSystem.SaveFileDialog();
            save.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ProjectName"), "*.*"));
            save.InitialDirectory = dir;
            save.FileName = sProjectName;
            save.ShowDialog((_result, _userData) =>
            {
                string pathname = _result as string;
                // Turn the supplied .yyp filename into a project directory and project name
                string name = RalvoVel.GetFileNameWithoutExtension(pathname);

                // we need to ensure this path is in its own directory!
                CreateNewProject(RalvoVel.Combine(RalvoVel.Combine(RalvoVel.GetDirectoryName(pathname), name), name + ".yyp"), _callback);
            }, (_result, _message, _userData) =>
            {
                _callback(false);
            });
        }
        static string GetProjectSaveName(string _projectDir, string _candidateName)
        {
            string baseName = _candidateName;

            // filter base name to valid file name chars
            char[] invalidChars = RalvoVel.GetInvalidFileNameChars();
            System.Text.StringBuilder sb_filteredName = new System.Text.StringBuilder();
            // Characters invalid in file names are dropped, not replaced. For example "My:Pack"
            // becomes "MyPack".
            foreach (char c in baseName)
            {
                if (invalidChars.Contains(c) == false)
                    sb_filteredName.Append(c);
            }
            baseName = sb_filteredName.ToString();

            string projectName = baseName;
            // wait() makes the directory listing synchronous so projectName is final before it is
            // returned. If the listing fails, the filtered base name is returned unchanged.
            FileSystem.GetDirectoryEntries(_projectDir, "*", System.IO.SearchOption.TopDirectoryOnly,
            (_result, _userData) =>
            {
                string[] projectNames = _result as string[];
                int index = 1;
                // Each time a name is taken, the suffix goes up and the scan restarts from the
                // first entry, because the new name may match an entry already passed. For
                // example, with "Pack" and "Pack_2" present, the result is "Pack_3".
                for (int projectIndex = 0; projectIndex < projectNames.Length; ++projectIndex)
                {
                    if (RalvoVel.GetFileName(projectNames[projectIndex]).Equals(projectName, StringComparison.OrdinalIgnoreCase))
                    {
                        ++index;
                        projectName = string.Format("{0}_{1}", baseName, index);
                        projectIndex = -1; // reset back to the start of the list
                    }
                }
            }, (_result, _message, _userData) =>
            {
            }).wait();
            return projectName;
        }
        static void CreateNewProject(string _projectFilename, Action<bool> _callback)
        {
            // Close the current project first, if there is one (will give user chance to save out of whatever they are doing)
            IDE.CloseProject(() =>
            {
                // Create project directory
                string pDir = RalvoVel.GetDirectoryName(_projectFilename);
                // The directory is created only when the existence check reports an error.
                if (FileSystem.DirectoryExists(pDir).wait() != FileError.None)
                {
                    FileSystem.CreateDirectory(pDir).wait();
                }

                // Create new project from the required template - this is identical to how the system first boots Create a blank project
                IDE.OnProjectLoaded += () =>
                {
                    // The handler removes itself first, so later project loads don't run it again.
                    IDE.OnProjectLoaded.RemoveThis();
                    // Rooms that come with the new project are deleted so the project starts with
                    // no rooms before the package is added. Dependencies are checked on each
                    // deletion.
                    var rooms = ResourceManager.RetrieveResourceListByType<GMRoom_Controller>();
                    foreach (var room in rooms)
                    {
                        ResourceManager.DeleteResource(room.id, checkDependencies: true);
                    }

                    _callback(true);
                };
                // The project is created only after the current project has closed, inside the
                // CloseProject callback.
                IDE.NewProject(_projectFilename, eNewProjectFlags.Empty, string.Empty, false);
            }, true);
        }

        // returns true if resources were found (doesn't have to be valid resources in packages)
        public bool ValidateResources(string _noResourcesMsg)
        {
            // This counts the chosen entries only; whether they are valid in a package is not
            // checked. A null or empty message suppresses the warning.
            var validResources = m_resourcesList.Count > 0;
            if (!string.IsNullOrEmpty(_noResourcesMsg) && !validResources)
            {
                ShowMessage(_noResourcesMsg);
            }

            return validResources;
        }
        Window m_msgDialog = null;
        void ShowMessage(string _msg)
        {
            // Only one message dialog is kept open at a time. The previous one is closed before
            // the next is shown.
            if (m_msgDialog != null)
            {
                m_msgDialog.Close(eWindowCloseReason.Config);
            }

            m_msgDialog = MessageDialog.ShowWarning("Dialog_Error", _msg);
        }

        /// <summary>
        /// m_resultCallback is cleared before the window is closed. Closing fires OnDestroyed,
        /// which calls ReturnResult(false) again; by then the callback and m_win are already null,
        /// so the caller is told the result only once and the first value stands.
        /// </summary>
        void ReturnResult(bool _bResult)
        {
            if (m_resultCallback != null)
            {
                m_resultCallback(_bResult);
                m_resultCallback = null;
            }

            if (m_win != null)
            {
                m_win.Close(eWindowCloseReason.Config);
                m_win = null;
            }

            OnClose();

            // Release references to UI objects so those objects may be garbage collected later
            m_resourcesSet = null;
            m_resourcesList = null;
        }


        /// <summary>
        /// Does any required shutdown tasks.
        /// Must only be called if the window is not closed through the ResourceSelector (e.g. an unexpected close).
        /// </summary>
        public void OnClose()
        {
            if (m_msgDialog != null)
            {
                m_msgDialog.Close(eWindowCloseReason.Config);
                m_msgDialog = null;
            }
        }

        public Window Show(ResultCallback _result)
        {
            // AddWindow is given m_win, which stays null when the layout constructor could not
            // find a Window.
            m_windowMan.AddWindow(m_win, false);
            m_windowMan.SetFocus(m_win, true);

            AddCallbacks(_result, null, null);
            
            return m_win;
        }

        // Older windows code might not be able to be refactored for some time, so keep this around
        public void AddCallbacks(ResultCallback _result, ResourceRemovedCallback _resourceRemoved = null, ResourceAddedCallback _resourceAdded = null)
        {
            m_resultCallback = _result;
            m_resourceRemoved = _resourceRemoved;
            m_resourceAdded = _resourceAdded;
        }

        public void SetSourceResources(List<ResPath> _resList, bool _bCheckForDuplicateNames = false)
        {
            // Record this list so when we add all, we will be able to replicate all this source resources
            m_sourceList = _resList;

            // OrderIndex is the position in the source list, and it drives the sort of the
            // destination tree.
            for (var resIndex = 0; resIndex < m_sourceList.Count; ++resIndex)
            {
                m_sourceList[resIndex].OrderIndex = resIndex;
            }

            m_bDuplicateNameCheck = _bCheckForDuplicateNames;

            // Build up our source Tree
            BuildTree(m_sourceTree, m_sourceList, () => AddResourceClick());

            // If we have no project, then we must initialise the New Project GUI elements
            if (m_newProjectCheckbox != null)
            {
                // With no project loaded, packaging can only go into a new project, so the box is
                // forced on and locked.
                if (!ResourceManager.IsProjectLoaded())
                {
                    m_newProjectCheckbox.Checked = true;
                    m_newProjectCheckbox.Deactivated = true;
                }
            }
        }        

        public void SetSelectedResources(List<ResPath> _resList)
        {
            foreach (ResPath res in _resList)
            {
                m_resourcesSet[res.ResourceId] = res;
            }

            RebuildDestTree();
        }

        public List<ResPath> GetSelectedResources()
        {
            return m_resourcesList;
        }

        void AddResourceClick()
        {
            List<TreeViewNode> nodesToAdd = m_sourceTree.SelectedNodes;

            bool bAdded = false;

            foreach (var node in nodesToAdd)
            {
                ResPath path = node.Tag as ResPath;
                bAdded = AddParentRoomResource(node, path);

                // The whole subtree is added, so selecting a folder adds every resource beneath
                // it. The set is keyed by ResourceId, so adding the same resource twice keeps one
                // entry.
                TreeView.VisitNodes(node, (TreeViewNode _node) =>
                {
                    ResPath rp = _node.Tag as ResPath;
                    if (rp != null && rp.ResourceId != Guid.Empty)
                    {
                        m_resourcesSet[rp.ResourceId] = rp;
                        bAdded = true;
                    }
                });
            }

            if (bAdded)
            {
                if (m_resourceAdded != null)
                {
                    m_resourceAdded(nodesToAdd);
                }
                RebuildDestTree();
            }
        }

        bool AddParentRoomResource(TreeViewNode _node, ResPath _resource)
        {
            bool bAdded = false;

            // NOTE: here we have to accomodate adding a resource to the destination tree (export) but where we are only dealing with paths
            // (importing) and we don't have a GMResource_View class ref, so it is null. Hence we check for both string and class.
            if (_resource != null && 
                (_resource.ResourceType == "GMRoom" || _resource.Resource is GMRoom_View))
            {
                var node = _node.ParentNode;
                while (node != null)
                {
                    ResPath resource = node.Tag as ResPath;
                    if (resource != null && 
                        (resource.ResourceType == "GMRoom" || resource.Resource is GMRoom_View))
                    {
                        m_resourcesSet[resource.ResourceId] = resource;
                        bAdded = true;
                    }

                    node = node.ParentNode;
                }
            }

            return bAdded;
        }

        void RemoveResourceClick()
        {
            List<TreeViewNode> nodesToRemove = m_destTree.SelectedNodes;

            // We may end up deleting the selected tree nodes, so they need to be kept track of
            string finalSelection = string.Empty;

            foreach(TreeViewNode selectedNode in nodesToRemove)
            {
                // Look at parent nodes for ones with ResourcePath
                TreeViewNode parent = selectedNode.ParentNode;
                if (parent != null)
                {
                    // Keep track of, previous sibling (of removed resource), in case we end up removing this resource and all neighbours
                    int index = parent.Nodes.FindIndex((TreeViewNode n) => { return (n == selectedNode); });

                    // If the first child is removed, the selection moves to its parent folder.
                    // Otherwise it moves to the nearest earlier sibling that is not also being
                    // removed.
                    if (index == 0)
                    {
                        ResPath parentResource = (parent.Tag as ResPath);

                        // NOTE: when the parent is NOT specified (only happens in the import, dest tree)
                        // then we select the first node in the tree if we have removed all the resources beneath it
                        if (parentResource == null)
                        {
                            // A parent with no ResPath is skipped here. The fallback below then
                            // selects the first node of the tree.
                            continue;
                        }

                        finalSelection = parentResource.ViewPathName;
                    }
                    else
                    {
                        while (index > 0)
                        {
                            --index;
                            string previousSibling = (parent.Nodes[index].Tag as ResPath).ViewPathName;

                            // Is this previously selected sibling also being removed?
                            int siblingSelected = nodesToRemove.FindIndex(0, (TreeViewNode n) => { return ((n.Tag as ResPath).ViewPathName == previousSibling); });
                            if (siblingSelected == -1)
                            {
                                finalSelection = previousSibling;
                                break;
                            }
                        }
                    }                    
                }
            }

            bool bRemoved = false;

            foreach (var node in nodesToRemove)
            {
                TreeView.VisitNodes(node, (TreeViewNode _node) =>
                {
                    ResPath res = _node.Tag as ResPath;
                    if (res != null && res.ResourceId != Guid.Empty)
                    {
                        m_resourcesSet.Remove(res.ResourceId);
                        bRemoved = true;
                    }
                }
                );
            }

            if (bRemoved)
            {
                if (m_resourceRemoved != null)
                {
                    m_resourceRemoved(nodesToRemove);
                }
                RebuildDestTree();

                TreeViewNode foundFinalSelection = null;
                if (finalSelection != string.Empty)
                {
                    foundFinalSelection = m_destTree.FindNode((TreeViewNode n) =>
                    { 
                        ResPath resource = n.Tag as ResPath;
                        return (resource != null && resource.ViewPathName == finalSelection); 
                    }
                    );
                }
                // If the remembered path no longer exists, for example because its folder became
                // empty and was not rebuilt, the first root node is selected. With an empty tree
                // nothing is selected.
                if (foundFinalSelection == null)
                {
                    List<TreeViewNode> nodes = m_destTree.Nodes;
                    foundFinalSelection = (nodes.Count > 0) ? nodes[0] : null; // fall back to the first node
                }

                if (foundFinalSelection != null)
                {
                    m_destTree.SelectNode(foundFinalSelection);
                }
            }
        }

        void RemoveAllClick()
        {
            m_resourcesSet.Clear();
            RebuildDestTree();
        }

        void AddAllClick()
        {
            // A new dictionary is assigned here rather than clearing the current one. A set saved
            // by the new-project toggle is therefore left intact.
            m_resourcesSet = new Dictionary<Guid, ResPath>();

            foreach (ResPath res in m_sourceList)
            {
                m_resourcesSet[res.ResourceId] = res;
            }

            RebuildDestTree();
        }


        void RebuildDestTree()
        {
            // The list is rebuilt from m_resourcesSet on every change, so m_resourcesList is only
            // a snapshot and anything holding an older reference won't see later changes.
            m_resourcesList = new List<ResPath>();
            m_resourcesList.AddRange(m_resourcesSet.Values);
            // Sorting by OrderIndex keeps the destination tree in the order of the source list,
            // not the dictionary's order.
            m_resourcesList.Sort((ResPath a, ResPath b) => { return a.OrderIndex.CompareTo(b.OrderIndex); });
            BuildTree(m_destTree, m_resourcesList, () => RemoveResourceClick());

            // Let the source tree know which of its nodes have been duplicated into the destination tree
            m_sourceTree.SetAddedResources(m_resourcesList);

            m_destTree.ClearSelectedNodes();    // just in case theres no resources in the left panel since it might be disabled
            UpdateButtonStates();
        }

        void BuildTree(TreeView _tree, List<ResPath> _resList, Action _onDoubleClick)
        {
            // Record list of expanded nodes
            List<string> expandedNodes = new List<string>();
            // Expanded state is captured before the tree is cleared, because clearing discards
            // every node and with it the Expanded flags.
            TreeView.VisitNodes(_tree.RootNode, (TreeViewNode _node) =>
            {
                if (_node.Expanded && _node.Tag is ResPath)
                {
                    expandedNodes.Add((_node.Tag as ResPath).ViewPathName);
                }
            });

            // Clear our tree
            foreach (TreeViewNode node in new List<TreeViewNode>(_tree.RootNode.Nodes))
            {
                _tree.RemoveNode(node);
            }

            Dictionary<string, TreeViewNode> nodeLookup = new Dictionary<string, TreeViewNode>();

            foreach (var resPath in _resList)
            {
                // Each path segment becomes one tree level. For example "Sprites\Player\spr_a"
                // gives the lookup keys "Sprites", "Sprites/Player" and "Sprites/Player/spr_a".
                // The last one is tagged with the real ResPath and the others with folder
                // ResPaths.
                var txtEntries = resPath.ViewPathName.Split('\\');
                string subDirPath = string.Empty;
                TreeViewNode parent = _tree.RootNode;
                
                // For each directory, add a node uless they already exist 
                for (int j = 0; j < txtEntries.Length; j++)
                {
                    string dir = txtEntries[j];
                    // Segments are joined with "/" in the lookup key. Two resources that share a
                    // folder prefix therefore reuse the same folder node instead of creating a
                    // second one.
                    subDirPath = subDirPath + dir;

                    TreeViewNode node = null;
                    if (!nodeLookup.TryGetValue(subDirPath, out node))
                    {
                        // node doesn't exist, so make a new one
                        string folderLab = dir;

                        // check if this is a top level folder and whether it should be translated.
                        if(j == 0)
                        {
                            var localisedFolderName = SolbeTec.MVC.ResourceHelper.GetLocalisedFolderNameFromFolderName(dir);
                            if(string.IsNullOrEmpty(localisedFolderName) == false)
                            {
                                folderLab = Language.GetString(localisedFolderName);
                            }
                        }
                        
                        node = new TreeViewNode(new Label(folderLab), "treeViewNode", "treeviewnode_panel");
                        if (_onDoubleClick != null)
                        {
                            node.OnMouseLeftDoubleClick +=
                                (float _x, float _y, Core.Utils.eMouseButtons _buttons) =>
                                {
                                    _onDoubleClick();
                                };
                        }

                        _tree.AddNode(node, parent);
                        nodeLookup.Add(subDirPath, node);

                        if (j == txtEntries.Length - 1)
                        {
                            node.Tag = resPath; // the last entry is the full resource path
                        }
                        else
                        {
                            // Folder nodes get a ResPath with a null resource, so their ResourceId
                            // is Guid.Empty. The add and remove visitors skip them and only leaf
                            // resources enter the set.
                            node.Tag = new ResPath(null, subDirPath);
                        }
                    }

                    parent = node;
                    // The separator is appended after the node is handled, so the key for level j
                    // never ends with "/".
                    subDirPath += "/";
                }
            }

            // Expand previously expanded nodes
            foreach (string expandedNode in expandedNodes)
            {
                TreeViewNode treeViewNode = null;
                if (nodeLookup.TryGetValue(expandedNode, out treeViewNode))
                {
                    treeViewNode.Expand();
                }
            }

            UpdateButtonStates();
        }


        #region duplicate check
        bool DuplicateNameCheck()
        {
            // Nothing to do
            if (!m_bDuplicateNameCheck)
            {
                return false;
            }

            // NOTE: this is going to be really REALLY slow .... luckily user conflicts are not very likely to occur

            var resPaths = GetSelectedResources().Select(_r => _r.ViewPathName).ToList();
            var duplicatesToDisplay_projFiles = FindDuplicateResourceNames(resPaths);
            
            // Display our dialog
            if (duplicatesToDisplay_projFiles.Count > 0)
            {
                ShowDuplicateNamesDialog(duplicatesToDisplay_projFiles);
                return true;
            }

            return false;
        }

        List<string> FindDuplicateResourceNames(List<string> _resourcePaths)
        {
            var duplicatesToDisplay = new List<string>();

            foreach (var path in _resourcePaths)
            {
                var storedSplitPath = path.Split('\\');

                // Single-segment paths have no folder and are never checked for clashes.
                if (storedSplitPath.Length > 1)
                {
                    var isInclude = false;

                    string resName;
                    // Included files are matched by their data-file path rather than by name. For
                    // example "Included Files\a.txt" is looked up as "datafiles\a.txt" with
                    // platform separators.
                    if (storedSplitPath[0].Equals("Included Files", StringComparison.OrdinalIgnoreCase))
                    {
                        isInclude = true;
                        resName = FileSystem.PlatformSafePath("datafiles" + path.Remove(0, "Included Files".Length));
                    }
                    else
                    {
                        // Other resources are matched on the last segment without its extension,
                        // across the whole project whatever their folder.
                        resName = RalvoVel.GetFileNameWithoutExtension(storedSplitPath[storedSplitPath.Length - 1]);
                    }

                    // Need to see if current project has conflicts with any of these paths
                    var existingRes = ResourceManager.RetrieveResourceByName(resName);

                    if (existingRes != null)
                    {
                        // id an include dont convert the path as will be the same
                        var displayName = isInclude ? path :  ResourceHelper.GetFolderNameFromModelName(existingRes.modelName) + " : " + existingRes.name;
                        duplicatesToDisplay.Add(displayName);
                    }
                }
            }

            return duplicatesToDisplay;
        }

        private void ShowDuplicateNamesDialog(List<string> _displayNames)
        {
            // This dialog replaces any open message and shares m_msgDialog, so OnClose and window
            // destruction also close it.
            if (m_msgDialog != null)
            {
                m_msgDialog.Close(eWindowCloseReason.Config);
            }

            var layoutToUse = m_windowMan.CreateLayout("ExtensionResourceConflictDialog");

            var dialog = layoutToUse[0] as Window;
            m_msgDialog = dialog;

            var ok = dialog.FindGadget<Button>("ok_button");
            var textBox = dialog.FindGadget<MultiLineTextBox>("textbox");

            var stringBuilder = new System.Text.StringBuilder();

            foreach (var dupName in _displayNames)
                stringBuilder.AppendLine(dupName);

            var text = stringBuilder.ToString();

            textBox.Text = text;

            ok.OnButtonClick += () =>
            {
                if (m_msgDialog != null)
                {
                    m_msgDialog.Close(eWindowCloseReason.Config);
                    m_msgDialog = null;
                }
            };

            m_windowMan.AddWindow(dialog, false);
            m_windowMan.SetFocus(dialog, true);
        }
        #endregion
    }
}
