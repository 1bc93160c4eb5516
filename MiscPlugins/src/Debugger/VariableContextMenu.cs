/*
 * A right-click menu for variable rows. It combines the inherited view-type submenu with an Add
 * Watch entry. The constructor loads the "Debugger_VariableContextMenu" layout, treats its first
 * gadget as the menu, and passes the nested "view_type_menu" to InitMenu so the base class handles
 * view-type choices. Add Watch is reported to the caller through the same selection callback.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
    public class VariableContextMenu : ViewTypeMenu
    {
        ContextMenu m_contextMenu = null;
        MenuEntry m_viewEntry = null;
        MenuEntry m_addWatchEntry = null;

        public VariableContextMenu(GUIBase _owner) : base(_owner, false)
        {
            List<IGadget> newContextMenuItems = DebuggerModule.Ide.WindowManager.CreateLayout("Debugger_VariableContextMenu");

            m_contextMenu = newContextMenuItems[0] as ContextMenu;
            ContextMenu viewTypeMenu = m_contextMenu.FindGadget<ContextMenu>("view_type_menu");
            InitMenu(viewTypeMenu);

            m_viewEntry = m_contextMenu.RetrieveEntry("view_as") as SubMenuEntry;
            m_addWatchEntry = m_contextMenu.RetrieveEntry("add_watch");
            // Clicks are sent through m_selectCallback, so the "add_watch" result reaches
            // whichever callback the latest ShowMenu call stored.
            m_addWatchEntry.OnButtonClick.DoEveryTime(() => MenuEntryClick("add_watch"));
        }

        void MenuEntryClick(string _name)
        {
            m_selectCallback?.Invoke(_name);
        }

        /// <summary>
        /// The callback and model are stored even when no menu is shown. The menu opens if at least
        /// one of its two sections applies, and each section is then enabled on its own.
        /// </summary>
        public override bool ShowMenu(VarModel _model, bool _bCanAddWatch, Action<string> _selectCallback)
        {
            m_selectCallback = _selectCallback;
            m_varModel = _model;

            bool bViewTypeEditable = ViewTypeEditable(_model);
            bool bAddWatch = _bCanAddWatch;

            if (!bViewTypeEditable && !bAddWatch)
                return false;
            
            m_viewEntry.Active = bViewTypeEditable;
            m_addWatchEntry.Active = bAddWatch;

            m_contextMenu.ActivateMenuAtMousePos(m_owner);
            return true;
        }
    }
}
