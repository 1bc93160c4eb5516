/*
 * Shows an extension file's constants as a grid, one row per constant, with name and value text
 * boxes and a delete button. The constructor watches the file: a "name" change updates the title
 * bar argument, a "constants" change rebuilds the grid, and deleting the file closes the window.
 * All three handlers are detached when the window is destroyed. Adding and removing a constant
 * change a copy of the list and assign it inside an undoable action, so the grid is only rebuilt
 * through the change notification.
 */
namespace SolbeTec.Plugins.MiscPlugins.Extensions;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec;

class ConstantPropsWindow : BasePropsWindow
{
    private GMExtension m_parentController;
    private GMExtensionFile m_fileController;
    private Grid m_grid;
    public ConstantPropsWindow(ExtensionEditorModule _module, GMExtension _parentController, GMExtensionFile _extFile) :
        base(_module)
    {
        m_fileController = _extFile;
        m_parentController = _parentController;
        var windowThing = m_module.m_windowManager.CreateLayout("ExtensionMacrosWindow");
        m_window = windowThing[0] as Window;
        m_grid = m_window.FindGadget<Grid>("table_grid");
        m_window.FindGadget<Button>("extEditorAddMacro").OnButtonClick += AddMacro;
        m_window.WindowTitleBar.LocalisationArguments = new string[] { _extFile.filename };
        ChangedEventCallback onChange = (object _sender, string _propertyName) =>
        {
            switch (_propertyName)
            {
                case "name":
                    m_window.WindowTitleBar.LocalisationArguments = new string[] { m_fileController.filename };
                    break;
                case "constants":
                    PopulateEntries();
                    break;
            }
        };
        DeleteEventCallback onDelete = (ResourceBase _obj) =>
        {
            m_window.Close(eWindowCloseReason.Cancel);
        };
        m_fileController.StartWatchingForChange(onChange);
        m_fileController.OnDeleted += onDelete;
        m_window.OnDestroyed += (GUIBase _g) =>
        {
            m_fileController.StopWatchingForChange(onChange);
            m_fileController.OnDeleted -= onDelete;
        };
        		
		
        PopulateEntries();
    }
    
    private void PopulateEntries()
    {
        // Row 0 is kept. Every other row is removed, and one row per constant is then appended at
        // the end.
        while (m_grid.NumRows > 1)
        {
            m_grid.RemoveRow(m_grid.NumRows - 1);
        }
        foreach (GMExtensionConstant macro in m_fileController.constants)
        {
            m_grid.InsertRow(m_grid.NumRows, new GridLayout(0, eGridLayoutMode.Auto));
            int row = m_grid.NumRows - 1;
            TextBox name = new TextBox();
            name.StyleName = "macro_name_texbox";
            name.BindModelObject(macro);
            m_grid.AddGadget(name, row, 0);
            TextBox value = new TextBox();
            value.StyleName = "macro_value_textbox";
            value.BindModelObject(macro);
            m_grid.AddGadget(value, row, 1);
            Button delete = new Button();
            delete.StyleName = "macro_delete_button";
            m_grid.AddGadget(delete, row, 2);
            // A C# foreach gives each pass its own macro variable, so each button removes the
            // constant of its own row.
            delete.OnButtonClick += () =>
            {
                RemoveMacro(macro);
            };
        }
        // The splitter is rebuilt after the rows change so that it spans the new row count.
        m_grid.RemoveSplitters();
        m_grid.AddSplitter(eGUIDirection.Horizontal, 0, 1, m_grid.NumRows, 1);
    }

    internal void ProjectLayoutSave(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _node)
    {
        // Only an empty OpenConstant element is written; no file or constant details are stored in
        // it.
        var constantNode = _xmlDoc.CreateElement("OpenConstant");
        _node.AppendChild(constantNode);
    }
    
    private void AddMacro()
    {
        GMExtensionConstant macro = new()
        {
            parent = m_parentController
        };
        string propName = m_parentController.name;
        string propName1 = propName + "_Macro";
        // For an extension named Ext whose file already has 2 constants, the new name is
        // Ext_Macro3.
        int i = m_fileController.constants.Count + 1;
        string str = string.Empty;
        string str1 = str + i.ToString();
        macro.name =  propName1 + str1;
        ResourceList<GMExtensionConstant> constants = CopyConstants();
        constants.Add(macro);
        UndoManager.DoUndoableAction("Add constant", m_fileController, () =>
        {
            m_fileController.constants = constants;
        }, m_module);
    }

    private void RemoveMacro(GMExtensionConstant _macro)
    {
        ResourceList<GMExtensionConstant> constants = CopyConstants();
        // The constant is removed by matching the same object, which works because CopyConstants
        // keeps the original instances.
        constants.Remove(_macro);
        UndoManager.DoUndoableAction("Remove Constant", m_fileController, () =>
        {
            m_fileController.constants = constants;
        }, m_module);
    }

    private ResourceList<GMExtensionConstant> CopyConstants()
    {
        // A new list holding the same constant objects, so the change can be assigned as a new
        // list while the constants themselves are not cloned.
        ResourceList<GMExtensionConstant> copy = new();
        foreach (GMExtensionConstant constant in m_fileController.constants)
        {
            copy.Add(constant);
        }
        return copy;
    }
}
