using System;
using System.Collections.Generic;
using System.Text;

namespace SolbeTec.GMLParserLibrary;

/// <summary>
/// Lexer for the JavaScript subset read by JavaScriptASTCreator. The current token is in m_tk
/// (a character code for single-character tokens, an ELexTypes value from 256 up otherwise) with
/// its text in m_pTokenString; a token is ready as soon as construction ends. Mismatches found by
/// match are collected in m_errors rather than thrown.
/// </summary>
public class JavaScriptLexer
{
    public enum ELexTypes
    {
        eJS_EOF = 0,
        /// <summary>
        /// Values from 256 up keep multi-character tokens apart from the character codes used by
        /// single-character tokens.
        /// </summary>
        eJS_STRICTEQ = 256,
        eJS_STRICTTYPEEQ,
        eJS_STRICTNEQ,
        eJS_STRICTTYPENEQ,
        eJS_ARROW,
        eJS_LE,
        eJS_GE,
        eJS_LSHIFT,
        eJS_RSHIFT,
        eJS_RSHIFTU,
        eJS_PLUSPLUS,
        eJS_MINUSMINUS,
        eJS_PLUSPLUS_POST,
        eJS_MINUSMINUS_POST,
        eJS_AND,
        eJS_OR,
        /// <summary>
        /// eJS_INT marks a digit run with no fraction or exponent, including hex and octal
        /// literals; eJS_FLOAT marks one with either.
        /// </summary>
        eJS_INT,

        eJS_ASSIGNADD,
        eJS_ASSIGNSUBTRACT,
        eJS_ASSIGNMULTIPLY,
        eJS_ASSIGNDIVIDE,
        eJS_ASSIGNMODULO,
        eJS_ASSIGNLSHIFT,
        eJS_ASSIGNRSHIFT,
        eJS_ASSIGNRSHIFTU,
        eJS_ASSIGNAND,
        eJS_ASSIGNOR,
        eJS_ASSIGNXOR,

        eJS_ID,
        eJS_STRING,
        eJS_REGEXP,
        eJS_LABEL,
        eJS_DUMMYLABEL,
        eJS_FLOAT,

        // Reserved words
        eJS_IF,
        eJS_ELSE,
        eJS_DO,
        eJS_WHILE,
        eJS_FOR,
        eJS_IN,
        eJS_OF,
        eJS_BREAK,
        eJS_CONTINUE,
        eJS_RETURN,
        eJS_VAR,
        eJS_LET,
        eJS_CONST,
        eJS_WITH,
        eJS_TRUE,
        eJS_FALSE,
        eJS_NULL,
        eJS_NEW,
        eJS_TRY,
        eJS_CATCH,
        eJS_FINALLY,
        eJS_THROW,
        eJS_TYPEOF,
        eJS_VOID,
        eJS_DELETE,
        eJS_INSTANCEOF,
        eJS_SWITCH,
        eJS_CASE,
        eJS_DEFAULT,
        eJS_THIS,
        eJS_FUNCTION,
        eJS_YIELD,

        // Node kinds the tree builder makes that no source token has
        eJS_ARRAY,
        eJS_OBJECT,
        eJS_EMPTY,
        eJS_OBJ_PROP_GET,
        eJS_OBJ_PROP_SET,
        eJS_FUNCTION_NONAME
    }

    /// <summary>
    /// Start and end of a comment or string, both as positions and as source offsets.
    /// </summary>
    public struct RangeInfo
    {
        public YYLexPos start;
        /// <summary>
        /// For strings, start is the opening quote and end is the closing quote, or the character
        /// that cut an unclosed string off; for comments, end is the first character after the
        /// comment.
        /// </summary>
        public int start_index;
        public YYLexPos end;
        public int end_index;
    }

    #region Token codes
    /// <summary>
    /// Aliases for the token values, so a parser can compare m_tk against a character code or an
    /// ELexTypes value through one set of names.
    /// </summary>
    public const int EOF = (int)ELexTypes.eJS_EOF;
    public const int ID = (int)ELexTypes.eJS_ID;
    public const int NUM_TYPE = (int)ELexTypes.eJS_FLOAT;
    public const int BIN_TYPE = (int)ELexTypes.eJS_INT;
    public const int STR_TYPE = (int)ELexTypes.eJS_STRING;

    public const int PAREN_OPEN = '(';
    public const int PAREN_CLOSE = ')';
    public const int BRACE_OPEN = '{';
    public const int BRACE_CLOSE = '}';
    public const int BRACK_OPEN = '[';
    public const int BRACK_CLOSE = ']';
    public const int COMMA = ',';
    public const int SEMIC = ';';
    public const int COLON = ':';
    public const int DOT = '.';
    public const int QUEST = '?';
    public const int EQUAL = '=';
    public const int LT = '<';
    public const int GT = '>';
    public const int AMPERSAND = '&';
    public const int STAR = '*';
    public const int PERCENT = '%';
    public const int NOT = '!';

    public const int OP_PLUS = '+';
    public const int OP_MINUS = '-';
    public const int OP_DIVIDE = '/';
    public const int OP_OR = '|';
    public const int OP_XOR = '^';
    public const int OP_NOT = '~';
    public const int OP_AND = (int)ELexTypes.eJS_AND;
    public const int OP_OR2 = (int)ELexTypes.eJS_OR;
    public const int OP_EQ = (int)ELexTypes.eJS_STRICTEQ;
    public const int OP_NE = (int)ELexTypes.eJS_STRICTNEQ;
    public const int OP_SAME = (int)ELexTypes.eJS_STRICTTYPEEQ;
    public const int OP_NSAME = (int)ELexTypes.eJS_STRICTTYPENEQ;
    public const int OP_LEQ = (int)ELexTypes.eJS_LE;
    public const int OP_GEQ = (int)ELexTypes.eJS_GE;
    public const int OP_SHL = (int)ELexTypes.eJS_LSHIFT;
    public const int OP_ASR = (int)ELexTypes.eJS_RSHIFT;
    public const int OP_SHR = (int)ELexTypes.eJS_RSHIFTU;
    public const int OP_INCREMENT = (int)ELexTypes.eJS_PLUSPLUS;
    public const int OP_DECREMENT = (int)ELexTypes.eJS_MINUSMINUS;
    public const int OP_POST_INCREMENT = (int)ELexTypes.eJS_PLUSPLUS_POST;
    public const int OP_POST_DECREMENT = (int)ELexTypes.eJS_MINUSMINUS_POST;
    public const int OP_TYPEOF = (int)ELexTypes.eJS_TYPEOF;
    public const int OP_VOID = (int)ELexTypes.eJS_VOID;
    public const int OP_DELETE = (int)ELexTypes.eJS_DELETE;
    public const int ARROW = (int)ELexTypes.eJS_ARROW;

    public const int PLUS_EQUAL = (int)ELexTypes.eJS_ASSIGNADD;
    public const int MINUS_EQUAL = (int)ELexTypes.eJS_ASSIGNSUBTRACT;
    public const int MUL_EQUAL = (int)ELexTypes.eJS_ASSIGNMULTIPLY;
    public const int DIV_EQUAL = (int)ELexTypes.eJS_ASSIGNDIVIDE;
    public const int MOD_EQUAL = (int)ELexTypes.eJS_ASSIGNMODULO;
    public const int SHL_EQUAL = (int)ELexTypes.eJS_ASSIGNLSHIFT;
    public const int ASR_EQUAL = (int)ELexTypes.eJS_ASSIGNRSHIFT;
    public const int SHR_EQUAL = (int)ELexTypes.eJS_ASSIGNRSHIFTU;
    public const int AND_EQUAL = (int)ELexTypes.eJS_ASSIGNAND;
    public const int OR_EQUAL = (int)ELexTypes.eJS_ASSIGNOR;
    public const int XOR_EQUAL = (int)ELexTypes.eJS_ASSIGNXOR;

    public const int KW_IF = (int)ELexTypes.eJS_IF;
    public const int KW_ELSE = (int)ELexTypes.eJS_ELSE;
    public const int KW_DO = (int)ELexTypes.eJS_DO;
    public const int KW_WHILE = (int)ELexTypes.eJS_WHILE;
    public const int KW_FOR = (int)ELexTypes.eJS_FOR;
    public const int KW_IN = (int)ELexTypes.eJS_IN;
    public const int KW_BREAK = (int)ELexTypes.eJS_BREAK;
    public const int KW_CONTINUE = (int)ELexTypes.eJS_CONTINUE;
    public const int KW_RETURN = (int)ELexTypes.eJS_RETURN;
    public const int KW_VAR = (int)ELexTypes.eJS_VAR;
    public const int KW_CONST = (int)ELexTypes.eJS_CONST;
    public const int KW_WITH = (int)ELexTypes.eJS_WITH;
    public const int KW_TRUE = (int)ELexTypes.eJS_TRUE;
    public const int KW_FALSE = (int)ELexTypes.eJS_FALSE;
    public const int KW_NULL = (int)ELexTypes.eJS_NULL;
    public const int KW_NEW = (int)ELexTypes.eJS_NEW;
    public const int KW_TRY = (int)ELexTypes.eJS_TRY;
    public const int KW_CATCH = (int)ELexTypes.eJS_CATCH;
    public const int KW_FINALLY = (int)ELexTypes.eJS_FINALLY;
    public const int KW_THROW = (int)ELexTypes.eJS_THROW;
    public const int KW_INSTANCEOF = (int)ELexTypes.eJS_INSTANCEOF;
    public const int KW_SWITCH = (int)ELexTypes.eJS_SWITCH;
    public const int KW_CASE = (int)ELexTypes.eJS_CASE;
    public const int KW_DEFAULT = (int)ELexTypes.eJS_DEFAULT;
    public const int KW_THIS = (int)ELexTypes.eJS_THIS;
    public const int KW_FUNCTION = (int)ELexTypes.eJS_FUNCTION;

    public const int ARRAY = (int)ELexTypes.eJS_ARRAY;
    public const int OBJECT = (int)ELexTypes.eJS_OBJECT;
    public const int EMPTY = (int)ELexTypes.eJS_EMPTY;
    public const int OBJ_PROP_GET = (int)ELexTypes.eJS_OBJ_PROP_GET;
    public const int OBJ_PROP_SET = (int)ELexTypes.eJS_OBJ_PROP_SET;
    public const int FUNCTION_NONAME = (int)ELexTypes.eJS_FUNCTION_NONAME;
    #endregion

    /// <summary>
    /// Line and column describe m_currCh, not m_nextCh.
    /// </summary>
    public YYLexPos m_pos;

    private string m_pCode;

    /// <summary>
    /// Offset in m_pCode of the next character to load into m_nextCh; once it reaches m_pEnd the
    /// window fills with '\0'.
    /// </summary>
    private int m_pCurrent;

    private int m_pEnd;

    /// <summary>
    /// Current token: a character code below 256 or an ELexTypes value, replaced by each
    /// getNextToken call.
    /// </summary>
    public int m_tk;

    /// <summary>
    /// The token before m_tk, saved whenever a new token starts.
    /// </summary>
    public int m_lastTk;

    /// <summary>
    /// Line and column where the current token starts, set before its first character is consumed.
    /// </summary>
    public YYLexPos m_posToken;

    public string m_pTokenString;

    public char m_currCh;

    private char m_nextCh;

    /// <summary>
    /// Appended in source order as comments and strings are passed, and never cleared.
    /// </summary>
    public List<RangeInfo> m_commentRanges;

    public List<RangeInfo> m_stringRanges;

    /// <summary>
    /// Filled by match mismatches and unclosed strings, each with m_pos taken at the moment of
    /// detection.
    /// </summary>
    public List<YYLexError> m_errors;

    /// <summary>
    /// True once any error has been collected; errors that are thrown never reach this list.
    /// </summary>
    public bool Error
    {
        get
        {
            return m_errors.Count != 0;
        }
    }

    public JavaScriptLexer(string _pCode, StringRef _pName, int _line, int _column, int _index)
    {
        // The two priming reads each bump the column, so starting at _column - 2 leaves m_pos on
        // the caller's column once m_currCh holds the first source character.
        m_pos = new YYLexPos(_pCode, _pName, _line, _column - 2, _index);
        m_posToken = new YYLexPos(_pCode, _pName, _line, _column, _index);
        m_pCode = _pCode;
        m_pCurrent = 0;
        m_pEnd = m_pCode.Length;
        m_commentRanges = new List<RangeInfo>();
        m_stringRanges = new List<RangeInfo>();
        m_errors = new List<YYLexError>();
        // With both set to '\0', the first read loads the first source character into m_nextCh and
        // the second moves it into m_currCh; empty code leaves both '\0', so the first token is
        // EOF.
        m_currCh = (m_nextCh = '\0');
        getNextCh();
        getNextCh();
        getNextToken();
    }

    /// <summary>
    /// Continues from a '/' or "/=" token already read, with m_pTokenString supplying the opening
    /// text. Characters are taken up to the closing '/', a backslash carrying the next character,
    /// then the g, i, m and y flags. A newline or end of input before the closing '/' throws.
    /// </summary>
    public void getRegularExpression()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(m_pTokenString);
        while (m_currCh != '\0' && m_currCh != '/' && m_currCh != '\n')
        {
            // The backslash and the character after it are both kept, so in "/a\/b/" the escaped
            // '/' does not end the pattern.
            if (m_currCh == '\\')
            {
                sb.Append(m_currCh);
                _getNextCh();
            }
            sb.Append(m_currCh);
            _getNextCh();
        }
        if (m_currCh != '/')
        {
            throw new YYLexError("Syntax Error", m_pos, "SyntaxError_UnterminatedRegEx", null);
        }
        // The closing '/' is appended first, then any run of flag letters in any order; for
        // "/ab/gi" m_currCh ends on the character after 'i'.
        do
        {
            sb.Append(m_currCh);
            _getNextCh();
        }
        while (m_currCh == 'g' || m_currCh == 'i' || m_currCh == 'm' || m_currCh == 'y');
        m_tk = (int)ELexTypes.eJS_REGEXP;
        m_pTokenString = sb.ToString();
    }

    #region Match
    /// <summary>
    /// True when m_tk equals any of the given codes, and false when called with none; it never
    /// advances.
    /// </summary>
    public bool _is(params int[] _tks)
    {
        foreach (int tk in _tks)
        {
            if (m_tk == tk)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A mismatch is collected in m_errors rather than thrown, and the token is consumed either
    /// way, so the parser keeps going.
    /// </summary>
    public void match(int _tk)
    {
        if (m_tk != _tk)
        {
            m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[3]
            {
                m_pTokenString,
                YYJSAstNode.getTokenString(m_tk),
                YYJSAstNode.getTokenString(_tk)
            }));
        }
        getNextToken();
    }

    /// <summary>
    /// Returns the token that was current before advancing, so the caller learns which of the two
    /// it met.
    /// </summary>
    public int match(int _tk, int _tk1)
    {
        int tk = m_tk;
        if (m_tk != _tk && m_tk != _tk1)
        {
            m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgsOption", new string[4]
            {
                m_pTokenString,
                YYJSAstNode.getTokenString(m_tk),
                YYJSAstNode.getTokenString(_tk),
                YYJSAstNode.getTokenString(_tk1)
            }));
        }
        getNextToken();
        return tk;
    }
    #endregion

    #region Characters
    private void _getNextCh()
    {
        // The line moves on only when a '\n' is left behind, and the column restarts at 0 and is
        // bumped as the next character loads, so a line's first character gets column 1.
        m_pos.m_index++;
        if (m_currCh == '\n')
        {
            m_pos.m_line++;
            m_pos.m_column = 0;
        }
        m_currCh = m_nextCh;
        if (m_pCurrent < m_pEnd)
        {
            m_nextCh = m_pCode[m_pCurrent];
            m_pCurrent++;
            m_pos.m_column++;
        }
        else
        {
            m_nextCh = '\0';
        }

        // "\r\n" collapses to one '\n' and a lone '\r' is rewritten as '\n', so the rest of the
        // lexer only tests for '\n'.
        if (m_currCh == '\r')
        {
            if (m_nextCh == '\n')
            {
                // Collapsing goes through one more read, which bumps m_index again, so the index
                // still counts both source characters of "\r\n".
                getNextCh();
            }
            else
            {
                // A lone '\r' becomes '\n' here, and the next read then moves the line on.
                m_currCh = '\n';
            }
        }
    }

    private static bool isWhitespace(int ch)
    {
        return ch == ' ' || ch == '\t' || ch == '\n' || ch == '\r' || ch == 0x0B || ch == 0xA0 || ch == 0x0C;
    }

    private static bool isNumeric(int ch)
    {
        return ch >= '0' && ch <= '9';
    }

    private static bool isHexadecimal(int ch)
    {
        return (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
    }

    private static bool isOctal(int ch)
    {
        return ch >= '0' && ch <= '7';
    }

    /// <summary>
    /// '$' and '_' start identifiers just as letters do; char.IsLetter accepts any Unicode letter.
    /// </summary>
    private static bool isIdStart(int ch)
    {
        return ch == '_' || ch == '$' || char.IsLetter((char)ch);
    }

    /// <summary>
    /// Expects a hex digit; for 'F' it gives 'f' - 'a' + 10 = 15.
    /// </summary>
    private int hexValue(char ch)
    {
        return isNumeric(ch) ? ch - '0' : char.ToLower(ch) - 'a' + 10;
    }

    private void resolveUnicodeEscape()
    {
        if (m_currCh == '\\' && (m_nextCh == 'u' || m_nextCh == 'U'))
        {
            int codePoint = 0;
            _getNextCh();
            while (isHexadecimal(m_nextCh))
            {
                codePoint = codePoint * 16 + hexValue(m_nextCh);
                _getNextCh();
            }
            m_currCh = (char)codePoint;
        }
    }

    /// <summary>
    /// Used for identifiers and numbers; strings, comments and regular expressions read with
    /// _getNextCh so that their own code handles backslashes.
    /// </summary>
    private void getNextCh()
    {
        _getNextCh();
        resolveUnicodeEscape();
    }
    #endregion

    #region Reserved words
    /// <summary>
    /// Looked up with the dictionary's default case-sensitive comparer, so "If" lexes as eJS_ID.
    /// </summary>
    private static Dictionary<string, ELexTypes> reservedWords = new Dictionary<string, ELexTypes>
    {
        { "break", ELexTypes.eJS_BREAK },
        { "case", ELexTypes.eJS_CASE },
        { "catch", ELexTypes.eJS_CATCH },
        { "const", ELexTypes.eJS_CONST },
        { "continue", ELexTypes.eJS_CONTINUE },
        { "default", ELexTypes.eJS_DEFAULT },
        { "delete", ELexTypes.eJS_DELETE },
        { "do", ELexTypes.eJS_DO },
        { "else", ELexTypes.eJS_ELSE },
        { "false", ELexTypes.eJS_FALSE },
        { "finally", ELexTypes.eJS_FINALLY },
        { "for", ELexTypes.eJS_FOR },
        { "function", ELexTypes.eJS_FUNCTION },
        { "if", ELexTypes.eJS_IF },
        { "in", ELexTypes.eJS_IN },
        { "instanceof", ELexTypes.eJS_INSTANCEOF },
        { "let", ELexTypes.eJS_LET },
        { "new", ELexTypes.eJS_NEW },
        { "null", ELexTypes.eJS_NULL },
        { "return", ELexTypes.eJS_RETURN },
        { "switch", ELexTypes.eJS_SWITCH },
        { "throw", ELexTypes.eJS_THROW },
        { "this", ELexTypes.eJS_THIS },
        { "true", ELexTypes.eJS_TRUE },
        { "try", ELexTypes.eJS_TRY },
        { "typeof", ELexTypes.eJS_TYPEOF },
        { "var", ELexTypes.eJS_VAR },
        { "void", ELexTypes.eJS_VOID },
        { "while", ELexTypes.eJS_WHILE },
        { "with", ELexTypes.eJS_WITH },
        { "yield", ELexTypes.eJS_YIELD }
    };

    /// <summary>
    /// Two-character operators: the first character, the second, and the token they make.
    /// </summary>
    private static readonly (char, char, ELexTypes)[] pairs = new (char, char, ELexTypes)[]
    {
        ('=', '=', ELexTypes.eJS_STRICTEQ),
        ('=', '>', ELexTypes.eJS_ARROW),
        ('!', '=', ELexTypes.eJS_STRICTNEQ),
        ('<', '=', ELexTypes.eJS_LE),
        ('<', '<', ELexTypes.eJS_LSHIFT),
        ('>', '=', ELexTypes.eJS_GE),
        ('>', '>', ELexTypes.eJS_RSHIFT),
        ('+', '=', ELexTypes.eJS_ASSIGNADD),
        ('+', '+', ELexTypes.eJS_PLUSPLUS),
        ('-', '=', ELexTypes.eJS_ASSIGNSUBTRACT),
        ('-', '-', ELexTypes.eJS_MINUSMINUS),
        ('&', '=', ELexTypes.eJS_ASSIGNAND),
        ('&', '&', ELexTypes.eJS_AND),
        ('|', '=', ELexTypes.eJS_ASSIGNOR),
        ('|', '|', ELexTypes.eJS_OR),
        ('/', '=', ELexTypes.eJS_ASSIGNDIVIDE),
        ('^', '=', ELexTypes.eJS_ASSIGNXOR),
        ('*', '=', ELexTypes.eJS_ASSIGNMULTIPLY),
        ('%', '=', ELexTypes.eJS_ASSIGNMODULO)
    };

    /// <summary>
    /// Three- and four-character operators: a two-character token, the next character, and the
    /// token they make.
    /// </summary>
    private static readonly (ELexTypes, char, ELexTypes)[] longer = new (ELexTypes, char, ELexTypes)[]
    {
        (ELexTypes.eJS_STRICTEQ, '=', ELexTypes.eJS_STRICTTYPEEQ),
        (ELexTypes.eJS_STRICTNEQ, '=', ELexTypes.eJS_STRICTTYPENEQ),
        (ELexTypes.eJS_LSHIFT, '=', ELexTypes.eJS_ASSIGNLSHIFT),
        (ELexTypes.eJS_RSHIFT, '=', ELexTypes.eJS_ASSIGNRSHIFT),
        (ELexTypes.eJS_RSHIFT, '>', ELexTypes.eJS_RSHIFTU),
        (ELexTypes.eJS_RSHIFTU, '=', ELexTypes.eJS_ASSIGNRSHIFTU)
    };
    #endregion

    #region Get next token
    public void getNextToken()
    {
        // Whitespace is stepped over one character at a time with _getNextCh, stopping at '\0' so
        // the end of input is never passed.
        while (m_currCh != '\0' && isWhitespace(m_currCh))
        {
            // A newline followed by "++" or "--" yields a ';' token without consuming the
            // operator, so it is lexed as a prefix of the new line rather than a postfix of the
            // line before.
            if (m_currCh == '\n' && (m_nextCh == '-' || m_nextCh == '+'))
            {
                _getNextCh();
                if (m_nextCh == m_currCh)
                {
                    m_lastTk = m_tk;
                    m_tk = ';';
                    m_posToken.m_line = m_pos.m_line;
                    m_posToken.m_column = m_pos.m_column;
                    m_pTokenString = ";";
                    return;
                }
                // With only one '+' or '-' after the newline, the loop ends on that sign and it is
                // lexed as an ordinary token.
                continue;
            }
            _getNextCh();
        }

        if (m_currCh == '/' && (m_nextCh == '/' || m_nextCh == '*'))
        {
            // m_pos.m_index runs two characters ahead of m_currCh because of the priming reads,
            // so subtracting 2 gives the source offset.
            RangeInfo ri = new RangeInfo();
            ri.start = new YYLexPos(m_pos);
            ri.start_index = m_pos.m_index - 2;
            if (m_nextCh == '/')
            {
                while (m_currCh != '\0' && m_currCh != '\n')
                {
                    _getNextCh();
                }
                // A line comment runs to the '\n', which is then stepped over as well, so the
                // range ends at the next line's first character.
                _getNextCh();
            }
            else
            {
                _getNextCh();
                _getNextCh();
                while (m_currCh != '\0' && !(m_currCh == '*' && m_nextCh == '/'))
                {
                    _getNextCh();
                }
                _getNextCh();
                _getNextCh();
            }
            ri.end = new YYLexPos(m_pos);
            ri.end_index = m_pos.m_index - 2;
            m_commentRanges.Add(ri);
            // Recursing lexes whatever follows, so several comments in a row each add a range
            // before a real token is returned.
            getNextToken();
            return;
        }

        m_lastTk = m_tk;
        m_tk = (int)ELexTypes.eJS_EOF;
        StringBuilder sb = new StringBuilder();
        m_posToken.m_line = m_pos.m_line;
        m_posToken.m_column = m_pos.m_column;

        // Whitespace skipping reads with _getNextCh, so an escape at the token's first character
        // has to be resolved here.
        resolveUnicodeEscape();

        if (isIdStart(m_currCh))
        {
            while (isIdStart(m_currCh) || char.IsDigit(m_currCh) || m_currCh == 0x200C || m_currCh == 0x200D)
            {
                sb.Append(m_currCh);
                getNextCh();
            }
            ELexTypes word;
            m_tk = (int)(reservedWords.TryGetValue(sb.ToString(), out word) ? word : ELexTypes.eJS_ID);
        }
        else if (isNumeric(m_currCh) || (m_currCh == '.' && isNumeric(m_nextCh)))
        {
            getNumber(sb);
        }
        else if (m_currCh == '"' || m_currCh == '\'')
        {
            getString(sb);
        }
        else
        {
            // A single-character token uses its character code as the token value; at end of
            // input that is '\0', which equals eJS_EOF, and the lexer stays put.
            sb.Append(m_currCh);
            m_tk = m_currCh;
            if (m_currCh != '\0')
            {
                _getNextCh();
            }
            // The pair table is searched with the first character's code in m_tk and the following
            // character in m_currCh; each combination appears once, so the first hit is the only
            // one: "<=" gives eJS_LE, while '<' followed by anything else stays '<'.
            foreach ((char first, char second, ELexTypes tk) in pairs)
            {
                if (m_tk == first && m_currCh == second)
                {
                    sb.Append(m_currCh);
                    m_tk = (int)tk;
                    _getNextCh();
                    break;
                }
            }
            // This loop does not stop at a hit, so extensions chain in table order: ">>>=" becomes
            // eJS_RSHIFT through the pair table, then eJS_RSHIFTU on the next '>', then
            // eJS_ASSIGNRSHIFTU on '=', because the eJS_RSHIFTU entry comes after the one that
            // makes it; reordering the table would break that chain.
            foreach ((ELexTypes shorter, char next, ELexTypes tk) in longer)
            {
                if (m_tk == (int)shorter && m_currCh == next)
                {
                    sb.Append(m_currCh);
                    m_tk = (int)tk;
                    _getNextCh();
                }
            }
        }
        m_pTokenString = sb.ToString();
    }

    /// <summary>
    /// "0x" starts a hex literal and a leading '0' before an octal digit an octal one; neither takes
    /// a fraction or exponent. A fraction or exponent makes eJS_FLOAT, a bare digit run eJS_INT.
    /// </summary>
    private void getNumber(StringBuilder sb)
    {
        bool isHex = false, isOct = false;
        // A leading '0' is taken first, and what follows decides the mode: an octal digit makes
        // octal, 'x' or 'X' makes hex, anything else stays decimal.
        if (m_currCh == '0')
        {
            sb.Append(m_currCh);
            getNextCh();
            isOct = isOctal(m_currCh);
            if (m_currCh == 'x' || m_currCh == 'X')
            {
                isHex = true;
                sb.Append(m_currCh);
                getNextCh();
            }
        }
        m_tk = (int)ELexTypes.eJS_INT;
        // One condition covers all three modes: "0x1F" takes '1' and 'F', "012" takes '1' and '2',
        // and in "09" the '9' is not octal, so the mode is decimal and the token is "09".
        while (isOctal(m_currCh) || (!isOct && isNumeric(m_currCh)) || (isHex && isHexadecimal(m_currCh)))
        {
            sb.Append(m_currCh);
            getNextCh();
        }
        if (isHex || isOct)
        {
            return;
        }
        // For "0.5" the zero is already taken and this branch adds ".5"; for ".5" the digit loop
        // took nothing and the token is ".5".
        if (m_currCh == '.')
        {
            m_tk = (int)ELexTypes.eJS_FLOAT;
            sb.Append(m_currCh);
            getNextCh();
            while (isNumeric(m_currCh))
            {
                sb.Append(m_currCh);
                getNextCh();
            }
        }
        // An exponent may follow with or without a fraction, so "1e-3" is read whole as eJS_FLOAT.
        if (m_currCh == 'e' || m_currCh == 'E')
        {
            m_tk = (int)ELexTypes.eJS_FLOAT;
            sb.Append(m_currCh);
            getNextCh();
            if (m_currCh == '-' || m_currCh == '+')
            {
                sb.Append(m_currCh);
                getNextCh();
            }
            while (isNumeric(m_currCh))
            {
                sb.Append(m_currCh);
                getNextCh();
            }
        }
    }

    /// <summary>
    /// Reads a quoted string into sb with its escapes resolved and notes its range. An unterminated
    /// string is still returned as eJS_STRING; the error is only collected.
    /// </summary>
    private void getString(StringBuilder sb)
    {
        // quote is the opening character, so a '"' inside a single-quoted string is ordinary text.
        char quote = m_currCh;
        RangeInfo ri = new RangeInfo();
        ri.start = new YYLexPos(m_pos);
        // start_index is the offset of the opening quote.
        ri.start_index = m_pos.m_index - 2;
        _getNextCh();
        // An unescaped newline or the end of input stops the string as unclosed.
        while (m_currCh != quote && m_currCh != '\n' && m_currCh != '\0')
        {
            if (m_currCh != '\\')
            {
                sb.Append(m_currCh);
            }
            else
            {
                // The character after a backslash is read raw with _getNextCh, and each case below
                // leaves m_currCh on the escape's last character, so the _getNextCh at the end of
                // the loop body moves past it.
                _getNextCh();
                switch (m_currCh)
                {
                    // A backslash before a newline continues the string and adds nothing.
                    case '\n': break;
                    case 'a': sb.Append((char)0x07); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'v': sb.Append((char)0x0B); break;
                    case 'u':
                        {
                            int value = 0;
                            for (int i = 0; i < 4 && isHexadecimal(m_nextCh); i++)
                            {
                                value = value * 16 + hexValue(m_nextCh);
                                _getNextCh();
                            }
                            sb.Append((char)value);
                            break;
                        }
                    case 'x':
                        {
                            // One or two hex digits: "\x41" gives 'A', and "\x4g" gives the
                            // character of value 4 followed by 'g'; with no digit at all the error
                            // is thrown instead of collected.
                            _getNextCh();
                            if (!isHexadecimal(m_currCh))
                            {
                                throw new YYLexError("Syntax Error", m_pos, "SyntaxError_MalformedHex", null);
                            }
                            int value = hexValue(m_currCh);
                            if (isHexadecimal(m_nextCh))
                            {
                                _getNextCh();
                                value = value * 16 + hexValue(m_currCh);
                            }
                            sb.Append((char)value);
                            break;
                        }
                    default:
                        // Up to three octal digits, so "\101" gives 'A'; any other character
                        // stands for itself.
                        if (isOctal(m_currCh))
                        {
                            int value = m_currCh - '0';
                            for (int i = 1; i < 3 && isOctal(m_nextCh); i++)
                            {
                                _getNextCh();
                                value = value * 8 + (m_currCh - '0');
                            }
                            sb.Append((char)value);
                        }
                        else
                        {
                            sb.Append(m_currCh);
                        }
                        break;
                }
            }
            _getNextCh();
        }
        // m_currCh is the closing quote here only if the string closed; otherwise it is the '\n'
        // or '\0' that ended it.
        if (m_currCh != quote)
        {
            m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_UnterminatedString", null));
        }
        ri.end = new YYLexPos(m_pos);
        // end_index is the offset of the closing quote, or of the character that cut the string
        // off.
        ri.end_index = m_pos.m_index - 2;
        m_stringRanges.Add(ri);
        // Steps past the closing quote, or past the newline of an unclosed string, so lexing
        // resumes on the next line.
        _getNextCh();
        m_tk = (int)ELexTypes.eJS_STRING;
    }
    #endregion
}
