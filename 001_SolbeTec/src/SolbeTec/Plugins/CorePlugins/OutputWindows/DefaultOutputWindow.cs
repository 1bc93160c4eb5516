/*
 * Runs the default output panel as a plugin module: it shows a text editor panel in a window held
 * in a static field, restyles that panel when its text-style preference changes, and offers a
 * command that empties it. InitialisePreferences registers the settings type that Initialise and
 * OnPreferenceChanged later read through PreferencesManager.Get. Initialise sets up the window and
 * subscribes to preference changes. Shutdown releases the window and unsubscribes. Clear and
 * OnPreferenceChanged dereference the static window with "!", so they rely on a successful
 * Initialise that has not yet been followed by Shutdown.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.CorePlugins.OutputWindows
{
    internal class DefaultOutputWindow : OutputWindowBase, IModule, IDisposable
    {
        /// <summary>
        /// Filled by Init through its ref parameter and set to null again in Shutdown.
        /// </summary>
        private static SolbeTec.GUI.Gadgets.Window ms_window;
        /// <summary>
        /// Holds the constructor defaults until Initialise, and again after each matching
        /// preference change, replaces it with the value from PreferencesManager.
        /// </summary>
        private static OutputWindowSettings Settings = new OutputWindowSettings();

        /// <summary>
        /// Preference key prefix; any changed key that contains this string counts as a change to
        /// the output text style.
        /// </summary>
        private const string TextSettingsPref = "cloud.General Settings.Output Windows.Output";

        private class OutputWindowSettings
        {
            [Prefs(TextSettingsPref, "Default Output Window Text Style", "OutputWindowTextSettings", ePrefType.TextStyleDef)]
            public TextStyle TextSettings { get; set; }

            /// <summary>
            /// Defaults are white text with the editor's default font, style, size and
            /// anti-aliasing. Every construction, including each one made to supply defaults,
            /// passes the style to StyleManager under "output_default".
            /// </summary>
            public OutputWindowSettings()
            {
                TextSettings = new TextStyle(
                            Colour.White,
                            CodeEditorColours.UseDefaultFont,
                            CodeEditorColours.UseDefaultStyle,
                            CodeEditorColours.UseDefaultSize,
                            CodeEditorColours.UseDefaultAA);

                //Create custom style if it doesn't already.
                StyleManager.Set(TextSettings, "output_default");
            }
        }

        public static void InitialisePreferences()
        {
            PreferencesManager.Register(typeof(OutputWindowSettings));
        }

        /// <summary>
        /// If Init fails, the module deactivates itself and returns before it subscribes to
        /// OnChange or builds the panel.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (!Init(_ide, eOutputStream.Output, ref ms_window, "OutputPanel_Title"))
            {
                PluginManager.DeactivateModule(GetType(), this);
                return;
            }

            Settings = PreferencesManager.Get<OutputWindowSettings>();
            // Shutdown removes this same handler.
            PreferencesManager.OnChange += OnPreferenceChanged;

            ms_window!.LocaliseTitle = "OutputPanel_Title";
            CreateTextEditorPanel(ms_window, Settings.TextSettings);

            ProjectLayout.RegisterForSave(ms_window!, this, SaveLayout, "open_output_panel");
        }

        /// <summary>
        /// Acts on the first changed key that matches the prefix. If the panel or its document is
        /// missing, "break" ends the scan without applying the style. Otherwise it applies the
        /// reloaded settings and returns.
        /// </summary>
        private void OnPreferenceChanged(List<string> _changes)
        {
            foreach (string change in _changes)
            {
                if (change.Contains(TextSettingsPref))
                {
                    Settings = PreferencesManager.Get<OutputWindowSettings>();

                    TextEditorPanel? editorPanel = ms_window!.FindGadget<TextEditorPanel>("output_panel", true);

                    if (editorPanel == null || editorPanel.DocumentView == null) break;

                    FendaRen.Document? doc = editorPanel.DocumentView.GetDocument();
                    if (doc == null) break;

                    TextEditorManager.TheCodeEditor.UpdateDocumentSettings(doc, GetTextEditorSettings(Settings.TextSettings));
                    // Marks the panel's layout dirty so it is laid out again with the new text
                    // settings.
                    editorPanel.DirtyLayout();
                    return;
                }
            }
        }

        [Function("yy_clear_default_output_panel",
                "clear_output_panel",
                "Clear the output window when a new compile starts",
                "command")]
        public void Clear()
        {
            TextEditorPanel? editorPanel = ms_window!.FindGadget<TextEditorPanel>("output_panel", true);
            if (editorPanel != null)
            {
                // Empties the document, then moves the cursor to the end of the now empty text.
                editorPanel.DocumentView!.GetDocument()!.SetText("");
                editorPanel.DocumentView.SetCursorToEnd();
            }
        }

        /// <summary>
        /// The base class shuts down first; after that the window is released, the handler removed
        /// and the module deactivated.
        /// </summary>
        protected override void Shutdown()
        {
            base.Shutdown();
            ms_window = null!;
            PreferencesManager.OnChange -= OnPreferenceChanged;
            PluginManager.DeactivateModule(GetType(), this);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the disposed flag; there is nothing else to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~DefaultOutputWindow()
        {
            Dispose(disposing: false);
        }
    }
}
