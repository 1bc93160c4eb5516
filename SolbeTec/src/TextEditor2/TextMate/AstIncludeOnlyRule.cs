/*
 * Groups child rules and has no pattern of its own. CollectPatterns flattens each child's patterns
 * into the caller's list, and Compile gathers them once into a cached list that it compiles.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace SolbeTec.TextEditor2.TextMate
{
	[DebuggerDisplay("IncludeOnlyRule {Name}, {ContentName}")]
	public sealed class AstIncludeOnlyRule : AstRuleBase
	{

		private RegexSourceList? _cached;

		private bool _collecting;

		public IReadOnlyList<AstRuleBase> Patterns { get; set; }

		public AstIncludeOnlyRule(string name, string contentName) : base(name, contentName) { }

		public override void CollectPatterns(TextMateGrammar grammar, RegexSourceList list)
		{
			// Set during collection, so a rule that reaches itself again through its children adds
			// nothing on the nested call instead of recursing forever.
			if (_collecting)
				return;
			_collecting = true;
			try
			{
				foreach (var pattern in Patterns)
					pattern.CollectPatterns(grammar, list);
			}
			finally
			{
				// Cleared in finally, so a child that throws does not leave later collections
				// empty.
				_collecting = false;
			}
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
