/*
 * Shows search and search-and-replace results for the SearchResults stream as numbered text lines,
 * with a single window tracked in a static field. Packets whose payload is an object[] carry
 * either a List<Result>, whose items are appended as formatted lines, or a List<Replace>, which
 * rewrites or deletes existing lines, while string packets append plain rows. The static m_results
 * list is paired by index with document lines: each append adds one entry, with a null Result for
 * text rows, so double-click, replace handling and language refresh all find a line by its
 * position in m_results. Preference and language changes re-render the existing lines in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Utils;
using static SolbeTec.Utils.SearchReplace;
using SolbeTec.Plugins.Attributes;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;

using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.OutputWindows
{
	class SearchOutputWindow : OutputWindowBase, IModule, IDisposable
	{
		/// <summary>
		/// Passed by reference to Init, so a second Initialise sees the open window, focuses it and
		/// deactivates the new module.
		/// </summary>
		static Window ms_window = null;

		/// <summary>
		/// Static, so it survives between windows until ClearOutput; each Key is the displayed text
		/// (or the raw token for text rows) and each Value is the Result, or null.
		/// </summary>
		private static List<KeyValuePair<string, Result>> m_results = new List<KeyValuePair<string, Result>>();

		private class OutputWindowSettings
		{
			[Prefs("cloud.General Settings.Output Windows.Search Results", "Default Output Window Text Style")]
			public TextStyle TextSettings { get; set; }

			public OutputWindowSettings()
			{
				// The constructor also registers the default style under "search_output_default"
				// with the style manager.
				TextSettings = new TextStyle(Colour.White, CodeEditorColours.UseDefaultFont, CodeEditorColours.UseDefaultStyle, CodeEditorColours.UseDefaultSize, CodeEditorColours.UseDefaultAA);
				StyleManager.Set(TextSettings, "search_output_default");
			}
		}

		/// <summary>
		/// Matched with Contains, so any changed key under this prefix triggers a refresh.
		/// </summary>
		const string TextSettingsPref = "cloud.General Settings.Output Windows.Search Results";
		private static OutputWindowSettings Settings = new OutputWindowSettings();

		public static void InitialisePreferences()
		{
			PreferencesManager.Register(typeof(OutputWindowSettings));
		}

		/// <summary>
		/// On Init failure the module deactivates itself and stops. Otherwise it loads preferences,
		/// subscribes to preference and language changes, builds the panel with the configured
		/// style and shows the default message with the current search shortcut substituted.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			if (!Init(_ide, eOutputStream.SearchResults, ref ms_window, "OutputPanel_SearchResults"))
			{
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}

			Settings = PreferencesManager.Get<OutputWindowSettings>();
			PreferencesManager.OnChange += OnPreferencesChanged;
			SolbeTec.Core.Utils.Language.OnChange += SearchOutput_OnLanguageChange;
			
			m_ide = _ide;

			ms_window.LocaliseTitle = "OutputPanel_SearchResults";

			CreateTextEditorPanel(ms_window, Settings.TextSettings);

			DocumentView DocView = m_textPanel.DocumentView;
			DocView.OnCursorMoved += OnCursorMoved;
			m_textPanel.OnMouseLeftDoubleClick += OnMouseLeftDoubleClick;

			string searchOutput = Language.GetString("SearchOutput_Default");

			searchOutput = searchOutput.Replace("${open_search_replace}", KeyboardShortcutManager.GetShortcut("open_search_replace"));

			DocView.GetDocument().AppendText(searchOutput);

			// Registers SaveLayout so the window's position is stored with the project layout.
			ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "open_search_output_panel");
		}

		void OnPreferencesChanged(List<string> _changes)
		{
			int i;
			for (i = 0; i < _changes.Count; ++i)
			{
				if (_changes[i].Contains(TextSettingsPref))
				{
					// Reloads settings, reapplies them to the "output_panel" document and stops at
					// the first matching change, so several matching keys cause one refresh.
					Settings = PreferencesManager.Get<OutputWindowSettings>();

					TextEditorPanel outputPanel = ms_window.FindGadget<TextEditorPanel>("output_panel");
					DocumentView docView = outputPanel?.DocumentView;
					if (docView != null)
					{
						FendaRen.Document doc = docView.GetDocument();
						if (doc != null)
						{
							TextEditorManager.TheCodeEditor.UpdateDocumentSettings(doc, GetTextEditorSettings(Settings.TextSettings));

							// Force a layout update
							outputPanel.DirtyLayout();
						}
					}
					break;
				}
			}
		}

		protected override void Shutdown()
		{

			base.Shutdown();
			ms_window = null;
			m_ide = null;
			SolbeTec.Core.Utils.Language.OnChange -= SearchOutput_OnLanguageChange;
			PreferencesManager.OnChange -= OnPreferencesChanged;

			PluginManager.DeactivateModule(GetType(), this);
		}

		protected override void ProcessEvent(TimeSpan _dt)
		{
			// Handles at most five packets per tick, far fewer than the base class's 1000.
			int length = 5;
			int count = StringsToOutput.Count;
			for (int loop = 0; loop < Math.Min(length, count); loop++)
			{
				OutputPacket outputPacket;
				if (StringsToOutput.TryDequeue(out outputPacket))
				{
					eOutputStream stream = outputPacket.stream;
					eOutputType writetype = outputPacket.writetype;
					Guid key = outputPacket.key;
					object data = outputPacket.data;

					if (key.Equals(StudioConsole.CMD_Clear))
					{
						ClearOutput();
						continue;
					}

					DisplayOutput(outputPacket);
				}
			}
		}

		/// <summary>
		/// Payloads that are neither object[] nor string are ignored, and the base class's line
		/// trimming does not apply here.
		/// </summary>
		protected override void DisplayOutput(OutputPacket p)
		{
			eOutputType writetype = p.writetype;
			Guid key = p.key;
			object data = p.data;

			if (data is object[])
			{
				object[] objects = data as object[];

				// Handle the 'Search' commands
				List<Result> resultList = objects[0] as List<Result>;
				if (resultList != null)
				{
					AddSearchResults(resultList);

				}

				// Handle the 'Search & Replace' commands
				List<Replace> replaceList = objects[0] as List<Replace>;
				if (replaceList != null)
				{
					ParseSearchReplaces(replaceList);
				}

			}
			else if (data is string)
			{
				AddSearchResultText(data as string);
			}
		}

		private void AddSearchResults(List<Result> _resultList)
		{
			foreach (Result result in _resultList)
			{
				AddResult(result);
			}

			// Layout is marked dirty once per batch, after all results are appended.
			m_textPanel.DirtyLayout();
		}

		/// <summary>
		/// For each Replace, finds the first m_results entry whose Result equals replace.from by
		/// ==. The entry is rewritten in place at the same index when replace.to is set, or removed
		/// along with its document line otherwise, so indices stay paired.
		/// </summary>
		private void ParseSearchReplaces(List<Replace> _replaceList)
		{
			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}
			FendaRen.Document doc = _doc.GetDocument();
			if (doc == null)
			{
				return;
			}

			foreach (Replace replace in _replaceList)
			{
				for (int i = 0; i < m_results.Count; i++)
				{
					KeyValuePair<string, Result> m_result = m_results.ElementAt(i);

					if (m_result.Value == replace.from)
					{
						// Delete this entry from m_results, we'll replace it later
						m_results.Remove(m_result);

						if (replace.to != null)
						{
							// Time to update this Result
							string newResultInfo = UpdateResultInfo(replace.to);
							m_results.Insert(i, new KeyValuePair<string, Result>(newResultInfo, replace.to));
							doc.ReplaceLines(i, new List<string>() { newResultInfo });
							break;
						}
						else
						{
							// Time to remove this result
							doc.DeleteLines(i, 1);
							break;
						}
					}
				}
			}

			// Update the bottom row from 'SearchReplace_Complete' to the 'N' results
			for (int i = 0; i < m_results.Count; i++)
			{
				if (m_results[i].Key == "SearchReplace_Complete")
				{
					int line_number = doc.GetLineCount() - 1;
					// For example, five entries give a count of 3.
					int count = m_results.Count() - 2;	//m_result.Count() == SearchReplace_Complete row + m_result.Count() rows ... + string.empty row, so we need to -2 to get the 'result' count

					doc.ReplaceLines(line_number, new List<string>() { Language.GetString("SearchReplace_Complete", count.ToString()) });
				}
			}
		}

		/// <summary>
		/// Appends the formatted line and records it in m_results in one step, keeping the index
		/// pairing.
		/// </summary>
		private void AddResult(Result _result)
		{
			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}
			Document doc = _doc.GetDocument();
			if (doc == null)
			{
				return;
			}

			string infoPrint = UpdateResultInfo(_result);

			doc.AppendText(infoPrint);
			m_results.Add(new KeyValuePair<string, Result>(infoPrint, _result));
		}

		private string UpdateResultInfo(Result _result)
		{
			if (_result.isDnd)
			{
				return Language.GetString("SearchResult_Info_GMLVisual", _result.name, Language.GetString(_result.DnDName), _result.context.Trim()) + Environment.NewLine;
			}
			else
			{
				return Language.GetString("SearchResult_Info", _result.name, _result.lineNum + 1, _result.context.Trim()) + Environment.NewLine;
			}
		}

		/// <summary>
		/// Re-renders every result line at its own index; among text rows only the completion row
		/// is rewritten, using the document line count minus one as its number. With no entries the
		/// document is reset to the default message.
		/// </summary>
		private void SearchOutput_OnLanguageChange(string _language)
		{
			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}
			Document doc = _doc.GetDocument();
			if (doc == null)
			{
				return;
			}

			for (int i = 0; i < m_results.Count; i++)
			{
				KeyValuePair<string, Result> m_result = m_results[i];
				Result result = m_result.Value;

				if (result == null)
				{
					// This row could be 'SearchReplace_Complete'
					string searchInfo = "";

					if (m_result.Key == "SearchReplace_Complete")
					{
						int line_number = doc.GetLineCount() - 1;
						searchInfo = Language.GetString(m_result.Key, line_number.ToString());

						doc.ReplaceLines(i, new List<string>() { searchInfo });
					}
				}
				else
				{
					string updatedResultInfo = UpdateResultInfo(result);

					// Delete this entry from m_results, we'll replace it later
					m_results.RemoveAt(i);
					m_results.Insert(i, new KeyValuePair<string, Result>(updatedResultInfo, result));
					doc.ReplaceLines(i, new List<string>() { updatedResultInfo });
				}
			}

			//If the search results are empty, then there's no point us updating the 'Default Search Message'.
			if (m_results.Count == 0)
			{
				string searchInfo = Language.GetString("SearchOutput_Default");

				searchInfo = searchInfo.Replace("${open_search_replace}", KeyboardShortcutManager.GetShortcut("open_search_replace"));

				doc.SetText(searchInfo);
			}
		}

		private void OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
		{
			// Passes the cursor line minus one to the Search & Replace dialog as the selected
			// result.
			SearchReplaceDialog.SetSearchResult(_args.Line - 1);
		}

		private void OnMouseLeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}

			// Open this result in the code viewer.
			if (m_results.Count > _doc.CursorPos.Line)
			{
				SearchReplace.Open(m_results[_doc.CursorPos.Line].Value);
			}
		}

		/// <summary>
		/// The raw _text, not the localised string, becomes the Key, which is how replace handling
		/// and language refresh recognise the "SearchReplace_Complete" row.
		/// </summary>
		public void AddSearchResultText(string _text)
		{
			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}
			Document doc = _doc.GetDocument();

			if (_text == "SearchReplace_Complete")
			{
				// Don't count the last row when we convert _text into a Localised String
				int count = doc.GetLineCount() - 2;

				doc.AppendText(Language.GetString(_text, count.ToString()));
			}
			else
			{
				doc.AppendText(_text + Environment.NewLine);
			}

			// Add an empty search result for this row, so the row pointers are correct.
			m_results.Add(new KeyValuePair<string, Result>(_text, null));
		}

		[Function("outputpanel_onsearchresultselected", "select_search_result", "Select a Search Result from the Search & Replace plugin")]
		public void OnSearchResultSelected(int _row)
		{
			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}

			// Adds one to the dialog's row, the reverse of the minus one in OnCursorMoved.
			_doc.SetCursorToPosition(1, _row + 1);
		}

		protected override void ClearOutput()
		{
			TextEditorPanel panel = m_textPanel;
			if (panel != null)
			{
				panel.DocumentView.CursorAtEnd();
				panel.DocumentView.GetDocument().SetText("");
			}

			// Emptying m_results with the document restarts the index pairing at zero.
			m_results.Clear();
		}

		private void OnSearchResultClick(Result _result)
		{
			// Open this result in the code viewer.
			SearchReplace.Open(_result);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only sets the flag; unsubscribing and deactivation happen in Shutdown.
		/// </summary>
		protected virtual void Dispose(Boolean disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		~SearchOutputWindow()
		{
			Dispose(false);
		}
	}
}
