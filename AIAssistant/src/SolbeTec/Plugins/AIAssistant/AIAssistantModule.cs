/*
 * Hosts the assistant as an IDE module that keeps at most one assistant window open, tracked in
 * the static m_window. Initialise checks the user, its parameters and any existing window, and
 * calls DeactivateModule and returns if a check fails. Otherwise it initialises ChatManager,
 * registers shortcuts and a license listener, and builds the window only after ChatManager reports
 * that chats have loaded. When the window is destroyed, its handlers clear the static reference,
 * deactivate the module and unregister the shortcuts. Window bounds go into the project layout XML
 * and are read back from it when a layout node is passed in.
 */
using Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.AIAssistant;

[global::CorePlugins.Attributes.Module("AI Assistant", "")]
internal class AIAssistantModule : IProvideIDE, IDisposable, IShortcutContext
{
    /// <summary>
    /// Size passed to dock.Expand when the default-position preference docks the window on the left
    /// or right.
    /// </summary>
    public static float minDockSizeDPI = 400;

    /// <summary>
    /// Raised by the PremiumAIAllowed setter, and only when the stored value actually changes.
    /// </summary>
    public static WeakEvent<Action> OnAISubscriptionChange = new WeakEvent<Action>();

    // module runtime
    private ModulePackage m_ide;

    /// <summary>
    /// Static, so a second module instance can find an already open window and focus it instead of
    /// opening another; the OnDestroyed handler in Initialise resets it to null.
    /// </summary>
    private static Window m_window;
    private AIAsstWindowPanel m_rootPanel;

    public const string kIconFontName = "ai_icon_font";

    /// <summary>
    /// Filled by AddShortcuts in Initialise; unregistered and set to null when the window is
    /// destroyed.
    /// </summary>
    private Shortcut[] m_shortcuts;
    /// <summary>
    /// Set only by the managed Dispose path; the chats-loaded callback checks it so a module
    /// disposed before loading finishes never creates a window.
    /// </summary>
    private bool m_disposed = false;

    public ModulePackage Package => m_ide;

    private static bool ms_premiumAIAllowed = false;

    public static bool PremiumAIAllowed
    {
        get => ms_premiumAIAllowed;
        set
        {
            // Skipping unchanged values keeps subscribers quiet when OnLicenseChanged reassigns
            // the same login state on every license event.
            if (value != ms_premiumAIAllowed)
            {
                ms_premiumAIAllowed = value;

                OnAISubscriptionChange.Throw();
            }
        }
    }


    /// <summary>
    /// A null current user counts as not allowed.
    /// </summary>
    public static bool IsFeatureAllowed => (IDE.CurrentUser?.InternalDeveloper ?? false) == true;


    /// <summary>
    /// Each name added here has a matching Remove in Unload, so any icon added to one list must be
    /// added to the other.
    /// </summary>
    public static void PluginInitialised()
    {
        PreferencesManager.Register(typeof(AIAssistantSettings));

        IconTTF.Indirection.Add("icon_ai_code", '\uE900');
        IconTTF.Indirection.Add("icon_ai_help", '\uE901');
        IconTTF.Indirection.Add("icon_ai_item_menu", '\uE902');
        IconTTF.Indirection.Add("icon_ai_flag", '\uE903');
        IconTTF.Indirection.Add("icon_ai_chats", '\uE904');
        IconTTF.Indirection.Add("icon_ai_send", '\uE905');
        IconTTF.Indirection.Add("icon_ai_quick_start", '\uE906');
        IconTTF.Indirection.Add("icon_ai_copy", '\uE90A');
        IconTTF.Indirection.Add("icon-ai_flag_menu", '\uE90B');
        IconTTF.Indirection.Add("icon-ai_regen", '\uE972');
        IconTTF.Indirection.Add("icon_ai_search", '\uE975');
        IconTTF.Indirection.Add("icon_ai_home", '\uE907');
        IconTTF.Indirection.Add("icon_ai_delete", '\uE909');
        IconTTF.Indirection.Add("icon_ai_chevron_down", '\uE917');
        IconTTF.Indirection.Add("icon_ai_chevron_left", '\uE918');
        IconTTF.Indirection.Add("icon_ai_chevron_right", '\uE919');
        IconTTF.Indirection.Add("icon_ai_chevron_up", '\uE91A');
        IconTTF.Indirection.Add("icon_ai_close_semibold", '\uE91B');
        IconTTF.Indirection.Add("icon_ai_menu", '\uE91C');
    }

    public static void Unload()
    {
        PreferencesManager.Unregister(typeof(AIAssistantSettings));

        IconTTF.Indirection.Remove("icon_ai_code");
        IconTTF.Indirection.Remove("icon_ai_help");
        IconTTF.Indirection.Remove("icon_ai_item_menu");
        IconTTF.Indirection.Remove("icon_ai_flag");
        IconTTF.Indirection.Remove("icon_ai_chats");
        IconTTF.Indirection.Remove("icon_ai_send");
        IconTTF.Indirection.Remove("icon_ai_quick_start");
        IconTTF.Indirection.Remove("icon_ai_copy");
        IconTTF.Indirection.Remove("icon-ai_flag_menu");
        IconTTF.Indirection.Remove("icon-ai_regen");
        IconTTF.Indirection.Remove("icon_ai_search");
        IconTTF.Indirection.Remove("icon_ai_home");
        IconTTF.Indirection.Remove("icon_ai_delete");
        IconTTF.Indirection.Remove("icon_ai_chevron_down");
        IconTTF.Indirection.Remove("icon_ai_chevron_left");
        IconTTF.Indirection.Remove("icon_ai_chevron_right");
        IconTTF.Indirection.Remove("icon_ai_chevron_up");
        IconTTF.Indirection.Remove("icon_ai_close_semibold");
        IconTTF.Indirection.Remove("icon_ai_menu");
    }

    /// <summary>
    /// The checks run in order: feature access, non-null parameters, no open window, usable layout
    /// node. Each failure deactivates this instance before any shortcut or listener is registered.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
        if (!IsFeatureAllowed)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        m_ide = _ide;

        var parameters = _ide.Params;

        if (parameters == null)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        // Another instance already owns the window, so this one only focuses it and deactivates
        // itself.
        if (m_window != null)
        {
            _ide.WindowManager.SetFocus(m_window);

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        var openNewChat = false;
        // The first parameter is a saved layout node when restoring a project; for any other type,
        // including the welcome screen's bool, the cast yields null.
        var layoutNode = parameters.FirstOrDefault() as XmlNode;

        // XmlNode.Attributes is null for non-element nodes, and such a node cannot hold the saved
        // window layout.
        if (layoutNode is { Attributes: null })
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        // The welcome module's start-chat button passes true here, which opens a fresh chat once
        // the window exists.
        if (parameters.Length > 0 && parameters[0] is bool param)
        {
            openNewChat = param;
        }

        // need to initialise chatman here in case the welcome window is open.
        ChatManager.Initialise();
        m_shortcuts = AddShortcuts();

        // The immediate call sets PremiumAIAllowed from the current login without waiting for the
        // first license event; Dispose removes this subscription.
        IDE.OnLicenseChanged.DoEveryTime(OnLicenseChanged);
        OnLicenseChanged();

        // Window creation waits for chat loading because the panel is built on loaded chats.
        ChatManager.WhenChatsLoadedDo(() =>
        {
            if (m_disposed) return;

            CreateWindow(openNewChat);

            // The layout is saved under the same command name the welcome screen runs to open the
            // assistant.
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_ai_assistant");

            // A second OnDestroyed handler besides the one added in CreateWindow; clearing
            // m_window here lets a later Initialise build a new window.
            m_window.OnDestroyed.DoEveryTime(_g =>
            {
                m_window = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
            });

            // A saved layout takes priority, so the default-position preference applies only to a
            // fresh open.
            if (layoutNode != null)
            {
                LoadProjectLayout(layoutNode);

                return;
            }

            var defaultPosition = PreferencesManager.Get<eAIAssistantPosition>(AIAssistantSettings.DefaultPositionPref, false);

            if (defaultPosition != eAIAssistantPosition.FloatingWindow)
            {
                // LeftDock maps to the left container; any other non-floating value docks on the
                // right.
                var dock = m_ide.WindowManager.GetDock(defaultPosition == eAIAssistantPosition.LeftDock ? eDockContainerType.eLeft : eDockContainerType.eRight);

                dock.DockGadget(m_window);

                dock.Expand(minDockSizeDPI);
            }
        });
    }

    /// <summary>
    /// Destroying the window runs its OnDestroyed handlers, which deactivate the module and remove
    /// the shortcuts.
    /// </summary>
    private void OnLicenseChanged()
    {
        if (!IsFeatureAllowed)
        {
            m_window?.Destroy();

            return;
        }

        PremiumAIAllowed = IDE.CurrentUser.IsLoggedIn;
    }

    /// <summary>
    /// The window is owned by, added to and focused in the IDE window manager before the root panel
    /// is attached.
    /// </summary>
    private void CreateWindow(bool _openNewChat = false)
    {
        m_window = new Window(eWindowFlags.Default);
        m_window.StyleName = "ai_assistant_window";

        m_ide.WindowManager.SetOwner(m_window);

        m_ide.WindowManager.AddWindow(m_window);
        m_ide.WindowManager.SetFocus(m_window);

        m_rootPanel = new AIAsstWindowPanel(m_ide.WindowManager);

        m_window.ClientPanel.AddChildGadget(m_rootPanel);

        m_window.OnDestroyed.DoEveryTime(_g => { PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this); });

        if (_openNewChat)
        {
            m_rootPanel.OpenNewChat(null, null);
        }
    }

    /// <summary>
    /// Hotkeys are looked up by display name; entries that failed to register come back null and
    /// are dropped, so the array can be empty but never holds null.
    /// </summary>
    private Shortcut[] AddShortcuts()
    {
        // AI Assistant specific shortcuts
        List<Shortcut> shortcuts = new List<Shortcut>();

        var hotkey = KeyboardShortcutManager.GetHotkeyByName("Search Next");
        shortcuts.Add(
            AddShortcut(hotkey, SearchNext, "Search Next"));

        hotkey = KeyboardShortcutManager.GetHotkeyByName("Search Previous");
        shortcuts.Add(
            AddShortcut(hotkey, SearchPrevious, "Search Previous"));

        shortcuts.RemoveAll(shortcut => shortcut == null);

        return shortcuts.ToArray();
    }

    /// <summary>
    /// Returns null after a critical log line when the hotkey or action is missing; registered
    /// shortcuts are developer-only and bound to this module as their context.
    /// </summary>
    private Shortcut AddShortcut(Hotkey _hotkey, Action _action, string _hotkeyName)
    {
        if (_hotkey == null)
        {
            Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, $"Error registering shortcut '{_hotkeyName}' in {nameof(AIAssistantModule)} - Hotkey not found");
            return null;
        }

        if (_action == null)
        {
            Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, $"Error registering shortcut '{_hotkeyName}' in {nameof(AIAssistantModule)} - Action is required");
            return null;
        }

        var shortcut = new ModuleShortcut(_hotkey, _action, this);
        shortcut.IsDeveloperOnly = true;

        KeyboardShortcutManager.RegisterShortcut(shortcut);

        return shortcut;
    }

    /// <summary>
    /// Accepts null because the destroy handler may run when m_shortcuts was never filled; a failed
    /// unregister is logged and the loop continues.
    /// </summary>
    private void RemoveShortcuts(Shortcut[] shortcuts)
    {
        if(shortcuts == null) return;
        
        foreach (var shortcut in shortcuts)
        {
            var removed = KeyboardShortcutManager.UnregisterShortcut(shortcut);

            if (!removed)
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, $"Error removing shortcut from AIAssistantModule");
            }
        }
    }

    /// <summary>
    /// Search next results
    /// </summary>
    [PluginFunction("ai_assistant_search_next", "", "search next", "command")]
    public void SearchNext()
    {
        // true searches forward; SearchPrevious passes false.
        m_rootPanel.SearchBar.SearchNextPrev(true);
    }

    /// <summary>
    /// Search previous results
    /// </summary>
    [PluginFunction("ai_assistant_search_previous", "", "search previous", "command")]
    public void SearchPrevious()
    {
        m_rootPanel.SearchBar.SearchNextPrev(false);
    }


    /// <summary>
    /// Destroying the window deactivates the module through its OnDestroyed handlers; with no
    /// window, deactivation is called directly.
    /// </summary>
    [PluginFunction("close_ai_assistant", "close_project_layout", "Close the ai assistant", "function")]
    public void OnProjectClosing()
    {
        if (m_window != null)
        {
            m_window.Destroy();
        }
        else
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }
    }

    /// <summary>
    /// Bounds are applied only when the "Window" child parses; dock state is restored either way.
    /// </summary>
    private void LoadProjectLayout(XmlNode _xmlNode)
    {
        var layoutWindow = new WindowInfo("Window");

        if (layoutWindow.LoadLayout(_xmlNode.SelectSingleNode("Window")) != null)
        {
            m_window.Left = layoutWindow.left;
            m_window.Top = layoutWindow.top;
            m_window.Width = layoutWindow.width;
            m_window.Height = layoutWindow.height;
        }

        m_ide.RestoreDockState(m_window);
    }

    /// <summary>
    /// Writes an "AIAssistant" element holding a "Window" child, the same child name
    /// LoadProjectLayout selects.
    /// </summary>
    private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
        var windowsShadowNode = _xmlDoc.CreateElement("AIAssistant");

        _layoutNode.AppendChild(windowsShadowNode);

        new WindowInfo(m_window, "Window", false, -1).SaveLayout(_xmlDoc, windowsShadowNode);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~AIAssistantModule()
    {
        Dispose(false);
    }

    /// <summary>
    /// All cleanup touches managed objects, so the finalizer path does nothing and leaves
    /// m_disposed false. Dispose cancels any in-flight chat request before saving the local
    /// project.
    /// </summary>
    private void Dispose(bool _alsoManaged)
    {
        if (m_disposed) return;

        if (_alsoManaged)
        {
            IDE.OnLicenseChanged.Remove(OnLicenseChanged);
            ChatManager.CancelCurrentRequest();
            ChatManager.SaveLocalProject();
            m_disposed = true;
        }
    }
}
