using System;
using System.Collections;
using System.Collections.Generic;

namespace Graphics
{
	/// <summary>Raised when an icon's font changes.</summary>
	public delegate void FontChanged(SolbeTec.Graphics.FontTTF _font);

	/// <summary>
	/// A graphics tablet context. Tablets are only opened through the Windows tablet API, so on
	/// the platforms built here none is ever created.
	/// </summary>
	public sealed class WinTabContext
	{
		public void Close()
		{
		}
	}
}

namespace Utilities.Math
{
	/// <summary>
	/// A fixed list of slots: alloc puts an item in the first free slot and returns its index, free
	/// empties a slot for reuse. Enumerating yields the items in use, in slot order.
	/// </summary>
	public sealed class yyStackAlloc<T> : IEnumerable<T> where T : class
	{
		private T[] m_items;

		public yyStackAlloc(int _capacity)
		{
			m_items = new T[_capacity];
		}

		/// <summary>The number of slots.</summary>
		public int Length { get { return m_items.Length; } }

		public T this[int _index]
		{
			get { return m_items[_index]; }
			set { m_items[_index] = value; }
		}

		/// <summary>Stores the item in the first free slot, growing when all are taken.</summary>
		public int alloc(T _item)
		{
			int index = Array.IndexOf(m_items, null);
			if (index < 0)
			{
				index = m_items.Length;
				Array.Resize(ref m_items, System.Math.Max(1, m_items.Length * 2));
			}
			m_items[index] = _item;
			return index;
		}

		public void free(int _index)
		{
			m_items[_index] = null;
		}

		public IEnumerator<T> GetEnumerator()
		{
			for (int i = 0; i < m_items.Length; i++)
			{
				if (m_items[i] != null)
				{
					yield return m_items[i];
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
