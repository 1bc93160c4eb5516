using System;
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Rewriting;
using Xunit;

namespace SolbeTec.Tests.Feather
{
	/// <summary>
	/// The quick fix for an unused 'for' index rewrites the loop as 'repeat' only when the count is sure.
	/// </summary>
	public class UnusedForLoopIndexRuleTests
	{
		// Runs the rule's rewriter over the script the way the rewrite engine does, and prints the result.
		private static string ApplyQuickFix(string source)
		{
			var messages = new LintMessageCollection();
			var script = new Parser(new Tokenizer(source, new SolbeTec.Resources.GMScript(), messages, null), messages).ParseScript();
			var rewriterType = typeof(RewriteVisitor).Assembly.GetType("DalroMex.Feather.Rule.UnusedForLoopIndexRule+Rewriter", true);
			var rewriter = (RewriteVisitor)Activator.CreateInstance(rewriterType, script.Expressions[0].Token);
			return ReprintBuilder.Build(script.Accept(rewriter));
		}

		[Fact]
		public void LesserThanLoopBecomesRepeat()
		{
			string result = ApplyQuickFix("for (var i = 0; i < 3; i++) x++;\n");
			Assert.StartsWith("repeat (", result);
			Assert.EndsWith("3) x++;\n", result);
		}

		[Theory]
		[InlineData("for (var i = 0; i <= 3; i++) x++;\n")]
		[InlineData("for (var i = 0; i != 3; i++) x++;\n")]
		[InlineData("for (var i = 0; running; i++) x++;\n")]
		[InlineData("for (var i = 1; i < 3; i++) x++;\n")]
		[InlineData("for (var i = 0; i < 3; i += 2) x++;\n")]
		public void LoopWithOtherCountIsLeftAsItIs(string source)
		{
			Assert.Equal(source, ApplyQuickFix(source));
		}
	}
}
