/*
 * Shows the source control output stream in a text editor panel inside one static window that all
 * instances share. Initialise runs the base Init, then loads the text style preferences, fills the
 * panel with localised default text, and subscribes to preference and language changes. Shutdown
 * removes those subscriptions and clears the window. A preference change under the text style key
 * reapplies the font settings to the panel's document. Popup focuses the window and moves the
 * cursor to the end of the output.
 */
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using FendaRen;

namespace SolbeTec.Plugins.MiscPlugins.OutputWindows
{
	[global::CorePlugins.Attributes.Module("Source Control Output Window", "")]
	internal class SourceControlOutputWindow : OutputWindowBase, IProvideIDE, IDisposable, IShortcutContext
	{
		class OutputWindowSettings
		{
			[Prefs("cloud.General Settings.Output Windows.Source Control", "Source Control Output Window Text Style", "SourceControlTextSettings", SolbeTec.Core.Utils.Preferences.ePrefType.font)]
			public TextStyle TextSettings
			{
				get;
				set;
			}

			public OutputWindowSettings()
			{
				// Defaults to white text with the editor's default font, style, size and
				// anti-aliasing, and registers this style under a named key with StyleManager.
				TextSettings = new TextStyle(Colour.White, CodeEditorColours.UseDefaultFont, CodeEditorColours.UseDefaultStyle, CodeEditorColours.UseDefaultSize, CodeEditorColours.UseDefaultAA);
				StyleManager.Set(TextSettings, "sourcecontrol_output_default");
			}

		}

		private static GUI.Gadgets.Window ms_window;
		/// <summary>
		/// Replaced by a fresh PreferencesManager copy in Initialise and whenever the text style
		/// preference changes.
		/// </summary>
		private static OutputWindowSettings Settings = new OutputWindowSettings();
		/// <summary>
		/// Must match the Prefs section string above, since OnPreferencesChanged finds relevant
		/// changes by substring match against it.
		/// </summary>
		private const string TextSettingsPref = "cloud.General Settings.Output Windows.Source Control";
		public static void InitialisePreferences()
		{
			// Register the preferences for the output window text style
			PreferencesManager.Register(typeof(OutputWindowSettings));
		}



		public void Initialise(ModulePackage _ide)
		{
			// Call the base-class Init to set up the output window
			if (Init(_ide, SolbeTec.Core.Utils.eOutputStream.SourceControl, ref ms_window, "OutputPanel_SourceControl") == false)
			{
				// closed already - make sure it knows it's dead!
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				// Returns before any subscription is made, so there are no handlers left to remove
				// for this instance.
				return;
			}
			// Create the text editor controls
			Settings = PreferencesManager.Get<OutputWindowSettings>();
			PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);

			ms_window.LocaliseTitle = "OutputPanel_SourceControl";
			CreateTextEditorPanel(ms_window, Settings.TextSettings, null);
			// The trailing CRLF gives the document a second, empty line, and Language_Updated
			// relies on that two-line count to recognise the untouched default text.
			m_textPanel.DocumentView.GetDocument().SetText(Language.GetString(SolbeTec.Core.Utils.SourceControl.SourceControl.DEFAULT_OUTPUT_TEXT) + "\r\n");

			// Set up localisation callback
			Language.OnLanguageUpdated.DoEveryTime(this.Language_Updated);

			UserPrefs.ProjectLayout.RegisterForSave(ms_window, this, this.SaveLayout, "open_sc_output_panel");
		}



		private void OnPreferencesChanged(List<string> _changes)
		{
			foreach (string pref_name in _changes)
			{
				// Any changed name containing the section key counts. One reload covers all
				// matching changes, so the loop stops after the first match.
				if (pref_name.Contains(TextSettingsPref))
				{
					Settings = PreferencesManager.Get<OutputWindowSettings>();
					TextEditorPanel text_edit_panel = ms_window.FindGadget<TextEditorPanel>("output_panel", true);
					if (text_edit_panel == null || text_edit_panel.DocumentView == null)
					{
						// Nothing to restyle if the panel or its view is gone, so the update is
						// skipped quietly.
						break;
					}

					Document doc = text_edit_panel.DocumentView.GetDocument();
					if (doc == null)
					{
						break;
					}

					TextEditorManager.TheCodeEditor.UpdateDocumentSettings(doc, GetTextEditorSettings(Settings.TextSettings));
					text_edit_panel.DirtyLayout();
					break;
				}
			}
		}

		[PluginFunction("yy_popup_source_control_output", "popup_source_control_output", "Popup the source control output", "command", null)]
		public void Popup()
		{
			m_ide.WindowManager.SetFocus(ms_window, true, false, false);
			m_ide.WindowManager.PanToGadget(ms_window);

			TextEditorPanel textPanel = ms_window.FindGadget<TextEditorPanel>("output_panel", true);
			// Moves the cursor to the end only once, after the panel's next render. The
			// null-conditional skips this if the panel is not found.
			textPanel?.OnPostRender.DoOnce((_deltatime, _contentArea) => { textPanel.DocumentView.SetCursorToEnd(); });

		}

		private void Language_Updated()
		{
			GUI.Gadgets.TextEditor.TextEditorPanel panel = this.m_textPanel;
			Document document = panel.DocumentView.GetDocument();
			// Exactly two lines is taken to mean only the default message and its empty line are
			// present. In that case the message is swapped for the new language's text, so real
			// output is never overwritten.
			if (document.GetLineCount() == 2)
			{
				document.SetText(Language.GetString(SolbeTec.Core.Utils.SourceControl.SourceControl.DEFAULT_OUTPUT_TEXT) + "\r\n");
			}
		}

		protected override void Shutdown()
		{
			base.Shutdown();
			// Clearing the shared window lets a later Initialise pass a null reference to Init
			// again.
			ms_window = null;

			// No longer interested in localisation changes
			Language.OnLanguageUpdated.Remove(Language_Updated);

			// No longer interested in preference changes
			PreferencesManager.OnChange.Remove(this.OnPreferencesChanged);

			// We're dead
			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		#region IDisposable Support
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}



		~SourceControlOutputWindow()
		{
			Dispose(false);
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
