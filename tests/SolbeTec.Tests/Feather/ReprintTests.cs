using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Rewriting;
using Xunit;

namespace SolbeTec.Tests.Feather
{
	/// <summary>
	/// The linter's quick fixes rewrite a script by printing its tree back: an untouched tree must give back
	/// its source to the character, comments and spacing included.
	/// </summary>
	public class ReprintTests
	{
		[Theory]
		[InlineData("var a = 1; // one\nif (a > 0) { show_debug_message(\"yes\"); } else a = -a;\n")]
		[InlineData("function f(_x, _y = 2) constructor {\n\tstatic s = [1, 2, 3];\n\treturn { k: _x, l: _y };\n}\n/* end */")]
		[InlineData("switch (x) {\n case 1:\n case 2: y = x ? 1 : 2; break;\n default: with (all) { z++; }\n}\nfor (var i = 0; i < 10; i++) repeat (3) list[| i] = ((i));\n")]
		public void UntouchedTreePrintsBackItsSource(string source)
		{
			var messages = new LintMessageCollection();
			var parser = new Parser(new Tokenizer(source, new SolbeTec.Resources.GMScript(), messages, null), messages);

			Assert.Equal(source, ReprintBuilder.Build(parser.ParseScript()));
		}
	}
}
