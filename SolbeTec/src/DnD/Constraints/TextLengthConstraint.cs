/*
 * Limits a string to MaxLength characters and MaxLines lines, where lines are counted by splitting
 * on Environment.NewLine.
 */
using System;

namespace SolbeTec.DnD.Constraints
{
	/// <summary>
	/// DnD input constraint that ensures the input length is within Limits
	/// </summary>
	public sealed class TextLengthConstraint : IDnDInputConstraint<string>
	{
		public int MaxLength { get; set; }
		public int MaxLines {  get; set;}

		public TextLengthConstraint()
		{
			// MaxLength stays 0 here, so only null or empty input is accepted until MaxLength is
			// set.
			MaxLines = 1;
		}

		public TextLengthConstraint(int _maxLines, int _maxLength)
		{
			MaxLines = _maxLines;
			MaxLength = _maxLength;
		}

		public bool CanAcceptInput(string _input)
		{
			// Null or empty always passes; otherwise a negative limit, a length over MaxLength, or
			// more lines than MaxLines rejects it. "a" + NewLine + "b" counts as two lines.
			return string.IsNullOrEmpty(_input) ||
				   (_input.Length <= MaxLength && MaxLength > -1 && MaxLines > -1) && !(_input.Split(new[] { Environment.NewLine },StringSplitOptions.None).Length > MaxLines);
		}

		public bool TryMakeInputAcceptable(string _declinedInput, out string _acceptedInput)
		{
			if (string.IsNullOrEmpty(_declinedInput))
			{
				 _acceptedInput = string.Empty;
				return true;
			}

			_acceptedInput = _declinedInput;

			if (MaxLength > -1 && _acceptedInput.Length > MaxLength)
			{
				_acceptedInput = _acceptedInput.Substring(0, Math.Min(_declinedInput.Length,MaxLength));
			}

			if (MaxLines > -1 && _acceptedInput.Split(new []{Environment.NewLine},StringSplitOptions.None).Length > MaxLines)
			{
				// Drops the last line and its newline until the count fits; three lines with
				// MaxLines 1 keep only the first.
				while ( _acceptedInput.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length > MaxLines)
				_acceptedInput = _acceptedInput.Substring(0, _acceptedInput.LastIndexOf(Environment.NewLine,StringComparison.Ordinal));
			}

			// Reports true only when the input was actually shortened.
			return _acceptedInput != _declinedInput;
		}
	}
}
