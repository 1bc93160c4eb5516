/*
 * Shows a room's UI hierarchy in a tree and lets the user add, rename, cut, copy, paste, duplicate
 * and delete its layers and items. The constructor builds the layout, the tree, the menus and the
 * keyboard shortcuts, and it subscribes to editor settings. The RoomUI setter attaches the change
 * handler, which either repaints gadgets, asks the tree to refresh, or queues a single source-list
 * rebuild for after input. Structural edits run through UndoManager under
 * RoomUIMan.UndoContextObject, and copy and paste go through RoomUIClipboard. The expanded state
 * of layers is saved and loaded as indices into GetAllLayers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;


namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// Scroll panel whose handlers all act on m_tree's current selection; Destroy must run to detach
  /// the settings, change and shortcut subscriptions.
  /// </summary>
  class RoomEditor_UIPanel : ScrollPanel
  {
    /// <summary>
    /// Created in the constructor only after the layout is found; every command, menu and refresh
    /// reads its selection and expansion state.
    /// </summary>
    RoomUITree m_tree;
    ContextMenu mAddLayerMenu;
    /// <summary>
    /// Synthetic tree node that holds RoomUI.viewspaceChildren; code compares selections with it by
    /// reference to tell a viewspace selection apart from a resource.
    /// </summary>
    ViewspaceNode mViewspaceNode;
    GMRoomUI mRoomUI;
    /// <summary>
    /// True while a rebuild is queued on OnPostInput, so a burst of change events in one input pass
    /// schedules one UpdateSourceList.
    /// </summary>
    bool mbRefreshSourceList;

    MenuEntry mAddFolderEntry;
    MenuEntry mAddUILayerEntry;
    MenuEntry mAddFlexPanelEntry;

    /// <summary>
    /// Last menu built for a right-click; it is destroyed when the next one is built, so only one
    /// lives at a time.
    /// </summary>
    ContextMenu mItemContextMenu;

    public RoomUITree RoomUITree => m_tree;

    public GMRoomUI RoomUI
    {
      get => mRoomUI;
      // Unsubscribes the old room UI before subscribing the new one, so only the current room UI
      // feeds RoomUIChangeEvent; assigning null in Destroy detaches it.
      private set
      {
        if (value != mRoomUI)
        {
          mRoomUI?.StopWatchingForChange(RoomUIChangeEvent);
          mRoomUI = value;
          mRoomUI?.StartWatchingForChange(RoomUIChangeEvent);
        }
      }
    }

    /// <summary>
    /// Routes by sender type in order: root list changes rebuild the source list, container child
    /// changes request a tree refresh, and display-only properties just repaint gadgets. A
    /// lock/visibility sender with another property falls through to the container and item checks.
    /// </summary>
    private void RoomUIChangeEvent(object _sender, string _property)
    {
      if (_sender is GMRoomUI)
      {
        if (_property == nameof(GMRoomUI.children) || _property == nameof(GMRoomUI.viewspaceChildren))
        {
          RefreshSourceList();
        }
        else if (_property == "visible" || _property == "locked")
        {
          m_tree.RefreshGadgets();
        }
      }
      else if (_sender is IUILayerLockVis && (_property == "visible" || _property == "locked"))
      {
        m_tree.RefreshGadgets();
      }
      else if (_sender is GMRUIContainer)
      {
        if (_property == nameof(GMRUIContainer.children))
        {
          m_tree.RequestRefresh();
        }
        else if (_property == nameof(GMRUIContainer.nodeColour) || _property == "name")
        {
          m_tree.RefreshGadgets();
        }
      }
      else if (_sender is GMRItem)
      {
        // EndsWith catches prefixed property names such as any "...name" or "...spriteId"; the
        // SpriteResource check applies only when the sender is an instance.
        if (_property.EndsWith("iconPath") || _property == nameof(GMRItem.ignore) || _property.EndsWith("name") || _property == nameof(GMRInstance.objectId) || _property.EndsWith(nameof(GMRSpriteGraphic.spriteId)) || (_sender is GMRInstance && _property == nameof(GMRInstance.SpriteResource)))
        {
          m_tree.RefreshGadgets();
        }
      }
    }

    /// <summary>
    /// Coalesces rebuild requests; the flag is cleared only after the deferred UpdateSourceList has
    /// run.
    /// </summary>
    void RefreshSourceList()
    {
      if (!mbRefreshSourceList)
      {
        mbRefreshSourceList = true;
        WindowManager.OnPostInput.DoOnce(() =>
        {
          UpdateSourceList();
          mbRefreshSourceList = false;
        });
      }
    }

    /// <summary>
    /// RoomUI is assigned first so change events are live; if the layout is missing, the
    /// constructor returns with no tree, menus or shortcuts.
    /// </summary>
    public RoomEditor_UIPanel(GMRoomUI roomUI)
    {
      RoomUI = roomUI;

      List<IGadget> components = LayoutManager.CreateLayout("RoomEd_UIPanel");
      if (!(components?.FirstOrDefault() is GUIBase panel))
      {
        YYDebug.MissingLayout("RoomEd_UIPanel");
        return;
      }
      AddChildGadget(panel);

      var treeCell = panel.FindGadget("tree_cell", true);
      var addLayerButton = panel.FindGadget<Button>("add_layer_button", true);
      var deleteLayer = panel.FindGadget<Button>("delete_layer", true);

      m_tree = new RoomUITree();
      treeCell.AddChildGadget(m_tree);

      m_tree.GetContextMenu = GetNodeContextMenu;

      // The lambda reads mAddLayerMenu at click time, so CreateMenus can run after the button is
      // wired.
      addLayerButton.OnButtonClick.DoEveryTime(() => mAddLayerMenu.ActivateMenuAtMousePos(this));
      deleteLayer.OnButtonClick.DoEveryTime(() => DeleteSelected());

      CreateMenus();

      // The viewspace node must exist before UpdateSourceList, which may append it to the tree's
      // items; it starts expanded.
      mViewspaceNode = new ViewspaceNode();

      UpdateSourceList();
      m_tree.ExpandNode(mViewspaceNode);

      m_shortcuts = AddShortcuts();

      // Removed again in Destroy so the module does not call into a destroyed panel.
      RoomEditorModule.OnSettingsChanged.DoEveryTime(RoomEditor_SettingsChanged);
    }

    void RoomEditor_SettingsChanged(RoomEditorSettings _settings)
    {
      // Outline display changes only the tree flag; the rebuild is still queued so node visuals
      // pick up the new setting.
      m_tree.ShowColourIndicators = _settings.UIShowNodeOutlines;
      RefreshSourceList();
    }

    public override void Destroy()
    {
      RoomEditorModule.OnSettingsChanged.Remove(RoomEditor_SettingsChanged);

      // Going through the setter stops watching the room UI.
      RoomUI = null;

      mAddLayerMenu?.Destroy();

      RemoveShortcuts(m_shortcuts);
      m_shortcuts = null;

      base.Destroy();
    }

    /// <summary>
    /// Builds the add-layer button's menu once; each entry calls AddNewLayer without an explicit
    /// target, so placement follows the tree selection.
    /// </summary>
    private void CreateMenus()
    {
      mAddLayerMenu = new ContextMenu();

      mAddUILayerEntry = mAddLayerMenu.AddLocalisedEntry("RoomUI_AddUILayer", () => AddNewLayer(typeof(GMRUILayer)));
      mAddFlexPanelEntry = mAddLayerMenu.AddLocalisedEntry("RoomUI_AddFlexPanel", () => AddNewLayer(typeof(GMRFlexPanel)));
      mAddFolderEntry = mAddLayerMenu.AddLocalisedEntry("RoomUI_AddFolder", () => AddNewLayer(typeof(GMRUIFolder)));
    }

    /// <summary>
    /// Rebuilt on every request. Add entries appear only for no selection or one non-item node,
    /// such as a container or the viewspace node. Rename needs exactly one node other than the
    /// viewspace node. Cut/Copy need every selected node to be a resource. Duplicate needs every
    /// node to share the first node's parent container. Delete needs at least one resource.
    /// </summary>
    private ContextMenu GetNodeContextMenu(List<object> _selectedItems)
    {
      mItemContextMenu?.Destroy();

      ContextMenu menu = new ContextMenu();
      mItemContextMenu = menu;

      if (_selectedItems.Count <= 1 && _selectedItems.FirstOrDefault() is not GMRItem)
      {
        menu.AddLocalisedEntry("RoomUI_AddUILayer", () => AddNewLayer(typeof(GMRUILayer)));
        menu.AddLocalisedEntry("RoomUI_AddFlexPanel", () => AddNewLayer(typeof(GMRFlexPanel)));
        menu.AddLocalisedEntry("RoomUI_AddFolder", () => AddNewLayer(typeof(GMRUIFolder)));
      }

      menu.AddSeparator();

      menu.AddLocalisedEntry("Button_Rename", string.Empty, "Rename", RenameSelected).Active = _selectedItems.Count == 1 && _selectedItems.First() != (object)mViewspaceNode;

      if (_selectedItems.Count >= 1)
      {
        var cutEntry = menu.AddLocalisedEntry("ContextMenu_Cut", string.Empty, "Cut", CutSelected);
        var copyEntry = menu.AddLocalisedEntry("ContextMenu_Copy", string.Empty, "Copy", CopySelected);

        if (!_selectedItems.Any() || !_selectedItems.All(_item => _item is ResourceBase))
        {
          cutEntry.Active = false;
          copyEntry.Active = false;
        }
      }

      var pasteMenu = menu.AddLocalisedEntry("ContextMenu_Paste", string.Empty, "Paste", PasteClipboard);

      bool bPasteAvailable = false;
      if (_selectedItems.Count <= 1)
      {
        // With no selection the paste target is the room UI; a selected non-container gives a null
        // target, which leaves Paste inactive.
        GMRUIContainer targetCon = _selectedItems.FirstOrDefault() is { } container ? (container as GMRUIContainer) : RoomUI;
        if (targetCon != null)
        {
          // Paste is enabled as soon as any clipboard item's type is accepted by the target.
          if (RoomUIClipboard.Items.Any(_res => targetCon.AcceptsChildType(_res.GetType())))
          {
            bPasteAvailable = true;
          }
        }
      }
      pasteMenu.Active = bPasteAvailable;

      if (_selectedItems.Count >= 1)
      {
        MenuEntry duplicateMenu = menu.AddLocalisedEntry("ResourceNode_Duplicate", string.Empty, "RoomEditor.Duplicate", DuplicateSelected);
        var firstRes = _selectedItems.First() as ResourceBase;
        GMRUIContainer targetCon = firstRes?.parent as GMRUIContainer;
        bool bCanDuplicate = targetCon != null && _selectedItems.All(_item => _item is ResourceBase _res && _res.parent == targetCon);

        duplicateMenu.Active = bCanDuplicate;
      }

      if (_selectedItems.Count >= 1)
      {
        menu.AddSeparator();
        MenuEntry deleteMenu = menu.AddLocalisedEntry("ResourceNode_Delete", string.Empty, "Delete", () => DeleteSelected());
        deleteMenu.Active = _selectedItems.Any(_item => _item is ResourceBase);
      }

      menu.AddSeparator();

      // The label offers the opposite of the current naming mode, because the entry toggles it.
      string textKey = RoomEditorModule.ShowAssetNamesFirst ? "RoomEditor_InstanceNameFirst" : "RoomEditor_AssetNameFirst";
      menu.AddLocalisedEntry(textKey, () =>
        {
          RoomEditorModule.ShowAssetNamesFirst = !RoomEditorModule.ShowAssetNamesFirst;
        });

      return menu;
    }

    /// <summary>
    /// Picks a target container and insertion point, creates the layer, inserts it inside one
    /// undoable action, then selects and inspects the new node. An explicit target gets the new
    /// layer at index 0 with no walk-up. The return value is null when no container accepts the
    /// type.
    /// </summary>
    public GMRUIContainer AddNewLayer(Type _layerType, GMRUIContainer _targetCon = null)
    {
      // Every new layer gets a unique name and a random node colour; UI layers also take their
      // grid spacing from the room-editor grid preferences.
      GMRUIContainer createLayer(Type cx)
      {
        var _result = ResourceActivator.CreateInstance(cx) as GMRUIContainer;
        _result.name = MakeNewLayerName(_result);
        if (_result is GMRUILayer _resultUILayer)
        {
          _resultUILayer.gridX = PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.XSpacing");
          _resultUILayer.gridY = PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.YSpacing");
        }

        _result.nodeColour = RoomUIMan.NodeColourRandomizer.NextColour().Value;
        return _result;
      }

      GMRUIContainer targetCon = _targetCon;
      object treeSelected = m_tree.SelectedItems.FirstOrDefault();

      AddLayerInfo toAdd = null;

      if (_targetCon == null)
      {
        // With nothing selected or the viewspace node selected, the root is the target, but a flex
        // panel goes into the viewspace UI layer or the first UI layer when one exists.
        if (treeSelected == null || treeSelected == mViewspaceNode)
        {
          targetCon = RoomUI;
          if (_layerType == typeof(GMRFlexPanel))
          {
            GMRUILayer _closestLayer;
            if (treeSelected == (object)mViewspaceNode)
            {
              _closestLayer = RoomUI.GetUILayers().FirstOrDefault(_uiLayer => _uiLayer.IsViewspace());
            }
            else
            {
              _closestLayer = RoomUI.GetUILayers().FirstOrDefault();
            }

            if (_closestLayer != null)
            {
              targetCon = _closestLayer;
            }
          }
        }
        else if (treeSelected is GMRUIContainer _resContainer)
        {
          targetCon = _resContainer;
        }
        else if (treeSelected is ResourceBase _selectedRes)
        {
          targetCon = _selectedRes.parent as GMRUIContainer;
        }

        if (targetCon == null)
        {
          return null;
        }

        // A flex panel that the target rejects is wrapped: the code climbs to the nearest
        // container that accepts a UI layer, then creates a new UI layer holding the flex panel.
        if (_layerType == typeof(GMRFlexPanel) && !targetCon.AcceptsChildType(_layerType))
        {
          GMRUIContainer _aboveRes = null;
          // _aboveRes ends up as the last container climbed from, and it marks where the new layer
          // goes. Example: if selected container C rejects the type and its parent D accepts it,
          // the new item goes into D at C's index.
          while (targetCon != null && !targetCon.AcceptsChildType(typeof(GMRUILayer)))
          {
            _aboveRes = targetCon;
            targetCon = targetCon.parent as GMRUIContainer;
          }

          if (targetCon != null)
          {
            GMRUIContainer _newLayer = createLayer(typeof(GMRUILayer));
            GMRUIContainer _childItem = createLayer(_layerType);

            toAdd = new AddLayerInfo(targetCon, _newLayer, _aboveRes, _childItem);
          }
        }
        else
        {
          GMRUIContainer _aboveRes = null;
          // Same climb for other types; it stops at the first ancestor that accepts the type, or
          // at null, which makes the method return null.
          while (targetCon != null && !targetCon.AcceptsChildType(_layerType))
          {
            _aboveRes = targetCon;
            targetCon = targetCon.parent as GMRUIContainer;
          }

          if (targetCon != null)
          {
            GMRUIContainer _newLayer = createLayer(_layerType);
            toAdd = new AddLayerInfo(targetCon, _newLayer, _aboveRes);
          }
        }
      }
      else
      {
        GMRUIContainer _newLayer = createLayer(_layerType);
        toAdd = new AddLayerInfo(targetCon, _newLayer, null);
      }


      if (toAdd == null)
      {
        return null;
      }

      UndoManager.SetContext(RoomUIMan.UndoContextObject);

      var addAction = new UIConAdd_UndoAction();
      Guid actionGuid = UndoManager.StartUndoableAction($"RoomUIPanel::Add {_layerType.Name}", addAction, RoomUIMan.UndoContextObject);

      bool bAddToViewspace = false;
      // A root insertion goes into the viewspace list when the viewspace node was selected or the
      // climb started from a viewspace child.
      if (toAdd.container == RoomUI)
      {
        if (treeSelected == (object)mViewspaceNode || RoomUI.viewspaceChildren.Contains(toAdd._aboveResource))
        {
          bAddToViewspace = true;
        }
      }

      // Index 0 when there is no resource to sit beside, so the new layer becomes first in its
      // list.
      int addIndex = 0;
      if (bAddToViewspace)
      {
        if (toAdd._aboveResource != null)
        {
          addIndex = RoomUI.viewspaceChildren.IndexOf(toAdd._aboveResource);
        }

        RoomUI.InsertResourceToViewspace(toAdd.item, addIndex);
      }
      else
      {
        if (toAdd._aboveResource != null)
        {
          addIndex = toAdd.container.children.IndexOf(toAdd._aboveResource);
        }

        toAdd.container.InsertResource(toAdd.item, addIndex);
      }

      // The wrapped flex panel is added inside the new UI layer after that layer has been
      // inserted.
      if (toAdd.childItem != null)
      {
        toAdd.item.AddResource(toAdd.childItem);
      }

      var undoData = new UIConAdd_UndoAction.ItemData(toAdd.item, addIndex, bAddToViewspace);

      // The undo record holds the outer item with its index and viewspace flag, plus the resolved
      // target container.
      addAction.CompleteUndoableAction(new List<UIConAdd_UndoAction.ItemData>() { undoData }, targetCon);

      UndoManager.EndUndoableAction(actionGuid);

      // The inner flex panel, if any, is what gets revealed, selected and inspected.
      GMRUIContainer createdNode = toAdd.childItem ?? toAdd.item;

      m_tree.ExpandNodeParents(createdNode);
      m_tree.ClearSelectedNodes();
      m_tree.NodeToSelect = createdNode;

      InspectorManager.InspectSingle(createdNode);

      return createdNode;
    }

    /// <summary>
    /// The base name comes from the exact runtime type, so unmapped types and subclasses get
    /// "Layer". The "_1" suffix makes the first suggestion, for example, "UILayer_1".
    /// </summary>
    public string MakeNewLayerName(ResourceBase _res)
    {
      Dictionary<Type, string> typeNameMapping = new Dictionary<Type, string>()
      {
          { typeof(GMRUIFolder), "Folder" },
          { typeof(GMRUILayer), "UILayer" },
          { typeof(GMRUIEffectLayer), "Effect" },
          { typeof(GMRFlexPanel), "FlexPanel" },
      };

      Type _resType = _res.GetType();
      typeNameMapping.TryGetValue(_resType, out var _nameBase);
      _nameBase ??= "Layer";
      _nameBase += "_1";

      return MakeUniqueUILayerName(_res, _nameBase);
    }

    /// <summary>
    /// Loops until the candidate passes validation. UI layers are checked against the blacklist and
    /// then the layer-name validator. Other containers are checked against the names of all project
    /// room UI layers, fetched once, unless a blacklist is given, in which case they pass at once.
    /// On a clash, a trailing "_&lt;int&gt;" is continued: "UILayer_1" becomes "UILayer_2", then
    /// "UILayer_3". Otherwise "_" and a counter are appended, so "Foo" becomes "Foo_1".
    /// </summary>
    public static string MakeUniqueUILayerName(ResourceBase _res, string originalName, HashSet<string> _blackList = null)
    {
      string newName = originalName;

      int _numberToAdd = 0;
      string _baseName = null;

      var relatedUILayer = _res as GMRUILayer;
      List<GMRUIContainer> _otherLayers = null;
      bool isValidated = false;
      while (!isValidated)
      {
        if (relatedUILayer != null)
        {
          if (_blackList != null && _blackList.Contains(newName))
          {
            isValidated = false;
          }
          else
          {
            isValidated = ResourceValidation.RoomUILayerNameValidator(_res, newName, false);
          }
        }
        else
        {
          if (_blackList == null)
          {
            _otherLayers ??= RoomUIMan.ProjectRoomUI?.GetAllLayers();
            isValidated = !_otherLayers.Any(_layer => _layer.name == newName);
          }
          else
          {
            isValidated = true;
          }
        }

        if (!isValidated)
        {
          if (_baseName == null)
          {
            _baseName = originalName + "_";
            int lastUnderscore = originalName.LastIndexOf("_");
            if (lastUnderscore >= 0)
            {
              lastUnderscore++;
              if (int.TryParse(originalName.Substring(lastUnderscore, originalName.Length - lastUnderscore), out int suffix))
              {
                _baseName = originalName.Substring(0, lastUnderscore);
                _numberToAdd = suffix;
              }
            }
          }

          newName = _baseName + ++_numberToAdd;
        }
      }

      return newName;
    }

    /// <summary>
    /// A name fails if any project resource already uses it. The instance-name set is built lazily
    /// and case-insensitively, and it is returned by ref so callers can reuse it across many
    /// checks.
    /// </summary>
    public static bool ValidateInstanceNameIsUniqueForRoomUI(string _name, ref HashSet<string> uiInstanceNames)
    {
      if (ProjectManager.Current?.FindResourceByName(_name, (Type)null) != null)
      {
        return false;
      }

      uiInstanceNames ??= new HashSet<string>(RoomUIMan.ProjectRoomUI.AllInstances().Select(_inst => _inst?.name), StringComparer.OrdinalIgnoreCase);
      if (uiInstanceNames.Contains(_name))
      {
        return false;
      }

      return true;
    }

    public void ClearSelected()
    {
      m_tree.ClearSelectedNodes();
    }

    /// <summary>
    /// Deduplicates the input and drops any item whose ancestor, below the room UI root, is also in
    /// the set, so a parent and its child are not handled twice. Example: folder F plus its child L
    /// yields only F.
    /// </summary>
    public static List<ResourceBase> StripChildResources(IEnumerable<ResourceBase> _input)
    {
      HashSet<ResourceBase> clipboardSet = new HashSet<ResourceBase>(_input);
      List<ResourceBase> copyList = new List<ResourceBase>();

      foreach (var item in clipboardSet)
      {
        bool addItem = true;
        for (var parent = item.parent; parent != null && parent is not GMRoomUI; parent = parent.parent)
        {
          if (clipboardSet.Contains(parent))
          {
            addItem = false;
            break;
          }
        }

        if (addItem)
        {
          copyList.Add(item);
        }
      }
      return copyList;
    }

    /// <summary>
    /// Only top-level selected resources are removed, but the undo action receives them plus the
    /// resources each container returns, so undo can restore the whole subtrees.
    /// </summary>
    public void DeleteSelected()
    {
      var selectedItems = m_tree.SelectedItems.OfType<ResourceBase>();
      if (selectedItems.Any())
      {
        List<ResourceBase> toDelete = StripChildResources(selectedItems);

        HashSet<ResourceBase> deletionTest = new HashSet<ResourceBase>();
        foreach (var delete in toDelete)
        {
          deletionTest.Add(delete);
          if (delete is GMRUIContainer _container)
          {
            var containerResources = _container.GetResources(ContainerSorting.None, true);
            deletionTest.UnionWith(containerResources);
          }
        }

        // One frozen item, or one resource whose owning UI layer is locked, blocks the whole
        // deletion with a warning.
        bool bHasFrozenItem = false;
        foreach (var delete in toDelete)
        {
          if (delete is GMRItem _item)
          {
            if (_item.frozen)
            {
              bHasFrozenItem = true;
              break;
            }
          }
          else
          {
            var _uiLayer = YogaNodeManager.GetOwnerUILayer(delete);
            if (_uiLayer?.IsLocked == true)
            {
              bHasFrozenItem = true;
              break;
            }
          }
        }

        if (bHasFrozenItem)
        {
          ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_SelectedItemsFrozen", null, true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");
          return;
        }

        // If the selection covers every root entry, the user must confirm, and the whole room UI
        // is deleted. Example: 2 children plus 1 viewspace child with all 3 selected gives 3 >= 3.
        int _rootItems = toDelete.Count(res => res.parent is GMRoomUI);
        int maxRootItems = RoomUI.children.Count + RoomUI.viewspaceChildren.Count;

        var uiLayersDelete = deletionTest.OfType<GMRUILayer>();

        // The project watcher ignores the room UI during the removal and stops ignoring it
        // afterwards.
        void DeleteSelectedItems()
        {
          UndoManager.SetContext(RoomUIMan.UndoContextObject);

          RoomUI?.project?.Watcher?.IgnoreResource(RoomUI);

          UndoManager.DoUndoableAction($"RoomEditor_UIPanel Delete", deletionTest.ToList(),
            () =>
            {
              foreach (var delete in toDelete)
              {
                (delete.parent as IResourceContainer)?.RemoveResource(delete);
                delete.Delete();
              }
            }, 
            RoomUIMan.UndoContextObject
          );

          RoomUI?.project?.Watcher?.UnignoreResource(RoomUI);
        }

        if (_rootItems >= maxRootItems)
        {
          ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
            {
              if (_result == ConfirmDialog.eResult.OK)
              {
                DeleteSelectedItems();
                RoomEditorModule.DeleteRoomUI();
              }
            },
            "RoomEditor_DeleteUIFolderWarning");
          return;
        }

        // Deleting any UI layer, including one nested inside a selected folder, asks for
        // confirmation; one layer is named and several are counted.
        if (uiLayersDelete.Any())
        {
          int count = uiLayersDelete.Count();

          string localisationKey = count == 1 ? "RoomUI_DeleteUILayerMsg" : "RoomUI_DeleteUILayerMsg_Multiple";
          string nameOrCount = count == 1 ? uiLayersDelete.First().name : count.ToString();

          ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
          {
            if (_result == ConfirmDialog.eResult.OK)
            {
              DeleteSelectedItems();
            }
          }, localisationKey, null, "cloud.Room Editor.UILayers.Confirm Dialogs.deleteUILayerConfirm", true, -1, new string[] { nameOrCount });
          return;
        }

        DeleteSelectedItems();
      }
    }

    /// <summary>
    /// Renames only the first selected resource, under the same frozen/locked rule as deletion.
    /// </summary>
    private void RenameSelected()
    {
      ResourceBase firstSelected = m_tree.SelectedItems.OfType<ResourceBase>().FirstOrDefault();
      if (firstSelected == null)
      {
        return;
      }

      bool bItemIsLocked = false;

      if (firstSelected is GMRItem _item)
      {
        bItemIsLocked = _item.frozen;
      }
      else
      {
        GMRUILayer _uiOwner = YogaNodeManager.GetOwnerUILayer(firstSelected);
        if (_uiOwner != null)
        {
          if (_uiOwner.IsLocked)
          {
            bItemIsLocked = true;
          }
        }
      }

      if (bItemIsLocked)
      {
        ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_SelectedItemsFrozen", null, true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");
        return;
      }

      m_tree.RenameNode(firstSelected);
    }

    /// <summary>
    /// The copy is kept even if the delete is blocked by a lock or cancelled at its confirmation.
    /// </summary>
    public void CutSelected()
    {
      CopySelected();
      DeleteSelected();
    }

    /// <summary>
    /// Releases the room editor's own clipboard selection, then copies the top-level resources. It
    /// records the positions in the returned list of containers the tree reports as expanded, so a
    /// paste can expand them again.
    /// </summary>
    public void CopySelected()
    {
      var selectedItems = m_tree.SelectedItems.OfType<ResourceBase>();
      var copyList = StripChildResources(selectedItems);

      if (!copyList.Any())
      {
        return;
      }

      RoomEditor_Room.ReleaseClipboardSelection();
      var copies = RoomUIClipboard.CopyItems(copyList);

      var expandIndices = new List<int>();
      for (int i = 0; i < copies.Count; ++i)
      {
        var item = copies[i];
        if (item is GMRUIContainer _con)
        {
          if (m_tree.IsNodeExpanded(_con))
          {
            expandIndices.Add(i);
          }
        }
      }

      RoomUIClipboard.SetCopyExpandIndices(expandIndices);
    }

    /// <summary>
    /// Refuses when the parent's owning UI layer is locked. Otherwise it copies the whole selection
    /// through the shared clipboard, replacing its contents, and pastes it right after the last
    /// selected resource. Example: the last node at index 2 puts the copies at index 3.
    /// </summary>
    private void DuplicateSelected()
    {
      ResourceBase lastSelected = m_tree.SelectedItems.LastOrDefault() as ResourceBase;
      if (lastSelected?.parent is GMRUIContainer _parentContainer)
      {
        var containerLayer = YogaNodeManager.GetOwnerUILayer(_parentContainer);
        if (containerLayer != null)
        {
          if (containerLayer.IsLocked)
          {
            ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_SelectedItemsFrozen", null, true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");
            return;
          }
        }

        CopySelected();

        bool bIsViewspace = false;

        int indexToInsert = _parentContainer.children.IndexOf(lastSelected);

        // A root resource missing from children is looked up in the viewspace list, and when found
        // there the paste goes into the viewspace.
        if (indexToInsert == -1)
        {
          if (_parentContainer == RoomUI)
          {
            indexToInsert = RoomUI.viewspaceChildren.IndexOf(lastSelected);
            if (indexToInsert != -1)
            {
              bIsViewspace = true;
            }
          }
        }

        if (indexToInsert != -1)
        {
          indexToInsert++;
        }

        var pasted = RoomUIClipboard.PasteTo(_parentContainer, out var expand, indexToInsert, bIsViewspace);

        m_tree.SelectNodes(pasted, true);

        if (expand != null)
        {
          foreach (var _con in expand)
          {
            if (_con is GMRUIContainer)
            {
              m_tree.ExpandNode(_con);
            }
          }
        }
      }
    }

    /// <summary>
    /// Uses the first selected node. A selected container receives the paste at index -1; a
    /// selected item makes its parent the target, with the paste placed after it. With no resource
    /// selected the room UI is the target, and the paste never goes into the viewspace.
    /// </summary>
    public void PasteClipboard()
    {
      ResourceBase lastSelected = m_tree.SelectedItems.FirstOrDefault() as ResourceBase;

      GMRUIContainer target;
      int index = -1;
      if (lastSelected != null)
      {
        target = lastSelected as GMRUIContainer;
        if (target == null)
        {
          target = lastSelected.parent as GMRUIContainer;

          index = target.children.IndexOf(lastSelected);

          if (index != -1)
          {
            index++;
          }
        }
      }
      else
      {
        target = RoomUI;
      }

      if (target != null)
      {
        var containerLayer = YogaNodeManager.GetOwnerUILayer(target);
        if (containerLayer != null)
        {
          if (containerLayer.IsLocked)
          {
            ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_SelectedItemsFrozen", null, true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");
            return;
          }
        }

        // Selection is cleared before pasting so that only the pasted nodes end up selected.
        m_tree.ClearSelectedNodes();

        var pasted = RoomUIClipboard.PasteTo(target, out var expand, index, false);
        m_tree.ExpandNode(target);
        m_tree.SelectNodes(pasted, true);

        if (expand != null)
        {
          foreach (var _con in expand)
          {
            if (_con is GMRUIContainer)
            {
              m_tree.ExpandNode(_con);
            }
          }
        }
      }
    }

    /// <summary>
    /// The tree's root items are the room UI children plus the viewspace node, which is shown when
    /// it has children or the settings keep it visible. Expansion entries for destroyed resources
    /// are dropped.
    /// </summary>
    public void UpdateSourceList()
    {
      if (RoomUI != null)
      {
        List<object> items;
        items = new List<object>(RoomUI.children);
        var viewspaceChildren = RoomUI.viewspaceChildren;
        var settings = RoomEditorModule.RoomEditorSettings;
        if (viewspaceChildren.Any() || settings.UIKeepViewspaceVisible)
        {
          mViewspaceNode.children = viewspaceChildren;
          items.Add(mViewspaceNode);
        }

        m_tree.UpdateSourceList(items);

        m_tree.TrimExpandMap(_node => (_node is ResourceBase _res && _res.State == ResourceState.Destroyed));
      }
    }

    Shortcut[] m_shortcuts;

    /// <summary>
    /// Registers the panel-bound shortcuts and keeps the list for removal; entries that mb rejected
    /// come back as null and are removed from it.
    /// </summary>
    private Shortcut[] AddShortcuts()
    {
      var shortcutList = new List<Shortcut>
        {
          mb("Cut", CutSelected),
          mb("Copy", CopySelected),
          mb("Paste", PasteClipboard),
          mb("Delete", DeleteSelected),
          mb("Backspace", DeleteSelected),
          mb("RoomEditor.Duplicate", DuplicateSelected),
          mb("Rename", RenameSelected),
        };
      shortcutList.RemoveAll(shortcut => shortcut == null);

      return shortcutList.ToArray();
    }

    /// <summary>
    /// Tolerates null for a panel whose shortcuts were never set up; each failed unregistration is
    /// logged.
    /// </summary>
    private void RemoveShortcuts(Shortcut[] shortcuts)
    {
      if (shortcuts == null)
      {
        return;
      }

      foreach (var shortcut in shortcuts)
      {
        if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
        {
          Log.WriteLine(eLog.Critical, "Error removing shortcut from RoomItemListBox");
        }
      }
    }

    /// <summary>
    /// Placement plan for AddNewLayer: item goes into container at _aboveResource's index, or at 0,
    /// and childItem, when set, is placed inside item.
    /// </summary>
    record AddLayerInfo(GMRUIContainer container, GMRUIContainer item, ResourceBase _aboveResource, GMRUIContainer childItem = null);

    /// <summary>
    /// Writes the indices, within GetAllLayers, of expanded layers as a comma list such as "0,3".
    /// Nothing is written when none are expanded, and the indices only line up if the layer order
    /// is the same at load time.
    /// </summary>
    internal void SaveUIPanelLayout(XmlDocument _xmlDoc, XmlElement _root)
    {
      List<GMRUIContainer> _uiLayers = RoomUI.GetAllLayers();

      List<int> _expandLayerIndices = new List<int>();
      for (int i = 0;i < _uiLayers.Count;++i)
      {
        GMRUIContainer _layer = _uiLayers[i];
        if (m_tree.IsNodeExpanded(_layer))
        {
          _expandLayerIndices.Add(i);
        }
      }

      if (_expandLayerIndices.Any())
      {
        XmlElement xmlUILayers = _xmlDoc.CreateElement("UILayers");

        string _layerListString = string.Join<int>(',', _expandLayerIndices);
        xmlUILayers.SetAttribute("expandState", _layerListString);

        _root.AppendChild(xmlUILayers);
      }
    }

    /// <summary>
    /// Unparsable entries and out-of-range indices are skipped, so a layout saved with more layers
    /// than now exist still loads.
    /// </summary>
    internal void LoadUIPanelLayout(XmlElement xml)
    {
      var _layersElement = xml.SelectSingleNode("UILayers");
      if (_layersElement is XmlElement _xmlUILayers)
      {
        if (_xmlUILayers != null && _xmlUILayers.HasAttribute("expandState"))
        {
          var _expandIndexStrings = _xmlUILayers.GetAttribute("expandState").ToString().Split(",");
          List<int> _expandIndices = new List<int>();
          foreach (string _indexString in _expandIndexStrings)
          {
            if (int.TryParse(_indexString, out int _expandIndex))
            {
              _expandIndices.Add(_expandIndex);
            }
          }

          if (_expandIndices.Any())
          {
            List<GMRUIContainer> _uiLayers = RoomUI.GetAllLayers();

            foreach (int _indexToExpand in _expandIndices)
            {
              if (_indexToExpand >= 0 &&  _indexToExpand< _uiLayers.Count)
              {
                var _layer = _uiLayers[_indexToExpand];
                if (_layer != null)
                {
                  m_tree.ExpandNode(_layer);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Binds the shortcut to this panel so it targets this gadget, then registers it globally; a
    /// null action is logged and yields null.
    /// </summary>
    private Shortcut mb(string hotkeyName, Action action)
    {
      if (action == null)
      {
        Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {"RoomItemListBox"} - Action is required");
        return null;
      }

      var shortcut = new GadgetShortcut(hotkeyName, action, this);
      KeyboardShortcutManager.RegisterShortcut(shortcut);
      return shortcut;
    }
  }
}
