using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Mathematics.Ranges
{
	/// <summary>
	/// One row of a state machine table: a state and the states it moves to on success, on fail
	/// (the secondary way), and on the optional tertiary and fourth ways.
	/// </summary>
	internal class FSMEntry<T>
	{
		internal readonly T State;
		internal readonly T[] Next;

		internal FSMEntry(T _state, T _success, T _fail)
		{
			State = _state;
			Next = new T[] { _success, _fail };
		}

		internal FSMEntry(T _state, T _success, T _fail, T _tertiary)
		{
			State = _state;
			Next = new T[] { _success, _fail, _tertiary };
		}

		internal FSMEntry(T _state, T _success, T _fail, T _tertiary, T _quad)
		{
			State = _state;
			Next = new T[] { _success, _fail, _tertiary, _quad };
		}
	}

	/// <summary>
	/// A state machine driven by a table of FSMEntry rows. The Goto calls move from the current
	/// state along the way its row names; a state with no row, or a row without that way, keeps
	/// the current state.
	/// </summary>
	internal class FSM<T>
	{
		private readonly Dictionary<T, FSMEntry<T>> m_Entries = new Dictionary<T, FSMEntry<T>>();

		/// <summary>Set directly by the login code for its special states.</summary>
		internal T State { get; set; }

		internal FSM(FSMEntry<T>[] _entries)
		{
			foreach (var entry in _entries)
			{
				m_Entries[entry.State] = entry;
			}
			// The machine starts in the first row's state.
			if (_entries.Length > 0)
			{
				State = _entries[0].State;
			}
		}

		internal void GotoSuccess()		{ Goto(0); }
		internal void GotoFail()		{ Goto(1); }
		internal void GotoSecondary()	{ Goto(1); }
		internal void GotoTertiary()	{ Goto(2); }
		internal void GotoQuad()		{ Goto(3); }

		private void Goto(int _way)
		{
			FSMEntry<T> entry;
			if (m_Entries.TryGetValue(State, out entry) && _way < entry.Next.Length)
			{
				State = entry.Next[_way];
			}
		}
	}
}
