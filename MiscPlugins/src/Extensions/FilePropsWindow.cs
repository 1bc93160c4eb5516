/*
 * Edits one extension file inside an extension. It builds its gadgets from the
 * "ExtensionFileProperties" layout and keeps three views in step with the file model: the function
 * tree, the init/final combo boxes and the proxy file table. User edits reach the model through
 * UndoManager.DoUndoableAction, or through SourceControlAction for renames, copies and deletes on
 * disk. Model change notifications come back through OnControllerChange and
 * OnProxyFilePropertyChange, which rebuild or reselect gadgets. The shared flag
 * mHandlingControllerUpdate stops those refreshes from turning into new undoable actions. Function
 * and constant child windows are created on demand, cached in fields, cleared when destroyed, and
 * written to and read from the project layout XML.
 */
using System;
using System.IO;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using global::Core.CoreOS.FileAPI;

using System.Xml;
using SolbeTec.FileAPI;
using System.Diagnostics;
using System.Linq;
using System.Buffers;
using SolbeTec.GUI.Layout;
using HtmlAgilityPack;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    /// <summary>
    /// Property window for one GMExtensionFile, built on BasePropsWindow; the constructor assigns
    /// the inherited m_window and uses the inherited m_module throughout.
    /// </summary>
    class FilePropsWindow : BasePropsWindow
    {
        /// <summary>
        /// The owning extension, cast with as from the constructor argument, so it is null when
        /// that argument is not a GMExtension. The rename, proxy and directory code reads the
        /// extension directory through it.
        /// </summary>
        GMExtension mParentController;

        /// <summary>
        /// The file being edited, taken from the Tag of the gadget that opened this window; every
        /// view and handler here reads or writes it.
        /// </summary>
        GMExtensionFile mController;

        /// <summary>
        /// Returns the cached function window, which is null until OpenFunction creates it and
        /// again after that window is destroyed.
        /// </summary>
        internal FunctionPropsWindow GetFunctionsWindow()
        {
            return m_functionPropsWindow;
        }
        
        /// <summary>
        /// Returns the cached constants window, which is null until OpenMacros creates it and again
        /// after that window is destroyed.
        /// </summary>
        internal ConstantPropsWindow GetConstantsWindow()
        {
            return m_constantPropsWindow;
        }

        /// <summary>
        /// Each box starts with a blank label added in the constructor, which becomes Items[0] and
        /// serves as the fallback display when no function matches init or final.
        /// </summary>
        ComboBox mPropInitFunc;
        ComboBox mPropFinalFunc;
        /// <summary>
        /// Never assigned a handler here; it is refreshed by Project_OnActiveConfigChanged when the
        /// active configuration changes.
        /// </summary>
        TargetsTableListBox mPropCopyToBox;
        TreeView mPropResourceList;
        TableGadget mProxyTable;

        /// <summary>
        /// One menu shared by every tree node through AddTreeNode; it must exist before
        /// RebuildResourceList adds the first node.
        /// </summary>
        ContextMenu mContextMenu;

        /// <summary>
        /// True while this window is pushing model values into gadgets. Selection handlers check it
        /// so that programmatic SetDisplayGadget calls do not record undo actions, and
        /// OnControllerChange checks it to skip notifications caused by this window's own writes.
        /// </summary>
        bool mHandlingControllerUpdate = false;

        /// <summary>
        /// Returns the edited GMExtensionFile object itself, not a string identifier.
        /// </summary>
        public GMExtensionFile ControllerId
        {
            get
            {
                return mController;
            }
        }

        /// <summary>
        /// Setup order matters: the gadgets are looked up first, then the context menu is built,
        /// then the blank combo items are added, then the proxy table is filled and handlers are
        /// hooked, and finally the window is bound and the function list is built.
        /// </summary>
        public FilePropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController) : base(_module)
        {
            mParentController = _parentController as GMExtension;
            mController = _gadget.Tag as GMExtensionFile;

            // The first gadget returned by CreateLayout is taken as the window; all later lookups
            // search inside it by name.
            var gadgets = m_module.m_windowManager.CreateLayout("ExtensionFileProperties");

            m_window = gadgets[0] as Window;
            // The title bar's localised text is formatted with the file name; OnControllerChange
            // updates it when "filename" changes.
            m_window.WindowTitleBar.LocalisationArguments = new string[] { mController.filename };

            // The chain link from the opening gadget to this window is deferred to the next layout
            // pass, once the new window has been laid out.
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                m_module.m_windowManager.AddChainLink(_gadget, m_window, null);
            });

            mProxyTable = m_window.FindGadget<TableGadget>("extEditorFilePropProxyTable");
            mPropInitFunc = m_window.FindGadget<ComboBox>("extEditorFilePropInitFunc");
            mPropFinalFunc = m_window.FindGadget<ComboBox>("extEditorFilePropFinalFunc");
            mPropResourceList = m_window.FindGadget<TreeView>("extEditorFilePropResList");
            mPropCopyToBox = m_window.FindGadget<TargetsTableListBox>("extEditorFilePropCopyToBox");
            Button propAddProxyButton = m_window.FindGadget<Button>("extEditorFilePropAddProxy");
            Button propRemoveProxyButton = m_window.FindGadget<Button>("extEditorFilePropRemoveProxy");
            TextBox propNameControl = m_window.FindGadget<TextBox>("extEditorFilePropName");
            // The add/remove button is the user button in the title of the resource sub-window,
            // not a stand-alone button gadget.
            Button propAddRemoveMenuButton = m_window.FindGadget<Window>("extEditorFilePropResWindow").UserButton;

            var macrosButton = m_window.FindGadget<Button>("macros_button");

            var runnerInterfaceCheckbox = m_window.FindGadget<CheckBox>("runner_interface_checkbox");
            // The checkbox is removed unless InternalDeveloper is exactly true; a null current
            // user also removes it, because the null-conditional gives null, which is not true.
            if (runnerInterfaceCheckbox != null && IDE.CurrentUser?.InternalDeveloper != true)
            {
                runnerInterfaceCheckbox.Destroy();
            }

            // This must run before RebuildResourceList, because AddTreeNode attaches mContextMenu
            // to each new node.
            MakeContextMenu();

            // These blank labels become index 0 in each box, which RebuildResourceList uses as the
            // fallback selection.
            mPropInitFunc.AddItem(new Label(""));
            mPropFinalFunc.AddItem(new Label(""));

            // oldName is captured by the rename handler and advanced after each move, so
            // successive renames chain. For example, renaming "a.dll" to "b.dll" and then to
            // "c.dll" moves a to b, then b to c.
            string oldName = mController.filename;
            propNameControl.OnValueChanged.DoEveryTime((_value) =>
            {
                // The parent extension is ignored by the project watcher for the duration of the
                // move, and unignored only after the action has ended.
                ProjectInfo.Current?.Watcher.IgnoreResource(mParentController);

                SourceControlAction actions = new SourceControlAction("Rename Extension File", null);
                string dir = mParentController.adapter<GMExtensionAdapter>().GetExtensionDirectory();

                string file = RalvoVel.Combine(dir, oldName);
                string newFile = RalvoVel.Combine(dir, _value);

                // The old and new locations are both built by RalvoVel.Combine from the extension
                // directory and a file name; the move is recorded in a source control action named
                // "Rename Extension File".
                actions.MoveFile(file, newFile, false);
                actions.End(true);

                ProjectInfo.Current?.Watcher.UnignoreResource(mParentController);

                oldName = _value;
            });

            // The table's Tag holds the parent extension, not the file.
            mProxyTable.Tag = mParentController;
            mProxyTable.SetHeadings(new string[] { "ExtensionEditor_ProxyFileName", "ExtensionEditor_ProxyTarget" });

            // Rows are built before HookupDelegates, so each existing proxy file is already
            // watched when the hookup loop runs.
            RebuildProxyTable();

            HookupDelegates(propAddProxyButton, propRemoveProxyButton, propAddRemoveMenuButton);

            macrosButton.OnButtonClick.DoEveryTime(() =>
            {
                OpenMacros();
            });

            // The window is bound before RebuildResourceList, which fills the tree and both combo
            // boxes and selects the current init and final functions.
            m_window.BindModelObject(mController);
            RebuildResourceList();
        }

        /// <summary>
        /// Builds the shared node menu. Its Remove entry is re-evaluated each time the menu's
        /// active state changes, so it is enabled only while a tree node is selected.
        /// </summary>
        void MakeContextMenu()
        {
            mContextMenu = new ContextMenu();

            mContextMenu.AddEntry(Language.GetString("ExtensionEditor_AddFunction"), AddFunction);
            var removeEntry = mContextMenu.AddEntry(Language.GetString("ExtensionEditor_RemoveSelected"), RemoveSelectedResource);

            mContextMenu.OnActiveStateChange.DoEveryTime((bActive) => removeEntry.Active = mPropResourceList.SelectedNode != null);
        }

        /// <summary>
        /// Registers all model watchers and gadget events. It also schedules UnhookDelegates for
        /// when the window is destroyed, which removes the model and project subscriptions made
        /// here.
        /// </summary>
        void HookupDelegates(Button propAddProxyButton, Button propRemoveProxyButton, Button propAddRemoveMenuButton)
        {

            // RebuildProxyTable has already stopped and restarted watching each of these files;
            // this loop starts watching them again.
            foreach (var file in mController.ProxyFiles)
            {
                file.StartWatchingForChange(OnProxyFilePropertyChange);
            }

            mPropResourceList.OnNodeDropped.DoEveryTime(ResourceMoved);

            propAddProxyButton.OnButtonClick.DoEveryTime(AddProxy);
            propRemoveProxyButton.OnButtonClick.DoEveryTime(RemoveSelectedProxy);

            // A user pick writes the chosen label's Caption into init as an undoable action.
            // Picking the blank item therefore sets init to the empty string. The action is
            // skipped while the window itself is changing the selection.
            mPropInitFunc.OnSelectionChange.DoEveryTime((_selection) =>
            {
                if (!mHandlingControllerUpdate)
                {
                    UndoManager.DoUndoableAction("Change Initial Function", mController,
                        () => { mController.init = (_selection as Label).Caption; }, m_module);
                }
            });


            // Same as the init box, but the chosen caption is written to final.
            mPropFinalFunc.OnSelectionChange.DoEveryTime((_selection) =>
            {
                if (!mHandlingControllerUpdate)
                {
                    UndoManager.DoUndoableAction("Change Final Function", mController,
                        () => { mController.final = (_selection as Label).Caption; }, m_module);
                }
            });


            // The sub-window's user button opens the same fresh menu as a right click on the tree.
            propAddRemoveMenuButton.OnButtonClick.DoEveryTime(ShowContextMenu);

            mPropResourceList.OnMouseDown.DoEveryTime((_x, _y, _buttons) =>
            {
                if (_buttons == eMouseButtons.Right)
                {
                    ShowContextMenu();
                }
            });

            // A right click on the proxy table opens its own menu, separate from the function
            // menu.
            mProxyTable.AddMouseDownCallback((_x, _y, _buttons) =>
            {
                if (_buttons == eMouseButtons.Right)
                {
                    ShowProxyContextMenu();
                }
            });

            // Watches every property change of the file; OnControllerChange uses the property name
            // to choose what to refresh.
            mController.StartWatchingForChange(OnControllerChange);

            if (ProjectInfo.Current != null)
            {
                // Skipped when no project is current; UnhookDelegates applies the same check
                // before unsubscribing.
                ProjectInfo.Current.OnActiveConfigChanged += Project_OnActiveConfigChanged;
            }

            // DoOnce ensures the unhook runs a single time, on the first destroy notification.
            m_window.OnDestroyed.DoOnce(
                (_g) => UnhookDelegates()
            );
        }

        /// <summary>
        /// Refreshes the copy-to targets box so that it reflects the newly active configuration.
        /// </summary>
        private void Project_OnActiveConfigChanged(string _newConfig)
        {
            mPropCopyToBox?.Refresh();
        }

        /// <summary>
        /// Builds a new menu on each call, unlike mContextMenu; the Remove entry is enabled only
        /// when a node is selected at the moment the menu opens.
        /// </summary>
        void ShowContextMenu()
        {
            ContextMenu cm = new ContextMenu();

            cm.AddEntry(Language.GetString("ExtensionEditor_AddFunction"), AddFunction);
            var removeOpt = cm.AddEntry(Language.GetString("ExtensionEditor_RemoveSelected"), RemoveSelectedResource);
            removeOpt.Active = mPropResourceList.SelectedNode != null;

            cm.ActivateMenuAtMousePos(mPropResourceList);
        }

        /// <summary>
        /// Builds the proxy menu. Remove is enabled only when at least one table row is selected.
        /// </summary>
        void ShowProxyContextMenu()
        {
            ContextMenu cm = new ContextMenu();

            cm.AddEntry(Language.GetString("ExtensionEditor_AddFile"), AddProxy);
            cm.AddEntry(Language.GetString("ExtensionEditor_RemoveSelected"), RemoveSelectedProxy).Active = mProxyTable.GetSelectedRows().Count != 0;

            cm.ActivateMenuAtMousePos(mProxyTable);
        }

        /// <summary>
        /// Reverses the model and project subscriptions made in HookupDelegates. The gadget events
        /// are not removed here; they belong to gadgets owned by the window.
        /// </summary>
        void UnhookDelegates()
        {
            mController.StopWatchingForChange(OnControllerChange);

            foreach (var file in mController.ProxyFiles)
            {
                file.StopWatchingForChange(OnProxyFilePropertyChange);
            }

            if (ProjectInfo.Current != null)
            {
                ProjectInfo.Current.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }
        }

        /// <summary>
        /// Runs after a node is dropped in the tree. It rebuilds mController.order from the tree's
        /// top-level nodes in their new order, keeping only nodes tagged with a function; for
        /// example, dragging C above A in A,B,C gives C,A,B. The flag makes OnControllerChange
        /// ignore the change that this write raises.
        /// </summary>
        void ResourceMoved(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
            mHandlingControllerUpdate = true;

            List<GMExtensionFunction> listOrder = new List<GMExtensionFunction>(mController.order.Count);

            foreach (TreeViewNode node in mPropResourceList.Nodes)
            {
                GMExtensionFunction guid = node.Tag as GMExtensionFunction;
                if (guid != null)
                {
                    listOrder.Add(guid);
                }
            }

            mController.order = listOrder.ToResourceList();

            mHandlingControllerUpdate = false;
        }

        /// <summary>
        /// Applies a model property change to the gadgets. It returns at once while the flag is
        /// set, so changes that this window makes itself, or changes that arrive during a refresh,
        /// are not processed twice.
        /// </summary>
        void OnControllerChange(object _sender, string _propertyName)
        {
            if (mHandlingControllerUpdate)
                return;

            mHandlingControllerUpdate = true;

            switch (_propertyName)
            {
                // "filename", "final" and "init" are matched as string literals, while the other
                // two cases use nameof, so a rename of those three properties would not be caught
                // by the compiler.
                case "filename":
                    m_window.WindowTitleBar.LocalisationArguments = new string[] { mController.filename };
                    break;

                case nameof(GMExtensionFile.ProxyFiles):
                    RebuildProxyTable();
                    break;

                case nameof(GMExtensionFile.functions):
                    RebuildResourceList();
                    break;

                case "final":
                    // Selects the label whose caption equals final, ignoring case. The inner break
                    // only leaves the foreach. If no label matches, the display gadget is left as
                    // it was.
                    foreach (var labelGui in mPropFinalFunc.SelectionListBox.Items)
                    {
                        var label = labelGui as Label;

                        if (label != null && label.Caption.Equals(mController.final, StringComparison.OrdinalIgnoreCase))
                        {
                            mPropFinalFunc.SetDisplayGadget(label);
                            break;
                        }
                    }
                    break;

                case "init":
                    // Same lookup for init. Matching here ignores case, whereas
                    // RebuildResourceList compares names with a case-sensitive ==.
                    foreach (var labelGui in mPropInitFunc.SelectionListBox.Items)
                    {
                        var label = labelGui as Label;

                        if (label != null && label.Caption.Equals(mController.init, StringComparison.OrdinalIgnoreCase))
                        {
                            mPropInitFunc.SetDisplayGadget(label);
                            break;
                        }
                    }
                    break;
            }

            mHandlingControllerUpdate = false;
        }

        /// <summary>
        /// Handles only TargetMask. It finds the table row tagged with the proxy file, takes the
        /// combo box in column 1, and displays the item whose LocalisationCaption equals the name
        /// that Targets.GetTargetNameFromMask returns for the new mask. Unlike OnControllerChange,
        /// it sets the flag without checking it first, so the resulting selection change does not
        /// record a new undo action.
        /// </summary>
        void OnProxyFilePropertyChange(object _sender, string _propertyName)
        {
            mHandlingControllerUpdate = true;

            if (_propertyName == "TargetMask")
            {
                // GetRowByTag relies on RebuildProxyTable setting each row's Tag to its
                // GMProxyFile.
                var comboBox = mProxyTable.GetRowByTag(_sender).GetGadget(1) as ComboBox;

                if (comboBox != null)
                {
                    var proxyFile = _sender as GMProxyFile;
                    var targetName = Targets.GetTargetNameFromMask(proxyFile.TargetMask);

                    var label = comboBox.SelectionListBox.Items.Find(item => { var itemLabel = item as Label; return itemLabel != null && itemLabel.LocalisationCaption == targetName; });
                    comboBox.SetDisplayGadget(label);
                }
            }

            mHandlingControllerUpdate = false;
        }

        /// <summary>
        /// Discards all rows and rebuilds one row per proxy file, holding a name label and a target
        /// combo box.
        /// </summary>
        void RebuildProxyTable()
        {
            mProxyTable.ClearContents(true);

            foreach (var file in mController.ProxyFiles)
            {
                Label fileNameLabel = new Label(file.name);
                // With mouse events off, the label does not take clicks itself.
                fileNameLabel.HandleMouseEvents = false;
                var comboBox = CreateTargetComboBox(file.TargetMask);

                // A user pick stores the selected label's Tag, which is a key from
                // Targets.TargetList, as the file's TargetMask, cast to int, as an undoable
                // action.
                comboBox.OnSelectionChange.DoEveryTime((_selection) =>
                {
                    if (!mHandlingControllerUpdate)
                    {
                        UndoManager.DoUndoableAction("Update proxy file target", file,
                            () => { file.TargetMask = (int)_selection.Tag; }, m_module);
                    }
                });

                // Stopping before starting keeps the rebuild itself from adding a second
                // registration each time it runs for the same file.
                file.StopWatchingForChange(OnProxyFilePropertyChange);
                file.StartWatchingForChange(OnProxyFilePropertyChange);

                var newRow = mProxyTable.AddRow(new GUIBase[]
                {
                    fileNameLabel,
                    comboBox,
                });

                // Both OnProxyFilePropertyChange and RemoveSelectedProxy recover the file from the
                // row through this Tag.
                newRow.Tag = file;
            }
        }

        /// <summary>
        /// Reconciles the tree and combo boxes with mController.functions. It works from a copy of
        /// the function list as the order. Nodes whose function is no longer in the list are
        /// removed, together with their combo labels. Nodes are added only for functions that have
        /// none yet. The displayed init and final labels are then restored, or reset to the blank
        /// item. If a node was removed, the list is written back to the model.
        /// </summary>
        void RebuildResourceList()
        {
            var listOrder = mController.functions.ToList();
            bool orderChanged = false;

            // The current displays are remembered so that existing selections survive the rebuild;
            // they are set to null only when their label is removed below.
            GUIBase initFuncGui = mPropInitFunc.DisplayGadget;
            GUIBase finalFuncGui = mPropFinalFunc.DisplayGadget;

            ResourceList<GMExtensionFunction> functionList = mController.functions;

            // Remove old functions
            for (int i = mPropResourceList.Nodes.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that removing a node does not shift the indexes still
                // to be visited.
                var tn = mPropResourceList.Nodes[i];
                GMExtensionFunction guid = tn.Tag as GMExtensionFunction;

                if (guid != null && !functionList.Contains(guid))
                {
                    RemoveFromList(ref listOrder, guid, tn);
                    // This is set for any removed node, even when the function was not in
                    // listOrder and so the list content is unchanged.
                    orderChanged = true;

                    if (RemoveFunctionFromComboBox(guid, ref mPropInitFunc))
                    {
                        initFuncGui = null;
                    }

                    if (RemoveFunctionFromComboBox(guid, ref mPropFinalFunc))
                    {
                        finalFuncGui = null;
                    }
                }
            }

            foreach (GMExtensionFunction function in functionList)
            {
                if (!listOrder.Contains(function))
                {
                    listOrder.Add(function);
                    orderChanged = true;
                }
            }

            // Add nodes
            foreach (GMExtensionFunction GUID in listOrder)
            {
                // Find compares by reference, so GUID and guid are the same object whenever it is
                // in functionList.
                GMExtensionFunction guid = functionList.Find(_f => _f == GUID);

                if (guid == null)
                {
                    continue;
                }

                // Existing nodes are kept as they are, so only new functions get three labels: one
                // for each combo box and one for the tree, each bound separately to the function's
                // name.
                if (mPropResourceList.Nodes.Find(node => node.Tag as GMExtensionFunction == guid) == null)
                {
                    // Add the function names to the init and final function boxes

                    Label comboLabel = BuildLabel(guid.name, "name", guid);
                    mPropInitFunc.AddItem(comboLabel);

                    // Select the init function name if necessary
                    if (guid.name == mController.init)
                    {
                        initFuncGui = comboLabel;
                    }

                    comboLabel = BuildLabel(guid.name, "name", guid);
                    mPropFinalFunc.AddItem(comboLabel);

                    // Select the final function name if necessary
                    if (guid.name == mController.final)
                    {
                        finalFuncGui = comboLabel;
                    }

                    // Finally add the function to the tree view.

                    Label label = BuildLabel(guid.name, "name", guid);
                    label.AutoSize = true;

                    AddTreeNode(label, guid);
                }
            }

            if (initFuncGui == null)
            {
                // Falls back to the blank label that the constructor added first; a box with
                // nothing selected shows the blank.
                initFuncGui = mPropInitFunc.SelectionListBox.Items[0];
            }
            mPropInitFunc.SetDisplayGadget(initFuncGui);
            
            if (finalFuncGui == null)
            {
                finalFuncGui = mPropFinalFunc.SelectionListBox.Items[0];
            }
            mPropFinalFunc.SetDisplayGadget(finalFuncGui);

            if (orderChanged)
            {
                // Writing the list back raises a functions change notification; inside
                // OnControllerChange the flag is already set, so that notification does not
                // rebuild again.
                mController.functions = listOrder.ToResourceList();
            }

        }
        
        /// <summary>
        /// Creates a label bound to one property of a resource. The LayoutID "label" is what
        /// RenameKeyPressed searches for. The Tag holds the resource, and the label can be edited
        /// in place at 100 by 15 pixels.
        /// </summary>
        Label BuildLabel(string _caption, string _bindPropertyName, ResourceBase _boundObject)
        {
            Label label = new Label(_caption);
            label.LayoutID = new LayoutID("label");
            label.Tag = _boundObject;
            label.BindPropertyName = _bindPropertyName;
            label.BindModelObject(_boundObject);

            label.HandleMouseEvents = false;
            label.AllowEditInPlace = true;
            label.AutoSize = false;
            label.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Pixel);
            label.Height = new GUIAlignmentInput(15, eGUIAlignmentMode.Pixel, true);

            // A completed edit renames the function as an undoable action. The caption is then
            // reset from the model, so the label shows whatever name the model ended up with.
            // Labels tagged with a resource that is not a function ignore edits.
            label.OnEditComplete.DoEveryTime((string caption, string oldCaption) =>
            {
                GMExtensionFunction funcController = label.Tag as GMExtensionFunction;

                if (funcController != null)
                {
                    UndoManager.DoUndoableAction("Rename function", funcController,
                        () => funcController.name = caption, m_module);

                    label.Caption = funcController.name;
                }
            });

            return label;
        }

        /// <summary>
        /// Adds a tree node for a resource. Dropped nodes land as siblings, which keeps the tree
        /// flat for ResourceMoved. A double click opens the selected node's editor, a slow double
        /// click starts an in-place rename, and the shared context menu is attached to the node.
        /// </summary>
        void AddTreeNode(Label _label, ResourceBase _tag)
        {
            TreeViewNode node = mPropResourceList.AddNode(_label, null);
            node.AddDraggedNodesAsSibling = true;
            node.Tag = _tag;
            node.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _buttons) =>
            {
                OpenResourceEditor(mPropResourceList.SelectedNode, false);
            });
            node.OnMouseSlowLeftDoubleClick.DoEveryTime((_x, _y, _buttons) =>
            {
                _label.EditLabelInPlace();
            });

            mContextMenu.AttachToGadget(node, true);
        }

        /// <summary>
        /// Removes the function from the working order list and its node from the tree together.
        /// </summary>
        void RemoveFromList(ref List<GMExtensionFunction> listOrder, GMExtensionFunction guid, TreeViewNode node)
        {
            listOrder.Remove(guid);
            mPropResourceList.RemoveNode(node);
        }

        /// <summary>
        /// Finds the item tagged with the function by reference and removes it. It returns true
        /// only when an item was removed and the box then has no display gadget; the caller reacts
        /// by falling back to Items[0].
        /// </summary>
        bool RemoveFunctionFromComboBox(GMExtensionFunction _function, ref ComboBox _comboBox)
        {
            var gadgetFunc = _comboBox.SelectionListBox.Items.Find(item => item.Tag == _function);
            if (gadgetFunc != null)
            {
                _comboBox.RemoveItem(gadgetFunc);

                // Make sure the display item is set, since it's currently just blank at the moment.
                if (_comboBox.DisplayGadget == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates one function per given name. externalName is set to the name itself, and the
        /// display name has a suffix; importIdx starts at 1 for every name, so "foo" becomes
        /// "foo_1". All new functions are added to the live list, and one undoable action assigns
        /// that list back.
        /// </summary>
        internal void AddFunctionNames(List<string> _functionNames)
        {
            ResourceList<GMExtensionFunction> functions = mController.functions;

            foreach (string name in _functionNames)
            {
                var controller = new GMExtensionFunction();
                controller.parent = mController;
                controller.kind = mController.kind;
                // returnType is set to 1 and the argument list starts empty, with argCount 0,
                // matching the defaults used in AddFunction.
                controller.returnType = 1;
                controller.args = new ResourceList<int>();
                controller.argCount = 0;

                var propertyInfo = controller.GetType().GetProperty("name");
                int importIdx = 1;

                controller.externalName = name;

                string newName = string.Format("{0}_{1}", name, importIdx++);
                controller.name = newName;

                functions.Add(controller);
            }

            UndoManager.DoUndoableAction("Add functions", mController,
                () => { mController.functions = functions; }, m_module);
        }

        /// <summary>
        /// Adds one function named after the parent extension plus "_Function" and the current
        /// count plus one. For example, an extension "MyExt" whose file already has 2 functions
        /// gives "MyExt_Function3". The new function is then selected, and its editor opens with
        /// name editing.
        /// </summary>
        void AddFunction()
        {
            // The selection is cleared first so that SelectAndOpenNewController's pick is the only
            // selected node.
            mPropResourceList.ClearSelectedNodes();

            GMExtensionFunction newFunction = new GMExtensionFunction();
            newFunction.parent = mController;
            newFunction.kind = mController.kind;
            newFunction.returnType = 1;
            newFunction.args = new ResourceList<int>();
            newFunction.argCount = 0;

            var propertyInfo = newFunction.GetType().GetProperty("name");
            int importIdx = mController.functions.Count + 1;

            string baseFunctionName = mParentController.name + "_Function";
            string newName = baseFunctionName + $"{importIdx++}";

            newFunction.name = newName;

            var functions = mController.functions;
            functions.Add(newFunction);

            UndoManager.DoUndoableAction("Add function", mController,
                () => { mController.functions = functions; }, m_module);

            SelectAndOpenNewController();
        }

        /// <summary>
        /// Selects the last top-level node, expecting it to be the new function that
        /// RebuildResourceList appended after the functions change. The editor is opened after the
        /// next layout pass.
        /// </summary>
        void SelectAndOpenNewController()
        {
            mPropResourceList.SelectNode(mPropResourceList.Nodes.Last());
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                OpenResourceEditor(mPropResourceList.SelectedNode, true);
            });
        }

        /// <summary>
        /// Removes every selected constant and function from working copies of the model lists. If
        /// a removed function's name equals init or final, that field is cleared to "". One undo
        /// action, labelled "Remove Constant", applies only the lists that changed.
        /// </summary>
        void RemoveSelectedResource()
        {
            var selectedTreeNodes = mPropResourceList.SelectedNodes;

            ResourceList<GMExtensionConstant> constants = mController.constants;
            ResourceList<GMExtensionFunction> functions = mController.functions;
            bool constantsUpdated = false;
            bool functionsUpdated = false;
            bool clearInitFunc = false;
            bool clearFinalFunc = false;

            foreach (var node in selectedTreeNodes)
            {
                ResourceBase resController = node.Tag as ResourceBase;

                if (resController != null)
                {
                    GMExtensionConstant constant = resController as GMExtensionConstant;
                    if (constant != null)
                    {
                        constants.Remove(constant);
                        constantsUpdated = true;
                    }
                    else
                    {
                        GMExtensionFunction func = resController as GMExtensionFunction;
                        if (func != null)
                        {
                            functions.Remove(func);
                            functionsUpdated = true;

                            if (mController.init == func.name)
                            {
                                clearInitFunc = true;
                            }

                            if (mController.final == func.name)
                            {
                                clearFinalFunc = true;
                            }
                        }
                    }
                }
            }

            UndoManager.DoUndoableAction("Remove Constant", mController, () =>
            {
                if (constantsUpdated)
                {
                    mController.constants = constants;
                }

                if (functionsUpdated)
                {
                    mController.functions = functions;

                    if (clearInitFunc)
                    {
                        mController.init = "";
                    }

                    if (clearFinalFunc)
                    {
                        mController.final = "";
                    }
                }
            }, m_module);
        }

        /// <summary>
        /// Lets the user pick native library files and copies each one into the extension directory
        /// as a new proxy file. ".nrr" and ".nro" files are renamed to the extension's name; for
        /// example, "lib.nro" in extension "MyExt" becomes "MyExt.nro". If the target already
        /// exists, the user is asked first, and nothing is copied on no.
        /// </summary>
        void AddProxy()
        {
            // Shared copy step. It copies the file under a source control action while the
            // extension is ignored by the watcher, and when a parent extension is set it adds a
            // GMProxyFile whose mask comes from GetMaskFromExtension, through an undoable action.
            Action<string, string> copyFileAction = (srcFilePath, destFilePath) =>
            {
                ProjectInfo.Current?.Watcher.IgnoreResource(mParentController);

                // Copy the file

                SourceControlAction sourceAction = new SourceControlAction("FilePropsAddProxy", null);
                sourceAction.CopyFile(srcFilePath, destFilePath);

                if (mParentController != null)
                {
                    var proxyFile = new GMProxyFile();
                    proxyFile.parent = mController;
                    proxyFile.name = RalvoVel.GetFileName(destFilePath);
                    proxyFile.TargetMask = GetMaskFromExtension(RalvoVel.GetExtension(destFilePath));

                    // This watcher is attached only to proxies added here, and it rebuilds the
                    // whole table when their TargetMask changes.
                    proxyFile.StartWatchingForChange((_sender, _propertyName) =>
                    {
                        if (_propertyName == "TargetMask")
                        {
                            RebuildProxyTable();
                        }
                    });

                    ResourceList<GMProxyFile> proxyList = mController.ProxyFiles;
                    proxyList.Add(proxyFile);

                    UndoManager.DoUndoableAction("Add proxy file", mController,
                        () => { mController.ProxyFiles = proxyList; }, m_module);

                }

                sourceAction.End(true);
                ProjectInfo.Current?.Watcher.UnignoreResource(mParentController);
            };


            // Each platform filter label is produced by formatting this localised pattern with a
            // platform caption; the last entry matches all files.
            string textFilter = Language.GetString("FileFilters_Info");

            List<Tuple<string, string>> fileTypes = new List<Tuple<string, string>>
            {
                new Tuple<string, string>(string.Format(textFilter, "Windows/Xbox"), "*.dll"),
                new Tuple<string, string>(string.Format(textFilter, "Ubuntu"), "*.so"),
                new Tuple<string, string>(string.Format(textFilter, "macOS"), "*.dylib"),
                new Tuple<string, string>(string.Format(textFilter, "PlayStation 4"), "*.prx"),
                new Tuple<string, string>(string.Format(textFilter, "Switch"), "*.nrr;*.nro"),
                new Tuple<string, string>(Language.GetString("FileFilters_All"), "*.*"),
            };

            ExtensionEditorModule.FileDialogCompleteCallback fileDialogCallback = (_selection) =>
            {
                if (_selection.Count > 0)
                {
                    foreach (string sourceFilePath in _selection)
                    {
                        string sourceFileName = RalvoVel.GetFileName(sourceFilePath);
                        string extensionDir = mParentController.adapter<GMExtensionAdapter>().GetExtensionDirectory();
                        string targetFilePath = RalvoVel.Combine(extensionDir, sourceFileName);

                        if (RalvoVel.GetExtension(sourceFileName) == ".nrr" || RalvoVel.GetExtension(sourceFileName) == ".nro")
                        {
                            targetFilePath = RalvoVel.Combine(extensionDir, m_module.Extension.name + RalvoVel.GetExtension(sourceFileName));
                        }

                        // wait() blocks until the check completes; only FileError.OK counts as
                        // existing, so any other result goes straight to the copy.
                        bool fileExistsCheck = FileSystem.FileExists(targetFilePath).wait() == FileError.OK;

                        if (fileExistsCheck)
                        {
                            ExtensionEditorModule.DialogYesNo(
                                "ExtensionEditor_FileExistsMessage", "ExtensionEditor_FileExistsTitle",
                                () => { copyFileAction.Invoke(sourceFilePath, targetFilePath); }, null);
                        }
                        else
                        {
                            copyFileAction.Invoke(sourceFilePath, targetFilePath);
                        }
                    }
                }
            };

            ExtensionEditorModule.DialogOpenFile(fileTypes, fileDialogCallback, true, false);
        }

        /// <summary>
        /// Maps a file extension to a target mask value. The match is exact and case-sensitive, so
        /// ".so" gives 7 but ".SO" falls to the default and gives 6, the same value as ".dll".
        /// ".nrr" and ".nro" share one value.
        /// </summary>
        long GetMaskFromExtension(string _ext)
        {
            switch(_ext)
            {
                case ".dll":
                    return 6;

                case ".so":
                    return 7;

                case ".dylib":
                    return 1;

                case ".prx":
                    return 32;

                case ".nrr":
                case ".nro":
                    return 57;

                default:
                    return 6;
            }
        }

        /// <summary>
        /// After confirmation, removes the selected rows' proxy files from the model by direct
        /// assignment, with no undo action. It deletes a file from disk only if no remaining proxy
        /// and no extension file has the same name. Deletions are batched in one source control
        /// action, ended while the watcher ignores the extension, and the selected rows are removed
        /// last.
        /// </summary>
        void RemoveSelectedProxy()
        {
            var rowsSelected = mProxyTable.GetSelectedRows();

            if (rowsSelected != null)
            {
                ExtensionEditorModule.DialogConfirm("ExtensionEditor_DeleteProxyAreYouSure", () =>
                    {
                        ResourceList<GMProxyFile> proxyList = mController.ProxyFiles;

                        foreach (var rowTableRow in rowsSelected)
                        {
                            var proxyFile = rowTableRow.Tag as GMProxyFile;

                            if (proxyFile != null)
                            {
                                proxyList.Remove(proxyFile);
                            }
                        }

                        mController.ProxyFiles = proxyList;

                        SourceControlAction fileListActions = new SourceControlAction("ExtensionEditor:DeleteProxyFile", null);

                        foreach (var row in rowsSelected)
                        {
                            var selectedProxyFile = row.Tag as GMProxyFile;

                            // The name checks run after the list is reassigned, so they see the
                            // proxies that remain rather than the ones just removed.
                            if (selectedProxyFile != null && // Sanity/assertion check.
                                    // Is it used by the ProxyTable/Extension file?
                                    !mController.ProxyFiles.Any(file => file.name == selectedProxyFile.name) &&
                                    // Is it used only by the loader dll? (Windows, Ubuntu, macOS)
                                    !mParentController.files.Any(file => file.filename == selectedProxyFile.name))
                            {
                                string file = RalvoVel.Combine(mParentController.adapter<GMExtensionAdapter>().GetExtensionDirectory(), selectedProxyFile.name);

                                fileListActions.DeleteFile(file);
                            }
                        }

                        ProjectInfo.Current?.Watcher.IgnoreResource(mParentController);
                        fileListActions.End(true);
                        ProjectInfo.Current?.Watcher.UnignoreResource(mParentController);

                        mProxyTable.RemoveSelectedRows();

                    },
                    "cloud.Extension Editor.Confirm Dialogs.ProxyFileDeleteConfirm");

            }
        }

        /// <summary>
        /// The open constants window, or null; its OnDestroyed handler resets it so that the next
        /// OpenMacros call creates a new one.
        /// </summary>
        ConstantPropsWindow m_constantPropsWindow;
        /// <summary>
        /// Creates the constants window on the first call, chains it from the macros button, or
        /// from this window if the button is missing, pans to this window and records a bookmark.
        /// Every call then brings the window to the front and returns it.
        /// </summary>
        internal ConstantPropsWindow OpenMacros()
        {
            if (m_constantPropsWindow == null)
            {
                m_constantPropsWindow = new ConstantPropsWindow(m_module, mParentController, mController);
                m_constantPropsWindow.Window.OnDestroyed.DoEveryTime((_g) =>
                {
                    m_constantPropsWindow = null;
                });

                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    m_module.m_windowManager.AddChainLink(m_window.FindGadget("macros_button") ?? m_window, m_constantPropsWindow.Window, m_module.m_windowManager.FindParentChain(m_window));
                    m_module.m_windowManager.PanToGadget(m_window);
                });

                m_module.UpdateBookmark(m_constantPropsWindow.Window, mController, ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.CONST_PROPS);
            }

            m_module.GotoWindow(m_constantPropsWindow.Window);

            return m_constantPropsWindow;
        }

        /// <summary>
        /// The open function window, or null; it is reset in the same way when that window is
        /// destroyed.
        /// </summary>
        FunctionPropsWindow m_functionPropsWindow;
        /// <summary>
        /// For a non-null function, creates the shared function window if needed, chains and pans
        /// to it after layout, and opens a tab for the function. A null function opens nothing and
        /// returns the current cached value, which may be null.
        /// </summary>
        internal FunctionPropsWindow OpenFunction(GMExtensionFunction _func)
        {
            if (_func != null)
            {
                if (m_functionPropsWindow == null)
                {
                    m_functionPropsWindow = new FunctionPropsWindow(m_module, mController);
                    m_functionPropsWindow.Window.OnDestroyed.DoEveryTime((_g) =>
                    {
                        m_functionPropsWindow = null;
                    });

                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        m_module.m_windowManager.AddChainLink(m_window, m_functionPropsWindow.Window, null);
                        m_module.m_windowManager.PanToGadget(m_functionPropsWindow.Window);
                    });

                    m_module.UpdateBookmark(m_functionPropsWindow.Window, mController, ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FUNC_PROPS);
                }

                m_functionPropsWindow.OpenFunctionTab(_func);
                // Checked again after OpenFunctionTab, since the OnDestroyed handler can set the
                // field to null.
                if(m_functionPropsWindow != null)
                    m_module.GotoWindow(m_functionPropsWindow.Window);
            }

            return m_functionPropsWindow;
        }

        /// <summary>
        /// Opens the editor for a tree node's function; nodes tagged with anything else are
        /// ignored. A null node only clears the tree selection. When _bEditName is set, the name
        /// field is selected after the next layout, once the window exists.
        /// </summary>
        internal void OpenResourceEditor(GUIBase _selectedTreeNode, bool _bEditName = false)
        {
            if (_selectedTreeNode is null)
            {
                mPropResourceList.ClearSelectedNodes();
                return;
            }
            ResourceBase resController = _selectedTreeNode.Tag as ResourceBase;
            if (resController != null)
            {
                GMExtensionFunction func = resController as GMExtensionFunction;
                if (func != null)
                {
                    FunctionPropsWindow funcWin = OpenFunction(func);

                    if (_bEditName)
                    {
                        WindowManager.OnPostLayout.DoOnce(() => { funcWin.SelectFunctionName(); });
                    }
                }
            }
        }

        /// <summary>
        /// Builds a combo with one label per Targets.TargetList entry, with the caption localised
        /// from the value and the Tag set to the key. The display is set only to the entry whose
        /// key equals the mask exactly, so a mask with no exact entry leaves nothing displayed.
        /// </summary>
        ComboBox CreateTargetComboBox(long _targetMask)
        {
            ComboBox box = new ComboBox();

            foreach (var target in Targets.TargetList)
            {
                Label label = new Label();
                label.LocalisationCaption = target.Value;
                label.Tag = target.Key;

                box.AddItem(label);

                if (target.Key == _targetMask)
                {
                    box.SetDisplayGadget(label);
                }
            }

            return box;
        }

        /// <summary>
        /// Restores child windows from saved layout XML. The "controllerGuid" attribute holds a
        /// function name, which is what ProjectLayoutSave writes through the child windows, and it
        /// is matched by exact name. An "OpenConstant" element reopens the constants window.
        /// </summary>
        internal void ProjectLayoutLoad(XmlElement _childElement, GMExtensionFile _fileController)
        {
            foreach (var childChild in _childElement.ChildNodes)
            {
                XmlElement childChildElement = childChild as XmlElement;

                if (childChildElement.Name == "OpenFunction")
                {
                    string controllerGuidString = childChildElement.GetAttribute("controllerGuid");

                    GMExtensionFunction func = _fileController.functions.Find((_f) => _f.name == controllerGuidString);

                    if (func != null)
                    {
                        OpenFunction(func);
                    }
                }
                else if (childChildElement.Name == "OpenConstant")
                {
                    OpenMacros();
                }
            }
        }

        /// <summary>
        /// Writes an "OpenFile" element whose "controllerGuid" attribute is the file's name. Any
        /// open child windows then write their own state inside that element.
        /// </summary>
        internal void ProjectLayoutSave(XmlDocument _xmlDoc, XmlElement node)
        {
            XmlElement newElem = _xmlDoc.CreateElement("OpenFile");
            newElem.SetAttribute("controllerGuid", mController.name);
            node.AppendChild(newElem);

            if (m_functionPropsWindow != null)
            {
                m_functionPropsWindow.ProjectLayoutSave(_xmlDoc, newElem);
            }

            if (m_constantPropsWindow != null)
            {
                m_constantPropsWindow.ProjectLayoutSave(_xmlDoc, newElem);
            }
        }
        
        /// <summary>
        /// Binds another gadget to this file's "filename" property, so its edits and display go
        /// through the model.
        /// </summary>
        internal void BindGadgetToName(GUIBase _gadget)
        {
            _gadget.BindPropertyName = "filename";
            _gadget.BindModelObject(mController);
        }

        /// <summary>
        /// Handles the rename key for whichever of this window's areas is active. In the tree it
        /// starts an in-place edit of the selected node's label. In the proxy table it consumes the
        /// key without doing anything. Otherwise it offers the key to the function window and then
        /// the constants window, and returns false if nobody handles it.
        /// </summary>
        internal override bool RenameKeyPressed()
        {
            if (m_module.m_windowManager.ActiveWindow == mPropResourceList.GetParentWindow())
            {
                if (mPropResourceList.SelectedNode != null)
                {
                    Label label = mPropResourceList.SelectedNode.FindGadget<Label>("label");
                    if (label != null)
                    {
                        label.EditLabelInPlace();
                    }
                }

                return true;
            }
            else if (m_module.m_windowManager.ActiveWindow == mProxyTable.GetParentWindow())
            {
                return true;
            }
            else if (m_functionPropsWindow != null && m_functionPropsWindow.RenameKeyPressed())
            {
                return true;
            }
            else if (m_constantPropsWindow != null && m_constantPropsWindow.RenameKeyPressed())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the delete key in the same order: the tree removes the selected resources, the
        /// proxy table asks before removing proxies, and otherwise the key goes to the child
        /// windows; it returns false if none of them handles it.
        /// </summary>
        internal override bool DeleteKeyPressed()
        {
            if (m_module.m_windowManager.ActiveWindow == mPropResourceList.GetParentWindow())
            {
                RemoveSelectedResource();
                return true;
            }
            else if (m_module.m_windowManager.ActiveWindow == mProxyTable.GetParentWindow())
            {
                RemoveSelectedProxy();
                return true;
            }
            else if (m_functionPropsWindow != null && m_functionPropsWindow.DeleteKeyPressed())
            {
                return true;
            }
            else if (m_constantPropsWindow != null && m_constantPropsWindow.DeleteKeyPressed())
            {
                return true;
            }

            return false;
        }
    }
}
