/*
 * Builds the settings panel for an extension's Apple-platform options. It has two tables of
 * framework entries (system and third party), a CocoaPods box, a code-injection box, and buttons
 * that copy source folders or a zipped framework into the extension's directory. The tables are
 * filled from the parent GMExtension in the constructor. After that, every edit builds a new copy
 * of the list and assigns it back through UndoManager, and OnControllerChanged rewrites the table
 * rows to match whenever the extension reports a change to one of the list properties. Subclasses
 * retarget the panel by overriding the list properties, property names and folder names. Framework
 * copies differ by host OS, and both pause the project watcher on the extension until source
 * control finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Core;
using SolbeTec.Core.Utils;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.Build;
using SolbeTec.Resources;
using SolbeTec.User;
namespace SolbeTec.Plugins.CorePlugins.Extensions
{
    /// <summary>
    /// Abstract base whose virtual members default to the iOS lists and folders; derived windows
    /// override them to edit another platform's entries with the same layout and logic.
    /// </summary>
    abstract class IosBasePropsWindow : BasePropsWindow
    {
        /// <summary>
        /// The extension being edited, cast from the constructor argument; the constructor
        /// dereferences it at once, so the argument must be a GMExtension. Every list read and
        /// write in this window goes through it.
        /// </summary>
        protected GMExtension m_parentController = null;

        /// <summary>
        /// Extension directory fetched once through the adapter; both copy destinations
        /// (ExtSourceDir and ExtSourceFromMacDir) are built under it.
        /// </summary>
        private string m_extensionPath = null;

        private TableListBox m_propSystemFrameworks = null;
        private TableListBox m_propThirdPartyFrameworks = null;
        private MultiLineTextBox m_cocoaPodsTextBox = null;
        private TextBox m_addFrameworkText = null;
        private MultiLineTextBox m_codeinjectbox = null;

        private Label m_codeinjectlabel = null;

        /// <summary>
        /// True while OnControllerChanged rewrites rows, so the checkbox, label and combo events
        /// raised by that rewrite do not turn into another undoable update.
        /// </summary>
        private bool m_handlingContollerChange = false;
        /// <summary>
        /// Passes straight through to the extension; this window never mutates the current list but
        /// always assigns a freshly built copy here.
        /// </summary>
        protected virtual ResourceList<GMExtensionFrameworkEntry> SystemFrameworkEntries { get { return m_parentController.iosSystemFrameworkEntries; } set { m_parentController.iosSystemFrameworkEntries = value; } }
        /// <summary>
        /// Must equal the property name that OnControllerChanged receives for the list above, or
        /// the system table is not refreshed when that list changes.
        /// </summary>
        protected virtual string SystemFrameWorks_PropertyName { get { return "iosSystemFrameworkEntries"; } }

        protected virtual ResourceList<GMExtensionFrameworkEntry> ThirdPartyFrameworkEntries { get { return m_parentController.iosThirdPartyFrameworkEntries; } set { m_parentController.iosThirdPartyFrameworkEntries = value; } }
        /// <summary>
        /// Same rule as SystemFrameWorks_PropertyName, for the third-party table.
        /// </summary>
        protected virtual string ThirdPartyFrameWorks_PropertyName { get { return "iosThirdPartyFrameworkEntries"; } }
        /// <summary>
        /// Subfolder of the extension directory that AddSourceFolder copies selected folders into.
        /// </summary>
        protected virtual string ExtSourceDir { get { return "iOSSource"; } }
        /// <summary>
        /// Subfolder that receives zipped frameworks from either the Mac or the Windows copy path.
        /// </summary>
        protected virtual string ExtSourceFromMacDir { get { return "iOSSourceFromMac"; } }

        /// <summary>
        /// Gadgets are looked up before the tables are filled, because AddFrameworkToTable reads
        /// the table fields; the change watcher is started only after the initial fill.
        /// </summary>
        public IosBasePropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController)
            : base(_module)
        {
            m_parentController = _parentController as GMExtension;
            m_extensionPath = m_parentController.adapter<GMExtensionAdapter>().GetExtensionDirectory();

            m_window = _module.CreateLayout(_gadget, "ExtensionIosProperties");

            m_propSystemFrameworks = m_window.FindGadget<TableListBox>("extEditorIosSystemFrameworks");
            m_propThirdPartyFrameworks = m_window.FindGadget<TableListBox>("extEditorIos3rdPartyFrameworks");

            m_cocoaPodsTextBox = m_window.FindGadget<MultiLineTextBox>("extEditorIosCocoaPods");
            m_addFrameworkText = m_window.FindGadget<TextBox>("addIosFrameworkText");

            Button addSourceFolder = m_window.FindGadget<Button>("addIosSource");
            Button addFramework = m_window.FindGadget<Button>("addIosFramework");
            Button addSystemFramework = m_window.FindGadget<Button>("extEditorIosAddSystemFramework");
            Button add3rdPartyFramework = m_window.FindGadget<Button>("extEditorIosAdd3rdPartyFramework");
            Button removeSystemFramework = m_window.FindGadget<Button>("extEditorIosRemoveSystemFramework");
            Button remove3rdPartyFramework = m_window.FindGadget<Button>("extEditorIosRemove3rdPartyFramework");
            Button cocoaPodsHelp = m_window.FindGadget<Button>("cocoaPodsHelpButton");
            m_codeinjectbox = m_window.FindGadget<MultiLineTextBox>("extEditorIosCodeInjection");
            m_codeinjectlabel = m_window.FindGadget<Label>("extTextLabelIosCodeInjection");

            // Rows are added in list order, so row i mirrors entry i, which OnRemoveFramework and
            // OnFrameworkEditComplete rely on when mapping a row back to a list index.
            foreach (GMExtensionFrameworkEntry framework in SystemFrameworkEntries)
            {
                AddFrameworkToTable(framework, true);
            }

            foreach (GMExtensionFrameworkEntry framework in ThirdPartyFrameworkEntries)
            {
                AddFrameworkToTable(framework, false);
            }

            m_propSystemFrameworks.UpdateRowColouring();
            m_propThirdPartyFrameworks.UpdateRowColouring();

            addSourceFolder.OnButtonClick += AddSourceFolder;
            addFramework.OnButtonClick += AddIosFramework;
            addSystemFramework.OnButtonClick += () => { OnAddFramework(true); };
            add3rdPartyFramework.OnButtonClick += () => { OnAddFramework(false); };
            removeSystemFramework.OnButtonClick += () => { OnRemoveFramework(true); };
            remove3rdPartyFramework.OnButtonClick += () => { OnRemoveFramework(false); };

            // The watcher is removed both when the extension is destroyed and when the window is
            // destroyed, whichever happens first.
            m_parentController.StartWatchingForChange(OnControllerChanged);

            m_parentController.OnDestroyed += _ =>
            {
                m_parentController.StopWatchingForChange(OnControllerChanged);
            };
            // The code-injection text is checked on every change and the result is shown in the
            // label's caption.
            m_codeinjectbox.OnTextChanged += OnTexthange_CodeInject;

            m_window.OnDestroyed += (GUIBase _g) => { m_parentController.StopWatchingForChange(OnControllerChanged); };

        }
        /// <summary>
        /// Unbinds and then binds the extension again, so the bound gadgets are attached afresh to
        /// the current model object.
        /// </summary>
        internal override void Refresh()
        {
            m_window.BindModelObject(null);
            m_window.BindModelObject(m_parentController);
        }
        /// <summary>
        /// Parses the text as HTML with HtmlAgilityPack only to check it, then discards the
        /// document. The caption is reset on each call and, when ParseErrors has entries, shows the
        /// reason of the first one.
        /// </summary>
        void OnTexthange_CodeInject(string text)
        {
            var document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(text);
            m_codeinjectlabel.Caption = "Code Injection:";
            foreach (HtmlAgilityPack.HtmlParseError err in document.ParseErrors)
            {
                // just output the first error
                m_codeinjectlabel.Caption = "Code Injection:         XML ERROR: " + err.Reason;
                break;
            }
        }
        /// <summary>
        /// The dialog callback receives the selected paths. One SourceControlAction creates the
        /// ExtSourceDir root and copies each selected directory into it, and the action runs when
        /// End is called.
        /// </summary>
        private void AddSourceFolder()
        {
            ExtensionEditorModule.FileDialogCompleteCallback callback = delegate (List<string> _selection)
            {
                SourceControlAction action = new SourceControlAction("MainPropsWindow:AddSourceFolder");
                string rootDirectory = RalvoVel.Combine(m_extensionPath, ExtSourceDir);
                action.AddDirectory(rootDirectory);

                foreach (string source in _selection)
                {
                    action.CopyDirectory(source, rootDirectory);
                }

                // The watcher ignores the extension while the action runs. Both the completion
                // handler and the error handler restore it, so neither outcome leaves the
                // extension ignored.
                ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);
                action.OnCompleted += delegate (string _description, object _userdata) { ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController); };
                action.OnError += delegate (string _description, object _userdata) { ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController); };
                action.End();
            };

            ExtensionEditorModule.DialogOpenFile(null, callback, false, true);
        }

        /// <summary>
        /// On macOS the framework is zipped locally with bash; on any other host a remote Mac is
        /// asked to do the copy.
        /// </summary>
        private void AddIosFramework()
        {
            if (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.OperatingSystem.MacOSX){
                AddFramework_Mac();
            }
            else
            {
               AddFramework_Windows();
            }
        }
        
        /// <summary>
        /// Takes the framework path typed into the text box. It refuses paths for which
        /// RalvoVel.GetFileName gives nothing, because that name is used both for the zip file and
        /// as the folder to zip.
        /// </summary>
        private void AddFramework_Mac()
        {
            string FrameworkTextboxPath = m_addFrameworkText.Text;
            if (string.IsNullOrEmpty(RalvoVel.GetFileName(FrameworkTextboxPath)))
            {
                // Requires a named framework folder
                StudioConsole.WriteLine("Error: Malformed framework path '{0}'", FrameworkTextboxPath);
                return;
            }
            // For example, if RalvoVel.GetFileName yields Foo.framework, the archive is
            // /tmp/Foo.framework.zip.
            string zipfile = RalvoVel.GetFileName(FrameworkTextboxPath) + ".zip";
            string zipPath = "/tmp/" + zipfile;
            
            Process proc = new Process();
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            
            // With bash -c, the argument after the script becomes $0 ("bash"), and the next three
            // become $1 (zip path), $2 (framework path) and $3 (folder name). The script deletes
            // any old zip, changes to the framework's parent folder, and zips ./$3, so the archive
            // holds the folder by its relative name.
            proc.StartInfo.FileName = "/bin/bash";
            proc.StartInfo.ArgumentList.Add("-c");
            proc.StartInfo.ArgumentList.Add("rm -f \"$1\"; cd \"$2/..\"; zip -r \"$1\" \"./$3\"");
            proc.StartInfo.ArgumentList.Add("bash");
            proc.StartInfo.ArgumentList.Add(zipPath);
            proc.StartInfo.ArgumentList.Add(FrameworkTextboxPath);
            proc.StartInfo.ArgumentList.Add(RalvoVel.GetFileName(FrameworkTextboxPath));

            // Exited is raised only because EnableRaisingEvents is set; the copy into the
            // extension starts in that handler, after the zip process has ended.
            proc.EnableRaisingEvents = true;
            proc.Exited += delegate(object _sender, System.EventArgs e)
            {
                // From here the extension stays ignored until the copy error callback runs, or
                // until the source-control add completes or fails.
                ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);

                FileOpErrorCallback errorCallback = delegate(FileError _r, string _message, object _ud)
                {
                    StudioConsole.WriteLine("...failed '" + _message + "'");
                    ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                };

                // Creates ExtSourceFromMacDir under source control before the zip is copied into
                // it.
                SourceControlAction action = new SourceControlAction("MainPropsWindow:AddIosFramework");
                action.AddDirectory(RalvoVel.Combine(m_extensionPath, ExtSourceFromMacDir));
                action.End(true);

                // The destination is expanded with MacroExpansion before it is used as a file
                // path, while the directory action above is given the unexpanded form.
                string destPath = MacroExpansion.Expand(RalvoVel.Combine(m_extensionPath, ExtSourceFromMacDir, zipfile));
                StudioConsole.WriteLine("Copying temp file '" + zipPath + "' to '" + destPath + "'...");
            
                
                // The success callback adds the copied zip to the repository; the error callback
                // logs the failure and restores the watcher.
                FileSystem.CopyFile(zipPath, destPath, delegate(object _r, object _ud)
                {
                    StudioConsole.WriteLine("...complete");

                    SourceControlAction addToSccAction = new SourceControlAction("MainPropsWindow:AddFrameworkToSourceControl");
                    addToSccAction.AddToRepository(new List<string>() { destPath });

                    // These handlers are attached to addToSccAction, which is the one ended next.
                    addToSccAction.OnCompleted += delegate(string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                    };
                    addToSccAction.OnError += delegate(string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                    };

                    addToSccAction.End();
                }, errorCallback);                               
            };

            // Logs the full command line by joining ArgumentList with spaces.
            StudioConsole.WriteLine("Executing command '" + proc.StartInfo.FileName + " " + string.Join(" ", proc.StartInfo.ArgumentList));
            proc.Start();            
            // Starts reading the redirected standard output asynchronously, so the output pipe
            // keeps being drained while zip runs.
            proc.BeginOutputReadLine();
        }
        /// <summary>
        /// Finds the Mac's address in this order: the "hostmac" property of the selected iOS or
        /// tvOS device, falling back to the first device listed, and then the Mac device manager's
        /// selected device. It then has the tool at ${igor_path} copy the framework into
        /// ExtSourceFromMacDir.
        /// </summary>
        private void AddFramework_Windows()
        {            
            string MacIP = null;
            
            // A TvosPropsWindow reads the "tvos" device manager; every other subclass reads "ios".
            IPlatformDeviceManager deviceManager = DeviceManager.GetPlatformDeviceManager((this is TvosPropsWindow) ? "tvos" : "ios");
            // The saved devices are keyed the same way as SelectedDevice, so a stale or missing
            // selection falls back to the first entry.
            Dictionary<string, object> devices = deviceManager.Save();
            Dictionary<string, object> deviceProps = null;
            
            if (devices.ContainsKey(deviceManager.SelectedDevice))
            {
                deviceProps = devices[deviceManager.SelectedDevice] as Dictionary<string, object>;
            }
            else if (devices.Count > 0)
            {
                deviceProps = devices.First().Value as Dictionary<string, object>;
            }
            
            //check to see if we have an IP in the properties
            if (deviceProps != null && deviceProps.ContainsKey("hostmac"))
            {
                MacIP = deviceProps["hostmac"] as string;
            }
            
            // Need a valid IP to send the iOS framework over
            if (string.IsNullOrEmpty(MacIP)){
                
                // Used when no device gave a hostmac value; the Mac manager's selected device is
                // taken as the address.
                MacDeviceManager mdm = DeviceManager.GetPlatformDeviceManager("Mac") as MacDeviceManager;
                MacIP = mdm.SelectedDevice;
            }
            // Stops before touching source control or the watcher when no address was found.
            if (MacIP == null){
                StudioConsole.WriteLine("Error: Unable to find target Mac, check device manager settings");
                return;
            }
            
            string frameworkPath = m_addFrameworkText.Text;
            string zipname = RalvoVel.GetFileName(frameworkPath);
            // Requires an absolute path whose RalvoVel.GetFileName ends in .framework and which
            // contains no double quote, because the path is later placed inside quoted arguments.
            // For example, /Users/dev/Foo.framework passes, and C:\Foo.framework fails the first
            // test.
            if (!frameworkPath.StartsWith("/") || !zipname.EndsWith(".framework") || frameworkPath.Contains("\""))
            {
                // Requires a valid Mac framework
                StudioConsole.WriteLine("Error: Malformed framework path '{0}'", frameworkPath);
                return;
            }

            // The extension is ignored from here; both branches of the completion callback restore
            // it.
            ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);

            string destFolder = RalvoVel.Combine(m_extensionPath, ExtSourceFromMacDir);
            SourceControlAction action = new SourceControlAction("MainPropsWindow:AddIosFramework");
            action.AddDirectory(destFolder);
            action.End(true);
            
            // Passes the Mac address, user directory, runtime location, framework path and
            // destination folder as quoted options, followed by the Mac CopyFramework command.
            string arguments = string.Format("-d=\"{0}\" -uf=\"{1}\" -rp=\"{2}\" -tf=\"{3}\" -destFolder=\"{4}\" -- Mac CopyFramework",
                                              MacIP,
                                              MacroExpansion.Expand("${user_directory}"),
                                              MacroExpansion.Expand("${runtimeLocation}"),
                                              frameworkPath, destFolder);

            StringBuilder output = new StringBuilder();
            // Runs the tool asynchronously and collects its output into the StringBuilder.
            CmdProcess process = new CmdProcess(MacroExpansion.Expand("${igor_path}"), arguments, eOutputStream.Output, true, null, output);
            process.OnCompletion += new CmdProcess.OnCmdCompletion(delegate(int _exitcode)
            {
                if (_exitcode == 0)
                {
                    // On exit code 0, the zip is expected at destFolder/<name>.zip (Foo.framework
                    // becomes Foo.framework.zip), the same naming as the Mac path, and that file
                    // is added to the repository.
                    string destFile = RalvoVel.Combine(destFolder, zipname + ".zip");
                    destFile = MacroExpansion.Expand(destFile);

                    SourceControlAction addToSccAction = new SourceControlAction("MainPropsWindow:AddFrameworkToSourceControl");
                    addToSccAction.AddToRepository(new List<string>() { destFile });

                    addToSccAction.OnCompleted += delegate(string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                    };
                    addToSccAction.OnError += delegate(string _description, object _userdata)
                    {
                        ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                    };

                    addToSccAction.End();

                    StudioConsole.WriteLine("Copied framework to {0}", destFile);
                }
                else
                {
                    StudioConsole.WriteLine("Copy framework failed");
                    ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                }
            });

            process.RunAsync();
        }

        /// <summary>
        /// Copies the current list, appends a blank entry parented to the extension, and commits it
        /// as one undoable step. No row is added here; OnControllerChanged pads the table when the
        /// list change is reported.
        /// </summary>
        private void OnAddFramework(bool _systemFramework)
        {
            ResourceList<GMExtensionFrameworkEntry> frameworks = new ResourceList<GMExtensionFrameworkEntry>(_systemFramework ? SystemFrameworkEntries : ThirdPartyFrameworkEntries);
            string undoMessage = _systemFramework ? "Add System Framework" : "Add Third Party Framework";

            var newFramework = new GMExtensionFrameworkEntry();
            newFramework.parent = m_parentController;

            frameworks.Add(newFramework);

            UpdateFrameworkList(_systemFramework, frameworks, undoMessage);
        }

        /// <summary>
        /// Removes only the first selected row, using its table index as the list index. With
        /// nothing selected it does nothing and records no undo step.
        /// </summary>
        private void OnRemoveFramework(bool _systemFramework)
        {
            TableListBox table = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;
            ResourceList<GMExtensionFrameworkEntry> frameworks = new ResourceList<GMExtensionFrameworkEntry>(_systemFramework ? SystemFrameworkEntries : ThirdPartyFrameworkEntries);
            string undoMessage = _systemFramework ? "Remove System Framework" : "Remove Third Party Framework";

            var selections = table.GadgetSelections;

            if (selections.Count > 0)
            {
                int index = table.Items.IndexOf(selections[0]);
                frameworks.RemoveAt(index);

                UpdateFrameworkList(_systemFramework, frameworks, undoMessage);
            }
        }

        /// <summary>
        /// Wraps the whole-list assignment in an undoable action labelled with undoMessage, so each
        /// add, remove or edit is one undo step.
        /// </summary>
        private void UpdateFrameworkList(bool _systemFramework, ResourceList<GMExtensionFrameworkEntry> frameworks, string undoMessage)
        {
            UndoManager.DoUndoableAction(undoMessage, m_parentController, (() => { if (_systemFramework) SystemFrameworkEntries = frameworks; else ThirdPartyFrameworkEntries = frameworks; }), m_module);
        }

        /// <summary>
        /// Chooses the table by property name; any other property leaves frameworks null, so only
        /// the flag is set and cleared.
        /// </summary>
        private void OnControllerChanged(object _sender, string _propertyName)
        {
            m_handlingContollerChange = true;
            ResourceList<GMExtensionFrameworkEntry> frameworks = null;
            TableListBox table = null;
            bool systemFramework = false;

            if (_propertyName == SystemFrameWorks_PropertyName)
            {
                frameworks = SystemFrameworkEntries;
                table = m_propSystemFrameworks;
                systemFramework = true;
            }
            else if (_propertyName == ThirdPartyFrameWorks_PropertyName)
            {
                frameworks = ThirdPartyFrameworkEntries;
                table = m_propThirdPartyFrameworks;
                systemFramework = false;
            }

            if (frameworks != null)
            {
                // For example, with 3 entries and 5 rows, rows 4 and then 3 are removed; with 1
                // row, two placeholder rows are added, and then all 3 rows are rewritten from the
                // list.
                int count = frameworks.Count();

                // Rows are trimmed or padded until the table has as many rows as the list, then
                // every row's checkbox, name and embed mode are rewritten from the list by index. Row i always
                // mirrors entry i.
                while (table.ItemCount > count)
                    table.RemoveRow(table.ItemCount - 1);

                // Placeholder entries only create rows with the right gadgets; the loop below
                // overwrites their values.
                while (table.ItemCount < count)
                {
                    var newFramework = new GMExtensionFrameworkEntry();
                    newFramework.parent = m_parentController;

                    AddFrameworkToTable(newFramework, systemFramework);
                }

                for (int i = 0; i < count; i++)
                {
                    TableRow row = table.GetRow(i);
                    CheckBox checkbox = row.GetGadget(0) as CheckBox;
                    Label label = row.GetGadget(1) as Label;
                    GMExtensionFrameworkEntry entry = frameworks[i];

                    // These assignments can raise gadget events, but m_handlingContollerChange
                    // makes OnFrameworkEditComplete ignore them.
                    checkbox.Checked = entry.weakReference;
                    label.Caption = entry.name;
                    ComboBox listinput = row.GetGadget(2) as ComboBox;
                    listinput.SelectionListBox.SelectListItem(entry.embed);
                }
            }

            m_handlingContollerChange = false;
        }

        /// <summary>
        /// Forwards a slow double-click on a row to the name label in its middle cell, the label
        /// that AddFrameworkToTable makes editable in place.
        /// </summary>
        private void OnSlowDoubleClick(bool _systemFramework)
        {
            TableListBox table = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;

            var selection = table.GadgetSelections;

            if (selection.Count > 0)
            {
                Grid entryGrid = selection[0] as Grid;
                // Checks for exactly three cells, matching the checkbox, label and combo layout
                // built in AddFrameworkToTable.
                if (entryGrid != null && entryGrid.GridCells.Count == 3)
                {
                    GUIBase entry = entryGrid.GridCells[1];

                    if (entry != null)
                    {
                        Label entryLabel = entry.Gadgets[0] as Label;
                        if (entryLabel != null)
                        {
                            entryLabel.MouseSlowLeftDoubleClick();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called by any of a row's three gadgets. It finds the row's current index, compares the
        /// gadgets with the stored entry, and commits only when the name, weak-reference flag or
        /// embed index differs, so repeated events with no change add no undo step.
        /// </summary>
        private void OnFrameworkEditComplete(TableRow _newEntry, Label _label, CheckBox _checkbox, bool _systemFramework, ComboBox _listinput)
        {
            if (!m_handlingContollerChange)
            {
                TableListBox table = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;
                ResourceList<GMExtensionFrameworkEntry> frameworks = new ResourceList<GMExtensionFrameworkEntry>(_systemFramework ? SystemFrameworkEntries : ThirdPartyFrameworkEntries);
                string undoMessage = _systemFramework ? "System Framework Update" : "Third Party Framework Update";

                int index = table.Items.IndexOf(_newEntry);
                GMExtensionFrameworkEntry oldEntry = frameworks[index];

                if (oldEntry.name != _label.Caption || oldEntry.weakReference != _checkbox.Checked || oldEntry.embed != _listinput.GetSelectedItemIndex())
                {
                    // A new entry replaces the old one in the copied list rather than modifying
                    // oldEntry itself.
                    var newEntry = new GMExtensionFrameworkEntry();
                    newEntry.parent = m_parentController;
                    newEntry.name = _label.Caption;
                    newEntry.weakReference = _checkbox.Checked;
                    newEntry.embed = _listinput.GetSelectedItemIndex();

                    frameworks[index] = newEntry;

                    UpdateFrameworkList(_systemFramework, frameworks, undoMessage);
                }
            }
        }

        /// <summary>
        /// Builds one row with three cells: a fixed 24-wide checkbox for weakReference, an editable
        /// label for the name, and a 140-wide combo for the embed mode. The combo items are added
        /// in the order do not embed, embed and sign, embed without signing, so embed values 0, 1
        /// and 2 select them by index.
        /// </summary>
        private void AddFrameworkToTable(GMExtensionFrameworkEntry _kvp, bool _systemFramework)
        {
            int ddwidth = 140;
            TableListBox table = _systemFramework ? m_propSystemFrameworks : m_propThirdPartyFrameworks;
            ComboBox listinput = new SolbeTec.GUI.Gadgets.ComboBox();
            listinput.Width = new GUIAlignmentInput(ddwidth);
            Label listitem;

            listitem = new Label();
            listitem.LocalisationCaption = "FrameworkEmbed_DoNotEmbed";
            listinput.SelectionListBox.AddListItem(listitem);
            listitem = new Label();
            listitem.LocalisationCaption = "FrameworkEmbed_EmbedAndSign";
            listinput.SelectionListBox.AddListItem(listitem);
            listitem = new Label();
            listitem.LocalisationCaption = "FrameworkEmbed_EmbedWithoutSigning";
            listinput.SelectionListBox.AddListItem(listitem);

            listinput.SelectionListBox.SelectListItem(_kvp.embed);

            CheckBox checkbox = new CheckBox();
            checkbox.Checked = _kvp.weakReference;
            checkbox.ToolTipLocalisationCaption = "ExtensionEditor_CheckForWeakRef";

            Label label = new Label(_kvp.name);
            label.AllowEditInPlace = true;
            GUIBase[] entries = new GUIBase[] { checkbox, label, listinput };
            GridLayout[] layout = new GridLayout[] { new GridLayout(24, eGridLayoutMode.Fixed, true), new GridLayout(0, eGridLayoutMode.Flexi), new GridLayout(0, eGridLayoutMode.Flexi) };

            TableRow newRow = table.AddRow(entries, layout);
            // Each handler captures its own row and gadgets, and OnFrameworkEditComplete looks up
            // the row's index at event time, so rows removed above it do not break the mapping.
            checkbox.OnValueChanged += delegate (string _newValue) { OnFrameworkEditComplete(newRow, label, checkbox, _systemFramework, listinput); };
            label.OnEditComplete += delegate (string _newCaption, string _oldCaption) { OnFrameworkEditComplete(newRow, label, checkbox, _systemFramework, listinput); };
            listinput.OnSelectionChange += delegate (GUIBase _selection) { OnFrameworkEditComplete(newRow, label, checkbox, _systemFramework, listinput);  };

            MouseCallback onSlowDoubleClick = delegate (float _x, float _y, Core.Utils.eMouseButtons _buttons) { OnSlowDoubleClick(_systemFramework); };

            newRow.OnMouseSlowLeftDoubleClick += onSlowDoubleClick;
            // Detaches the slow double-click handler when the row is destroyed.
            newRow.OnDestroyed += delegate (GUIBase _) { newRow.OnMouseSlowLeftDoubleClick -= onSlowDoubleClick; };
        }


    }
}
