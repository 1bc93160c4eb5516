/*
 * Gathers the editor's behaviour switches and numeric limits, such as tab handling, display
 * toggles, completion and undo depth, into one settable contract that sits beside the colour
 * scheme in the preferences.
 */
namespace FendaRen.Preferences
{
    public interface ICodeEditorOptions
    {
        public bool KeepTabs { get; set; }
        /// <summary>
        /// Tab width, the line cap and undo depth are plain ints, and the contract states no range
        /// for them.
        /// </summary>
        public int TabSize { get; set; }
        public bool ShowWhitespace { get; set; }
        public bool ShowLineNumbers { get; set; }
        public bool ShowTabLines { get; set; }
        public bool EnableColourCoding { get; set; }
        public int MaxLineCount { get; set; }
        public bool AutoIndent { get; set; }
        public bool BraceIndent { get; set; }
        public bool EnableCodeCompletion { get; set; }
        public bool EnableFunctionBracketsCompletion { get; set; }
        public bool EnableContextMenu { get; set; }
        public bool AllowColumnSelection { get; set; }
        public bool AllowBlockComment { get; set; }
        public bool AllowOverwriteMode { get; set; }
        public int UndoStackSize { get; set; }
        public bool HighlightMatches { get; set; }
        public bool HighlightSymbolPairs { get; set; }
        public bool ShowObsoletes { get; set; }
    }
}
