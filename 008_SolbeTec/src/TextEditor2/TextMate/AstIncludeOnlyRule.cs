using System.Collections.Generic;
using System.Diagnostics;

namespace SolbeTec.TextEditor2.TextMate
{
	[DebuggerDisplay("IncludeOnlyRule {Name}, {ContentName}")]
	public sealed class AstIncludeOnlyRule : AstRuleBase
	{

		private RegexSourceList? _cached;

		public IReadOnlyList<AstRuleBase> Patterns { get; set; }

		public AstIncludeOnlyRule(string name, string contentName) : base(name, contentName) { }

		public override void CollectPatterns(TextMateGrammar grammar, RegexSourceList list)
		{
			foreach (var pattern in Patterns)
				pattern.CollectPatterns(grammar, list);
		}

		/// <summary>
		/// Ignores endRegexSource. Children are collected on the first call only, so later changes
		/// to Patterns are not seen.
		/// </summary>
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
