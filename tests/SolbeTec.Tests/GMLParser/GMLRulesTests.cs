/*
 * Checks the GML parser's rules through fresh parsers on the empty project host: which lexer token
 * heads an expression's tree, = read as equality inside a comparison, recovery after an error, the
 * shape of repeat, unbalanced region errors, macros shared between scripts, and argument counting.
 * NewParser rethrows every reported exception, so a parser failure ends a test at once; macros
 * outlive the parser that defined them, which the macro test relies on.
 */
using SolbeTec.GMLParserLibrary;
using Xunit;

namespace SolbeTec.Tests.GMLParser
{
	public class GMLRulesTests
	{
		static SolbeTec.GMLParserLibrary.GMLParser NewParser()
		{
			return new SolbeTec.GMLParserLibrary.GMLParser(new EmptyProjectServices(), e => throw e);
		}

		/// <summary>
		/// Each case names the token of the node on top: for x div 2 mod 3 it is mod, applied last;
		/// for a &amp;&amp; b ^^ c || d it is ||; and a call holds its literal, array and struct
		/// arguments below it.
		/// </summary>
		[Theory]
		[InlineData("hp ?? 1.5", GMLLexer.ELexTypes.LEX_R_NULLLISH)]
		[InlineData("x div 2 mod 3", GMLLexer.ELexTypes.LEX_R_MOD)]
		[InlineData("not a and b", GMLLexer.ELexTypes.LEX_R_AND)]
		[InlineData("a && b ^^ c || d", GMLLexer.ELexTypes.LEX_OROR)]
		[InlineData("a <= b", GMLLexer.ELexTypes.LEX_LEQUAL)]
		[InlineData("list[| 0]", GMLLexer.ELexTypes.LEX_LIST_ARRAY_OPEN)]
		[InlineData("grid[# 1, 2]", GMLLexer.ELexTypes.LEX_GRID_ARRAY_OPEN)]
		[InlineData("s[$ \"key\"]", GMLLexer.ELexTypes.LEX_STRUCT_ARRAY_OPEN)]
		[InlineData("draw(1.5, \"s\", [1, 2], { a: 1 })", GMLLexer.ELexTypes.LEX_FUNCTION_CALL)]
		public void ParseExpression_OperatorsGiveTheirLexerToken(string _expression, GMLLexer.ELexTypes _root)
		{
			GMLInfo info = NewParser().ParseExpression(_expression);

			Assert.Empty(info.m_errors);
			Assert.Equal((int)_root, info.m_root.m_pChild.m_token);
		}

		[Fact]
		public void ParseExpression_SingleEqualsInAComparisonIsEquality()
		{
			// In a == (b = c) the inner single = is read as a comparison, not an assignment, so
			// both nodes carry LEX_EQUAL.
			GMLInfo info = NewParser().ParseExpression("a == (b = c)", false, true);

			YYGMLAstNode eq = info.m_root.m_pChild;
			Assert.Equal((int)GMLLexer.ELexTypes.LEX_EQUAL, eq.m_token);
			Assert.Equal((int)GMLLexer.ELexTypes.LEX_EQUAL, eq.m_pChild.m_pNext.m_pChild.m_token);
			// Compatible1X is static parser state; it is expected to be off here.
			Assert.False(SolbeTec.GMLParserLibrary.GMLParser.Compatible1X);
		}

		[Fact]
		public void Parse_RecoversAfterAnErrorAndKeepsLaterStatements()
		{
			GMLInfo info = NewParser().Parse("var a = ;\nvar b = 2;\nrepeat (3) { b++; }\n", "scr_recover", "scr_recover");

			Assert.Equal("SyntaxError_Unexpected", info.m_errors[0].mMessage);
			Assert.All(info.m_errors, e => Assert.Equal(1, e.mPos.m_line));
			Assert.Equal(new[] { "a", "b" }, info.m_locals.Keys);
		}

		[Fact]
		public void Parse_RepeatHoldsItsCountThenItsBody()
		{
			GMLInfo info = NewParser().Parse("repeat (3) { }\n", "scr_repeat", "scr_repeat");

			Assert.Empty(info.m_errors);
			// repeat is a single top-level node whose children are the count 3, then the brace
			// block.
			YYGMLAstNode repeat = info.m_root.m_pChild;
			Assert.Equal((int)GMLLexer.ELexTypes.LEX_R_REPEAT, repeat.m_token);
			Assert.Null(repeat.m_pNext);
			Assert.Equal("3", repeat.m_pChild.m_tokString);
			Assert.Equal('{', repeat.m_pChild.m_pNext.m_token);
		}

		[Theory]
		[InlineData("#endregion\n", "SyntaxError_MissingRegion", 1)]
		[InlineData("var x = 1;\n#region Open\nx = 2;\n", "SyntaxError_MissingEndRegion", 2)]
		public void Parse_UnbalancedRegionsAreRegionErrors(string _script, string _message, int _line)
		{
			GMLInfo info = NewParser().Parse(_script, "scr_region", "scr_region");

			YYLexError error = Assert.Single(info.m_errors);
			Assert.Equal(_message, error.mMessage);
			Assert.True(error.mRegionError);
			Assert.Equal(_line, error.mPos.m_line);
			Assert.Empty(info.m_regions);
		}

		[Fact]
		public void Parse_MacrosAreSharedAndExpandedInOtherScripts()
		{
			// Defining TILE_SIZE twice in one file reports exactly one clash.
			const string defs = "#macro TILE_SIZE 32\n#macro TILE_SIZE 16\n";
			GMLInfo first = NewParser().Parse(defs, "scr_macros_defs", "scr_macros_defs");
			Assert.Equal("SyntaxError_MacroExists", Assert.Single(first.m_errors).mMessage);

			// Parsing the same file again replaces its own macros instead of clashing with them.
			GMLInfo again = NewParser().Parse("#macro TILE_SIZE 16\n", "scr_macros_defs", "scr_macros_defs");
			Assert.Empty(again.m_errors);

			// With these extra arguments the macro is referenced and expanded, and its value is
			// 16, kept from the second parse of the defining file.
			GMLInfo user = NewParser().Parse("var w = TILE_SIZE * 2;\n", "scr_macros_user", "scr_macros_user", false, true, true);
			Assert.Empty(user.m_errors);
			Assert.True(user.IsReference("TILE_SIZE"));
			// Three levels below the root sits the * node, whose first child is the literal the
			// macro became.
			YYGMLAstNode times = user.m_root.m_pChild.m_pChild.m_pChild;
			Assert.Equal("16", times.m_pChild.m_tokString);
		}

		[Fact]
		public void GetOldNumArgumentsForScript_CountsUpToHighestArgument()
		{
			GMLInfo numbered = NewParser().Parse("return argument0 + argument5;\n", "scr_args", "scr_args");
			GMLInfo dynamic = NewParser().Parse("return argument[argument_count - 1];\n", "scr_args2", "scr_args2");

			// argument0 and argument5 give 6, the highest index plus one; indexing argument[...]
			// makes the count unknown, -1 from both methods.
			Assert.Equal(6, numbered.GetOldNumArgumentsForScript());
			Assert.Equal(-1, dynamic.GetOldNumArgumentsForScript());
			Assert.Equal(-1, dynamic.GetNumArgumentsForScript());
		}
	}
}
