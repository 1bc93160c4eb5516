/*
 * Hotkey name strings held as constants: a general set at the top level and two nested text editor
 * sets, TextEditor and TextEditor2. Each value is the name text itself and need not match its
 * identifier; Export, for example, holds "Export Project". No two constants across the three
 * classes share a value, though several identifiers repeat between them. Being const, each value
 * is copied at compile time into every assembly that reads it, so changing one requires rebuilding
 * those assemblies.
 */
namespace SolbeTec.KeyboardShortcuts
{
    /// <summary>
    /// Static and holding only const fields, so it can never be instantiated and needs no
    /// initialisation before use.
    /// </summary>
    public static class HotkeyNames
    {
        /// <summary>
        /// These file names equal their identifiers, but SaveAs below holds "Save As" with a space,
        /// so search by value when tracing where a name is used.
        /// </summary>
        public const string Open = "Open";
        public const string Save = "Save";
        public const string SaveAs = "Save As";
        public const string New = "New";
        public const string Export = "Export Project";
        public const string Quit = "Quit";
        public const string Copy = "Copy";
        public const string Paste = "Paste";
        public const string Cut = "Cut";
        public const string Undo = "Undo";
        public const string Redo = "Redo";

        /// <summary>
        /// Each zoom value splits its identifier into spaced words, so ZoomCentreFit becomes "Zoom
        /// Centre Fit".
        /// </summary>
        public const string ZoomIn = "Zoom In";
        public const string ZoomOut = "Zoom Out";
        public const string ZoomReset = "Zoom Reset";
        public const string ZoomCentreFit = "Zoom Centre Fit";

        /// <summary>
        /// HotkeyNames.Delete holds "Delete", while TextEditor.Delete holds "Text Editor Delete"
        /// and TextEditor2.Delete holds "TE2_Delete", so the three are separate names despite
        /// sharing an identifier.
        /// </summary>
        public const string Delete = "Delete";
        /// <summary>
        /// Backspace splits the same way: "Backspace" here, and "Text Editor Backspace" and
        /// "TE2_Backspace" in the nested classes.
        /// </summary>
        public const string Backspace = "Backspace";
        public const string Rename = "Rename";
        public const string SelectAll = "Select All";
        public const string Insert = "Insert";
        public const string Cancel = "Cancel";
        public const string Enter = "Enter";

        public const string ToggleGrid = "Toggle Grid";
        public const string ToggleSnapToGrid = "Toggle Snap to Grid";

        // Function
        public const string OpenManual = "Open Manual";
        /// <summary>
        /// GoToDefinition and PreviewDefinition hold spaced text; TextEditor2 has separate members
        /// ending in Hotkey with unspaced values.
        /// </summary>
        public const string GoToDefinition = "Go To Definition";
        public const string PreviewDefinition = "Preview Definition";

        public const string ForceDockExpansion = "Force Dock Expansion";
        public const string ExpandCollapseDocks = "Expand Collapse Docks";

        public const string CloseTab = "Close Tab";

        public const string MoveFocusNext = "Move Focus Next";
        /// <summary>
        /// The identifier is shortened to Prev, but the value spells out "Move Focus Previous".
        /// </summary>
        public const string MoveFocusPrev = "Move Focus Previous";

        public const string FocusAccept = "Focus Accept";

        // Laptop Mode
        public const string LaptopModePan = "Laptop Mode Pan";
        public const string LaptopModeZoom = "Laptop Mode Zoom";
        public const string LaptopModeScroll = "Laptop Mode Scroll";

        // PanArea
        public const string PanAreaPan = "Pan Area Pan";
        public const string PanAreaZoom = "Pan Area Zoom";

        // selection stuff
        public const string SelectMultiple = "Select Multiple";
        public const string SelectRange = "Select Range";
        public const string AddSelection = "Add Selection";
        public const string RemoveSelection = "Remove Selection";

        /// <summary>
        /// Inside this nested class, an unqualified name such as Delete or Backspace resolves to
        /// its own member, not to the outer member with the same identifier.
        /// </summary>
        public static class TextEditor
        {
            /// <summary>
            /// Both values add an "Open" prefix that the identifiers lack: "Open Search in Script"
            /// and "Open Replace in Script".
            /// </summary>
            public const string SearchInScript = "Open Search in Script";
            public const string ReplaceInScript = "Open Replace in Script";

            public const string OpenParentEvent = "Open Parent Event";

            /// <summary>
            /// Caret moves come in three forms built from one base text; for example CaretLeft
            /// holds "Caret Left", CaretLeftSelect appends " + Select", and CaretLeftColumnSelect
            /// appends " + Column Select".
            /// </summary>
            public const string CaretLeft = "Caret Left";
            public const string CaretRight = "Caret Right";
            public const string CaretUp = "Caret Up";
            public const string CaretDown = "Caret Down";

            public const string CaretLeftSelect = "Caret Left + Select";
            public const string CaretRightSelect = "Caret Right + Select";
            public const string CaretUpSelect = "Caret Up + Select";
            public const string CaretDownSelect = "Caret Down + Select";

            public const string CaretLeftColumnSelect = "Caret Left + Column Select";
            public const string CaretRightColumnSelect = "Caret Right + Column Select";
            public const string CaretUpColumnSelect = "Caret Up + Column Select";
            public const string CaretDownColumnSelect = "Caret Down + Column Select";

            /// <summary>
            /// Page, scroll, document and token names have only the " + Select" form; only the
            /// caret, Home and End names also have " + Column Select".
            /// </summary>
            public const string PageUp = "Page Up";
            public const string PageDown = "Page Down";

            public const string PageUpSelect = "Page Up + Select";
            public const string PageDownSelect = "Page Down + Select";

            public const string ScrollUp = "Scroll Up";
            public const string ScrollDown = "Scroll Down";

            public const string ScrollUpSelect = "Scroll Up + Select";
            public const string ScrollDownSelect = "Scroll Down + Select";

            public const string Home = "Home";
            public const string End = "End";
            public const string HomeSelect = "Home + Select";
            public const string EndSelect = "End + Select";
            public const string HomeColumnSelect = "Home + Column Select";
            public const string EndColumnSelect = "End + Column Select";

            public const string DocumentStart = "Document Start";
            public const string DocumentEnd = "Document End";
            public const string DocumentStartSelect = "Document Start + Select";
            public const string DocumentEndSelect = "Document End + Select";

            public const string MoveTokenLeft = "Move Token Left";
            public const string MoveTokenRight = "Move Token Right";
            public const string MoveTokenLeftSelect = "Move Token Left + Select";
            public const string MoveTokenRightSelect = "Move Token Right + Select";

            // Edit Menu
            public const string Indent = "Indent";
            /// <summary>
            /// Indent and Unindent hold plain "Indent" and "Unindent"; TextEditor2 uses
            /// "TE2_Indent" and "TE2_Unindent" for its members of the same names.
            /// </summary>
            public const string Unindent = "Unindent";

            /// <summary>
            /// The value "Text Editor Line Break" differs from TextEditor2.LineBreak, which holds
            /// plain "LineBreak".
            /// </summary>
            public const string LineBreak = "Text Editor Line Break";

            /// <summary>
            /// The "Text Editor" prefix makes this value differ from the outer HotkeyNames.Delete
            /// value, "Delete".
            /// </summary>
            public const string Delete = "Text Editor Delete";

            /// <summary>
            /// TextEditor2 has only the word forms of these, as "DeleteWordStart" and
            /// "DeleteWordEnd" without spaces; the line forms exist only here.
            /// </summary>
            public const string DeleteWordStart = "Delete Word Start";
            public const string DeleteWordEnd = "Delete Word End";
            public const string DeleteLineStart = "Delete Line Start";
            public const string DeleteLineEnd = "Delete Line End";

            public const string Backspace = "Text Editor Backspace";

            public const string ShowSnippets = "Show Snippets";

            // Edit Region
            public const string FoldAllRegions = "Fold All Regions";
            /// <summary>
            /// TextEditor2 repeats both fold names unspaced, as "FoldAllRegions" and
            /// "UnfoldAllRegions", so each set has its own pair.
            /// </summary>
            public const string UnfoldAllRegions = "Unfold All Regions";

            public const string ExpandCollapseRegion = "Expand Collapse Region";

            /// <summary>
            /// The TextEditor2 members of the same names hold the unspaced "PreviousRegion" and
            /// "NextRegion".
            /// </summary>
            public const string PreviousRegion = "Previous Region";
            public const string NextRegion = "Next Region";

            /// <summary>
            /// TextEditor2 uses the shorter values "Comment" and "Uncomment" rather than these
            /// block forms.
            /// </summary>
            public const string CommentBlock = "Comment Block";
            public const string UncommentBlock = "Uncomment Block";

            public const string CodeComplete = "Code Complete";
            /// <summary>
            /// Holds "Go To Line" here, and "GoToLine" in TextEditor2.
            /// </summary>
            public const string GoToLine = "Go To Line";

            public const string DocWindowNextTab = "Doc Window Next Tab";
            public const string DocWindowPrevTab = "Doc Window Previous Tab";

            public const string DecrementTextSize = "Decrement Text Size";
            public const string IncrementTextSize = "Increment Text Size";

            /// <summary>
            /// OpenQuickFixMenu and ReplaceNextOccurence also exist in TextEditor2 with unspaced
            /// values, so the two sets keep separate names for them.
            /// </summary>
            public const string OpenQuickFixMenu = "Open QuickFix Menu";
            public const string ReplaceNextOccurence = "Replace Next Occurence";
            public const string FindUsages = "Find Usages";
            public const string SearchNext = "Search Next";
            /// <summary>
            /// The identifier is shortened to Prev, but the value reads "Search Previous".
            /// </summary>
            public const string SearchPrev = "Search Previous";

            // Feather
            public const string Duplicate = "TextEditor.Duplicate";
            /// <summary>
            /// This value and Duplicate above use a dotted "TextEditor." prefix, while
            /// DoNothingReprint's value starts with "Feather." instead; the TextEditor2 members of
            /// the same names hold "TextEditor2.Duplicate" and "ToggleOverwriteMode".
            /// </summary>
            public const string ToggleOverwriteMode = "TextEditor.ToggleOverwriteMode";
            public const string DoNothingReprint = "Feather.DoNothingReprint";

            public const string EnumerateReferences = "Enumerate References";
            public const string FindAllReferences = "Find All References";
            /// <summary>
            /// Holds "Rename Identifier", which does not repeat the identifier, while
            /// TextEditor2.RefactorIdentifier holds "RefactorIdentifier".
            /// </summary>
            public const string RefactorIdentifier = "Rename Identifier";
        }

        // From atom mode hot keys
        public static class TextEditor2
        {
            /// <summary>
            /// In this set each value equals its identifier except Backspace, Delete, Indent and
            /// Unindent (prefixed "TE2_"), Duplicate ("TextEditor2.Duplicate") and ShowDiagnostics
            /// ("Show Diagnostics").
            /// </summary>
            public const string ToggleAssetNavigation = "ToggleAssetNavigation";
            public const string ToggleDocumentNavigation = "ToggleDocumentNavigation";
            public const string ToggleSymbolsNavigation = "ToggleSymbolsNavigation";

            public const string ToggleCreateAsset = "ToggleCreateAsset";
            public const string ToggleCreateDocument = "ToggleCreateDocument";

            public const string FindInEditor = "FindInEditor";
            public const string ReplaceInEditor = "ReplaceInEditor";

            public const string FindInProject = "FindInProject";

            public const string ReplaceNextOccurence = "ReplaceNextOccurence";

            public const string OpenQuickFixMenu = "OpenQuickFixMenu";

            public const string FoldAllRegions = "FoldAllRegions";
            public const string UnfoldAllRegions = "UnfoldAllRegions";
            public const string ToggleFold = "ToggleFold";
            public const string FoldActiveDocument = "FoldActiveDocument";
            public const string FoldAllDocuments = "FoldAllDocuments";
            public const string UnfoldActiveDocument = "UnfoldActiveDocument";
            public const string UnfoldAllDocuments = "UnfoldAllDocuments";
            public const string Comment = "Comment";
            public const string Uncomment = "Uncomment";
            public const string JoinLines = "JoinLines";

            public const string ConvertToUppercase = "ConvertToUppercase";
            public const string ConvertToLowercase = "ConvertToLowercase";
            public const string ConvertToProperCase = "ConvertToProperCase";
            public const string ConvertToSentenceCase = "ConvertToSentenceCase";

            /// <summary>
            /// Without the "TE2_" prefix, these four values would equal the outer "Backspace" and
            /// "Delete" and TextEditor's "Indent" and "Unindent".
            /// </summary>
            public const string Backspace = "TE2_Backspace";
            public const string Delete = "TE2_Delete";
            public const string Indent = "TE2_Indent";
            public const string DeleteWordStart = "DeleteWordStart";
            public const string DeleteWordEnd = "DeleteWordEnd";
            public const string LineBreak = "LineBreak";
            public const string Unindent = "TE2_Unindent";

            public const string RefactorIdentifier = "RefactorIdentifier";

            /// <summary>
            /// DocStart and DocEnd each pair with an AllDocs form, while Home, End, PageUp and
            /// PageDown have none.
            /// </summary>
            public const string TextCursorDocStart = "TextCursorDocStart";
            public const string TextCursorAllDocsStart = "TextCursorAllDocsStart";

            public const string TextCursorHome = "TextCursorHome";

            public const string TextCursorDocEnd = "TextCursorDocEnd";
            public const string TextCursorAllDocsEnd = "TextCursorAllDocsEnd";

            public const string TextCursorEnd = "TextCursorEnd";

            public const string TextCursorPageUp = "TextCursorPageUp";
            public const string TextCursorPageDown = "TextCursorPageDown";

            public const string MoveToNextHistory = "MoveToNextHistory";

            public const string MoveToPreviousHistory = "MoveToPreviousHistory";

            public const string GoToLine = "GoToLine";

            public const string GoToType = "GoToType";

            public const string NextDocument = "NextDocument";

            public const string PreviousDocument = "PreviousDocument";

            public const string NextRegion = "NextRegion";

            public const string PreviousRegion = "PreviousRegion";

            /// <summary>
            /// These three values end in "Hotkey", unlike the outer GoToDefinition and
            /// PreviewDefinition and TextEditor.FindUsages, whose values are spaced text.
            /// </summary>
            public const string PreviewDefinitionHotkey = "PreviewDefinitionHotkey";

            public const string GoToDefinitionHotkey = "GoToDefinitionHotkey";

            public const string FindUsagesHotkey = "FindUsagesHotkey";

            public const string FormatDocument = "FormatDocument";

            public const string GoToMatchingBrace = "GoToMatchingBrace";

            public const string ShowCodeCompletionParams = "ShowCodeCompletionParams";
            public const string DismissCodeCompletion = "DismissCodeCompletion";

            public const string ToggleOverwriteMode = "ToggleOverwriteMode";

            public const string AcceptCodeCompletionItem = "AcceptCodeCompletionItem";

            // Feather
            public const string Duplicate = "TextEditor2.Duplicate";
            /// <summary>
            /// Kept as spaced text, unlike the unspaced values around it, so searching for
            /// "ShowDiagnostics" will not find it.
            /// </summary>
            public const string ShowDiagnostics = "Show Diagnostics";
        }
    } // HotkeyNames

}
