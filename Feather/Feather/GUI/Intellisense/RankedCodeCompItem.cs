using System;
using System.Collections.Generic;
using FendaRen;

namespace DalroMex.Feather.GUI.Intellisense
{
	/// <summary>
	/// Holds code comp item with a given rank.
	/// </summary>
	internal sealed class RankedCodeCompItem
	{
		/// <summary>
		/// The maximum scale that can be applied to a rank.
		/// </summary>
		public const int MaxRankScale = 10;
		/// <summary>
		/// This sits just under Int32.MaxValue divided by MaxRankScale, so a top rank multiplied by
		/// the largest scale of 10 still fits in an int.
		/// </summary>
		public const int MaxRank = 214748363;

		/// <summary>
		/// The code comp item held within this object.
		/// </summary>
		public CodeCompItem Item { get; }

		/// <summary>
		/// Gets or sets the rank of this code competition entry. When used in ranking contexts, higher numbers denote
		/// higher ranks (so smaller ranks after sorting).
		/// </summary>
		public int Rank { get; set; }

		private RankedCodeCompItem(CodeCompItem item, int rank)
		{
			this.Item = item;
			this.Rank = rank;
		}

		public override bool Equals(object obj)
		{
			var other = obj as RankedCodeCompItem;
			if (other == null)
				return false;

			// Equality and hashing use only Item.Name, so the HashSet in the collection keeps the
			// first item added for each name and ignores later duplicates, even when they rank
			// higher.
			return this.Item.Name == other.Item.Name;
		}

		public override int GetHashCode()
		{
			return this.Item.Name.GetHashCode();
		}

		/// <summary>
		/// Creates a new ranked code comp item from a candidate string within the terms of a code comp item.
		/// </summary>
		/// <param name="item">The code comp item.</param>
		/// <param name="canidate">The candidate.</param>
		/// <param name="identifierHistory">
		/// The identifier user frequency history. If a candidate matches the history, it will bump up in rank.
		/// </param>
		/// <returns>
		/// <c>null</c> if a candidate does not derive from the identifier represented by the item; otherwise, a new
		/// ranked code comp item containing a rank.
		/// </returns>
		public static RankedCodeCompItem FromCandidate(CodeCompItem item, string canidate, List<string> identifierHistory)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));

			if (canidate == null)
				throw new ArgumentNullException(nameof(canidate));

			int rank = CalculateCandidateRank(item.Name, canidate, identifierHistory);
			// A zero rank means "no match", so the item is dropped and the caller receives null.
			if (rank <= 0)
				return null;

			return new RankedCodeCompItem(item, rank);
		}

		private static int CalculateCandidateRank(string ident, string candidate, List<string> identifierHistory)
		{
			// A leading "new " is stripped so that constructor items are matched on their type
			// name alone.
			if (ident.StartsWith("new "))
				ident = ident.Substring(4);

			// An empty candidate, or just "new ", matches everything with the minimum rank of 1,
			// so the sort then falls back to name order.
			if (candidate.Length == 0 || candidate == "new ")
				return 1;

			// Too long to possibly be a match (matches only contain candidates as prefixes or as patterns)
			if (candidate.Length > ident.Length)
				return 0;

			// Pretty much a guaranteed match
			if (candidate == "(")
				return 1;

			//
			// Attempt 1: Determine if candidate is prefix of identifier
			//
			// Rank: maxRank - number of entries since last occurrence of this identifier (or max number of allowed ids)
			//
			// This ensures that any identifier completion will have a basic ranking boost over any such pattern
			// or alternative match.
			//

			// Equal? Already guaranteed to be an exact match
			if (ident == candidate)
				return MaxRank;

			// A prefix match ranks just below an exact match. The more recent the entry in the
			// history, the higher the rank: index 0 gives MaxRank - 1, and a name absent from the
			// history gives MaxRank - Count - 1.
			if (ident.IndexOf(candidate, StringComparison.Ordinal) == 0)
			{
				if (identifierHistory != null)
				{
					int entry = identifierHistory.IndexOf(ident);
					if (entry != -1)
						return MaxRank - entry - 1;

					return MaxRank - identifierHistory.Count - 1;
				}
				else
				{
					// If not history is specified, assume that the identifier is a builtin.
					return MaxRank - 1;
				}
			}

			// Underscore? Just return 0 since we don't want to bump the ranking significantly for single underscore
			// non-prefix matches.
			if (candidate == "_")
				return 0;

			//
			// Attempt 2: Determine if candidate is Pascal Case pattern match
			//
			// Rank: 6 * number of characters in the candidate if the match ends at the end of the identifier or at an
			// underscore; otherwise, 3 * number of characters in the candidate
			//
			// This ensures that pascal case patterns take priority over sloppier patterns.
			//

			int rank = 0;
			// Example: candidate "getX" against "get_x" fails at position 3 ('X' versus '_'). The
			// search then jumps past the underscore to the 'x' and retries the whole candidate
			// there, which also fails, so control falls through to attempt 3.
			int position = 0;

			do
			{
				int count = 0;

				for (; count < candidate.Length && position < ident.Length; count++, position++)
					if (candidate[count] != ident[position])
						break;

				// The whole candidate matched starting at a word boundary. It scores 6 per
				// character when the match ends the identifier or stops at an underscore, and 3
				// per character otherwise.
				if (count >= candidate.Length)
				{
					if (position == ident.Length || (position < ident.Length && ident[position] == '_'))
						return count * 6;

					return count * 3;
				}

				// Skip to next spot if we encounter underscore (don't check for delimiters)
				int nextSpot = ident.IndexOf('_', position);
				if (nextSpot != -1)
				{
					position = nextSpot + 1;
				}
				else
				{
					// With no underscore left, the search advances to the next uppercase letter,
					// which is where the next Pascal Case word begins.
					while (++position < ident.Length)
						if (Char.IsUpper(ident[position]))
							break;
				}
			} while (position < ident.Length);

			//
			// Attempt 3: Determine if candidate is a more sloppy pattern
			//
			// This means case-insensitvity, consecutiveness is high value, and delimiters (underscore) are encouraged
			// to be skipped over, but are also not mandatory to be skipped. The match also cannot be longer than the
			// identifier.
			//
			// Rank: 2 * number of consecutive characters at start (free credit)
			//		 + 1 * number of further matched characters
			//		 + ((number of characters in candidate / number of characters in identifier) * rank)
			//

			// Skip past the consecutive head characters (for some order of prioritization)
			position = 0;

			// Each leading character that matches case-insensitively earns 2 points, and the match
			// then continues from the first mismatch.
			while (position < candidate.Length && position < ident.Length &&
				Char.ToLowerInvariant(ident[position]) == Char.ToLowerInvariant(candidate[position]))
			{
				position++;
				rank += 2;
			}

			bool matches = position > 0;
			bool notFailed = true;

			// The position of the next candidate character to match is shared with the consecutive
			// head, and identIndex walks the identifier by word boundaries.
			int identIndex = position;
			while (position < candidate.Length && identIndex != -1 && identIndex < ident.Length)
			{
				if (!matches)
				{
					char cc = Char.ToLowerInvariant(candidate[position]);
					char ic = Char.ToLowerInvariant(ident[identIndex]);

					if (cc != ic)
					{
						notFailed = false;
						break;
					}

					position++;
					rank++;
				}

				// After a match the identifier index does not step forward when it already sits on
				// an underscore or an uppercase letter. This lets that boundary be the next target
				// for comparison.
				int add = (matches && (ident[identIndex] == '_' || Char.IsUpper(ident[identIndex]))) ? 0 : 1;

				int next = ident.IndexOf('_', identIndex + add);
				if (next != -1)
				{
					identIndex = next + 1;
				}
				else
				{
					identIndex += add;

					while (identIndex < ident.Length)
					{
						if (Char.IsUpper(ident[identIndex]))
							break;

						identIndex++;
					}
				}

				matches = false;
			}

			// If not all of the candidate was "exhausted", it didn't match
			if (!notFailed || position < candidate.Length)
				return 0;

			// Add to ranking
			return rank + (int)(((float)candidate.Length / ident.Length) * rank);
		}
	}
}
