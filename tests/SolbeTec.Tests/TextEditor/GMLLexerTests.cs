/*
 * Lexes short GML snippets and compares the token codes, along with the string, comment and
 * doc-tag records the lexer keeps.
 */
using System.Collections.Generic;
using SolbeTec.GMLParserLibrary;
using Xunit;
using T = SolbeTec.GMLParserLibrary.GMLLexer.ELexTypes;

namespace SolbeTec.Tests.TextEditor
{
	public class GMLLexerTests
	{
		/// <summary>
		/// Collects token codes from the current token up to LEX_EOF; single-character tokens
		/// appear as their char value, such as '='.
		/// </summary>
		static List<int> Tokens(GMLLexer lexer)
		{
			var tokens = new List<int>();
			while (lexer.m_tk != (int)T.LEX_EOF)
			{
				tokens.Add(lexer.m_tk);
				lexer.getNextToken();
			}
			return tokens;
		}

		[Fact]
		public void A_line_lexes_into_keyword_identifier_operator_string_and_a_comment_span()
		{
			const string line = "var name = \"hi\"; // note";
			var lexer = new GMLLexer(line, new StringRef("test", null), 1, 1, 0);

			Assert.Equal(new[] { (int)T.LEX_R_VAR, (int)T.LEX_ID, '=', (int)T.LEX_STR, ';' }, Tokens(lexer));
			Assert.Single(lexer.m_stringRanges);
			Assert.Single(lexer.m_commentRanges);
			// The comment produces a range that starts at "//" but no token.
			Assert.Equal(line.IndexOf("//"), lexer.m_commentRanges[0].start_index);
			Assert.False(lexer.Error);
		}

		[Fact]
		public void A_dnd_doc_tag_before_any_dnd_action_is_read_and_lexing_goes_on()
		{
			var lexer = new GMLLexer("/// @DnDVersion : 1\nx = 1;", new StringRef("test", null), 1, 1, 0);

			// The doc-comment line produces no tokens, only one DnDVersion entry, and lexing
			// carries on afterwards.
			Assert.Equal(new[] { (int)T.LEX_ID, '=', (int)T.LEX_INT, ';' }, Tokens(lexer));
			Assert.Equal(GMLLexer.EDocTypes.DnDVersion, Assert.Single(lexer.m_docEntries).Type);
		}

		[Fact]
		public void Begin_and_end_read_as_braces_and_numbers_keep_their_kind()
		{
			var lexer = new GMLLexer("begin x += 1.5; y = 2 end", new StringRef("test", null), 1, 1, 0);

			// begin and end come back as '{' and '}'; 1.5 lexes as LEX_FLOAT and 2 as LEX_INT.
			Assert.Equal(new[] { '{', (int)T.LEX_ID, (int)T.LEX_PLUSEQUAL, (int)T.LEX_FLOAT, ';', (int)T.LEX_ID, '=', (int)T.LEX_INT, '}' }, Tokens(lexer));
		}
	}
}
