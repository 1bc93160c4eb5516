/*
 * Builds a menu bar as a left-to-right stack of MenuBarEntry buttons. The bar adds, replaces,
 * finds and removes entries by layout name or label, and can search every entry's menu for a menu
 * entry. Each entry toggles its context menu open or shut on click, building it once through
 * LazyMenu when none was given.
 */
using System;
using System.Linq;
using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A row of menu titles (MenuBarEntry); picking one opens its menu below it.
    /// </summary>
    public class MenuBar : StackPanel
    //---------------------------------------------------------------------------
    {
        //---------------------------------------------------------------------------
        public MenuBar()
            : base("menu_bar", "menu_bar")
        {
            // Titles run from left to right in one row.
            StackOrder = eStackOrder.LeftToRight;
        }

        //---------------------------------------------------------------------------
        public void AddEntry(MenuBarEntry _entry, int _index = -1)
        {
            // The index is passed on to the panel; -1 is the default when no position is given.
            AddChildGadget(_entry, _index);
        }

        //---------------------------------------------------------------------------
        public void ReplaceEntry(MenuBarEntry _old, MenuBarEntry _new)
        {
            // The new entry takes the old one's place; when the old one is not in the bar, the new
            // one is added at the default position.
            int index = ChildGadgets.IndexOf(_old);
            if (index < 0)
            {
                AddEntry(_new);
                return;
            }
            // The old entry is removed from the bar but not destroyed, so the caller keeps it.
            RemoveGadget(_old);
            AddEntry(_new, index);
        }

        //---------------------------------------------------------------------------
        public MenuBarEntry RetrieveBarEntry(string _name, bool _localised = false)
        {
            // The first entry, in bar order, whose layout name matches, or whose label matches
            // (the localised label when _localised is set).
            return ChildGadgets.OfType<MenuBarEntry>().FirstOrDefault(_e =>
                _e.LayoutID?.Name == _name || (_localised ? _e.LocalisedLabel == _name : _e.Label == _name));
        }

        //---------------------------------------------------------------------------
        public bool RemoveBarEntry(string _name)
        {
            // Plain labels are tried before localised ones; the entry found is removed and
            // destroyed, and false means no entry matched.
            var entry = RetrieveBarEntry(_name) ?? RetrieveBarEntry(_name, true);
            if (entry == null)
                return false;
            RemoveGadget(entry);
            entry.Destroy();
            return true;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The entry named _name in any of the bar's menus.
        /// </summary>
        public MenuEntry RetrieveMenuEntry(string _name, bool _recurse = true)
        {
            // Bars are searched in order and the first match wins; reading Menu builds any lazy
            // menu on the way.
            foreach (var bar in ChildGadgets.OfType<MenuBarEntry>())
            {
                // Entries with no menu are skipped.
                var found = bar.Menu?.RetrieveEntry(_name, _recurse);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A title in a menu bar; its menu (or the one LazyMenu makes when first needed) opens below
    /// it when it is picked.
    /// </summary>
    public class MenuBarEntry : Button
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Called at most once per entry while it returns a menu, the first time Menu is read with
        /// no menu set.
        /// </summary>
        public Func<ContextMenu> LazyMenu { get; set; }
        public string MenuBarEntryID => LayoutID?.Name;

        //---------------------------------------------------------------------------
        public MenuBarEntry()
            : base(eButtonFlags.None, "menu_bar_entry")
        {
            // a title as wide as its label in the bar's row (with no width it would fill the row)
            AutoWidth = true;
            OnButtonClick.DoEveryTime(OpenMenu);
        }

        //---------------------------------------------------------------------------
        public ContextMenu Menu
        {
            get
            {
                // The result is kept as the entry's ContextMenu; a null result leaves it unset, so
                // LazyMenu runs again on the next read.
                if (ContextMenu == null && LazyMenu != null)
                    ContextMenu = LazyMenu();
                return ContextMenu;
            }
            set { ContextMenu = value; }
        }

        //---------------------------------------------------------------------------
        private void OpenMenu()
        {
            var menu = Menu;
            // Clicking a title with no menu does nothing.
            if (menu == null)
                return;
            // A second click on an open menu's title closes it.
            if (menu.IsActive)
                menu.DeactivateMenu();
            else
                menu.ActivateMenuAtGadgetPos(this, true);
        }
    }
}
