/*
 * Collects parser errors and warnings for each script file and shows them as rows in a list box
 * docked at the bottom of the IDE. Only one instance stays active: a later Initialise focuses or
 * raises the existing window and then deactivates itself. ParserError, ParserWarning, path
 * updates, resource removal and the clear functions change m_errorDictionary under its lock and
 * set m_redraw. The window manager's pre-process tick then calls ProcessErrors, which rebuilds the
 * list from the dictionary. Preference and language changes restyle or re-caption the existing
 * labels in place, and Dispose detaches the handlers it added and closes the shared static window.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using Language = SolbeTec.Core.Utils.Language;

namespace SolbeTec.Plugins.CorePlugins.ErrorParsing
{
    /// <summary>
    /// Implements IDisposable so that Dispose can release the static Instance and the shared
    /// window; the finalizer path skips that cleanup.
    /// </summary>
    [ModuleName("Syntax Errors", "Deals with syntax errors")]
    class SyntaxErrorsModule : IModule, IDisposable
    {
        /// <summary>
        /// Starts true so the first ProcessErrors after the window exists fills the list, showing
        /// the "no errors" row even when nothing has been reported.
        /// </summary>
        private bool m_redraw = true;

        #region Data
        /// <summary>
        /// The module package for this window
        /// </summary>
        private ModulePackage m_ide;
        /// <summary>
        /// Keys are script paths after StripProjectPath, and each value holds one label per
        /// reported problem. Lists emptied by Clear or ClearAll stay as keys until the next rebuild
        /// drops them. Locking this dictionary also guards m_redraw where it is set.
        /// </summary>
        private Dictionary<string, List<Label>> m_errorDictionary = new Dictionary<string, List<Label>>();
        /// <summary>
        /// The list of errors/warnings to display
        /// </summary>
        private TableListBox m_errors;

        /// <summary>
        /// Makes the Dispose body run at most once.
        /// </summary>
        bool disposed = false;

        /// <summary>
        /// The current instance of this class - New instances will be disabled
        /// </summary>
        public static SyntaxErrorsModule Instance = null;

        /// <summary>
        /// The instance of the error window
        /// </summary>
        private static Window ms_window;

        /// <summary>
        /// Matched as a substring of each changed preference name in OnPreferencesChanged; it is
        /// the same path used by the Prefs attribute on OutputWindowSettings.TextSettings.
        /// </summary>
        private const string TextSettingsPref = "cloud.General Settings.Output Windows.Syntax Errors";
        #endregion
        #region Properties
        public ModulePackage Package { get { return m_ide; } }
        /// <summary>
        /// Determines if there is a syntax error module running
        /// </summary>
        public static bool IsActive
        {
            // Set at the start of the first successful Initialise, and reset to null only by
            // Dispose(true) on that same instance.
            get { return Instance != null; }
        }
        #endregion

        #region Functions
        /// <summary>
        /// An aa value of 1 selects ClearType and any other value turns anti-aliasing off. Italics
        /// and bold map to their flags, and any other style leaves the flags at zero.
        /// </summary>
        private void UpdateLabelFont(Label _label)
        {
            eAntiAliasMode AAmode = (Settings.TextSettings.aa == 1 ? eAntiAliasMode.ClearType : eAntiAliasMode.Off);
            Graphics.eFontStyleFlags FSF = 0;
            if (Settings.TextSettings.style == FendaRen.Preferences.eFontStyle.Italics) FSF = Graphics.eFontStyleFlags.Italic;
            else if (Settings.TextSettings.style == FendaRen.Preferences.eFontStyle.bold) FSF = Graphics.eFontStyleFlags.Bold;
            _label.SetFont(Settings.TextSettings.name, (float)Settings.TextSettings.size, AAmode, FSF, null, true);

            // The colour is applied separately because SetFont only takes the font attributes.
            _label.ContentColour = Settings.TextSettings.colour;
        }

        /// <summary>
        /// Holds the text style preference; the preference manager is given this type and returns
        /// filled instances through Get.
        /// </summary>
        private class OutputWindowSettings
        {
            [Preferences.Prefs("cloud.General Settings.Output Windows.Syntax Errors", "Default Output Window Text Style", "SyntaxErrorsTextSettings", Core.Utils.Preferences.ePrefType.Style, false)]
            public TextStyle TextSettings { get; set; }

            public OutputWindowSettings()
            {
                // Defaults to white text in the code editor's default font, style, size and
                // anti-aliasing, and also stores the style in StyleManager as
                // "syntax_errors_default".
                TextSettings = new TextStyle(Core.Utils.Colour.White, CodeEditorColours.DefaultCodeFont, CodeEditorColours.DefaultCodeFontStyle, CodeEditorColours.DefaultCodeFontSize, CodeEditorColours.DefaultCodeFontAA);
                StyleManager.Set(TextSettings, "syntax_errors_default");
            }
        }
        /// <summary>
        /// Created at type initialisation so labels have a style before Initialise replaces it with
        /// the stored preferences.
        /// </summary>
        private static OutputWindowSettings Settings = new OutputWindowSettings();
        #endregion

        /// <summary>
        /// Registers the settings type so that later Get&lt;OutputWindowSettings&gt; calls in
        /// Initialise and OnPreferencesChanged can return it.
        /// </summary>
        public static void InitialisePreferences()
        {
            Preferences.PreferencesManager.Register(typeof(OutputWindowSettings));
        }

        public void Initialise(ModulePackage _ide)
        {
            // A second instance never becomes active: it only focuses or raises the existing
            // window and then deactivates itself.
            if (Instance != null)
            {
                // Already open!
                if (ms_window != null)
                {
                    // check for the existence of a param - this param indicates a special case whereby the  user
                    // has reopened the compiling log with errors
                    bool bSetFocus = false;
                    // A first parameter equal to "set_focus", compared case-insensitively, gives
                    // the window focus. Otherwise the window is brought to front only when the
                    // ShowSyntaxWindow preference is true.
                    if (_ide.Params != null && _ide.Params.Length > 0)
                    {
                        string sCmd = _ide.Params[0] as string;
                        if (!string.IsNullOrEmpty(sCmd) && string.Equals(sCmd, "set_focus", StringComparison.OrdinalIgnoreCase))
                        {
                            bSetFocus = true;
                        }
                    }
                    if (bSetFocus)
                    {
                        _ide.WindowManager.SetFocus(ms_window);
                    }
                    else
                    {
                        if (Preferences.PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowSyntaxWindow"))
                        {
                            _ide.WindowManager.BringWindowToFront(ms_window);
                        }
                    }
                }
                // Returning right after deactivation keeps this duplicate from registering any
                // handlers.
                PluginManager.DeactivateModule(this.GetType(), this);
                return;
            }


            // Set before the window is created, so any Initialise call that comes after this one
            // takes the duplicate path.
            Instance = this;

            Settings = Preferences.PreferencesManager.Get<OutputWindowSettings>();
            SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange += OnPreferencesChanged;


            m_ide = _ide;
            // first we try and restore the params
            if (m_ide.Params != null && m_ide.Params.Length > 0)
            {
                // A saved layout arrives as an XmlNode in the first parameter. Restoring it first
                // places the window before the docking step below.
                XmlNode xEventsNode = m_ide.Params[0] as XmlNode;
                if (xEventsNode != null)
                {
                    // restore layout may trigger createwindow if it hasn't already been done
                    RestoreLayout(xEventsNode);
                }
            }


            // Runs when no layout was restored: it creates the window and docks it in a new tab of
            // the bottom dock container.
            if (ms_window == null)
            {
                CreateWindow();

                IDockContainer dock = m_ide.WindowManager.GetDock(eDockContainerType.Bottom, -1);
                int iTab = dock.CreateTab(ms_window.LocaliseTitle);
                dock.DockGadget(ms_window, iTab, true, -1);
            }

            // ProcessErrors then runs on every pre-process tick. Dispose removes it only while
            // ms_window is non-null.
            WindowManager.OnPreProcess += ProcessErrors;
            Language.OnChange += SyntaxErrors_OnLanguageChanged;
        }

        /// <summary>
        /// The first change name that contains the text style path re-reads the settings and
        /// restyles every Label in every row. The loop then breaks, since one refresh covers all
        /// labels.
        /// </summary>
        private void OnPreferencesChanged(List<string> _changes)
        {
            foreach (var change in _changes)
            {
                if (change.Contains(TextSettingsPref))
                {
                    Settings = Preferences.PreferencesManager.Get<OutputWindowSettings>();

                    // Uses the same lock on m_errors as ProcessErrors and ParseError, so labels
                    // are not restyled while rows are being rebuilt.
                    lock (m_errors)
                    {
                        foreach (var error in m_errors.Items)
                        {
                            List<GUIBase> labels = new List<GUIBase>();
                            error.FindGadgets(typeof(Label), labels);
                            foreach (var label in labels)
                                UpdateLabelFont(label as Label);
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Builds the window from the first element of the "OutputPanel" layout. If that element is
        /// not a Window, the module deactivates itself instead.
        /// </summary>
        private void CreateWindow()
        {
            ms_window = m_ide.WindowManager.CreateLayout("OutputPanel")[0] as Window;
            if (ms_window == null)
            {
                PluginManager.DeactivateModule(this.GetType(), this);
                return;
            }
            ms_window.LocaliseTitle = "SyntaxErrors";

            // Multi-select lets the copy command gather several rows at once.
            m_errors = new TableListBox();
            m_errors.ScrollPanelFlags = eScrollPanelFlags.Always_H_Bar | eScrollPanelFlags.Always_V_Bar | eScrollPanelFlags.HidesScrollbars;
            //set the use ctrl down state to allow multiple listbox item selection with ctrl forced on
            m_errors.MultiSelect = true;

            ms_window.AddChildGadget(m_errors);
            m_ide.WindowManager.AddWindow(ms_window, false, false);
            ms_window.OnDestroyed += OnWindowDestroyed;

            // Registers SaveLayout under "show_syntax_errors" so that saving the project layout
            // writes this window's geometry.
            ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "show_syntax_errors");
            DocumentHelper.OnDocumentPathUpdated += DocumentPathUpdated;
            // If no project is loaded yet, a one-shot handler waits for the load, removes itself,
            // and then subscribes ResourceRemoved.
            if (ProjectManager.Current != null)
            {
                ProjectManager.Current.OnResourceRemoved += ResourceRemoved;
            }
            else
            {
                SolbeTec.IDE.OnProjectLoaded += () =>
                {
                    SolbeTec.IDE.OnProjectLoaded.RemoveThis();
                    if (ProjectManager.Current != null)
                        ProjectManager.Current.OnResourceRemoved += ResourceRemoved;
                };
            }

            // Both entries throw their command to the owner. The command names are the same
            // constants used by the Function attributes on CopySelectedNodes and
            // SelectAllSelectedNodes.
            m_ContextMenu = new ContextMenu();
            Button copy = m_ContextMenu.AddLocalisedEntry("TextEditor_Copy") as Button;
            copy.ThrowCommandToOwner = true;
            copy.ClickCommand = CMD_COPY;
            Button selectAll = m_ContextMenu.AddLocalisedEntry("TextEditor_SelectAll") as Button;
            selectAll.ThrowCommandToOwner = true;
            selectAll.ClickCommand = CMD_SELECTALL;
            m_errors.ContextMenu = m_ContextMenu;
            // The null-conditional call skips the request when no code definition exists.
            SolbeTec.TextEditor.TextEditorManager.CodeDef?.RequestBuildReferences();
        }

        ContextMenu m_ContextMenu;

        public const string CMD_COPY = "syntaxerror_copy";
        public const string CMD_SELECTALL = "syntaxerror_selectall";

        /// <summary>
        /// Walks two levels of child gadgets from each selected row to its label and appends the
        /// caption plus a newline. For example, rows "A" and "B" give "A\nB\n".
        /// </summary>
        [Function(CMD_COPY, "", "Copy all selected nodes", "command"), InputDefault("CTRL+C", "Copy")]
        public void CopySelectedNodes()
        {
            string sText = "";
            foreach (var selected in m_errors.GadgetSelections)
            {
                sText += ((selected.Gadgets[0].Gadgets[0] as Label).Caption + "\n");
            }

            string sError = null;
            SystemClipboard.SetText(sText, ref sError);
        }

        /// <summary>
        /// Bound to CTRL+Insert, and forwards to CopySelectedNodes only when the OS is not Windows.
        /// </summary>
        [Function("syntaxerror_copy_win", "", "Copy all selected nodes", "command"), InputDefault("CTRL+Insert")]
        public void CopySelectedNodes_Win()
        {
            // Windows has a specific copy override, so block the normal CTRL+C command
            if (global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.System.Platform.eOSType.Windows) CopySelectedNodes();
        }

        /// <summary>
        /// Rows already in GadgetSelections are skipped, so only rows that are not selected yet are
        /// passed to SelectListItem.
        /// </summary>
        [Function(CMD_SELECTALL, "", "Select allnodes", "command"), InputDefault("CTRL+SHIFT+A", "")]
        public void SelectAllSelectedNodes()
        {
            for (int i = 0; i < m_errors.ItemCount; i++)
            {
                if (!m_errors.GadgetSelections.Contains(m_errors.Items[i]))
                    m_errors.SelectListItem(i, false);
            }
        }

        /// <summary>
        /// Closing the window deactivates the module through Shutdown.
        /// </summary>
        private void OnWindowDestroyed(GUIBase _g)
        {
            Shutdown();
        }
        /// <summary>
        /// Writes the window's geometry into the layout node under the "Window" element name.
        /// </summary>
        private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            WindowInfo info = new WindowInfo(ms_window, "Window");
            info.SaveLayout(_xmlDoc, _layoutNode);
        }
        /// <summary>
        /// If the layout loads, this creates the window when needed and applies the saved position
        /// and size. Dock state is restored whether or not the layout loaded.
        /// </summary>
        private void RestoreLayout(XmlNode xmlNode)
        {
            WindowInfo info = new WindowInfo("Window");
            if (info.LoadLayout(xmlNode) != null)
            {
                if (ms_window == null)
                {
                    CreateWindow();
                }

                ms_window.Left = info.left;
                ms_window.Top = info.top;
                ms_window.Width = info.width;
                ms_window.Height = info.height;
            }

            m_ide.RestoreDockState(ms_window);
        }

        /// <summary>
        /// Does nothing until the window exists, and rebuilds only when m_redraw is set. For
        /// example, {a.gml: 2 labels, b.gml: empty} gives two rows, and b.gml is dropped from the
        /// dictionary.
        /// </summary>
        private void ProcessErrors(TimeSpan _dt)
        {
            if (ms_window == null)
            {
                return;
            }

            // Takes m_errorDictionary and then m_errors, the same order as ParserError calling
            // ParseError. Keeping one order avoids the two threads waiting on each other's lock.
            lock (m_errorDictionary)
            {
                if (m_redraw)
                {
                    lock (m_errors)
                    {
                        // Every row is removed and rebuilt from the dictionary, so rows follow the
                        // dictionary's enumeration order.
                        m_errors.RemoveAllListItems(false);
                        List<string> keysToRemove = new List<string>();
                        foreach (var error in m_errorDictionary)
                        {
                            var rows = error.Value;
                            foreach (var row in rows)
                            {
                                Label label = row as Label;
                                var panel = m_errors.AddRow(new GUIBase[] { row }, new GridLayout[] {new GridLayout(100f, eGridLayoutMode.Ratio, false) });
                                // The label is captured for each row, so a double-click opens the
                                // SearchReplace result stored in that row's label Tag.
                                panel.OnMouseLeftDoubleClick += (float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons) => {
                                    SolbeTec.Utils.SearchReplace.Open(label?.Tag as SolbeTec.Utils.SearchReplace.Result);
                                };
                            }

                            if (rows.Count == 0)
                            {
                                keysToRemove.Add(error.Key);
                            }
                        }


                        // Empty keys are removed after the loop because a Dictionary cannot be
                        // changed while it is being enumerated.
                        foreach (var key in keysToRemove)
                        {
                            m_errorDictionary.Remove(key);
                        }

                        // Adds one localised "no errors" row when no file has any entries left.
                        if (m_errorDictionary.Count == 0)
                        {
                            Label noErrors = new Label();
                            noErrors.LocalisationCaption = "SyntaxErrors_NoErrors";
                            this.UpdateLabelFont(noErrors);
                            m_errors.AddRow(new GUIBase[] { noErrors }, new GridLayout[] { new GridLayout(100.0f, eGridLayoutMode.Ratio, false) });
                        }
                        m_errors.UpdateRowColouring();
                    }

                    // Reset while still holding the dictionary lock. A report that sets m_redraw
                    // under the same lock therefore triggers the next rebuild rather than being
                    // lost.
                    m_redraw = false;
                }
            }
        }

        /// <summary>
        /// Removes the old path's labels and reports each stored Result again under the new path
        /// through ParserError, which also sets m_redraw. Line and column get +1 back, as in
        /// SyntaxErrors_OnLanguageChanged, before re-entering ParserError. A path with no entry
        /// yields an empty list, so nothing is reported.
        /// </summary>
        public void DocumentPathUpdated(string _previousFile, string _newFile)
        {
            List<Label> errors;
            var prevPath = CommonErrorParsing.StripProjectPath(_previousFile);
            lock (m_errorDictionary)
            {
                if (!m_errorDictionary.TryGetValue(prevPath, out errors))
                {
                    errors = new List<Label>();
                }

                m_errorDictionary.Remove(prevPath);
            }

            // Runs outside the lock because ParserError takes the dictionary lock itself.
            foreach (var error in errors)
            {
                var result = error.Tag as SolbeTec.Utils.SearchReplace.Result;
                ParserError(_newFile, result.resource?.name, result.lineNum + 1, result.charNum + 1, result.context, result.args, result.DnDHash, result.DnDName);
            }
        }

        /// <summary>
        /// Drops the entries for every script file linked to the removed resource. Backslashes are
        /// turned into forward slashes before each key is removed.
        /// </summary>
        public void ResourceRemoved(ResourceBase _resourceId)
        {
            IDEResourceAdapter transformer = _resourceId?.adapter<IDEResourceAdapter>();
            if (transformer != null)
            {
                List<string> scriptFiles = transformer.GetAssociatedScriptFiles();
                if (scriptFiles != null && scriptFiles.Count > 0)
                {
                    lock (m_errorDictionary)
                    {
                        foreach (string scriptFile in scriptFiles)
                        {
                            string text = scriptFile.Replace("\\", "/");
                            m_errorDictionary.Remove(text);
                        }
                    }
                    m_redraw = true;
                }
            }
        }

        #region Plugin Functions
        /// <summary>
        /// Strips the project path, builds a Result, and ignores reports for which ParseSyntaxError
        /// returns null. Otherwise it appends the new label to that file's list. Any exception is
        /// logged to the developer log and not rethrown.
        /// </summary>
        [Function("yy_parse_syntax_error", "syntax_error", "Syntax Error with Current File", "function")]
        public void ParserError(string _filename, string _resName, int _line, int _column, string _message, string[] _args, string _dndHash, string _dndName)
        {
            try
            {
                _filename = CommonErrorParsing.StripProjectPath(_filename);

                SolbeTec.Utils.SearchReplace.Result result = CommonErrorParsing.ParseSyntaxError(_filename, _resName, _line, _column, _message, _args);
                if (result == null)
                {
                    return;
                }
                result.DnDHash = _dndHash;
                result.DnDName = _dndName;

                lock (m_errorDictionary)
                {
                    List<Label> errors;
                    if (!m_errorDictionary.TryGetValue(_filename, out errors))
                    {
                        errors = new List<Label>();
                    }

                    errors.AddRange(ParseError(result));
                    // Needed when the list was just created; for an existing key it stores the
                    // same list again.
                    m_errorDictionary[_filename] = errors;
                    m_redraw = true;
                }
            }
            catch (Exception e)
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Developer, "ParserError exception:{0}", e.Message);
            }
        }
        /// <summary>
        /// Uses the same per-file list and label format as ParserError but has no try/catch, so
        /// exceptions reach the caller.
        /// </summary>
        [Function("yy_parse_syntax_warning", "syntax_warning", "Syntax Warning with Current File", "function")]
        public void ParserWarning(string _filename, string _resName, int _line, int _column, string _message, string[] _args, string _dndHash, string _dndName)
        {
            _filename = CommonErrorParsing.StripProjectPath(_filename);


            SolbeTec.Utils.SearchReplace.Result result = CommonErrorParsing.ParseSyntaxError(_filename, _resName, _line, _column, _message, _args);
            if (result == null)
            {
                return;
            }

            result.DnDHash = _dndHash;
            result.DnDName = _dndName;

            lock (m_errorDictionary)
            {
                List<Label> errors;
                if (!m_errorDictionary.TryGetValue(_filename, out errors))
                {
                    errors = new List<Label>();
                }

                errors.AddRange(ParseError(result));
                m_errorDictionary[_filename] = errors;
                m_redraw = true;
            }
        }

        /// <summary>
        /// Builds one borderless label per Result. The Tag keeps the Result for double-click,
        /// language refresh and path updates.
        /// </summary>
        public List<Label> ParseError(SolbeTec.Utils.SearchReplace.Result _result)
        {
            List<Label> errors = new List<Label>();

            lock (m_errors)
            {
                // Add the resource name
                Label error = new Label(_result.name);
                // Set the style WITHOUT the border, simply so we can make things prettier by having multi-colours
                error.StyleName = "basic_label";

                error.Tag = _result;
                UpdateErrorCaption(error, _result);
                UpdateLabelFont(error);

                errors.Add(error);
            }

            return errors;
        }

        /// <summary>
        /// Localises the context key, fills in any args, and wraps the text in the visual-code
        /// message when DnDHash is set. It then formats the result through "SyntaxError_Info". Line
        /// and column are stored zero-based, so lineNum 4 and charNum 0 show as 5 and 1. A null
        /// result leaves the caption unchanged.
        /// </summary>
        public void UpdateErrorCaption(Label _error, SolbeTec.Utils.SearchReplace.Result _result)
        {
            if (_result != null)
            {
                string textReplacement = Language.GetString(_result.context);
                if (_result.args != null)
                    textReplacement = string.Format(textReplacement, _result.args);

                if (!string.IsNullOrEmpty(_result.DnDHash))
                    textReplacement = Language.GetString("ParserError_GMLVisual", textReplacement, SolbeTec.DnD.DnDManager.GetLocalisedDisplayName(_result.DnDName));

                _error.Caption = string.Format(Language.GetString("SyntaxError_Info"), _result.name, _result.lineNum + 1, _result.charNum + 1, textReplacement);
            }
        }

        /// <summary>
        /// Empties the list for one script but keeps its key until the next rebuild. Redraw is
        /// requested only if the key exists.
        /// </summary>
        [Function("yy_clear_syntax_errors", "clear_syntax_errors", "Clear Syntax Errors", "function")]
        public void Clear(string _script)
        {
            _script = CommonErrorParsing.StripProjectPath(_script);

            lock (m_errorDictionary)
            {
                List<Label> errors;
                if (m_errorDictionary.TryGetValue(_script, out errors))
                {
                    errors.Clear();
                    m_errorDictionary[_script] = errors;
                    m_redraw = true;
                }
            }
        }

        /// <summary>
        /// Empties every list; ProcessErrors removes the keys and shows the "no errors" row on the
        /// next tick.
        /// </summary>
        [Function("yy_clear_all_syntax_errors", "clear_all_syntax_errors", "Clear Syntax Errors", "function")]
        public void ClearAll()
        {
            lock (m_errorDictionary)
            {
                foreach (var error in m_errorDictionary)
                {
                    error.Value.Clear();
                }
            }
            m_redraw = true;
        }

        /// <summary>
        /// Closing the project deactivates the module the same way closing the window does.
        /// </summary>
        [Function("close_syntax_errors", "close_project_layout", "Close the syntax errors window", "function")]
        public void OnCloseProject()
        {
            Shutdown();
        }
        #endregion
        /// <summary>
        /// Rebuilds each stored Result with the new language and re-captions its label in place, so
        /// no redraw is needed. The Tag keeps the old Result; the fresh one is used only for the
        /// caption.
        /// </summary>
        protected void SyntaxErrors_OnLanguageChanged(string _language)
        {
            if (ms_window != null)
            {
                lock (m_errorDictionary)
                {
                    foreach (var error in m_errorDictionary)
                    {
                        foreach (Label label in error.Value)
                        {
                            SolbeTec.Utils.SearchReplace.Result result = label.Tag as SolbeTec.Utils.SearchReplace.Result;
                            if (result != null)
                            {
                                SolbeTec.Utils.SearchReplace.Result fresh = CommonErrorParsing.ParseSyntaxError(result.script, result.resource?.name, result.lineNum + 1, result.charNum + 1, result.context, result.args);
                                fresh.DnDHash = result.DnDHash;
                                fresh.DnDName = result.DnDName;
                                UpdateErrorCaption(label, fresh);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by window destruction and project close; deactivation goes through the plugin
        /// manager.
        /// </summary>
        public void Shutdown()
        {
            PluginManager.DeactivateModule(this.GetType(), this);
        }

        /// <summary>
        /// Follows the dispose pattern: managed cleanup runs here, and the finalizer is then
        /// suppressed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {

                // Only the active instance clears the statics. A duplicate deactivated in
                // Initialise has Instance != this, so it leaves the shared window alone.
                if (disposing && Instance == this)
                {
                    Instance = null;

                    DocumentHelper.OnDocumentPathUpdated -= DocumentPathUpdated;
                    if (ProjectManager.Current != null)
                    {
                        ProjectManager.Current.OnResourceRemoved -= ResourceRemoved;
                    }
                    Language.OnChange -= SyntaxErrors_OnLanguageChanged;
                    SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange -= OnPreferencesChanged;

                    if (ms_window != null)
                    {
                        // Handlers are detached before Close, so any destroy notification from
                        // closing does not call Shutdown again.
                        WindowManager.OnPreProcess -= ProcessErrors;
                        ms_window.OnDestroyed -= OnWindowDestroyed;
                        ms_window.Close();
                        ms_window = null;
                    }

                }

                this.disposed = true;

            }
        }
        /// <summary>
        /// Passes false, so no static state or event subscriptions are touched during finalization.
        /// </summary>
        ~SyntaxErrorsModule()
        {
            this.Dispose(false);
        }

    }
}
