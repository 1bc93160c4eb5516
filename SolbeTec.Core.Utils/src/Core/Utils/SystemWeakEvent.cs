using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Allows you to create a list of weak delegates, which the System can then throw whenever the need arises.
	/// These delegates are special, in that they can return if they are still valid, allowing for self-cleaning lists.
	/// </summary>
	/// <typeparam name="TDelegate">The type of delegate this list contains.</typeparam>
	/// <typeparam name="TGlobalState">The globaly state that applies to all delegates of this list. Throw will set and reset it after your delegate is done.</typeparam>
	[DebuggerDisplay("{DebugDisplay}")]
	public class SystemWeakEvent<TDelegate, TGlobalState> where TDelegate : Delegate where TGlobalState : class
	{
		/// <summary>
		/// Initial capacity of the listener lists.
		/// </summary>
		private const int DefaultListLength = 100; 
	
		/// <summary>
		/// A name to make this list more identifiable in exceptions.
		/// </summary>
		public readonly string ListName;

		/// <summary>
		/// Reads the global state when a delegate is added and before a throw.
		/// </summary>
		private Func<TGlobalState> m_getGlobalState;

		/// <summary>
		/// Used to set the eventkey so that the event knows the state of the system at time of listener loop.
		/// </summary>
		private Action<TGlobalState> m_setGlobalState;
		
		/// <summary>
		/// The list of weak delegates for throwing.
		/// </summary>
		private List<(SystemWeakEventRegistration<TDelegate>, TGlobalState)> m_list = new List<(SystemWeakEventRegistration<TDelegate>, TGlobalState)>(DefaultListLength);

		/// <summary>
		/// Guards every access to m_list, including the swap in Throw.
		/// </summary>
		private readonly object m_lock = new object();
		
		
		/// <summary>
		/// Avoids the pitfall off throwing while we are in the middle off throwing (race condition of sorts).
		/// </summary>
		private int m_throwInProgress = 0;
		
		
		public SystemWeakEvent(string listName, Func<TGlobalState> getGlobalState, Action<TGlobalState> setGlobalState)
		{
			ListName = listName;
			m_getGlobalState = getGlobalState;
			m_setGlobalState = setGlobalState;
		}

		/// <summary>
		/// Adds a delegate that will be thrown constantly, until the delegate is no longer in memory.
		/// </summary>
		/// <param name="delegat">The delegate.</param>
		public SystemWeakEventRegistration<TDelegate> DoEveryTime(TDelegate delegat)
		{
			// The global state is captured now and restored around this delegate on every Throw.
			var registe = new SystemWeakEventRegistration<TDelegate>(new WeakDelegate<TDelegate>(delegat), doOnce: false);
			var globalState = m_getGlobalState();
			lock (m_lock)
			{
				m_list.Add((registe, globalState));
			}
			return registe;
		}
		
		/// <summary>
		/// Adds a delegate that will be thrown only once.
		/// </summary>
		/// <param name="delegat">The delegate.</param>
		public SystemWeakEventRegistration<TDelegate> DoOnce(TDelegate delegat)
		{
			var registe = new SystemWeakEventRegistration<TDelegate>(new WeakDelegate<TDelegate>(delegat), doOnce: true);
			var globalState = m_getGlobalState();
			lock (m_lock)
			{
				m_list.Add((registe, globalState));
			}
			return registe;
		}

		public void Throw(params object[] args)
		{
			// Only one Throw may run at a time; a second call, including one made from inside a
			// listener, fails fast instead of nesting.
			if (Interlocked.Exchange(ref m_throwInProgress, 1) == 1)
				throw new Exception(ListName + " system listener list throw already in progress. Cannot throw within a throw.");
			
			try
			{
				// Saved so the caller's global state is restored after listeners each ran with
				// their own registration-time state.
				var savedGlobalState = m_getGlobalState();
				try
				{
					var throwList = new List<(SystemWeakEventRegistration<TDelegate>, TGlobalState)>(DefaultListLength);
					List<(SystemWeakEventRegistration<TDelegate>, TGlobalState)> prevThrowList;

					// Swapping in a fresh list lets listeners register new delegates during the
					// loop without touching the list being walked; those run on the next Throw.
					lock (m_lock)
					{
						prevThrowList = m_list;
						m_list = throwList;
					}

					var count = prevThrowList.Count;
					var i = 0;
					try
					{
						for (; i < count; ++i)
						{
							var reg = prevThrowList[i];

							var (delegat, eventKey) = reg;
							// Registrations that were removed or already fired once are dropped
							// here by simply not being copied back.
							if (!delegat.StillApplies)
								continue;

							m_setGlobalState(eventKey);

							// Re-added before invoking, so a once-only listener is still in the
							// list after firing but reports StillApplies false and is dropped next
							// time.
							lock (m_lock)
							{
								m_list.Add(reg);
							}
							
							delegat.Throw(args);
						}
					}
					finally
					{
						// Registrations after a failing listener are kept for the next Throw.
						lock (m_lock)
						{
							for (++i; i < count; ++i)
								m_list.Add(prevThrowList[i]);
						}
					}
				}
				finally
				{
					// Runs even when a listener throws, so the global state never stays set to a
					// listener's value.
					m_setGlobalState(savedGlobalState);
				}
			}
			finally
			{
				// Cleared last so a failing listener does not leave the event permanently blocked.
				Volatile.Write(ref m_throwInProgress, 0);
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public string DebugDisplay
		{
			get
			{
				var list = m_list;
				if (list == null)
					return "0 listeners  (space optimised)";
				return $"System listener list: {list.Count} x listeners.";
			}
		}
	}

	public class SystemWeakEventRegistration<T> where T : class
	{
		private readonly bool m_doOnce;
		private WeakDelegate<T> m_wdel;
		private Action m_remove;

		/// <summary>
		/// A registration on an event kept elsewhere (a WeakEventStruct): Remove runs _remove.
		/// </summary>
		internal SystemWeakEventRegistration(Action _remove)
		{
			m_remove = _remove;
		}

		internal SystemWeakEventRegistration(WeakDelegate<T> wdel, bool doOnce)
		{
			m_wdel = wdel;
			m_doOnce = doOnce;
		}

		/// <summary>
		/// After a once-only delegate runs, the registration is emptied so later throws skip it.
		/// </summary>
		public void Throw(object[] _args)
		{
			var weakDelegate = m_wdel;
			if (weakDelegate != null)
			{
				weakDelegate.Invoke(_args);

				if (m_doOnce)
					Remove();
			}
		}

		/// <summary>
		/// Safe to call at any time; the entry is dropped on the next Throw.
		/// </summary>
		public void Remove()
		{
			m_wdel = null;
			Action remove = m_remove;
			m_remove = null;
			remove?.Invoke();
		}
		
		public bool StillApplies
		{
			get
			{
				var weakDelegate = m_wdel;
				if (weakDelegate == null)
					return m_remove != null;
				return true;
			}
		}
	}
}
