/*
 * Opens the script behind a code-track keyframe on the dope sheet for editing, from a click or
 * from the context menu. The keyframe's script Id is first matched against existing script
 * document tabs. If none is open, an editor window is found or created in the current workspace,
 * or a warning dialog is shown when the Id is not a GMScript. The resulting window is remembered
 * so later opens only focus and pan to it. The window is closed when the key is destroyed. Edits
 * to an attached text document mark the sequence changed and are saved through a source-control
 * action, creating the target directory first when needed.
 */
using System;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Graphics;
using SolbeTec.Resources.Render;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.TextEditor;
using FendaRen;

namespace SolbeTec.Sequences.Extensions
{
  public class CodeDopeKey : SequenceDopeSheetKey
  {
    /// <summary>
    /// Set by ScriptChanged and cleared once SaveEmbeddedScript has written the file, so unchanged
    /// documents are not saved.
    /// </summary>
    private bool m_dirty;
    private Document m_document;
    /// <summary>
    /// Editor window or warning dialog opened by EditCode; reset to null when it is destroyed so
    /// the next open starts over.
    /// </summary>
    private Window m_window;

    public CodeDopeKey(
      SequenceDopeSheet _dopesheet,
      GMBaseTrack _track,
      float _key,
      bool _stretch,
      float _length,
      IKeyframe _keyframe)
      : base(_dopesheet, _track, _key, _stretch, _length, _keyframe)
    {
    }

    protected override void OnClickToOpen() => this.EditCode();

    protected override bool InitContextMenu(ContextMenu _menu)
    {
      base.InitContextMenu(_menu);
      _menu.AddLocalisedEntry("ContextMenu_EditCode", new ButtonClick(this.EditCode));
      return true;
    }

    private void EditCode()
    {
      // A window or dialog already exists for this key, so it is focused and panned to instead of
      // opening another.
      if (this.m_window != null)
      {
        this.m_dopesheet.WindowInterface.SetFocus((GUIBase) this.m_window, true, false, false);
        this.m_dopesheet.WindowInterface.PanToGadget((GUIBase) this.m_window);
      }
      else
      {
        // Only the first keyframe value is used; a missing or non-code keyframe is logged and
        // nothing opens.
        CodeKeyframe first = this.Keyframe?.First() as CodeKeyframe;
        if (first == null)
        {
          Log.WriteLine(eLog.Default, "Missing code track keyframe data");
          return;
        }
        if (first.Id == null)
        {
          Log.WriteLine(eLog.Default, "Code track keyframe: script id is empty");
          return;
        }
        string _filename = "";
        DocumentTabItem documentTab;
        if (first.Id != null)
        {
          documentTab = DocumentTabItem.FindDocumentTab(first.Id, eDocumentType.SCRIPT);
        }
        else
        {
          _filename = first.Id.GetHostedFilePath();
          documentTab = DocumentTabItem.FindDocumentTab(_filename);
        }
        // An existing script tab anywhere is reused rather than opening a duplicate.
        if (documentTab != null)
        {
          this.m_dopesheet.WindowInterface.SetFocus((GUIBase) documentTab, true, false, false);
          this.m_dopesheet.WindowInterface.PanToGadget((GUIBase) documentTab);
        }
        else
        {
          bool is_new;
          DocumentWindow window = DocumentWindow.FindOrCreateEditorWindow(out is_new, this.m_dopesheet.WindowInterface.CurrentWorkspace);
          if (is_new)
            window.Title = "CodeWindow_Title";
          if (first.Id != null)
          {
            if (first.Id is GMScript id)
            {
              window.AddScriptTab(id);
            }
            else
            {
              // The warning dialog is kept in m_window, so clicking the key again refocuses the
              // dialog instead of repeating the lookup.
              this.m_window = MessageDialog.ShowWarning("CodeKey_ScriptDeletedTitle", "CodeKey_ScriptDeleted");
              Log.WriteLine(eLog.Default, "Code track keyframe: script doesn't exist");
              return;
            }
          }
          else
          {
            string _text = this.m_document != null ? this.m_document.GetText() : this.LoadEmbeddedScript(_filename);
            TextDocumentTabItem textDocumentTab = window.GetActiveTabControl().AddTextDocumentTab(_filename, _text, TextEditorManager.DefaultEditorSettings, false, false);
            textDocumentTab.SetTabTitle("CodeKey_TabTitle", _filename);
            this.m_document = textDocumentTab.GetDocument().GetDocument();
            this.m_document.OnDocumentChanged.DoEveryTime(new Document.DocumentChangedEvent(this.ScriptChanged));
            IDE.OnProjectSaving.DoEveryTime(new Action(this.SaveEmbeddedScript));
            textDocumentTab.OnDestroyed.DoEveryTime((DestroyedCallback) (a =>
            {
              this.SaveEmbeddedScript();
              IDE.OnProjectSaving.Remove(new Action(this.SaveEmbeddedScript));
              this.m_document.OnDocumentChanged.Remove(new Document.DocumentChangedEvent(this.ScriptChanged));
            }));
          }
          this.m_window = (Window) window;
          this.m_dopesheet.WindowInterface.SetFocus((GUIBase) this.m_window, true, false, false);
          this.m_dopesheet.WindowInterface.PanToGadget((GUIBase) this.m_window);
          // Clearing the reference on close lets the next EditCode open a fresh editor.
          this.m_window.OnDestroyed.DoEveryTime((DestroyedCallback) (a => this.m_window = (Window) null));
        }
      }
    }

    private void ScriptChanged(DocumentView _doc)
    {
      // Raises a "script" change on the owning sequence on every document edit, then marks the key
      // dirty for the next save.
      this.m_dopesheet.Sequence.Throw_Change("script");
      this.m_dirty = true;
    }

    private string LoadEmbeddedScript(string _filename)
    {
      string text = "";
      // The read is waited on, so this blocks until the file callback has run; a result that is
      // not a string leaves the text empty.
      FileSystem.ReadText(_filename, (FileOpCompleteCallback) ((_result, _data) => text = _result as string)).wait();
      return text;
    }

    private void SaveEmbeddedScript()
    {
      // Runs on project save and when the tab closes; it does nothing unless an edit has happened
      // since the last save.
      if (!this.m_dirty)
        return;
      Document doc = this.m_document;
      string directoryName = RalvoVel.GetDirectoryName(doc.SourceFile);
      FileSystem.DirectoryExists(directoryName, (FileOpCompleteCallback) ((_result, _ud) =>
      {
        // When the directory check does not report success, the directory is created first and the
        // file is saved inside the creation callback. Otherwise it is saved at once; either way
        // the dirty flag clears only after the save.
        if ((FileError) _result != FileError.Success)
        {
          FileSystem.CreateDirectory(directoryName, (FileOpCompleteCallback) ((_dresult, _dud) =>
          {
            SourceControlAction action = new SourceControlAction("Save sequence code");
            action.SaveTextFile(doc.SourceFile, doc.GetText());
            action.End();
            this.m_dirty = false;
          }));
        }
        else
        {
          SourceControlAction action = new SourceControlAction("Save sequence code");
          action.SaveTextFile(doc.SourceFile, doc.GetText());
          action.End();
          this.m_dirty = false;
        }
      }));
    }

    public override void Destroy()
    {
      base.Destroy();
      if (this.m_window == null)
        return;
      // Closing with the CODE reason ties the editor's lifetime to this key.
      this.m_window.Close(eWindowCloseReason.CODE);
    }
  }
}
