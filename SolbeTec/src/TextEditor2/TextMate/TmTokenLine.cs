/*
 * Holds the tokens of one line, plus a flag telling whether a scope stays open past the line's
 * end.
 */
using System.Collections.Generic;
namespace SolbeTec.TextEditor2.TextMate
{
	public sealed class TmTokenLine : List<TmToken>
	{
		public static readonly TmTokenLine Empty = new TmTokenLine(0);

		public bool HasTrailingScope { get; set; }

		public TmTokenLine() : base(4) {}
		public TmTokenLine(int capacity) : base(capacity)
		{
		}
		/// <summary>
		/// Each token is copied with `with`, so changing a copy's indices leaves the source
		/// unchanged, while the Scope lists stay shared.
		/// </summary>
		public TmTokenLine(TmTokenLine other) : base(other.Count)
		{
			for (int i = 0; i < other.Count; i++)
				Add(other[i] with {});
			HasTrailingScope = other.HasTrailingScope;
		}

		public TmToken FirstOfType(string scopeName)
		{
			// Find returns null when no token matches.
			return Find(x => x.StartsWith(scopeName));
		}

		public TmToken LastOfType(string scopeName)
		{
			return FindLast(x => x.StartsWith(scopeName));
		}
	}
}
