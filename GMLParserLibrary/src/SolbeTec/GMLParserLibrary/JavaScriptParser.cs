namespace SolbeTec.GMLParserLibrary;

/// <summary>
/// Checks JavaScript code (the language of ECMA projects) the way GMLParser checks GML: the code is
/// lexed and parsed, and the result carries the syntax errors found.
/// </summary>
public class JavaScriptParser
{
    public GMLInfo ParseExpression(string _expression)
    {
        var lex = new JavaScriptLexer(_expression ?? string.Empty, new StringRef("expression.js", null), 1, 1, 0);
        var ast = new JavaScriptASTCreator(lex);
        ast.parseCode();

        var info = new GMLInfo("expression.js", false);
        info.m_errors.AddRange(lex.m_errors);
        info.m_compiles = info.m_errors.Count == 0;
        return info;
    }
}
