/*
 * Turns GML source text into a stream of tokens for a recursive-descent parser, one token at a
 * time. Characters are read through a two-character window (m_currCh and m_nextCh) kept by
 * _getNextCh, getNextCh and resolveUnicodeEscape. getNextToken then skips whitespace and comments,
 * classifies the next lexeme and stores it in m_tk, m_pTokenString and m_posToken. Along the way
 * it records comment and string ranges, doc-comment entries and errors. Macro names found in the
 * source push the macro's stored token list onto MacroStack, and GetNextMacroToken replays that
 * list before any more source text is read. The parser drives everything through _is, match and
 * getNextToken, and checks Error to stop once a problem has been recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolbeTec.GMLParserLibrary;

public class GMLLexer
{
    /// <summary>
    /// A span of source text. The YYLexPos values keep line and column, and the two indexes are
    /// compared as a half-open interval.
    /// </summary>
    public struct RangeInfo
    {
        public YYLexPos start;
        /// <summary>
        /// start_index and end_index are filled from m_pos.m_index - 2, which is the index of
        /// m_currCh when the range was opened or closed.
        /// </summary>
        public int start_index;
        public YYLexPos end;
        public int end_index;

        /// <summary>
        /// Half-open test: a position at start_index is inside and one at end_index is not. For
        /// start_index 4 and end_index 9, indexes 4 to 8 match.
        /// </summary>
        public bool Inside(YYLexPos _pos)
        {
            return _pos.m_index >= start_index && _pos.m_index < end_index;
        }
    }

    /// <summary>
    /// Kinds of doc-comment tag. Those before DnDMaxEntry are DnD tags written as "key : value" and
    /// grouped under a DnDAction; those after it are single-word tags whose value is the rest of
    /// the line.
    /// </summary>
    public enum EDocTypes
    {
        DnDAction,
        DnDHash,
        DnDBreakpoint,
        DnDDisabled,
        [Obsolete]
        DnDGroup,
        DnDArgument,
        DnDParent,
        DnDSaveInfo,
        DnDApplyTo,
        DnDVersion,
        DnDInput,
        DnDComment,
        /// <summary>
        /// A boundary marker, not a tag. ParseYYDoc compares against it to choose between the two
        /// parsing styles.
        /// </summary>
        DnDMaxEntry,
        JSDescription,
        JSFunction,
        JSParam
    }

    /// <summary>
    /// Token codes. Single-character tokens use their own character code, such as 59 for ';' or 123
    /// for '{', so the named codes start at 256 to stay clear of them.
    /// </summary>
    public enum ELexTypes
    {
        /// <summary>
        /// m_tk is set to 0 both at end of input and before each new lexeme is classified.
        /// </summary>
        LEX_EOF = 0,
        LEX_ID = 256,
        LEX_FLOAT = 257,
        LEX_INT = 258,
        LEX_STR = 259,
        LEX_EQUAL = 260,
        LEX_NEQUAL = 261,
        LEX_LEQUAL = 262,
        LEX_LSHIFT = 263,
        LEX_LSHIFTEQUAL = 264,
        LEX_GEQUAL = 265,
        LEX_RSHIFT = 266,
        LEX_RSHIFTEQUAL = 267,
        LEX_PLUSEQUAL = 268,
        LEX_PLUSPLUS = 269,
        LEX_PLUSPLUS_POST = 270,
        LEX_MINUSEQUAL = 271,
        LEX_MINUSMINUS = 272,
        LEX_MINUSMINUS_POST = 273,
        LEX_ANDEQUAL = 274,
        LEX_ANDAND = 275,
        LEX_OREQUAL = 276,
        LEX_OROR = 277,
        LEX_SLASHEQUAL = 278,
        LEX_XOREQUAL = 279,
        LEX_XORXOR = 280,
        LEX_ASTERISKEQUAL = 281,
        LEX_PERCENTEQUAL = 282,
        LEX_MAP_ARRAY_OPEN = 283,
        LEX_LIST_ARRAY_OPEN = 284,
        LEX_GRID_ARRAY_OPEN = 285,
        LEX_BASE_ARRAY_OPEN = 286,
        LEX_STRUCT_ARRAY_OPEN = 287,
        LEX_FUNCTION_CALL = 288,
        LEX_T_ARRAY_LITERAL = 289,
        LEX_T_STRUCT_LITERAL = 290,
        LEX_R_VAR = 291,
        LEX_R_IF = 292,
        LEX_R_END = 293,
        LEX_R_ELSE = 294,
        LEX_R_WHILE = 295,
        LEX_R_DO = 296,
        LEX_R_FOR = 297,
        LEX_R_BEGIN = 298,
        LEX_R_THEN = 299,
        LEX_R_WITH = 300,
        LEX_R_UNTIL = 301,
        LEX_R_REPEAT = 302,
        LEX_R_EXIT = 303,
        LEX_R_RETURN = 304,
        LEX_R_BREAK = 305,
        LEX_R_CONTINUE = 306,
        LEX_R_SWITCH = 307,
        LEX_R_CASE = 308,
        LEX_R_DEFAULT = 309,
        LEX_R_AND = 310,
        LEX_R_OR = 311,
        LEX_R_NOT = 312,
        LEX_R_DIV = 313,
        LEX_R_MOD = 314,
        LEX_R_XOR = 315,
        LEX_R_GLOBALVAR = 316,
        LEX_R_ENUM = 317,
        LEX_R_STRUCT = 318,
        LEX_R_FUNCTION = 319,
        LEX_R_TRY = 320,
        LEX_R_CATCH = 321,
        LEX_R_FINALLY = 322,
        LEX_R_THROW = 323,
        LEX_R_STATIC = 324,
        LEX_R_NEW = 325,
        LEX_R_DELETE = 326,
        LEX_R_NULLLISH = 327,
        LEX_R_NULLLISH_ASSIGN = 328,
        LEX_PRE_MACRO = 329,
        LEX_PRE_LINE = 330,
        LEX_PRE_REGION = 331,
        LEX_PRE_ENDREGION = 332,
        LEX_PREPROC_ID = 333
    }

    /// <summary>
    /// One parsed doc-comment tag, with the comment's range so the entry can be tied back to the
    /// source. Its values are set once in the constructor.
    /// </summary>
    public class YYDocEntry
    {
        public EDocTypes Type { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }
        public RangeInfo RI { get; private set; }

        public YYDocEntry(EDocTypes _t, string _k, string _v, RangeInfo _ri)
        {
            Type = _t;
            Key = _k;
            Value = _v;
            RI = _ri;
        }
    }

    /// <summary>
    /// Read position. It runs two character reads ahead of the start of m_currCh, so callers
    /// subtract 2 from m_index to get m_currCh's index. During macro replay it is replaced by each
    /// macro token's position.
    /// </summary>
    public YYLexPos m_pos;

    private string m_pCode;

    /// <summary>
    /// Index in m_pCode of the next character to load into m_nextCh. Template capture reads it
    /// directly to slice raw source text.
    /// </summary>
    private int m_pCurrent;

    /// <summary>
    /// m_pNextChar is the index of m_nextCh, and m_pChar below is the index of m_currCh; _getNextCh
    /// moves both along together.
    /// </summary>
    private int m_pNextChar;

    private int m_pChar;

    private int m_pEnd;

    private int m_sizeInBytes;

    /// <summary>
    /// Maps each expanded macro name to the position where it was first expanded. Later uses of the
    /// same name don't overwrite the entry.
    /// </summary>
    public Dictionary<string, YYLexPos> macrosExpanded;

    /// <summary>
    /// The shared macro table. It stays null when the constructor's lookup fails, and then no
    /// identifier is ever expanded.
    /// </summary>
    private ConcurrentDictionary<string, GMLMacro> m_macroConfig;

    /// <summary>
    /// Macros whose stored tokens are being replayed. Only the top one is read, so a macro pushed
    /// while another is active finishes first.
    /// </summary>
    private Stack<GMLMacro> MacroStack;

    /// <summary>
    /// Paired one-to-one with MacroStack. Each entry is the source position to restore when the
    /// matching macro runs out of tokens.
    /// </summary>
    private Stack<YYLexPos> MacroPosStack;

    /// <summary>
    /// True from a '#' directive until the end of its line, or longer when a backslash keeps the
    /// line going. While it is set, identifiers are not macro-expanded.
    /// </summary>
    public bool m_fInsidePreProc;

    /// <summary>
    /// Counts every '#' token that is not a hex colour, whether or not it names a known directive.
    /// </summary>
    public int m_macroNumber;

    /// <summary>
    /// Set by _getNextCh when a backslash is seen inside a directive line. At the next newline it
    /// decides whether m_fInsidePreProc stays on.
    /// </summary>
    private bool m_fGotPreProcContinuation;

    /// <summary>
    /// Current token code: an ELexTypes value or a single character code.
    /// </summary>
    public int m_tk;

    /// <summary>
    /// The token before m_tk. It is updated only where a new token is produced, so skipping
    /// comments does not touch it.
    /// </summary>
    public int m_lastTk;

    /// <summary>
    /// Start of the current token's text. Tokens replayed from a macro update m_pos instead of this
    /// field.
    /// </summary>
    public YYLexPos m_posToken;

    /// <summary>
    /// For strings this holds the decoded value, without quotes and with escapes resolved. Hex
    /// colours are rewritten to "$" form. Other tokens keep their source spelling.
    /// </summary>
    public string m_pTokenString;

    /// <summary>
    /// m_currCh is the character being classified and m_nextCh the one-character lookahead. '\0' in
    /// m_currCh means end of input.
    /// </summary>
    public char m_currCh;

    private char m_nextCh;

    /// <summary>
    /// Every comment span seen so far, both line and block, in source order.
    /// </summary>
    public List<RangeInfo> m_commentRanges;

    /// <summary>
    /// Spans of string literals, including verbatim and template strings, each closed just after
    /// its terminator or at the point scanning stopped.
    /// </summary>
    public List<RangeInfo> m_stringRanges;

    /// <summary>
    /// Errors accumulate and are never removed here, which is why Error compares against
    /// m_lastErrorCount rather than testing for an empty list.
    /// </summary>
    public List<YYLexError> m_errors;

    /// <summary>
    /// Baseline for Error. Setting it to m_errors.Count clears the flag without discarding the
    /// errors already recorded.
    /// </summary>
    public int m_lastErrorCount = 0;

    /// <summary>
    /// Interpolated pieces of the current $"..." string with their positions. It is null for every
    /// other token because getNextToken resets it first.
    /// </summary>
    public List<Tuple<string, YYLexPos>> m_templates;

    /// <summary>
    /// Doc-comment entries parsed from "///" lines, in the order they appear.
    /// </summary>
    public List<YYDocEntry> m_docEntries;

    /// <summary>
    /// Off by default. When true, identifiers found in m_macroConfig are replaced by the macro's
    /// tokens.
    /// </summary>
    public bool MacroExpansion { get; set; }

    /// <summary>
    /// True when errors have been added since m_lastErrorCount was last set. match checks this and
    /// stops advancing, so parsing stalls after the first recorded error.
    /// </summary>
    public bool Error
    {
        get
        {
            if (m_errors.Count != m_lastErrorCount)
            {
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Lexes a whole piece of code whose first character sits at _line, _column and _index of the
    /// named file. When construction finishes, the first token is already in m_tk.
    /// </summary>
    public GMLLexer(string _pCode, StringRef _pName, int _line, int _column, int _index, bool _macroExpansion = false)
    {
        // Column starts two lower because the two priming reads below each add one, which brings
        // it back to _column.
        m_pos = new YYLexPos(_pCode, _pName, _line, _column - 2, _index);
        m_pCode = _pCode;
        m_templates = null;
        // A failed lookup leaves m_macroConfig null, and the expansion test in getNextToken then
        // never passes.
        GMLASTCreator.ms_macros.TryGetValue("", out m_macroConfig);
        MacroExpansion = _macroExpansion;
        MacroStack = new Stack<GMLMacro>();
        MacroPosStack = new Stack<YYLexPos>();
        macrosExpanded = new Dictionary<string, YYLexPos>();
        m_posToken = new YYLexPos(_pCode, _pName, _line, _column, _index);
        // All three indexes start at 0, so m_pCode is always read from its first character,
        // whatever _index says.
        m_pNextChar = (m_pChar = (m_pCurrent = 0));
        m_pEnd = (m_sizeInBytes = m_pCode.Length);
        m_commentRanges = new List<RangeInfo>();
        m_stringRanges = new List<RangeInfo>();
        m_errors = new List<YYLexError>();
        m_docEntries = new List<YYDocEntry>();
        m_lastErrorCount = 0;
        m_currCh = ((m_nextCh = '\0'));
        // Two reads fill m_currCh and m_nextCh: after them m_currCh is m_pCode[0] and m_nextCh is
        // m_pCode[1].
        getNextCh();
        getNextCh();
        // Loads the first token so the parser can call _is or match right away.
        getNextToken();
    }

    /// <summary>
    /// Builds a lexer over another piece of text that continues the state of _other. It shares
    /// _other's macro table, macro stacks and expansion map, so macro replay and expansion records
    /// carry across both lexers. Ranges, errors and doc entries are kept separately.
    /// </summary>
    public GMLLexer(string _pCode, int _line, int _column, int _index, GMLLexer _other)
    {
        m_pos = new YYLexPos(_pCode, _other.m_pos.m_pNameRef, _line, _column - 2, _index);
        m_pCode = _pCode;
        m_templates = null;
        m_macroConfig = _other.m_macroConfig;
        MacroExpansion = _other.MacroExpansion;
        // Shared by reference, not copied: a macro pushed by either lexer is replayed by whichever
        // one calls getNextToken next.
        MacroStack = _other.MacroStack;
        MacroPosStack = _other.MacroPosStack;
        macrosExpanded = _other.macrosExpanded;
        m_posToken = new YYLexPos(_pCode, _other.m_pos.m_pNameRef, _line, _column, _index);
        m_pNextChar = (m_pChar = (m_pCurrent = 0));
        m_pEnd = (m_sizeInBytes = m_pCode.Length);
        m_commentRanges = new List<RangeInfo>();
        m_stringRanges = new List<RangeInfo>();
        m_errors = new List<YYLexError>();
        m_docEntries = new List<YYDocEntry>();
        m_lastErrorCount = 0;
        m_currCh = ((m_nextCh = '\0'));
        getNextCh();
        getNextCh();
        getNextToken();
    }

    /// <summary>
    /// The _is overloads test m_tk against one or more codes without consuming anything. The list
    /// form accepts any number of codes.
    /// </summary>
    public bool _is(int _tk)
    {
        return m_tk == _tk;
    }

    public bool _is(int _tk, int _tk1)
    {
        return (m_tk == _tk || m_tk == _tk1) ? true : false;
    }

    public bool _is(int _tk, int _tk1, int _tk2)
    {
        return (m_tk == _tk || m_tk == _tk1 || m_tk == _tk2) ? true : false;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3)
    {
        return (m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3) ? true : false;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3)
        {
            return m_tk == _tk4;
        }

        return true;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4)
        {
            return m_tk == _tk5;
        }

        return true;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5)
        {
            return m_tk == _tk6;
        }

        return true;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6)
        {
            return m_tk == _tk7;
        }

        return true;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6 && m_tk != _tk7)
        {
            return m_tk == _tk8;
        }

        return true;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8, int _tk9, int _tk10)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6 && m_tk != _tk7 && m_tk != _tk8 && m_tk != _tk9)
        {
            return m_tk == _tk10;
        }

        return true;
    }

    public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8, int _tk9, int _tk10, int _tk11)
    {
        if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6 && m_tk != _tk7 && m_tk != _tk8 && m_tk != _tk9 && m_tk != _tk10)
        {
            return m_tk == _tk11;
        }

        return true;
    }

    public bool _is(IEnumerable<int> _tkList)
    {
        return _tkList.Any((int a) => m_tk == a);
    }

    /// <summary>
    /// Every error carries the current DnD action group, so errors can be traced to the visual
    /// action that produced the code.
    /// </summary>
    public void error(string ErrorMsg)
    {
        m_errors.Add(new YYLexError("Syntax Error", m_pos, ErrorMsg, null, CurrentDnDAction, false));
    }

    public void error(string ErrorMsg, params string[] args)
    {
        m_errors.Add(new YYLexError("Syntax Error", m_pos, ErrorMsg, args, CurrentDnDAction, false));
    }

    /// <summary>
    /// Only this overload lets the caller mark the error as a region error; all the other paths
    /// pass false.
    /// </summary>
    public void error(YYLexPos _pos, string ErrorMsg, bool _bRegionError = false)
    {
        m_errors.Add(new YYLexError("Syntax Error", _pos, ErrorMsg, null, CurrentDnDAction, _bRegionError));
    }

    public void error(YYLexPos _pos, string ErrorMsg, params string[] args)
    {
        m_errors.Add(new YYLexError("Syntax Error", _pos, ErrorMsg, args, CurrentDnDAction, false));
    }

    /// <summary>
    /// Expects _tk, records an error naming the found and expected tokens if it is absent, and
    /// advances either way. After a recorded error it does nothing and does not advance.
    /// </summary>
    public void match(int _tk)
    {
        if (!Error)
        {
            if (m_tk != _tk)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk)
                }, CurrentDnDAction, false));
            }

            // The token is consumed even when it did not match.
            getNextToken();
        }
    }

    /// <summary>
    /// Like match(int) but accepts either of two tokens. It returns the token that was current on
    /// entry, so the caller can tell which one was consumed.
    /// </summary>
    public int match(int _tk, int _tk1)
    {
        int tk = m_tk;
        if (!Error)
        {
            if (m_tk != _tk && m_tk != _tk1)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgsOption", new string[4]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk),
                    YYGMLAstNode.getTokenString(_tk1)
                }, CurrentDnDAction, false));
            }

            getNextToken();
        }

        return tk;
    }

    /// <summary>
    /// The error message built by this overload and the wider ones names only the first expected
    /// token.
    /// </summary>
    public void match(int _tk, int _tk1, int _tk2)
    {
        if (!Error)
        {
            if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk)
                }, CurrentDnDAction, false));
            }

            getNextToken();
        }
    }

    public void match(int _tk, int _tk1, int _tk2, int _tk3)
    {
        if (!Error)
        {
            if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk)
                }, CurrentDnDAction, false));
            }

            getNextToken();
        }
    }

    public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4)
    {
        if (!Error)
        {
            if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk)
                }, CurrentDnDAction, false));
            }

            getNextToken();
        }
    }

    public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6)
    {
        if (!Error)
        {
            if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk)
                }, CurrentDnDAction, false));
            }

            getNextToken();
        }
    }

    public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7)
    {
        if (!Error)
        {
            if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6 && m_tk != _tk7)
            {
                m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
                {
                    m_pTokenString,
                    YYGMLAstNode.getTokenString(m_tk),
                    YYGMLAstNode.getTokenString(_tk)
                }, CurrentDnDAction, false));
            }

            getNextToken();
        }
    }

    private void _getNextCh()
    {
        // The index goes up on every call, even past the end, so m_pos.m_index - 2 stays equal to
        // m_currCh's index.
        m_pos.m_index++;
        // The line counter moves when a newline leaves m_currCh, so the newline itself still
        // belongs to the line it ends.
        if (m_currCh == '\n')
        {
            // A directive stays active on the next line only if a backslash was seen on this one,
            // and the flag is cleared for the next line.
            m_fInsidePreProc = m_fGotPreProcContinuation;
            m_fGotPreProcContinuation = false;
            m_pos.m_line++;
            m_pos.m_column = 0;
        }

        m_currCh = m_nextCh;
        m_pChar = m_pNextChar;
        // Column counts only characters actually read from m_pCode, so padding reads at the end
        // leave it unchanged.
        if (m_pCurrent < m_pEnd)
        {
            m_pNextChar = m_pCurrent;
            m_nextCh = m_pCode[m_pCurrent];
            m_pCurrent++;
            m_pos.m_column++;
        }
        else
        {
            // Supplies the '\0' that marks end of input.
            m_nextCh = '\0';
        }

        // Line endings are folded so the rest of the lexer only ever sees '\n'.
        if (m_currCh == '\r')
        {
            if (m_nextCh == '\n')
            {
                getNextCh();
            }
            else
            {
                // A lone '\r' counts as a newline.
                m_currCh = '\n';
            }
        }

        // Inside a directive line, any backslash marks the line as continued.
        if (m_fInsidePreProc && m_currCh == '\\')
        {
            m_fGotPreProcContinuation = true;
        }
    }

    /// <summary>
    /// ASCII space, tab, LF, VT, FF and CR, plus the no-break space (160).
    /// </summary>
    public static bool isWhitespace(int ch)
    {
        if (ch != 32 && ch != 9 && ch != 10 && ch != 13 && ch != 11 && ch != 160)
        {
            return ch == 12;
        }

        return true;
    }

    public static bool isNumeric(int ch)
    {
        if (ch >= 48)
        {
            return ch <= 57;
        }

        return false;
    }

    /// <summary>
    /// Accepts 0-9, a-f and A-F.
    /// </summary>
    public static bool isHexadecimal(int ch)
    {
        if ((ch < 48 || ch > 57) && (ch < 97 || ch > 102))
        {
            if (ch >= 65)
            {
                return ch <= 70;
            }

            return false;
        }

        return true;
    }

    public static bool isBinary(int ch)
    {
        if (ch >= 48)
        {
            return ch <= 49;
        }

        return false;
    }

    public static bool isOctal(int ch)
    {
        if (ch >= 48)
        {
            return ch <= 55;
        }

        return false;
    }

    /// <summary>
    /// ASCII letters and underscore only. Digits are allowed after the first character through
    /// isUnicodeDigit in getNextToken.
    /// </summary>
    public static bool isAlpha(int ch)
    {
        if ((ch < 97 || ch > 122) && (ch < 65 || ch > 90))
        {
            return ch == 95;
        }

        return true;
    }

    public static bool isIdStart(int ch)
    {
        return isAlpha(ch);
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, so identifiers can contain non-ASCII digits,
    /// while numbers must start with an ASCII digit.
    /// </summary>
    public static bool isUnicodeDigit(int ch)
    {
        return char.IsDigit((char)ch);
    }

    private void resolveUnicodeEscape()
    {
        if (m_currCh == '\\' && (m_nextCh == 'u' || m_nextCh == 'U'))
        {
            int codePoint = 0;
            // Moves onto the 'u'. The loop then reads digits from m_nextCh so that it stops right
            // after the last hex digit.
            _getNextCh();
            while (isHexadecimal(m_nextCh))
            {
                codePoint *= 16;
                if (isNumeric(m_nextCh))
                {
                    codePoint += m_nextCh - 48;
                }
                else
                {
                    codePoint += char.ToLower(m_nextCh) - 97 + 10;
                }

                _getNextCh();
            }

            // m_currCh now holds the last digit read and is overwritten with the decoded
            // character. Identifier and token scanning then treat it like a literal character.
            m_currCh = (char)codePoint;
        }
    }

    private void getNextCh()
    {
        _getNextCh();
        resolveUnicodeEscape();
    }

    /// <summary>
    /// The DnD group started by the latest DnDAction tag. ParseYYDoc appends later DnD tags to it
    /// and every error records it.
    /// </summary>
    public IList<YYDocEntry> CurrentDnDAction { get; private set; }

    /// <summary>
    /// Keyword table. "begin" and "end" map to the character codes of '{' and '}', so the parser
    /// handles them exactly like braces.
    /// </summary>
    private static Dictionary<string, ELexTypes> reservedWords = new Dictionary<string, ELexTypes>
    {
        {
            "var",
            ELexTypes.LEX_R_VAR
        },
        {
            "if",
            ELexTypes.LEX_R_IF
        },
        {
            "end",
            (ELexTypes)'}'
        },
        {
            "else",
            ELexTypes.LEX_R_ELSE
        },
        {
            "while",
            ELexTypes.LEX_R_WHILE
        },
        {
            "do",
            ELexTypes.LEX_R_DO
        },
        {
            "for",
            ELexTypes.LEX_R_FOR
        },
        {
            "begin",
            (ELexTypes)'{'
        },
        {
            "then",
            ELexTypes.LEX_R_THEN
        },
        {
            "with",
            ELexTypes.LEX_R_WITH
        },
        {
            "until",
            ELexTypes.LEX_R_UNTIL
        },
        {
            "repeat",
            ELexTypes.LEX_R_REPEAT
        },
        {
            "exit",
            ELexTypes.LEX_R_EXIT
        },
        {
            "return",
            ELexTypes.LEX_R_RETURN
        },
        {
            "break",
            ELexTypes.LEX_R_BREAK
        },
        {
            "continue",
            ELexTypes.LEX_R_CONTINUE
        },
        {
            "switch",
            ELexTypes.LEX_R_SWITCH
        },
        {
            "case",
            ELexTypes.LEX_R_CASE
        },
        {
            "default",
            ELexTypes.LEX_R_DEFAULT
        },
        {
            "and",
            ELexTypes.LEX_R_AND
        },
        {
            "or",
            ELexTypes.LEX_R_OR
        },
        {
            "not",
            ELexTypes.LEX_R_NOT
        },
        {
            "div",
            ELexTypes.LEX_R_DIV
        },
        {
            "mod",
            ELexTypes.LEX_R_MOD
        },
        {
            "xor",
            ELexTypes.LEX_R_XOR
        },
        {
            "globalvar",
            ELexTypes.LEX_R_GLOBALVAR
        },
        {
            "enum",
            ELexTypes.LEX_R_ENUM
        },
        {
            "function",
            ELexTypes.LEX_R_FUNCTION
        },
        {
            "try",
            ELexTypes.LEX_R_TRY
        },
        {
            "catch",
            ELexTypes.LEX_R_CATCH
        },
        {
            "finally",
            ELexTypes.LEX_R_FINALLY
        },
        {
            "throw",
            ELexTypes.LEX_R_THROW
        },
        {
            "static",
            ELexTypes.LEX_R_STATIC
        },
        {
            "new",
            ELexTypes.LEX_R_NEW
        },
        {
            "delete",
            ELexTypes.LEX_R_DELETE
        }
    };

    /// <summary>
    /// Directive names include the '#'. Any other '#name' becomes LEX_PREPROC_ID.
    /// </summary>
    private static Dictionary<string, ELexTypes> reservedPreProcessor = new Dictionary<string, ELexTypes>
    {
        {
            "#macro",
            ELexTypes.LEX_PRE_MACRO
        },
        {
            "#line",
            ELexTypes.LEX_PRE_LINE
        },
        {
            "#region",
            ELexTypes.LEX_PRE_REGION
        },
        {
            "#endregion",
            ELexTypes.LEX_PRE_ENDREGION
        }
    };

    /// <summary>
    /// Doc tag names, matched as a prefix of the text after '@'. Several spellings share one type,
    /// for example "desc" and "description".
    /// </summary>
    private static readonly Dictionary<string, EDocTypes> yyDocActions = new Dictionary<string, EDocTypes>
    {
        {
            "DnDVersion",
            EDocTypes.DnDVersion
        },
        {
            "DnDAction",
            EDocTypes.DnDAction
        },
        {
            "DnDHash",
            EDocTypes.DnDHash
        },
        {
            "DnDBreak",
            EDocTypes.DnDBreakpoint
        },
        {
            "DnDDisabled",
            EDocTypes.DnDDisabled
        },
        {
            "DnDGroup",
            EDocTypes.DnDGroup
        },
        {
            "DnDArgument",
            EDocTypes.DnDArgument
        },
        {
            "DnDParent",
            EDocTypes.DnDParent
        },
        {
            "DnDSaveInfo",
            EDocTypes.DnDSaveInfo
        },
        {
            "DnDApplyTo",
            EDocTypes.DnDApplyTo
        },
        {
            "DnDComment",
            EDocTypes.DnDComment
        },
        {
            "DnDInput",
            EDocTypes.DnDInput
        },
        {
            "description",
            EDocTypes.JSDescription
        },
        {
            "desc",
            EDocTypes.JSDescription
        },
        {
            "function",
            EDocTypes.JSFunction
        },
        {
            "func",
            EDocTypes.JSFunction
        },
        {
            "method",
            EDocTypes.JSFunction
        },
        {
            "param",
            EDocTypes.JSParam
        },
        {
            "argument",
            EDocTypes.JSParam
        },
        {
            "arg",
            EDocTypes.JSParam
        }
    };

    /// <summary>
    /// Words not in the table are plain identifiers, and only those are candidates for macro
    /// expansion.
    /// </summary>
    private ELexTypes isReservedWord(string _pText)
    {
        if (reservedWords.ContainsKey(_pText))
        {
            return reservedWords[_pText];
        }

        return ELexTypes.LEX_ID;
    }

    /// <summary>
    /// Turns one "///" comment line into a doc entry, or returns null when it has no '@', no known
    /// tag, a single-word tag with nothing after it, or a DnD tag without ':'. The first table
    /// entry whose name prefixes the text after the '@' is used.
    /// </summary>
    public YYDocEntry ParseYYDoc(string _doc, RangeInfo _ri)
    {
        YYDocEntry entry = null;
        // Only the first '@' counts. Text before it, including the slashes, is ignored.
        int atIndex = _doc.IndexOf('@');
        if (atIndex >= 0)
        {
            string body = _doc.Substring(atIndex + 1);
            foreach (KeyValuePair<string, EDocTypes> action in yyDocActions)
            {
                // Prefix test, so "@params" still matches "param" and "@descriptor" matches
                // "desc".
                if (string.Compare(body, 0, action.Key, 0, action.Key.Length) != 0)
                {
                    continue;
                }

                // Single-word tags: the key is the tag name and the value is everything after one
                // separator character. For example "@param x The x" gives key "param" and value "x
                // The x".
                if (action.Value >= EDocTypes.DnDMaxEntry)
                {
                    string key = body.Substring(0, action.Key.Length).Trim();
                    if (body.Length > action.Key.Length)
                    {
                        // One character after the tag name is skipped and the rest is trimmed.
                        string value = body.Substring(action.Key.Length + 1).Trim();
                        entry = new YYDocEntry(action.Value, key, value, _ri);
                        break;
                    }

                    // A bare tag such as "@param" with nothing after it produces no entry.
                    break;
                }

                // DnD tags need "key : value".
                int colonIndex = body.IndexOf(':');
                if (colonIndex < 0)
                {
                    break;
                }

                // The key stops one character before the colon. For example "DnDHash : 1A" has the
                // colon at 8, giving key "DnDHash" and value "1A".
                string dndKey = body.Substring(0, colonIndex - 1).Trim();
                string dndValue = body.Substring(colonIndex + 1).Trim();
                entry = new YYDocEntry(action.Value, dndKey, dndValue, _ri);
                // A DnDAction tag starts a fresh action group, and later DnD tags join it. A DnD
                // tag before any DnDAction joins no group.
                if (entry.Type == EDocTypes.DnDAction)
                {
                    CurrentDnDAction = new List<YYDocEntry>();
                }

                if (CurrentDnDAction != null)
                    CurrentDnDAction.Add(entry);
                break;
            }
        }

        return entry;
    }

    /// <summary>
    /// Unknown directive names still become a preprocessor token, so the parser can report or skip
    /// them.
    /// </summary>
    private ELexTypes isPreProcWord(string _pText)
    {
        if (reservedPreProcessor.ContainsKey(_pText))
        {
            return reservedPreProcessor[_pText];
        }

        return ELexTypes.LEX_PREPROC_ID;
    }

    /// <summary>
    /// Abandons the rest of the current line: it scans m_pCode from _index to the next '\n' (or the
    /// end), restarts the read window there with the given line, and lexes the token after it. It
    /// returns the newline's index.
    /// </summary>
    public int gotoEndOfLine(int _index, int _line)
    {
        while (_index < m_pEnd && m_pCode[_index] != '\n')
        {
            _index++;
        }

        // m_index is set to the newline's own index, and the two priming reads below bring it back
        // to the usual two-ahead offset.
        m_pos.m_index = _index;
        m_pos.m_line = _line;
        m_pos.m_column = 0;
        int result = _index;
        m_pCurrent = _index;
        m_pChar = _index;
        m_pNextChar = _index;
        // The window is rebuilt from scratch. The first read therefore puts the '\n' in m_currCh,
        // and it is skipped as whitespace by getNextToken.
        m_currCh = ((m_nextCh = '\0'));
        getNextCh();
        getNextCh();
        getNextToken();
        return result;
    }

    /// <summary>
    /// Replays one stored token from the top macro into m_tk, m_pos and m_pTokenString. It returns
    /// false when that macro has no tokens left. Replayed tokens are used as stored, with no
    /// keyword or macro lookup.
    /// </summary>
    public bool GetNextMacroToken()
    {
        bool result = false;
        if (MacroStack.Count > 0)
        {
            GMLMacro macro = MacroStack.Peek();
            YYGMLAstNode current = macro.Current;
            if (current != null)
            {
                m_tk = current.m_token;
                m_pos = current.m_pos;
                m_pTokenString = current.m_tokString;
                result = true;
                // Moves on to the next sibling node, so a macro body is walked as a linked list.
                macro.Current = current.m_pNext;
            }

            // Once the last token has been handed out, the macro is popped and m_pos goes back to
            // where the macro name was in the source. This also happens when the call returns
            // false.
            if (macro.Current == null)
            {
                MacroStack.Pop();
                m_pos = MacroPosStack.Pop();
            }
        }

        return result;
    }

    /// <summary>
    /// Produces the next token. Pending macro tokens come first, then end of input, whitespace and
    /// comments, and then one lexeme classified by its first character. For comments and empty
    /// macros the method calls itself again and returns that result.
    /// </summary>
    public void getNextToken()
    {
        // Template pieces belong only to the string token that set them.
        m_templates = null;
        // While a macro is active, the source is not read at all. A false result (the macro was
        // empty) falls through to normal lexing.
        if (MacroStack.Count > 0)
        {
            m_lastTk = m_tk;
            if (GetNextMacroToken())
            {
                return;
            }
        }

        // At end of input the token is 0, and repeated calls keep returning it.
        if (m_currCh == '\0')
        {
            m_tk = 0;
            return;
        }

        // Whitespace is skipped one character at a time. Lexing from the source position resumes
        // after the loop.
        while (m_currCh != 0 && isWhitespace(m_currCh))
        {
            // A newline followed by "++" or "--" produces a ';' token first, so the operator
            // starts a new statement instead of attaching to the previous line. A single '+' or
            // '-' is lexed normally.
            if (m_currCh == '\n' && (m_nextCh == '+' || m_nextCh == '-'))
            {
                _getNextCh();
                // Only one of the two signs has been read. If the next character differs, the loop
                // exits and the sign is lexed as an ordinary operator.
                if (m_nextCh != m_currCh)
                {
                    continue;
                }

                // The "++" or "--" is left unread, so the next call lexes it.
                m_lastTk = m_tk;
                m_tk = 59;
                StringBuilder separator = new StringBuilder();
                m_posToken.m_line = m_pos.m_line;
                m_posToken.m_column = m_pos.m_column;
                // Points at the first sign, which is where the synthetic ';' is reported.
                m_posToken.m_index = m_pos.m_index - 2;
                separator.Append(";");
                m_pTokenString = separator.ToString();
                return;
            }

            _getNextCh();
        }

        // Runs of consecutive "//" comments, with the whitespace between them, are consumed in one
        // pass before the next real token.
        if (m_currCh == '/' && m_nextCh == '/')
        {
            do
            {
                RangeInfo commentRange = default(RangeInfo);
                commentRange.start = new YYLexPos(m_pos);
                // Starts at the first '/' of the comment.
                commentRange.start_index = m_pos.m_index - 2;
                _getNextCh();
                // After one read m_currCh is the second '/', so a third '/' in m_nextCh marks a
                // "///" doc comment.
                bool isDocComment = m_nextCh == '/';
                while (m_currCh != 0 && m_currCh != '\n')
                {
                    _getNextCh();
                }

                // Steps past the newline, so end_index is the index of the first character on the
                // next line.
                _getNextCh();
                commentRange.end = new YYLexPos(m_pos);
                // For "///@desc hi" followed by a newline at index 11, end_index is 12.
                commentRange.end_index = m_pos.m_index - 2;
                m_commentRanges.Add(commentRange);
                if (isDocComment)
                {
                    // Subtracting 1 drops the newline: in the example the length is 12 - 1 - 0 =
                    // 11, which is exactly "///@desc hi".
                    int length = commentRange.end_index - 1 - commentRange.start_index;
                    if (length > 0)
                    {
                        // The range is measured in lexer indexes. This check keeps Substring
                        // within m_pCode.
                        if (commentRange.start_index + length <= m_pCode.Length)
                        {
                            string docText = m_pCode.Substring(commentRange.start_index, length);
                            YYDocEntry docEntry;
                            if ((docEntry = ParseYYDoc(docText, commentRange)) != null)
                            {
                                m_docEntries.Add(docEntry);
                            }
                        }
                    }
                }

                // Whitespace is skipped here so that the loop condition can see whether another
                // comment follows.
                while (m_currCh != 0 && isWhitespace(m_currCh))
                {
                    _getNextCh();
                }
            }
            while (m_currCh == '/' && m_nextCh == '/');
            // Lexes the real token after the comments by calling itself again.
            getNextToken();
            return;
        }

        if (m_currCh == '/' && m_nextCh == '*')
        {
            RangeInfo blockComment = default(RangeInfo);
            blockComment.start = new YYLexPos(m_pos);
            blockComment.start_index = m_pos.m_index - 2;
            _getNextCh();
            _getNextCh();
            // Stops with m_currCh on '*' and m_nextCh on '/', so the two reads below consume the
            // closing pair.
            while (m_currCh != 0 && (m_currCh != '*' || m_nextCh != '/'))
            {
                _getNextCh();
            }

            _getNextCh();
            _getNextCh();
            blockComment.end = new YYLexPos(m_pos);
            blockComment.end_index = m_pos.m_index - 2;
            m_commentRanges.Add(blockComment);
            // Block comments produce no token, so lexing continues.
            getNextToken();
            return;
        }

        // The previous token is saved here rather than at the top, so comment skipping and macro
        // replay handle m_lastTk on their own.
        m_lastTk = m_tk;
        m_tk = 0;
        StringBuilder token = new StringBuilder();
        m_posToken.m_line = m_pos.m_line;
        m_posToken.m_column = m_pos.m_column;
        // m_pos runs two reads ahead, so subtracting 2 gives the index of the token's first
        // character.
        m_posToken.m_index = m_pos.m_index - 2;
        resolveUnicodeEscape();
        // Identifiers: a letter or underscore, then letters, underscores, Unicode digits and the
        // zero-width joiner and non-joiner characters.
        if (isIdStart(m_currCh))
        {
            while (isIdStart(m_currCh) || isUnicodeDigit(m_currCh) || m_currCh == '\u200C' || m_currCh == '\u200D')
            {
                token.Append(m_currCh);
                getNextCh();
            }

            string identifier = token.ToString();
            // Keywords become their reserved code, and anything else is LEX_ID (256).
            m_tk = (int)isReservedWord(identifier);
            // Expansion applies only to plain identifiers, only when MacroExpansion is on, never
            // inside a directive line, and only for names in the macro table.
            if (m_tk == 256 && MacroExpansion && !m_fInsidePreProc && m_macroConfig != null && m_macroConfig.TryGetValue(identifier, out var macro))
            {
                // Records only the first position where each macro name was expanded.
                if (!macrosExpanded.ContainsKey(identifier))
                {
                    macrosExpanded[identifier] = m_pos;
                }

                // The body starts after the macro's first child (its name). An optional ':' token
                // (58) right after the name is skipped.
                YYGMLAstNode macroNode = macro?.Macro?.m_pChild?.m_pNext;
                if (macroNode != null && macroNode.m_token == 58)
                {
                    macroNode = macroNode?.m_pNext;
                }

                macro.Current = macroNode;
                // An empty macro body produces nothing, so the name is dropped and the following
                // token is lexed instead.
                if (macroNode == null)
                {
                    getNextToken();
                    return;
                }

                // The position pushed here is restored by GetNextMacroToken once the body is used
                // up.
                MacroStack.Push(macro);
                MacroPosStack.Push(new YYLexPos(m_pos));
                // Hands out the body's first token immediately. If that fails, the name itself is
                // kept as a LEX_ID token.
                if (GetNextMacroToken())
                {
                    return;
                }
            }
        }
        else if (m_currCh == '$' && m_nextCh != '"')
        {
            // '$' not followed by '"' starts a hexadecimal integer. For example "$FF" gives
            // LEX_INT with text "$FF". With no hex digits after it, the token is just "$".
            token.Append(m_currCh);
            getNextCh();
            m_tk = 258;
            while (isHexadecimal(m_currCh))
            {
                token.Append(m_currCh);
                getNextCh();
            }
        }
        else if (isNumeric(m_currCh) || (m_currCh == '.' && isNumeric(m_nextCh)) || (m_currCh == '$' && isHexadecimal(m_nextCh)))
        {
            // Decimal, "0x"/"0X" hex and "0b" binary integers, and decimal floats. ".5" is
            // accepted because a '.' followed by a digit also starts a number.
            bool hexNumber = false;
            bool binaryNumber = false;
            // The hex and binary flags control which digits the loop accepts and turn off the
            // fraction and exponent parts.
            if (m_currCh == '$')
            {
                token.Append(m_currCh);
                getNextCh();
                hexNumber = true;
            }
            else if (m_currCh == '0')
            {
                token.Append(m_currCh);
                getNextCh();
                // Prefixes stay in the token text. For example "0x1F" keeps the "0x".
                if (m_currCh == 'x' || m_currCh == 'X')
                {
                    hexNumber = true;
                    token.Append(m_currCh);
                    getNextCh();
                }
                else if (m_currCh == 'b')
                {
                    // Only lowercase 'b' marks binary; "0B" ends the token after the "0".
                    binaryNumber = true;
                    token.Append(m_currCh);
                    getNextCh();
                }
            }

            m_tk = 258;
            // '_' separates digits and is skipped, so "1_000" gives the text "1000".
            while (isNumeric(m_currCh) || (hexNumber && isHexadecimal(m_currCh)) || (binaryNumber && isBinary(m_currCh)) || m_currCh == '_')
            {
                if (m_currCh != '_')
                {
                    token.Append(m_currCh);
                }

                getNextCh();
            }

            // A '.' after a decimal integer makes it a float, even with no digits after the point.
            if (!binaryNumber && !hexNumber && m_currCh == '.')
            {
                m_tk = 257;
                token.Append('.');
                getNextCh();
                while (isNumeric(m_currCh))
                {
                    token.Append(m_currCh);
                    getNextCh();
                }
            }

            // For example "1.5e-3" gives LEX_FLOAT: a fraction, then 'e', an optional sign and the
            // exponent digits.
            if (!binaryNumber && !hexNumber && (m_currCh == 'e' || m_currCh == 'E'))
            {
                m_tk = 257;
                token.Append(m_currCh);
                getNextCh();
                if (m_currCh == '-' || m_currCh == '+')
                {
                    token.Append(m_currCh);
                    getNextCh();
                }

                while (isNumeric(m_currCh))
                {
                    token.Append(m_currCh);
                    getNextCh();
                }
            }
        }
        else if (m_currCh == '#')
        {
            // '#' followed by identifier characters is either a colour literal or a directive,
            // depending on whether every character after '#' is a hex digit.
            token.Append(m_currCh);
            getNextCh();
            while (isIdStart(m_currCh) || isUnicodeDigit(m_currCh) || m_currCh == '\u200C' || m_currCh == '\u200D')
            {
                token.Append(m_currCh);
                getNextCh();
            }

            // Checks every character after '#'. The loop stops at the first non-hex one, so allHex
            // stays true only when all of them are hex digits.
            int hexIndex = 1;
            bool allHex = true;
            while (allHex && hexIndex < token.Length)
            {
                char hexCh = token[hexIndex];
                if (allHex)
                {
                    if ((hexCh >= '0' && hexCh <= '9') || (hexCh >= 'a' && hexCh <= 'f') || (hexCh >= 'A' && hexCh <= 'F'))
                    {
                        allHex = true;
                    }
                    else
                    {
                        allHex = false;
                    }
                }
                else
                {
                    allHex = false;
                }

                hexIndex++;
            }

            // A name made only of hex letters, such as "#face", is treated as a colour. Because it
            // does not have exactly six digits, it is reported as malformed hex rather than as a
            // directive.
            if (allHex)
            {
                // hexIndex ends at token.Length, so the value 7 means '#' plus exactly six digits.
                if (hexIndex != 7)
                {
                    m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_MalformedHex", null, CurrentDnDAction, false));
                }
                else if (hexIndex == token.Length)
                {
                    // Turns #RRGGBB into a "$BBGGRR" integer. For example "#FF8000" becomes
                    // "$0080FF".
                    StringBuilder colour = new StringBuilder();
                    colour.Append('$');
                    colour.Append(token[5]);
                    colour.Append(token[6]);
                    colour.Append(token[3]);
                    colour.Append(token[4]);
                    colour.Append(token[1]);
                    colour.Append(token[2]);
                    m_tk = 258;
                    token = colour;
                }
            }
            else
            {
                // Names with a non-hex character, such as "#macro" or "#region", start a directive
                // line and disable macro expansion until the line ends.
                m_macroNumber++;
                m_fInsidePreProc = true;
                m_tk = (int)isPreProcWord(token.ToString());
            }
        }
        else
        {
            // Verbatim strings @"..." or @'...' (not in Compatible1X mode): backslashes are kept
            // as written and newlines are allowed. The string ends at the first matching quote.
            if (!GMLParser.Compatible1X && m_currCh == '@' && (m_nextCh == '"' || m_nextCh == '\''))
            {
                // The opening quote decides the terminator, so @'it"s' is valid.
                char quote = m_nextCh;
                RangeInfo verbatimRange = default(RangeInfo);
                verbatimRange.start = new YYLexPos(m_pos);
                verbatimRange.start_index = m_pos.m_index - 2;
                _getNextCh();
                _getNextCh();
                token.Append("");
                // Ends only at the matching quote or end of input, never at a newline.
                while (m_currCh != 0 && m_currCh != quote)
                {
                    token.Append(m_currCh);
                    _getNextCh();
                }

                // Without a closing quote, the error is reported at the string's start.
                if (m_currCh != quote)
                {
                    m_errors.Add(new YYLexError("Syntax Error", verbatimRange.start, "SyntaxError_UnterminatedString", null, CurrentDnDAction, false));
                }

                verbatimRange.end = new YYLexPos(m_pos);
                verbatimRange.end_index = m_pos.m_index - 2;
                m_stringRanges.Add(verbatimRange);
                _getNextCh();
                m_tk = 259;
            }
            else if ((m_currCh == '$' && m_nextCh == '"') || m_currCh == '"' || (GMLParser.Compatible1X && m_currCh == '\''))
            {
                // Normal strings: "..." and $"..." templates, plus '...' in Compatible1X mode.
                // Outside that mode, escapes are decoded and a newline ends the string as
                // unterminated.
                bool isTemplate = false;
                List<Tuple<string, YYLexPos>> templates = null;
                if (m_currCh == '$')
                {
                    isTemplate = true;
                    templates = new List<Tuple<string, YYLexPos>>();
                    _getNextCh();
                }

                // The terminator is the opening quote; for $"..." it is the '"' after the '$'.
                char terminator = m_currCh;
                RangeInfo stringRange = default(RangeInfo);
                stringRange.start = new YYLexPos(m_pos);
                stringRange.start_index = m_pos.m_index - 2;
                _getNextCh();
                token.Append("");
                // In Compatible1X mode strings may span lines and backslashes are ordinary
                // characters.
                while (m_currCh != 0 && m_currCh != terminator && (GMLParser.Compatible1X || m_currCh != '\n'))
                {
                    // After '\\', the next character picks the escape. m_currCh always ends on the
                    // last character used, because the read at the bottom of the loop moves past
                    // it.
                    if (!GMLParser.Compatible1X && m_currCh == '\\')
                    {
                        _getNextCh();
                        switch (m_currCh)
                        {
                            // A backslash before a line break joins the lines and adds nothing to
                            // the value.
                            case '\n':
                            case '\r':
                                break;
                            case 'n':
                                token.Append('\n');
                                break;
                            case 'r':
                                token.Append('\r');
                                break;
                            case 'a':
                                token.Append('\a');
                                break;
                            case 'b':
                                token.Append('\b');
                                break;
                            case 'f':
                                token.Append('\f');
                                break;
                            case 't':
                                token.Append('\t');
                                break;
                            case 'v':
                                token.Append('\v');
                                break;
                            case 'u':
                                {
                                    int codePoint = 0;
                                    for (int digits = 0; isHexadecimal(m_nextCh) && digits < 4; digits++)
                                    {
                                        codePoint *= 16;
                                        if (isNumeric(m_nextCh))
                                        {
                                            codePoint += m_nextCh - 48;
                                        }
                                        else
                                        {
                                            codePoint += char.ToLower(m_nextCh) - 97 + 10;
                                        }

                                        _getNextCh();
                                    }

                                    token.Append((char)codePoint);
                                    break;
                                }
                            case 'x':
                                {
                                    // "\x" takes one or two hex digits. For example "\x41" gives
                                    // 'A', and "\x4z" gives character 4 followed by 'z'.
                                    _getNextCh();
                                    if (isHexadecimal(m_currCh))
                                    {
                                        char[] hexDigits = new char[2] { ' ', ' ' };
                                        hexDigits[0] = m_currCh;
                                        int digitCount;
                                        // Looks at m_nextCh so that a third hex digit is left as
                                        // an ordinary character.
                                        for (digitCount = 1; digitCount < 2 && isHexadecimal(m_nextCh); digitCount++)
                                        {
                                            _getNextCh();
                                            hexDigits[digitCount] = m_currCh;
                                        }

                                        char hexChar = (char)Convert.ToInt32(new string(hexDigits, 0, digitCount), 16);
                                        token.Append(hexChar);
                                    }
                                    else
                                    {
                                        m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_MalformedHex", null, CurrentDnDAction, false));
                                    }

                                    break;
                                }
                            // Any other escaped character is kept as itself, so "\\" gives a
                            // backslash and "\"" a quote.
                            default:
                                token.Append(m_currCh);
                                break;
                        }
                    }
                    else
                    {
                        bool templateEnded = false;
                        // In a $"..." template, '{' starts an embedded expression. Its text is
                        // captured into templates and left out of the string value.
                        if (!GMLParser.Compatible1X && m_currCh == '{' && isTemplate)
                        {
                            // m_nextCh is at m_pCurrent - 1, which is the first character after
                            // the '{'.
                            int templateStart = m_pCurrent - 1;
                            YYLexPos templatePos = new YYLexPos(m_pos);
                            int braceDepth = 0;
                            // Braces inside double-quoted text within the expression are ignored;
                            // an odd quote count means the scan is inside such text.
                            int quoteCount = 0;
                            while (!templateEnded && m_currCh != 0)
                            {
                                _getNextCh();
                                switch (m_currCh)
                                {
                                    case '"':
                                        quoteCount++;
                                        break;
                                    case '{':
                                        if ((quoteCount & 1) == 0)
                                        {
                                            braceDepth++;
                                        }

                                        break;
                                    case '}':
                                        if ((quoteCount & 1) == 0)
                                        {
                                            if (braceDepth == 0)
                                            {
                                                // m_currCh is the closing '}', at m_pCurrent - 2.
                                                // For $"a{x+1}b" the captured text is "x+1" and the
                                                // string value is "ab".
                                                int templateEnd = m_pCurrent - 2;
                                                string expression = m_pCode.Substring(templateStart, templateEnd - templateStart);
                                                templates.Add(new Tuple<string, YYLexPos>(expression, templatePos));
                                                templateEnded = true;
                                            }
                                            else
                                            {
                                                braceDepth--;
                                            }
                                        }

                                        break;
                                }
                            }
                        }

                        // After a template, the closing '}' is not added to the value.
                        if (!templateEnded)
                        {
                            token.Append(m_currCh);
                        }
                    }

                    _getNextCh();
                }

                // The scan may have stopped at a newline or at end of input; the error points at
                // the opening quote.
                if (m_currCh != terminator)
                {
                    m_errors.Add(new YYLexError("Syntax Error", stringRange.start, "SyntaxError_UnterminatedString", null, CurrentDnDAction, false));
                }

                stringRange.end = new YYLexPos(m_pos);
                stringRange.end_index = m_pos.m_index - 2;
                m_stringRanges.Add(stringRange);
                _getNextCh();
                m_tk = 259;
                // Exposes the captured pieces for this token. The list is null for strings without
                // '$'.
                m_templates = templates;
            }
            else
            {
                // Anything else is a one-character token whose code is the character itself,
                // possibly extended below into a two- or three-character operator.
                token.Append(m_currCh);
                // At end of input this leaves m_tk at 0 and consumes nothing.
                m_tk = m_currCh;
                if (m_currCh != 0)
                {
                    _getNextCh();
                }

                // Each operator branch looks only at the character after the first, for example
                // "<<" then an optional "=" for "<<=".
                if (m_tk == 61 && m_currCh == '=')
                {
                    token.Append(m_currCh);
                    m_tk = 260;
                    _getNextCh();
                }
                else if (m_tk == 33 && m_currCh == '=')
                {
                    token.Append(m_currCh);
                    m_tk = 261;
                    _getNextCh();
                }
                else if (m_tk == 60)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 262;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '>')
                    {
                        // "<>" is a second spelling of "!=" and gives the same LEX_NEQUAL code.
                        m_tk = 261;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '<')
                    {
                        m_tk = 263;
                        token.Append(m_currCh);
                        _getNextCh();
                        if (m_currCh == '=')
                        {
                            m_tk = 264;
                            token.Append(m_currCh);
                            _getNextCh();
                        }
                    }
                }
                else if (m_tk == 62)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 265;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '>')
                    {
                        m_tk = 266;
                        token.Append(m_currCh);
                        _getNextCh();
                        if (m_currCh == '=')
                        {
                            m_tk = 267;
                            token.Append(m_currCh);
                            _getNextCh();
                        }
                    }
                }
                else if (m_tk == 43)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 268;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '+')
                    {
                        m_tk = 269;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                }
                else if (m_tk == 45)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 271;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '-')
                    {
                        m_tk = 272;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                }
                else if (m_tk == 38)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 274;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '&')
                    {
                        m_tk = 275;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                }
                else if (m_tk == 124)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 276;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '|')
                    {
                        m_tk = 277;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                }
                else if (m_tk == 63)
                {
                    // '?' alone stays a single-character token; "??" and "??=" get their own
                    // codes.
                    if (m_currCh == '?')
                    {
                        m_tk = 327;
                        token.Append(m_currCh);
                        _getNextCh();
                        if (m_currCh == '=')
                        {
                            m_tk = 328;
                            token.Append(m_currCh);
                            _getNextCh();
                        }
                    }
                }
                else if (m_tk == 47)
                {
                    if (m_currCh == '=')
                    {
                        m_tk = 278;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                }
                else if (m_tk == 94)
                {
                    if (m_currCh == '^')
                    {
                        m_tk = 280;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                    else if (m_currCh == '=')
                    {
                        m_tk = 279;
                        token.Append(m_currCh);
                        _getNextCh();
                    }
                }
                else if (m_tk == 42 && m_currCh == '=')
                {
                    m_tk = 281;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 37 && m_currCh == '=')
                {
                    m_tk = 282;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 91 && m_currCh == '?')
                {
                    // '[' followed by '?', '|', '#', '@' or '$' gives one of the accessor-opening
                    // tokens instead of a plain '['.
                    m_tk = 283;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 91 && m_currCh == '|')
                {
                    m_tk = 284;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 91 && m_currCh == '#')
                {
                    m_tk = 285;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 91 && m_currCh == '@')
                {
                    m_tk = 286;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 91 && m_currCh == '$')
                {
                    m_tk = 287;
                    token.Append(m_currCh);
                    _getNextCh();
                }
                else if (m_tk == 58 && m_currCh == '=')
                {
                    // ":=" produces the same code as '=', so the parser treats both spellings of
                    // assignment alike.
                    m_tk = 61;
                    token.Append(m_currCh);
                    _getNextCh();
                }
            }
        }

        // Every path that reaches here stores the token text, including single-character tokens
        // and the end-of-input character.
        m_pTokenString = token.ToString();
    }
}
