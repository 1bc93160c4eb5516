/*
 * Builds and drives the Android properties panel of an extension editor. It shows a table of
 * Android permission strings, two buttons that copy chosen folders into the extension's
 * AndroidSource tree, and a code-injection text box that is checked as HTML. Permission edits
 * never touch the table directly: each one builds a copied ResourceList, assigns it to the
 * GMExtension through UndoManager, and OnControllerChange then brings the table rows in line with
 * the list. The window watches the controller for changes from construction until the window is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    /// <summary>
    /// Holds the GMExtension being edited and the gadgets found in the ExtensionAndroidProperties
    /// layout. Every handler below reads m_parentController rather than the constructor argument.
    /// </summary>
    internal class AndroidPropsWindow : BasePropsWindow
    {
        //=====================================================================
        private GMExtension                         m_parentController;
        /// <summary>
        /// Read once at construction; both folder-copy handlers build every AndroidSource path from
        /// it.
        /// </summary>
        private string                              m_extensionPath;

        /// <summary>
        /// Row order follows the index order of androidPermissions, and the edit and remove
        /// handlers rely on that to map a row to a list index.
        /// </summary>
        private TableListBox                        m_propPermissions;
        private Button                              m_propAddPermissionButton;
        private Button                              m_propRemovePermissionButton;

        private Button                              m_addAndroidSDK;
        private Button                              m_addAndroidSource;

        /// <summary>
        /// Its text is parsed again on every change, and any error is shown in m_codeinjectlabel.
        /// </summary>
        private MultiLineTextBox                    m_codeinjectbox;
        private Label                               m_codeinjectlabel;
        //=====================================================================

        public AndroidPropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController): base(_module)
        {
            // The as cast yields null for a resource that is not a GMExtension, and the next line
            // would then throw, so callers must pass a GMExtension.
            m_parentController  = _parentController as GMExtension;
            m_extensionPath     = m_parentController.adapter<GMExtensionAdapter>().GetExtensionDirectory();

            //------------------------------------------------
            m_window = m_module.CreateLayout(_gadget, "ExtensionAndroidProperties");

            m_propPermissions               = m_window.FindGadget<TableListBox>("extEditorAndroidPropsPermissions", true);
            m_propAddPermissionButton       = m_window.FindGadget<Button>("extEditorAndroidPropsAddPermission", true);
            m_propRemovePermissionButton    = m_window.FindGadget<Button>("extEditorAndroidPropsRemovePermission", true);

            m_addAndroidSDK                 = m_window.FindGadget<Button>("AddAndroidSDK", true);
            m_addAndroidSource              = m_window.FindGadget<Button>("AddAndroidSource", true);

            m_codeinjectbox                 = m_window.FindGadget<MultiLineTextBox>("extEditorAndroidCodeInjection", true);
            m_codeinjectlabel               = m_window.FindGadget<Label>("extTextLabelAndroidCodeInjection", true);

            // Seeds one editable row per existing permission before any handler is attached, so
            // this initial fill goes through no undo action.
            foreach (string item in m_parentController.androidPermissions)
            {
                AndroidPropsAddPermissionLabel(item);
            }

            m_propPermissions.UpdateRowColouring();
            
            m_propAddPermissionButton.OnButtonClick.DoEveryTime(AndroidPropsAddDefaultPermission);
            m_propRemovePermissionButton.OnButtonClick.DoEveryTime(AndroidPropsRemovePermission);
            m_addAndroidSDK.OnButtonClick.DoEveryTime(AddAndroidSDK);
            m_addAndroidSource.OnButtonClick.DoEveryTime(AddSourceFolder);
            m_codeinjectbox.OnTextChanged.DoEveryTime(OnTexthange_CodeInject);

            // Watching starts here and is stopped in the OnDestroyed handler below, so the
            // controller does not keep calling into a window that is gone.
            m_parentController.StartWatchingForChange(OnControllerChange);

            m_window.BindModelObject(m_parentController);

            m_window.OnDestroyed.DoEveryTime((GUIBase _g) => { m_parentController.StopWatchingForChange(OnControllerChange); });
        }

        internal override void Refresh()
        {
            // Clears the binding before binding the same controller again, so the layout goes
            // through a full bind cycle.
            m_window.BindModelObject(null);
            m_window.BindModelObject(m_parentController);
        }

        private void OnTexthange_CodeInject(string text)
        {
            // The text is parsed with HtmlAgilityPack on each change. The caption is reset first
            // so that a clean parse clears an earlier error.
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(text);
            m_codeinjectlabel.Caption = "Code Injection:";

            // Only the first entry of ParseErrors is shown; the break stops after it.
            foreach (var err in doc.ParseErrors)
            {
                m_codeinjectlabel.Caption = "Code Injection:         XML ERROR: " + err.Reason;
                break;
            }
        }

        private void OnControllerChange(object _sender, string _propertyName)
        {
            Console.WriteLine("_propertyName: "+_propertyName);
            // nameof gives "androidPermissions", so only changes to that property reach the row
            // sync. Other property names are printed and ignored.
            if (_propertyName == nameof(m_parentController.androidPermissions))
            {
                int pCount = m_parentController.androidPermissions.Count;
                int gadgetCount = m_propPermissions.ItemCount;

                // When the list grew, only its last entry is appended as a row. For example,
                // adding one permission to three rows gives pCount 4 and gadgetCount 3, so one new
                // row is added.
                if (pCount > gadgetCount)
                {
                    string c = m_parentController.androidPermissions.Last();
                    AndroidPropsAddPermissionLabel(c);
                }
                else if (pCount < gadgetCount)
                {
                    // Rows are removed from the end. With 5 rows and 3 permissions, row 4 and then
                    // row 3 go, leaving indices 0 to 2.
                    int itemsToRemove = gadgetCount - pCount;

                    for (int i = 0; i < itemsToRemove; i++)
                    {
                        m_propPermissions.RemoveRow(gadgetCount - 1 - i);
                    }
                }

                // Once the counts match, every row caption is rewritten from the list. This also
                // covers in-place edits and removals from the middle, where the surviving rows
                // keep their old text until this point.
                if (pCount == m_propPermissions.ItemCount)
                {
                    for (int i = 0; i < pCount; i++)
                    {
                        var tableRow = m_propPermissions.Items[i] as TableRow;
                        var label = tableRow.GetGadget(0) as Label;
                        label.Caption = m_parentController.androidPermissions[i];
                    }
                }
            }
        }

        private void AddAndroidSDK()
        {
            // The selection callback receives a list of folder paths, and each one is copied under
            // AndroidSource/Sdk.
            ExtensionEditorModule.DialogOpenFile(null, (List<string> _selection) =>
            {
                string AndroidSource = RalvoVel.Combine(m_extensionPath, "AndroidSource");
                string SDKDir = RalvoVel.Combine(AndroidSource, "Sdk");
                // Groups the directory creations and copies into one SourceControlAction named
                // after this handler.
                SourceControlAction act = new SourceControlAction("MainPropsWindow:" + nameof(AddAndroidSDK), null);
                // All four AndroidSource subfolders are added on every run, not only Sdk, and
                // AddSourceFolder does the same.
                act.AddDirectory(RalvoVel.Combine(AndroidSource, "Java"));
                act.AddDirectory(RalvoVel.Combine(AndroidSource, "libs"));
                act.AddDirectory(RalvoVel.Combine(AndroidSource, "res"));

                act.AddDirectory(SDKDir);
                foreach (string SDKRootDir in _selection)
                {
                    // Each selected folder keeps its own name under Sdk; for example, a selection
                    // ending in "foo" is copied to AndroidSource/Sdk/foo.
                    string SDKDirName = RalvoVel.GetFileName(SDKRootDir);
                    string SDKTarget = RalvoVel.Combine(SDKDir, SDKDirName);
                    act.CopyDirectory(SDKRootDir, SDKTarget);
                }

                // The project watcher ignores this extension while the copy runs. Both the
                // completion handler and the error handler lift the ignore, so either outcome
                // restores watching.
                ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);
                act.OnCompleted.DoEveryTime((string _description, object _userdata) =>
                {
                    ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                });

                act.OnError.DoEveryTime((string _description, object _userdata) =>
                {
                    ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                });

                act.End();
            }, false, true);
        }

        private void AddSourceFolder()
        {
            ExtensionEditorModule.DialogOpenFile(null, (List<string> _selection) =>
            {
                SourceControlAction act = new SourceControlAction("MainPropsWindow:" + nameof(AddSourceFolder), null);

                string AndroidSource = RalvoVel.Combine(m_extensionPath, "AndroidSource");
                string JavaDir = RalvoVel.Combine(AndroidSource, "Java");
                act.AddDirectory(RalvoVel.Combine(AndroidSource, "libs"));
                act.AddDirectory(RalvoVel.Combine(AndroidSource, "res"));

                act.AddDirectory(RalvoVel.Combine(AndroidSource, "Sdk"));
                act.AddDirectory(JavaDir);
                foreach (string JBrootPath in _selection)
                {
                    // Unlike AddAndroidSDK, every selection is copied with the Java folder itself
                    // as the target, not a subfolder named after the selection.
                    act.CopyDirectory(JBrootPath, JavaDir);
                }

                ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);

                act.OnCompleted.DoEveryTime((string _description, object _userdata) =>
                {
                    ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                });

                act.OnError.DoEveryTime((string _description, object _userdata) =>
                {
                    ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
                });

                act.End();
            }, false, true);
        }

        /// <summary>
        /// Appends one table row for a permission caption. The row changes the model only through
        /// the undo system and never edits the list in place.
        /// </summary>
        private void AndroidPropsAddPermissionLabel(string _caption)
        {
            Label newLabel = new Label(_caption);
            newLabel.Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false);
            newLabel.AllowEditInPlace = true;
            newLabel.Tag = m_parentController;

            GUIBase[] sublabels = new GUIBase[] { newLabel, };
            GridLayout[] layout = new GridLayout[] { new GridLayout(100.0f, eGridLayoutMode.Percentage), };

            TableRow newEntry = m_propPermissions.AddRow(sublabels, layout);

            Label.LabelEditComplete onLabelEditComplete = (string _newCaption, string _oldCaption) =>
            {
                // The row's index is looked up when the edit completes, not when the row was made,
                // so rows removed above it in the meantime do not point it at the wrong entry.
                int index = ((ListBox)m_propPermissions).Items.IndexOf(newEntry);
                // A copy is changed and then assigned as a whole, so the undoable action sets the
                // entire property value.
                var permissions = new ResourceList<string>(m_parentController.androidPermissions);
                permissions[index] = _newCaption;

                UndoManager.DoUndoableAction("Update android permission", m_parentController, () => {
                    m_parentController.androidPermissions = permissions;
                }, m_module);
            };

            // Double-clicking anywhere on the row starts in-place editing of its label.
            MouseCallback onDoubleClick = (float _x, float _y, eMouseButtons _buttons) =>
            {
                newLabel.EditLabelInPlace(true);
            };

            newLabel.OnEditComplete.DoEveryTime(onLabelEditComplete);
            newEntry.OnMouseLeftDoubleClick.DoEveryTime(onDoubleClick);

            // Both handlers capture this row and label, so they are detached when the label is
            // destroyed.
            newLabel.OnDestroyed.DoEveryTime((GUIBase _gadget) => {
                newLabel.OnEditComplete.Remove(onLabelEditComplete);
                newEntry.OnMouseLeftDoubleClick.Remove(onDoubleClick);
            });
        }

        private void AndroidPropsAddDefaultPermission()
        {
            // Adds a fixed placeholder string, which can then be renamed by double-clicking its
            // row.
            AndroidPropsAddPermission("android.permission.PLACEHOLDER");
        }

        /// <summary>
        /// No row is added here. The table grows when OnControllerChange sees the list longer than
        /// the row count.
        /// </summary>
        private void AndroidPropsAddPermission(string _permissionString)
        {
            ResourceList<string> permissions = new ResourceList<string>(m_parentController.androidPermissions);
            permissions.Add(_permissionString);

            UndoManager.DoUndoableAction("Add android permission", m_parentController, () => {
                m_parentController.androidPermissions = permissions;
            }, m_module);
        }

        private void AndroidPropsRemovePermission()
        {
            // Only the first selected row is removed, and nothing happens when no row is selected.
            List<GUIBase> selections = ((ListBox)m_propPermissions).GadgetSelections;
            
            if (selections.Count > 0)
            {
                // The row index equals the list index because OnControllerChange keeps the rows in
                // list order.
                int index = ((ListBox)m_propPermissions).Items.IndexOf(selections[0]);

                ResourceList<string> permissions = new ResourceList<string>(m_parentController.androidPermissions);
                permissions.RemoveAt(index);

                UndoManager.DoUndoableAction("Remove android permission", m_parentController, () => {
                    m_parentController.androidPermissions = permissions;
                }, m_module);
            }
        }
    }
}
