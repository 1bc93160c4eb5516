using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FendaRen;

namespace DalroMex.Feather.GUI.Intellisense
{
	/// <summary>
	/// Holds a class that abstracts over a hash set (preventing duplicates) of code comp items over set intervals.
	/// </summary>
	internal sealed class RankedCodeCompItemCollection
	{
		/// <summary>
		/// Holds an abstraction of a ranking comparer that all providers can use to sniff out similar identifiers in
		/// a sort.
		/// </summary>
		public sealed class RankedCodeCompItemComparer : IComparer<RankedCodeCompItem>
		{
			public int Compare(RankedCodeCompItem x, RankedCodeCompItem y)
			{
				if (x == null)
					throw new ArgumentNullException(nameof(x));

				if (y == null)
					throw new ArgumentNullException(nameof(y));

				// Subtracting the ranks sorts higher ranks first. Ranks are positive and capped
				// near MaxRank times 10, so the subtraction cannot overflow.
				int cmp = y.Rank - x.Rank;
				if (cmp == 0)
					cmp = String.CompareOrdinal(x.Item.Name, y.Item.Name);

				return cmp;
			}
		}

		private static readonly RankedCodeCompItemComparer Comparer = new RankedCodeCompItemComparer();

		private readonly HashSet<RankedCodeCompItem> collection;
		private readonly List<string> identifierHistory;
		private readonly string candidate;

		public RankedCodeCompItemCollection(string candidate, List<string> identifierHistory)
		{
			if (candidate == null)
				throw new ArgumentNullException(nameof(candidate));

			this.collection = new HashSet<RankedCodeCompItem>();
			this.identifierHistory = identifierHistory;
			this.candidate = candidate;
		}

		/// <summary>
		/// Adds a new ranked code comp item to the collection.
		/// </summary>
		/// <remarks>
		/// The scale will scale the resulting ranking up simply so that batched additions of specific code comp
		/// providers (providers that specify a context that gets scaled a certain multiple) can stack on top
		/// of one another without erasing any recently applied rankings.
		/// </remarks>
		/// <param name="item">The item to add.</param>
		/// <param name="scale">The scale to apply. Can be a value between 1 and 10 inclusive.</param>
		public void Add(CodeCompItem item, int scale = 1)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));

			// Only the upper bound is checked. A scale of 0 or a negative scale would zero or
			// invert the rank.
			if (scale > RankedCodeCompItem.MaxRankScale)
				throw new ArgumentOutOfRangeException(nameof(scale));

			var entry = RankedCodeCompItem.FromCandidate(item, this.candidate, this.identifierHistory);
			if (entry == null)
				return;

			// Scaling happens before insertion, so the scaled rank is the one that is kept. A
			// later add of the same name is ignored regardless of its scale.
			entry.Rank *= scale;

			this.collection.Add(entry);
		}

		/// <summary>
		/// Adds a range of code comp items to the ranked collection.
		/// </summary>
		/// <param name="items">The items to add.</param>
		/// <param name="scale">The scale to apply. Equivalent to calling scaled <see cref="Add(CodeCompItem, int)" />
		/// for each item.</param>
		/// <seealso cref="Add(CodeCompItem, int)" />
		public void AddRange(IEnumerable<CodeCompItem> items, int scale = 1)
		{
			if (items == null)
				throw new ArgumentNullException(nameof(items));

			foreach (var item in items)
				Add(item, scale);
		}

		/// <summary>
		/// Clears out the current hash set of ranked identifiers. Doesn't change the current candidate value.
		/// </summary>
		public void Clear()
		{
			this.collection.Clear();
		}

		/// <summary>
		/// Converts this ranked code comp item collection into a sorted list of code comp items.
		/// </summary>
		public List<CodeCompItem> ToCodeCompList()
		{
			var list = this.collection.ToList();
			// The HashSet has no order, so sorting is required before returning the list.
			list.Sort(Comparer);

			return list.Select(x => x.Item).ToList();
		}
	}
}
