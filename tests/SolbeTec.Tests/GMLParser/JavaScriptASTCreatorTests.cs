/*
 * Runs the JavaScript lexer and AST creator over small snippets and checks the tree, locals,
 * symbols, token kinds and reported errors. Parse ties a new AST creator to a new lexer, parses
 * the snippet, and returns the lexer because errors and string ranges are read from it, while the
 * tree and locals come from the creator.
 */
using System.Linq;
using SolbeTec.GMLParserLibrary;
using Xunit;

namespace SolbeTec.Tests.GMLParser
{
	public class JavaScriptASTCreatorTests
	{
		[Fact]
		public void ParseCode_BuildsTreeAndLocalsOfASnippet()
		{
			const string snippet =
				"var total = 0, name = 'js';\n" +
				"function add(a, b) { return a + b; }\n" +
				"for (var i = 0; i < 3; i++) { total += add(i, 1); }\n";
			JavaScriptLexer lex = Parse(snippet, out JavaScriptASTCreator ast);

			Assert.Empty(lex.m_errors);
			// Only var statements note locals; the for header's var does not.
			Assert.Equal(new[] { "total", "name" }, ast.m_locals.Keys);
			// Three top-level statements: the var, the function and the for loop.
			Assert.Equal(3, ast.m_root.m_numChildren);
			// Symbols come in order of appearance and include the function's name and parameters
			// and the loop variable.
			Assert.Equal(new[] { "total", "name", "add", "a", "b", "i" }, ast.m_root.GetSymbolList());
			// Only 'js' is a string literal, so there is one string range.
			Assert.Single(lex.m_stringRanges);
		}

		static JavaScriptLexer Parse(string _snippet, out JavaScriptASTCreator _ast)
		{
			var lex = new JavaScriptLexer(_snippet, new StringRef("snippet.js", null), 1, 1, 0);
			_ast = new JavaScriptASTCreator(lex);
			_ast.parseCode();
			return lex;
		}

		[Theory]
		[InlineData("a === b", JavaScriptLexer.OP_SAME)]
		[InlineData("a !== b", JavaScriptLexer.OP_NSAME)]
		[InlineData("a >>>= 2", JavaScriptLexer.SHR_EQUAL)]
		[InlineData("f = (x) => x * 2", JavaScriptLexer.ARROW)]
		[InlineData("r = /a\\/b/gi", (int)JavaScriptLexer.ELexTypes.eJS_REGEXP)]
		[InlineData("x in o", JavaScriptLexer.KW_IN)]
		[InlineData("o = { get v() { return 1; }, w: 2 }", JavaScriptLexer.OBJ_PROP_GET)]
		public void ParseCode_ExpressionStatementsGiveTheirToken(string _snippet, int _token)
		{
			// Each snippet is a single statement, and its token must appear somewhere in the tree
			// below the root.
			JavaScriptLexer lex = Parse(_snippet, out JavaScriptASTCreator ast);

			Assert.Empty(lex.m_errors);
			Assert.Equal(1, ast.m_root.m_numChildren);
			Assert.NotEmpty(ast.m_root.GetNodeList((JavaScriptLexer.ELexTypes)_token));
		}

		[Fact]
		public void Lexer_NewlineBeforeIncrementEndsTheStatement()
		{
			// Without a semicolon the line break ends a, so ++ applies to b: two statements and
			// one increment node.
			JavaScriptLexer lex = Parse("a\n++b", out JavaScriptASTCreator ast);

			Assert.Empty(lex.m_errors);
			Assert.Equal(2, ast.m_root.m_numChildren);
			Assert.Single(ast.m_root.GetNodeList((JavaScriptLexer.ELexTypes)JavaScriptLexer.OP_INCREMENT));
		}

		[Theory]
		[InlineData("try { a(); }", "SyntaxError_UnmatchedTry")]
		[InlineData("s = 'open\nx = 1;", "SyntaxError_UnterminatedString")]
		[InlineData("var = 3;", "SyntaxError_InvalidArgs")]
		[InlineData("x = );", "SyntaxError_Unexpected")]
		public void ParseCode_ReportsErrors(string _snippet, string _message)
		{
			JavaScriptLexer lex = Parse(_snippet, out JavaScriptASTCreator ast);

			Assert.Equal(_message, lex.m_errors.First().mMessage);
			Assert.Equal(1, lex.m_errors.First().mPos.m_line);
		}
	}
}
