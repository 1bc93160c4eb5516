/*
 * Tracks checked items with a set and an invert flag: normally the set holds the marked items, but
 * after MarkAll it holds the unmarked exceptions, so marking everything needs no enumeration.
 */
using System.Collections.Generic;
using System;

#nullable enable

namespace SolbeTec.GUI.Gadgets;

public class ItemCheckmarkContainer<T>
{
	public bool IsMarked(T t)
	{
		// XOR flips set membership in inverted mode, so after MarkAll an item absent from the set
		// reads as marked.
		return m_hashSet.Contains(t) ^ m_invertLogic;
	}
	
	public bool IsEmpty => m_hashSet.Count == 0;

	public void MarkAll()
	{
		m_invertLogic = true;
		m_hashSet.Clear();
	}
	
	public void ClearAllMarks()
	{
		m_invertLogic = false;
		m_hashSet.Clear();
	}

	public void MarkItem(T t)
	{
		if (m_invertLogic)
			m_hashSet.Remove(t);
		else
			m_hashSet.Add(t);
	}

	public void RemoveMarkForItem(T t)
	{
		if (m_invertLogic)
			m_hashSet.Add(t);
		else
			m_hashSet.Remove(t);
	}

	public void Trim(Predicate<T> _shouldRemove)
	{
		// Drops set entries in either mode, so in inverted mode the trimmed items read as marked
		// again.
		m_hashSet.RemoveWhere(_shouldRemove);
	}

	public override string ToString()
	{
		return $"InvertLogic: {m_invertLogic}, HashSet: [{string.Join(", ", m_hashSet)}]";
	}

	private HashSet<T> m_hashSet = new HashSet<T>();
	private bool m_invertLogic = false;
}
