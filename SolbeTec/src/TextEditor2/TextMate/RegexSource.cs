using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolbeTec.TextEditor2.TextMate
{
	/// <summary>
	/// One pattern of a compiled set and the rule it belongs to (null for an end pattern).
	/// </summary>
	public sealed class RegexSource
	{
		static readonly Regex s_backReference = new Regex(@"\\(\d+)");

		public string Source { get; }
		public AstRuleBase Rule { get; }
		public bool HasBackReferences { get; }

		public RegexSource(string source, AstRuleBase rule)
		{
			Source = source;
			Rule = rule;
			HasBackReferences = source != null && s_backReference.IsMatch(source);
		}

		/// <summary>
		/// The text a begin match captured, which the end pattern refers back to: the first group,
		/// or the whole match when the begin pattern has no groups.
		/// </summary>
		public static string ResolveBackReferences(string lineText, IReadOnlyList<OnigRegion.Match> captureIndices)
		{
			var match = captureIndices.Count > 1 ? captureIndices[1] : captureIndices[0];
			return lineText.Substring(match.Start, match.Length);
		}
	}
}
