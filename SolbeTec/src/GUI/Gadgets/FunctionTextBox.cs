/*
 * Links symbol names typed in a code text box to their definitions, and reports edits once a code
 * completion is applied. IsValidFunctionName asks the document's code definitions for matching
 * functions. ShowResourceHelp has two routes. With the newer text editor enabled, it asks the
 * language server for a workspace symbol and opens the asset that holds it. Otherwise it looks the
 * name up as a user function and passes it to OpenResourcePreview. CommonInit hooks
 * TextBox_OnCodeCompFinalised to the document, so accepted completions raise the same events as
 * typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using static SolbeTec.Utils.SearchReplace;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Command = SolbeTec.Plugins.Command;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.GUI.Gadgets
{
	public class FunctionTextBox : TextBox
	{
        public static bool IsValidFunctionName(FunctionTextBox _textBox, string _value)
        {
            return _textBox.m_docView.GetDocument().CodeDef.FindMatchingFunctions(_value, true).Count > 0;
        }

        public void ShowResourceHelp(string symbolName)
        {
            if (TextEditor2.TextEditorPanel.IsEnabled)
            {
                // The language server is picked by TextMate scope, so the project's isEcma flag
                // chooses js or gml; a non-Ecma project asks for source.gml. With no client for
                // that scope, nothing opens.
                var lsp = LanguageManager.GetLspClientForTmScope("source." + (ProjectManager.Current.isEcma ? "js" : "gml"));
                if (lsp == null)
                {
                    return;
                }

                var items = lsp.AsyncRequestWorkspaceSymbols(symbolName).Result;
                // Blocks on the request, then uses only a symbol whose name equals symbolName
                // exactly.
                var symbol = items.FirstOrDefault(x => x.Name == symbolName);
                if (symbol == null)
                {
                    return;
                }

                var location = symbol.Location;
                var resource = LanguageManager.ResolveAssetFromPath(location.Uri.GetFileSystemPath());
                if (resource == null)
                {
                    return;
                }

                // The range start is passed unchanged because the language server protocol counts
                // lines and characters from zero. The asset's parent is the opened resource and
                // the asset itself is the sub-resource.
                Command.execute("open_script_editor", new List<ResourceBase> { resource }, new Result
                {
                    subresource = resource,
                    resource = resource.parent,
                    lineNum = location.Range.Start.Line,
                    charNum = location.Range.Start.Character
                });
                return;
            }

            string param = string.Empty;
            int line = 0, col = 0;
            string desc = null;
            ResourceBase userTarget = m_docView.GetDocument().CodeDef.FindUserFunction(symbolName, ref param, out line, out col, out desc, null);
            if (userTarget != null)
            {
                // Passes no parent window and an empty word, so the fullscreen tab route is
                // skipped and GotoPositionInEditor is never reached.
                OpenResourcePreview(userTarget, null, line, col, "");
            }
        }

        /// <summary>
        /// Opens a resource at an optional one-based line and column. A fullscreen document window
        /// shows scripts or shaders as tabs. This box's own script is only scrolled. Anything else
        /// opens through its asset type's default editor command.
        /// </summary>
        private void OpenResourcePreview(ResourceBase _res, GUIBase _parentWin, int _line = -1, int _column = -1,
                                 string _word = "", string _script = "", bool _roomCreationCode = false, ResourceBase _subId = null)
        {
            DocumentWindow parent = _parentWin as DocumentWindow;
            if (parent != null && parent.IsFullscreen())
            {
                TextDocumentTabItem tdti = null;
                GMScript gmsc = _res as GMScript;
                GMShader shader = _res as GMShader;
                if (gmsc != null)
                {
                    tdti = (object)parent.ShowOrAddScriptTab(_res as GMScript) as TextDocumentTabItem;
                }
                else if (shader != null)
                {
                    tdti = (object)parent.ShowOrAddShaderTabs(_res as GMShader) as TextDocumentTabItem;
                }
                if (tdti != null)
                {
                    var view = tdti.GetDocument();
                    if (view != null && !string.IsNullOrEmpty(_word) && _line != -1 && _column != -1)
                    {
                        view.GotoPositionInEditor(_word, _line - 1, _column - 1);
                    }
                }
                // Returns only when a tab was shown; other resource types fall through to the
                // later routes.
                if (tdti != null)
                {
                    return;
                }
            }

            // The target is the script this box's tab already shows, so no editor opens; at most
            // the cursor moves.
            if (AssociatedTab != null && AssociatedTab.AssociatedResource == _res && _res is GMScript)
            {
                if (_column != -1 && _line != -1 && !string.IsNullOrEmpty(_word))
                {
                    m_docView.GotoPositionInEditor(_word, _line - 1, _column - 1);
                    return;
                }
                return;
            }

            Result searchObj = new Result();
            searchObj.subresource = _subId;
            searchObj.script = _script;
            searchObj.lineNum = _line - 1;
            searchObj.charNum = _column - 1;
            searchObj.matched = _word;
            searchObj.parentChain = _parentWin;
            // The command is looked up by runtime type name; a type with no entry or an empty
            // command opens nothing.
            string itemOpenCommand = IDEAssetData.GetData(_res.GetType().Name)?.defaultEditorCommand;
            if (!string.IsNullOrEmpty(itemOpenCommand))
            {
                List<ResourceBase> itemsToOpen = new List<ResourceBase>
            {
                _res
            };
                // Extra check for room code, ignoring the instance code
                if (_res.GetType() == typeof(GMRoom))
                {
                    // Room positions are cleared to -1 unless the match is in room creation code,
                    // so the editor opens without jumping.
                    if (_roomCreationCode == false)
                    {
                        searchObj.lineNum = -1;
                        searchObj.charNum = -1;
                    }
                }
                Command.execute(itemOpenCommand, itemsToOpen, searchObj);
            }
        }

        /// <summary>
        /// Runs after a completion is applied. It stores and publishes text that differs from a
        /// non-null UneditedText, flushes a pending delayed change, then raises OnInputComplete
        /// unless it is already being raised.
        /// </summary>
        private void TextBox_OnCodeCompFinalised()
        {
            FilterTextForInvalidChars(Text);
            if ((UneditedText != null) && (!UneditedText.Equals(Text)))
            {
                UneditedText = Text;
                if (OnTextUpdated.HasListeners)
                {
                    OnTextUpdated.Throw(Text);
                }
            }
            if (m_delayTimer != null)
            {
                TextBox_ThrowDelayedChange();
            }
            if (!m_throwingInputComplete && OnInputComplete.HasListeners)
            {
                OnInputComplete.Throw(Text);
            }
        }

        public void SetCodeLanguage(string _language)
        {
            if (m_docView != null)
            {
                m_docView.SetCodeLanguage(_language);
            }
        }

        protected override void CommonInit(string style= "text_box")
        {
            // The style argument is ignored. The base call must come first because it supplies the
            // document view used below.
            base.CommonInit("text_box");

            var doc = m_docView.GetDocument();
            doc.OnCodeCompFinalised += TextBox_OnCodeCompFinalised;
        }

        /// <summary>
        /// OpenResourcePreview compares this tab's resource with the target.
        /// </summary>
        public DocumentTabItem AssociatedTab;
	}
}
