/*
 * Turns a document window's horizontal scroll bar into a status strip holding a zoom combo box,
 * the scroll buttons and slider, an overwrite indicator, a line/column label and a language label.
 * The constructor removes the stock scroll gadgets and re-adds them into a seven-column grid, then
 * subscribes to the window's layout updates and the workspace's active-panel changes. On each
 * panel change the cursor-move subscription moves to the new editor and the labels are refreshed.
 * Clicking the language label builds a menu of grammar scopes, and choosing one goes through
 * SetDocumentLanguage, which may convert DnD code, rename a resource's source file or change a
 * shader's type.
 */
using GMSCLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    // This is the bottom bar that shows when you're editing a text document
    internal class TextEditorPanelHorizontalScrollBar : ScrollBar, IGadget
    {
        /// <summary>
        /// Zoom percentages, added to the combo box in this order so a list index maps straight
        /// back here, e.g. index 4 gives 150, which becomes a ZoomFactor of 1.5.
        /// </summary>
        private static readonly float[] ZoomLevels = new float[] { 25, 50, 75, 100, 150, 200, 400 };
        /// <summary>
        /// Last ZoomFactor seen; each layout update compares against it to notice zoom changes made
        /// outside the combo box.
        /// </summary>
        private float prevZoomFactor;
        /// <summary>
        /// Set just before the combo selection is changed from code, so the selection handler skips
        /// that one event instead of writing the zoom back; the handler clears it again.
        /// </summary>
        private bool cbZoom_suppress = false;
        private readonly ComboBox cbZoom;
        private readonly Label lLineColumn;
        private readonly Label lTabSpace;
        private readonly Label lOvr;
        private readonly Label lLanguage;
        private readonly DocumentWindow window;
        /// <summary>
        /// When false, the language label ignores hover and clicks.
        /// </summary>
        public bool LanguageDropdownEnabled { get; set; }

        public TextEditorPanelHorizontalScrollBar(DocumentWindow window) : base(eGUIDirection.Horizontal, "scrollbar")
        {
            this.window = window ?? throw new ArgumentNullException(nameof(window));
            ScrollBarFlags |= eScrollBarFlags.Required;
            LanguageDropdownEnabled = true;

            // Seeded with the current zoom so the first layout update does not resync the combo
            // box needlessly.
            prevZoomFactor = TextEditorPanel.ZoomFactor;

            // Remove the default scrollbars
            RemoveGadget(ScrollButtons[0]);
            RemoveGadget(ScrollButtons[1]);
            // The removed buttons and slider are not discarded; they are placed back into grid
            // columns 1 to 3 below.
            RemoveGadget(Slider);

            // One row of seven columns; only column 2, the slider, takes the remaining width,
            // while the others size to their content.
            Grid cpnl = new Grid(7, 1, "grid_container")
            {
                Height = new GUIAlignmentInput(100, alignTo: eGUIAlignmentMode.Percentage),
                Width = new GUIAlignmentInput(100, alignTo: eGUIAlignmentMode.Percentage)
            };
            cpnl.GridRowLayout[0] = new GridLayout(14, alignTo: eGridLayoutMode.Pixel, fillRemainder: true);
            cpnl.GridColumnLayout[0] = new GridLayout(1, alignTo: eGridLayoutMode.Auto);
            cpnl.GridColumnLayout[1] = new GridLayout(1, alignTo: eGridLayoutMode.Auto);
            cpnl.GridColumnLayout[2] = new GridLayout(1, alignTo: eGridLayoutMode.RemainderProportion);
            cpnl.GridColumnLayout[3] = new GridLayout(1, alignTo: eGridLayoutMode.Auto);
            cpnl.GridColumnLayout[4] = new GridLayout(1, alignTo: eGridLayoutMode.Auto);
            cpnl.GridColumnLayout[5] = new GridLayout(1, alignTo: eGridLayoutMode.Auto);
            cpnl.GridColumnLayout[6] = new GridLayout(1, alignTo: eGridLayoutMode.Auto);
            AddChildGadget(cpnl, -1);

            cbZoom = new ComboBox()
            {
                AutoHeight = false,
                Left = new GUIAlignmentInput(0, alignTo: eGUIAlignmentMode.Pixel),
                Width = new GUIAlignmentInput(70, alignTo: eGUIAlignmentMode.Pixel, true),
                Height = new GUIAlignmentInput(14, alignTo: eGUIAlignmentMode.Pixel, true),
                MarginRight = new GUIAlignmentInput(8, alignTo: eGUIAlignmentMode.Pixel, true)
            };
            // Maps the chosen index to a factor, e.g. index 2 gives 75 / 100 = 0.75; any index
            // outside the table resets the zoom to 1.0.
            cbZoom.OnSelectionChange.DoEveryTime((GUIBase x) =>
            {
                if (cbZoom_suppress) { cbZoom_suppress = false; return; }
                int value = cbZoom.GetSelectedItemIndex();
                if (value < 0 || value >= ZoomLevels.Length) TextEditorPanel.ZoomFactor = 1.0f;
                else TextEditorPanel.ZoomFactor = ZoomLevels[value] / 100.0f;
            });

            foreach (float val in ZoomLevels) cbZoom.AddItem(new Label($"{val}%") { FontSize = 8 });
            // ZoomFactor * 100 is truncated to an int before the lookup, so 1.5 finds 150 at index
            // 4, while a zoom that is not in the table, such as 1.25, gives 125 and IndexOf
            // returns -1.
            cbZoom.SelectionListBox.SelectListItem(Array.IndexOf<float>(ZoomLevels, (int)(TextEditorPanel.ZoomFactor * 100)));
            lLineColumn = new Label()
            {
                Height = new GUIAlignmentInput(14, alignTo: eGUIAlignmentMode.Pixel, true),
                MinWidth = new GUIAlignmentInput(85, alignTo: eGUIAlignmentMode.Pixel, true),
                WordWrap = false,
                AutoEllipsis = false,
                FontSize = 8,
                Left = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel, true),
                MarginRight = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel, true),
                AutoSize = false
            };
            lLineColumn.GUIFlags |= eGUIFlags.HandleMouseEvents;
            // Hovering tints the label half-transparent white and calls DirtyLayout; leaving
            // clears the tint the same way.
            lLineColumn.OnMouseOver.DoEveryTime((float _, float _, eMouseButtons _) =>
            {
                lLineColumn.BGColour = new Colour(255, 255, 255, 128);
                DirtyLayout();
            });
            lLineColumn.OnLeave.DoEveryTime((float _, float _, eMouseButtons _) =>
            {
                lLineColumn.BGColour = null;
                DirtyLayout();
            });
            lLineColumn.OnMouseDown.DoEveryTime((float _, float _, eMouseButtons button) =>
            {
                // A left click opens the go-to-line dialog of the active editor; the
                // null-conditional does nothing if that editor has no such component.
                if (button == eMouseButtons.Left && window.ActivePanel is TextEditorPanel editorPanel) editorPanel.GetComponent<Components.GoToLineComponent>()?.ShowDialog();
            });
            lLanguage = new Label()
            {
                Height = new GUIAlignmentInput(14, alignTo: eGUIAlignmentMode.Pixel, true),
                MinWidth = new GUIAlignmentInput(30, alignTo: eGUIAlignmentMode.Pixel, true),
                WordWrap = false,
                AutoEllipsis = false,
                AutoSize = true,
                FontSize = 8
            };
            // Same hover tint as the line/column label, but all three handlers first check
            // LanguageDropdownEnabled.
            lLanguage.GUIFlags |= eGUIFlags.HandleMouseEvents;
            lLanguage.OnMouseOver.DoEveryTime(Language_OnMouseOver);
            lLanguage.OnLeave.DoEveryTime(Language_OnMouseLeave);
            lLanguage.OnMouseDown.DoEveryTime(Language_OnMouseDown);
            // Fixed caption; only RequestDisabled changes, following the active editor's
            // OverwriteMode in Window_OnLayoutUpdated and DocumentWindow_OnActivePanelChanged.
            lOvr = new Label()
            {
                Width = new GUIAlignmentInput(24, alignTo: eGUIAlignmentMode.Pixel, true),
                Caption = "OVR",
                FontSize = 8,
                Left = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel, true),
                MarginRight = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel, true),
                AutoEllipsis = false,
                WordWrap = false,
                RequestDisabled = true,
                AutoSize = false
            };
            Slider.MarginLeft = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);
            Slider.MarginRight = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);

            // Column order: zoom, left button, slider, right button, OVR, line/column, language.
            cpnl[0, 0].AddChildGadget(cbZoom, -1);
            cpnl[1, 0].AddChildGadget(ScrollButtons[0], -1);
            cpnl[2, 0].AddChildGadget(Slider, -1);
            cpnl[3, 0].AddChildGadget(ScrollButtons[1], -1);
            cpnl[4, 0].AddChildGadget(lOvr, -1);
            cpnl[5, 0].AddChildGadget(lLineColumn, -1);
            cpnl[6, 0].AddChildGadget(lLanguage, -1);

            // Layout updates keep the zoom combo and OVR state in sync; active-panel changes move
            // the cursor subscription and refresh the labels.
            window.OnLayoutUpdate.DoEveryTime(Window_OnLayoutUpdated);
            window.Workspace.OnActivePanelChanged.DoEveryTime(DocumentWindow_OnActivePanelChanged);

            // Runs the panel-change handler once with no previous panel, so the labels reflect
            // whatever panel is already active.
            DocumentWindow_OnActivePanelChanged(window.ActivePanel, null);
        }

        public override void Destroy()
        {
            window.Workspace.OnActivePanelChanged.Remove(DocumentWindow_OnActivePanelChanged);
            base.Destroy();
        }

        private void Window_OnLayoutUpdated(bool _b, rect _rect, rect _rect1)
        {
            // A zoom changed elsewhere, e.g. from 1.0 to 2.0, reselects index 5 with the suppress
            // flag set so the handler does not set the zoom again.
            if (MathF.Abs(prevZoomFactor - TextEditorPanel.ZoomFactor) > float.Epsilon)
            {
                cbZoom_suppress = true;
                cbZoom.SelectionListBox.SelectListItem(Array.IndexOf<float>(ZoomLevels, (int)(TextEditorPanel.ZoomFactor * 100)));
            }
            // Stored on every update, whether or not the combo box was resynced.
            prevZoomFactor = TextEditorPanel.ZoomFactor;
            if (window.ActivePanel is TextEditorPanel editor)
            {
                // Refreshes the OVR indicator on each layout pass because no overwrite-mode event
                // is subscribed here.
                lOvr.RequestDisabled = !editor.OverwriteMode;
            }
        }

        private void Language_OnMouseLeave(float _f, float _f1, eMouseButtons _eMouseButtons)
        {
            if (!LanguageDropdownEnabled)
                return;
            lLanguage.BGColour = null;
            DirtyLayout();
        }

        private void Language_OnMouseOver(float _f, float _f1, eMouseButtons _eMouseButtons)
        {
            if (!LanguageDropdownEnabled)
                return;
            lLanguage.BGColour = new Colour(255, 255, 255, 128);
            DirtyLayout();
        }

        private void Language_OnMouseDown(float mousex, float mousey, eMouseButtons button)
        {
            if (!LanguageDropdownEnabled)
                return;
            if (button == eMouseButtons.Left)
            {
                // Shows no menu unless the active panel is a text editor.
                if (window.ActivePanel is not TextEditorPanel editor)
                    return;

                var document = editor.Document;
                ContextMenu menu = new();
                // Offers every grammar whose file extension matches the document's source file;
                // each lambda captures its own x, because a C# foreach variable is fresh on each
                // iteration.
                var validScopes = TextMateGrammarManager.GetAllViaFileExtension(document.SourceFile).ToList();
                if (validScopes.Count > 0)
                {
                    foreach (var x in validScopes)
                        menu.AddEntry(x.Name, () =>
                        {
                            SetDocumentLanguage(document, x.ScopeName);
                        });
                }
                else
                {
                    // With no matching grammar, the menu shows one entry, the extension followed
                    // by "!", and choosing it does nothing.
                    var extension = SolbeTec.Resources.FileIO.GetExtension(document.Link.Path);
                    menu.AddEntry($"{extension} !", () =>
                    {
                    });
                }

                // GML Visual is offered only while the document is in the source.gml scope.
                if (document.GrammarScope == "source.gml")
                {
                    menu.AddEntry("GML Visual", () =>
                    {
                        SetDocumentLanguage(document, "source.gmlvisual");
                    });
                }

                if (IDE.AlternativeScriptLanguage_FeatureAllowed)
                {
                    // Scopes the compiler accepts for this resource type that also have a loaded
                    // grammar.
                    var validAssetScopes = GetValidConversionScopesForResource(document.Link.Resource);
                    bool reversableConversion = validAssetScopes.Contains(document.GrammarScope); // A->B is not always a valid conversion path for B->A; so we need to check
                    foreach (var validScope in validAssetScopes)
                    {
                        // The label is the extension taken from the scope name, with leading dots
                        // trimmed and upper-cased; the current scope is skipped.
                        string extension = SolbeTec.Resources.FileIO.GetExtension(validScope);
                        if (validScope != document.GrammarScope)
                            menu.AddEntry(extension.TrimStart('.').ToUpper(), () =>
                            {
                                // If the current scope is not itself in the valid set, each switch
                                // first asks yes/no, because the way back may not exist.
                                if (reversableConversion)
                                    SetDocumentLanguage(document, validScope);
                                else
                                {
                                    MessageDialog.ShowYesNoDialog("TextEditor_IrreverableConversion", () =>
                                    {
                                        SetDocumentLanguage(document, validScope);
                                    });
                                }
                            });
                    }
                }

                if (menu.EntryCount == 0)
                {
                    foreach (var x in TextMateGrammarManager.Grammars)
                        menu.AddEntry(x.Name, () =>
                        {
                            SetDocumentLanguage(document, x.ScopeName);
                        });
                }

                // Opens the menu at the language label.
                menu.ActivateMenuAtGadgetPos(lLanguage, true, false);
            }
        }

        private void SetDocumentLanguage(Document document, string scopeName)
        {
            // Read before SetGrammar so the branches below can compare the old scope with the
            // requested one.
            var oldGrammarScope = document.GrammarScope;

            // An unknown scope name falls back to the empty grammar instead of null.
            var language = TextMateGrammarManager.GetFirstViaScopeName(scopeName) ?? TextMateGrammarManager.Empty;
            document.SetGrammar(language);

            // DnD -> CS conversions get a 'magic' conversion so let's try and trigger it
            if ((oldGrammarScope == "source.gml" && scopeName == "source.gmlvisual")
               || oldGrammarScope == "source.gmlvisual" && scopeName == "source.gml")
            {
                // Switching between source.gml and source.gmlvisual goes through the DnD
                // conversion, with the window's resource as the parent.
                ConvertEventDndType(window.Resource, document.Link);
            }
            else if (oldGrammarScope != scopeName
                && IsValidConversionScopeForResource(document.Link.Resource, oldGrammarScope)
                && IsValidConversionScopeForResource(document.Link.Resource, scopeName))
            {
                // Other changes convert only when the scope really differs and both old and new
                // scopes are valid for the resource; it saves the resource, renames the source
                // file, and once the project save finishes, refreshes the window and focuses the
                // panel for that asset.
                document.Link.Resource.Save();
                ConvertScriptScope(document, document.Link.Resource, scopeName);
                SolbeTec.Resources.FileIO.RequestProjectSave((_, _) =>
                {
                    window.RefreshView(false);
                    GUIBase panel = window.GetPanelForAsset<GUIBase>(document.Link.Resource);
                    IDE.WindowManager.SetFocus(panel);
                } );
            }
            // Shader scopes allow swapping between the OpenGL and DirectX variants by changing the scope name.
            else if (document.Link.Resource.Owner is GMShader shader)
            {
                // Maps the four shader scopes to shader types; any other scope keeps the shader's
                // current type.
                SolbeTec.Resources.eShaderType newType = scopeName switch
                {
                    "source.glsl" => eShaderType.GLSL,
                    "source.gles" => eShaderType.GLSLES,
                    "source.hlsl" => eShaderType.HLSL11,
                    "source.pssl" => eShaderType.PSSL,
                    _ => shader.type
                };
                shader.type = newType;
            }

            // Refreshes the language caption, OVR and line/column labels for the new grammar.
            DocumentWindow_OnActivePanelChanged(window.ActivePanel, null);
        }

        private void ConvertEventDndType(ResourceBase targetParent, DocumentLink documentLink)
        {
            // With no argument it reads the resource's DnD flag; with a value it writes the flag
            // and returns false. Any resource other than an event or a script throws
            // NotSupportedException.
            bool isDnD(bool? value = null)
            {
                if (documentLink.Resource is GMEvent eventResource)
                {
                    if (!value.HasValue)
                        return eventResource.isDnD;
                    eventResource.isDnD = value.Value;
                }
                else if (documentLink.Resource is GMScript scriptResource)
                {
                    if (!value.HasValue)
                        return scriptResource.isDnD;
                    scriptResource.isDnD = value.Value;
                }
                else
                    throw new NotSupportedException();

                return false;
            }

            // Saves the project, closes the text document, and reopens the parent and resource
            // through the open_object_editor command.
            void reopenInObjectEditor()
            {
                SolbeTec.Resources.FileIO.RequestProjectSave();
                SolbeTec.TextEditor2.DocumentManager.Close(documentLink.Resource);

                Plugins.Command.execute("open_object_editor", new List<ResourceBase>() { targetParent, documentLink.Resource });
            }

            if (isDnD())
            {
                // It's already a DnD script; so we don't want to potentially change the script to CS when the user does not want it to occur
                ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.eResult result) =>
                {
                    // Cancel leaves the flag and the file untouched; on OK the parent is saved,
                    // the flag is cleared and the document is converted to a clean script, and the
                    // object editor reopens only in the conversion callback.
                    if (result != ConfirmDialog.eResult.OK)
                        return;
                    targetParent.Save();
                    isDnD(false);
                    DnD.DnDManager.ConvertDocument(documentLink.Path, DnD.eDnDConversionFlags.ToCleanScript, (_) =>
                        {
                            reopenInObjectEditor();
                        }, true, false, false
                    );
                }, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "machine.Object Editor.Confirm Dialogs.convertDnDConfirm", true, -1, null, false, null);
                return;
            }

            // Going from code to DnD needs no confirmation: save, set the flag and reopen.
            targetParent.Save();
            isDnD(true);
            reopenInObjectEditor();
        }

        /// <summary>
        /// Gets all the valid conversion scopes for a resource (.gml <-> .gmlvisual conversions are not included in set)
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        private HashSet<string> GetValidConversionScopesForResource(ResourceBase resource)
        {
            // A resource type missing from the compiler table yields an empty set, so no
            // conversion entries are offered and IsValidConversionScopeForResource returns false.
            if (!Compiler.CompilerManager.ValidAssetScopes.ContainsKey(resource.resourceType))
                return new HashSet<string>();

            HashSet<string> assetScopes = [];
            // Drops any scope the compiler lists that has no loaded grammar.
            foreach (var scopeName in Compiler.CompilerManager.ValidAssetScopes[resource.resourceType])
            {
                // Ensure we actually have highlight files for each scope specified
                if (TextMateGrammarManager.GetFirstViaScopeName(scopeName) is TextMateGrammar)
                    assetScopes.Add(scopeName);
            }

            return assetScopes;
        }

        /// <summary>
        /// Checks if the specified scope is a valid conversion scope for the given resource
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="targetScope"></param>
        /// <returns></returns>
        private bool IsValidConversionScopeForResource(ResourceBase resource, string targetScope)
        {
            // Builds the whole set again on each call; SetDocumentLanguage calls this twice per
            // change.
            return GetValidConversionScopesForResource(resource).Contains(targetScope);
        }

        private void ConvertScriptScope(Document document, ResourceBase resource, string targetScope)
        {
            // For scripts, events, room instances and rooms, the extension of the existing code
            // path is replaced with that of the target scope and stored as scriptSource; rooms
            // also update creationCodeFile. For other resource types newSourcePath stays empty.
            string resourceDir = resource.GetDirectory();
            string newSourcePath = string.Empty;
            if (resource is GMScript script)
            {
                newSourcePath = RalvoVel.ChangeExtension(script.GetScriptPath(), SolbeTec.Resources.FileIO.GetExtension(targetScope));
                script.scriptSource = newSourcePath;
            }
            else if (resource is GMEvent gmEvent)
            {
                newSourcePath = RalvoVel.ChangeExtension(gmEvent.GetCodePath(), SolbeTec.Resources.FileIO.GetExtension(targetScope));
                gmEvent.scriptSource = newSourcePath;
            }
            else if (resource is GMRInstance gmRInstance)
            {
                newSourcePath = RalvoVel.ChangeExtension(gmRInstance.GetCodePath(), SolbeTec.Resources.FileIO.GetExtension(targetScope));
                gmRInstance.scriptSource = newSourcePath;
            }
            else if (resource is GMRoom gmRoom)
            {
                newSourcePath = RalvoVel.ChangeExtension(gmRoom.GetCreationCodePath(), SolbeTec.Resources.FileIO.GetExtension(targetScope));
                gmRoom.scriptSource = newSourcePath;
                gmRoom.creationCodeFile = SolbeTec.Resources.FileIO.ResourceReferencePath(SolbeTec.Resources.FileIO.PathCombine(gmRoom.GetDirectory(), newSourcePath));
            }
            // The full path joins the project file's folder, the resource directory and the new
            // source path, and the document is renamed with the target scope's grammar.
            string newFullPath = SolbeTec.Resources.FileIO.PathCombine(SolbeTec.Resources.FileIO.FolderName(resource.project.pathToYYP), resourceDir, newSourcePath);
            document.RenameSourceFile(newFullPath, TextMateGrammarManager.GetFirstViaScopeName(targetScope));
        }

        private void DocumentWindow_OnActivePanelChanged(GUIBase newFocus, GUIBase oldFocus)
        {
            if (oldFocus is TextEditorPanel oldEditorPanel)
            {
                // Moving the subscription from the old editor to the new one keeps the line/column
                // label tied to the focused editor.
                oldEditorPanel.Cursor.OnCursorMoved.Remove(Cursor_OnCursorMoved);
            }

            if (newFocus is TextEditorPanel editorPanel)
            {
                editorPanel.Cursor.OnCursorMoved.DoEveryTime(Cursor_OnCursorMoved);
            }

            if (newFocus is TextEditorPanel scrollBarEditorPanel)
            {
                // The caption is the grammar's name padded with spaces; if no grammar matches, the
                // file extension followed by "!" is shown instead.
                var scopeName = TextMateGrammarManager.GetFirstViaScopeName(scrollBarEditorPanel.Document.GrammarScope);
                if (scopeName != null)
                    lLanguage.Caption = $" {scopeName.Name} ";
                else
                {
                    var extension = SolbeTec.Resources.FileIO.GetExtension(scrollBarEditorPanel.Document.Link.Path);
                    lLanguage.Caption = $" {extension} ! ";
                }
                lOvr.RequestDisabled = !scrollBarEditorPanel.OverwriteMode;
                // Calls the handler directly so the label shows the current position without
                // waiting for the cursor to move.
                Cursor_OnCursorMoved(scrollBarEditorPanel, new(scrollBarEditorPanel.Cursor.Line, scrollBarEditorPanel.Cursor.Column));

            }
        }

        private void Cursor_OnCursorMoved(TextEditorPanel document, CursorMovedArgs args)
        {
            lLineColumn.Caption = $" Ln {args.Line + 1}, Col {args.Column + 1}";
        }

        #region IGadget
        /// <summary>
        /// Loading, layout and saving for IGadget are all handed to LayoutManager.
        /// </summary>
        public void Load(System.Xml.XmlElement _node) { LayoutManager.BasicLoad<TextEditorPanelHorizontalScrollBar>(this, _node); }
        public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _instance) { LayoutManager.BasicAddLayout<TextEditorPanelHorizontalScrollBar>(this, _node, _instance); }
        public virtual System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument) { return LayoutManager.SaveGadget(this, _parentNode, _parentDocument); }
        #endregion IGadget
    }
}
