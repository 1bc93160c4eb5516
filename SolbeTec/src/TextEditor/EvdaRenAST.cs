/*
 * Builds and queries a linked syntax tree over source text, and holds the results gathered from
 * analysing that text. Each YYGMLAstNode keeps its children as a doubly linked list reached
 * through m_pChild and m_pLastChild. m_pNext and m_pPrev link the siblings, and m_pParent points
 * back up the tree. The range, lookup, symbol and node-list queries are all recursive: they start
 * at a node, go to its first child, and walk along the sibling chain. GMLInfo pairs the root node
 * with character ranges, errors, docs and globals, so callers can ask whether a text index falls
 * inside code or inside a comment.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.TextEditor
{
    /// <summary>
    /// Holds the results for one piece of analysed text; the range queries below expect
    /// lstRangeCodeOnly and lstRangeCommentOnly to be set before they are called.
    /// </summary>
    sealed class GMLInfo
    {
        internal YYGMLAstNode m_astRoot;
        internal List<GMLLexer.RangeInfo> lstRangeCodeOnly; // list of all code only (no comments or strings) character ranges
        internal List<GMLLexer.RangeInfo> lstRangeCommentOnly; // list of all comment character ranges
        internal bool m_hasSemicolons;
        internal List<YYLexError> lstErrors; // lexer errors
        internal Dictionary<string, string> functionDocs; // prebuilt function docs
        internal Dictionary<string, string> functionDocsFormatted; // prebuilt function docs
        internal Dictionary<string, string> prototypes; // all the prototypes
        internal Dictionary<string, KeyValuePair<YYGMLAstNode, Dictionary<string, YYGMLAstNode>>> functionInfo; // definition and arguments lists for user functions
        internal List<GMLLexer.YYDocEntry> lstDocTags; // the documentation list
        internal Dictionary<string, Dictionary<string, YYGMLAstNode>> dictFolds;
        internal List<GMLRegion> lstRegions;
        internal Dictionary<string, List<YYLexPos>> globals_declared; // globals possibilities declared in code events with position
        internal Dictionary<string, List<YYLexPos>> globals_missing; // globals possibilities used, but not declared, in code events with position

        /// <summary>
        /// Does a linear scan over every code-only range and returns true on the first range that
        /// holds the index.
        /// </summary>
        internal bool isCodeIndex(int ix)
        {
            foreach (GMLLexer.RangeInfo ri in lstRangeCodeOnly)
            {
                // Both bounds are exclusive, so for a range 10..20, index 10 and index 20 return
                // false while 15 returns true.
                if (ix > ri.start_index && ix < ri.end_index)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works the same way as isCodeIndex but scans the comment ranges, again with both ends
        /// excluded.
        /// </summary>
        internal bool isCommentIndex(int ix)
        {
            foreach (GMLLexer.RangeInfo ri in lstRangeCommentOnly)
            {
                if (ix > ri.start_index && ix < ri.end_index)
                {
                    return true;
                }
            }
            return false;
        }
    }


    /// <summary>
    /// One token in the tree, with its children kept in insertion order as a doubly linked sibling
    /// list.
    /// </summary>
    public class YYGMLAstNode
    {
        public int m_token;
        public string m_tokString;
        public YYLexPos m_pos;
        public YYGMLAstNode m_pParent;
        public YYGMLAstNode m_pNext;
        public YYGMLAstNode m_pPrev;
        public YYGMLAstNode m_pChild;
        public YYGMLAstNode m_pLastChild;
        public int m_numChildren;
        /// <summary>
        /// Cache filled by the first call to GetSymbolList; later changes to the tree do not reset
        /// it.
        /// </summary>
        private List<string> List_Symbols;

        /// <summary>
        /// Builds a node for the '{' token with text "{", and leaves m_pos at its default value.
        /// </summary>
        public YYGMLAstNode()
        {
            m_tokString = "{";
            m_token = '{';
            m_pNext = null;
            m_pPrev = null;
            m_pChild = null;
            m_pLastChild = null;
            m_numChildren = 0;
        }

        /// <summary>
        /// Copies the position through the copy constructor, so each node stores its own YYLexPos
        /// value.
        /// </summary>
        public YYGMLAstNode(int _token, string _tokStr, YYLexPos _pos)
        {
            m_tokString = _tokStr;
            m_token = _token;
            m_pNext = null;
            m_pPrev = null;
            m_pChild = null;
            m_pLastChild = null;
            m_pos = new YYLexPos(_pos);
            m_numChildren = 0;
        }

        /// <summary>
        /// Reads the token, its text and its start position from the lexer's current state, so it
        /// must be called before the lexer moves on.
        /// </summary>
        public YYGMLAstNode(GMLLexer _lex)
        {
            m_tokString = _lex.m_pTokenString;
            m_token = _lex.m_tk;
            m_pNext = null;
            m_pPrev = null;
            m_pChild = null;
            m_pLastChild = null;
            m_pos = new YYLexPos(_lex.m_posToken);
            m_numChildren = 0;
        }

        /// <summary>
        /// Appends at the tail in constant time by using m_pLastChild, and ignores a null node; the
        /// node should not still be linked into another list, because its old neighbours are left
        /// unchanged.
        /// </summary>
        public void AddChild(YYGMLAstNode _pNode)
        {
            if (_pNode != null)
            {
                // Only an existing tail needs a back link; the first child added has no previous
                // sibling.
                if (this.m_pLastChild != null)
                {
                    _pNode.m_pPrev = this.m_pLastChild;
                    this.m_pLastChild.m_pNext = _pNode;
                }
                this.m_pLastChild = _pNode;
                _pNode.m_pNext = null;
                _pNode.m_pParent = this;
                if (this.m_pChild == null)
                {
                    this.m_pChild = _pNode;
                }

                m_numChildren++;
            }
        }

        /// <summary>
        /// Unlinks a node by joining its neighbours, moving m_pChild or m_pLastChild when the node
        /// was at either end; the node must be a child of this node, and its own m_pNext and
        /// m_pPrev are left as they were.
        /// </summary>
        void removeChild(YYGMLAstNode _pNode)
        {
            if (_pNode != null)
            {
                if (_pNode.m_pNext != null)
                {
                    _pNode.m_pNext.m_pPrev = _pNode.m_pPrev;
                }
                else
                {
                    this.m_pLastChild = _pNode.m_pPrev;
                }
                if (_pNode.m_pPrev != null)
                {
                    _pNode.m_pPrev.m_pNext = _pNode.m_pNext;
                }
                else
                {
                    this.m_pChild = _pNode.m_pNext;
                }
                // Clears only the parent link, so the node can be told apart from an attached one
                // through m_pParent.
                _pNode.m_pParent = null;

                m_numChildren--;
            }
        }

        /// <summary>
        /// Uses a slow and a fast pointer: pStartB moves one sibling per step and pStartA moves
        /// two, so a cycle in the sibling chain makes them meet.
        /// </summary>
        bool IsValid()
        {
            // we suffer from infinite loop ast corruption sometimes during lexing
            // attempt to detect if that has happened

            bool valid = true;
            int actualNumChildren = 0;
            YYGMLAstNode pStartA = m_pChild;
            YYGMLAstNode pStartB = m_pChild;

            // Counts siblings as it goes, and stops either at the end of the chain or when a loop
            // is found.
            while (pStartB != null)
            {
                actualNumChildren++;
                pStartB = pStartB.m_pNext;
                if (pStartA != null)
                {
                    pStartA = pStartA.m_pNext;
                }

                if (pStartA != null)
                {
                    pStartA = pStartA.m_pNext;
                }

                // If A and B are on the same node while B is not null, the chain loops back on
                // itself.
                if (pStartB != null && pStartA == pStartB)
                {
                    // loop!
                    valid = false;
                    break;
                }
            }

            // A chain that ends but has a different length than m_numChildren also counts as
            // invalid.
            valid &= (actualNumChildren == m_numChildren);

            return valid;
        }

        /// <summary>
        /// Returns the smallest start and largest end of this node's text and of all its
        /// descendants, found by recursing into each child.
        /// </summary>
        public GMLLexer.RangeInfo GetRangeIncChildren()
        {
            GMLLexer.RangeInfo ret = new GMLLexer.RangeInfo();
            ret.start = new YYLexPos(m_pos);
            ret.start_index = m_pos.m_index;
            ret.end = new YYLexPos(m_pos);
            ret.end.m_index += m_tokString.Length;
            // getTokenString names token 259 "str"; its end grows by 2 plus one for each newline,
            // so a text of 3 characters with one newline at index 10 ends at 10+3+2+1=16.
            if (m_token == 259)
            {
                int num = m_tokString.Count(c => c == '\n');
                ret.end.m_index += 2 + num;
            }
            ret.end_index = ret.end.m_index;
            // Each child's range comes from its own full subtree, so the result covers the whole
            // tree under this node.
            for (YYGMLAstNode pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
            {
                GMLLexer.RangeInfo ci = pChild.GetRangeIncChildren();
                if (ci.start_index < ret.start_index)
                {
                    ret.start_index = ci.start_index;
                    ret.start = ci.start;
                }
                if (ci.end_index > ret.end_index)
                {
                    ret.end_index = ci.end_index;
                    ret.end = ci.end;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same bounds as GetRangeIncChildren, but it also covers the following siblings and their
        /// subtrees; earlier siblings are not included.
        /// </summary>
        public GMLLexer.RangeInfo GetRangeIncSiblings()
        {
            GMLLexer.RangeInfo ret = new GMLLexer.RangeInfo();
            ret.start = new YYLexPos(m_pos);
            ret.start_index = m_pos.m_index;
            ret.end = new YYLexPos(m_pos);
            ret.end.m_index += m_tokString.Length;
            if (m_token == 259)
            {
                int num = m_tokString.Count(c => c == '\n');
                ret.end.m_index += 2 + num;
            }
            ret.end_index = ret.end.m_index;
            // The loop starts at this node, so this node's children are covered as well as every
            // later sibling.
            for (YYGMLAstNode pChild = this; pChild != null; pChild = pChild.m_pNext)
            {
                GMLLexer.RangeInfo ci = pChild.GetRangeIncChildren();
                if (ci.start_index < ret.start_index)
                {
                    ret.start_index = ci.start_index;
                    ret.start = ci.start;
                }
                if (ci.end_index > ret.end_index)
                {
                    ret.end_index = ci.end_index;
                    ret.end = ci.end;
                }
            }
            return ret;
        }

        /// <summary>
        /// Does a depth-first search and returns the first node whose own text covers the index,
        /// checking this node before its children in sibling order; returns null if none does.
        /// </summary>
        public YYGMLAstNode FindNode(int _index)
        {
            // The span is half-open, [m_pos.m_index, m_pos.m_index + length), and it does not add
            // the extra length used for token 259 in the range methods; a null token string never
            // matches.
            YYGMLAstNode pResult = (m_tokString == null || _index < m_pos.m_index || _index >= (m_pos.m_index + m_tokString.Length)) ? null : this;
            if (pResult == null)
            {
                YYGMLAstNode pChild = this.m_pChild;
                while (pResult == null)
                {
                    if (pChild == null)
                    {
                        break;
                    }
                    // Stops at the first child subtree that holds a match, so later siblings are
                    // not searched.
                    pResult = pChild.FindNode(_index);
                    pChild = pChild.m_pNext;
                }
            }
            return pResult;
        }

        /// <summary>
        /// Prints the subtree as nested brackets, with one prefix per depth level; for example a
        /// "+" node with children a and 1 gives [ +="+", then on separate lines [ id="a" ] and [
        /// int="1" ], indented two spaces, then ].
        /// </summary>
        public string toString(int _depth = 0, string _prefix = "  ")
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _depth; i++)
            {
                sb.Append(_prefix);
            }
            sb.Append("[ ");
            string tokenText = getTokenString(m_token);
            sb.Append(tokenText);
            sb.Append("=\"");
            sb.Append(m_tokString);
            sb.Append("\"");

            YYGMLAstNode currentChild = m_pChild;
            // A comma and newline go between children only, never after the last one.
            if (currentChild != null) sb.Append(", \n");
            while (currentChild != null)
            {
                string tmp = currentChild.toString(_depth + 1, _prefix);
                sb.Append(tmp);
                currentChild = currentChild.m_pNext;
                if (currentChild != null)
                {
                    sb.Append(", \n");
                }
            }

            // The choice of closing layout uses the stored m_numChildren count, not the children
            // that were walked.
            if (m_numChildren > 0)
            {
                sb.Append("\n");
                for (int i = 0; i < _depth; i++)
                {
                    sb.Append(_prefix);
                }
            }
            else
            {
                sb.Append(" ");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Maps the known token numbers to readable names.
        /// </summary>
        public static string getTokenString(int _token)
        {
            string retString = @"unknown";
            switch (_token)
            {
                case 256:
                    retString = "id";
                    break;
                case 257:
                    retString = "float";
                    break;
                case 258:
                    retString = "int";
                    break;
                case 259:
                    retString = @"str";
                    break;

                case 260:
                    retString = @"equal";
                    break;
                case 261:
                    retString = @"nequal";
                    break;
                case 262:
                    retString = @"lequal";
                    break;
                case 263:
                    retString = @"lshift";
                    break;
                case 264:
                    retString = @"lshiftequal";
                    break;
                case 265:
                    retString = @"gequal";
                    break;
                case 266:
                    retString = @"rshift";
                    break;
                case 267:
                    retString = @"rshiftequal";
                    break;
                case 268:
                    retString = @"plusequal";
                    break;
                case 269:
                    retString = @"plusplus";
                    break;
                case 271:
                    retString = @"minusequal";
                    break;
                case 272:
                    retString = @"minusminus";
                    break;
                case 274:
                    retString = @"andequal";
                    break;
                case 275:
                    retString = @"andand";
                    break;
                case 276:
                    retString = @"orequal";
                    break;
                case 277:
                    retString = @"oror";
                    break;
                case 278:
                    retString = @"slashequal";
                    break;
                case 279:
                    retString = @"xorequal";
                    break;
                case 281:
                    retString = @"asteriskequal";
                    break;
                case 282:
                    retString = @"percentequal";
                    break;
                case 289:
                    retString = @"var";
                    break;
                case 290:
                    retString = @"if";
                    break;
                case 292:
                    retString = @"else";
                    break;
                case 293:
                    retString = @"while";
                    break;
                case 294:
                    retString = @"do";
                    break;
                case 295:
                    retString = @"for";
                    break;
                case 298:
                    retString = @"with";
                    break;
                case 302:
                    retString = @"return";
                    break;
                case 303:
                    retString = @"break";
                    break;
                case 304:
                    retString = @"continue";
                    break;
                case 305:
                    retString = @"switch";
                    break;
                case 306:
                    retString = @"case";
                    break;
                case 307:
                    retString = @"default";
                    break;

                case 317:
                    retString = @"#macro";
                    break;

                case 318:
                    retString = @"#line";
                    break;

                case 319:
                    retString = @"#region";
                    break;
                case 320:
                    retString = @"#endregion";
                    break;

                case 0:
                    retString = @"eof";
                    break;

                // Unnamed tokens above 255 are printed as their decimal number, and lower ones as
                // the character with that code; a negative token makes Convert.ToChar throw an
                // OverflowException.
                default:
                    StringBuilder ch = new StringBuilder();
                    if (_token > 255)
                    {
                        ch.AppendFormat("{0}", _token);
                    }
                    else
                    {
                        ch.Append(Convert.ToChar(_token));
                    }
                    retString = ch.ToString();
                    break;
            }
            return retString;
        }

        // finds all symbol nodes in the tree, returns a list of the text
        public List<string> GetSymbolList()
        {
            // The first call fills this list for the whole subtree, since every child caches its
            // own list too; later calls return the same list instance.
            if (List_Symbols != null)
            {
                return List_Symbols;
            }

            List_Symbols = new List<string>();
            if (m_token == 256)
            {
                List_Symbols.Add(m_tokString);
            }

            for (YYGMLAstNode pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
            {
                List_Symbols.AddRange(pChild.GetSymbolList());
            }

            // Distinct keeps the first occurrence of each name in the order of the depth-first
            // walk.
            List_Symbols = List_Symbols.Distinct().ToList(); // in case of multiple decls of globals
            return List_Symbols;
        }

        // finds all nodes of a given type in the tree, returns a list of YYGMLAstNode
        public List<YYGMLAstNode> GetNodeList(GMLLexer.ELexTypes tokenType)
        {
            // Not cached, so each call walks the subtree again and builds a new list.
            List<YYGMLAstNode> lstResult = new List<YYGMLAstNode>();
            if (m_token == ((int)tokenType))
            {
                lstResult.Add(this);
            }

            for (YYGMLAstNode pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
            {
                lstResult.AddRange(pChild.GetNodeList(tokenType));
            }

            // Distinct compares node references here, so it only drops the same node object seen
            // twice.
            return lstResult.Distinct().ToList(); // in case of multiple decls of globals
        }
    }
}
