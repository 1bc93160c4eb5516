/*
 * Hosts the property panels for the functions of one extension file, each in its own tab, and
 * keeps those tabs in step with the file. A tab whose Tag is a FunctionPropsPanel counts as a
 * function tab; OpenFunctionTab creates or reuses such tabs. File changes arrive through
 * OnExtensionFileChanged, which retitles the window, closes tabs of removed functions or relayouts
 * every panel. The window closes itself when a tab is removed while one or no tabs are counted,
 * and it stops watching the file when it is destroyed.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
internal class FunctionPropsWindow : BasePropsWindow
{
    protected GMExtensionFile m_fileController = null;

    private TabControl m_tabControl;

    /// <summary>
    /// Collects the function of every tab that holds a panel, in tab order.
    /// </summary>
    public List<GMExtensionFunction> GetOpenFunctions()
    {
        List<GMExtensionFunction> list = new List<GMExtensionFunction>();
        for (int i = 0; i < m_tabControl.TabCount; i++)
        {
            FunctionPropsPanel functionPropsPanel = m_tabControl.GetTab(i).Tag as FunctionPropsPanel;
            if (functionPropsPanel != null)
            {
                list.Add(functionPropsPanel.m_controller);
            }
        }
        return list;
    }

    public FunctionPropsWindow(ExtensionEditorModule _module, GMExtensionFile _fileController)
        : base(_module)
    {
        m_fileController = _fileController;

        List<IGadget> list = m_module.m_windowManager.CreateLayout("ExtensionFunctionsWindow");
        m_window = list[0] as Window;

        m_tabControl = m_window.FindGadget<TabControl>("functions_tab_control");
        // Clears any tabs the layout may already contain so only function tabs remain.
        m_tabControl.CloseAllTabs();

        // Puts the file name into the localised window title.
        m_window.WindowTitleBar.LocalisationArguments = new string[1] { _fileController.filename };

        m_tabControl.OnTabRemove.DoEveryTime(delegate (TabControl _control, TabItem _tabItem)
        {
            if (_control.TabCount <= 1)
            {
                m_window.Close(eWindowCloseReason.Cancel);
            }
        });

        m_fileController.StartWatchingForChange(OnExtensionFileChanged);

        m_window.OnDestroyed.DoEveryTime(delegate
        {
            m_fileController.StopWatchingForChange(OnExtensionFileChanged);
        });
    }

    /// <summary>
    /// Reacts to three file properties; any other property name is ignored.
    /// </summary>
    private void OnExtensionFileChanged(object _sender, string _propertyName)
    {
        // If the filename changed, update the title bar.
        if (_propertyName == "filename")
        {
            m_window.WindowTitleBar.LocalisationArguments = new string[1] { m_fileController.filename };
        }
        else if (_propertyName == "functions")
        {
            // if a function was deleted, remove its tab
            ResourceList<GMExtensionFunction> functions = m_fileController.functions;
            // Tabs to close are gathered first and closed after the loop so closing does not shift
            // the indices still being walked.
            List<TabItem> toDelete = new List<TabItem>();
            for (int i = 0; i < m_tabControl.TabCount; i++)
            {
                TabItem tab = m_tabControl.GetTab(i);
                FunctionPropsPanel panel = tab.Tag as FunctionPropsPanel;
                if (panel != null)
                {
                    GMExtensionFunction funcId = panel.m_controller;
                    // A tab is closed when its function object is no longer in the file's function
                    // list.
                    if (functions.Find(_f => _f == funcId) == null)
                    {
                        toDelete.Add(tab);
                    }
                }
            }

            foreach (TabItem tab in toDelete)
            {
                m_tabControl.CloseTab(tab);
            }
        }
        else if (_propertyName == "usesRunnerInterface")
        {
            for (int i = 0; i < m_tabControl.TabCount; i++)
            {
                FunctionPropsPanel panel = m_tabControl.GetTab(i).Tag as FunctionPropsPanel;
                if (panel != null)
                {
                    panel.UpdateLayout();
                }
            }            
        }
    }

    /// <summary>
    /// Activates the tab already showing _func, refreshing its layout, or opens a new tab holding a
    /// fresh panel for it.
    /// </summary>
    public void OpenFunctionTab(GMExtensionFunction _func)
    {
        // Check if we have a tab for this function and switch to it.
        foreach (TabItem tab in m_tabControl.TabItems)
        {
            FunctionPropsPanel panel = tab.Tag as FunctionPropsPanel;
            if (panel != null)
            {
                if (panel.m_controller == _func)
                {
                    panel.UpdateLayout();
                    tab.ActivateTab();
                    return;
                }
            }
        }

        // Open a new tab with a new view of this function.
        TabItem newTab = m_tabControl.AddTab();
        FunctionPropsPanel functionProps = new FunctionPropsPanel(m_module, _func, newTab);
        // Set before UpdateLayout, which reads the file controller.
        functionProps.m_fileController = m_fileController;
        functionProps.UpdateLayout();
        newTab.TabPanel.AddChildGadget(functionProps.RootGadget);
        newTab.Tag = functionProps;
        newTab.AllowEditTitle = false;
        newTab.ActivateTab();
    }

    /// <summary>
    /// Writes one OpenFunction element per open function tab, storing the function name in the
    /// controllerGuid attribute.
    /// </summary>
    internal void ProjectLayoutSave(XmlDocument _xmlDoc, XmlElement _node)
    {
        foreach (TabItem tab in m_tabControl.TabItems)
        {
            FunctionPropsPanel panel = tab.Tag as FunctionPropsPanel;
            if (panel != null)
            {
                XmlElement functionNode = _xmlDoc.CreateElement("OpenFunction");
                functionNode.SetAttribute("controllerGuid", panel.m_controller.name);
                _node.AppendChild(functionNode);
            }
        }
    }

    private FunctionPropsPanel GetActivePanel()
    {
        TabItem activeTab = m_tabControl.ActiveTab;
        if (activeTab != null)
        {
            return activeTab.Tag as FunctionPropsPanel;
        }
        
        return null;
    }

    /// <summary>
    /// Forwards the delete key to the active panel; false when no panel is active or it did not
    /// handle the key.
    /// </summary>
    internal override bool DeleteKeyPressed()
    {
        FunctionPropsPanel panel = GetActivePanel();
        return panel != null && panel.DeleteKeyPressed();
    }

    internal void SelectFunctionName()
    {
        FunctionPropsPanel panel = GetActivePanel();
        panel?.SelectFunctionName();
    }
}
}
