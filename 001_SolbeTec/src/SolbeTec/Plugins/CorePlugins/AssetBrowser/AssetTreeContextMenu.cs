/*
 * Builds and runs the right-click menu of an asset tree. Each time the menu is shown,
 * BuildContextMenu reads the tree's current selection (resources, room-order nodes and QA nodes)
 * and assembles sections of entries, greying out those the selection cannot support.
 * SupportedResourceOps decides for each node key which of create, delete, rename and duplicate
 * apply. Both the menu and the delete and duplicate handlers filter the selection through it. Most
 * handlers read the selection from the tree again when clicked. Only one menu is held at a time,
 * and ShowMenu tears down the previous one before building another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.GroupWrapper;
using SolbeTec.GUI.Residents;
using SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets;
using SolbeTec.Resources;
using SolbeTec.YYCommand;
using SolbeTec.FileAPI;
using Path = SolbeTec.Core.Utils.RalvoVel;
using System.IO;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    /// <summary>
    /// Wraps one FastAssetTree. The tree supplies the selection and performs tree-side actions such
    /// as rename, expand and select. The owning module supplies the project, favourites,
    /// confirmation dialogs and the colour picker.
    /// </summary>
    internal class AssetTreeContextMenu
    {
        #region Enums

        /// <summary>
        /// Bit flags that are combined with OR and tested with HasFlag, so All has the value 15 and
        /// covers all four operations.
        /// </summary>
        [Flags]
        private enum eResourceOps
        {
            None = 0,
            Create = 1 << 0,
            Delete = 1 << 1,
            Rename = 1 << 2,
            Duplicate = 1 << 3,
            All = Create | Delete | Rename | Duplicate
        }

        /// <summary>
        /// The menu currently shown, or null when none has been built or DestroyMenu has torn it
        /// down.
        /// </summary>
        private ContextMenu m_assetContextMenu;
        private AssetBrowserModule m_assetBrowser;
        private FastAssetTree m_treeView;

        private IWindowInterface WindowInterface => m_assetBrowser.Ide.WindowManager;

        /// <summary>
        /// Read from the tree on every access, so handlers see the selection as it is at click
        /// time.
        /// </summary>
        private List<IdReference> SelectedAssets => m_treeView.SelectedAssets;
        private IdReference SelectedAsset => m_treeView.SelectedAsset;
        /// <summary>
        /// Keeps the selected node keys whose supported operations include _operation, maps them to
        /// resource ids and drops keys with no id. The query is lazy, so each enumeration queries
        /// the tree again. For example, a room-order child with no resource supports Delete but
        /// yields no id, so it never appears here.
        /// </summary>
        private IEnumerable<IdReference> SupportedAssets(eResourceOps _operation)
        {
            return m_treeView.SelectedNodes
                .Where(_key => SupportedResourceOps(_key).HasFlag(_operation))
                .Select(_key => FastAssetTree.ResIdFromKey(_key))
                .Where(_resId => _resId != null);
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores its collaborators; no menu exists until ShowMenu is called.
        /// </summary>
        public AssetTreeContextMenu(AssetBrowserModule _module, FastAssetTree _tree)
        {
            m_assetBrowser = _module;
            m_treeView = _tree;
        }
        #endregion

        #region Menu
        public void Destroy()
        {
            DestroyMenu();
        }

        /// <summary>
        /// Rebuilds the menu from scratch on every call so its entries and active states match the
        /// selection at that moment.
        /// </summary>
        public void ShowMenu(SolbeTec.GUI.GUIBase _parentGadget)
        {
            DestroyMenu();

            m_assetContextMenu = BuildContextMenu();
            m_assetContextMenu.ActivateMenuAtMousePos(_parentGadget, false);
        }

        /// <summary>
        /// Skips a menu that was already destroyed elsewhere. The field is cleared only when this
        /// method performs the destroy.
        /// </summary>
        private void DestroyMenu()
        {
            if ( m_assetContextMenu != null && !m_assetContextMenu.Destroyed )
            {
                m_assetContextMenu.Destroy();
                m_assetContextMenu = null;
            }
        }
        #endregion

        #region Menu Spec
        #region Menu Spec - Linked data

        /// <summary>
        /// Rules per node key: a key with no resource id gets None unless it is a room-order child.
        /// Room-order children and room-order inheritance nodes get Delete|Rename (value 6), even
        /// without a resource id. Every other key with a resource id gets All.
        /// </summary>
        private eResourceOps SupportedResourceOps(object _nodeKey)
        {
            eCustomNodeId menuNodeType = FastAssetTree.NodeTypeFromKey(_nodeKey);
            IdReference selectedResId = FastAssetTree.ResIdFromKey(_nodeKey);
            if (selectedResId == null && menuNodeType != eCustomNodeId.QARoomOrderChild)
            {
                return eResourceOps.None;
            }

            if (menuNodeType == eCustomNodeId.QARoomOrderChild || menuNodeType == eCustomNodeId.QARoomInheritanceNode)
            {
                return eResourceOps.Delete | eResourceOps.Rename;
            }

            return eResourceOps.All;
        }

        /// <summary>
        /// True only for a container that currently holds children, so an empty folder is treated
        /// like a plain resource.
        /// </summary>
        private bool IsGroup(IdReference _resId)
        {
            var container = _resId?.resource as IResourceContainer;
            return container != null && container.ContainsChildren();
        }

        /// <summary>
        /// Recursive check. A null id gives false. A non-container, or a container with no
        /// children, counts as a resource and gives true. A non-empty container gives true as soon
        /// as any child's hierarchy does.
        /// </summary>
        private bool HasResourceInHierarchy(IdReference _resId)
        {
            if (_resId == null)
            {
                return false;
            }

            var container = _resId.resource as IResourceContainer;
            if (container == null || !container.ContainsChildren())
            {
                return true;
            }

            return container.GetResources(ContainerSorting.None).Any(HasResourceInHierarchy);
        }

        /// <summary>
        /// Flattens a resource and its descendants into a new list. When _includeFolders is false,
        /// folders are still traversed but not added.
        /// </summary>
        private IEnumerable<IdReference> GetResourcesInHeirarchy(IdReference _resId, bool _includeFolders)
        {
            List<IdReference> resList = new List<IdReference>();
            CollectChildResources(_resId, resList, _includeFolders);
            return resList;
        }

        /// <summary>
        /// Depth-first and pre-order, so a parent is added before its children. _resId must not be
        /// null. Example: folder F holding sprite S and folder G holding T gives F, S, G, T with
        /// folders included, or S, T without them.
        /// </summary>
        private void CollectChildResources(IdReference _resId, List<IdReference> _resList, bool _includeFolders )
        {
            GMFolder folder = _resId.resource as GMFolder;
            if (folder == null || _includeFolders)
            {
                _resList.Add(_resId);
            }

            if (folder != null)
            {
                foreach (var child in folder.GetResources(ContainerSorting.None))
                {
                    CollectChildResources(child, _resList, _includeFolders);
                }
            }
        }

        /// <summary>
        /// For a key with a resource id, this collects the whole hierarchy, folders included.
        /// Otherwise the key must be a room-order node. Its collected child nodes are split: nodes
        /// that reference a room go into resList as room ids, and the rest are treated as groups
        /// and go into _roomOrderGroups.
        /// </summary>
        private void GetResourcesInHeirarchy2(object _nodeKey, List<IdReference> resList, List<GMRoomOrderNode> _roomOrderGroups)
        {
            IdReference resId = FastAssetTree.ResIdFromKey(_nodeKey);
            if (resId != null)
            {
                CollectChildResources(resId, resList, true);
                return;
            }

            GMRoomOrderNode roomOrderNode = FastAssetTree.RoomOrderNodeFromKey(_nodeKey);
            List<GMRoomOrderNode> roomOrderChildren = new List<GMRoomOrderNode>();
            roomOrderNode.CollectChildNodes(roomOrderChildren);
            foreach (var child in roomOrderChildren)
            {
                if (child.roomId != null)
                {
                    resList.Add(child.roomId);
                }
                else
                {
                    _roomOrderGroups.Add(child);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the menu in sections. Before each section, entryCount records the entry count, so
        /// a separator is added only when that section actually added something.
        /// </summary>
        private ContextMenu BuildContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            bool allSelectedNone = !m_treeView.SelectedNodes.Any();
            var resourceCount = SelectedAssets.Count;
            var totalNodeCount = m_treeView.SelectedNodes.Count;
            var singleResource = SelectedAssets.Count == 1;
            var baseGadget = m_treeView.SelectedNodeGadget;
            var qaNodes = m_treeView.SelectedQANodes;
            var qaNode = m_treeView.SelectedQANode;

            FastAssetTree.eType qaTreeType = FastAssetTree.eType.None;
            MenuEntry entry;

            var viewItem = m_treeView.SelectedViewItem;
            eCustomNodeId menuNodeType = FastAssetTree.NodeTypeFromKey(viewItem?.Key);

            var selectedRoIdNodes = m_treeView.SelectedRoomOrderNodes;

            // A target tree type is chosen only when exactly one QA node is selected and it is a
            // Recent, Favourites or room-order root node. Otherwise it stays None and the later
            // section falls back to resource entries.
            if (qaNodes.Count == 1)
            {
                eCustomNodeId qaNodeType = (eCustomNodeId)qaNode.GetId();
                switch(qaNodeType)
                {
                case eCustomNodeId.QARecent: qaTreeType = FastAssetTree.eType.Recent; break;
                case eCustomNodeId.QAFavourites: qaTreeType = FastAssetTree.eType.Favourites; break;
                case eCustomNodeId.QARoomOrderRoot: qaTreeType = FastAssetTree.eType.RoomOrder; break;
                }
            }

            var entryCount = menu.EntryCount;
            // Minimum number of entries the QA section must add before it gets a trailing
            // separator. It is raised to 2 when Rename is added, so a lone Rename entry is not
            // followed by a separator.
            int separatorEntryCount = 1;

            if (qaNode != null)
            {
                // multi delegate
                if (qaNodes.All(_qaNode => _qaNode.GetType() == qaNode.GetType()))
                {
                    bool multiSelect = false;
                    List<MenuEntryDef> menus = qaNode.GetMenuEntries(ref multiSelect, qaNodes);
                    if (menus != null)
                    {
                        foreach (MenuEntryDef me in menus)
                        {
                            // The foreach variable is fresh per iteration, so each lambda invokes
                            // its own definition. When several nodes are selected and the node
                            // reports no multi-select support through the ref flag, the entry is
                            // shown inactive.
                            entry = menu.AddLocalisedEntry(me.Text, () => { me.ApplyMethod(qaNodes); });
                            if (qaNodes.Count > 1 && !multiSelect)
                                entry.Active = false;
                        }
                    }
                }

                // Delete appears if any selected QA node offers a delete delegate. MenuDelete
                // later invokes every non-null one.
                if (qaNodes.Any(_qaNode => _qaNode.DeleteDelegate() != null))
                {
                    menu.AddLocalisedEntry("ResourceNode_Delete", null, "${ab_delete_resource}", new ButtonClick(MenuDelete));
                }

                if (qaNode != null && qaNodes.Count == 1 && qaNode.RenameDelegate() != null)
                {
                    menu.AddLocalisedEntry("AssetBrowser_Rename", null, "${ab_rename_resource}", new ButtonClick(MenuRename));
                    separatorEntryCount = 2;
                }

                if (menu.EntryCount - entryCount >= separatorEntryCount)
                {
                    menu.AddSeparator();
                }
            }

            // Create is offered only if the tree allows it and either nothing is selected, or
            // exactly one asset is selected and at least one selected node supports Create.
            bool showCreateMenu = m_treeView.AllowCreateAsset && (allSelectedNone || (resourceCount == 1 && SupportedAssets(eResourceOps.Create).Any() ) );
            if (showCreateMenu)
            {
                ContextMenu createMenu = CreateResourceSubMenu();
                menu.AddLocalisedSubMenuEntry("AssetBrowser_Create", createMenu);
                menu.AddSeparator();
            }

            entryCount = menu.EntryCount;

            if ( showCreateMenu )
            {
                var parentRes = SelectedAsset?.resource;
                // Adds a "create another of this type" shortcut when the single selected asset is
                // not a container with children. Metadata is looked up by the resource's runtime
                // type name, and the entry is skipped when none is found.
                if ( parentRes != null && !(parentRes is IResourceContainer container && container.ContainsChildren() ) )
                {
                    IDEAssetData metaData =  IDEAssetData.GetData(parentRes.GetType().Name);
                    if ( metaData != null )
                    {
                        string unlocalisedResName = Language.GetString(metaData.singularName);
                        string menuString = Language.GetString("AssetBrowser_CreateResourceType", unlocalisedResName );
                        menu.AddEntry(menuString, () => {
                            CreateResourceType(metaData);
                        });
                    }
                }
            }

            // Lets registered extensions add entries. The separator that follows covers both these
            // and the create-type shortcut, measured from the count taken above.
            AddAssetMenuEntries(menu, SelectedAssets);

            if (menu.EntryCount > entryCount)
            {
                menu.AddSeparator();
            }

            entryCount = menu.EntryCount;

            if (resourceCount > 0)
            {
                // A single non-group asset gets Edit. Anything else gets Edit All, which is
                // inactive when no selected asset has a resource anywhere in its hierarchy.
                if(resourceCount == 1 && !IsGroup(SelectedAsset) )
                { 
                    entry = menu.AddLocalisedEntry("AssetBrowser_Edit", MenuEdit);
                }
                else
                {
                    entry = menu.AddLocalisedEntry("AssetBrowser_EditAll", MenuEdit);
                    bool containsResources = SelectedAssets.Any(HasResourceInHierarchy);
                    entry.Active = containsResources;
                }

                menu.AddLocalisedEntry("AssetBrowser_EditTags", EditTags);

                // Rename requires exactly one asset and a rename-capable node. Duplicate requires
                // any duplicable node and a primary selected asset that is not a group.
                menu.AddLocalisedEntry("AssetBrowser_Rename", null, "${ab_rename_resource}", new ButtonClick(MenuRename)).Active = singleResource && SupportedAssets(eResourceOps.Rename).Any();
                menu.AddLocalisedEntry("ResourceNode_Duplicate", null, "${ab_duplicate_resource}", new ButtonClick(MenuDuplicate)).Active = SupportedAssets(eResourceOps.Duplicate).Any() && !IsGroup(SelectedAsset);
                AddFavouriteMenuEntries(menu);
            }

            if ( showCreateMenu )
            {
                menu.AddLocalisedEntry("ResourceNode_AddExisting", MenuAddExisting);
                menu.AddLocalisedEntry("ResourceNode_AddExistingFromLibrary", MenuAddFromLibrary);
            }

            // Room-order nodes alone, with no resources selected, still get Delete, and it stays
            // active for them.
            if (resourceCount > 0 || selectedRoIdNodes.Any() )
            {
                menu.AddLocalisedEntry("ResourceNode_Delete", null, "${ab_delete_resource}", new ButtonClick(MenuDelete)).Active = SupportedAssets(eResourceOps.Delete).Any() || selectedRoIdNodes.Any();
            }

            if (menu.EntryCount > entryCount)
            {
                menu.AddSeparator();
            }

            // Resource trees get a normal folder group, except in the Recent tree or on a Recent
            // node. In the else branch, cannotAddGroups is set whenever an entry was added there,
            // and it gates the trailing separator.
            if (showCreateMenu && m_treeView.TreeType != FastAssetTree.eType.Recent && menuNodeType != eCustomNodeId.QARecent )
            {
                menu.AddLocalisedEntry("AssetBrowser_CreateGroup", MenuAddGroup);
                menu.AddSeparator();
            }
            else
            {
                bool cannotAddGroups = false;
                // A room-order group can be created when every selected node is a room-order node,
                // or when nothing is selected in the RoomOrder tree.
                if ( ( selectedRoIdNodes.Any() && selectedRoIdNodes.Count == totalNodeCount ) || ( allSelectedNone && m_treeView.TreeType == FastAssetTree.eType.RoomOrder ) )
                {
                    menu.AddLocalisedEntry("AssetBrowser_CreateGroup", MenuAddRoomOrderGroup);
                    cannotAddGroups = true;
                }

                if (selectedRoIdNodes.Any() && selectedRoIdNodes.Count == totalNodeCount)
                {
                    // Ungroup appears only if at least one selected room-order node is a group,
                    // and it is deactivated when none of those groups has children.
                    var groupNodes = selectedRoIdNodes.Where(_node => _node.IsGroupNode);
                    var activeForChildNodes = groupNodes.Any();
                    if ( activeForChildNodes)
                    {
                        var ungroupEntry = menu.AddEntry( "Ungroup", MenuRoomOrderUngroup);
                        var ungroupActive = groupNodes.Any(_node => _node.children.Any());
                        ungroupEntry.Deactivated = !ungroupActive;
                        cannotAddGroups = true;
                    }
                }

                if ( cannotAddGroups )
                {
                    menu.AddSeparator();
                }
            }

            entry = menu.AddLocalisedEntry("AssetBrowser_ExpandChildren", ExpandChildren);
            // Greyed out unless at least one selected view item has children. The two entries
            // after it are always present.
            entry.Deactivated = !m_treeView.SelectedViewItems.Any(_viewItem => _viewItem.HasChildren);
            menu.AddLocalisedEntry("ResourceTree_ExpandAll", ExpandAll);
            menu.AddLocalisedEntry("ResourceTree_CollapseAll", CollapseAll);

            // The Arrange submenu appears only when every selected node is a room-order node,
            // because MenuArrange works only on those.
            if (selectedRoIdNodes.Any() && selectedRoIdNodes.Count == m_treeView.SelectedNodes.Count)
            {
                ContextMenu arrangeMenu = new ContextMenu();
                arrangeMenu.AddLocalisedEntry("AssetBrowser_SendToTop", Menu_ArrangeTop);
                arrangeMenu.AddLocalisedEntry("AssetBrowser_UpOne", Menu_ArrangeUp);
                arrangeMenu.AddLocalisedEntry("AssetBrowser_DownOne", Menu_ArrangeDown);
                arrangeMenu.AddLocalisedEntry("AssetBrowser_SendToBottom", Menu_ArrangeBottom);

                menu.AddSeparator();

                menu.AddLocalisedSubMenuEntry("AssetBrowser_Arrange", arrangeMenu);
            }


            // This index is where a separator is inserted later, so the separator lands before the
            // navigation entries rather than after them. Example: with 10 entries here and 2 added
            // below, the separator goes in at index 10.
            entryCount = menu.Entries.Count;
            if (m_treeView.TreeType == FastAssetTree.eType.Main && m_treeView.SelectedNodes.Count == 1)
            {
                var key = m_treeView.SelectedNode;
                IdReference resId = FastAssetTree.ResIdFromKey(key);
                var customNodeId = FastAssetTree.NodeTypeFromKey(key);
                // The option is offered in the Main tree for a single selected node that has a
                // resource id while the viewed item is not a Default node. That is, the resource
                // is shown somewhere other than its normal tree position.
                if (resId != null && menuNodeType != eCustomNodeId.Default)
                {
                    menu.AddLocalisedEntry("AssetBrowser_ShowTreeLocation", MenuShowTreeLocation);
                }
            }

            if (qaTreeType != FastAssetTree.eType.None)
            {
                // Recent and Favourites roots open another asset browser of that tree type, and
                // the room-order root opens the room manager instead.
                if (qaTreeType != FastAssetTree.eType.RoomOrder)
                {
                    menu.AddLocalisedEntry("AssetBrowser_NewAssetBrowser", () => { Command.execute("open_asset_browser", m_assetBrowser.Project.id, qaTreeType); });
                }
                else
                {
                    menu.AddLocalisedEntry("AssetBrowser_RoomManager", () => { m_assetBrowser.OpenRoomManagerWindow(null); });
                }

            }
            else
            {
                // Without a QA root, a single selected group can open a browser rooted at it. Open
                // in Explorer needs either no selection or at least one resource.
                if (resourceCount == 1 && IsGroup(SelectedAsset))
                {
                    menu.AddLocalisedEntry("AssetBrowser_NewAssetBrowser", () => { Command.execute("open_asset_browser", SelectedAsset); });
                }
                if (allSelectedNone || resourceCount > 0)
                {
                    menu.AddLocalisedEntry("ResourceNode_OpenInExplorer", null, "${ab_open_in_explorer}", new ButtonClick(OpenInExplorer));
                }
            }

            if ( menu.Entries.Count > entryCount )
            {
                menu.InsertSeparator(entryCount);
            }

            // Picking a colour closes the menu. The layout handler sizes the picker to the menu's
            // content width on the first layout pass and then unregisters itself, so it runs once.
            if (m_treeView.CanShowColourPicker() )
            {

                Action<Colour> onColourClick = (_colour) => {
                    menu.DeactivateMenu();
                };
                
                var palGadget = m_assetBrowser.ColourPicker.MenuColourPicker(m_treeView, onColourClick);
                menu.AddSeparator();
                menu.AddMenuGadget(palGadget, new GridLayout(1, eGridLayoutMode.Even, false));

                menu.OnLayoutUpdate += ( bool _updated, rect _contentArea, rect _clipArea ) => {
                    palGadget.Width = new GUIAlignmentInput(_contentArea.w, eGUIAlignmentMode.RelativeParent );
                    menu.OnLayoutUpdate.RemoveThis();
                };
            }

            return menu;
        }

        /// <summary>
        /// A mixed selection gets both entries, all-favourites gets only Remove, and none-favourite
        /// gets only Add. An empty selection sets neither flag and adds nothing.
        /// </summary>
        private void AddFavouriteMenuEntries(ContextMenu menu)
        {
            bool favouritesYes = false;
            bool favouritesNo = false;

            foreach (IdReference resId in SelectedAssets)
            {
                bool isFavourite = m_assetBrowser.IsFavourite(resId);
                favouritesYes |= isFavourite;
                favouritesNo |= !isFavourite;
            }

            if (favouritesYes && favouritesNo)
            {
                menu.AddLocalisedEntry("AssetBrowser_AddFavourite", MenuAddFavourite);
                menu.AddLocalisedEntry("AssetBrowser_RemoveFavourite", MenuRemoveFavourite);
                return;
            }

            if (favouritesYes )
            {
                menu.AddLocalisedEntry("AssetBrowser_RemoveFavourite", MenuRemoveFavourite);
                return;
            }

            if (favouritesNo)
            {
                menu.AddLocalisedEntry("AssetBrowser_AddFavourite", MenuAddFavourite);
            }
        }

        /// <summary>
        /// Each extension receives only the selected assets whose runtime type is in its
        /// SupportedTypes, and it is skipped when there are none. The primary selected asset is
        /// passed only if it also matches; otherwise null is passed.
        /// </summary>
        private void AddAssetMenuEntries( ContextMenu menu, List<IdReference> selectedAssets )
        {
            if (selectedAssets.Count <= 0)
            {
                return;
            }

            int vEntryCount = menu.Entries.Count;

            foreach ( IAssetMenuExtension ext in AssetExtensionManager.MenuExtensions )
            {
                var suportedAssss = new List<IdReference>();

                foreach (var asset in selectedAssets)
                {
                    var res = asset.resource;
                    if (res != null && ext.SupportedTypes.Contains(res.GetType()) )
                    {
                        suportedAssss.Add(asset);
                    }
                }

                if ( suportedAssss.Count == 0 )
                {
                    continue;
                }

                // SelectedAsset is re-read here for each extension and reset to null when that
                // extension cannot handle its type.
                var reff = SelectedAsset;
                if(reff!=null && (reff.resource == null || !ext.SupportedTypes.Contains(reff.resource.GetType())))
                {
                    reff = null;
                }
                ext.AddMenuEntries(m_assetBrowser, suportedAssss, reff, menu);
            }

            // Every entry the extensions added occupies the index range from vEntryCount to the
            // current count. Example: with 5 entries before and 3 added, entries 5, 6 and 7 get
            // the extra click handler.
            var entryCount = menu.Entries.Count;
            if (entryCount > vEntryCount)
            {
                for (int i = vEntryCount; i < entryCount; i++)
                {
                    // Entries that are not MenuEntry instances are skipped.
                    if (menu.Entries.ElementAt(i) is MenuEntry entry)
                    {
                        // After the extension's own action, this selects newly created resources.
                        // If the current item is not a folder, its parent is used, so the
                        // selection happens under the folder that holds it. A null key is passed
                        // when nothing is selected.
                        entry.OnButtonClick += () => {
                            var viewItem = m_treeView.SelectedViewItem;
                            if (viewItem != null)
                            {
                                if (!viewItem.IsFolder)
                                {
                                    viewItem = viewItem.Parent;
                                }
                            }

                            m_treeView.SelectNewResources( true, viewItem != null ? viewItem.Key : null);
                        };
                    }

                }
            }
        }
        #endregion

        #region Menu Specific - Create
        /// <summary>
        /// One entry per resource type from AssetHelper, preferring the font icon over the icon
        /// path, with no shortcut text.
        /// </summary>
        private ContextMenu CreateResourceSubMenu()
        {
            ContextMenu createMenu = new ContextMenu();

            foreach(var resMeta in AssetHelper.GetResourceTypes())
            {
                string shortCut = null;
                createMenu.AddLocalisedEntry(resMeta.singularName, resMeta.fontIcon ?? resMeta.iconPath, shortCut, () =>
                {
                    CreateResourceType(resMeta);
                } );
            }

            return createMenu;
        }

        /// <summary>
        /// The tree places the new resource relative to the currently selected view item.
        /// </summary>
        private void CreateResourceType(IDEAssetData _resMeta)
        {
            m_treeView.AddNewResource(_resMeta, m_treeView.SelectedViewItem);
        }
        #endregion

        #region Menu Specific - Option Execution
        private void MenuAddFavourite()
        {
            m_assetBrowser.SetFavourite(SelectedAssets, true);
        }

        /// <summary>
        /// Jumps from the clicked node to the node for the same resource in the main tree.
        /// </summary>
        private void MenuShowTreeLocation()
        {
            var selectedResId = FastAssetTree.ResIdFromKey(m_treeView.SelectedNode);
            m_treeView.SelectMainTreeResourceNode(selectedResId);
        }

        private void MenuRemoveFavourite()
        {
            m_assetBrowser.SetFavourite(SelectedAssets, false);
        }

        /// <summary>
        /// Requires a selected gadget that carries a resource id. The editor is then given the
        /// whole asset selection, not just that gadget's resource.
        /// </summary>
        private void EditTags()
        {
            var selectedGadget = m_treeView.SelectedNodeGadget;
            if ( selectedGadget != null )
            {
                var selectedResId = selectedGadget.ResourceId;
                if (selectedResId != null)
                {
                    TagEditor.ShowWindow(selectedGadget, SelectedAssets, WindowInterface);
                }
            }
        }

        private void ExpandAll()
        {
            // The two flags are always opposite. A Default node affects only default nodes, and
            // any custom node affects only custom nodes. The same rule applies in CollapseAll.
            var clickedNodeType = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedNode);
            bool defaultNodes = clickedNodeType == eCustomNodeId.Default;
            bool customNodes = clickedNodeType != eCustomNodeId.Default;

            m_treeView.ExpandCollapseAll(true, defaultNodes, customNodes );
        }

        private void CollapseAll()
        {
            var clickedNodeType = FastAssetTree.NodeTypeFromKey(m_treeView.SelectedNode);
            bool defaultNodes = clickedNodeType == eCustomNodeId.Default;
            bool customNodes = clickedNodeType != eCustomNodeId.Default;

            m_treeView.ExpandCollapseAll(false, defaultNodes, customNodes);
        }

        private void ExpandChildren()
        {
            var expNodes = m_treeView.SelectedViewItems.Where(_viewItem => _viewItem.HasChildren);
            foreach(var viewItem in expNodes)
            {
                m_treeView.ExpandChildren(viewItem);
            }
        }

        /// <summary>
        /// Collects the directory part of each selected resource path, prefixed with the
        /// ${project_dir} token. The HashSet ensures two resources in the same directory open one
        /// window. When no path yields a directory, the project directory itself is opened.
        /// </summary>
        public void OpenInExplorer()
        {
            var allpath = new HashSet<string>();

            foreach (var res in SelectedAssets )
            {
                if (!string.IsNullOrEmpty(res.path))
                {
                    var dir = Path.GetDirectoryName(res.path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        allpath.Add(Path.Combine("${project_dir}", dir));
                    }
                }
            }

            if (allpath.Count == 0)
            {
                FileSystem.OpenLocation("${project_dir}");
                return;
            }

            foreach (string path in allpath)
            {
                FileSystem.OpenLocation(path);
            }
        }

        /// <summary>
        /// An asset extension can claim the double click. When it returns true, the resource is
        /// recorded as recent and nothing else happens. Otherwise this falls back to MenuEdit,
        /// which acts on the tree's selection rather than on _node.
        /// </summary>
        public void DoubleClickNode(ViewItem _node)
        {
            IdReference resId = _node?.ResId;
            if (resId != null)
            {
                IAssetExtension extension = AssetExtensionManager.GetAssetExtension(resId.type);
                if ( extension != null && extension.DoubleClickFunction(resId))
                {
                    m_assetBrowser.AddRecentItem(resId);
                    return;
                }
            }
            MenuEdit();
        }

        /// <summary>
        /// Expands each selected asset into its non-folder descendants and removes duplicates, so a
        /// folder selected together with its own child is counted once. Example: with a threshold
        /// of 20, a folder of 25 sprites shows the warning with "25", and editors open only after
        /// confirmation.
        /// </summary>
        private void MenuEdit()
        {
            var selectedRes = SelectedAssets;
            if (selectedRes.Count > 0)
            {
                var resList = new List<IdReference>();

                foreach (var resId in selectedRes)
                {
                    resList.AddRange(GetResourcesInHeirarchy(resId, false));
                }

                var uniqueResList = resList.Distinct().ToList();
                var resourcesBeforeWarning = AssetBrowserModule.Preferences.maxResourcesBeforeWarning;
                Action openResources = () => { ResourcesHelper.OpenResourceEditors(uniqueResList); };

                if (uniqueResList.Count >= resourcesBeforeWarning)
                {
                    string guid = "cloud.AssetBrowser.Confirm Dialogs.resourceOpenAllConfirm";
                    string[] Details = { uniqueResList.Count.ToString() };
                    m_assetBrowser.PresentConfirmationDialog("ResourceTree_LotsOfResourcesWarning", Details, guid, openResources);
                }
                else
                {
                    openResources();
                }
            }
            else
            {
                // With no assets selected, the selected QA node's apply delegate runs instead, if
                // there is one.
                m_treeView.SelectedQANode?.ApplyDelegate()?.Invoke();
            }
        }

        /// <summary>
        /// The import target is the selected node's resource when it is a container, and null
        /// otherwise.
        /// </summary>
        private void MenuAddExisting()
        {
            IResourceContainer container = null;
            object selNodeKey = m_treeView.SelectedNode;
            if (selNodeKey != null)
            {
                IdReference resId = FastAssetTree.ResIdFromKey(selNodeKey);
                if (null != resId)
                {
                    container = resId.resource as IResourceContainer;
                }
            }
            ResourcesHelper.OpenBrowserToImportFromYY(container);
        }

        private void MenuAddFromLibrary()
        {
            Command.execute("open_marketplace", "assets");
        }

        /// <summary>
        /// Creates a folder, placed by the tree relative to the selected view item.
        /// </summary>
        private void MenuAddGroup()
        {
            SerialiseInfo.GetMetaData<GMFolder>();

            m_treeView.AddNewResource(IDEAssetData.GetData<GMFolder>(), m_treeView.SelectedViewItem);
        }

        private void MenuRoomOrderUngroup()
        {
            var currentProject = m_assetBrowser.Project;
            // Acts only on the selected QA node, and only when it is a room-order group. A
            // preference decides whether the group itself is also removed after ungrouping.
            if (m_treeView.SelectedQANode is QARoomOrderChild _node && _node.IsGroup())
            {
                currentProject.UngroupRoomOrderGroup(_node.RoomOrderNode);
                if (AssetBrowserModule.Preferences.ungroupDeletesGroup)
                {
                    currentProject.RemoveRoomOrderGroup(_node.RoomOrderNode);
                }
            }
        }
        /// <summary>
        /// Sorts the selected room-order keys into view order. A single selected group becomes the
        /// new group's parent and is expanded. Otherwise the new group becomes a sibling at the
        /// selected node's index in its parent's list, or in the root list. With several nodes
        /// selected, they are moved into the new group in view order.
        /// </summary>
        internal void MenuAddRoomOrderGroup()
        {
            var currentProject = ProjectInfo.Current;

            var roomOrderNodes = m_treeView.SelectedNodes.Where(_key => FastAssetTree.RoomOrderNodeFromKey(_key) != null);

            roomOrderNodes = m_treeView.ViewSortNodes(roomOrderNodes);
            var selectedRoIdNodes = roomOrderNodes.Select(_key => FastAssetTree.RoomOrderNodeFromKey(_key)).ToList();

            int addIndex = -1;
            GMRoomOrderNode parentNode = null;

            var selectedRoIdNode = FastAssetTree.RoomOrderNodeFromKey(m_treeView.SelectedNode);
            ResourceList<GMRoomOrderNode> nodeList = currentProject.RoomOrderNodes;
            if (selectedRoIdNode != null)
            {
                if (selectedRoIdNode.IsGroupNode && selectedRoIdNodes.Count == 1)
                {
                    parentNode = selectedRoIdNode;
                    nodeList = parentNode.children;
                    m_treeView.SetNodeKeyExpanded(new RoomOrderNodeKey(null, FastAssetTree.eType.RoomOrder, parentNode), true);
                }
                else 
                {
                    parentNode = selectedRoIdNode.parent;
                    nodeList = parentNode?.children ?? currentProject.RoomOrderNodes;
                    addIndex = nodeList.IndexOf(selectedRoIdNode);
                }
            }

            var groupName = Language.GetString("AssetBrowser_DefaultGroupName");
            string uniqueName = groupName;
            // The name gets the lowest free numeric suffix among sibling groups. Example: with
            // "Group" and "Group1" already taken, the loop tries "Group1" and then settles on
            // "Group2". The query is lazy, so it is re-read on each test.
            var currNames = nodeList.Where(_node => _node.IsGroupNode).Select(_node => _node.groupName);
            var suffix = 1;
            while (currNames.Contains(uniqueName))
            {
                uniqueName = groupName + suffix++;
            }
            var groupNode = currentProject.AddRoomOrderGroup(uniqueName, parentNode, addIndex); 

            var groupNodeKey = new RoomOrderNodeKey(null, FastAssetTree.eType.RoomOrder, groupNode);

            // After moving several nodes in, the new group is expanded and selected without
            // sorting. Otherwise it is selected with sorting.
            var sortNodekey = true;
            if (groupNode != null && selectedRoIdNodes.Count > 1 )
            {
                foreach (var _data in selectedRoIdNodes)
                {
                    currentProject.MoveRoomOrder(_data, groupNode);
                }
                m_treeView.SetNodeKeyExpanded(groupNodeKey, true);
                sortNodekey = false;
            }

            m_treeView.SelectNodeKey(groupNodeKey, true, sortNodekey);
        }

        /// <summary>
        /// Moves the selected room-order nodes as a block. They are sorted by view order and
        /// reversed for downward moves, so the first node processed sits at the edge nearest the
        /// destination. The target parent and index are derived from that node alone, and each node
        /// is then moved in turn.
        /// </summary>
        private void MenuArrange(eNodeArrange _arrange)
        {
            var roomOrderNodes = m_treeView.SelectedNodes.Where(_key => FastAssetTree.RoomOrderNodeFromKey(_key) != null);
            if(!roomOrderNodes.Any())
            {
                return;
            }
            roomOrderNodes = m_treeView.ViewSortNodes(roomOrderNodes);
            if (_arrange == eNodeArrange.MoveBottom || _arrange == eNodeArrange.MoveDownOne)
            {
                roomOrderNodes = roomOrderNodes.Reverse();
            }

            var selectedRoIdNodes = roomOrderNodes.Select(_key => FastAssetTree.RoomOrderNodeFromKey(_key)).ToList();

            var project = m_assetBrowser.Project;
            GMRoomOrderNode node = selectedRoIdNodes.First();
            var RoIdNode = roomOrderNodes.First();
            var nodeParent = node.parent;
            var nodeList = nodeParent == null ? project.RoomOrderNodes : node.parent.children;
            int nodeIndex = nodeList.IndexOf(node);
            int nodeEntry = 0;
            if (_arrange == eNodeArrange.MoveTop)
            {
                // A node already first in its group moves up a level to the top of the
                // grandparent, which takes it out of the group.
                if (nodeIndex == 0 && nodeParent != null)
                    nodeParent = node.parent.parent;
                nodeEntry = 0;
            }
            else if (_arrange == eNodeArrange.MoveBottom)
            {
                // Mirror of MoveTop: a node already last leaves its group and goes to the
                // grandparent, with -1 as the target index.
                if (nodeIndex == nodeList.Count - 1 && nodeParent != null)
                    nodeParent = node.parent.parent;
                nodeEntry = -1;
            }
            else if (_arrange == eNodeArrange.MoveUpOne)
            {
                var viewList = m_treeView.m_viewList;

                // find its position in the view collection
                int viewEntryI = viewList.FindIndex(_viewItem => _viewItem.Key.Equals(RoIdNode));
                if (viewEntryI < 0)
                {
                    return;
                }
                // The target is the previous visible row. The node takes that row's parent and
                // index, so it lands before that row, inside a group if the row is inside an
                // expanded one. On the first row, the node is its own reference and keeps its
                // place.
                GMRoomOrderNode previousNode = viewEntryI == 0 ? node : FastAssetTree.RoomOrderNodeFromKey(m_treeView.m_viewList[viewEntryI - 1].Key);
                if ( previousNode == null )
                {
                    return;
                }

                nodeParent = previousNode.parent;
                nodeList = nodeParent == null ? project.RoomOrderNodes : nodeParent.children;
                nodeEntry = nodeList.IndexOf(previousNode);
            }
            else if (_arrange == eNodeArrange.MoveDownOne)
            {
                var viewList = m_treeView.m_viewList;
                // find its position in the view collection
                int viewEntryI = viewList.FindIndex(_viewItem => _viewItem.Key.Equals(RoIdNode));
                if (viewEntryI < 0)
                {
                    return;
                }
                ViewItem nodeViewEntry = viewList[viewEntryI];
                int nextEntryI = -1;
                // Finds the next row at the same or a shallower depth, which skips the node's own
                // expanded descendants.
                for (int i = viewEntryI + 1; i < viewList.Count; i++)
                {
                    if (viewList[i].Depth <= nodeViewEntry.Depth)
                    {
                        nextEntryI = i;
                        break;
                    }
                }

                if (nextEntryI != -1)
                {
                    ViewItem nextViewEntry = viewList[nextEntryI];
                    GMRoomOrderNode nextNode = FastAssetTree.RoomOrderNodeFromKey(nextViewEntry.Key);
                    if (nextNode == null)
                    {
                        return;
                    }
                    
                    // An expanded, non-empty group below the node is entered at index 0. Otherwise
                    // the node goes just after the next row in that row's parent.
                    if (nextNode.IsGroupNode && nextNode.children.Any() && m_treeView.IsNodeExpanded(nextViewEntry))
                    {
                        nodeParent = nextNode;
                        nodeList = nodeParent == null ? project.RoomOrderNodes : nodeParent.children;
                        nodeEntry = 0;
                    }
                    else
                    {
                        nodeParent = nextNode.parent;
                        nodeList = nodeParent == null ? project.RoomOrderNodes : nodeParent.children;
                        nodeEntry = nodeList.IndexOf(nextNode) + 1;
                    }
                }
                else
                {
                    nodeEntry = -1;
                }
            }

            // Chains the moves so the selection keeps its order. Top and up insert each following
            // node after the previous one; bottom and down insert it before. Example: A,B,C,D with
            // B,C moved to top gives B at index 0, then C at index 1, producing B,C,A,D, taking
            // each returned index as the moved node's position.
            for (int selectedIndex = 0; selectedIndex < selectedRoIdNodes.Count; selectedIndex++)
            {
                int newIndex = project.MoveRoomOrder(selectedRoIdNodes[selectedIndex], nodeParent, nodeEntry);

                if (newIndex != -1)
                {
                    if (_arrange == eNodeArrange.MoveTop || _arrange == eNodeArrange.MoveUpOne)
                    {
                        nodeEntry = newIndex + 1;
                    }
                    else
                    {
                        nodeEntry = newIndex;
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
        /// The four moves handled by MenuArrange. Up and down are resolved against the visible view
        /// list, and top and bottom against the node's parent list.
        /// </summary>
        private enum eNodeArrange
        {
            MoveUpOne,
            MoveDownOne,
            MoveTop,
            MoveBottom
        }

        /// <summary>
        /// Starts an inline rename on the selected node's gadget in the tree.
        /// </summary>
        public void MenuRename()
        {
            var selectedGadget = m_treeView.SelectedNodeGadget;
            m_treeView.RenameNode(selectedGadget);
        }

        /// <summary>
        /// Only nodes that support Delete are expanded into resources (folders included) and
        /// room-order groups, and duplicates are removed. Resources are deleted only inside the
        /// confirmation callback. Groups alone, with no resources, are removed immediately. Delete
        /// delegates of the selected QA nodes run at the end, independent of any dialog.
        /// </summary>
        public void MenuDelete()
        {
            var deletableNodes = m_treeView.SelectedNodes.Where(_key => SupportedResourceOps(_key).HasFlag(eResourceOps.Delete));

            if (deletableNodes.Any())
            {
                var deleteList = new List<IdReference>();
                var roomOrderGroups = new List<GMRoomOrderNode>();

                foreach (object nodeKey in deletableNodes)
                {
                    GetResourcesInHeirarchy2(nodeKey, deleteList, roomOrderGroups );
                }

                var deleteListUnique = deleteList.Distinct().ToList();
                var roomOrderGroupsUnique = roomOrderGroups.Distinct().ToList();

                var deleteNames = roomOrderGroupsUnique.Select(_node => _node.groupName);

                if (deleteListUnique.Any())
                {
                    string msgguid = null;
                    string guid = "cloud.AssetBrowser.Confirm Dialogs.resourceDeleteConfirm";
                    string warnguid = null;

                    string[] Details;
                    // Several resources list the count and all names, with group names first. One
                    // resource is checked for dependents, and their owner names are listed if any
                    // are found. Otherwise the single name is shown after any group names.
                    if (deleteListUnique.Count > 1)
                    {
                        msgguid = "AssetBrowser_MultipleResourceDelete_Confirm";
                        var deleteCollatedNames = deleteListUnique.Select(_resId => _resId.name).ToList();
                        deleteCollatedNames.InsertRange(0,deleteNames);
                        Details = new string[] { deleteListUnique.Count.ToString(), string.Join(", ", deleteCollatedNames) };
                    }
                    else
                    {
                        // Check for dependents
                        var names = new List<string>();
                        foreach (var dependent in deleteListUnique[0].references.Where(r => r.resource?.State == ResourceState.Dependent))
                        {
                            var reference = dependent;
                            // Climbs from the dependent reference until the parent has no type, or
                            // is the project or a folder. The result is the top-level resource
                            // that owns the dependent, and its name is what the message shows.
                            while (reference.parent?.type != null && reference.parent.type != typeof(GMProject) && reference.parent.type != typeof(GMFolder))
                            {
                                reference = reference.parent;
                            }
                            // Include only unique names for display
                            if (reference.resource?.State == ResourceState.Dependent && !string.IsNullOrEmpty(reference.name) && !names.Contains(reference.name))
                                names.Add(reference.name);
                        }
                        if (names.Any())
                        {
                            msgguid = "AssetBrowser_ResourceDelete_ConfirmWithDependents";
                            Details = new string[] {
                                deleteListUnique[0].name,
                                string.Join(", ", names)
                            };
                        }
                        else
                        {
                            var deleteName = new List<string> { deleteListUnique[0].name } ;
                            deleteName.InsertRange(0, deleteNames);
                            msgguid = "AssetBrowser_ResourceDelete_Confirm";
                            Details = new string[] { string.Join(", ", deleteName) };
                        }
                    }
                    // Any object that collision events still reference switches the text to the
                    // events variant and passes no identifier to the dialog.
                    foreach (GMObject obj in deleteListUnique.Select(_id => _id.resource as GMObject).Where(_res => _res != null))
                    {
                        if (obj.adapter<GMObjectAdapter>().GetReferencingCollisionEvents(true).Any())
                        {
                            msgguid = deleteListUnique.Count > 1 ? "AssetBrowser_MultipleResourceDelete_Events_Confirm" : "AssetBrowser_ResourceDelete_Events_Confirm";
                            guid = null;
                            break;
                        }
                    }
                    // Groups in the deletion add a warning and use the room-order group
                    // identifier, replacing any earlier value.
                    if ( roomOrderGroupsUnique.Any() )
                    {
                        warnguid = "AssetBrowser_RoomOrderGroupDeleteWarning";
                        guid = "cloud.AssetBrowser.Confirm Dialogs.roomOrderGroupDeleteConfirm";
                    }

                    // On confirmation, resources are removed first and then the room-order groups.
                    m_assetBrowser.PresentConfirmationDialog(msgguid, Details, guid, () =>
                    {
                        foreach (var delRes in deleteListUnique)
                        {
                            ProjectManager.RemoveResourceFromProject(delRes);
                        }

                        foreach (var group in roomOrderGroupsUnique)
                        {
                            m_assetBrowser.Project.RemoveRoomOrderGroup(group);
                        }
                                
                    }, warnguid);
                }
                else if (roomOrderGroupsUnique.Any() )
                {
                    foreach (var group in roomOrderGroupsUnique)
                    {
                        m_assetBrowser.Project.RemoveRoomOrderGroup(group);
                    }
                }
            }

            var qaNodes = m_treeView.SelectedQANodes;
            if ( qaNodes.Any() )
            {
                foreach (var qaNode in qaNodes)
                {
                    qaNode.DeleteDelegate()?.Invoke();
                }
            }
        }

        /// <summary>
        /// Copies each duplicable asset that is not a group and has a container parent. The source
        /// and the copy are ignored by the project watcher while the source is saved, duplicated,
        /// renamed and has its files copied. The copy keeps the source's node colour as a new
        /// Colour instance. When anything was added, the new resources are selected and the project
        /// is saved once.
        /// </summary>
        public void MenuDuplicate()
        {
            var allRes = SupportedAssets(eResourceOps.Duplicate);
            bool addedAny = false;

            foreach (IdReference res in allRes)
            {
                if (IsGroup(res))
                {
                    continue;
                }
                System.Console.WriteLine("Duplicate:" + res.name);
                IResourceContainer destFolder = res.parent?.resource as IResourceContainer;

                if ( destFolder != null )
                {
                    GMProject project = res.project?.resource as GMProject;
                    if (project == null)
                    {
                        return;
                    }

                    project.Watcher.IgnoreResource(res);

                    res.resource.Save();

                    ResourceBase dupRes = res.resource.Duplicate(true);

                    project.Watcher.IgnoreResource(dupRes.id);

                    // Folder names are made unique within the destination folder, and other
                    // resources project-wide by their type.
                    string uniqueResName = (dupRes is GMFolder) ? ResourcesHelper.MakeUniqueFolderName(res.name, destFolder, true) : ResourcesHelper.MakeUniqueResourceName(m_assetBrowser.Project, res.name, dupRes.GetType());

                    dupRes.name = uniqueResName;
                    // Fix copied resource files - duplication involves a normal copy of the whole resource file which will contain broken relative paths unless corrected.
                    string projectFolder = RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(ProjectInfo.Current.id));
                    GMProject.CopyResourceFiles(dupRes, projectFolder, projectFolder, res.resource.name);

                    // Post-processing and the colour copy happen only if the project accepted the
                    // new resource. Un-ignoring follows in either case.
                    if (ProjectManager.AddResourceToProject(m_assetBrowser.Project, dupRes.id, destFolder, true))
                    {
                        addedAny = true;
                        dupRes.PostDeserialise(m_assetBrowser.Project);
                        dupRes.PostDuplicate(res.resource);

                        if (FastAssetTree.NodeColours.TryGetValue(res, out Colour colour))
                        {
                            FastAssetTree.NodeColours[dupRes.id] = new Colour(colour);
                        }
                    }

                    project.Watcher.UnignoreResource(res);
                    project.Watcher.UnignoreResource(dupRes.id);
                }
            }

            if (addedAny)
            {
                // The new resources are selected under the parent of the current item, or with a
                // null key at the root.
                var parentVI = m_treeView.SelectedViewItem?.Parent;
                m_treeView.SelectNewResources(true, parentVI != null ? parentVI.Key : null);
                ProjectManager.SaveProject(m_assetBrowser.Project);
            }
        }
        #endregion

    }
}
