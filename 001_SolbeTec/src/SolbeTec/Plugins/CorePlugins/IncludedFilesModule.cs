/*
 * Shows the project's "datafiles" folder as a tree in one tool window, and opens one editor window
 * per included file where the user picks which targets the file is copied to. createUI builds the
 * root window, fills the tree and subscribes to IncludedFilesWatcher, so any create, modify or
 * delete rebuilds the whole tree and refreshes that file's open editor. Both the root window and
 * the table of open editors are static, so they are shared by every instance of the module. Each
 * editor stores the target choice as a bitmask on the file's CopyToMask, with one bit per target
 * key. PlatformCheckboxUpdated writes that mask from the checkboxes, and UpdateCheckboxes reads it
 * back into them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using LocalisationAPI;
using Core.CoreOS.FileAPI;


namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("Included Files", "Permits showing and editing of Included Files")]
    class IncludedFilesModule : IModule, IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// Set by Initialise before any other member runs; createUI and CreateEditorWindow use its
        /// WindowManager.
        /// </summary>
        private ModulePackage m_ide = null;
        /// <summary>
        /// Static, so at most one tree window exists across instances; Initialise checks it to
        /// decide between building the UI and just focusing the existing window.
        /// </summary>
        private static Window m_rootWindow = null;

        private SolbeTec.GUI.Gadgets.TreeView m_treeview;
        private SolbeTec.GUI.Gadgets.Button m_open;

        /// <summary>
        /// Absolute path of the project's datafiles folder, with the project directory macro
        /// already expanded; set in createUI before the first fillTree.
        /// </summary>
        private string m_dataFilePath;

        /// <summary>
        /// One entry per included file with an open editor. A file is added when its editor is
        /// built and removed by OnEditorWindowClosed, so a second double-click focuses the existing
        /// window instead of opening another.
        /// </summary>
        private static System.Collections.Generic.Dictionary<GMIncludedFile, Window> OpenIncludedFileEditors = new System.Collections.Generic.Dictionary<GMIncludedFile, Window>();

        /// <summary>
        /// Builds the gadget for one row: an icon followed by the label inside a filling stack
        /// panel. Folders take the folder font icon and every other row takes a fixed data-file
        /// icon.
        /// </summary>
        private SolbeTec.GUI.Gadgets.TreeViewNode makeNode(string _label, bool _bFolder)
        {
            SolbeTec.GUI.Gadgets.StackPanel node = new SolbeTec.GUI.Gadgets.StackPanel(string.Empty, "asset_node_style");
            node.ResizeMode = eStackPanelResizeMode.FILL;
            // The children do not take mouse events, so clicks fall through to the TreeViewNode
            // and its double-click handler fires.
            node.HandleMouseEvents = false;

            SolbeTec.GUI.Gadgets.Label labelGadget = new SolbeTec.GUI.Gadgets.Label(_label);
            labelGadget.StyleName = "resource_label";
            labelGadget.HandleMouseEvents = false;

            string sMask;
            if (_bFolder)
            {
                sMask = IDEAssetData.GetData<GMFolder>().fontIcon;
            }
            else
            {
                sMask = "ResourceIcons/icon_RT_datafile.png";
            }

            SolbeTec.GUI.Gadgets.Image iconGadget = new SolbeTec.GUI.Gadgets.Image();
            iconGadget.StyleName = "ab_tree_resource_icon";
            iconGadget.FontImagePath = sMask;
            iconGadget.MarginTop = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.PIXEL);
            iconGadget.HandleMouseEvents = false;

            node.AddChildGadget(iconGadget);
            node.AddChildGadget(labelGadget);

            return new SolbeTec.GUI.Gadgets.TreeViewNode(node, "treeViewNode", "treeviewnode_panel");
        }

        /// <summary>
        /// Rebuilds the tree from scratch on every call, which is why each watcher event can simply
        /// call it.
        /// </summary>
        private void fillTree()
        {
            // Returns before clearing, so with no current project the tree keeps its previous
            // contents.
            if (ProjectManager.Current == null) return;

            m_treeview.RemoveAllNodes();

            DirectoryInfo dirInfo = new DirectoryInfo(m_dataFilePath);
            // A missing datafiles folder leaves the tree empty, because the nodes were already
            // removed.
            if (!dirInfo.Exists) return;

            SolbeTec.GUI.Gadgets.TreeViewNode topNode = AddDirectory(dirInfo, m_treeview);
            if (topNode != null) m_treeview.AddNode(topNode);
        }

        /// <summary>
        /// Recursively builds a folder node: subfolders first, then files, so folders are listed
        /// above files at every level. AddDirectory itself always returns a node; only file nodes
        /// can be null.
        /// </summary>
        private SolbeTec.GUI.Gadgets.TreeViewNode AddDirectory(DirectoryInfo _dir, SolbeTec.GUI.Gadgets.TreeView _tree)
        {
            SolbeTec.GUI.Gadgets.TreeViewNode node = makeNode(_dir.Name, true);

            foreach (var h in _dir.GetDirectories())
            {
                SolbeTec.GUI.Gadgets.TreeViewNode childNode = AddDirectory(h, _tree);
                if (childNode != null) m_treeview.AddNode(childNode, node);
            }

            foreach (var f in _dir.GetFiles())
            {
                // Files whose extension check gives ".DS_Store" are left out of the tree.
                if (RalvoVel.GetExtension(f.Extension) == ".DS_Store")
                    continue;
                SolbeTec.GUI.Gadgets.TreeViewNode childNode = CreateFileNode(f.FullName);
                if (childNode != null) m_treeview.AddNode(childNode, node);
            }

            return node;
        }

        /// <summary>
        /// Returns null when the watcher has no entry for the path, so files it does not track are
        /// not shown.
        /// </summary>
        private SolbeTec.GUI.Gadgets.TreeViewNode CreateFileNode(string _path)
        {
            GMIncludedFile iFile = IncludedFilesWatcher.GetIncludedFileId(_path);
            if (iFile == null)
                return null;

            SolbeTec.GUI.Gadgets.TreeViewNode node = makeNode(iFile.name, false);
            node.OnMouseLeftDoubleClick += (_x, _y, _butt) =>
            {
                CreateEditorWindow(iFile, null);
            };

            // The node's Tag keeps the included file that the row stands for.
            node.Tag = iFile;

            return node;
        }

        #region rootWindow

        public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// The first call builds the window. Any later call, made while the window is open, focuses
        /// it and deactivates the new instance, so only the first instance stays active.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            if (m_rootWindow == null)
            {
                createUI(m_ide);
                if (m_ide.Params.Length > 0)
                {
                    // Params[0] is used here only if it is a Window, as a position reference;
                    // createUI reads the same slot as an XmlNode to restore the saved layout.
                    var window = m_ide.Params[0] as Window;
                    if (window != null)
                        m_rootWindow?.PositionBeside(window);
                }
            }
            else
            {
                m_ide.WindowManager.SetFocus(m_rootWindow);
                PluginManager.DeactivateModule(GetType(), this);
            }
        }

        /// <summary>
        /// Tears down the tree window only while it exists. The watcher and window handlers are
        /// removed before Close, so Close cannot call back into Shutdown through OnCloseComplete or
        /// OnDestroyed.
        /// </summary>
        private void Shutdown()
        {
            if (m_rootWindow != null)
            {
                PluginManager.DeactivateModule(GetType(), this);

                IncludedFilesWatcher.OnIncludedFileCreated -= OnIncludedFileCreated;
                IncludedFilesWatcher.OnIncludedFileDeleted -= OnIncludedFileDeleted;
                IncludedFilesWatcher.OnIncludedFileModified -= OnIncludedFileModified;

                m_rootWindow.OnDestroyed -= Destroyed;
                m_rootWindow.OnCloseComplete -= Shutdown;

                // A window already closing, for example one that raised OnCloseComplete, is not
                // closed a second time.
                if (!m_rootWindow.Closing)
                {
                    m_rootWindow.Close(eWindowCloseReason.MODULE_SHUTDOWN);
                }
                // Clearing the static lets the next Initialise build a fresh window.
                m_rootWindow = null;
            }
        }

        private void Destroyed(GUIBase _g)
        {
            Shutdown();
        }

        private void createUI(ModulePackage _ide)
        {
            List<IGadget> layout = _ide.WindowManager.CreateLayout("included_files_editor_layout");

            if (layout == null)
            {
                Shutdown();
                return;
            }

            // The layout's first gadget is taken as the root window; if it is not a Window, no UI
            // is set up.
            m_rootWindow = layout[0] as Window;

            if (m_rootWindow != null)
            {
                m_ide.WindowManager.AddWindow(m_rootWindow);
                m_ide.WindowManager.SetFocus(m_rootWindow);

                m_rootWindow.OnCloseComplete += Shutdown;
                m_rootWindow.OnDestroyed += Destroyed;

                // Registers the window for project layout saving and bookmarks under the same key
                // the editor windows use.
                UserPrefs.ProjectLayout.RegisterForSave(m_rootWindow, this, SaveProjectLayout, "open_included_files_editor");
                Command.execute("register_bookmark_type", this, "open_included_files_editor");

                m_open = m_rootWindow.FindGadget<SolbeTec.GUI.Gadgets.Button>("open_in_explorer", true);
                m_treeview = m_rootWindow.FindGadget<SolbeTec.GUI.Gadgets.TreeView>("tree", true);

                m_treeview.StartExpanded = true;
                m_treeview.AcceptDraggedNodes = false;
                m_treeview.ShowTreeLines = true;
                m_treeview.HideTreeLinesAtRoot = true;
                m_treeview.AllowDrag = false;
                m_treeview.AcceptsFlow = false;

                m_open.OnButtonClick += OpenInExplorer;

                // Expands the project directory macro once; fillTree and OpenInExplorer both read
                // this path.
                m_dataFilePath = MacroExpansion.Expand(RalvoVel.Combine("${project_dir}", "datafiles"));

                fillTree();

                // Subscribed only after the first fill; Shutdown removes these same handlers.
                IncludedFilesWatcher.OnIncludedFileCreated += OnIncludedFileCreated;
                IncludedFilesWatcher.OnIncludedFileDeleted += OnIncludedFileDeleted;
                IncludedFilesWatcher.OnIncludedFileModified += OnIncludedFileModified;

                if (m_ide.Params.Length > 0)
                    LoadProjectLayout(m_ide.Params[0] as XmlNode);
            }
        }

        /// <summary>
        /// Refreshes any open editor for the file, then rebuilds the tree so the new file appears.
        /// </summary>
        private void OnIncludedFileCreated(GMIncludedFile _iFile)
        {
            Window editorWindow = null;

            if (_iFile != null)
            {
                if (OpenIncludedFileEditors.TryGetValue(_iFile, out editorWindow))
                {
                    UpdateFileSizeLabel(editorWindow, _iFile);
                    UpdateCheckboxes(editorWindow, _iFile);
                }    
            }

            fillTree();
        }

        private void OnIncludedFileModified(GMIncludedFile _iFile)
        {
            Window editorWindow = null;

            if (_iFile != null)
            {
                if (OpenIncludedFileEditors.TryGetValue(_iFile, out editorWindow))
                {
                    UpdateFileSizeLabel(editorWindow, _iFile);
                    UpdateCheckboxes(editorWindow, _iFile);
                }
            }

            fillTree();
        }

        /// <summary>
        /// Drops the file's editor entry and stops watching it, then rebuilds the tree without it.
        /// An open editor window is not closed here.
        /// </summary>
        private void OnIncludedFileDeleted(GMIncludedFile _iFile)
        {
            OnEditorWindowClosed(_iFile);

            fillTree();
        }

        private void OpenInExplorer()
        {
            FileSystem.OpenLocation(m_dataFilePath);
        }

        [Function("OnProjectRelocated", "project_relocated", "Project has relocated", "function", null)]
        public void OnProjectRelocated()
        {
            Shutdown();
        }

        [Function("close_included_files_editor", "close_project_layout", "Close included files editor window", "function", null)]
        public void close_editor()
        {
            Shutdown();
        }

        [Function("set_bookmark", "", "Set a bookmark", "function", null)]
        public Bookmark SetBookmark()
        {
            var b = new Bookmark();
            // Bookmarks the focused gadget, or the active window when no gadget has focus.
            b._gadget = (m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow) as GUIBase;
            b._owner = this;
            return b;
        }

        #endregion

        #region Editor

        /// <summary>
        /// Opens or focuses the editor for one included file. A new window gets one checkbox per
        /// entry in Targets.TargetList, with the target key stored in each checkbox Tag.
        /// </summary>
        private void CreateEditorWindow( GMIncludedFile _resource, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            Window editorWindow = null;

            // Nothing to load...
            if (_resource == null)
            {
                return;
            }

            // Is this window already open?
            if (OpenIncludedFileEditors.TryGetValue(_resource, out editorWindow))
            {
                m_ide.WindowManager.SetFocus(editorWindow, true, false);
                m_ide.WindowManager.PanToGadget(editorWindow);
                return;
            }

            // Create a new window
            var ui = m_ide.WindowManager.CreateLayout("IncludedFiles");

            if (ui != null && ui[0] is SolbeTec.GUI.Gadgets.Window)
            {
                editorWindow = (SolbeTec.GUI.Gadgets.Window)ui[0];
                editorWindow.WindowTitleBar.LocalisationArguments = new string[] { _resource.name };

                ListBox platformList = editorWindow.FindGadget<ListBox>("platformList", true);

                foreach (KeyValuePair<int, string> target in Targets.TargetList)
                {
                    CheckBox checkBox = new CheckBox();
                    checkBox.LocalisedLabel = target.Value;
                    checkBox.Tag = target.Key;
                    // Each toggle rebuilds the whole mask from all checkboxes rather than flipping
                    // one bit, so the mask always matches the list.
                    checkBox.OnUpdated += (bool _checked) =>
                    {
                        PlatformCheckboxUpdated(platformList, _resource, _checked);
                    };

                    platformList.AddListItem(checkBox);
                }

                Button allButton = editorWindow.FindGadget<Button>("AllButton", true);
                Button noneButton = editorWindow.FindGadget<Button>("NoneButton", true);


                if (allButton != null)
                {
                    allButton.OnButtonClick += () =>
                    {
                        // -1 has every bit set, which selects all targets; 0 clears every bit.
                        _resource.CopyToMask = -1;
                    };
                }

                if (noneButton != null)
                {
                    noneButton.OnButtonClick += () =>
                    {
                        _resource.CopyToMask = 0;
                    };
                }

                // Kept in a local so the same delegate can be removed from OnActiveConfigChanged
                // when the window is destroyed.
                ActiveConfigCallback configChangedDel = (string _config) =>
                {
                    UpdateCheckboxes(editorWindow, _resource);
                };

                if (ProjectInfo.Current != null)
                    ProjectInfo.Current.OnActiveConfigChanged += configChangedDel;

                // Both close-begin and destroy call OnEditorWindowClosed. The second call finds no
                // entry, so StopWatchingForChange runs only once.
                editorWindow.OnCloseBegin += () =>
                {
                    OnEditorWindowClosed(_resource);
                };

                editorWindow.OnDestroyed += (GUIBase _g) =>
                {
                    OnEditorWindowClosed(_resource);
                    if (ProjectInfo.Current != null)
                        ProjectInfo.Current.OnActiveConfigChanged -= configChangedDel;
                };

                editorWindow.BindModelObject(_resource);

                UpdateFileSizeLabel(editorWindow, _resource);
                UpdateCheckboxes(editorWindow, _resource);

                UserPrefs.ProjectLayout.RegisterForSave(editorWindow, this, SaveProjectLayout, "open_included_files_editor");
                Command.execute("register_bookmark_type", this, "open_included_files_editor");

                m_ide.WindowManager.AddChainRoot(editorWindow, _workspace);
                m_ide.WindowManager.SetFocus(editorWindow, true, false);
                m_ide.WindowManager.PanToGadget(editorWindow);

                // Store the open window
                OpenIncludedFileEditors.Add(_resource, editorWindow);

                // From here, changes to the file's properties call ResourceChangedEvent, which
                // refreshes this window.
                _resource.StartWatchingForChange(ResourceChangedEvent);
            }
        }

        /// <summary>
        /// Dictionary.Remove returns false for a file with no entry, so a null, unknown or already
        /// removed file does nothing.
        /// </summary>
        private void OnEditorWindowClosed(GMIncludedFile _resource)
        {
            if (_resource != null && OpenIncludedFileEditors.Remove(_resource))
            {
                _resource.StopWatchingForChange(ResourceChangedEvent);
            }
        }

        /// <summary>
        /// Sets one bit per checked box at the position given by its Tag key. For example, checked
        /// keys 0 and 3 give 1 | 8 = 9. Boxes whose Tag is not an int add nothing.
        /// </summary>
        private void PlatformCheckboxUpdated(ListBox _platformListBox, GMIncludedFile _resource, bool _checked)
        {
            ReadOnlyCollection<GUIBase> items = _platformListBox.Items;

            long newCopyToMask = 0;
            for (var i = 0; i < items.Count; i++)
            {
                CheckBox controlBox = items[i] as CheckBox;


                if (controlBox.Checked)
                {
                    int? target = controlBox.Tag as int?;

                    if (target.HasValue)
                    {
                        newCopyToMask |= 1L << target.Value;
                    }
                }
            }

            _resource.CopyToMask = newCopyToMask;
        }

        /// <summary>
        /// Asks FileSystem for the file's size under project_dir/filePath/name and writes it to
        /// FileSizeLabel when the result arrives. Errors are only logged, and the label keeps its
        /// old text.
        /// </summary>
        private void UpdateFileSizeLabel(Window _editorWindow, GMIncludedFile _resource)
        {
            Label sizeLabel = _editorWindow.FindGadget<Label>("FileSizeLabel", true);

            if (sizeLabel != null)
            {
                FileSystem.GetFileSize(RalvoVel.Combine(MacroExpansion.Expand("${project_dir}"), _resource.filePath, _resource.name),
                    // Success
                    (_result, _userData) =>
                    {
                        // Bytes to KB and MB
                        double result = (long)_result / 1024L;

                        // Are we over a megabyte?
                        if (result > 1024)
                        {
                            result = result / 1024;
                            sizeLabel.LocalisationCaption = "IncludedFile_FileSizeMB";
                        }
                        else
                        {
                            sizeLabel.LocalisationCaption = "IncludedFile_FileSizeKB";
                        }

                        // The "0.##" format shows at most two decimals and drops trailing zeros,
                        // so 2.5 prints as "2.5" and 3.0 prints as "3".
                        sizeLabel.LocalisationArguments = new string[] {result.ToString("0.##")};
                    },
                    // Error
                    (_result, _message, _userData) =>
                    {
                        Log.WriteLine(eLog.Critical, _message);
                    });
            }
        }

        /// <summary>
        /// Static because it uses only its arguments. It sets each checkbox from the file's
        /// CopyToMask; for example, a mask of 9 checks keys 0 and 3 and unchecks the rest. It
        /// returns early for a null file, a destroyed window or a missing list.
        /// </summary>
        static private void UpdateCheckboxes(Window _editorWindow, GMIncludedFile _resource)
        {
            if (_resource == null)
                return;

            if (_editorWindow.Destroyed)
                return;

            ListBox platformList = _editorWindow.FindGadget<ListBox>("platformList", true);

            if (platformList == null)
                return;

            ReadOnlyCollection<GUIBase> items = platformList.Items;

            long modelCopyToMask = _resource.CopyToMask;
            for (var i = 0; i < items.Count; i++)
            {
                CheckBox uiPlatformCheckbox = (items[i] as CheckBox);
                int? target = uiPlatformCheckbox.Tag as int?;

                if (target.HasValue)
                {
                    bool checkedIt = ((modelCopyToMask & (1L << target.Value)) != 0L);

                    uiPlatformCheckbox.Checked = checkedIt;
                }
            }
        }

        /// <summary>
        /// Runs for any property change on a watched file and refreshes both the size label and the
        /// checkboxes of that file's editor, if one is open.
        /// </summary>
        private void ResourceChangedEvent(object _sender, string _propertyName)
        {
            GMIncludedFile res = _sender as GMIncludedFile;

            if (res != null)
            {
                Window editorWindow = null;

                if (OpenIncludedFileEditors.TryGetValue(res, out editorWindow))
                {
                    UpdateFileSizeLabel(editorWindow, res);
                    UpdateCheckboxes(editorWindow, res);
                }
            }
        }

        /// <summary>
        /// Writes the tree window's geometry under the "IncludedFiles" key that LoadProjectLayout
        /// reads back.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            WindowInfo win = new WindowInfo(m_rootWindow, "IncludedFiles", false, -1);
            win.SaveLayout(_xmlDoc, _layoutNode);
        }

        /// <summary>
        /// Applies the saved position and size only when the layout node has an "IncludedFiles"
        /// entry; the dock state is restored in either case.
        /// </summary>
        private void LoadProjectLayout(XmlNode xmlNode)
        {
            WindowInfo WindowInfo = new WindowInfo("IncludedFiles");
            XmlNode subNode = WindowInfo.LoadLayout(xmlNode);

            if (subNode != null)
            {
                GUIStyle layoutStyle = m_rootWindow;

                layoutStyle.Left = WindowInfo.left;
                layoutStyle.Top = WindowInfo.top;
                layoutStyle.Width = WindowInfo.width;
                layoutStyle.Height = WindowInfo.height;
            }

            m_ide.RestoreDockState(m_rootWindow);
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Only records that disposal happened; the handlers and windows are released by Shutdown,
        /// not here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~IncludedFilesModule()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }

}
