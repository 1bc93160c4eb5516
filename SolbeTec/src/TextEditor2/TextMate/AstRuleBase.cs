/*
 * Common base for grammar rules: each rule adds its patterns to an enclosing list and compiles the
 * set searched while it is the open rule.
 */
namespace SolbeTec.TextEditor2.TextMate
{
	public abstract class AstRuleBase
	{
		public string Name { get; }
		public string ContentName { get; }

		protected AstRuleBase(string name, string contentName)
		{
			Name = name;
			ContentName = contentName;
		}

		public abstract void CollectPatterns(TextMateGrammar grammar, RegexSourceList list);
		public abstract CompiledRule Compile(TextMateGrammar grammar, string endRegexSource);
	}
}
