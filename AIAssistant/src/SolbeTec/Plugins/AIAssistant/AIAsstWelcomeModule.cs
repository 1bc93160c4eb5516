/*
 * Shows an intro window each time a project loads, as long as the assistant feature is allowed and
 * the welcome preference is on. The window comes from a named layout. Its start button closes it
 * and runs the "open_ai_assistant" command with true, which AIAssistantModule reads as a request
 * for a new chat. Closing the window while the checkbox is ticked turns the preference off and
 * saves it. Focus moves to the window after two post-input passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.AIAssistant;

[global::CorePlugins.Attributes.Module("AI Assistant Welcome", "")]
internal class AIAsstWelcomeModule : IProvideIDE, IDisposable, IShortcutContext
{
    // module runtime
    private ModulePackage m_ide;
    private Window mWindow;
    private bool m_disposed = false;

    public ModulePackage Package => m_ide;
    private IWindowInterface WinInterface => m_ide.WindowManager;


    /// <summary>
    /// Uses the same access and parameter checks as AIAssistantModule; if they pass it only
    /// subscribes to project loads, and Dispose removes that subscription.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
        if (!AIAssistantModule.IsFeatureAllowed)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        m_ide = _ide;

        if (_ide.Params == null)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        IDE.OnProjectLoaded.DoEveryTime(OnProjectOpened);
    }

    private void OnProjectOpened()
    {
        if (!AIAssistantModule.IsFeatureAllowed)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        // Checked on every project load, so once the preference is turned off the window stops
        // appearing.
        if (!PreferencesManager.Get<bool>(AIAssistantSettings.ShowWelcomeScreen_Pref, false))
        {
            return;
        }

        var templates = WinInterface.CreateLayout("AIAsst_IntroWindow");
        // Only the first gadget of the layout is used; if it is not a Window, nothing is shown.
        var w = templates.FirstOrDefault() as Window;

        if (w == null)
        {
            return;
        }

        mWindow = w;

        var btnStartChat = w.FindGadget<Button>("btn_startchat");
        var btnOk = w.FindGadget<Button>("btn_ok");
        var dontShowCheck = w.FindGadget<CheckBox>("dontshow_check");
        var lblMenu = w.FindGadget<Label>("label_menu_assistant");

        // mac tweak
        if (lblMenu != null && Environment.OSVersion.Platform == PlatformID.MacOSX)
        {
            // Swaps in a Mac-specific localisation key for the menu label.
            lblMenu.LocalisationCaption = "AIAsst_Intro_Item4_Mac";
        }

        // Starts ticked, so any close turns the welcome screen off unless the user unticks it
        // first.
        dontShowCheck.SetChecked(true);

        btnOk.OnButtonClick.DoEveryTime(() => { w.Close(eWindowCloseReason.ButtonPressed); });

        btnStartChat.OnButtonClick.DoEveryTime(() =>
        {
            w.Close(eWindowCloseReason.ButtonPressed);
            Command.execute("open_ai_assistant", true);
        });

        // Runs for both buttons and for any other close, so the preference is saved however the
        // window is dismissed.
        w.OnCloseBegin.DoEveryTime(() =>
        {
            if (dontShowCheck.Checked)
            {
                PreferencesManager.Set<bool>(AIAssistantSettings.ShowWelcomeScreen_Pref, false);
                PreferencesManager.Save();
            }
        });

        WinInterface.AddWindow(w);

        //show check
        var counter = 2;
        // Assigned null first so the lambda can refer to itself when removing itself. With counter
        // at 2, the first call leaves 1 and the second reaches 0, unsubscribes and focuses the
        // window.
        PostInputEvent focusOnPostInput = null;
        focusOnPostInput = () =>
        {
            if (--counter <= 0)
            {
                WindowManager.OnPostInput.Remove(focusOnPostInput);
                WinInterface.SetFocus(mWindow);
            }
        };
        WindowManager.OnPostInput.DoEveryTime(focusOnPostInput);

        // Clears mWindow only when the destroyed gadget is still the current one, so a window from
        // an earlier load cannot wipe out a newer reference.
        mWindow.OnDestroyed.DoEveryTime(_g =>
        {
            if (_g == mWindow)
            {
                mWindow = null;
            }
        });
    }

    [PluginFunction("close_ai_welcome", "close_project_layout", "Close the ai assistant welcome", "function")]
    public void OnProjectClosing()
    {
        mWindow?.Destroy();
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~AIAsstWelcomeModule()
    {
        Dispose(false);
    }

    /// <summary>
    /// Only the managed path unsubscribes and marks the module disposed.
    /// </summary>
    private void Dispose(bool _alsoManaged)
    {
        if (m_disposed) return;

        if (_alsoManaged)
        {
            IDE.OnProjectLoaded.Remove(OnProjectOpened);
            m_disposed = true;
        }
    }
}
