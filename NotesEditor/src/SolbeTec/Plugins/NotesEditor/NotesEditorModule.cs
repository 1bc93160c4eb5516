/*
 * Opens notes in document editor windows and, after a project loads, shows chosen notes as
 * markdown tabs. Initialise reads Params in order: a resource list first, then an optional
 * containing window or search result, then an optional tab. It adds tabs only for notes not
 * already open, focuses the window used, and deactivates itself afterwards, except when the newer
 * code editor takes the request. OpenChainedEditor reuses or creates a window chain-linked to a
 * given window. OpenNotesInMarkdown collects notes flagged to open on load, plus any readme, and
 * opens them once the next layout pass finishes.
 */
using System;
using Core;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GUI;
using CorePlugins.Attributes;
using SolbeTec.GUI.Gadgets.Documents2;
using TextDocumentTabItem = SolbeTec.GUI.Gadgets.Documents.TextDocumentTabItem;
using SolbeTec.Utils;
using System.Linq;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.NotesEditor
{
    [global::CorePlugins.Attributes.Module("Notes", "Notes editor")]
    public class NotesEditorModule : IProvideIDE, IDisposable, IShortcutContext
    {
        #region Fields

        /// <summary>
        /// Package given to Initialise; its WindowManager is used by both Initialise and
        /// OpenChainedEditor.
        /// </summary>
        ModulePackage m_ide;

        /// <summary>
        /// Same command name as NotesMarkdownView's layout restore name, so saved layout entries
        /// reach NotesMarkdownView.RestoreLayout.
        /// </summary>
        private const string Command_RestoreMarkdownLayout = "NoteMarkdown_RestoreLayout";

        #endregion Fields

        #region Properties

        public ModulePackage Package
        {
            get { return m_ide; }
        }

        #endregion Properties

        #region Methods

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            // open tabs and notes views saved from previous session
            IReadOnlyList<ResourceBase> notes = null;

            // With no Params there is nothing to open, and control falls through to the
            // deactivation at the end.
            if (_ide.Params != null)
            {
                // Returns before the final DeactivateModule call, so in this mode the module stays
                // active.
                if (IDE.IsCodeEditor2Enabled)
                {
                    /* the notes editor is supplying info that the code editor doesn't know how to handle*/
                    if (_ide.Params[0] is IReadOnlyList<ResourceBase>)
                    {
                        // Params are forwarded unchanged, including any window or tab entries
                        // after the list.
                        Plugins.Command.execute("open_script_editor", _ide.Params);
                    }

                    /* code editor2 will take care of the tabs, no need to do anything else */
                    return;
                }

                // OSX 10.10 fails to resolve the ambiguity involved in the "as IReadOnlyList<GMScript>" cast, so use ResourceBase instead.
                notes = _ide.Params[0] as IReadOnlyList<ResourceBase>;
                // A first parameter that is not a resource list opens nothing; the module
                // deactivates and returns.
                if (notes == null)
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }

                // Params[1] may hold a Window for chaining or a SearchReplace.Result. The as cast
                // yields null for any other type, so both readers can share this slot.
                Window containingWindow = _ide.Params.Length > 1 ? _ide.Params[1] as Window : null;
                // Only the first resource is focused. It is null when the list is empty or its
                // first entry is not a GMNotes.
                GMNotes resourceToFocusOn = notes.Count > 0 ? notes[0] as GMNotes : null;
                TabItem tabToOpenIn = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;
                if (tabToOpenIn == null) {
                    // With no tab supplied, the window search starts from the currently active
                    // tab.
                    tabToOpenIn = _ide.WindowManager.ActiveTab;
                }

                DocumentWindow w = null;

                if (containingWindow != null) {
                    // a containing window is specified, so we're opening up a chain-linked code editor and need to open a tab for the requested script/shader in the chained editor or a new one
                    w = OpenChainedEditor(resourceToFocusOn, containingWindow);
                } else {
                    // no containing window specified, so just find a code editor and add a tab for the script, focusing on resourceToFocusOn

                    bool newlyCreatedWin;
                    // Several notes: all are added as tabs to one found or new editor window.
                    if (notes.Count > 1) {
                        w = DocumentWindow.FindOrCreateEditorWindow(out newlyCreatedWin, tabToOpenIn, false);

                        // A reused window may already show some of these notes. Each note's full
                        // notes path is matched against the open tabs' document files so that no
                        // note gets a second tab. A new window is empty, so the whole list is
                        // kept.
                        if (!newlyCreatedWin)
                        {
                            var tabs = w.GetTabList();
                            var missingNotes = new List<GMNotes>();
                            for (int i = 0; i < notes.Count; i++)
                            {
                                if (notes[i] as GMNotes != null)
                                {
                                    GMNotes script = notes[i] as GMNotes;
                                    var scriptFile = script.GetFullNotesPath();
                                    if (tabs.Find(tab => tab.Document.DocumentFile == scriptFile) == null)
                                    {
                                        missingNotes.Add(script);
                                    }
                                }
                            }
                            // From here on, notes holds only GMNotes entries that lacked a tab;
                            // other resource types are dropped.
                            notes = missingNotes;
                        }

                        foreach (var resource in notes)
                        {
                            GMNotes script = resource as GMNotes;
                            if (script != null)
                            {
                                w.AddNotesTab(script);
                            }
                        }

                    } else if (resourceToFocusOn != null) {
                        // Reuses an existing tab for the note and takes its parent window.
                        // Otherwise the note gets a new tab in a found or newly created editor
                        // window.
                        var tab = DocumentTabItem.FindDocumentTab(resourceToFocusOn, eDocumentType.None, false, null);
                        if (tab != null) {
                            w = tab.TabControlGadget.GetParentWindow() as DocumentWindow; // if a window was actually specified in w's args, use that instead
                        } else {
                            w = DocumentWindow.FindOrCreateEditorWindow(out newlyCreatedWin, tabToOpenIn, false);
                            tab = w.AddNotesTab(resourceToFocusOn);
                        }

                        tab.TabControlGadget.ActivateTab(tab);

                        /* Chunk to goto line */
                        var searchMatch = _ide.Params.Length > 1 ? _ide.Params[1] as SearchReplace.Result : null;
                        if (searchMatch != null) {
                            var textTab = (TabItem)tab as TextDocumentTabItem;
                            if (textTab != null) {
                                textTab.GetDocument().GotoPositionInEditor(searchMatch.matched, searchMatch.lineNum, searchMatch.charNum);
                            }
                        }
                        /* End chunk */
                    }
                }

                // w stays null when a single resource was not a GMNotes, or when OpenChainedEditor
                // received a null note; focus and panning are then skipped.
                if (w != null) {
                    m_ide.WindowManager.SetFocus(w, true, false);
                    m_ide.WindowManager.PanToGadget( w );
                }
            }

            // Reached on the no-Params path and after any normal open, so each such request ends
            // with the module deactivated.
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Looks through windows chain-linked from _chainLinkFrom for a tab already showing the
        /// note, then focuses that window and tab. Otherwise the note gets a new tab, either in the
        /// first linked document window when the tab-chained-scripts preference is on, or in a new
        /// window chained from _chainLinkFrom. A null note returns null without searching.
        /// </summary>
        DocumentWindow OpenChainedEditor(GMNotes _script, GUIBase _chainLinkFrom) {
            if (_script == null) {
                return null;
            }

            var scriptFile = _script.GetFullNotesPath();
            DocumentWindow newCodeEditorWindow = null;
            foreach (var chainLink in m_ide.WindowManager.GetChainLinksFrom(_chainLinkFrom)) {
                var codeWindow = chainLink as DocumentWindow;
                if (codeWindow != null) {
                    if (newCodeEditorWindow == null) {
                        // The first linked document window found is kept as the reuse candidate
                        // for the preference branch below.
                        newCodeEditorWindow = codeWindow;
                    }

                    foreach (var tab in codeWindow.GetTabList()) {
                        // Tabs are matched by full notes path, the same key Initialise uses.
                        if (tab.Document.DocumentFile == scriptFile) {
                            m_ide.WindowManager.SetFocus(codeWindow, true, false);
                            tab.TabControlGadget.ActivateTab(tab);
                            return codeWindow;
                        }
                    }
                }
            }

            // Reuse needs both the preference, which defaults to false, and at least one linked
            // document window. Otherwise a new window is created.
            if (PreferencesManager.Get<bool>("cloud.Text Editors.TabChainedScripts", false) == true && newCodeEditorWindow != null) {
                // open chained script in existing editor
                newCodeEditorWindow = newCodeEditorWindow;
            } else {
                // create new editor window and chain it
                var containingWorkspace = m_ide.WindowManager.FindContainingWorkspace(_chainLinkFrom);
                // rect is null when no containing workspace or tab panel is found; the new window
                // is then created without it.
                var rect = containingWorkspace != null && containingWorkspace.TabPanel != null ? containingWorkspace.TabPanel.AbsoluteContentRect : null;
                newCodeEditorWindow = new DocumentWindow((GUI.Gadgets.eWindowFlags)(eWindowFlags.AutoClose | eWindowFlags.AcceptsFocus | eWindowFlags.Splittable), rect);

                m_ide.WindowManager.AddChainLink(_chainLinkFrom, newCodeEditorWindow);
            }

            var tabItem = newCodeEditorWindow.AddNotesTab(_script);
            tabItem.TabControlGadget.ActivateTab(tabItem);
            return newCodeEditorWindow;
        }
        #endregion Methods

        #region Events

        /// <summary>
        /// Runs after each project load. Views are keyed by lowercase note name, so each name gets
        /// at most one view. Notes flagged shouldOpenOnLoad, and any note named readme, are
        /// included unless they were already opened on a first load. Opening is deferred until the
        /// next layout pass.
        /// </summary>
        public static void OpenNotesInMarkdown(IDE.ProjectLoadedMessage _projectLoadedMessage)
        {
            var markdownViews = new Dictionary<string, NotesMarkdownView>();

            // The fallback empty list makes a project with no notes skip the loop instead of
            // enumerating null.
            foreach (GMNotes note in ProjectManager.Current.GetResourcesByType<GMNotes>() ?? new List<ResourceBase>())
            {
                string noteName = note.name.ToLower();

                bool hasReadMe = noteName == "readme";
                if (note.shouldOpenOnLoad || hasReadMe)
                {
                    // OpenInMarkdown sets openedOnFirstLoad, so each note opens automatically only
                    // once. ContainsKey keeps the first note when names differ only in case; for
                    // example, ReadMe and README both map to readme.
                    if (!note.openedOnFirstLoad && !markdownViews.ContainsKey(noteName))
                    {
                        var markdownView = new NotesMarkdownView(note);
                        markdownViews[noteName] = markdownView;
                    }
                }
            }

            // Runs once after the next layout pass and uses the dictionary captured here.
            WindowManager.OnPostLayout.DoOnce(delegate
            {
                if (markdownViews.Count > 0)
                {
                    // The restore command is registered only when at least one view will open.
                    Command.add(new Action<XmlNode, object[]>(NotesMarkdownView.RestoreLayout), Command_RestoreMarkdownLayout, "", "restore document window layout", "function");

                    TabItem firstTab = null;

                    // readme opens first so that it can become the focused tab.
                    if (markdownViews.Keys.Contains("readme"))
                    {
                        markdownViews["readme"].OpenInMarkdown();
                        firstTab = markdownViews["readme"].Tab;
                    }

                    foreach (var item in markdownViews)
                    {
                        if (item.Key != "readme")
                        {
                            item.Value.OpenInMarkdown();

                            // Without a readme, focus goes to the first other note in dictionary
                            // enumeration order.
                            if (firstTab == null)
                            {
                                firstTab = item.Value.Tab;
                            }
                        }
                    }

                    // Saves the project so the openedOnFirstLoad flags and dirty marks set by
                    // OpenInMarkdown are written.
                    ProjectManager.Current.Save();

                    firstTab.ActivateTab();
                }
            });
        }

        #endregion Events

        #region IDisposable Support

        /**
	     * @function      Dispose
	     * @description   Implementation of IDisposable to get rid of resources we're managing.
	     *                This plugin should be single-instance so these get to run at application exit.
	     */
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return early. Disposal only sets this flag; nothing else is released.
            if (disposed)
                return;

            disposed = true;
        }
        ~NotesEditorModule()
        {
            // The finalizer passes false, which takes the same flag-only path.
            Dispose(false);
        }
        #endregion IDisposable Support
    }
}
