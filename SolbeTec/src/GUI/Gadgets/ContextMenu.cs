/*
 * Manages a pop-up stack of MenuEntry gadgets. The Add and Insert methods build entries and pass
 * each one through AddMenuEntry, which hooks its pick to close the menu. Opening adds the menu as
 * a window and listens for focus changes. Losing focus, or picking a leaf entry, runs
 * DeactivateMenu, which closes open sub menus below and the parent menu above. A sub menu is a
 * ContextMenu opened with its parent as owner, and that owner is how DeactivateMenu finds the
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A pop-up list of menu entries, stacked top to bottom. It opens at a position (the mouse,
    /// a gadget, a desktop point) as an on-top window, closes when an entry is picked or the focus
    /// goes elsewhere, and can be attached to a gadget so a right click on the gadget opens it.
    /// </summary>
    public class ContextMenu : StackPanel
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// This is thrown with true when the menu opens and false when it closes; opening an
        /// already open menu throws nothing.
        /// </summary>
        public WeakEventStruct<ButtonStateChange> OnActiveStateChange = new WeakEventStruct<ButtonStateChange>();

        /// <summary>
        /// These are the gadgets that use this menu. They are kept so DetachFromGadget can unhook
        /// them and a right click can find an owner.
        /// </summary>
        private readonly List<GUIBase> m_attachedGadgets = new List<GUIBase>();
        /// <summary>
        /// This is true between ActivateMenuAtDesktopPos adding the window and DeactivateMenu
        /// removing it. Both methods check it, so neither one acts twice.
        /// </summary>
        private bool m_active;

        /// <summary>
        /// This is the sub menu entry opened last. FocusChanged keeps this menu open while that
        /// entry's sub menu is active.
        /// </summary>
        public SubMenuEntry ActiveSubMenuEntry { get; set; }
        /// <summary>
        /// When set, DeactivateMenu destroys the menu, and ActivateMenuAtDesktopPos then refuses to
        /// open it again.
        /// </summary>
        public bool DestroyOnClose { get; set; }
        public bool RaiseEventsWhenAdding { get; set; } = true;
        public bool IsActive => m_active;

        //---------------------------------------------------------------------------
        public ContextMenu()
            : base("context_menu", "context_menu")
        {
            ResizeMode = eStackPanelResizeMode.ResizeAll;
            StackOrder = eStackOrder.TopToBottom;
        }

        #region Entries
        //---------------------------------------------------------------------------
        public IEnumerable<MenuEntry> Entries => ChildGadgets.OfType<MenuEntry>();
        /// <summary>
        /// Only MenuEntry children are counted; separators and gadgets added with AddMenuGadget are
        /// not entries.
        /// </summary>
        public int EntryCount => ChildGadgets.OfType<MenuEntry>().Count();

        //---------------------------------------------------------------------------
        /// <summary>
        /// Entries read from a layout are stacked like the ones added in code.
        /// </summary>
        public override void AddGadget(GUIBase _gadget, int _index = -1)
        {
            // Entries routed through AddMenuEntry also get the hook that closes the menu when they
            // are picked.
            if (_gadget is MenuEntry entry)
            {
                AddMenuEntry(entry, _index);
                return;
            }
            base.AddGadget(_gadget, _index);
        }

        //---------------------------------------------------------------------------
        private MenuEntry AddMenuEntry(MenuEntry _entry, int _index = -1)
        {
            AddChildGadget(_entry, _index);
            // Every entry closes the menu when picked, except sub menu entries (see EntryPicked).
            _entry.OnButtonClick.DoEveryTime(() => EntryPicked(_entry));
            return _entry;
        }

        //---------------------------------------------------------------------------
        private void EntryPicked(MenuEntry _entry)
        {
            // Picking a sub menu entry opens its sub menu, so this menu must stay open.
            if (_entry is SubMenuEntry)
                return;
            DeactivateMenu();
        }

        //---------------------------------------------------------------------------
        private MenuEntry CreateEntry(string _label, bool _localised, string _icon, string _hotkey, ButtonClick _onClick)
        {
            var entry = new MenuEntry();
            if (_localised)
                entry.LocalisedLabel = _label;
            else
                entry.Label = _label;
            if (!string.IsNullOrEmpty(_icon))
                entry.Icon = _icon;
            entry.HotkeyName = _hotkey;
            // The label doubles as the layout name, which RetrieveEntry matches on.
            entry.LayoutID = new LayoutID(_label, null);
            // The caller's callback is added after the ClickEntry hook that the entry set up in
            // its constructor.
            if (_onClick != null)
                entry.OnButtonClick.DoEveryTime(_onClick);
            return entry;
        }

        //---------------------------------------------------------------------------
        public MenuEntry AddEntry(string _label, ButtonClick _onClick)
        {
            return AddMenuEntry(CreateEntry(_label, false, null, null, _onClick));
        }

        public MenuEntry AddEntry(string _label, string _icon, string _hotkey, ButtonClick _onClick)
        {
            return AddMenuEntry(CreateEntry(_label, false, _icon, _hotkey, _onClick));
        }

        public MenuEntry AddLocalisedEntry(string _label, ButtonClick callback = null)
        {
            return AddMenuEntry(CreateEntry(_label, true, null, null, callback));
        }

        public MenuEntry AddLocalisedEntry(string _label, string _icon, ButtonClick callback)
        {
            return AddMenuEntry(CreateEntry(_label, true, _icon, null, callback));
        }

        public MenuEntry AddLocalisedEntry(string _label, string _icon, string _hotkey, ButtonClick callback)
        {
            return AddMenuEntry(CreateEntry(_label, true, _icon, _hotkey, callback));
        }

        public MenuEntry InsertLocalisedEntry(int _index, string _label, string _icon, string _hotkey, ButtonClick _onClick)
        {
            return AddMenuEntry(CreateEntry(_label, true, _icon, _hotkey, _onClick), _index);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// An entry with a tick box; _onChange gets the new state when it is picked.
        /// </summary>
        public MenuEntry AddCheckBoxEntry(string _label, bool _checked, Action<bool> _onChange)
        {
            return AddCheckEntry(CreateEntry(_label, false, null, null, null), _checked, _onChange);
        }

        public MenuEntry AddLocalisedCheckBoxEntry(string _label, bool _checked, Action<bool> _onChange)
        {
            return AddCheckEntry(CreateEntry(_label, true, null, null, null), _checked, _onChange);
        }

        private MenuEntry AddCheckEntry(MenuEntry _entry, bool _checked, Action<bool> _onChange)
        {
            // Setting Checked also creates the tick box, even when the value is false, so every
            // check entry shows one.
            _entry.Checked = _checked;
            // The toggle is hooked before AddMenuEntry adds the closing hook. A pick flips the
            // tick, reports the new state and then closes the menu.
            _entry.OnButtonClick.DoEveryTime(() =>
            {
                _entry.Checked = !_entry.Checked;
                _onChange?.Invoke(_entry.Checked);
            });
            return AddMenuEntry(_entry);
        }

        //---------------------------------------------------------------------------
        public GUIBase AddSeparator()
        {
            return InsertSeparator(-1);
        }

        public GUIBase InsertSeparator(int _index)
        {
            var separator = new Separator("menu_separator");
            // The separator is a fixed 8 DPI-scaled pixels high. It is not a MenuEntry, so
            // Entries, EntryCount and RetrieveEntry skip it.
            separator.Height = GUIMeasurement.DpiPixels(8);
            AddChildGadget(separator, _index);
            return separator;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// A gadget of any kind in the menu, sized by _height.
        /// </summary>
        public void AddMenuGadget(GUIBase _gadget, GridLayout _height)
        {
            // Auto and RemainderProportion heights leave the gadget's own height alone. Any other
            // mode is turned into native pixels against this menu's content height.
            if (_height != null && _height.mode != eGridLayoutMode.Auto && _height.mode != eGridLayoutMode.RemainderProportion)
                _gadget.Height = GUIMeasurement.NativePixels(_height.ToPixels(this, RelativeContentRect.h));
            AddChildGadget(_gadget);
        }

        //---------------------------------------------------------------------------
        public SubMenuEntry AddSubMenuEntry(string _label, ContextMenu _subMenu)
        {
            var entry = new SubMenuEntry();
            entry.Label = _label;
            entry.LayoutID = new LayoutID(_label, null);
            InitialiseSubMenuEntry(entry, _subMenu);
            return entry;
        }

        public SubMenuEntry AddLocalisedSubMenuEntry(string _label, ContextMenu _subMenu)
        {
            var entry = new SubMenuEntry();
            entry.LocalisedLabel = _label;
            entry.LayoutID = new LayoutID(_label, null);
            InitialiseSubMenuEntry(entry, _subMenu);
            return entry;
        }

        public SubMenuEntry AddLazySubMenuEntry(string _label, Func<ContextMenu> _create)
        {
            // The entry is created with no sub menu; the first pick builds one through _create and
            // keeps it on the entry.
            var entry = AddSubMenuEntry(_label, null);
            entry.LazySubMenu = _create;
            return entry;
        }

        public SubMenuEntry AddLocalisedLazySubMenuEntry(string _label, Func<ContextMenu> _create)
        {
            var entry = AddLocalisedSubMenuEntry(_label, null);
            entry.LazySubMenu = _create;
            return entry;
        }

        public ContextMenu AddSubMenu(string _label)
        {
            // The sub menu is returned so the caller can fill it, while its entry goes into this
            // menu.
            var sub = new ContextMenu();
            AddSubMenuEntry(_label, sub);
            return sub;
        }

        public ContextMenu AddLocalisedSubMenu(string _label)
        {
            var sub = new ContextMenu();
            AddLocalisedSubMenuEntry(_label, sub);
            return sub;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Picking a sub menu entry opens its menu beside the entry.
        /// </summary>
        protected void InitialiseSubMenuEntry(SubMenuEntry _entry, ContextMenu _subMenu, ContextMenu _parentMenu = null)
        {
            _entry.SubMenu = _subMenu;
            AddMenuEntry(_entry);
            _entry.OnButtonClick.DoEveryTime(() =>
            {
                var sub = _entry.SubMenu;
                // A lazy sub menu is built on the first pick and cached in SubMenu, so _create
                // runs only once.
                if (sub == null && _entry.LazySubMenu != null)
                    sub = _entry.SubMenu = _entry.LazySubMenu();
                if (sub == null)
                    return;
                ActiveSubMenuEntry = _entry;
                var r = _entry.AbsoluteContentRect;
                // The sub menu opens at the entry's right edge, level with its top, with this menu
                // as owner. That owner lets the sub menu close this menu in DeactivateMenu.
                sub.ActivateMenuAtDesktopPos((int)r.right, (int)r.top, this, true);
            });
        }

        //---------------------------------------------------------------------------
        public MenuEntry RetrieveEntry(string _name, bool _recurse = false)
        {
            foreach (var entry in Entries)
            {
                // The first direct entry whose layout name, plain label or localised label matches
                // wins, before any sub menu is searched.
                if (entry.LayoutID?.Name == _name || entry.Label == _name || entry.LocalisedLabel == _name)
                    return entry;
            }
            if (_recurse)
            {
                foreach (var sub in Entries.OfType<SubMenuEntry>())
                {
                    // Only sub menus already built are searched; a lazy one that has not yet been
                    // picked is skipped.
                    var found = sub.SubMenu?.RetrieveEntry(_name, true);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        //---------------------------------------------------------------------------
        public void ActivateEntry(string _name, bool _active)
        {
            // Sub menus are searched too, and an unknown name is ignored.
            var entry = RetrieveEntry(_name, true);
            if (entry != null)
                entry.Active = _active;
        }

        //---------------------------------------------------------------------------
        public void RemoveEntry(GUIBase _entry)
        {
            // The entry is removed and then destroyed, so it cannot be added again.
            RemoveGadget(_entry);
            _entry.Destroy();
        }

        public void RemoveAllEntries()
        {
            RemoveStackedGadgets(true);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Lays the menu out and collects every entry that opens no sub menu, sub menus included.
        /// </summary>
        public void UpdateLayoutAndRetrieveAllLeafEntries(List<MenuEntry> _entries)
        {
            UpdateLayout(true);
            foreach (var entry in Entries)
            {
                if (entry is SubMenuEntry sub)
                {
                    // Unlike RetrieveEntry, this builds lazy sub menus, so their entries are
                    // collected as well.
                    var menu = sub.SubMenu ?? (sub.LazySubMenu != null ? (sub.SubMenu = sub.LazySubMenu()) : null);
                    menu?.UpdateLayoutAndRetrieveAllLeafEntries(_entries);
                }
                else
                {
                    _entries.Add(entry);
                }
            }
        }
        #endregion

        #region Attaching and opening
        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes this the gadget's context menu; with _rightClick, a right click on the gadget
        /// opens it at the mouse.
        /// </summary>
        public void AttachToGadget(GUIBase _gadget, bool _rightClick = true)
        {
            // Null and repeat gadgets are ignored, so the mouse-up hook is never added twice.
            if (_gadget == null || m_attachedGadgets.Contains(_gadget))
                return;
            _gadget.ContextMenu = this;
            m_attachedGadgets.Add(_gadget);
            if (_rightClick)
                _gadget.OnMouseUp.DoEveryTime(GadgetMouseUp);
        }

        public void AttachToGadget_FromLayout(GUIBase _gadget, bool _rightClick)
        {
            AttachToGadget(_gadget, _rightClick);
        }

        //---------------------------------------------------------------------------
        public void DetachFromGadget(GUIBase _gadget)
        {
            // A gadget that is not attached is ignored. Its ContextMenu is cleared only if it
            // still points here, so a menu attached later stays in place.
            if (!m_attachedGadgets.Remove(_gadget))
                return;
            _gadget.OnMouseUp.Remove(GadgetMouseUp);
            if (_gadget.ContextMenu == this)
                _gadget.ContextMenu = null;
        }

        //---------------------------------------------------------------------------
        private void GadgetMouseUp(float _mx, float _my, eMouseButtons _buttons)
        {
            // The menu opens only on a right-button release. The owner passed is the first
            // attached gadget that still has this menu as its ContextMenu.
            if (WindowManager.LastReleasedButtons.HasFlag(eMouseButtons.Right))
                ActivateMenuAtMousePos(m_attachedGadgets.FirstOrDefault(_g => _g.ContextMenu == this));
        }

        //---------------------------------------------------------------------------
        public void ActivateMenuAtMousePos(GUIBase _owner, bool _focus = true)
        {
            ActivateMenuAtDesktopPos(WindowManager.MouseX, WindowManager.MouseY, _owner, _focus);
        }

        //---------------------------------------------------------------------------
        public void ActivateMenuAtGadgetPos(GUIBase _gadget, bool _focus = true, bool _above = false)
        {
            var r = _gadget.AbsoluteContentRect;
            // The menu starts at the gadget's left edge, below the gadget by default; with _above
            // its top is at the gadget's top.
            ActivateMenuAtDesktopPos((int)r.left, (int)(_above ? r.top : r.bottom), _gadget, _focus);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Opens the menu with its top-left corner at (_x, _y) on the current desktop.
        /// </summary>
        public void ActivateMenuAtDesktopPos(int _x, int _y, GUIBase _owner, bool _focus = true, int _desktopID = -1)
        {
            // A destroyed menu (see DestroyOnClose) cannot be reopened.
            if (Destroyed)
                return;
            // The owner is stored as FocusParent, which DeactivateMenu reads to close a parent
            // menu.
            FocusParent = _owner;
            Left = GUIMeasurement.NativePixels(_x);
            Top = GUIMeasurement.NativePixels(_y);
            // When the menu is already open, the call only moves it and adds no second window or
            // focus handler.
            if (!m_active)
            {
                m_active = true;
                WindowManager.AddWindow(this, true, !_focus);
                WindowManager.OnFocusChange.DoEveryTime(FocusChanged);
                OnActiveStateChange.Throw(true);
            }
            RequireRender = true;
        }

        //---------------------------------------------------------------------------
        private void FocusChanged(GUIBase _activeGadget, GUIBase _activeWindow)
        {
            // Focus anywhere inside the menu keeps it open.
            for (var g = _activeGadget; g != null; g = g.parent)
            {
                if (g == this)
                    return;
            }
            // Focus moving into the open sub menu also keeps this menu open.
            if (ActiveSubMenuEntry?.SubMenu != null && ActiveSubMenuEntry.SubMenu.IsActive)
                return;
            DeactivateMenu();
        }

        //---------------------------------------------------------------------------
        public void DeactivateMenu()
        {
            if (!m_active)
                return;
            // m_active is cleared before sub menus and the parent are closed. When a sub menu
            // calls back into this menu, the check above stops the loop.
            m_active = false;
            WindowManager.OnFocusChange.Remove(FocusChanged);
            foreach (var sub in Entries.OfType<SubMenuEntry>())
                sub.SubMenu?.DeactivateMenu();
            WindowManager.RemoveWindow(this);
            OnActiveStateChange.Throw(false);
            // Closing a sub menu closes the menu that opened it, and so on upwards, so picking a
            // leaf in a sub menu closes the whole chain.
            if (FocusParent is ContextMenu parentMenu)
                parentMenu.DeactivateMenu();
            if (DestroyOnClose)
                Destroy();
        }
        #endregion

        #region IGadget
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// One line of a context menu or menu bar: a button with a label, an optional icon, the name
    /// of the hotkey that does the same and, for check entries, a tick. An inactive entry is
    /// greyed out and does nothing when picked.
    /// </summary>
    public class MenuEntry : Button
    //---------------------------------------------------------------------------
    {
        private bool m_active = true;
        private bool m_checked;

        public string ClickCommand { get; set; }
        /// <summary>
        /// When an Owner is set, ClickCommand runs with that owner passed to it.
        /// </summary>
        public bool ThrowCommandToOwner { get; set; }
        public string HotkeyName { get; set; }
        public CheckBox CheckBox { get; private set; }
        public bool IsMouseOver { get; private set; }

        //---------------------------------------------------------------------------
        public MenuEntry()
            : base(eButtonFlags.None, "menu_entry")
        {
            Width = GUIMeasurement.OneHundredPercent;
            // (a line of the menu is as high as its label; with no height each line took the whole menu's)
            AutoHeight = true;
            // IsMouseOver follows the enter and leave events.
            OnEnter.DoEveryTime((_x, _y, _b) => IsMouseOver = true);
            OnLeave.DoEveryTime((_x, _y, _b) => IsMouseOver = false);
            OnButtonClick.DoFirst(ClickEntry);
        }

        //---------------------------------------------------------------------------
        public Label LabelGadget => m_label;
        public GUIBase IconGadget => m_image;

        //---------------------------------------------------------------------------
        public string KeyboardShortcut => string.IsNullOrEmpty(HotkeyName) ? null : HotkeyName;

        //---------------------------------------------------------------------------
        public bool Active
        {
            get { return m_active; }
            set
            {
                // Setting the same value does nothing, so the style suffix is never added twice.
                if (m_active == value)
                    return;
                m_active = value;
                SetActiveStyles(value);
                RequireRender = true;
            }
        }

        //---------------------------------------------------------------------------
        public bool Checked
        {
            get { return m_checked; }
            set
            {
                m_checked = value;
                // The tick box is made on the first set and then kept. It ignores the mouse, so
                // clicks reach the entry.
                if (CheckBox == null)
                {
                    CheckBox = new CheckBox();
                    CheckBox.HandleMouseEvents = false;
                    AddChildGadget(CheckBox);
                }
                CheckBox.SetChecked(value);
                RequireRender = true;
            }
        }

        //---------------------------------------------------------------------------
        protected virtual void SetActiveStyles(bool _active)
        {
            if (string.IsNullOrEmpty(StyleName))
                return;
            // For example, "menu_entry" becomes "menu_entry_inactive" and back again. Remove drops
            // everything from "_inactive" onwards, so any later suffix is lost as well.
            int inactiveIndex = StyleName.IndexOf("_inactive");
            if (_active && inactiveIndex >= 0)
                StyleName = StyleName.Remove(inactiveIndex);
            else if (!_active && inactiveIndex < 0)
                StyleName += "_inactive";
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// An entry with a ClickCommand runs that command when picked.
        /// </summary>
        private void ClickEntry()
        {
            if (!string.IsNullOrEmpty(ClickCommand))
            {
                // Without an Owner the command runs on its own, even when ThrowCommandToOwner is
                // set.
                if (ThrowCommandToOwner && Owner != null)
                    Plugins.Command.execute(ClickCommand, Owner);
                else
                    Plugins.Command.execute(ClickCommand);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// An inactive entry takes no press or release, so it is never picked.
        /// </summary>
        protected override void PressButton(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_active)
                base.PressButton(_mousex, _mousey, _buttons);
        }

        protected override void ReleaseButton(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_active)
                base.ReleaseButton(_mousex, _mousey, _buttons);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Picks the entry as a click would.
        /// </summary>
        public new void ClickButton(bool pushIdeEvent = true)
        {
            // An inactive entry ignores this call.
            if (m_active)
                base.ClickButton(false);
        }
    }
}
