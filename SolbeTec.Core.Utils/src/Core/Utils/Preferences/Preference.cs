/*
 * Holds one named preference as a queue of values keyed by ePrefZone priorities, and the queue's
 * current item is the effective value. A preference may instead inherit from another name, in
 * which case an empty queue falls back to PreferencesManager.GetCore. Each change refreshes the
 * cached ReturnType from the current item or the inherited source.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils.Preferences;

public class Preference
{
	/// <summary>
	/// Entries pair an int priority (a cast ePrefZone) with a value.
	/// </summary>
	PriorityQueue<int, object> m_Queue;
	string m_Name;
	Prefs m_Attributes;
	/// <summary>
	/// Cached type; null makes ReturnType recompute on read.
	/// </summary>
	System.Type m_ReturnType;

	public string name { get => m_Name; internal set 
	{
		// "a:b" becomes name "a" with inherited_from "b"; the recursive assignment clears
		// inherited_from, so it must be set afterwards.
		if (value.Contains(':'))
        {
			string[] result = value.Split(':');
			name = result[0];
			inherited_from = result[1];
			return;
        }
		inherited_from = "";
        m_Name = value;} }
	public string inherited_from { get; internal set; }
	public bool isInherited { get => inherited_from != ""; }
    public object value { get { 
			if(m_Queue.Count == 0 && inherited_from != "") {
				return PreferencesManager.GetCore(inherited_from);
			}
			return m_Queue.item; } }
    public ePrefZone priority { get => (ePrefZone)m_Queue.priority; }
	public Prefs Attributes { get => m_Attributes; set { m_Attributes = value; UpdateReturnType(); } }
	public System.Type ReturnType { 
		get { 
			if(m_ReturnType != null) {
				return m_ReturnType;
			}
			UpdateReturnType();
			return m_ReturnType;
		} internal set => m_ReturnType = value; }

	private void UpdateReturnType()
	{
		// Type source order: current item, else own inherited_from when Attributes is null, else
		// the Attributes' inherited_from; with none, ReturnType stays null.
		object item = null;
		ReturnType = null;
		if (m_Queue.Count > 0)
		{
			item = m_Queue.item;
		}
		else if (m_Attributes == null)
		{
			if (inherited_from != "")
			{
				item = PreferencesManager.GetCore(inherited_from);
			}
		}
		else if (Attributes.isInherited)
        {
			item = PreferencesManager.GetCore(m_Attributes.inherited_from);
		}
		if (item != null)
		{
			ReturnType = item.GetType();
		}
	}

    public Preference(string _name, string _inherited_from, object _value, ePrefZone _priority, Prefs _attributes)
	{
		ReturnType = null;
		m_Queue = new PriorityQueue<int, object>();
		name = _name;
		// The explicit argument replaces any inherited part parsed from _name, and a
		// self-reference is dropped.
		inherited_from = _inherited_from;
		if (name == inherited_from)
        {
			inherited_from = "";
        }
		if (!isInherited)
		{
			if (_value != null)
			{
				ReturnType = _value.GetType();
			}
			m_Queue.add((int)_priority, _value);
		}
		Attributes = _attributes;
		if(_priority == ePrefZone.eLocal)
        {
			System.Console.WriteLine($"Local Pref - {_name} = {_value?.ToString()}");
        }
	}

	internal Preference clone()
	{
		Preference ret = new Preference(name, inherited_from, null, ePrefZone.eCurrent, Attributes);
		// The constructor enqueued a null entry for non-inherited names; clearing it and copying
		// ReturnType keep the copy matching this one.
		ret.m_Queue.clear();
		ret.ReturnType = ReturnType;
		for (int i = 0; i<m_Queue.Count;i++)
        {
			var item = m_Queue[i];
			ret.m_Queue.add(item.Key, item.Value);
        }
		return ret;
	}

	internal void add(ePrefZone _priority, object _value)
	{
		m_Queue.add((int)_priority, _value);
		UpdateReturnType();
	}
	internal void set(ePrefZone _priority, object _value)
	{
		if (m_Queue.Count > 0)
		{
			// Adds only when the new priority is at least the current top's and the top item is
			// null or differs in type or reference.
			if ((int)m_Queue.priority <= (int)_priority)
			{
				if (m_Queue.item == null || (m_Queue.item.GetType() != _value?.GetType() || m_Queue.item != _value)) {
					m_Queue.add((int)_priority, _value);
					UpdateReturnType();
				}
			}
		}
		else
		{
			m_Queue.add((int)_priority, _value);
			UpdateReturnType();
		}
	}

	internal void RestoreSetting()
	{
		int size = m_Queue.Count;
		if(m_Queue.Count > 1)
        {
			// With two or more entries, if any has priority 20 or lower, trailing entries are
			// dropped until the last is at most 20.
			bool found = false;
			for(int i = 0; i < size; i++)
            {
				if(m_Queue.peek_priority(i) <= 20)
                {
					found = true;
					break;
                }
            }
			if (found)
			{
				while (true)
				{
					if (m_Queue.priority_last <= 20)
					{
						break;
					}
					m_Queue.dequeue_last();
				}
			}
		}
	}


	public void update(object _value)
	{
		if (m_Queue.Count == 0)
		{
			// An empty queue gets the value at priority 50, without refreshing ReturnType.
			m_Queue.add(50, _value);
			return;
		}

		if (_value == null)
        {
			Log.WriteLine(eLog.Developer, $"WARNING: Updating preference '{name}' to null");
		}
		if (m_Queue.item == null || _value == null || m_Queue.item.GetType() != _value.GetType() || !m_Queue.item.Equals(_value))
		{
			// Replaces the last entry's value but keeps its priority.
			var item = m_Queue[m_Queue.Count - 1];
			m_Queue.dequeue_last();
			m_Queue.add(item.Key, _value);

			UpdateReturnType();
		}
	}

	public override string ToString()
	{
		return name + "  :  (" + m_Queue.priority.ToString() + ", " + m_Queue.item.ToString() + ")";
	}
}
