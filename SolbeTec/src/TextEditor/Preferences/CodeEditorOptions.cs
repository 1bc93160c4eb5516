/*
 * Holds the code editor's behaviour switches and limits: tabs, whitespace and line-number display,
 * indentation, code completion, undo depth and match highlighting. Most properties carry a Prefs
 * attribute linking them to a codeeditor_ preference key. The parameterless constructor sets fixed
 * defaults, while the namespaced one leaves filling the properties to
 * PreferencesManager.InitClass.
 */
using FendaRen.Preferences;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor.Preferences;

/// <summary>
/// Implements ICodeEditorOptions with settable auto-properties and no validation, so any integer
/// can be stored in the numeric settings.
/// </summary>
public class CodeEditorOptions : ICodeEditorOptions
{
	[Prefs("KeepTabs", "Keep tabs", "codeeditor_keeptabs", ePrefType.boolean)]
	public bool KeepTabs { get; set; }

	/// <summary>
	/// TabSize is the only Prefs attribute here with a trailing extra argument, 1. The default
	/// constructor sets the value to 4.
	/// </summary>
	[Prefs("TabSize", "Tab size", "codeeditor_tabsize", ePrefType.text_int, 1)]
	public int TabSize { get; set; }

	[Prefs("ShowWhitespace", "Show whitespace", "codeeditor_showwhitespace", ePrefType.boolean)]
	public bool ShowWhitespace { get; set; }

	[Prefs("ShowLineNumbers", "Show line numbers", "codeeditor_showlinenumbers", ePrefType.boolean)]
	public bool ShowLineNumbers { get; set; }

	[Prefs("ShowTabLines", "Show tab lines", "codeeditor_showtablines", ePrefType.boolean)]
	public bool ShowTabLines { get; set; }

	[Prefs("EnableColourCoding", "Enable colour coding", "codeeditor_colourcoding", ePrefType.boolean)]
	public bool EnableColourCoding { get; set; }

	/// <summary>
	/// By its own description, 0 or below means no limit, so the default of 0 leaves documents
	/// unbounded.
	/// </summary>
	[Prefs("MaxLineCount", "Document line limit (<=0 no limit)", "codeeditor_maxlinecount", ePrefType.text_int)]
	public int MaxLineCount { get; set; }

	[Prefs("AutoIndent", "Match indent on new lines", "codeeditor_matchindent", ePrefType.boolean)]
	public bool AutoIndent { get; set; }

	[Prefs("BraceIndent", "Auto indent after curly brace", "codeeditor_braceindent", ePrefType.boolean)]
	public bool BraceIndent { get; set; }

	[Prefs("EnableCodeCompletion", "Enable Code Completion", "codeeditor_codecompletion", ePrefType.boolean)]
	public bool EnableCodeCompletion { get; set; }

	[Prefs("EnableFunctionBracketsCompletion", "Enable adding brackets to functions", "codeeditor_enablebrackets",ePrefType.boolean)]
	public bool EnableFunctionBracketsCompletion { get; set; }

	/// <summary>
	/// This property and the three after it carry no Prefs attribute, so unlike the rest they have
	/// no preference key. The parameterless constructor sets all four to true.
	/// </summary>
	public bool EnableContextMenu { get; set; }

	public bool AllowColumnSelection { get; set; }

	public bool AllowBlockComment { get; set; }

	public bool AllowOverwriteMode { get; set; }

	/// <summary>
	/// Unlike MaxLineCount, only values below 0 are described as unlimited, so 0 is not documented
	/// as unlimited here. The default is 200.
	/// </summary>
	[Prefs("UndoStackSize", "Undo/Redo stack limit (<0 unlimited)", "codeeditor_undostacksize",ePrefType.text_int)]
	public int UndoStackSize { get; set; }

	[Prefs("HighlightMatches", "Highlight words which match selection", "codeeditor_highlightselectionmatches",ePrefType.boolean)]
	public bool HighlightMatches { get; set; }

	[Prefs("HighlightSymbolPairs", "Highlight symbol pairs", "codeeditor_highlightsymbolpairmatches", ePrefType.boolean)]
	public bool HighlightSymbolPairs { get; set; }

	[Prefs("ShowObsolete", "Colour coding/code completion for obsolete symbols", "codeeditor_show_obsoletes", ePrefType.boolean)]
	public bool ShowObsoletes { get; set; }

	/// <summary>
	/// Sets every property explicitly, including the ones whose value equals the C# default (false,
	/// or 0).
	/// </summary>
	public CodeEditorOptions()
	{
		this.KeepTabs = true;
		this.TabSize = 4;
		this.ShowWhitespace = false;
		this.ShowLineNumbers = true;
		this.ShowTabLines = false;
		this.EnableColourCoding = true;
		this.MaxLineCount = 0;
		this.AutoIndent = true;
		this.BraceIndent = true;
		this.EnableCodeCompletion = true;
		this.EnableFunctionBracketsCompletion = true;
		this.EnableContextMenu = true;
		this.AllowColumnSelection = true;
		this.AllowBlockComment = true;
		this.AllowOverwriteMode = true;
		this.UndoStackSize = 200;
		this.HighlightMatches = true;
		this.HighlightSymbolPairs = true;
		this.ShowObsoletes = true;
	}

	/// <summary>
	/// Assigns nothing directly. The four properties without a Prefs attribute stay false unless
	/// InitClass sets them, which differs from the parameterless defaults.
	/// </summary>
	public CodeEditorOptions(string _namespacePath)
	{
		PreferencesManager.InitClass(this, _namespacePath);
	}
}
