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
			var lex = new JavaScriptLexer(snippet, new StringRef("ext.js", null), 1, 1, 0);
			var ast = new JavaScriptASTCreator(lex);

			ast.parseCode();

			Assert.Empty(lex.m_errors);
			// Only var statements note locals; the for header's var does not.
			Assert.Equal(new[] { "total", "name" }, ast.m_locals.Keys);
			Assert.Equal(3, ast.m_root.m_numChildren);
			Assert.Equal(new[] { "total", "name", "add", "a", "b", "i" }, ast.m_root.GetSymbolList());
			Assert.Single(lex.m_stringRanges);
		}
	}
}
