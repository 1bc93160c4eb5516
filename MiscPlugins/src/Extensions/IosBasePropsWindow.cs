/*
 * Builds the iOS-style extension properties panel and keeps it in step with the GMExtension it
 * edits. It lists system and third-party frameworks in two editable tables, checks code-injection
 * text with HtmlAgilityPack, and copies source folders or zipped frameworks into the extension
 * directory through source-control actions. Every framework edit copies the current list, changes
 * the copy and assigns it back through UndoManager. OnControllerChanged then rebuilds the table
 * rows from the model. The m_handlingContollerChange flag stops the gadget events fired during
 * that rebuild from being saved again as new edits. Subclasses override the virtual properties to
 * point the same logic at other controller lists and folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.MiscPlugins.Build;
using System.Diagnostics;
using SolbeTec.User;
using HtmlAgilityPack;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    // holds all the bits common to tve's and ios's properties windows
    abstract class IosBasePropsWindow : BasePropsWindow
    {
        /// <summary>
        /// The GMExtension being edited: the framework lists are read from and written to its
        /// properties, and it is the resource the project watcher ignores while files are copied.
        /// </summary>
        protected GMExtension m_parentController;
        /// <summary>
        /// The extension's directory on disk, read once in the constructor; ExtSourceDir and
        /// ExtSourceFromMacDir are combined under it.
        /// </summary>
        private string m_extensionPath;
        private TableListBox m_propSystemFrameworks;
        private TableListBox m_propThirdPartyFrameworks;
        private MultiLineTextBox m_cocoaPodsTextBox;
        private TextBox m_addFrameworkText;

        /// <summary>
        /// Code-injection editor; each text change is parsed, and the first parse error is shown in
        /// m_codeinjectlabel.
        /// </summary>
        private MultiLineTextBox m_codeinjectbox;
        private Label m_codeinjectlabel;

        // required for hackery
        private bool m_handlingContollerChange;

        // TAKE CARE. We only have 1 undo action per framework type. THis allows us to undo lots of changes.
        // however, if we undo a framework change that has been carried out by something else then we revert
        // back to the state when we last hit save!! NOT to the state at when we last undid an action
        protected virtual ResourceList<GMExtensionFrameworkEntry> SystemFrameworkEntries
        {
            get { return m_parentController.iosSystemFrameworkEntries; }
            set { m_parentController.iosSystemFrameworkEntries = value; }
        }

        /// <summary>
        /// Must equal the property name that change notifications report for the system list, or
        /// OnControllerChanged will never resync the system table; an override must keep it paired
        /// with SystemFrameworkEntries.
        /// </summary>
        protected virtual string SystemFrameWorks_PropertyName { get { return "iosSystemFrameworkEntries"; } }

        protected virtual ResourceList<GMExtensionFrameworkEntry> ThirdPartyFrameworkEntries
        {
            get { return m_parentController.iosThirdPartyFrameworkEntries; }
            set { m_parentController.iosThirdPartyFrameworkEntries = value; }
        }
        /// <summary>
        /// Same pairing rule as SystemFrameWorks_PropertyName, for the third-party list and table.
        /// </summary>
        protected virtual string ThirdPartyFrameWorks_PropertyName { get { return "iosThirdPartyFrameworkEntries"; } }

        /// <summary>
        /// Folder under m_extensionPath that AddSourceFolder copies the chosen directories into.
        /// </summary>
        protected virtual string ExtSourceDir { get { return "iOSSource"; } }

        /// <summary>
        /// Folder under m_extensionPath that receives framework zips built on or fetched from a
        /// Mac.
        /// </summary>
        protected virtual string ExtSourceFromMacDir { get { return "iOSSourceFromMac"; } }

        // ------------------------------------------------------------------------------------------
        public IosBasePropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController)
            : base(_module)
        {
            // _parentController is expected to be a GMExtension; the result is used without a
            // check on the next line.
            m_parentController = _parentController as SolbeTec.Resources.GMExtension;
            m_extensionPath = m_parentController.adapter<GMExtensionAdapter>().GetExtensionDirectory();

            // The gadget names looked up below must exist in the "ExtensionIosProperties" layout.
            m_window = _module.CreateLayout(_gadget, "ExtensionIosProperties");

            m_propSystemFrameworks = m_window.FindGadget<TableListBox>("extEditorIosSystemFrameworks");
            m_propThirdPartyFrameworks = m_window.FindGadget<TableListBox>("extEditorIos3rdPartyFrameworks");
            m_cocoaPodsTextBox = m_window.FindGadget<MultiLineTextBox>("extEditorIosCocoaPods");

            m_addFrameworkText = m_window.FindGadget<TextBox>("addIosFrameworkText");

            Button bts = m_window.FindGadget<Button>("addIosSource");
            Button btf = m_window.FindGadget<Button>("addIosFramework");

            Button bar = m_window.FindGadget<Button>("extEditorIosAddSystemFramework");
            Button bar3 = m_window.FindGadget<Button>("extEditorIosAdd3rdPartyFramework");
            Button brr = m_window.FindGadget<Button>("extEditorIosRemoveSystemFramework");
            Button brr3 = m_window.FindGadget<Button>("extEditorIosRemove3rdPartyFramework");
            Button bCocoaPodsHelp = m_window.FindGadget<Button>("cocoaPodsHelpButton");

            m_codeinjectbox = m_window.FindGadget<MultiLineTextBox>("extEditorIosCodeInjection");
            m_codeinjectlabel = m_window.FindGadget<Label>("extTextLabelIosCodeInjection");
                        
            // Fill both tables from the model before the row colouring is applied, so the
            // colouring covers every row.
            foreach (GMExtensionFrameworkEntry kvp in SystemFrameworkEntries)
            {
                AddFrameworkToTable(kvp, true);
            }

            foreach (GMExtensionFrameworkEntry kvp in ThirdPartyFrameworkEntries)
            {
                AddFrameworkToTable(kvp, false);
            }            

            m_propSystemFrameworks.UpdateRowColouring();
            m_propThirdPartyFrameworks.UpdateRowColouring();

            // addIosFramework chooses between the Mac and Windows copy paths at click time, in
            // AddIosFramework.
            bts.OnButtonClick.DoEveryTime(AddSourceFolder);
            btf.OnButtonClick.DoEveryTime(AddIosFramework);

            // One handler pair serves both tables; the bool selects system (true) or third-party
            // (false).
            bar.OnButtonClick.DoEveryTime(() => { OnAddFramework(true); });
            bar3.OnButtonClick.DoEveryTime(() => { OnAddFramework(false); });
            brr.OnButtonClick.DoEveryTime(() => { OnRemoveFramework(true); });
            brr3.OnButtonClick.DoEveryTime(() => { OnRemoveFramework(false); });

            // Listen for changes to the model
            m_parentController.StartWatchingForChange(OnControllerChanged);

            // The watcher is removed both when the controller is destroyed and when the window is
            // destroyed, whichever comes first, so OnControllerChanged does not run against a dead
            // window or model.
            m_parentController.OnDestroyed += delegate(ResourceBase sender)
            {
                m_parentController.StopWatchingForChange(OnControllerChanged);
            };
           
            // Checked on every keystroke, so the label always shows the state of the current text.
            m_codeinjectbox.OnTextChanged.DoEveryTime(OnTexthange_CodeInject);

            // important
            m_window.OnDestroyed.DoEveryTime(delegate(GUIBase _g)
                {
                    m_parentController.StopWatchingForChange(OnControllerChanged);
                });
        }

        void OnTexthange_CodeInject(string text)
        {
            // The text is parsed only to collect ParseErrors; the document itself is discarded.
            HtmlDocument test = new HtmlDocument();
            test.LoadHtml(text);

            // Reset first, so the error note clears as soon as the text parses cleanly.
            m_codeinjectlabel.Caption = "Code Injection:";
            // Only the first error is shown; the loop breaks after one pass.
            foreach (HtmlParseError error in test.ParseErrors)
            {
                m_codeinjectlabel.Caption = "Code Injection:         XML ERROR: " + error.Reason;
                break;
            }
        }

        internal override void Refresh()
        {
			// Binding null before the controller forces a full rebind, even though the same object
			// is bound again.
			m_window.BindModelObject (null);
            m_window.BindModelObject(m_parentController);
        }

        private void AddSourceFolder()
        {
            // The callback gets the chosen paths and copies each one into ExtSourceDir as a single
            // source-control action.
            ExtensionEditorModule.DialogOpenFile(null, delegate(List<string> _selection)
                {
                    SourceControlAction action = new SourceControlAction("MainPropsWindow:AddSourceFolder", null);
                    string destFolder = RalvoVel.Combine(m_extensionPath, this.ExtSourceDir);
                    
                    // The destination is created before the copies, so CopyDirectory has a folder
                    // to copy into.
                    action.AddDirectory(destFolder);

                    foreach (string path in _selection)
                    {                        
                        action.CopyDirectory(path, destFolder);
                    }

                    // The watcher ignores the controller while the copies run and resumes on
                    // completion or on error; either branch must call UnignoreResource, or the
                    // resource stays ignored.
                    ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);
                    action.OnCompleted.DoEveryTime(new SourceControlActionComplete(delegate(string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                    }));
                    action.OnError.DoEveryTime(new SourceControlActionError(delegate(string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                    }));

                    action.End(false);
                }, 
                false,
                true);
        }

        private void AddIosFramework()
        {
            // Only macOS can zip a local framework directly; other systems ask a paired Mac to do
            // it.
            if (global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS)
            {
                AddFramework_Mac();
            }
            else
            {
                AddFramework_Windows();
            }
        }

        private void AddFramework_Mac()
        {
            string path = this.m_addFrameworkText.Text;
            // A path that yields no file name cannot name the zip or the folder to zip, so it is
            // rejected.
            if (string.IsNullOrEmpty(RalvoVel.GetFileName(path)))
            {
                // Requires a named framework folder
                StudioConsole.WriteLine("Error: Malformed framework path '{0}'", path);
                return;
            }
            // If the name taken from the path is Foo.framework, the zip is Foo.framework.zip and
            // is built at /tmp/Foo.framework.zip.
            string zipfile = RalvoVel.GetFileName(path) + ".zip";
            string zipPath = "/tmp/" + zipfile;
            Process process = new Process();

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            // bash -c takes the script first; the next argument "bash" becomes $0, and zipPath,
            // path and the name become $1, $2 and $3. The script deletes any old zip, moves to the
            // framework's parent and zips ./name into $1.
            process.StartInfo.FileName = "/bin/bash";
            // Through ArgumentList, each value reaches bash as one argument, so spaces in a path
            // do not split it.
            process.StartInfo.ArgumentList.Add("-c");
            process.StartInfo.ArgumentList.Add("rm -f \"$1\"; cd \"$2/..\"; zip -r \"$1\" \"./$3\"");
            process.StartInfo.ArgumentList.Add("bash");
            process.StartInfo.ArgumentList.Add(zipPath);
            process.StartInfo.ArgumentList.Add(path);
            process.StartInfo.ArgumentList.Add(RalvoVel.GetFileName(path));
            process.EnableRaisingEvents = true;
            // All later work runs in Exited: create the destination folder, copy the zip from
            // /tmp, then add it to the repository.
            process.Exited += delegate(object _sender, EventArgs e)
            {
                // The ignore is set here, and it is lifted in the add action's completion or error
                // handler, or in the copy failure handler.
                ProjectInfo.Current?.Watcher.IgnoreResource(this.m_parentController);

                SourceControlAction action = new SourceControlAction("MainPropsWindow:AddIosFramework", null);
                string destFolder = RalvoVel.Combine(m_extensionPath, this.ExtSourceFromMacDir);
                
                action.AddDirectory(destFolder);
                action.End(true);

                // For the example above, this is <extension
                // dir>/iOSSourceFromMac/Foo.framework.zip after macro expansion.
                string destPath = MacroExpansion.Expand(RalvoVel.Combine(m_extensionPath, ExtSourceFromMacDir, zipfile));

                StudioConsole.WriteLine("Copying temp file '" + zipPath + "' to '" + destPath + "'...");
                
                FileSystem.CopyFile(zipPath, destPath, delegate(object _r, object _ud)
                    {
                        StudioConsole.WriteLine("...complete");

                        SourceControlAction addAction = new SourceControlAction("MainPropsWindow:AddFrameworkToSourceControl", null);
                        addAction.AddToRepository(new List<string>{destPath});

                        addAction.OnCompleted.DoEveryTime(new SourceControlActionComplete(delegate(string _description, object _userdata)
                        {
                            ProjectInfo.Current?.Watcher.UnignoreResource(this.m_parentController);
                        }));
                        addAction.OnError.DoEveryTime(new SourceControlActionError(delegate(string _description, object _userdata)
                        {
                            ProjectInfo.Current?.Watcher.UnignoreResource(this.m_parentController);
                        }));

                        addAction.End(false);
                    },
                    delegate(FileError _r, string _message, object _ud)
                    {
                        StudioConsole.WriteLine("...failed '" + _message + "'");

                        ProjectInfo.Current?.Watcher.UnignoreResource(this.m_parentController);
                    });                
            };

            // Logs the command line the process receives, with the arguments joined by spaces.
            StudioConsole.WriteLine("Executing command '" + process.StartInfo.FileName + " " + string.Join(" ", process.StartInfo.ArgumentList));
            process.Start();
            // Standard output is redirected, so reading starts asynchronously here.
            process.BeginOutputReadLine();
        }

        private void AddFramework_Windows()
        {
            // We want to copy the sample framework on the Mac, rather than using the local framework
            // as it may not be compatible (e.g. a debug framework copied to a runner build) and/or
            // we need to sign it (&c.).
            // (By rights we should have options for the framework to always use the Mac version, or always use the
            // local version, but we don't have this feature at the moment).
            
            // Now the tricky bit is we need to know which device we are targeting in order to find the correct
            // Mac machine to copy the framework from. Grr...

            string hostMac = null;

            // tvOS subclasses are detected by type, so that the matching device manager ("tvos" or
            // "ios") is queried.
            bool isTVTarget = this is TvosPropsWindow;
            IPlatformDeviceManager deviceMgr = DeviceManager.GetPlatformDeviceManager(isTVTarget ? "tvos" : "ios");
            // Save() returns device settings keyed by device name; each value is read as a nested
            // dictionary.
            Dictionary<string, object> devices = deviceMgr.Save();

            Dictionary<string, object> selectedDevice = null;

            // The selected device is preferred; otherwise the first saved device is used; with no
            // devices, selectedDevice stays null.
            if (devices.ContainsKey(deviceMgr.SelectedDevice))
            {
                selectedDevice = devices[deviceMgr.SelectedDevice] as Dictionary<string, object>;
            }
            else if (devices.Count > 0)
            {
                selectedDevice = devices.First().Value as Dictionary<string, object>;
            }

            // For iOS/tvOS devices, we store the paired Mac in each device
            if (selectedDevice != null && selectedDevice.ContainsKey("hostmac"))
            {
                // Any value that is not a string gives null here, which then triggers the Mac
                // fallback below.
                hostMac = selectedDevice["hostmac"] as string;
            }

            // For simulators, or if we can't find a hostmac, we need to fall back to use the
            // Mac device we build from, since we don't have the info to hand.
            if (string.IsNullOrEmpty(hostMac))
            {
                MacDeviceManager macDM = DeviceManager.GetPlatformDeviceManager("Mac") as MacDeviceManager;
                hostMac = macDM.SelectedDevice;
            }

            // Only null is rejected here; the path checks and the external tool still run with
            // whatever the Mac device manager returned.
            if (hostMac == null)
            {
                StudioConsole.WriteLine("Error: Unable to find target Mac, check device manager settings");
                return;
            }

            string path = this.m_addFrameworkText.Text;
            string zipname = RalvoVel.GetFileName(path);

            // The path must be absolute, must name a .framework, and must contain no double quote,
            // because it is wrapped in quotes in the argument string below; for example,
            // "/Users/me/Foo.framework" passes.
            if (!path.StartsWith("/") || !zipname.EndsWith(".framework") || path.Contains("\""))
            {
                StudioConsole.WriteLine("Error: Malformed framework path '{0}'", path);
                return;
            }

            // The ignore is lifted in the add action's completion or error handler, or in the
            // failure branch.
            ProjectInfo.Current?.Watcher.IgnoreResource(this.m_parentController);
            string destFolder = RalvoVel.Combine(m_extensionPath, ExtSourceFromMacDir);

            SourceControlAction action = new SourceControlAction("MainPropsWindow:AddIosFramework", null);
            action.AddDirectory(destFolder);                        
            // The destination folder is created up front, so the external tool has somewhere to
            // put the zip.
            action.End(true);

            // Run igor to find and execute the correct targetmac self-sufficient executable/.app
            string args = String.Format("-d=\"{0}\" -uf=\"{1}\" -rp=\"{2}\" -tf=\"{3}\" -destFolder=\"{4}\" -- Mac CopyFramework",
                                       hostMac, MacroExpansion.Expand("${user_directory}"), MacroExpansion.Expand("${runtimeLocation}"),
                                       path, destFolder);                                                                 

            // Collects the error output of the external tool run.
            System.Text.StringBuilder outErrorString = new System.Text.StringBuilder();

            // The tool is found through the igor_path macro; the host Mac, user and runtime
            // folders, framework path and destination travel in the args string.
            CmdProcess cmdProcess = new CmdProcess(MacroExpansion.Expand("${igor_path}"), args, eOutputStream.Output, true, null, outErrorString);
            cmdProcess.OnCompletion.DoEveryTime((int _exitcode) =>
            {
                // A zero exit code is taken to mean the zip now sits in destFolder as name +
                // ".zip"; for Foo.framework, that is destFolder/Foo.framework.zip.
                if (_exitcode == 0)
                {
                    string destPath = MacroExpansion.Expand(RalvoVel.Combine(destFolder, zipname + ".zip"));                    

                    SourceControlAction addAction = new SourceControlAction("MainPropsWindow:AddFrameworkToSourceControl", null);
                    addAction.AddToRepository(new List<string>{ destPath});

                    addAction.OnCompleted.DoEveryTime(new SourceControlActionComplete(delegate (string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(this.m_parentController);
                    }));
                    addAction.OnError.DoEveryTime(new SourceControlActionError(delegate (string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(this.m_parentController);
                    }));

                    addAction.End(false);
                    StudioConsole.WriteLine("Copied framework to {0}", destPath);
                }
                else
                {
                    StudioConsole.WriteLine("Copy framework failed");
                    ProjectInfo.Current?.Watcher.UnignoreResource(this.m_parentController);
                }
            });

            cmdProcess.RunAsync(true);
        }

        /// <summary>
        /// The current list is copied, so the model is not changed until the undoable assignment;
        /// the new blank entry appears in the table when OnControllerChanged resyncs the rows.
        /// </summary>
        private void OnAddFramework(bool _systemFramework)
        {
            ResourceList<GMExtensionFrameworkEntry> frameworks = new ResourceList<GMExtensionFrameworkEntry>(_systemFramework ? SystemFrameworkEntries : ThirdPartyFrameworkEntries);
            string undoMessage = _systemFramework ? "Add System Framework" : "Add Third Party Framework";

            GMExtensionFrameworkEntry kvp = new GMExtensionFrameworkEntry();
            kvp.parent = m_parentController;
            frameworks.Add(kvp);

            UpdateFrameworkList(_systemFramework, frameworks, undoMessage);
        }

        private void OnRemoveFramework(bool _systemFramework)
        {
            TableListBox whichList = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;
            ResourceList<GMExtensionFrameworkEntry> frameworks = new ResourceList<GMExtensionFrameworkEntry>(_systemFramework ? SystemFrameworkEntries : ThirdPartyFrameworkEntries);
			string undoMessage = _systemFramework ? "Remove System Framework" : "Remove Third Party Framework";

			// Only the first selected row is removed, even when several rows are selected.
			List<GUIBase> selection = whichList.GadgetSelections;

			if (selection.Count > 0)
			{
				// This relies on the table rows being in the same order as the model list, which
				// OnControllerChanged and AddFrameworkToTable keep.
				int index = whichList.Items.IndexOf (selection [0]);

				frameworks.RemoveAt(index);

				UpdateFrameworkList(_systemFramework, frameworks, undoMessage);
			}            
        }

        /// <summary>
        /// The whole list is replaced inside one undoable action, which is why every caller builds
        /// a fresh copy rather than editing the live list.
        /// </summary>
        private void UpdateFrameworkList(bool _systemFramework, ResourceList<GMExtensionFrameworkEntry> frameworks, string undoMessage)
        {
            UndoManager.DoUndoableAction(undoMessage,
                m_parentController,
                delegate()
                {
                    if (_systemFramework)
                    {                        
                        SystemFrameworkEntries = frameworks;
                    }
                    else
                    {
                        ThirdPartyFrameworkEntries = frameworks;
                    }
                },
                m_module);
        }

        private void OnControllerChanged(object _sender, string _propertyName)
        {
            // While this is set, OnFrameworkEditComplete ignores the checkbox, label and combo
            // events that the updates below trigger.
            m_handlingContollerChange = true;

            ResourceList<GMExtensionFrameworkEntry> frameworks = null;
            TableListBox whichList = null;
            bool _systemFramework = false;

            // Any other property name leaves frameworks null, and nothing in the tables changes.
            if (_propertyName == this.SystemFrameWorks_PropertyName)
            {
                frameworks = SystemFrameworkEntries;
                whichList = m_propSystemFrameworks;
                _systemFramework = true;
            }
            else if (_propertyName == this.ThirdPartyFrameWorks_PropertyName)
            {
                frameworks = ThirdPartyFrameworkEntries;
                whichList = m_propThirdPartyFrameworks;
                _systemFramework = false;
            }

            if (frameworks != null)
            {
                int frameworksCount = frameworks.Count();

                // remove over the top rows            
                while (whichList.ItemCount > frameworksCount)
                {
                    whichList.RemoveRow(whichList.ItemCount - 1);
                }

                // add any missing rows                   
                while (whichList.ItemCount < frameworksCount)
                {
                    // The blank rows get their real values in the overwrite loop that follows.
                    GMExtensionFrameworkEntry kvp = new GMExtensionFrameworkEntry();
                    kvp.parent = m_parentController;
                    AddFrameworkToTable(kvp, _systemFramework);
                }

                for (int partIndex = 0; partIndex < frameworksCount; ++partIndex)
                {
                    TableRow row = whichList.GetRow(partIndex);

                    // The gadget indexes 0, 1 and 2 match the checkbox, label and combo cell order
                    // built in AddFrameworkToTable.
                    CheckBox weakreference = row.GetGadget(0) as CheckBox;
                    Label name = row.GetGadget(1) as Label;

                    GMExtensionFrameworkEntry kvp = frameworks.ElementAt(partIndex);

                    weakreference.Checked = kvp.weakReference;
                    name.Caption = kvp.name;
                    ComboBox embed = row.GetGadget(2) as ComboBox;
                    // embed is used directly as the combo's item index.
                    embed.SelectionListBox.SelectListItem(kvp.embed, true);
                }                
            }

            m_handlingContollerChange = false;
        }

        // ------------------------------------------------------------------------------------------
        private void OnSlowDoubleClick(bool _systemFramework)
        {
            // Starts in-place editing of the framework name on the first selected row, from a slow
            // double click anywhere on that row.
            TableListBox whichList = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;

            List<GUIBase> selection = whichList.GadgetSelections;
            if (selection.Count > 0)
            {
                Grid selectedRow = selection[0] as Grid;

                // Only rows with the three cells built by AddFrameworkToTable are handled; the
                // name label is in cell 1.
                if (selectedRow != null && selectedRow.GridCells.Count == 3)
                {
                    GUIBase entry = selectedRow.GridCells[1];
                    if (entry != null)
                    {
                        Label realEntry = entry.Gadgets[0] as Label;
                        if (realEntry != null)
                        {
                            // Replaying the slow double click on the label triggers the label's
                            // in-place editing.
                            realEntry.MouseSlowLeftDoubleClick(0, 0, eMouseButtons.None);
                        }
                    }
                }
            }
        }

        // ------------------------------------------------------------------------------------------
        private void OnFrameworkEditComplete(TableRow _newEntry, Label _label, CheckBox _checkbox, bool _systemFramework, ComboBox _listinput)
        {
            // Events raised while OnControllerChanged rewrites rows are not user edits and must
            // not create undo entries.
            if (!m_handlingContollerChange)
            {
                TableListBox whichList = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;
                ResourceList<GMExtensionFrameworkEntry> frameworks = new ResourceList<GMExtensionFrameworkEntry>(_systemFramework ? SystemFrameworkEntries : ThirdPartyFrameworkEntries);

                string undoMessage = _systemFramework ? "System Framework Update" : "Third Party Framework Update";

                // The row's position in the table gives the entry's index in the copied list.
                int index = whichList.Items.IndexOf(_newEntry);
                GMExtensionFrameworkEntry origKVP = frameworks.ElementAt(index);

                // only want to do something if this row has actually changed
                if (origKVP.name != _label.Caption || origKVP.weakReference != _checkbox.Checked || origKVP.embed != _listinput.GetSelectedItemIndex())
                {
                    // A new entry replaces the old one in the copy, so the live entry is never
                    // changed outside the undoable action.
                    GMExtensionFrameworkEntry newKVP = new GMExtensionFrameworkEntry();
                    newKVP.parent = m_parentController;
                    newKVP.name = _label.Caption;
                    newKVP.weakReference = _checkbox.Checked;
                    // The combo index is stored as embed: 0 is do not embed, 1 is embed and sign,
                    // and 2 is embed without signing, in the order the items are added in
                    // AddFrameworkToTable.
                    newKVP.embed = _listinput.GetSelectedItemIndex();
                    frameworks[index] = newKVP;

                    UpdateFrameworkList(_systemFramework, frameworks, undoMessage);
                }                
            }
        }

        private void AddFrameworkToTable(GMExtensionFrameworkEntry _kvp, bool _systemFramework)
        {
            TableListBox whichList = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;

            // The embed combo has a fixed width of 140 pixels.
            int width = 140;
            ComboBox oDropDown = new ComboBox();

            oDropDown.Width = new GUIAlignmentInput(width, eGUIAlignmentMode.Pixel, true);

            // in the xml the options are Do Not Embed; Embed and Sign; Embed and Do Not Sign
            Label oDropDownOption = new Label();
            oDropDownOption.LocalisationCaption = "FrameworkEmbed_DoNotEmbed";
            oDropDown.SelectionListBox.AddListItem(oDropDownOption, -1);                       

            oDropDownOption = new Label();
            oDropDownOption.LocalisationCaption = "FrameworkEmbed_EmbedAndSign";
            oDropDown.SelectionListBox.AddListItem(oDropDownOption, -1);

            oDropDownOption = new Label();
            oDropDownOption.LocalisationCaption = "FrameworkEmbed_EmbedWithoutSigning";
            oDropDown.SelectionListBox.AddListItem(oDropDownOption, -1);
            
            // Shows the entry's embed value by index, so the three items below must stay in that
            // order.
            oDropDown.SelectionListBox.SelectListItem(_kvp.embed, true);

            CheckBox checkbox = new CheckBox();
            checkbox.Checked = _kvp.weakReference;
            checkbox.ToolTipLocalisationCaption = "ExtensionEditor_CheckForWeakRef";

            Label label = new Label(_kvp.name);
            // The name is edited in place; when the edit finishes, OnEditComplete writes it back
            // to the model.
            label.AllowEditInPlace = true;

            // The cell order fixes the gadget indexes that OnControllerChanged and
            // OnSlowDoubleClick read; the checkbox column is 24 pixels wide.
            GUIBase[] cells = new GUIBase[] { checkbox, label, oDropDown };
            GridLayout[] layout = new GridLayout[] {
                new GridLayout(24, eGridLayoutMode.Pixel, true),
                new GridLayout(), 
                new GridLayout()
                
            };
            TableRow newRow = whichList.AddRow(cells, layout);

            // Each of the three gadgets reports through one handler, which compares the row with
            // the model and records an undoable update only if something changed.
            checkbox.OnValueChanged.DoEveryTime(delegate(string _newValue)
            {
                OnFrameworkEditComplete(newRow, label, checkbox, _systemFramework, oDropDown);
            });
            label.OnEditComplete.DoEveryTime(delegate(string _newCaption, string _oldCaption)
            {
                OnFrameworkEditComplete(newRow, label, checkbox, _systemFramework, oDropDown);
            });
            oDropDown.OnSelectionChange.DoEveryTime(delegate(GUIBase _selection)
            {
                OnFrameworkEditComplete(newRow, label, checkbox, _systemFramework, oDropDown);
            });

            // find the 3 column with a label and and hook up the editor to go when that is double clicked
            // We cannot double click and edit the label since then then left mouse button for the drop down
            // gets interfered with.
            MouseCallback onSlowDoubleClick = delegate(float _x, float _y, eMouseButtons _buttons)
            {
                OnSlowDoubleClick(_systemFramework);
            };
            // The handler is stored in a variable so that the same delegate can be removed when
            // the row is destroyed.
            newRow.OnMouseSlowLeftDoubleClick.DoEveryTime(onSlowDoubleClick);

            // delegate to remove the slow double click handler when this row is destroyed
            newRow.OnDestroyed.DoEveryTime(delegate(GUIBase _)
            {
                newRow.OnMouseSlowLeftDoubleClick.Remove(onSlowDoubleClick);
            });
        }
    }
}
