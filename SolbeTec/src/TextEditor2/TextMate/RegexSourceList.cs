/*
 * Keeps the ordered pattern sources of one rule and caches their compiled set. Inserts do not
 * clear the cache, so they must all come before the first Compile. SetSource replaces one entry,
 * keeps its rule, and drops the cache only when the text actually changes.
 */
using System.Collections.Generic;
namespace SolbeTec.TextEditor2.TextMate
{
	public sealed class RegexSourceList
	{
		private CompiledRule? _cached;
		private readonly List<RegexSource> _items;

		public int Count => _items.Count;

		public RegexSourceList()
		{
			_items = new List<RegexSource>();
		}

		public void InsertEnd(RegexSource item) => _items.Add(item);
		public void InsertStart(RegexSource item) => _items.Insert(0, item);

		public CompiledRule Compile()
		{
			return _cached ?? (_cached = new CompiledRule(_items));
		}

		public void SetSource(int index, string source)
		{
			if (index < 0 || index >= _items.Count || _items[index].Source == source) 
				return;

			var old = _items[index];
			_items[index] = new RegexSource(source, old.Rule);
			_cached = null;
		}
	}
}
