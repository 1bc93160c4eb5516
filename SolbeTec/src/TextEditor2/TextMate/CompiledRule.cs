/*
 * Wraps an OnigSet built from an ordered list of pattern sources and keeps, in parallel, the rule
 * each pattern came from. Match runs the set and maps the matching pattern's index back to its
 * rule. A null Rule in the result therefore means the matched pattern was registered without one,
 * as end patterns are.
 */
using System;
using System.Collections.Generic;
namespace SolbeTec.TextEditor2.TextMate
{
	public sealed class CompiledRule
	{
		private readonly OnigSet set;
		private readonly IReadOnlyList<AstRuleBase> rules;

		public CompiledRule(IReadOnlyList<RegexSource> rules)
		{
			var patterns = new string[rules.Count];
			var ruleIds = new AstRuleBase[rules.Count];

			for (var i = 0; i < rules.Count; i++)
			{
				var rule = rules[i];
				patterns[i] = rule.Source;
				ruleIds[i] = rule.Rule;
			}

			set = new OnigSet(patterns, OnigRegexOptions.CaptureGroup);
			this.rules = ruleIds;
		}

		public MatchResult? Match(OnigString input, int startAt, OnigRegexOptions options)
		{
			var match = set.Match(input, startAt, options);

			if (match == null)
				return null;

			var ruleIndex = match.RuleIndex;
			var ruleId = rules[ruleIndex];

			return new MatchResult(){ Rule = ruleId, Matches = match.Matches };
		}

		public sealed record MatchResult : IEquatable<MatchResult>
		{
			public AstRuleBase Rule { get; init; }
			public OnigRegion.Match[] Matches { get; init; }
		}
	}
}
