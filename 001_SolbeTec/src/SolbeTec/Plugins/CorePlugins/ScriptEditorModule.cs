/*
 * Opens script documents in editor windows, driven by the parameters in the package passed to
 * Initialise. Those parameters are a list of script references, an optional window or search
 * result to chain from, and an optional workspace. Initialise takes one of three routes: chain an
 * editor from a source window, open several scripts as tabs in one editor window, or focus or
 * create a single script tab. It then focuses and pans to the window. When a search result came
 * in, it jumps to the match and may highlight a node, waiting for layout or window restore where
 * geometry is not yet settled. The module then deactivates itself, so each activation handles one
 * request.
 */
using System;
using System.Collections.Generic;
using FendaRen;
using SolbeTec.Core.FileSystem;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.FileBrowser;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Plugins.CorePlugins
{
  [ModuleName("Script Editor", "Manages all scripts being edited")]
  class ScriptEditorModule : IModule
  {
    public ModulePackage Package
    {
      get { return m_ide; }
    }

    public void Initialise(ModulePackage _ide)
    {
      m_ide = _ide;
      if (m_ide.Params != null)
      {
        bool allowAnimate = true;
        // Params[0] must be a script list. Params[1] is read twice, once as a window to chain from
        // and once as a search result, and whichever cast does not match yields null.
        IReadOnlyList<IdReference> scripts = (IReadOnlyList<IdReference>)m_ide.Params[0];
        GUIBase linkFrom = m_ide.Params.Length > 1 ? m_ide.Params[1] as Window : null;
        SearchReplace.Result foundResult = m_ide.Params.Length > 1 ? m_ide.Params[1] as SearchReplace.Result : null;
        IdReference script = scripts.Count > 0 ? scripts[0] : null;
        TabItem workspace = m_ide.Params.Length > 2 ? m_ide.Params[2] as TabItem : null;
        if (workspace == null)
        {
          workspace = m_ide.WindowManager.CurrentWorkspace;
        }
        DocumentWindow win = null;
        DocumentTabItem tab = null;
        if (foundResult != null && foundResult.parentChain != null)
        {
          //if chain specified, use that
          linkFrom = foundResult.parentChain;
        }
        if (linkFrom != null)
        {
          // allowAnimate false means the editor may have just been created or chained, so the
          // later jump to a search match waits for the next post-layout pass.
          allowAnimate = false;
          win = OpenChainedEditor(script, linkFrom, ref tab);
        }
        else if (scripts.Count > 1)
        {
          allowAnimate = false;
          bool winExisted;
          win = DocumentWindow.FindOrCreateEditorWindow(out winExisted, workspace, false, false);
          // Only a newly created window has its list filtered: scripts whose hosted path equals a
          // tab's document file are dropped, so three scripts with one already tabbed leave two to
          // add.
          if (!winExisted)
          {
            List<DocumentTabItem> allTabs = win.GetTabList();
            List<IdReference> openable = new List<IdReference>();
            for (int i = 0; i < scripts.Count; i++)
            {
              IdReference script2 = scripts[i];
              if (script2 != null)
              {
                string scriptFile = script2.hostedPath;
                //does editor window already have this script open?
                DocumentTabItem existingTab = allTabs.Find((DocumentTabItem _tab) => _tab.Document.DocumentFile == scriptFile);
                if (existingTab == null)
                {
                  openable.Add(script2);
                }
              }
            }

            scripts = openable;
          }
          foreach (IdReference toOpen in scripts)
          {
            if (toOpen != null)
            {
              win.AddScriptTab(toOpen);
            }
          }
        }
        else
        {
          if (script != null)
          {
            //Are the tabs somewhere already, so we can focus
            tab = DocumentTabItem.FindDocumentTab(script, eDocumentType.ScriptFile);
            if (tab != null)
            {
              // An existing tab keeps allowAnimate true, so a search jump further down runs at
              // once instead of waiting for layout.
              win = tab.TabControlGadget.GetParentWindow() as DocumentWindow;
            }
            else
            {
              allowAnimate = false;
              win = DocumentWindow.FindOrCreateEditorWindow(out _, workspace, false, false);
              tab = win.AddScriptTab(script);
            }
            tab.TabControlGadget.ActivateTab(tab);
          }
        }
        if (win != null)
        {
          m_ide.WindowManager.SetFocus(win);
          m_ide.WindowManager.PanToGadget(win);
          // The node highlight needs a tab, a search result and a non-empty hash. A fullscreen
          // window waits for the next layout, a window with no parent waits for its restore, and
          // any other window runs the command immediately.
          if (tab != null && foundResult != null && !String.IsNullOrEmpty(foundResult.DnDHash))
          {
            if (win.IsFullscreen())
            {
              WindowManager.OnPostLayout += () =>
              {
                // Each deferred handler removes itself first so it fires only once.
                WindowManager.OnPostLayout.RemoveThis();
                Command.execute("highlight_dnd_node", foundResult.id, foundResult.subId, foundResult.DnDHash);
              }
              ;
            }
            else if (win.parent == null)
            {
              win.OnRestoreWindow += () =>
              {
                win.OnRestoreWindow.RemoveThis();
                Command.execute("highlight_dnd_node", foundResult.id, foundResult.subId, foundResult.DnDHash);
              }
              ;
            }
            else
            {
              Command.execute("highlight_dnd_node", foundResult.id, foundResult.subId, foundResult.DnDHash);
            }
          }
        }
        if (tab != null)
        {
          if (foundResult != null)
          {
            TextDocumentTabItem textTab = tab as TextDocumentTabItem;
            if (textTab != null)
            {
              DocumentView docview = textTab.GetDocument();
              Action gotoLineAndReplace = () =>
              {
                docview.GotoPositionInEditor(foundResult.matched, foundResult.lineNum, foundResult.charNum);
              }
              ;
              if (!allowAnimate)
              {
                //Wait until next post layout so geometry is updated.
                WindowManager.OnPostLayout += () =>
                {
                  WindowManager.OnPostLayout.RemoveThis();
                  gotoLineAndReplace();
                }
                ;
              }
              else
              {
                gotoLineAndReplace();
              }
            }
          }
          // Focus is set here, after the window was focused above, so the tab's editor panel ends
          // up focused.
          TextEditorPanel panel = tab.TabPanel as TextEditorPanel;
          m_ide.WindowManager.SetFocus(panel);
        }
      }
      // Deactivation runs whether or not Params was null, so the module does not stay active after
      // a request.
      PluginManager.DeactivatePlugin(GetType(), this);
    }

    /// <summary>
    /// Returns the editor for a script opened from a chain source and sets _docTab to its tab, or
    /// returns null for a null script. It checks the source itself if it is an editor, then each
    /// window chained from it, and returns the first one that already has the script's tab.
    /// Otherwise, with the TabChainedScripts preference on and at least one chained editor, the tab
    /// goes into the first chained editor. If not, a new popup window is built over the source's
    /// workspace content area and chained from the source.
    /// </summary>
    DocumentWindow OpenChainedEditor(IdReference _script, GUIBase _chainLinkFrom, ref DocumentTabItem _docTab)
    {
      if (_script == null)
      {
        return null;
      }
      DocumentWindow prevWin = null;
      //Check editor chains first
      DocumentWindow prevEditor = _chainLinkFrom as DocumentWindow;
      if (prevEditor != null)
      {
        DocumentTabItem existingTab = prevEditor.FindDocumentTab(_script, eDocumentType.ScriptFile);
        //Does this one contain the required texteditor?
        if (existingTab != null)
        {
          existingTab.ActivateTab();
          _docTab = existingTab;
          return prevEditor;
        }
      }
      IList<GUIBase> editors = m_ide.WindowManager.GetChainLinksFrom(_chainLinkFrom);
      foreach (GUIBase _link in editors)
      {
        prevEditor = _link as DocumentWindow;
        if (prevEditor != null)
        {
          if (prevWin == null)
          {
            prevWin = prevEditor;
          }
          DocumentTabItem existingTab = prevEditor.FindDocumentTab(_script, eDocumentType.ScriptFile);
          //Does this one contain the required texteditor?
          if (existingTab != null)
          {
            // Chained windows are focused explicitly here, unlike the source editor checked above.
            m_ide.WindowManager.SetFocus(prevEditor);
            existingTab.ActivateTab();
            _docTab = existingTab;
            return prevEditor;
          }
        }
      }
      //Not present in chain
      DocumentWindow win;
      if (PreferencesManager.Get<bool>("cloud.Text Editors.TabChainedScripts") && prevWin != null)
      {
        //link to very first editor in chain
        win = prevWin;
      }
      else
      {
        TabItem workspace = m_ide.WindowManager.FindContainingWorkspace(_chainLinkFrom);
        // With no workspace or no panel, the rect passed to the new window is null.
        rect absRect = (workspace != null && workspace.TabPanel != null) ? workspace.TabPanel.AbsoluteContentRect : null;
        win = new DocumentWindow((eWindowFlags.Popup | eWindowFlags.ChildrenHaveSameModalParent | eWindowFlags.Resizable | eWindowFlags.CanBeShared | eWindowFlags.SupportsAutoSize), absRect, false);
        // Clearing prevWin marks the window as new, so the check below links it into the chain; a
        // reused first editor is already linked.
        prevWin = null;
      }
      //add required script tab
      DocumentTabItem tab = win.AddScriptTab(_script);
      if (prevWin == null)
        m_ide.WindowManager.AddChainLink(_chainLinkFrom, win);
      tab.TabControlGadget.ActivateTab(tab);
      _docTab = tab;
      return win;

    }

    /// <summary>
    /// Dispose and the finalizer only set the disposed flag; nothing else is released here.
    /// </summary>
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

    ~ScriptEditorModule()
    {
      Dispose(false);
    }

    private ModulePackage m_ide;

    private bool disposed = false;
  }
}
