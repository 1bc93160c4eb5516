/*
 * Declares text editor enums and callbacks for cursor moves, line edits, diagnostics, linting, LSP
 * sync, indentation, scrolling and tabs.
 */
using SolbeTec.GUI.Gadgets.TextEditor2;

namespace SolbeTec.TextEditor2;

public delegate void CursorMovedCallback(TextEditorPanel _doc, CursorMovedArgs _args);

public enum DocumentDiagnosticSeverity
{
	None = 0,
	Error = 1,
	Warn = 2,
	Suggestion = 3,
	Hint = 4,
}

internal delegate int LineEditOperation(int _line, int _column, string _text, bool _bMultiEdit);

/// <summary>
/// All is 3, the sum of SyntaxErrors and TypeErrors, though the enum has no [Flags].
/// </summary>
public enum LintProfile
{
	None = 0,
	SyntaxErrors = 1,
	TypeErrors = 2,
	All = 3,
}

public enum LintType
{
	/// <summary>
	/// Numbered from 0, while DocumentDiagnosticSeverity starts Error at 1, so the two don't
	/// convert by plain cast.
	/// </summary>
	Error = 0,
	Warn = 1,
	Suggestion = 2,
	Ignore = 3,
}

public enum LspDocumentSyncKind
{
	None = 0,
	Full = 1,
	Incremental = 2,
}

public enum eCodeEditorSnappableWidgetOrientation
{
	Top = 1,
	Right = 2,
	Bottom = 3,
	Left = 4,
}

public enum eCursorMode
{
	None = 0,
	Line = 1,
	Box = 2,
}

public enum eCursorMoveType
{
	Default = 0,
	MaintainViewOffset = 1,
	CentreInView = 2,
	ViewTop = 3,
}

public enum eIndentMode
{
	None = 0,
	Keep = 1,
	Braces = 2,
	Full = 3,
}

public enum eScrollBarMode
{
	Bar = 0,
	SmallMap = 1,
	MediumMap = 2,
	LargeMap = 3,
}

public enum eTabType
{
	Space = 0,
	Tab = 1,
}
