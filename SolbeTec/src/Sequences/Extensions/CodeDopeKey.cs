/*
 * Makes a code keyframe in a sequence dope sheet open its script for editing, either by double
 * click or from the context menu. EditCode reuses the window it opened earlier, or an already open
 * tab for the script, before it creates or finds an editor window and adds a script tab. For text
 * documents opened in that window, edits mark the key dirty and raise a "script" change on the
 * sequence. SaveEmbeddedScript writes the text out when the project saves or the tab closes.
 * Destroy closes any window the key still holds.
 */
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using FendaRen;
using SolbeTec.TextEditor;

namespace SolbeTec.Sequences.Extensions
{
    public class CodeDopeKey : SequenceDopeSheetKey
    {
        #region Constructor

        public
            CodeDopeKey
        (
            SequenceDopeSheet _dopesheet,
            GMBaseTrack _track,
            float _key,
            bool _stretch,
            float _length,
            IKeyframe _keyframe
        )
            : base(_dopesheet, _track, _key, _stretch, _length, _keyframe)
        {
        }

        #endregion

        #region Interface

        /// <summary>
        /// Clicking to open does the same as the context menu entry.
        /// </summary>
        protected override void
        OnClickToOpen
        ()
        {
            EditCode();
        }

        protected override bool
        InitContextMenu
        (
            ContextMenu _menu
        )
        {
            // Base entries are added first, so the edit entry is appended after them.
            base.InitContextMenu(_menu);
            _menu.AddLocalisedEntry("ContextMenu_EditCode", EditCode);
            return true;
        }

        void
        EditCode
        ()
        {
            // m_window is cleared when that window is destroyed, so a non-null value means it is
            // still open and is only brought forward.
            if (m_window != null)
            {
                // If the window exists, focus it
                m_dopesheet.WindowInterface.SetFocus(m_window, true, false);
                m_dopesheet.WindowInterface.PanToGadget(m_window);
                return;
            }

            // Only the first keyframe of this key is used. A null keyframe list, or one that is
            // not a CodeKeyframe, is logged as critical and nothing opens.
            CodeKeyframe keyframe = Keyframe?.First() as CodeKeyframe;
            if (keyframe == null)
            {
                Log.WriteLine(eLog.Critical, "Missing code track keyframe data");
                return;
            }

            if (keyframe.Id == null)
            {
                Log.WriteLine(eLog.Critical, "Code track keyframe: script id is empty");
                return;
            }

            string path = "";
            DocumentTabItem docTab;

            // There is an asset available, search for it and focus it if found
            if (keyframe.Id != null)
            {
                // If a document tab for this script is already open anywhere, it is focused and
                // panned to instead of opening a second copy.
                docTab = DocumentTabItem.FindDocumentTab(keyframe.Id);
            }
            else
            {
                path = keyframe.Id.GetHostedFilePath();
                docTab = DocumentTabItem.FindDocumentTab(path);
            }

            if (docTab != null)
            {
                m_dopesheet.WindowInterface.SetFocus(docTab, true, false);
                m_dopesheet.WindowInterface.PanToGadget(docTab);
            }
            else
            {
                bool created;
                // created reports whether a new window was made. Only a new window gets a title,
                // so an existing window keeps its own.
                DocumentWindow window = DocumentWindow.FindOrCreateEditorWindow(out created, m_dopesheet.
                    WindowInterface.CurrentWorkspace);
                if (created)
                {
                    window.Title = "CodeWindow_Title";
                }

                if (keyframe.Id != null)
                {
                    // An Id that is not a GMScript shows a warning. The dialog is kept in
                    // m_window, so a later EditCode focuses it and Destroy closes it.
                    GMScript script = keyframe.Id as GMScript;
                    if (script != null)
                    {
                        window.AddScriptTab(script);
                    }
                    else
                    {
                        m_window = MessageDialog.ShowWarning("CodeKey_ScriptDeletedTitle", "CodeKey_ScriptDeleted");
                        Log.WriteLine(eLog.Critical, "Code track keyframe: script doesn't exist");
                        return;
                    }
                }
                else
                {
                    // Opening an embedded script
                    string text = m_document == null ? LoadEmbeddedScript(path) : m_document.GetText();

                    TextDocumentTabItem textDocTab = window.GetActiveTabControl().AddTextDocumentTab(
                        path,
                        text,
                        TextEditorManager.DefaultEditorSettings,
                        false,
                        false,
                        true
                    );

                    textDocTab.SetTabTitle("CodeKey_TabTitle", path);
                    m_document = textDocTab.GetDocument().GetDocument();

                    // Each edit marks the key dirty. The save hook and the change hook are removed
                    // when the tab is destroyed, after a final save.
                    m_document.OnDocumentChanged.DoEveryTime(ScriptChanged);

                    IDE.OnProjectSaving.DoEveryTime(SaveEmbeddedScript);
                    textDocTab.OnDestroyed.DoEveryTime(a =>
                    {
                        SaveEmbeddedScript();
                        IDE.OnProjectSaving.Remove(SaveEmbeddedScript);
                        m_document.OnDocumentChanged.Remove(ScriptChanged);
                    });
                }

                m_window = window;

                m_dopesheet.WindowInterface.SetFocus(m_window, true, false);
                m_dopesheet.WindowInterface.PanToGadget(m_window);

                // Clearing the reference lets the next EditCode open a fresh window.
                m_window.OnDestroyed.DoEveryTime(a => { m_window = null; });
            }
        }

        void
        ScriptChanged
        (
            DocumentView _doc
        )
        {
            // Tells the sequence its script changed and marks the text for saving by
            // SaveEmbeddedScript.
            m_dopesheet.Sequence.Throw_Change("script", null, true);
            m_dirty = true;
        }

        string LoadEmbeddedScript(string _filename)
        {
            string script = "";
            // Blocks on wait() until the read callback has run. A result that is not a string
            // gives null through the as cast.
            FileSystem.ReadText(_filename, (_result, _data) => { script = _result as string; }).wait();

            return script;
        }

        void SaveEmbeddedScript()
        {
            // Nothing is written unless ScriptChanged has run since the last save.
            if (!m_dirty) return;

            // Captures the document so the asynchronous callbacks below write the one current at
            // call time.
            Document doc = m_document;

            string dir = RalvoVel.GetDirectoryName(doc.SourceFile);
            FileSystem.DirectoryExists(dir, (_result, _ud) =>
            {
                // A missing directory is created first, and the save then happens inside that
                // callback. Both paths write through a SourceControlAction and clear m_dirty only
                // after the write.
                if ((FileError)_result != FileError.OK)
                {
                    FileSystem.CreateDirectory(dir, (_dresult, _dud) =>
                    {
                        SourceControlAction ac = new SourceControlAction("Save sequence code", null);

                        ac.SaveTextFile(doc.SourceFile, doc.GetText());
                        ac.End(false);

                        m_dirty = false;
                    });
                    return;
                }

                SourceControlAction action = new SourceControlAction("Save sequence code", null);

                action.SaveTextFile(doc.SourceFile, doc.GetText());
                action.End(false);

                m_dirty = false;
            });
        }

        public override void
        Destroy
        ()
        {
            base.Destroy();

            if (m_window != null)
            {
                // Cancel is passed as the close reason for the editor window or warning dialog
                // held by this key.
                m_window.Close(eWindowCloseReason.Cancel);
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// m_dirty is set by ScriptChanged and cleared by SaveEmbeddedScript. m_window holds the
        /// editor window or warning dialog opened by EditCode.
        /// </summary>
        bool m_dirty;
        Document m_document;

        Window m_window;

        #endregion
    }
}
