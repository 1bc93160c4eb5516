/*
 * Mirrors the IDE's own MenuBar gadget into a native Cocoa main menu and keeps that menu in step
 * with the IDE. After HookupHandlers runs, every menu update or language change schedules a full
 * rebuild on the next WindowManager pre-process tick. SetupMainMenu then throws away the previous
 * native objects and walks the MenuBar's entries, recursing through SetupSubMenu. Along the way,
 * About, Preferences and Exit are moved into a dictionary so SetupApplicationMenuEntries can place
 * them in the application menu with the Hide and Show All items. All state is static and shared
 * across instances: the last MenuBar, a map from gadgets to native items, and the current Minimise
 * item. Shortcut text is parsed into Cocoa key equivalents by BuildMenuKeyEquivalence.
 */
using Core.CoreOS.System.MacOS;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Mac
{
    public sealed class MacMenuManager
    {
        /// <summary>
        /// Remembers the last non-null MenuBar so a language change can rebuild from it without a
        /// new update event.
        /// </summary>
        private static MenuBar IDEMenuBar = null;
        /// <summary>
        /// Becomes true only when the ide_loaded command runs. Until then, the top-level items
        /// built by SetupMainMenu are created disabled.
        /// </summary>
        private static bool IDELoaded = false;

        /// <summary>
        /// Maps each IDE gadget to the native item built for it, so focus-change handlers can
        /// enable or disable the matching item. It is cleared at the start of every rebuild.
        /// </summary>
        private static Dictionary<GUIBase, NSMenuItem> m_mainMenuEntries = new Dictionary<GUIBase, NSMenuItem>();

        /// <summary>
        /// The current menu's Minimise item, or null when the current menu has none.
        /// </summary>
        private static NSMenuItem m_minimizeMenu = null;
        /// <summary>
        /// Keeps the window-state handler in AddWindowMenuEntries from being registered again on
        /// each rebuild.
        /// </summary>
        private static bool m_windowStateHooked = false;

        // We have a complex menu system in the IDE, while IDE.MenuBar handles all the gui for the IDE, we need to also
        // port that to cocoa menus, this class is responsible for doing that
        public void HookupHandlers()
        {
            // we need to hookup a few things like menu updates
            IDE.OnInitialised += () =>
            {
                // The handler removes itself, so the ide_loaded command is registered only once.
                IDE.OnInitialised.RemoveThis();
				// Running the ide_loaded command only sets the flag. Menus built earlier stay
				// disabled until the next rebuild reads the new value.
				Plugins.Command.add((Plugins.CommandCall_NoReturn) (() => { IDELoaded = true; }), "ide_loaded", "", "Signal IDE loaded");
            };

            WindowManager.OnMenuUpdated += OnMainMenuUpdate;
            // A language change rebuilds from the stored MenuBar so every localised label is
            // fetched again.
            Core.Utils.Language.OnChange += OnLanguageChange;
        }

        private static void OnLanguageChange(string _language)
        {
            OnMainMenuUpdate(null, IDEMenuBar);
        }

        /// <summary>
        /// The rebuild is deferred to the next pre-process tick through a self-removing handler,
        /// rather than run inside the update event. If several updates arrive before that tick,
        /// each one queues its own rebuild.
        /// </summary>
        private static void OnMainMenuUpdate(object _sender, GUI.Gadgets.MenuBar _menu)
        {
            WindowManager.OnPreProcess += dt => 
            {
                WindowManager.OnPreProcess.RemoveThis();

                SetupMainMenu(_menu);
            };
        }

        private static void SetupMainMenu(MenuBar _menu)
        {
            //// make sure we release existing main menu
            ObjcLifetimeManager.ReleaseAllObjects();
            // Clearing the map and the Minimise reference before building means handlers from the
            // old menu find no item to act on.
            m_mainMenuEntries.Clear();
            m_minimizeMenu = null;

            // might be null while being initialised in window manager constructor
            if (_menu != null)
            {
                IDEMenuBar = _menu;
                // Shortcuts are refreshed on the IDE gadgets first, so KeyboardShortcut strings
                // read later in SetupSubMenu are current.
                Utils.KeyboardShortcutManager.UpdateMacMenuIgnoreShortcuts(_menu.ChildGadgets, true);
                Utils.KeyboardShortcutManager.UpdateMenuShortcuts(_menu.ChildGadgets);

                var appName = Core.Utils.Language.GetString("_GameMakerStudio2");

                NSMenu mainMenu = new NSMenu(appName);
                // With auto-enabling off, the Enabled values set here (IDELoaded,
                // menuEntry.Active, focus handlers) are the only thing deciding item state.
                mainMenu.AutoEnablesItems = false;

                NSMenu appMenu = new NSMenu(appName);
                appMenu.AutoEnablesItems = false;

                var appMenuRoot = new NSMenuItem(appName);
                appMenuRoot.Enabled = IDELoaded;
                appMenuRoot.Submenu = appMenu;
                mainMenu.AddItem(appMenuRoot);

                Dictionary<string, NSMenuItem> appMenuEntries = new Dictionary<string, NSMenuItem>();
                // The Hide, Hide Others and Show All items are created before the walk so the same
                // dictionary can also collect About, Preferences and Exit.
                CreateApplicationMenuEntries(appMenuEntries);

                for (int i = 0; i < _menu.StackedGadgets.Count; i++)
                {
                    var gadget = _menu.StackedGadgets[i];

                    var menuEntry = gadget as MenuBarEntry;
                    if (menuEntry != null)
                    {
                        var menuLabel = GetLocalisedString(menuEntry.LocalisedLabel);

                        var menu = new NSMenuItem(menuLabel);
                        menu.Enabled = IDELoaded;

                        AddMainMenuEntry(gadget, menu);

                        mainMenu.AddItem(menu);

                        NSMenu nsMenu = new NSMenu(menuLabel)
                        {
                            AutoEnablesItems = false
                        };
                        // Only an entry with a context menu that has an entry list gets a submenu.
                        // The delegate is given the non-lazy Menu, even when LazyMenu supplies the
                        // entries built below.
                        if (menuEntry.Menu != null && menuEntry.Menu.Entries != null)
                        {
                            nsMenu.Delegate = new NSMenuDelegate_ContextMenu(menuEntry.Menu);

                            // Minimise and Bring All to Front, plus a separator, are put first in
                            // the Views menu, ahead of the IDE's own entries.
                            if (menuEntry.LocalisedLabel == "IDEMenu_Views")
                            {
                                AddWindowMenuEntries(nsMenu);
                            }

                            // When LazyMenu is set, it is called here and its result replaces Menu
                            // as the source of entries for this build.
                            ContextMenu contextMenu = (menuEntry.LazyMenu != null) ? menuEntry.LazyMenu() : menuEntry.Menu;
                            for (int j = 0; j < contextMenu.Entries.Count; j++)
                            {
                                GUIBase entry = contextMenu.Entries.ElementAt(j);
                                SetupSubMenu(nsMenu, entry, appMenuEntries);
                            }

                            // Separators are added as the entries are walked, so a menu that ends
                            // with one would show a trailing line. This also covers a Views menu
                            // whose only entries were the window items and their separator.
                            if (nsMenu.Count > 0)
                            {
                                // remove last separator
                                int lastIndex = nsMenu.Count-1;
                                if (nsMenu.ItemAt((IntPtr)lastIndex).IsSeparatorItem)
                                {
                                    nsMenu.RemoveItemAt((IntPtr)lastIndex);
                                }
                            }

                            menu.Submenu = nsMenu;
                        }
                    }
                }

                // This runs after all submenus are walked, because only then has SetupSubMenu
                // moved About, Preferences and Exit into appMenuEntries.
                SetupApplicationMenuEntries(appMenu, appMenuEntries);

                NSApplicationAdapter.SharedApplication.MainMenu = mainMenu;

                // no longer needed, we've taken ownership of the menu
                _menu.RemoveFromParent();
            }
        }

        private static void AddMainMenuEntry(GUIBase _menuEntry, NSMenuItem _nsMenuItem)
        {
            // Dictionary.Add throws if the same gadget is added twice within one rebuild.
            m_mainMenuEntries.Add(_menuEntry, _nsMenuItem);

            // The native item is looked up through the map on each change, so the handler uses
            // whichever item is mapped at that moment and does nothing after the map is cleared. A
            // focus value of true disables the item.
            FocusCallback ondeactivatedChange = (bool _focus) =>
            {
                if (m_mainMenuEntries.ContainsKey(_menuEntry))
                {
                    m_mainMenuEntries[_menuEntry].Enabled = !_focus;
                }
            };

            _menuEntry.OnDeactivatedChange += ondeactivatedChange;

            // The self-removing destroy handler detaches the focus handler, so a destroyed gadget
            // stops driving native items.
            _menuEntry.OnDestroyed += (GUIBase _g) =>
            {
                _menuEntry.OnDestroyed.RemoveThis();
                _menuEntry.OnDeactivatedChange -= ondeactivatedChange;
            };
        }

        private static void CreateApplicationMenuEntries(Dictionary<string, NSMenuItem> _appMenuEntries)
        {
            // The three items are declared before any is built so each click handler can change
            // the Enabled state of the other two.
            NSMenuItem hideApplicationMenu = null;
            NSMenuItem hideOthersMenu      = null;
            NSMenuItem showAllMenu         = null;

            hideApplicationMenu = new NSMenuItem(GetLocalisedString("HideGameMaker_Menu_Title"), (object sender, EventArgs args) =>
            {
                NSApplicationAdapter.SharedApplication.Hide(NSApplicationAdapter.SharedApplication);
            });
            // Hide starts enabled only if the application has a key window when the menu is built.
            hideApplicationMenu.Enabled = NSApplicationAdapter.SharedApplication.KeyWindow != null;

            BuildMenuKeyEquivalence("⌘" + "H", hideApplicationMenu);

            hideOthersMenu = new NSMenuItem(GetLocalisedString("HideOthers_Menu_Title"), (object sender, EventArgs args) =>
            {
                NSApplicationAdapter.SharedApplication.HideOtherApplications(NSApplicationAdapter.SharedApplication);
                showAllMenu.Enabled = true;
                hideApplicationMenu.Enabled = false;
                hideOthersMenu.Enabled = false;
            });

            BuildMenuKeyEquivalence("⌥" + "⌘" + "H", hideOthersMenu);

            showAllMenu = new NSMenuItem(GetLocalisedString("ShowAll_Menu_Title"), (object sender, EventArgs args) =>
            {
                NSApplicationAdapter.SharedApplication.UnhideAllApplications(NSApplicationAdapter.SharedApplication);
                showAllMenu.Enabled = false;
                hideApplicationMenu.Enabled = true;
                hideOthersMenu.Enabled = true;
            });
            // Show All starts enabled only if some other regular application is already hidden.
            showAllMenu.Enabled = AreApplicationsHidden();

            // The keys are the localisation ids, which SetupApplicationMenuEntries uses to look
            // the items up.
            _appMenuEntries["HideGameMaker_Menu_Title"] = hideApplicationMenu;
            _appMenuEntries["HideOthers_Menu_Title"] = hideOthersMenu;
            _appMenuEntries["ShowAll_Menu_Title"] = showAllMenu;
        }

        private static bool AreApplicationsHidden()
        {
            // Only applications with the Regular activation policy, meaning ordinary Dock
            // applications, are counted. The loop returns true at the first hidden one.
            foreach(var application in NSWorkspace.SharedWorkspace.RunningApplications)
            {
                if (application.ActivationPolicy == NSApplicationActivationPolicy.Regular)
                {
                    if (application.Hidden)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string GetLocalisedString(string _id)
        {
            return Core.Utils.Language.GetString(_id);
        }

        private static void AddWindowMenuEntries(NSMenu _windowMenu)
        {
            NSMenuItem minimizeMenu = null;
            NSMenuItem bringToFrontMenu = null;

            // After Minimise All is clicked, the item disables itself until a window returns to
            // the Normal state.
            minimizeMenu = new NSMenuItem(GetLocalisedString("Window_Minimize"), (object sender, EventArgs args) =>
            {
                NSApplicationAdapter.SharedApplication.MiniaturizeAll(NSApplicationAdapter.SharedApplication);
                minimizeMenu.Enabled = false;
            });

            // A single handler is added once and always acts on the current minimise item.
            m_minimizeMenu = minimizeMenu;
            if (!m_windowStateHooked)
            {
                m_windowStateHooked = true;
                Graphics.DesktopManager.Current.OnWindowStateChange += (global::Core.CoreOS.Graphics.WindowState _new) =>
                {
                    if(_new == global::Core.CoreOS.Graphics.WindowState.Normal && m_minimizeMenu != null)
                    {
                        m_minimizeMenu.Enabled = true;
                    }
                };
            }

            BuildMenuKeyEquivalence("⌘" + "M", minimizeMenu);

            // Bring All to Front is created without a click handler.
            bringToFrontMenu = new NSMenuItem(GetLocalisedString("BringAllToFront_Menu_Title"));

            _windowMenu.AddItem(minimizeMenu);
            _windowMenu.AddItem(bringToFrontMenu);
            _windowMenu.AddItem(NSMenuItem.SeparatorItem);
        }

        private static void SetupSubMenu(NSMenu rootMenu, GUIBase entry, Dictionary<string, NSMenuItem> _appMenuItems)
        {
            var menuEntry = entry as MenuEntry;
            if ((menuEntry != null) && 
                (!menuEntry.Destroyed))
            {
                // A non-null LocalisedLabel is treated as a string id to translate, while
                // otherwise the raw Label is shown.
                var submenuLabel = (menuEntry.LocalisedLabel != null) ? GetLocalisedString(menuEntry.LocalisedLabel) : menuEntry.Label;

                // we either have submenu or a simple menu entry, until they are done lazy loading they all need creating...for now
                if (menuEntry is SubMenuEntry)
                {
                    var subMenu = new NSMenuItem(submenuLabel);
                    NSMenu nsSubMenu = new NSMenu();
                    // The submenu is attached before the item is added to rootMenu, and its
                    // children are then filled in by recursing with nsSubMenu as the new root.
                    rootMenu.SetSubmenu(nsSubMenu, subMenu);
                    rootMenu.AddItem(subMenu);

                    AddMainMenuEntry(menuEntry, subMenu);

                    // Both submenu headers and leaf items take their starting Enabled state from
                    // the gadget's Active flag.
                    subMenu.Enabled = menuEntry.Active;

                    foreach (var childEntry in (menuEntry as SubMenuEntry).SubMenu.Entries)
                    {
                        SetupSubMenu(nsSubMenu, childEntry, _appMenuItems);
                    }
                }
                else
                {
                    NSMenuItem item = null;
                    item = new NSMenuItem(submenuLabel, (object sender, EventArgs args) =>
                    {
                        try
                        {
                            // Clicks are dropped while IDE input is blocked. Exceptions are
                            // reported through FatalErrorWarning so they do not escape into the
                            // Cocoa callback.
                            if(!IDE.InputBlocked)
                            {
                                menuEntry.ClickButton(false);
                            }
                        }
                        catch (Exception e)
                        {
                            IDE.FatalErrorWarning("AppDelegate: NSMenuItem Clicked - " + e.Message, e.StackTrace, true);
                        }
                    });

                    if (!string.IsNullOrWhiteSpace(menuEntry.KeyboardShortcut))
                    {
                        BuildMenuKeyEquivalence(menuEntry.KeyboardShortcut, item);
                    }

                    AddMainMenuEntry(menuEntry, item);

                    // This key uses IsNullOrEmpty, unlike the label test above, so an empty
                    // LocalisedLabel falls back to Label here.
                    string menuKey = string.IsNullOrEmpty(menuEntry.LocalisedLabel) ? menuEntry.Label : menuEntry.LocalisedLabel;
                    item.Enabled = menuEntry.Active;

                    // These three entries are kept out of their own menu and stored for the
                    // application menu. If more than one entry shares a key, the later one
                    // overwrites the earlier.
                    if (menuKey == "File_Menu_Preferences" ||
                        menuKey == "File_Menu_Exit" ||
                        menuKey == "IDEMenu_Help_About")
                    {
                        _appMenuItems[menuKey] = item;
                    }
                    else
                    {
                        rootMenu.AddItem(item);
                    }
                }
            }
            else if (entry is HorizontalSeparator)
            {
                // Entries that are neither MenuEntry nor HorizontalSeparator, and destroyed
                // entries, add nothing.
                rootMenu.AddItem(NSMenuItem.SeparatorItem);
            }
        }

        private static void SetupApplicationMenuEntries(NSMenu _applicationMenu, Dictionary<string, NSMenuItem> _appMenuEntries)
        {
            try
            {

                // The items are added in a fixed order. If any key is missing,
                // KeyNotFoundException stops the rest and is only logged. For example, with no
                // About entry nothing at all is added, and with no Exit entry everything above
                // Exit is kept.
                _applicationMenu.AddItem(_appMenuEntries["IDEMenu_Help_About"]);
                _applicationMenu.AddItem(NSMenuItem.SeparatorItem);
                _applicationMenu.AddItem(_appMenuEntries["File_Menu_Preferences"]);
                _applicationMenu.AddItem(NSMenuItem.SeparatorItem);
                _applicationMenu.AddItem(_appMenuEntries["HideGameMaker_Menu_Title"]);
                _applicationMenu.AddItem(_appMenuEntries["HideOthers_Menu_Title"]);
                _applicationMenu.AddItem(_appMenuEntries["ShowAll_Menu_Title"]);
                _applicationMenu.AddItem(NSMenuItem.SeparatorItem);
                _applicationMenu.AddItem(_appMenuEntries["File_Menu_Exit"]);
            }
            catch(Exception e)
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "ERROR: Could not setup application menu properly, "+e.ToString());
            }
        }

        private static void BuildMenuKeyEquivalence(string _shortcut, NSMenuItem _subMenu)
        {
            // Shortcuts come in two forms. A form without '+' starts with modifier glyphs, while a
            // '+' form lists modifier words.
            string[] keys = _shortcut.Replace(" ", string.Empty).Split('+');
            if (keys.Length == 1)
            {
                _subMenu.KeyEquivalentModifierMask = NSEventModifierMask.NSNoModifierKeys;

                int index = 0;
                // In the glyph form, leading ⌘, ⌥, ⌃ and ⇧ characters are OR-ed into the mask, and
                // scanning stops at the first other character. For example, "⌥⌘H" gives
                // Alternate|Command with the key taken from "H".
                for (; index < _shortcut.Length; ++index)
                {
                    char subKey = _shortcut[index];

                    if (subKey == '⌘')
                    {
                        _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSCommandKeyMask;
                        continue;
                    }
                    else if (subKey == '⌥')
                    {
                        _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSAlternateKeyMask;
                        continue;
                    }
                    else if (subKey == '⌃')
                    {
                        _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSControlKeyMask;
                        continue;
                    }
                    else if (subKey == '⇧')
                    {
                        _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSShiftKeyMask;
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                 
                _subMenu.KeyEquivalent = TranslateKeyEquivalent(_shortcut.Substring(index, _shortcut.Length - index));
            }
            else if (keys.Length > 1)
            {
                _subMenu.KeyEquivalent = string.Empty;
                _subMenu.KeyEquivalentModifierMask = NSEventModifierMask.NSNoModifierKeys;
                foreach (string subKey in keys)
                {
                    // Modifier words are matched case-insensitively. Only "command", "ctrl", "alt"
                    // and "shift" are recognised, so any other word counts as the key.
                    switch (subKey.ToLowerInvariant())
                    {
                        case "command":
                            _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSCommandKeyMask;
                            break;
                        case "ctrl":
                            _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSControlKeyMask;
                            break;
                        case "alt":
                            _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSAlternateKeyMask;
                            break;
                        case "shift":
                            _subMenu.KeyEquivalentModifierMask = _subMenu.KeyEquivalentModifierMask | NSEventModifierMask.NSShiftKeyMask;
                            break;
                        default:
                            if (string.IsNullOrEmpty(_subMenu.KeyEquivalent))
                            {
                                _subMenu.KeyEquivalent = TranslateKeyEquivalent(subKey);
                            }
                            else
                            {
                                // A second non-modifier word clears both key and mask and returns,
                                // so "Ctrl+A+B" leaves the item with no shortcut.
                                _subMenu.KeyEquivalent = string.Empty;
                                _subMenu.KeyEquivalentModifierMask = NSEventModifierMask.NSNoModifierKeys;
                                return;
                            }
                            break;
                    }
                }
            }
        }

        private static string TranslateKeyEquivalent(string _key)
        {
            // The key is converted to its Mac display form and then lowercased, since AppKit
            // treats an uppercase key equivalent as also needing Shift.
            return Utils.KeyboardShortcutManagerHelper.ConvertTextToMacDisplayShortcut(_key, true).ToLowerInvariant();
        }
    }
}
