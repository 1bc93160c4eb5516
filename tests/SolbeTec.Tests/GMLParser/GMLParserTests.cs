/*
 * Checks the GML parser and lexer against a host that knows no built-ins, resources or scripts: a
 * whole script gives functions, locals, globals, macros and regions; a broken script gives a
 * positioned syntax error; an expression gives a tree with references; and one line of source
 * gives a token stream. Parse collects parser exceptions into a list and asserts it is empty, so
 * problems are expected only as errors recorded in GMLInfo.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GMLParserLibrary;
using Xunit;

namespace SolbeTec.Tests.GMLParser
{
	/// <summary>
	/// The host answers as a project with no built-ins, resources or scripts would.
	/// </summary>
	internal class EmptyProjectServices : IServicesToGMLASTCreator
	{
		public bool IsStatementFoldingEnabled() => false;
		/// <summary>
		/// Nullish is the one feature turned on, so ?? parses; statement folding stays off.
		/// </summary>
		public bool IsNullishFeatureEnabled() => true;
		public bool IsBuiltinFunction(string functionName) => false;
		public string GetFunctionArgs(string functionName) => string.Empty;
		public GMLInfo GetInfoForScript(string functionName) => null;
		public bool ResourceExists(string resourceName) => false;
		public bool IsBuiltinVariable(string name) => false;
		public bool IsBuiltInConstant(string name) => false;
		public bool IsMacroEnumName(string name) => false;
	}

	public class GMLParserTests
	{
		/// <summary>
		/// The file name is passed for both name arguments; any exception reported through the
		/// callback fails the test after parsing.
		/// </summary>
		static GMLInfo Parse(string _script, string _file)
		{
			var exceptions = new List<System.Exception>();
			var parser = new SolbeTec.GMLParserLibrary.GMLParser(new EmptyProjectServices(), exceptions.Add);
			GMLInfo info = parser.Parse(_script, _file, _file, false, true);
			Assert.Empty(exceptions);
			return info;
		}

		[Fact]
		public void Parse_ReturnsFunctionsLocalsGlobalsMacrosAndRegions()
		{
			const string script =
				"#macro MAX_HP 100\n" +
				"#region Setup\n" +
				"var hp = MAX_HP;\n" +
				"globalvar score;\n" +
				"global.level = 1;\n" +
				"#endregion\n" +
				"function heal(_amount) {\n" +
				"\tvar total = hp + _amount;\n" +
				"\treturn total;\n" +
				"}\n";

			GMLInfo info = Parse(script, "scr_player");

			Assert.Empty(info.m_errors);
			Assert.Contains("hp", info.m_locals.Keys);
			Assert.Contains("score", info.m_globalVars.Keys);
			// global.level is stored under level with its full text, while globalvar names go to
			// m_globalVars instead.
			Assert.Equal("global.level", info.m_globals["level"]);
			Assert.Equal(new[] { "MAX_HP" }, info.m_macros[""].Keys);
			GMLRegion region = Assert.Single(info.m_regions);
			Assert.Equal("Setup", region.Description);
			// #endregion is the sixth line of the script, so line numbers count from 1.
			Assert.Equal(6, region.End.m_pos.m_line);

			// heal is a nested function with its own GMLInfo, holding its argument and its local
			// total apart from the script's.
			GMLInfo heal = Assert.Single(info.m_subFuncs);
			Assert.Equal("heal", heal.m_name);
			Assert.Equal("_amount", Assert.Single(heal.m_args).m_name);
			Assert.Contains("total", heal.m_locals.Keys);
			Assert.Equal(1, heal.GetNumArgumentsForScript());
		}

		[Fact]
		public void Parse_ReportsSyntaxErrorWithItsPosition()
		{
			GMLInfo info = Parse("var a = 1;\nif (a > 0 {\n\ta = 2;\n}\n", "scr_broken");

			YYLexError error = info.m_errors.First();
			Assert.Equal("Syntax Error", error.mType);
			Assert.Equal("SyntaxError_InvalidArgs", error.mMessage);
			Assert.Equal(new[] { "{", "{", ")" }, error.mArgs);
			// The position is the lexer's, just past the unexpected '{'.
			Assert.Equal(2, error.mPos.m_line);
			Assert.Equal(12, error.mPos.m_column);
			Assert.Equal("scr_broken", error.mPos.m_pName);
		}

		[Fact]
		public void ParseExpression_BuildsTreeAndReferences()
		{
			// Here a reported exception is rethrown at once, so any parser failure ends the test.
			var parser = new SolbeTec.GMLParserLibrary.GMLParser(new EmptyProjectServices(), e => throw e);
			GMLInfo info = parser.ParseExpression("speed + dir * 2");

			Assert.Empty(info.m_errors);
			// The tree hangs under m_root: its first child is +, the operator applied last, whose
			// children speed and the * subtree are linked through m_pNext.
			YYGMLAstNode plus = info.m_root.m_pChild;
			Assert.Equal('+', plus.m_token);
			Assert.Equal("speed", plus.m_pChild.m_tokString);
			Assert.Equal('*', plus.m_pChild.m_pNext.m_token);
			Assert.True(info.IsReference("dir"));
			// Symbols are listed in order of appearance, without the literal 2.
			Assert.Equal(new[] { "speed", "dir" }, info.m_root.GetSymbolList());
		}

		[Fact]
		public void Lexer_TokensForALine()
		{
			var lex = new GMLLexer("x += $1F and y != \"hi\"; // done", new StringRef("scr_lex", null), 1, 1, 0);
			var tokens = new List<(int, string)>();
			// m_tk holds the current token and 0 marks the end, so each token is recorded before
			// moving on.
			while (lex.m_tk != 0)
			{
				tokens.Add((lex.m_tk, lex.m_pTokenString));
				lex.getNextToken();
			}

			// Single-character tokens such as ';' use their character code, the string token's
			// text leaves out its quotes, and the trailing comment gives no token but is recorded
			// as a comment range.
			Assert.Equal(new (int, string)[]
			{
				((int)GMLLexer.ELexTypes.LEX_ID, "x"),
				((int)GMLLexer.ELexTypes.LEX_PLUSEQUAL, "+="),
				((int)GMLLexer.ELexTypes.LEX_INT, "$1F"),
				((int)GMLLexer.ELexTypes.LEX_R_AND, "and"),
				((int)GMLLexer.ELexTypes.LEX_ID, "y"),
				((int)GMLLexer.ELexTypes.LEX_NEQUAL, "!="),
				((int)GMLLexer.ELexTypes.LEX_STR, "hi"),
				(';', ";"),
			}, tokens);
			Assert.Single(lex.m_commentRanges);
			Assert.Empty(lex.m_errors);
		}
	}
}
