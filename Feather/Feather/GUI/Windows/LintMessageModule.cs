/*
 * Hosts the lint messages panel. One module instance keeps a single window and its gadgets in
 * static fields. They are built from the "LintMessagesWindow" layout when first needed and all
 * cleared when that window is destroyed. The first Initialise call registers a show command with
 * Ctrl+Alt+M and restores any saved layout from the package XML, and later calls only restore
 * layout on the existing instance. The filter box and toggle buttons drive the MessagesListBox
 * filters, and the three sort buttons share SetSortBy. Refresh only marks the panel dirty, and
 * RefreshUi does the list refresh and count update while it is dirty.
 */
using System.Xml;
using DalroMex.Feather.GUI.Gadgets;
using DalroMex.Feather.GUI.Gutter;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace DalroMex.Feather.GUI.Windows;

[global::CorePlugins.Attributes.Module("Lint Messages", "Displays Lint Messages from Feather")]
internal sealed class LintMessageModule : IProvideIDE
{
    /// <summary>
    /// The static fields are shared by every instance; CreateWindow sets them and the OnDestroyed
    /// handler resets them, so a null window means no panel exists.
    /// </summary>
    private static Window? window;
    private static MessagesListBox? messageListBox;
    private static TextBox? textBoxMessageFilter;
    private static Button? buttonMessageFilterCancel;
    private static ToggleButton? buttonErrorsFilter;
    private static ToggleButton? buttonWarningsFilter;
    private static ToggleButton? buttonSuggestionsFilter;
    private static ToggleButton? buttonSortByCode;
    private static ToggleButton? buttonSortByMessage;
    private static ToggleButton? buttonSortByResource;
    /// <summary>
    /// Set by Refresh and CreateWindow and cleared by RefreshUi, so repeated Refresh calls cost a
    /// single list rebuild.
    /// </summary>
    private bool isDirty;

    public static LintMessageModule? Instance { get; private set; }

    public ModulePackage Package { get; private set; }

    public void Initialise(ModulePackage package)
    {
        // A later Initialise call (for example when a layout is loaded again) does not register
        // commands twice; it passes any XML layout node to the first instance.
        if (Instance is not null)
        {
            if (package.Params?.Length > 0)
            {
                if (package.Params[0] is XmlNode node)
                {
                    Instance.LoadLayout(node, package);
                }
            }
        }
        else
        {
            Instance = this;
            Package = package;

            Command.add(() => CreateWindow(true), "feather_lint_messages_show", "", "Shows Lint Messages");
            SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.AddGlobalCommand("CTRL+ALT+M", "feather_lint_messages_show");

            if (package.Params?.Length > 0)
            {
                if (package.Params[0] is XmlNode node)
                {
                    LoadLayout(node, package);
                }
            }

            // If no saved layout created the window, a docked one is created.
            if (window is null)
            {
                CreateWindow(true);
            }
        }
    }

    public void Refresh()
    {
        if (window is null)
        {
            return;
        }

        // Highlights are refreshed at once, but the list box waits until RefreshUi sees the dirty
        // flag.
        MessageHighlighter.Refresh(false);

        isDirty = true;
    }

    public void Close()
    {
        if (window is null)
        {
            return;
        }

        window.Close(eWindowCloseReason.Cancel);
    }

    private void SetSortBy(LintMessageSortBy sortBy)
    {
        // The ascending and descending forms of a key map to the same button; any other value maps
        // to null, which leaves all three buttons unpressed.
        ToggleButton? activeButton = sortBy switch {
            LintMessageSortBy.Code or LintMessageSortBy.CodeDescending           => buttonSortByCode,
            LintMessageSortBy.Message or LintMessageSortBy.MessageDescending     => buttonSortByMessage,
            LintMessageSortBy.Resource or LintMessageSortBy.ResourceDescending   => buttonSortByResource,
            _                                                                    => null
        };

        SetSortByButton(buttonSortByCode, activeButton, sortBy);
        SetSortByButton(buttonSortByMessage, activeButton, sortBy);
        SetSortByButton(buttonSortByResource, activeButton, sortBy);

        // CreateWindow calls this only after the list box exists, which the `!` relies on.
        messageListBox!.SortByMethod = sortBy;
    }

    private void SetSortByButton(ToggleButton button, ToggleButton? targetButton, LintMessageSortBy sortBy)
    {
        bool descending;
        if (button == targetButton)
        {
            button.Pressed = true;
            // For example, MessageDescending presses the message button with ArrowDown, while the
            // code and resource buttons are unpressed with ArrowUp.
            descending = sortBy is LintMessageSortBy.CodeDescending or LintMessageSortBy.MessageDescending or LintMessageSortBy.ResourceDescending;
        }
        else
        {
            button.Pressed = false;
            descending = false;
        }
        // Unpressed buttons always show ArrowUp, whatever the sort.
        button.Icon = descending ? "ArrowDown.png" : "ArrowUp.png";
    }

    private void CreateWindow(bool dock)
    {
        // While Feather is disabled, any open panel is closed and nothing is created.
        if (!FeatherModule.Instance.IsEnabled)
        {
            Close();
            return;
        }

        isDirty = true;

        // An existing window is only brought forward: a docked one has its tab activated, a
        // floating one gets focus.
        if (window is not null)
        {
            if (window.Docked)
            {
                Package.WindowManager.ActivateDockedWindow(window);
            }
            else
            {
                Package.WindowManager.SetFocus(window);
            }

            return;
        }

        // The first item CreateLayout returns is cast to Window; if it is anything else the cast
        // throws InvalidCastException.
        window = (Window) Package.WindowManager.CreateLayout("LintMessagesWindow")[0];
        // Resetting every static reference on destroy makes the next CreateWindow build a fresh
        // panel instead of reusing destroyed gadgets.
        window.OnDestroyed += _ => {
            window = null;
            messageListBox = null;
            textBoxMessageFilter = null;
            buttonMessageFilterCancel = null;
            buttonErrorsFilter = null;
            buttonWarningsFilter = null;
            buttonSuggestionsFilter = null;
            buttonSortByCode = null;
            buttonSortByMessage = null;
            buttonSortByResource = null;
        };

        Grid headerGrid = window.FindGadget<Grid>("HeaderGrid")!;
        ScrollPanel errorsPanel = window.FindGadget<ScrollPanel>("ErrorsPanel")!;

        messageListBox = new MessagesListBox(headerGrid, errorsPanel) { StyleName = "feather_lint_messages" };
        errorsPanel.AddChildGadget(messageListBox);

        textBoxMessageFilter = window.FindGadget<TextBox>("TextBoxMessageFilter")!;
        // The filter is applied when the text box reports input complete, not on every keystroke.
        textBoxMessageFilter.OnInputComplete += query => {
            messageListBox.FilterText = query;
        };
        buttonMessageFilterCancel = window.FindGadget<Button>("ButtonCancelTextFilter")!;
        buttonMessageFilterCancel.OnButtonClick += () => {
            textBoxMessageFilter.Text = string.Empty;
            messageListBox.FilterText = string.Empty;
        };

        buttonErrorsFilter = window.FindGadget<ToggleButton>("ButtonErrorsFilter")!;
        buttonErrorsFilter.OnButtonClick += () => {
            // Each category flag is set to the negation of its button's Pressed state when the
            // button is clicked.
            messageListBox.FilterErrors = !buttonErrorsFilter.Pressed;
        };

        buttonWarningsFilter = window.FindGadget<ToggleButton>("ButtonWarningsFilter")!;
        buttonWarningsFilter.OnButtonClick += () => {
            messageListBox.FilterWarns = !buttonWarningsFilter.Pressed;
        };

        buttonSuggestionsFilter = window.FindGadget<ToggleButton>("ButtonSuggestionsFilter")!;
        buttonSuggestionsFilter.OnButtonClick += () => {
            messageListBox.FilterSuggestions = !buttonSuggestionsFilter.Pressed;
        };

        // These placeholder counts remain until RefreshUi writes the real numbers.
        buttonErrorsFilter.Label = "0 Errors";
        buttonWarningsFilter.Label = "0 Warnings";
        buttonSuggestionsFilter.Label = "0 Suggestions";

        buttonSortByCode = window.FindGadget<ToggleButton>("ButtonSortByCode")!;
        buttonSortByCode.OnButtonClick += () => {
            // Clicking switches to ascending only if this key is already descending, and otherwise
            // to descending. For example, from Resource, one click gives CodeDescending and a
            // second gives Code.
            SetSortBy(messageListBox.SortByMethod == LintMessageSortBy.CodeDescending ? LintMessageSortBy.Code : LintMessageSortBy.CodeDescending);
        };

        buttonSortByMessage = window.FindGadget<ToggleButton>("ButtonSortByMessage")!;
        buttonSortByMessage.OnButtonClick += () => {
            SetSortBy(messageListBox.SortByMethod == LintMessageSortBy.MessageDescending ? LintMessageSortBy.Message : LintMessageSortBy.MessageDescending);
        };

        buttonSortByResource = window.FindGadget<ToggleButton>("ButtonSortByResource")!;
        buttonSortByResource.OnButtonClick += () => {
            SetSortBy(messageListBox.SortByMethod == LintMessageSortBy.ResourceDescending ? LintMessageSortBy.Resource : LintMessageSortBy.ResourceDescending);
        };

        Package.WindowManager.AddWindow(window);

        // New panels start sorted by resource, ascending.
        SetSortBy(LintMessageSortBy.Resource);

        if (dock)
        {
            // Docking puts the window in a new tab of the bottom dock, titled with the window's
            // title.
            IDockContainer dc = Package.WindowManager.GetDock(eDockContainerType.eBottom);
            int tabIndex = dc.CreateTab(window.LocaliseTitle);
            dc.DockGadget(window, tabIndex, true, -1);
        }

        // Registers SaveLayout so the window's layout is written with the project layout.
        SolbeTec.User.UserPrefs.ProjectLayout.RegisterForSave(window, null, SaveLayout, "feather_lint_messages_initialized");

        MessageHighlighter.Refresh(false);
    }

    [InputDefault("CTRL+A", "Select All", FeatureFlag = "intellisense")]
    [Function("feather_lint_message_select_all", "", "Selects all Lint Messages", "command")]
    public void SelectAllMessages()
    {
        messageListBox?.SelectAll();
    }

    [InputDefault("CTRL+C", "Copy", FeatureFlag = "intellisense")]
    [Function("feather_lint_message_copy", "", "Copy all selected Lint Messages", "command")]
    public void CopySelectedMessagesToClipboard()
    {
        messageListBox?.CopySelectedMessagesToClipboard();
    }

    /// <summary>
    /// Does work only when the panel is dirty and the list box exists.
    /// </summary>
    public void RefreshUi()
    {
        if (!isDirty || messageListBox is null)
        {
            return;
        }

        // With no project the list is cleared, and isDirty stays set, so a later call rebuilds the
        // list once a project exists.
        if (FeatherModule.Instance.Project is null)
        {
            messageListBox.Clear();
            return;
        }

        messageListBox.Refresh();
        
        // These label changes run at once on the main thread and are otherwise queued through
        // UiDispatcher.
        UiDispatcher.Invoke(() => {
            messageListBox.DirtyLayout();
            // "N0" adds group separators, so under an English culture 1234 errors show as "1,234
            // Errors".
            buttonErrorsFilter!.Label = messageListBox.ErrorCount.ToString("N0") + " Errors";
            buttonWarningsFilter!.Label = messageListBox.WarnCount.ToString("N0") + " Warnings";
            buttonSuggestionsFilter!.Label = messageListBox.SuggestionCount.ToString("N0") + " Suggestions";
        });

        isDirty = false;
    }

    private void SaveLayout(XmlDocument xmlDoc, XmlElement parentNode)
    {
        WindowInfo windowInfo = new WindowInfo(window, "Window", false, -1);
        windowInfo.SaveLayout(xmlDoc, parentNode);
    }

    private void LoadLayout(XmlNode xmlNode, ModulePackage package)
    {
        WindowInfo windowInfo = new WindowInfo("Window"); // name needs to match XmlElement name
        // A null result means no saved window entry, so nothing is created or moved.
        if (windowInfo.LoadLayout(xmlNode) is null)
        {
            return;
        }

        // The window is created undocked here because its dock state is restored from the package
        // just below.
        if (window is null)
        {
            CreateWindow(false);
        }

        if (window is not null)
        {
            package.RestoreDockState(window);
            // Position and size are copied from the saved entry after the dock state is restored.
            window.Left = windowInfo.left;
            window.Top = windowInfo.top;
            window.Width = windowInfo.width;
            window.Height = windowInfo.height;
        }
    }

    /// <summary>
    /// Nothing is released here; the static window state is left as it is.
    /// </summary>
    public void Dispose()
    {
        
    }
}
