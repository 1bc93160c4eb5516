/*
 * Holds one token: a span of a line and the scope names open over it, outermost first. The lookup
 * methods skip the first scope entry and compare ordinally, by prefix or by substring.
 */
using System;
using System.Collections.Generic;
namespace SolbeTec.TextEditor2.TextMate
{
	public sealed record TmToken
	{
		/// <summary>
		/// Sentinel whose indices lie past any real position.
		/// </summary>
		public static readonly TmToken Invalid = new() { StartIndex = Int32.MaxValue, EndIndex = Int32.MaxValue };

		/// <summary>
		/// Settable so that the token of an empty result can be moved to start at 0.
		/// </summary>
		public int StartIndex { get; set; }
		public int EndIndex { get; set; }
		public IReadOnlyList<string> Scope { get; init; }

	

		public bool StartsWith(string scopeName)
		{
			int count = Scope.Count;
			for (int i = 1; i < count; i++)
			{
				var name = Scope[i];
				if (name != null && name.StartsWith(scopeName, StringComparison.Ordinal))
					return true;
			}

			return false;
		}

		public bool Contains(string scopeName)
		{
			int count = Scope.Count;
			for (int i = 1; i < count; i++)
			{
				var name = Scope[i];
				if (name != null && name.Contains(scopeName, StringComparison.Ordinal))
					return true;
			}

			return false;
		}

		public int StartsWithIndex(string scopeName)
		{
			int count = Scope.Count;
			for (int i = 1; i < count; i++)
			{
				var name = Scope[i];
				if (name != null && name.StartsWith(scopeName, StringComparison.Ordinal))
					return i;
			}

			return -1;
		}

		public override string ToString()
		{
			return $"{StartIndex} - {EndIndex} -> {String.Join<string>(' ', Scope)}";
		}
	}
}
