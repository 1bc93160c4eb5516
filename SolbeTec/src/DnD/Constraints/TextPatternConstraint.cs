using System;
using System.Text.RegularExpressions;

namespace SolbeTec.DnD.Constraints
{
	/// <summary>
	/// Constraints text input to a simple regex formatted pattern
	/// </summary>
	public sealed class TextPatternConstraint : IDnDInputConstraint<string>
	{
		public string Pattern { get; set; }

		public TextPatternConstraint()
		{}

		public TextPatternConstraint(string _pattern)
		{
			Pattern = _pattern;
		}

		/// <summary>
		/// Can the given input be accepted by this constraint
		/// </summary>
		public bool CanAcceptInput(string _input)
		{
			// With no pattern nothing is accepted, including empty input.
			if (string.IsNullOrEmpty(Pattern))
			{
				return false;
			}

			// The pattern is anchored on both ends, so it must match the whole text, not a part of
			// it.
			return Regex.IsMatch(_input ?? string.Empty, string.Format("^(?:{0})$", Pattern));
		}

		/// <summary>
		/// If possible modify the given input so that it is accepted by this constraint
		/// </summary>
		public bool TryMakeInputAcceptable(string _declinedInput, out string _acceptedInput)
		{
			if (_declinedInput == null)
			{
				_declinedInput = string.Empty;
			}

			_acceptedInput = string.Empty;

			if (string.IsNullOrEmpty(Pattern))
			{
				return false;
			}

			// Anchoring means any match equals the whole input, so the value is returned as is;
			// the timeout stops a costly pattern from stalling the editor.
			var match = Regex.Match(_declinedInput, string.Format("^(?:{0})$", Pattern), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
			if (!match.Success)
			{
				return false;
			}

			_acceptedInput = match.Value;
			return match.Success;
		}
	}
}
