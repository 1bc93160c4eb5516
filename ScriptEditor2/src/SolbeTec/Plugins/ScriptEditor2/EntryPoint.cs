using System;
using System.Collections.Generic;

using SolbeTec.Plugins;
using SolbeTec.Resources;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents2;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.Utils;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;

namespace SolbeTec.Plugins.ScriptEditor2
{
    public sealed class EntryPoint : global::CorePlugins.IPlugin
    {
        public string Name
        {
            get { return "ScriptEditor2"; }
        }
        public string FeatureFlag
        {
            get { return "code-editor"; }
        }

        public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
        {
            // Code editor 2 starts with the plugin; its "onPluginsLoaded" step runs on ide_loaded,
            // once every plugin's components can be collected
            TextEditorPanel.Initialize();

            pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction
                (
                    "open_yy_script_editor",
                    "open_script_editor",
                    "Open the script editor",
                    "create",
                    typeof(ScriptEditor2Module)
                ));
            // the IDE's bookmarks (IDE.BookmarkManager), made once the IDE has loaded
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_bookmark_manager", "ide_loaded", "Open the bookmark manager", "create", typeof(BookmarkManager)));
        }

        // Called when the plugin is unloaded
        public void Unload()
        {
        }
    }

    [global::CorePlugins.Attributes.Module("Script Editor 2", "Manages all scripts being edited")]
    internal class ScriptEditor2Module : IProvideIDE, IDisposable
    {
        public ModulePackage Package { get; private set; }

        public void Initialise(ModulePackage _ide)
        {
            if (!TextEditorPanel.IsEnabled)
                return;

            Package = _ide;

            if (_ide.Params != null)
            {
                IReadOnlyList<SolbeTec.Resources.ResourceBase> resources = (IReadOnlyList<SolbeTec.Resources.ResourceBase>)_ide.Params[0];

                DocumentTabItem resultTab = null;
                // Params[1] may be either a window to chain from or a search result, so both casts
                // are tried and at most one of them is non-null.
                GUIBase _chainLinkFrom = _ide.Params.Length > 1 ? _ide.Params[1] as Window : null;
                var result = _ide.Params.Length > 1 ? _ide.Params[1] as SearchReplace.Result : null;
                // Only the first resource is used for the single-script and chained paths; a
                // non-script first entry leaves script null and nothing is opened.
                var script = (resources.Count > 0) ? resources[0] as SolbeTec.Resources.GMScript : null;
                var fromTab = (_ide.Params.Length > 2) ? _ide.Params[2] as TabItem : null;
                if (fromTab == null)
                {
                    fromTab = _ide.WindowManager.CurrentWorkspace;
                }

                DocumentWindow editorWindow = null;
                //Check to see if we are approaching from from a search result in a different thread of execution
                if (result != null && result.parentChain != null)
                {
                    _chainLinkFrom = result.parentChain;
                }

                if (_chainLinkFrom != null)
                {
                    editorWindow = OpenChainedEditor(script, _chainLinkFrom, ref resultTab);
                }
                else if (resources.Count > 1)
                {
                    //Opening more than one script?
                    editorWindow = DocumentWindow.FindOrCreateEditorWindow(out bool _isNew, fromTab, false);
                    // A newly created window has no tabs yet, so duplicate filtering only runs
                    // when an existing window was reused.
                    if (!_isNew)
                    {
                        var documentTabs = editorWindow.GetTabList<DocumentTabItem>();
                        List<SolbeTec.Resources.GMScript> addThese = new List<SolbeTec.Resources.GMScript>();
                        for (int i = 0;i < resources.Count;i++)
                        {
                            var item = resources[i] as SolbeTec.Resources.GMScript;
                            if (item != null)
                            {
                                string scriptFile = item.GetHostedFilePath();
                                //make sure the file isn't opened twice, so look to see if we already have it 
                                var dupe = documentTabs.Find((DocumentTabItem tab) =>
                                {
                                    return tab.Document.SourceFile == scriptFile;
                                });
                                //don't add script files multiple times
                                if (dupe == null)
                                {
                                    addThese.Add(item);
                                }
                            }
                        }
                        //add the scripts to the new window
                        resources = addThese;
                    }
                    foreach (var item in resources)
                    {
                        var script2 = item as SolbeTec.Resources.GMScript;
                        if (script2 != null)
                        {
                            editorWindow.AddScriptTab(script2, -1);
                        }
                    }
                }
                else if (script != null)
                {
                    // Reuse any tab already open for this script anywhere before creating a new
                    // one, so one script never gets two single-editor tabs.
                    resultTab = DocumentTabItem.FindDocumentTab(script, eDocumentType.Script, false);
                    if (resultTab != null)
                    {
                        editorWindow = resultTab.TabControlGadget.GetParentWindow() as DocumentWindow;
                    }
                    else
                    {
                        editorWindow = DocumentWindow.FindOrCreateEditorWindow(out bool _isNew, fromTab, false);
                        resultTab = editorWindow.AddScriptTab(script, -1);
                    }
                    resultTab.TabControlGadget.ActivateTab(resultTab);
                }

                if (editorWindow != null)
                {
                    _ide.WindowManager.SetFocus(editorWindow, true, false, false);
                    _ide.WindowManager.PanToGadget(editorWindow);

                    if (resultTab != null)
                    {
                        if (result != null)
                        {
                            if (!string.IsNullOrEmpty(result.DnDHash))
                            {
                                // A fullscreen window is not laid out yet, so the highlight waits
                                // for the next post-layout pass; a minimised or detached window
                                // waits until it is restored.
                                if (editorWindow.IsFullscreen())
                                {
                                    WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                                    {
                                        Command.execute("highlight_dnd_search_result", new object[] { result });
                                    }));
                                }
                                else
                                {
                                    if (editorWindow.Minimizing || editorWindow.parent == null)
                                    {
                                        editorWindow.OnRestoreWindow.DoOnce(() =>
                                        {
                                            Command.execute("highlight_dnd_search_result", new object[] { result });
                                        });
                                    }
                                    else
                                    {
                                        Command.execute("highlight_dnd_search_result", new object[] { result });
                                    }
                                }
                            }
                            else
                            {
                                var textResult = resultTab;
                                if (textResult != null)
                                {
                                    var docview = textResult.TabPanel as TextEditorPanel;
                                    // The cursor move is wrapped in a delegate so it can be run
                                    // now or deferred until layout or restore, on the same rules
                                    // as the visual-script highlight.
                                    Action gotoLineAndReplace = () =>
                                    {
                                        if (docview == null)
                                            return;
                                        // A null match counts as length zero, so the cursor lands
                                        // on the match start instead of its end.
                                        var matchedLength = result.matched?.Length ?? 0;
                                        // Jump back to the line of code that needs editing, scroll it into view and move the cursor to the end
                                        if (matchedLength > 0)
                                            docview.Cursor.Set(result.lineNum, result.charNum + matchedLength);
                                        docview.Cursor.Set(result.lineNum, result.charNum + matchedLength);
                                    };
                                    if (editorWindow.IsFullscreen())
                                    {
                                        WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                                        {
                                            gotoLineAndReplace();
                                        }));
                                    }
                                    else
                                    {
                                        if (editorWindow.Minimizing || editorWindow.parent == null)
                                        {
                                            editorWindow.OnRestoreWindow.DoOnce(() =>
                                            {
                                                gotoLineAndReplace();
                                            });
                                        }
                                        else
                                        {
                                            gotoLineAndReplace();
                                        }
                                    }
                                }
                            }
                        }
                        // Focus moves to the tab's panel last, after the window itself was
                        // focused, so keyboard input goes to the editor.
                        _ide.WindowManager.SetFocus(resultTab.TabPanel, true, false, false);
                    }
                }
            }

            // The module deactivates itself on every path, including when the text editor is
            // disabled, because each command invocation is a one-shot.
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        //Ability to open script editors along a chain of findall results

        // Open the specified script editor view if its not open already, from a currently open set of chain links.
        private DocumentWindow OpenChainedEditor(GMScript _script, GUIBase _chainLinkFrom, ref DocumentTabItem _docTab)
        {
            if (_script == null)
                return null;

            DocumentWindow firstWindow = null;

            DocumentWindow docWindow = _chainLinkFrom as DocumentWindow;
            if (docWindow != null)
            {
                //apparently you can both open an editor from a chained windows scripts resource, this seems to
                //be how you "go to script" from an object in space, and how you get into nested editors with 
                //double clicks, however, because we make a whole new set of scripts here we might end up with
                //several copies of the same editor open, we need to avoid this in the case the resource
                //is already opened in its direct parent.
                var foundTab = docWindow.FindDocumentTab(_script, eDocumentType.Script, -1);
                if (foundTab != null)
                {
                    foundTab.ActivateTab();
                    _docTab = foundTab;
                    return docWindow;
                }
            }
            var linkedFrom = Package.WindowManager.GetChainLinksFrom(_chainLinkFrom);
            // Only document windows in the chain are searched; the first one found is remembered
            // as the target for tabbing when the preference is on.
            foreach (GUIBase gadget in linkedFrom)
            {
                docWindow = gadget as DocumentWindow;
                if (docWindow != null)
                {
                    if (firstWindow == null)
                        firstWindow = docWindow;
                    //if we already have an editor open for this resource, return it
                    DocumentTabItem foundTab = docWindow.FindDocumentTab(_script, eDocumentType.Script, -1);
                    if (foundTab != null)
                    {
                        Package.WindowManager.SetFocus(docWindow, true, false, false);
                        foundTab.ActivateTab();
                        _docTab = foundTab;
                        return docWindow;
                    }
                }
            }

            // With the preference on, the script becomes a new tab in the first chained window
            // instead of opening another window per double click.
            if (PreferencesManager.Get<bool>("cloud.Text Editors.TabChainedScripts", false) && firstWindow != null)
            {
                //Quick hack to prevent editor window spawns from spawning a new window per double click
                //By default this results in a stack of editor windows if a script references other scripts.
                //Which isn't what we usually want.
                docWindow = firstWindow;
            }
            else
            {
                //Create new link.
                TabItem work = Package.WindowManager.FindContainingWorkspace(_chainLinkFrom);
                // The new window is placed over the content area of the workspace holding the
                // source, or gets a null rect when there is no such panel.
                rect rect = (work != null && work.TabPanel != null) ? work.TabPanel.AbsoluteContentRect : null;
                docWindow = new DocumentWindow(eWindowFlags.ResizeButton | eWindowFlags.Default, rect, false);
                // Clearing firstWindow marks the window as new, so it gets linked into the chain
                // below; a reused chained window is already linked.
                firstWindow = null;
            }
            DocumentTabItem tab = docWindow.AddScriptTab(_script, -1);
            if (firstWindow == null)
                Package.WindowManager.AddChainLink(_chainLinkFrom, docWindow);

            tab.TabControlGadget.ActivateTab(tab);
            _docTab = tab;
            return docWindow;
        }

        public void Dispose()
        {
        }

    }
}
