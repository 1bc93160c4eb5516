/*
 * The window manager contract the GUI works through. It tracks the active gadget and window,
 * desktops and their workspace tabs, docks, menu bars and toolbars, focus flow, and chains of
 * linked gadgets inside workspaces. It also builds gadgets from XML layouts and shows cursors and
 * progress bars. Many members come in pairs such as add and remove, or register and remove, so a
 * caller undoes a change with the matching member. Desktop parameters default to -1 when the
 * caller names no desktop.
 */
using System.Collections.Generic;
using System.Xml;

namespace SolbeTec.GUI
{
    public interface IWindowInterface
    {
        GUIBase ActiveGadget { get; }
        GUIBase ActiveWindow { get; }
        SolbeTec.GUI.Gadgets.TabItem CurrentWorkspace { get; }
        /// <summary>
        /// The workspace tab an editor opens in when its caller names none: the current one.
        /// </summary>
        SolbeTec.GUI.Gadgets.TabItem ActiveTab { get; }
        /// <summary>
        /// By default the gadget's parent workspace is activated, while activation by flow and
        /// bringing the desktop to front stay off unless asked for.
        /// </summary>
        void SetFocus(GUIBase _gadget, bool _bActivateParentWorkspace = true, bool _bActiveByFlow = false, bool _bDesktopToFront = false);
        void AddWindow(GUIBase _window, bool _addToWorkspace = false, bool _addOnTop = false, int _desktopID = -1);
        void RemoveWindow(GUIBase _window);
        void AddWindowToWorkspace(GUIBase _window, SolbeTec.GUI.Gadgets.TabItem _workspace);
        void OverrideDesktopOwner(int _desktop);
        /// <summary>
        /// Returns an int desktop id and adds an empty workspace by default, whereas
        /// AddDesktopEmpty below returns DesktopDetails and defaults to not visible.
        /// </summary>
        int AddDesktop(int _x, int _y, int _width, int _height, string _title, bool _bAddEmptyWorkspace = true, global::Core.CoreOS.Graphics.WindowState initialState = global::Core.CoreOS.Graphics.WindowState.Normal);
        void ThrowMenuUpdated(DesktopDetails _details);
        DesktopDetails AddDesktopEmpty(int _x, int _y, int _width, int _height, string _title, global::Core.CoreOS.Graphics.WindowState initialState = global::Core.CoreOS.Graphics.WindowState.Normal, bool _visible = false);
        void RemoveDesktop(int _desktop);
        void EnableIDEMenuBars(bool _enable);
        void CloseDesktop(int _desktop);
        bool CloseWorkspace(SolbeTec.GUI.Gadgets.TabItem _workspaceTab);
        /// <summary>
        /// Builds gadgets from a layout string, whereas CreateGadgets below reads an XmlElement and
        /// tags the results with the owning layout.
        /// </summary>
        List<IGadget> CreateLayout(string _layout);
        SolbeTec.GUI.Layout.LayoutInstanceID AddLayout(IGadget _gadget, SolbeTec.GUI.Layout.LayoutID _layout);
        List<IGadget> CreateGadgets(XmlElement _node, SolbeTec.GUI.Layout.LayoutID _ownerLayout);
        IGadget CreateGadget(XmlElement _node);
        void SetOwner(GUIBase _gadget);
        bool DraggingActive { get; }
        object Owner { get; }
        /// <summary>
        /// Returns an int id, and RemoveCursor takes an int id back.
        /// </summary>
        int AddCursor(string _cursor);
        void RemoveCursor(int _id);
        void AddChainRoot(GUIBase _root);
        void AddChainRoot(GUIBase _root, SolbeTec.GUI.Gadgets.TabItem _workspace);
        /// <summary>
        /// The workspace chain is optional and defaults to null.
        /// </summary>
        void AddChainLink(GUIBase _linkFrom, GUIBase _linkTo, SolbeTec.GUI.Gadgets.WorkspaceChain _chain = null);
        /// <summary>
        /// _destroyOnwardLinks decides whether links that continue beyond the removed one are
        /// destroyed as well.
        /// </summary>
        void RemoveChainLink(GUIBase _link, bool _destroyOnwardLinks);
        void RemoveChainLinksFrom(GUIBase _linkFrom, bool _destroyOnwardLinks);
        List<GUIBase> GetChainLinksFrom(GUIBase _linkFrom);
        GUIBase GetChainLinkParent(GUIBase _linkedGadget);
        SolbeTec.GUI.Gadgets.WorkspaceChain FindParentChain(GUIBase _gadget);
        int FindContainingDesktop(GUIBase _gadget);
        SolbeTec.GUI.Gadgets.TabItem FindContainingWorkspace(GUIBase _gadget);
        /// <summary>
        /// The Open and OpenLocalised pairs differ in taking a plain name or a localised name.
        /// </summary>
        SolbeTec.GUI.Gadgets.TabItem OpenWorkspaceTab(string _name, SolbeTec.GUI.Gadgets.ContextMenu _menu = null);
        SolbeTec.GUI.Gadgets.TabItem OpenLocalisedWorkspaceTab(string _localisedname, SolbeTec.GUI.Gadgets.ContextMenu _menu = null);
        SolbeTec.GUI.Gadgets.TabItem OpenDesktopTab(string _name, bool _projectRelated, int _desktopID = -1);
        SolbeTec.GUI.Gadgets.TabItem OpenLocalisedDesktopTab(string _localisedname, bool _projectRelated, int _desktopID = -1);
        /// <summary>
        /// Looks a dock up by its container type, with an optional desktop id and an optional dock
        /// id.
        /// </summary>
        SolbeTec.GUI.Gadgets.IDockContainer GetDock(SolbeTec.GUI.Gadgets.eDockContainerType _type, int _desktopId = -1, System.Guid _dockId = default);
        /// <summary>
        /// Besides returning the dock, it reports the gadget's tab index, list index and desktop id
        /// through the out parameters.
        /// </summary>
        SolbeTec.GUI.Gadgets.IDockContainer FindContainingDock(GUIBase _gadget, out int _dockTabIndex, out int _dockListIndex, out int _desktopid);
        SolbeTec.GUI.Gadgets.IDockContainer CreateFloatingDock(SolbeTec.User.UserPrefs.DockContainerInfo _info, int _desktopId = -1);
        DesktopDetails GetDesktopDetails(int _desktopId = -1);
        void ActivateDockedWindow(SolbeTec.GUI.Gadgets.Window _window);
        IReadOnlyCollection<SolbeTec.GUI.Gadgets.TabItem> GetWorkspaces(int _desktop);
        SolbeTec.GUI.Gadgets.Containers.WorkspaceArea GetCurrentWorkspaceArea();
        SolbeTec.GUI.Gadgets.Containers.WorkspaceArea GetWorkspaceArea(SolbeTec.GUI.Gadgets.TabItem _workspace);
        void PanToGadget(GUIBase _gadget);
        void RegisterMenuBar(SolbeTec.GUI.Gadgets.MenuBar _menu);
        void RemoveMenuBar();
        void HideMenuBar();
        void RemoveStaticMenu(string _menuId);
        void RegisterStaticMenu(SolbeTec.GUI.Gadgets.MenuBarEntry _menu);
        /// <summary>
        /// Returns the new MenuEntry, and RemovePluginMenuEntry takes a string entry id.
        /// </summary>
        SolbeTec.GUI.Gadgets.MenuEntry RegisterPluginMenuEntry(string _localiseName, SolbeTec.GUI.Gadgets.ButtonClick _onClick, string _iconPath = null, string _hotkeyName = null);
        void RemovePluginMenuEntry(string _menuEntryID);
        void MoveFlowTo(GUIBase _gadget, bool _highlight);
        void MoveFlow(eFlowDirection _direction = eFlowDirection.Next);
        void RegisterToolbar(SolbeTec.GUI.Gadgets.StackPanel _toolbar);
        void RemoveToolbar();
        void RemoveStaticToolbar(string _toolbarLayoutID);
        void RegisterStaticToolbar(SolbeTec.GUI.Gadgets.StackPanel _toolbar, string _toolbarLayoutID);
        void HideToolbar();
        void TransferGadgetMouseEvents(GUIBase _newGadget);
        /// <summary>
        /// The string id lets further updates, and the final CompleteProgressBar call, refer to the
        /// same bar; localisation arguments follow as params.
        /// </summary>
        void UpdateProgressBar(string _id, float _value, bool _useProgressCursor = true, params string[] _localisationArgs);
        void CompleteProgressBar(string _id);
        /// <summary>
        /// Removing a delegate takes the same delegate that was added.
        /// </summary>
        void AddUnhandledOsDropDelegate(WindowManager.UnhandledOSDrop _del);
        void RemoveUnhandledOsDropDelegate(WindowManager.UnhandledOSDrop _del);
        void BringWindowToFront(SolbeTec.GUI.Gadgets.Window _window, bool _resursive = false);
        /// <summary>
        /// Chooses from the given candidate gadgets only, on the given desktop or the default of
        /// -1.
        /// </summary>
        GUIBase FindMouseOverGadget(List<GUIBase> _potentialGadgets, int _desktopID = -1);
        void LoginUser(bool _legacy = false);
    }
}
