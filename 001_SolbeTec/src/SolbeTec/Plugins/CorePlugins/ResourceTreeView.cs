/*
 * Shows project resources as a tree in which each node's Tag holds its controller object: a
 * folder, a room, another resource, or a string for config nodes and separators. SetupTreeNode,
 * AddFolderNode and AddResourceNode build nodes from folder controllers' children lists, and both
 * sides are then kept in step. Drag moves go back into children lists through PreNodeTransfer,
 * CompletePreNodeTransfer and UpdateChildList, while folder OnChange events reach
 * TrackFolderChanges, which adds, reorders and removes nodes. Drag and drop rules depend on node
 * types and on the owning ResourceTree module's current view name, where "Default" and user views
 * behave differently. Dropped OS files are length-checked and then handed to the module or to
 * ResourceHelper.ImportDataFiles, and most accepted changes end in IDE.SaveProjectIncremental.
 */
using System.Collections.Generic;
using System.Linq;

using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.TextEditor.Preferences;

namespace SolbeTec.Plugins.CorePlugins
{
    public class ResourceTreeView
        : TreeView
    {
        /// <summary>
        /// Owning module. When it is null, nearly every override returns early or falls back to
        /// base behaviour, and the constructor wires no OS drag-drop handler, so the view acts as a
        /// plain tree.
        /// </summary>
        internal ResourceTree ResourceTreeModule
        {
            get;
            set;
        }

        public override bool ShowTreeLines
        {
            get
            {
                // Tree lines follow the preference setting only when a module is attached; a
                // detached view keeps the base value.
                return ((ResourceTreeModule == null) ? base.ShowTreeLines : ResourceTree.PrefSettings.ShowTreeLines);
            }
        }

        public override bool HideTreeLinesAtRoot
        {
            get
            {
                // Lines at the root are hidden only when this view is the module's default tree or
                // its filtered tree; any other view owned by the module shows them.
                return ((ResourceTreeModule == null) ? base.HideTreeLinesAtRoot : (ResourceTreeModule.DefaultTree == this || ResourceTreeModule.FilteredTree == this));
            }
        }

        public override Colour TreeLineColour
        {
            get
            {
                // Unlike the two properties above, this reads the preference settings even when no
                // module is attached.
                return ResourceTree.PrefSettings.TreeLineColour;
            }
        }

        /// <summary>
        /// Folders whose OnChange event has TrackFolderChanges subscribed. AddTrackedFolder stops
        /// duplicate subscriptions, TrackFolderChanges drops folders that no longer have a node,
        /// and Destroy unsubscribes everything left in the list.
        /// </summary>
        protected List<GMFolder_Controller> m_trackedFolderList = new List<GMFolder_Controller>();

        internal ResourceTreeView(ResourceTree _resTreeModule)
        {
            SupportInspector = true;
            StyleName = "resource_treeview";

            // A flow accept on a selected node goes to OpenNodeViaFlow, which opens every selected
            // node, not just the one passed in.
            OnNodeSelectedFlowAccept += OpenNodeViaFlow;

            ResourceTreeModule = _resTreeModule;

            RootNode.StyleName = "resource_treeview_panel";
            RootNode.NodePanel.StyleName = "resource_treeview_panel";

            // The OS drag-drop handler is attached only when a module exists, because every branch
            // of it calls into ResourceTreeModule.
            if (_resTreeModule != null)
            {
                // Drag-drop handler
                OnOSDnd += delegate (eOSDndEventType _type, float _mx, float _my, IReadOnlyList<string> _files)
                {
                    // When an OS drag enters a view that is not a default view, the module
                    // switches to "Default", so the files are received by the default tree.
                    if (_type == eOSDndEventType.DRAG_ENTER)
                    {
                        if (!ResourceTree.IsDefaultView(ResourceTreeModule.CurrentResourceViewName))
                        {
                            ResourceTreeModule.UpdateView("Default");
                        }
                    }
                    else if (_type == eOSDndEventType.DRAG_DROP)
                    {
                        // The directory of the first file serves as the base directory for the
                        // whole drop. With no files, or when no directory can be taken from the
                        // first path, nothing happens.
                        string localDirectory = (0 < _files.Count) ? RalvoVel.GetDirectoryName(_files[0]) : string.Empty;

                        if ((string.IsNullOrWhiteSpace(localDirectory)))
                        {
                            return;
                        }

                        foreach (string file in _files)
                        {
                            bool longPathError = false;

                            // Any file whose full path is longer than 240 characters rejects the
                            // drop.
                            if (file.Length > 240)
                            {
                                longPathError = true;
                            }
                            else
                            {
                                try
                                {
                                    // The target path is also tested: project directory, then
                                    // "Sounds", then the file's name without extension twice. For
                                    // example, a file "boom.wav" gives something like
                                    // "<project>/Sounds/boom/boom", and this must also stay within
                                    // 240 characters. Any exception while building that path
                                    // counts as too long.
                                    string testPath = RalvoVel.Combine(MacroExpansion.Expand("${project_dir}"), "Sounds", RalvoVel.GetFileNameWithoutExtension(file), RalvoVel.GetFileNameWithoutExtension(file));
                                    if (testPath.Length > 240)
                                    {
                                        longPathError = true;
                                    }
                                }
                                catch (System.Exception)
                                {
                                    longPathError = true;
                                }
                            }

                            if (longPathError)
                            {
                                // The warning is queued on WindowManager.OnPostLayout instead of
                                // being shown inside this handler. Its callback calls RemoveThis
                                // before showing the dialog.
                                WindowManager.OnPostLayout += delegate
                                {
                                    WindowManager.OnPostLayout.RemoveThis();
                                    MessageDialog.ShowWarning("INVALID_FILEPATH_TITLE", "INVALID_FILEPATH_PATHTOOLONG", new string[] { file });
                                };

                                // Returning at the first bad file cancels the whole drop, so none
                                // of the files, even valid ones, reach the module.
                                return;
                            }
                        }

                        if (ResourceTreeModule != null)
                        {
                            // Only when every file passes both length checks does the module's
                            // OnFilesDroppedOnTree get the base directory and the full file list.
                            _resTreeModule.OnFilesDroppedOnTree(localDirectory, _files);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Requests a layout update and then pushes the percentage to every ResourceTreeViewNode
        /// reachable from the root. Separator nodes and other plain TreeViewNodes are skipped by
        /// the type check.
        /// </summary>
        public void SetItemScale(int _percentage)
        {
            RequestUpdateTreeLayout();

            VisitNodes(RootNode, delegate (TreeViewNode _node)
            {
                ResourceTreeViewNode treeViewNode = _node as ResourceTreeViewNode;
                if (treeViewNode == null)
                {
                    return;
                }
                treeViewNode.SetScale(_percentage);
            });
           
        }

        /// <summary>
        ///     Callback when user double clicks on a node.
        /// </summary>
        private void OpenNodeViaFlow(TreeViewNode _gadgetselected)
        {
            // The passed node is only null-checked. The loop below works on the whole current
            // selection.
            if (ResourceTreeModule == null)
            {
                return;
            }

            if (_gadgetselected == null)
            {
                return;
            }

            // Tags that are not GMResource_Controller, such as the string tag of a config node,
            // reach DoubleClickResource as null.
            foreach (TreeViewNode node in SelectedNodes)
            {
                ResourceTreeModule.DoubleClickResource(node.Tag as SolbeTec.MVCFormat.GMResource_Controller);
            }
        }

        /// <summary>
        /// Called in order to do cleanup
        /// </summary>
        public override void Destroy()
        {
            // Unsubscribes from every tracked folder before base teardown, so later folder changes
            // do not call TrackFolderChanges on a destroyed view.
            foreach (GMFolder_Controller folder in m_trackedFolderList)
            {
                folder.OnChange -= TrackFolderChanges;
            }
            base.Destroy();
        }

        /// <summary>
        /// Sets m_CanAcceptCurrentGadgets as well as returning it, and resets it to false first, so
        /// every early exit leaves the stored flag false.
        /// </summary>
        protected override bool NodeWillAcceptDragGadget(TreeViewNode _node, List<GUIBase> _gadgets)
        {
            m_CanAcceptCurrentGadgets = false;

            if (ResourceTreeModule == null)
            {
                return false;
            }

            // Options and config nodes cannot be dragged
            foreach (GUIBase gadget in _gadgets)
            {
                // The first dragged gadget that is not a resource node ends this pre-check with
                // break, so gadgets after it are not tested for options or config types.
                ResourceTreeViewNode draggedNode = gadget as ResourceTreeViewNode;
                if (draggedNode == null)
                {
                    break;
                }

                eResource draggedType = GetNodeType(draggedNode);
                // Options and config nodes can never be dropped anywhere, whatever the target.
                if (eResource.GMOptions == draggedType || eResource.GMConfig == draggedType)
                {
                    return false;
                }
            }

            // Not a valid tree node
            ResourceTreeViewNode treeViewNode = _node as ResourceTreeViewNode;
            // The mouse is not over a resource node, for example in the gap between nodes or past
            // the last one, so the nearest nodes above and below the mouse stand in for the
            // target.
            if (treeViewNode == null)
            {
                // Special case
                // Drag and drop resize within the tree
                // Find invisible spacers anchor points for drag's Node gadget
                float gadx;
                float gady;
                // The mouse position is converted from screen space to relative space and then to
                // child space, so it can be compared with node positions by FindAdjacentNodes.
                Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out gadx, out gady);
                Layout.ConvertRelativePositionToChildSpace(gadx, gady, out gadx, out gady);

                // FindAdjacentNodes fills the preceding and succeeding drop targets, and this
                // class's ValidateAdjacentNodes override then fixes the case where the mouse is
                // below the end of the list.
                FindAdjacentNodes(RootNode, gady, ref DropTargetPreceedingNode, ref DropTargetSucceedingNode);
                ValidateAdjacentNodes(gady);

                // The node above the gap is used first; the node below is used only when there is
                // none above.
                treeViewNode = DropTargetPreceedingNode as ResourceTreeViewNode;
                if (treeViewNode == null)
                {
                    treeViewNode = DropTargetSucceedingNode as ResourceTreeViewNode;
                }
            }

            if (treeViewNode != null)
            {
                eResource targetResourceType = GetNodeType(treeViewNode);
                // A room target accepts drop-into only in the "Default" view. CanDropInto is set
                // on the target node as a side effect of this query.
                if (eResource.GMRoom == targetResourceType)
                {
                    treeViewNode.CanDropInto = ResourceTreeModule.CurrentResourceViewName == "Default";
                }

                foreach (GUIBase nodegadget in _gadgets)
                {
                    // The flag is reset for each gadget, and the loop exits as soon as one gadget
                    // fails, so a multi-selection is accepted only when every gadget is valid.
                    m_CanAcceptCurrentGadgets = false;

                    ResourceTreeViewNode draggedTreeViewNode = nodegadget as ResourceTreeViewNode;
                    // A gadget that is not a resource node, or that is the target node itself,
                    // leaves the flag false, which rejects the whole drag.
                    if (draggedTreeViewNode != null && draggedTreeViewNode != treeViewNode)
                    {
                        // In user views any type may be dropped on any type. Elsewhere the types
                        // must be equal, so a sprite dragged onto a sound folder fails before
                        // IsValidDropTarget is even asked.
                        bool nodeTypesMatch = ResourceTree.IsUserView(ResourceTreeModule.CurrentResourceViewName);
                        if (!nodeTypesMatch)
                        {
                            nodeTypesMatch = (GetNodeType(draggedTreeViewNode) == targetResourceType);
                        }
                        m_CanAcceptCurrentGadgets = nodeTypesMatch && IsValidDropTarget(draggedTreeViewNode, treeViewNode);
                    }

                    // Don't continue
                    if (!m_CanAcceptCurrentGadgets)
                    {
                        return false;
                    }
                }
            }
            else
            {
                // With no resource node nearby, the drop is accepted only past the end of the list
                // (a preceding node but no succeeding one), and only if every dragged gadget is a
                // resource node.
                if ((DropTargetPreceedingNode != null) && (DropTargetSucceedingNode == null))
                {
                    // Is node to be dropped next to another gadget that is not a node?
                    GUIBase gadget = _gadgets.Find(g => !(g is ResourceTreeViewNode));

                    // Yes
                    if (gadget == null)
                    {
                        m_CanAcceptCurrentGadgets = true;
                    }
                }
            }

            return m_CanAcceptCurrentGadgets;
        }

        /// <summary>
        /// Root accepts files. Folder nodes decide by their type. Leaf nodes defer to their parent
        /// through recursion, so a file dropped on an item inside the included-files folder is
        /// accepted through that folder.
        /// </summary>
        protected override bool NodeWillAcceptDroppedFiles(TreeViewNode _targetNode, IReadOnlyList<string> _files)
        {
            if (ResourceTreeModule == null)
            {
                return false;
            }

            ResourceTreeViewNode targetNode = _targetNode as ResourceTreeViewNode;
            if (targetNode != null)
            {
                // Dropped onto a folder
                if (targetNode.Tag is GMFolder_Controller)
                {
                    // For a folder this is GMFolder when filterType is empty; otherwise it is the
                    // type named by filterType.
                    eResource targetType = GetNodeType(targetNode);

                    // Include files
                    if (targetType == eResource.GMIncludedFile)
                    {
                        return true;
                    }

                    // Untyped folder outside the default view
                    if (targetType == eResource.GMFolder && ((ResourceTreeModule.CurrentResourceViewName != "Default")))
                    {
                        return true;
                    }

                    // Valid parent nodes
                    List<eResource> validParentNodes = new List<eResource>();

                    return validParentNodes.Contains(targetType);
                }

                // Otherwise it's on a leaf node - if so check the parent node
                if (targetNode.ParentNode != null)
                {
                    // Recursion climbs until it reaches a folder or a node that is not a resource
                    // node. That node is the root, which returns true, or some other node, which
                    // falls through to false.
                    return NodeWillAcceptDroppedFiles(targetNode.ParentNode, _files);
                }
            }

            // Dropped onto the root node
            else if (_targetNode == RootNode)
            {
                // Root accepts any files. The module decides later, in ReceiveDroppedFiles, what
                // to do with them.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Remove gadgets from within a list that are already being dropped into an ancestor folder
        /// </summary>
        private void PreProcessDroppedGadgets(List<GUIBase> _droppedGadgets)
        {
            // Maps each dropped node's controller to its gadget, and lists dropped folders
            // separately. Folders are also GMResource_Controller, so they appear in both
            // collections. Dictionary.Add throws if the same controller is dropped twice.
            Dictionary<GMResource_Controller, GUIBase> gadgetsToIgnore = new Dictionary<GMResource_Controller, GUIBase>();
            List<GMFolder_Controller> foldersToCheckAgainst = new List<GMFolder_Controller>();
            // get process the list to check which contain folders
            foreach (GUIBase node in _droppedGadgets)
            {
                ResourceTreeViewNode resNode = node as ResourceTreeViewNode;
                if (resNode != null)
                {
                    GMResource_Controller resource = resNode.Tag as GMResource_Controller;
                    if (resource != null)
                    {
                        // Only nodes whose Tag is a GMResource_Controller are recorded here. Other
                        // gadgets are never removed by this method.
                        gadgetsToIgnore.Add(resource, node);
                    }

                    GMFolder_Controller folder = resNode.Tag as GMFolder_Controller;
                    if (folder != null)
                    {
                        foldersToCheckAgainst.Add(folder);
                    }
                }
            }

            List<GUIBase> ignoredGadgets = new List<GUIBase>();
            // Get an intermediate list of dragged assets to ignore
            foreach (GMFolder_Controller folder in foldersToCheckAgainst)
            {
                // Get a list of children folder IDs from the controller
                List<GMFolder_Controller> hierarchicalList = ResourceManager.GetFolderHierarchyFlat(folder);

                // Compare it against the list of gadgets..
                foreach (GMFolder_Controller hierarchicalFolder in hierarchicalList)
                {
                    // A gadget is removed when its controller's id is a child of any folder in a
                    // dragged folder's flattened hierarchy. For example, dragging folder Enemies
                    // together with sprite Dragon inside it leaves only Enemies, because moving
                    // the folder already carries Dragon.
                    foreach (KeyValuePair<GMResource_Controller, GUIBase> childKVP in gadgetsToIgnore)
                    {
                        // If the id is going to be dragged already, then ignore it
                        if (hierarchicalFolder.children.Contains(childKVP.Key.id) && !ignoredGadgets.Contains(childKVP.Value))
                        {
                            ignoredGadgets.Add(childKVP.Value);
                        }
                    }
                }
            }

            // The list is filtered in place, so the caller's list, which ReceiveDroppedGadgets
            // passes to base afterwards, is what changes.
            _droppedGadgets.RemoveAll(g => ignoredGadgets.Contains(g));
        }

        /// <summary>
        /// Steps run in this order: cross-tree conversion, pruning of nested gadgets, drop-location
        /// lookup, the room and duplicate-name checks, and only then the base move wrapped in
        /// newDroppedGadgetTreeEventAction.
        /// </summary>
        protected override void ReceiveDroppedGadgets(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode, NodePreDropVerification _preHandleVerifiction = null)
        {
            // When the gadgets come from another resource tree, HandleGadgetsFromAnotherTree edits
            // folder children itself and returns null, and the null check below then ends this
            // method.
            _droppedGadgets = HandleGadgetsFromAnotherTree(_droppedGadgets, _targetNode);

            if ((_droppedGadgets == null) || (_droppedGadgets.Count == 0) || (_targetNode == null))
            {
                return;
            }

            // performSave is captured by both lambdas below. The verification delegate sets it,
            // and the check after the base call may clear it again.
            bool performSave = false;
            PreProcessDroppedGadgets(_droppedGadgets);
            // Tells whether the pointer is over the middle of the target (into) or near its top or
            // bottom edge (above or below). The room and folder checks below depend on this.
            GetDropLocation(_targetNode, out bool isDroppedInto, out bool isDroppedAbove, out bool isDroppedBelow);

            // Built here but run only at the end, after the room and duplicate-folder-name checks
            // have had a chance to cancel the drop.
            System.Action newDroppedGadgetTreeEventAction = () =>
            {
                // Base calls this delegate before it inserts, and may have the new parent and
                // index rewritten through the ref parameters.
                base.ReceiveDroppedGadgets(_droppedGadgets, _targetNode, delegate (ref TreeViewNode _newParent, ref int _newIndex, TreeViewNode _targetNode2)
                {
                    if (_newParent != null && ResourceTreeModule != null)
                    {
                        // Counts as root: a parent that is not a resource node, a folder whose
                        // filterType is "root" or "user", or the view's root folder for that
                        // folder's type.
                        bool isAvaliableRoot = (_newParent is not ResourceTreeViewNode);
                        if (!isAvaliableRoot)
                        {
                            GMFolder_Controller newFolder = _newParent.Tag as GMFolder_Controller;
                            if (newFolder != null)
                            {
                                isAvaliableRoot = newFolder.filterType == "root" || newFolder.filterType == "user";
                                if (!isAvaliableRoot && ResourceManager.GetRootResourceFolder(ResourceHelper.GetTypeFromModelName(newFolder.filterType), ResourceTreeModule.CurrentResourceViewName) == newFolder)
                                {
                                    isAvaliableRoot = true;
                                }
                            }
                        }

                        if (isAvaliableRoot)
                        {
                            // Special case for operating in the root, leave the _newParent reference as-is
                            performSave = true;

                            // If we're in a filtered tree, make sure the reference to _newParent indicates the root node of the main tree
                            if (ResourceTreeModule.TreeIsFiltered)
                            {
                                // In a filtered tree the move is redirected to the main tree's
                                // root node for the current view, so the change lands in the real
                                // structure.
                                _newParent = ResourceTreeModule.GetViewRootNode(ResourceTreeModule.CurrentResourceViewName);
                            }
                        }
                        else if (IsParentInvalid(_newParent) || (!IsParentInvalid(_newParent) && !isDroppedInto))
                        {
                            // if a resource cannot, be a target, instead set the new parent to one up from the target node
                            _newParent = _newParent.ParentNode;

                            // Reached when the proposed parent is neither a folder nor a room, or
                            // when the drop is beside the target rather than into it. The parent
                            // is then moved up one level and the index set next to the target
                            // node.
                            if (_newParent != null)
                            {
                                // The target's current index in the new parent gives the slot. For
                                // example, a target at index 3 gives 3 for a drop above and 4 for
                                // a drop below. If the target is not found, IndexOf returns -1,
                                // which a drop below turns into 0.
                                _newIndex = _newParent.Nodes.IndexOf(_targetNode2);
                                if (isDroppedBelow)
                                {
                                    _newIndex += 1;
                                }

                                performSave = true;
                            }
                        }
                        else
                        {
                            performSave = true;
                        }
                    }
                });

            // Restore tree to a valid state
            if (_targetNode != null && _targetNode.Tag != null)
            {
                // Runs after base has moved the nodes. A drop onto an included file, or onto a
                // folder that ResourceManager reports as a datafile disk folder, never triggers
                // the save here, even if the delegate asked for one.
                if (_targetNode.Tag is GMIncludedFile_Controller)
                {
                    performSave = false;
                }
                else
                {
                    GMFolder_Controller targetFolder = _targetNode.Tag as GMFolder_Controller;

                    // Do not save if the folder is a disk folder!
                    if (targetFolder != null)
                    {
                        if (ResourceManager.IsDatafileDiskFolder(targetFolder))
                        {
                            performSave = false;
                        }
                    }
                }
            }

            if (performSave)
            {
                // An incremental save, done only once the move passes the checks above.
                IDE.SaveProjectIncremental();
            }
        };

        GMRoom_Controller destRoom = _targetNode != null ? _targetNode.Tag as GMRoom_Controller : null;
        // Dropping straight into a room is refused in the "Default" view, and the whole drop is
        // abandoned with nothing moved. Dropping above or below a room is still allowed.
        if (!isDroppedBelow && !isDroppedAbove && destRoom != null)
            {
                if (ResourceTreeModule.CurrentResourceViewName == "Default")
                {
                    return;
                }
            }

        // For a drop into a node, the target itself is the folder whose children are checked for
        // name clashes.
        GMFolder_Controller parentFolder = _targetNode != null ? _targetNode.Tag as GMFolder_Controller : null;

        // Drop just above or below a tree item.
        if (isDroppedBelow || isDroppedAbove)
        {
            // For a drop above or below, the new siblings live in the target's parent, so that
            // parent's folder is checked instead. If either the target or its parent is missing,
            // no check is made.
            parentFolder = _targetNode != null ? _targetNode.ParentNode != null ? _targetNode.ParentNode.Tag as GMFolder_Controller : null : null;
        }

        if (parentFolder != null)
        {
            foreach (GUIBase gadget in _droppedGadgets)
            {
                GMFolder_Controller gadFolder = gadget.Tag as GMFolder_Controller;
                if (gadFolder != null)
                {
                    // Every direct child of the destination folder is compared with each dragged
                    // folder.
                    foreach (System.Guid child in parentFolder.children)
                    {
                        GMFolder_Controller childFolder = ResourceManager.RetrieveResourceController<GMFolder_Controller>(child);
                        // Names are compared case-insensitively through ToLower. The folder's own
                        // id is excluded, so reordering a folder inside its current parent is not
                        // a clash, but moving "Enemies" into a parent that already holds "enemies"
                        // is.
                        if (childFolder != null && childFolder.id != gadFolder.id
                            && childFolder.folderName.ToLower() == gadFolder.folderName.ToLower())
                        {
                            // The warning lists the parent folder name and the clashing folder
                            // name. The final arguments pass a settings key for this confirm
                            // dialog.
                            MessageDialog.ShowWarning("Validation_Error",
                                "InvalidMove_DuplicateChildName",
                                new string[] { parentFolder.folderName, gadFolder.folderName },
                                true, "cloud.Resource Tree.Confirm Dialogs.duplicateFolderMove");
                            // One clash cancels the whole drop, including gadgets that would not
                            // clash.
                            return;
                        }
                    }
                }
            }
        }

        // Reached only when no room or name check has cancelled the drop.
        newDroppedGadgetTreeEventAction();
        }

        /// <summary>
        /// If dropping nodes from a different tree, convert to appropriate format
        /// </summary>
        private List<GUIBase> HandleGadgetsFromAnotherTree(List<GUIBase> _droppedGadgets, TreeViewNode _targetNode)
        {
            // We don't have a tree to receive transfer
            if (ResourceTreeModule == null)
            {
                return null;
            }

            // There are no dropped gadgets
            if (_droppedGadgets.Count == 0)
            {
                return null;
            }

            // If the drag source is our node (dragging to self) then return gadgets as-is
            if (FindNode(node => node == _droppedGadgets[0]) != null)
            {
                return _droppedGadgets;
            }

            // If the drag source is not us, but the dragged gadget is a ResourceTreeViewNode,
            // then we need to transfer these resources into our tree
            if (_droppedGadgets[0] is not ResourceTreeViewNode)
            {
                return _droppedGadgets;
            }

            // Fetch the data for the resources being dropped in
            List<System.Tuple<string, GMResource_Controller>> droppedResources = new List<System.Tuple<string, GMResource_Controller>>();
            // Dragged folders are flattened into their leaf resources, each with its path relative
            // to the dragged folder. The folder structure is then rebuilt at the target from those
            // paths, and plain resources get an empty path.
            foreach (GUIBase gadget in _droppedGadgets)
            {
                GMFolder_Controller folder = gadget.Tag as GMFolder_Controller;
                if (folder != null)
                {
                    AddSubfolderResources(string.Empty, folder, ref droppedResources);
                }
                else
                {
                    droppedResources.Add(new System.Tuple<string, GMResource_Controller>(string.Empty, gadget.Tag as GMResource_Controller));
                }
            }

            // Find folder controller to use as parent
            if (_targetNode == null)
            {
                // A null target means a drop onto the root.
                _targetNode = RootNode;
            }

            GMFolder_Controller newParentFolder = _targetNode.Tag as GMFolder_Controller;
            // Climbs to the nearest ancestor whose tag is a folder. The root can also carry a
            // folder tag, which SetupTreeNode sets. If the root has none, the loop stops there
            // with no folder.
            while (newParentFolder == null && _targetNode != RootNode)
            {
                _targetNode = _targetNode.ParentNode;
                newParentFolder = _targetNode.Tag as GMFolder_Controller;
            }

            // Nowhere to put the resources
            if (newParentFolder == null)
            {
                return _droppedGadgets;
            }

            // "Default" moves resources between real folders. Other views create folders by path
            // and add resource ids to them.
            bool inDefaultView = (ResourceTreeModule.CurrentResourceViewName == "Default");

            // base path to append folders to before converting to target controller structure
            string basePath = string.Empty;
            // Walks from the target up to the root and puts each folder name in front of the path,
            // so for Sprites > Enemies the result joins "Sprites" then "Enemies". The "Default"
            // view uses raw folder names; other views use display names.
            for (TreeViewNode basePathNode = _targetNode; basePathNode != RootNode; basePathNode = basePathNode.ParentNode)
            {
                GMFolder_Controller currentFolder = basePathNode.Tag as GMFolder_Controller;

                if (currentFolder != null)
                {
                    string folderName = inDefaultView ? currentFolder.folderName : currentFolder.GetDisplayName();
                    basePath = RalvoVel.Combine(folderName, basePath);
                }
            }

            // Some resources in the target view will already exist on a node
            // We can move them around the tree without the need for create/delete
            // but if doing so, we need to remove them from the list of dropped resources
            if (!inDefaultView)
            {
                // In a non-default view, resources already on a node in this tree are dropped from
                // the list. Only resources new to the view get folder entries here.
                droppedResources.RemoveAll(tuple => FindNodeFromTag(tuple.Item2) != null);
            }

            // Create a folder based on the value of the path
            // Add resources to it by their ID
            string viewName = ResourceTreeModule.CurrentResourceViewName;
            GMFolder_Controller resourceFolder = null;
            List<System.Guid> childrenList = null;
            // Each entry goes into exactly one folder: the root folder for an empty combined path,
            // otherwise a folder found or created from that path.
            foreach (System.Tuple<string, GMResource_Controller> tuple in droppedResources)
            {
                string path = tuple.Item1;
                GMResource_Controller resource = tuple.Item2;

                if (inDefaultView) // 'Default', so just do a move
                {
                    // "Default" view: first detach the resource id from its current parent
                    // folder's children. The parent is found through this tree's node for the
                    // resource.
                    resourceFolder = FindNodeFromTag(resource).ParentNode.Tag as GMFolder_Controller;
                    childrenList = resourceFolder.children;
                    childrenList.Remove(resource.id);
                    resourceFolder.children = childrenList;
                }

                // The combined path is the base path plus the resource's relative path. An empty
                // result means the resource goes straight into the root folder.
                string param = string.IsNullOrEmpty(basePath) ? path : RalvoVel.Combine(basePath, path);
                if (string.IsNullOrEmpty(param)) // Drag to root
                {
                    resourceFolder = RootNode.Tag as GMFolder_Controller;
                }
                else
                {
                    resourceFolder = null;
                    if (!inDefaultView)
                    {
                        // In non-default views, the method first tries to add the relative path as
                        // a child folder of the target node's folder. If that gives null, it falls
                        // back to a folder for the full combined path within the view.
                        resourceFolder = ResourceManager.AddChildFolderResource(_targetNode.Tag as GMFolder_Controller, path, string.Empty);
                    }

                    // If we failed, also do a fallback
                    if (resourceFolder == null)
                    {
                        resourceFolder = ResourceManager.AddFolderResource(viewName, param);
                    }
                }

                // Set new folder
                childrenList = resourceFolder.children;
                childrenList.Add(resource.id);
                resourceFolder.children = childrenList;
            }

            // Null tells ReceiveDroppedGadgets the transfer is complete and the normal move must
            // not run.
            return null;
        }

        /// <summary>
        /// Recursive helper. Each level adds the folder's display name to the path, so a folder
        /// Enemies holding a folder Bosses that holds sprite Dragon yields the pair (path of
        /// Enemies then Bosses, Dragon). Empty folders add nothing, and ids with no controller are
        /// skipped.
        /// </summary>
        private void AddSubfolderResources(string _path, GMFolder_Controller _folder, ref List<System.Tuple<string, GMResource_Controller>> _resourceList)
        {
            if (_folder != null)
            {
                _path = RalvoVel.Combine(_path, _folder.GetDisplayName());

                foreach (System.Guid child in _folder.children)
                {
                    GMResource_Controller resource = ResourceManager.RetrieveResourceController(child);

                    if (resource != null)
                    {
                        GMFolder_Controller folder = resource as GMFolder_Controller;

                        if (folder != null)
                        {
                            AddSubfolderResources(_path, folder, ref _resourceList);
                        }
                        else
                        {
                            _resourceList.Add(new System.Tuple<string, GMResource_Controller>(_path, resource));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needed override so when the tree is scrolled to the bottom, and we are trying to move nodes past the leaf, we have a preceed node
        /// </summary>
        protected override void ValidateAdjacentNodes(float childY)
        {
            // Applies only when the mouse is below the child area, a preceding node was found, and
            // no succeeding node was. The preceding node then becomes the root's last direct
            // child. An empty root leaves things unchanged.
            if (childY > Layout.ChildAreaRect.h && DropTargetPreceedingNode != null && DropTargetSucceedingNode == null)
            {
                // Then set the target preceeding node to the last child
                int lastNodeidx = RootNode.Nodes.Count;
                if (lastNodeidx > 0)
                {
                    DropTargetPreceedingNode = RootNode.Nodes[lastNodeidx - 1];
                }
            }
        }

        /// <summary>
        /// Rejects a drag preview if any gadget is not a resource node or is an options or config
        /// node. Otherwise it returns the gadget that base mouse preview finds at the pointer, with
        /// no buttons held.
        /// </summary>
        protected override GUIBase PreviewDropTargetEvent(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            foreach (GUIBase nodegadget in _gadgets)
            {
                ResourceTreeViewNode draggedTreeViewNode = nodegadget as ResourceTreeViewNode;
                if (draggedTreeViewNode == null)
                {
                    return null;
                }

                eResource nodeType = GetNodeType(draggedTreeViewNode);
                if (eResource.GMOptions == nodeType || eResource.GMConfig == nodeType)
                {
                    return null;
                }
            }

            // Returns what base PreviewMouseInputEvent finds under the pointer; the gadget list
            // only gates whether a target is offered at all.
            return base.PreviewMouseInputEvent(_mousex, _mousey, eMouseButtons.None);
        }

        protected override void ReceiveDroppedFiles(IReadOnlyList<string> _fileNames, TreeViewNode _targetNode)
        {
            if (ResourceTreeModule == null)
            {
                return;
            }

            // Same rule as the OS drag handler: the first file's directory is the base directory,
            // and an empty list or missing directory ignores the drop.
            string localDirectory = (0 < _fileNames.Count()) ? RalvoVel.GetDirectoryName(_fileNames[0]) : string.Empty;

            if ((string.IsNullOrWhiteSpace(localDirectory)))
            {
                return;
            }

            //
            // Give the module a chance to intercept the dropped files
            //
            ResourceTreeViewNode targetNode = _targetNode as ResourceTreeViewNode;
            // A true result means the module handled the files, and the default import below is
            // skipped.
            if (ResourceTreeModule.OnFilesDroppedOnNode(localDirectory, _fileNames, targetNode))
            {
                return;
            }

            //
            // Resource Drop Handling
            //
            GMFolder_Controller folderTarget = GetIncludedFileFolder(targetNode);

            // Files are imported into the included-files folder that GetIncludedFileFolder picks
            // for the target node, with an incremental save once the import completes.
            ResourceHelper.ImportDataFiles(_fileNames, folderTarget, () =>
            {
                IDE.SaveProjectIncremental();
            });
        }

        /// <summary>
        /// Get the vPath of the given ResourceTreeViewNode
        /// </summary>
        public string GetFolderPath(SolbeTec.GUI.Gadgets.TreeViewNode _node)
        {
            // Builds a path from the node's own name and those of its ancestors, leaving out the
            // top-level node under the root. For Sprites > Enemies > Dragon the result is Enemies
            // then Dragon. A node directly under the root gives an empty string.
            string newPath = string.Empty;

            // Check we aren't at root
            if (_node != this.RootNode)
            {
                string nodeName;
                // The loop reads the current node's name and then steps up, so it ends as soon as
                // the parent reaches the root, before the top-level node's name is added.
                SolbeTec.GUI.Gadgets.TreeViewNode parentNode = _node.ParentNode;

                // Check we haven't reached the root
                while (parentNode != this.RootNode)
                {
                    // Get folderName if we are a folder
                    GMFolder_Controller folderController = (_node as SolbeTec.GUI.GUIBase).Tag as GMFolder_Controller;

                    // Get name if we are a sprite
                    GMResource_Controller childController = (_node as SolbeTec.GUI.GUIBase).Tag as GMResource_Controller;

                    // Update name variable
                    if (folderController != null)
                    {
                        nodeName = folderController.folderName;
                    }
                    else if (childController != null)
                    {
                        nodeName = childController.name;
                    }
                    else
                    {
                        nodeName = "";
                    }

                    // Concatenate folderPath
                    newPath = RalvoVel.Combine(nodeName, newPath);

                    // Get the parent node
                    _node = parentNode;
                    parentNode = _node.ParentNode;
                    // A node detached from the tree has no parent. Treating that as the root ends
                    // the loop instead of failing on null.
                    if (parentNode == null)
                    {
                        parentNode = this.RootNode;
                    }
                }
            }

            return newPath;
        }

        /// <summary>
        /// Get the resource type for a given node
        /// </summary>
        public eResource GetNodeType(ResourceTreeViewNode _node)
        {
            // Folders
            GMFolder_Controller folderController = _node.Tag as GMFolder_Controller;
            // Folder nodes get their type from filterType. An empty filterType means an untyped
            // folder and maps to GMFolder.
            if (folderController != null)
            {
                // Untyped folder, e.g. created during a drag and drop operation
                if (folderController.filterType == "")
                {
                    return eResource.GMFolder;
                }
                else
                {
                    return ResourceHelper.GetTypeFromModelName(folderController.filterType);
                }
            }
            else
            {
                // Config node?
                if (_node.Tag is string)
                {
                    // Config nodes carry their config name as a string tag (see
                    // AddConfigTreeNode), which is how they are recognised here.
                    return eResource.GMConfig;
                }

                GMResource_Controller resourceController = _node.Tag as GMResource_Controller;
                // Every other tag is taken to be a resource controller, and its model name gives
                // the type.
                string modelName = resourceController.modelName;

                return ResourceHelper.GetTypeFromModelName(modelName);
            }
        }

        /// <summary>
        /// Moving an included file, or a datafile disk folder, into a different disk folder is
        /// handed to ResourceManager through PerformIncludedFileNodeTransfer, and the base tree
        /// move is not run. Every other move goes through CompletePreNodeTransfer. Without a module
        /// nothing is moved at all.
        /// </summary>
        protected override void PreNodeTransfer(TreeViewNode _transferNode, TreeViewNode _destNode, System.Action _nodeTransferOp)
        {
            if (ResourceTreeModule == null)
            {
                return;
            }

            ResourceTreeViewNode srcCastNode = _transferNode as ResourceTreeViewNode;
            ResourceTreeViewNode destCastNode = _destNode as ResourceTreeViewNode;

            // srcCastNode is used without a null check, so the transferred node must be a
            // ResourceTreeViewNode.
            GMResource_Controller resource = srcCastNode.TagAsController;
            GMResource_Controller parentResource = null;

            // Node list only
            if (destCastNode == null && _destNode != null)
            {
                // Find root of target module
                parentResource = ResourceManager.GetRootFolderByViewName(ResourceTreeModule.CurrentResourceViewName);
            }
            else if (srcCastNode != null && destCastNode != null)
            {
                // When both nodes are resource nodes, a parent resource is set only when source
                // and destination share a type. Moves across types skip the disk-folder path and
                // go to the normal transfer.
                eResource currentType = GetNodeType(srcCastNode);
                eResource destType = GetNodeType(destCastNode);

                if (currentType == destType)
                {
                    parentResource = destCastNode.TagAsController;
                }
            }

            // A disk-based move is considered only when both the moved resource and the
            // destination parent are known.
            if (resource != null && parentResource != null)
            {
                GMFolder_Controller sourceFolder = resource as GMFolder_Controller;
                GMFolder_Controller parentFolder = parentResource as GMFolder_Controller;

                // Only datafile disk folders and included files take the disk path, and only when
                // the destination is itself a disk folder.
                if ((sourceFolder != null && ResourceManager.IsDatafileDiskFolder(sourceFolder)) || resource is GMIncludedFile_Controller)
                {
                    if (parentFolder != null && ResourceManager.IsDatafileDiskFolder(parentFolder))
                    {
                        // Finds the current parent by scanning every folder for one whose children
                        // contain the id. If that is already the destination, the normal transfer
                        // runs instead.
                        GMFolder_Controller currentFolder = ResourceManager.RetrieveResourceListByType<GMFolder_Controller>().FirstOrDefault(f => f.children.Contains(resource.id));
                        if (currentFolder != parentFolder)
                        {
                            // Once ResourceManager finishes the move, the continuation saves the
                            // project.
                            PerformIncludedFileNodeTransfer(srcCastNode, destCastNode, delegate
                            {
                                SolbeTec.IDE.SaveProjectIncremental();
                            });
                            return;
                        }
                    }
                }
            }
            // All remaining cases, including a null resource or parent, use the normal node
            // transfer.
            CompletePreNodeTransfer(_transferNode, _destNode, resource, _nodeTransferOp);
        }

        /// <summary>
        /// Wraps the base transfer and afterwards keeps controllers in step with the new node
        /// layout: a room's parent room, folder children lists, and, in a filtered tree, the
        /// mirrored node in the main view.
        /// </summary>
        private void CompletePreNodeTransfer(TreeViewNode _transferNode, TreeViewNode _destNode, GMResource_Controller _resource, System.Action _nodeTransferOp)
        {
            ResourceTreeViewNode srcGadNode = _transferNode as ResourceTreeViewNode;
            ResourceTreeViewNode destGadNode = _destNode as ResourceTreeViewNode;
            // Read before the base transfer, because after it the node's ParentNode is already the
            // destination.
            TreeViewNode sourceParentNode = srcGadNode.ParentNode;

            // Perform the tree change operation
            base.PreNodeTransfer(_transferNode, _destNode, _nodeTransferOp);

            // Make sure room has correct parent information for its children
            GMRoom_Controller room = _transferNode.Tag as GMRoom_Controller;
            // A moved room takes the nearest room among its new ancestors, starting at the
            // destination itself, as its parent room. With no room above it, parentRoom is
            // cleared.
            if (room != null)
            {
                GMRoom_Controller destParentRoom = _destNode.Tag as GMRoom_Controller;
                TreeViewNode next = _destNode;
                // The climb stops at the root or at a node with no parent, so a room moved outside
                // all rooms gets null.
                while (destParentRoom == null)
                {
                    next = next.ParentNode;
                    if (next == RootNode || next == null)
                    {
                        break;
                    }
                    destParentRoom = next.Tag as GMRoom_Controller;
                }

                if (destParentRoom != null)
                {
                    room.parentRoom = destParentRoom.view;
                }
                else
                {
                    room.parentRoom = null;
                }
            }

            // Update controller children lists if we're not filtered
            if (!ResourceTreeModule.TreeIsFiltered)
            {
                // Rebuilds the destination's children list from its node order, recursing into
                // nested folder and room nodes.
                UpdateChildList(_destNode);

                // Prevent double updates
                if (sourceParentNode != destGadNode && sourceParentNode != null)
                {
                    UpdateChildList(sourceParentNode);
                }

                // Ordered lists of room and script resources
                if (_resource is GMRoom_Controller || _resource is GMScript_Controller)
                {
                    // Rooms and scripts also have order lists, which the module rebuilds after any
                    // move of one of them.
                    ResourceTreeModule.BuildOrderLists();
                }
            }
            else
            {
                // Artificially filter trees to match original structure so we can change order in a filtered tree
                ResourceTreeView filteredTreeView = ResourceTreeModule.GetTreeView(ResourceTreeModule.CurrentResourceViewName);
                // In a filtered tree the real structure lives in the main view's tree, so the
                // moved node is found there by the same controller.
                ResourceTreeViewNode filteredGadNode = filteredTreeView.FindNodeFromTag(_resource);

                if (filteredGadNode != null)
                {
                    TreeViewNode parentGadNode = filteredGadNode.ParentNode;
                    ResourceTreeViewNode destParentGadNode = filteredTreeView.FindNodeFromTag(_destNode.Tag);
                    // The moved node's index among the destination's children after the transfer.
                    // -1 means it is not a direct child of the destination.
                    int destNodeIndex = _destNode.Nodes.IndexOf(srcGadNode);

                    // The mirrored node is always removed from its old parent first. It is put
                    // back only if the checks below pass.
                    parentGadNode.RemoveNode(filteredGadNode);

                    // Reinsert the node into its parent at the matching destination index
                    // Only do this for nodes we have a matching parent for! Leave all new resources onto other files
                    if (destParentGadNode != null && -1 != destNodeIndex)
                    {
                        // The new position is found through the filtered sibling just before the
                        // moved node. The node after that sibling in the main tree is the insert
                        // point, or index 0 when there is no earlier sibling.
                        object precedingTagInDestNode = destNodeIndex > 0 ? _destNode.Nodes[destNodeIndex - 1].Tag : null;
                        ResourceTreeViewNode precedingViewNode = precedingTagInDestNode != null ? filteredTreeView.FindNodeFromTag(precedingTagInDestNode) : null;
                        // For example, if the moved node lands at index 2 in the filtered folder
                        // and the sibling at index 1 sits at index 5 under the matching main-tree
                        // parent, the node is inserted at 6.
                        int destPrecedingNodeIndex = (precedingViewNode != null) ? destParentGadNode.Nodes.IndexOf(precedingViewNode) + 1 : 0;

                        // Inserting into Nodes directly does not set the parent link, so
                        // ParentNode is assigned next.
                        destParentGadNode.Nodes.Insert(destPrecedingNodeIndex, filteredGadNode);
                        filteredGadNode.ParentNode = destParentGadNode;

                        filteredTreeView.UpdateChildList(destParentGadNode);
                    }

                    // Prevent double updates
                    if (parentGadNode != destParentGadNode)
                    {
                        // The old parent in the main tree is rebuilt only when it differs from the
                        // new one, so the same list is not rewritten twice.
                        filteredTreeView.UpdateChildList(parentGadNode);
                    }

                    // The main tree was changed behind its back, so its layout must be refreshed
                    // as well.
                    filteredTreeView.RequestUpdateTreeLayout();
                }
            }
        }

        /// <summary>
        /// Rewrites the node's controller children list so it matches the order of its child nodes.
        /// It recurses into folder and room children first. Nodes that are not resource nodes, such
        /// as separators, and nodes without a controller are left out.
        /// </summary>
        private void UpdateChildList(TreeViewNode _node)
        {
            if (ResourceTreeModule == null)
            {
                return;
            }

            List<System.Guid> childrenList = new List<System.Guid>();

            // The list is built in node order, so the child ids follow the order shown in the
            // tree.
            foreach (TreeViewNode childNode in _node.Nodes)
            {
                ResourceTreeViewNode destChildCastNode = childNode as ResourceTreeViewNode;
                if (destChildCastNode != null)
                {
                    GMResource_Controller destChildController = destChildCastNode.TagAsController;

                    if (destChildController != null)
                    {
                        // Nested folders and rooms are rebuilt before their own id is recorded, so
                        // the whole subtree is brought in line in one call.
                        if (destChildController is GMFolder_Controller || destChildController is GMRoom_Controller)
                        {
                            UpdateChildList(destChildCastNode);
                        }
                        childrenList.Add(destChildController.id);
                    }
                }
            }

            ResourceTreeViewNode castNode = _node as ResourceTreeViewNode;
            // A node that is not a resource node here is taken to be the root, whose list belongs
            // to the current view's root folder.
            GMResource_Controller destParentController = castNode != null ? castNode.TagAsController : ResourceManager.GetRootFolderByViewName(ResourceTreeModule.CurrentResourceViewName);

            GMFolder_Controller folderController = destParentController as GMFolder_Controller;
            if (folderController == null)
            {
                GMRoom_Controller roomController = destParentController as GMRoom_Controller;
                if (roomController != null)
                {
                    // A room keeps its children in a folder named by its id followed by "-room".
                    // The same naming is used in AddResourceNode and CheckForRoomFolder.
                    folderController = ResourceManager.RetrieveResourceByName(roomController.id.ToString() + "-room") as GMFolder_Controller;
                    // A room node with no children hides its expand arrow.
                    castNode.HideExpandCollapse = childrenList.Count == 0;
                }
            }

            // The list is written back only when CompareResourcePropertyValue finds a difference,
            // so an unchanged order does not set the children property again.
            if (folderController != null && !ResourceHelper.CompareResourcePropertyValue(folderController.children, childrenList))
            {
                folderController.children = childrenList;
            }
        }

        /// <summary>
        /// The destination folder is always an included-files folder, because GetIncludedFileFolder
        /// falls back to the default included-files root.
        /// </summary>
        private void PerformIncludedFileNodeTransfer(ResourceTreeViewNode _srcNode, ResourceTreeViewNode _destNode, System.Action _continuation)
        {
            GMFolder_Controller newParentFolder = GetIncludedFileFolder(_destNode);

            GMFolder_Controller srcFolder = _srcNode.Tag as GMFolder_Controller;
            if (srcFolder != null)
            {
                // Folder moves and single-file moves use different ResourceManager calls. Both run
                // the continuation when they finish.
                ResourceManager.MoveIncludedFilesFolder(srcFolder, newParentFolder, _continuation);
            }
            else
            {
                ResourceManager.MoveIncludedFile(_srcNode.Tag as GMIncludedFile_Controller, newParentFolder, _continuation);
            }

            // The destination node is expanded so the moved item is visible. _destNode is used
            // without a null check here.
            _destNode.Expand();
        }

        /// <summary>
        /// Returns the nearest folder at or above the node, not counting the root. If that folder
        /// is not an included-files folder, or no folder is found, it returns the "Default" view's
        /// included-files root folder. So a drop on a sprite node lands in the included-files root.
        /// </summary>
        private GMFolder_Controller GetIncludedFileFolder(ResourceTreeViewNode _destNode)
        {
            GMFolder_Controller newParentFolder = null;

            TreeViewNode currentNode = _destNode;
            // A null starting node skips the loop and goes straight to the fallback.
            while (newParentFolder == null && currentNode != null)
            {
                if (currentNode != RootNode)
                {
                    newParentFolder = currentNode.Tag as GMFolder_Controller;
                    if (newParentFolder != null)
                    {
                        break;
                    }
                }

                currentNode = currentNode.ParentNode;
            }

            // Only a filterType of exactly "GMIncludedFile" keeps the folder that was found.
            if (newParentFolder == null || newParentFolder.filterType != "GMIncludedFile")
            {
                newParentFolder = ResourceManager.GetRootResourceFolder(eResource.GMIncludedFile, "Default");
            }

            return newParentFolder;
        }

        /// <summary>
        /// Returns the selection cast to ResourceTreeViewNode. A selected node of any other type
        /// becomes a null entry rather than being left out.
        /// </summary>
        public List<ResourceTreeViewNode> GetSelectedNodes()
        {
            List<ResourceTreeViewNode> returnList = new List<ResourceTreeViewNode>();

            SelectedNodes.ForEach(item =>
            {
                returnList.Add(item as ResourceTreeViewNode);
            });

            return returnList;
        }

        /// <summary>
        /// Only folder and room resource nodes can hold children. Anything else, including nodes
        /// that are not resource nodes, makes the receive delegate move the drop up one level.
        /// </summary>
        protected bool IsParentInvalid(TreeViewNode _node)
        {
            ResourceTreeViewNode treeNode = _node as ResourceTreeViewNode;

            return (treeNode == null || (!(treeNode.Tag is GMFolder_Controller) && !(treeNode.Tag is GMRoom_Controller)));
        }

        /// <summary>
        /// Adds type rules on top of the base check. User views mainly restrict rooms. Other views
        /// require the dragged and target sides to share a type, comparing folder filterTypes with
        /// resource model names.
        /// </summary>
        protected override bool IsValidDropTarget(TreeViewNode _dropNode, TreeViewNode _targetNode)
        {
            if (ResourceTreeModule == null)
            {
                return false;
            }

            // Additional restrictions for tree node types
            ResourceTreeViewNode dragCastNode = _dropNode as ResourceTreeViewNode;
            ResourceTreeViewNode destCastNode = _targetNode as ResourceTreeViewNode;

            // In user views types may mix, so the only limits here concern rooms.
            if (ResourceTree.IsUserView(ResourceTreeModule.CurrentResourceViewName))
            {
                // Can't parent to a room
                if (destCastNode != null && destCastNode.Tag is GMRoom_Controller)
                {
                    // Rooms cannot receive drops in a user view. CanDropInto is cleared on the
                    // target node as a side effect, and drops above or below are still checked.
                    destCastNode.CanDropInto = false;
                    // Disable drag and drop that would have room moving to another room.
                    // DnD of rooms only in the room view
                    if (destCastNode.ParentNode != null && destCastNode.ParentNode.Tag is GMRoom_Controller)
                    {
                        // A room that sits inside another room cannot be a target at all here.
                        return false;
                    }
                }
                // Room in a room cannot be moved here
                if (dragCastNode.Tag is GMRoom_Controller && dragCastNode.ParentNode != null && dragCastNode.ParentNode.Tag is GMRoom_Controller)
                {
                    // A room nested in another room cannot be dragged in a user view. dragCastNode
                    // is used without a null check in this branch.
                    return false;
                }
            }
            else
            {
                // Outside user views both nodes must be resource nodes.
                if (dragCastNode == null || destCastNode == null)
                {
                    return false;
                }

                // Which resources are they storing?
                GMResource_Controller dragResource = dragCastNode.TagAsController;
                GMResource_Controller destResource = destCastNode.TagAsController;

                // Cast the tags to folders, so we know if we're referring to folders
                GMFolder_Controller dragFolder = (dragResource as GMFolder_Controller);
                GMFolder_Controller destFolder = (destResource as GMFolder_Controller);

                // Folder target: a dragged folder must have the same filterType, and a dragged
                // resource's modelName must equal the folder's filterType, so a sprite folder
                // cannot go into a sound folder.
                if (destFolder != null)
                {
                    if (destFolder.filterType != "" && (destFolder.filterType != "root" || destFolder.filterType != "user"))
                    {
                        if (dragFolder != null)
                        {
                            // Drag node is a folder, but make sure the target types are the same (i.e, don't drop a sprite folder onto a sound folder!)
                            if (dragFolder.filterType != destFolder.filterType)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // We're trying to get a resource model in a different folder type, comapre the filterType of the folder against the current controller modelName
                            if (dragResource != null && dragResource.modelName != destFolder.filterType)
                            {
                                return false;
                            }
                        }
                    }
                }
                else if (destResource != null)
                {
                    // Destination is a resource, do the same operation but in reverse
                    if (dragFolder != null)
                    {
                        if (dragFolder.filterType != "" && (dragFolder.filterType != "root" || dragFolder.filterType != "user"))
                        {
                            if (destResource.modelName != dragFolder.filterType)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Resource onto resource: both must have the same model name.
                        if (dragResource != null && dragResource.modelName != destResource.modelName)
                        {
                            return false;
                        }
                    }
                }
            }

            // Passing these rules still leaves the final say to base.IsValidDropTarget.
            return base.IsValidDropTarget(_dropNode, _targetNode);
        }

        /// <summary>
        /// Creates a node at the tree's current scale and adds it at the end of the parent; the
        /// _index argument is not passed on. When the tag is the view's root folder for its type,
        /// the node is styled as a root node and a separator follows it.
        /// </summary>
        public ResourceTreeViewNode AddResourceTreeNode(TreeViewNode _parent, string _caption, object _tag, string _icon = null, int _index = -1)
        {
            ResourceTreeViewNode newNode = new ResourceTreeViewNode(TreeNodeScale, _caption, _tag, _icon, "resourceTreeViewNode", _parent);

            // Root nodes
            bool isRoot = false;
            GMFolder_Controller folderController = _tag as GMFolder_Controller;
            if (folderController != null)
            {
                // A folder counts as root only when it is the exact folder returned for its type
                // in the current view. This reads ResourceTreeModule without a null check.
                GMFolder_Controller rootFolder = ResourceManager.GetRootResourceFolder(ResourceHelper.GetTypeFromModelName(folderController.filterType), ResourceTreeModule.CurrentResourceViewName);
                if (folderController == rootFolder)
                {
                    newNode.SetExpandCollapseStyleName("rootResourceNode");
                    isRoot = true;
                }
            }

            // The node is added before the scale and tag below are set.
            AddNode_Internal(newNode, _parent, -1);

            // Non-root nodes get scale and tag after they are added. Root nodes keep the tag given
            // to the constructor and the styling below instead.
            if (!isRoot)
            {
                newNode.SetScale(TreeNodeScale);
                newNode.Tag = _tag;
            }
            else
            {
                // Root nodes take their background from preferences, chosen by the folder's
                // filterType.
                newNode.ContentColour = GetRootNodeBackgroundColour(folderController.filterType);
                // The inner panel is drawn 0.1 less opaque than the node, and never below 0. For
                // example, alpha 0.5 becomes 0.4, and alpha 0.05 becomes 0.
                float nodeContentPanelAlpha = System.Math.Max(0.0f, newNode.ContentColour.alphaf - 0.1f);
                newNode.NodePanel.ContentColour = new Colour(newNode.ContentColour.redf, newNode.ContentColour.greenf, newNode.ContentColour.bluef, nodeContentPanelAlpha);
                newNode.NodePanel.ResizeMode = eStackPanelResizeMode.BIND_HORZINORIGINAL_AND_VERTICAL;
                newNode.SetResourceIconColour(GetRootNodeIconColour(folderController.filterType));
                newNode.UpdateLabelFont(GetRootNodeLabelStyle(folderController.filterType));
                newNode.ResizeMode = eStackPanelResizeMode.BIND_HORZINORIGINAL_AND_VERTICAL;

                // Every root node is followed by a separator at the root, if preferences enable
                // separators.
                AddSeparator(RootNode, Nodes.Count);
            }

            return newNode;
        }

        /// <summary>
        /// Maps a folder type to its preference background colour. The UseDefaultColour marker
        /// means "use DefaultBackgroundColour". An unknown type, including an empty one, gives a
        /// white colour built from Colour.NOALPHA_White.
        /// </summary>
        private Colour GetRootNodeBackgroundColour(string _filterType)
        {
            switch (_filterType)
            {
                case "GMSprite": return (ResourceTree.PrefSettings.SpritesBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.SpritesBackgroundColour;
                case "GMTileSet": return (ResourceTree.PrefSettings.TileSetsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.TileSetsBackgroundColour;
                case "GMSound": return (ResourceTree.PrefSettings.SoundsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.SoundsBackgroundColour;
                case "GMAudioEmitter": return (ResourceTree.PrefSettings.AudioEmittersBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.AudioEmittersBackgroundColour;
                case "GMPath": return (ResourceTree.PrefSettings.PathsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.PathsBackgroundColour;
                case "GMAnimCurve": return (ResourceTree.PrefSettings.AnimCurvesBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.AnimCurvesBackgroundColour;
                case "GMScript": return (ResourceTree.PrefSettings.ScriptsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.ScriptsBackgroundColour;
                case "GMShader": return (ResourceTree.PrefSettings.ShadersBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.ShadersBackgroundColour;
                case "GMParticleSystem": return (ResourceTree.PrefSettings.ParticleSystemsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.ParticleSystemsBackgroundColour;
                case "GMFont": return (ResourceTree.PrefSettings.FontsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.FontsBackgroundColour;
                case "GMTimeline": return (ResourceTree.PrefSettings.TimelinesBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.TimelinesBackgroundColour;
                case "GMSequence": return (ResourceTree.PrefSettings.SequencesBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.SequencesBackgroundColour;
                case "GMObject": return (ResourceTree.PrefSettings.ObjectsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.ObjectsBackgroundColour;
                case "GMRoom": return (ResourceTree.PrefSettings.RoomBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.RoomBackgroundColour;
                case "GMNotes": return (ResourceTree.PrefSettings.NotesBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.NotesBackgroundColour;
                case "GMIncludedFile": return (ResourceTree.PrefSettings.IncludedFilesBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.IncludedFilesBackgroundColour;
                case "GMExtension": return (ResourceTree.PrefSettings.ExtensionsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.ExtensionsBackgroundColour;
                case "GMOptions": return (ResourceTree.PrefSettings.OptionsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.OptionsBackgroundColour;
                case "GMConfig": return (ResourceTree.PrefSettings.ConfigsBackgroundColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultBackgroundColour : ResourceTree.PrefSettings.ConfigsBackgroundColour;
                default: return new Colour(Colour.NOALPHA_White);
            }
        }

        /// <summary>
        /// Same mapping as the background colours, but for icon colours. The marker falls back to
        /// DefaultIconColour, and an unknown type gives Colour.White.
        /// </summary>
        private Colour GetRootNodeIconColour(string _filterType)
        {
            switch (_filterType)
            {
                case "GMSprite": return (ResourceTree.PrefSettings.SpritesIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.SpritesIconColour;
                case "GMTileSet": return (ResourceTree.PrefSettings.TileSetsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.TileSetsIconColour;
                case "GMSound": return (ResourceTree.PrefSettings.SoundsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.SoundsIconColour;
                case "GMAudioEmitter": return (ResourceTree.PrefSettings.AudioEmittersIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.AudioEmittersIconColour;
                case "GMPath": return (ResourceTree.PrefSettings.PathsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.PathsIconColour;
                case "GMAnimCurve": return (ResourceTree.PrefSettings.AnimCurvesIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.AnimCurvesIconColour;
                case "GMScript": return (ResourceTree.PrefSettings.ScriptsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.ScriptsIconColour;
                case "GMShader": return (ResourceTree.PrefSettings.ShadersIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.ShadersIconColour;
                case "GMParticleSystem": return (ResourceTree.PrefSettings.ParticleSystemsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.ParticleSystemsIconColour;
                case "GMFont": return (ResourceTree.PrefSettings.FontsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.FontsIconColour;
                case "GMTimeline": return (ResourceTree.PrefSettings.TimelinesIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.TimelinesIconColour;
                case "GMSequence": return (ResourceTree.PrefSettings.SequencesIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.SequencesIconColour;
                case "GMObject": return (ResourceTree.PrefSettings.ObjectsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.ObjectsIconColour;
                case "GMRoom": return (ResourceTree.PrefSettings.RoomIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.RoomIconColour;
                case "GMNotes": return (ResourceTree.PrefSettings.NotesIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.NotesIconColour;
                case "GMIncludedFile": return (ResourceTree.PrefSettings.IncludedFilesIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.IncludedFilesIconColour;
                case "GMExtension": return (ResourceTree.PrefSettings.ExtensionsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.ExtensionsIconColour;
                case "GMOptions": return (ResourceTree.PrefSettings.OptionsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.OptionsIconColour;
                case "GMConfig": return (ResourceTree.PrefSettings.ConfigsIconColour == CodeEditorColours.UseDefaultColour) ? ResourceTree.PrefSettings.DefaultIconColour : ResourceTree.PrefSettings.ConfigsIconColour;
                default: return new Colour(Colour.White);
            }
        }

        /// <summary>
        /// Per-type label style for root nodes. Types not listed use DefaultLabelStyle.
        /// </summary>
        private TextStyle GetRootNodeLabelStyle(string _filterType)
        {
            switch (_filterType)
            {
                case "GMSprite": return ResourceTree.PrefSettings.SpritesLabelStyle;
                case "GMTileSet": return ResourceTree.PrefSettings.TileSetsLabelStyle;
                case "GMSound": return ResourceTree.PrefSettings.SoundsLabelStyle;
                case "GMAudioEmitter": return ResourceTree.PrefSettings.AudioEmittersLabelStyle;
                case "GMPath": return ResourceTree.PrefSettings.PathsLabelStyle;
                case "GMAnimCurve": return ResourceTree.PrefSettings.AnimCurvesLabelStyle;
                case "GMScript": return ResourceTree.PrefSettings.ScriptsLabelStyle;
                case "GMShader": return ResourceTree.PrefSettings.ShadersLabelStyle;
                case "GMParticleSystem": return ResourceTree.PrefSettings.ParticleSystemsLabelStyle;
                case "GMFont": return ResourceTree.PrefSettings.FontsLabelStyle;
                case "GMTimeline": return ResourceTree.PrefSettings.TimelinesLabelStyle;
                case "GMSequence": return ResourceTree.PrefSettings.SequencesLabelStyle;
                case "GMObject": return ResourceTree.PrefSettings.ObjectsLabelStyle;
                case "GMRoom": return ResourceTree.PrefSettings.RoomLabelStyle;
                case "GMNotes": return ResourceTree.PrefSettings.NotesLabelStyle;
                case "GMIncludedFile": return ResourceTree.PrefSettings.IncludedFilesLabelStyle;
                case "GMExtension": return ResourceTree.PrefSettings.ExtensionsLabelStyle;
                case "GMOptions": return ResourceTree.PrefSettings.OptionsLabelStyle;
                case "GMConfig": return ResourceTree.PrefSettings.ConfigsLabelStyle;
                default: return ResourceTree.PrefSettings.DefaultLabelStyle;
            }
        }

        /// <summary>
        /// Re-applies styles after a preference change. Every resource node first gets the plain
        /// resource label style, and then each top-level folder node gets its root background,
        /// panel, icon colour and label style on top.
        /// </summary>
        public void UpdateNodeColours()
        {
            foreach (TreeViewNode aNode in RootNode.Nodes)
            {
                // Visits the top-level node and everything below it, so root nodes first get the
                // plain style. That is overwritten just below, so the order of the two steps
                // matters.
                VisitNodes(aNode, delegate (TreeViewNode _node)
                {
                    ResourceTreeViewNode node = _node as ResourceTreeViewNode;
                    if (node != null)
                    {
                        node.UpdateLabelFont(ResourceTree.PrefSettings.ResourceLabelStyle);
                    }
                });

                GMFolder_Controller folderController = (aNode as GUIBase).Tag as GMFolder_Controller;
                ResourceTreeViewNode node2 = (aNode as ResourceTreeViewNode);
                if (node2 != null && folderController != null)
                {
                    node2.ContentColour = GetRootNodeBackgroundColour(folderController.filterType);
                    // Same rule as in AddResourceTreeNode: the panel alpha is the node's alpha
                    // minus 0.1, but not below 0.
                    float nodeContentPanelAlpha = System.Math.Max(0.0f, node2.ContentColour.alphaf - 0.1f);
                    node2.NodePanel.ContentColour = new Colour(node2.ContentColour.redf, node2.ContentColour.greenf, node2.ContentColour.bluef, nodeContentPanelAlpha);
                    node2.SetResourceIconColour(GetRootNodeIconColour(folderController.filterType));
                    node2.UpdateLabelFont(GetRootNodeLabelStyle(folderController.filterType));
                }
            }
        }

        /// <summary>
        /// Updates the icons of the root nodes
        /// </summary>
        public void UpdateNodeIcons()
        {
            // Only direct children of the root are updated. Separators and other nodes without a
            // folder tag are skipped.
            foreach (TreeViewNode aNode in RootNode.Nodes)
            {
                GUIBase gadget = (aNode as GUIBase);
                GMFolder_Controller folderController = gadget.Tag as GMFolder_Controller;
                ResourceTreeViewNode node2 = gadget as ResourceTreeViewNode;
                if (folderController != null && node2 != null)
                {
                    // Icon visibility follows the ShowGroupNodeIcons preference, and its colour
                    // follows the per-type icon colour.
                    node2.DisplayIcon(ResourceTree.PrefSettings.ShowGroupNodeIcons);
                    node2.SetResourceIconColour(GetRootNodeIconColour(folderController.filterType));
                }
            }
        }

        /// <summary>
        /// Returns null and adds nothing when separators are turned off in preferences, so callers
        /// must allow for a null result.
        /// </summary>
        public TreeViewNode AddSeparator(TreeViewNode _parent, int _index)
        {
            if (ResourceTree.PrefSettings.ShowHorizontalSeparators)
            {
                TreeViewNode newNode = new TreeViewNode(new HorizontalSeparator()
                {
                    StyleName = "resourcetree_horizontal_separator",
                    ContentColour = ResourceTree.PrefSettings.HorizontalSeparatorColour
                },
                    "treeViewNode", "treeviewnode_panel");

                // Separators cannot be selected and have no expand arrow or inset margins.
                newNode.Selectable = false;
                newNode.HideExpandCollapse = true;
                newNode.DefaultInsetMargin = null;
                newNode.TreeLineInsetMargin = null;

                // A string tag, so separators match no controller when looked up by tag.
                newNode.Tag = "separator";

                AddNode_Internal(newNode, _parent, _index);

                return newNode;
            }

            return null;
        }

        /// <summary>
        /// A config node's tag is its name string, which GetNodeType turns into GMConfig. Dragging
        /// is disabled, and the config menu is attached when the module has one.
        /// </summary>
        public ResourceTreeViewNode AddConfigTreeNode(TreeViewNode _parent, string _configName)
        {
            string icon = ResourceHelper.GetIconFilePath(eResource.GMConfig);
            ResourceTreeViewNode node = AddResourceTreeNode(_parent, _configName, _configName, icon, -1);
            node.AllowDrag = false;

            // Attach the config menu to this node
            if (ResourceTreeModule != null && ResourceTreeModule.ConfigNodeMenu != null)
            {
                ResourceTreeModule.ConfigNodeMenu.AttachToGadget(node);
            }
            return node;
        }

        /// <summary>
        /// Builds nodes from a folder's children recursively. A null parent means the folder
        /// belongs to the root node, and that folder becomes the root's tag.
        /// </summary>
        internal void SetupTreeNode(GMFolder_Controller _folder, TreeViewNode _parentNode)
        {
            // Root node
            if (_parentNode == null)
            {
                RootNode.Tag = _folder;
            }

            // Create an entry for each child in the folder
            if (_folder != null)
            {
                // Children are added in the order of the folder's children list. Ids with no
                // controller are skipped.
                foreach (System.Guid childID in _folder.children)
                {
                    GMResource_Controller resourceController = ResourceManager.RetrieveResourceController<GMResource_Controller>(childID);
                    if (resourceController != null)
                    {
                        GMFolder_Controller folderController = resourceController as GMFolder_Controller;
                        if (folderController != null)
                        {
                            // A child folder gets its node first, and then its own children are
                            // set up under that node.
                            SetupTreeNode(folderController, AddFolderNode(folderController, _parentNode));
                        }
                        else
                        {
                            if (_parentNode == null)
                            {
                                // Resources in the root folder go under RootNode. Folders are
                                // passed the parent as it stands at that point in the loop.
                                _parentNode = RootNode;
                            }
                            AddResourceNode(resourceController.name, resourceController, _parentNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Besides creating the node, it subscribes to the folder's changes, picks the context
        /// menu, decides whether in-place rename is allowed, and wires a slow double click to
        /// rename.
        /// </summary>
        internal ResourceTreeViewNode AddFolderNode(GMFolder_Controller _controller, TreeViewNode _parent, int _index = -1)
        {
            string displayName = _controller.folderName;
            ResourceTreeViewNode treeViewNode = AddResourceTreeNode(_parent, displayName, _controller, null, _index);
            treeViewNode.ExpandOnDoubleClick = true;
            // Rename is off by default. It is switched on below only when a module exists.
            treeViewNode.Label.AllowEditInPlace = false;

            if (ResourceTreeModule != null)
            {
                GMFolder_Controller folderController = _controller;
                // Subscribes the view to this folder's changes, so later children edits update the
                // tree.
                AddTrackedFolder(folderController);

                if (!string.IsNullOrWhiteSpace(folderController.localisedFolderName))
                {
                    treeViewNode.Label.LocalisationCaption = folderController.localisedFolderName;
                }

                // Folders can be renamed in place in user views, or when they are not top-level.
                // Top-level folders in other views keep their names.
                treeViewNode.Label.AllowEditInPlace = ResourceTree.IsUserView(ResourceTreeModule.CurrentResourceViewName) || (_parent != null && _parent != this.RootNode);

                // Folder type
                GMFolder_Controller configFolder = ResourceManager.GetRootResourceFolder(eResource.GMConfig, ResourceTreeModule.CurrentResourceViewName);
                // The config root folder gets the config menu, the options root folder gets the
                // options menu, and every other folder gets the normal node menu.
                if (_controller == configFolder)
                {
                    ResourceTreeModule.ConfigNodeMenu.AttachToGadget(treeViewNode);
                }
                else
                {
                    GMFolder_Controller optionFolder = ResourceManager.GetRootResourceFolder(eResource.GMOptions, ResourceTreeModule.CurrentResourceViewName);
                    if (_controller == optionFolder)
                    {
                        ResourceTreeModule.OptionNodeMenu.AttachToGadget(treeViewNode);
                    }
                    else
                    {
                        ResourceTreeModule.NodeMenu.AttachToGadget(treeViewNode);
                    }
                }
                treeViewNode.OnMouseSlowLeftDoubleClick += (float _mousex, float _mousey, eMouseButtons _buttons) =>
                {
                    ResourceTreeModule.MenuRename();
                };
            }

            return treeViewNode;
        }

        /// <summary>
        /// Creates the node, attaches menus and double-click handlers, and, unless building a
        /// filtered tree, also records the resource id in the parent folder's children. Rooms then
        /// also load their room folder.
        /// </summary>
        internal ResourceTreeViewNode AddResourceNode(string _labelCaption, GMResource_Controller _resource, TreeViewNode _parent, bool _isFilteredTree = false, TreeViewNode _nodeToPlaceUnder = null)
        {
            // The icon is chosen by the resource's model name.
            string icon = ResourceHelper.GetIconFilePathFromModelName(_resource.modelName);
            ResourceTreeViewNode treeViewNode = AddResourceTreeNode(_parent, _labelCaption, _resource, icon);

            // Add the menu to the new child node
            if (ResourceTreeModule != null)
            {
                // Add config/option node menu
                if (_resource is GMOptionsBase_Controller)
                {
                    ResourceTreeModule.OptionNodeMenu.AttachToGadget(treeViewNode);
                }
                else
                {
                    ResourceTreeModule.NodeMenu.AttachToGadget(treeViewNode);
                }

                // Add double click to open the resource
                treeViewNode.OnMouseLeftDoubleClick += (float _mousex, float _mousey, eMouseButtons _buttons) =>
                {
                    ResourceTreeModule.DoubleClickResource(treeViewNode.TagAsController);
                };

                // Add slow-double click to rename
                treeViewNode.OnMouseSlowLeftDoubleClick += (float _mousex, float _mousey, eMouseButtons _buttons) =>
                {
                    ResourceTreeModule.MenuRename();
                };
            }

            // Add the resource controller to the folder controller
            if (_isFilteredTree == false)
            {
                // The folder that owns the new id: the parent's folder tag, a room parent's folder
                // named by its id followed by "-room", or the view root folder when there is no
                // parent.
                GMFolder_Controller parentFolder;
                if (_parent != null)
                {
                    parentFolder = _parent.Tag as GMFolder_Controller;
                    if (parentFolder == null)
                    {
                        GMRoom_Controller roomController = _parent.Tag as GMRoom_Controller;
                        if (roomController != null)
                        {
                            parentFolder = ResourceManager.RetrieveResourceByName(roomController.id.ToString() + "-room") as GMFolder_Controller;
                        }
                    }
                }
                else
                {
                    if (ResourceTreeModule != null)
                    {
                        parentFolder = ResourceManager.GetRootFolderByViewName(ResourceTreeModule.CurrentResourceViewName);
                    }
                    else
                    {
                        parentFolder = null;
                    }
                }

                // An id already listed is left alone, so adding a node for an existing child does
                // not change the list.
                if (parentFolder != null && !parentFolder.children.Contains(_resource.id))
                {
                    List<System.Guid> childrenList = parentFolder.children;
                    if (_nodeToPlaceUnder != null)
                    {
                        // Places the new id right after _nodeToPlaceUnder. For [A,B,C] and placing
                        // under B: the search stops at 1 and i becomes 2, giving [A,B,new,C].
                        // Placing under C gives i 3, which equals the count, so the id is
                        // appended. An id that is not found also ends in an append.
                        int i = 0;
                        for (; i < childrenList.Count; i++)
                        {
                            if (childrenList[i] == (_nodeToPlaceUnder.Tag as GMResource_Controller).id)
                            {
                                break;
                            }
                        }
                        i++;

                        if (i < childrenList.Count)
                        {
                            childrenList.Insert(i, _resource.id);
                        }
                        else
                        {
                            childrenList.Add(_resource.id);
                        }
                    }
                    else
                    {
                        childrenList.Add(_resource.id);
                    }

                    parentFolder.children = childrenList;
                }
            }
            // Rooms may have their own room folder, whose contents become child nodes of the room
            // node.
            if (_resource is GMRoom_Controller)
            {
                CheckForRoomFolder(_resource as GMRoom_Controller, _isFilteredTree, treeViewNode);
            }

            return treeViewNode;
        }

        /// <summary>
        /// Adds nodes under a room node for the entries of the room's folder, named by its id
        /// followed by "-room". Entries already present as direct children of this room node are
        /// skipped.
        /// </summary>
        private void CheckForRoomFolder(GMRoom_Controller _room, bool _isFilteredTree, ResourceTreeViewNode _treeViewNode)
        {
            if (_room == null)
            {
                return;
            }

            GMFolder_Controller roomFolder = ResourceManager.RetrieveResourceByName(_room.id.ToString() + "-room") as GMFolder_Controller;
            if (roomFolder != null)
            {
                // Recurse into the room folder and setup the node tree, but don't double-up on nodes
                foreach (System.Guid child in roomFolder.children)
                {
                    GMResource_Controller resController = ResourceManager.RetrieveResourceController<GMResource_Controller>(child);
                    if (resController != null)
                    {
                        // A node is created unless a node for that controller already sits
                        // directly under this room node.
                        if (FindNodeFromTag(resController) == null || !_treeViewNode.Nodes.Contains(FindNodeFromTag(resController)))
                        {
                            ResourceTreeViewNode newNode;
                            GMFolder_Controller folderController = resController as GMFolder_Controller;
                            if (folderController != null)
                            {
                                newNode = AddFolderNode(folderController, _treeViewNode);
                            }
                            else
                            {
                                newNode = AddResourceNode(resController.name, resController, _treeViewNode, _isFilteredTree);
                            }

                            // For a folder child this fills in the folder's contents. For a
                            // resource the folder argument is null and the parent is not, so
                            // nothing happens.
                            SetupTreeNode(folderController, newNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes at most once per folder, which is recorded in m_trackedFolderList so Destroy
        /// can unsubscribe.
        /// </summary>
        private void AddTrackedFolder(GMFolder_Controller _folder)
        {
            if (!m_trackedFolderList.Contains(_folder))
            {
                _folder.OnChange += TrackFolderChanges;
                m_trackedFolderList.Add(_folder);
            }
        }

        /// <summary>
        /// Handle when someone updates a foldercontroller's children, for instance,
        /// creating a new sprite programmatically, or deleting one.
        /// </summary>
        private void TrackFolderChanges(object _sender, string _propName)
        {
            // Only "children" and "folderName" changes are handled; any other property name is
            // ignored.
            GMFolder_Controller folder = _sender as GMFolder_Controller;

            if (_propName == "children")
            {
                if (folder != null)
                {
                    // The folder's node is found by tag. A root view folder has no node of its
                    // own, so the root node is used when it carries that folder as its tag.
                    TreeViewNode parentNode = FindNodeFromTag(folder);

                    // If we are the root view node, we also need to ensure we monitor for changes...
                    if (parentNode == null && ResourceManager.IsRootViewFolder(folder) && RootNode.Tag == folder)
                    {
                        parentNode = RootNode;
                    }

                    // We couldn't find a node in the tree, so remove ourselves from the change listener, and leave
                    if (parentNode == null)
                    {
                        // Stop tracking, we aren't displaying in the tree
                        m_trackedFolderList.Remove(folder);
                        // A folder with no node in this view is removed from the tracked list and
                        // unsubscribed.
                        folder.OnChange.RemoveThis();
                    }
                    else
                    {
                        // Select is deferred, so controllers are looked up again each time
                        // childResources is enumerated, both in the loop below and in the obsolete
                        // check.
                        IEnumerable<GMResource_Controller> childResources = folder.children.Select(guid => ResourceManager.RetrieveResourceController<GMResource_Controller>(guid));

                        // Check if we are missing any nodes
                        int index = 0;
                        // Goes through the children list in order and keeps index as the expected
                        // position among the nodes. Ids with no controller are skipped and do not
                        // advance the index.
                        foreach (GMResource_Controller resource in childResources)
                        {
                            if (resource != null)
                            {
                                ResourceTreeViewNode node = FindNodeFromTag(resource);
                                if (node == null)
                                {
                                    // A missing folder gets a full subtree. A missing resource
                                    // gets one node, which also records it in the folder's
                                    // children if it is not there yet.
                                    GMFolder_Controller childFolder = resource as GMFolder_Controller;
                                    if (childFolder != null)
                                    {
                                        node = AddFolderNode(childFolder, parentNode);
                                        SetupTreeNode(childFolder, node);
                                    }
                                    else
                                    {
                                        node = AddResourceNode(resource.name, resource, parentNode);
                                    }
                                }
                                else if (!parentNode.Nodes.Contains(node))
                                {
                                    // Found something that is already in the tree, but not in the right folder
                                    TreeViewNode oldParent = node.ParentNode;
                                    // A node found elsewhere in the tree is detached from its old
                                    // parent. The reorder step below then inserts it here, because
                                    // its index in this parent is -1.
                                    if (oldParent != null)
                                    {
                                        oldParent.RemoveNode(node);
                                    }
                                }

                                // Update room folders
                                if (resource is GMRoom_Controller)
                                {
                                    // Rooms reload their room folder each time, so room children
                                    // stay current.
                                    CheckForRoomFolder(resource as GMRoom_Controller, ResourceTreeModule.TreeIsFiltered, node);
                                }

                                // Any node not at its expected index is moved there. The index is
                                // clamped to the node count, so with 2 nodes and index 4 the node
                                // is inserted at 2.
                                if (node != null && parentNode.Nodes.IndexOf(node) != index)
                                {
                                    parentNode.Nodes.Remove(node);
                                    parentNode.Nodes.Insert(System.Math.Min(index, parentNode.Nodes.Count), node);
                                    // Nodes.Insert does not set the parent link, so it is set by
                                    // hand.
                                    node.ParentNode = parentNode;
                                }

                                ++index;
                            }
                        }

                        // Check if any of the nodes need to be removed
                        IEnumerable<TreeViewNode> obsoletes = parentNode.Nodes.Where(node => !childResources.Contains(node.Tag));
                        // Any child node whose tag is not one of the folder's current child
                        // controllers is removed. The list is copied first, because RemoveNode
                        // changes the collection being searched.
                        foreach (TreeViewNode aNode in obsoletes.ToList())
                        {
                            RemoveNode(aNode);
                        }

                        // Node changes above do not refresh layout by themselves, so a layout
                        // update is requested.
                        RequestUpdateTreeLayout();

                        // The filtered tree also needs to update...
                        if (ResourceTreeModule != null && ResourceTreeModule.TreeIsFiltered && ResourceTreeModule.CurrentSearchList != null)
                        {
                            // If a search filter is active, the search is run again with the
                            // current settings so the filtered tree matches the new children.
                            ResourceTreeModule.ResourceTree_SearchTree(ResourceTreeModule.SearchString, ResourceTreeModule.WholeWordMatch, ResourceTreeModule.TreeIsFiltered);
                        }
                    }
                }
            }
            else if (_propName == "folderName")
            {
                GMFolder_Controller renamedFolder = _sender as GMFolder_Controller;

                if (renamedFolder != null)
                {
                    ResourceTreeViewNode n = FindNodeFromTag(renamedFolder);
                    if (n != null)
                    {
                        // A rename only updates the node's caption. A folder with no node in this
                        // view is ignored.
                        n.Label.Caption = renamedFolder.folderName;
                    }
                }
            }
        }

        /// <summary>
        /// Finds a resource tree node in the tree from its tag, e.g. the serialised object
        /// </summary>
        internal ResourceTreeViewNode FindNodeFromTag(object _tag)
        {
            // Tags are compared as object references, so the node must hold this very controller
            // instance. Returns the first match, or null. A match that is not a
            // ResourceTreeViewNode also yields null.
            return FindNode(node => node.Tag == _tag) as ResourceTreeViewNode;
        }

        /// <summary>
        /// Destroy all children in the tree
        /// </summary>
        internal void ClearTreeView()
        {
            // Each top-level node is detached and destroyed, and the root's list is then cleared.
            foreach (TreeViewNode node in RootNode.Nodes)
            {
                // Remove the menu from the child
                node.RemoveFromParent();

                // Destroy the child
                node.Destroy();
            }

            RootNode.Nodes.Clear();
        }

        /// <summary>
        /// Create missing folders.
        /// </summary>
        internal void AddMissingResources()
        {
            // Makes sure every default root folder and every resource of each default type has a
            // node in the current view, creating root folders that are missing.
            if (ResourceTreeModule == null)
            {
                return;
            }

            // Ensure resources folder exists
            SolbeTec.FileAPI.FileSystem.CreateDirectory(RalvoVel.Combine("${project_dir}", "views"), null, null).wait();

            // Ensure we have all the folders we need in the root view (resource) folder
            GMFolder_Controller rootFolder = ResourceManager.GetRootFolderByViewName(ResourceTreeModule.CurrentResourceViewName);
            // Goes through ResourceHelper.defaultFolders in order. A folder's position in that
            // array is also where a newly created root folder goes among the root's children.
            for (int rootFolderIndex = 0; rootFolderIndex < ResourceHelper.defaultFolders.Length; rootFolderIndex++)
            {
                // Always reload these when recreating the tree
                eResource resourceType = ResourceHelper.defaultFolders[rootFolderIndex];
                // Every resource of the type's class. This is trimmed below to the ones without a
                // node when the root node already exists.
                List<GMResource_Controller> childResources = ResourceManager.RetrieveResourceListByType<GMResource_Controller>(ResourceHelper.GetClassType(resourceType));
                ResourceTreeViewNode viewNode = FindRootNodeFromType(resourceType);

                // Find (or create) the root node
                if (viewNode == null)
                {
                    string folderName = ResourceHelper.GetFolderName(resourceType);
                    string folderType = ResourceHelper.GetModelName(resourceType);

                    // Create the folder, it will be added when tracking the folders changing state
                    GMFolder_Controller newFolder = ResourceManager.AddFolderResource(rootFolder, folderName, folderType);

                    // Get the newly created node
                    viewNode = FindRootNodeFromType(resourceType);

                    // Move to its default position in the root folder
                    List<System.Guid> children = rootFolder.children;
                    // The new folder's id is moved from wherever it was added to its default slot.
                    // For example, the third default type gets index 2 in the root folder's
                    // children.
                    children.Remove(newFolder.id);
                    children.Insert(rootFolderIndex, newFolder.id);
                    rootFolder.children = children;

                    // If change tracking did not create the node, it is added directly at the
                    // matching index under the root.
                    if (viewNode == null)
                    {
                        viewNode = AddFolderNode(newFolder, RootNode, rootFolderIndex);
                    }
                }
                else
                {
                    // Remove any children from our list of children to create that are already in the tree
                    childResources.RemoveAll(resource => FindNodeFromTag(resource) != null);
                }

                // Add the resources we've worked out to be missing
                foreach (GMResource_Controller resource in childResources)
                {
                    // Adds a node for each remaining resource under the type's root node, which
                    // also records it in that folder's children. Resources already in the tree are
                    // filtered out only when the root node existed before.
                    AddResourceNode(resource.name, resource, viewNode);
                }
            }
        }

        /// <summary>
        /// Returns a root node, given a resource type
        /// </summary>
        internal ResourceTreeViewNode FindRootNodeFromType(eResource _resourceType)
        {
            // Only the root's direct children are searched. The first folder node whose filterType
            // equals the type's model name is returned, or null.
            string modelName = ResourceHelper.GetModelName(_resourceType);

            return RootNode.Nodes.FirstOrDefault(n =>
            {
                ResourceTreeViewNode resourceNode = n as ResourceTreeViewNode;
                if (resourceNode != null)
                {
                    GMFolder_Controller folderController = (resourceNode as GUIBase).Tag as GMFolder_Controller;
                    if (folderController != null)
                    {
                        return folderController.filterType == modelName;
                    }
                }
                return false;
            }) as ResourceTreeViewNode;
        }
        /// <summary>
        /// The model name is turned into a type and then back into a model name inside
        /// FindRootNodeFromType.
        /// </summary>
        internal ResourceTreeViewNode FindRootNodeFromModelName(string _modelName)
        {
            return FindRootNodeFromType(ResourceHelper.GetTypeFromModelName(_modelName));
        }

        /// <summary>
        /// Starts tracking changes to the root folders
        /// </summary>
        public void TrackRootFolders()
        {
            // Subscribes to every root folder ResourceManager reports. AddTrackedFolder ignores
            // folders that are already tracked.
            List<GMFolder_Controller> rootFolders = ResourceManager.GetRootFolders();
            foreach (GMFolder_Controller rootFolder in rootFolders)
            {
                AddTrackedFolder(rootFolder);
            }
        }

        /// <summary>
        /// After the base highlight, draws a narrow bar at the left edge. The bar is clipped to the
        /// visible area and inset 2 scaled pixels at top and bottom.
        /// </summary>
        protected override void DrawHighlight(rect _totalArea, float _y, float _h, SolbeTec.Core.Utils.Colour _col)
        {
            base.DrawHighlight(_totalArea, _y, _h, _col);

            // With a conversion of 1, an area from 0 to 100 and a highlight at y 40 with height
            // 20, the bar runs from 42 with height 16. A row at y -10 with height 12 gives height
            // -2, so no bar is drawn.
            float areaBottom = System.Math.Min(_totalArea.bottom, _y + _h);
            float margin = 2.0f * GUILayout.DPIPixelToScreenConversion;
            float offsetX = 3.0f * GUILayout.DPIPixelToScreenConversion;
            float offsetY = System.Math.Max(_totalArea.y, _y) + margin;
            float barWidth = 2.0f * GUILayout.DPIPixelToScreenConversion;
            float barHight = areaBottom - offsetY - margin;

            // Bars with no positive height are skipped, so rows scrolled almost out of view draw
            // no bar.
            if (barHight > 0)
                SolbeTec.Graphics.Scene.DrawQuad(offsetX, offsetY, barWidth, barHight, ResourceTree.PrefSettings.NodeSelectHighlight);
        }
    }
}
