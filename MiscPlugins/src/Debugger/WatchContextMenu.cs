/*
 * A right-click menu for watch rows. It reuses the inherited view-type submenu and adds Delete
 * Watch and Clear Watches entries, which report "delete_watch" and "clear_watches" through the
 * selection callback. The constructor loads the "Debugger_WatchContextMenu" layout and passes its
 * nested "view_type_menu" to InitMenu.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
    public class WatchContextMenu : ViewTypeMenu
    {
        ContextMenu m_contextMenu = null;
        MenuEntry m_viewEntry = null;

        public WatchContextMenu(GUIBase _owner) : base(_owner, false)
        {
            List<IGadget> newContextMenuItems = DebuggerModule.Ide.WindowManager.CreateLayout("Debugger_WatchContextMenu");

            m_contextMenu = newContextMenuItems[0] as ContextMenu;
            ContextMenu viewTypeMenu = m_contextMenu.FindGadget<ContextMenu>("view_type_menu");
            InitMenu(viewTypeMenu);

            m_viewEntry = m_contextMenu.RetrieveEntry("view_as") as SubMenuEntry;

            MenuEntry deleteEntry = m_contextMenu.RetrieveEntry("delete_watch");
            MenuEntry clearEntry = m_contextMenu.RetrieveEntry("clear_watches");
            deleteEntry.OnButtonClick.DoEveryTime(() => MenuEntryClick("delete_watch"));
            clearEntry.OnButtonClick.DoEveryTime(() => MenuEntryClick("clear_watches"));
        }

        void MenuEntryClick(string _name)
        {
            m_selectCallback?.Invoke(_name);
        }

        /// <summary>
        /// The menu is always shown and always returns true, and the watch flag is ignored. Only
        /// the view-as submenu is switched on or off, following ViewTypeEditable.
        /// </summary>
        public override bool ShowMenu(VarModel _model, bool _bCanAddWatch, Action<string> _selectCallback)
        {
            m_selectCallback = _selectCallback;
            m_varModel = _model;

            m_viewEntry.Active = ViewTypeEditable(_model);

            m_contextMenu.ActivateMenuAtMousePos(m_owner);
            return true;
        }
    }
}
