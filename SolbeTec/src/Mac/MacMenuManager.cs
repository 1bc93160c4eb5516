/*
 * Mirrors the IDE's own menu bar into the native macOS global menu. HookupHandlers installs the
 * MacMenuBar singleton as the application's main menu and subscribes to menu and language updates.
 * Each menu update rebuilds the whole native bar on the main thread, turning each IDE MenuBarEntry
 * and its nested gadgets into native items recursively. About, Preferences and Exit are collected
 * by label into a dictionary together with native Hide, Hide Others and Show All items, and are
 * then laid out in the first, untitled application menu. Native items follow the IDE entries'
 * active state through subscriptions that their disposal removes, and a language update re-titles
 * the existing tree in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Core.CoreOS.System.MacOS;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using Core.CoreOS.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;

namespace SolbeTec.Mac
{
    /// <summary>
    /// MacMenuManager links the IDE to the OSX Global Menu. 
    /// </summary>
    public sealed class MacMenuManager
    {
        /// <summary>
        /// Localised Title of menu option as GameMaker:Studio shipped version takes some items and displays them in with application features.
        /// </summary>
        private const string PreferencesEntry = "File_Menu_Preferences";
        private const string ExitEntry = "File_Menu_Exit";
        private const string AboutEntry = "IDEMenu_Help_About";
        /// <summary>
        /// Localisation key of the menu that also receives the Minimize and Bring All to Front
        /// items, which are placed ahead of its own entries.
        /// </summary>
        private const string ViewsEntry = "IDEMenu_Views";

        // Base App Menu Entries
        private const string HideGameMakerEntry = "HideGameMaker_Menu_Title";
        /// <summary>
        /// These keys are both the localised titles of the native items and their keys in the
        /// application-entry dictionary that SetupApplicationMenuEntries looks up.
        /// </summary>
        private const string HideOthersEntry = "HideOthers_Menu_Title";
        private const string ShowAllEntry = "ShowAll_Menu_Title";

        // Window Menu
        private const string MinimizeEntry = "Window_Minimize";
        private const string BringAllToFrontEntry = "BringAllToFront_Menu_Title";

        private static MacMenuItemFactory MenuItemFactory = new MacMenuItemFactory();
        private static MacMenuFactory MenuFactory = new MacMenuFactory();
        /// <summary>
        /// Replaced on every rebuild. Click handlers of entries moved into it read this field at
        /// click time, so they test the current application menu's IsOpen rather than the one
        /// present when they were created.
        /// </summary>
        private static MacMenu applicationMenu = null;
        /// <summary>
        /// Subscription to the desktop's window-state event for the current Minimize item, kept so
        /// the next rebuild can remove it.
        /// </summary>
        private static SystemWeakEventRegistration<Action<WindowState>> ms_minimizeStateHook = null;

        // A list of entries to move to the application menu
        private static HashSet<string> entriesToMoveToApplicationMenu = new HashSet<string>()
        {
            PreferencesEntry,
            ExitEntry,
            AboutEntry
        };

        /// <summary>
        /// The as cast leaves MainMenu null if the bar's provider is not an NSMenu. SetupMainMenu
        /// runs only when WindowManager reports a menu update through the subscription below.
        /// </summary>
        public void HookupHandlers()
        {
            // Set the main menu
            NSApplicationAdapter.SharedApplication.MainMenu = MacMenuBar.Instance.provider as NSMenu;

            // Hookup IDE callbacks.
            WindowManager.OnMenuUpdated.DoEveryTime(OnMainMenuUpdate);
            Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);
        }

        private static void OnLanguageUpdated()
        {
            // Works depth first: each item's submenu is re-titled before the item itself, and a
            // menu's own title after all its entries, while entries that are not MacMenuEntryItem
            // are skipped.
            void UpdateEntryLocalisationsInMenu(MacMenu menu)
            {
                foreach (MacMenuEntry entry in menu.Entries)
                {
                    if (entry is MacMenuEntryItem nativeEntry)
                    {
                        if (nativeEntry.Submenu != null)
                        {
                            UpdateEntryLocalisationsInMenu(nativeEntry.Submenu);
                        }

                        nativeEntry.UpdateTitle();
                    }
                }

                menu.UpdateTitle();
            }

            UpdateEntryLocalisationsInMenu(MacMenuBar.Instance);
        }


        /// <summary>
        /// The rebuild touches AppKit objects, so it goes through WindowManager's main-thread
        /// dispatch instead of running on the caller's thread.
        /// </summary>
        private static void OnMainMenuUpdate(object _sender, MenuBar _menu)
        {
            WindowManager.DoNowIfOnMainThreadOrDefer(() => SetupMainMenu(_menu));
        }


        private static void SetupMainMenu(MenuBar _menu)
        {
            // Nothing is rebuilt when the update carries no menu or no gadgets, or when the IDE is
            // exiting, so the previous native bar stays in place.
            if (_menu == null ||
                _menu.StackedGadgets == null ||
                IDE.Exiting)
            {
                return;
            }


            // The bar is rebuilt from scratch on every update, and nothing is compared against the
            // previous contents.
            MacMenuBar.Instance.Clear();

            // Create a base menu entry for the App Title
            MacMenuEntryItem appMenuEntry = MenuItemFactory.CreateUnlocalisedEntry(string.Empty);

            // Build the base App menu - GML Specific items are moved to here.
            applicationMenu = MenuFactory.CreateUnlocalisedMenu(string.Empty);
            // AppKit treats the first item of the main menu as the application menu, so this
            // untitled item is added before any IDE entry.
            appMenuEntry.Submenu = applicationMenu;
            MacMenuBar.Instance.AddItem(appMenuEntry);

            // Created before the walk so AddMenuSubentry can park the moved About, Preferences and
            // Exit items in it under their localisation keys, next to the three Hide and Show
            // items.
            Dictionary<string, MacMenuEntryItem> applicationMenuEntries = CreateBaseApplicationMenuEntries();

            _menu.StackedGadgets
                .OfType<MenuBarEntry>()
                .ForEach((entry) => AddMenuBarEntry(entry, applicationMenuEntries));

            // Runs after the walk so every moved entry is already in the dictionary.
            SetupApplicationMenuEntries(applicationMenu, applicationMenuEntries);


            // This is important - the IDE is lazy loading object disposal and this object may live in memory
            // Because of the delay between the menu being disposed and the group filter being destroyed
            // recreating that object will fail as there's a check on group filters to ensure they do not cause duplicates
            // Leading to a crash
            _menu.RemoveFromParent();
        }

        private static void AddMenuBarEntry(MenuBarEntry entry, Dictionary<string, MacMenuEntryItem> applicationEntries)
        {
            // Destroyed or disabled entries produce no native menu at all.
            if (entry.Destroyed || entry.Disabled || entry.RequestDisabled)
            {
                return;
            }

            // Build the new submenu item
            MacMenu menu = MenuFactory.CreateLocalisedMenu(entry.LocalisedLabel);

            // The match is on the localisation key, not the displayed text, so it holds in every
            // language.
            if (entry.LocalisedLabel == ViewsEntry)
            {
                AddWindowMenuEntries(menu);
            }

            // Iterate it's submenu items (it may be a lazy menu initialised when clicked)
            (entry.LazyMenu != null ? entry.LazyMenu().Entries : entry.Menu.Entries).ForEach((gadget) => AddMenuSubentry(gadget, menu, applicationEntries));            

            // Create a menu item to represent this menu and assign the submenu to it.
            MacMenuEntryItem menuItem = MenuItemFactory.CreateLocalisedEntry(entry.LocalisedLabel, () =>
            {
                // Clicks reaching the top-level item are forwarded to the IDE only while its
                // submenu is open.
                if (!menu.IsOpen) return;
                entry.ClickButton();
            });

            menuItem.Submenu = menu;
            MacMenuBar.Instance.AddItem(menuItem);
        }

        private static void AddMenuSubentry(GUIBase gadget, MacMenu menu, Dictionary<string, MacMenuEntryItem> applicationEntries)
        {
            if (gadget.Destroyed || gadget.Disabled || gadget.RequestDisabled)
            {
                return;
            }

            // If the gadget is a separator - add it!
            if (gadget is HorizontalSeparator)
            {
                menu.AddItem(new MacMenuEntrySeparator());
            }

            // The gadget is a submenu - create a new menu for it and add it to this menu.s
            if (gadget is SubMenuEntry submenuEntry)
            {
                MacMenuEntryItem submenuEntryItem;
                MacMenu subMenu;

                // An entry without a localisation key keeps its raw Label as a fixed title for
                // both the submenu and its item.
                if (string.IsNullOrEmpty(submenuEntry.LocalisedLabel))
                {
                    subMenu = MenuFactory.CreateUnlocalisedMenu(submenuEntry.Label);
                    submenuEntryItem = MenuItemFactory.CreateUnlocalisedEntry(submenuEntry.Label);
                }
                else
                {
                    subMenu = MenuFactory.CreateLocalisedMenu(submenuEntry.LocalisedLabel);
                    submenuEntryItem = MenuItemFactory.CreateLocalisedEntry(submenuEntry.LocalisedLabel);
                }

                // Handle native UI state property changes by subscribing to IDE events.
                submenuEntryItem.Enabled = submenuEntry.Active;
                // The callback ignores the flag it receives and re-reads Active, so the native
                // item follows the IDE entry each time its deactivated state changes.
                FocusCallback onDeactivatedChange = (bool _) => submenuEntryItem.Enabled = submenuEntry.Active;
                submenuEntry.OnDeactivatedChange.DoEveryTime(onDeactivatedChange);
                // Removing the subscription when the native item is disposed stops the IDE entry
                // from calling into a disposed native item.
                submenuEntryItem.OnDisposeActions.Add(() => submenuEntry.OnDeactivatedChange.Remove(onDeactivatedChange));


                // Iterate the subgadgets - adding them to the subgadget
                submenuEntry.SubMenu.Entries.ForEach((bh) => AddMenuSubentry(bh, subMenu, applicationEntries));

                // Link the new submenu entry and the submenu.
                submenuEntryItem.Submenu = subMenu;

                // Add the item to the parent menu.
                menu.AddItem(submenuEntryItem);

                return;
            }

            // The Gadget is a menu item - build a native menu entry.
            if (gadget is MenuEntry entry)
            {
                MacMenuEntryItem macMenuEntry;
                // A null label is never moved. For example, an entry labelled with the Exit key
                // goes to the application menu, while one with only a raw Label stays where it is.
                bool moveEntryToApplicationMenu = entry.LocalisedLabel != null && entriesToMoveToApplicationMenu.Contains(entry.LocalisedLabel);

                Action onClick = () =>
                {
                    // Moved entries sit in the application menu, so that is the menu that must be
                    // open for the click to reach the IDE.
                    bool isParentMenuOpen = moveEntryToApplicationMenu ? applicationMenu.IsOpen : menu.IsOpen;
                    if (!isParentMenuOpen) return;
                    entry.ClickButton();
                };

                if (string.IsNullOrEmpty(entry.LocalisedLabel))
                {
                    macMenuEntry = MenuItemFactory.CreateUnlocalisedEntry(entry.Label, onClick);
                }
                else
                {
                    macMenuEntry = MenuItemFactory.CreateLocalisedEntry(entry.LocalisedLabel, onClick);
                }

                macMenuEntry.HotkeyName = entry.HotkeyName;

                // Handle native UI state property changes by subscribing to IDE events.
                macMenuEntry.Enabled = entry.Active;
                FocusCallback onDeactivatedChange = (bool _) => macMenuEntry.Enabled = entry.Active;
                entry.OnDeactivatedChange.DoEveryTime(onDeactivatedChange);
                macMenuEntry.OnDisposeActions.Add(() => entry.OnDeactivatedChange.Remove(onDeactivatedChange));


                if (moveEntryToApplicationMenu)
                {
                    // The indexer overwrites, so if two entries share a moved key the later one
                    // wins, and a moved entry is not added to its original menu.
                    applicationEntries[entry.LocalisedLabel] = macMenuEntry;
                    return;
                }

                // Add a item to the menu.
                menu.AddItem(macMenuEntry);
            }
        }

        private static Dictionary<string, MacMenuEntryItem> CreateBaseApplicationMenuEntries()
        {
            Dictionary<string, MacMenuEntryItem> menuEntries = new Dictionary<string, MacMenuEntryItem>();

            // Declared null first so each click handler can capture the other two items, since the
            // handlers run only on click, after all three are assigned.
            MacMenuEntryItem hideApplicationEntry = null;
            MacMenuEntryItem hideOthersEntry = null;
            MacMenuEntryItem showAllMenu = null;

            hideApplicationEntry = MenuItemFactory.CreateLocalisedEntry(HideGameMakerEntry, () =>
            {
                NSApplicationAdapter.SharedApplication.Hide(NSApplicationAdapter.SharedApplication);
            }, "HideGameMaker");
            // Hide starts enabled only when the application has a key window.
            hideApplicationEntry.Enabled = (NSApplicationAdapter.SharedApplication.KeyWindow != null);
            menuEntries.Add(HideGameMakerEntry, hideApplicationEntry);

            hideOthersEntry = MenuItemFactory.CreateLocalisedEntry(HideOthersEntry, () =>
            {
                NSApplicationAdapter.SharedApplication.HideOtherApplications(NSApplicationAdapter.SharedApplication);
                // After hiding the others only Show All is useful, so both hide items stay
                // disabled until Show All re-enables them.
                showAllMenu.Enabled = true;
                hideApplicationEntry.Enabled = false;
                hideOthersEntry.Enabled = false;
            }, "HideOthers");
            menuEntries.Add(HideOthersEntry, hideOthersEntry);

            showAllMenu = MenuItemFactory.CreateLocalisedEntry(ShowAllEntry, () =>
            {
                NSApplicationAdapter.SharedApplication.UnhideAllApplications(NSApplicationAdapter.SharedApplication);
                showAllMenu.Enabled = false;
                hideApplicationEntry.Enabled = true;
                hideOthersEntry.Enabled = true;
            });
            // Show All starts enabled only if some regular application is already hidden.
            showAllMenu.Enabled = AreApplicationsHidden();
            menuEntries.Add(ShowAllEntry, showAllMenu);

            return menuEntries;
        }

        private static void SetupApplicationMenuEntries(MacMenu _applicationMenu, Dictionary<string, MacMenuEntryItem> _appMenuEntries)
        {
            void LogMissingEntry(string localisedTitle)
            {
                Log.WriteLine(eLog.Critical, $"Warning: Could not find application entry matching {localisedTitle}");
            }

            try
            {
                // Entries come in a fixed order: About, Preferences, the three hide items, then
                // Exit, with separators between the groups. A null or empty dictionary gets a
                // single Placeholder item so the application menu is not left empty.
                if (_appMenuEntries == null || _appMenuEntries.Count == 0)
                {
                    _applicationMenu.AddItem(MenuItemFactory.CreateUnlocalisedEntry("Placeholder"));
                    return;
                }

                bool hasEntry = false;
                if (_appMenuEntries.TryGetValue(AboutEntry, out MacMenuEntryItem menuAboutEntry))
                {
                    _applicationMenu.AddItem(menuAboutEntry);
                    _applicationMenu.AddItem(new MacMenuEntrySeparator());

                    // Ensure we always have a menu entry
                    hasEntry = true;
                }
                else
                {
                    LogMissingEntry(AboutEntry);
                }

                if (_appMenuEntries.TryGetValue(PreferencesEntry, out MacMenuEntryItem menuPreferencesEntry))
                {
                    // Preferences is given the fixed title Settings... and its localised title is
                    // cleared, replacing the IDE's label.
                    menuPreferencesEntry.Title = "Settings...";
                    menuPreferencesEntry.LocalisedTitle = string.Empty;
                    _applicationMenu.AddItem(menuPreferencesEntry);
                    _applicationMenu.AddItem(new MacMenuEntrySeparator());

                    // Ensure we always have a menu entry
                    hasEntry = true;
                }
                else
                {
                    LogMissingEntry(PreferencesEntry);
                }

                bool hasHideEntries = false;
                if (_appMenuEntries.TryGetValue(HideGameMakerEntry, out MacMenuEntryItem hideApplicationEntry))
                {
                    _applicationMenu.AddItem(hideApplicationEntry);

                    hasHideEntries = true;
                    hasEntry = true;
                }
                else
                {
                    LogMissingEntry(HideGameMakerEntry);
                }

                if (_appMenuEntries.TryGetValue(HideOthersEntry, out MacMenuEntryItem hideOthersEntry))
                {
                    _applicationMenu.AddItem(hideOthersEntry);

                    hasHideEntries = true;
                    hasEntry = true;
                }
                else
                {
                    LogMissingEntry(HideOthersEntry);
                }

                if (_appMenuEntries.TryGetValue(ShowAllEntry, out MacMenuEntryItem showAllApplicationEntry))
                {
                    _applicationMenu.AddItem(showAllApplicationEntry);

                    hasHideEntries = true;
                    hasEntry = true;
                }
                else
                {
                    LogMissingEntry(ShowAllEntry);
                }

                // The separator after the hide group is added only if at least one of its three
                // items was found.
                if (hasHideEntries) _applicationMenu.AddItem(new MacMenuEntrySeparator());

                if (_appMenuEntries.TryGetValue(ExitEntry, out MacMenuEntryItem exitApplicationEntry))
                {
                    _applicationMenu.AddItem(exitApplicationEntry);

                    // Ensure we always have a menu entry
                    hasEntry = true;
                }
                else
                {
                    LogMissingEntry(ExitEntry);
                }

                // hasEntry stays false only when none of the six keys was found.
                if (!hasEntry)
                {
                    _applicationMenu.AddItem(MenuItemFactory.CreateUnlocalisedEntry("Placeholder"));
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, leaving whatever items were added before
                // it.
                Log.WriteLine(eLog.Critical, $"ERROR: Could not setup application menu properly, {e}");
            }
        }

        private static void AddWindowMenuEntries(MacMenu _windowMenu)
        {
            MacMenuEntryItem minimizeMenu = null;
            // Minimizing all windows disables the item, and the window-state handler below
            // re-enables it when the desktop returns to Normal.
            minimizeMenu = MenuItemFactory.CreateLocalisedEntry(MinimizeEntry, () =>
            {
                NSApplicationAdapter.SharedApplication.MiniaturizeAll(NSApplicationAdapter.SharedApplication);
                minimizeMenu.Enabled = false;
            }, "Minimize");

            // Each rebuild of the Views menu drops the previous menu's handler, so only the
            // current Minimize item is touched.
            ms_minimizeStateHook?.Remove();
            ms_minimizeStateHook = DesktopManager.Current.OnWindowStateChange.DoEveryTime(new Action<WindowState>((WindowState _new) =>
            {
                // Other window states leave the item's enabled state as it is.
                if (_new == WindowState.Normal)
                {
                    minimizeMenu.Enabled = true;
                }
            }));

            // Created with only a title and no click action.
            MacMenuEntryItem bringAllToFrontMenu = MenuItemFactory.CreateLocalisedEntry(BringAllToFrontEntry);

            _windowMenu.AddItem(minimizeMenu);
            _windowMenu.AddItem(bringAllToFrontMenu);
            _windowMenu.AddItem(new MacMenuEntrySeparator());
        }

        private static bool AreApplicationsHidden()
        {
            foreach (NSRunningApplication app in NSWorkspace.SharedWorkspace.RunningApplications)
            {
                // Only applications with the regular activation policy count, so hidden accessory
                // or background processes do not enable Show All.
                if (app.ActivationPolicy == NSApplicationActivationPolicy.Regular && app.Hidden) return true;
            }

            return false;
        }
    }
}
