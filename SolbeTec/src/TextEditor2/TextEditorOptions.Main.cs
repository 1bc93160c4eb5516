/*
 * Holds the code editor's settings. Each property carries a Prefs attribute with a key, a label
 * and a further identifier, and some also give a preference type. The parameterless constructor
 * fills in hard-coded defaults. The constructor that takes a namespace path skips those defaults
 * and instead passes the instance and the path to PreferencesManager.InitClass.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor2
{
    /// <summary>
    /// Options class for <see cref="TextEditor"/> instance.
    /// </summary>
    public class TextEditorOptions
    {
        /// <summary>
        /// The parameterless constructor assigns no value here, so this starts false.
        /// </summary>
        [Prefs("HighlightCursorLine", "Highlight line caret is on", "codeeditor_highlightcursorline")]
        public bool HighlightCursorLine { get; set; }

        [Prefs("KeepTabs", "Keep tabs", "codeeditor_keeptabs")]
        public bool KeepTabs { get; set; }

        /// <summary>
        /// Marked ePrefType.text_int with an extra argument of 1; the default is 4.
        /// </summary>
        [Prefs("TabSize", "Tab size", "codeeditor_tabsize", ePrefType.text_int, 1)]
        public int TabSize { get; set; }

        [Prefs("ShowWhitespace", "Show whitespace", "codeeditor_showwhitespace")]
        public bool ShowWhitespace { get; set; }

        [Prefs("ShowLineNumbers", "Show line numbers", "codeeditor_showlinenumbers")]
        public bool ShowLineNumbers { get; set; }

        [Prefs("ShowIndentGuide", "Show indent guide", "codeeditor_showindentguide")]
        public bool ShowIndentGuide { get; set; }

        [Prefs("EnableColourCoding", "Enable colour coding", "codeeditor_colourcoding")]
        public bool EnableColourCoding { get; set; }

        [Prefs("AutoIndent", "Match indent on new lines", "codeeditor_matchindent")]
        public bool AutoIndent { get; set; }

        [Prefs("BraceIndent", "Auto indent after curly brace", "codeeditor_braceindent")]
        public bool BraceIndent { get; set; }

        [Prefs("EnableCodeCompletion", "Enable Code Completion", "codeeditor_codecompletion")]
        public bool EnableCodeCompletion { get; set; }

        [Prefs("EnableFunctionBracketsCompletion", "Enable adding brackets to functions", "codeeditor_enablebrackets")]
        public bool EnableFunctionBracketsCompletion { get; set; }

        [Prefs("AllowOverwriteMode", "Allow Overwrite Mode toggling", "codeeditor_overwritemode")]
        public bool AllowOverwriteMode { get; set; }

        /// <summary>
        /// The default of -1 follows the label's rule that any value below zero means unlimited.
        /// </summary>
        [Prefs("UndoStackSize", "Undo/Redo stack limit (<0 unlimited)", "codeeditor_undostacksize", ePrefType.text_int)]
        public int UndoStackSize { get; set; }

        [Prefs("HighlightMatches", "Highlight words which match selection", "codeeditor_highlightmatches")]
        public bool HighlightMatches { get; set; }
        
        [Prefs("HighlightSymbolPairs", "Highlight symbol pairs", "codeeditor_highlight_pairs")]
        public bool HighlightSymbolPairs { get; set; }
        
        /// <summary>
        /// The first Prefs argument is "ShowObsolete", not the property name, so the two need not
        /// match; UseLigatures below is likewise keyed "EnableLigatures".
        /// </summary>
        [Prefs("ShowObsolete", "Colour coding/code completion for obsolete symbols", "codeeditor_show_obsoletes")]
        public bool ShowObsoletes { get; set; }
        
        [Prefs("EnableLigatures", "Show ligatures", "codeeditor_show_ligatures")]
        public bool UseLigatures { get; set; }
        
        /// <summary>
        /// The only property here marked ePrefType.Enum, matching its eScrollBarMode type; the
        /// default is Bar.
        /// </summary>
        [Prefs("VerticalScrollBarMode", "Scrollbar Mode", "codeeditor_scrollbar_mode", ePrefType.Enum)]
        public eScrollBarMode VerticalScrollBarMode { get; set; }

        [Prefs("VerticalScrollBarShowPreviewTooltip", "Show preview tooltip in vertical scrollbar", "codeeditor_scrollbar_show_preview")]
        public bool VerticalScrollBarShowPreviewTooltip { get; set; }

        [Prefs("VerticalScrollBarShowDiagnostics", "Show diagnostics in scrollbar", "codeeditor_scrollbar_show_diagnostics")]
        public bool VerticalScrollBarShowDiagnostics { get; set; }

        /// <summary>
        /// Defaults: tabs are kept at size 4; line numbers, colour coding, both indent options,
        /// completion, overwrite toggling and both highlight options are on; whitespace, the indent
        /// guide, ligatures and the preview tooltip are off.
        /// </summary>
        public TextEditorOptions()
        {
            KeepTabs = true;
            TabSize = 4;
            ShowWhitespace = false;
            ShowLineNumbers = true;
            ShowIndentGuide = false;
            EnableColourCoding = true;
            AutoIndent = true;
            BraceIndent = true;
            EnableCodeCompletion = true;
            EnableFunctionBracketsCompletion = true;
            AllowOverwriteMode = true;
            UndoStackSize = -1;
            HighlightMatches = true;
            HighlightSymbolPairs = true;
            ShowObsoletes = true;
            UseLigatures = false;

            VerticalScrollBarMode = eScrollBarMode.Bar;
            VerticalScrollBarShowPreviewTooltip = false;
            VerticalScrollBarShowDiagnostics = true;
        }

        /// <summary>
        /// This constructor doesn't chain to the parameterless one. Before InitClass runs, every
        /// property therefore holds its type's default (false, 0 or eScrollBarMode's zero value),
        /// not the values set above.
        /// </summary>
        public TextEditorOptions(string _namespacePath)
        {
            PreferencesManager.InitClass(this, _namespacePath);
        }
    }
}
