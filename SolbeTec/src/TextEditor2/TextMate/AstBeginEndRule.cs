/*
 * Models a rule whose scope opens on a begin pattern and closes on an end pattern. Compile builds
 * the set of patterns searched inside the scope only once: the patterns of the nested rules plus
 * the end pattern, placed first or last.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SolbeTec.TextEditor2.TextMate
{
	[DebuggerDisplay("BeginEndRule {Name}, {ContentName}")]
	public sealed class AstBeginEndRule : AstRuleBase
	{
		private RegexSourceList? _cached;
		private readonly RegexSource Begin;
		private readonly bool ApplyEndPatternLast;

		public IReadOnlyList<AstRuleBase> Patterns { get; set; }
		public Dictionary<int, string>? BeginCaptures { get; }
		public RegexSource End { get; }
		public Dictionary<int, string>? EndCaptures { get; }

		public AstBeginEndRule(string name, string contentName, string begin, Dictionary<int, string>? beginCaptures, string end, Dictionary<int, string>? endCaptures, bool applyEndPatternLast) : base(name, contentName)
		{
			Begin = new(begin, this);
			BeginCaptures = beginCaptures;
			// End carries a null rule, which is how the tokenizer tells an end match apart from a
			// nested rule's match. A missing end gets a fallback pattern.
			End = new(end ?? "\uFFFF", null!);
			EndCaptures = endCaptures;
			ApplyEndPatternLast = applyEndPatternLast;
		}

		public override void CollectPatterns(TextMateGrammar grammar, RegexSourceList list)
		{
			list.InsertEnd(Begin);
		}

		public override CompiledRule Compile(TextMateGrammar grammar, string endRegexSource)
		{
			if (_cached is null)
			{
				_cached = new RegexSourceList();

				foreach (var pattern in Patterns)
					pattern.CollectPatterns(grammar, _cached);

				if (ApplyEndPatternLast)
				{
					_cached.InsertEnd(End);
				}
				else
				{
					_cached.InsertStart(End);
				}
			}

			if (End.HasBackReferences)
			{
				// The cached list is shared by every open scope of this rule, so each call swaps
				// in the caller's resolved end text, escaped. SetSource recompiles only when that
				// text differs from what is already there.
				_cached.SetSource(ApplyEndPatternLast ? _cached.Count - 1 : 0, Regex.Escape(endRegexSource));
			}

			return _cached.Compile();
		}
	}
}
