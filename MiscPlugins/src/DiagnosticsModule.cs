/*
 * Shows language diagnostics in a dockable window with a text filter, severity filter toggles and
 * sort toggles. The first Initialise call becomes the static Instance: it registers the show and
 * close commands and hotkeys, restores any saved layout, and schedules creation of a docked window
 * after layout. Later Initialise calls only pass their saved XML to that Instance. CreateWindow
 * builds the window, stores its gadgets in static fields that the window's destroy handler clears,
 * docks it, and subscribes once to published diagnostics. Each publish sets isDirty and calls
 * RefreshUi, which reloads the list and the count labels; Close unregisters the shortcuts and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using Log = SolbeTec.Core.Utils.Log;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Diagnostics", "Displays Diagnostics associated with Documents")]
    sealed class DiagnosticsModule: IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Set only on the object that becomes Instance, and CreateWindow reads it, so window
        /// creation must always go through Instance.
        /// </summary>
        public ModulePackage Package { get; private set; }

        /// <summary>
        /// Set true by CreateWindow and by each diagnostics publish; RefreshUi does nothing while
        /// it is false and clears it once its work is queued.
        /// </summary>
        private bool isDirty;
        /// <summary>
        /// Keeps the LanguageManager subscription in CreateWindow to one, even though the window is
        /// rebuilt after being destroyed; without it every reopen would add another refresh
        /// handler.
        /// </summary>
        private bool diagnosticsListenerAdded;

        /// <summary>
        /// The first initialised module; later module objects hand their saved layout to it instead
        /// of building their own window.
        /// </summary>
        public static DiagnosticsModule Instance { get; private set; }
        /// <summary>
        /// The window and all gadget fields are static and shared. CreateWindow sets them and the
        /// window's OnDestroyed handler resets them to null, which is how CreateWindow knows to
        /// rebuild.
        /// </summary>
        private static Window window;
        private static DiagnosticsListBox diagnosticsListBox;
        private static TextBox textBoxMessageFilter;
        private static Button buttonMessageFilterCancel;
        private static ToggleButton buttonErrorsFilter;
        private static ToggleButton buttonWarningsFilter;
        private static ToggleButton buttonSuggestionsFilter;
        private static ToggleButton buttonSortByCode;
        private static ToggleButton buttonSortByMessage;
        private static ToggleButton buttonSortByResource;
        
        // KeyPress Shortcuts
        Shortcut[] m_shortcuts = null;

        public void Initialise(ModulePackage package)
        {
            // Without the text editor panel the module deactivates itself and registers nothing.
            if (!TextEditorPanel.IsEnabled)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            // if instance already exists, we're loading a saved window
            if (Instance != null)
            {
                // Only an XmlNode in the first parameter counts as a saved layout; any other value
                // is ignored.
                if (package.Params != null && package.Params.Length > 0)
                {
                    XmlNode node = package.Params[0] as XmlNode;
                    if (node != null)
                        Instance.LoadLayout(node, package);
                }
            }

            // create instance & window
            else
            {
                Instance = this;
                Package = package;

                // Initialised before any window exists, because RefreshUi queues its label updates
                // through this dispatcher.
                UiDispatcher_Local.Initialize();

                // shortcuts
                Command.add(() => CreateWindow(true), "show_diagnostics", "", "Shows Diagnostics");
                Command.add(() => Close(), "close_diagnostics", "", "Close Diagnostics");

                // The hotkey may be missing from the keymap; then the command can still be run by
                // name.
                Hotkey showDiagnosticsHotkey = KeyboardShortcutManager.GetHotkeyByName("Show Diagnostics");
                if (showDiagnosticsHotkey != null)
                    KeyboardShortcutManager.RegisterShortcut(
                        new GlobalShortcut(showDiagnosticsHotkey, () => Command.execute("show_diagnostics")));

                m_shortcuts = AddShortcuts();

                // load saved layout
                if (package.Params != null && package.Params.Length > 0)
                {
                    XmlNode node = package.Params[0] as XmlNode;
                    if (node != null)
                        LoadLayout(node, package);
                }

                // If no saved layout created the window, a docked one is created once, after the
                // window manager's next post-layout pass.
                if (window == null)
                    WindowManager.OnPostLayout.DoOnce(() => CreateWindow(true));
            }
        }

        public void Close()
        {
            // Close also unregisters the module's shortcuts; CreateWindow registers them again on a
            // later show_diagnostics.
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            // The window may already be null if it was destroyed; its gadget fields were cleared
            // then.
            window?.Close();
        }

        /// <summary>
        /// Maps both directions of a column to that column's button, updates all three buttons,
        /// then stores the order on the list. Example: ResourceDescending presses the resource
        /// button with ArrowDown and unpresses the other two with ArrowUp. Any other value leaves
        /// all three unpressed. The list box and all three buttons must already exist.
        /// </summary>
        private void SetSortBy(DiagnosticSortBy sortBy)
        {
            ToggleButton targetButton = null;
            switch (sortBy)
            {
                case DiagnosticSortBy.Code:
                case DiagnosticSortBy.CodeDescending:
                    targetButton = buttonSortByCode;
                    break;
                case DiagnosticSortBy.Message:
                case DiagnosticSortBy.MessageDescending:
                    targetButton = buttonSortByMessage;
                    break;
                case DiagnosticSortBy.Resource:
                case DiagnosticSortBy.ResourceDescending:
                    targetButton = buttonSortByResource;
                    break;
            }

            SetSortByButton(buttonSortByCode, targetButton, sortBy);
            SetSortByButton(buttonSortByMessage, targetButton, sortBy);
            SetSortByButton(buttonSortByResource, targetButton, sortBy);

            diagnosticsListBox.SortByMethod = sortBy;
        }

        /// <summary>
        /// Buttons other than the target are always unpressed and reset to ArrowUp; only the
        /// target's icon reflects the direction.
        /// </summary>
        private void SetSortByButton(ToggleButton button, ToggleButton targetButton, DiagnosticSortBy sortBy)
        {
            bool descending = false;
            if (button == targetButton)
            {
                button.Pressed = true;
                switch (sortBy)
                {
                    case DiagnosticSortBy.CodeDescending:
                    case DiagnosticSortBy.MessageDescending:
                    case DiagnosticSortBy.ResourceDescending:
                        descending = true;
                        break;
                }
            }
            else
            {
                button.Pressed = false;
            }

            button.Icon = (descending ? "ArrowDown.png" : "ArrowUp.png");
        }
        
        // Handles building the Diagnostic Module Window
        private void CreateWindow(bool dock)
        {            
            // Marks the list dirty so the RefreshUi call at the end fills it even if nothing was
            // published since the last refresh.
            isDirty = true;

            // Registers the shortcuts again after a Close, whether or not the window still exists.
            if (m_shortcuts == null)
                m_shortcuts = AddShortcuts();

            // create window
            if (window != null)
            {
                // An existing window is only brought forward; returning here skips the rebuild,
                // the docking and the RefreshUi call.
                if (window.Docked)
                    Package.WindowManager.ActivateDockedWindow(window);
                else
                    Package.WindowManager.SetFocus(window);
                return;
            }
            
            // The first element returned by the layout is used as the window.
            window = (Window)Package.WindowManager.CreateLayout("DiagnosticsWindow")[0];

            // Add Window Gadgets:==================
            // Message List:
            window.OnDestroyed.DoEveryTime(s =>
            {
                window = null;
                diagnosticsListBox = null;
                textBoxMessageFilter = null;
                buttonMessageFilterCancel = null;
                buttonErrorsFilter = null;
                buttonWarningsFilter = null;
                buttonSuggestionsFilter = null;
                buttonSortByCode = null;
                buttonSortByMessage = null;
                buttonSortByResource = null;
            }); // AddListener

            Grid headerGrid = window.FindGadget<Grid>("HeaderGrid");
            ScrollPanel errorsPanel = window.FindGadget<ScrollPanel>("ErrorsPanel");
            // The list box gets the header grid and the scroll panel, and is then added as the
            // panel's child.
            diagnosticsListBox = new DiagnosticsListBox(headerGrid, errorsPanel);
            diagnosticsListBox.StyleName = "feather_lint_messages";
            
            errorsPanel.AddChildGadget(diagnosticsListBox);
            
 
            // Search Bar:
            textBoxMessageFilter = window.FindGadget<TextBox>("TextBoxMessageFilter");
            // The list's filter is set from the text box's completed query.
            textBoxMessageFilter.OnInputComplete.DoEveryTime(query =>    // AddListener
            {
                diagnosticsListBox.FilterText = query;
            });

            // Message Filter X:
            buttonMessageFilterCancel = window.FindGadget<Button>("ButtonCancelTextFilter");
            // Clears the text box and the list's filter together; the code does not rely on
            // changing the text to update the filter.
            buttonMessageFilterCancel.OnButtonClick.DoEveryTime(() =>    // AddListener
            {
                textBoxMessageFilter.Text = String.Empty;
                diagnosticsListBox.FilterText = String.Empty;    
            });

            // Filter Buttons:
            buttonErrorsFilter         = window.FindGadget<ToggleButton>("ButtonErrorsFilter");
            // The list flag is set to the opposite of the button's pressed state after the click.
            buttonErrorsFilter.OnButtonClick.DoEveryTime(() =>           // AddListener
            {
                diagnosticsListBox.FilterErrors = !buttonErrorsFilter.Pressed;
            });

            buttonWarningsFilter       = window.FindGadget<ToggleButton>("ButtonWarningsFilter");
            buttonWarningsFilter.OnButtonClick.DoEveryTime(() =>         // AddListener
            {
                diagnosticsListBox.FilterWarns = !buttonWarningsFilter.Pressed;
            });

            buttonSuggestionsFilter    = window.FindGadget<ToggleButton>("ButtonSuggestionsFilter");
            buttonSuggestionsFilter.OnButtonClick.DoEveryTime(() =>      // AddListener
            {
                diagnosticsListBox.FilterSuggestions = !buttonSuggestionsFilter.Pressed;
            });
            
            // Filter Button Text
            buttonErrorsFilter.Label = "0 Errors";
            buttonWarningsFilter.Label = "0 Warnings";
            buttonSuggestionsFilter.Label = "0 Suggestions";

            // Sort Buttons
            buttonSortByCode = window.FindGadget<ToggleButton>("ButtonSortByCode");
            buttonSortByCode.OnButtonClick.DoEveryTime(() =>             // AddListener
            {
                // If the current order is CodeDescending it becomes Code; from any other order,
                // including another column, it becomes CodeDescending. So the first click on a
                // column sorts it descending, and the next click ascending.
                SetSortBy(diagnosticsListBox.SortByMethod == DiagnosticSortBy.CodeDescending ? DiagnosticSortBy.Code : DiagnosticSortBy.CodeDescending);
            });

            buttonSortByMessage = window.FindGadget<ToggleButton>("ButtonSortByMessage");
            buttonSortByMessage.OnButtonClick.DoEveryTime(() =>          // AddListener
            {
                SetSortBy(diagnosticsListBox.SortByMethod == DiagnosticSortBy.MessageDescending ? DiagnosticSortBy.Message : DiagnosticSortBy.MessageDescending);
            });

            buttonSortByResource = window.FindGadget<ToggleButton>("ButtonSortByResource");
            buttonSortByResource.OnButtonClick.DoEveryTime(() =>         // AddListener
            {
                SetSortBy(diagnosticsListBox.SortByMethod == DiagnosticSortBy.ResourceDescending ? DiagnosticSortBy.Resource : DiagnosticSortBy.ResourceDescending);
            });


            
            Package.WindowManager.AddWindow(window, false, false, -1); 
            // Default order is resource ascending. It is set only after all three sort buttons and
            // the list box exist, because SetSortBy uses all of them.
            SetSortBy(DiagnosticSortBy.Resource);
            
            // Handles the Docking of the Diagnostic Module Window
            if (dock)
            {
                // Reuses the bottom dock's "Diagnostics" tab when FindDockTab finds it and renames
                // it to the localised title; otherwise a new tab is created (-1 means not found).
                IDockContainer dockContainer = Package.WindowManager.GetDock(eDockContainerType.eBottom);
                
                int i = dockContainer.FindDockTab("Diagnostics");
                
                if (i == -1) 
                {
                    i = dockContainer.CreateTab(window.LocaliseTitle, "Diagnostics");
                }
                else
                {
                    dockContainer.RenameDockTab(i, window.LocaliseTitle);
                }
                
                dockContainer.DockGadget(window, i, true, -1);
            }
            
            // Register project layout with UserPrefs
            UserPrefs.ProjectLayout.RegisterForSave(
                window,
                Instance,
                SaveLayout,
                "diagnostics_initialized"); // RegisterForSave
            
            
            // Add Event Handler:
            // NOTE: Publishes / Refreshes the list on a panel tabbed to Diagnostics Window. 
            if (!diagnosticsListenerAdded)
            {
                diagnosticsListenerAdded = true;
                // The handler ignores the file and diagnostics it receives and refreshes the whole
                // list.
                LanguageManager.OnPublishDiagnostics.DoEveryTime((_file, _diagnostics) =>
                {
                    isDirty = true;
                    RefreshUi();
                });
            }
            // Fills the new window right away; isDirty was set at the top of this method.
            RefreshUi();
        }

        // Add Shortcuts for the Diagnostics Window
        private Shortcut[] AddShortcuts()
        {
            // If we don't have Intellisense functionality we shouldn't be showing shortcuts or anything
            var shortcuts = new List<Shortcut>();
            // Returns null rather than an empty array, so m_shortcuts stays null and every later
            // CreateWindow tries again.
            if (!IDE.IsFeatureEnabled("intellisense", false))
            {
                return null;
            }

            Hotkey copyHotkey = KeyboardShortcutManager.GetHotkeyByName("Copy");
            shortcuts.Add(addShortcut(copyHotkey, () =>
            {
                CopySelectedMessagesToClipboard();
                return;
                
            }, "Copy"));

            Hotkey selectHotkey = KeyboardShortcutManager.GetHotkeyByName("Select All");
            shortcuts.Add(addShortcut(selectHotkey, () =>
            {
                SelectAllMessages();
                return;
                
            }, "Select All"));

            // addShortcut returns null when a hotkey is missing; removing those entries means
            // RemoveShortcuts only unregisters shortcuts that were registered.
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        // Removes Shortcuts Associated with the Diagnostic Window Gadgets.
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            foreach (var shortcut in shortcuts)
            {
                // A failed unregister is logged and the loop goes on with the rest.
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from DiagnosticsModule");
            }
        }

        // Selects all Lint Messages in the Module
        [PluginFunction("feather_lint_message_select_all", "", "Selects all Lint Messages", "command")]
        public void SelectAllMessages()
        {
            // No-op while no window exists.
            diagnosticsListBox?.SelectAll();
        }

        // Copies all selected Lint Messages
        [PluginFunction("feather_lint_message_copy", "", "Copy all selected Lint Messages", "command")]
        public void CopySelectedMessagesToClipboard()
        {
            diagnosticsListBox?.CopySelectedMessagesToClipboard();
        }


        /// <summary>
        /// The list is reloaded right away, while its layout and the count labels are updated
        /// through the dispatcher. isDirty is cleared once the update is queued, not when it runs.
        /// Example: an error count of 1234 is formatted with N0, giving "1,234 Errors" under a
        /// culture that uses a comma separator.
        /// </summary>
        public void RefreshUi()
        {
            if (!isDirty || diagnosticsListBox == null)
                return;

            // With no current project the list is only cleared, and isDirty stays true, so the
            // next call tries the full refresh again.
            if (ProjectInfo.Current == null)
            {
                diagnosticsListBox.Clear();
                return;
            }
            
            diagnosticsListBox.Refresh(false);

            UiDispatcher_Local.Invoke(() =>
            {
                diagnosticsListBox.DirtyLayout();

                buttonErrorsFilter.Label = diagnosticsListBox.ErrorCount.ToString("N0") + " Errors";
                buttonWarningsFilter.Label = diagnosticsListBox.WarnCount.ToString("N0") + " Warnings";
                buttonSuggestionsFilter.Label = diagnosticsListBox.SuggestionCount.ToString("N0") + " Suggestions";
            });
            
            isDirty = false;
        }

        private void SaveLayout(XmlDocument xmlDoc, XmlElement parentNode)
        {
            // Saves the static window's position through WindowInfo.
            WindowInfo wInfo = new WindowInfo(window, "Window", false, -1);
            wInfo.SaveLayout(xmlDoc, parentNode);
        }

        private void LoadLayout(XmlNode xmlNode, ModulePackage package)
        {
            WindowInfo wInfo = new WindowInfo("Window");
            // A null result from LoadLayout means nothing is restored and no window is created.
            if (wInfo.LoadLayout(xmlNode) != null)
            {
                // The window is first created undocked; RestoreDockState then applies the saved
                // dock state.
                if (window == null)
                    CreateWindow(false);

                if (window != null)
                {
                    package.RestoreDockState(window);

                    // The saved bounds are applied after the dock state has been restored.
                    window.Left = wInfo.left;
                    window.Top = wInfo.top;
                    window.Width = wInfo.width;
                    window.Height = wInfo.height;
                }
            }
        }


        public void Dispose()
        {
            
        }
        
        /// <summary>
        /// Helper function for adding the shortcut, handles possible errors
        /// </summary>
        private Shortcut addShortcut(Hotkey hotkey, Action action, string hotkeyName)
        {
            if (hotkey == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(DiagnosticsModule)} - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(DiagnosticsModule)} - Action is required");
                return null;
            }

            // The shortcut is bound to this module as its shortcut context, and the registered
            // object is returned so that RemoveShortcuts can unregister it later.
            var shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);

            return shortcut;
        }
    }
}
