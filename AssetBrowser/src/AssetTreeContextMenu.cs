/*
 * Builds and runs the right-click menu for the asset tree, and carries out the actions its entries
 * trigger. ShowMenu discards any earlier menu and calls BuildContextMenu, which reads the tree's
 * current selection: its node keys, resources, quick-access nodes and room-order nodes. It then
 * adds sections of entries, each followed by a separator only when that section added something.
 * Most entries call back into private handlers here; those handlers read the selection again at
 * click time and act on the project, the tree or the browser module. SupportedResourceOps sets
 * which create, delete, rename and duplicate actions each node key allows, and both menu building
 * and the handlers consult it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.AssetBrowser.Gadgets;

namespace SolbeTec.Plugins.AssetBrowser
{

    /// <summary>
    /// Holds no selection state of its own; every property below reads through to the tree, so
    /// handlers see the selection as it is when the entry is clicked, not as it was when the menu
    /// was built.
    /// </summary>
    internal class AssetTreeContextMenu
    {
        /// <summary>
        /// The menu currently shown, or null; ShowMenu replaces it and DestroyMenu tears it down.
        /// </summary>
        ContextMenu m_assetContextMenu;
        /// <summary>
        /// Owning browser module, used for the window manager, the project, favourites, recents,
        /// confirmation dialogs and the colour picker.
        /// </summary>
        AssetBrowserModule m_assetBrowser;
        /// <summary>
        /// Tree whose selection drives the menu and whose nodes most handlers change.
        /// </summary>
        FastAssetTree m_treeView;

        /// <summary>
        /// Window interface handed to the tag editor; it comes from the module's IDE window
        /// manager.
        /// </summary>
        private IWindowInterface WindowInterface
        {
            get
            {
                return m_assetBrowser.Ide.WindowManager;
            }
        }

        /// <summary>
        /// Resources behind the selected nodes, as reported by the tree; selectedCount in
        /// BuildContextMenu and most handlers use this list.
        /// </summary>
        private List<ResourceBase> SelectedAssets
        {
            get
            {
                return m_treeView.SelectedAssets;
            }
        }

        /// <summary>
        /// The tree's single current resource, used where an entry acts on one asset even when
        /// several are selected.
        /// </summary>
        private ResourceBase SelectedAsset
        {
            get
            {
                return m_treeView.SelectedAsset;
            }
        }

        /// <summary>
        /// Keeps selected node keys whose allowed operations include _operation, maps them to
        /// resources and drops keys with no resource. A room-order group node passes the Delete
        /// filter but has no resource, so it never appears here.
        /// </summary>
        private IEnumerable<ResourceBase> SupportedAssets(eResourceOps _operation)
        {
            return m_treeView.SelectedNodes
                .Where((_key) => SupportedResourceOps(_key).HasFlag(_operation))
                .Select((_key) => FastAssetTree.ResIdFromKey(_key))
                .Where((_resId) => _resId != null);
        }

        /// <summary>
        /// Only stores references; nothing is built until ShowMenu.
        /// </summary>
        public AssetTreeContextMenu(AssetBrowserModule _module, FastAssetTree _tree)
        {
            m_assetBrowser = _module;
            m_treeView = _tree;
        }

        /// <summary>
        /// Public teardown for the owner; it removes any open menu.
        /// </summary>
        public void Destroy()
        {
            DestroyMenu();
        }

        /// <summary>
        /// Rebuilds from scratch on every call, so the entries and their Active flags always match
        /// the selection at the moment the menu opens.
        /// </summary>
        public void ShowMenu(GUIBase _parentGadget)
        {
            // The previous menu must go first so that two menus are never live and
            // m_assetContextMenu is never overwritten while one is still open.
            DestroyMenu();
            m_assetContextMenu = BuildContextMenu();
            m_assetContextMenu.ActivateMenuAtMousePos(_parentGadget, false);
        }

        /// <summary>
        /// Skips a menu that is null or already destroyed, so it can be called repeatedly; the
        /// field is cleared only after a real Destroy.
        /// </summary>
        private void DestroyMenu()
        {
            if (m_assetContextMenu != null && !m_assetContextMenu.Destroyed)
            {
                m_assetContextMenu.Destroy();
                m_assetContextMenu = null;
            }
        }

        /// <summary>
        /// Bit flags so one node can allow several operations and callers can test one with
        /// HasFlag.
        /// </summary>
        [Flags]
        enum eResourceOps
        {
            None = 0,
            Create = 1 << 0,
            Delete = 1 << 1,
            Rename = 1 << 2,
            Duplicate = 1 << 3,
            /// <summary>
            /// Union of all four operations, returned for ordinary resource nodes.
            /// </summary>
            All = Create | Delete | Rename | Duplicate
        }

        /// <summary>
        /// Maps one node key to the operations it allows. A key with no resource allows nothing,
        /// except a room-order child, which lets room-order groups be renamed or deleted. For
        /// example, a prefab quick-access node with a resource returns Delete, Rename and Duplicate
        /// but not Create, and a plain asset returns All.
        /// </summary>
        private eResourceOps SupportedResourceOps(object _nodeKey)
        {
            eCustomNodeId type = FastAssetTree.NodeTypeFromKey(_nodeKey);
            // Nodes with neither a resource nor a room-order role, such as quick-access headers,
            // are excluded here before the switch.
            if (FastAssetTree.ResIdFromKey(_nodeKey) == null && type != eCustomNodeId.QARoomOrderChild)
            {
                return eResourceOps.None;
            }

            switch (type)
            {
            case eCustomNodeId.QARoomOrderChild:
            case eCustomNodeId.QARoomInheritanceNode:
                return eResourceOps.Delete | eResourceOps.Rename;
            case eCustomNodeId.QAPrefabs:
                return eResourceOps.Delete | eResourceOps.Rename | eResourceOps.Duplicate;
            }

            // Any other node type that has a resource gets every operation.
            return eResourceOps.All;
        }

        /// <summary>
        /// A group here means a container that currently has children; an empty container counts as
        /// not a group, so it can still be edited or duplicated as a single asset.
        /// </summary>
        private bool IsGroup(ResourceBase _resId)
        {
            IResourceContainer container = _resId as IResourceContainer;
            return container != null && container.ContainsChildren();
        }

        /// <summary>
        /// Recursive check used to enable "Edit All": a non-container resource counts as editable,
        /// and a container is checked through its children with Any, so the walk stops at the first
        /// resource found.
        /// </summary>
        private bool HasResourceInHierarchy(ResourceBase _resId)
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

            return container.GetResources(ContainerSorting.None, false).Any(HasResourceInHierarchy);
        }

        /// <summary>
        /// Flattens one resource and its folder descendants into a new list; _includeFolders
        /// controls whether the folders themselves are included.
        /// </summary>
        private IEnumerable<ResourceBase> GetResourcesInHeirarchy(ResourceBase _resId, bool _includeFolders)
        {
            List<ResourceBase> resList = new();
            CollectChildResources(_resId, resList, _includeFolders);
            return resList;
        }

        /// <summary>
        /// Depth-first walk that only descends into GMFolder, so other container types are added as
        /// single items and their contents are not visited. Example: folder F holding sprite S and
        /// folder G holding sound T gives [S, T] without folders, or [F, S, G, T] with them.
        /// </summary>
        private void CollectChildResources(ResourceBase _resId, List<ResourceBase> _resList, bool _includeFolders)
        {
            GMFolder folderId = _resId as GMFolder;
            if (folderId == null || _includeFolders)
            {
                _resList.Add(_resId);
            }

            if (folderId != null)
            {
                foreach (ResourceBase child in folderId.GetResources(ContainerSorting.None, false))
                {
                    CollectChildResources(child, _resList, _includeFolders);
                }
            }
        }

        /// <summary>
        /// Delete helper that splits one node key into resources and room-order groups. A key with
        /// a resource is collected together with its folder subtree. Otherwise the room-order
        /// subtree is walked, and nodes that name a room go to resList while the rest go to
        /// _roomOrderGroups.
        /// </summary>
        private void GetResourcesInHeirarchy2(object _nodeKey, List<ResourceBase> resList, List<GMRoomOrderNode> _roomOrderGroups)
        {
            ResourceBase resId = FastAssetTree.ResIdFromKey(_nodeKey);
            if (resId != null)
            {
                CollectChildResources(resId, resList, true);
                return;
            }

            GMRoomOrderNode startNode = FastAssetTree.RoomOrderNodeFromKey(_nodeKey);
            List<GMRoomOrderNode> childNodes = new List<GMRoomOrderNode>();
            // This branch expects a room-order node, which MenuDelete ensures by passing only keys
            // that SupportedResourceOps lets through.
            startNode.CollectChildNodes(childNodes);
            foreach (GMRoomOrderNode child in childNodes)
            {
                if (child?.roomId != null)
                {
                    resList.Add(child.roomId);
                }
                else
                {
                    _roomOrderGroups.Add(child);
                }
            }
        }

        /// <summary>
        /// Assembles the whole menu in fixed section order: quick-access entries, create, type and
        /// extension entries, edit and delete, grouping and expansion, navigation, and the colour
        /// picker. The selection counts are read once at the top, and each section decides whether
        /// to add a separator by comparing the entry count before and after it.
        /// </summary>
        private ContextMenu BuildContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            
            // Counts nodes, not resources, so selecting only quick-access or room-order group
            // nodes is still a selection.
            bool noSelection = !m_treeView.SelectedNodes.Any();
            int selectedCount = SelectedAssets.Count;
            int selectedNodeCount = m_treeView.SelectedNodes.Count;
            // True only when exactly one resource is selected; Rename depends on it.
            bool selectionIsSingle = SelectedAssets.Count == 1;

            GUIBase selectedGadget = m_treeView.SelectedNodeGadget;

            List<QuickAccessNode> selectedQANodes = m_treeView.SelectedQANodes;
            QuickAccessNode qaNode = m_treeView.SelectedQANode;

            // Set only when exactly one quick-access root is selected; the navigation section uses
            // it to offer another browser on that tree or the room manager.
            FastAssetTree.eType qaTreeType = FastAssetTree.eType.None;
            if (selectedQANodes.Count == 1)
            {
                switch ((eCustomNodeId)qaNode.GetId())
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
            
            // QA custom node menu
            {
                int startCount = menu.EntryCount;
                int requiredCount = 1;
                // Runs only when a quick-access node is selected; its own entries come first in
                // the menu.
                if (qaNode != null)
                {
                    // Node-supplied entries are offered only when every selected quick-access node
                    // has the same runtime type as the primary one, so one entry list can apply to
                    // all of them.
                    if (selectedQANodes.All((_qaNode) => _qaNode.GetType() == qaNode.GetType()))
                    {
                        bool requiresFullSelection = false;
                        List<MenuEntryDef> menuEntries = qaNode.GetMenuEntries(ref requiresFullSelection, selectedQANodes);
                        if (menuEntries != null)
                        {
                            foreach (MenuEntryDef me in menuEntries)
                            {
                                // Each lambda captures its own me and the shared selection list,
                                // so clicking applies that entry to every selected quick-access
                                // node.
                                MenuEntry entry = menu.AddLocalisedEntry(me.Text, () => {
                                    me.ApplyMethod(selectedQANodes);
                                });

                                // With a multi-selection, an entry that did not ask for the full
                                // selection is shown but disabled.
                                if ((selectedQANodes.Count > 1) && !requiresFullSelection)
                                {
                                    entry.Active = false;
                                }
                            }
                        }
                    }

                    // Delete appears if at least one selected quick-access node can be deleted;
                    // MenuDelete later runs only the delegates that exist.
                    if (selectedQANodes.Any((_qaNode) => _qaNode.DeleteDelegate() != null))
                    {
                        menu.AddLocalisedEntry("ResourceNode_Delete", null, "Delete", MenuDelete);
                    }

                    if (qaNode != null && selectedQANodes.Count == 1 && qaNode.RenameDelegate() != null)
                    {
                        menu.AddLocalisedEntry("AssetBrowser_Rename", null, "Rename", MenuRename);

                        // Raises the threshold for the separator, so a lone Rename entry is not
                        // followed by one.
                        requiredCount = 2;
                    }

                    if ((menu.EntryCount - startCount) >= requiredCount)
                    {
                        menu.AddSeparator();
                    }
                }
            }
    
            // Create is shown only where the tree allows it, and then either with nothing selected
            // or with exactly one resource whose node allows Create. For example, one selected
            // prefab quick-access node does not qualify, because its operations lack Create.
            bool showCreateButtons = m_treeView.AllowCreateAsset && (noSelection || (selectedCount == 1 && SupportedAssets(eResourceOps.Create).Any()));
            if (showCreateButtons)
            {
                ContextMenu resourcesSubmenu = CreateResourceSubMenu();
                menu.AddLocalisedSubMenuEntry("AssetBrowser_Create", resourcesSubmenu);
                menu.AddSeparator();
            }
            
            {
                // Section for a "Create <type>" shortcut and for entries supplied by asset
                // extensions.
                int startCount = menu.EntryCount;
                                                        
                if (showCreateButtons)
                {
                    ResourceBase selAssetId = SelectedAsset;
                    if (selAssetId != null)
                    {
                        // Offered only when the selected asset is not a group with children, so
                        // that the shortcut creates another asset of the selected asset's own
                        // type.
                        if (selAssetId is not IResourceContainer container || !container.ContainsChildren())
                        {
                            // Metadata is looked up by the runtime type name; a type without
                            // metadata gets no shortcut.
                            IDEAssetData metaData = IDEAssetData.GetData(selAssetId.GetType().Name);
                            if (metaData != null)
                            {
                                string singularName = Language.GetString(metaData.singularName);
                                string text = Language.GetString("AssetBrowser_CreateResourceType", singularName);
                                menu.AddEntry(text, () =>
                                {
                                    CreateResourceType(metaData);
                                });
                            }
                        }
                    }
                }

                // Asset extension MenuEntries
                AddAssetMenuEntries(menu, SelectedAssets);

                if (menu.EntryCount > startCount)
                {
                    menu.AddSeparator();
                }
            }

            // Selected room-order nodes, read once and used by the delete, grouping, ungrouping
            // and arrange entries below.
            List<GMRoomOrderNode> roomOrderGroups = m_treeView.SelectedRoomOrderNodes;

            {
                int startCount = menu.EntryCount;

                if (selectedCount > 0)
                {
                    // Prefab export menu item
                    string _cmd = null;
                    bool addSeparator = false;
                    // The export entry exists only when the plugin flag is present; the command
                    // text it returns is captured for the click handler.
                    if (PluginManager.HasPluginFlag("PrefabBuilder", out _cmd))
                    {
                        menu.AddLocalisedEntry("AssetBrowser_ExportPrefab", () =>
                        {
                            MenuPrefabExport(_cmd);
                        });
                        addSeparator = true;
                    }

                    if (addSeparator)
                    {
                        menu.AddSeparator();
                    }

                    // edit items
                    if (!SelectedAsset.IsGhost())
                    {
                        // A single non-group asset gets "Edit"; a multi-selection or a group gets
                        // "Edit All", which is enabled only if some selected item has an editable
                        // resource in its hierarchy.
                        if (selectedCount == 1 && !IsGroup(SelectedAsset))
                        {
                            menu.AddLocalisedEntry("AssetBrowser_Edit", MenuEdit);
                        }
                        else
                        {
                            MenuEntry editAllItem = menu.AddLocalisedEntry("AssetBrowser_EditAll", MenuEdit);
                            bool hasEditable = SelectedAssets.Any(HasResourceInHierarchy);
                            editAllItem.Active = hasEditable;
                        }
                    }

                    // edit tags
                    menu.AddLocalisedEntry("AssetBrowser_EditTags", EditTags);

                    // rename
                    menu.AddLocalisedEntry("AssetBrowser_Rename", null, "Rename", MenuRename).Active = (selectionIsSingle && SupportedAssets(eResourceOps.Rename).Any());

                    // duplicate
                    menu.AddLocalisedEntry("ResourceNode_Duplicate", null, "AssetBrowser.Duplicate", MenuDuplicate).Active = SupportedAssets(eResourceOps.Duplicate).Any() && !IsGroup(SelectedAsset);

                    AddFavouriteMenuEntries(menu);
                }

                // item operations
                if (showCreateButtons)
                {
                    // Add-Existing operation
                    menu.AddLocalisedEntry("ResourceNode_AddExisting", MenuAddExisting);
                }

                // Delete is shown for resources or for room-order groups; it is enabled if any
                // selected node allows Delete or any room-order node is selected.
                if (selectedCount > 0 || roomOrderGroups.Any())
                {
                    // delete
                    menu.AddLocalisedEntry("ResourceNode_Delete", null, "Delete", MenuDelete).Active = SupportedAssets(eResourceOps.Delete).Any() || roomOrderGroups.Any();
                }

                if (menu.EntryCount > startCount)
                {
                    menu.AddSeparator();
                }
            }

            // Type of the first selected view item's node, used to keep group creation out of the
            // Recent list and to decide on the tree-location entry.
            eCustomNodeId nodeType = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedViewItem?.Key);

            {
                // A folder group is offered wherever resources can be created, except in Recent
                // trees or under the Recent node.
                if (showCreateButtons && m_treeView.TreeType != FastAssetTree.eType.Recent && nodeType != eCustomNodeId.QARecent)
                {
                    // Create Group
                    menu.AddLocalisedEntry("AssetBrowser_CreateGroup", MenuAddGroup);

                    // end of file operations
                    menu.AddSeparator();
                }
                else
                {
                    // is room-order, and all nodes selected are room-order nodes
                    bool addSep = false;
                    // Otherwise a room-order group can be created when every selected node is a
                    // room-order node, or when nothing is selected in a room-order tree.
                    if ((roomOrderGroups.Any() && (roomOrderGroups.Count == selectedNodeCount))
                        || (noSelection && m_treeView.TreeType == FastAssetTree.eType.RoomOrder))
                    {

                        // Create Group
                        menu.AddLocalisedEntry("AssetBrowser_CreateGroup", MenuAddRoomOrderGroup);
                        addSep = true;
                    }

                    // ungroup
                    if (roomOrderGroups.Any() && roomOrderGroups.Count == selectedNodeCount)
                    {
                        IEnumerable<GMRoomOrderNode> groups = roomOrderGroups.Where((_node) => _node.IsGroupNode);
                        if (groups.Any())
                        {
                            MenuEntry menuItem = menu.AddEntry("Ungroup", MenuRoomOrderUngroup);
                            bool activated = groups.Any((_node) => _node.children.Any());
                            menuItem.Deactivated = !activated;
                            addSep = true;
                        }
                    }

                    if (addSep)
                    {
                        // end of file operations
                        menu.AddSeparator();
                    }
                }

                // ExpandChildren
                MenuEntry expChildrenEntry = menu.AddLocalisedEntry("AssetBrowser_ExpandChildren", ExpandChildren);
                // Expand Children is disabled when no selected view item has children.
                bool expandChildrenEnabled = m_treeView.SelectedViewItems.Any((_viewItem) => _viewItem.HasChildren);
                expChildrenEntry.Deactivated = !expandChildrenEnabled;

                // expand/collapse all children
                menu.AddLocalisedEntry("ResourceTree_ExpandAll", ExpandAll);
                menu.AddLocalisedEntry("ResourceTree_CollapseAll", CollapseAll);

                // Arrange applies only when every selected node is a room-order node, because
                // MenuArrange moves room-order nodes only.
                if (roomOrderGroups.Any() && roomOrderGroups.Count == m_treeView.SelectedNodes.Count)
                {
                    ContextMenu itemOrderSubMenu = new ContextMenu();

                    itemOrderSubMenu.AddLocalisedEntry("AssetBrowser_SendToTop", Menu_ArrangeTop);
                    itemOrderSubMenu.AddLocalisedEntry("AssetBrowser_UpOne", Menu_ArrangeUp);
                    itemOrderSubMenu.AddLocalisedEntry("AssetBrowser_DownOne", Menu_ArrangeDown);
                    itemOrderSubMenu.AddLocalisedEntry("AssetBrowser_SendToBottom", Menu_ArrangeBottom);

                    menu.AddSeparator();
                    menu.AddLocalisedSubMenuEntry("AssetBrowser_Arrange", itemOrderSubMenu);
                }
            }

            {
                // Navigation section; its separator is inserted before the section instead of
                // after it.
                int startCount = menu.Entries.Count();

                if (m_treeView.TreeType == FastAssetTree.eType.Default && m_treeView.SelectedNodes.Count == 1)
                {
                    object nodeKey = m_treeView.SelectedNode;
                    ResourceBase nodeResId = FastAssetTree.ResIdFromKey(nodeKey);
                    // Shows the item's place in the main tree only for a single resource node
                    // reached through a custom node in the default tree.
                    if (nodeResId != null && nodeType != eCustomNodeId.Default)
                    {
                        menu.AddLocalisedEntry("AssetBrowser_ShowTreeLocation", MenuShowTreeLocation);
                    }
                }

                if (qaTreeType != FastAssetTree.eType.None)
                {
                    // quick access tree
                    if (qaTreeType != FastAssetTree.eType.RoomOrder)
                    {
                        // Opens a new browser limited to this quick-access tree type, except for
                        // room order, which opens the room manager window instead.
                        menu.AddLocalisedEntry("AssetBrowser_NewAssetBrowser", () =>
                        {
                            Command.execute("open_asset_browser", new object[] { m_assetBrowser.Project, qaTreeType });
                        });
                    }
                    else
                    {
                        menu.AddLocalisedEntry("AssetBrowser_RoomManager", () =>
                        {
                            m_assetBrowser.OpenRoomManagerWindow(null);
                        });
                    }
                }
                else
                {
                    // A single group with children can be opened in its own browser, rooted at
                    // that group.
                    if (selectedCount == 1 && IsGroup(SelectedAsset))
                    {
                        menu.AddLocalisedEntry("AssetBrowser_NewAssetBrowser", () =>
                        {
                            Command.execute("open_asset_browser", new object[] { SelectedAsset });
                        });
                    }

                    if (noSelection || selectedCount > 0)
                    {
                        menu.AddLocalisedEntry("ResourceNode_OpenInExplorer", null, "AssetBrowser.OpenInExplorer", OpenInExplorer);
                    }
                }
                
                if (menu.Entries.Count() > startCount)
                {
                    // Inserting at the starting index places the separator ahead of this section's
                    // first entry.
                    menu.InsertSeparator(startCount);
                }
            }

            // pallette item
            if (m_treeView.CanShowColourPicker())
            {
                // Choosing a colour closes the menu.
                Action<Colour> itemSelectAction = _colour =>
                {
                    menu.DeactivateMenu();
                };

                GUIBase palGadget = m_assetBrowser.ColourPicker.MenuColourPicker(m_treeView, itemSelectAction);

                menu.AddSeparator();
                menu.AddMenuGadget(palGadget, new GridLayout(1.0f, eGridLayoutMode.Auto));
                // The gadget's width is fixed to the menu's content width once, on the first
                // layout update, so the palette fills the menu.
                menu.OnLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) =>
                {
                    palGadget.Width = new GUIMeasurement(_contentArea.w, eGUIMeasurementMode.Pixel);
                });
            }

            return menu;
        }

        /// <summary>
        /// Scans the selection for both states: a mixed selection gets both Add and Remove, and a
        /// uniform one gets only the entry that would change something. An empty selection adds
        /// nothing.
        /// </summary>
        private void AddFavouriteMenuEntries(ContextMenu menu)
        {
            bool hasIsFavourite = false;
            bool hasIsNotFavourite = false;

            foreach (ResourceBase resId in SelectedAssets)
            {
                bool isFavourite = m_assetBrowser.IsFavourite(resId);
                hasIsFavourite |= isFavourite;
                hasIsNotFavourite |= !isFavourite;
            }
                        
            if (hasIsFavourite && hasIsNotFavourite)
            {
                menu.AddLocalisedEntry("AssetBrowser_AddFavourite", MenuAddFavourite);
                menu.AddLocalisedEntry("AssetBrowser_RemoveFavourite", MenuRemoveFavourite);
            }
            else if (hasIsFavourite)
            {
                menu.AddLocalisedEntry("AssetBrowser_RemoveFavourite", MenuRemoveFavourite);
            }
            else if (hasIsNotFavourite)
            {
                menu.AddLocalisedEntry("AssetBrowser_AddFavourite", MenuAddFavourite);
            }
        }

        /// <summary>
        /// Gives each registered menu extension the subset of selected assets whose exact runtime
        /// type it lists, and skips extensions that match none. The current asset is passed only if
        /// that extension supports its type, else null. Entries the extensions add are then given
        /// an extra click action.
        /// </summary>
        private void AddAssetMenuEntries(ContextMenu menu, List<ResourceBase> selectedAssets)
        {
            if (selectedAssets.Count <= 0)
            {
                return;
            }

            int countBeforeAdd = menu.Entries.Count();
            foreach (IAssetMenuExtension mExtension in AssetExtensionManager.MenuExtensions)
            {
                List<ResourceBase> extensionAssets = new List<ResourceBase>();
                foreach (ResourceBase assetItem in selectedAssets)
                {
                    if (assetItem != null && mExtension.SupportedTypes.Contains(assetItem.GetType()))
                    {
                        extensionAssets.Add(assetItem);
                    }
                }

                if (extensionAssets.Count == 0)
                {
                    continue;
                }

                ResourceBase selectedAsset = SelectedAsset;
                if (selectedAsset != null && !mExtension.SupportedTypes.Contains(selectedAsset.GetType()))
                {
                    selectedAsset = null;
                }

                mExtension.AddMenuEntries(m_assetBrowser, extensionAssets, selectedAsset, menu);
            }

            int countAfterAdd = menu.Entries.Count();
            if (countAfterAdd > countBeforeAdd)
            {
                // Only entries added in this call are touched, found by the entry counts before
                // and after; separators and other non-MenuEntry items are skipped.
                for (int scanEntry = countBeforeAdd; scanEntry < countAfterAdd; ++scanEntry)
                {
                    MenuEntry scanEntryItem = menu.Entries.ElementAt(scanEntry) as MenuEntry;
                    if (scanEntryItem != null)
                    {
                        // After an extension entry runs, resources it created are selected under
                        // the selected item's folder, or under its parent when the item is not a
                        // folder.
                        scanEntryItem.OnButtonClick.DoEveryTime(() =>
                        {
                            ViewItem selectedViewItem = m_treeView.SelectedViewItem;
                            if (selectedViewItem != null && !selectedViewItem.IsFolder)
                            {
                                selectedViewItem = selectedViewItem.Parent;
                            }

                            m_treeView.SelectNewResources(true, selectedViewItem?.Key);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// One entry per resource type reported by AssetHelper, using the font icon when set and
        /// the icon path otherwise, with the type's creation hotkey name.
        /// </summary>
        private ContextMenu CreateResourceSubMenu()
        {
            ContextMenu subMenu = new ContextMenu();

            foreach (IDEAssetData resMeta in AssetHelper.GetResourceTypes())
            {
                subMenu.AddLocalisedEntry(resMeta.singularName, resMeta.fontIcon ?? resMeta.iconPath, resMeta.CreationHotkeyName, () =>
                {
                    CreateResourceType(resMeta);
                });
            }

            return subMenu;
        }

        /// <summary>
        /// The new resource is placed relative to the selected view item and requested with the
        /// final flag set to true.
        /// </summary>
        private void CreateResourceType(IDEAssetData _resMeta)
        {
            m_treeView.AddNewResource(_resMeta, m_treeView.SelectedViewItem, true);
        }
        
        /// <summary>
        /// Converts the asset only after the user confirms with OK; cancelling leaves it unchanged.
        /// </summary>
        private void MenuGhostToFullResource(ResourceBase asset)
        {
            ConfirmDialog.ConfirmDialogResult confirmResult = (ConfirmDialog.eResult _result) =>
            {
                if (_result == ConfirmDialog.eResult.OK)
                {
                    asset.ConvertGhostToFullResource();
                }
            };

            ConfirmDialog.ShowDialog(
                    "OKCancelDialog",
                    confirmResult,
                    "PrefabLibrary_GhostToFullResourceMsg",
                    "PrefabLibrary_GhostToFullResourceTitle"
                );
        }

        private void MenuAddFavourite()
        {
            m_assetBrowser.SetFavourite(SelectedAssets, true);
        }

        /// <summary>
        /// Uses the raw selected node key so that a resource reached through a quick-access node
        /// can be found in the main tree.
        /// </summary>
        private void MenuShowTreeLocation()
        {
            ResourceBase resId = FastAssetTree.ResIdFromKey(m_treeView.SelectedNode);
            m_treeView.SelectMainTreeResourceNode(resId);
        }

        private void MenuRemoveFavourite()
        {
            m_assetBrowser.SetFavourite(SelectedAssets, false);
        }

        /// <summary>
        /// The tag editor is anchored to the selected node gadget and opens only when that gadget
        /// is bound to a resource.
        /// </summary>
        private void EditTags()
        {
            FAssetTreeNode tagNode = m_treeView.SelectedNodeGadget;
            if (tagNode != null && tagNode.ResourceId != null)
            {
                TagEditor.ShowWindow(tagNode, SelectedAssets, WindowInterface);
            }
        }

        /// <summary>
        /// The two flags are exact complements. In the default tree with a custom node selected,
        /// only groups are expanded; with an ordinary node selected or in any other tree type, only
        /// resources are. For example, a Favourites tree gives allowResources true and allowGroups
        /// false.
        /// </summary>
        private void ExpandAll()
        {
            eCustomNodeId nodeType = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedNode);

            bool allowResources = nodeType == eCustomNodeId.Default || m_treeView.TreeType != FastAssetTree.eType.Default;
            bool allowGroups = nodeType != eCustomNodeId.Default && m_treeView.TreeType == FastAssetTree.eType.Default;

            m_treeView.ExpandCollapseAll(true, allowResources, allowGroups);
        }

        /// <summary>
        /// Same flag rules as ExpandAll, with expansion set to false.
        /// </summary>
        private void CollapseAll()
        {
            eCustomNodeId nodeType = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedNode);

            bool allowResources = nodeType == eCustomNodeId.Default || m_treeView.TreeType != FastAssetTree.eType.Default;
            bool allowGroups = nodeType != eCustomNodeId.Default && m_treeView.TreeType == FastAssetTree.eType.Default;

            m_treeView.ExpandCollapseAll(false, allowResources, allowGroups);
        }

        /// <summary>
        /// Expands below each selected item that has children; items without children are skipped.
        /// </summary>
        private void ExpandChildren()
        {
            foreach (ViewItem viewItem in m_treeView.SelectedViewItems.Where(_viewItem => _viewItem.HasChildren))
            {
                m_treeView.ExpandChildren(viewItem);
            }
        }
        
        /// <summary>
        /// Opens the folder of each selected resource once. Paths are joined to the
        /// "${project_dir}" token, and the HashSet merges resources that share a folder, so ten
        /// sprites in one directory open a single location.
        /// </summary>
        public void OpenInExplorer()
        {
            System.Collections.Generic.HashSet<string> folderPaths = new System.Collections.Generic.HashSet<string>();

            foreach (ResourceBase resource in SelectedAssets)
            {
                if (!string.IsNullOrEmpty(resource.path))
                {
                    // Get directory from resource path and prepend project_dir
                    string directory = RalvoVel.GetDirectoryName(resource.path);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        folderPaths.Add(RalvoVel.Combine("${project_dir}", directory));
                    }
                }
            }

            // With no usable path, for example with nothing selected or only pathless resources,
            // the project directory opens instead.
            if (folderPaths.Count == 0)
            {
                // Fallback to project root if no folder was found
                FileSystem.OpenLocation("${project_dir}");
            }
            else
            {
                // Open each unique folder location
                foreach (string folderPath in folderPaths)
                {
                    FileSystem.OpenLocation(folderPath);
                }
            }
        }
        
        /// <summary>
        /// An extension that handles the double click takes priority and the resource is added to
        /// recents; otherwise the node falls back to the same path as the Edit entry.
        /// </summary>
        public void DoubleClickNode(ViewItem _node)
        {
            ResourceBase resId = _node?.ResId;
            if (resId != null)
            {
                IAssetExtension extension = AssetExtensionManager.GetAssetExtension(resId.GetType());
                if (extension != null && extension.DoubleClickFunction(resId))
                {
                    m_assetBrowser.AddRecentItem(resId);
                    return;
                }
            }

            MenuEdit();
        }

        /// <summary>
        /// Expands each selected asset to its non-folder resources, removes duplicates from
        /// overlapping selections and hands the whole list to the plugin command as one argument.
        /// </summary>
        private void MenuPrefabExport(string _command)
        {
            List<ResourceBase> selectedAssets = SelectedAssets;
            if (selectedAssets.Count > 0)
            {
                // collect all dependents
                List<ResourceBase> deps = new List<ResourceBase>();
                foreach (ResourceBase assetItem in selectedAssets)
                {
                    deps.AddRange(GetResourcesInHeirarchy(assetItem, false));
                }

                List<ResourceBase> allRes = deps.Distinct().ToList();

                // Run the export command
                Command.execute(_command, new object[] { allRes });
            }
        }

        /// <summary>
        /// Opens editors for every non-folder resource under the selection. Counts at or above the
        /// preference threshold require confirmation first: with a threshold of 50, 49 resources
        /// open at once and 50 show the warning with "50" as its parameter.
        /// </summary>
        private void MenuEdit()
        {
            List<ResourceBase> selectedAssets = SelectedAssets;
            if (selectedAssets.Count > 0)
            {
                // collect all dependents
                List<ResourceBase> deps = new List<ResourceBase>();
                foreach (ResourceBase assetItem in selectedAssets)
                {
                    deps.AddRange(GetResourcesInHeirarchy(assetItem, false));
                }

                List<ResourceBase> resList = deps.Distinct().ToList();

                int warningThreshold = AssetBrowserModule.Preferences.maxResourcesBeforeWarning;

                Action openAllAction = () =>
                {
                    ResourcesHelper.OpenResourceEditors(resList);
                };

                if (resList.Count < warningThreshold)
                {
                    openAllAction();
                }
                else
                {
                    // Preference key that lets the user suppress this confirmation.
                    string _alwaysAksKey = @"cloud.AssetBrowser.Confirm Dialogs.resourceOpenAllConfirm";

                    string[] parameters = { resList.Count.ToString() };
                    m_assetBrowser.PresentConfirmationDialog("ResourceTree_LotsOfResourcesWarning", parameters, _alwaysAksKey, openAllAction);
                }
            }
            else
            {
                // With no resource selected, a selected quick-access node's apply delegate runs
                // instead, if it has one.
                m_treeView.SelectedQANode?.ApplyDelegate()?.Invoke();
            }
        }

        /// <summary>
        /// Imports into the selected resource when it is a container; otherwise null is passed.
        /// </summary>
        private void MenuAddExisting()
        {
            IResourceContainer groupId = null;

            object selNodeKey = m_treeView.SelectedNode;
            if (selNodeKey != null)
            {
                ResourceBase selId = FastAssetTree.ResIdFromKey(selNodeKey);
                if (selId != null)
                {
                    groupId = selId as IResourceContainer;
                }
            }

            // Open the file open dialog to select a yy resource to import.
            ResourcesHelper.OpenBrowserToImportFromYY(groupId);
        }

        /// <summary>
        /// Creates a GMFolder through the same creation path as other resource types, relative to
        /// the selected view item.
        /// </summary>
        private void MenuAddGroup()
        {
            _ = SerialiseInfo.GetMetaData<GMFolder>();
            m_treeView.AddNewResource(IDEAssetData.GetData<GMFolder>(), m_treeView.SelectedViewItem, true);
        }

        /// <summary>
        /// Acts on the primary quick-access node only, and only when it is a room-order group. Its
        /// children are ungrouped first; the group itself is removed only when the preference asks
        /// for it.
        /// </summary>
        private void MenuRoomOrderUngroup()
        {
            GMProject project = m_assetBrowser.Project;
            if (m_treeView.SelectedQANode is QARoomOrderChild qacNode && qacNode.IsGroup())
            {
                project.UngroupRoomOrderGroup(qacNode.RoomOrderNode);
                if (AssetBrowserModule.Preferences.ungroupDeletesGroup)
                {
                    project.RemoveRoomOrderGroup(qacNode.RoomOrderNode);
                }
            }
        }

        /// <summary>
        /// Adds a room-order group with a unique default name and places it according to the
        /// selection. Selected room-order keys are sorted into view order so that moved nodes keep
        /// their visible order inside the new group.
        /// </summary>
        internal void MenuAddRoomOrderGroup()
        {
            GMProject project = ProjectInfo.Current;
            IEnumerable<object> selectedKeys = m_treeView.SelectedNodes.Where((_key) => FastAssetTree.RoomOrderNodeFromKey(_key) != null);
            selectedKeys = m_treeView.ViewSortNodes(selectedKeys);

            List<GMRoomOrderNode> roomOrderArr = selectedKeys.Select((_key) => FastAssetTree.RoomOrderNodeFromKey(_key)).ToList();

            int nodeIndex = -1;
            GMRoomOrderNode parent = null;
            GMRoomOrderNode selNode = FastAssetTree.RoomOrderNodeFromKey(m_treeView.SelectedNode);

            ResourceList<GMRoomOrderNode> searchList = project.RoomOrderNodes;
            if (selNode != null)
            {
                // A single selected group becomes the parent and is expanded, and the new group
                // goes into it with index -1. Otherwise the new group is a sibling of the selected
                // node at that node's index in its list.
                if (selNode.IsGroupNode && (roomOrderArr.Count == 1))
                {
                    parent = selNode;
                    searchList = parent.children;
                    m_treeView.SetNodeKeyExpanded(new RoomOrderNodeKey(null, (int)eCustomNodeId.QARoomOrderChild, parent), true);
                }
                else
                {
                    parent = selNode.parent;
                    // A node with no parent sits in the project's top-level room-order list.
                    searchList = parent?.children ?? project.RoomOrderNodes;
                    nodeIndex = searchList.IndexOf(selNode);
                }
            }
            
            string createOption = Language.GetString("AssetBrowser_DefaultGroupName");
            string defGroupName = createOption;

            // groupNames is lazy, so each loop test re-reads the sibling groups. If "Group" and
            // "Group1" exist, the candidates run "Group", "Group1", "Group2", and "Group2" is
            // used.
            IEnumerable<string> groupNames = searchList.Where((_node) => _node.IsGroupNode).Select((_node) => _node.groupName);
            int counter = 1;
            while (groupNames.Contains(defGroupName))
            {
                defGroupName = createOption + (counter++).ToString();
            }

            GMRoomOrderNode newGroup = project.AddRoomOrderGroup(defGroupName, parent, nodeIndex);
            RoomOrderNodeKey key = new RoomOrderNodeKey(null, (int)eCustomNodeId.QARoomOrderChild, newGroup);

            bool renameGroup = true;
            // With more than one node selected, all of them move into the new group, which is
            // expanded and selected without rename; a single or empty selection instead selects
            // the group with rename.
            if (newGroup != null && roomOrderArr.Count > 1)
            {
                // move all selected nodes
                foreach (GMRoomOrderNode roomOrderItem in roomOrderArr)
                {
                    project.MoveRoomOrder(roomOrderItem, newGroup);
                }

                m_treeView.SetNodeKeyExpanded(key, true);
                renameGroup = false;
            }

            m_treeView.SelectNodeKey(key, true, renameGroup);
        }

        private enum eNodeArrange
        {
            MoveUpOne,
            MoveDownOne,
            MoveTop,
            MoveBottom,
        }

        /// <summary>
        /// Moves the selected room-order nodes as a block. The first node in processing order picks
        /// the target parent and index, and the loop then moves every node there in turn. Down and
        /// Bottom process the nodes in reverse view order so that the block keeps its order.
        /// </summary>
        private void MenuArrange(eNodeArrange _arrange)
        {
            IEnumerable<object> selectedKeys = m_treeView.SelectedNodes.Where((_key) => FastAssetTree.RoomOrderNodeFromKey(_key) != null);
            if (!selectedKeys.Any())
            {
                return;
            }

            selectedKeys = m_treeView.ViewSortNodes(selectedKeys);
            if (_arrange == eNodeArrange.MoveBottom || _arrange == eNodeArrange.MoveDownOne)
            {
                selectedKeys = selectedKeys.Reverse();
            }

            // Rooms and groups are moved as GMRoomOrderNode objects, looked up from the sorted
            // keys.
            List<GMRoomOrderNode> roomOrderArr = selectedKeys.Select((_key) => FastAssetTree.RoomOrderNodeFromKey(_key)).ToList();

            GMProject project = m_assetBrowser.Project;

            GMRoomOrderNode roomOrderItem = roomOrderArr.First();
            object roKey = selectedKeys.First();

            GMRoomOrderNode parent = roomOrderItem.parent;
            ResourceList<GMRoomOrderNode> siblings = parent == null ? project.RoomOrderNodes : roomOrderItem.parent.children;
            int index = siblings.IndexOf(roomOrderItem);
            int insertIndex = 0;

            if (_arrange == eNodeArrange.MoveTop)
            {
                // Send to Top on a node already first in its group moves it out one level, to the
                // front of the grandparent's list.
                if (index == 0 && parent != null)
                {
                    parent = roomOrderItem.parent.parent;
                }

                insertIndex = 0;
            }
            else if (_arrange == eNodeArrange.MoveBottom)
            {
                // Send to Bottom works the same way for the last node in a group, using insert
                // index -1 for MoveRoomOrder.
                if (index == (siblings.Count - 1) && parent != null)
                {
                    parent = roomOrderItem.parent.parent;
                }

                insertIndex = -1;
            }
            else if (_arrange == eNodeArrange.MoveUpOne)
            {
                // Up One works on the flattened visible list: the target is the node shown just
                // above, and the moved nodes take its parent and its index. Example: if the item
                // above is child 2 of group G, the selection goes to index 2 in G.
                int nodeIdx = m_treeView.m_viewList.FindIndex((_viewItem) => _viewItem.Key.Equals(roKey));
                if (nodeIdx < 0)
                {
                    return;
                }

                // For the topmost visible row the node is its own target, so it is moved back to
                // its current index.
                GMRoomOrderNode searchNode = nodeIdx == 0 ? roomOrderItem : FastAssetTree.RoomOrderNodeFromKey(m_treeView.m_viewList[nodeIdx - 1].Key);
                if (searchNode == null)
                {
                    return;
                }

                parent = searchNode.parent;
                siblings = parent == null ? project.RoomOrderNodes : parent.children;
                insertIndex = siblings.IndexOf(searchNode);
            }
            else if (_arrange == eNodeArrange.MoveDownOne)
            {
                List<ViewItem> viewList = m_treeView.m_viewList;
                int nodeIdx = viewList.FindIndex((_viewItem) => _viewItem.Key.Equals(roKey));
                if (nodeIdx < 0)
                {
                    return;
                }

                ViewItem selNode = viewList[nodeIdx];

                int downNodeIdx = -1;
                // Down One looks for the next visible row at the same or lower depth, skipping the
                // selected node's own expanded children.
                for (int loop = (nodeIdx + 1); loop < viewList.Count; ++loop)
                {
                    if (viewList[loop].Depth <= selNode.Depth)
                    {
                        downNodeIdx = loop;
                        break;
                    }
                }

                if (downNodeIdx != -1)
                {
                    ViewItem downNode = viewList[downNodeIdx];
                    GMRoomOrderNode roomOrderNode = FastAssetTree.RoomOrderNodeFromKey(downNode.Key);
                    if (roomOrderNode == null)
                    {
                        return;
                    }

                    // If that row is an expanded group with children, the nodes go first inside
                    // it; otherwise they go just after it in its parent's list.
                    if (roomOrderNode.IsGroupNode && roomOrderNode.children.Any() && m_treeView.IsNodeExpanded(downNode))
                    {
                        parent = roomOrderNode;
                        siblings = parent == null ? project.RoomOrderNodes : parent.children;
                        insertIndex = 0;
                    }
                    else
                    {
                        parent = roomOrderNode.parent;
                        siblings = parent == null ? project.RoomOrderNodes : parent.children;
                        insertIndex = siblings.IndexOf(roomOrderNode) + 1;
                    }
                }
                else
                {
                    // No later row at that depth means the nodes go to the end, with insert index
                    // -1.
                    insertIndex = -1;
                }
            }

            // Each successful move updates insertIndex: Top and Up place the next node after the
            // last one, while Down and Bottom, processing in reverse, place it in front. A return
            // of -1 leaves the index unchanged.
            for (int loop = 0; loop < roomOrderArr.Count; ++loop)
            {
                int newIndex = project.MoveRoomOrder(roomOrderArr[loop], parent, insertIndex);
                if (newIndex != -1)
                {
                    if (_arrange == eNodeArrange.MoveTop || _arrange == eNodeArrange.MoveUpOne)
                    {
                        insertIndex = newIndex + 1;
                    }
                    else
                    {
                        insertIndex = newIndex;
                    }
                }
            }
        }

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
        /// Starts inline renaming on the selected node gadget; the tree handles the rename itself.
        /// </summary>
        public void MenuRename()
        {
            FAssetTreeNode node = m_treeView.SelectedNodeGadget;
            m_treeView.RenameNode(node);
        }

        /// <summary>
        /// Deletes in two independent parts. First, deletable tree nodes are expanded into
        /// resources and room-order groups and removed after a confirmation whose text depends on
        /// what would be lost. Second, selected quick-access nodes run their own delete delegates
        /// after a separate confirmation.
        /// </summary>
        public void MenuDelete()
        {
            bool isDeletable(object _key) => SupportedResourceOps(_key).HasFlag(eResourceOps.Delete);
            IEnumerable<object> selectedKeys = m_treeView.SelectedNodes.Where(isDeletable);
            if (selectedKeys.Any())
            {
                List<ResourceBase> deleteList = new();
                List<GMRoomOrderNode> roomOrderGroups = new();
                foreach (object nodeKey in selectedKeys)
                {
                    GetResourcesInHeirarchy2(nodeKey, deleteList, roomOrderGroups);
                }

                // Overlapping selections, such as a folder and an asset inside it, would otherwise
                // list the same resource twice.
                deleteList = deleteList.Distinct().ToList();
                roomOrderGroups = roomOrderGroups.Distinct().ToList();

                IEnumerable<string> groupNames = roomOrderGroups.Select((_node) => _node.groupName);

                if (deleteList.Any())
                {
                    string alwaysAksKey = @"cloud.AssetBrowser.Confirm Dialogs.resourceDeleteConfirm";

                    string deleteCheckMsg;
                    string[] parameters;
                    if (deleteList.Count > 1)
                    {
                        deleteCheckMsg = "AssetBrowser_MultipleResourceDelete_Confirm";
                        List<string> resNames = deleteList.Select((_resId) => _resId.name).ToList();

                        // Group names come before resource names in the text of the confirmation
                        // dialog.
                        resNames.InsertRange(0, groupNames);
                        parameters = new string[] { deleteList.Count.ToString(), string.Join(", ", resNames) };
                    }
                    else
                    {
                        List<string> dependantsNames = new();

                        // For a single resource, active resources that reference it are gathered
                        // so the dialog can name what depends on it.
                        IEnumerable<ResourceBase> dependants = deleteList[0]?.references.Where(r => r.State == ResourceState.Active);
                        if (dependants != null)
                        {
                            foreach (ResourceBase dependant in dependants)
                            {
                                // Find the first valid resource parent.
                                ResourceBase d = dependant;
                                // Walks up from a referencing sub-resource to the ancestor held
                                // directly by the project or by a folder, so the dialog names the
                                // owning asset. Names are listed once each.
                                while (d?.parent?.GetType() != null && (d?.parent?.GetType() != typeof(GMProject)) && (d?.parent?.GetType() != typeof(GMFolder)))
                                {
                                    d = d.parent;
                                }

                                if (d.State == ResourceState.Active && !string.IsNullOrEmpty(d.name) && !dependantsNames.Contains(d.name))
                                {
                                    dependantsNames.Add(d.name);
                                }
                            }
                        }
                        
                        if (dependantsNames.Any())
                        {
                            deleteCheckMsg = "AssetBrowser_ResourceDelete_ConfirmWithDependents";
                            parameters = new string[] { deleteList[0].name, string.Join(", ", dependantsNames) };
                        }
                        else
                        {
                            List<string> resNames = new List<string>() { deleteList[0].name };
                            resNames.InsertRange(0, groupNames);

                            deleteCheckMsg = "AssetBrowser_ResourceDelete_Confirm";
                            parameters = new string[] { string.Join(", ", resNames) };
                        }
                    }

                    // If any object being deleted is referenced by collision events, a stronger
                    // message replaces the others and the suppression key is cleared.
                    IEnumerable<GMObject> objectIds = deleteList.Select((_id) => _id as GMObject).Where((_res) => _res != null);
                    foreach (GMObject objectId in objectIds)
                    {
                        IEnumerable<GMEvent> collisionEvents = objectId.GetReferencingCollisionEvents(true);
                        if (collisionEvents.Any())
                        {
                            deleteCheckMsg = (deleteList.Count > 1) ? "AssetBrowser_MultipleResourceDelete_Events_Confirm" : "AssetBrowser_ResourceDelete_Events_Confirm";
                            alwaysAksKey = null;

                            break;
                        }
                    }

                    string checkboxMsg = null;
                    // Deleting room-order groups adds a warning checkbox and uses its own
                    // suppression key.
                    if (roomOrderGroups.Any())
                    {
                        checkboxMsg = "AssetBrowser_RoomOrderGroupDeleteWarning";
                        alwaysAksKey = "cloud.AssetBrowser.Confirm Dialogs.roomOrderGroupDeleteConfirm";
                    }

                    m_assetBrowser.PresentConfirmationDialog(deleteCheckMsg, parameters, alwaysAksKey, () =>
                    {
                        foreach (ResourceBase resId in deleteList)
                        {
                            resId.Delete();
                        }

                        foreach (GMRoomOrderNode groupNode in roomOrderGroups)
                        {
                            m_assetBrowser.Project.RemoveRoomOrderGroup(groupNode);
                        }

                    }, checkboxMsg);
                }
                else if (roomOrderGroups.Any())
                {
                    foreach (GMRoomOrderNode groupNode in roomOrderGroups)
                    {
                        m_assetBrowser.Project.RemoveRoomOrderGroup(groupNode);
                    }
                }
            }

            List<QuickAccessNode> selectedQANodes = m_treeView.SelectedQANodes;
            if (selectedQANodes.Any())
            {
                // handle any (favourites/recents/etc) deleting
                List<DeleteDelegate> delList = new();
                // The first deletable node's message and preference key serve for the whole
                // quick-access batch.
                string deleteCheckMsg = null;
                string deleteCheckNode = null;

                foreach (QuickAccessNode qannode in selectedQANodes)
                {
                    DeleteDelegate deleteDel = qannode.DeleteDelegate();
                    if (deleteDel != null)
                    {
                        delList.Add(deleteDel);

                        if (deleteCheckMsg == null)
                        {
                            deleteCheckMsg = qannode.DeleteConfirmMsg;
                            deleteCheckNode = qannode.DeleteConfirmPref;
                        }
                    }
                }

                m_assetBrowser?.PresentConfirmationDialog(deleteCheckMsg, null, deleteCheckNode, () =>
                {
                    foreach (DeleteDelegate delItem in delList)
                    {
                        delItem?.Invoke();
                    }
                });
            }
        }
        
        /// <summary>
        /// Duplicates each selected resource that allows it, skipping groups with children. Each
        /// copy inherits the original's node colour, and under custom sorting it is moved just
        /// after the original by sortOrder + 1. If anything was duplicated, the new items are
        /// selected and the project is saved.
        /// </summary>
        public void MenuDuplicate()
        {
            IEnumerable<ResourceBase> dupList = SupportedAssets(eResourceOps.Duplicate);
            bool duplicated = false;
            foreach (ResourceBase resId in dupList)
            {
                if (!IsGroup(resId) && resId.DuplicateResource(out ResourceBase newResId))
                {
                    duplicated = true;
                    if (FastAssetTree.NodeColours.TryGetValue(resId, out Colour resColour))
                    {
                        // A new Colour is built from the original's value for the copy's entry.
                        FastAssetTree.NodeColours[newResId] = new Colour(resColour);
                    }

                    if (m_assetBrowser.SortFilterParams.SortType == eSortType.Custom)
                    {
                        ProjectManager.MoveResource(newResId, newResId.parent as IResourceContainer, resId.sortOrder + 1);
                    }
                }
            }

            if (duplicated)
            {
                ViewItem parent = m_treeView.SelectedViewItem?.Parent;
                // New resources are selected under the parent of the selected item.
                m_treeView.SelectNewResources(true, parent?.Key);

                // Gadgets are refreshed in the save callback, which runs whatever the save's
                // outcome.
                ProjectManager.SaveProject(m_assetBrowser.Project, (GMProject _project, bool _wasSuccessful, Exception _serialiseException) =>
                {
                    m_treeView.RefreshGadgets();
                });
            }
        }
    }
}
