/*
 * Answers editor requests from the project's code definitions. Symbol lookups and completion lists
 * run synchronously and are returned as completed tasks. Symbol lookups use the JavaScript or GML
 * language definition, depending on whether the current project is ECMA. Appending to a script
 * reads its current text from an open view, a document reference or disk, saves the combined text,
 * and pushes it into the open document. A description label follows parse events until the label
 * is destroyed.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using FendaRen;
using System;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.TextEditor
{
    public sealed class CodePublisher2Driver1 : ICodePublisher2Driver
    {
        public Task<bool> IsSymbolDefined(string symbolName)
        {
            // Only the extension of this file name matters: it selects the language definition, js
            // for ECMA projects and gml otherwise.
            string fileToCheck= "file." + (ProjectManager.Current.isEcma ? "js" : "gml");

            // The symbol counts as defined when FindMatchingFunctions returns one or more matches.
            bool isDef = FendaRen.CodeEditor.Config.GetCodeLanguageDef(fileToCheck).FindMatchingFunctions(symbolName, true).Count > 0;
            return Task.FromResult(isDef);
        }

        public Task<IReadOnlyList<CodeCompItem>> GetCodeCompletionList(string candidate)
        {
            return Task.FromResult((IReadOnlyList<CodeCompItem>)TextEditor.TextEditorManager.CodeDef.GetFunctionsCodeCompletionList(candidate, true));
        }
        
        public bool AppendToExistingScript(GMScript asset, string _fileContents)
        {
            string ScriptPath = asset.GetFullScriptPath();
            
            // An empty path leaves nothing to read or write, so the append is refused.
            if (ScriptPath.Length  == 0) return false;

            var docs = TextEditor.TextEditorManager.GetDocumentViews(asset);

            string content = null;
            
            // With no document views, text comes first from the document reference (isDnD assets
            // only) and otherwise from disk.
            if (docs == null)
            {
                if (asset.isDnD)
                {
                    var doc = GUI.Gadgets.Documents.DocumentRef.Get(ScriptPath);
                    if (doc != null)
                    {
                        var text = doc.DocumentContent;
                        if (string.IsNullOrEmpty(text) == false)
                        {
                            content = text;
                        }
                    }

                }

                if (string.IsNullOrEmpty(content))
                {
                    // wait() blocks until the read finishes, so the success callback sets content
                    // before the null check below; on a read error content stays null.
                    SolbeTec.FileAPI.FileSystem.ReadText(ScriptPath, delegate(object _result, object _userData)
                                // Success
                                                           {
                                                               content = ((string)_result);
                                                           },
                                                           delegate (FileError _error, string _reason, object _userData)
                                                           {
                                                           }).wait();
                }
            }
            else
            {
                // An empty view list leaves content null, which makes the method return false.
                if (docs.Count > 0)
                {
                    var tv = docs[0];
                    content = tv.GetDocument().GetText();
                }
            }

            // For content "a" and _fileContents "b", the saved text is "a", two newlines, then
            // "b", which leaves one blank line between them.
            if (content == null) return false;

            string toAdd = Environment.NewLine;
            toAdd += Environment.NewLine;
            toAdd += _fileContents;

            string saveStr = content;
            saveStr += toAdd;

            // So that the "file contents changed" dialog doesn't show and send your eyelids into retirement.
            GMProject p = asset.project;
            p.Watcher.IgnoreResource(asset);
            var sca = new SourceControlAction("SourceControlAction:SaveModel", null);
            sca.SaveTextFile(ScriptPath, saveStr);
            sca.End(true);
            p.Watcher.IgnoreResource(asset);

            ResourcesHelper.OpenResourceEditor(asset);

            // This will trigger a reparse in the script editor but removed the possibility of saving it out again before the reparse(and losing data).
            Utils.DocumentHelper.UpdateDocument(ScriptPath, saveStr, true);


           return true;
        }

        public void GoToSymbol(string symbolName)
        {
            string line = string.Empty;
            string codeDefLangStr = "source." +  (ProjectManager.Current.isEcma ? "js" : "gml");
            // FindUserFunction returns the defining resource along with its line and character
            // position; a null result opens nothing.
            var res = FendaRen.CodeEditor.Config.GetCodeLanguageDef(codeDefLangStr).FindUserFunction(symbolName, ref line, out int linNum, out int charNum, out string proj);

            if (res != null)
            {
                Plugins.Command.execute
                    (
                         "open_script_editor",
                        new List<ResourceBase>() { res },
                        new Utils.SearchReplace.Result
                            {
                                subresource = res,
                                resource = res.parent,
                                lineNum = linNum,
                                charNum = charNum,
                            }
                    );
            }

        }

        public void HookCodeDescription(GUI.Gadgets.Label _labelDesc, GMObject _obj, GMEvent _ev, GUI.GUIBase _gadget, string _parentObjectName)
        {
            GMEvent ev = _ev;

            var l = _labelDesc;
            if (l == null)
            {
                return;
            }

            // A blank or missing description disables the label and clears its caption; otherwise
            // the caption is " - " followed by the description.
            Action<bool> updateDesc = delegate(bool _updateTooltip)
                {
                    string codePath = ev.GetFullCodePath();
                    string codeDescription = TextEditor.TextEditorManager.CodeDef.GetCodeDescription(codePath);

                    l.RequestDisabled = string.IsNullOrWhiteSpace(codeDescription);
                    l.Caption = string.IsNullOrWhiteSpace(codeDescription) ? string.Empty : " - " + codeDescription;
                };

            // The event's path is collapsed with the project_dir macro before it is compared, so
            // only parses of this event's own code refresh the label.
            Action<string> onParsed = delegate (string _codeFile)
                        {
                            string codePath = ev.GetFullCodePath();
                            if (codePath != null)
                            {
                                codePath = Core.Utils.MacroExpansion.Collapse("project_dir", codePath);
                                if (codePath == _codeFile)
                                {
                                    updateDesc(true);
                                }
                            }
                        };

            TextEditor.TextEditorManager.CodeDef.OnDocumentParsed.DoEveryTime(onParsed);
            
            // Removing the listener on destruction stops later parse events from updating a label
            // that no longer exists.
            l.OnDestroyed.DoOnce(delegate (GUI.GUIBase _ob)
                {
                    TextEditor.TextEditorManager.CodeDef.OnDocumentParsed.Remove(onParsed);
                });
            
            // Sets the first caption right away, without waiting for a parse.
            updateDesc(false);
        }

    }
}
