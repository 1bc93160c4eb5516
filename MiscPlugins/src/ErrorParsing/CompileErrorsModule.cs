/*
 * Collects compiler output from the studio console, turns recognised error lines into rows of a
 * docked table, and sends double-clicks on a row to a resource editor, a search result or a
 * command. Write runs on every console write and buffers the lines of matching chunks into the
 * static m_output list under a lock. ProcessErrors runs on every window-manager pre-process tick
 * and drains that buffer through ParseError, which picks a parser for each line by prefix.
 * InitialisePreferences hooks these static callbacks, while Initialise builds the window, table,
 * context menu and shortcuts that Shutdown later removes. Clear re-arms checking at each run,
 * debug or package, and the done phrase disarms it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using Colour = SolbeTec.Core.Utils.Colour;
using Hotkey = SolbeTec.KeyboardShortcuts.Hotkey;
using Window = SolbeTec.GUI.Gadgets.Window;

namespace SolbeTec.Plugins.MiscPlugins.ErrorParsing
{
  /// <summary>
  /// Module entry for the error window. It implements IShortcutContext so the ModuleShortcut
  /// instances built in AddShortcuts can be bound to this object.
  /// </summary>
  [global::CorePlugins.Attributes.Module("Compiler Errors", "Deals with compiler errors")]
  internal class CompileErrorsModule : IProvideIDE, IDisposable, IShortcutContext
  {
    #region GMLIDE ERROR HANDLING

    /// <summary>
    /// Toggled like the output window, this window displays GMLIDE errors in a graphical clickable manner
    /// </summary>
    private class OutputWindowSettings
    {
      /// <summary>
      /// Runs once through the static Settings initialiser before any preferences are loaded. It
      /// builds a white code-editor text style and registers it with StyleManager as
      /// "compile_errors_default".
      /// </summary>
      public OutputWindowSettings()
      {
        TextSettings = new TextStyle(Colour.White,
                                   CodeEditorColours.DefaultCodeFont,
                                   CodeEditorColours.DefaultCodeFontStyle,
                                   CodeEditorColours.DefaultCodeFontSize,
                                   CodeEditorColours.DefaultCodeFontAA);

        StyleManager.Set(TextSettings, "compile_errors_default");
      }

      /// <summary>
      /// Binds TextSettings to the TextSettingsPref key. OnPreferencesChanged watches for change
      /// names that contain this key.
      /// </summary>
      [Prefs(TextSettingsPref, "Default Output Window Text Style", "CompileErrorsTextSettings", ePrefType.font, false)]
      public TextStyle TextSettings { get; set; }
    }

    /// <summary>
    /// Every other prefix except ConfigurationProblem contains "Error : ", so Write buffers
    /// project, spine and sequence errors through this one test. ParseError checks the prefixes in
    /// a fixed order (project, configuration, spine, sequence, general), so a line goes to the
    /// first prefix it contains.
    /// </summary>
    public static String GeneralError = "Error : ";
    public static String ProjectError = "Project Error : ";
    public static String SpineError = "Spine Error : ";
    public static String SequenceError = "Sequence Error : ";
    /// <summary>
    /// The leading ':' marks where the command part ends and the message begins;
    /// ParseConfigurationProblem takes the text after this whole marker as the message.
    /// </summary>
    public static String ConfigurationProblem = ":Configuration Problem : ";

    /// <summary>
    /// Write buffers any chunk that contains this phrase, but ParseError only stops checking when a
    /// whole line equals it.
    /// </summary>
    private const String DONE_PHRASE = "Igor complete.";

    /// <summary>
    /// Lines waiting to be parsed. Write fills it from the console callback and ProcessErrors
    /// empties it on the UI tick, both under a lock on the list itself.
    /// </summary>
    private static List<String> m_output = new List<String>();

    private static ModulePackage m_ide;

    /// <summary>
    /// Set in Initialise only once the window exists, and cleared in Shutdown. While it is set, a
    /// second Initialise only focuses the existing window.
    /// </summary>
    public static CompileErrorsModule Instance = null;

    /// <summary>
    /// Set to false by the done phrase and back to true by Clear. While it is false, Write drops
    /// all output, so nothing more is buffered until the next run.
    /// </summary>
    public static bool CompileErrorCheckingActive = true;

    private bool disposed = false;

    /// <summary>
    /// Null until the first successful Initialise, and ProcessErrors does nothing while it is null.
    /// It also serves as the lock object for every edit to the rows.
    /// </summary>
    private static TableListBox m_errors;

    /// <summary>
    /// ParseError runs the show command again whenever this is null, for example after Shutdown.
    /// </summary>
    private static Window ms_window;

    /// <summary>
    /// Replaced with the preferences-managed instance in Initialise and in OnPreferencesChanged;
    /// UpdateLabelFont reads it each time it styles a label.
    /// </summary>
    private static OutputWindowSettings Settings = new OutputWindowSettings();

    private ContextMenu m_ContextMenu;

    /// <summary>
    /// These strings match the PluginFunction names on CopySelectedNodes and
    /// SelectAllSelectedNodes, so the context-menu buttons reach those methods by command name.
    /// </summary>
    public const String CMD_COPY = "compileerror_copy";
    public const String CMD_SELECTALL = "compileerror_selectall";
    private const String TextSettingsPref = "cloud.General Settings.Output Windows.Compile Errors";

    /// <summary>
    /// Is the output module active?
    /// </summary>
    public static bool IsActive { get { return Instance != null; } }

    /// <summary>
    /// Kept so Shutdown can unregister exactly the shortcuts that AddShortcuts registered.
    /// </summary>
    private Shortcut[] m_shortcuts; // List of Global shortcuts that are used throughout the IDE

    public ModulePackage Package { get { return m_ide; } }

    /// <summary>
    /// Maps the stored style onto label font settings. An aa value of 1 gives Mono and any other
    /// value gives Normal. Bold or italic carry over, and any other style becomes None. The label's
    /// content colour is set as well.
    /// </summary>
    private static void UpdateLabelFont(Label _label)
    {
      eAntiAliasMode aa = (Settings.TextSettings.aa == 1) ? eAntiAliasMode.Mono : eAntiAliasMode.Normal;
      eFontStyleFlags style = eFontStyleFlags.None;
      if (Settings.TextSettings.style == FendaRen.Preferences.eFontStyle.bold)
      {
        style = eFontStyleFlags.Bold;
      }
      else if (Settings.TextSettings.style == FendaRen.Preferences.eFontStyle.italic)
      {
        style = eFontStyleFlags.Italic;
      }
      _label.SetFont(Settings.TextSettings.name, Settings.TextSettings.size, aa, style);
      _label.ContentColour = Settings.TextSettings.colour;
    }

    /// <summary>
    /// Initialises the prefs for the output window
    /// </summary>
    public static void InitialisePreferences()
    {
      // These hooks are static and repeating: Write sees every console write and ProcessErrors
      // every pre-process tick, whether or not the window exists yet.
      PreferencesManager.Register(typeof(OutputWindowSettings));
      StudioConsole.OnWrite.DoEveryTime(Write);
      WindowManager.OnPreProcess.DoEveryTime(ProcessErrors);
    }

    /// <summary>
    /// Sets up the GMLIDE error handling
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
      // Only one module owns the window at a time. Any later instance brings the existing window
      // into focus and then deactivates itself.
      if (Instance != null)
      {
        if (ms_window != null)
          _ide.WindowManager.SetFocus(ms_window, true, false, false);

        PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this as IProvideIDE);
        return;
      }
      // Takes the first gadget of the "OutputPanel" layout. If the layout is null or that gadget
      // is not a Window, the module deactivates before any static state is touched.
      ms_window = _ide.WindowManager.CreateLayout("OutputPanel")?[0] as Window;
      if (ms_window == null)
      {
        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this as IProvideIDE);
        return;
      }

      // From here on, label styling follows the user's saved preference rather than the
      // constructor defaults.
      Settings = PreferencesManager.Get<OutputWindowSettings>();
      PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);

      m_ide = _ide;
      Instance = this;
      ms_window.LocaliseTitle = "CompileErrors";

      // The output visualisation is a table box.
      m_errors = new TableListBox();
      m_errors.ScrollPanelFlags = eScrollPanelFlags.None | eScrollPanelFlags.None | eScrollPanelFlags.None;
      // Multi-select lets CopySelectedNodes gather several rows at once.
      m_errors.MultiSelect = true;
      ms_window.AddChildGadget(m_errors, true);
      _ide.WindowManager.AddWindow(ms_window, false, false);
      // Closing the window from the UI runs the same teardown as closing the project.
      ms_window.OnDestroyed.DoEveryTime(OnWindowDestroyed);

      // Register window for user preferences loading/saving
      UserPrefs.ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "show_compile_errors");

      // Are we restoring layout?
      bool layoutRestored = false;
      // When the first launch parameter is an XmlNode, it is treated as saved layout data.
      if (_ide.Params != null && _ide.Params.Length > 0)
      {
        if (_ide.Params[0] is XmlNode node)
        {
          RestoreLayout(node);
          layoutRestored = true;
        }
      }

      // If we're not restoring the layout, we'll put it in a tab by default
      if (!layoutRestored)
      {
        // With no saved layout, the window goes into a new tab in the left dock, titled with the
        // localised name.
        IDockContainer dock = m_ide.WindowManager.GetDock(eDockContainerType.eLeft);
        int tabIdx = dock.CreateTab(ms_window.LocaliseTitle);
        dock.DockGadget(ms_window, tabIdx, true);
      }

      // Starts the list with the no-errors row. ParseError removes that row as soon as the first
      // line arrives.
      AddNoErrorsMessage();

      // Now build our context menu
      m_ContextMenu = new ContextMenu();

      // Copy Button
      Button copyButton = (Button)m_ContextMenu.AddLocalisedEntry("TextEditor_Copy", null, KeyboardShortcutManager.GetHotkeyByName("Copy")?.Name, null);
      // The button passes its command to its owner instead of handling the click itself, so the
      // command string decides what runs.
      copyButton.ThrowCommandToOwner = true;
      copyButton.ClickCommand = CMD_COPY;
      
      //Select All Button
      Button selectAllButton = (Button)m_ContextMenu.AddLocalisedEntry("TextEditor_SelectAll", null, KeyboardShortcutManager.GetHotkeyByName("Select All")?.Name, null);
      selectAllButton.ThrowCommandToOwner = true;
      selectAllButton.ClickCommand = CMD_SELECTALL;

      m_errors.ContextMenu = m_ContextMenu;

      // Registration happens last, so the shortcut actions can rely on m_errors and the window
      // already existing.
      m_shortcuts = AddShortcuts();
    }

    /// <summary>
    /// Acts on the first change name that contains TextSettingsPref. It reloads Settings, restyles
    /// every Label in every row, and then returns, so several matching names in one batch cause
    /// only one refresh.
    /// </summary>
    private void OnPreferencesChanged(List<string> _changes)
    {
      foreach(string str in _changes)
      {
        if(str.Contains(TextSettingsPref))
        {
          Settings = PreferencesManager.Get<OutputWindowSettings>();
          lock (m_errors)
          {
            foreach (GUIBase gUI in m_errors.Items)
            {
              List<GUIBase> gList = new List<GUIBase>();
              gUI.FindGadgets(typeof(Label), gList, true);
              foreach (GUIBase g in gList) UpdateLabelFont(g as Label);
            }
          }
          return;
        }
      }
    }

    /// <summary>
    /// Builds the list of module-scoped Copy and Select All shortcuts.
    /// </summary>
    private Shortcut[] AddShortcuts()
    {
      List<Shortcut> shortcutList = new List<Shortcut>();
      Hotkey hotkey;

      hotkey = KeyboardShortcutManager.GetHotkeyByName("Copy");
      shortcutList.Add(AddLocalModuleShortcut(hotkey, CopySelectedNodes, "Copy"));

      hotkey = KeyboardShortcutManager.GetHotkeyByName("Select All");
      shortcutList.Add(AddLocalModuleShortcut(hotkey, SelectAllSelectedNodes, "Select All"));

      // AddLocalModuleShortcut returns null when a hotkey is missing. Those entries are dropped so
      // RemoveShortcuts never sees null.
      shortcutList.RemoveAll((Shortcut shortcut) => shortcut == null);

      return shortcutList.ToArray();
    }

    /// <summary>
    /// Logs a critical message and returns null when the hotkey or the action is missing. Otherwise
    /// it registers a ModuleShortcut scoped to this module and returns it.
    /// </summary>
    private Shortcut AddLocalModuleShortcut(Hotkey hotkey, Action action, string hotkeyName)
    {
      if (hotkey == null)
      {
        Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(CompileErrorsModule)} - Hotkey not found");
        return null;
      }

      if (action == null)
      {
        Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(CompileErrorsModule)} - Action is required");
        return null;
      }

      ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
      KeyboardShortcutManager.RegisterShortcut(shortcut);
      return shortcut;
    }

    private void RemoveShortcuts(Shortcut[] shortcuts)
    {
      if (shortcuts == null)
      {
        return;
      }

      foreach (Shortcut shortcut in shortcuts)
      {
        // A failed unregister is logged and skipped, and the remaining shortcuts are still
        // removed.
        if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
        {
          Log.WriteLine(eLog.Critical, "Error removing shortcut from CompileErrorsModule");
        }
      }
    }

    /// <summary>
    /// Joins the captions of the selected rows, each followed by '\n', and puts the result on the
    /// clipboard. With nothing selected, an empty string is copied.
    /// </summary>
    [global::CorePlugins.Attributes.PluginFunction("compileerror_copy", "", "Copy all selected nodes", "command")]
    public void CopySelectedNodes()
    {
      string compileOutput = "";
      // Each row is expected to hold a TableRow whose first gadget is a Label, which is how every
      // AddRow call here builds it. Each caption is followed by '\n'.
      foreach(GUIBase item in ((ListBox)m_errors).GadgetSelections)
      {
        //Last gadget inside row is the label of the compile error
        compileOutput += (((item.Gadgets[0] as TableRow).Gadgets[0] as Label).Caption) + '\n';
      }
      SystemClipboard.SetText(compileOutput);
    }

    /// <summary>
    /// Goes through every index and passes only the rows not already selected to SelectListItem.
    /// </summary>
    [global::CorePlugins.Attributes.PluginFunction("compileerror_selectall", "", "Select allnodes", "command")]
    public void SelectAllSelectedNodes()
    {
      for (int i = 0; i < m_errors.ItemCount; i++)
      {
        if (!((ListBox)m_errors).GadgetSelections.Contains(((ListBox)m_errors).Items[i]))
        { 
          ((ListBox)m_errors).SelectListItem(i, false);
        }
      }
    }

    /// <summary>
    /// Also runs on build_finished. Checking the row count inside the deferred call means the row
    /// is added only when the build produced no rows at all.
    /// </summary>
    [global::CorePlugins.Attributes.PluginFunction("CompileErrors_AddNoErrorsMessage", "build_finished", "Display no errors if build finished and no errors to show", "command")]
    public void AddNoErrorsMessage()
    {
      // Deferred to the next post-input pass with DoOnce, so rows parsed in the meantime are
      // counted before the decision is made.
      WindowManager.OnPostInput.DoOnce(delegate {
        lock (m_errors)
        {
          if (m_errors.ItemCount == 0)
          {
            // First Remove all list items
            m_errors.RemoveAllListItems(false);

            // Add row to clarify compilation has finished
            Label noErrorsLabel = new Label();
            noErrorsLabel.LocalisationCaption = "CompileErrors_NoErrors";
            UpdateLabelFont(noErrorsLabel);
            GUIBase[] items = { noErrorsLabel };
            GridLayout[] layout = { new GridLayout(100, eGridLayoutMode.Percentage) };
            m_errors.AddRow(items, layout);
          }
        }
      });
    }

    /// <summary>
    /// Called when the window is destroyed; Shutdown detaches this handler before it closes the
    /// window itself.
    /// </summary>
    private void OnWindowDestroyed(GUIBase _g)
    {
      Shutdown();
    }

    /// <summary>
    /// Save the console window data to user preferences
    /// </summary>
    private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      // Saves the window's placement under a "Window" element of the project layout.
      WindowInfo info = new WindowInfo(ms_window, "Window");
      info.SaveLayout(_xmlDoc, _layoutNode);
    }

    /// <summary>
    /// Load the console window data from user preferences
    /// </summary>
    private void RestoreLayout(XmlNode xmlNode)
    {
      // Position and size are applied only when a "Window" node is found, but the dock state is
      // restored either way.
      WindowInfo info = new WindowInfo("Window");
      XmlNode windowNode = info.LoadLayout(xmlNode);
      if (windowNode != null)
      {
        ms_window.Left   = info.left;
        ms_window.Top    = info.top;
        ms_window.Width  = info.width;
        ms_window.Height = info.height;
      }

      m_ide.RestoreDockState(ms_window);
    }

    /// <summary>
    /// Runs on the console thread for every write. It keeps only Output-stream strings, and only
    /// while checking is active.
    /// </summary>
    private static void Write(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
    {
      // Only write to the output console when the stream is dealing with output. 
      if ((_stream & eOutputStream.Output) == 0)
      {
        return;
      }

      if(CompileErrorCheckingActive == false)
      {
        return;
      }

      string data = _obj as string;
      if (data != null)
      {
        // nb no CR/LF with some outputs
        if (data.Contains(ProjectError) || data.Contains(GeneralError) || data.Contains(SpineError) || data.Contains("Configuration Problem : ") || data.Contains(DONE_PHRASE) || data.Contains("[Error] (Issue "))
        {
          // The whole chunk is split on CRLF with empty entries removed, and every piece is
          // buffered, including pieces with no prefix. For example, "Error : a\r\n\r\nError : b"
          // becomes two lines. A chunk without CRLF stays as one line.
          string[] output = data.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
          lock (m_output)
          {
            foreach (String s in output)
            {
              m_output.Add(s);
            }
          }
        }
      }
    }

    /// <summary>
    /// GMLIDE error handling process routine
    /// </summary>
    private static void ProcessErrors(TimeSpan _dt)
    {
      // A build's first error lines open the window, which has not existed yet (ParseError reopens it later).
      if (m_errors == null && m_output.Count > 0)
        Command.execute("show_compile_errors");
      // Stops here until Initialise has created the table.
      if (m_errors == null)
      {
        return;
      }
      
      // The buffer lock is taken before the table lock. Clearing the buffer after parsing means
      // each buffered line is parsed exactly once.
      lock (m_output)
      {
        lock (m_errors)
        {
          foreach (String line in m_output)
          {
            ParseError(line);
          }
          m_output.Clear();
        }
      }
    }

    /// <summary>
    /// Dispatches one line by prefix. A line that matches no prefix adds no row, but it still
    /// removes the no-errors row and focuses the window.
    /// </summary>
    private static void ParseError(String _line)
    {
      if (ms_window == null)
      {
        Command.execute("show_compile_errors");
      }

      //-- Clear out the "no errors" code here if it still exists
      if (1 == m_errors.ItemCount && "CompileErrors_NoErrors" == ((m_errors.Items[0].Gadgets[0] as TableRow).Gadgets[0] as Label).LocalisationCaption)
      {
        m_errors.RemoveAllListItems(false);
      }

      // Check to see if the "done" phrase is in the write string
      if (_line == DONE_PHRASE)
      {
        CompileErrorCheckingActive = false;
        return;
      }
      else if (_line.Contains(ProjectError))
      {
        ParseProjectError(_line);
      }
      else if (_line.Contains(ConfigurationProblem))
      {
        ParseConfigurationProblem(_line);
      }
      else if (_line.Contains(SpineError))
      {
        ParseSpineError(_line);
      }
      else if (_line.Contains(SequenceError))
      {
        ParseSequenceError(_line);
      }
      else if (_line.Contains(GeneralError))
      {
        ParseGeneralError(_line);
      }

      // Every parsed line brings the window forward.
      m_ide.WindowManager.SetFocus(ms_window, true, false, false);
  }

    /// <summary>
    /// Shows the full line as a row with no double-click action.
    /// </summary>
    private static void ParseProjectError(String _line)
    {
      Label projectError = new Label(_line);
      projectError.StyleName = "basic_label";
      projectError.Caption = _line;
      UpdateLabelFont(projectError);
      GUIBase[] items = { projectError };
      GridLayout[] layout = { new GridLayout(100, eGridLayoutMode.Percentage) };
      m_errors.AddRow(items, layout);
      m_errors.UpdateRowColouring();
    }

    private static void ParseConfigurationProblem(String _line)
    {
      //-- Add the new error
      Label ConfigurationProblem = new Label(_line);
      ConfigurationProblem.StyleName = "basic_label";

      // res is the text after the marker. For "$key;a;b", the label is localised with key "key"
      // and arguments ["a","b"]. Otherwise the caption is everything after the first ':' in the
      // line.
      string res = _line.Substring(_line.IndexOf(CompileErrorsModule.ConfigurationProblem) + CompileErrorsModule.ConfigurationProblem.Length);
      if (res.StartsWith("$"))
      {
        string[] strlist = res.Substring(1).Split(';');
        ConfigurationProblem.LocalisationCaption = strlist[0];
        ConfigurationProblem.LocalisationArguments = strlist.Skip(1).ToArray();
      }
      else
      {
        ConfigurationProblem.Caption = _line.Substring(_line.IndexOf(':') + 1);
      }
      UpdateLabelFont(ConfigurationProblem);
      GUIBase[] items = { ConfigurationProblem };
      GridLayout[] layout = { new GridLayout(100, eGridLayoutMode.Percentage) };
      TableRow matchingError = m_errors.AddRow(items, layout);

      // The text before the first ':' is a comma-separated command and parameters. For example,
      // "cmd,x,y:Configuration Problem : msg" runs cmd with ["x","y"] when the row is
      // double-clicked.
      string command = _line.Substring(0, _line.IndexOf(':'));
      string[] paramList = command.Split(',');
      command = paramList[0];
      paramList = paramList.Skip(1).ToArray();
      matchingError.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _button) {
        Command.execute(command, paramList);
      });

      m_errors.UpdateRowColouring();
    }

    private static void ParseSpineError(String _line)
    {
      // The sprite name is the text between the first and second ':'. For example, "Spine Error :
      // spr_a : bad" gives "spr_a".
      string spriteName = _line.Split(':')[1].Trim();
      Label error = new Label(_line);
      error.StyleName = "basic_label";
      UpdateLabelFont(error);
      error.Caption = _line;
      GUIBase[] items = { error };
      GridLayout[] layout = { new GridLayout(100, eGridLayoutMode.Percentage) };
      TableRow matchingError = m_errors.AddRow(items, layout);
      GMSprite spr = ResourcesHelper.RetrieveResourceByName(spriteName) as GMSprite;
      // A missing sprite is reported to the console and the log, and its row gets no double-click
      // action.
      if (spr == null)
      {
        StudioConsole.WriteLine("Sprite {0} with spine error doesn't exist in project", spriteName);
        Log.WriteLine(eLog.Default, "Sprite {0} with spine error doesn't exist in project", spriteName);
      }
      else
      {
        matchingError.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _button) {
          ResourcesHelper.OpenResourceEditor(spr, null, null);
        });
      }

      m_errors.UpdateRowColouring();
    }

    private static void ParseSequenceError(String _line)
    {
      // The sequence name comes from the text between the first and second ':', the same way spine
      // errors are read.
      string sequenceName = _line.Split(':')[1].Trim();
      Label error = new Label(_line);
      error.StyleName = "basic_label";
      UpdateLabelFont(error);
      error.Caption = _line;
      GUIBase[] items = { error };
      GridLayout[] layout = { new GridLayout(100, eGridLayoutMode.Percentage) };
      TableRow matchingError = m_errors.AddRow(items, layout);
      GMSequence sequence = ResourcesHelper.RetrieveResourceByName(sequenceName) as GMSequence;
      // Collects the keyframe and event hints that the sequence editor receives when the row is
      // double-clicked.
      SearchReplace.Result resultData = new SearchReplace.Result();
      if (sequence == null)
      {
        StudioConsole.WriteLine("Sequence error cannot find the sequence in project",sequenceName);
        Log.WriteLine(eLog.Default, "Sequence error cannot find the sequence in project", sequenceName);
      }
      else
      {
        //Extract key frame number
        if(_line.ToLower().Contains("moment") && _line.ToLower().Contains("keyframe"))
        {
          // Parses the text after "| at Keyframe: " as a float. If that fails, TryParse leaves the
          // field at 0.
          string[] keyframes = _line.Split(new String[] { "| at Keyframe: " }, StringSplitOptions.None);
          if(keyframes.Length > 1)
          {
            Single.TryParse(keyframes[1], out resultData.m_seqMomentKeyframe);
          }
        }

        //Extract the event Id
        if (_line.ToLower().Contains("event"))
        {
          // The split is on the lowercase words "event" and "-". For "... event - \"Step\"", piece
          // 2 is " \"Step\"", and trimming spaces and quotes gives Step. The first EventNames
          // entry that contains it, ignoring case, supplies the event id.
          string[] seqEvent = _line.Split(new String[] { "event", "-" }, StringSplitOptions.None);
          if (seqEvent.Length > 2)
          {
            string eventName = seqEvent[2].Trim().Trim('"');

            // scan through the event names
            for (int i = 0; i < SequenceEventConstants.EventNames.Length; i++)
            {
              if (SequenceEventConstants.EventNames[i].ToLower().Contains(eventName.ToLower()))
              {
                resultData.m_seqEventId = i;
                break;
              }
            }
          }
        }
        // store the metadata on the sequence
        matchingError.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _button) {
          ResourcesHelper.OpenResourceEditor(sequence, null, resultData);
        });
      }

      m_errors.UpdateRowColouring();
    }

    /// <summary>
    /// Stores the raw line in Tag and opens the search result on double-click. That result may be
    /// null when UpdateErrorCaption recognised nothing in the line.
    /// </summary>
    private static void ParseGeneralError(String _line)
    {
      Label error = new Label(_line);
      error.StyleName = "basic_label";
      UpdateLabelFont(error);
      SearchReplace.Result param = UpdateErrorCaption(error, _line);
      error.Tag = _line; //Data about error not displayed to user but easier to track issues with like this
      GUIBase[] items = { error };
      GridLayout[] layout = { new GridLayout(100, eGridLayoutMode.Percentage) };
      TableRow matchingError = m_errors.AddRow(items, layout);
      matchingError.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _button) {
        SearchReplace.Open(param);
      });

      m_errors.UpdateRowColouring();
    }

    /// <summary>
    /// Builds the search target for a general error and rewrites the label's caption. A parsed
    /// result with lineNum above -1 gets the "CompileError_Info" caption with a 1-based line number
    /// (lineNum 9 shows as 10). The two specific formats below then replace that caption.
    /// </summary>
    private static SearchReplace.Result UpdateErrorCaption(Label _error, String _line)
    {
      SearchReplace.Result resultData = null;
      if (_line != null)
      {
        resultData = CommonErrorParsing.ParseCompileError(_line);
        if (resultData != null && resultData.lineNum > -1)
        {
          _error.LocalisationCaption = "CompileError_Info";
          _error.LocalisationArguments = new string[] { resultData.name, (resultData.lineNum + 1).ToString(), resultData.context };
        }

        if (_line.StartsWith("Error : Undefined variable"))
        {
          // varName is the text between the first pair of apostrophes. typeName drops the last
          // character and then keeps what follows the last remaining apostrophe, so a line ending
          // "'x'" gives x.
          String varName = _line.Remove(0, _line.IndexOf("'", StringComparison.Ordinal) + 1);
          varName = varName.Substring(0, varName.IndexOf("'", StringComparison.Ordinal));
          String typeName = _line.Remove(_line.Length - 1, 1);
          typeName = typeName.Substring(typeName.LastIndexOf("'", StringComparison.Ordinal) + 1);
          if (resultData == null)
            resultData = new SearchReplace.Result();
          if (_line.Contains(" instance "))
          {
            // Instance and room names are cut from fixed phrases: the instance runs from "instance
            // " to "'s", and the room from "in room " to " in inst".
            String instanceName = _line.Remove(0, _line.IndexOf("instance ", StringComparison.Ordinal) + "instance ".Length).Trim(' ');
            instanceName = instanceName.Substring(0, instanceName.IndexOf("'s", StringComparison.Ordinal));
            String roomName = _line.Remove(0, _line.IndexOf("in room ", StringComparison.Ordinal) + "in room ".Length).Trim(' ');
            roomName = roomName.Substring(0, roomName.IndexOf(" in inst", StringComparison.Ordinal));
            GMRoom room = ResourcesHelper.RetrieveResourceByName(roomName) as GMRoom;
            if (room != null)
            {
              resultData.resource = room;
              // The search target points at the room, plus the instance in it when FindInstance
              // finds one by name.
              GMRInstance instance = GMRoomHelper.FindInstance(room.layers, instanceName);
              if (instance != null)
              {
                resultData.subresource = instance;
              }
            }
            resultData.type = SearchReplace.ResultType.ROOM_INST;
            _error.LocalisationCaption = "CompileError_InstVar";
            _error.LocalisationArguments = new string[] { varName, instanceName, typeName, roomName };
          }
          else
          {
            // Without " instance ", the owner is read as an object from "referenced in " up to
            // "'s".
            String objName = _line.Remove(0, _line.IndexOf("referenced in ", StringComparison.Ordinal) + "referenced in ".Length);
            objName = objName.Substring(0, objName.IndexOf("'s", StringComparison.Ordinal));
            _error.LocalisationCaption = "CompileError_ObjVar";
            _error.LocalisationArguments = new string[] { varName, objName, typeName };
            GMObject obj = ResourcesHelper.RetrieveResourceByName(objName) as GMObject;
            if (obj != null)
            {
              resultData.resource = obj;
            }
            resultData.type = SearchReplace.ResultType.OBJECT;
          }
          resultData.ObjectVariableName = typeName;
        }
        else if (_line.StartsWith("Error : Not expecting "))
        {
          // Removes the fixed prefix step by step; each step cuts a token and removes it together
          // with its delimiter.
          _line = _line.Remove(0, "Error : Not expecting ".Length);

          // now in the form of: instance_id in assigned in "
          // v
          String instanceType = _line.Substring(0, _line.IndexOf(" ", StringComparison.Ordinal));
          _line = _line.Remove(0, instanceType.Length + 1);

          // now in the form of: id assigned in "
          // v
          String actualType = _line.Substring(0, _line.IndexOf(" assigned in ", StringComparison.Ordinal));
          _line = _line.Remove(0, actualType.Length + " assigned in ".Length);

          // now in the form of: "room roomname"'s variable "order" (expected numeric)
          // or: "objname"'s variable "myreal" (expected string)
          String roomName = null;
          if (_line.StartsWith("room "))
          {
            // now in the form of: roomname"'s variable ...
            _line = _line.Remove(0, "room ".Length);
            roomName = _line.Substring(0, _line.IndexOf(" ", StringComparison.Ordinal));
            _line = _line.Remove(0, roomName.Length + 1);
          }

          // now in the form of: objname"'s variable "order" (expected numeric)
          // or: "myreal" (expected string)
          // v
          String objName = _line.Substring(0, _line.IndexOf("'s variable", StringComparison.Ordinal)).Trim(' ');
          // This removal assumes objName is followed directly by "'s variable '".
          _line = _line.Remove(0, objName.Length + "'s variable '".Length);

          // now in the form of: order" (expected numeric)
          // or: myreal" (expected string)
          // v
          String varName = _line.Substring(0, _line.IndexOf("' (", StringComparison.Ordinal));
          _line = _line.Remove(0, varName.Length + "' (expected ".Length);

          // now in the form of: numeric)
          // or: string)
          // v
          String actualVarType = _line.Substring(0, _line.IndexOf(")", StringComparison.Ordinal));

          // localise the types - lookup table list corresponds closely with "ListBoxEnum_eObjectPropertyType_blah" so localisation id is an easy concatenation
          String loc1 = Language.GetString("ListBoxEnum_eObjectPropertyType_" + instanceType);
          String loc2 = Language.GetString("ListBoxEnum_eObjectPropertyType_" + actualVarType);

          if (resultData == null)
            resultData = new SearchReplace.Result();
          // A "room " token switches the target to that room's instance. Otherwise the object
          // resource is looked up by name.
          if (roomName != null)
          {
            GMRoom room = ResourcesHelper.RetrieveResourceByName(roomName) as GMRoom;
            if (room != null)
            {
              resultData.resource = room;
              GMRInstance instance = GMRoomHelper.FindInstance(room.layers, objName);
              if (instance != null)
              {
                resultData.subresource = instance;
              }
            }
            resultData.type = SearchReplace.ResultType.ROOM_INST;
            _error.LocalisationCaption = "CompileError_ObjVar_WrongTypeRoom";
            _error.LocalisationArguments = new string[] { loc1, actualType, roomName, objName, varName, loc2 };
          }
          else
          {
            ResourceBase obj = ResourcesHelper.RetrieveResourceByName(objName);
            if (obj != null)
            {
              resultData.resource = obj;
            }
            resultData.type = SearchReplace.ResultType.OBJECT;
            _error.LocalisationCaption = "CompileError_ObjVar_WrongType";
            _error.LocalisationArguments = new string[] { loc1, actualType, objName, varName, loc2 };
          }
          resultData.ObjectVariableName = varName;
        }
      }
      return resultData;    
    }

    /// <summary>
    /// Called when clearing output on compile
    /// </summary>
    private void Clear()
    {
      // Re-arms checking before the rows are cleared, so output from the new run is collected.
      CompileErrorCheckingActive = true;
      lock (m_errors)
      {
        if (m_errors != null)
        {
          m_errors.RemoveAllListItems(false);
        }
      }
    }
    
    #region GMLIDE Commands
    /// <summary>
    /// Hooked to run_program so each run starts with an empty list.
    /// </summary>
    [global::CorePlugins.Attributes.PluginFunction("clear_on_run", "run_program", "Clear on start of compile", "function")]
    public void ClearOnRun()
    {
      Clear();
    }

    [global::CorePlugins.Attributes.PluginFunction("clear_on_debug", "debug_program", "Clear on start of compile", "function")]
    public void ClearOnDebug()
    {
      Clear();
    }

    [global::CorePlugins.Attributes.PluginFunction("clear_on_package", "package_program", "Clear on start of package", "function")]
    public void ClearOnPackage()
    {
      Clear();
    }

    /// <summary>
    /// Closing the project layout also closes the error window and unregisters the module.
    /// </summary>
    [global::CorePlugins.Attributes.PluginFunction("close_compile_errors", "close_project_layout", "Close the compiler errors window", "function")]
    public void OnCloseProject()
    {
      Shutdown();
    }
    #endregion
    
    /// <summary>
    /// Guarded by Instance, so a second call does nothing. The OnDestroyed handler is removed
    /// before Close so that closing does not call back into Shutdown. Shortcuts and the preference
    /// hook are removed before the module deactivates.
    /// </summary>
    private void Shutdown()
    {
      if (Instance != null)
      {
        if (ms_window != null)
        {
          ms_window.OnDestroyed.Remove(OnWindowDestroyed);
          ms_window.Close(eWindowCloseReason.Cancel);
          ms_window = null;
        }

        RemoveShortcuts(m_shortcuts);
        m_shortcuts = null;
        PreferencesManager.OnChange.Remove(OnPreferencesChanged);
        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this as IProvideIDE);
        Instance = null;
      }
    }
    #endregion

    /// <summary>
    /// Only marks the object as disposed, and suppresses finalization because there is nothing left
    /// for the finalizer to do.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // The flag makes repeated calls to Dispose do nothing.
      if (disposed)
        return;

      disposed = true;
    }

    /// <summary>
    /// Runs the same dispose path with disposing set to false.
    /// </summary>
    ~CompileErrorsModule()
    {
      Dispose(false);
    }
  }
}
