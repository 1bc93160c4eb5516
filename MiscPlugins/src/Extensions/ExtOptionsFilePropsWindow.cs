/*
 * Builds the property window for a single file option of an extension. It lays out the window from
 * a named layout, shows the file's name and on-disk size, and binds the window to the option
 * object. The class can add proxy library files beside the parent extension's file and build
 * labels and target combo boxes for function editing. It also writes and reads the open
 * sub-windows to and from the project layout XML. The option read from the gadget's Tag is shared
 * by every method that reads or binds the file's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    class ExtOptionsFilePropsWindow : BasePropsWindow
    {
        /// <summary>
        /// The extension that owns this file option; its hosted file path gives the folder that
        /// proxy files are copied into.
        /// </summary>
        private GMExtension m_parentController;
        /// <summary>
        /// The file option shown in this window, taken from the tree gadget's Tag; its value is
        /// used as the file name throughout.
        /// </summary>
        private GMExtensionOption m_controller;

        FunctionPropsWindow m_functionPropsWindow;
        ConstantPropsWindow m_constantPropsWindow;

        TargetsTableListBox m_propCopyToBox;

        bool m_handlingControllerUpdate = false;

        internal FunctionPropsWindow GetFunctionsWindow()
        {
            return m_functionPropsWindow;
        }

        internal ConstantPropsWindow GetConstantsWindow()
        {
            return m_constantPropsWindow;
        }

        /// <summary>
        /// Returns the option object itself rather than a separate identifier.
        /// </summary>
        public GMExtensionOption ControllerId
        {
            get { return m_controller; }
        }

        /// <summary>
        /// Constructer for the PropsPanel Object
        /// </summary>
        public ExtOptionsFilePropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController)
            : base(_module)
        {
            // Both casts use as, so an argument of another type leaves the field null.
            m_parentController = _parentController as GMExtension;
            m_controller = _gadget.Tag as GMExtensionOption;

            // The first gadget of the created layout is taken as the window.
            List<IGadget> newGadgets = (m_module as ExtensionEditorModule).m_windowManager.CreateLayout("ExtensionOptionFilePlatform");

            //We are interested in the first part of the list, which is the window itself
            m_window = newGadgets[0] as Window;

            //Assign the localisation arguments for the title of the window
            m_window.WindowTitleBar.LocalisationArguments = new string[1] { m_controller.value };

            //This will attach the file to the hierarchy in the left hand view as soon as the sheet has finished building the new file
            WindowManager.OnPostLayout.DoOnce(
                delegate ()
                {
                    (m_module as ExtensionEditorModule).m_windowManager.AddChainLink(_gadget, m_window, null);
                }
            );

            // Right click menu for platforms
            m_propCopyToBox = m_window.FindGadget<TargetsTableListBox>("extOptFilePropCopyToBox");

            // Make a context menu
            MakeContextMenu();

            // Build the resource list control
            RebuildResourceList();

            // Build the proxy list
            RebuildProxyTable();

            // Do the platform-specific crap
            Button AllButton = m_window.FindGadget<Button>("AllButton");
            // Either button may be absent from the layout, so each handler is attached only when
            // FindGadget returns a gadget.
            Button NoneButton = m_window.FindGadget<Button>("NoneButton");

            if (AllButton != null)
            {
                AllButton.OnButtonClick.DoEveryTime(delegate () { PlatformListCheckAll(true); });
            }

            if (NoneButton != null)
            {
                NoneButton.OnButtonClick.DoEveryTime(delegate () { PlatformListCheckAll(false); });
            }

            Label fileNameLabel = m_window.FindGadget<Label>("FileNameLabel");
            if (null != fileNameLabel)
            {
                fileNameLabel.Caption = m_controller.value;
            }

            // Runs after the file name label is filled, and its result arrives through a callback,
            // so the size caption may appear later.
            UpdateFileSizeLabel();

            // Binding comes last, once every gadget the constructor sets up already exists.
            this.m_window.BindModelObject(m_controller);
        }

        private void UpdateFileSizeLabel()
        {
            // The label is looked up once and captured by the success callback, so the callback
            // updates the same gadget whenever the size query finishes.
            var fileSizeLabel = m_window.FindGadget<Label>("FileSizeLabel");

            if (null != fileSizeLabel)
            {
                // The full path joins three parts: the project file's folder, the folder of the
                // option's hosted file path, and the file name stored in value.
                FileAPI.FileSystem.GetFileSize(
                        RalvoVel.Combine(
                            RalvoVel.GetDirectoryName(m_controller.project.pathToYYP),
                            RalvoVel.GetDirectoryName(m_controller.GetHostedFilePath()),
                            m_controller.value),
                            (object _result, object _userData) =>
                            {
                                // The result is a byte count in a long; dividing by 1024.0 gives
                                // kilobytes as a double. For example, 1,536 bytes gives 1.5.
                                double size = (long)_result / 1024.0;

                                // Only values strictly above 1024 KB switch to megabytes, so
                                // exactly 1024 KB still shows as "1024" KB. 3,145,728 bytes gives
                                // 3072 KB, then 3 MB.
                                if (size > 1024)
                                {
                                    size /= 1024;
                                    fileSizeLabel.LocalisationCaption = "IncludedFile_FileSizeMB";
                                }
                                else
                                {
                                    fileSizeLabel.LocalisationCaption = "IncludedFile_FileSizeKB";
                                }

                                // The format "0.##" keeps at most two decimals and drops trailing
                                // zeros, so 1.50 shows as "1.5" and 3.0 as "3".
                                fileSizeLabel.LocalisationArguments = new string[] { size.ToString("0.##") };
                            },
                            (global::Core.CoreOS.FileAPI.FileError _result, string _message, object _userData) =>
                            {
                                // On failure the label keeps its layout caption and only the
                                // message is logged.
                                Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, _message);
                            }
                        );
            }
        }

        private void PlatformListCheckAll(bool _bCheck)
        {
        }

        private void MakeContextMenu()
        {
        }

        /// <summary>
        /// The watch on the controller outlives the window unless it is removed, so removal is tied
        /// to the window's destroy event.
        /// </summary>
        private void HookupDelegates(Button propAddProxyButton, Button propRemoveProxyButton, Button propAddRemoveMenuButton)
        {
            // Because the gadget windows system is going to pass these events on to m_sheet.OnSwitchingToWindow etc. we must remove all these manually; they aren't automatically handled.
            m_controller.StartWatchingForChange(OnControllerChange);

            // Kill myself
            m_window.OnDestroyed.DoOnce(delegate (GUIBase _g)
            {
                // DoOnce makes sure the unhook runs once per window destruction.
                UnhookDelegates();
            }
            );
        }

        private void ShowContextMenu()
        {
        }

        private void ShowProxyContextMenu()
        {
        }

        private void UnhookDelegates()
        {
        }

        private void ResourceMoved(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
        }

        private void OnControllerChange(object _sender, string _propertyName)
        {
        }

        private void OnProxyFilePropertyChange(object _sender, string _propertyName)
        {
        }

        private void RebuildProxyTable()
        {
        }

        private void RebuildResourceList()
        {
        }

        private Label BuildLabel(string _caption, string _bindPropertyName, ResourceBase _boundObject)
        {
            // The caption set here is replaced by the bound property once binding takes effect.
            Label newLabel = new Label(_caption);

            newLabel.LayoutID = new LayoutID("label");
            newLabel.Tag = _boundObject;
            newLabel.BindPropertyName = _bindPropertyName;
            // Tag and binding use the same object, so the edit handler below can recover the bound
            // function from Tag.
            newLabel.BindModelObject(_boundObject);

            newLabel.HandleMouseEvents = false;
            newLabel.AllowEditInPlace = false;
            newLabel.AutoSize = false;
            newLabel.Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Pixel);
            newLabel.Height = new GUIAlignmentInput(15.0f, eGUIAlignmentMode.Pixel, true);
            // Renames are only acted on when the bound object is an extension function; edits on
            // labels bound to other resources change nothing in the model.
            newLabel.OnEditComplete.DoEveryTime(
                delegate (string caption, string oldCaption)
                {
                    GMExtensionFunction funcController = newLabel.Tag as GMExtensionFunction;
                    if (funcController != null)
                    {
                        // Wrapping the assignment in DoUndoableAction records it in the module's
                        // undo history under the name "Rename function".
                        UndoManager.DoUndoableAction("Rename function", funcController,
                            delegate
                            {
                                funcController.name = caption;
                            }, m_module as ExtensionEditorModule
                        );

                        // The caption is reset from the function's stored name, so the label shows
                        // whatever name the model ended up with.
                        newLabel.Caption = funcController.name;
                    }
                }
            );
            return newLabel;
        }

        private void AddTreeNode(Label _label, ResourceBase _tag)
        {
        }

        private void RemoveFromList(ref List<System.Guid> listOrder, Guid guid, TreeViewNode node)
        {
        }

        private bool RemoveFunctionFromComboBox(GMExtensionFunction _function, ref ComboBox _comboBox)
        {
            // Find returns the first item whose Tag matches the function, or null if none does.
            GUIBase toRemove = _comboBox.SelectionListBox.Items.Find(item => item.Tag == _function);

            if (toRemove != null)
            {
                _comboBox.RemoveItem(toRemove);

                // Returns true only when an item was removed and the combo box is left with no
                // display gadget. Not finding the function, or still having a display gadget,
                // returns false.
                if (_comboBox.DisplayGadget == null)
                {
                    return true;
                }
            }

            return false;
        }

        internal void AddFunctionNames(List<string> _functionNames)
        {
        }

        private void AddFunction()
        {
        }

        void SelectAndOpenNewController()
        {
        }

        private void RemoveSelectedResource()
        {
        }

        private void AddProxy()
        {
            // The localised filter text is used as a format string, with the platform name placed
            // into it for each filter entry.
            string sFileFilter = Language.GetString("FileFilters_Info");

            ExtensionEditorModule.DialogOpenFile(new List<Tuple<string, string>>() {
                                new Tuple<string, string>(string.Format(sFileFilter, "Windows/Xbox"), "*.dll"),
                                new Tuple<string, string>(string.Format(sFileFilter, "Ubuntu"), "*.so"),
                                new Tuple<string, string>(string.Format(sFileFilter, "macOS"), "*.dylib"),
                                new Tuple<string, string>(string.Format(sFileFilter, "PlayStation 4"), "*.prx"),
                                new Tuple<string, string>(string.Format(sFileFilter, "Switch"), "*.nrr;*.nro"),
                                new Tuple<string, string>(Language.GetString("FileFilters_All"), "*.*")
                            }, (_selection) =>
                            {
                                // Each selected file is handled separately. An empty selection
                                // does nothing.
                                if (0 < _selection.Count)
                                {
                                    foreach (string selection in _selection)
                                    {
                                        string filename = RalvoVel.GetFileName(selection);
                                        // Proxy files are placed in the folder of the parent
                                        // extension's hosted file, not this option's folder.
                                        string path = RalvoVel.GetDirectoryName(m_parentController.GetHostedFilePath());
                                        string file = RalvoVel.Combine(path, filename);

                                        // For .nrr and .nro files the target name is replaced by
                                        // the extension resource's name plus the original
                                        // extension. For example, a selected "lib.nro" in an
                                        // extension named "Ext" becomes "Ext.nro".
                                        if (RalvoVel.GetExtension(filename) == ".nrr" || RalvoVel.GetExtension(filename) == ".nro")
                                            file = RalvoVel.Combine(path, ((ResourceBase)m_module.Extension).name + RalvoVel.GetExtension(filename));

                                        // The existence check blocks on wait() until the file
                                        // system answers; only an OK result counts as the file
                                        // existing and triggers the overwrite prompt.
                                        if (FileSystem.FileExists(file).wait() == global::Core.CoreOS.FileAPI.FileError.OK)
                                        {
                                            // Dialog message is "The file exists, would you like for it to be overwritten"
                                            ExtensionEditorModule.DialogYesNo("ExtensionEditor_FileExistsMessage",/* Title:*/"ExtensionEditor_FileExistsTitle", /*Yes*/() =>
                                            {
                                            },/*No default*/ null);


                                        }
                                    }
                                }
                            }, true, false);
        }

        /// <summary>
        /// Maps a file extension to a target mask value. .nrr and .nro share one value, and any
        /// unlisted extension falls back to the same value as .dll.
        /// </summary>
        private long GetMaskFromExtension(string _ext)
        {
            switch (_ext)
            {
                case ".dll": return 6;
                case ".so": return 7;
                case ".dylib": return 1;
                case ".prx": return 32;
                case ".nrr":
                case ".nro": return 57;
                default: return 6;
            }
        }

        private void RemoveSelectedProxy()
        {
        }

        internal ConstantPropsWindow OpenMacros()
        {
            return null;
        }

        internal FunctionPropsWindow OpenFunction(System.Guid _funcId)
        {
            return null;
        }

        private FunctionPropsWindow OpenFunction(GMExtensionFunction _func)
        {
            return null;
        }

        internal void OpenResourceEditor(GUIBase _selectedTreeNode, bool _bEditName = false)
        {
        }

        private ComboBox CreateTargetComboBox(long _targetMask)
        {
            ComboBox newCombo = new ComboBox();

            // Adds one label per entry in the target list, using the entry's value as the
            // localisation key and its key as the Tag.
            foreach (var target in Targets.TargetList)
            {
                var newLabel = new Label();

                newLabel.LocalisationCaption = target.Value;
                newLabel.Tag = target.Key;
                newCombo.AddItem(newLabel);

                // A mask is selected only by exact equality with a key. If no key matches, the
                // combo box is left without a display gadget; if several match, the last one is
                // shown.
                if (_targetMask == target.Key)
                    newCombo.SetDisplayGadget(newLabel);
            }

            return newCombo;
        }

        // LAYOUT Save & Restore - Open all the dudes, put them in order and send layout
        internal void ProjectLayoutLoad(System.Xml.XmlElement _childElement, GMExtensionFile _fileController)
        {
            // Restores sub-windows from child elements written under an "OpenFile" element by
            // ProjectLayoutSave.
            System.Xml.XmlNodeList funcGuidList = _childElement.ChildNodes;

            foreach (object o in funcGuidList)
            {
                System.Xml.XmlElement funcGuidElement = o as System.Xml.XmlElement;
                if (funcGuidElement.Name == "OpenFunction")
                {
                    string controllerGuidString = funcGuidElement.GetAttribute("controllerGuid");
                    // Despite the attribute name, the stored string is matched against function
                    // names. The first function with that name is opened, and names with no match
                    // are skipped.
                    GMExtensionFunction find = _fileController.functions.Find(_f => _f.name == controllerGuidString);
                    if (find != null)
                        OpenFunction(find);
                }
                else if (funcGuidElement.Name == "OpenConstant")
                {
                    // Any "OpenConstant" element reopens the constants window.
                    OpenMacros();
                }
            }
        }

        internal void ProjectLayoutSave(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement node)
        {
            System.Xml.XmlElement childElement = _xmlDoc.CreateElement("OpenFile");
            // The option's name is written under the controllerGuid attribute, and the function
            // and constants windows then append their own state inside this element.
            childElement.SetAttribute("controllerGuid", m_controller.name);
            node.AppendChild(childElement);

            // Each sub-window is saved only if it has been opened, so the saved XML lists only the
            // windows that exist.
            if (m_functionPropsWindow != null)
                m_functionPropsWindow.ProjectLayoutSave(_xmlDoc, childElement);

            if (m_constantPropsWindow != null)
                m_constantPropsWindow.ProjectLayoutSave(_xmlDoc, childElement);
        }

        internal void BindGadgetToName(GUIBase _gadget)
        {
            // Binds to the option's value property, the same value used for the window title and
            // the file name label.
            _gadget.BindPropertyName = "value";
            _gadget.BindModelObject(m_controller);
        }

        internal override bool RenameKeyPressed()
        {
            return false;
        }

        internal override bool DeleteKeyPressed()
        {
            return false;
        }
    }
}
