/*
 * Represents one node of a parse tree built from lexer tokens. Each node holds a token code, the
 * token's text and a source position, and it owns its children as a doubly linked sibling list
 * with head and tail pointers and a count. Nodes are built from a lexer or from explicit values
 * and joined with AddChild, which appends in constant time. The private RemoveChild and
 * VerifyIntegrity maintain and check the same list rules. The remaining methods walk the subtree
 * recursively in pre-order: toString renders an indented, bracketed dump using getTokenString for
 * names, and GetSymbolList and GetNodeList gather identifiers or nodes of one token type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolbeTec.GMLParserLibrary;

public class YYJSAstNode
{
    // Constructor(s):
    public YYJSAstNode()
    {
        // With no arguments the node stands for an opening brace: its text is "{" and its code is
        // that character's code, the same form getTokenString turns back into a single character.
        // m_pos keeps its default value.
        m_tokString = "{";
        m_token = (int)'{';
        m_pNext = null;
        m_pPrev = null;
        m_pChild = null;
        m_pLastChild = null;
        m_numChildren = 0;
    }

    public YYJSAstNode(int _token, string _tokStr, YYLexPos _pos)
    {
        m_tokString = _tokStr;
        m_token = _token;
        m_pNext = null;
        m_pPrev = null;
        m_pChild = null;
        m_pLastChild = null;
        // The position is stored through the copy constructor, so later changes to the caller's
        // YYLexPos value do not reach this node.
        m_pos = new YYLexPos(_pos);
        m_numChildren = 0;
    }

    public YYJSAstNode(JavaScriptLexer _lex)
    {
        // Takes the lexer's current token text, code and position, so the lexer must be positioned
        // on the token this node represents.
        m_tokString = _lex.m_pTokenString;
        m_token = _lex.m_tk;
        m_pNext = null;
        m_pPrev = null;
        m_pChild = null;
        m_pLastChild = null;
        m_pos = new YYLexPos(_lex.m_pos);
        m_numChildren = 0;
    }

    public void AddChild(YYJSAstNode _pNode)
    {
        // Appends at the tail in constant time through m_pLastChild. Adding A and then B to an
        // empty node first gives head = tail = A with count 1, then A.next = B, B.prev = A, tail =
        // B and count 2.
        if (m_pLastChild != null)
        {
            _pNode.m_pPrev = m_pLastChild;
            m_pLastChild.m_pNext = _pNode;
        }
        m_pLastChild = _pNode;
        // Cleared so the new tail always ends the forward chain that toString and the search
        // methods follow.
        _pNode.m_pNext = null;

        // Only the first child added to an empty list becomes the head.
        if (m_pChild == null)
        {
            m_pChild = _pNode;
        }
        ++m_numChildren;
    }

    // Private functions:
    private void RemoveChild(YYJSAstNode _pNode)
    {
        // Unlinks a node that must already be a child of this node; the node's own m_pNext and
        // m_pPrev are left as they were. Removing the tail moves m_pLastChild back to its
        // predecessor, and removing the head moves m_pChild to its successor, so removing the only
        // child leaves both null.
        if (_pNode.m_pNext != null)
        {
            _pNode.m_pNext.m_pPrev = _pNode.m_pPrev;
        }
        else
        {
            m_pLastChild = _pNode.m_pPrev;
        }
        if (_pNode.m_pPrev != null)
        {
            _pNode.m_pPrev.m_pNext = _pNode.m_pNext;
        }
        else
        {
            m_pChild = _pNode.m_pNext;
        }
        // Kept in step with the increment in AddChild; VerifyIntegrity compares this count with
        // the length of the walked chain.
        --m_numChildren;
    }

    /// <summary>
    /// Returns false if following m_pNext from the head loops, or if the number of nodes reached
    /// differs from m_numChildren; m_pPrev and m_pLastChild are not examined.
    /// </summary>
    private bool VerifyIntegrity()
    {
        bool _ok = true;
        int _count = 0;

        // Tortoise & hare algorithm:
        YYJSAstNode _pTortoise = m_pChild;
        // Here pHare moves one node per pass and _pTortoise moves two, so inside a loop the faster
        // pointer gains one node each pass and must land on the slower one. On a straight chain
        // the faster pointer reaches null first and stays there.
        YYJSAstNode pHare = m_pChild;
        while (pHare != null)
        {
            // Counts the nodes reached by the one-step pointer; for three children without a loop
            // the body runs three times and _count ends at 3.
            ++_count;
            pHare = pHare.m_pNext;
            if (_pTortoise != null)
            {
                _pTortoise = _pTortoise.m_pNext;
            }
            if (_pTortoise != null)
            {
                _pTortoise = _pTortoise.m_pNext;
            }


            // The null check stops two null pointers at the end of a straight chain from counting
            // as a meeting.
            if (pHare != null && pHare == _pTortoise)
            {
                // cycle detected!
                _ok = false;
                break;
            }
        }

        _ok = _ok && (_count == m_numChildren);

        return _ok;
    }
    /// <summary>
    /// Indents by _depth copies of _prefix, writes the token name and quoted text, then each child
    /// rendered at _depth + 1 separated by a comma and newline. A leaf identifier x at depth 0
    /// gives [ id="x" ]. A + node with identifier children a and b gives four lines: [ +="+", then
    /// two spaces and [ id="a" ], then two spaces and [ id="b" ], then ].
    /// </summary>
    public string toString(int _depth = 0, string _prefix = "  ")
    {
        #region Save the current node

        var _result = new StringBuilder();

        // Add depth-indentation:
        for (int i = 0; i < _depth; ++i)
        {
            _result.Append(_prefix);
        }

        _result.Append("[ ");
        string _tokString = getTokenString(m_token);
        _result.Append(_tokString);
        _result.Append("=\"");
        _result.Append(m_tokString);
        _result.Append("\"");
        #endregion

        #region Save any children
        YYJSAstNode _pNextChild = m_pChild;
        if (_pNextChild != null)
        {
            _result.Append(", \n");
        }
        while (_pNextChild != null)
        {
            string _childString = _pNextChild.toString(_depth + 1, _prefix);
            _result.Append(_childString);
            _pNextChild = _pNextChild.m_pNext;
            if (_pNextChild != null)
            {
                _result.Append(", \n");
            }
        }

        // The closing layout is chosen by m_numChildren, not by the walk above. With children, the
        // bracket goes on its own line at this node's indentation; otherwise a single space
        // separates it from the text.
        if (m_numChildren > 0)
        {
            _result.Append("\n");
            // Add depth-indentation:
            for (int i = 0; i < _depth; ++i)
            {
                _result.Append(_prefix);
            }
        }
        else
        {
            _result.Append(" ");
        }

        #endregion

        _result.Append("]");

        return _result.ToString();
    }

    /// <summary>
    /// Maps a token code to a short readable name. Codes that match no listed ELexTypes member fall
    /// to the default case: a code up to 255 is shown as that character, so an unmatched 43 becomes
    /// "+", and a code above 255 is shown as its decimal value.
    /// </summary>
    public static string getTokenString(int _token)
    {
        #region Get Token String
        string _tokString = "unknown";
        switch ((JavaScriptLexer.ELexTypes)_token)
        {
            case JavaScriptLexer.ELexTypes.eJS_EOF: _tokString = "eof"; break;

            case JavaScriptLexer.ELexTypes.eJS_STRICTEQ: _tokString = "equal"; break;
            case JavaScriptLexer.ELexTypes.eJS_STRICTTYPEEQ: _tokString = "typeequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_STRICTNEQ: _tokString = "nequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_STRICTTYPENEQ: _tokString = "ntypeequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_LE: _tokString = "lequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_GE: _tokString = "gequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_LSHIFT: _tokString = "lshift"; break;
            case JavaScriptLexer.ELexTypes.eJS_RSHIFT: _tokString = "rshift"; break;
            case JavaScriptLexer.ELexTypes.eJS_RSHIFTU: _tokString = "rshiftu"; break;
            case JavaScriptLexer.ELexTypes.eJS_PLUSPLUS: _tokString = "plusplus"; break;
            case JavaScriptLexer.ELexTypes.eJS_MINUSMINUS: _tokString = "minusminus"; break;

            case JavaScriptLexer.ELexTypes.eJS_AND: _tokString = "andand"; break;
            case JavaScriptLexer.ELexTypes.eJS_OR: _tokString = "oror"; break;
            case JavaScriptLexer.ELexTypes.eJS_INT: _tokString = "int"; break;

            case JavaScriptLexer.ELexTypes.eJS_ASSIGNADD: _tokString = "plusequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNSUBTRACT: _tokString = "minusequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNMULTIPLY: _tokString = "asteriskequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNDIVIDE: _tokString = "slashequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNMODULO: _tokString = "percentequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNLSHIFT: _tokString = "lshiftequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNRSHIFT: _tokString = "rshiftequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNRSHIFTU: _tokString = "rshiftuequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNAND: _tokString = "andequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNOR: _tokString = "orequal"; break;
            case JavaScriptLexer.ELexTypes.eJS_ASSIGNXOR: _tokString = "xorequal"; break;

            case JavaScriptLexer.ELexTypes.eJS_ID: _tokString = "id"; break;
            case JavaScriptLexer.ELexTypes.eJS_STRING: _tokString = "str"; break;
            case JavaScriptLexer.ELexTypes.eJS_REGEXP: _tokString = "regexp"; break;
            case JavaScriptLexer.ELexTypes.eJS_LABEL: _tokString = "label"; break;
            case JavaScriptLexer.ELexTypes.eJS_DUMMYLABEL: _tokString = "dummylabel"; break;
            case JavaScriptLexer.ELexTypes.eJS_FLOAT: _tokString = "float"; break;

            case JavaScriptLexer.ELexTypes.eJS_IF: _tokString = "if"; break;
            case JavaScriptLexer.ELexTypes.eJS_ELSE: _tokString = "else"; break;
            case JavaScriptLexer.ELexTypes.eJS_DO: _tokString = "do"; break;
            case JavaScriptLexer.ELexTypes.eJS_WHILE: _tokString = "while"; break;
            case JavaScriptLexer.ELexTypes.eJS_FOR: _tokString = "for"; break;
            case JavaScriptLexer.ELexTypes.eJS_IN: _tokString = "in"; break;
            case JavaScriptLexer.ELexTypes.eJS_OF: _tokString = "of"; break;
            case JavaScriptLexer.ELexTypes.eJS_BREAK: _tokString = "break"; break;
            case JavaScriptLexer.ELexTypes.eJS_CONTINUE: _tokString = "continue"; break;
            case JavaScriptLexer.ELexTypes.eJS_RETURN: _tokString = "return"; break;
            case JavaScriptLexer.ELexTypes.eJS_VAR: _tokString = "var"; break;
            case JavaScriptLexer.ELexTypes.eJS_LET: _tokString = "let"; break;
            case JavaScriptLexer.ELexTypes.eJS_CONST: _tokString = "const"; break;
            case JavaScriptLexer.ELexTypes.eJS_WITH: _tokString = "with"; break;
            case JavaScriptLexer.ELexTypes.eJS_TRUE: _tokString = "true"; break;
            case JavaScriptLexer.ELexTypes.eJS_FALSE: _tokString = "false"; break;
            case JavaScriptLexer.ELexTypes.eJS_NULL: _tokString = "null"; break;
            case JavaScriptLexer.ELexTypes.eJS_NEW: _tokString = "new"; break;
            case JavaScriptLexer.ELexTypes.eJS_TRY: _tokString = "try"; break;
            case JavaScriptLexer.ELexTypes.eJS_CATCH: _tokString = "catch"; break;
            case JavaScriptLexer.ELexTypes.eJS_FINALLY: _tokString = "finally"; break;
            case JavaScriptLexer.ELexTypes.eJS_THROW: _tokString = "throw"; break;
            case JavaScriptLexer.ELexTypes.eJS_TYPEOF: _tokString = "typeof"; break;
            case JavaScriptLexer.ELexTypes.eJS_VOID: _tokString = "void"; break;
            case JavaScriptLexer.ELexTypes.eJS_DELETE: _tokString = "delete"; break;
            case JavaScriptLexer.ELexTypes.eJS_INSTANCEOF: _tokString = "instanceof"; break;
            case JavaScriptLexer.ELexTypes.eJS_SWITCH: _tokString = "switch"; break;
            case JavaScriptLexer.ELexTypes.eJS_CASE: _tokString = "case"; break;
            case JavaScriptLexer.ELexTypes.eJS_DEFAULT: _tokString = "default"; break;

            default:
                var _sb = new StringBuilder();
                // Convert.ToChar throws OverflowException for a negative code, because only 0
                // through 65535 convert.
                if (_token > 255)
                    _sb.AppendFormat("{0}", _token);
                else
                    _sb.Append(Convert.ToChar(_token));
                _tokString = _sb.ToString();
                break;
        };
        #endregion
        return _tokString;
    }

    /// <summary>
    /// Collects identifier texts from this node and its whole subtree in pre-order, removing
    /// duplicates at every level of the recursion; a subtree whose identifier nodes read a, a, b
    /// yields a and b once each.
    /// </summary>
    public List<string> GetSymbolList()
    {
        List<string> _ret = new List<string>();

        if (m_token == (int)JavaScriptLexer.ELexTypes.eJS_ID)
        {
            _ret.Add(m_tokString);
        }

        for (YYJSAstNode _node = this.m_pChild; _node != null; _node = _node.m_pNext)
        {
            _ret.AddRange(_node.GetSymbolList());
        }

        return _ret.Distinct().ToList();
    }

    /// <summary>
    /// Returns every node in the subtree whose m_token equals tokenType, this node included, in
    /// pre-order. Distinct compares nodes by reference, because the class does not override Equals
    /// here.
    /// </summary>
    public List<YYJSAstNode> GetNodeList(JavaScriptLexer.ELexTypes tokenType)
    {
        List<YYJSAstNode> _ret = new List<YYJSAstNode>();

        if (m_token == (int)tokenType)
        {
            _ret.Add(this);
        }

        for (YYJSAstNode _node = this.m_pChild; _node != null; _node = _node.m_pNext)
        {
            _ret.AddRange(_node.GetNodeList(tokenType));
        }

        return _ret.Distinct().ToList();
    }

    // member variables:
    public int m_token;
    /// <summary>
    /// Token text as read. m_token above holds either an ELexTypes value or, for a single
    /// character, its character code.
    /// </summary>
    public string m_tokString;
    /// <summary>
    /// Holds a copy of the position given to the constructor; the parameterless constructor leaves
    /// it at its default.
    /// </summary>
    public YYLexPos m_pos;

    // doubly linked list and children pointers:
    private YYJSAstNode m_pNext;
    /// <summary>
    /// Together with m_pNext, links siblings in both directions; in this code only the parent's
    /// AddChild and RemoveChild change them.
    /// </summary>
    private YYJSAstNode m_pPrev;
    /// <summary>
    /// Head and tail of this node's child list; both are null when there are no children and the
    /// same node when there is one.
    /// </summary>
    private YYJSAstNode m_pChild;
    private YYJSAstNode m_pLastChild;
    /// <summary>
    /// Public and so writable from outside. AddChild and RemoveChild keep it equal to the chain
    /// length, and toString relies on it for its closing layout.
    /// </summary>
    public int m_numChildren;
}
