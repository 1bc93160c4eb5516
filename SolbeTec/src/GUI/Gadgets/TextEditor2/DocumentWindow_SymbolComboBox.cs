/*
 * Lists the symbols of the workspace's active text editor panel and navigates to one when it is
 * chosen. When the active panel changes, the symbol-invalidation subscription moves from the old
 * panel's document to the new one and the items are rebuilt. An invalidation defers a rebuild to
 * the next post-input pass. When docked at the top or bottom, a rebuild adds only the displayed
 * symbol and marks the list dirty, so the full list is built the next time the dropdown opens. The
 * selection handler is detached during each rebuild, so item changes made there do not reach
 * navigation.
 */
using System;
using System.Collections.Generic;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SymbolInformationOrDocumentSymbol = OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolInformationOrDocumentSymbol;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    public sealed class DocumentWindow_SymbolComboBox : ComboBox
    {
        #region Fields

        /// <summary>
        /// True after a rebuild that held only the displayed symbol; the next opening of the
        /// dropdown then rebuilds it with every symbol.
        /// </summary>
        private bool isDirty;
        private readonly DocumentWindow_Navigation navigation;
        private readonly DocumentWorkspace workspace;

        #endregion

        #region Constructors

        public DocumentWindow_SymbolComboBox(DocumentWindow_Navigation navigation, DocumentWorkspace workspace)
        {
            this.navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
            this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));

            StyleName = "texteditor2_combobox_panel";
            DropDownSelectorStyle = "texteditor2_dropdown_selector";
            SelectionListBox.HighlightColour = Colour.Transparent;

            Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
            Height = new GUIAlignmentInput(22, eGUIAlignmentMode.Pixel);

            SelectionListBox.ScrollPanelFlags &= ~eScrollPanelFlags.HorizontalScroll;
            
            OnSelectionChange.DoEveryTime(SymbolComboBox_OnSelectionChange);
            UpdateItems(false);

            workspace.OnActivePanelChanged.DoEveryTime(DocumentWindow_OnActivePanelChanged);
            // Calling the handler directly with no old focus subscribes to the panel already
            // active at construction, which the event alone would not report.
            DocumentWindow_OnActivePanelChanged(workspace.ActivePanel, null);
        }

        #endregion

        #region Methods

        public override void Destroy()
        {
            // Detaches each handler this control registered. Only the active panel's document
            // holds the symbol subscription, because the panel-change handler moves it there.
            workspace.OnActivePanelChanged.Remove(DocumentWindow_OnActivePanelChanged);
            OnSelectionChange.Remove(SymbolComboBox_OnSelectionChange);
            
            if (workspace.ActivePanel is TextEditorPanel panel)
                panel.Document.OnSymbolsInvalidated.Remove(Document_OnSymbolsInvalidated);

            base.Destroy();
        }

        public void ToggleDropdown() => ToggleListBoxVisibility();

        protected override void ToggleListBoxVisibility()
        {
            // A full rebuild happens only when opening a list that is not yet visible, on an
            // active control, after a partial rebuild; closing the list leaves the items as they
            // are.
            if (!ListVisible && !Deactivated && isDirty)
            {
                UpdateItems(true);
                isDirty = false;
            }
            base.ToggleListBoxVisibility();
        }

        private void SymbolComboBox_OnSelectionChange(GUIBase selection)
        {
            if (selection is null) return;

            string uri;
            int line, colStart, colEnd;
            
            // A null anywhere along the location or range chain ends the handler without
            // navigating. SymbolInformation carries its own file URI, while a DocumentSymbol is
            // taken to belong to the active panel's source file.
            try
            {
                if (selection.Tag is SymbolInformation info)
                {
                    uri = info.Location.Uri.GetFileSystemPath();
                    line = info.Location.Range.Start.Line;
                    colStart = info.Location.Range.Start.Character;
                    colEnd = info.Location.Range.End.Character;
                }
                else if (selection.Tag is DocumentSymbol symbol && workspace.ActivePanel is TextEditorPanel panel)
                {
                    uri = panel.Document.SourceFile;
                    line = symbol.Range.Start.Line;
                    colStart = symbol.Range.Start.Character;
                    colEnd = symbol.Range.End.Character;
                }
                else return;
            }
            catch (NullReferenceException) { return; }
            
            // The path resolves to an asset and its open panel; if no panel is found, nothing
            // happens. The cursor goes to the end column, and a selection on the start line is
            // made only when the columns differ, e.g. start 4 and end 10 select columns 4 to 10.
            ResourceBase asset = LanguageManager.ResolveAssetFromPath(uri);
            TextEditorPanel panelToNavTo = workspace.GetPanelForAsset<TextEditorPanel>(asset);
            if (panelToNavTo != null)
            {
                panelToNavTo.Cursor.Set(line, colEnd, eCursorMode.Line);
                
                if (colStart != colEnd) panelToNavTo.Selection.Set(line, colStart, line, colEnd);
                
                IDE.WindowManager.SetFocus(panelToNavTo, true);
            }
        }

        private void UpdateItems(bool includeAllSymbols)
        {
            if (Destroyed) return;
            // Outside top or bottom docking, the full list is always built, which also leaves
            // isDirty false.
            if (navigation.SnappableOrientation != eSnappableWidgetOrientation.Top && 
                navigation.SnappableOrientation != eSnappableWidgetOrientation.Bottom)
                includeAllSymbols = true;

            OnSelectionChange.Remove(SymbolComboBox_OnSelectionChange);
            RemoveAllItems(true);
            // A partial rebuild marks the list dirty so that ToggleListBoxVisibility completes it
            // on the next opening.
            isDirty = !includeAllSymbols;
            try
            {
                // Early returns still pass through the finally block, so the selection handler is
                // reattached on every path.
                if (workspace.ActivePanel is not TextEditorPanel panel) return;

                IReadOnlyList<SymbolInformationOrDocumentSymbol> symbols = panel.Document.Symbols;
                if (symbols is null) return;
                foreach (SymbolInformationOrDocumentSymbol symbol in symbols)
                {
                    string iconFont, symbolName;
                    object symbolObject;
                    if (symbol.SymbolInformation is not null)
                    {
                        SymbolInformation symbolInformation = symbol.SymbolInformation;
                        iconFont = ResolveIconForSymbolKind(symbolInformation.Kind);
                        symbolName = symbolInformation.Name;
                        symbolObject = symbolInformation;
                    }
                    else if (symbol.DocumentSymbol is not null)
                    {
                        DocumentSymbol documentSymbol = symbol.DocumentSymbol;
                        iconFont = ResolveIconForSymbolKind(documentSymbol.Kind);
                        symbolName = documentSymbol.Name;
                        symbolObject = documentSymbol;
                    }
                    else continue;

                    IconLabel newLabel;
                    // == on object compares references, so a match needs the very symbol instance
                    // the displayed item holds. When nothing is displayed, the first symbol passes
                    // and becomes the displayed item; later symbols are then compared against it.
                    bool selectLabel = DisplayGadget == null || DisplayGadget.Tag == symbolObject;
                    if (selectLabel || includeAllSymbols)
                    {
                        int indentLevel = 0;

                        while (indentLevel < symbolName.Length && symbolName[indentLevel] == '\t') indentLevel++;
                        
                        newLabel = new IconLabel
                        {
                            Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
                            MarginLeft = new GUIAlignmentInput(indentLevel * 24,
                                eGUIAlignmentMode.Pixel),
                            Height = new GUIAlignmentInput(19, eGUIAlignmentMode.Pixel),
                            Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
                            FontImagePath = iconFont,
                            Caption = symbolName,
                            Tag = symbolObject
                        };
                        AddItem(newLabel);
                    }
                    else newLabel = null;

                    // Only a matching symbol becomes the displayed item and triggers relayout and
                    // a render.
                    if (!selectLabel) continue;

                    SetDisplayGadget(newLabel);
                    DirtyLayout();
                    RequireRender = true;
                }
            }
            finally
            {
                OnSelectionChange.DoEveryTime(SymbolComboBox_OnSelectionChange);
            }
        }

        private void DocumentWindow_OnActivePanelChanged(GUIBase newFocus, GUIBase oldFocus)
        {
            if (oldFocus is TextEditorPanel oldPanel)
                oldPanel.Document.OnSymbolsInvalidated.Remove(Document_OnSymbolsInvalidated);
            UpdateItems(false);
            if (newFocus is TextEditorPanel newPanel)
                newPanel.Document.OnSymbolsInvalidated.DoEveryTime(Document_OnSymbolsInvalidated);
        }

        /// <summary>
        /// DoOnce runs the rebuild in the next post-input pass rather than inside the invalidation
        /// event.
        /// </summary>
        private void Document_OnSymbolsInvalidated() => WindowManager.OnPostInput.DoOnce(() => UpdateItems(false));

        /// <summary>
        /// Maps symbol kinds to icon font descriptors. Kinds without a case share the default
        /// entry, and Enum and EnumMember share one entry, as do Class and Constructor.
        /// </summary>
        private static string ResolveIconForSymbolKind(SymbolKind kind)
        {
            switch (kind)
            {
                case SymbolKind.Constant:
                    return "[\"intellisense_icon_font\", \"\uE900\"]";
                case SymbolKind.Function:
                    return "[\"intellisense_icon_font\", \"\uE903\"]";
                case SymbolKind.Variable:
                    return "[\"intellisense_icon_font\", \"\uE905\"]";
                case SymbolKind.Property:
                    return "[\"intellisense_icon_font\", \"\uE909\"]";
                case SymbolKind.Class:
                    return "[\"intellisense_icon_font\", \"\uE901\"]";
                case SymbolKind.Enum:
                    return "[\"intellisense_icon_font\", \"\uE902\"]";
                case SymbolKind.EnumMember:
                    return "[\"intellisense_icon_font\", \"\uE902\"]";
                case SymbolKind.Constructor:
                    return "[\"intellisense_icon_font\", \"\uE901\"]";
                default:
                    return "[\"intellisense_icon_font\", \"\uE906\"]";
            }
        }

        /// <summary>
        /// Removes every child gadget and re-adds the selection list box at full height, so the
        /// list box becomes the control's only child.
        /// </summary>
        public void SetListBoxMode()
        {
            while (this.Gadgets.Count > 0) RemoveGadget(this.Gadgets[0]);
            AddGadget(SelectionListBox, -1);
            Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
        }

        #endregion
    }
}
