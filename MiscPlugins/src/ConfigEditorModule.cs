/*
 * Shows a single editor window that lets the user view and edit the active project's
 * configurations as a tree. Initialise builds the window from a named layout, and the tree is
 * filled from the project's root configuration each time a project finishes loading. Each node's
 * Tag holds its configuration name. Buttons, the context menu, keyboard shortcuts and node clicks
 * all read the selected node's Tag and call into ProjectManager.Current to create, rename, delete
 * or activate a configuration, then refresh the tree and window title. The static _root lets only
 * one window exist across instances, and Shutdown undoes every registration that Initialise made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using Hotkey = SolbeTec.KeyboardShortcuts.Hotkey;
using Language = SolbeTec.Core.Utils.Language;
using Window = SolbeTec.GUI.Gadgets.Window;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// Registered as a module. It also acts as the shortcut context for its own ModuleShortcut
    /// instances and as the owner of bookmarks it creates.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Config Editor", "Edits the Active Project's Configurations")]
    class ConfigEditorModule : IProvideIDE, IDisposable, IShortcutContext
    {
        #region Properties/Fields

        private const string NodeImageStyleName = "resource_icon";
        private const string NodeImagePath = "ResourceIcons/icon_RT_config.png";
        private const string NodeLabelStyleName = "resource_label";
        private const string NodeLabelLayoutIdName = "name_label";
        private const string XmlNodeName = "ConfigEditor";
        private const string NewConfigPartialName = "NewConfig";

        private const string ConfigEditorLayoutName = "config_editor_layout";
        private const string TreeViewGadgetName = "tree";
        private const string CreateButtonGadgetName = "create";
        private const string DeleteButtonGadgetName = "delete";

        private const string CreateConfigLocalisationName = "ConfigEditor_AddConfig";
        private const string DeleteConfigLocalisationName = "ConfigEditor_DeleteConfig";
        private const string RenameConfigLocalisationName = "ConfigEditor_RenameConfig";
        private const string ChangeConfigLocalisationName = "ConfigEditor_SetConfig";

        private const string ConfigEditorTitleLocalisationName = "AssetBrowser_ConfigEditor";
        private const string RenameConfigMessageLocalisationName = "InvalidName_NameInUse";
        private const string RenameConfigTitleLocalisationName = "Validation_Error";

        private const string DeleteConfigType = "YesNoDialog";
        private const string DeleteConfigTitle = "Dialog_Warning";
        private const string DeleteConfigMessage = "Configurations_Delete";

        private ModulePackage _ide;
        /// <summary>
        /// Shared by all instances. Initialise treats a non-null value as an already open editor,
        /// and Shutdown clears it so the next Initialise builds a fresh window.
        /// </summary>
        private static Window _root;
        private Button _create;
        private Button _delete;
        private TreeView _treeView;
        private ContextMenu _contextMenu;
        private MenuEntry _renameMenuEntry;
        private MenuEntry _deleteMenuEntry;
        /// <summary>
        /// Carries the configuration name from RenameConfig or DeleteConfig to their later
        /// completion callbacks. It is reset to empty once a rename completes or a deletion is
        /// confirmed.
        /// </summary>
        private string _selectedConfigName;
        /// <summary>
        /// Holds the most recent delete confirmation dialog so that Shutdown can close and destroy
        /// it along with the editor.
        /// </summary>
        Window _confirmDialog;
        private bool _disposed = false;
        /// <summary>
        /// Filled at the end of Initialise and cleared by Shutdown after the shortcuts are
        /// unregistered.
        /// </summary>
        private Shortcut[] m_shortcuts;
        public ModulePackage Package => _ide;

        #endregion Properties/Fields
        
        public void Initialise(ModulePackage ide)
        {
            _ide = ide;
            
            // If a window already exists, this call only focuses it and returns. No shortcuts or
            // project-loaded handler are registered for this instance.
            if (_root != null)
            {
                _ide.WindowManager.SetFocus(_root, true);
                return;
            }
            else
            {
                // CreateUI calls Shutdown when the layout or its root window cannot be built,
                // which leaves _root null and sends control to the else branch.
                CreateUI();
                if (_root != null)
                {
                    // Any Window passed in the parameters is used as an anchor, so the new editor
                    // opens next to it.
                    if (_ide.Params?.FirstOrDefault(x => x is Window) is Window sourceWindow)
                    {
                        _root?.PositionBeside(sourceWindow);
                    }

                    if (ProjectManager.Current != null)
                    {
                        ProjectManager.Current.OnActiveConfigChanged += OnConfigChanged;
                    }

                    // The first parameter carries a saved layout when it is an XmlNode. Otherwise
                    // the cast yields null.
                    if (_ide.Params.Length > 0)
                    {
                        LoadProjectLayout(_ide.Params.FirstOrDefault() as XmlNode);
                    }
                }
                else
                {
                    _ide.WindowManager.SetFocus(_root, true);
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
            }

            // Using DoEveryTime rebuilds the tree on every later project load. The direct call
            // below covers a project that had already finished loading before the editor opened.
            IDE.OnProjectLoaded.DoEveryTime(OnProjectLoaded);
            
            if (IDE.IsProjectLoadingComplete)
            {
                OnProjectLoaded();
            }
            
            // Shortcuts are registered last, so Shutdown can unregister exactly the ones that were
            // created.
            m_shortcuts = AddShortcuts();
        }

        /// <summary>
        /// Each failure calls Shutdown and stops early, so the tree view, buttons and context menu
        /// are never looked up in that case.
        /// </summary>
        private void CreateUI()
        {
            List<IGadget> layout = _ide.WindowManager.CreateLayout(ConfigEditorLayoutName);
            if (layout == null)
            {
                Shutdown();
                return;
            }

            if (!CreateRootFromLayout(layout))
            {
                Shutdown();
                return;
            }

            // The context menu must exist before any node is created, because CreateTreeViewNode
            // attaches it to each node. Nodes are only created later, in OnProjectLoaded or
            // CreateConfig.
            CreateTreeView();
            CreateButtons();
            CreateContextMenu();
        }

        private bool CreateRootFromLayout(IEnumerable<IGadget> layout)
        {
            // The first gadget of the layout must be a Window. Any other type makes this method
            // fail and triggers Shutdown.
            _root = layout.FirstOrDefault() as Window;
            if (_root == null) return false;

            _ide.WindowManager.AddWindow(_root, false, false);
            _ide.WindowManager.SetFocus(_root);
            
            // Both closing and destruction lead to Shutdown. Shutdown removes these two handlers
            // before it closes the window itself, so it does not run again from its own Close
            // call.
            _root.OnCloseComplete.DoEveryTime(OnCloseComplete);
            _root.OnDestroyed.DoEveryTime(OnDestroyed);
            
            // Registers SaveProjectLayout under the key "open_config_editor", so the window's
            // bounds are written into the project layout when it is saved.
            UserPrefs.ProjectLayout.RegisterForSave(_root, this, SaveProjectLayout, "open_config_editor");
            Command.execute("register_bookmark_type", this, "open_config_editor");
            
            return true;
        }

        private void CreateTreeView()
        {
            _treeView = _root.FindGadget<TreeView>(TreeViewGadgetName);
            _treeView.StartExpanded = true;
            _treeView.AcceptDraggedNodes = false;
            _treeView.ShowTreeLines = true;
            _treeView.HideTreeLinesAtRoot = true;
            _treeView.AllowDrag = false;
            _treeView.AcceptsFlow = false;

            // Accepting flow on a node switches the active configuration, while a plain selection
            // only updates the Delete button.
            _treeView.OnNodeSelectedFlowAccept.DoEveryTime(OnNodeSelectedFlowAcceptCallback);
            _treeView.OnNodeSelected.DoEveryTime(OnNodeSelectedCallback);
        }

        private void CreateButtons()
        {
            _create = _root.FindGadget<Button>(CreateButtonGadgetName);
            _create.OnButtonClick.DoEveryTime(CreateConfig);
            // Both buttons start disabled because the tree is empty until OnProjectLoaded fills it
            // and enables them.
            _create.Deactivated = true;

            _delete = _root.FindGadget<Button>(DeleteButtonGadgetName);
            _delete.OnButtonClick.DoEveryTime(DeleteConfig);
            _delete.Deactivated = true;
        }

        private void CreateContextMenu()
        {
            _contextMenu = new ContextMenu();

            _contextMenu.AddLocalisedEntry(ChangeConfigLocalisationName, ChangeConfig);
            _contextMenu.AddLocalisedEntry(CreateConfigLocalisationName, CreateConfig);
            // The Rename and Delete entries are kept so OnContextMenuActiveStateChange can disable
            // them for the root configuration. The hotkey name is shown only if that hotkey
            // exists, and is null otherwise.
            _renameMenuEntry = _contextMenu.AddLocalisedEntry(RenameConfigLocalisationName, null, KeyboardShortcutManager.GetHotkeyByName("Rename")?.Name, RenameConfig);
            _deleteMenuEntry = _contextMenu.AddLocalisedEntry(DeleteConfigLocalisationName, null, KeyboardShortcutManager.GetHotkeyByName("Delete")?.Name, DeleteConfig);

            _contextMenu.OnActiveStateChange.DoEveryTime(OnContextMenuActiveStateChange);
        }

        /// <summary>
        /// Window bounds are restored only when a saved layout is found. Dock state is restored in
        /// either case.
        /// </summary>
        private void LoadProjectLayout(XmlNode xmlNode)
        {
            var windowInfo = new UserPrefs.WindowInfo(XmlNodeName);
            var layout = windowInfo.LoadLayout(xmlNode);
            
            if (layout != null)
            {
                _root.Left = windowInfo.left;
                _root.Top = windowInfo.top;
                _root.Width = windowInfo.width;
                _root.Height = windowInfo.height;
            }
            _ide.RestoreDockState(_root);
        }

        private void SetTitle()
        {
            // For example, if the active configuration is "Release", the title becomes the
            // localised editor title followed by ": Release".
            _root.Title = Language.GetString(ConfigEditorTitleLocalisationName) + ": " + ProjectManager.Current.config;
        }

        /// <summary>
        /// Rebuilds the whole tree from the project's root configuration, so the tree always has
        /// exactly one root node.
        /// </summary>
        private void ResetTreeView()
        {
            _treeView.RemoveAllNodes();
            _treeView.AddNode(InitialiseTreeView(ProjectManager.Current.configs));
        }

        private void SetDefaultTreeViewSelection()
        {
            var selectedNode = _treeView.SelectedNode;
            // With nothing selected, the single root node (the project's root configuration) is
            // chosen. First() relies on ResetTreeView having just added that root.
            selectedNode ??= _treeView.Nodes.First();
            
            _treeView.SelectNode(selectedNode);
        }

        /// <summary>
        /// Recursively builds a node for the given configuration, adds each child's subtree under
        /// it, and returns it so the caller can add it to the tree or to a parent node.
        /// </summary>
        private TreeViewNode InitialiseTreeView(GMProjectConfig root)
        {
            var nodeRoot = CreateTreeViewNode(root.name);

            foreach (var child in root.children)
            {
                _treeView.AddNode(InitialiseTreeView(child), nodeRoot);
            }

            return nodeRoot;
        }

        private void OnCloseComplete()
        {
            Shutdown();
        }

        private void OnDestroyed(GUIBase guiBase)
        {
            Shutdown();
        }

        /// <summary>
        /// This method can run more than once. Later calls skip the window block because _root is
        /// null, and skip shortcut removal because m_shortcuts is null.
        /// </summary>
        private void Shutdown()
        {
            if (_root != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);

                // The handlers are detached before Close, so closing the window does not call
                // Shutdown again.
                _root.OnDestroyed.Remove(OnDestroyed);
                _root.OnCloseComplete.Remove(OnCloseComplete);

                // If the window is already closing, for example when this call came from
                // OnCloseComplete, it is not closed a second time.
                if (!_root.Closing)
                {
                    _root.Close(eWindowCloseReason.Cancel);
                }

                // Clearing the static reference lets a later Initialise create a new window
                // instead of focusing a closed one.
                _root = null;
            }

            if (ProjectManager.Current != null)
            {
                ProjectManager.Current.OnActiveConfigChanged -= OnConfigChanged;
            }

            if (_confirmDialog != null)
            {
                _confirmDialog.Close(eWindowCloseReason.Cancel);
                _confirmDialog.Destroy();
            }

            IDE.OnProjectLoaded.Remove(OnProjectLoaded);

            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
        }

        /// <summary>
        /// Runs on each project load. It refreshes the title, rebuilds the tree, restores a
        /// selection and then enables the buttons that CreateButtons disabled.
        /// </summary>
        private void OnProjectLoaded()
        {
            SetTitle();
            ResetTreeView();
            SetDefaultTreeViewSelection();

            _create.Deactivated = false;
            _delete.Deactivated = false;
        }

        /// <summary>
        /// The argument is ignored; SetTitle reads the active configuration from
        /// ProjectManager.Current.
        /// </summary>
        private void OnConfigChanged(string _config)
        {
            SetTitle();
        }

        private void SaveProjectLayout(XmlDocument xmlDoc, XmlElement layoutNode)
        {
            var windowInfo = new UserPrefs.WindowInfo(_root, XmlNodeName);
            windowInfo.SaveLayout(xmlDoc, layoutNode);
        }

        #region Treeview/Context Menu AssetCallbacks

        private void OnNodeSelectedFlowAcceptCallback(TreeViewNode node)
        {
            ChangeConfig();
        }

        private void OnNodeSelectedCallback(TreeViewNode node)
        {
            // Delete is disabled when nothing is selected or when the selected node's Tag equals
            // the root configuration's name. Every other node enables it.
            _delete.Deactivated = node == null || ((node.Tag as string) == ProjectManager.Current?.configs?.name);
        }

        private void OnNodeMouseLeftDoubleClick(float mouseX, float mouseY, eMouseButtons buttons)
        {
            ChangeConfig();
        }

        private void OnNodeMouseSlowLeftDoubleClick(float mouseX, float mouseY, eMouseButtons buttons)
        {
            RenameConfig();
        }

        void OnContextMenuActiveStateChange(bool isActive)
        {
            // Update special case items only when the menu becomes active
            if (isActive)
            {
                // Rechecked each time the menu opens, because the selection may have changed.
                // Rename and Delete are disabled only for the root configuration.
                var isDefaultConfig = ((_treeView.SelectedNode)?.Tag as string) == ProjectManager.Current.configs.name;
                _renameMenuEntry.Deactivated = isDefaultConfig;
                _deleteMenuEntry.Deactivated = isDefaultConfig;
            }
        }

        #endregion TreeView/Context Menu AssetCallbacks

        #region Node Creation

        /// <summary>
        /// The Tag stores the configuration name, which is how every action identifies a
        /// configuration. RenameConfig and OnConfigRenameComplete later find the label by its
        /// layout id "name_label".
        /// </summary>
        private TreeViewNode CreateTreeViewNode(string configName)
        {
            var node = new TreeViewNode();
            node.NodeAddGadget(CreateNodeImage());
            node.NodeAddGadget(CreateNodeLabel(configName));
            node.Tag = configName;

            node.OnMouseLeftDoubleClick.DoEveryTime(OnNodeMouseLeftDoubleClick);
            node.OnMouseSlowLeftDoubleClick.DoEveryTime(OnNodeMouseSlowLeftDoubleClick);

            // Clicking the node's expand/collapse button also makes that node's configuration
            // active, through ChangeConfig.
            node.ExpandCollapseNode.OnButtonClick.DoEveryTime(ChangeConfig);

            // Each node gets the shared context menu, so its entries act on whichever node is
            // selected.
            _contextMenu.AttachToGadget(node);
            
            return node;
        }

        /// <summary>
        /// The icon ignores mouse events so that clicks reach the node's own double-click handlers.
        /// </summary>
        private Image CreateNodeImage()
        {
            return new Image
            {
                HandleMouseEvents = false,
                AcceptsFlow = false,
                StyleName = NodeImageStyleName,
                ImagePath = NodeImagePath
            };
        }

        /// <summary>
        /// AllowEditInPlace must stay true, because RenameConfig starts renaming by calling
        /// EditLabelInPlace on this label.
        /// </summary>
        private Label CreateNodeLabel(string labelName)
        {
            var label = new Label(labelName)
            {
                StyleName = NodeLabelStyleName,
                LayoutID = new LayoutID(NodeLabelLayoutIdName),
                AllowEditInPlace = true,
                HandleMouseEvents = false,
                AcceptsFlow = false
            };

            return label;
        }

        #endregion Node Creation

        [PluginFunction("close_config_editor", "close_project_layout", "Close config editor window", "function")]
        public void CloseEditor()
        {
            Shutdown();
        }

        #region Shortcuts

        /// <summary>
        /// Delete and Backspace both map to deleting a configuration. When a hotkey is not found,
        /// CreateModuleShortcut returns null and that entry is dropped before the array is built.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut>();

            var renameHotkey = KeyboardShortcutManager.GetHotkeyByName("Rename");
            shortcuts.Add(CreateModuleShortcut(renameHotkey, Shortcut_RenameConfig, "Rename"));

            var deleteHotkey = KeyboardShortcutManager.GetHotkeyByName("Delete");
            shortcuts.Add(CreateModuleShortcut(deleteHotkey, Shortcut_DeleteConfig, "Delete"));

            var backspaceHotkey = KeyboardShortcutManager.GetHotkeyByName("Backspace");
            shortcuts.Add(CreateModuleShortcut(backspaceHotkey, Shortcut_DeleteConfig, "Backspace"));

            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// A failed unregistration is logged as critical and does not stop the loop, so the
        /// remaining shortcuts are still removed.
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
                    Log.WriteLine(eLog.Critical, $"Error removing shortcut from ConfigEditorModule");
                }
            }
        }

        [PluginFunction("rename_config", "", "rename the selected config", "command")]
        public void Shortcut_RenameConfig()
        {
            RenameConfig();
        }

        [PluginFunction("delete_config", "", "delete the selected config", "command")]
        public void Shortcut_DeleteConfig()
        {
            DeleteConfig();
        }

        #endregion Shortcuts
        
        /// <summary>
        /// The new configuration becomes a child of the selected configuration, or of the root when
        /// nothing valid is selected. It is then selected and put straight into rename mode.
        /// </summary>
        private void CreateConfig()
        {
            GMProject project = ProjectManager.Current;

            // should be prepopulated from the event that triggers this function
            string selectedNodeName = _treeView?.SelectedNode?.Tag as string;

            if (string.IsNullOrEmpty(selectedNodeName) || _treeView.SelectedNode.Destroyed)
            {
                selectedNodeName = project.configs.name;
            }

            // Names are collected starting from the root configuration, and are used only to find
            // an unused generated name.
            List<string> existingConfigs = project.GetConfigNames(project.configs.name);

            // The loop picks the first free number. For example, if NewConfig1 and NewConfig2
            // exist, i reaches 3 and the name becomes NewConfig3.
            int i = 1;

            string newConfigName = $"{NewConfigPartialName}{i}";
            while (existingConfigs.Contains(newConfigName))
            {
                ++i;
                newConfigName = $"{NewConfigPartialName}{i}";
            }

            project.CreateConfig(newConfigName, selectedNodeName);

            // The parent is found by matching Tag to the same name that was passed to
            // project.CreateConfig, so the tree mirrors the project's hierarchy.
            var parentNode = _treeView.FindNode(n => (n.Tag as string) == selectedNodeName);

            var newNode = CreateTreeViewNode(newConfigName);
            _treeView.AddNode(newNode, parentNode);
            _treeView.SelectNode(newNode);

            RenameConfig();
        }

        /// <summary>
        /// The root configuration cannot be renamed. For any other configuration, its current name
        /// is stored, the label enters in-place editing, and OnConfigRenameComplete handles the
        /// result.
        /// </summary>
        private void RenameConfig()
        {
            TreeViewNode node = _treeView.SelectedNode;
            if (node == null)
            {
                return;
            }

            string defaultConfigName = ProjectManager.Current.configs.name;
            var selectedConfigName = node.Tag as string;
            if (defaultConfigName == selectedConfigName)
            {
                return;
            }

            _selectedConfigName = selectedConfigName;

            Label nameLabel = node.FindGadget<Label>(NodeLabelLayoutIdName);
            nameLabel.EditLabelInPlace();

            if (nameLabel.EditBox is TextBox editBox)
            {
                editBox.OnInputComplete.DoEveryTime(OnConfigRenameComplete);
            }
        }

        /// <summary>
        /// An unchanged name only resets the stored name. On success the node's Tag takes the new
        /// name so later lookups find it. On failure the label caption reverts to the old name and
        /// a warning shows the rejected name.
        /// </summary>
        private void OnConfigRenameComplete(string newConfigName)
        {
            if (newConfigName != _selectedConfigName)
            {
                if (ProjectManager.Current.RenameConfig(_selectedConfigName, newConfigName))
                {
                    _treeView.SelectedNode.Tag = newConfigName;
                }
                else
                {
                    Label selectedNodeLabel = _treeView.SelectedNode?.FindGadget<Label>(NodeLabelLayoutIdName);
                    if (selectedNodeLabel != null)
                    {
                        selectedNodeLabel.Caption = _selectedConfigName;
                        MessageDialog.ShowWarning(RenameConfigTitleLocalisationName, RenameConfigMessageLocalisationName, new[] { newConfigName }, true);
                    }
                }

                // The title is refreshed because the renamed configuration may be the active one.
                SetTitle();
            }

            _selectedConfigName = string.Empty;
        }

        /// <summary>
        /// Nothing happens when there is no selection, an empty Tag, or the root configuration.
        /// Otherwise the name is stored and a Yes/No dialog is shown, and the actual deletion
        /// happens in OnDeleteConfigsDialogResult.
        /// </summary>
        private void DeleteConfig()
        {
            if (_treeView.SelectedNode == null)
            {
                return;
            }

            GMProject project = ProjectManager.Current;

            string selectedConfig = (_treeView.SelectedNode)?.Tag as string;
            if (string.IsNullOrEmpty(selectedConfig) || selectedConfig == project.configs.name)
            {
                return;
            }

            _selectedConfigName = selectedConfig;
            _confirmDialog = ShowDialog(DeleteConfigType, OnDeleteConfigsDialogResult, DeleteConfigMessage, DeleteConfigTitle, _locArgs: new[] { selectedConfig });
        }

        private void OnDeleteConfigsDialogResult(eResult result)
        {
            if (result == eResult.Yes)
            {
                ProjectManager.Current.DeleteConfig(_selectedConfigName);
                // Removes whichever node is selected when the dialog is answered, so this relies
                // on the selection not changing while the dialog is open. Any answer other than
                // Yes leaves the project and tree untouched.
                _treeView.RemoveNode(_treeView.SelectedNode);

                SetTitle();

                _selectedConfigName = string.Empty;
            }
        }

        /// <summary>
        /// Makes the selected node's configuration active, or the root configuration when nothing
        /// is selected, and then updates the title to match.
        /// </summary>
        private void ChangeConfig()
        {
            string selectedConfig = ProjectManager.Current.configs.name;

            if (_treeView.SelectedNode != null)
            {
                selectedConfig = _treeView.SelectedNode.Tag as string;
            }

            ProjectManager.Current.SetConfig(selectedConfig);

            SetTitle();
        }

        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public Bookmark SetBookmark()
        {
            // The bookmark points at the active gadget, or at the active window when no gadget is
            // active, and is owned by this module.
            return new Bookmark()
            {
                _gadget = _ide.WindowManager.ActiveGadget ?? _ide.WindowManager.ActiveWindow,
                _owner = this
            };
        }

        // IDisposable
        /// <remarks>
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </remarks>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of managed and unmanaged resources
        /// </summary>
        /// <param name="disposing">True if being disposed from IDispose interface, false otherwise</param>
        /// <remarks>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            // Only records that disposal happened. Window and shortcut cleanup is handled by
            // Shutdown, not here.
            if (!this._disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalizes this object
        /// </summary>
        ~ConfigEditorModule()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Returns null and logs a critical message when either the hotkey or the action is
        /// missing. Otherwise it registers a shortcut bound to this module's context and returns
        /// it, so RemoveShortcuts can unregister it later.
        /// </summary>
        Shortcut CreateModuleShortcut(Hotkey hotkey, Action action, string hotkeyName)
        {
            if (hotkey == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(ConfigEditorModule)} - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(ConfigEditorModule)} - Action is required");
                return null;
            }

            var shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);

            return shortcut;
        }
    }
}
