/*
 * Gives one module a view of the window manager, tied to the owner object it was created with.
 * Most methods pass straight through to the stored WindowManager, while the methods that build
 * layouts, gadgets, tabs or empty desktops also stamp the stored owner onto the windows, tabs or
 * desktop they produce, so later manager logic can attribute them to that module. Menu bar and
 * toolbar registration hand the owner over as a plain object, but removal and hiding cast it to
 * IProvideIDE, so those calls need an owner implementing that interface. A few calls go to static
 * services (LayoutManager, DockManager, IDE.WindowManager, IDE.UserManager) instead of the stored
 * manager.
 */
using System.Collections.Generic;
using System.Xml;
using static SolbeTec.GUI.WindowManager;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using static SolbeTec.GUI.GUIBase;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using Core.CoreOS.Graphics;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.User.UserPrefs;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI
{
    /// <summary>
    /// Wrapper for providing IDE functionality only to the module who has requested the interface
    /// </summary>
    public class WindowInterface : IWindowInterface
    {
        /// <summary>
        /// These state properties read the manager on every access and hold no copy, so they always
        /// reflect its current state.
        /// </summary>
        public bool DraggingActive { get { return m_WindowManager.DraggingActive; } }
        public object Owner { get { return m_Owner; } }

        public GUIBase ActiveGadget { get { return m_WindowManager.ActiveGadget; } }
        public GUIBase ActiveWindow { get { return m_WindowManager.ActiveWindow; } }

        public TabItem CurrentWorkspace { get { return m_WindowManager.CurrentWorkspace; } }
        /// <summary>
        /// ActiveTab reads CurrentWorkspace, so it returns the same tab as the CurrentWorkspace
        /// property.
        /// </summary>
        public TabItem ActiveTab { get { return m_WindowManager.CurrentWorkspace; } }

        /// <summary>
        /// Both fields are set only here; nothing checks for null, so a null manager fails on the
        /// first forwarded call.
        /// </summary>
        public WindowInterface(WindowManager _WindowManager, object _owner)
        {
            m_WindowManager = _WindowManager;
            m_Owner = _owner;
        }

        public void SetFocus(GUIBase _gadget, bool _bActivateParentWorkspace = true, bool _bActiveByFlow = false, bool _bDesktopToFront = false)
        {
            m_WindowManager.SetActiveGadget(_gadget, _bActivateParentWorkspace, _bActiveByFlow, _bDesktopToFront);
        }

        public void AddWindow(GUIBase _window, bool _addToWorkspace = false, bool _addOnTop = false, int _desktopID = -1)
        {
            // Unlike the creation methods below, the window's Owner is left as it is; call
            // SetOwner first if it should belong to this module.
            m_WindowManager.AddWindow(_window, _addToWorkspace, _addOnTop, _desktopID);
        }

        public void RemoveWindow(GUIBase _window)
        {
            m_WindowManager.RemoveWindow(_window);
        }

        public void AddWindowToWorkspace(GUIBase _window, TabItem _workspace)
        {
            m_WindowManager.AddWindowToWorkspace(_window, _workspace);
        }

        public void OverrideDesktopOwner(int _desktop)
        {
            // Records this interface's owner as the owner module of the given desktop.
            m_WindowManager.SetDesktopOwnerModule(_desktop, m_Owner);
        }

        public int AddDesktop(int _x, int _y, int _width, int _height, string _title, bool _bAddEmptyWorkspace = true, WindowState initialState = WindowState.Normal)
        {
            // Returns the new desktop's id; no owner is recorded here, unlike AddDesktopEmpty.
            return m_WindowManager.AddDesktop(_x, _y, _width, _height, _title, _bAddEmptyWorkspace, initialState);
        }

        public DesktopDetails AddDesktopEmpty(int _x, int _y, int _width, int _height, string _title, WindowState initialState = WindowState.Normal, bool _visible = false)
        {
            DesktopDetails desk = m_WindowManager.AddDesktopEmpty(_x, _y, _width, _height, _title, initialState, _visible);

            // The owner is set after creation, using the id from the returned details, so desk
            // must not be null at this point.
            m_WindowManager.SetDesktopOwnerModule(desk.DesktopId, m_Owner);

            return desk;
        }

        public void RemoveDesktop(int _desktop)
        {
            m_WindowManager.RemoveDesktop(_desktop);
        }

        public void EnableIDEMenuBars(bool _enable)
        {
            m_WindowManager.EnableIDEMenuBars(_enable);
        }

        public void CloseDesktop(int _desktop)
        {
            m_WindowManager.CloseDesktop(_desktop);
        }

        public bool CloseWorkspace(TabItem _workspaceTab)
        {
            return m_WindowManager.CloseWorkspace(_workspaceTab);
        }

        public void ThrowMenuUpdated(DesktopDetails _details)
        {
            m_WindowManager.Throw_MenuUpdated(_details);
        }

        public List<IGadget> CreateLayout(string _layout)
        {
            // A null layout is returned unchanged without any owner work.
            List<IGadget> layout = LayoutManager.CreateLayout(_layout);

            if (layout != null)
            {
                // Now find any windows in the layout and set them to the correct owner
                foreach (IGadget gadget in layout)
                {
                    // A top-level window gets the owner directly; the search below then covers
                    // windows beneath or beside it.
                    Gadgets.Window win = gadget as Gadgets.Window;
                    if (win != null)
                    {
                        win.Owner = m_Owner;
                    }

                    // Each top-level item is cast to GUIBase, so every item must derive from it.
                    // Because siblings are searched from each item, the same window can be found
                    // more than once; assigning the same owner again is harmless.
                    List<GUIBase> gadgets = new List<GUIBase>();
                    ((GUIBase)gadget).FindGadgets(typeof(Gadgets.Window),
                                                  gadgets,
                                                  true,    // Check for siblings
                                                  true,    // Check children too
                                                  true);   // Check for derived classes

                    // Try the siblings and their children
                    foreach (GUIBase g in gadgets)
                    {
                        ((Gadgets.Window)g).Owner = m_Owner;
                    }
                }
            }

            return layout;
        }

        public LayoutInstanceID AddLayout(IGadget _gadget, LayoutID _layout)
        {
            // The returned instance id is what selects which windows below get the owner.
            LayoutInstanceID id = LayoutManager.AddLayout(_gadget, _layout);

            // Now check the owner of any window of the new gadget
            GUIBase gui = _gadget as GUIBase;
            // A gadget that is not a GUIBase gets no owner update, but its layout id is still
            // returned.
            if (gui != null)
            {
                List<GUIBase> gadgets = new List<GUIBase>();
                gui.FindGadgets(typeof(Gadgets.Window),
                                gadgets,
                                true,    // Check for siblings
                                true,    // Check children too
                                true);   // Check for derived classes
                foreach (Gadgets.Window window in gadgets)
                {
                    // Only windows created for this layout instance are claimed; windows from
                    // other layouts under the same gadget keep their owner.
                    if (window.OwnerLayout == id) // Update owner of active windows to this module
                    {
                        window.Owner = m_Owner;
                    }
                }
            }

            return id;
        }

        public List<IGadget> CreateGadgets(XmlElement _node, LayoutID _ownerLayout)
        {
            // A null owner layout gives a null instance id; otherwise a fresh LayoutInstanceID
            // object is built around it on every call.
            LayoutInstanceID LayoutID = (_ownerLayout == null) ? null : new LayoutInstanceID(_ownerLayout);
            List<IGadget> gadgets = LayoutManager.CreateGadgets(null, _node, LayoutID);

            // Now find any windows in the layout and set them to the correct owner
            foreach (IGadget gadget in gadgets)
            {
                // Only top-level windows are given the owner here; unlike CreateLayout, nested
                // windows are not searched.
                Gadgets.Window win = gadget as Gadgets.Window;
                if (win != null)
                {
                    win.Owner = m_Owner;
                }
            }

            return gadgets;
        }

        public IGadget CreateGadget(XmlElement _node)
        {
            // Only the returned gadget itself is checked; windows inside it keep their owner
            // unless SetOwner is called on it.
            IGadget gadget = LayoutManager.CreateGadget(_node, null);
            Gadgets.Window win = gadget as Gadgets.Window;

            if (win != null)
            {
                win.Owner = m_Owner;
            }

            return gadget;
        }

        public void SetOwner(GUIBase _gadget)
        {
            // The gadget gets the owner whatever its type; the search then covers windows among
            // its siblings and children.
            _gadget.Owner = m_Owner;

            List<GUIBase> gadgets = new List<GUIBase>();
            _gadget.FindGadgets(typeof(Gadgets.Window),
                                gadgets,
                                true,    // Check for siblings
                                true,    // Check children too
                                true);   // Check for derived classes

            // Try the siblings and their children
            foreach (GUIBase gadget in gadgets)
            {
                ((Gadgets.Window)gadget).Owner = m_Owner;
            }
        }

        public int AddCursor(string _cursor)
        {
            // The returned id identifies this pushed cursor; pass it to RemoveCursor to take it
            // off again.
            return m_WindowManager.PushCursor(_cursor);
        }

        public void RemoveCursor(int _id)
        {
            m_WindowManager.RemoveCursor(_id);
        }

        public void AddChainRoot(GUIBase _root)
        {
            m_WindowManager.AddChainRoot(_root);
        }

        public void AddChainRoot(GUIBase _root, TabItem _workspace)
        {
            // Same as the overload above, but for an explicitly given workspace.
            m_WindowManager.AddChainRoot(_root, _workspace);
        }

        /// <summary>
        /// Create a link between the two supplied gadgets.  Default to creating a new chain if no chain or chain ID is specified.
        /// </summary>
        /// <param name="_linkFrom"></param>
        /// <param name="_linkTo"></param>
        /// <param name="_chain"></param>
        public void AddChainLink(GUIBase _linkFrom, GUIBase _linkTo, WorkspaceChain _chain = null)
        {
            // Passing no chain leaves the choice of chain to the manager, which per the summary
            // makes a new one.
            m_WindowManager.AddChainLink(_linkFrom, _linkTo, _chain);
        }

        /// <summary>
        /// Remove a chain link between the two gadgets
        /// </summary>
        /// <param name="_link"></param>
        /// <param name="_destroyOnwardLinks"></param>
        public void RemoveChainLink(GUIBase _link, bool _destroyOnwardLinks)
        {
            m_WindowManager.RemoveChainLink(_link, _destroyOnwardLinks);
        }

        /// <summary>
        /// Remove the current chain of _link
        /// </summary>
        /// <param name="_linkFrom"></param>
        /// <param name="_destroyOnwardLinks"></param>
        public void RemoveChainLinksFrom(GUIBase _linkFrom, bool _destroyOnwardLinks)
        {
            m_WindowManager.RemoveChainLinksFrom(_linkFrom, _destroyOnwardLinks);
        }

        /// <summary>
        /// Get a list of gadgets that are chained TO _linkFrom.
        /// </summary>
        /// <param name="_linkFrom"></param>
        /// <returns></returns>
        public List<GUIBase> GetChainLinksFrom(GUIBase _linkFrom)
        {
            return m_WindowManager.GetChainLinksFrom(_linkFrom);
        }

        /// <summary>
        /// Get a link directly linked to _linkedGadget
        /// </summary>
        /// <param name="_linkedGadget"></param>
        /// <returns></returns>
        public GUIBase GetChainLinkParent(GUIBase _linkedGadget)
        {
            return m_WindowManager.GetChainLinkParent(_linkedGadget);
        }

        public WorkspaceChain FindParentChain(GUIBase _gadget)
        {
            return m_WindowManager.FindParentChain(_gadget);
        }

        public int FindContainingDesktop(GUIBase _gadget)
        {
            return m_WindowManager.FindContainingDesktop(_gadget);
        }

        public TabItem FindContainingWorkspace(GUIBase _gadget)
        {
            return m_WindowManager.FindContainingWorkspace(_gadget);
        }

        public TabItem OpenWorkspaceTab(string _name, ContextMenu _menu = null)
        {
            TabItem tab = m_WindowManager.OpenWorkspaceTab(_name, _menu);
            // The returned tab is dereferenced without a check, unlike the desktop tab methods,
            // which return null unchanged.
            tab.Owner = m_Owner;
            return tab;
        }

        public TabItem OpenLocalisedWorkspaceTab(string _localisedname, ContextMenu _menu = null)
        {
            // Same ownership stamping as OpenWorkspaceTab, but for a name given as a localisation
            // key.
            TabItem tab = m_WindowManager.OpenLocalisedWorkspaceTab(_localisedname, _menu);
            tab.Owner = m_Owner;
            return tab;
        }

        public TabItem OpenDesktopTab(string _name, bool _projectRelated, int _desktopID = -1)
        {
            TabItem tab = m_WindowManager.OpenDesktopTab(_name, _projectRelated, _desktopID);
            // A null tab means no desktop tab was opened; null is returned and no owner is set.
            if (tab == null)
            {
                return null;
            }
            tab.Owner = m_Owner;
            return tab;
        }

        public TabItem OpenLocalisedDesktopTab(string _localisedname, bool _projectRelated, int _desktopID = -1)
        {
            TabItem tab = m_WindowManager.OpenLocalisedDesktopTab(_localisedname, _projectRelated, _desktopID);
            if (tab == null)
            {
                return null;
            }
            // Same null handling and owner stamping as OpenDesktopTab, for a localised name.
            tab.Owner = m_Owner;
            return tab;
        }

        public GUI.Gadgets.IDockContainer GetDock(eDockContainerType _type, int _desktopId = -1, System.Guid _dockId = new System.Guid())
        {
            return m_WindowManager.GetDock(_type, _desktopId, _dockId);
        }

        public GUI.Gadgets.IDockContainer FindContainingDock(GUIBase _gadget, out int _dockTabIndex, out int _dockListIndex, out int _desktopid)
        {
            return m_WindowManager.FindContainingDock(_gadget, out _dockTabIndex, out _dockListIndex, out _desktopid);
        }

        public GUI.Gadgets.IDockContainer CreateFloatingDock(DockContainerInfo _info, int _desktopId = -1)
        {
            // The current desktop is the fallback. For example, an id of -1 or 5 with no details
            // for desktop 5 both use the current desktop, while 5 with existing details uses 5.
            int desktop = WindowManager.CurrentDesktopID;
            if (_desktopId >= 0 && GetDesktopDetails(_desktopId) != null)
            {
                desktop = _desktopId;
            }

            return DockManager.CreateFloatingDock(_info, desktop);
        }

        /// <summary>
        /// Gets the details for the specified desktop, or null if the desktop doesn't exist.
        /// If _desktopId == -1, will return the current (top-level) desktop details.
        /// </summary>
        /// <param name="_desktopId"></param>
        /// <returns></returns>
        public DesktopDetails GetDesktopDetails(int _desktopId = -1)
        {
            // Only -1 maps to the current desktop; other negative ids are passed to the manager as
            // they are.
            int desktopId = (_desktopId == -1) ? WindowManager.CurrentDesktopID : _desktopId;
            return m_WindowManager.GetDesktopDetails(desktopId);
        }

        public void ActivateDockedWindow(Gadgets.Window _window)
        {
            m_WindowManager.ActivateDockedWindow(_window);
        }

        public IReadOnlyCollection<TabItem> GetWorkspaces(int _desktop)
        {
            return m_WindowManager.GetWorkspaces(_desktop);
        }

        public WorkspaceArea GetCurrentWorkspaceArea()
        {
            return m_WindowManager.GetCurrentWorkspaceArea();
        }

        public WorkspaceArea GetWorkspaceArea(TabItem _workspace)
        {
            return m_WindowManager.GetWorkspaceArea(_workspace);
        }

        public void PanToGadget(GUIBase _gadget)
        {
            m_WindowManager.PanToGadget(_gadget);
        }

        public void RegisterMenuBar(MenuBar _menu)
        {
            // The owner is passed as a plain object here, but RemoveMenuBar and HideMenuBar cast
            // it to IProvideIDE, and the cast throws InvalidCastException if the owner does not
            // implement it.
            m_WindowManager.RegisterModuleMenu(_menu, m_Owner);
        }

        public void RemoveMenuBar()
        {
            m_WindowManager.UnregisterModuleMenu((IProvideIDE)m_Owner);
        }

        public void HideMenuBar()
        {
            m_WindowManager.HideModuleMenu((IProvideIDE)m_Owner);
        }

        public void RegisterStaticMenu(MenuBarEntry _menu)
        {
            // Static menus are not tied to this owner; they are removed by id through
            // RemoveStaticMenu.
            m_WindowManager.RegisterStaticMenu(_menu);
        }

        public void MoveFlowTo(GUIBase _gadget, bool _highlight)
        {
            m_WindowManager.MoveFlowTo(_gadget, _highlight);
        }

        public void MoveFlow(eFlowDirection _direction = eFlowDirection.Next)
        {
            m_WindowManager.MoveFlow(_direction);
        }

        public void RemoveStaticMenu(string _menuId)
        {
            m_WindowManager.RemoveStaticMenu(_menuId);
        }

        public MenuEntry RegisterPluginMenuEntry(string _localiseName, Gadgets.ButtonClick _onClick, string _iconPath = null, string _hotkeyName = null)
        {
            // Returns the created MenuEntry; it is removed later by its id through
            // RemovePluginMenuEntry.
            return m_WindowManager.RegisterPluginMenuEntry(_localiseName, _onClick, _iconPath, _hotkeyName);
        }

        public void RemovePluginMenuEntry(string _menuEntryID)
        {
            m_WindowManager.RemovePluginMenuEntry(_menuEntryID);
        }

        public void RegisterToolbar(StackPanel _toolbar)
        {
            // Same owner pattern as menu bars: registered with the owner as an object, removed or
            // hidden through an IProvideIDE cast.
            m_WindowManager.RegisterModuleToolbar(_toolbar, m_Owner);
        }

        public void RemoveToolbar()
        {
            m_WindowManager.UnregisterModuleToolbar((IProvideIDE)m_Owner);
        }

        public void RegisterStaticToolbar(StackPanel _toolbar, string _toolbarLayoutID)
        {
            // Static toolbars are keyed by the layout id given here, not by owner; pass the same
            // id to RemoveStaticToolbar.
            m_WindowManager.RegisterStaticToolbar(_toolbar, _toolbarLayoutID);
        }

        public void RemoveStaticToolbar(string _toolbarLayoutID)
        {
            m_WindowManager.RemoveStaticToolbar(_toolbarLayoutID);
        }

        public void HideToolbar()
        {
            m_WindowManager.HideModuleToolbar((IProvideIDE)m_Owner);
        }

        public void TransferGadgetMouseEvents(GUIBase _newGadget)
        {
            m_WindowManager.TransferGadgetMouseEvents(_newGadget);
        }

        public void UpdateProgressBar(string _id, float _value, bool _useProgressCursor = true, params string[] _localisationArgs)
        {
            // The progress bar is identified by a string id; CompleteProgressBar takes the same
            // id.
            m_WindowManager.UpdateProgressBar(_id, _value, _useProgressCursor, _localisationArgs);
        }

        public void CompleteProgressBar(string _id)
        {
            // Always passes false as the second argument to the manager.
            m_WindowManager.CompleteProgressBar(_id, false);
        }

        public void AddUnhandledOsDropDelegate(UnhandledOSDrop _del)
        {
            // Subscribes to the shared OnUnhandledOSDrop event, which is not tied to this
            // interface's owner; pass the same delegate to RemoveUnhandledOsDropDelegate to
            // unsubscribe.
            OnUnhandledOSDrop.DoEveryTime(_del);
        }

        public void RemoveUnhandledOsDropDelegate(UnhandledOSDrop _del)
        {
            OnUnhandledOSDrop.Remove(_del);
        }

        public void BringWindowToFront(Gadgets.Window _window, bool _recursive = false)
        {
            // Goes through the static IDE.WindowManager rather than the manager stored in this
            // interface.
            IDE.WindowManager.BringWindowToFront(_window, _recursive);
        }

        public GUIBase FindMouseOverGadget(List<GUIBase> _potentialGadgets, int _desktopID = -1)
        {
            // Default to the Windows Manager mouse values
            int mouseX = 0;
            int mouseY = 0;

            // If we get a DesktopID use the Desktop Mouse position
            Desktop pDesktop = (_desktopID != -1) ? m_WindowManager.GetDesktop(_desktopID) : null;
            // Without a desktop id, or when no desktop with that id is found, the manager's own
            // mouse position is used.
            if (pDesktop == null)
            {
                mouseX = IDE.WindowManager.MouseX;
                mouseY = IDE.WindowManager.MouseY;
            }
            else
            {
                // Otherwise the screen mouse position is converted into the desktop's client
                // coordinates, so hit testing uses that desktop's local space.
                ipoint point = pDesktop.PointToClient(DesktopManager.ScreenMouse);

                mouseX = point.x;
                mouseY = point.y;
            }

            // The coordinates come from either source above, while the mouse button state always
            // comes from IDE.WindowManager.
            return IDE.WindowManager.FindMouseOverGadget(_potentialGadgets,
                                                     mouseX,
                                                     mouseY,
                                                     IDE.WindowManager.MouseButtons);
        }

        public void LoginUser(bool _legacy)
        {
            // Shows the login through the static user manager; the legacy flag is passed through
            // unchanged.
            IDE.UserManager.ShowLogin(_legacy);
        }

        /// <summary>
        /// The manager every forwarded call goes to, and the module identity stamped onto created
        /// windows, tabs and desktops.
        /// </summary>
        private WindowManager m_WindowManager = null;
        private object m_Owner = null;
    }
}
