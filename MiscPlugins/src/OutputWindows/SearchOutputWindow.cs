/*
 * Shows search and replace results in a dockable read-only text panel, built on the base output
 * window's queue. Packets on the SearchResults stream are queued by Write, drained a few per frame
 * by ProcessEvent, and routed by DisplayOutput to the result, replace or plain-text handlers. The
 * static list m_results mirrors the document line by line, pairing each line's text with its
 * Result (null for plain text lines), so entry n is meant to match document line n. Replace
 * handling, language refresh, double-click and cursor moves all index through that pairing.
 * Shutdown unhooks the handlers and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using static SolbeTec.Utils.SearchReplace;
using FendaRen;
using Preferences = SolbeTec.Core.Utils.Preferences.Prefs;
using PreferencesManager = SolbeTec.Core.Utils.Preferences.PreferencesManager;

namespace SolbeTec.Plugins.MiscPlugins.OutputWindows
{
  /// <summary>
  /// Module used to display the results of search and replace operations
  /// </summary>
  [global::CorePlugins.Attributes.Module("Search Output Window", "")]
  internal class SearchOutputWindow : OutputWindowBase, IProvideIDE, IDisposable, IShortcutContext
  {
    // Singleton each instance, prevents duplicates
    private static Window ms_window;

    /// <summary>
    /// Entries are appended in the same order as their lines; the key is the displayed text, or the
    /// raw text for entries whose Result is null.
    /// </summary>
    private static List<KeyValuePair<string, Result>> m_results = new List<KeyValuePair<string, Result>>();

    /// <summary>
    /// Registers the settings type with the preferences manager, which Initialise later reads back
    /// with Get.
    /// </summary>
    public static void InitialisePreferences()
    {
      PreferencesManager.Register(typeof(OutputWindowSettings));
    }

    private class OutputWindowSettings
    {
      public OutputWindowSettings()
      {
        // Defaults to white text using the code editor's default font, style, size and
        // anti-aliasing, stored under the "search_output_default" style name.
        TextSettings = new TextStyle(Colour.White,
            CodeEditorColours.UseDefaultFont, CodeEditorColours.UseDefaultStyle,
            CodeEditorColours.UseDefaultSize, CodeEditorColours.UseDefaultAA);

        StyleManager.Set(TextSettings, "search_output_default");
      }

      [Preferences(TextSettingsPref, "Default Output Window Text Style", null,
        Core.Utils.Preferences.ePrefType.font)]
      public TextStyle TextSettings { get; set; }
    }

    /// <summary>
    /// OnPreferencesChanged tests incoming change names with Contains, so any change whose name
    /// includes this key triggers a restyle.
    /// </summary>
    private const string TextSettingsPref = "cloud.General Settings.Output Windows.Search Results";

    /// <summary>
    /// Gives a usable default until Initialise replaces it with the stored preferences.
    /// </summary>
    private static OutputWindowSettings Settings = new OutputWindowSettings();

    /// <summary>
    /// Init returns false when ms_window already exists (it focuses that window instead) or when
    /// the layout yields no Window; this instance then deactivates itself, so only one search
    /// window exists.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
      // Create a new layout from the xml file
      if (!Init(_ide, eOutputStream.SearchResults, ref ms_window, "OutputPanel_SearchResults"))
      {
        PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
        return;
      }

      Settings = PreferencesManager.Get<OutputWindowSettings>();
      PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);
      Language.OnLanguageUpdated.DoEveryTime(SearchOutput_OnLanguageChange);

      m_ide = _ide;

      ms_window.LocaliseTitle = "OutputPanel_SearchResults";

      CreateTextEditorPanel(ms_window, Settings.TextSettings);

      var view = m_textPanel.DocumentView;

      view.OnCursorMoved.DoEveryTime(OnCursorMoved);
      m_textPanel.OnMouseLeftDoubleClick.DoEveryTime(OnMouseLeftDoubleClick);

      // Show the default text with the search and replace hotkey
      var initialText = Language.GetString("SearchOutput_Default");
      initialText = initialText.Replace("${open_search_replace}", KeyboardShortcutManager.GetHotkeyByName("Open Search and Replace")?.Caption ?? string.Empty);
      // No m_results entry is added for this text, so while the list stays empty
      // SearchOutput_OnLanguageChange rewrites it as a whole.
      view.GetDocument().AppendText(initialText);

      ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "open_search_output_panel");
    }

    private void OnPreferencesChanged(List<string> _changes)
    {
      // Stops at the first matching change; a missing panel, view or document also ends the loop
      // without restyling.
      foreach (var change in _changes)
      {
        if (change.Contains(TextSettingsPref))
        {
          Settings = PreferencesManager.Get<OutputWindowSettings>();

          var panel = ms_window.FindGadget<TextEditorPanel>("output_panel", true);
          if (panel?.DocumentView == null)
            break;

          var doc = panel.DocumentView.GetDocument();
          if (doc == null)
            break;

          // Rebuilds the full editor settings from the new text style, then DirtyLayout makes the
          // panel lay itself out again with them.
          TextEditorManager.TheCodeEditor.UpdateDocumentSettings(doc, GetTextEditorSettings(Settings.TextSettings));
          panel.DirtyLayout();
          break;
        }
      }
    }

    protected override void Shutdown()
    {
      // The base removes the console write and per-frame hooks and destroys the context menu;
      // clearing the static ms_window lets a later Initialise build a new window rather than just
      // focusing.
      base.Shutdown();

      ms_window = null;
      m_ide = null;

      Language.OnLanguageUpdated.Remove(SearchOutput_OnLanguageChange);
      PreferencesManager.OnChange.Remove(OnPreferencesChanged);
      PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);

    }

    /// <summary>
    /// Process Window events
    /// </summary>
    /// <param name="_dt"></param>
    protected override void ProcessEvent(TimeSpan _dt)
    {
      // The count is read once, so packets arriving during the loop wait for the next frame. At
      // most five are handled per frame, e.g. 12 queued packets take three frames (5, 5, 2).
      var count = StringsToOutput.Count;

      for (int i = 0; i < Math.Min(5, count); i++)
      {
        OutputPacket p;
        if (StringsToOutput.TryDequeue(out p))
        {
          Guid guid = p.key;

          if (guid == StudioConsole.CMD_Clear)
          {
            ClearOutput();
          }
          else
          {
            DisplayOutput(p);
          }
        }
      }
    }

    protected override void DisplayOutput(OutputPacket p)
    {
      var obj = p.data;

      // Only the first array element is inspected, tested first as a result list and then as a
      // replace list; data that is neither an array nor a string is ignored.
      if (obj is object[])
      {
        object[] ob = obj as object[];
        List<Result> results = ob[0] as List<Result>;
        if (results != null)
        {
          AddSearchResults(results);
        }
        List<Replace> replaces = ob[0] as List<Replace>;
        if (replaces != null)
        {
          ParseSearchReplaces(replaces);
        }
      }
      else if (obj is string)
      {
        AddSearchResultText(obj as string);
      }
    }

    /// <summary>
    /// Add a bunch of results to the search output window
    /// </summary>
    /// <param name="_resultList"></param>
    private void AddSearchResults(List<Result> _resultList)
    {
      foreach (Result res in _resultList)
      {
        AddResult(res);
      }
      // One layout refresh after the whole batch rather than per result.
      m_textPanel.DirtyLayout();
    }
    
    private void ParseSearchReplaces(List<Replace> _replaceList)
    {
      if (m_textPanel == null)
      {
        return;
      }

      DocumentView viewer = m_textPanel.DocumentView;
      if (viewer == null)
      {
        return;
      }

      Document doc = viewer.GetDocument();
      if (doc == null)
      {
        return;
      }

      // loop the replace list and replace the result to the new replace
      foreach (var r in _replaceList)
      {
        // Finds the first entry whose Result equals r.from by ==. On delete, both list and
        // document lose index n, keeping them aligned; otherwise a new text and Result are
        // inserted back at n and line n is rewritten. The break means one entry per replace.
        for (int n = 0; n < m_results.Count; n ++)
        {
          var result = m_results.ElementAt(n);
          if (result.Value == r.from)
          {
            m_results.Remove(result);
            if (r.to == null) // delete
            {
              doc.DeleteLines(n, 1);
            }
            else
            {
              string newInfo = UpdateResultInfo(r.to);
              m_results.Insert(n, new KeyValuePair<string, Result>(newInfo, r.to));
              List<string> infos = new List<string>() { newInfo };
              doc.ReplaceLines(n, infos);
            }
            
            break;
          }
        }
      }

      // deal with complete tip
      for (int i = 0; i < m_results.Count; i++)
      {
        if (m_results[i].Key == "SearchReplace_Complete")
        {
          int row = doc.GetLineCount() - 1;
          int origLength = m_results.Count() - 2;
          doc.ReplaceLines(row, new List<string>(){Language.GetString("SearchReplace_Complete", origLength.ToString())});
          break;
        }
      }
    }

    /// <summary>
    /// Add a new type result
    /// </summary>
    /// <param name="_result"></param>
    private void AddResult(Result _result)
    {
      if (m_textPanel == null)
      {
        return;
      }

      DocumentView viewer = m_textPanel.DocumentView;
      if (viewer == null)
      {
        return;
      }
      Document doc = viewer.GetDocument();
      if (doc == null)
      {
        return;
      }
      string info = UpdateResultInfo(_result);
      doc.AppendText(info);
      m_results.Add(new KeyValuePair<string, Result>(info, _result));
    }

    private string UpdateResultInfo(Result _result)
    {
      // Visual results show the name, the localised DnD name and trimmed context; others show the
      // name, a 1-based line number (lineNum 0 appears as 1) and trimmed context. The trailing
      // newline keeps each result on exactly one line.
      if (_result.isDnd && !string.IsNullOrEmpty(_result.DnDName))
      {
        return Language.GetString("SearchResult_Info_GMLVisual", _result.name, Language.GetString(_result.DnDName), _result.context.Trim()) + Environment.NewLine;
      }
      return Language.GetString("SearchResult_Info", _result.name, _result.lineNum + 1, _result.context.Trim()) + Environment.NewLine;
    }

    private void SearchOutput_OnLanguageChange()
    {
      if (m_textPanel == null)
      {
        return;
      }

      DocumentView viewer = m_textPanel.DocumentView;
      if (viewer == null)
      {
        return;
      }
      Document doc = viewer.GetDocument();
      if (doc == null)
      {
        return;
      }

      // Each result entry is re-rendered in the new language and replaced at the same index in
      // both list and document. Of the null-Result entries, only the completion line is
      // re-localised, here counting document lines minus one; other text lines stay as they are.
      for (int i = 0; i < m_results.Count; i++)
      {
        var kvp = m_results[i];
        var res = kvp.Value;
        if (res == null)
        {
          string line = "";
          if (kvp.Key == "SearchReplace_Complete")
          {
            int row = doc.GetLineCount() - 1;
            line = Language.GetString(kvp.Key, row.ToString());
            doc.ReplaceLines(i, new List<string>() { line });
          }
          continue;
        }

        string info = UpdateResultInfo(res);
        m_results.RemoveAt(i);
        m_results.Insert(i, new KeyValuePair<string, Result>(info, res));
        doc.ReplaceLines(i, new List<string>() { info });
        
      }
      // With no results, the placeholder text with the hotkey caption replaces the whole document.
      if (m_results.Count == 0)
      {
        var initialText = Language.GetString("SearchOutput_Default");
        initialText = initialText.Replace("${open_search_replace}", KeyboardShortcutManager.GetHotkeyByName("Open Search and Replace")?.Caption ?? string.Empty);
        doc.SetText(initialText);
      }
    }

    /// <summary>
    /// Keep selected line visible in Search and Replace Panel
    /// </summary>
    private void OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
    {
      // The cursor line is offset by one before being passed on as the selected search result row.
      SearchReplaceDialog.SetSearchResult(_args.Line - 1);
    }

    private void OnMouseLeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (m_textPanel == null)
      {
        return;
      }

      DocumentView viewer = m_textPanel.DocumentView;
      if (viewer == null)
      {
        return;
      }
      
      // The cursor line indexes m_results directly; the bound check makes a click past the last
      // entry do nothing, and text entries pass their null Result on as is.
      if (m_results.Count > viewer.CursorPos.Line)
      {
        SearchReplace.Open(m_results[viewer.CursorPos.Line].Value);
      }
    }

    /// <summary>
    /// Public function to add Search Output text
    /// </summary>
    public void AddSearchResultText(string _text)
    {
      if (m_textPanel == null)
      {
        return;
      }

      DocumentView viewer = m_textPanel.DocumentView;
      if (viewer == null)
      {
        return;
      }
      Document doc = viewer.GetDocument();

      // deal with complete tip
      if (_text == "SearchReplace_Complete")
      {
        int origLength = doc.GetLineCount() - 2;
        doc.AppendText(Language.GetString(_text, origLength.ToString()));
      }
      else
      {
        doc.AppendText(_text + Environment.NewLine);
      }
      m_results.Add(new KeyValuePair<string, Result>(_text, null));
    }

    /// <summary>
    /// Moves the cursor to the selected search result row
    /// </summary>
    [PluginFunction("outputpanel_onsearchresultselected", "select_search_result", "Select a Search Result from the Search & Replace plugin")]
    public void OnSearchResultSelected(int _row)
    {
      if (m_textPanel == null)
      {
        return;
      }

      DocumentView viewer = m_textPanel.DocumentView;
      if (viewer == null)
      {
        return;
      }
      // Column 1, and the 0-based row plus one as the line.
      viewer.SetCursorToPosition(1, _row + 1);
    }

    /// <summary>
    /// Clears the output text and the stored results
    /// </summary>
    protected override void ClearOutput()
    {
      var panel = m_textPanel;
      if (panel != null)
      {
        panel.DocumentView.CursorAtEnd();
        // Text and list are cleared together so line indices and entries restart aligned; since
        // m_results is static, this empties it for every instance.
        panel.DocumentView.GetDocument().SetText("");
      }
      m_results.Clear();
    }

    private void OnSearchResultClick(Result _result)
    {
      SearchReplace.Open(_result);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only records that disposal happened; the finalizer below calls it with false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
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
