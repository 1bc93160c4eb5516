/*
 * Builds and runs the Android section of the extension editor. It loads a layout, mirrors the
 * extension's androidPermissions list into a table of editable labels, checks the code injection
 * text, and copies user-chosen folders into the extension's AndroidSource tree. After
 * construction, every permission edit (add, remove, rename) changes a copy of the list and assigns
 * it inside an undoable action. The table then catches up in OnControllerChange when the extension
 * reports the "androidPermissions" change. Change watching starts in the constructor and stops
 * when the window is destroyed.
 */
namespace SolbeTec.Plugins.CorePlugins.Extensions;

using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec;


using System.Collections.Generic;
using System.Linq;


class AndroidPropsWindow : BasePropsWindow
{
    // Android props
    private GMExtension m_parentController;
    /// <summary>
    /// Root folder of the extension, under which the AndroidSource, Java, libs, res and Sdk folders
    /// are placed.
    /// </summary>
    private string m_extensionPath;
    /// <summary>
    /// One row per permission, each holding a single Label, in the same order as
    /// androidPermissions, so a row's index is used as the list index when renaming or removing.
    /// </summary>
    private TableListBox m_propPermissions;
    private Button m_propAddPermissionButton;
    private Button m_propRemovePermissionButton;
    private Button m_addAndroidSDK;
    private Button m_addAndroidSource;
    private MultiLineTextBox m_codeinjectbox;
    /// <summary>
    /// Its caption doubles as the place where a parse error in the injection text is shown.
    /// </summary>
    private Label m_codeinjectlabel;
    
    public AndroidPropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController) :
        base(_module)
    {
        m_parentController = _parentController as GMExtension;
        m_extensionPath = m_parentController.adapter<GMExtensionAdapter>().GetExtensionDirectory();
        m_window = m_module.CreateLayout(_gadget, "ExtensionAndroidProperties");        
        
        m_propPermissions = m_window.FindGadget<TableListBox>("extEditorAndroidPropsPermissions");
        m_propAddPermissionButton = m_window.FindGadget<Button>("extEditorAndroidPropsAddPermission");
        m_propRemovePermissionButton = m_window.FindGadget<Button>("extEditorAndroidPropsRemovePermission");
        m_addAndroidSDK = m_window.FindGadget<Button>("AddAndroidSDK");
        m_addAndroidSource = m_window.FindGadget<Button>("AddAndroidSource");
        m_codeinjectbox = m_window.FindGadget<MultiLineTextBox>("extEditorAndroidCodeInjection");
        m_codeinjectlabel = m_window.FindGadget<Label>("extTextLabelAndroidCodeInjection");
        
        
        
        // The first rows are added directly because change watching has not started yet.
        foreach (string perm in m_parentController.androidPermissions) 
        {
            AndroidPropsAddPermissionLabel(perm);
        }

        m_propPermissions.UpdateRowColouring();

        m_propAddPermissionButton.OnButtonClick += AndroidPropsAddDefaultPermission;
        m_propRemovePermissionButton.OnButtonClick += AndroidPropsRemovePermission;
        m_addAndroidSDK.OnButtonClick += AddAndroidSDK;
        m_addAndroidSource.OnButtonClick += AddSourceFolder;
        
        m_codeinjectbox.OnTextChanged += OnTexthange_CodeInject;
        
        // From here on, the table is only updated in response to changes to the extension.
        m_parentController.StartWatchingForChange(OnControllerChange);

        m_window.BindModelObject(m_parentController);

        // Unsubscribing on destroy keeps the extension from calling back into a window that no
        // longer exists.
        m_window.OnDestroyed += (GUIBase _g) =>
        {
            m_parentController.StopWatchingForChange(OnControllerChange);
        };

    }
    
    internal override void Refresh()
    {
        // Unbinding and then binding the same extension again makes the window bind to its current
        // state.
        m_window.BindModelObject(null);
        m_window.BindModelObject(m_parentController);
    }

    private void OnTexthange_CodeInject(string text)
    {
        // The text is parsed as HTML with HtmlAgilityPack, and any structural problems it finds
        // are listed in ParseErrors.
        var xml = new HtmlAgilityPack.HtmlDocument();
        xml.LoadHtml(text);
        
        // The caption is reset first, so it goes back to plain once an earlier error has been
        // corrected.
        m_codeinjectlabel.Caption = "Code Injection:";
        
        foreach (var error in xml.ParseErrors)
        {
            // Only the first error's reason is shown, and the loop returns straight away.
            m_codeinjectlabel.Caption = "Code Injection:         XML ERROR: "+error.Reason;
            return; //only show one error
        }
    }
    
    private void OnControllerChange(object _sender, string _propertyName)
    {
        System.Console.WriteLine("_propertyName: "+_propertyName);

        //Android permissions
        if (_propertyName == "androidPermissions")
        {
            // The extension's list is what counts. For example, removing B from [A,B,C] leaves 3
            // rows and 2 permissions, so the last row is removed and rows 0 and 1 are renamed to A
            // and C below.
            int permCount = m_parentController.androidPermissions.Count;
            int listCount = m_propPermissions.ItemCount;

            if (permCount > listCount)
            {
                // A larger list is treated as one new entry at the end, which is what
                // AndroidPropsAddPermission produces.
                string permString = m_parentController.androidPermissions.Last();
                AndroidPropsAddPermissionLabel(permString);
            }
            else if (permCount < listCount)
            {
                int numLabelsToRemove = listCount - permCount;
                for (int i = 0; i < numLabelsToRemove; i++)
                {
                    // Rows are removed from the end; the rename pass below then corrects the text
                    // of the rows that stay.
                    m_propPermissions.RemoveRow(listCount - 1 - i);
                }
            }

            // make sure the label is correct
            if (permCount == m_propPermissions.ItemCount)
            {
                for (int p = 0; p < permCount; p++)
                {
                    ((m_propPermissions.Items[p] as TableRow).GetGadget(0) as Label).Caption = m_parentController.androidPermissions[p];
                }
            }
        }
    }

    
    /// <summary>
    /// Add android sdk
    /// </summary>
    private void AddAndroidSDK()
    {
        // Each selected path is copied into AndroidSource/Sdk under its own name, so picking a
        // folder named Lib gives AndroidSource/Sdk/Lib. The same action also adds the Java, libs,
        // res and Sdk folders.
        ExtensionEditorModule.DialogOpenFile(null, delegate(List<string> _selection)
        {
            string androidFolder = RalvoVel.Combine(m_extensionPath, "AndroidSource");
            string androidSdkFolder = RalvoVel.Combine(androidFolder, "Sdk");
            
            SourceControlAction action = new SourceControlAction("MainPropsWindow:AddAndroidSDK", null);

            action.AddDirectory(RalvoVel.Combine(androidFolder, "Java"));
            action.AddDirectory(RalvoVel.Combine(androidFolder, "libs"));
            action.AddDirectory(RalvoVel.Combine(androidFolder, "res"));
            action.AddDirectory(androidSdkFolder);
            
            foreach (string f in _selection)
            {
                string workingFilename = RalvoVel.GetFileName(f);

                string destAndroidPath = RalvoVel.Combine(androidSdkFolder, workingFilename);

                action.CopyDirectory(f, destAndroidPath);
            }

            // The project watcher ignores the extension while the action runs. Both OnCompleted
            // and OnError undo this, so a failed copy does not leave the extension ignored.
            ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);
            action.OnCompleted += delegate(string _description, object _userdata)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
            };
            action.OnError += delegate(string _description, object _userdata)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
            };
            action.End(false);
        });
    }
    
    /// <summary>
    /// Copies the selected folders into the extension's Android Java source folder.
    /// </summary>
    private void AddSourceFolder()
    {
        // Unlike AddAndroidSDK, each selection is given the Java folder itself as its destination,
        // not a subfolder named after the selection.
        ExtensionEditorModule.DialogOpenFile(null, delegate(List<string> _selection)
        {
            SourceControlAction action = new SourceControlAction("MainPropsWindow:AddSourceFolder", null);

            string androidFolder = RalvoVel.Combine(m_extensionPath, "AndroidSource");
            string androidSourcelFolder = RalvoVel.Combine(androidFolder, "Java");

            action.AddDirectory(RalvoVel.Combine(androidFolder, "libs"));
            action.AddDirectory(RalvoVel.Combine(androidFolder, "res"));
            action.AddDirectory(RalvoVel.Combine(androidFolder, "Sdk"));
            action.AddDirectory(androidSourcelFolder);

            foreach (string f in _selection)
            {
                action.CopyDirectory(f, androidSourcelFolder);
            }

            // The ignore and unignore pairing works the same way as in AddAndroidSDK.
            ProjectInfo.Current?.Watcher.IgnoreResource(m_parentController);
            action.OnCompleted += delegate(string _description, object _userdata)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
            };
            action.OnError += delegate(string _description, object _userdata)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(m_parentController);
            };
            action.End(false);
        });
    }
    
  
    private void AndroidPropsAddPermissionLabel(string _caption)
    {
        Label newLabel = new Label(_caption);
        newLabel.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative);
        
        // Editing in place is turned on here, but it is started by a double-click on the row.
        newLabel.AllowEditInPlace = true;
		// Tagging the label with the extension ties the label to the extension.
		newLabel.Tag = m_parentController;

        GUIBase[] col = new GUIBase[] { newLabel };
        GridLayout[] dim = new GridLayout[] { new GridLayout(100.0f, eGridLayoutMode.Percentage) };
        // The single column fills the full width of the row.
        TableRow newEntry = m_propPermissions.AddRow(col, dim);

        Label.LabelEditComplete onLabelEditComplete = (string _newCaption, string _oldCaption) =>
        {
			// The index is looked up when the edit finishes, not when the row is made, because
			// rows above it may have been removed since then.
			int index = m_propPermissions.Items.IndexOf(newEntry);
			ResourceList<string> androidPermissions = new ResourceList<string>(m_parentController.androidPermissions);
			// A copy of the list is changed before the undoable assignment; the assignment is what
			// raises the change and records the undo step.
			androidPermissions[index] = _newCaption;

            UndoManager.DoUndoableAction("Update android permission", m_parentController, () =>
			{
                m_parentController.androidPermissions = androidPermissions;
			}, m_module);
        };

        MouseCallback onDoubleClick = (float _x, float _y, eMouseButtons _buttons) =>
        {
            newLabel.EditLabelInPlace(true);
        };


        newLabel.OnEditComplete += onLabelEditComplete;
        newEntry.OnMouseLeftDoubleClick += onDoubleClick;
        // Rows removed in OnControllerChange destroy their labels, and that is when these handlers
        // are taken off again.
        newLabel.OnDestroyed +=
            (GUIBase _gadget) =>
            {
                // stop listening when either object is destroyed
                newLabel.OnEditComplete -= onLabelEditComplete;
                newEntry.OnMouseLeftDoubleClick -= onDoubleClick;
            };
    }

    private void AndroidPropsAddDefaultPermission()
    {
        // A new permission starts with placeholder text, which the user then renames by
        // double-clicking its row.
        AndroidPropsAddPermission("android.permission.PLACEHOLDER");
    }

    private void AndroidPropsAddPermission(string _permissionString)
    {
        // The copy with the new entry becomes the list only inside the undoable action. The table
        // row appears later, when OnControllerChange sees that the list has grown.
        ResourceList<string> permissions = new ResourceList<string>(m_parentController.androidPermissions);
        permissions.Add(_permissionString);

        UndoManager.DoUndoableAction("Add android permission",
            m_parentController,
            () =>
            {
                m_parentController.androidPermissions = permissions;
            }, m_module);
    }

    private void AndroidPropsRemovePermission()
    {
        // Only the first selected row is removed. With nothing selected, nothing happens.
        List<GUIBase> selections = m_propPermissions.GadgetSelections;
        if (selections.Count > 0)
        {
            // Row position equals list index, because the rows are kept in the same order as
            // androidPermissions.
            int selIndex = m_propPermissions.Items.IndexOf(selections[0]);
            ResourceList<string> androidPermissions = new ResourceList<string>(m_parentController.androidPermissions);
            androidPermissions.RemoveAt(selIndex);

            UndoManager.DoUndoableAction("Remove android permission",
                m_parentController,
                () =>
                {
                    m_parentController.androidPermissions = androidPermissions;
                }, m_module);
        }
    }
}
