namespace SolbeTec.TextEditor2;

/// <summary>
/// Explicitly defines a definition link to send to the language server.
/// This is used when specialized data is involved; normal file-based definitions
/// should be left as DocumentUri
/// </summary>
public sealed record DocumentDefinitionLink(
    string SourceFile,
    int Line,
    int StartColumn,
    int EndColumn
);
