/*
 * Hosts the default output panel for the Output stream. Initialise passes the shared static window
 * to the base Init and deactivates the module if Init fails. On success it loads the text-style
 * preference, subscribes to preference changes, builds a text editor panel with that style and
 * registers the window for layout saving. OnPreferenceChanged reapplies the style to the panel's
 * document whenever the text-style preference changes. Clear and GetText are exposed as plugin
 * functions, and Shutdown drops the window reference and removes the preference subscription.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.MiscPlugins.OutputWindows
{
  [global::CorePlugins.Attributes.Module("Default Output Window", "")]
  internal class DefaultOutputWindow : OutputWindowBase, IProvideIDE, IDisposable, IShortcutContext
  {
    class OutputWindowSettings
    {
      [Prefs(TextSettingsPref, "Default Output Window Text Style", "OutputWindowTextSettings", ePrefType.font)]
      public TextStyle TextSettings { get; set; }

      public OutputWindowSettings()
      {
        // Starting values
        TextSettings = new TextStyle(Colour.White, CodeEditorColours.UseDefaultFont, CodeEditorColours.UseDefaultStyle, CodeEditorColours.UseDefaultSize, CodeEditorColours.UseDefaultAA);
        StyleManager.Set(TextSettings, "output_default");
      }
    }

    /// <summary>
    /// Starts with the constructor's defaults and is replaced by the preference-backed instance in
    /// Initialise and on each text-style change.
    /// </summary>
    static OutputWindowSettings Settings = new OutputWindowSettings();

    /// <summary>
    /// Static, so it is shared by every instance; Init fills it through its ref argument and
    /// Shutdown sets it back to null.
    /// </summary>
    static Window ms_window;

    /// <summary>
    /// Serves as the Prefs id of TextSettings and as the substring OnPreferenceChanged looks for in
    /// each changed preference name.
    /// </summary>
    const string TextSettingsPref = "cloud.General Settings.Output Windows.Output";

    #region IDisposable Implementation

    // Public implementation of Dispose pattern callable by consumers.
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    // Protected implementation of Dispose pattern.
    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
        return;

      if (disposing)
      {
      }

      disposed = true;
    }

    ~DefaultOutputWindow()
    {
      Dispose(false);
    }

    #endregion

    public static void InitialisePreferences()
    {
      PreferencesManager.Register(typeof(OutputWindowSettings));
    }

    #region Initialisation

    public void Initialise(ModulePackage _ide)
    {
      // When Init fails, the module deactivates itself and returns before any subscription, panel
      // or layout registration is made, so Shutdown has nothing of its own to undo.
      if (!Init(_ide, eOutputStream.Output, ref ms_window, "OutputPanel_Title"))
      {
        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        return;
      }

      Settings = PreferencesManager.Get<OutputWindowSettings>();
      // Subscribed on every successful Initialise; Shutdown removes this handler.
      PreferencesManager.OnChange.DoEveryTime(OnPreferenceChanged);

      ms_window.LocaliseTitle = "OutputPanel_Title";

      CreateTextEditorPanel(ms_window, Settings.TextSettings, null);

      User.UserPrefs.ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "open_output_panel");
    }

    private void OnPreferenceChanged(List<string> _changes)
    {
      foreach (string change in _changes)
      {
        // Matching is by substring, so any changed name containing the key triggers a refresh; the
        // break below limits it to one refresh per batch of changes.
        if (change.Contains(TextSettingsPref))
        {
          Settings = PreferencesManager.Get<OutputWindowSettings>();
          TextEditorPanel panel = ms_window.FindGadget<TextEditorPanel>("output_panel", true);
          // A missing panel or view ends the loop quietly; the new settings are still stored in
          // Settings.
          if (panel == null || panel.DocumentView == null)
            break;
          FendaRen.Document doc = panel.DocumentView.GetDocument();
          if (doc == null)
            break;

          // The document's settings are rebuilt from the new text style, then the layout is marked
          // dirty so a font or size change is laid out again.
          TextEditorManager.TheCodeEditor.UpdateDocumentSettings(doc, GetTextEditorSettings(Settings.TextSettings));

          panel.DirtyLayout();
          break;
        }
      }
    }

    [global::CorePlugins.Attributes.PluginFunction("yy_clear_default_output_panel", "clear_output_panel", "Clear the output window when a new compile starts", "command", null)]
    public void Clear()
    {
      Window cloud = ms_window;

      TextEditorPanel gadget = cloud.FindGadget<TextEditorPanel>("output_panel", true);
      if (gadget != null)
      {
        // The document is emptied first, then the cursor is moved to the end so later output is
        // appended from the start of the cleared text.
        gadget.DocumentView.GetDocument().SetText("");
        gadget.DocumentView.SetCursorToEnd();
      }
    }
    [global::CorePlugins.Attributes.PluginFunction("yy_get_default_output_panel_text", "get_output_panel_text", "Get the default output panel text", "command", null)]
    public string GetText()
    {
      // Returns the text collected by the base class's GetOutput.
      return GetOutput();
    }

    protected override void Shutdown()
    {
      // The base shutdown runs before the static window is cleared and the preference handler is
      // removed.
      base.Shutdown();
      ms_window = null;
      PreferencesManager.OnChange.Remove(OnPreferenceChanged);
      PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
    }

    #endregion
  }
}
