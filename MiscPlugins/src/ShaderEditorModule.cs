/*
 * Opens shader resources in document editors, with Initialise doing all the work. It reads the
 * shaders, an optional chain-link source and an optional workspace from the package parameters,
 * then picks one of three routes. With a link source, OpenChainedEditor reuses or creates a
 * chained window; with several shaders, their tabs are added to an editor window; with one shader,
 * FindOrCreateShaderTabs finds or builds its vertex and fragment tabs and OpenTabFromSearch may
 * jump to a search match. The resulting window then gets focus, and Initialise ends by
 * deactivating the module with the resource editor manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaRen;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Shader editor", "Manages all shader editing")]
    class ShaderEditorModule : IProvideIDE
    {
        public ModulePackage Package
        {
            get { return m_ide; }
        }

        /// <summary>
        /// Acts only when Params[1] is a SearchReplace.Result for a vertex or fragment shader. For
        /// example, a SHADER_VERT result selects this shader's VertexShader tab in _docWin,
        /// activates it and moves its editor to the result's matched text, line and character.
        /// </summary>
        public void OpenTabFromSearch(DocumentWindow _docWin, GMShader shader)
        {
            if (1 < m_ide.Params.Length && m_ide.Params[1] is SearchReplace.Result)
            {
                var result = (SearchReplace.Result)m_ide.Params[1];
                if (result.type == SearchReplace.ResultType.SHADER_FRAG || result.type == SearchReplace.ResultType.SHADER_VERT)
                {
                    eDocumentType docType = result.type == SearchReplace.ResultType.SHADER_FRAG ? eDocumentType.FragmentShader : eDocumentType.VertexShader;
                    TextDocumentTabItem docTab = _docWin.FindDocumentTab(shader, docType) as TextDocumentTabItem;
                    if (docTab != null)
                    {
                        DocumentView docview = docTab.GetDocument();
                        docTab.TabControlGadget.ActivateTab(docTab);
                        if (docview != null)
                        {
                            (docview as DocumentView).GotoPositionInEditor(result.matched, result.lineNum, result.charNum);
                        }
                    }
                }
            }
        }

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            if (m_ide.Params != null)
            {
                // Params[0] must be a non-empty IReadOnlyList<ResourceBase>, because shaders[0] is
                // read without a count check.
                IReadOnlyList<ResourceBase> shaders = (IReadOnlyList<ResourceBase>)m_ide.Params[0];
                // Params[1] is used as the chain-link source only when it is a GUIBase. Any other
                // value leaves linkFrom null and is left for OpenTabFromSearch to inspect.
                GUIBase linkFrom = m_ide.Params.Length > 1 ? m_ide.Params[1] as GUIBase : null;
                // A missing or non-TabItem third parameter falls back to the current workspace
                // below.
                TabItem workspace = m_ide.Params.Length > 2 ? m_ide.Params[2] as TabItem : null;
                if (workspace == null)
                {
                    workspace = m_ide.WindowManager.CurrentWorkspace;
                }

                // Null when the first resource is not a GMShader; the chained and single-shader
                // routes then open nothing.
                GMShader shader = shaders[0] as GMShader;
                DocumentWindow win = null;

                // The link source takes priority over the shader count, so a chained request opens
                // only shaders[0] even when more are given.
                if (linkFrom != null)
                {
                    win = OpenChainedEditor(shader, linkFrom);
                }
                else if (shaders.Count > 1)
                {
                    bool winExisted;
                    win = DocumentWindow.FindOrCreateEditorWindow(out winExisted, workspace, true, false);
                    // Only when the window was just created is the list narrowed to shaders
                    // lacking a vertex or a fragment tab in it. A window that already existed
                    // receives every shader in the list.
                    if (!winExisted)
                    {
                        List<DocumentTabItem> allTabs = win.GetTabList();
                        List<ResourceBase> openable = new List<ResourceBase>();
                        foreach (ResourceBase sh in shaders)
                        {
                            if (sh != null)
                            {
                                // Tabs are matched by document file against the vertex and
                                // fragment paths the shader's adapter reports.
                                DocumentTabItem existingVertTab = allTabs.Find((DocumentTabItem tab) => tab.Document.DocumentFile == sh.adapter<GMShaderAdapter>().GetVertexPath());
                                DocumentTabItem existingPixTab = allTabs.Find((DocumentTabItem tab) => tab.Document.DocumentFile == sh.adapter<GMShaderAdapter>().GetFragmentPath());
                                if ((existingVertTab == null || existingPixTab == null) && sh != null)
                                {
                                    openable.Add(sh);
                                }
                            }
                        }

                        shaders = openable;
                    }
                    // Null entries are skipped when adding tabs.
                    foreach (GMShader toOpen in shaders)
                    {
                        if (toOpen != null)
                        {
                            win.AddShaderTabs(toOpen);
                        }
                    }
                }
                else
                {
                    if (shader != null)
                    {
                        DocumentTabItem tocus;
                        // tocus receives the tab to activate, or null when no extra activation is
                        // needed.
                        win = FindOrCreateShaderTabs(shader, workspace, out tocus);
                        if (win != null)
                        {
                            if (tocus != null)
                            {
                                tocus.ActivateTab();
                            }
                            // A pending search result is applied only on this single-shader route.
                            OpenTabFromSearch(win, shader);
                        }
                    }
                }
                // Focus goes first to the window and then, if the active tab is a text tab, to its
                // editor panel, so the panel ends up with focus.
                if (win != null)
                {
                    m_ide.WindowManager.SetFocus(win);
                    m_ide.WindowManager.PanToGadget(win);
                    if (win.GetActiveTabControl() != null)
                    {
                        TextDocumentTabItem textTab = win.GetActiveTabControl().ActiveTab as TextDocumentTabItem;
                        if (textTab != null)
                        {
                            TextEditorPanel panel = textTab.TabPanel as TextEditorPanel;
                            m_ide.WindowManager.SetFocus(panel);
                        }
                    }
                }
            }
            // Runs whether or not Params was set, ending the module's activation once the editor
            // has been opened.
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Searches in this order: a code-editor-2 tab for the shader; then a window already
        /// holding both a vertex and a fragment tab; then a sibling tab, beside which the missing
        /// half is inserted; and last a found or new editor window with fresh shader tabs.
        /// _focusTab is assigned on every return path.
        /// </summary>
        DocumentWindow FindOrCreateShaderTabs(GMShader _shader, TabItem _workspace, out DocumentTabItem _focusTab)
        {
            // with code editor 2 on, the shader's one tab (as a script's) is brought wherever it is open
            var tab2 = SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem.FindDocumentTab(_shader);
            if (tab2 != null)
            {
                // The code-editor-2 tab is activated directly, so no focus tab is handed back.
                _focusTab = null;
                tab2.ActivateTab();
                return tab2.GetParentWindow() as DocumentWindow;
            }
            IList<DocumentTabItem> vertTabs = DocumentTabItem.FindAllDocumentTabs(_shader, eDocumentType.VertexShader).ToList(); 
            IList<DocumentTabItem> pixTabs = DocumentTabItem.FindAllDocumentTabs(_shader, eDocumentType.FragmentShader).ToList();

            // Pairs each vertex tab with a fragment tab in the same DocumentWindow; the first pair
            // found wins.
            foreach (DocumentTabItem vtab in vertTabs)
            {
                DocumentWindow parentW = vtab.GetParentWindow() as DocumentWindow;
                if (parentW != null)
                {
                    foreach (DocumentTabItem ptab in pixTabs)
                    {
                        DocumentWindow otherParW = ptab.GetParentWindow() as DocumentWindow;
                        if (otherParW == parentW)
                        {
                            // If either half of the pair is already the active tab, no focus tab
                            // is returned; otherwise the vertex tab is returned for focus.
                            if (ptab.TabControlGadget.ActiveTab == ptab || vtab.TabControlGadget.ActiveTab == vtab)
                            {
                                _focusTab = null;
                            }
                            else
                            {
                                _focusTab = vtab as TextDocumentTabItem;
                            }
                            return otherParW;
                        }
                    }
                }
            }

            TextDocumentTabItem siblingTab = null;
            TextDocumentTabItem vertSib = null;
            TabControl tabControl = null;
            // Sibling preference: a Script-type tab for the shader in the last focused document
            // window, else the first vertex tab, else the first fragment tab.
            DocumentWindow lastWin = DocumentWindow.LastFocusedDocumentWindow();
            if (lastWin != null)
            {
                siblingTab = lastWin.FindDocumentTab(_shader, eDocumentType.Script) as TextDocumentTabItem;
            }
            if (siblingTab == null && vertTabs.Count > 0)
            {
                siblingTab = vertTabs[0] as TextDocumentTabItem;
            }
            if (siblingTab == null && pixTabs.Count > 0)
            {
                siblingTab = pixTabs[0] as TextDocumentTabItem;
            }

            // Only a vertex or fragment sibling gets a counterpart added. A Script sibling leaves
            // vertSib null and falls through to the new-window branch.
            if (siblingTab != null)
            {
                tabControl = siblingTab.TabControlGadget;
                eDocumentType type = siblingTab.DocumentType;
                // The sibling's counterpart is added: the fragment beside a vertex tab, the vertex
                // beside a fragment tab.
                if (type == eDocumentType.VertexShader)
                {
                    vertSib = tabControl.AddTextDocumentTab(_shader, null, _shader.adapter<GMShaderAdapter>().GetFragmentPath(), TextEditorManager.DefaultEditorSettings, false);
                }
                else if (type == eDocumentType.FragmentShader)
                {
                    vertSib = tabControl.AddTextDocumentTab(_shader, null, _shader.adapter<GMShaderAdapter>().GetVertexPath(), TextEditorManager.DefaultEditorSettings, false);
                }
            }

            if (vertSib != null)
            {
                vertSib.HelpTag = "shaders_editor";
                // The new tab is moved to the index right after its sibling; for example, with the
                // sibling at index 2 it ends up at index 3.
                tabControl.MoveTabIndex(tabControl.TabIndex(vertSib), tabControl.TabIndex(siblingTab) + 1);
                // The newly added half is the tab returned for activation.
                _focusTab = vertSib;
                return tabControl.GetParentWindow() as DocumentWindow;
            }
            else
            {
                bool winExisted;
                DocumentWindow win = DocumentWindow.FindOrCreateEditorWindow(out winExisted, _workspace, true, false);
                DocumentTabItem[] tabs = win.AddShaderTabs(_shader);
                // The first tab returned by AddShaderTabs becomes the focus tab.
                _focusTab = tabs[0];
                return win;
            }
        }

        /// <summary>
        /// Searches the windows already chained from _chainLinkFrom for one holding both this
        /// shader's vertex and fragment tabs, activating the fragment tab and returning that
        /// window. Otherwise it creates a new DocumentWindow, chains it from _chainLinkFrom and
        /// fills it with the shader's tabs. A null shader returns null without touching any window.
        /// </summary>
        private DocumentWindow OpenChainedEditor(GMShader _shader, GUIBase _chainLinkFrom)
        {
            if (_shader == null)
            {
                return null;
            }
            DocumentWindow prevWin = null;
            IList<GUIBase> editors = m_ide.WindowManager.GetChainLinksFrom(_chainLinkFrom);
            foreach (GUIBase _link in editors)
            {
                DocumentWindow prevEditor = _link as DocumentWindow;
                if (prevEditor != null)
                {
                    if (prevWin == null)
                    {
                        prevWin = prevEditor;
                    }
                    List<DocumentTabItem> tabs = prevEditor.GetTabList();
                    DocumentTabItem existingTab = tabs.Find(_tab => _tab.Document.DocumentFile == _shader.adapter<GMShaderAdapter>().GetVertexPath());
                    // The second search replaces existingTab, so from here it holds the fragment
                    // tab, or null if only the vertex tab is present.
                    if (existingTab != null)
                    {
                        //vert tab existed
                        existingTab = tabs.Find(_tab => _tab.Document.DocumentFile == _shader.adapter<GMShaderAdapter>().GetFragmentPath());
                    }
                    //Does this one contain the required shaders?
                    if (existingTab != null)
                    {
                        existingTab.TabControlGadget.ActivateTab(existingTab);
                        return prevEditor;
                    }
                }
            }
            //Not present in chain
            TabItem workspace = m_ide.WindowManager.FindContainingWorkspace(_chainLinkFrom);
            // The new window is placed over the containing workspace's content area; with no
            // workspace or tab panel, the rectangle is null.
            rect absRect = (workspace != null && workspace.TabPanel != null) ? workspace.TabPanel.AbsoluteContentRect : null;
            DocumentWindow win = new DocumentWindow(eWindowFlags.ResizeButton | eWindowFlags.Default, absRect, false);
            m_ide.WindowManager.AddChainLink(_chainLinkFrom, win);
            //add verts and pix tabs
            DocumentTabItem[] tabs2 = win.AddShaderTabs(_shader);
            // A null first tab is skipped rather than activated.
            tabs2[0]?.TabControlGadget.ActivateTab(tabs2[0]);
            return win;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag; nothing else is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~ShaderEditorModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// The package from Initialise; its Params drive both Initialise and OpenTabFromSearch.
        /// </summary>
        private ModulePackage m_ide;

        private bool disposed = false;

    }
}
