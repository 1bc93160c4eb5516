/*
 * Holds a parse result (tree, comment and string ranges, errors, compile flag) and tests whether a
 * character index lies within a recorded comment or string.
 */
using System.Collections.Generic;

namespace SolbeTec.GMLParserLibrary;

public class JavaScriptInfo
{
    public YYJSAstNode m_root;

    public List<JavaScriptLexer.RangeInfo> m_comments;

    public List<JavaScriptLexer.RangeInfo> m_strings;

    public bool m_compiles;

    public List<YYLexError> m_errors;

    internal Dictionary<string, string> m_locals;

    public bool insideComment(int index)
    {
        foreach (JavaScriptLexer.RangeInfo comment in m_comments)
        {
            // Bounds are exclusive: with start 4 and end 10, indexes 5 through 9 match, but 4 and
            // 10 do not.
            if (index > comment.start_index && index < comment.end_index)
            {
                return true;
            }
        }
        return false;
    }

    public bool insideString(int index)
    {
        foreach (JavaScriptLexer.RangeInfo @string in m_strings)
        {
            // Same exclusive-bounds test as insideComment, over string ranges.
            if (index > @string.start_index && index < @string.end_index)
            {
                return true;
            }
        }
        return false;
    }
}
