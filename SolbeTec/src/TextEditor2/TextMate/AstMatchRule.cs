/*
 * Models a rule that matches a single pattern and has no separate end. An enclosing rule collects
 * its pattern, and Compile caches a one-item list holding only that pattern, so every match maps
 * back to this rule.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace SolbeTec.TextEditor2.TextMate
{
	[DebuggerDisplay("MatchRule {Name}, {ContentName}")]
	public sealed class AstMatchRule : AstRuleBase
	{
		private RegexSourceList? _cached;
		private readonly RegexSource match;

		public Dictionary<int, string> Captures { get; }

		public AstMatchRule(string name, string source, Dictionary<int, string> captures) : base(name, null!)
		{
			match = new RegexSource(source, this);
			Captures = captures;
		}

		public override void CollectPatterns(TextMateGrammar grammar, RegexSourceList list)
		{
			list.InsertEnd(match);
		}

		public override CompiledRule Compile(TextMateGrammar grammar, string endRegexSource)
		{
			if (_cached is null)
			{
				_cached = new RegexSourceList();
				CollectPatterns(grammar, _cached);
			}

			return _cached.Compile();
		}
	}
}
