/*
 * Builds and drives the property panel for one extension function, shown inside a tab: the
 * constructor loads a named layout, fills the return-type box, the argument table and two
 * checkboxes from the function object, and wires every gadget event. Edits from gadgets are mostly
 * applied through UndoManager as new argument lists or values. The function object then reports
 * the property change back to OnControllerChange, which redraws the matching gadgets. The
 * m_handlingControllerOnChange flag is shared between that redraw path and the gadget handlers so
 * a redraw does not record a second undoable action. Watchers and the delete handler registered in
 * the constructor are removed when the root gadget is destroyed.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor.Preferences;
using MainPropsWindow = SolbeTec.Plugins.MiscPlugins.Extensions.MainPropsWindow;
using UndoManager = SolbeTec.Core.Utils.UndoManager;
using Language = SolbeTec.Core.Utils.Language;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
internal class FunctionPropsPanel
{
    /// <summary>
    /// Function being edited; FunctionPropsWindow reads it to match tabs to functions.
    /// </summary>
    public GMExtensionFunction m_controller;
    /// <summary>
    /// Owning extension file, set by FunctionPropsWindow after construction; UpdateLayout and
    /// CheckInvalidArguments read it.
    /// </summary>
    public GMExtensionFile m_fileController;
    
    private ExtensionEditorModule m_module;
    private TabItem m_parentTab;

    private Grid m_informationTable;
    private Grid m_informationJSDoc;
    private ComboBox m_propReturnType;
    private Button m_propAddArgument;
    private Button m_propRemoveArgument;
    private CheckBox m_propVarArgsCheckbox;
    private TableGadget m_argsTable;
    private TextBox m_functionNameTextbox;
    private readonly CheckBox m_propHiddenCheckbox;
    
    public GUIBase RootGadget;
    
    /// <summary>
    /// Tag values stored on the type labels; they are the integers written into args and
    /// returnType.
    /// </summary>
    private static int STRING_TAG = 1;
    private static int DOUBLE_TAG = 2;
    
    /// <summary>
    /// True only while OnControllerChange is running, so gadget callbacks fired by its redraw skip
    /// creating undo actions.
    /// </summary>
    private bool m_handlingControllerOnChange;

    public FunctionPropsPanel(ExtensionEditorModule _module, GMExtensionFunction _func, TabItem _tab)
    {
        m_module = _module;
        m_controller = _func;
        m_parentTab = _tab;
        
        // The first gadget of the created layout is taken as the window that holds the named child
        // gadgets.
        List<IGadget> gadgetList = m_module.m_windowManager.CreateLayout("ExtensionFunctionProperties");
        Window win = (Window) gadgetList[0];
        RootGadget = win.FindGadget("extFunctionGrid");
        
        m_informationJSDoc = (Grid) RootGadget.FindGadget("newExtFunctionDef");
        m_informationTable = (Grid) RootGadget.FindGadget("oldExtFunctionDef");
        MultiLineTextBox m_infotextjs = (MultiLineTextBox) m_informationJSDoc.FindGadget("newExtFunctionDefDoc");
        m_infotextjs.FontName = CodeEditorColours.DefaultCodeFont;
        m_infotextjs.FontSize = (float)CodeEditorColours.DefaultCodeFontSize;
        
        m_propReturnType = (ComboBox) RootGadget.FindGadget("extEditorFunctionPropReturnType");
        m_propAddArgument = (Button) RootGadget.FindGadget("extEditorFunctionPropAddArgument");
        m_propRemoveArgument = (Button) RootGadget.FindGadget("extEditorFunctionPropRemoveArgument");
        m_propVarArgsCheckbox = (CheckBox) RootGadget.FindGadget("extEditorFunctionPropVarArgs");
        m_argsTable = (TableGadget) RootGadget.FindGadget("extEditorFunctionArgumentsTable");
        m_functionNameTextbox = (TextBox) RootGadget.FindGadget("extEditorFunctionPropName");
        m_propHiddenCheckbox = (CheckBox) RootGadget.FindGadget("extEditorFunctionPropHidden");
        
        _tab.Label = m_controller.name;
        
        ListBox list = m_propReturnType.SelectionListBox;
        if (list != null)
        {
            list.GetListItem(0).Tag = STRING_TAG;
            list.GetListItem(1).Tag = DOUBLE_TAG;
        }
        
        // returnType is one-based while list items are zero-based, so returnType 1 selects item 0
        // (string) and 2 selects item 1 (double).
        m_propReturnType.SetDisplayGadget(m_propReturnType.SelectionListBox.GetListItem(m_controller.returnType - 1));
        
        m_argsTable.SetHeadings("ExtensionEditor_Key", "ExtensionEditor_Value");
        
        for (int i = 0; i < m_controller.args.Count; ++i)
        {
            FunctionPropsAddArgument(i, m_controller.args[i]);
        }

        MainPropsWindow.ExtensionKind extensionKind = (MainPropsWindow.ExtensionKind)m_controller.kind;

        // Only GML and JS functions can take variable arguments; for other kinds the checkbox
        // stays disabled and no handler is attached.
        if (extensionKind != MainPropsWindow.ExtensionKind.Gml && extensionKind != MainPropsWindow.ExtensionKind.Js)
        {
            m_propVarArgsCheckbox.RequestDisabled = true;
        }
        else
        {
            // An argCount of -1 marks variable arguments.
            m_propVarArgsCheckbox.Checked = m_controller.argCount == -1;
                    
            m_propVarArgsCheckbox.OnUpdated.DoEveryTime(delegate (bool _checked)
            {
                if (!m_handlingControllerOnChange)
                {
                    UndoManager.DoUndoableAction("Toggle variable arguments", m_controller, delegate
                    {
                        // Unchecking restores a fixed count equal to the current number of
                        // arguments, e.g. three args gives argCount 3.
                        m_controller.argCount = _checked ? -1 : m_controller.args.Count;
                    }, m_module);
                }
            });
        }
        
        m_propHiddenCheckbox.Checked = m_controller.hidden;
        
        m_propHiddenCheckbox.OnUpdated.DoEveryTime(delegate (bool _checked)
        {
            m_controller.hidden = _checked;
        });

        m_propAddArgument.OnButtonClick.DoEveryTime(AddArgument);
        m_propRemoveArgument.OnButtonClick.DoEveryTime(RemoveSelectedArgument);
        m_propReturnType.OnSelectionChange.DoEveryTime(OnReturnTypeChange);
        
        // Model changes, including undo and redo, reach the gadgets through OnControllerChange.
        m_controller.StartWatchingForChange(OnControllerChange);
        
        m_argsTable.AddMouseDownCallback(delegate(float _x, float _y, Core.Utils.eMouseButtons _buttons)
        {
            if (_buttons == Core.Utils.eMouseButtons.Right)
            {
                ShowContextMenu();
            }
        });

        m_propReturnType.OnDestroyed.DoEveryTime(delegate
                {
                    m_propReturnType.OnSelectionChange.Remove(OnReturnTypeChange);
                });
                
        // Closes this panel's tab when the function object is deleted.
        DeleteEventCallback onDelete = delegate (ResourceBase _obj)
        {
            if (m_parentTab != null)
            {
                m_parentTab.TabControlGadget.CloseTab(m_parentTab);
            }
        };
        m_controller.OnDeleted += onDelete;
        
        // Unhooks the model watcher and delete handler so the function object does not keep
        // calling into a destroyed panel.
        RootGadget.OnDestroyed.DoEveryTime(delegate
                {
                    m_controller.StopWatchingForChange(OnControllerChange);
                    m_controller.OnDeleted -= onDelete;
                });

        // Bound last, after every gadget has been set up from the model.
        RootGadget.BindModelObject(m_controller);
    }

    /// <summary>
    /// Enables the JSDoc view when the file uses the runner interface and the old table view
    /// otherwise; with no file controller the table view is shown.
    /// </summary>
    public void UpdateLayout()
    {
        bool usesRunnerInterface = m_fileController?.usesRunnerInterface ?? false;
        m_informationJSDoc.RequestDisabled = !usesRunnerInterface;
        m_informationTable.RequestDisabled = usesRunnerInterface;
    }
    
    /// <summary>
    /// Appends a string-typed argument to a copy of the list and assigns the copy as one undoable
    /// action, then checks the new list for mixed types.
    /// </summary>
    private void AddArgument()
    {
        ResourceList<int> args = new ResourceList<int>(m_controller.args);
        args.Add(STRING_TAG);
                
        UndoManager.DoUndoableAction("Add argument", m_controller, delegate
        {
            m_controller.args = args;
        }, m_module);

        CheckInvalidArguments(args);
    }

    /// <summary>
    /// Removes every selected row's argument from a copy of the list in one undoable action.
    /// </summary>
    private void RemoveSelectedArgument()
    {
        List<TableRow> allrows = m_argsTable.GetRows();
        List<TableRow> selection = m_argsTable.GetSelectedRows();
        ResourceList<int> args = new ResourceList<int>(m_controller.args);

        // Walks backwards so each RemoveAt leaves the lower indices still to be visited in place;
        // rows are built in argument order, so row i is args[i]. With three args and rows 0 and 2
        // selected, index 2 then 0 is removed, leaving the old args[1].
        for (int i = allrows.Count - 1; i >= 0; --i)
        {
            if (selection.Contains(allrows[i]))
            {
                args.RemoveAt(i);
            }
        }
        
        UndoManager.DoUndoableAction(selection.Count > 1 ? "Remove arguments" : "Remove argument", m_controller, delegate
        {
            m_controller.args = args;
        }, m_module);
    }

    private void OnReturnTypeChange(GUIBase _selection)
    {
        if (m_handlingControllerOnChange)
        {
            // If we are handling a propery change from the controller, ignore gadget interaction.
            return;
        }
        
        Label lab = _selection as Label;
        // The selected label's Tag holds STRING_TAG or DOUBLE_TAG.
        int newReturnType = (int)(lab.Tag);

        // Choosing the type already stored records no undo action.
        if (newReturnType != m_controller.returnType)
        {
            UndoManager.DoUndoableAction("Toggle return type", m_controller, delegate
            {
                m_controller.returnType = newReturnType;
            }, m_module);
        }
    }
      
    /// <summary>
    /// Redraws only the gadgets tied to the changed property; other property names leave the panel
    /// as it is.
    /// </summary>
    private void OnControllerChange(object _sender, string _propertyName)
    {
        m_handlingControllerOnChange = true;

        switch (_propertyName)
        {
            case "name":
                m_parentTab.Label = m_controller.name;
                break;
                
            case "args":
                // Rebuilds every row because each row's combo box captures its own index.
                m_argsTable.ClearContents();
                for (int i = 0; i < m_controller.args.Count; ++i)
                {
                    FunctionPropsAddArgument(i, m_controller.args[i]);
                }
                break;
                
            case "returnType":
                m_propReturnType.SetDisplayGadget(m_propReturnType.SelectionListBox.GetListItem(m_controller.returnType - 1));
                break;

            case "argCount":
                m_propVarArgsCheckbox.Checked = m_controller.argCount == -1;
                break;
        }
        
        m_handlingControllerOnChange = false;
    }

    /// <summary>
    /// Adds one table row for argument _index: a caption label that ignores the mouse, so clicks
    /// reach the row, plus a type combo box.
    /// </summary>
    private void FunctionPropsAddArgument(int _index, int _value)
    {
        Label noMouseHandle = new Label("argument" + _index);
        noMouseHandle.HandleMouseEvents = false;
        
        ComboBox newCB = CreateArgumentTypeComboBox(
            _value,
            delegate (GUIBase _selection)
            {
                // Replaces only the entry at the captured index in a copy of the list, then
                // assigns it as an undoable action.
                Label lab = _selection as Label;
                ResourceList<int> args = new ResourceList<int>(m_controller.args);
                args[_index] = (int)(lab.Tag);

                UndoManager.DoUndoableAction("Add argument", m_controller, delegate
                {
                    m_controller.args = args;
                }, m_module);
                
                CheckInvalidArguments(args);
            }
        );

        m_argsTable.AddRow(new GUIBase[] { noMouseHandle, newCB });
    }

    /// <summary>
    /// Shows a warning when a list of more than four arguments mixes types, for functions whose
    /// kind equals 1 or whose file has proxy files. For [1,1,1,1,2] the fifth entry differs and the
    /// warning shows; [1,1,1,1] has only four entries and is not checked.
    /// </summary>
    private void CheckInvalidArguments(IReadOnlyList<int> _list)
    {
        // Check for combinations of argument types which will cause errors.
        // Only show single warning for new arguments also.

        if (1 == m_controller.kind || 0 < m_fileController.ProxyFiles.Count)
        {
            if (4 < _list.Count)
            {
                int first = _list[0];
                bool allTheSame = true;
                for (int i = 1; i < _list.Count; i++)
                {
                    if (_list[i] != first)
                    {
                        allTheSame = false;
                        break;
                    }
                }

                if (allTheSame == false)
                {
                    // The dialog is deferred until after the next layout pass.
                    WindowManager.OnPostLayout.DoOnce(delegate()
                    {
                        MessageDialog.ShowWarning("Extension_Error", "ExtensionFunction_4DiffArgs", new string[] { m_controller.name });
                    });
                }
            }
        }
    }
    
    /// <summary>
    /// Removes selected arguments using the index parsed from each row caption.
    /// </summary>
    private void FunctionPropsRemoveArgument(GMExtensionFunction _controller)
    {
        List<TableRow> selectedRows = m_argsTable.GetSelectedRows();
        if (selectedRows != null)
        {
            List<int> indices = new List<int>();
            
            foreach (TableRow currentRow in selectedRows)
            {
                Label currentLabel = currentRow.GetGadget(0) as Label;
                if (currentLabel != null)
                {
                    // Skips the eight characters of the "argument" prefix, so "argument3" gives
                    // index 3.
                    int index = int.Parse(currentLabel.Caption.Substring(8));
                    indices.Add(index);
                }
            }

            // Sort the indices in descending order to avoid invalidating other indices when deleting.
            indices.Sort((x, y) => x < y ? 1 : -1);

            // Edits the function's own list in place, then assigns it back to the property.
            ResourceList<int> args = _controller.args;
            foreach (int index in indices)
            {
                args.RemoveAt(index);
            }
            _controller.args = args;
        }
    }
    
    /// <summary>
    /// Builds a string/double combo box tagged with the same values as the return-type list; an
    /// _argType of 1 shows string and any other value shows double.
    /// </summary>
    private ComboBox CreateArgumentTypeComboBox(long _argType, ComboBoxSelectionChange _onChange)
    {
        ComboBox newComboBox = new ComboBox();
        Label stringLabel = new Label("string");
        Label doubleLabel = new Label("double");

        stringLabel.Tag = STRING_TAG;
        doubleLabel.Tag = DOUBLE_TAG;
        
        newComboBox.AddItem(stringLabel);
        newComboBox.AddItem(doubleLabel);

        newComboBox.SetDisplayGadget(_argType == 1 ? stringLabel : doubleLabel);
        newComboBox.OnSelectionChange.DoEveryTime(_onChange);

        return newComboBox;
    }

    private void ShowContextMenu()
    {
        ContextMenu menu = new ContextMenu();

        menu.AddEntry(Language.GetString("ExtensionEditor_AddArgument"), AddArgument);

        // Remove is offered only when at least one row is selected.
        if (m_argsTable.GetSelectedRows().Count != 0)
        {
            menu.AddEntry(Language.GetString("ExtensionEditor_RemoveSelected"), RemoveSelectedArgument);
        }
        
        menu.ActivateMenuAtMousePos(m_argsTable);
    }
    
    /// <summary>
    /// Deletes selected arguments when the argument table's window is active and reports whether
    /// the key was handled.
    /// </summary>
    internal bool DeleteKeyPressed()
    {
        if (m_module.m_windowManager.ActiveWindow == m_argsTable.GetParentWindow())
        {
            RemoveSelectedArgument();
            return true;
        }

        return false;
    }
    
    internal void SelectFunctionName()
    {
        m_module.m_windowManager.SetFocus(m_functionNameTextbox, true);
        m_functionNameTextbox.SelectAll();
    }
}
}
