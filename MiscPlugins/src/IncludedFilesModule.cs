/*
 * Shows the project's datafiles folder as a tree in a single window and lets the user inspect
 * included files or open them in the script editor, an inspector or an external application.
 * Initialise creates the window through CreateUI only while the static m_rootWindow is null, and
 * otherwise just focuses the existing one. CreateUI loads the layout, builds the DataTree and
 * subscribes to IncludedFilesWatcher. Each watcher event restarts a debounce timer, and when it
 * elapses a FillTree is queued that rebuilds the whole node tree from disk. Shutdown runs on
 * window close, destroy, relocation or the close command, and undoes the subscriptions, timer,
 * menus and shortcuts.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Timers;
using System.Xml;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.User.UserPrefs;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Utils;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// Module that owns the included-files window. Its static window field means at most one window
    /// exists across instances.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Included Files", "Permits showing and editing of Included Files")]
	class IncludedFilesModule : IProvideIDE, IDisposable, IShortcutContext
	{
        #region Data
        /// <summary>
        /// One node of the displayed tree. A folder node has only a name and a null IncFile. A file
        /// node wraps the GMIncludedFile that IncludedFilesWatcher resolved for a path on disk.
        /// </summary>
        private class IncFileNode
        {
            public GMIncludedFile IncFile;
            public string Name;
            public bool Folder;
            public List<IncFileNode> ChildNodes;

            /// <summary>
            /// Folder constructor: IncFile stays null, which is also what ToString and the open
            /// actions test for.
            /// </summary>
            public IncFileNode(string _name)
            {
                Name = _name;
                Folder = true;
            }

            /// <summary>
            /// File constructor: the caption is the included file's own name, not the name on disk.
            /// BuildDirectoryNodes only calls it with a non-null file.
            /// </summary>
            public IncFileNode(GMIncludedFile _incFile)
            {
                IncFile = _incFile;
                Name = _incFile.name;
                Folder = false;
            }

            /// <summary>
            /// ChildNodes is created on the first child, so files and empty folders keep it null,
            /// and that null is what GetNodeChildren hands to the tree.
            /// </summary>
            public void AddChild(IncFileNode _childNode)
            {
                if (ChildNodes == null)
                {
                    ChildNodes = new List<IncFileNode>();
                }
                ChildNodes.Add(_childNode);
            }

            /// <summary>
            /// Tests IncFile rather than Folder, giving for example "Folder:datafiles" for the root
            /// node.
            /// </summary>
            public override string ToString()
            {
                return IncFile == null ? "Folder:" + Name : "File:" + Name;
            }
        }

        /// <summary>
        /// Row gadget for one node, with the icon placed left of the label. The DataTree creates it
        /// through CreateNodeGadget and fills it through UpdateNodeGadget.
        /// </summary>
        private class NodeGadget : StackPanel
        {
            public Label mLabel;
            public Image mIcon;

            public NodeGadget()
            {
                StackOrder = eStackOrder.LeftToRight;
                StackFlags = eStackFlags.None;
                ResizeMode = eStackPanelResizeMode.ResizeWidth;

                mLabel = new Label();
                mLabel.StyleName = "resource_label";
                mIcon = new Image();
                mIcon.HandleMouseEvents = false;

                AddChildGadget(mIcon);
                AddChildGadget(mLabel);
            }

            /// <summary>
            /// Copies the node name into the label and picks the folder or file icon style from the
            /// Folder flag.
            /// </summary>
            public void Update(IncFileNode _node)
            {
                mLabel.Caption = _node.Name;
                mIcon.StyleName = _node.Folder ? "incfile_folder_icon" : "incfile_file_icon";
            }
        }
        #endregion Data

        #region Fields
        /// <summary>
        /// Shared by every instance. Non-null means a window is open, which makes Initialise
        /// refocus it instead of building another. Shutdown resets it to null.
        /// </summary>
        static Window m_rootWindow = null;
        private ModulePackage m_ide;
        private Button m_open;
        /// <summary>
        /// Absolute path of the project's datafiles folder, expanded once in CreateUI. BuildTree
        /// scans it and OpenInExplorer opens it.
        /// </summary>
        private String m_dataFilePath;
        /// <summary>
        /// Debounce timer for watcher events, created in SetIncludedFileWatcherCallbacks. It
        /// doubles as the lock object shared by the watcher handlers and FillTree.
        /// </summary>
        private System.Timers.Timer m_timer;
        /// <summary>
        /// Set by the timer's Elapsed handler once a FillTree has been queued, so repeated elapses
        /// queue only one. FillTree clears it after rebuilding.
        /// </summary>
        private bool isTreeUpdatePending = false;

        private DataTree<IncFileNode> m_dataTree;
        /// <summary>
        /// At most one bulk-open confirmation at a time. ShowEditManyConfirmDialog destroys the
        /// previous one before showing a new one.
        /// </summary>
        private ConfirmDialog mConfirmDialog;
        public ModulePackage Package { get { return m_ide; } }
        /// <summary>
        /// Rebuilt on each right-click by GetNodeContextMenu and destroyed on Shutdown.
        /// </summary>
        private ContextMenu mNodeContextMenu;
        private MenuEntry mEditEntry;

        /// <summary>
        /// A list of all include files nodes in the project
        /// </summary>
        private List<IncFileNode> m_nodes;

        static ConcurrentDictionary<GMIncludedFile, Window> OpenIncludedFileEditors = new ConcurrentDictionary<GMIncludedFile, Window>();
        /// <summary>
        /// Shortcuts registered by Initialise, which are later unregistered and cleared by
        /// Shutdown.
        /// </summary>
        private Shortcut[] m_shortcuts;
		#endregion Fields

        #region Functions
        /// <summary>
        /// Only guards Dispose against running twice.
        /// </summary>
        private bool disposed;

        #region setup
        /// <summary>
        /// Does nothing, not even storing _ide, until project loading is complete. Params[0] is
        /// tried here as a Window to position beside, and in CreateUI as a layout XmlNode.
        /// Shortcuts are registered only when Params is non-empty.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (!IDE.IsProjectLoadingComplete)
                return;

            m_ide = _ide;

            if (m_rootWindow == null)
            {
                CreateUI(m_ide);
                if (_ide.Params.Length > 0)
                {
                    Window parent = _ide.Params[0] as Window;
                    if (parent != null)
                    {
                        // The null check covers CreateUI leaving m_rootWindow null when the layout
                        // is missing or its first gadget is not a Window.
                        m_rootWindow?.PositionBeside(parent, false);
                    }

                    m_shortcuts = AddShortcuts();
                }
            }
            else
            {
                // A window already exists, so this instance only focuses it and deactivates
                // itself, leaving the existing instance in charge.
                _ide.WindowManager.SetFocus(m_rootWindow);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }
        /// <summary>
        /// The m_rootWindow check makes repeated calls harmless. Close-complete, destroy,
        /// relocation and the close command can all arrive, but only the first one tears down.
        /// </summary>
        private void Shutdown()
        {
            if (m_rootWindow != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);

                IncludedFilesWatcher.OnIncludedFileCreated -= OnIncludedFileCreated;
                IncludedFilesWatcher.OnIncludedFileDeleted -= OnIncludedFileDeleted;
                IncludedFilesWatcher.OnIncludedFileModified -= OnIncludedFileModified;

                // Handlers are detached before Close so that closing the window cannot call back
                // into Shutdown while m_rootWindow is still set.
                m_rootWindow.OnDestroyed.Remove(Destroyed);
                m_rootWindow.OnCloseComplete.Remove(Shutdown);
                if (!m_rootWindow.Closing)
                    m_rootWindow.Close(eWindowCloseReason.Cancel);

                // The timer is disposed but left assigned. The watcher handlers were already
                // unsubscribed above, so nothing re-enables it.
                m_timer?.Dispose();
                m_rootWindow = null;

                // Both are destroyed after m_rootWindow is cleared. The dialog's own OnDestroyed
                // handler then nulls mConfirmDialog.
                mNodeContextMenu?.Destroy();
                mConfirmDialog?.Destroy();

                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
            }
        }
        /// <summary>
        /// Adapter matching the OnDestroyed signature.
        /// </summary>
        private void Destroyed(GUIBase _g)
        {
            Shutdown();
        }
        /// <summary>
        /// Called only while m_rootWindow is null. If the named layout cannot be created, the
        /// Shutdown call finds no window and returns without doing anything.
        /// </summary>
        private void CreateUI(ModulePackage _ide)
        {
            List<IGadget> root = _ide.WindowManager.CreateLayout("included_files_editor_layout");
            if (root == null)
            {
                Shutdown();
                return;
            }

            // Only the first gadget of the layout is used as the window. If it is not a Window,
            // the rest of the setup is skipped.
            m_rootWindow = root[0] as Window;
            if (m_rootWindow != null)
            {
                m_ide.WindowManager.AddWindow(m_rootWindow, false);
                m_ide.WindowManager.SetFocus(m_rootWindow);

                // Both events route to Shutdown, and its null guard keeps the second call from
                // doing anything.
                m_rootWindow.OnCloseComplete.DoEveryTime(Shutdown);
                m_rootWindow.OnDestroyed.DoEveryTime(Destroyed);

                // The same key names both the saved layout entry and the bookmark type.
                ProjectLayout.RegisterForSave(m_rootWindow, this, SaveProjectLayout, "open_included_files_editor");
                Command.execute("register_bookmark_type", this, "open_included_files_editor");
                
                m_open = m_rootWindow.FindGadget<Button>("open_in_explorer");
                
                // Find data tree
                GUIBase treeCell = m_rootWindow.FindGadget("tree_cell");
                SetupDataTree(treeCell);


                m_open.OnButtonClick.DoEveryTime(OpenInExplorer);
                // The refresh button is optional. When present, it restarts the watcher and
                // rebuilds at once instead of waiting on the timer.
                var refreshButton = m_rootWindow.FindGadget<Button>("refresh");
                if (refreshButton is not null)
                {
                    refreshButton.OnButtonClick.DoEveryTime(() =>
                    {
                        IncludedFilesWatcher.RestartFileWatcher();
                        FillTree();
                    });
                }

                // For example, ${project_dir} expands to the project root, and this becomes
                // <root>/datafiles.
                m_dataFilePath = MacroExpansion.Expand(RalvoVel.Combine("${project_dir}", "datafiles"));

                // When loading is still in progress, subscription waits for OnProjectLoaded, so
                // the tree is first filled after the project's resources exist.
                if (IDE.IsProjectLoadingComplete)
                {
                    SetIncludedFileWatcherCallbacks();
                }
                else
                {
                    // If we open editors etc right after loading a project, the resource tree might not yet be set up,
                    // but we only need it after it is set up
                    IDE.OnProjectLoaded.DoOnce(() => SetIncludedFileWatcherCallbacks());
                }

                // Restores the saved position and dock state when reopening from a project layout.
                if (_ide.Params.Length > 0)
                {
                    LoadProjectLayout(_ide.Params[0] as XmlNode);
                }
            }
        } 

        private void OnSelectedNodesChanged(List<TreeViewNode> _gadgetsSelected)
        {
            var selectedIncFiles = _gadgetsSelected.Select(_g => _g.Tag as GMIncludedFile).Where(_incFile => _incFile != null);

            if (selectedIncFiles.Any())
            {
                InspectorManager.InspectMultiple(selectedIncFiles);
            }
        }
        #endregion setup

        #region included file watcher

        /// <summary>
        /// Subscribes to all three watcher events, creates the debounce timer in a disabled state,
        /// and fills the tree once immediately.
        /// </summary>
        private void SetIncludedFileWatcherCallbacks()
        {
            IncludedFilesWatcher.OnIncludedFileCreated += OnIncludedFileCreated;
            IncludedFilesWatcher.OnIncludedFileDeleted += OnIncludedFileDeleted;
            IncludedFilesWatcher.OnIncludedFileModified += OnIncludedFileModified;

            m_timer = new System.Timers.Timer();
            m_timer.Interval = ProjectManager.NotificationDelayMs;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the rebuild is not
            // done here. FillTree is instead queued to run after the next window layout.
            m_timer.Elapsed += (object _, ElapsedEventArgs _) =>
            {
                if (!isTreeUpdatePending)
                {
                    isTreeUpdatePending = true;
                    WindowManager.OnPostLayout.DoOnce(() => FillTree());
                }
            };

            // The timer stays idle until a watcher event enables it. AutoReset is left at its
            // default, so it keeps firing until FillTree stops it.
            m_timer.Enabled = false;

            FillTree();
        }

        /// <summary>
        /// Every watcher handler ignores the file and restarts the countdown. Setting Interval on a
        /// running System.Timers.Timer restarts it. With a 500 ms delay, events at 0, 100 and 200
        /// ms give a single elapse near 700 ms and one full rebuild.
        /// </summary>
        private void OnIncludedFileCreated(GMIncludedFile _iFile)
        {
            lock (m_timer)
            {
                m_timer.Interval = ProjectManager.NotificationDelayMs;
                m_timer.Enabled = true;
            }
        }

        /// <summary>
        /// Same restart as file creation. A modification also leads to a full tree rebuild rather
        /// than a node update.
        /// </summary>
        private void OnIncludedFileModified(GMIncludedFile _iFile)
        {
            lock (m_timer)
            {
                m_timer.Interval = ProjectManager.NotificationDelayMs;
                m_timer.Enabled = true;
            }
        }

        /// <summary>
        /// Same restart as the other handlers. The deleted file disappears only when the next
        /// rebuild rescans the folder.
        /// </summary>
        private void OnIncludedFileDeleted(GMIncludedFile _iFile)
        {
            lock (m_timer)
            {
                m_timer.Interval = ProjectManager.NotificationDelayMs;
                m_timer.Enabled = true;
            }
        }
        #endregion included file watcher        

        #region interact
        /// <summary>
        /// Also bound to the "Open In Explorer" hotkey in AddShortcuts.
        /// </summary>
        private void OpenInExplorer()
        {
            FileSystem.OpenLocation(m_dataFilePath);
        }

        /// <summary>
        /// Skipped while no project is current. Otherwise the timer is stopped under the same lock
        /// the watcher handlers use, so a restart cannot interleave with the stop, and then the
        /// tree is rebuilt from disk.
        /// </summary>
        private void FillTree()
        {
            if (ProjectManager.Current is not null)
            {
                lock (m_timer)
                {
                    m_timer.Stop();
                }

                BuildTree();
                isTreeUpdatePending = false;
            }
        }

        /// <summary>
        /// Wires the DataTree to IncFileNode. It asks for children through ChildNodes, starts fully
        /// expanded, allows multi-select and scrolls horizontally.
        /// </summary>
        private void SetupDataTree(GUIBase _container)
        {
            DataTree<IncFileNode> dataTree = new DataTree<IncFileNode>();
            dataTree.CreateNodeGadget = _node => new NodeGadget();
            dataTree.UpdateNodeGadget = (_g, _node) => (_g as NodeGadget).Update(_node);
            dataTree.GetNodeChildren = _node => _node.ChildNodes;
            dataTree.GetContextMenu = GetNodeContextMenu;
            dataTree.MultiSelect = true;
            dataTree.StartExpanded = true;
            dataTree.UseHorizontalScroll = true;
            // Folders are dropped from the selection, so the inspector gets only included files.
            // That list is empty when only folders are selected.
            dataTree.OnSelectionChanged.DoEveryTime((List<IncFileNode> _selectedNodes) =>
            {
                InspectorManager.InspectMultiple(_selectedNodes.Select(_node => _node.IncFile).Where(_incFile => _incFile != null));
            });

            // Double-clicking a folder does nothing. A file goes through OpenIncludeFile with no
            // tab or user data, so the user preference decides how it opens.
            dataTree.OnNodeDoubleClicked.DoEveryTime((IncFileNode _node) =>
            {
                if (_node.IncFile is not null)
                {
                    OpenIncludeFile(new List<ResourceBase> { _node.IncFile }, null, null, null);
                }
            });

            m_dataTree = dataTree;
            _container.AddChildGadget(m_dataTree);
        }

        /// <summary>
        /// Returns null for an empty selection, so no menu appears. A selection of folders only
        /// gets an empty menu. Each entry is offered when at least one selected file qualifies.
        /// </summary>
        private ContextMenu GetNodeContextMenu(List<IncFileNode> _selectedNodes)
        {
            if (!_selectedNodes.Any())
            {
                return null;
            }

            mNodeContextMenu?.Destroy();
            mNodeContextMenu = new ContextMenu();

            bool canOpenInScriptEditor = TextEditorPanel.IsEnabled && _selectedNodes.Any(_node => _node.IncFile != null && TextEditorPanel.IsSourceFileEditable(_node.IncFile.name));
            bool canOpenEdit = _selectedNodes.Any(_node => _node.IncFile != null);

            if (canOpenInScriptEditor)
            {
                mNodeContextMenu.AddLocalisedEntry("IncludedFile_OpenInScriptEd", () => OpenScriptEditors(_selectedNodes));
            }
            if (canOpenEdit)
            {
                mNodeContextMenu.AddLocalisedEntry("ResourceNode_OpenProperties", () => OpenEditors(_selectedNodes));
                mNodeContextMenu.AddLocalisedEntry("IncludedFile_OpenInExternEd", () => OpenExternalEditor(_selectedNodes));
            }

            return mNodeContextMenu;
        }

        /// <summary>
        /// The editable files are copied into incFiles when the menu entry runs. The lazy query is
        /// counted again for the threshold, and a count above 10 asks first, so exactly 10 opens
        /// directly. All files go into a single open_script_editor command.
        /// </summary>
        private void OpenScriptEditors(List<IncFileNode> _nodes)
        {
            List<GMIncludedFile> incFiles = new List<GMIncludedFile>();
            IEnumerable<GMIncludedFile> editableFiles = _nodes
                .Where(_node => _node.IncFile != null && TextEditorPanel.IsSourceFileEditable(_node.IncFile.name))
                .Select(_node => _node.IncFile);
            incFiles.AddRange(editableFiles);

            Action onConfirm = () =>
            {
                if (incFiles.Any())
                {
                    Command.execute("open_script_editor", incFiles, null, null, null);
                }
            };

            int selectedCount = editableFiles.Count();
            if (selectedCount > 10)
            {
                ShowEditManyConfirmDialog(selectedCount, onConfirm);
            }
            else
            {
                onConfirm();
            }
        }

        /// <summary>
        /// Sends one open_inspector command per selected file. The query over _nodes is only
        /// enumerated when onConfirm runs, after the dialog if there is one.
        /// </summary>
        private void OpenEditors(List<IncFileNode> _nodes)
        {
            IEnumerable<GMIncludedFile> editableFiles = _nodes
                .Where(_node => _node.IncFile != null)
                .Select(_node => _node.IncFile);

            Action onConfirm = () =>
            {
                foreach (GMIncludedFile incFile in editableFiles)
                {
                    Command.execute("open_inspector", new List<ResourceBase> {incFile}, true);
                }
            };

            int selectedCount = editableFiles.Count();
            if (selectedCount > 10)
            {
                ShowEditManyConfirmDialog(selectedCount, onConfirm);
            }
            else
            {
                onConfirm();
            }
        }

        /// <summary>
        /// The project directory is expanded once, and each file's fullFilePath is appended to it
        /// before being handed to the associated application.
        /// </summary>
        private void OpenExternalEditor(List<IncFileNode> _nodes)
        {
            IEnumerable<GMIncludedFile> editableFiles = _nodes
                .Where(_node => _node.IncFile != null)
                .Select(_node => _node.IncFile);

            string project_dir = MacroExpansion.Expand("${project_dir}");
            Action onConfirm = () =>
            {
                foreach (GMIncludedFile incFile in editableFiles)
                {
                    ExternalEditorModule.OpenInAssociatedApplication(RalvoVel.Combine(project_dir, incFile.fullFilePath));
                }
            };

            int selectedCount = editableFiles.Count();
            if (selectedCount > 10)
            {
                ShowEditManyConfirmDialog(selectedCount, onConfirm);
            }
            else
            {
                onConfirm();
            }
        }

        /// <summary>
        /// Shows a localised warning with the count filled in and runs _onConfirm only on OK.
        /// Cancel or dismissal does nothing.
        /// </summary>
        private void ShowEditManyConfirmDialog(int _editCount, Action _onConfirm)
        {
            string[] playLocStrings = { _editCount.ToString() };

            mConfirmDialog?.Destroy();
            mConfirmDialog = ShowDialog("OKCancelDialog", _result =>
            {
                if (_result == eResult.OK)
                {
                    _onConfirm?.Invoke();
                }
            }, "ResourceTree_LotsOfResourcesWarning", null, null, true, -1, playLocStrings);

            // The identity check keeps a destroyed older dialog from clearing the field after a
            // newer dialog has replaced it.
            mConfirmDialog.OnDestroyed.DoEveryTime(_g =>
            {
                if (_g == mConfirmDialog)
                {
                    mConfirmDialog = null;
                }
            });
        }

        /// <summary>
        /// Builds a single root node named after the folder, for example "datafiles", and hands it
        /// to the tree. When the folder does not exist, this returns before SourceList is assigned,
        /// so the tree keeps its previous contents.
        /// </summary>
        private void BuildTree()
        {
            // List of root nodes
            m_nodes = new List<IncFileNode>();

            DirectoryInfo dirInfo = new DirectoryInfo(m_dataFilePath);

            if (!dirInfo.Exists)
            {
                return;
            }

            // Add top node for included files data folder
            IncFileNode rootNode = new IncFileNode(dirInfo.Name);
            BuildDirectoryNodes(dirInfo, rootNode);
            m_nodes.Add(rootNode);

            // Finalize
            m_dataTree.SourceList = m_nodes;
        }
        
        /// <summary>
        /// Recursion depth follows the folder depth. Subfolders are added before files, so folders
        /// list first under each parent. Empty folders still get a node. Exceptions from
        /// GetDirectories or GetFiles are not caught here.
        /// </summary>
        private void BuildDirectoryNodes(DirectoryInfo _dir, IncFileNode _parent)
        {
            DirectoryInfo[] subDirs = _dir.GetDirectories();
            foreach (DirectoryInfo subDir in subDirs)
            {
                IncFileNode dirNode = new IncFileNode(subDir.Name);
                _parent.AddChild(dirNode);

                BuildDirectoryNodes(subDir, dirNode);
            }

            FileInfo[] dirInfo = _dir.GetFiles();
            foreach (FileInfo fileInfo in dirInfo)
            {
                // .DS_Store entries are skipped before the watcher lookup.
                if (RalvoVel.GetExtension(fileInfo.Extension) == ".DS_Store")
                {
                    continue;
                }

                // Files the watcher does not map to a GMIncludedFile are left out of the tree.
                GMIncludedFile iFile = IncludedFilesWatcher.GetIncludedFileId(fileInfo.FullName);
                if (iFile != null)
                {
                    IncFileNode fileNode = new IncFileNode(iFile);
                    _parent.AddChild(fileNode);
                }
            }
        }

        #endregion interact

        #region window methods
        /// <summary>
        /// Writes the window bounds under the "IncludedFiles" key, which is the key
        /// LoadProjectLayout reads.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            WindowInfo info = new WindowInfo(m_rootWindow, "IncludedFiles", false, -1);
            info.SaveLayout(_xmlDoc, _layoutNode);
        }

        /// <summary>
        /// Bounds are applied only when a saved "IncludedFiles" entry is found. Dock state is
        /// restored in either case.
        /// </summary>
        private void LoadProjectLayout(XmlNode xmlNode)
        {
            WindowInfo info = new WindowInfo("IncludedFiles");
            XmlNode childNode = info.LoadLayout(xmlNode);
            if (childNode != null)
            {
                m_rootWindow.Left = info.left;
                m_rootWindow.Top = info.top;
                m_rootWindow.Width = info.width;
                m_rootWindow.Height = info.height;
            }

            m_ide.RestoreDockState(m_rootWindow);
        }
        #endregion window methods

        #region plugin functions
        /// <summary>
        /// m_dataFilePath was expanded once in CreateUI and would keep pointing at the old project
        /// location, so the window is closed.
        /// </summary>
        [PluginFunction("OnProjectRelocated", "project_relocated", "Project has relocated", "function", null)]
        public void OnProjectRelocated()
        {
            Shutdown();
        }

        [PluginFunction("close_included_files_editor", "close_project_layout", "Close included files editor window")]
        public void close_editor()
        {
            Shutdown();
        }

        /// <summary>
        /// Does nothing for a null list and ignores resources that are not included files. The
        /// open-mode preference is read for each file. With the preference set to ScriptEditor, a
        /// file the panel can edit waits for the single batched open_script_editor call after the
        /// loop. A file it cannot edit opens an inspector immediately.
        /// </summary>
        [PluginFunction("open_included_file_name", "open_included_file", "Opens an include file")]
        public void OpenIncludeFile(List<ResourceBase> assets, object unk, TabItem tabItem, object userData)
        {
            if (assets is null)
            {
                return;
            }

            IEnumerable<ResourceBase> resources = assets
                .Where(_res => _res is GMIncludedFile)
                .Where(_incFile => _incFile is not null);

            List<GMIncludedFile> openInScriptEditors = new List<GMIncludedFile>();

            foreach (var res in resources)
            {
                var incFile = (GMIncludedFile) res;
                
                bool scriptEditorAvailable = TextEditorPanel.IsEnabled && TextEditorPanel.IsSourceFileEditable(incFile.name);
                string filepath = RalvoVel.Combine(MacroExpansion.Expand("${project_dir}"), incFile.fullFilePath);
                var includedFileOption = PreferencesManager.Get<ResourcesHelper.eIncludedFileOption>("machine.General Settings.Paths.External Editors.DefaultIncludedFileOpen", false);
                
                switch (includedFileOption)
                {
                    case ResourcesHelper.eIncludedFileOption.Properties:
                        Command.execute("open_inspector", new List<ResourceBase> { incFile }, true);
                        break;
                    case ResourcesHelper.eIncludedFileOption.ExternalEditor:
                        ExternalEditorModule.OpenInAssociatedApplication(filepath);
                        break;
                    case ResourcesHelper.eIncludedFileOption.ScriptEditor:
                        if (scriptEditorAvailable)
                        {
                            openInScriptEditors.Add(incFile);
                        }
                        else
                        {
                            Command.execute("open_inspector", new List<ResourceBase> { incFile }, true);
                        }
                        break;
                    // Any other preference value falls back to the inspector.
                    default:
                        Command.execute("open_inspector", new List<ResourceBase> { incFile }, true);
                        break;
                }
            }

            // Only the script-editor batch receives the caller's tab and user data.
            if (openInScriptEditors.Any())
            {
                Command.execute("open_script_editor", openInScriptEditors, unk, tabItem, userData);
            }
        }

        /// <summary>
        /// Records the focused gadget, or the active window when no gadget has focus, with this
        /// module as owner.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function", null)]
        public Bookmark SetBookmark()
        {
            var bookmark = new Bookmark
            {
                _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
                _owner = this
            };
            return bookmark;
        }
        #endregion plugin functions

        #region hotkeys

        /// <summary>
        /// A hotkey missing from KeyboardShortcutManager yields a null entry, which is logged and
        /// then removed. The returned array therefore holds only registered shortcuts.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();

            // Select All
            Hotkey hotkey = KeyboardShortcutManager.GetHotkeyByName("Select All");
            shortcuts.Add(AddShortcutListener(hotkey, Shortcut_SelectAll, "Select All"));

            // Open in Explorer
            hotkey = KeyboardShortcutManager.GetHotkeyByName("Open In Explorer");
            shortcuts.Add(AddShortcutListener(hotkey, OpenInExplorer, "Open In Explorer"));

            // Remove null shortcuts
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// Accepts null, logs each shortcut that fails to unregister, and carries on with the rest.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            foreach (Shortcut shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from IncludedFilesModule");
                }
            }
        }

        /// <summary>
        /// Returns null, with a critical log entry, when either the hotkey or the action is
        /// missing. Otherwise it registers a ModuleShortcut owned by this module.
        /// </summary>
        private Shortcut AddShortcutListener(Hotkey hotkey, Action action, string hotkeyName)
        {
            if (hotkey == null)
            {
                Log.WriteLine(eLog.Critical, "Error registering shortcut '" + hotkeyName + "' in " + nameof(IncludedFilesModule) + " - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.Critical, "Error registering shortcut '" + hotkeyName + "' in " + nameof(IncludedFilesModule) + " - Action is required");
                return null;
            }

            ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);

            return shortcut;
        }

        /// <summary>
        /// The null check covers calls made before CreateUI has built the tree.
        /// </summary>
        [PluginFunction("ab_select_all", "", "select all nodes", "command")]
        public void Shortcut_SelectAll()
        {
            m_dataTree?.SelectAllNodes();
        }
        #endregion hotkeys

        #region IDisposable pattern

        /// <summary>
        /// Only marks the instance disposed. The window and its subscriptions are released by
        /// Shutdown, not here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            disposed = true;
        }

        /// <summary>
        /// Calls Dispose(false), which only sets the disposed flag.
        /// </summary>
        ~IncludedFilesModule()
        {
            Dispose(false);
        }
        #endregion IDisposable pattern

        #endregion Functions

    }
}
