/*
 * Defines the parse-tree node. Each node keeps its token kind, text and source position, plus
 * parent, sibling and first/last-child links that form a doubly linked child list. AddChild
 * appends to that list in constant time through the last-child link and keeps the child count in
 * step. Everything else walks the tree recursively. Visit runs a callback over it, the range
 * methods widen a node's source span over descendants or later siblings, and FindNode locates the
 * token under a character index. toString and getTokenString produce debug text, and GetSymbolList
 * and GetNodeList collect identifiers or nodes of one token kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolbeTec.GMLParserLibrary
{
    /// <summary>
    /// Children are reached from m_pChild by following m_pNext. m_pLastChild and m_numChildren must
    /// agree with that chain, because AddChild, toString and VerifyIntegrity rely on them.
    /// </summary>
    public class YYGMLAstNode
    {
        /// <summary>
        /// Single-character tokens store the character code itself, as the default constructor does
        /// with '{'. getTokenString prints unlisted codes above 255 as numbers and smaller ones as
        /// a character.
        /// </summary>
        public int m_token;             //what kind of token this is
        public string m_tokString;        //the string of the token
        public YYLexPos m_pos;           //position (file/line)
        public YYGMLAstNode m_pParent;      //parent node
        public YYGMLAstNode m_pNext;        //next node
        public YYGMLAstNode m_pPrev;        //prev node
        public YYGMLAstNode m_pChild;       //child node
        public YYGMLAstNode m_pLastChild;   //last child node for faster appending of children
        public int m_numChildren;      //number of child nodes
        /// <summary>
        /// Static and overwritten by every constructor, so it only points at the most recently
        /// built node across all trees.
        /// </summary>
        public static YYGMLAstNode ms_lastCreated; //debug push to see where we are

        /// <summary>
        /// Builds a '{' node with m_pos left null. A position must be assigned before the range
        /// methods or FindNode run, since they read m_pos.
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
            ms_lastCreated = this; //debug info
        }

        /// <summary>
        /// Copies the token kind, text and a new position object but none of the links, so the copy
        /// starts with no parent, siblings or children.
        /// </summary>
        public YYGMLAstNode(YYGMLAstNode _other)
        {
            m_tokString = _other.m_tokString; //copy pointer
            m_token = _other.m_token;              //copy type of token
            m_pos = new YYLexPos(_other.m_pos);          //copy pos
            m_pNext = null;             //empty
            m_pPrev = null;             //empty
            m_pChild = null;            //empty
            m_pLastChild = null;        //empty
            m_numChildren = 0;          //empty
            ms_lastCreated = this; //debug info
        }
        
        /// <summary>
        /// The position is stored as a new YYLexPos built from _pos rather than the passed object.
        /// </summary>
        public YYGMLAstNode(int _token, string _tokStr, YYLexPos _pos)
        {
            m_tokString = _tokStr;       //token string
            m_token = _token;            //type of the token
            m_pNext = null;          //empty
            m_pPrev = null; //empty
            m_pChild = null;         //empty	
            m_pLastChild = null;     //empty
            m_pos = new YYLexPos(_pos);//create
            m_numChildren = 0;       //empty
            ms_lastCreated = this; //debug info
        }

        /// <summary>
        /// Reads the lexer's current token kind, text and m_posToken, so it must be called while
        /// the lexer sits on the token to record.
        /// </summary>
        public YYGMLAstNode(GMLLexer _lex)
        {
            m_tokString = _lex.m_pTokenString;       //token string
            m_token = _lex.m_tk;     //type of the token
            m_pNext = null;          //empty
            m_pPrev = null;          //empty
            m_pChild = null;         //empty	
            m_pLastChild = null;     //empty
            m_pos = new YYLexPos(_lex.m_posToken);//create
            m_numChildren = 0;       //empty
            ms_lastCreated = this; //debug info
        }

        /// <summary>
        /// Appends at the tail in constant time. A null node is ignored. The node should be
        /// detached: on an empty list its m_pPrev is left as it was, and it is not unlinked from
        /// any previous parent.
        /// </summary>
        public void AddChild(YYGMLAstNode _pNode)
        {
            if (_pNode != null)
            {
                if (m_pLastChild != null)
                {
                    _pNode.m_pPrev = m_pLastChild;
                    m_pLastChild.m_pNext = _pNode;
                }
                m_pLastChild = _pNode;
                // Clearing m_pNext makes the new tail end the chain even if the node still pointed
                // onward from an earlier list.
                _pNode.m_pNext = null;
                _pNode.m_pParent = this;

                // set up the child next/prev
                if (m_pChild == null)
                    m_pChild = _pNode;
                
                // add to num children
                m_numChildren++;
            } // end if _pNode != 0
        } // end AddChild

        /// <summary>
        /// Unlinks _pNode by joining its neighbours. It assumes _pNode is a child of this node and
        /// leaves the node's own m_pNext and m_pPrev as they were.
        /// </summary>
        void RemoveChild(YYGMLAstNode _pNode)
        {
            // check if param legal
            if (_pNode != null)
            {
                if (_pNode.m_pNext != null)
                {
                    _pNode.m_pNext.m_pPrev = _pNode.m_pPrev;
                }
                else
                {
                    // Removing the tail moves m_pLastChild back to its predecessor. That is null
                    // when it was the only child, in which case m_pChild also becomes null below.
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

                _pNode.m_pParent = null;

                // reduce counter
                m_numChildren--;
            } // end _pNode
        } // end RemoveChild

        /// <summary>
        /// Depth-first, pre-order: the callback runs on this node first. Returning false skips this
        /// node's subtree, while the parent's loop still visits the remaining siblings.
        /// </summary>
        public void Visit(Func<YYGMLAstNode, bool> _visit)
        {
            if (_visit(this))
            {
                YYGMLAstNode pChild;
                for (pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
                {
                    pChild.Visit(_visit);
                }
            }
            //false means don't go any further
        }
        /// <summary>
        /// Checks the child chain for a cycle with pLast moving two steps for each step of pTest,
        /// then checks that the counted length equals m_numChildren.
        /// </summary>
        private bool VerifyIntegrity()
        {
            bool server = true; //lets assume it is ok
            int count = 0;

            System.Diagnostics.Debug.Assert(server);
            // double check the child count, based on code from Process()
            YYGMLAstNode pLast = m_pChild, pTest = m_pChild;
            while (pTest != null)
            {
                count++;
                pTest = pTest.m_pNext;
                if (pLast != null)
                    pLast = pLast.m_pNext;
                if (pLast != null)
                    pLast = pLast.m_pNext;
                // Example: with children A→B→A looping, after two steps pTest and pLast are both
                // on A, so server becomes false and counting stops.
                if (pTest != null && pTest == pLast)
                {
                    server = false;
                    break;
                }
            }

            System.Diagnostics.Debug.Assert(server);

            server &= (count == m_numChildren);

            System.Diagnostics.Debug.Assert(server);

            return server;
        }

        /// <summary>
        /// Starts from this token's own span, from m_index to m_index plus text length, and widens
        /// it to cover every descendant by comparing indexes. For example, a node at index 10 with
        /// text "x" gives 10..11; a child ending at 25 moves end_index to 25. The start and end
        /// objects may be the ones taken from a child's result.
        /// </summary>
        public GMLLexer.RangeInfo GetRangeIncChildren()
        {
            GMLLexer.RangeInfo info = new GMLLexer.RangeInfo();
            info.start = new YYLexPos(m_pos);
            info.start_index = m_pos.m_index;
            info.end = new YYLexPos(m_pos);
            info.end.m_index += m_tokString.Length;

            if (m_token == (int)GMLLexer.ELexTypes.LEX_STR)
            {
                // For string tokens the end is pushed out by 2 plus one per newline, so the text
                // "a\nb" (length 3, one newline) ends 6 past its start.
                int extraNewlines = m_tokString.Count(f => f == '\n');
                info.end.m_index += 2 + extraNewlines; //lets be safe
            }

            info.end_index = info.end.m_index;
            for (YYGMLAstNode pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
            {
                GMLLexer.RangeInfo childInfo = pChild.GetRangeIncChildren();
                // The comparisons are strict, so on a tie the earlier start or end object is kept.
                if (childInfo.start_index < info.start_index)
                {
                    info.start_index = childInfo.start_index;
                    info.start = childInfo.start;
                }

                if (childInfo.end_index > info.end_index)
                {
                    info.end_index = childInfo.end_index;
                    info.end = childInfo.end;
                }
            }
            return info;
        }

        /// <summary>
        /// Begins with this node's own span, then merges the full subtree range of this node and of
        /// every later sibling reached through m_pNext. Earlier siblings are not included.
        /// </summary>
        public GMLLexer.RangeInfo GetRangeIncSiblings()
        {
            GMLLexer.RangeInfo info = new GMLLexer.RangeInfo();
            info.start = new YYLexPos(m_pos);
            info.start_index = m_pos.m_index;
            info.end = new YYLexPos(m_pos);
            info.end.m_index += m_tokString.Length;

            if (m_token == (int)GMLLexer.ELexTypes.LEX_STR)
            {
                int extraNewlines = m_tokString.Count(f => f == '\n');
                info.end.m_index += 2 + extraNewlines; //lets be safe
            }

            info.end_index = info.end.m_index;
            for (YYGMLAstNode pSibling = this; pSibling != null; pSibling = pSibling.m_pNext)
            {
                GMLLexer.RangeInfo childInfo = pSibling.GetRangeIncChildren();

                if (childInfo.start_index < info.start_index)
                {
                    info.start_index = childInfo.start_index;
                    info.start = childInfo.start;
                }

                if (childInfo.end_index > info.end_index)
                {
                    info.end_index = childInfo.end_index;
                    info.end = childInfo.end;
                }
            }

            return info;
        }

        /// <summary>
        /// Returns this node when _index lies in [m_index, m_index + text length). Otherwise it
        /// returns the first child subtree, in list order, that contains the index, or null if none
        /// does. String tokens match only on their text length, without the extra the range methods
        /// add.
        /// </summary>
        public YYGMLAstNode FindNode(int _index)
        {
            YYGMLAstNode ret = null;

            // A node with null text never matches itself, but its children are still searched.
            if (m_tokString != null)
            {
                if (_index >= m_pos.m_index && _index < m_pos.m_index + m_tokString.Length)
                    ret = this;
            }

            if (ret == null)
            {
                // The loop body is empty. The increment calls FindNode on the current child before
                // advancing, and the ret == null test stops the loop once one matches.
                for (YYGMLAstNode n = m_pChild; ret == null && n != null; ret = n.FindNode(_index), n = n.m_pNext)
                {

                }
            }

            return ret;
        }

        /// <summary>
        /// Produces a nested dump with each node as [ kind="text" ... ]. Children go on their own
        /// lines, separated by commas and indented by one more _prefix per depth level.
        /// </summary>
        public string toString(int _depth = 0, string _prefix = "  ")
        {
            StringBuilder sb = new StringBuilder();
            for (int d = 0; d < _depth; d++)
            {
                sb.Append(_prefix);
            }

            sb.Append("[ ");
            string s = getTokenString(m_token);
            sb.Append(s);
            sb.Append("=\"");
            sb.Append(m_tokString);
            sb.Append("\"");
            if (m_pChild != null)
                sb.Append(", \n");
            for (YYGMLAstNode pChild = m_pChild; pChild != null;)
            {
                s = pChild.toString(_depth + 1, _prefix);
                sb.Append(s);

                pChild = pChild.m_pNext;
                if (pChild != null)
                    sb.Append(", \n");
            }

            // Decides the closing layout from m_numChildren rather than m_pChild, so the two must
            // agree for the brackets to line up.
            if (m_numChildren > 0)
            {
                sb.Append("\n");
                for (int d = 0; d < _depth; d++)
                {
                    sb.Append(_prefix);
                }
            }
            else
                sb.Append(" ");
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Maps a token code to a readable name. Unlisted codes fall to the default, so ';' (59)
        /// yields ";" and a code above 255 yields its digits.
        /// </summary>
        public static string getTokenString(int _token)
        {
            string s = "unknown";

            switch (_token)
            {
                case (int)GMLLexer.ELexTypes.LEX_EOF: s = "eof"; break;

                case (int)GMLLexer.ELexTypes.LEX_INT: s = "int"; break;
                case (int)GMLLexer.ELexTypes.LEX_EQUAL: s = "equal"; break;
                case (int)GMLLexer.ELexTypes.LEX_NEQUAL: s = "nequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_LEQUAL: s = "lequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_GEQUAL: s = "gequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_LSHIFT: s = "lshift"; break;
                case (int)GMLLexer.ELexTypes.LEX_LSHIFTEQUAL: s = "lshiftequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_RSHIFT: s = "rshift"; break;
                case (int)GMLLexer.ELexTypes.LEX_RSHIFTEQUAL: s = "rshiftequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_PLUSPLUS: s = "plusplus"; break;
                case (int)GMLLexer.ELexTypes.LEX_PLUSEQUAL: s = "plusequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_MINUSMINUS: s = "minusminus"; break;
                case (int)GMLLexer.ELexTypes.LEX_MINUSEQUAL: s = "minusequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_ASTERISKEQUAL: s = "asteriskequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_SLASHEQUAL: s = "slashequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_PERCENTEQUAL: s = "percentequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_ANDAND: s = "andand"; break;
                case (int)GMLLexer.ELexTypes.LEX_ANDEQUAL: s = "andequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_OREQUAL: s = "orequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_XOREQUAL: s = "xorequal"; break;
                case (int)GMLLexer.ELexTypes.LEX_OROR: s = "oror"; break;
                case (int)GMLLexer.ELexTypes.LEX_ID: s = "id"; break;
                case (int)GMLLexer.ELexTypes.LEX_STR: s = "str"; break;
                case (int)GMLLexer.ELexTypes.LEX_FLOAT: s = "float"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_NULLLISH: s = "??"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_NULLLISH_ASSIGN: s = "??="; break;

                // preprocessor
                case (int)GMLLexer.ELexTypes.LEX_PRE_MACRO: s = "#macro"; break;
                case (int)GMLLexer.ELexTypes.LEX_PRE_LINE: s = "#line"; break;
                case (int)GMLLexer.ELexTypes.LEX_PRE_REGION: s = "#region"; break;
                case (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION: s = "#endregion"; break;

                // symbols
                case (int)GMLLexer.ELexTypes.LEX_R_REPEAT: s = "repeat"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_IF: s = "if"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_ELSE: s = "else"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_DO: s = "do"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_UNTIL: s = "until"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_WHILE: s = "while"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_FOR: s = "for"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_BREAK: s = "break"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_CONTINUE: s = "continue"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_EXIT: s = "return"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_VAR: s = "var"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_WITH: s = "with"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_SWITCH: s = "switch"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_CASE: s = "case"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_DEFAULT: s = "default"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_FUNCTION: s = "function"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_TRY: s = "try"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_CATCH: s = "catch"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_FINALLY: s = "finally"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_THROW: s = "throw"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_STATIC: s = "static"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_NEW: s = "new"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_BEGIN: s = "begin"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_END: s = "end"; break;
                case (int)GMLLexer.ELexTypes.LEX_R_DELETE: s = "delete"; break;
                default:
                    {
                        StringBuilder sb = new StringBuilder();
                        if (_token > 255)
                        {
                            sb.AppendFormat("{0}", _token);
                        }
                        else
                        {
                            sb.Append(Convert.ToChar(_token));
                        }

                        s = sb.ToString();
                        break;
                    }
            }
            return s;
        }

        /// <summary>
        /// Filled on the first GetSymbolList call and never reset, so later changes to the subtree
        /// do not show up in it.
        /// </summary>
        List<string> m_symbol_cache;
        /// <summary>
        /// Collects the text of every LEX_ID token in this subtree in pre-order, with duplicates
        /// removed and first occurrences kept in order. Each child caches its own list as well.
        /// Callers receive the cached list itself, so altering it alters later results.
        /// </summary>
        public List<string> GetSymbolList()
        {
            if (m_symbol_cache != null)
                return m_symbol_cache;

            //Create a new list
            m_symbol_cache = new List<string>();

            //Add whatever this is in
            if (m_token == (int)GMLLexer.ELexTypes.LEX_ID)
                m_symbol_cache.Add(m_tokString);

            //Add whatever is in the children
            for (YYGMLAstNode pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
            {
                m_symbol_cache.AddRange(pChild.GetSymbolList());
            }
            m_symbol_cache = m_symbol_cache.Distinct().ToList();

            return m_symbol_cache;
        }

        /// <summary>
        /// Returns every node in this subtree whose m_token equals tokenType, in pre-order. Unlike
        /// GetSymbolList it caches nothing and builds a new list on each call. Its local variable
        /// shadows the m_symbol_cache field.
        /// </summary>
        public List<YYGMLAstNode> GetNodeList(GMLLexer.ELexTypes tokenType)
        {
            //Create a new list
            List<YYGMLAstNode> m_symbol_cache = new List<YYGMLAstNode>();

            //Add whatever this is in
            if (m_token == (int)tokenType)
                m_symbol_cache.Add(this);

            //Add whatever is in the children
            for (YYGMLAstNode pChild = m_pChild; pChild != null; pChild = pChild.m_pNext)
            {
                m_symbol_cache.AddRange(pChild.GetNodeList(tokenType));
            }
            // Distinct compares nodes by reference, since this class defines no Equals, so it only
            // drops a node that was reached twice.
            m_symbol_cache = m_symbol_cache.Distinct().ToList();

            return m_symbol_cache;
        }
    }

}
