using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// The values of one preference from each zone, kept in ascending priority order: the last
	/// entry (highest priority) is the one in force. An entry added with a priority already
	/// present goes after the entries of that priority.
	/// </summary>
	public class PriorityQueue<TPriority, TValue> where TPriority : IComparable<TPriority>
	{
		private readonly List<KeyValuePair<TPriority, TValue>> m_entries = new List<KeyValuePair<TPriority, TValue>>();

		public int Count => m_entries.Count;

		public KeyValuePair<TPriority, TValue> this[int _index] => m_entries[_index];

		/// <summary>
		/// The priority and value in force (the last entry); default when empty.
		/// </summary>
		public TPriority priority => m_entries.Count == 0 ? default : m_entries[m_entries.Count - 1].Key;
		public TValue item => m_entries.Count == 0 ? default : m_entries[m_entries.Count - 1].Value;
		public TPriority priority_last => priority;

		public TPriority peek_priority(int _index) => m_entries[_index].Key;

		public void add(TPriority _priority, TValue _value)
		{
			int i = m_entries.Count;
			while (i > 0 && m_entries[i - 1].Key.CompareTo(_priority) > 0)
				i--;
			m_entries.Insert(i, new KeyValuePair<TPriority, TValue>(_priority, _value));
		}

		public void dequeue_last()
		{
			if (m_entries.Count > 0)
				m_entries.RemoveAt(m_entries.Count - 1);
		}

		public void clear() => m_entries.Clear();
	}
}
