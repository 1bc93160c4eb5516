/*
 * Builds and runs the right-click menu of an asset tree view. Each ShowMenu call discards any live
 * previous menu and builds a new one from the tree's current selection of assets, quick access
 * nodes and room order nodes. The entry handlers read the selection again when clicked and act
 * through the tree, the owning module and the project: they open editors, delete, duplicate, group
 * and reorder room order nodes. A per-node flag set of allowed operations, chosen by node type,
 * decides which entries are enabled and which nodes Delete and Duplicate act on. Recursive helpers
 * flatten folder and room order group hierarchies into plain resource lists for the edit, export
 * and delete paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.AssetBrowser
{
    /// <summary>
    /// Holds at most one live menu at a time. The tree and module are fixed at construction, and
    /// the class keeps no selection state of its own.
    /// </summary>
    class AssetTreeContextMenu
    {
        /// <summary>
        /// The menu most recently built, or null. ShowMenu replaces it and DestroyMenu releases it.
        /// </summary>
        ContextMenu m_assetContextMenu = null;
        AssetBrowserModule m_assetBrowser;
        FastAssetTree m_treeView;

        /// <summary>
        /// Window manager of the IDE, reached through the module and handed to the tag editor
        /// window.
        /// </summary>
        IWindowInterface WindowInterface { get { return m_assetBrowser.Ide.WindowManager; } }

        /// <summary>
        /// Both selection properties read straight from the tree on each access. Handlers that run
        /// after the menu closes therefore see the selection as it is at click time, not at build
        /// time.
        /// </summary>
        private List<ResourceBase> SelectedAssets => m_treeView.SelectedAssets;
        private ResourceBase SelectedAsset => m_treeView.SelectedAsset;

        /// <summary>
        /// Maps the selected node keys whose allowed operations include _operation to resource ids,
        /// then drops the nulls. A room order child with no resource passes the flag test but
        /// yields no id. The query is deferred, so each Any() call runs it again against the
        /// current selection.
        /// </summary>
        private IEnumerable<ResourceBase> SupportedAssets(eResourceOps _operation)
        {
            var supported = from _key in m_treeView.SelectedNodes
                            where SupportedResourceOps(_key).HasFlag(_operation)
                            select FastAssetTree.ResIdFromKey(_key);
            // A null here would otherwise reach callers such as MenuDuplicate, which call methods
            // on each id.
            supported = supported.Where(_resId => _resId != null);
            return supported;
        }

        /// <summary>
        /// Direction passed to MenuArrange. The two downward cases reverse the order in which the
        /// selected nodes are processed.
        /// </summary>
        enum eNodeArrange
        {
            MoveUpOne,
            MoveDownOne,
            MoveTop,
            MoveBottom,
        }

        /// <summary>
        /// Bit flags built per node by SupportedResourceOps. All (0xF) is the union of the four
        /// single bits 1, 2, 4 and 8.
        /// </summary>
        [Flags]
        enum eResourceOps
        {
            None        = 0,
            Create      = 1 << 0,
            Delete      = 1 << 1,
            Rename      = 1 << 2,
            Duplicate   = 1 << 3,
            All         = 0xF
        }

        /// <summary>
        /// Only stores references. The menu itself is not created until ShowMenu runs.
        /// </summary>
        public AssetTreeContextMenu(AssetBrowserModule _module, FastAssetTree _tree)
        {
            m_assetBrowser = _module;
            m_treeView = _tree;
        }
        
        /// <summary>
        /// Public teardown that releases the currently held menu, if any.
        /// </summary>
        public void Destroy()
        {
            DestroyMenu();
        }

        /// <summary>
        /// Discards the previous menu first, then builds a fresh one from the current selection and
        /// opens it at the mouse position over _parentGadget.
        /// </summary>
        public void ShowMenu(GUIBase _parentGadget)
        {
            DestroyMenu();

            m_assetContextMenu = BuildContextMenu();

            m_assetContextMenu.ActivateMenuAtMousePos(_parentGadget);
        }

        /// <summary>
        /// Destroys the held menu only while it is still alive. With no menu held it does nothing.
        /// </summary>
        void DestroyMenu()
        {
            if (m_assetContextMenu != null)
            {
                if (!m_assetContextMenu.Destroyed)
                {
                    m_assetContextMenu.Destroy();
                    m_assetContextMenu = null;
                }
            }
        }

        /// <summary>
        /// Chooses the allowed operations from the node's custom type. A node with no resource id
        /// gets None, except a room order child, which can be a group without a room. Room order
        /// children and inheritance nodes get Delete|Rename (2|4 = 6). Prefab nodes also get
        /// Duplicate (14). Any other node with a resource gets All (15), so only those nodes allow
        /// Create.
        /// </summary>
        eResourceOps SupportedResourceOps(object _nodeKey)
        {
            ResourceBase resId = FastAssetTree.ResIdFromKey(_nodeKey);
            eCustomNodeId customNodeType = FastAssetTree.NodeTypeFromKey(_nodeKey);
            if (resId == null && customNodeType != eCustomNodeId.QARoomOrderChild)
            {
                return eResourceOps.None;
            }

            switch (customNodeType)
            {
                case eCustomNodeId.QARoomOrderChild:
                case eCustomNodeId.QARoomInheritanceNode:
                    return eResourceOps.Delete | eResourceOps.Rename;
                case eCustomNodeId.QAPrefabs:
                    return eResourceOps.Delete | eResourceOps.Rename | eResourceOps.Duplicate;
                default:
                    return eResourceOps.All;
            }
        }

        /// <summary>
        /// A group here is a container that currently has children. An empty container does not
        /// count as a group.
        /// </summary>
        bool IsGroup(ResourceBase _resId)
        {
            IResourceContainer container = _resId as IResourceContainer;
            return (container != null && container.ContainsChildren());
        }

        /// <summary>
        /// Recursively checks whether a hierarchy reaches at least one leaf. A non-container, or a
        /// container with no children, counts as true. A container with children is true if any
        /// child is. A null id is false. Used to enable Edit All only when there is something to
        /// open.
        /// </summary>
        bool HasResourceInHierarchy(ResourceBase _resId)
        {
            if (_resId == null)
            {
                return false;
            }

            IResourceContainer container = _resId as IResourceContainer;
            if (container == null || !container.ContainsChildren())
            {
                return true;
            }

            return container.GetResources(ContainerSorting.None).Any(HasResourceInHierarchy);
        }

        /// <summary>
        /// Flattens a resource into a new list, together with all descendants when it is a folder.
        /// CollectChildResources decides the order and whether folders are included.
        /// </summary>
        IEnumerable<ResourceBase> GetResourcesInHeirarchy(ResourceBase _resId, bool _includeFolders)
        {
            List<ResourceBase> resList = new List<ResourceBase>();

            CollectChildResources(_resId, resList, _includeFolders);

            return resList;
        }

        /// <summary>
        /// Pre-order walk, so each node is added before its children. Non-folders are always added.
        /// Folders are added only when _includeFolders is set, but their children are visited
        /// either way. For folder F holding a and subfolder G holding b, false gives [a, b] and
        /// true gives [F, a, G, b].
        /// </summary>
        void CollectChildResources(ResourceBase _resId, List<ResourceBase> _resList, bool _includeFolders)
        {
            GMFolder folder = _resId as GMFolder;

            if (folder == null || _includeFolders)
            {
                _resList.Add(_resId);
            }

            if (folder != null)
            {
                foreach (ResourceBase child in folder.GetResources(ContainerSorting.None))
                {
                    CollectChildResources(child, _resList, _includeFolders);
                }
            }
        }

        /// <summary>
        /// Splits one node chosen for deletion into what MenuDelete removes. A resource node is
        /// flattened with its folders included, and the method returns. Any other key is read as a
        /// room order node, and its collected child nodes are sorted: those with a room go to
        /// resList, those without go to _roomOrderGroups.
        /// </summary>
        void GetResourcesInHeirarchy2(object _nodeKey, List<ResourceBase> resList, List<GMRoomOrderNode> _roomOrderGroups)
        {
            ResourceBase resGroup = FastAssetTree.ResIdFromKey(_nodeKey);
            if (resGroup != null)
            {
                CollectChildResources(resGroup, resList, true);
                return;
            }

            GMRoomOrderNode roGroup = FastAssetTree.RoomOrderNodeFromKey(_nodeKey);
            List<GMRoomOrderNode> roomOrderNodes = new List<GMRoomOrderNode>();
            roGroup.CollectChildNodes(roomOrderNodes);

            foreach (GMRoomOrderNode roomOrderNode in roomOrderNodes)
            {
                if (roomOrderNode?.roomId != null)
                {
                    resList.Add(roomOrderNode.roomId);
                    continue;
                }
                _roomOrderGroups.Add(roomOrderNode);
            }
        }

        /// <summary>
        /// Assembles the menu in sections: quick access, creation, extension and asset actions,
        /// deletion, grouping, expanding, arranging, location and browser entries, then an optional
        /// colour picker. Most sections record menuCountStart and add a separator only if they
        /// added entries, so an empty section leaves no separator behind.
        /// </summary>
        ContextMenu BuildContextMenu()
        {
            ContextMenu menu = new ContextMenu();

            // Snapshot of the selection used while building. The handlers read it again when they
            // run.
            bool selectionNone          = !m_treeView.SelectedNodes.Any();
            int numAssetsSelected       = SelectedAssets.Count;
            int numNodesSelected        = m_treeView.SelectedNodes.Count;
            bool singleAssetSelected    = SelectedAssets.Count == 1;
            GUIBase nodeGadget          = m_treeView.SelectedNodeGadget;

            var selectedQANodes         = m_treeView.SelectedQANodes;
            var qaNode                  = m_treeView.SelectedQANode;
            FastAssetTree.eType qaTreeType = FastAssetTree.eType.None;

            MenuEntry setDeactivated;

            // Custom type of the primary view item. NodeTypeFromKey receives null when no view
            // item is selected.
            eCustomNodeId selectedNodeId    = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedViewItem?.Key);
            var selectedRoomOrderNodes      = m_treeView.SelectedRoomOrderNodes;

            // qaTreeType is set only when exactly one quick access node of these four kinds is
            // selected. It later chooses between the room manager entry and a new asset browser
            // entry.
            if (selectedQANodes.Count == 1)
            {
                eCustomNodeId qaNodeId = (eCustomNodeId)qaNode.GetId();
                switch (qaNodeId)
                {
                    case eCustomNodeId.QARecent:
                        qaTreeType = FastAssetTree.eType.Recent;
                        break;
                    case eCustomNodeId.QAFavourites:
                        qaTreeType = FastAssetTree.eType.Favourites;
                        break;
                    case eCustomNodeId.QARoomOrderRoot:
                        qaTreeType = FastAssetTree.eType.RoomOrder;
                        break;
                    case eCustomNodeId.QAPrefabs:
                        qaTreeType = FastAssetTree.eType.Prefabs;
                        break;
                }
            }


            int menuCountStart = menu.EntryCount;
            // Minimum number of added entries that earns a separator. It rises to 2 once Rename is
            // added, so a lone Rename entry gets no separator after it.
            int menuDelimiter = 1;

            // Quick access
            if (qaNode != null)
            {
                // Node-specific entries come from the primary quick access node but apply to the
                // whole selection. They are offered only when every selected quick access node has
                // that node's runtime type.
                if (selectedQANodes.All(_qaNode => _qaNode.GetType() == qaNode.GetType()))
                {
                    bool selectMultiple = false;
                    // GetMenuEntries may set selectMultiple to say its entries handle several
                    // nodes. If it does not and more than one node is selected, each entry is
                    // still added but disabled.
                    var entries = qaNode.GetMenuEntries(ref selectMultiple, selectedQANodes);

                    if (entries != null)
                    {
                        foreach (var me in entries)
                        {
                            setDeactivated = menu.AddLocalisedEntry(me.Text, delegate ()
                            {
                                me.ApplyMethod(selectedQANodes);
                            } );
                            if (selectedQANodes.Count > 1 && selectMultiple == false)
                            {
                                setDeactivated.Active = false;
                            }
                        }
                    }
                }

                // Offered if at least one selected quick access node supplies a delete delegate.
                // MenuDelete later collects only the nodes that do.
                if (selectedQANodes.Any(_qaNode => _qaNode.DeleteDelegate() != null))
                {
                    menu.AddLocalisedEntry("ResourceNode_Delete", null, "Delete", MenuDelete );
                }

                if (qaNode != null && selectedQANodes.Count == 1 && qaNode.RenameDelegate() != null)
                {
                    menu.AddLocalisedEntry("AssetBrowser_Rename", null, "Rename", MenuRename );
                    menuDelimiter = 2;
                }

                if ((menu.EntryCount - menuCountStart) >= menuDelimiter) 
                { 
                    menu.AddSeparator();
                }
            }

            // Creation.
            bool canAddResources = m_treeView.AllowCreateAsset && (selectionNone || (numAssetsSelected == 1 && SupportedAssets(eResourceOps.Create).Any()));
            // Creation needs the tree to allow it, plus either no selection or exactly one asset
            // whose node allows Create. By SupportedResourceOps that means a node with the default
            // custom type.
            if (canAddResources)
            {
                ContextMenu createMenu = CreateResourceSubMenu();
                menu.AddLocalisedSubMenuEntry("AssetBrowser_Create", createMenu);
                menu.AddSeparator();
            }

            menuCountStart = menu.EntryCount;
            // Create lone resources
            if (canAddResources)
            {
                // Shortcut to create another resource of the selected asset's type. It is skipped
                // when the selection is a container with children, and when the type has no
                // registered metadata.
                var selectedResource = SelectedAsset;
                if (selectedResource != null)
                {
                    var resContainer = selectedResource as IResourceContainer;
                    if (resContainer == null || !resContainer.ContainsChildren())
                    {
                        var metaData = IDEAssetData.GetData(selectedResource.GetType().Name);
                        if (metaData != null)
                        {
                            string singularName = Language.GetString(metaData.singularName);
                            string botnun = Language.GetString("AssetBrowser_CreateResourceType", singularName);

                            menu.AddEntry(botnun, () => { CreateResourceType(metaData); });
                        }
                    }
                }
            }

            // Extension entries are added inside the section counted from menuCountStart, so they
            // share its trailing separator.
            AddAssetMenuEntries(menu, SelectedAssets);

            if (menu.EntryCount > menuCountStart) { menu.AddSeparator(); }

            menuCountStart = menu.EntryCount;
            if (numAssetsSelected > 0)
            { 
                // The export entry and its separator appear only when the prefab-builder feature
                // is enabled.
                bool hadPrefabBuilder = false;
                if (IDE.IsFeatureEnabled("prefab-builder"))
                {
                    menu.AddLocalisedEntry("AssetBrowser_ExportPrefab", MenuPrefabExport );
                    hadPrefabBuilder = true;
                }

                if (hadPrefabBuilder)
                {
                    menu.AddSeparator();
                }


                // Resource functions
                if (!SelectedAsset.IsGhost())
                {
                    // Reached only for non-ghost assets. A single non-group asset gets Edit.
                    // Several assets, or one group, get Edit All, enabled only when some selected
                    // hierarchy reaches a resource. Both call MenuEdit.
                    if (numAssetsSelected == 1 && !IsGroup(SelectedAsset))
                    {
                        menu.AddLocalisedEntry("AssetBrowser_Edit", MenuEdit );
                    }
                    else
                    {
                        setDeactivated = menu.AddLocalisedEntry("AssetBrowser_EditAll", MenuEdit );
                        bool hasResources = SelectedAssets.Any(HasResourceInHierarchy);
                        setDeactivated.Active = hasResources;
                    }
                }

                menu.AddLocalisedEntry("AssetBrowser_EditTags", EditTags);

                // Rename
                setDeactivated = menu.AddLocalisedEntry("AssetBrowser_Rename", null, "Rename", MenuRename );
                // The Rename entry is always present here, but enabled only for exactly one asset
                // whose node allows renaming.
                setDeactivated.Active = singleAssetSelected && SupportedAssets(eResourceOps.Rename).Any();

                // Duplicate
                setDeactivated = menu.AddLocalisedEntry("ResourceNode_Duplicate", null, "AssetBrowser.Duplicate", MenuDuplicate );
                // Enabled when any selected node allows Duplicate and the primary asset is not a
                // group with children. MenuDuplicate skips groups as well.
                setDeactivated.Active = SupportedAssets(eResourceOps.Duplicate).Any() && !IsGroup(SelectedAsset);

                AddFavouriteMenuEntries(menu);
            }

            // Add existing to Default Resource Tree
            if (canAddResources)
            {
                // Importing existing resources is offered under the same conditions as creation.
                menu.AddLocalisedEntry("ResourceNode_AddExisting", MenuAddExisting);
            }

            // Delete
            if (numAssetsSelected > 0 || selectedRoomOrderNodes.Any())
            {
                setDeactivated = menu.AddLocalisedEntry("ResourceNode_Delete", null, "Delete", MenuDelete);
                // Enabled when any selected node allows Delete or any room order node is selected.
                // MenuDelete filters the nodes again with CanDeleteNode.
                setDeactivated.Active = SupportedAssets(eResourceOps.Delete).Any() || selectedRoomOrderNodes.Any();
            }

            if (menu.EntryCount > menuCountStart) { menu.AddSeparator(); }

            // Create group
            if (canAddResources && m_treeView.TreeType != FastAssetTree.eType.Recent && (selectedNodeId != eCustomNodeId.QARecent))
            {
                // Normal group creation is offered wherever resources can be added, except in the
                // recent tree or on a recent node. In every other case room order grouping is
                // considered instead.
                menu.AddLocalisedEntry("AssetBrowser_CreateGroup", MenuAddGroup);
                menu.AddSeparator();
            }
            else
            {
                bool canGroup = false;
                // Room order grouping needs a selection made only of room order nodes, or no
                // selection while the room order tree is shown.
                if ((selectedRoomOrderNodes.Any() && selectedRoomOrderNodes.Count == numNodesSelected) || (selectionNone && m_treeView.TreeType == FastAssetTree.eType.RoomOrder))
                {
                    menu.AddLocalisedEntry("AssetBrowser_CreateGroup", MenuAddRoomOrderGroup);
                    canGroup = true;
                }

                if (selectedRoomOrderNodes.Any() && selectedRoomOrderNodes.Count == numNodesSelected)
                {
                    var groupNodes = selectedRoomOrderNodes.Where(_node => _node.IsGroupNode);
                    if (groupNodes.Any())
                    {
                        MenuEntry entry = menu.AddEntry("Ungroup", MenuRoomOrderUngroup);
                        bool hadNonEmptyGroups = groupNodes.Any(_node => _node.children.Any());
                        // Ungroup appears when any selected room order node is a group. It is
                        // disabled when every such group is empty.
                        entry.Deactivated = !hadNonEmptyGroups;
                        canGroup = true;
                    }
                }

                if (canGroup)
                {
                    menu.AddSeparator();
                }
            }

            // Expand children
            setDeactivated = menu.AddLocalisedEntry("AssetBrowser_ExpandChildren", ExpandChildren);
            // Expand Children stays in the menu but is disabled unless some selected item has
            // children.
            bool haveChildren = m_treeView.SelectedViewItems.Any(_viewItem => _viewItem.HasChildren);
            setDeactivated.Deactivated = !haveChildren;

            // Expand/collapse all nodes.
            menu.AddLocalisedEntry("ResourceTree_ExpandAll", ExpandAll);
            menu.AddLocalisedEntry("ResourceTree_CollapseAll", CollapseAll);

            // The Arrange submenu appears only when every selected node is a room order node,
            // because MenuArrange moves only those.
            if (selectedRoomOrderNodes.Any() && selectedRoomOrderNodes.Count == m_treeView.SelectedNodes.Count)
            {
                ContextMenu arrangeMenu = new ContextMenu();
                arrangeMenu.AddLocalisedEntry("AssetBrowser_SendToTop", Menu_ArrangeTop);
                arrangeMenu.AddLocalisedEntry("AssetBrowser_UpOne", Menu_ArrangeUp);
                arrangeMenu.AddLocalisedEntry("AssetBrowser_DownOne", Menu_ArrangeDown);
                arrangeMenu.AddLocalisedEntry("AssetBrowser_SendToBottom", Menu_ArrangeBottom);
                menu.AddSeparator();
                menu.AddLocalisedSubMenuEntry("AssetBrowser_Arrange", arrangeMenu);
            }

            // This section's separator is inserted later at this index, ahead of the entries,
            // rather than appended after them.
            menuCountStart = menu.Entries.Count;
            // Show-in-tree needs exactly one selected node in the default tree. That node must
            // carry a resource and a custom type other than Default.
            if (m_treeView.TreeType == FastAssetTree.eType.Default && m_treeView.SelectedNodes.Count == 1)
            {
                object selectedNodeKey = m_treeView.SelectedNode;
                ResourceBase resId = FastAssetTree.ResIdFromKey(selectedNodeKey);
                if (resId != null && selectedNodeId != eCustomNodeId.Default)
                {
                    menu.AddLocalisedEntry("AssetBrowser_ShowTreeLocation", MenuShowTreeLocation);
                }
            }

            // A single selected quick access root opens the room manager for the room order tree,
            // or otherwise a new asset browser on that quick access tree. Without such a root, a
            // single selected group can open a browser of its own.
            if (qaTreeType != FastAssetTree.eType.None)
            {
                if (qaTreeType == FastAssetTree.eType.RoomOrder)
                {
                    menu.AddLocalisedEntry("AssetBrowser_RoomManager", delegate () { m_assetBrowser.OpenRoomManagerWindow(null); });
                }
                else
                {
                    menu.AddLocalisedEntry("AssetBrowser_NewAssetBrowser", delegate () { Command.execute("open_asset_browser", m_assetBrowser.Project, qaTreeType); });
                }
            }
            else
            {
                if (numAssetsSelected == 1 && IsGroup(SelectedAsset))
                {
                    menu.AddLocalisedEntry("AssetBrowser_NewAssetBrowser", delegate () { Command.execute("open_asset_browser", SelectedAsset); });
                }

                if (selectionNone || numAssetsSelected > 0)
                {
                    // Offered with no selection, which opens the project location, or with assets
                    // selected.
                    menu.AddLocalisedEntry("ResourceNode_OpenInExplorer", null, "AssetBrowser.OpenInExplorer", OpenInExplorer );
                }
            }

            // The separator goes at the start of the section, so it precedes these entries.
            if (menu.Entries.Count > menuCountStart) { menu.InsertSeparator(menuCountStart); }

            // Optional colour picker embedded in the menu. Picking a colour closes the menu.
            if (m_treeView.CanShowColourPicker())
            {
                Action<Colour> onSComplete = delegate (Colour _colour)
                {
                    menu.DeactivateMenu();
                };

                GUIBase palGadget = m_assetBrowser.ColourPicker.MenuColourPicker(m_treeView, onSComplete);

                menu.AddSeparator();
                menu.AddMenuGadget(palGadget, new GridLayout(1, eGridLayoutMode.EqualSize));

                // Runs once, after the first layout, to stretch the picker to the menu's content
                // width in raw units.
                menu.OnLayoutUpdate.DoOnce(delegate (bool _updated, rect _contentArea, rect _clipArea)
                {
                    palGadget.Width = new GUIMeasurement(_contentArea.w, eGUIMeasurementMode.Raw);
                });
            }

            return menu;
        }

        /// <summary>
        /// Scans the selection for at least one favourite and at least one non-favourite. A mixed
        /// selection gets both entries, a uniform one gets only the matching entry, and an empty
        /// one gets neither.
        /// </summary>
        void AddFavouriteMenuEntries(ContextMenu menu)
        {
            // Favourites
            bool anyAdd     = false;
            bool anyRemove  = false;
            foreach (ResourceBase asset in SelectedAssets)
            {
                bool isFavourite = m_assetBrowser.IsFavourite(asset);
                anyRemove |= isFavourite;
                anyAdd |= !isFavourite;
            }

            if (anyAdd & anyRemove)
            {
                menu.AddLocalisedEntry("AssetBrowser_AddFavourite", MenuAddFavourite);
                menu.AddLocalisedEntry("AssetBrowser_RemoveFavourite", MenuRemoveFavourite);
            }
            else if (anyRemove)
            {
                menu.AddLocalisedEntry("AssetBrowser_RemoveFavourite", MenuRemoveFavourite);
            }
            else if (anyAdd)
            {
                menu.AddLocalisedEntry("AssetBrowser_AddFavourite", MenuAddFavourite);
            }
        }

        /// <summary>
        /// Lets each registered menu extension add entries for the selected assets of the types it
        /// supports. Each extension also receives the primary selected asset, or null when that
        /// asset's type is unsupported. Returns at once for an empty selection.
        /// </summary>
        void AddAssetMenuEntries(ContextMenu menu, List<ResourceBase> selectedAssets)
        {
            if (selectedAssets.Count <= 0) { return; }

            int menuCountStart = menu.Entries.Count;
            foreach (IAssetMenuExtension _extension in AssetExtensionManager.MenuExtensions)
            {
                List<ResourceBase> selectedOfType = new List<ResourceBase>();

                foreach (ResourceBase _asset in selectedAssets)
                {
                    if (_asset != null && _extension.SupportedTypes.Contains(_asset.GetType()))
                    {
                        selectedOfType.Add(_asset);
                    }
                }

                // Extensions that support none of the selected types add nothing.
                if (selectedOfType.Count == 0) { continue; }

                ResourceBase selectedResource = SelectedAsset;
                if (selectedResource != null && !_extension.SupportedTypes.Contains(selectedResource.GetType()))
                { 
                    selectedResource = null;
                }

                _extension.AddMenuEntries(m_assetBrowser, selectedOfType, selectedResource, menu);
            }

            // Every entry the extensions added gets an extra click handler, so resources they
            // create end up selected.
            int index = menu.Entries.Count;
            if (index > menuCountStart)
            {
                for (int _index = menuCountStart; _index < index; _index++)
                {
                    MenuEntry entry = menu.Entries.ElementAt(_index) as MenuEntry;
                    if (entry != null)
                    {
                        entry.OnButtonClick.DoEveryTime(delegate ()
                        {
                            // Selection of the new resources is scoped to a folder: the selected
                            // item when it is a folder, otherwise its parent. The parent may be
                            // null, and then no key is passed.
                            ViewItem item = m_treeView.SelectedViewItem;
                            if (item != null && !item.IsFolder)
                            {
                                item = item.Parent;
                            }

                            m_treeView.SelectNewResources(reverse: true, item != null ? item.Key : null);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// One entry per resource type from AssetHelper, with a font icon preferred over the icon
        /// path, and with the type's hotkey name. Each lambda captures its own resMeta because a
        /// foreach variable is fresh on every iteration.
        /// </summary>
        ContextMenu CreateResourceSubMenu()
        {
            ContextMenu subMenu = new ContextMenu();
            foreach (IDEAssetData resMeta in AssetHelper.GetResourceTypes())
            {
                subMenu.AddLocalisedEntry(resMeta.singularName, resMeta.fontIcon ?? resMeta.iconPath, resMeta.CreationHotkeyName, () => CreateResourceType(resMeta));
            }
            return subMenu;
        }

        /// <summary>
        /// New resources are placed relative to the current primary view item.
        /// </summary>
        void CreateResourceType(IDEAssetData _resMeta)
        {
            m_treeView.AddNewResource(_resMeta, m_treeView.SelectedViewItem);
        }

        /// <summary>
        /// Converts the asset only when the OK/Cancel dialog returns Yes. Any other result leaves
        /// the asset unchanged.
        /// </summary>
        void MenuGhostToFullResource(ResourceBase asset)
        {
            Action ghostToFullResource = delegate ()
            {
                asset.ConvertGhostToFullResource();
            };

            ConfirmDialog.ShowDialog("OKCancelDialog", delegate (ConfirmDialog.eResult _result)
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    ghostToFullResource();
                }
            }, "PrefabLibrary_GhostToFullResourceMsg", "PrefabLibrary_GhostToFullResourceTitle");
        }

        void MenuAddFavourite()
        {
            m_assetBrowser.SetFavourite(SelectedAssets, true);
        }

        /// <summary>
        /// Uses the resource of the single selected node. The menu offers this entry only when that
        /// id is not null.
        /// </summary>
        void MenuShowTreeLocation()
        {
            ResourceBase id = FastAssetTree.ResIdFromKey(m_treeView.SelectedNode);
            m_treeView.SelectMainTreeResourceNode(id);
        }

        void MenuRemoveFavourite()
        {
            m_assetBrowser.SetFavourite(SelectedAssets, false);
        }

        void EditTags()
        {
            // Opens the tag editor only when the primary node gadget carries a resource. The edit
            // applies to the whole selected asset list.
            FAssetTreeNode node = m_treeView.SelectedNodeGadget;
            if (node != null && node.ResourceId != null)
            {
                Gadgets.TagEditor.ShowWindow(node, SelectedAssets, WindowInterface);
            }
        }

        /// <summary>
        /// Chooses what to expand from where the selection sits. In the default tree, a plain node
        /// expands resources only and a custom node expands system folders only. In any other tree
        /// type, resources are expanded and system folders are not.
        /// </summary>
        void ExpandAll()
        {
            eCustomNodeId customId = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedNode);
            bool expandResources = customId == eCustomNodeId.Default || m_treeView.TreeType != FastAssetTree.eType.Default;
            bool expandSystemFolders = customId != eCustomNodeId.Default && m_treeView.TreeType == FastAssetTree.eType.Default;
            m_treeView.ExpandCollapseAll(expand: true, expandResources, expandSystemFolders);
        }

        /// <summary>
        /// Same flag choice as ExpandAll, with expand set to false.
        /// </summary>
        void CollapseAll()
        {
            eCustomNodeId customId = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedNode);
            bool expandResources = customId == eCustomNodeId.Default || m_treeView.TreeType != FastAssetTree.eType.Default;
            bool expandSystemFolders = customId != eCustomNodeId.Default && m_treeView.TreeType == FastAssetTree.eType.Default;
            m_treeView.ExpandCollapseAll(expand: false, expandResources, expandSystemFolders);
        }

        void ExpandChildren()
        {
            // Deferred filter, evaluated once by the loop below.
            var expandNodes = m_treeView.SelectedViewItems.Where(_viewItem => _viewItem.HasChildren);
            foreach (ViewItem viewItem in expandNodes)
            {
                m_treeView.ExpandChildren(viewItem);
            }
        }

        /// <summary>
        /// Opens one location per distinct value that RalvoVel.GetDirectoryName returns for the
        /// selected assets' paths, each combined onto the ${project_dir} token. Assets with an
        /// empty path or result are skipped. The HashSet stops a location shared by several assets
        /// from opening twice. If nothing remains, the project directory itself is opened.
        /// </summary>
        public void OpenInExplorer()
        {
            HashSet<string> paths = new HashSet<string>();
            foreach (ResourceBase resId in SelectedAssets)
            {
                if (!string.IsNullOrEmpty(resId.path))
                {
                    string dir = RalvoVel.GetDirectoryName(resId.path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        paths.Add(RalvoVel.Combine("${project_dir}", dir));
                    }
                }
            }

            if (paths.Count == 0)
            {
                FileSystem.OpenLocation("${project_dir}");
            }
            else
            {
                foreach (string path in paths)
                {
                    FileSystem.OpenLocation(path);
                }
            }
        }
        
        /// <summary>
        /// If an asset extension handles the double click, the asset is recorded as recent and
        /// nothing more happens. In every other case, including a null node or resource, MenuEdit
        /// runs on the current selection rather than on _node.
        /// </summary>
        public void DoubleClickNode(ViewItem _node)
        {
            var resId = _node?.ResId;
            if (resId != null)
            {
                var assetExtension = AssetExtensionManager.GetAssetExtension(resId.GetType());
                if (assetExtension != null && assetExtension.DoubleClickFunction(resId))
                {
                    m_assetBrowser.AddRecentItem(resId);
                    return;
                }
            }

            MenuEdit();
        }

        /// <summary>
        /// Exports the selected assets with folder contents flattened and the folders themselves
        /// left out. Distinct drops repeats when a folder and items inside it are both selected.
        /// </summary>
        void MenuPrefabExport()
        {
            var selectedAssets = SelectedAssets;
            if (selectedAssets.Count > 0)
            {
                List<ResourceBase> resList = new List<ResourceBase>();

                foreach (var resource in selectedAssets)
                {
                    resList.AddRange(GetResourcesInHeirarchy(resource, false));
                }

                var resDistinctList = resList.Distinct().ToList();

                Command.execute("create_prefab_package_with_resources", resDistinctList);
            }
        }

        /// <summary>
        /// Opens editors for every non-folder resource under the selection, without repeats. Below
        /// maxBeforeWarning the editors open at once. At or above the limit, the module asks first
        /// and passes the count: a limit of 10 with 12 resources shows the warning with "12". With
        /// no assets selected, the primary quick access node's apply delegate runs instead, if it
        /// has one.
        /// </summary>
        void MenuEdit()
        {
            var selectedAssets = SelectedAssets;
            if (selectedAssets.Count > 0)
            {
                // Build list of resources to open.
                List<ResourceBase> resList = new List<ResourceBase>();

                foreach (var resource in selectedAssets)
                {
                    resList.AddRange(GetResourcesInHeirarchy(resource, false));
                }

                var resDistinctList = resList.Distinct().ToList();

                // Present a confirmation message
                int maxBeforeWarning = AssetBrowserModule.Preferences.maxResourcesBeforeWarning;

                Action showTheResources = delegate ()
                {
                    ResourcesHelper.OpenResourceEditors(resDistinctList);
                };

                if (resDistinctList.Count < maxBeforeWarning)
                {
                    showTheResources();
                }
                else
                {
                    string message = "ResourceTree_LotsOfResourcesWarning";
                    string confirmPref = "cloud.AssetBrowser.Confirm Dialogs.resourceOpenAllConfirm";
                    string[] args = new string[] { resDistinctList.Count.ToString() };
                    m_assetBrowser.PresentConfirmationDialog(message, args, confirmPref, showTheResources);
                }
            }
            else
            {
                // See if a Quick Access node exists to handle this.
                QuickAccessNode qaNode = m_treeView.SelectedQANode;
                if (qaNode != null)
                {
                    qaNode.ApplyDelegate()?.Invoke();
                }
            }
        }

        /// <summary>
        /// Imports into the selected resource when it is a container. For any other selection, or
        /// none, folder stays null.
        /// </summary>
        void MenuAddExisting()
        {
            IResourceContainer folder = null;

            object keyNode = m_treeView.SelectedNode;
            if (keyNode != null)
            {
                ResourceBase resId = FastAssetTree.ResIdFromKey(keyNode);
                if (resId != null)
                {
                    folder = resId as IResourceContainer;
                }
            }

            ResourcesHelper.OpenBrowserToImportFromYY(folder);
        }

        /// <summary>
        /// Adds a new folder relative to the current primary view item.
        /// </summary>
        void MenuAddGroup()
        {
            var metaData = SerialiseInfo.GetMetaData<GMFolder>();

            m_treeView.AddNewResource(IDEAssetData.GetData<GMFolder>(), m_treeView.SelectedViewItem);
        }


        /// <summary>
        /// Acts only on the primary quick access node, and only when it is a room order child that
        /// is a group. Whether the emptied group is then removed depends on a preference.
        /// </summary>
        void MenuRoomOrderUngroup()
        {
            GMProject project = m_assetBrowser.Project;
            QARoomOrderChild child = m_treeView.SelectedQANode as QARoomOrderChild;

            if (child != null && child.IsGroup())
            {
                project.UngroupRoomOrderGroup(child.RoomOrderNode);

                if (AssetBrowserModule.Preferences.ungroupDeletesGroup)
                {
                    project.RemoveRoomOrderGroup(child.RoomOrderNode);
                }
            }
        }

        /// <summary>
        /// Creates a room order group placed relative to the selection. A single selected group
        /// becomes the parent and is expanded. Any other selected node makes the new group its
        /// sibling, at that node's index in its parent or in the project's top-level list. With no
        /// room order node selected, the group goes to the top-level list with index -1.
        /// </summary>
        internal void MenuAddRoomOrderGroup()
        {
            GMProject project = ProjectInfo.Current;

            var roomOrderNodes = m_treeView.SelectedNodes.Where(_key => FastAssetTree.RoomOrderNodeFromKey(_key) != null);
            // Sorted into view order, so any moves below keep the on-screen order.
            roomOrderNodes = m_treeView.ViewSortNodes(roomOrderNodes);
            List<GMRoomOrderNode> roomOrderGroups = roomOrderNodes.Select(_key => FastAssetTree.RoomOrderNodeFromKey(_key)).ToList();

            int indexInParent = -1;
            GMRoomOrderNode parentRoomGroup = null;
            GMRoomOrderNode selectedRoomOrderNode = FastAssetTree.RoomOrderNodeFromKey(m_treeView.SelectedNode);
            ResourceList<GMRoomOrderNode> parentGroup = project.RoomOrderNodes;
            if (selectedRoomOrderNode != null)
            {
                if (selectedRoomOrderNode.IsGroupNode && roomOrderGroups.Count == 1)
                {
                    parentRoomGroup = selectedRoomOrderNode;
                    parentGroup = parentRoomGroup.children;

                    m_treeView.SetNodeKeyExpanded(new RoomOrderNodeKey(null, eCustomNodeId.QARoomOrderChild, parentRoomGroup), true);
                }
                else
                {
                    parentRoomGroup = selectedRoomOrderNode.parent;
                    // A null parent means the node sits in the project's top-level room order
                    // list.
                    parentGroup = parentRoomGroup?.children ?? project.RoomOrderNodes;
                    indexInParent = parentGroup.IndexOf(selectedRoomOrderNode);
                }
            }

            string DEFAULT_NAME = Language.GetString("AssetBrowser_DefaultGroupName");
            string groupName = DEFAULT_NAME;
            // existingNames is deferred, but parentGroup does not change inside the loop. The
            // numeric suffix grows until the name is free: if the default name and the default
            // name followed by 1 both exist among sibling groups, the result is the default name
            // followed by 2.
            var existingNames = parentGroup.Where(_node => _node.IsGroupNode).Select(_node => _node.groupName);
            int suffixIndex = 1;
            while (existingNames.Contains(groupName))
            {
                groupName = DEFAULT_NAME + suffixIndex++;
            }

            GMRoomOrderNode groupNode = project.AddRoomOrderGroup(groupName, parentRoomGroup, indexInParent);
            RoomOrderNodeKey newNodeKey = new RoomOrderNodeKey(null, eCustomNodeId.QARoomOrderChild, groupNode);
            bool needSelect = true;
            // When several room order nodes were selected, they are moved into the new group in
            // view order and the group is expanded. needSelect is then false for the final
            // SelectNodeKey call.
            if (groupNode != null && roomOrderGroups.Count > 1)
            {
                foreach (GMRoomOrderNode roomOrderGroup in roomOrderGroups)
                {
                    project.MoveRoomOrder(roomOrderGroup, groupNode);
                }

                m_treeView.SetNodeKeyExpanded(newNodeKey, true);
                needSelect = false;
            }

            m_treeView.SelectNodeKey(newNodeKey, true, needSelect);
        }

        /// <summary>
        /// Moves every selected room order node. The nodes are put in view order, reversed for
        /// downward moves, and the first one sets the target parent and insert index. The rest
        /// follow, using the index each move returns.
        /// </summary>
        void MenuArrange(eNodeArrange _arrange)
        {
            var reverseArrange = m_treeView.SelectedNodes.Where(_key => FastAssetTree.RoomOrderNodeFromKey(_key) != null);
            if (!reverseArrange.Any())
            {
                return;
            }

            reverseArrange = m_treeView.ViewSortNodes(reverseArrange);
            if (_arrange == eNodeArrange.MoveBottom || _arrange == eNodeArrange.MoveDownOne)
            {
                reverseArrange = reverseArrange.Reverse();
            }

            List<GMRoomOrderNode> roomOrderGroups = reverseArrange.Select(_key => FastAssetTree.RoomOrderNodeFromKey(_key)).ToList();

            GMProject project = m_assetBrowser.Project;
            GMRoomOrderNode selectedRoomOrderNode = roomOrderGroups.First();
            object selectedRoomNodeKey = reverseArrange.First();
            GMRoomOrderNode parentGroupNode = selectedRoomOrderNode.parent;
            // A null parent means the top-level project list, as elsewhere in this class.
            ResourceList<GMRoomOrderNode> parentGroup = parentGroupNode == null ? project.RoomOrderNodes : selectedRoomOrderNode.parent.children;

            int curIndex = parentGroup.IndexOf(selectedRoomOrderNode);
            int insertIndex = 0;
            if (_arrange == eNodeArrange.MoveTop)
            {
                // Moving to the top from the first place inside a group targets the group's own
                // parent, so the node leaves its group.
                if (curIndex == 0 && parentGroupNode != null)
                {
                    parentGroupNode = selectedRoomOrderNode.parent.parent;
                }
                insertIndex = 0;
            }
            else if (_arrange == eNodeArrange.MoveBottom)
            {
                // Likewise at the bottom: a node already last in a group moves to the group's
                // parent, with -1 as the index.
                if (curIndex == parentGroup.Count - 1 && parentGroupNode != null)
                {
                    parentGroupNode = selectedRoomOrderNode.parent.parent;
                }
                insertIndex = -1;
            }
            else if (_arrange == eNodeArrange.MoveUpOne)
            {
                // Up one targets the row directly above in the flat view list. The node is
                // inserted at that row's index in that row's parent, taking its place and pushing
                // it down. At the first row the node is its own anchor.
                int index = m_treeView.m_viewList.FindIndex(_viewItem => _viewItem.Key.Equals(selectedRoomNodeKey));
                if (index < 0)
                {
                    return;
                }
                GMRoomOrderNode aboveNode = (index == 0) ? selectedRoomOrderNode : FastAssetTree.RoomOrderNodeFromKey(m_treeView.m_viewList[index - 1].Key);
                if (aboveNode == null)
                {
                    return;
                }

                parentGroupNode = aboveNode.parent;
                parentGroup = parentGroupNode == null ? project.RoomOrderNodes : parentGroupNode.children;

                insertIndex = parentGroup.IndexOf(aboveNode);
            }
            else if (_arrange == eNodeArrange.MoveDownOne)
            {
                var viewItems = m_treeView.m_viewList;
                int index = viewItems.FindIndex(_viewItem => _viewItem.Key.Equals(selectedRoomNodeKey));
                if (index < 0)
                {
                    return;
                }

                ViewItem curViewItem = viewItems[index];

                // Finds the next row that is not deeper than the current one, which skips the
                // current node's own visible children.
                int nextIndex = -1;
                for (int i = index + 1; i < viewItems.Count; ++i)
                {
                    if (viewItems[i].Depth <= curViewItem.Depth)
                    {
                        nextIndex = i;
                        break;
                    }
                }

                if (nextIndex != -1)
                {
                    ViewItem nextViewItem = viewItems[nextIndex];
                    GMRoomOrderNode belowNode = FastAssetTree.RoomOrderNodeFromKey(nextViewItem.Key);
                    if (belowNode == null)
                    {
                        return;
                    }

                    // An expanded group with children below receives the node as its first child.
                    // Otherwise the node goes right after that row in its parent. With no row
                    // below, insertIndex is -1, the value MoveBottom also uses.
                    if (belowNode.IsGroupNode && belowNode.children.Any() && m_treeView.IsNodeExpanded(nextViewItem))
                    {
                        // group node, so it'll end up in the children
                        parentGroupNode = belowNode;
                        parentGroup = parentGroupNode == null ? project.RoomOrderNodes : parentGroupNode.children;

                        insertIndex = 0;
                    }
                    else
                    {
                        parentGroupNode = belowNode.parent;
                        parentGroup = parentGroupNode == null ? project.RoomOrderNodes : parentGroupNode.children;

                        insertIndex = parentGroup.IndexOf(belowNode) + 1;
                    }
                }
                else
                {
                    insertIndex = -1;
                }
            }

            // Chains the moves. After an upward move, the next node goes after the one just
            // placed, so moving A and B to the top puts A at 0 and B at 1. Downward moves run on
            // the reversed list, so the next node came earlier in view and is inserted at
            // insertedAt, ahead of the one just placed. A move returning -1 leaves insertIndex
            // unchanged.
            for (int i = 0; i < roomOrderGroups.Count; ++i)
            {
                int insertedAt = project.MoveRoomOrder(roomOrderGroups[i], parentGroupNode, insertIndex);
                if (insertedAt != -1)
                {
                    if (_arrange == eNodeArrange.MoveTop || _arrange == eNodeArrange.MoveUpOne)
                    {
                        insertIndex = insertedAt + 1;
                    }
                    else
                    {
                        insertIndex = insertedAt;
                    }
                }
            }
        }

        /// <summary>
        /// Entry points for the Arrange submenu, one per direction.
        /// </summary>
        internal void Menu_ArrangeTop()
        {
            MenuArrange(eNodeArrange.MoveTop);
        }

        internal void Menu_ArrangeBottom()
        {
            MenuArrange(eNodeArrange.MoveBottom);
        }

        internal void Menu_ArrangeUp()
        {
            MenuArrange(eNodeArrange.MoveUpOne);
        }

        internal void Menu_ArrangeDown()
        {
            MenuArrange(eNodeArrange.MoveDownOne);
        }

        /// <summary>
        /// Starts an in-place rename of the primary node gadget.
        /// </summary>
        public void MenuRename()
        {
            FAssetTreeNode selectedNode = m_treeView.SelectedNodeGadget;

            m_treeView.RenameNode(selectedNode);
        }

        /// <summary>
        /// Deletes in two separate passes. First, nodes that allow Delete are expanded into
        /// resources and room order groups, each without repeats. If resources are involved a
        /// confirmation is shown; bare room order groups are removed at once without one. Second,
        /// selected quick access nodes with delete delegates are removed together after a single
        /// confirmation.
        /// </summary>
        public void MenuDelete()
        {
            var deleteList = m_treeView.SelectedNodes.Where(CanDeleteNode);

            if (deleteList.Any())
            {
                List<ResourceBase> assets = new List<ResourceBase>();
                List<GMRoomOrderNode> roomOrderGroups = new List<GMRoomOrderNode>();
                foreach (var node in deleteList)
                {
                    GetResourcesInHeirarchy2(node, assets, roomOrderGroups);
                }

                assets = assets.Distinct().ToList();
                roomOrderGroups = roomOrderGroups.Distinct().ToList();

                var roomOrderGroupNames = roomOrderGroups.Select(_node => _node.groupName);

                if (assets.Any())
                {
                    string confirmDialogPref = "cloud.AssetBrowser.Confirm Dialogs.resourceDeleteConfirm";
                    string message;
                    string[] arguments;

                    // For several resources, the first argument is the resource count and the
                    // second lists group names first, then resource names.
                    if (assets.Count > 1)
                    {
                        message = "AssetBrowser_MultipleResourceDelete_Confirm";
                        List<string> resourceNames = assets.Select(_resId => _resId.name).ToList();
                        resourceNames.InsertRange(0, roomOrderGroupNames);
                        arguments = new string[] { assets.Count.ToString(), string.Join(", ", resourceNames) };
                    }
                    else
                    {
                        // Need to gather what resources are dependents, and what the dependents are dependents on.
                        List<string> references = new List<string>();
                        // For a single resource, each active referencing resource is walked up its
                        // parents until the next parent is missing, the project or a folder. The
                        // name shown is that top-level owner, listed once, and only if it is
                        // active and named.
                        var referencedRes = assets[0]?.references.Where(r => r.State == SolbeTec.Resources.ResourceState.Active);
                        if (referencedRes != null)
                        {
                            foreach (ResourceBase assetRef in referencedRes)
                            {
                                ResourceBase o = assetRef;
                                while (o?.parent?.GetType() != null
                                    && o?.parent?.GetType() != typeof(GMProject)
                                    && o?.parent?.GetType() != typeof(GMFolder))
                                {
                                    o = o.parent;
                                }

                                if (o.State == SolbeTec.Resources.ResourceState.Active
                                    && !string.IsNullOrEmpty(o.name)
                                    && !references.Contains(o.name))
                                {
                                    references.Add(o.name);
                                }
                            }
                        }

                        if (references.Any())
                        {
                            message = "AssetBrowser_ResourceDelete_ConfirmWithDependents";
                            arguments = new string[] { assets[0].name, string.Join(", ", references) };
                        }
                        else
                        {
                            List<string> resourceNames = new List<string>() { assets[0].name };
                            resourceNames.InsertRange(0, roomOrderGroupNames);
                            message = "AssetBrowser_ResourceDelete_Confirm";
                            arguments = new string[] { string.Join(", ", resourceNames) };
                        }
                    }

                    // Any GMObject whose collision events are referenced elsewhere switches to the
                    // events message and clears the preference key passed to the dialog.
                    var hadCollisions = assets.Select(_id => _id as GMObject).Where(_res => _res != null);
                    foreach (GMObject gmObject in hadCollisions)
                    {
                        if (gmObject.GetReferencingCollisionEvents(true).Any())
                        {
                            message = assets.Count > 1 ? "AssetBrowser_MultipleResourceDelete_Events_Confirm" : "AssetBrowser_ResourceDelete_Events_Confirm";
                            confirmDialogPref = null;
                            break;
                        }
                    }

                    string roomGroupMessage = null;
                    // Room order groups add a warning text and use their own confirm preference,
                    // which overrides the earlier one.
                    if (roomOrderGroups.Any())
                    {
                        roomGroupMessage = "AssetBrowser_RoomOrderGroupDeleteWarning";
                        confirmDialogPref = "cloud.AssetBrowser.Confirm Dialogs.roomOrderGroupDeleteConfirm";
                    }

                    // Removal happens only in the confirmation callback: resources first, then
                    // room order groups.
                    m_assetBrowser.PresentConfirmationDialog(message, arguments, confirmDialogPref, delegate ()
                    {
                        foreach (ResourceBase resId in assets)
                        {
                            resId.RemoveResourceFromProject();
                        }
                        foreach (GMRoomOrderNode roomOrderGroup in roomOrderGroups)
                        {
                            m_assetBrowser.Project.RemoveRoomOrderGroup(roomOrderGroup);
                        }
                    }, roomGroupMessage);
                }
                else if (roomOrderGroups.Any())
                {
                    foreach (GMRoomOrderNode roomOrderGroup in roomOrderGroups)
                    {
                        m_assetBrowser.Project.RemoveRoomOrderGroup(roomOrderGroup);
                    }
                }
            }

            var selectedQANodes = m_treeView.SelectedQANodes;
            if (selectedQANodes.Any())
            {
                List<DeleteDelegate> delList = new List<DeleteDelegate>();
                string message      = null;
                string confirmPref  = null;
                // The message and preference come from the first node that supplies a delegate.
                // All collected delegates run together in the callback.
                foreach (QuickAccessNode qaNode in selectedQANodes)
                {
                    DeleteDelegate delDel = qaNode.DeleteDelegate();
                    if (delDel != null)
                    {
                        delList.Add(delDel);
                        if (message == null)
                        {
                            message = qaNode.DeleteConfirmMsg;
                            confirmPref = qaNode.DeleteConfirmPref;
                        }
                    }
                }

                m_assetBrowser.PresentConfirmationDialog(message, null, confirmPref, delegate ()
                {
                    foreach (DeleteDelegate deleteDel in delList)
                    {
                        deleteDel?.Invoke();
                    }
                });
            }
        }
        
        /// <summary>
        /// Duplicates each selected resource whose node allows it, skipping groups with children. A
        /// copy gets its own Colour built from the original's tag colour. Under custom sort it is
        /// moved to the original's sortOrder + 1 in its parent, so an original at 3 puts the copy
        /// at 4. If anything was duplicated, the new resources are selected under the primary
        /// item's parent and the project is saved. The gadgets are refreshed in the save callback
        /// whatever the outcome.
        /// </summary>
        public void MenuDuplicate()
        {
            var duplicateNodes = SupportedAssets(eResourceOps.Duplicate);
            bool hadDuplicated = false;
            foreach (var node in duplicateNodes)
            {
                ResourceBase newResource;
                if (!IsGroup(node) && node.DuplicateResource(out newResource))
                {
                    hadDuplicated = true;

                    // Tag the duplicate with the same colour.
                    Colour nodeColour;
                    if (FastAssetTree.NodeColours.TryGetValue(node, out nodeColour))
                    {
                        FastAssetTree.NodeColours[newResource] = new Colour(nodeColour);
                    }

                    // If tree is being custom sorted, insert the resource right after the original node.
                    if (m_assetBrowser.SortFilterParams.SortType == eSortType.Custom)
                    {
                        ProjectManager.MoveResource(newResource, newResource.parent as IResourceContainer, node.sortOrder + 1);
                    }
                }
            }

            if (hadDuplicated)
            {
                ViewItem selectedViewItem = m_treeView.SelectedViewItem;
                m_treeView.SelectNewResources(reverse: true, selectedViewItem != null ? selectedViewItem.Parent?.Key : null);

                ProjectManager.SaveProject(m_assetBrowser.Project, delegate (GMProject _project, bool _wasSuccessful, Exception _serialiseException)
                {
                    m_treeView.RefreshGadgets();
                });
            }
        }

        /// <summary>
        /// Delete permission for one node key, used by MenuDelete to filter the selection.
        /// </summary>
        private bool CanDeleteNode(object _key) => SupportedResourceOps(_key).HasFlag(eResourceOps.Delete);
    }
}
