/*
 * Models a JavaScript syntax tree and the side data gathered while parsing it. Each YYJSAstNode
 * keeps its children as a doubly linked sibling list reached through first-child and last-child
 * pointers plus a running count; AddChild and RemoveChild update these together and
 * VerifyIntegrity checks them. The recursive queries walk the tree depth first, visiting a parent
 * before its children, to build a debug dump, a list of identifier names or a list of nodes of one
 * token type. JavaScriptInfo holds the root along with comment and string ranges, which its two
 * lookups scan to classify a character index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolbeTec.TextEditor
{
    /// <summary>
    /// Represents a generic node within the AST processed by the JavaScript parser
    /// </summary>
    public class YYJSAstNode
    {
        /// <summary>
        /// Token code: either a JavaScriptLexer.ELexTypes value or a single character code such as
        /// '{', a split that getTokenString relies on.
        /// </summary>
        public int     m_token = 0;
        public string  m_tokString = null;
        public YYLexPos m_pos = null;
        /// <summary>
        /// Sibling links; after AddChild, the last child's m_pNext is null.
        /// </summary>
        private YYJSAstNode m_pNext = null;
        private YYJSAstNode m_pPrev = null;
        /// <summary>
        /// First and last child: both null when there are no children, and the same node when there
        /// is one.
        /// </summary>
        private YYJSAstNode m_pChild = null;
        private YYJSAstNode m_pLastChild = null;
        /// <summary>
        /// Must equal the length of the sibling chain; AddChild and RemoveChild keep it in step.
        /// </summary>
        public int m_numChildren = 0;

        /// <summary>
        /// Constructors
        /// </summary>
        public YYJSAstNode()
        {
            // With no arguments, the node stands for a '{' token with no position, so m_pos stays
            // null.
            m_tokString = "{";
            m_token = '{';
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
            // Stores a new YYLexPos built from the argument instead of the caller's object.
            m_pos = new YYLexPos(_pos);
            m_numChildren = 0;
        }

        public YYJSAstNode(JavaScriptLexer _lex)
        {
            // Captures the lexer's current token text, code and position at construction time.
            m_tokString = _lex.m_pTokenString;
            m_token = _lex.m_tk;
            m_pNext = null;
            m_pPrev = null;
            m_pChild = null;
            m_pLastChild = null;
            m_pos = new YYLexPos(_lex.m_pos);
            m_numChildren = 0;
        }

        /// <summary>
        /// Adds a child node to the current node.
        /// </summary>
        /// <param name="_pNode">The node to add.</param>
        public void AddChild(YYJSAstNode _pNode)
        {
            // Appends at the tail in constant time. With children [a, b], adding c sets c's
            // previous link to b, b's next link to c, the tail to c and the count to 3.
            if (m_pLastChild != null)
            {
                _pNode.m_pPrev = m_pLastChild;
                m_pLastChild.m_pNext = _pNode;
            }
            m_pLastChild = _pNode;
            _pNode.m_pNext = null;
            if (m_pChild == null)
                m_pChild = _pNode;
            m_numChildren++;
        }

        /// <summary>
        /// Removes a child node from the current node.
        /// </summary>
        /// <param name="_pNode"></param>
        private void RemoveChild( YYJSAstNode _pNode)
        {
	        // The node must be a child of this node, because the head and tail are patched on that
	        // assumption; the removed node's own links are left as they were. Removing b from [a,
	        // b, c] joins a to c and drops the count to 2.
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
	        m_numChildren--;
        }

        /// <summary>
        /// Verify the integrity of the current AST.
        /// </summary>
        /// <returns></returns>
        private bool VerifyIntegrity()
        {
            // Returns false when the sibling chain loops or its length differs from m_numChildren.
            bool ret = true;

            // based on Floyd's algo... is slow
            YYJSAstNode pNode = m_pChild;

            int count = 0;
            YYJSAstNode pHead = m_pChild;
	        
	        // pHead advances one node per pass and pNode two, so in a looping chain the faster one
	        // catches up and they meet. A three-node chain without a loop ends with count 3.
	        while (pHead != null)
	        {
		        count++;
		        pHead = pHead.m_pNext;

		        // already moved head one
		        if (pNode != null)
			        pNode = pNode.m_pNext;

		        // but now we want to move it another
		        if (pNode != null)
			        pNode = pNode.m_pNext;

		        // did we hit a wall?
		        if ((pHead != null) && (pHead == pNode))
		        {
			        ret = false;
			        break;
		        }
	        }
	        // A chain that ends normally still fails the check when its length disagrees with the
	        // stored count.
	        if (count!=m_numChildren)
	        {
		        ret = false;
	        }
            return ret;
        }

        /// <summary>
        /// Returns an easy to debug formatting of the AST tree starting from this node.
        /// </summary>
        /// <param name="_depth">The starting depth of the tree. Usually 0 unless debugging a branch.</param>
        /// <param name="_prefix">The prefix string to prepend to whitespace. Usually just a space.</param>
        /// <returns></returns>
        public string toString(int _depth=0, string _prefix="  ")
        {
            // Builds the dump recursively, indenting each level by one more prefix. A leaf id x
            // prints as [ id="x" ]. A '{' node holding that leaf at depth 0 puts the child on its
            // own line, indented by two spaces, and its closing bracket on a line of its own.
            StringBuilder ret = new StringBuilder();
            for (int i=0; i<_depth; i++) ret.Append(_prefix);
	        ret.Append("[ ");
	        string tokenString = getTokenString(m_token);
	        ret.Append(tokenString);
	        ret.Append("=\"");
	        ret.Append(m_tokString);
	        ret.Append("\"");

	        YYJSAstNode pChild = m_pChild;

	        if (pChild!=null) ret.Append(", \n");
	        while (pChild!=null)
	        {
		        string sChild = pChild.toString(_depth+1, _prefix);
		        ret.Append(sChild);
		        pChild = pChild.m_pNext;
		        if (pChild!=null)
			        ret.Append(", \n");
	        }
	        // With children, the closing bracket goes on a new line at this node's indent; a leaf
	        // closes on the same line after a space.
	        if (m_numChildren > 0)
	        {
                ret.Append("\n");
		        for (int i=0; i<_depth; i++) ret.Append(_prefix);
	        }
            else
            {
                ret.Append(" ");
            }
	        ret.Append("]");

            return ret.ToString();
        }

        /// <summary>
        /// Returns a string represenation of a token type.
        /// </summary>
        /// <param name="_token"></param>
        /// <returns></returns>
        public static string getTokenString( int _token )
        {
            // Named lexer types map to fixed names; every other code falls to the default branch.
            string ret = "unknown";

            switch (_token)
	        {
	        case (int)JavaScriptLexer.ELexTypes.LT_EQUAL:			ret="equal"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_TYPEEQUAL:		ret="typeequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_NEQUAL:			ret="nequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_NTYPEEQUAL:		ret="ntypeequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_LEQUAL:			ret="lequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_GEQUAL:			ret="gequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_LSHIFT:			ret="lshift"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_RSHIFT:			ret="rshift"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_RSHIFTU:			ret="rshiftu"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_PLUSPLUS:			ret="plusplus"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_MINUSMINUS:		ret="minusminus"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_ANDAND:			ret="andand"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_OROR:				ret="oror"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_INT:				ret="int"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_PLUSEQUAL:		ret="plusequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_MINUSEQUAL:		ret="minusequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_ASTERISKEQUAL:	ret="asteriskequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_SLASHEQUAL:		ret="slashequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_PERCENTEQUAL:		ret="percentequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_LSHIFTEQUAL:		ret="lshiftequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_RSHIFTEQUAL:		ret="rshiftequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_RSHIFTUEQUAL:		ret="rshiftuequal"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_ANDEQUAL:			ret="andequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_OREQUAL:			ret="orequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_XOREQUAL:			ret="xorequal"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_ID:				ret="id"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_STR:				ret="str"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_REGEXP:			ret="regexp"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_LABEL:			ret="label"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_DUMMY_LABEL:		ret="dummylabel"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_FLOAT:			ret="float"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_IF:				ret="if"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_ELSE:				ret="else"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_DO:				ret="do"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_WHILE:			ret="while"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_FOR:				ret="for"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_IN:				ret="in"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_OF:				ret="of"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_BREAK:			ret="break"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_CONTINUE:			ret="continue"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_RETURN:			ret="return"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_VAR:				ret="var"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_LET:				ret="let"   			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_CONST:			ret="const"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_WITH:				ret="with"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_TRUE:				ret="true"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_FALSE:			ret="false"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_NULL:				ret="null"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_NEW:				ret="new"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_TRY:				ret="try"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_CATCH:			ret="catch"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_FINALLY:			ret="finally"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_THROW:			ret="throw"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_TYPEOF:			ret="typeof"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_VOID:				ret="void"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_DELETE:			ret="delete"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_INSTANCEOF:		ret="instanceof"		; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_SWITCH:			ret="switch"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_CASE:				ret="case"				; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_DEFAULT:			ret="default"			; break;
	        case (int)JavaScriptLexer.ELexTypes.LT_EOF:				ret="eof"				; break;
	        default:
                {
                    StringBuilder ss = new StringBuilder();
                    // Codes above 255 print as their number; lower codes print as the character
                    // itself, so 59 prints as ;. A negative code makes Convert.ToChar throw
                    // OverflowException.
                    if (_token> 255)
                        ss.AppendFormat("{0}", _token);
                    else
                        ss.Append(Convert.ToChar(_token));
                    ret = ss.ToString();
                }
                break;
	        }
	        return ret;
        }

        /// <summary>
        /// Returns an easily processed List of symbol names in the order they appear within the AST.
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<string> GetSymbolList()
        {
            // Collects identifier text from this node, then from each child subtree in sibling
            // order.
            System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();

            //add this node's contribution
            if (this.m_token == Convert.ToInt32(JavaScriptLexer.ELexTypes.LT_ID))
            {
                ret.Add(this.m_tokString);
            }

            //and the node's children...
            for (YYJSAstNode pHead = this.m_pChild; pHead!=null; pHead=pHead.m_pNext)
            {
                ret.AddRange(pHead.GetSymbolList());
            }

            // Duplicate names are dropped at every level, so a name used twice appears once.
            ret = ret.Distinct().ToList();
            return ret;
        }

        /// <summary>
        /// Returns an easily processed List of nodes of a specific type in the order they appear within the AST.
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<YYJSAstNode> GetNodeList(JavaScriptLexer.ELexTypes tokenType)
        {
            // Same walk as GetSymbolList, but it keeps the matching nodes themselves.
            System.Collections.Generic.List<YYJSAstNode> ret = new System.Collections.Generic.List<YYJSAstNode>();

            //add this node's contribution
            if (this.m_token == Convert.ToInt32(tokenType))
            {
                ret.Add(this);
            }

            //and the node's children...
            for (YYJSAstNode pHead = this.m_pChild; pHead!=null; pHead=pHead.m_pNext)
            {
                ret.AddRange(pHead.GetNodeList(tokenType));
            }

            // YYJSAstNode does not override Equals, so Distinct only removes repeats of the same
            // instance; separate nodes with equal tokens all stay.
            ret = ret.Distinct().ToList();
            return ret;
        }
    }

    /// <summary>
    /// Provides a collection of useful information parsed from a set of JavaScript.
    /// </summary>
    public class JavaScriptInfo
    {
        /// <summary>
        /// Root of the parsed tree; null until set.
        /// </summary>
        public YYJSAstNode m_root= null;

        // collected by parser along with line/line info for asset replacement
        public List<JavaScriptLexer.RangeInfo> m_comments;
        /// <summary>
        /// Ranges of string literals, scanned by insideString.
        /// </summary>
        public List<JavaScriptLexer.RangeInfo> m_strings;
        
        // functional info
        public bool m_compiles;

        internal List<YYLexError>				m_errors;
        internal Dictionary<string, string>	m_locals; // these are contained inside functions...

        /// <summary>
        /// Determines if a given index is inside a comment.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool insideComment(int index)
        {
            // Both bounds are exclusive: for a range from 10 to 20, indices 11 to 19 count as
            // inside, while 10 and 20 do not. Nothing here initialises m_comments, so calling this
            // while it is null throws NullReferenceException.
            foreach (JavaScriptLexer.RangeInfo rang in m_comments)
            {
                if ((index>rang.start_index) && (index<rang.end_index))
                    return true;
            }
	        return false;
        }

        /// <summary>
        /// Determines if a given index is inside a string.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool insideString(int index)
        {
            // Same exclusive test as insideComment, applied to m_strings; the first matching range
            // ends the scan.
            foreach (JavaScriptLexer.RangeInfo rang in m_strings)
            {
                if ((index > rang.start_index) && (index < rang.end_index))
                    return true;
            }
	        return false;
        }
    }
}
