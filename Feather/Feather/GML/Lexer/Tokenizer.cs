using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Resources;

namespace DalroMex.Feather.GML.Lexer
{
	/// <summary>
	/// <para>Provides an enumerable which generates a stream of tokens from the provided GML source.</para>
	/// <para>This implementation is a forward-only, single pass processor with 1 token of lookahead (infinite via stream inspection).</para>
	/// </summary>
	/// <remarks>It is legal to construct strings with line breaks inside.</remarks>
	public sealed class Tokenizer : IEnumerable<Token>
	{
		private readonly string source;
		private readonly int length;
		/// <summary>
		/// index is the next unread position; currentLineStartIndex is the index just after the
		/// last '\n', so a column is index - currentLineStartIndex + 1 (1-based).
		/// </summary>
		private int index, currentLine, currentLineStartIndex;

		private readonly SolbeTec.Resources.ResourceBase resourceId;
		private readonly LintMessageCollection lintMessages;
		private readonly StringBuilder literalBuilder, precedingWhitespace;
		private readonly IReadOnlyDictionary<string, GmlMacro>? macros;

		/// <summary>
		/// Set after a #macro token and cleared at the first unescaped line break, so a macro body
		/// ends at its line.
		/// </summary>
		private bool isMacroExpression;

		public Tokenizer(string source, SolbeTec.Resources.ResourceBase resourceId, LintMessageCollection lintMessages, IReadOnlyDictionary<string, GmlMacro>? macros)
		{
			this.source = source ?? throw new ArgumentNullException(nameof(source));
			this.length = source.Length;

			this.resourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
			this.lintMessages = lintMessages ?? throw new ArgumentNullException(nameof(lintMessages));
			this.macros = macros;

			this.literalBuilder = new StringBuilder(64);
			this.precedingWhitespace = new StringBuilder(64);

			this.index = 0;
			this.currentLine = 1;
			this.currentLineStartIndex = 0;

			isMacroExpression = false;
		}

		#region Basic Forward-Only Lexer

		/// <summary>
		/// Never finishes by itself: once the source runs out it yields EndOfStream forever, so
		/// callers must stop on that token type.
		/// </summary>
		public IEnumerator<Token> GetEnumerator()
		{
			while (index < length)
			{
				// Inside a macro body a line break ends the expression; a backslash before the
				// break continues the body onto the next line.
				if (isMacroExpression)
				{
					// Terminate macro expression at line break
					if (IgnoreWhitespace(true))
					{
						yield return new Token(
							type: TokenType.MacroTerminator,
							value: null,
							whitespace: precedingWhitespace.ToString(),
							builtin: resourceId,
							line: currentLine,
							indexInLine: index - currentLineStartIndex + 1,
							totalIndex: index
						);

						isMacroExpression = false;

						continue;
					}
				}
				else
				{
					// A true result here means the end of the source was reached while skipping
					// whitespace.
					if (IgnoreWhitespace())
						break;
				}

				// A comment goes into precedingWhitespace, and the loop restarts so that several
				// comments in a row are taken.
				if (IgnoreComments())
					continue;

				int startLine = currentLine, startIndex = index;

				char c0 = PeekChar();
				char c1 = PeekChar(1);
				// '@' starts a string only when a quote follows; a lone single quote is not a
				// string start and falls through to the operator table.
				if ((c0 == '@' && (c1 == '"' || c1 == '\'')) || c0 == '"')
				{
					// Strings

					// Backslashes in verbatim strings are taken literally; only regular strings support escaping.

					bool verbatimString = TakeIfNext('@');
					// The opening quote is also the closing quote, so "a'b" and @'a"b' keep the
					// other quote as content.
					char quoteSymbol = TakeChar();

					TokenType strTokenType;
					if (verbatimString)
						strTokenType = quoteSymbol == '"' ? TokenType.LiteralStringDouble : TokenType.LiteralStringSingle;
					else
						strTokenType = TokenType.String;

					literalBuilder.Clear();
					bool isEscaped = false;

					// Newlines are taken like any other character here, and TakeChar still updates
					// the line count inside the string.
					while (true)
					{
						// Reached end of stream without terminated string?
						if (index >= length)
						{
							// An unterminated string still yields a token holding everything up to
							// the end of the source, so the parser gets a value.
							Token error = new Token(
								type: strTokenType,
								value: literalBuilder.ToString(),
								whitespace: precedingWhitespace.ToString(),
								builtin: resourceId,
								line: startLine,
								indexInLine: startIndex - currentLineStartIndex + 1,
								totalIndex: startIndex
							);

							lintMessages.Add(LintType.Error, error, "GM1100", "Unterminated string.");
							precedingWhitespace.Clear();

							yield return error;
							// The break leads to the normal token below, so the same string is
							// yielded twice; index is at length, and the outer loop then ends.
							break;
						}

						// Reached end of string (but not if the string is escaped or a single quote in a double quote string)
						char c = TakeChar();
						// Escape sequences are kept as written in the value: "a\"b" gives the
						// characters a\"b.
						if (c == quoteSymbol && !isEscaped)
							break;

						literalBuilder.Append(c);

						// Escape character parsing
						if (!verbatimString)
							isEscaped = !isEscaped && c == '\\';
					}

					yield return new Token(
						type: strTokenType,
						value: literalBuilder.ToString(),
						whitespace: precedingWhitespace.ToString(),
						builtin: resourceId,
						line: startLine,
						indexInLine: startIndex - currentLineStartIndex + 1,
						totalIndex: startIndex
					);

					precedingWhitespace.Clear();
				}
				else if (Char.IsLetter(c0) || c0 == '_')
				{
					// Identifier or keyword

					literalBuilder.Clear();
					TakeWhile(literalBuilder, c => Char.IsLetterOrDigit(c) || c == '_');

					string ident = literalBuilder.ToString();
					// Keyword lookup is case sensitive: "If" is an identifier.
					Token identToken = new Token(
						type: Keywords.TryGetValue(ident, out TokenType kwType) ? kwType : TokenType.Identifier,
						value: ident,
						whitespace: precedingWhitespace.ToString(),
						builtin: resourceId,
						line: currentLine,
						indexInLine: startIndex - currentLineStartIndex + 1,
						totalIndex: startIndex
					);

					precedingWhitespace.Clear();

					// Handle macros
					if (!isMacroExpression && macros is not null && macros.TryGetValue(ident, out GmlMacro? macro))
					{
						// Expand macro
						foreach (var token in YieldMacro(macro, identToken))
							yield return token;
					}
					else
					{
						yield return identToken;
					}

					// YieldMacro reads precedingWhitespace lazily, so it must be cleared again
					// once the expansion has been fully enumerated.
					precedingWhitespace.Clear();
				}
				else if (Char.IsDigit(c0) || (c0 == '.' && Char.IsDigit(c1)) || (c0 == '$' && IsHexChar(c1)) || (c0 == '#' && IsHexChar(c1)))
				{
					// Number

					literalBuilder.Clear();

					bool hasHexSpecified = false;
					bool hasBinSpecified = false;

					// Only a lowercase prefix counts: "0X1F" lexes as the number 0 and then the
					// identifier X1F.
					if (c0 == '0' && c1 == 'x')
					{
						hasHexSpecified = true;
						literalBuilder.Append(TakeChar());	// 0
						literalBuilder.Append(TakeChar());	// x
					}
					else if (c0 == '0' && c1 == 'b')
					{
						hasBinSpecified = true;
						literalBuilder.Append(TakeChar());	// 0
						literalBuilder.Append(TakeChar());	// b
					}
					else if (c0 == '$' || c0 == '#')
					{
						hasHexSpecified = true;
						literalBuilder.Append(TakeChar());	// $, #
					}

					bool hasDecimal = false;
					TakeWhile(literalBuilder, c =>
					{
						// Underscores are accepted anywhere after the first character as digit
						// separators, for example 1_000 or $FF_FF.
						if (c == '_')
							return true;

						if (hasHexSpecified)
							return IsHexChar(c);

						if (hasBinSpecified)
							return IsBinChar(c);

						// Only the first '.' belongs to the number: "1.2.3" gives 1.2 and then .3.
						if (c == '.')
						{
							if (!hasDecimal)
							{
								hasDecimal = true;
								return true;
							}

							return false;
						}

						return Char.IsDigit(c);
					});

					yield return new Token(
						type: TokenType.Number,
						value: literalBuilder.ToString(),
						whitespace: precedingWhitespace.ToString(),
						builtin: resourceId,
						line: currentLine,
						indexInLine: startIndex - currentLineStartIndex + 1,
						totalIndex: startIndex
					);

					precedingWhitespace.Clear();
				}
				else
				{
					// Punctuator or Operator or <ERROR>

					IReadOnlyList<Tuple<string, TokenType>>? candidates = Operators.Lookup(c0);
					if (candidates is not null)
					{
						// Candidates come longest first, so for "<<=" the input "<<=" matches
						// before "<<" and "<".
						Tuple<string, TokenType>? op = null;

						// We must try and lex the largest operator first, because an operator could contain subset operators.
						for (int i = 0; i < candidates.Count; i++)
						{
							Tuple<string, TokenType> candidate = candidates[i];
							if (TakeIfNext(candidate.Item1))
							{
								op = candidate;
								break;
							}
						}

						if (op is not null)
						{
							yield return new Token(
								type: op.Item2,
								value: op.Item1,
								whitespace: precedingWhitespace.ToString(),
								builtin: resourceId,
								line: currentLine,
								indexInLine: startIndex - currentLineStartIndex + 1,
								totalIndex: startIndex
							);

							precedingWhitespace.Clear();

							// #macro is matched as an operator, so the macro name and body that
							// follow are lexed as normal tokens until the line ends.
							if (op.Item2 == TokenType.Macro)
								isMacroExpression = true;

							continue;
						}
					}

					// Lexer Error
					literalBuilder.Clear();
					// Takes every character up to the next whitespace as one error token, so the
					// input always moves forward and the loop ends.
					TakeWhile(literalBuilder, x => !Char.IsWhiteSpace(x));

					Token errorToken = new Token(
						type: TokenType.Error,
						value: literalBuilder.ToString(),
						whitespace: precedingWhitespace.ToString(),
						builtin: resourceId,
						line: currentLine,
						indexInLine: startIndex - currentLineStartIndex + 1,
						totalIndex: startIndex
					);

					precedingWhitespace.Clear();

					lintMessages.Add(LintType.Error, errorToken, "GM1100", "Unexpected token.");
					yield return errorToken;
				}
			}

			while (true)
			{
				// EoS marker, an infinite number of these will be yielded
				yield return new Token(
					type: TokenType.EndOfStream,
					value: null,
					whitespace: precedingWhitespace.ToString(),
					builtin: resourceId,
					line: currentLine,
					indexInLine: index - currentLineStartIndex + 1,
					totalIndex: index
				);

				precedingWhitespace.Clear();
			}
		}

		/// <summary>
		/// Generates tokens for a macro expansion.
		/// This function will avoid recursive expansions of macros.
		/// </summary>
		private IEnumerable<Token> YieldMacro(GmlMacro macro, Token macroReference, HashSet<string>? seenMacros = null)
		{
			// Only the first token of the expansion gets the whitespace in front of the macro
			// name; later tokens keep the whitespace from the body.
			string? cachedPrecedingWhitespace = precedingWhitespace.ToString();

			foreach (var token in macro.BodyTokens)
			{
				// BodyTokens identifiers are checked against the same macro table, and macros is
				// not null here because the only caller checks it first.
				if (token.Type == TokenType.Identifier && macros!.TryGetValue(token.Value, out GmlMacro subMacro))
				{
					// Recursively yield a sub-macro
					// We will retain a tracking list of the sub-macros to prevent infinite recursion.
					seenMacros ??= new HashSet<string>()
					{
						macroReference.Value
					};

					if (!seenMacros.Add(token.Value))
					{
						lintMessages.Add(LintType.Error, macroReference, "GM1100", "Recursive reference to macro '" + token.Value + "'.");
						// Stops expanding the rest of this body after the error; tokens already
						// yielded stay in the stream.
						break;
					}

					foreach (var macroToken in YieldMacro(subMacro, macroReference, seenMacros))
						yield return macroToken;

					// Removing the name after its expansion lets the same macro appear twice in
					// sequence (A -> B, B) without being reported as recursion.
					seenMacros.Remove(token.Value);
				}
				else
				{
					// Every expanded token gets the position where expansion happens, not its
					// place in the macro definition, and points back to the macro name.
					yield return new Token(
						type: token.Type,
						value: token.Value,
						whitespace: cachedPrecedingWhitespace ?? token.Whitespace,
						builtin: resourceId,
						line: currentLine,
						indexInLine: index - currentLineStartIndex + 1,
						totalIndex: index,
						macroReference: macroReference
					);

					cachedPrecedingWhitespace = null;
				}
			}
		}

		/// <summary>
		/// Tries to consume as much whitespace as possible.
		/// </summary>
		/// <param name="takeBackslash">Whether to take backslashes as part of preceding whitespace.</param>
		/// <returns>Whether a newline was encountered while taking whitespace.</returns>
		private bool IgnoreWhitespace(bool takeBackslash = false)
		{
			bool foundBackslash = false;

			while (index < length)
			{
				char c = PeekChar();

				// In macro mode a backslash counts as whitespace and turns off the line-break
				// ending, which allows line continuation.
				if (takeBackslash && c == '\\')
				{
					foundBackslash = true;
				}
				else if (foundBackslash && c == '/' && IgnoreComments())
				{
					takeBackslash = false;
				}
				else if (!Char.IsWhiteSpace(c))
				{
					break;
				}

				precedingWhitespace.Append(TakeChar());

				// A newline ends the macro only if no backslash came before it during this
				// whitespace run.
				if (takeBackslash && !foundBackslash && c == '\n')
					return true;
			}

			// True at end of source, so the caller treats EOF like a line break for macros.
			return (index >= length);
		}

		/// <summary>
		/// Tries to consume any comments. This function can be used multiple times in a row.
		/// </summary>
		/// <returns>Whether a comment was taken.</returns>
		private bool IgnoreComments()
		{
			char c0 = PeekChar();

			if (c0 == '/')
			{
				if (TakeIfNext("//"))
				{
					precedingWhitespace.Append("//");

					// Consume content until EOL or EOS
					while (index < length && PeekChar() != '\n')
						precedingWhitespace.Append(TakeChar());

					return true;
				}
				else if (TakeIfNext("/*"))
				{
					// Block comment
					bool foundCommentEnd = false;
					precedingWhitespace.Append("/*");

					// An unclosed block comment takes everything up to the end of the source
					// without any error.
					while (index < length && !(foundCommentEnd = TakeIfNext("*/")))
						precedingWhitespace.Append(TakeChar());

					if (foundCommentEnd)
						precedingWhitespace.Append("*/");

					return true;
				}
			}
			else if (c0 == '#')
			{
				// "#macro" is confusing because it can clash with the '#' token,
				// so macros are not handled by the comment handler.

				if (TakeIfNext("#region"))
				{
					precedingWhitespace.Append("#region");

					while (index < length && PeekChar() != '\n')
						precedingWhitespace.Append(TakeChar());

					return true;
				}
				else if (TakeIfNext("#endregion"))
				{
					precedingWhitespace.Append("#endregion");

					while (index < length && PeekChar() != '\n')
						precedingWhitespace.Append(TakeChar());

					return true;
				}
			}

			return false;
		}

		private bool TakeIfNext(string value)
		{
			if (!IsNext(value))
				return false;

			index += value.Length;
			return true;
		}

		private bool TakeIfNext(char value)
		{
			if (PeekChar() != value)
				return false;

			TakeChar();
			return true;
		}

		private bool IsNext(string value)
		{
			// Guards the span slice so a partial match near the end of the source returns false
			// instead of throwing.
			if ((index + value.Length) > length)
				return false;

			return source.AsSpan(index, value.Length).SequenceEqual(value.AsSpan());
		}

		/// <summary>
		/// Takes sequential characters while the condition predicate is true.
		/// </summary>
		private void TakeWhile(StringBuilder builder, Func<char, bool> condition)
		{
			while (index < length)
			{
				if (!condition(PeekChar()))
					break;

				builder.Append(TakeChar());
			}
		}

		/// <summary>
		/// <para>
		/// Peeks a single character ahead of the stream, but stops reading after the <see cref="length"/>'th character.
		/// </para>
		/// <para>
		/// When requesting beyond the end of the stream, a magic EoS character is returned (0x0)
		/// </para>
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private char PeekChar()
		{
			// '\0' stands for end of source; a real NUL in the source looks the same to Peek
			// callers.
			return (index >= length) ? '\0' : source[index];
		}

		/// <summary>
		/// <para>
		/// Peeks a character at a certain offset.
		/// </para>
		/// </summary>
		private char PeekChar(int offset)
		{
			offset += index;
			return (offset >= length) ? '\0' : source[offset];
		}

		/// <summary>
		/// Takes a single character, advances the stream by one position and handles line tracking.
		/// </summary>
		private char TakeChar()
		{
			char next = PeekChar();
			index += 1;

			if (next == '\n')
			{
				currentLine += 1;
				// A "\r\n" pair counts as one line because only '\n' advances the line count.
				currentLineStartIndex = index;
			}

			return next;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion

		#region Token Tables

		private static readonly OperatorDictionary Operators = new OperatorDictionary()
		{
			// Punctuators
			{ ";", TokenType.Semicolon },
			{ ",", TokenType.Comma },
			{ ".", TokenType.Dot },
			{ ":", TokenType.Colon },
			{ "=", TokenType.Assign },
			{ ":=", TokenType.Assign },
			{ "(", TokenType.LeftParen },
			{ ")", TokenType.RightParen },
			{ "[", TokenType.LeftSquare },
			{ "]", TokenType.RightSquare },
			{ "{", TokenType.LeftBrace },
			{ "}", TokenType.RightBrace },
			{ "?", TokenType.Ternary },

			// Operators
			{ "+", TokenType.Add },
			{ "-", TokenType.Subtract },
			{ "*", TokenType.Multiply },
			{ "/", TokenType.Divide },
			{ "%", TokenType.Modulo },
			{ "&", TokenType.BitAnd },
			{ "|", TokenType.BitOr },
			{ "~", TokenType.BitNot },
			{ "^", TokenType.BitXor },
			{ "<<", TokenType.BitLeftShift },
			{ ">>", TokenType.BitRightShift },
			{ "++", TokenType.Increment },
			{ "--", TokenType.Decrement },
			{ "??", TokenType.NullishCoalesce },

			// Operator Combinations
			{ "+=", TokenType.AddAssign },
			{ "-=", TokenType.SubAssign },
			{ "*=", TokenType.MulAssign },
			{ "/=", TokenType.DivAssign },
			{ "%=", TokenType.ModAssign },
			{ "&=", TokenType.BitAndAssign },
			{ "|=", TokenType.BitOrAssign },
			{ "^=", TokenType.BitXorAssign },
			{ "<<=", TokenType.BitLeftShiftAssign },
			{ ">>=", TokenType.BitRightShiftAssign },
			{ "??=", TokenType.NullishCoalesceAssign },

			// Equality
			{ "==", TokenType.EqualTo },
			{ "!=", TokenType.NotEqualTo },
			{ "<>", TokenType.NotEqualTo },
			{ ">", TokenType.GreaterThan },
			{ ">=", TokenType.GreaterThanOrEqual },
			{ "<", TokenType.LesserThan },
			{ "<=", TokenType.LesserThanOrEqual },

			// Boolean Operators
			{ "!", TokenType.Not },
			{ "&&", TokenType.ConditionalAnd },
			{ "||", TokenType.ConditionalOr },
			{ "^^", TokenType.ConditionalXor },

			// Accessors
			{ "[|", TokenType.AccessorList },
			{ "[?", TokenType.AccessorMap },
			{ "[#", TokenType.AccessorGrid },
			{ "[@", TokenType.AccessorArray },
			{ "[$", TokenType.AccessorStruct },

			// Macro
			{ "#macro", TokenType.Macro }
		};

		private static readonly Dictionary<string, TokenType> Keywords = new()
		{
			{ "true",       TokenType.True },
			{ "false",      TokenType.False },
			{ "var",        TokenType.Var },
			{ "globalvar",  TokenType.GlobalVar },
			{ "static",     TokenType.Static },
			{ "enum",       TokenType.Enum },
			{ "return",     TokenType.Return },
			{ "if",         TokenType.If },
			{ "else",       TokenType.Else },
			{ "for",        TokenType.For },
			{ "while",      TokenType.While },
			{ "repeat",     TokenType.Repeat },
			{ "do",         TokenType.Do },
			{ "until",      TokenType.Until },
			{ "with",       TokenType.With },
			{ "continue",   TokenType.Continue },
			{ "break",      TokenType.Break },
			{ "switch",     TokenType.Switch },
			{ "case",       TokenType.Case },
			{ "default",    TokenType.Default },
			{ "exit",       TokenType.Exit },

			// Alternative operators
			{ "div",  TokenType.Divide },
			{ "mod",  TokenType.Modulo },
			{ "and",  TokenType.ConditionalAnd },
			{ "or",   TokenType.ConditionalOr },
			{ "xor",  TokenType.BitXor },
			{ "not",  TokenType.Not },

			// Alternative statement enclosers
			{ "then",   TokenType.Then },
			{ "begin",  TokenType.LeftBrace },
			{ "end",    TokenType.RightBrace },

			// Functions
			{ "function",       TokenType.Function },
			{ "constructor",    TokenType.Constructor },
			{ "new",            TokenType.New },
			{ "delete",         TokenType.Delete },

			// Exception Handling
			{ "try",        TokenType.Try },
			{ "catch",      TokenType.Catch },
			{ "finally",    TokenType.Finally },
			{ "throw",      TokenType.Throw }
		};

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsKeyword(string ident)
		{
			return Keywords.ContainsKey(ident);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsHexChar(char ch)
		{
			return Char.IsDigit(ch) || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsBinChar(char ch)
		{
			return ch == '0' || ch == '1';
		}

		/// <summary>
		/// Maps tokens where the minimum sequence length to query the mapping is the key value.
		/// The dictionary is sorted so that larger operators are return first when indexed.
		/// </summary>
		private sealed class OperatorDictionary : IEnumerable<object>
		{
			private readonly Dictionary<char, List<Tuple<string, TokenType>>> operatorDictionary;
			private readonly GenericComparer<Tuple<string, TokenType>> comparer;

			public OperatorDictionary()
			{
				// Operators string is first item, type is second item in tuple.
				comparer = new GenericComparer<Tuple<string, TokenType>>((a, b) => (b.Item1.Length - a.Item1.Length));
				operatorDictionary = new();
			}

			public void Add(string op, TokenType type)
			{
				if (!operatorDictionary.TryGetValue(op[0], out List<Tuple<string, TokenType>>? list))
				{
					list = new List<Tuple<string, TokenType>>();
					operatorDictionary.Add(op[0], list);
				}

				list.Add(Tuple.Create(op, type));
				// The list is sorted again on every Add, so table order does not matter; List.Sort
				// is not stable, so order among operators of equal length is not fixed.
				list.Sort(comparer);
			}

			/// <returns>List of candidates, ordered such that the largest operators come first</returns>
			public IReadOnlyList<Tuple<string, TokenType>>? Lookup(char ch)
			{
				if (operatorDictionary.TryGetValue(ch, out var candidates))
					return candidates;

				return null;
			}

			/// <summary>
			/// Exists only so collection-initializer syntax compiles; enumerating throws.
			/// </summary>
			public IEnumerator<object> GetEnumerator()
			{
				// Some IDEs seem to decide to generate this function and try to use it.
				throw new InvalidOperationException();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}
		#endregion
	}
}
