/*
 * Turns a JavaScript source string into tokens one at a time, keeping only the current token
 * (m_tk, m_pTokenString, m_posToken) and the kind before it. The constructor primes a
 * two-character window (m_currCh plus the look-ahead m_nextCh) and reads the first token. After
 * that a caller inspects the token with _is, advances with match or getNextToken, and can call
 * getRegularExpression to rescan the text after a '/' token as a regular expression. Character
 * reading goes through _getNextCh, which keeps line, column and raw index and folds CRLF and a
 * lone CR into '\n'. While tokenizing, comment and string-literal spans are collected in
 * m_commentRanges and m_stringRanges, match mismatches and unterminated strings go into m_errors,
 * and an unterminated regular expression or a malformed \x escape is thrown as a YYLexError.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SolbeTec.TextEditor
{

	public class JavaScriptLexer
	{


/// <summary>
/// Token kinds other than single characters. A single-character token is its own char code and 0 is
/// end of input, which is why real kinds start at 256. Each _BEGIN/_END member aliases the first or
/// last member of a contiguous group rather than adding a value, and the next plain member
/// continues from the aliased value: LEX_RELATIONS_1_END equals LEX_NTYPEEQUAL (259), so
/// LEX_ARROW_FUNCTION is 260. LEX_FLOAT lies inside the NONSIMPLE_1 range but outside the
/// TOKEN_STRING range, and LEX_INT lies in neither.
/// </summary>
public enum ELexTypes {
	LEX_EOF=0,
	LEX_EQUAL=256,
	LEX_RELATIONS_1_BEGIN = LEX_EQUAL,
	LEX_TYPEEQUAL,
	LEX_NEQUAL,
	LEX_NTYPEEQUAL,
	LEX_RELATIONS_1_END = LEX_NTYPEEQUAL,
	LEX_ARROW_FUNCTION,
	LEX_LEQUAL,
	LEX_GEQUAL,
	LEX_LSHIFT,
	LEX_SHIFTS_BEGIN = LEX_LSHIFT,
	LEX_RSHIFT,
	LEX_RSHIFTU,
	LEX_SHIFTS_END = LEX_RSHIFTU,
	LEX_PLUSPLUS,
	LEX_MINUSMINUS,
	LEX_PLUSPLUS_POST,
	LEX_MINUSMINUS_POST,
	LEX_ANDAND,
	LEX_OROR,
	LEX_INT,

	LEX_PLUSEQUAL,
	LEX_ASSIGNMENTS_BEGIN = LEX_PLUSEQUAL,
	LEX_MINUSEQUAL,
	LEX_ASTERISKEQUAL,
	LEX_SLASHEQUAL,
	LEX_PERCENTEQUAL,
	LEX_LSHIFTEQUAL,
	LEX_RSHIFTEQUAL,
	LEX_RSHIFTUEQUAL,
	LEX_ANDEQUAL,
	LEX_OREQUAL,
	LEX_XOREQUAL,
	LEX_ASSIGNMENTS_END = LEX_XOREQUAL,
	
	LEX_ID,
	LEX_TOKEN_STRING_BEGIN = LEX_ID,
	LEX_TOKEN_NONSIMPLE_1_BEGIN = LEX_ID,
	LEX_STR,
	LEX_REGEXP,
	LEX_T_LABEL,
	LEX_T_DUMMY_LABEL,
	LEX_TOKEN_STRING_END = LEX_T_DUMMY_LABEL,
	LEX_FLOAT,
	LEX_TOKEN_NONSIMPLE_1_END = LEX_FLOAT,

	// Reserved words
	LEX_R_IF,
	LEX_R_ELSE,
	LEX_R_DO,
	LEX_R_WHILE,
	LEX_R_FOR,
	LEX_R_IN,
	LEX_T_OF,
	LEX_R_BREAK,
	LEX_R_CONTINUE,
	LEX_R_RETURN,
	LEX_R_VAR,
	LEX_R_LET,
	LEX_R_CONST,
	LEX_R_WITH,
	LEX_R_TRUE,
	LEX_R_FALSE,
	LEX_R_NULL,
	LEX_R_NEW,
	LEX_R_TRY,
	LEX_R_CATCH,
	LEX_R_FINALLY,
	LEX_R_THROW,
	LEX_R_TYPEOF,
	LEX_R_VOID,
	LEX_R_DELETE,
	LEX_R_INSTANCEOF,
	LEX_R_SWITCH,
	LEX_R_CASE,
	LEX_R_DEFAULT,
	LEX_R_THIS,	
	LEX_R_UNDEFINED,
	LEX_R_UNSET,

	LEX_T_LOOP,
	LEX_TOKEN_FOR_BEGIN = LEX_T_LOOP,
	LEX_TOKEN_NONSIMPLE_2_BEGIN = LEX_T_LOOP,
	LEX_T_FOR_IN,
	LEX_TOKEN_FOR_END = LEX_T_FOR_IN,
	LEX_R_FUNCTION,
	LEX_TOKEN_FUNCTION_BEGIN = LEX_R_FUNCTION,
	LEX_T_FUNCTION_PLACEHOLDER,
	LEX_T_FUNCTION_OPERATOR,
	LEX_T_GET,
	LEX_T_SET,
	LEX_TOKEN_FUNCTION_END = LEX_T_SET,
	
	LEX_T_TRY,
	LEX_T_OBJECT_LITERAL,
	LEX_T_DESTRUCTURING_VAR,
	LEX_T_FORWARD,
	LEX_TOKEN_NONSIMPLE_2_END = LEX_T_FORWARD,
	LEX_T_EXCEPTION_VAR,
	LEX_T_SKIP,
	LEX_T_LITERAL,
	LEX_T_ARRAY_LITERAL,
	
	LEX_R_YIELD
}


		/// <summary>
		/// Reading cursor, moved by _getNextCh. m_index counts every raw character consumed, a
		/// skipped '\r' included, and runs two ahead of m_currCh once the constructor has primed
		/// the window, which is why spans use m_index - 2. m_line rises when the cursor leaves a
		/// '\n'.
		/// </summary>
		public YYLexPos m_pos;

		private string m_pCode;
		/// <summary>
		/// Index in m_pCode of the next character to load into m_nextCh; reaching m_pEnd makes the
		/// look-ahead '\0'.
		/// </summary>
		private int m_pCurrent;
		/// <summary>
		/// m_pNextChar and m_pChar are the string indexes of m_nextCh and m_currCh; m_pNextChar
		/// keeps its last value once input runs out.
		/// </summary>
		private int m_pNextChar;
		private int m_pChar;
		private int m_pEnd;
		private int m_sizeInBytes;
		/// <summary>
		/// Current token kind: the char code of a single-character token or an ELexTypes value cast
		/// to int, with 0 (LEX_EOF) at end of input.
		/// </summary>
		public int m_tk;
		/// <summary>
		/// Kind of the token that m_tk replaced, saved each time getNextToken sets a new one.
		/// </summary>
		public int m_lastTk;
		/// <summary>
		/// Line and column where the current token starts; only those two members are updated per
		/// token.
		/// </summary>
		public YYLexPos m_posToken;
		/// <summary>
		/// Token text. For a string literal it is the decoded contents without quotes, and for
		/// LEX_REGEXP it is the whole literal with slashes and flags.
		/// </summary>
		public string m_pTokenString;
		/// <summary>
		/// Character under the cursor. '\0' stands for end of input, so the scan loops stop on it.
		/// </summary>
		public char m_currCh;


		private char m_nextCh = '\0';

		/// <summary>
		/// Spans of comments and of string literals in source order, appended to as tokens are
		/// read.
		/// </summary>
		public List<RangeInfo> m_commentRanges = new List<RangeInfo>();
		public List<RangeInfo> m_stringRanges = new List<RangeInfo>();

		/// <summary>
		/// Errors the scan recovers from: a match mismatch or an unterminated string.
		/// Regular-expression and \x escape errors are thrown instead and never land here, so Error
		/// stays false for them.
		/// </summary>
		internal List<YYLexError> m_errors = new List<YYLexError>();

		public bool Error 
		{

			get 
			{
				return m_errors.Count != 0;
			}

		}

		#region Constructor

		/// <summary>
		/// The start values seed both m_pos and m_posToken, so reported lines, columns and span
		/// offsets are counted from them.
		/// </summary>
		public JavaScriptLexer(string _pCode, string _pName, int _line, int _column , int _index)
		{
			m_pos = new YYLexPos(_pCode, _pName, _line, _column, _index);

			m_pCode = _pCode;

			m_posToken = new YYLexPos(_pCode, _pName, _line, _column, _index);

			m_pChar = m_pNextChar = 0;
			m_pCurrent = 0;
			m_pEnd = m_sizeInBytes = m_pCode.Length;
			// Two reads fill the window: the first loads code[0] into m_nextCh, the second shifts
			// it into m_currCh and loads code[1]. For "a=1", m_currCh is 'a' and m_nextCh is '='
			// when the first getNextToken runs.
			getNextCh();
			getNextCh();
			getNextToken();
		}
		#endregion

		/// <summary>
		/// Rescans from the cursor as a regular-expression body, prefixed with m_pTokenString (for
		/// a '/' token, the slash itself). Scanning stops at an unescaped '/', a newline or end of
		/// input, and a backslash copies itself plus the next character, so '\/' stays in the body.
		/// Only a closing '/' is appended with any trailing g, i, m or y flags; otherwise a
		/// YYLexError is thrown. For remaining text "a\/b/gi;" the token becomes "/a\/b/gi" with
		/// the cursor on ';'. m_tk becomes LEX_REGEXP without moving to a new token, so
		/// getNextToken or match must follow.
		/// </summary>
		public void getRegularExpression()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(m_pTokenString);
			while (m_currCh != '\0')
			{
				if (m_currCh == '/')
					break; //That's the end of this baby
				if (m_currCh == '\n')
					break;
				if (m_currCh == '\\')
				{
					sb.Append(m_currCh);
					_getNextCh();
				}
				sb.Append(m_currCh);
				_getNextCh();
			}
			if (m_currCh == '/')
			{
				do
				{
					sb.Append(m_currCh);
					_getNextCh();
				} while (m_currCh == 'g' || m_currCh == 'i' || m_currCh == 'm' || m_currCh == 'y');
			}
			else
			{
				throw new YYLexError("Syntax Error", m_pos, "SyntaxError_UnterminatedRegEx");
			}
			m_tk = (int)ELexTypes.LEX_REGEXP;
			m_pTokenString = sb.ToString();
		}


		#region Match
		/// <summary>
		/// The _is overloads report whether the current token equals any of the given kinds; they
		/// never advance.
		/// </summary>
		public bool _is(int _tk)
		{
			return m_tk == _tk;
		}

		public bool _is(int _tk, int _tk1)
		{
			return m_tk == _tk || m_tk == _tk1;
		}

		public bool _is(int _tk, int _tk1, int _tk2)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2;
		}

		public bool _is(int _tk, int _tk1, int _tk2, int _tk3)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3;
		}

		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4;
		}
		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4 || m_tk == _tk5;
		}
		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4 || m_tk == _tk5 || m_tk == _tk6;
		}
		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4 || m_tk == _tk5 || m_tk == _tk6 || m_tk == _tk7;
		}
		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4 || m_tk == _tk5 || m_tk == _tk6 || m_tk == _tk7 || m_tk == _tk8;
		}

		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8, int _tk9, int _tk10)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4 || m_tk == _tk5 || m_tk == _tk6 || m_tk == _tk7 || m_tk == _tk8 || m_tk == _tk9 || m_tk == _tk10;
		}

		public bool _is(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7, int _tk8, int _tk9, int _tk10, int _tk11)
		{
			return m_tk == _tk || m_tk == _tk1 || m_tk == _tk2 || m_tk == _tk3 || m_tk == _tk4 || m_tk == _tk5 || m_tk == _tk6 || m_tk == _tk7 || m_tk == _tk8 || m_tk == _tk9 || m_tk == _tk10 || m_tk == _tk11;
		}

		/// <summary>
		/// On a mismatch an error is recorded with the found text, its kind and _tk, and the token
		/// is consumed either way, so a mismatch costs one token instead of stopping the scan.
		/// </summary>
		public void match(int _tk)
		{
			if (m_tk != _tk)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk) }));
			}
			getNextToken();
		}

		/// <summary>
		/// Returns the kind that was current before advancing, so the caller can tell which
		/// alternative it met; the error arguments list both alternatives.
		/// </summary>
		public int match(int _tk, int _tk1)
		{
			if (m_tk != _tk && m_tk != _tk1)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgsOption", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk), YYJSAstNode.getTokenString(_tk1) }));
			}
			int ret = m_tk;
			getNextToken();
			return ret;
		}

		public void match(int _tk, int _tk1, int _tk2)
		{
			if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk) }));
			}
			getNextToken();
		}

		public void match(int _tk, int _tk1, int _tk2, int _tk3)
		{
			if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk) }));
			}
			getNextToken();
		}

		public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4)
		{
			if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk) }));
			}
			getNextToken();
		}

		public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6)
		{
			if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk) }));
			}
			getNextToken();
		}

		public void match(int _tk, int _tk1, int _tk2, int _tk3, int _tk4, int _tk5, int _tk6, int _tk7)
		{
			if (m_tk != _tk && m_tk != _tk1 && m_tk != _tk2 && m_tk != _tk3 && m_tk != _tk4 && m_tk != _tk5 && m_tk != _tk6 && m_tk != _tk7)
			{
				m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_InvalidArgs", new string[] { m_pTokenString, YYJSAstNode.getTokenString(m_tk), YYJSAstNode.getTokenString(_tk) }));
			}
			getNextToken();
		}
		#endregion

		#region utility
		/// <summary>
		/// Shifts the window one character: m_nextCh moves into m_currCh and the next character of
		/// m_pCode becomes the look-ahead. Line and column are updated for the character being
		/// left, before the shift. A '\r' landing in m_currCh is folded, skipped by a further read
		/// when '\n' follows and turned into '\n' otherwise, so "a\r\nb" and "a\rb" both give 'a',
		/// '\n', 'b' and count one line.
		/// </summary>
		private void _getNextCh()
		{
			m_pos.m_index++;
			if (m_currCh == '\n')
			{
				m_pos.m_line++;
				m_pos.m_column = 0;
			}
			m_currCh = m_nextCh;
			m_pChar = m_pNextChar;
			if (m_pCurrent < m_pEnd)
			{
				m_pNextChar = m_pCurrent;
				m_nextCh = m_pCode[m_pCurrent];
				m_pCurrent++;
				m_pos.m_column++;
			}
			else
				m_nextCh = '\0';

			if (m_currCh == '\r')
			{
				if (m_nextCh == '\n')
				{
					getNextCh();
				}
				else
					m_currCh = '\n';
				
			}
		}

		/// <summary>
		/// Space, tab, CR, LF, vertical tab (0x0B), no-break space (0xA0) and form feed (0x0C).
		/// </summary>
		private bool isWhitespace(int ch)
		{
			return (ch == ' ' || ch == '\t' || ch == '\n' || ch == '\r' || ch == 0x0B || ch == 0xA0 || ch == 0x000C);
		}

		private bool isNumeric(int ch)
		{
			return (ch >= '0' && ch <= '9');
		}

		private bool isHexadecimal(int ch)
		{
			return ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'));
		}

		private bool isOctal(int ch)
		{
			return (ch >= '0' && ch <= '7');
		}

		private bool isAlpha(int ch)
		{
			return ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '_' || ch == '$');
		}

		/// <summary>
		/// '_', '$' or any char.IsLetter character, so non-ASCII letters can start an identifier;
		/// isUnicodeDigit likewise accepts any char.IsDigit digit.
		/// </summary>
		private bool isIdStart(int ch)
		{
			var c = (char)ch;
			return ch == '_' || ch == '$' || char.IsLetter(c);
		}

		private bool isUnicodeDigit(int ch)
		{
			var c = (char)ch;
			return char.IsDigit(c);
		}

		private void resolveUnicodeEscape()
		{
			if (m_currCh == '\\' && (m_nextCh == 'u' || m_nextCh == 'U'))
			{
				int c = 0;
				_getNextCh();
				while (isHexadecimal(m_nextCh))
				{
					c *= 16;
					if (isNumeric(m_nextCh))
					{
						c += m_nextCh - '0';
					}
					else
					{
						c += Char.ToLower((char)m_nextCh) - 'a' + 10;
					}
					_getNextCh();
				}
				
				m_currCh = (char)c;
			}
		}

		/// <summary>
		/// Used for identifiers and numbers; strings, comments and regular expressions use
		/// _getNextCh, so their backslashes reach their own handling untouched.
		/// </summary>
		private void getNextCh()
		{
			_getNextCh();
			resolveUnicodeEscape();
		}
		#endregion

		#region Reserved Words

		/// <summary>
		/// Lookup uses the default case-sensitive string comparer; words not listed, such as "of",
		/// "get" or "undefined", come back as LEX_ID.
		/// </summary>
		private static Dictionary<string, ELexTypes> reservedWords = new Dictionary<string, ELexTypes>() {
			{ "break", ELexTypes.LEX_R_BREAK },
			{ "case", ELexTypes.LEX_R_CASE },
			{ "catch", ELexTypes.LEX_R_CATCH },
			{ "const", ELexTypes.LEX_R_CONST },
			{ "continue", ELexTypes.LEX_R_CONTINUE },
			{ "default", ELexTypes.LEX_R_DEFAULT },
			{ "delete", ELexTypes.LEX_R_DELETE },
			{ "do", ELexTypes.LEX_R_DO },
			{ "else", ELexTypes.LEX_R_ELSE },
			{ "false", ELexTypes.LEX_R_FALSE },
			{ "finally", ELexTypes.LEX_R_FINALLY },
			{ "for", ELexTypes.LEX_R_FOR },
			{ "function", ELexTypes.LEX_R_FUNCTION },
			{ "if", ELexTypes.LEX_R_IF },
			{ "in", ELexTypes.LEX_R_IN },
			{ "instanceof", ELexTypes.LEX_R_INSTANCEOF },
			{ "let", ELexTypes.LEX_R_LET },
			{ "new", ELexTypes.LEX_R_NEW },
			{ "null", ELexTypes.LEX_R_NULL },
			{ "return", ELexTypes.LEX_R_RETURN },
			{ "switch", ELexTypes.LEX_R_SWITCH },
			{ "throw", ELexTypes.LEX_R_THROW },
			{ "this", ELexTypes.LEX_R_THIS },
			{ "true", ELexTypes.LEX_R_TRUE },
			{ "try", ELexTypes.LEX_R_TRY },
			{ "typeof", ELexTypes.LEX_R_TYPEOF },
			{ "var", ELexTypes.LEX_R_VAR },
			{ "void", ELexTypes.LEX_R_VOID },
			{ "while", ELexTypes.LEX_R_WHILE },
			{ "with", ELexTypes.LEX_R_WITH },
			{ "yield", ELexTypes.LEX_R_YIELD }
		};

		private ELexTypes isReservedWord(string _pText)
		{
			if (reservedWords.ContainsKey(_pText))
				return reservedWords[_pText];

			return ELexTypes.LEX_ID;
		}

		#endregion

		#region Get next token


		/// <summary>
		/// Reads one token. Whitespace is skipped first, comments are recorded and skipped by
		/// calling this method again, and then the first character picks identifier, number, string
		/// or operator scanning.
		/// </summary>
		public void getNextToken()
		{
			while (m_currCh != '\0' && isWhitespace(m_currCh))
			{
				
				// A newline followed by ++ or -- yields an inserted ';' token without consuming
				// the operator, so the ++ or -- is read next as the start of the following line
				// rather than as a postfix on the previous one. A lone + or - simply ends the
				// whitespace run.
				if (m_currCh == '\n' && (m_nextCh == '-' || m_nextCh == '+'))
				{
					_getNextCh();
					if (m_nextCh != m_currCh)
					{
						continue;
					}
					else
					{
						m_lastTk = m_tk;
						m_tk = (int)';';
						m_posToken.m_line = m_pos.m_line;
						m_posToken.m_column = m_pos.m_column;
						m_pTokenString = (new StringBuilder()).Append(';').ToString();
						return;
					}

					
				}
				else
					_getNextCh();
			}

			// Line comment: the span starts at the first '/' and the loop stops on the newline,
			// which the extra read then consumes, so end_index is the offset just past it.
			if (m_currCh == '/' && m_nextCh == '/')
			{
				RangeInfo ri = new RangeInfo();
				ri.start = new YYLexPos(m_pos);
				ri.start_index = m_pos.m_index - 2;

				while (m_currCh != '\0' )
				{
					if (m_currCh == '\n') 
						break;
					_getNextCh();
				}
				_getNextCh();
				ri.end = new YYLexPos(m_pos);
				ri.end_index = m_pos.m_index - 2;
				m_commentRanges.Add(ri);
				// The recursive call restarts whitespace and comment skipping, adding one call
				// depth per consecutive comment.
				getNextToken();
				return;
			}
			else if (m_currCh == '/' && m_nextCh == '*')
			{
				RangeInfo ri = new RangeInfo();
				ri.start = new YYLexPos(m_pos);
				ri.start_index = m_pos.m_index - 2;

				_getNextCh();
				_getNextCh();
				while (m_currCh != '\0')
				{
					if (m_currCh == '*' && m_nextCh == '/')
					{
						break;
					}
					_getNextCh();
				}
				_getNextCh();
				_getNextCh();
				ri.end = new YYLexPos(m_pos);
				ri.end_index = m_pos.m_index - 2;
				m_commentRanges.Add(ri);

				getNextToken();
				return;
			}

			m_lastTk = m_tk;
			m_tk = (int)ELexTypes.LEX_EOF;
			StringBuilder sb = new StringBuilder();
			m_posToken.m_line = m_pos.m_line;
			m_posToken.m_column = m_pos.m_column;

			resolveUnicodeEscape();
			
			if (isIdStart(m_currCh))
			{
				while (isIdStart(m_currCh) || isUnicodeDigit(m_currCh) || m_currCh == 0x200C || m_currCh == 0x200D)
				{
					sb.Append(m_currCh);
					getNextCh();
				}
				m_tk = (int)isReservedWord(sb.ToString());
			}
			else if (isNumeric(m_currCh) || (m_currCh == '.' && isNumeric(m_nextCh)))
			{
				// A leading 0 followed by an octal digit makes an octal literal that reads only
				// digits 0-7, and 0x or 0X makes a hex literal that also takes a-f. "017" gives
				// "017" and "0x1F" gives "0x1F", while in "08" the 8 is not octal, so it is read
				// as a decimal and gives "08".
				bool isHex = false, isOct = false;
				if (m_currCh == '0')
				{
					sb.Append(m_currCh); getNextCh();
					isOct = isOctal((char)m_currCh);
					if (m_currCh == 'x' || m_currCh == 'X')
					{
						isHex = true;
						sb.Append(m_currCh); getNextCh();
					}
				}
				m_tk = (int)ELexTypes.LEX_INT;
				while (isOctal(m_currCh) || (!isOct && isNumeric(m_currCh)) || (isHex && isHexadecimal(m_currCh)))
				{
					sb.Append(m_currCh);
					getNextCh();
				}
				// Only decimal literals get a fraction or exponent. ".5" arrives here with nothing
				// read and becomes ".5" as LEX_FLOAT, and "1.5e-3" takes the fraction here and the
				// signed exponent below.
				if (!isHex && !isOct && m_currCh == '.')
				{
					m_tk = (int)ELexTypes.LEX_FLOAT;
					sb.Append('.');
					getNextCh();
					while (isNumeric(m_currCh))
					{
						sb.Append(m_currCh);
						getNextCh();
					}
				}
				if (!isHex && !isOct)
				{
					if (m_currCh == 'e' || m_currCh == 'E')
					{
						m_tk = (int)ELexTypes.LEX_FLOAT;
						sb.Append(m_currCh);
						getNextCh();
						if (m_currCh == '-' || m_currCh == '+')
						{
							sb.Append(m_currCh); getNextCh();
						}
						while (isNumeric(m_currCh))
						{
							sb.Append(m_currCh); getNextCh();
						}
					}
				}
			}
			else if (m_currCh == '"' || m_currCh == '\'')
			{
				// start_index is the opening quote's offset and end_index the offset of the
				// character that ended the scan, normally the closing quote. The scan uses
				// _getNextCh, so only the switch below decodes escapes.
				char oc = m_currCh;

				RangeInfo ri = new RangeInfo();
				ri.start = new YYLexPos(m_pos);
				ri.start_index = m_pos.m_index - 2;
				_getNextCh();
				sb.Append("");
				// A raw newline ends the literal.
				while (!(m_currCh == oc || m_currCh == '\n' || m_currCh == '\0'))
				{
					if (m_currCh != '\\')
						sb.Append(m_currCh);
					else
					{
						int i, j;
						_getNextCh();
						switch (m_currCh)
						{
							// Backslash-newline is a line continuation and adds nothing.
							case '\n':
								break;
							case 'a':
								sb.Append((char)0x07);
								break;
							case 'n':
								sb.Append('\n');
								break;
							case 'r':
								sb.Append('\r');
								break;
							case 't':
								sb.Append('\t');
								break;
							case 'u':
								j = 0;
								for (i = 0; isHexadecimal(m_nextCh) && i < 4; i++)
								{
									j *= 16;
									if (isNumeric(m_nextCh))
									{
										j += m_nextCh - '0';
									}
									else
									{
										j += Char.ToLower((char)m_nextCh) - 'a' + 10;
									}
									_getNextCh();
								}

								sb.Append((char)j);
								break;
							case 'v':
								sb.Append((char)0x0b);
								break;
							case 'o':
							case 'p':
							case 'q':
							case 's':
							case 'w':
								sb.Append(m_currCh);
								break;
							// Needs at least one hex digit and takes at most two: "\x41" gives 'A'
							// and "\x4g" gives char 4 followed by 'g'. With no digit a YYLexError
							// is thrown rather than recorded.
							case 'x':
								_getNextCh();
								if (isHexadecimal(m_currCh))
								{
									char[] c = { '\0', '\0', '\0' };
									c[0] = (char)m_currCh;
									for (int i2 = 1; i2 < 2; i2++)
									{
										if (!isHexadecimal(m_nextCh))
											break;
										_getNextCh();
										c[i2] = (char)m_currCh;
									}
									sb.Append((char)Convert.ToInt32(new string(c).TrimEnd('\0'), 16)); 
								}
								else
								{
									throw new YYLexError("Syntax Error", m_pos, "SyntaxError_MalformedHex");
								}
								break;
							case 'f':
								sb.Append('\f');
								break;
							case 'b':
								sb.Append('\b');
								break;
							default:
								// An octal escape of one to three digits: "\101" gives 'A' (65)
								// and "\0" gives char 0. Any other character is appended as
								// itself, which covers \\, \" and \'.
								if (isOctal(m_currCh))
								{
									char[] c = { '\0', '\0', '\0', '\0' };
									c[0] = (char)m_currCh;
									for (int i2 = 1; i2 < 3; i2++)
									{
										if (!isOctal(m_nextCh))
											break;
										_getNextCh();
										c[i2] = (char)m_currCh;
									}
									sb.Append((char)Convert.ToInt32(new string(c).TrimEnd('\0'), 8));
								}
								else
									sb.Append(m_currCh);

								break;
						}
					}
					_getNextCh();
				}
				// An unterminated string is recorded, not thrown, and still yields LEX_STR; the
				// read that follows also consumes the newline that cut it short.
				if (m_currCh != oc)
				{
					m_errors.Add(new YYLexError("Syntax Error", m_pos, "SyntaxError_UnterminatedString"));
				}
				ri.end = new YYLexPos(m_pos);
				ri.end_index = m_pos.m_index - 2;
				m_stringRanges.Add(ri);
				_getNextCh();
				
				m_tk = (int)ELexTypes.LEX_STR;

			}
			else
			{
				// Operator scanning starts from the char code as a single-character token and
				// widens greedily. "===" goes from '=' to LEX_EQUAL to LEX_TYPEEQUAL, and ">>>="
				// steps through LEX_RSHIFT and LEX_RSHIFTU to LEX_RSHIFTUEQUAL. Characters not
				// named below, such as '(' or ';', stay one-character tokens.
				sb.Append(m_currCh);
				m_tk = (int)m_currCh;
				// At end of input the cursor stays put, so every later call returns LEX_EOF again.
				if (m_currCh != '\0')
				{
					_getNextCh();
				}

				if (m_tk == '=' && m_currCh == '=') {
					sb.Append(m_currCh);
					m_tk = (int)ELexTypes.LEX_EQUAL;
					_getNextCh();
					if (m_currCh == '=') {
						sb.Append(m_currCh);
						m_tk = (int)ELexTypes.LEX_TYPEEQUAL;
						_getNextCh();
					}
				}
				else if (m_tk == '=' && m_currCh == '>')
				{
					sb.Append(m_currCh);
					m_tk = (int) ELexTypes.LEX_ARROW_FUNCTION;
					_getNextCh();
				}
				else if (m_tk == '!' && m_currCh == '=') {
					sb.Append(m_currCh);
					m_tk = (int)ELexTypes.LEX_NEQUAL;
					_getNextCh();
					if (m_currCh == '=')
					{
						sb.Append(m_currCh);
						m_tk = (int)ELexTypes.LEX_NTYPEEQUAL;
						_getNextCh();
					}
				}
				else if (m_tk == '<')
				{
					if (m_currCh == '=')
					{
						m_tk = (int)ELexTypes.LEX_LEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
					else if (m_currCh == '<')
					{
						m_tk = (int)ELexTypes.LEX_LSHIFT;
						sb.Append(m_currCh);
						_getNextCh();
						if (m_currCh == '=') {
							m_tk = (int)ELexTypes.LEX_LSHIFTEQUAL;
							sb.Append(m_currCh);
							_getNextCh();
						}
					}
				}
				else if (m_tk == '>')
				{
					if (m_currCh == '=')
					{
						m_tk = (int)ELexTypes.LEX_GEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
					else if (m_currCh == '>')
					{
						m_tk = (int)ELexTypes.LEX_RSHIFT;
						sb.Append(m_currCh);
						_getNextCh();
						if (m_currCh == '=')
						{
							m_tk = (int)ELexTypes.LEX_RSHIFTEQUAL;
							sb.Append(m_currCh);
							_getNextCh();
						}
						else if (m_currCh == '>')
						{
							m_tk = (int)ELexTypes.LEX_RSHIFTU;
							sb.Append(m_currCh);
							_getNextCh();
							if (m_currCh == '=')
							{
								m_tk = (int)ELexTypes.LEX_RSHIFTUEQUAL;
								sb.Append(m_currCh);
								_getNextCh();
							}
						}
					}
				}
				else if (m_tk == '+')
				{
					if (m_currCh == '=')
					{
						m_tk = (int)ELexTypes.LEX_PLUSEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
					else if (m_currCh == '+')
					{
						m_tk = (int)ELexTypes.LEX_PLUSPLUS;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '-')
				{
					if (m_currCh == '=')
					{
						m_tk = (int)ELexTypes.LEX_MINUSEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
					else if (m_currCh == '-')
					{
						m_tk = (int)ELexTypes.LEX_MINUSMINUS;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '&')
				{
					if (m_currCh == '=') {
						m_tk = (int)ELexTypes.LEX_ANDEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					} else if (m_currCh == '&') {
						m_tk = (int)ELexTypes.LEX_ANDAND;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '|') {
					if (m_currCh == '=') {
						m_tk = (int)ELexTypes.LEX_OREQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					} else if (m_currCh == '|') {
						m_tk = (int)ELexTypes.LEX_OROR;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '/') {
					if (m_currCh == '=') {
						m_tk = (int)ELexTypes.LEX_SLASHEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '^') {
					if (m_currCh == '=') {
						m_tk = (int)ELexTypes.LEX_XOREQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '*') {
					if (m_currCh == '=') {
						m_tk = (int)ELexTypes.LEX_ASTERISKEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
				else if (m_tk == '%') {
					if (m_currCh == '=') {
						m_tk = (int)ELexTypes.LEX_PERCENTEQUAL;
						sb.Append(m_currCh);
						_getNextCh();
					}
				}
			}
			m_pTokenString = sb.ToString();
		}

		#endregion

	/// <summary>
	/// Span of a comment or string literal. start and end are YYLexPos values built from m_pos when
	/// the span opened and closed, and start_index and end_index are m_index - 2 at those moments,
	/// offsets counted from the constructor's _index.
	/// </summary>
	public struct RangeInfo {
		public YYLexPos start;
		public int start_index;
		public YYLexPos end;
		public int end_index;
	}
	}
}
