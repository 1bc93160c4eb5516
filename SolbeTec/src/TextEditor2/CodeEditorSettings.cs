/*
 * Holds the code editor's user preferences as attributed properties that PreferencesManager reads,
 * writes and lays out by key and order number. The parameterless constructor supplies defaults,
 * while LoadFromPreferences fetches a stored instance and subscribes that instance's change
 * handler. When any changed key falls under PreferenceNamespace, Refresh copies fresh values onto
 * that same object and OnChange then passes the change on to listeners. Save pushes the whole
 * object back into PreferencesManager and writes it to the user directory. Register announces both
 * this type and FeatherSettings to PreferencesManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Graphics.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.TextEditor2;

public class CodeEditorSettings
{
    /// <summary>
    /// Shared prefix for every Prefs key below; for example the Enabled key interpolates to
    /// "cloud.Code Editor 2.Enabled". PreferencesManager_OnChange uses the same prefix to decide
    /// whether a change concerns this class, so changing it moves both the stored keys and the
    /// filter.
    /// </summary>
    public const string PreferenceNamespace = "cloud.Code Editor 2";
    /// <summary>
    /// Spelled out as a literal rather than interpolated, but it equals PreferenceNamespace
    /// followed by ".DefaultCloseChoice", so a change to this key also passes the prefix test in
    /// PreferencesManager_OnChange.
    /// </summary>
    public const string DefaultCloseChoice = "cloud.Code Editor 2.DefaultCloseChoice";
    
    
    /// <summary>
    /// Raised from PreferencesManager_OnChange after Refresh, with the complete list of changed
    /// keys; that list can include keys from other namespaces, so a listener that cares which
    /// setting moved has to filter it itself.
    /// </summary>
    public WeakEventStruct<PreferencesManager.PreferenceChangeEvent> OnChange = new WeakEventStruct<PreferencesManager.PreferenceChangeEvent>();
    
    #region Prefs - Options > Editing > Code Editor
    
    #region General

    /// <summary>
    /// Defaults to false in the parameterless constructor, unlike most switches here, and the
    /// attribute also ties it to the "code-editor" feature flag.
    /// </summary>
    [Prefs($"{PreferenceNamespace}.Enabled", 1, "Enabled", "", ePrefType.boolean,
        [null, null, "CE1HotkeyChordResetConfirm", null],
        FeatureFlag = "code-editor")]
    public bool Enabled { get; set; }

    [Prefs($"{PreferenceNamespace}.OpenAssetInInspector", 2, "Open Asset in Inspector when Editor is opened.", "codeeditor_openassetininspector",
        ePrefType.boolean, [])]
    public bool OpenAssetInInspector { get; set; }

    [Prefs($"{PreferenceNamespace}.DebuggerMakesDocumentsReadOnly", 3, "Lock Documents when Debugger is Active.", "codeeditor_debuggermakesdocumentsreadonly",
        ePrefType.boolean, [])]
    public bool DebuggerMakesDocumentsReadOnly { get; set; }
    
    [Prefs($"{PreferenceNamespace}.DefaultDeleteDocumentChoice", 4, "Default Delete Document Choice", "codeeditor_defaultdeletedocumentbehavior", ePrefType.Enum,
        [false, false])]
    public ConfirmDialog.eStandardConfirmPreference DefaultDeleteDocumentBehavior { get; set; }
    
    #endregion Prefs - Options > Editing > Code Editor-General
    
    #region Prefs - Options > Editing > Code Editor-EditorView
    
    /// <summary>
    /// Properties whose names start with a double underscore and use ePrefType.Enum hold no setting.
    /// The order numbers 100, 200, 300 and so on open a section, and the options in that section
    /// follow in numeric order.
    /// </summary>
    [Prefs($"{PreferenceNamespace}.Label_EditorView", 100, "Editor View", "TextEditor_Options_Label_EditorView",
        ePrefType.Enum, [])]
    public bool __Label_EditorView { get; set; }
    
    [Prefs($"{PreferenceNamespace}.NavigationOrientation", 101, "Navigation Orientation", "codeeditor_navigationorientation", ePrefType.Enum,
        [false, false])]
    public eCodeEditorSnappableWidgetOrientation NavigationOrientation { get; set; } 
    
    [Prefs($"{PreferenceNamespace}.MultiDocumentMode", 102, "Show all documents in single view", "codeeditor_multidocumentmode", ePrefType.boolean, [])]
    public bool MultiDocumentMode { get; set; }
    
    [Prefs($"{PreferenceNamespace}.PrecedingPadLines", 103, "Padding lines preceding Document", "codeeditor_preceding_pad_lines", ePrefType.text_int, [0])]
    public int PrecedingPadLines { get; set; }
    
    [Prefs($"{PreferenceNamespace}.FollowingPadLines", 104, "Padding lines following Document", "codeeditor_following_pad_lines", ePrefType.text_int, [0])]
    public int FollowingPadLines { get; set; }
    
    #endregion Prefs - Options > Editing > Code Editor-EditorView - EditorView
    
    #region Prefs - Options > Editing > Code Editor-Gutter
    
    [Prefs($"{PreferenceNamespace}.Label_Gutter", 200, "Gutter", "TextEditor_Options_Label_Gutter",
        ePrefType.Enum, [])]
    public bool __Label_Gutter { get; set; }
    
    [Prefs($"{PreferenceNamespace}.ShowLineNumbers", 201, "Show line numbers", "codeeditor_showlinenumbers", ePrefType.boolean, [])]
    public bool ShowLineNumbers { get; set; }
    
    #endregion Prefs - Options > Editing > Code Editor-Gutter
    
    #region Prefs - Options > Editing > Code Editor-Scrollbars

    [Prefs($"{PreferenceNamespace}.Label_Scrollbars", 300, "Scrollbars", "TextEditor_Options_Label_Scrollbars",
        ePrefType.Enum, [])]
    public bool __Label_Scrollbars { get; set; }
    
    [Prefs($"{PreferenceNamespace}.VerticalScrollBarMode", 301, "Scrollbar Mode", "codeeditor_scrollbar_mode", ePrefType.Enum, [])]
    public eScrollBarMode VerticalScrollBarMode { get; set; }
    
    [Prefs($"{PreferenceNamespace}.VerticalScrollBarShowPreviewTooltip", 302, "Show preview tooltip in vertical scrollbar", "codeeditor_scrollbar_show_preview", ePrefType.boolean, [])]
    public bool VerticalScrollBarShowPreviewTooltip { get; set; }
    
    [Prefs($"{PreferenceNamespace}.VerticalScrollBarShowDiagnostics", 303, "Show diagnostics in scrollbar", "codeeditor_scrollbar_show_diagnostics", ePrefType.boolean, [])]
    public bool VerticalScrollBarShowDiagnostics { get; set; }
    
    [Prefs($"{PreferenceNamespace}.AllowOverscroll", 303, "Allow overscroll", "codeeditor_overscroll", ePrefType.boolean, [])]
    public bool AllowOverscroll { get; set; }

    [Prefs($"{PreferenceNamespace}.StickyHeaderForDocuments", 305, "Show Sticky Headers for Documents", "codeeditor_stickyheader_documents", ePrefType.boolean, [])]
    public bool StickyHeaderForDocuments { get; set; }
    
    [Prefs($"{PreferenceNamespace}.StickyHeaderForStatements", 306, "Show Sticky Headers for Statements", "codeeditor_stickyheader_statements", ePrefType.boolean, [])]
    public bool StickyHeaderForStatements { get; set; }
    
    #endregion Prefs - Options > Editing > Code Editor-Scrollbars
    
    #region Prefs - Options > Editing > Code Editor-Editor

    [Prefs($"{PreferenceNamespace}.Label_Editor", 400, "Editor", "TextEditor_Options_Label_Editor",
        ePrefType.Enum, [])]
    public bool __Label_Editor { get; set; }
    
    /// <summary>
    /// Backing field exists because the setter has a side effect; assigning tabSize directly would
    /// leave HbFontManager.TabSize out of step with this value.
    /// </summary>
    private int tabSize;
    [Prefs($"{PreferenceNamespace}.TabSize", 401, "Tab size", "codeeditor_tabsize", ePrefType.text_int, [1])]
    public int TabSize
    {
        get => tabSize;
        set
        {
            tabSize = value;
            // Every assignment goes through here, including the constructor default of 4 and each
            // Refresh, so merely constructing a CodeEditorSettings sets HbFontManager.TabSize to
            // 4.
            HbFontManager.TabSize = value;
        }
    }

    [Prefs($"{PreferenceNamespace}.TabType", 402, "Tab Type", "codeeditor_tabtype", ePrefType.Enum, [])]
    public eTabType TabType { get; set; }
    
    [Prefs($"{PreferenceNamespace}.DetectTabType", 403, "Detect Tab Type", "codeeditor_detecttabtype", ePrefType.boolean, []) ]
    public bool DetectTabType { get; set; }
    
    [Prefs($"{PreferenceNamespace}.ShowIndentGuide", 404, "Show indent guide", "codeeditor_showindentguide", ePrefType.boolean, []) ]
    public bool ShowIndentGuide { get; set; }
    
    [Prefs($"{PreferenceNamespace}.ShowWhitespace", 405, "Show whitespace", "codeeditor_showwhitespace", ePrefType.boolean, [])]
    public bool ShowWhitespace { get; set; }
    
    [Prefs($"{PreferenceNamespace}.ShowRainbowBrackets", 406, "Show rainbow brackets", "codeeditor_showrainbowbrackets", ePrefType.boolean, [])]
    public bool ShowRainbowBrackets { get; set; }
    
    [Prefs($"{PreferenceNamespace}.HighlightCursorLine", 407, "Highlight line caret is on", "codeeditor_highlightcursorline", ePrefType.boolean, [])]
    public bool HighlightCursorLine { get; set; }
    
    [Prefs($"{PreferenceNamespace}.HighlightSelectionMatches", 408, "Highlight words which match selection", "codeeditor_highlightselectionmatches", ePrefType.boolean, [])]
    public bool HighlightSelectionMatches { get; set; }
    
    [Prefs($"{PreferenceNamespace}.HighlightSymbolPairsMatches", 409, "Highlight symbol pairs", "codeeditor_highlightsymbolpairmatches", ePrefType.boolean, [])]
    public bool HighlightSymbolPairsMatches { get; set; }
    
    #endregion Prefs - Options > Editing > Code Editor-Editor
    
    #region Prefs - Options > Editing > Code Editor-Editing
    
    [Prefs($"{PreferenceNamespace}.Label_Editing", 500, "Editing", "TextEditor_Options_Label_Editing",
        ePrefType.Enum, [])]
    public bool __Label_Editing { get; set; }
    
    [Prefs($"{PreferenceNamespace}.AutoFillJsDoc", 501, "Autofill jsdoc header comments", "codeeditor_autofilljsdoc", ePrefType.boolean, [])]
    public bool AutoFillJsDoc { get; set; }
    
    [Prefs($"{PreferenceNamespace}.AutoExtendMultilineComments", 502, "Auto extend multiline comments on new line", "codeeditor_extendmultilinecomments", ePrefType.boolean, [])]
    public bool AutoExtendMultilineComments { get; set; }
    
    [Prefs($"{PreferenceNamespace}.AutoInsertBraces", 503, "Auto insert braces", "codeeditor_autoinsertbraces", ePrefType.boolean, [])]
    public bool AutoInsertBraces { get; set; }

    [Prefs($"{PreferenceNamespace}.AllowOverwriteMode", 504, "Allow Overwrite Mode", "codeeditor_allow_overwritemode", ePrefType.boolean, [])]
    public bool AllowOverwriteMode { get; set; }

    [Prefs($"{PreferenceNamespace}.IndentMode", 505, "Auto Indent Mode", "codeeditor_indentmode", ePrefType.Enum, [])]
    public eIndentMode IndentMode { get; set; }

    [Prefs($"{PreferenceNamespace}.AllowSelectionDragAndDrop", 507, "Allow selected text to be dragged and dropped", "codeeditor_selectiondraganddrop", ePrefType.boolean, [])]
    public bool AllowSelectionDragAndDrop { get; set; }
    
    [Prefs($"{PreferenceNamespace}.AutoTrimLeadingWhitespaceOnBackspace", 508, "Trim leading whitespace on backspace", "codeeditor_autotrimwhitespaceonbackspace", ePrefType.boolean, [])]
    public bool AutoTrimLeadingWhitespaceOnBackspace { get; set; }
    
    [Prefs($"{PreferenceNamespace}.AutoInsertWhitespaceOnLineJoin", 509, "Insert separating whitespace when joining lines", "codeeditor_autoinsertseparatingwhitespace", ePrefType.boolean, [])]
    public bool AutoInsertWhitespaceOnLineJoin { get; set; }
    
    [Prefs($"{PreferenceNamespace}.UseStrictSelectionCommenting", 510, "Prefer strict commenting of selected text over commenting selected lines", "codeeditor_usestrictselectioncommenting", ePrefType.boolean, [])]
    public bool UseStrictSelectionCommenting { get; set; }
    
    [Prefs($"{PreferenceNamespace}.DisableEagerCodeCompletionInvocation", 511, "Disable Space Bar with Code Completion", "codeeditor_disableeagercodecompletioninvocation", ePrefType.boolean, [])]
    public bool DisableEagerCodeCompletionInvocation { get; set; }
    
    /// <summary>
    /// Constructor default is 200; the label describes negative values as unlimited, and nothing in
    /// this class clamps or checks the number.
    /// </summary>
    [Prefs($"{PreferenceNamespace}.UndoStackSize", 599, "Undo/Redo stack limit (<0 unlimited)", "codeeditor_undostacksize", ePrefType.text_int, [])] 
    public int UndoStackSize { get; set; }
    
    
    #endregion Prefs - Options > Editing > Code Editor-Editing
    
    #endregion Prefs - Options > Editing > Code Editor
    
    /// <summary>
    /// Supplies defaults for a fresh object; the __Label_ properties are left false because they
    /// hold no setting. A new preference property needs a default here and a copy line in Refresh,
    /// or it stays at its type's default and never picks up stored changes.
    /// </summary>
    public CodeEditorSettings()
    {
        DefaultDeleteDocumentBehavior = ConfirmDialog.eStandardConfirmPreference.ShowDialog;
        OpenAssetInInspector = true;
        DebuggerMakesDocumentsReadOnly = true;
        NavigationOrientation = eCodeEditorSnappableWidgetOrientation.Top;
        TabType = eTabType.Space;
        DetectTabType = true;
        IndentMode = eIndentMode.Full;
        TabSize = 4;
        ShowWhitespace = false;
        ShowLineNumbers = true;
        ShowIndentGuide = true;
        MultiDocumentMode = true;
        AutoInsertBraces = true;
        AllowOverwriteMode = true;
        AllowOverscroll = false;
        UndoStackSize = 200;
        HighlightSelectionMatches = true;
        HighlightSymbolPairsMatches = true;
        AutoFillJsDoc = false;
        AutoExtendMultilineComments = true;
        ShowRainbowBrackets = true;
        HighlightCursorLine = true;
        AllowSelectionDragAndDrop = true;
        AutoTrimLeadingWhitespaceOnBackspace = true;
        AutoInsertWhitespaceOnLineJoin = true;
        UseStrictSelectionCommenting = true;
        DisableEagerCodeCompletionInvocation = false;
        VerticalScrollBarMode = eScrollBarMode.MediumMap;
        VerticalScrollBarShowPreviewTooltip = true;
        VerticalScrollBarShowDiagnostics = false;
        StickyHeaderForDocuments = true;
        StickyHeaderForStatements = false;
        PrecedingPadLines = 1;
        FollowingPadLines = 4;
        Enabled = false;
    }

    /// <summary>
    /// Unlike the parameterless constructor, no defaults are applied here, so every value comes
    /// only from what PreferencesManager.InitClass assigns for the given namespace path; TabSize
    /// reaches HbFontManager only if InitClass sets the property.
    /// </summary>
    public CodeEditorSettings(string _namespacePath)
    {
        PreferencesManager.InitClass(this, _namespacePath);
    }
    
    /// <summary>
    /// Writes this object into PreferencesManager with Set between UpdateBegin and UpdateEnd, and
    /// only after UpdateEnd calls Save on the "${user_directory}" location.
    /// </summary>
    public void Save()
    {
        PreferencesManager.UpdateBegin();
        PreferencesManager.Set<CodeEditorSettings>(this);
        PreferencesManager.UpdateEnd();
        PreferencesManager.Save("${user_directory}", true);
    }
    
    /// <summary>
    /// Handler subscribed in LoadFromPreferences; Any with StartsWith needs just one matching key,
    /// e.g. ["cloud.Feather Settings.Enabled"] does nothing while ["cloud.Feather
    /// Settings.Enabled", "cloud.Code Editor 2.TabSize"] refreshes and forwards both keys.
    /// </summary>
    private void PreferencesManager_OnChange(List<string> changed)
    {
        if (changed.Any(str => { return str.StartsWith(PreferenceNamespace); }))
        {
            // Refresh runs before OnChange.Throw so that listeners already read the new values
            // when they are called.
            Refresh();
            OnChange.Throw(changed);
        }
    }
    
    /// <summary>
    /// Copies values property by property onto this instance rather than replacing it, so code
    /// holding a reference to this object sees the new settings. The __Label_ properties are not
    /// copied, and a property left out of this list keeps its loaded value after later changes even
    /// though Save still writes it.
    /// </summary>
    public void Refresh()
    {
        var newValues = PreferencesManager.Get<CodeEditorSettings>();

        Enabled = newValues.Enabled;
        OpenAssetInInspector = newValues.OpenAssetInInspector;
        DebuggerMakesDocumentsReadOnly = newValues.DebuggerMakesDocumentsReadOnly;
        DefaultDeleteDocumentBehavior = newValues.DefaultDeleteDocumentBehavior;
        NavigationOrientation = newValues.NavigationOrientation;
        TabType = newValues.TabType;
        DetectTabType = newValues.DetectTabType;
        IndentMode = newValues.IndentMode;
        // Goes through the TabSize setter, so a refreshed tab size also reaches
        // HbFontManager.TabSize.
        TabSize = newValues.TabSize;
        HighlightCursorLine = newValues.HighlightCursorLine;
        ShowRainbowBrackets = newValues.ShowRainbowBrackets;
        ShowWhitespace = newValues.ShowWhitespace;
        ShowLineNumbers = newValues.ShowLineNumbers;
        MultiDocumentMode = newValues.MultiDocumentMode;
        ShowIndentGuide = newValues.ShowIndentGuide;
        AutoInsertBraces = newValues.AutoInsertBraces;
        AutoFillJsDoc = newValues.AutoFillJsDoc;
        AutoExtendMultilineComments = newValues.AutoExtendMultilineComments;
        AllowOverwriteMode = newValues.AllowOverwriteMode;
        AllowOverscroll = newValues.AllowOverscroll;
        UndoStackSize = newValues.UndoStackSize;
        HighlightSelectionMatches = newValues.HighlightSelectionMatches;
        HighlightSymbolPairsMatches = newValues.HighlightSymbolPairsMatches;
        VerticalScrollBarMode = newValues.VerticalScrollBarMode;
        VerticalScrollBarShowPreviewTooltip = newValues.VerticalScrollBarShowPreviewTooltip;
        VerticalScrollBarShowDiagnostics = newValues.VerticalScrollBarShowDiagnostics;
        PrecedingPadLines = newValues.PrecedingPadLines;
        FollowingPadLines = newValues.FollowingPadLines;
        StickyHeaderForDocuments = newValues.StickyHeaderForDocuments;
        StickyHeaderForStatements = newValues.StickyHeaderForStatements;
        AllowSelectionDragAndDrop = newValues.AllowSelectionDragAndDrop;
        AutoTrimLeadingWhitespaceOnBackspace = newValues.AutoTrimLeadingWhitespaceOnBackspace;
        AutoInsertWhitespaceOnLineJoin = newValues.AutoInsertWhitespaceOnLineJoin;
        UseStrictSelectionCommenting = newValues.UseStrictSelectionCommenting;
        DisableEagerCodeCompletionInvocation = newValues.DisableEagerCodeCompletionInvocation;
    }
    
    /// <summary>
    /// The subscribed handler belongs to the returned object, so that object is the one Refresh
    /// keeps current; a caller must keep using this instance rather than a new CodeEditorSettings()
    /// to see later changes.
    /// </summary>
    public static CodeEditorSettings LoadFromPreferences()
    {
        var codeEditorSettings = PreferencesManager.Get<CodeEditorSettings>();
        PreferencesManager.OnChange.DoEveryTime((PreferencesManager.PreferenceChangeEvent)codeEditorSettings.PreferencesManager_OnChange);

        return codeEditorSettings;
    }
    
    /// <summary>
    /// One call registers both settings types, this one and FeatherSettings, with
    /// PreferencesManager.
    /// </summary>
    public static void Register()
    {
        PreferencesManager.Register(typeof(CodeEditorSettings));
        PreferencesManager.Register(typeof(FeatherSettings));
    }
}
