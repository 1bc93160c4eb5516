using System;
using System.Collections.Generic;
using System.Text;

using SolbeTec.GMLParserLibrary;

namespace SolbeTec.TextEditor
{
    public class GMLLexer
    {
        /// <summary>
        /// Reserved words and their token codes, looked up by getKeyword with the default
        /// case-sensitive comparer. "begin" and "end" map to the character codes of '{' and '}', so
        /// the parser sees them exactly as braces.
        /// </summary>
        private static Dictionary<string, ELexTypes> pKeywords = new Dictionary<string, ELexTypes>
        {
            {"var",			    ELexTypes.LEX_R_VAR},
            {"if",			    ELexTypes.LEX_R_IF},
            {"end",			    (ELexTypes)'}'},
            {"else",		    ELexTypes.LEX_R_ELSE},
            {"while",		    ELexTypes.LEX_R_WHILE},
            {"do",			    ELexTypes.LEX_R_DO},
            {"for",			    ELexTypes.LEX_R_FOR},
            {"begin",		    (ELexTypes)'{'},
            {"then",		    ELexTypes.LEX_R_THEN},
            {"with",		    ELexTypes.LEX_R_WITH},
            {"until",		    ELexTypes.LEX_R_UNTIL},
            {"repeat",		    ELexTypes.LEX_R_REPEAT},
            {"exit",		    ELexTypes.LEX_R_EXIT},
            {"return",		    ELexTypes.LEX_R_RETURN},
            {"break",		    ELexTypes.LEX_R_BREAK},
            {"continue",	    ELexTypes.LEX_R_CONTINUE},
            {"switch",		    ELexTypes.LEX_R_SWITCH},
            {"case",		    ELexTypes.LEX_R_CASE},
            {"default",		    ELexTypes.LEX_R_DEFAULT},
            {"and",			    ELexTypes.LEX_R_AND},
            {"or",			    ELexTypes.LEX_R_OR},
            {"not",			    ELexTypes.LEX_R_NOT},
            {"div",			    ELexTypes.LEX_R_DIV},
            {"mod",			    ELexTypes.LEX_R_MOD},
            {"xor",			    ELexTypes.LEX_R_XOR},
            {"globalvar",	    ELexTypes.LEX_R_GLOBALVAR},
            {"enum",		    ELexTypes.LEX_R_ENUM},
            {"struct",		    ELexTypes.LEX_R_STRUCT},
        };
        
        /// <summary>
        /// Preprocessor words, stored with their leading '#' because the '#' branch of getNextToken
        /// builds the whole text before the lookup. Any other '#' word becomes LEX_PREPROC_ID.
        /// </summary>
        private static Dictionary<string, ELexTypes> pPreprocKeywords = new Dictionary<string, ELexTypes>
        {
            {"#macro",		    ELexTypes.LEX_PRE_MACRO},
            {"#line",		    ELexTypes.LEX_PRE_LINE},
            {"#region",		    ELexTypes.LEX_PRE_REGION},
            {"#endregion",	    ELexTypes.LEX_PRE_ENDREGION},
        };

        /// <summary>
        /// Tag names that may follow '@' in a "///" comment. ParseYYDoc matches them as prefixes
        /// and stops at the first hit, so overlapping names matter: "desc" is a prefix of
        /// "description" and "arg" of "argument". If a shorter key is tried first, it splits the
        /// key and value at the wrong place.
        /// </summary>
        private static readonly Dictionary<string, EDocTypes> pDocKeywords = new Dictionary<string, EDocTypes>
        {
            {"DnDVersion",	    EDocTypes.DnDVersion},
            {"DnDAction",	    EDocTypes.DnDAction},
            {"DnDHash",		    EDocTypes.DnDHash},
            {"DnDBreak",	    EDocTypes.DnDBreakpoint},
            {"DnDDisabled",	    EDocTypes.DnDDisabled},
            {"DnDGroup",	    EDocTypes.DnDGroup},
            {"DnDArgument",	    EDocTypes.DnDArgument},
            {"DnDParent",	    EDocTypes.DnDParent},
            {"DnDSaveInfo",	    EDocTypes.DnDSaveInfo},
            {"DnDApplyTo",	    EDocTypes.DnDApplyTo},
            {"DnDInput",	    EDocTypes.DnDInput},
            {"description",	    EDocTypes.JSDescription},
            {"desc",		    EDocTypes.JSDescription},
            {"param",		    EDocTypes.JSParam},
            {"argument",	    EDocTypes.JSParam},
            {"arg",			    EDocTypes.JSParam},
        };

        /// <summary>
        /// Token codes stored in m_tk. Single-character tokens use their own character code (below
        /// 256) and end of input is 0, so the named codes start at 256 to keep the two kinds from
        /// colliding in the same int.
        /// </summary>
        public enum ELexTypes
        {
            #region Special Types:
	        LEX_EOF=0,
	        LEX_ID=256,
	        LEX_FLOAT=257,
	        LEX_INT=258,
	        LEX_STR=259,	        						//String constants
	        LEX_EQUAL=260,
	        LEX_NEQUAL=261,
	        LEX_LEQUAL=262,
	        LEX_LSHIFT=263,
	        LEX_LSHIFTEQUAL=264,
	        LEX_GEQUAL=265,
	        LEX_RSHIFT=266,
	        LEX_RSHIFTEQUAL=267,
	        LEX_PLUSEQUAL=268,
	        LEX_PLUSPLUS=269,
	        LEX_PLUSPLUS_POST=270,
	        LEX_MINUSEQUAL=271,
	        LEX_MINUSMINUS=272,
	        LEX_MINUSMINUS_POST=273,
	        LEX_ANDEQUAL=274,
	        LEX_ANDAND=275,
	        LEX_OREQUAL=276,
	        LEX_OROR=277,
	        LEX_SLASHEQUAL=278,
	        LEX_XOREQUAL=279,
	        LEX_XORXOR=280,
	        LEX_ASTERISKEQUAL=281,
	        LEX_PERCENTEQUAL=282,
	        LEX_MAP_ARRAY_OPEN=283,							// [?
	        LEX_LIST_ARRAY_OPEN=284,						// [|
	        LEX_GRID_ARRAY_OPEN=285,						// [#
	        LEX_BASE_ARRAY_OPEN=286,						// [@
	        LEX_FUNCTION_CALL=287,							// special
	        LEX_T_ARRAY_LITERAL=288,						// special
	        #endregion
	        #region Keywords
	        LEX_R_VAR=289,
	        LEX_R_IF=290,
	        LEX_R_END=291,
	        LEX_R_ELSE=292,
	        LEX_R_WHILE=293,
	        LEX_R_DO=294,
	        LEX_R_FOR=295,
	        LEX_R_BEGIN=296,
	        LEX_R_THEN=297,
	        LEX_R_WITH=298,
	        LEX_R_UNTIL=299,
	        LEX_R_REPEAT=300,
	        LEX_R_EXIT=301,
	        LEX_R_RETURN=302,
	        LEX_R_BREAK=303,
	        LEX_R_CONTINUE=304,
	        LEX_R_SWITCH=305,
	        LEX_R_CASE=306,
	        LEX_R_DEFAULT=307,
	        LEX_R_AND=308,
	        LEX_R_OR=309,
	        LEX_R_NOT=310,
	        LEX_R_DIV=311,
	        LEX_R_MOD=312,
	        LEX_R_XOR=313,
	        LEX_R_GLOBALVAR=314,
	        LEX_R_ENUM=315,
	        LEX_R_STRUCT=316,
	        #endregion
	        #region Preproc Keywords
	        LEX_PRE_MACRO=317,
	        LEX_PRE_LINE=318,
	        LEX_PRE_REGION=319,
	        LEX_PRE_ENDREGION=320,
	        LEX_PREPROC_ID=321,
	        #endregion
        }
        
        /// <summary>
        /// Source span of a comment or string as getNextToken records it: the positions at both
        /// ends and the matching character indices.
        /// </summary>
        public struct RangeInfo
        {
            public YYLexPos start;
            public int start_index;
            public YYLexPos end;
            public int end_index;
            /// <summary>
            /// Half-open test on indices only: with start_index 4 and end_index 10, index 9 is
            /// inside and index 10 is not.
            /// </summary>
            public bool Inside(YYLexPos _pos)
            {
                return _pos.m_index >= start_index && _pos.m_index < end_index;
            }
        }

        /// <summary>
        /// One parsed doc tag: its kind, the tag text, the rest of the line as value, and the range
        /// of the whole comment it came from. Setters are private, so it does not change after
        /// construction.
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
        };
        /// <summary>
        /// Order matters here: ParseYYDoc treats every value below DnDMaxEntry as a DnD tag that
        /// needs a "name : value" form, and everything after it as a JSDoc tag. A new DnD tag must
        /// therefore be placed before DnDMaxEntry. DnDMaxEntry itself has no entry in pDocKeywords.
        /// </summary>
        public enum EDocTypes
        {
            // DnD specific tags:
            DnDAction,          // @DnDAction
            DnDHash,            // @DnDHash
            DnDBreakpoint,      // @DnDBreak
            DnDDisabled,        // @DnDDisabled
            [Obsolete]
            DnDGroup,           // @DnDGroup
            DnDArgument,        // @DnDArgument
            DnDParent,          // @DnDParent
            DnDSaveInfo,        // @DnDSaveInfo
            DnDApplyTo,         // @DnDApplyTo
            DnDVersion,         // @DnDVersion
            DnDInput,           // @DnDInput
            DnDMaxEntry,

            // JSDoc tags:
            JSDescription,     // description, desc
            JSFunction,        // function (unsupported)
            JSParam,           // param, argument, arg
        };
        

        /// <summary>
        /// Read position. Its m_index goes up on each readChar, and the constructor primes two
        /// characters, so m_index is two ahead of the index of m_currCh. That is why token and
        /// range indices throughout subtract 2.
        /// </summary>
        public YYLexPos m_pos;
        /// <summary>
        /// Current token: an ELexTypes value or a plain character code, 0 at end of input.
        /// </summary>
        public int m_tk;
        /// <summary>
        /// Token before the current one. It is updated only when a new token is started, not on the
        /// end-of-input return.
        /// </summary>
        public int m_lastTk;
        /// <summary>
        /// Start of the current token. The line-comment branch also copies it as a range start.
        /// </summary>
        public YYLexPos m_posToken;
        /// <summary>
        /// Text of the current token. For string literals this is the content without quotes and
        /// with escapes already applied.
        /// </summary>
        public string m_pTokenString;

        private string m_code;
        /// <summary>
        /// Index in m_code of the next character to load into m_nextCh. m_nextIndex and m_currIndex
        /// hold the indices of m_nextCh and m_currCh.
        /// </summary>
        private int m_readIndex;
        private int m_nextIndex;
        private int m_currIndex;
        private int m_codeLength;
        private int m_codeEnd;
        /// <summary>
        /// Character being examined. '\0' marks end of input for every scanning loop.
        /// </summary>
        public char m_currCh;
        /// <summary>
        /// One-character lookahead. It becomes '\0' once m_readIndex passes the end of the code.
        /// </summary>
        private char m_nextCh;

        /// <summary>
        /// Ranges are appended in source order as comments and strings are scanned, so each list is
        /// ordered by start_index.
        /// </summary>
        internal List<RangeInfo> m_commentRanges;
        internal List<RangeInfo> m_stringRanges;
        /// <summary>
        /// Errors are collected rather than thrown, so lexing continues after a bad string or
        /// escape.
        /// </summary>
        internal List<YYLexError> m_errors;
        /// <summary>
        /// Error counts only errors added beyond this many.
        /// </summary>
        internal int m_errorBase;
        
        private IList<YYDocEntry> m_currentDnDAction;
        public List<YYDocEntry> m_docEntries;

        /// <summary>
        /// With m_errorBase at its starting 0, this is true as soon as any error has been added.
        /// match checks it before doing anything.
        /// </summary>
        public bool Error
        {
            get { return this.m_errors.Count != this.m_errorBase; }
        }

        /// <summary>
        /// m_pos starts two columns early because the two priming nextChar calls each add one
        /// column. With _column 1, m_pos starts at -1 and ends at 1 while m_currCh holds the first
        /// character. m_tk is valid as soon as the constructor returns.
        /// </summary>
        public GMLLexer(string _pCode, string _pName, int _line, int _column, int _index)
        {
            this.m_pos = new YYLexPos(_pCode, _pName, _line, _column - 2, _index);
            this.m_code = _pCode;

            this.m_posToken = new YYLexPos(_pCode, _pName, _line, _column, _index);

            this.m_readIndex = (this.m_nextIndex = (this.m_currIndex = 0));
            this.m_codeEnd = (this.m_codeLength = this.m_code.Length);
            this.m_commentRanges = new List<RangeInfo>();
            this.m_stringRanges = new List<RangeInfo>();
            this.m_errors = new List<YYLexError>();
            this.m_docEntries = new List<YYDocEntry>();
            this.m_errorBase = 0;
            this.m_nextCh = (this.m_currCh = '\0');

            // The first call loads code[0] into m_nextCh. The second shifts it into m_currCh and
            // loads code[1]. Empty code leaves both as '\0', so the first token is end of input.
            this.nextChar();
            this.nextChar();
            this.getNextToken();
        }

        /// <summary>
        /// Each _is overload only compares the current token against the given codes. None of them
        /// consumes a token.
        /// </summary>
        public bool _is(int _tk)
        {
            return this.m_tk == _tk;
        }

        public bool _is(int _tk, int _tk1)
        {
            return this.m_tk == _tk || this.m_tk == _tk1;
        }

        public bool _is(int _tk, int _tk1, int _tk2)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4 || this.m_tk == _tk5;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4 || this.m_tk == _tk5 || this.m_tk == _tk6;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4 || this.m_tk == _tk5 || this.m_tk == _tk6 || this.m_tk == _tk7;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4 || this.m_tk == _tk5 || this.m_tk == _tk6 || this.m_tk == _tk7 || this.m_tk == _tk8;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8, int _tk9, int _tk10)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4 || this.m_tk == _tk5 || this.m_tk == _tk6 || this.m_tk == _tk7 || this.m_tk == _tk8 || this.m_tk == _tk9 || this.m_tk == _tk10;
        }

        public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8, int _tk9, int _tk10, int _tk11)
        {
            return this.m_tk == _tk || this.m_tk == _tk1 || this.m_tk == _tk2 || this.m_tk == _tk3 || this.m_tk == _tk4 || this.m_tk == _tk5 || this.m_tk == _tk6 || this.m_tk == _tk7 || this.m_tk == _tk8 || this.m_tk == _tk9 || this.m_tk == _tk10 || this.m_tk == _tk11;
        }

        /// <summary>
        /// Records an error at m_pos, or at the given position, with a message key, optional
        /// arguments and the current DnD action list. Lexing is not stopped.
        /// </summary>
        public void error(string ErrorMsg)
        {
            this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, ErrorMsg, null, this.CurrentDnDAction));
        }

        public void error(string ErrorMsg, params string[] args)
        {
            this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, ErrorMsg, args, this.CurrentDnDAction));
        }

        public void error(YYLexPos _pos, string ErrorMsg)
        {
            this.m_errors.Add(new YYLexError("Syntax Error", _pos, ErrorMsg, null, this.CurrentDnDAction));
        }

        public void error(YYLexPos _pos, string ErrorMsg, params string[] args)
        {
            this.m_errors.Add(new YYLexError("Syntax Error", _pos, ErrorMsg, args, this.CurrentDnDAction));
        }

        /// <summary>
        /// As long as no error exists, reports a mismatch and still advances past the token. Once
        /// Error is true, every match call does nothing, so the token stream no longer moves
        /// through match.
        /// </summary>
        public void match(int _tk)
        {
            if (!this.Error)
            {
                if (this.m_tk != _tk)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgs", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
        }

        /// <summary>
        /// Returns the token that was current on entry, even when an earlier error kept it from
        /// advancing, so the caller can tell which of the two alternatives was present.
        /// </summary>
        public int match(int _tk, int _tk1)
        {
            int result = this.m_tk;
            bool flag = !this.Error;
            if (flag)
            {
                bool flag2 = this.m_tk != _tk && this.m_tk != _tk1;
                if (flag2)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgsOption", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk),
				YYGMLAstNode.getTokenString(_tk1)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
            return result;
        }

        /// <summary>
        /// On a mismatch, the message for this and the longer overloads names only _tk as the
        /// expected token.
        /// </summary>
        public void match(int _tk, int _tk1, int _tk2)
        {
            bool flag = !this.Error;
            if (flag)
            {
                bool flag2 = this.m_tk != _tk && this.m_tk != _tk1 && this.m_tk != _tk2;
                if (flag2)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgs", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
        }

        public void match(int _tk, int _tk1, int _tk2, int _tk3)
        {
            bool flag = !this.Error;
            if (flag)
            {
                bool flag2 = this.m_tk != _tk && this.m_tk != _tk1 && this.m_tk != _tk2 && this.m_tk != _tk3;
                if (flag2)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgs", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
        }

        public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4)
        {
            bool flag = !this.Error;
            if (flag)
            {
                bool flag2 = this.m_tk != _tk && this.m_tk != _tk1 && this.m_tk != _tk2 && this.m_tk != _tk3 && this.m_tk != _tk4;
                if (flag2)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgs", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
        }

        public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6)
        {
            bool flag = !this.Error;
            if (flag)
            {
                bool flag2 = this.m_tk != _tk && this.m_tk != _tk1 && this.m_tk != _tk2 && this.m_tk != _tk3 && this.m_tk != _tk4 && this.m_tk != _tk5 && this.m_tk != _tk6;
                if (flag2)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgs", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
        }

        public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7)
        {
            bool flag = !this.Error;
            if (flag)
            {
                bool flag2 = this.m_tk != _tk && this.m_tk != _tk1 && this.m_tk != _tk2 && this.m_tk != _tk3 && this.m_tk != _tk4 && this.m_tk != _tk5 && this.m_tk != _tk6 && this.m_tk != _tk7;
                if (flag2)
                {
                    this.m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_InvalidArgs", new string[]
			{
				this.m_pTokenString,
				YYGMLAstNode.getTokenString(this.m_tk),
				YYGMLAstNode.getTokenString(_tk)
			}, this.CurrentDnDAction));
                }
                this.getNextToken();
            }
        }

        /// <summary>
        /// Moves the window one character. The old lookahead becomes current and the next unread
        /// character becomes lookahead. Unicode escapes are not decoded here; only nextChar and
        /// getNextToken do that.
        /// </summary>
        private void readChar()
        {
            // m_index grows on every call, including calls past the end, so it counts reads rather
            // than loaded characters.
            this.m_pos.m_index += 1;
            bool flag = (int)this.m_currCh == 10;
            if (flag)
            {
                this.m_pos.m_line += 1;
                this.m_pos.m_column = 0;
            }
            this.m_currCh = this.m_nextCh;
            this.m_currIndex = this.m_nextIndex;
            bool flag2 = this.m_readIndex < this.m_codeLength;
            if (flag2)
            {
                this.m_nextIndex = this.m_readIndex;
                this.m_nextCh = this.m_code[this.m_readIndex];
                this.m_readIndex += 1;
                this.m_pos.m_column += 1;
            }
            else
            {
                this.m_nextCh = '\0';
            }
            // Normalises line endings so the rest of the lexer only ever sees '\n'. For "a\r\nb",
            // when '\r' becomes current the inner nextChar shifts the '\n' in, consuming both
            // characters. A lone '\r' is simply replaced with '\n'.
            bool flag3 = (int)this.m_currCh == 13;
            if (flag3)
            {
                bool flag4 = (int)this.m_nextCh == 10;
                if (flag4)
                {
                    this.nextChar();
                }
                else
                {
                    this.m_currCh = '\n';
                }
            }
        }

        /// <summary>
        /// Space, tab, LF, CR, vertical tab, no-break space and form feed.
        /// </summary>
        public static bool isWhitespace(int ch)
        {
            return ch == 32 || ch == 9 || ch == 10 || ch == 13 || ch == 11 || ch == 160 || ch == 12;
        }

        public static bool isNumeric(int ch)
        {
            return ch >= 48 && ch <= 57;
        }

        public static bool isHexadecimal(int ch)
        {
            // ASCII hex digits 0-9, a-f, A-F.
            return (ch >= 48 && ch <= 57) || (ch >= 97 && ch <= 102) || (ch >= 65 && ch <= 70);
        }

        public static bool isOctal(int ch)
        {
            return ch >= 48 && ch <= 55;
        }

        public static bool isAlpha(int ch)
        {
            // ASCII letters and underscore only, so identifiers must start with one of these.
            // Later characters may also be Unicode digits.
            return (ch >= 97 && ch <= 122) || (ch >= 65 && ch <= 90) || ch == 95;
        }

        public static bool isIdStart(int ch)
        {
            return GMLLexer.isAlpha(ch);
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only 0-9.
        /// </summary>
        public static bool isUnicodeDigit(int ch)
        {
            return char.IsDigit((char)ch);
        }

        private void processUnicodeEscape()
        {
            bool flag = (int)this.m_currCh == 92;
            if (flag)
            {
                bool flag2 = (int)this.m_nextCh == 117 || (int)this.m_nextCh == 85;
                if (flag2)
                {
                    int num = 0;
                    this.readChar();
                    while (GMLLexer.isHexadecimal((int)this.m_nextCh))
                    {
                        num *= 16;
                        bool flag3 = GMLLexer.isNumeric((int)this.m_nextCh);
                        if (flag3)
                        {
                            num += (int)(this.m_nextCh - '0');
                        }
                        else
                        {
                            // Letter digits map to 10-15: 'C' lowers to 'c', and 'c' - 'a' + 10 =
                            // 12.
                            num += (int)(char.ToLower(this.m_nextCh) - 'a' + '\n');
                        }
                        this.readChar();
                    }
                    // m_currCh was the last digit read. Overwriting it makes the decoded character
                    // current, and the next read moves past the sequence.
                    this.m_currCh = (char)num;
                }
            }
        }

        private void nextChar()
        {
            this.readChar();
            this.processUnicodeEscape();
        }

        /// <summary>
        /// Whole-text, case-sensitive match: "if" is LEX_R_IF, but "If" is LEX_ID.
        /// </summary>
        private GMLLexer.ELexTypes getKeyword(string _name)
        {
            return GMLLexer.pKeywords.ContainsKey(_name) ? GMLLexer.pKeywords[_name] : GMLLexer.ELexTypes.LEX_ID;
        }

        public IList<YYDocEntry> CurrentDnDAction
        {
            get { return this.m_currentDnDAction; }
            private set { this.m_currentDnDAction = value; }
        }

        /// <summary>
        /// Takes the text of one "///" comment, looks at what follows its first '@', and matches a
        /// tag name as a prefix. Returns null when there is no '@', no tag matches, a DnD tag has
        /// no colon, or a JSDoc tag has nothing after its name.
        /// </summary>
        public YYDocEntry ParseYYDoc(string _doc, RangeInfo _ri)
        {
            YYDocEntry entry = null;
            int start = _doc.IndexOf('@');
            if (start >= 0)
            {
                var subStr = _doc.Substring(start + 1);
                // Doc tag start matching
                foreach (var pair in pDocKeywords)
                {
                    // Compares only the first pair.Key.Length characters. A longer tag such as
                    // "@paramX" still matches "param", while text shorter than the key does not
                    // match.
                    if (string.Compare(subStr, 0, pair.Key, 0, pair.Key.Length) == 0)
                    {
                        if (pair.Value < EDocTypes.DnDMaxEntry)
                        {
                            // Key|colon|Value; e.g., @DnDVersion : 9
                            var colon = subStr.IndexOf(':');
                            if (colon < 0) // No colon means that it's not a valid doc entry
                                break; 

                            // For "DnDVersion : 9" the colon is at 11, so the key is the first 10
                            // characters, "DnDVersion", and the value after the colon trims to
                            // "9".
                            var key = subStr.Substring(0, colon - 1).Trim();
                            var value = subStr.Substring(colon + 1).Trim();

                            entry = new YYDocEntry(pair.Value, key, value, _ri);
                            // A DnDAction starts a fresh group, and later DnD tags join it. DnD
                            // tags seen before any DnDAction are returned but not grouped.
                            if (entry.Type == EDocTypes.DnDAction)
                            {
                                CurrentDnDAction = new List<YYDocEntry>();
                            }

                            if (CurrentDnDAction != null)
                                CurrentDnDAction.Add(entry);
                        }
                        else
                        {
                            // The key is the matched tag name, and the value skips one separator
                            // character after it. "@param x the x" gives key "param" and value "x
                            // the x", while a bare "@param" yields no entry.
                            var key = subStr.Substring(0, pair.Key.Length).Trim();
                            if (subStr.Length > pair.Key.Length)
                            {
                                var value = subStr.Substring(pair.Key.Length + 1).Trim();

                                entry = new YYDocEntry(pair.Value, key, value, _ri);
                            }
                        }

                        break; // matched token
                    }
                }
            }

            return entry;
        }

        /// <summary>
        /// Exact match on the text including '#': "#region" is LEX_PRE_REGION, anything else is
        /// LEX_PREPROC_ID.
        /// </summary>
        private GMLLexer.ELexTypes getPreprocKeyword(string _name)
        {
            return GMLLexer.pPreprocKeywords.ContainsKey(_name) ? GMLLexer.pPreprocKeywords[_name] : GMLLexer.ELexTypes.LEX_PREPROC_ID;
        }
        
        /// <summary>
        /// Skips whitespace and comments, then picks a branch from the first character: identifier,
        /// '$' literal, number, preprocessor word, @-string, quoted string, or operator. Each
        /// skipped comment is handled by a recursive call that returns the following real token.
        /// </summary>
        public void getNextToken()
        {
            // At end of input, m_lastTk, m_posToken and m_pTokenString keep the last real token's
            // values, and repeated calls keep returning 0.
            bool flag = (int)this.m_currCh == 0;
            if (flag)
            {
                this.m_tk = 0;
                return;
            }
            while (GMLLexer.isWhitespace((int)this.m_currCh))
            {
                // A line that begins with "++" or "--" gets a ';' token inserted before it. The
                // whitespace loop handles this while sitting on the newline.
                bool flag2 = (int)this.m_currCh == 10 && ((int)this.m_nextCh == 43 || (int)this.m_nextCh == 45);
                if (flag2)
                {
                    this.readChar();
                    // A single '+' or '-' ends whitespace skipping here and is lexed below as an
                    // ordinary operator.
                    bool flag3 = (int)this.m_nextCh == (int)this.m_currCh;
                    if (!flag3)
                    {
                        break;
                    }
                    this.m_lastTk = this.m_tk;
                    // 59 is ';'. The "++" is not consumed, so for "x\n++y" the tokens are x, ';',
                    // LEX_PLUSPLUS, y.
                    this.m_tk = 59;
                    StringBuilder stringBuilder = new StringBuilder();
                    this.m_posToken.m_line = this.m_pos.m_line;
                    this.m_posToken.m_column = this.m_pos.m_column;
                    // After the readChar above, m_currCh is the first sign, so subtracting 2 gives
                    // its index.
                    this.m_posToken.m_index = this.m_pos.m_index - 2;
                    stringBuilder.Append(";");
                    this.m_pTokenString = stringBuilder.ToString();
                    return;
                }
                this.readChar();
            }
            // Line comment: runs to the newline and is recorded as a comment range. A third '/'
            // makes it a doc comment that ParseYYDoc reads.
            bool flag4 = (int)this.m_currCh == 47 && (int)this.m_nextCh == 47;
            if (flag4)
            {
                RangeInfo item = default(RangeInfo);
                // The start position is copied from the previous token's position, while
                // start_index is the index of this comment's first '/'.
                item.start = new YYLexPos(this.m_posToken);
                item.start_index = this.m_pos.m_index - 2;
                this.readChar();
                bool flag5 = (int)this.m_nextCh == 47;
                while ((int)this.m_currCh != 0)
                {
                    bool flag6 = (int)this.m_currCh == 10;
                    if (flag6)
                    {
                        break;
                    }
                    this.readChar();
                }
                // Consumes the '\n' as well, so end_index points just past it.
                this.readChar();
                item.end = new YYLexPos(this.m_pos);
                item.end_index = this.m_pos.m_index - 2;
                this.m_commentRanges.Add(item);
                if (flag5)
                {
                    // Length up to but not including the newline: for "/// @desc hi\n" at index 0,
                    // end_index is 13, so num is 12 and the text is "/// @desc hi". That yields a
                    // JSDescription entry with value "hi".
                    int num = item.end_index - 1 - item.start_index;
                    bool flag7 = num > 0 && item.start_index + num <= this.m_code.Length;
                    if (flag7)
                    {
                        string text = this.m_code.Substring(item.start_index, num);
                        YYDocEntry entry = ParseYYDoc(text, item);
                        if (entry != null)
                        {
                            m_docEntries.Add(entry);
                        }
                    }
                }
                // Each consecutive comment adds one level of recursion before a real token is
                // returned.
                this.getNextToken();
                return;
            }
            bool flag8 = (int)this.m_currCh == 47 && (int)this.m_nextCh == 42;
            if (flag8)
            {
                RangeInfo item2 = default(RangeInfo);
                item2.start = new YYLexPos(this.m_pos);
                item2.start_index = this.m_pos.m_index - 2;
                this.readChar();
                this.readChar();
                while ((int)this.m_currCh != 0)
                {
                    bool flag9 = (int)this.m_currCh == 42 && (int)this.m_nextCh == 47;
                    if (flag9)
                    {
                        break;
                    }
                    this.readChar();
                }
                // These two reads consume the "*" and "/".
                this.readChar();
                this.readChar();
                item2.end = new YYLexPos(this.m_pos);
                item2.end_index = this.m_pos.m_index - 2;
                this.m_commentRanges.Add(item2);
                this.getNextToken();
                return;
            }

            // Every remaining branch builds a token, so the previous token is saved and the start
            // position is fixed before any character is consumed.
            this.m_lastTk = this.m_tk;
            this.m_tk = 0;
            StringBuilder stringBuilder2 = new StringBuilder();
            this.m_posToken.m_line = this.m_pos.m_line;
            this.m_posToken.m_column = this.m_pos.m_column;
            this.m_posToken.m_index = this.m_pos.m_index - 2;
            this.processUnicodeEscape();

            bool flag11 = GMLLexer.isIdStart((int)this.m_currCh);
            if (flag11)
            {
                // The identifier body also accepts Unicode digits and the zero-width non-joiner
                // and joiner (U+200C, U+200D).
                while (GMLLexer.isIdStart((int)this.m_currCh) || GMLLexer.isUnicodeDigit((int)this.m_currCh) || (int)this.m_currCh == 8204 || (int)this.m_currCh == 8205)
                {
                    stringBuilder2.Append(this.m_currCh);
                    this.nextChar();
                }
                this.m_tk = (int)this.getKeyword(stringBuilder2.ToString());
            }
            else if ((int)this.m_currCh == 36)
            {
                // '$' followed by hex digits is an integer token whose text keeps the '$': "$FF"
                // gives LEX_INT "$FF". With no digits the text is just "$".
                stringBuilder2.Append(this.m_currCh);
                this.nextChar();
                this.m_tk = 258;
                while (GMLLexer.isHexadecimal((int)this.m_currCh))
                {
                    stringBuilder2.Append(this.m_currCh);
                    this.nextChar();
                }
            }
            else if (GMLLexer.isNumeric((int)this.m_currCh) || ((int)this.m_currCh == 46 && GMLLexer.isNumeric((int)this.m_nextCh))
                || ((int)this.m_currCh == 36 && GMLLexer.isHexadecimal((int)this.m_nextCh)))
            {
                // flag14 marks a hex literal, which has no fraction or exponent.
                bool flag14 = false;
                bool flag13 = (int)this.m_currCh == 36;
                if (flag13)
                {
                    stringBuilder2.Append(this.m_currCh);
                    this.nextChar();
                    flag14 = true;
                }
                else
                {
                    // Only "0x" or "0X" switches to hex. A leading zero alone stays decimal, so
                    // "007" is LEX_INT "007".
                    bool flag15 = (int)this.m_currCh == 48;
                    if (flag15)
                    {
                        stringBuilder2.Append(this.m_currCh);
                        this.nextChar();
                        bool flag16 = (int)this.m_currCh == 120 || (int)this.m_currCh == 88;
                        if (flag16)
                        {
                            flag14 = true;
                            stringBuilder2.Append(this.m_currCh);
                            this.nextChar();
                        }
                    }
                }

                // Starts as an integer and becomes LEX_FLOAT if a fraction or an exponent follows.
                this.m_tk = 258;
                while (GMLLexer.isNumeric((int)this.m_currCh) || (flag14 && GMLLexer.isHexadecimal((int)this.m_currCh)))
                {
                    stringBuilder2.Append(this.m_currCh);
                    this.nextChar();
                }

                // "1.5" and "1." become floats. ".5" reaches here with an empty integer part and
                // gives ".5".
                bool flag17 = !flag14 && (int)this.m_currCh == 46;
                if (flag17)
                {
                    this.m_tk = 257;
                    stringBuilder2.Append('.');
                    this.nextChar();
                    while (GMLLexer.isNumeric((int)this.m_currCh))
                    {
                        stringBuilder2.Append(this.m_currCh);
                        this.nextChar();
                    }
                }

                bool flag18 = !flag14;
                if (flag18)
                {
                    // The exponent takes an optional sign and its digits: "2e-3" is LEX_FLOAT
                    // "2e-3".
                    bool flag19 = (int)this.m_currCh == 101 || (int)this.m_currCh == 69;
                    if (flag19)
                    {
                        this.m_tk = 257;
                        stringBuilder2.Append(this.m_currCh);
                        this.nextChar();
                        bool flag20 = (int)this.m_currCh == 45 || (int)this.m_currCh == 43;
                        if (flag20)
                        {
                            stringBuilder2.Append(this.m_currCh);
                            this.nextChar();
                        }
                        while (GMLLexer.isNumeric((int)this.m_currCh))
                        {
                            stringBuilder2.Append(this.m_currCh);
                            this.nextChar();
                        }
                    }
                }
            }
            else if ((int)this.m_currCh == 35)
            {
                // '#' followed by identifier characters forms one word: "#macro" gives
                // LEX_PRE_MACRO, and "#foo" or a bare "#" gives LEX_PREPROC_ID.
                stringBuilder2.Append(this.m_currCh);
                this.nextChar();
                while (GMLLexer.isIdStart((int)this.m_currCh) || GMLLexer.isUnicodeDigit((int)this.m_currCh) || (int)this.m_currCh == 8204 || (int)this.m_currCh == 8205)
                {
                    stringBuilder2.Append(this.m_currCh);
                    this.nextChar();
                }
                this.m_tk = (int)this.getPreprocKeyword(stringBuilder2.ToString());
            }
            else if (!GMLParser.Compatible1X && this.m_currCh == '@' && (this.m_nextCh == '"' || this.m_nextCh == '\''))
            {
                // @prefixed string: taken as is, without escape sequences
                char endString = this.m_nextCh;
                // @-strings are scanned with readChar only, so no escape of any kind is decoded,
                // and they may run across lines.
                RangeInfo item4 = default(RangeInfo);
                item4.start = new YYLexPos(this.m_pos);
                item4.start_index = (this.m_pos.m_index - 2);
                
                this.readChar(); // eat the '@' and the opening quote
                this.readChar();
                
                stringBuilder2.Append("");
                while ((int)this.m_currCh != 0)
                {
                    if ((int)this.m_currCh == (int)endString)
                    {
                        break;
                    }
                    stringBuilder2.Append(this.m_currCh);
                    readChar();
                }
                if ((int)this.m_currCh != (int)endString) // check that we aren't terminated by EOF
                    this.m_errors.Add(new YYLexError("Syntax Error", item4.start, "SyntaxError_UnterminatedString", null, this.CurrentDnDAction));
                // The range runs from the '@' up to, but not including, the closing quote.
                item4.end = new YYLexPos(this.m_pos);
                item4.end_index = this.m_pos.m_index - 2;
                this.m_stringRanges.Add(item4);
                // Steps past the closing quote so the next token starts after it.
                this.readChar();
                this.m_tk = 259;
            }
            else if ((int)this.m_currCh == 34 || (GMLParser.Compatible1X && (int)this.m_currCh == 39))
            {
                // Double quotes always open a string. Single quotes do so only in 1.x-compatible
                // mode, where escapes are not processed and newlines are kept.
                char _quote = m_currCh;
                RangeInfo item3 = default(RangeInfo);
                item3.start = new YYLexPos(this.m_pos);
                // Index of the opening quote. The end index is taken at the closing quote, so the
                // range excludes it.
                item3.start_index = this.m_pos.m_index - 2;
                this.readChar();
                stringBuilder2.Append("");
                while ((int)this.m_currCh != 0)
                {
                    if ((int)this.m_currCh == (int)_quote)
                    {
                        break;
                    }
                    // Outside compatible mode, a raw newline ends the string and backslash escapes
                    // are decoded.
                    if (!GMLParser.Compatible1X)
                    {
                        if ((int)this.m_currCh == 10)
                        {
                            break; // a line break leaves the string unterminated
                        }
                        if (this.m_currCh == '\\')
                        {
                            // Moves onto the character after the backslash. Each case leaves
                            // m_currCh on the last character it used, and the readChar at the
                            // bottom of the loop moves past it.
                            readChar();
                            switch ((int)this.m_currCh)
                            {
                            // readChar has already turned CR and CRLF into '\n', so a backslash
                            // before either line ending is dropped the same way.
                            case '\n': // an escaped line break is dropped
                                break;
                            case 'a':
                                stringBuilder2.Append('\a');
                                break;
                            case 'n':
                                stringBuilder2.Append('\n');
                                break;
                            case 'r':
                                stringBuilder2.Append('\r');
                                break;
                            case 't':
                                stringBuilder2.Append('\t');
                                break;
                            case 'u':
                                int num3 = 0;
                                for (int nUnicode = 0;; nUnicode++) 
                                {
                                    if (!GMLLexer.isHexadecimal((int)this.m_nextCh) || nUnicode >= 4)
                                    {
                                        break;
                                    }
                                    num3 *= 16;
                                    if (GMLLexer.isNumeric((int)this.m_nextCh))
                                    {
                                        num3 += (int)(this.m_nextCh - '0');
                                    }
                                    else
                                    {
                                        num3 += (int)(char.ToLower(this.m_nextCh) - 'a' + '\n');
                                    }
                                    readChar();
                                }
                                stringBuilder2.Append((char)num3);
                                break;
                            case 'v':
                                stringBuilder2.Append('\v');
                                break;
                            // Takes one or two hex digits. The array starts as two spaces and Trim
                            // drops an unused slot: "\x41" gives 'A', and "\x4g" gives "4" and so
                            // character 4.
                            case 'x':
                                char[] array = new char[] {
                                    ' ',
                                    ' '
                                };
                                this.readChar();
                                if (GMLLexer.isHexadecimal((int)this.m_currCh))
                                {
                                    array[0] = this.m_currCh;
                                    for (int num5 = 1; num5 < 2; num5++)
                                    {
                                        bool flag35 = !GMLLexer.isHexadecimal((int)this.m_nextCh);
                                        if (flag35)
                                        {
                                            break;
                                        }
                                        this.readChar();
                                        array[num5] = this.m_currCh;
                                    }
                                    char c = Convert.ToChar(Convert.ToInt32(new string(array).Trim(), 16));
                                    stringBuilder2.Append(c);
                                }
                                else
                                {
                                    // Added when the character after \x is not a hex digit. It is
                                    // reported at m_pos rather than at the string's start.
                                    m_errors.Add(new YYLexError("Syntax Error", this.m_pos, "SyntaxError_MalformedHex", null, this.CurrentDnDAction));
                                }
                                break;
                            case 'f':
                                stringBuilder2.Append(Convert.ToChar(0x0c));
                                break;
                            case 'b':
                                stringBuilder2.Append(Convert.ToChar(0x08));
                                break;
                            // Any other escaped character is kept as is: \" gives ", \\ gives \,
                            // \q gives q. An escaped quote does not end the string, because the
                            // quote test runs only at the top of the loop.
                            default:
                                stringBuilder2.Append(this.m_currCh);
                                break;
                            }
                        }
                        else
                        {
                            stringBuilder2.Append(this.m_currCh);
                        }
                    }
                    else
                    {
                        stringBuilder2.Append(this.m_currCh);
                    }
                    this.readChar();
                }
                // The loop also stops at end of input or, outside compatible mode, at a newline.
                // Either way the string is unterminated and the error points at its opening quote.
                bool flag30 = (int)this.m_currCh != (int)_quote;
                if (flag30)
                {
                    m_errors.Add(new YYLexError("Syntax Error", item3.start, "SyntaxError_UnterminatedString", null, this.CurrentDnDAction));
                }
                item3.end = new YYLexPos(this.m_pos);
                item3.end_index = this.m_pos.m_index - 2;
                this.m_stringRanges.Add(item3);
                this.readChar();
                this.m_tk = 259;
            }
            else
            {
                // Operator branch: the first character's code is the token, then the next
                // character may extend it.
                stringBuilder2.Append(this.m_currCh);
                this.m_tk = (int)this.m_currCh;
                bool flag40 = (int)this.m_currCh != 0;
                if (flag40)
                {
                    this.readChar();
                }
                // Each extension appends the character and advances, so "==" becomes LEX_EQUAL and
                // "<<=" becomes one LEX_LSHIFTEQUAL token rather than three.
                bool flag41 = this.m_tk == 61 && (int)this.m_currCh == 61;
                if (flag41)
                {
                    stringBuilder2.Append(this.m_currCh);
                    this.m_tk = 260;
                    this.readChar();
                }
                else
                {
                    bool flag42 = this.m_tk == 33 && (int)this.m_currCh == 61;
                    if (flag42)
                    {
                        stringBuilder2.Append(this.m_currCh);
                        this.m_tk = 261;
                        this.readChar();
                    }
                    else
                    {
                        bool flag43 = this.m_tk == 60;
                        if (flag43)
                        {
                            bool flag44 = (int)this.m_currCh == 61;
                            if (flag44)
                            {
                                this.m_tk = 262;
                                stringBuilder2.Append(this.m_currCh);
                                this.readChar();
                            }
                            else
                            {
                                bool flag45 = (int)this.m_currCh == 62;
                                if (flag45)
                                {
                                    // "<>" gives the same code as "!=".
                                    this.m_tk = 261;
                                    stringBuilder2.Append(this.m_currCh);
                                    this.readChar();
                                }
                                else
                                {
                                    bool flag46 = (int)this.m_currCh == 60;
                                    if (flag46)
                                    {
                                        this.m_tk = 263;
                                        stringBuilder2.Append(this.m_currCh);
                                        this.readChar();
                                        bool flag47 = (int)this.m_currCh == 61;
                                        if (flag47)
                                        {
                                            this.m_tk = 264;
                                            stringBuilder2.Append(this.m_currCh);
                                            this.readChar();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            bool flag48 = this.m_tk == 62;
                            if (flag48)
                            {
                                bool flag49 = (int)this.m_currCh == 61;
                                if (flag49)
                                {
                                    this.m_tk = 265;
                                    stringBuilder2.Append(this.m_currCh);
                                    this.readChar();
                                }
                                else
                                {
                                    bool flag50 = (int)this.m_currCh == 62;
                                    if (flag50)
                                    {
                                        this.m_tk = 266;
                                        stringBuilder2.Append(this.m_currCh);
                                        this.readChar();
                                        bool flag51 = (int)this.m_currCh == 61;
                                        if (flag51)
                                        {
                                            this.m_tk = 267;
                                            stringBuilder2.Append(this.m_currCh);
                                            this.readChar();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // "+=" is checked before "++". A '+' with neither following stays
                                // as the character code 43.
                                bool flag52 = this.m_tk == 43;
                                if (flag52)
                                {
                                    bool flag53 = (int)this.m_currCh == 61;
                                    if (flag53)
                                    {
                                        this.m_tk = 268;
                                        stringBuilder2.Append(this.m_currCh);
                                        this.readChar();
                                    }
                                    else
                                    {
                                        bool flag54 = (int)this.m_currCh == 43;
                                        if (flag54)
                                        {
                                            this.m_tk = 269;
                                            stringBuilder2.Append(this.m_currCh);
                                            this.readChar();
                                        }
                                    }
                                }
                                else
                                {
                                    bool flag55 = this.m_tk == 45;
                                    if (flag55)
                                    {
                                        bool flag56 = (int)this.m_currCh == 61;
                                        if (flag56)
                                        {
                                            this.m_tk = 271;
                                            stringBuilder2.Append(this.m_currCh);
                                            this.readChar();
                                        }
                                        else
                                        {
                                            bool flag57 = (int)this.m_currCh == 45;
                                            if (flag57)
                                            {
                                                this.m_tk = 272;
                                                stringBuilder2.Append(this.m_currCh);
                                                this.readChar();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        bool flag58 = this.m_tk == 38;
                                        if (flag58)
                                        {
                                            bool flag59 = (int)this.m_currCh == 61;
                                            if (flag59)
                                            {
                                                this.m_tk = 274;
                                                stringBuilder2.Append(this.m_currCh);
                                                this.readChar();
                                            }
                                            else
                                            {
                                                bool flag60 = (int)this.m_currCh == 38;
                                                if (flag60)
                                                {
                                                    this.m_tk = 275;
                                                    stringBuilder2.Append(this.m_currCh);
                                                    this.readChar();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            bool flag61 = this.m_tk == 124;
                                            if (flag61)
                                            {
                                                bool flag62 = (int)this.m_currCh == 61;
                                                if (flag62)
                                                {
                                                    this.m_tk = 276;
                                                    stringBuilder2.Append(this.m_currCh);
                                                    this.readChar();
                                                }
                                                else
                                                {
                                                    bool flag63 = (int)this.m_currCh == 124;
                                                    if (flag63)
                                                    {
                                                        this.m_tk = 277;
                                                        stringBuilder2.Append(this.m_currCh);
                                                        this.readChar();
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                bool flag64 = this.m_tk == 47;
                                                if (flag64)
                                                {
                                                    bool flag65 = (int)this.m_currCh == 61;
                                                    if (flag65)
                                                    {
                                                        this.m_tk = 278;
                                                        stringBuilder2.Append(this.m_currCh);
                                                        this.readChar();
                                                    }
                                                }
                                                else
                                                {
                                                    // "^^" is checked before "^=". A lone '^' stays as
                                                    // its character code.
                                                    bool flag66 = this.m_tk == 94 && (int)this.m_currCh == 94;
                                                    if (flag66)
                                                    {
                                                        this.m_tk = 280;
                                                        stringBuilder2.Append(this.m_currCh);
                                                        this.readChar();
                                                    }
                                                    else
                                                    {
                                                        bool flag67 = this.m_tk == 94 && (int)this.m_currCh == 61;
                                                        if (flag67)
                                                        {
                                                            this.m_tk = 279;
                                                            stringBuilder2.Append(this.m_currCh);
                                                            this.readChar();
                                                        }
                                                        else
                                                        {
                                                            bool flag68 = this.m_tk == 42 && (int)this.m_currCh == 61;
                                                            if (flag68)
                                                            {
                                                                this.m_tk = 281;
                                                                stringBuilder2.Append(this.m_currCh);
                                                                this.readChar();
                                                            }
                                                            else
                                                            {
                                                                bool flag69 = this.m_tk == 37 && (int)this.m_currCh == 61;
                                                                if (flag69)
                                                                {
                                                                    this.m_tk = 282;
                                                                    stringBuilder2.Append(this.m_currCh);
                                                                    this.readChar();
                                                                }
                                                                else
                                                                {
                                                                    // '[' followed by '?', '|', '#' or '@' forms one
                                                                    // accessor-opening token. A '#' here is therefore
                                                                    // never read as a preprocessor word.
                                                                    bool flag70 = this.m_tk == 91 && (int)this.m_currCh == 63;
                                                                    if (flag70)
                                                                    {
                                                                        this.m_tk = 283;
                                                                        stringBuilder2.Append(this.m_currCh);
                                                                        this.readChar();
                                                                    }
                                                                    else
                                                                    {
                                                                        bool flag71 = this.m_tk == 91 && (int)this.m_currCh == 124;
                                                                        if (flag71)
                                                                        {
                                                                            this.m_tk = 284;
                                                                            stringBuilder2.Append(this.m_currCh);
                                                                            this.readChar();
                                                                        }
                                                                        else
                                                                        {
                                                                            bool flag72 = this.m_tk == 91 && (int)this.m_currCh == 35;
                                                                            if (flag72)
                                                                            {
                                                                                this.m_tk = 285;
                                                                                stringBuilder2.Append(this.m_currCh);
                                                                                this.readChar();
                                                                            }
                                                                            else
                                                                            {
                                                                                bool flag73 = this.m_tk == 91 && (int)this.m_currCh == 64;
                                                                                if (flag73)
                                                                                {
                                                                                    this.m_tk = 286;
                                                                                    stringBuilder2.Append(this.m_currCh);
                                                                                    this.readChar();
                                                                                }
                                                                                else
                                                                                {
                                                                                    // ":=" is given the code of '=', so the parser sees
                                                                                    // it as a plain '='.
                                                                                    bool flag74 = this.m_tk == 58 && (int)this.m_currCh == 61;
                                                                                    if (flag74)
                                                                                    {
                                                                                        this.m_tk = 61;
                                                                                        stringBuilder2.Append(this.m_currCh);
                                                                                        this.readChar();
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Set for every token built above. The end-of-input return and the inserted ';' return
            // earlier and set their own text or none.
            this.m_pTokenString = stringBuilder2.ToString();
        }
    }
}
