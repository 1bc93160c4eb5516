/*
 * Shows a popup window that lists the workspaces on the current desktop next to the document tabs
 * or windows of one workspace, and lets the user switch to any of them. Initialise builds the
 * window from a layout, places it, fills both lists and hooks close, focus, resize and a per-frame
 * pre-process handler. While Alt is held, OnPreProcess moves keyboard flow with two hotkeys and
 * the Left and Right arrows. Releasing Alt jumps to the selected entry and closes the window, and
 * so does a mouse click on an entry or a loss of focus. OnClose saves the geometry, unhooks
 * handlers, clears the shared static window and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.KeyboardShortcuts;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.Plugins.MiscPlugins;

[global::CorePlugins.Attributes.Module("Workspace Overview", "Workspace Overview Module")]
internal class WorkspaceOverviewModule : IProvideIDE, IDisposable, IShortcutContext
{
    // -------------------waffle public vars--------------
    public ModulePackage Package => m_ide;
    // -------------------waffle private static vars-------------
    static Window m_window;
    /// <summary>
    /// Null until a window that was resized closes, so the first open is centred and later opens
    /// reuse the saved position.
    /// </summary>
    static point m_lastLocation = null;
    static point m_lastSize = null;
    /// <summary>
    /// Edge latch, so a held flow hotkey moves flow only once per press. Initialise sets it to
    /// true, so the press that opened the overview does not also count as a step.
    /// </summary>
    static bool m_flowKeyHandled = false;
    /// <summary>
    /// Both hotkeys are looked up by name once, when the type is initialised, and are shared by
    /// every instance.
    /// </summary>
    static Hotkey FlowForwardHotkey = KeyboardShortcutManager.GetHotkeyByName("Open Workspace Overview");
    static Hotkey FlowBackwardHotkey = KeyboardShortcutManager.GetHotkeyByName("Workspace Overview Flow Backwards");


    // -------------------waffle private vars--------------
    bool m_blockFocusLost = false;
    /// <summary>
    /// Workspace whose contents the active list shows after the user focuses a workspace entry. It
    /// stays null until then, and AddActiveList compares against it to skip needless rebuilds.
    /// </summary>
    TabItem m_selectedWorkspace;
    /// <summary>
    /// Per-press latches for the arrow keys, cleared again once the key is released.
    /// </summary>
    bool m_consumedLeft = false;
    bool m_consumedRight = false;
    ListBox m_workspaces;
    ListBox m_active;
    ModulePackage m_ide;
    bool m_resized = false;

    // -------------------waffle public methods-------------
    public void Initialise(ModulePackage _ide)
    {
        // The module gives up and deactivates itself until project loading has finished.
        if (!IDE.IsProjectLoadingComplete)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        // The window is static, so while one overview is open a second instance returns here and
        // does nothing.
        if (m_window != null)
        {
            return;
        }
        m_window = _ide.WindowManager.CreateLayout("WorkspaceOverviewWindow")[0] as Window;
        if (m_window == null)
        {
            LayoutError();
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        // Marks the opening hotkey press as already handled.
        m_flowKeyHandled = true;
        m_window.StyleName = "workspace_overview_window";
        m_workspaces = m_window.FindGadget<ListBox>("listbox_workspaces");
        if (m_workspaces == null)
        {
            LayoutError();
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        m_active = m_window.FindGadget<ListBox>("listbox_active");
        if (m_active == null)
        {
            LayoutError();
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        // Set to true while the overview is open and set back to false in OnClose.
        LaptopCompatibility.DisableInputHook = true;

        // OnClose later removes the pre-process and focus handlers registered here.
        m_window.OnCloseBegin.DoEveryTime(OnClose);
        m_window.OnFocus.DoEveryTime(FocusChange);
        m_window.OnResize.DoEveryTime(OnResize);
        WindowManager.OnPreProcess.DoEveryTime(OnPreProcess);
        if (m_lastLocation == null)
        {
            // Centres the window, e.g. a desktop 1920 wide and a window 600 wide give Left = (1920
            // - 600) * 0.5 = 660.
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
        _ide.WindowManager.AddWindow(m_window);
        // m_ide must be set before the lists are built, because CreateListItem and AddActiveList
        // use it.
        m_ide = _ide;
        AddWorkspacesList(m_workspaces);
        // m_selectedWorkspace is still null here, so the rebuild guard in AddActiveList lets the
        // current workspace through.
        AddActiveList(m_active, m_ide.WindowManager.CurrentWorkspace);
        m_ide.WindowManager.SetFocus(m_active);
        if (m_active.ItemCount != 0)
        {
            // Preselects the second entry when there is one, e.g. three items give index 1 and one
            // item gives index 0.
            int index = m_active.ItemCount > 1 ? 1 : 0;
            m_active.SelectListItem(index);
            if (m_active.GadgetSelections.Any())
                m_ide.WindowManager.MoveFlowTo(m_active.GadgetSelections[0], true);
        }
        // Selecting an entry in one list clears the selection in the other. Only a selection made
        // while a mouse button is down jumps and closes; keyboard selection just moves the
        // highlight and leaves the jump to the Alt release.
        m_workspaces.OnGadgetSelected.DoEveryTime((_workspace, _index) =>
        {
            m_active.SelectListItem(-1);
            if ((SolbeTec.IDE.WindowManager.MouseButtons & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle)) == 0)
                return;
            GoTo(_workspace.Tag);
            Close();
        });
        m_active.OnGadgetSelected.DoEveryTime((_active, _index) =>
        {
            m_workspaces.SelectListItem(-1);
            if ((SolbeTec.IDE.WindowManager.MouseButtons & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle)) == 0)
                return;
            GoTo(_active.Tag);
            Close();
        });
    }

    void OnResize(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height)
    {
        // Geometry is saved in OnClose only after a resize.
        m_resized = true;
    }


    // -------------------waffle private methods------------
    void AddWorkspacesList(ListBox _listbox)
    {
        // Destroyed workspaces are skipped. A null list item means the window is already closing,
        // so building stops.
        foreach (TabItem workspace in m_ide.WindowManager.GetWorkspaces(WindowManager.CurrentDesktopID))
        {
            if (workspace.Destroyed)
                continue;

            GUIBase listItem = CreateListItem(_listbox, workspace, true, "icon_workspace", workspace.Label);
            if (listItem == null)
                return;
            // Focusing a workspace entry selects it and shows its contents. AddActiveList must run
            // before m_selectedWorkspace is updated, because its guard would otherwise see the
            // same workspace and skip the rebuild.
            listItem.OnFocus.DoEveryTime(_focus =>
            {
                if (!_focus)
                    return;
                int index = _listbox.GetListItemIndex(listItem);
                if (index == -1)
                    return;
                _listbox.SelectListItem(index);
                AddActiveList(m_active, workspace);
                m_selectedWorkspace = workspace;
            });
            _listbox.AddListItem(listItem);
        }
        // Runs once the list is complete, so it sees the final count.
        DisableWorkspaceCloseButton();
    }

    /// <summary>
    /// Uses two modes. If the workspace panel has child windows and the first is a DocumentWindow,
    /// it lists that window's tabs column by column, most recently activated first. If the panel
    /// has no child windows, it lists the first window of each column in reverse order of
    /// collection. If the first child window is not a DocumentWindow, the list is left empty.
    /// </summary>
    void AddActiveList(ListBox _listbox, TabItem _workspace)
    {
        // Skips a rebuild for the workspace already shown, and does nothing once the window has
        // closed.
        if (m_window == null || _workspace == m_selectedWorkspace)
        {
            return;
        }
        _listbox.RemoveAllListItems();
        TabItem workspace = _workspace;
        List<GUIBase> windowGadgets = workspace.TabPanel.ChildWindows;
        if (windowGadgets.Any())
        {
            DocumentWindow documentWindow = windowGadgets[0] as DocumentWindow;
            if (documentWindow == null)
                return;
            m_window.FindGadget<Label>("label_active").LocalisationCaption = "WorkspaceOverview_ActiveTabs";
            for (int i = 0; i < documentWindow.ColumnCount; i++)
            {
                // Ordering happens per column, so all tabs of column 0 come before those of column
                // 1.
                foreach (TabItem documentTabItem in documentWindow.GetTabControl(i).TabItems.OrderByDescending(_t => _t.ActiveTimestamp))
                {
                    if (documentTabItem.Destroyed)
                        continue;
                    GUIBase listItem = CreateListItem(_listbox, documentTabItem, false, "icon_tab", documentTabItem.Label);
                    if (listItem == null)
                        return;
                    listItem.OnFocus.DoEveryTime(_focus =>
                    {
                        if (!_focus)
                            return;
                        int index = _listbox.GetListItemIndex(listItem);
                        if (index == -1)
                            return;
                        _listbox.SelectListItem(index);
                    });
                    _listbox.AddListItem(listItem);
                }
            }
        }
        else
        {
            m_window.FindGadget<Label>("label_active").LocalisationCaption = "WorkspaceOverview_ActiveWindows";
            List<Window> windows = new List<Window>();
            foreach (GUIBase panel in workspace.TabPanel.ChildGadgets)
            {
                foreach (GUIBase column in panel.ChildGadgets)
                {
                    Window window = WorkspaceChain.GetFirstWindow(column);
                    // Windows that are destroyed or already closing are left out.
                    if (window == null || window.Destroyed || window.Closing)
                        continue;

                    windows.Add(window);
                }
            }

            // Reverses the order in which windows were collected from the panels and columns.
            foreach (Window window in windows.Reverse<Window>())
            {
                GUIBase listItem = CreateListItem(_listbox, window, false, "icon_window", window.Title);
                if (listItem == null)
                    return;
                listItem.OnFocus.DoEveryTime(_focus =>
                {
                    if (!_focus)
                        return;
                    int index = _listbox.GetListItemIndex(listItem);
                    if (index == -1)
                        return;
                    _listbox.SelectListItem(index);
                });
                _listbox.AddListItem(listItem);
            }
        }
    }

    /// <summary>
    /// Builds one entry from the list-item layout. Tag holds the target that GoTo and the close
    /// button act on. A missing root or caption logs, closes the overview and returns null. A
    /// missing icon is only logged, and a missing close button is allowed.
    /// </summary>
    GUIBase CreateListItem(ListBox _listbox, GUIBase _item, bool _workspaceTab, string _iconStyle, string _caption)
    {
        IList<IGadget> gadgetList = m_ide.WindowManager.CreateLayout("WorkspaceOverviewListItem");
        if (gadgetList == null)
        {
            LayoutError();
            Close();
            return null;
        }
        GUIBase item = gadgetList[0] as GUIBase;
        if (item == null)
        {
            LayoutError();
            Close();
            return null;
        }
        item.HandleMouseEvents = true;
        item.Tag = _item;
        Label label = item.FindGadget<Label>("caption");
        if (label == null)
        {
            LayoutError();
            Close();
            return null;
        }
        label.Caption = _caption;
        Image image = item.FindGadget<Image>("icon");
        if (image == null)
            LayoutError();
        else
            image.StyleName = _iconStyle;
        Button button = item.FindGadget<Button>("btn_close");
        if (button != null)
        {
            // Keyboard flow skips the close button.
            button.AcceptsFlow = false;
            button.OnMouseDown.DoEveryTime((_x, _y, _button) =>
            {
                // Closing a window or tab can move focus away. This flag keeps FocusChange from
                // closing the overview during the close and is cleared afterwards.
                m_blockFocusLost = true;
                bool close = true;
                Window window = _item as Window;
                if (window != null)
                    window.Close(eWindowCloseReason.Cancel);
                else
                {
                    TabItem tabItem = _item as TabItem;
                    if (tabItem != null)
                    {
                        if (_workspaceTab)
                            close = m_ide.WindowManager.CloseWorkspace(tabItem);
                        else
                            tabItem.TabControlGadget.CloseTab(tabItem);
                    }
                    else
                        _item.Destroy();
                }
                if (close)
                {
                    _listbox.RemoveListItem(item);
                    item.Destroy();
                    // Removing a workspace entry may leave only one, so the last close button is
                    // disabled again.
                    if (_workspaceTab)
                        DisableWorkspaceCloseButton();
                }
                m_blockFocusLost = false;
                if (close)
                {
                    // Focus goes back to the first workspace entry or to the window.
                    if (_workspaceTab)
                        m_ide.WindowManager.SetFocus(m_workspaces.GetListItem(0));
                    else
                        m_ide.WindowManager.SetFocus(m_window);
                }
            });
        }
        return item;
    }

    /// <summary>
    /// Disables the close button when exactly one workspace entry is left, so the last workspace
    /// cannot be closed from the list.
    /// </summary>
    void DisableWorkspaceCloseButton()
    {
        if (m_workspaces.ItemCount != 1)
            return;
        Button button = m_workspaces.Items[0].FindGadget<Button>("btn_close");
        if (button != null)
            button.RequestDisabled = true;
    }


    // -------------------waffle event listeners------------
    void OnPreProcess(TimeSpan _delta)
    {
        // Alt is read every frame; the overview stays open only while Alt is held.
        bool altDown = KeyboardManager.IsKeyDown(Key.LeftAlt) || KeyboardManager.IsKeyDown(Key.RightAlt);
        if (m_window == null)
        {
            return;
        }
        // Releasing Alt commits the current selection.
        if (!altDown)
        {
            GoToSelectedItem();
            Close();
        }
        else
        {
            // Forward takes priority over backward when both hotkeys are pressed. Releasing both
            // clears the latch so the next press moves again.
            if (IsHotkeyPressed(FlowForwardHotkey))
            {
                if (!m_flowKeyHandled)
                    m_ide.WindowManager.MoveFlow(eFlowDirection.Next);
                m_flowKeyHandled = true;
            }
            else if (IsHotkeyPressed(FlowBackwardHotkey))
            {
                if (!m_flowKeyHandled)
                    m_ide.WindowManager.MoveFlow(eFlowDirection.Previous);
                m_flowKeyHandled = true;
            }
            else if (m_flowKeyHandled)
                m_flowKeyHandled = false;
            if (KeyboardManager.IsKeyDown(Key.Left))
            {
                // Left jumps once per press to the first workspace entry.
                if (!m_consumedLeft && m_workspaces.ItemCount > 0)
                {
                    m_ide.WindowManager.MoveFlowTo(m_workspaces.Items[0], true);
                    m_consumedLeft = true;
                }
            }
            else
                m_consumedLeft = false;
            // Right jumps once per press to the first active entry, and only when that list has
            // items.
            if (m_active != null && m_active.ItemCount > 0)
            {
                if (KeyboardManager.IsKeyDown(Key.Right))
                {
                    if (!m_consumedRight)
                    {
                        m_ide.WindowManager.MoveFlowTo(m_active.Items[0], true);
                        m_consumedRight = true;
                    }
                }
                else
                    m_consumedRight = false;
            }
        }
    }

    /// <summary>
    /// Only starts the close. The cleanup runs in OnClose through OnCloseBegin.
    /// </summary>
    static void Close()
    {
        if (m_window == null)
        {
            return;
        }
        m_window.Close(eWindowCloseReason.Cancel);
    }

    void FocusChange(bool _focus)
    {
        // Focus loss closes the overview unless a close button is working.
        if (_focus || m_blockFocusLost)
            return;
        Close();
    }


    // -------------------waffle private functions-------------
    void GoTo(object _tag)
    {
        // A tag that is not a GUIBase clears focus. A TabItem, either a workspace or a document
        // tab, is activated and its panel focused. A Window is focused and panned to, and for a
        // DocumentWindow focus then moves to the panel of its active tab.
        var guiBase = _tag as GUIBase;
        var tabItem = guiBase as TabItem;
        if (guiBase == null)
        {
            m_ide.WindowManager.SetFocus(null);
        }
        else if (tabItem != null)
        {
            tabItem.TabControlGadget.ActivateTab(tabItem);
            m_ide.WindowManager.SetFocus(tabItem.TabPanel);
        }
        else if (guiBase is Window)
        {
            m_ide.WindowManager.SetFocus(guiBase);
            m_ide.WindowManager.PanToGadget(guiBase);
            TabItem tabControlActiveTab = (guiBase as DocumentWindow)?.GetActiveTabControl()?.ActiveTab;
            if (tabControlActiveTab != null)
                m_ide.WindowManager.SetFocus(tabControlActiveTab.TabPanel);
        }
    }

    void GoToSelectedItem()
    {
        // Switches workspace before going to the selected entry, so the final focus lands on that
        // entry.
        if (m_selectedWorkspace != m_ide.WindowManager.CurrentWorkspace && m_selectedWorkspace != null)
            GoTo(m_selectedWorkspace);
        foreach (GUIBase item in m_active.Items)
        {
            // Goes only to the first selected entry in list order.
            if (m_active.GadgetSelections.Contains(item))
            {
                GoTo(item.Tag);
                break;
            }
        }
    }

    static bool IsHotkeyPressed(Hotkey _hotkey)
    {
        return KeyboardShortcutManager.IsHotkeyPressed(_hotkey);
    }

    void OnClose()
    {
        if (m_window == null)
            return;

        // Position and size are stored only when the user resized the window. The size is resolved
        // to pixels with CalculateValue.
        if (m_resized)
        {
            m_lastLocation = new point(m_window.Left.value, m_window.Top.value);
            m_lastSize = new point(GUILayout.CalculateValue(m_window.Width, 0.0f, 0.0f, 1f), GUILayout.CalculateValue(m_window.Height, 0.0f, 0.0f, 1f));
        }

        LaptopCompatibility.DisableInputHook = false;

        WindowManager.OnPreProcess.Remove(OnPreProcess);
        m_window.OnFocus.Remove(FocusChange);
        // Clearing the static window lets a later Initialise open a new overview.
        m_window = null;
        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
    }


    // -------------------waffle methods--------------
    static void LayoutError()
    {
        // The error goes to the log at critical level and to the studio console.
        Log.WriteLine(eLog.Critical, "Workspace Overview is missing a layout!");
        StudioConsole.WriteLine("Workspace Overview is missing a layout!");
    }


    // -------------------waffle public methods-------------
    public void Dispose()
    {
        // Only sets the disposed flag, so a second call does nothing.
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    // -------------------waffle private vars-------------
    bool disposed;

    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;
        disposed = true;
    }

    ~WorkspaceOverviewModule()
    {
        Dispose(false);
    }
}
