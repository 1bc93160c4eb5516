namespace SolbeTec.TextEditor
{
    /// <summary>
    /// Code definition for the JavaScript (.js) code files of a project: the GML definition's
    /// parsing, completion, references and regions, applied only to code files ending in "js"
    /// (AddCodeCallback skips files whose name does not end with the definition's extension).
    /// TextEditorManager gives it the same built-in symbols as GML with the JavaScript keywords.
    /// </summary>
    internal class JSDef : GMLDef
    {
        public JSDef(string _symbols, string _keywords)
            : base(_symbols, _keywords)
        {
            m_extension = "js";
        }
    }
}
