/*
 * Shows a popup listing the current desktop's workspaces on one side and, for the focused
 * workspace, its document tabs or floating windows on the other, then switches to the chosen item
 * and closes. Initialise builds the window from a layout, fills both lists and hooks OnPreProcess,
 * which reads the shortcut, arrow, Enter and Cancel keys each frame. A mouse selection, Enter, or
 * releasing the shortcut's modifier goes through GoTo and then Close. The window, the saved
 * geometry and the flow-key flag are static, so an open popup stops Initialise from building
 * another, and a resized popup's position and size carry over to the next opening. OnClose unhooks
 * handlers, restores the global input flags and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins;

[ModuleName("Workspace Overview", "Workspace Overview Module")]
internal class WorkspaceOverviewModule : IModule, IDisposable
{
    /// <summary>
    /// Static and shared by all instances. Initialise returns early while it is non-null, and
    /// OnClose sets it back to null.
    /// </summary>
    private static Window? m_window;
    /// <summary>
    /// Set while a close button's handler runs, so the focus loss that closing causes does not
    /// close the popup through FocusChange.
    /// </summary>
    private bool m_blockFocusLost;
    
    /// <summary>
    /// Written in OnClose only after a resize. While null, Initialise centres the window and keeps
    /// the layout's size.
    /// </summary>
    private static point? m_lastLocation;
    private static point? m_lastSize;
    /// <summary>
    /// The workspace whose contents the right list currently shows after a left-list entry was
    /// focused. AddActiveList skips rebuilding for this same workspace, and GoToSelectedItem
    /// switches to it when it differs from the current one.
    /// </summary>
    private TabItem? m_selectedWorkspace;
    
    /// <summary>
    /// True once the shortcut's key press has moved the flow, so holding the key does not move it
    /// again every frame. Initialise sets it so the press that opened the popup does not advance it
    /// straight away.
    /// </summary>
    private static bool m_flowKeyHandled;
    
    /// <summary>
    /// Edge flags for the arrow keys: each press jumps once, and the flag resets when the key is
    /// released.
    /// </summary>
    private bool m_consumedLeft;
    private bool m_consumedRight;
    
    private ListBox? m_workspaces;
    private ListBox? m_active;
    
    private ModulePackage? m_ide;
    
    /// <summary>
    /// Lets OnClose keep the previous geometry when the user never resized this popup.
    /// </summary>
    private bool m_resized;

    public ModulePackage? Package => m_ide;

    public void Initialise(ModulePackage _ide)
    {
        // Before project loading completes, the module deactivates itself without building
        // anything.
        if (!IDE.IsProjectLoadingComplete)
        {
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }
        if (m_window != null)
        {
            return;
        }

        // Only the first gadget of the layout is used. If it is not a Window, the error is logged
        // and the module deactivates.
        m_window = _ide.WindowManager.CreateLayout("WorkspaceOverviewWindow")[0] as Window;
        if (m_window == null)
        {
            LayoutError();
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }
        m_flowKeyHandled = true;
        m_window.StyleName = "workspace_overview_window";

        m_workspaces = m_window.FindGadget<ListBox>("listbox_workspaces", true);
        if (m_workspaces == null)
        {
            LayoutError();
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }
        m_active = m_window.FindGadget<ListBox>("listbox_active", true);
        if (m_active == null)
        {
            LayoutError();
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }

        // Both global switches are restored only in OnClose, so the popup must close through its
        // window for input to return to normal.
        LaptopCompatibility.DisableInputHook = true;
        WindowManager.AllowUseFlowKeyInMappings = false;

        m_window.OnCloseBegin += OnClose;
        m_window.OnFocus += FocusChange;
        m_window.OnResize += OnResize;
        WindowManager.OnPreProcess += OnPreProcess;

        // Centres the window on the desktop. For example, a 1920-pixel desktop and a 600-pixel
        // window give Left = (1920 - 600) * 0.5 = 660.
        if (m_lastLocation == null)
        {
            m_window.Left = new GUIAlignmentInput((DesktopManager.CurrentDesktopWidth - m_window.Width.value) * 0.5f, eGUIAlignmentMode.Pixel);
            m_window.Top = new GUIAlignmentInput((DesktopManager.CurrentDesktopHeight - m_window.Height.value) * 0.5f, eGUIAlignmentMode.Pixel);
        }
        else
        {
            m_window.Left = new GUIAlignmentInput(m_lastLocation.x, eGUIAlignmentMode.Pixel);
            m_window.Top = new GUIAlignmentInput(m_lastLocation.y, eGUIAlignmentMode.Pixel);
        }
        if (m_lastSize != null)
        {
            m_window.Width = new GUIAlignmentInput(m_lastSize.x, eGUIAlignmentMode.Pixel);
            m_window.Height = new GUIAlignmentInput(m_lastSize.y, eGUIAlignmentMode.Pixel);
        }

        _ide.WindowManager.AddWindow(m_window, false, false);

        // The list builders dereference m_ide, so it must be assigned before they run.
        m_ide = _ide;

        AddWorkspacesList(m_workspaces);
        var workspace = m_ide.WindowManager.CurrentWorkspace;
        AddActiveList(m_active, workspace!);

        m_ide.WindowManager.SetFocus(m_active, true, false, false);

        // With two or more entries, index 1 is preselected. For tabs, which are sorted by most
        // recent activation, that is the tab used before the current one, so a quick tap of the
        // shortcut goes back to it.
        if (m_active.ItemCount != 0)
        {
            var index = m_active.ItemCount > 1 ? 1 : 0;

            m_active.SelectListItem(index, true);
            if (m_active.GadgetSelections.Any())
            {
                m_ide.WindowManager.MoveFlowTo(m_active.GadgetSelections[0]);
            }
        }

        // Selecting a row in one list clears the other list's selection. Keyboard-driven
        // selection, where no mouse button is down, only moves the highlight. A click jumps to the
        // row's target and closes the popup.
        m_workspaces.OnGadgetSelected += (_workspace, _index) =>
        {
            m_active.SelectListItem(-1, true);

            if ((WindowManager.MouseButtons &
                 (eMouseButtons.Left | eMouseButtons.Middle | eMouseButtons.Right)) == 0)
            {
                return;
            }
            GoTo(_workspace.Tag);
            Close();
        };
        m_active.OnGadgetSelected += (_active, _index) =>
        {
            m_workspaces.SelectListItem(-1, true);

            if ((WindowManager.MouseButtons &
                 (eMouseButtons.Left | eMouseButtons.Middle | eMouseButtons.Right)) == 0)
            {
                return;
            }
            GoTo(_active.Tag);
            Close();
        };
    }

    private void OnResize(GUIAlignmentInput[]? _anchors, GUIAlignmentInput? _width, GUIAlignmentInput? _height)
    {
        m_resized = true;
    }

    /// <summary>
    /// Destroyed workspaces are skipped. A null item means CreateListItem has already closed the
    /// popup, so filling stops.
    /// </summary>
    private void AddWorkspacesList(ListBox _listbox)
    {
        foreach (var workspace in m_ide!.WindowManager.GetWorkspaces(WindowManager.CurrentDesktopID))
        {
            if (workspace.Destroyed )
            {
                continue;
            }
            var item = CreateListItem(_listbox, workspace, true, "icon_workspace", workspace.Label);
            if (item == null)
            {
                return;
            }
            var workspace1 = workspace;
            // Focusing a workspace row, by flow keys or mouse, selects it and refills the right
            // list with that workspace's contents. The loop variable is copied into workspace1 for
            // the closure.
            item.OnFocus += _focus =>
            {
                if (!_focus)
                {
                    return;
                }

                var index = _listbox.GetListItemIndex(item);
                if (index == -1)
                {
                    return;
                }
                _listbox.SelectListItem(index, true);

                // Must run before m_selectedWorkspace is updated, because AddActiveList skips a
                // workspace equal to it.
                AddActiveList(m_active!, workspace1);
                m_selectedWorkspace = workspace1;
            };
            _listbox.AddListItem(item);
        }

        DisableWorkspaceCloseButton();
    }

    /// <summary>
    /// Refills the right list. A workspace with no child windows lists the floating windows found
    /// one level below its panel's child gadgets. One whose first child window is a DocumentWindow
    /// lists the tabs of every column. Any other workspace leaves the list empty.
    /// </summary>
    private void AddActiveList(ListBox _listbox, TabItem _workspace)
    {
        if (m_window == null)
        {
            return;
        }
        if (_workspace == m_selectedWorkspace)
        {
            return;
        }

        _listbox.RemoveAllListItems(false);

        var workspace = _workspace;
        var windows = workspace.TabPanel.ChildWindows;

        // No windows, populate with shown floating windows
        if (!windows.Any())
        {
            // The heading switches between windows and tabs to match what is listed.
            m_window.FindGadget<Label>("label_active", true)!.LocalisationCaption = "WorkspaceOverview_ActiveWindows";

            IList<Window> activeWindows = new List<Window>();
            foreach (var panel in workspace.TabPanel.ChildGadgets)
            {
                foreach (var panelChild in panel.ChildGadgets)
                {
                    var window = WorkspaceChain.GetFirstWindow(panelChild);
                    if (window == null)
                    {
                        continue;
                    }
                    if (window.Destroyed || window.Closing)
                    {
                        continue;
                    }
                    activeWindows.Add(window);
                }
            }

            // Rows appear in the reverse of the order the windows were collected.
            foreach (var window in activeWindows.Reverse())
            {
                var item = CreateListItem(_listbox, window, false, "icon_window", window.Title);
                if (item == null)
                {
                    return;
                }
                item.OnFocus += _focus =>
                {
                    if (!_focus)
                    {
                        return;
                    }
                    var index = _listbox.GetListItemIndex(item);
                    if (index == -1)
                    {
                        return;
                    }
                    _listbox.SelectListItem(index, true);
                };
                _listbox.AddListItem(item);
            }
        }
        else if (windows[0] is DocumentWindow documentWindow)
        {
            m_window.FindGadget<Label>("label_active", true)!.LocalisationCaption = "WorkspaceOverview_ActiveTabs";

            // Tabs are appended column by column and sorted only within a column. For example,
            // column 0 with timestamps 5 and 9 and column 1 with 7 are listed as 9, 5, 7.
            for (var i = 0; i < documentWindow.ColumnCount; i++)
            {
                var tabControl = documentWindow.GetTabControl(i);
                foreach (var tab in tabControl.TabItems.OrderByDescending(_t => _t.ActiveTimestamp))
                {
                    if (tab.Destroyed)
                    {
                        continue;
                    }
                    var item = CreateListItem(_listbox, tab, false, "icon_tab", tab.Label);
                    if (item == null)
                    {
                        return;
                    }
                    item.OnFocus += _focus =>
                    {
                        if (!_focus)
                        {
                            return;
                        }
                        var index = _listbox.GetListItemIndex(item);
                        if (index == -1)
                        {
                            return;
                        }
                        _listbox.SelectListItem(index, true);
                    };
                    _listbox.AddListItem(item);
                }
            }
        }
    }

    /// <summary>
    /// Builds one row from the "WorkspaceOverviewListItem" layout and stores the target in Tag for
    /// GoTo. A missing root or caption is logged, closes the popup and returns null, which callers
    /// take as a signal to stop. A missing icon is only logged, and without a close button the row
    /// has no close action.
    /// </summary>
    private GUIBase CreateListItem(ListBox _listbox, GUIBase _item, bool _workspaceTab, string _iconStyle, string _caption)
    {
        var gadgets = m_ide!.WindowManager.CreateLayout("WorkspaceOverviewListItem");
        if (gadgets == null)
        {
            LayoutError();
            Close();
            return null!;
        }
        if (gadgets[0] is not GUIBase item)
        {
            LayoutError();
            Close();
            return null!;
        }
        item.HandleMouseEvents = true;
        item.Tag = _item;

        var caption = item.FindGadget<Label>("caption", true);
        if (caption == null)
        {
            LayoutError();
            Close();
            return null!;
        }
        caption.Caption = _caption;

        var icon = item.FindGadget<Image>("icon", true);
        if (icon == null)
        {
            LayoutError();
        }
        else
        {
            icon.StyleName = _iconStyle;
        }

        var close = item.FindGadget<Button>("btn_close", true);
        if (close != null)
        {
            // Keeps flow navigation on rows rather than their close buttons.
            close.AcceptsFlow = false;
            // Closes the target according to its kind. CloseWorkspace may refuse, returning false,
            // and the row is then kept. Windows, document tabs and other gadgets always count as
            // closed, so their rows are removed.
            close.OnMouseDown += (_localX, _localY, _mouseButton) =>
            {
                m_blockFocusLost = true;

                bool result = true;

                if (_item is Window itemWindow)
                {
                    itemWindow.Close(eWindowCloseReason.USER);
                }
                else if (_item is TabItem itemTabItem)
                {
                    if (_workspaceTab)
                    {
                        result = m_ide.WindowManager.CloseWorkspace(itemTabItem);
                    }
                    else
                    {
                        itemTabItem.TabControlGadget!.CloseTab(itemTabItem);
                    }
                }
                else
                {
                    _item.Destroy();
                }

                if (result)
                {
                    _listbox.RemoveListItem(item);
                    item.Destroy();

                    // Rechecked so the last remaining workspace cannot be closed from here.
                    if (_workspaceTab)
                    {
                        DisableWorkspaceCloseButton();
                    }
                }

                // Cleared before refocusing, so focus moves to the first workspace row, or to the
                // popup itself after a window or tab is closed.
                m_blockFocusLost = false;
                if (result)
                {
                    if (_workspaceTab)
                    {
                        m_ide.WindowManager.SetFocus(m_workspaces!.GetListItem(0), true, false, false);
                    }
                    else
                    {
                        m_ide.WindowManager.SetFocus(m_window!, true, false, false);
                    }
                }
            };
        }

        return item;
    }

    /// <summary>
    /// Disables the close button when exactly one workspace row is left. Nothing here re-enables
    /// it.
    /// </summary>
    private void DisableWorkspaceCloseButton()
    {
        if (m_workspaces!.ItemCount == 1)
        {
            var close = m_workspaces.Items[0]!.FindGadget<Button>("btn_close", true);
            if (close != null)
            {
                close.RequestDisabled = true;
            }
        }
    }

    /// <summary>
    /// Runs every frame while the popup is open. With a shortcut shaped as Control plus a letter,
    /// releasing the modifier commits and closes, and each press of the letter moves the flow one
    /// step. Other shortcuts use Cancel to close and Enter to commit. The arrow keys are handled in
    /// both cases.
    /// </summary>
    private void OnPreProcess(TimeSpan _delta)
    {
        if (m_window == null)
        {
            return;
        }
        var unEditedHotkey = KeyboardShortcutManager.GetShortcut("open_workspace_overview");
        var defaultHotkey = KeyboardShortcutManagerHelper.GetStructure(unEditedHotkey) == "Control+Letter";
        var isHotkeyRemapped = false;
        if (KeyboardShortcutManager.IsRemapped("open_workspace_overview") == false) { isHotkeyRemapped = true; }
        if (defaultHotkey)

        {
            // Splits the shortcut text at '+'. For example, "Control+W" gives the modifier
            // "Control" and the key "W".
            var hotKeyModifier = unEditedHotkey.Split('+')[0];
            var hotKeyNotModifier2 = unEditedHotkey.Split('+')[1];

            if (!KeyboardShortcutManager.IsComboPressed(hotKeyModifier))
            {
                GoToSelectedItem();
                Close();
            }

            if (KeyboardShortcutManager.IsComboPressed(hotKeyNotModifier2))
            {
                // Shift reverses the direction only when isHotkeyRemapped is true, which happens
                // when IsRemapped reported false.
                var flowDirection = (isHotkeyRemapped == true && KeyboardShortcutManager.IsComboPressed("SHIFT")) ? eFlowDirection.BACK : eFlowDirection.FORWARD;
                if (m_flowKeyHandled == false)
                {
                    m_flowKeyHandled = true;
                    m_ide!.WindowManager.MoveFlow(flowDirection);
                }
            }
            else if (m_flowKeyHandled)
            {
                m_flowKeyHandled = false;
            }
        }
        else
        {
            var goBack = KeyboardShortcutManager.IsComboPressed(KeyboardShortcutManager.GetShortcut("Cancel")!, true);
            var goSelect = KeyboardShortcutManager.IsComboPressed("Enter", true);
            if (goBack)
            {
                Close();
                return;
            }
            if (goSelect)
            {
                GoToSelectedItem();
                Close();
                return;
            }
        }

        // Left jumps to the first workspace row once per press, and Right jumps to the first row
        // of the right list. Right is ignored while that list is empty.
        if (KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.Left))
        {
            if (!m_consumedLeft && m_workspaces!.ItemCount > 0)
            {
                m_ide!.WindowManager.MoveFlowTo(m_workspaces.Items[0]!);
                m_consumedLeft = true;
            }
        }
        else
        {
            m_consumedLeft = false;
        }

        if(m_active != null && m_active.ItemCount > 0)
        {
            if (KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.Right))
            {
                if (!m_consumedRight)
                {
                    m_ide!.WindowManager.MoveFlowTo(m_active.Items[0]!);
                    m_consumedRight = true;
                }
            }
            else
            {
                m_consumedRight = false;
            }
        }
    }

    /// <summary>
    /// Does nothing when no popup is open. Cleanup runs in OnClose, which is hooked to
    /// OnCloseBegin.
    /// </summary>
    private static void Close()
    {
        if (m_window == null)
        {
            return;
        }
        m_window.Close(eWindowCloseReason.USER);
    }

    /// <summary>
    /// Any loss of focus closes the popup, except while a close button is being handled.
    /// </summary>
    private void FocusChange(bool _focus)
    {
        if (_focus)
        {
            return;
        }
        if (m_blockFocusLost)
        {
            return;
        }
        Close();
    }

    /// <summary>
    /// A tab is activated in its tab control and its panel gets focus. A window gets focus and is
    /// panned to, and for a DocumentWindow focus then moves to its active tab's panel. A null tag
    /// clears focus. Other gadget types are ignored.
    /// </summary>
    private void GoTo(object? _tag)
    {
        var item = (GUIBase?)_tag;
        if (item == null)
        {
            m_ide!.WindowManager.SetFocus(null);
            return;
        }

        if (item is SolbeTec.GUI.Gadgets.TabItem itemTab)
        {
            itemTab.TabControlGadget!.ActivateTab(itemTab);
            m_ide!.WindowManager.SetFocus(itemTab.TabPanel, true, false, false);
        }
        else if (item is Window)
        {
            m_ide!.WindowManager.SetFocus(item, true, false, false);
            m_ide.WindowManager.PanToGadget(item);

            var window = item as DocumentWindow;
            var tabControl = window?.GetActiveTabControl();
            var tab = tabControl?.ActiveTab;
            if (tab != null)
            {
                m_ide.WindowManager.SetFocus(tab.TabPanel, true, false, false);
            }
        }
    }

    /// <summary>
    /// Switches to the workspace focused in the left list first, then goes to the selected
    /// right-list row, so focus ends on that row's target.
    /// </summary>
    private void GoToSelectedItem()
    {
        if (m_selectedWorkspace != m_ide!.WindowManager.CurrentWorkspace && m_selectedWorkspace != null)
        {
            GoTo(m_selectedWorkspace);
        }

        foreach (var item in m_active!.Items)
        {
            if (m_active.GadgetSelections.Contains(item))
            {
                GoTo(item.Tag);
                break;
            }
        }
    }

    private void OnClose()
    {
        if (m_window == null)
        {
            return;
        }
        if(m_resized)
        {
            // Width and Height are resolved to pixels with CalculateValue before being stored.
            m_lastLocation = new point(m_window.Left.value, m_window.Top.value);
            m_lastSize = new point(GUILayout.CalculateValue(m_window.Width, 0, 0, 1), GUILayout.CalculateValue(m_window.Height, 0, 0, 1));
        }
        LaptopCompatibility.DisableInputHook = false;
        WindowManager.OnPreProcess -= OnPreProcess;
        m_window.OnFocus -= FocusChange;
        WindowManager.AllowUseFlowKeyInMappings = true;
        // Clearing the static window lets the next Initialise build a fresh popup.
        m_window = null;
        PluginManager.DeactivateModule(GetType(), this);
    }

    private bool disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only marks the instance as disposed. No resources are released here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed) // 确保只执行一次
            return;

        disposed = true;
    }

    ~WorkspaceOverviewModule()
    {
        Dispose(false);
    }

    /// <summary>
    /// Sends the same message to both the log and the studio console.
    /// </summary>
    private static void LayoutError()
    {
        Log.WriteLine(eLog.Critical,
            "Workspace Overview is missing a layout!");
        StudioConsole.WriteLine("Workspace Overview is missing a layout!");
    }
}
