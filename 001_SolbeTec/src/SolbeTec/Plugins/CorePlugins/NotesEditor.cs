using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Plugins.CorePlugins
{
  // keep track of loaded ones, add new ones and focus on it, etc.
  [ModuleName("Notes", "Notes editor")]
  class NotesEditor : IModule, IDisposable
  {
    public ModulePackage Package { get { return m_ide; } }
    public void CloseCallback()
    {
      // Keys are collected first because removing from the dictionary while enumerating it would
      // throw InvalidOperationException.
      List<IdReference> removes = new List<IdReference>();
      foreach (KeyValuePair<IdReference, Window> entry in OpenNotes)
      {
        if (entry.Value == CodeEditor)
        {
          removes.Add(entry.Key);
        }
      }

      foreach (IdReference remove in removes)
      {
        OpenNotes.Remove(remove);
      }

      PluginManager.DeactivatePlugin(typeof(NotesEditor), this);
    }

    public void TabCloseCallback(GUIBase _item)
    {
      TabItem tabitem = _item as TabItem;
      if (tabitem != null)
      {
        IdReference script = (IdReference)tabitem.Tag;
        OpenNotes.Remove(script);

        // The closing tab is still counted here, so a count of one means it is the last tab in
        // this window.
        if (tabitem.TabControlGadget.TabCount <= 1)
        {
          // this is the only tab, so close the code editor
          CodeEditor.Close();
        }
      }
    }

    public void Initialise(ModulePackage _ide)
    {
      m_ide = _ide;

      IReadOnlyList<IdReference> notes = null;

      // With no parameters nothing is opened, and the module falls through to deactivate itself.
      if (_ide.Params != null)
      {
        // first param is always the NOTES, or a list of wotes.
        notes = _ide.Params[0] as IReadOnlyList<IdReference>;

        // check the params were the right type
        if (notes == null)
        {
          // Parameters of the wrong type open nothing; the module deactivates itself straight
          // away.
          PluginManager.DeactivatePlugin(this.GetType(), this);
          return;
        }


        // check if we're chain linking from an existing window
        GUIBase chainWindow = _ide.Params.Length > 1 ? _ide.Params[1] as SolbeTec.GUI.Gadgets.Window : null;

        // extract our params for more convenient and meaningful variable names
        IdReference primaryNoteRef = notes.Count > 0 ? notes[0] : null;

        // get the current workspace
        TabItem workspace = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;
        // The workspace parameter is optional; if it is missing or not a TabItem, the current
        // workspace is used.
        if (workspace == null)
        {
          workspace = _ide.WindowManager.CurrentWorkspace;          
        }


        DocumentWindow notesWindow = null;
        // if we are chain linking from an existing window, the new window will be chain linked from it
        if (chainWindow != null)
        {
          // if we're chain linking, always use a new window.
          notesWindow = OpenChainedEditor(primaryNoteRef, chainWindow);
        }
        else // otherwise try to find an existing suitable editor window and open the note in a new or existing tab
        {
          bool newWindow;
          if (notes.Count > 1)
          {

            // A newly created window has no tabs, so the duplicate check below only runs for a
            // reused window.
            notesWindow = DocumentWindow.FindOrCreateEditorWindow(out newWindow, workspace, false, false);
            // if existing window, check if any are already open
            if (!newWindow)
            {
              // don't re-add existing tabs
              List<DocumentTabItem> tabs = notesWindow.GetTabList();
              List<IdReference> newTabs = new List<IdReference>();
              for (int n = 0; n < notes.Count; ++n)
              {
                IdReference note = notes[n];
                if (note == null)
                {
                  continue;
                }
                GMNotes notesResource = note.resource as GMNotes;


                // Tabs are matched by notes file path, not by IdReference, so another reference to
                // the same file counts as already open.
                string scriptFile = notesResource.adapter<GMNotesAdapter>().GetNotesPath();

                DocumentTabItem tab = tabs.Find(delegate (DocumentTabItem _tab)
                {
                  return _tab.Document.DocumentFile == scriptFile;
                });

                bool tabAlreadyOpen = tab != null;
                if (!tabAlreadyOpen)
                {
                  newTabs.Add(note);
                }
              }

              // Null entries and notes that are already open are dropped, so the loop below adds
              // only missing tabs.
              notes = newTabs;
            }


            // The null check is still needed because a new window keeps the unfiltered list.
            foreach (IdReference note in notes)
            {
              if (note != null)
              {
                notesWindow.AddNotesTab(note);
              }
            }
          }
          else if (primaryNoteRef != null)
          {
            // first see if the wote is already open in a window
            DocumentTabItem tab = DocumentTabItem.FindDocumentTab(primaryNoteRef, eDocumentType.NOTE);

            // A tab already open anywhere wins, and its own window is reused instead of adding a
            // second tab.
            if (tab != null)
            {
              notesWindow = ((GUIBase)tab.TabControlGadget).GetParentWindow() as DocumentWindow;
            }
            else // otherwise create a new editor tab
            {
              notesWindow = DocumentWindow.FindOrCreateEditorWindow(out newWindow, workspace, false, false);
              tab = notesWindow.AddNotesTab(primaryNoteRef);
            }

            // Runs for both a found tab and a new tab, so the note is always the visible tab.
            tab.TabControlGadget.ActivateTab(tab);

            // check if we got a SearchReplace.result, in which case we want to scroll the code to it
            Result result = _ide.Params.Length >1 ? _ide.Params[1] as Result : null;
            // A search Result in the second parameter moves the editor to the match. This only
            // applies to text document tabs.
            if (result != null)
            {
              TextDocumentTabItem codeTab = tab as TextDocumentTabItem;
              if (codeTab != null)
              {
                codeTab.GetDocument().GotoPositionInEditor(result.matched, result.lineNum, result.charNum);
              }
            }

          }
        }

        // This is null when the chained path got a null primary note, or when the notes list was
        // empty.
        if (notesWindow != null)
        {
          _ide.WindowManager.SetFocus(notesWindow, true, false, true);
          _ide.WindowManager.PanToGadget(notesWindow);
        }
      }

      // This module runs once per request: every path through Initialise ends by deactivating it.
      PluginManager.DeactivatePlugin(this.GetType(), this);
    }

    private DocumentWindow OpenChainedEditor(IdReference _script, GUIBase _chainLinkFrom)
    {
      if(_script == null)
      {
        return null;
      }

      GMNotes notesResource = _script.resource as GMNotes;
      string scriptFile = notesResource.adapter<GMNotesAdapter>().GetNotesPath();
      
      // if a notes tab already exists, don't add another one and switch to their window. 
      // (note it must be within an existing chain else they'd be going out of their way to open a chained window!)
      DocumentWindow firstLinkWindow = null;
      // Hidden links count too, so a note in a minimised chained window is refocused rather than
      // duplicated.
      List<GUIBase> chainLinks = m_ide.WindowManager.GetChainLinksFrom(_chainLinkFrom); // note: getting all links, whether currently visible or not
      foreach (GUIBase link in chainLinks)
      {
        DocumentWindow linkWindow = link as DocumentWindow;
        if (linkWindow == null)
        {
          continue;
        }
        // The first DocumentWindow in chain order is remembered as the tab target for the
        // TabChainedScripts preference.
        if(firstLinkWindow == null)
        {
          firstLinkWindow = linkWindow;
        }

        List<DocumentTabItem> tabs = linkWindow.GetTabList();
        foreach (DocumentTabItem tab in tabs)
        {
          if (tab.Document.DocumentFile == scriptFile)
          {
            m_ide.WindowManager.SetFocus(linkWindow, true, false, true);
            tab.TabControlGadget.ActivateTab(tab);
            // Returning here skips adding a tab, so a note appears only once per chain.
            return linkWindow;
          }
        }
      }

      DocumentWindow prev;
      // if TabChainedScripts, add a tab to the first window in the chain
      if (PreferencesManager.Get<bool>("cloud.Text Editors.TabChainedScripts") && firstLinkWindow != null)
      {
        prev = firstLinkWindow;
      }
      else // otherwise create a new window and chain link it
      {

        TabItem workspace = m_ide.WindowManager.FindContainingWorkspace(_chainLinkFrom);

        // With no containing workspace or tab panel, the rect passed to the new window is null.
        rect workspaceRect = workspace!=null && workspace.TabPanel != null ? (rect)workspace.TabPanel.AbsoluteContentRect : null;
        prev = new DocumentWindow(eWindowFlags.MINIMISABLE | eWindowFlags.CAN_HAVE_CHAINED_LINKS | eWindowFlags.CHAIN_O_MATIC | eWindowFlags.PIN, workspaceRect);
        // The new window is linked from the source window so it joins that chain.
        m_ide.WindowManager.AddChainLink(_chainLinkFrom, prev);
      }

      DocumentTabItem newTab = prev.AddNotesTab(_script);
      newTab.TabControlGadget.ActivateTab(newTab);

      return prev;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        disposed = true;
      }
    }

    ~NotesEditor()
    {
      Dispose(false);
    }

    // all open notes for all note editors. Use this to decide when can close the editor - when it is zero, else this
    // will cause an assert in GUIBase destructor. Use to track all the code scripts we have open, so that we can
    // poke them to update favourites list and other project properties when they are saved.
    private static Dictionary<IdReference, Window> OpenNotes = new Dictionary<IdReference, Window>();


    private ModulePackage m_ide;
    private Window CodeEditor;
    private bool disposed = false;
  }
}
