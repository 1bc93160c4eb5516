/*
 * Hosts the dockable panel that shows source control output, filled with localised placeholder
 * text until real output is written. Initialise builds the window through the base class's Init,
 * loads the registered text-style preference and hooks preference and language change events. It
 * also registers the panel for project layout saving. Preference changes restyle the existing
 * document in place, and language changes swap the placeholder only while it is still all the
 * document holds. Shutdown unhooks both events and clears the shared window reference.
 */
using System;
using System.Collections.Generic;
using FendaRen;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Windows;

using SolbeTec.Plugins.Attributes;

using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;

using SolbeTec.User;
using SolbeTec.User.UserPrefs;

using SolbeTec.Plugins.CorePlugins.OutputWindows.Properties;

namespace SolbeTec.Plugins.CorePlugins.OutputWindows
{
	/// <summary>
	/// Shows the output of source control operations.
	/// </summary>
	class SourceControlOutputWindow : OutputWindowBase, IModule, IDisposable
	{
		/// <summary>
		/// Shared by every instance: filled by Init through ref, read by Popup and
		/// OnPreferencesChanged, and set back to null in Shutdown.
		/// </summary>
		private static Window ms_window = null;
		/// <summary>
		/// A default instance used until Initialise replaces it with the one PreferencesManager
		/// holds.
		/// </summary>
		private static OutputWindowSettings Settings = new OutputWindowSettings();

		/// <summary>
		/// This should be called at some time when the module is loaded, but only once
		/// during the lifetime of the application.
		/// </summary>
		public static void InitialisePreferences()
		{
			PreferencesManager.Register(typeof(OutputWindowSettings));
		}

		private class OutputWindowSettings
		{
			[Prefs("cloud.General Settings.Output Windows.Source Control",
				"Source Control Output Window Text Style",
				"SourceControlTextSettings",
				ePrefType.font)]
			public TextStyle TextSettings { get; set; }

			public OutputWindowSettings()
			{
				// The default is white text with every font property left at the code editor's
				// default, and it is also stored with StyleManager under a named style.
				TextSettings = new TextStyle(Colour.White,
					CodeEditorColours.UseDefaultFont,
					CodeEditorColours.UseDefaultStyle,
					CodeEditorColours.UseDefaultSize,
					CodeEditorColours.UseDefaultAA);
				StyleManager.Set(TextSettings, "sourcecontrol_output_default");
			}
		}

		/// <summary>
		/// OnPreferencesChanged matches change keys by substring, so this must stay equal to the
		/// Prefs path on TextSettings.
		/// </summary>
		private const string TextSettingsPref = @"cloud.General Settings.Output Windows.Source Control";

		public void Initialise(ModulePackage _ide)
		{
			//Create an instance of the output window
			if (!Init(_ide, eOutputStream.SourceControl, ref ms_window, "OutputPanel_SourceControl"))
			{
				// On failure the module is deactivated before any event handler is hooked, so
				// Shutdown has nothing to unhook.
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}

			Settings = PreferencesManager.Get<OutputWindowSettings>();
			PreferencesManager.OnChange += OnPreferencesChanged;

			ms_window.LocaliseTitle = "OutputPanel_SourceControl";

			// Create the text panel, add it to the window and set the defaults props
			CreateTextEditorPanel(ms_window, Settings.TextSettings);

			// Language_Changed treats a two-line document as still holding this placeholder, so
			// its trailing line break matters.
			m_textPanel.DocumentView.GetDocument().SetText(Language.GetString(SourceControl.DEFAULT_OUTPUT_TEXT) + "\r\n");

			Language.OnChange += Language_Changed;

			UserPrefs.ProjectLayout.RegisterForSave(ms_window, this,
				SaveLayout,
				"open_sc_output_panel");
		}

		private void OnPreferencesChanged(List<string> _changes)
		{
			foreach (var item in _changes)
			{
				// The break after the first match means several matching keys in one notification
				// restyle the document only once.
				if (item.Contains(TextSettingsPref))
				{
					Settings = PreferencesManager.Get<OutputWindowSettings>();
					var te = ms_window.FindGadget<TextEditorPanel>("output_panel", true);
					// If the panel, view or document cannot be found, the loop stops and the style
					// stays unchanged.
					if (te == null)
						break;
					var view = te.DocumentView;
					if (view == null)
						break;
					var doc = view.GetDocument();
					if (doc == null)
						break;
					TextEditorManager.TheCodeEditor.UpdateDocumentSettings(doc, GetTextEditorSettings(Settings.TextSettings));

					te.DirtyLayout();
					break;
				}
			}
		}

		[Function(
			"yy_popup_source_control_output",
			"popup_source_control_output",
			"Popup the source control output", "command")]
		public void Popup()
		{
			m_ide.WindowManager.SetFocus(ms_window, true, false, false);
			m_ide.WindowManager.PanToGadget(ms_window);
			TextEditorPanel textPanel = ms_window.FindGadget<TextEditorPanel>("output_panel", true);
			if (textPanel != null)
			{
				// The cursor move waits for the next render, and the handler removes itself so it
				// runs only once.
				textPanel.OnPostRender += delegate (TimeSpan _deltatime, rect _contentArea)
				{
					textPanel.OnPostRender.RemoveThis();
					textPanel.DocumentView.SetCursorToEnd();
				};
			}
		}
		private void Language_Changed(string _language)
		{
			// only replace the default text, leave real output untouched
			FendaRen.Document doc = m_textPanel.DocumentView.GetDocument();
			// For example, placeholder text plus "\r\n" gives two lines and is retranslated, while
			// any further output adds lines and is left alone.
			if (doc.GetLineCount() == 2)
			{
				doc.SetText(Language.GetString(SourceControl.DEFAULT_OUTPUT_TEXT) + "\r\n");
			}
		}

		protected override void Shutdown()
		{
			base.Shutdown();
			ms_window = null;
			Language.OnChange -= Language_Changed;
			PreferencesManager.OnChange -= OnPreferencesChanged;
			PluginManager.DeactivateModule(GetType(), this);
		}

		#region IDisposable pattern
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(obj: this);
		}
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
		#endregion
	}
}
