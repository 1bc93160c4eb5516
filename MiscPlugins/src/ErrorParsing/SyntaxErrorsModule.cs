/*
 * Collects compiler syntax errors and warnings per source file and shows them as rows in a list
 * window docked in the bottom "Diagnostics" tab. Errors arrive through the ParserError and
 * ParserWarning plugin functions and are stored as labels in a dictionary keyed by
 * project-relative path. Clear, ClearAll, document renames and resource removals change that
 * dictionary and set a redraw flag. The window manager's per-frame pre-process hook then rebuilds
 * the list from the dictionary. Only one instance is active, held in the static Instance. A later
 * Initialise call only focuses the existing window and deactivates itself, and Dispose unhooks
 * every event the active instance registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using CorePlugins.Attributes;
using System.Xml;
using SolbeTec.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using FendaRen.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.User.UserPrefs;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using SolbeTec.DnD;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;

namespace SolbeTec.Plugins.MiscPlugins.ErrorParsing
{
    [global::CorePlugins.Attributes.Module("Syntax Errors", "Deals with syntax errors")]
    internal class SyntaxErrorsModule : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
    {
        #region Members

        /// <summary>
        /// Set by the first Initialise that gets past the duplicate checks, and cleared in Dispose
        /// only by that same instance, so IsActive reports whether a live module owns the window.
        /// </summary>
        public static SyntaxErrorsModule Instance = null;

        /// <summary>
        /// Guards the list box rows and label creation. The dictionary is locked separately on
        /// itself, and every path that takes both locks takes the dictionary first and errorLock
        /// second.
        /// </summary>
        private object errorLock = new object();
        private ModulePackage m_ide;
        private bool disposed = false;

        private TableListBox m_errors;
        /// <summary>
        /// Static, so a second module instance can find the window the first one created and focus
        /// it instead of building another.
        /// </summary>
        private static Window ms_window;

        /// <summary>
        /// Starts true so the first pre-process tick fills the window, showing the "no errors" row
        /// when the dictionary is empty.
        /// </summary>
        private bool m_redraw = true;
        /// <summary>
        /// Keys are paths after StripProjectPath, and ResourceRemoved expects them with forward
        /// slashes. Each label's Tag holds the SearchReplace.Result it was built from, which
        /// renames, language updates and double-clicks read back.
        /// </summary>
        private Dictionary<string, List<Label>> m_errorDictionary = new Dictionary<string, List<Label>>();
        /// <summary>
        /// Static and replaced wholesale on Initialise and whenever the text-style preference
        /// changes; UpdateLabelFont reads it each time it runs.
        /// </summary>
        private static OutputWindowSettings Settings = new OutputWindowSettings();

        private ContextMenu m_ContextMenu;
        public const string CMD_COPY = "syntaxerror_copy";
        public const string CMD_SELECTALL = "syntaxerror_selectall";
        /// <summary>
        /// Preference key bound to OutputWindowSettings.TextSettings; OnPreferencesChanged looks
        /// for it inside each changed key.
        /// </summary>
        private const string TextSettingsPref = "cloud.General Settings.Output Windows.Syntax Errors";
        #endregion
        #region IProvideIDE impl

        /// <summary>
        /// IProvideIDE implementation.
        /// </summary>
        public ModulePackage Package
        {
            get { return m_ide; }
        }

        #endregion
        #region Control & Preferences

        public static bool IsActive => Instance != null;


        /// <summary>
        /// Using the display font from the preferences, update the given label
        /// </summary>
        void UpdateLabelFont(Label _label)
        {
            // An aa value of exactly 1 gives monochrome anti-aliasing and any other value gives
            // normal. Only italic and bold map to flags, so every other style renders without
            // style flags.
            eAntiAliasMode aaMode = 1 == Settings.TextSettings.aa ? eAntiAliasMode.Mono : eAntiAliasMode.Normal;
            eFontStyleFlags flags = eFontStyleFlags.None;
            if (Settings.TextSettings.style == eFontStyle.italic)
            {
                flags = eFontStyleFlags.Italic;
            }
            else if (Settings.TextSettings.style == eFontStyle.bold)
            {
                flags = eFontStyleFlags.Bold;
            }
            _label.SetFont(Settings.TextSettings.name, Settings.TextSettings.size, aaMode, flags, null, true);
            _label.ContentColour = Settings.TextSettings.colour;
        }

        /// <summary>
        /// Register the preferences so they can be used in the IDE
        /// </summary>
        public static void InitialisePreferences()
        {
            PreferencesManager.Register(typeof(OutputWindowSettings));
        }
        #endregion
        #region Window Init

        /// <summary>
        /// Initialisation of the window.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // When the newer text editor panel is enabled, diagnostics are shown through the
            // "show_diagnostics" command instead, and this module deactivates itself without
            // creating anything.
            if (TextEditorPanel.IsEnabled)
            {
                Command.execute("show_diagnostics");
                PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                return;
            }
            // A module is already active, so this instance only acts on the existing window and
            // then deactivates itself without touching Instance or any event hooks.
            if (Instance != null)
            {
                if (ms_window != null)
                {
                    bool setFocus = false;
                    if (_ide.Params != null && _ide.Params.Length > 0)
                    {
                        // Params[0] is a command string here, whereas on a first activation the
                        // same slot may carry an XmlNode with saved layout.
                        string cmd = _ide.Params[0] as string;
                        if (!string.IsNullOrEmpty(cmd) && string.Equals(cmd, "set_focus", StringComparison.OrdinalIgnoreCase))
                        {
                            setFocus = true;
                        }
                    }
                    if (setFocus)
                    {
                        _ide.WindowManager.SetFocus(ms_window, true, false);
                    }
                    else if (PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowSyntaxWindow", false))
                    {
                        _ide.WindowManager.BringWindowToFront(ms_window);        // Always at front when loaded
                    }
                }
                PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                return;
            }

            // Instance is claimed before anything else so that re-entrant activations take the
            // duplicate path above.
            Instance = this;
            Settings = PreferencesManager.Get<OutputWindowSettings>();
            PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);
            m_ide = _ide;

            // Restore layout information if available (from xml node param)
            //
            if (_ide.Params != null && _ide.Params.Length > 0)
            {
                // When RestoreLayout creates the window itself, the docking block below is skipped
                // because ms_window is already set, and placement comes from the restored dock
                // state instead.
                XmlNode nodeLayout = _ide.Params[0] as XmlNode;
                if (nodeLayout != null)
                {
                    this.RestoreLayout(nodeLayout);
                }
            }

            // Create a window if we haven't got one
            if (ms_window == null)
            {
                CreateWindow();

                // Reuses an existing "Diagnostics" tab by renaming it to this window's localised
                // title, or creates the tab when FindDockTab returns -1.
                IDockContainer dock = m_ide.WindowManager.GetDock(eDockContainerType.eBottom);
                int tab = dock.FindDockTab("Diagnostics");
                if (tab == -1)
                {
                    tab = dock.CreateTab(ms_window.LocaliseTitle, "Diagnostics");
                }
                else
                {
                    dock.RenameDockTab(tab, ms_window.LocaliseTitle);
                }

                dock.DockGadget(ms_window, tab);
            }

            // Register keyboard shortcuts
            m_shortcuts = AddShortcuts();

            // ProcessErrors runs every frame but does real work only when m_redraw is set, so
            // producers on other threads just edit the dictionary and flag a rebuild.
            WindowManager.OnPreProcess.DoEveryTime(this.ProcessErrors);
            Language.OnLanguageUpdated.DoEveryTime(this.SyntaxErrors_OnLanguageUpdated);
        }

        /// <summary>
        /// Reloads the settings and re-applies the font to every label found in every row. The
        /// break leaves the change loop after the first matching key, so one batch of changes
        /// restyles the rows at most once.
        /// </summary>
        private void OnPreferencesChanged(List<string> _changes)
        {
            foreach(string change in _changes)
            {
                if(change.Contains(TextSettingsPref))
                {
                    Settings = PreferencesManager.Get<OutputWindowSettings>();
                    lock (errorLock)
                    {
                        foreach (GUIBase errRow in m_errors.Items)
                        {
                            List<GUIBase> labelGadgets = new List<GUIBase>();
                            errRow.FindGadgets(typeof(Label), labelGadgets, true, false, false);
                            foreach (var label in labelGadgets)
                            {
                                UpdateLabelFont(label as Label); 
                            }
                        }
                        break;
                    }
                }
            }
        }

        private void CreateWindow()
        {
            // Takes the first gadget of the "OutputPanel" layout. If it is not a Window the module
            // deactivates itself, and the rest of setup does not run.
            ms_window = m_ide.WindowManager.CreateLayout("OutputPanel")[0] as Window;
            if (ms_window == null)
            {
                // Failed to create the window
                PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                return;
            }
            ms_window.LocaliseTitle = "SyntaxErrors";
            m_errors = new TableListBox();
            m_errors.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.None;
            // Multi-select lets Copy gather several error lines at once.
            m_errors.MultiSelect = true;
            ms_window.AddChildGadget(m_errors, true);

            m_ide.WindowManager.AddWindow(ms_window);

            ms_window.OnDestroyed.DoEveryTime(this.OnWindowDestroyed);
            // The window's geometry is written through SaveLayout when the project layout is
            // saved, under the "show_syntax_errors" name.
            ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "show_syntax_errors");

            DocumentHelper.OnDocumentPathUpdated.DoEveryTime(this.DocumentPathUpdated);

            // With no project open yet, the resource-removed handler is attached once, after the
            // next project load.
            if (ProjectManager.Current != null)
            {
                ProjectManager.Current.OnResourceRemoved += ResourceRemoved;
            }
            else
            {
                IDE.OnProjectLoaded.DoOnce(() =>
                {
                    if (ProjectManager.Current != null)
                    {
                        ProjectManager.Current.OnResourceRemoved += ResourceRemoved;
                    }
                });
            }

            // Both entries throw their command to the owner, and the command strings match the
            // PluginFunction names on CopySelectedNodes and SelectAllSelectedNodes. The hotkey
            // names are display text only, and a missing hotkey leaves them null.
            m_ContextMenu = new ContextMenu();
            Button copyButton = m_ContextMenu.AddLocalisedEntry("TextEditor_Copy", null, KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Copy")?.Name, null) as Button;
            copyButton.ThrowCommandToOwner = true;
            copyButton.ClickCommand = CMD_COPY;
            Button selectButton = m_ContextMenu.AddLocalisedEntry("TextEditor_SelectAll", null, KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Select All")?.Name, null) as Button;
            selectButton.ThrowCommandToOwner = true;
            selectButton.ClickCommand = CMD_SELECTALL;

            m_errors.ContextMenu = m_ContextMenu;

            // Asks the code definitions, when they exist, to rebuild references, which can produce
            // fresh errors for the window.
            TextEditorManager.CodeDef?.RequestBuildReferences();
        }

        #endregion
        #region shortcuts

        /// <summary>
        /// Shortcuts this module registered, or null once Shutdown has unregistered them.
        /// </summary>
        private KeyboardShortcuts.Shortcut[] m_shortcuts = null;

        /// <summary>
        /// Registers keyboard shortcuts used by this module.
        /// </summary>
        /// <returns>A list of all keyboard shortcuts that were registered.</returns>
        private KeyboardShortcuts.Shortcut[] AddShortcuts()
        {
            // CreateShortcut returns null for a missing hotkey, and RemoveAll drops those nulls,
            // so the array holds only shortcuts that were actually registered.
            List<KeyboardShortcuts.Shortcut> shortcuts = new List<KeyboardShortcuts.Shortcut>
            {
                CreateShortcut(KeyboardShortcutManager.GetHotkeyByName("Copy"), CopySelectedNodes, "Copy")
            };
            shortcuts.Add(CreateShortcut(KeyboardShortcutManager.GetHotkeyByName("Select All"), SelectAllSelectedNodes, "Select All"));
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// Removes keyboard shortcuts that were previously added for this module.
        /// </summary>
        /// <param name="shortcuts">The shortcuts to remove - these should only be shortcuts that were added for this module already.</param>
        private void RemoveShortcuts(KeyboardShortcuts.Shortcut[] shortcuts)
        {
            // A null array means nothing was registered, or it was already removed.
            if (shortcuts == null)
            {
                return;
            }
            foreach (KeyboardShortcuts.Shortcut current in shortcuts)
            {
                // A failed unregister is logged and the loop goes on with the remaining shortcuts.
                if (!KeyboardShortcutManager.UnregisterShortcut(current))
                {
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from SyntaxErrorsModule");
                }
            }
        }

        [PluginFunction(CMD_COPY, "", "Copy all selected nodes", "command", null)]
        public void CopySelectedNodes()
        {
            // Assumes each selected row's first child's first child is the error label, as built
            // in ProcessErrors. Captions are joined with a trailing newline each, so two rows "A"
            // and "B" give "A\nB\n".
            string text = "";
            foreach (GUIBase node in m_errors.GadgetSelections)
            {
                text += (node.Gadgets[0].Gadgets[0] as Label).Caption + "\n";
            }
            SystemClipboard.SetText(text);
        }

        [PluginFunction(CMD_SELECTALL, "", "Select allnodes", "command", null)]
        public void SelectAllSelectedNodes()
        {
            // Only rows not already in the selection are passed to SelectListItem, so existing
            // selections are left as they are.
            for (int i = 0; i < m_errors.ItemCount; i++)
            {
                if (!m_errors.GadgetSelections.Contains(m_errors.Items[i]))
                {
                    m_errors.SelectListItem(i);
                }
            }
        }
        #endregion

        #region callbacks

        /// <summary>
        /// Closing the window by any means shuts the module down.
        /// </summary>
        private void OnWindowDestroyed(GUIBase _g)
        {
            Shutdown();
        }

        private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Captures the shared window's current geometry into the layout element.
            WindowInfo winfo = new WindowInfo(ms_window);
            winfo.SaveLayout(_xmlDoc, _layoutNode);
        }

        /// <summary>
        /// Restores the layout of the window using XML information
        /// </summary>
        private void RestoreLayout(XmlNode xmlNode)
        {
            // restore the shape & size
            WindowInfo winfo = new WindowInfo("Window");
            // Geometry is applied only when the XML loads. The window is created on demand here,
            // before Initialise reaches its own creation step.
            if (winfo.LoadLayout(xmlNode) != null)
            {
                if (ms_window == null)
                {
                    this.CreateWindow();
                }

                ms_window.Left = winfo.left;
                ms_window.Top = winfo.top;
                ms_window.Width = winfo.width;
                ms_window.Height = winfo.height;
            }

            // restore any dock state
            m_ide.RestoreDockState(ms_window);
        }


        /// <summary>
        /// Add/remove errors from the window
        /// </summary>
        private void ProcessErrors(TimeSpan _dt)
        {
            // Nothing is drawn until the window exists, and m_redraw stays set so the rebuild
            // happens once it does.
            if (ms_window == null)
            {
                return;
            }

            // The lock order is dictionary then errorLock, the same order ParserError follows when
            // it calls ParseError while holding the dictionary.
            lock (m_errorDictionary)
            {
                if (m_redraw == true)
                {
                    lock (errorLock)
                    {
                        // A full rebuild: every row is removed, and each stored label is added
                        // back as a single 100-pixel cell.
                        m_errors.RemoveAllListItems();
                        List<string> removeParseErrors = new List<string>();
                        foreach (var parseErrorPair in m_errorDictionary)
                        {
                            List<Label> errorList = parseErrorPair.Value;
                            foreach (Label row in errorList)
                            {
                                GUIBase errorElement = m_errors.AddRow(new GUIBase[] { row }, new GridLayout[] { new GridLayout(100f, eGridLayoutMode.Pixel, false) });
                                // The handler captures the label of this iteration, so
                                // double-clicking a row opens the location stored in its own Tag.
                                errorElement.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _mousex, float _mousey, eMouseButtons _buttons)
                                {
                                    SearchReplace.Open(row.Tag as SearchReplace.Result);
                                });
                            }
                            if (errorList.Count == 0)
                            {
                                // Lists left empty by Clear or ClearAll are deleted here, after
                                // enumeration, because the dictionary cannot be changed inside its
                                // own foreach.
                                removeParseErrors.Add(parseErrorPair.Key);
                            }
                        }
                        foreach (var rem in removeParseErrors)
                        {
                            m_errorDictionary.Remove(rem);
                        }

                        // With no files left, a single localised "no errors" row is shown instead
                        // of an empty list.
                        if (m_errorDictionary.Count == 0)
                        {
                            Label notifyLabel = new Label() { LocalisationCaption = "SyntaxErrors_NoErrors" };
                            UpdateLabelFont(notifyLabel);

                            m_errors.AddRow(new GUIBase[] { notifyLabel }, new GridLayout[] { new GridLayout(100f, eGridLayoutMode.Pixel, false) });
                        }
                        m_errors.UpdateRowColouring();
                    }

                    m_redraw = false;
                }
            }
        }

        /// <summary>
        /// Move the errors of a renamed document to its new path
        /// </summary>
        public void DocumentPathUpdated(string _previousFile, string _newFile)
        {
            // Looks up the old path after the same stripping used on insert. A path with no errors
            // yields an empty list and changes nothing else.
            string pathKey = CommonErrorParsing.StripProjectPath(_previousFile);
            List<Label> errorList;
            lock (m_errorDictionary)
            {
                if (!m_errorDictionary.TryGetValue(pathKey, out errorList))
                {
                    errorList = new List<Label>();
                }
                // The old key is removed under the lock, and the re-adds below run after it is
                // released because ParserError takes the same lock.
                m_errorDictionary.Remove(pathKey);
            }
            foreach (var label in errorList)
            {
                var result = label.Tag as SearchReplace.Result;
                // Stored line and character numbers are shown plus one in captions, so one is
                // added back before re-parsing. Each error is filed again under the new path,
                // which ParserError strips itself.
                ParserError(_newFile, result.resource?.name, result.lineNum + 1, result.charNum + 1, result.context, result.args, result.DnDHash, result.DnDName);
            }
        }
        public void ResourceRemoved(Resources.ResourceBase _resourceId)
        {
            // Only resources with an IDE adapter that lists associated script files can drop
            // errors.
            var adapterise = _resourceId?.adapter<IDEResourceAdapter>();
            if (adapterise != null)
            {
                var scripts = adapterise.GetAssociatedScriptFiles();
                if (scripts != null && scripts.Count > 0)
                {
                    lock (m_errorDictionary)
                    {
                        foreach (var script in scripts)
                        {
                            // Backslashes become forward slashes to match the dictionary keys
                            // before removal.
                            string path = script.Replace("\\", "/");
                            m_errorDictionary.Remove(path);
                        }
                    }
                    m_redraw = true;
                }
            }
        }

        /// <summary>
        /// Add new errors to the window
        /// </summary>
        [PluginFunction("yy_parse_syntax_error", "syntax_error", "Syntax Error with Current File", "function", null)]
        public void ParserError(string _filename, string _resName, int _line, int _column, string _message, string[] _args, string _dndHash, string _dndName)
        {
            // Any exception from parsing or storing is logged as critical and swallowed, so a bad
            // error report never reaches the caller.
            try
            {
                _filename = CommonErrorParsing.StripProjectPath(_filename);
                SearchReplace.Result newResult = CommonErrorParsing.ParseSyntaxError(_filename, _resName, _line, _column, _message, _args);
                // ParseSyntaxError may reject the input, and then nothing is stored or redrawn.
                if (newResult == null)
                {
                    return;
                }

                newResult.DnDHash = _dndHash;
                newResult.DnDName = _dndName;
                lock (m_errorDictionary)
                {
                    if (!m_errorDictionary.TryGetValue(_filename, out List<Label> errorList))
                    {
                        errorList = new List<Label>();
                    }
                    errorList.AddRange(ParseError(newResult));
                    // Appends to the file's existing errors, so repeated reports accumulate until
                    // Clear or ClearAll empties that list.
                    m_errorDictionary[_filename] = errorList;

                    m_redraw = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.Critical, "ParserError exception:{0}", ex.Message);

            }
        }

        [PluginFunction("yy_parse_syntax_warning", "syntax_warning", "Syntax Warning with Current File", "function", null)]
        public void ParserWarning(string _filename, string _resName, int _line, int _column, string _message, string[] _args, string _dndHash, string _dndName)
        {
            // Follows the same path as ParserError, so warnings land in the same per-file list and
            // display the same way.
            _filename = CommonErrorParsing.StripProjectPath(_filename);
            SearchReplace.Result newResult = CommonErrorParsing.ParseSyntaxError(_filename, _resName, _line, _column, _message, _args);
            if (newResult == null)
            {
                return;
            }

            newResult.DnDHash = _dndHash;

            newResult.DnDName = _dndName;
            lock (m_errorDictionary)
            {
                if (!m_errorDictionary.TryGetValue(_filename, out List<Label> errorList))
                {
                    errorList = new List<Label>();
                }
                errorList.AddRange(ParseError(newResult));
                m_errorDictionary[_filename] = errorList;
                m_redraw = true;
            }
        }

        /// <summary>
        /// Always returns exactly one label for the result, built under errorLock, with the result
        /// kept in Tag for later caption refreshes, renames and double-click navigation.
        /// </summary>
        public List<Label> ParseError(SearchReplace.Result _result)
        {
            List<Label> result = new List<Label>();
            lock (errorLock)
            {
                Label error = new Label(_result.name) { StyleName = "basic_label" };
                error.Tag = _result;
                UpdateErrorCaption(error, _result);
                UpdateLabelFont(error);
                result.Add(error);
            }
            return result;
        }

        /// <summary>
        /// The result's context is a language key, and args are formatted into its text. DnD errors
        /// are wrapped in a second localised string with the action's display name. The caption
        /// then shows name, one-based line and column, and message, so lineNum 9 and charNum 3
        /// display as 10 and 4. A null result leaves the caption unchanged.
        /// </summary>
        public void UpdateErrorCaption(Label _error, SearchReplace.Result _result)
        {
            if (_result != null)
            {
                string formatString = Language.GetString(_result.context);
                if (_result.args != null)
                {
                    formatString = string.Format(formatString, _result.args);
                }
                if (!string.IsNullOrEmpty(_result.DnDHash))
                {
                    formatString = Language.GetString("ParserError_GMLVisual", formatString, DnDManager.GetLocalisedDisplayName(_result.DnDName));
                }
                _error.Caption = string.Format(Language.GetString("SyntaxError_Info"), _result.name, _result.lineNum + 1, _result.charNum + 1,  formatString);
            }
        }

        /// <summary>
        /// Clear the error for the particular script
        /// </summary>
        [PluginFunction("yy_clear_syntax_errors", "clear_syntax_errors", "Clear Syntax Errors", "function", null)]
        public void Clear(string _script)
        {
            // Empties the list but keeps the key, and ProcessErrors deletes the empty entry on its
            // next rebuild. An unknown script leaves m_redraw untouched.
            _script = CommonErrorParsing.StripProjectPath(_script);
            lock (m_errorDictionary)
            {
                if(m_errorDictionary.TryGetValue(_script, out List<Label> errorList))
                {
                    errorList.Clear();
                    m_errorDictionary[_script] = errorList;
                    m_redraw = true;
                }
            }
        }

        /// <summary>
        /// Remove all the syntax errors
        /// </summary>
        [PluginFunction("yy_clear_all_syntax_errors", "clear_all_syntax_errors", "Clear Syntax Errors", "function", null)]
        public void ClearAll()
        {
            // Every list is emptied rather than removed, and the next rebuild drops all keys and
            // shows the "no errors" row.
            lock (m_errorDictionary)
            {
                foreach(var kv in m_errorDictionary)
                {
                    kv.Value.Clear();
                }
            }

            m_redraw = true;
        }

        [PluginFunction("close_syntax_errors", "close_project_layout", "Close the syntax errors window", "function", null)]
        public void OnCloseProject()
        {
            Shutdown();
        }

        protected void SyntaxErrors_OnLanguageUpdated()
        {
            if (ms_window == null)
            {
                return;
            }

            // Each stored result is parsed again from its raw fields so the message is
            // re-localised. Only the caption changes, while Tag keeps the original result.
            lock (m_errorDictionary)
            {
                foreach(var kv in m_errorDictionary)
                {
                    foreach (Label label in kv.Value)
                    {
                        var raw = label.Tag as SearchReplace.Result;
                        if (raw != null)
                        {
                            var result = CommonErrorParsing.ParseSyntaxError(raw.script,
                                raw.resource?.name, raw.lineNum + 1, raw.charNum + 1, raw.context, raw.args);
                            result.DnDHash = raw.DnDHash;
                            result.DnDName = raw.DnDName;

                            UpdateErrorCaption(label, result);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Undo all the GUI allocations we've made and stop providing ide
        /// </summary>
        public void Shutdown()
        {
            // Remove shortcuts
            this.RemoveShortcuts(m_shortcuts);
            // Clearing the field after unregistering means later Shutdown calls unregister
            // nothing.
            m_shortcuts = null;
            // Remove shortcuts
            this.RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            // Shutdown itself leaves the event hooks and window alone, and they are released in
            // Dispose.
            PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
        }

        public void Dispose()
        {
            // Standard dispose pattern; the finalizer is suppressed once managed cleanup has run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the instance held in Instance hooked the shared events and window, so
                // duplicate instances deactivated during Initialise release nothing here.
                if (disposing && ReferenceEquals(Instance, this))
                {
                    Instance = null;
                    DocumentHelper.OnDocumentPathUpdated.Remove(this.DocumentPathUpdated);
                    if (ProjectManager.Current != null)
                    {
                        ProjectManager.Current.OnResourceRemoved -= ResourceRemoved;
                    }

                    Language.OnLanguageUpdated.Remove(this.SyntaxErrors_OnLanguageUpdated);
                    PreferencesManager.OnChange.Remove(OnPreferencesChanged);

                    if (ms_window != null)
                    {
                        WindowManager.OnPreProcess.Remove(this.ProcessErrors);

                        // The destroyed handler is detached before Close so that closing the
                        // window does not re-enter Shutdown.
                        ms_window.OnDestroyed.Remove(this.OnWindowDestroyed);
                        ms_window.Close();
                        ms_window = null;
                    }
                }
                disposed = true;
            }
        }

        ~SyntaxErrorsModule()
        {
            // Passing false skips all event unhooking and window closing, which touch other
            // managed objects.
            Dispose(false);
        }


        #endregion
        #region preferences

        /// <summary>
        /// Backs the text-style preference. The Prefs attribute binds TextSettings to
        /// TextSettingsPref as a font preference, and the defaults are white text in the code
        /// editor's default font, style, size and anti-aliasing.
        /// </summary>
        private class OutputWindowSettings
        {
            [SolbeTec.Core.Utils.Preferences.Prefs(
                TextSettingsPref, "Default Output Window Text Style",
                "SyntaxErrorsTextSettings", ePrefType.font, new object[] { false })]
            public SolbeTec.TextEditor.Preferences.TextStyle TextSettings { get; set; }

            public OutputWindowSettings()
            {
                TextSettings = new TextEditor.Preferences.TextStyle(
                    Colour.White,
                    TextEditor.Preferences.CodeEditorColours.DefaultCodeFont,
                    TextEditor.Preferences.CodeEditorColours.DefaultCodeFontStyle,
                    TextEditor.Preferences.CodeEditorColours.DefaultCodeFontSize,
                    TextEditor.Preferences.CodeEditorColours.DefaultCodeFontAA
                    );
                // The default style is also registered with the style manager under
                // "syntax_errors_default".
                SolbeTec.GUI.Styles.StyleManager.Set(TextSettings, "syntax_errors_default");
            }
        }

        #endregion

        /// <summary>
        /// A missing hotkey or action is logged as critical and yields null, which AddShortcuts
        /// filters out. Otherwise the shortcut is bound to this module as its shortcut context and
        /// registered.
        /// </summary>
        private KeyboardShortcuts.Shortcut CreateShortcut(Hotkey hotkey, Action action, string hotkeyName)
        {
            if (hotkey == null)
            {
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(SyntaxErrorsModule)} - Hotkey not found");
                return null;
            }
            if (action == null)
            {
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(SyntaxErrorsModule)} - Action is required");
                return null;
            }

            ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }
    }
}
