/*
 * Holds a list of delegates whose targets are kept only weakly, and invokes them in list order
 * with one argument array. The list is a ReadOnlyCollection that writers replace by reference
 * through GMInterlocked helpers or direct assignment, and a null list means there are no
 * listeners. A throw reads the list once and walks that snapshot. Before each call it checks the
 * live list, so a listener removed meanwhile is skipped. Afterwards it prunes dead and used-up
 * once-only listeners from the current list.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SolbeTec.Core.Utils;
#nullable enable

/// <summary>
/// Make like a normal event (e.g. MyEvent += MyMethodOrLambda; MyEvent(sender, args)) but target is weakly stored.
/// </summary>
/// <typeparam name="T">Type of the delegate (cannot be known, but must be a kind of delegate, can't be anything else.</typeparam>
[DebuggerStepThrough]
[DebuggerDisplay("{" + nameof(WeakEventDebugDisplay) + "}")]
public sealed class WeakEvent<T> where T : class
{
	[DebuggerBrowsable( DebuggerBrowsableState.Never )]
	public bool HasNoListeners => !HasListeners;

	/// <summary>
	/// Reads only whether the field holds a list, without counting entries.
	/// </summary>
	public bool HasListeners => m_listeners != null;

    public void DoEveryTime(T _delegate) => GMInterlocked.InsertAtEnd(
        ref m_listeners,
        new Listener(_delegate, callOnceOnly: false)
    );

    public void DoOnce(T _delegate) => GMInterlocked.InsertAtEnd(
        ref m_listeners,
        new Listener(_delegate, callOnceOnly: true)
    );

    public void DoFirst(T _delegate) => GMInterlocked.InsertAtStart(
        ref m_listeners,
        new Listener(_delegate, callOnceOnly: false)
    );

    /// <summary>
    /// A throw already running keeps its snapshot, but HasNotBeenRemoved then sees null and skips
    /// every remaining listener.
    /// </summary>
    public void ClearListeners() => m_listeners = null;

    public void Remove(T _delegate)
    {
        if (_delegate is Delegate delegateToRemove)
        {
            GMInterlocked.RemoveWhere(ref m_listeners, listener => DelegateMatches(delegateToRemove, listener.WeakDel));
        }
    }

    /// <summary>
    /// Called from inside a listener: removes that listener from this event.
    /// </summary>
    public void RemoveThis()
    {
        // Nothing is removed when WeakDelegate<T>.ms_current or the delegate it yields is null.
        T? current = WeakDelegate<T>.ms_current?.GetDelegate();
        if (current != null)
            Remove(current);
    }

    public void RemoveTarget(object? _target)
    {
        if (_target is not null)
        {
            GMInterlocked.RemoveWhere(ref m_listeners, listener => _target == listener.WeakDel.Reference?.Target);
        }
    }

    /// <remarks>I'm told (by R# inspection) that comparing .Target value directly else using reference.TryGetTarget dramatically speeds this up.</remarks>
    private static bool DelegateMatches(Delegate d, WeakDelegate<T> w)
    {
        // The method handle is compared first as the cheapest reject. A null Target on one side
        // and a null Reference on the other mark a static method. The targets are then compared by
        // reference.
        if (!d.Method.MethodHandle.Equals(w.Method.MethodHandle)) return false;
        if (d.Target is null && w.Reference is null) return true; // Both are static
        if ((d.Target is null) != (w.Reference is null)) return false; // One is static
        return d.Target == w.Reference!.Target;
    }

    public object? Throw(params object?[] _args) => ThrowImplementation(NeverInterrupt, _args);

    public object? ThrowInterrupt(Func<object?, bool> interruptDecision, params object?[] _args) => ThrowImplementation(interruptDecision, _args);

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private object? ThrowImplementation(Func<object?, bool> interruptDecision, params object?[] _args)
    {
        // Snapshot: listeners added or removed during the loop do not change which entries are
        // visited.
        ReadOnlyCollection<Listener>? @throw = m_listeners;

        object? retVal = null;
        if (@throw is not null)
        {
            //Obtain the list
            int count = @throw.Count;

            bool removeFromList = false;

            for (int i = 0; i < count; i++)
            {
                Listener myDelegateWithMetaData = @throw[i];
                // Dead entries are not called but mark the list for pruning.
                if (!myDelegateWithMetaData.WeakDel.IsAlive)
                {
                    removeFromList = true;
                    continue;
                }

                if (myDelegateWithMetaData.CallOnceFlag is not null)
                {
                    // Delegate is flagged call-once-only.
                    removeFromList = true;
                    // Exchange writes 1 and returns the old value, so only one caller ever sees 0.
                    // For example, if two throws race, the first gets 0 and invokes while the
                    // second gets 1 and skips.
                    if (Interlocked.Exchange(ref myDelegateWithMetaData.CallOnceFlag.Called, 1) == 1)
                    {
                        continue; // Next!
                    }
                }

                // Delegate is good to call.
                WeakDelegate<T> weakDelegateToInvoke = myDelegateWithMetaData.WeakDel;

                // A listener removed by an earlier handler in this same loop makes the live list
                // differ from the snapshot, so it is looked up there and skipped if absent.
                if (HasNotBeenRemoved(weakDelegateToInvoke, @throw))
                {
                    // retVal holds the result of the last listener actually invoked; skipped
                    // listeners leave the previous value, which interruptDecision then tests
                    // again.
                    retVal = weakDelegateToInvoke.Invoke(_args);
                }

                if (interruptDecision(retVal)) break; // Stop!
            }

            // Pruning filters the current list, not the snapshot, so listeners added during the
            // throw survive unless they are also used up or dead.
            if (removeFromList)
            {
                //Remove the event handlers that no longer exist
                GMInterlocked.RemoveWhere(ref m_listeners,
                    listener => 
                        (listener.CallOnceFlag is not null && listener.CallOnceFlag.Called == 1) // Used up this list item
                        || !listener.WeakDel.IsAlive // or the target is gone
                );
            }
        }

        return retVal;
    }

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private bool HasNotBeenRemoved(WeakDelegate<T> del, ReadOnlyCollection<Listener> historicListInstanceBeingThrown)
	{
		// An unchanged reference means nothing was removed since the snapshot, which avoids the
		// scan.
		if (ReferenceEquals(historicListInstanceBeingThrown, m_listeners)) return true;

		if (m_listeners is null) return false;

		// WeakDel is matched by reference, so the same delegate added again under a new Listener
		// does not count as this one.
		return m_listeners.Any(listener => ReferenceEquals(listener.WeakDel, del));
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public string WeakEventDebugDisplay
	{
		get
		{
			ReadOnlyCollection<Listener>? listeners = m_listeners;
			if (listeners is null) return "0 listeners";

			if (listeners.Count() == 1) return "Sole listener: " + listeners.First().ListenerDebugDisplay;

			return $"{listeners.Count()} listeners";
		}
	}

	/// <summary>
	/// += and -= like a normal event; a field that is still null gets its event on the first +=.
	/// </summary>
	public static WeakEvent<T> operator +(WeakEvent<T>? _e, T _delegate)
	{
		// Lets `field += handler` work on a null field by creating the event; the operator
		// therefore never returns null.
		_e ??= new WeakEvent<T>();
		_e.DoEveryTime(_delegate);
		return _e;
	}

	public static WeakEvent<T>? operator -(WeakEvent<T>? _e, T _delegate)
	{
		// A null event stays null and nothing is removed.
		_e?.Remove(_delegate);
		return _e;
	}

	private static bool NeverInterrupt(object? o) => false; 

	public void TemporarilyDisableAndDo(Action a)
	{
		// While a() runs, any throw sees no listeners.
		ReadOnlyCollection<Listener>? oldListeners = Interlocked.Exchange(ref m_listeners, null);
		try
		{
			a();
		}
		finally
		{
			// The saved list is put back even if listeners were added meanwhile; those additions
			// are discarded. The exception thrown from finally replaces any exception a() threw.
			if (Interlocked.Exchange(ref m_listeners, oldListeners) is not null)
			{
				throw new Exception("Event list was added while disabled.");
			}
		}
	}

	/// <summary>
	/// Every writer replaces the whole reference, which is what lets a throw walk a snapshot.
	/// </summary>
	private ReadOnlyCollection<Listener>? m_listeners;

	[DebuggerDisplay("{" + nameof(ListenerDebugDisplay) + "}")]
	private struct Listener
	{
		public readonly WeakDelegate<T> WeakDel;
		/// <summary>
		/// A shared class instance, so Called is seen by every copy of this struct across list
		/// versions; a value field would be copied.
		/// </summary>
		public readonly DoOnceOnlyStickyFlag? CallOnceFlag;

		public Listener(T delegat, bool callOnceOnly)
		{
			WeakDel = new WeakDelegate<T>(delegat);
			CallOnceFlag = callOnceOnly ? new DoOnceOnlyStickyFlag() : null;
		}

		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		public string ListenerDebugDisplay
		{
			get
			{
				string whatFlag = "DoEveryTime";
				if (CallOnceFlag is not null)
				{
					whatFlag = CallOnceFlag.Called == 0 ? "DoOnce (pending)" : "DoOnce (called)";
				}
				return whatFlag + ": " + WeakDel.WeakDelegateDebugDisplay;
			}
		}
	}
	
	private class DoOnceOnlyStickyFlag
	{
		/// <summary>
		/// 0 means pending and 1 means called; it is set only through Interlocked.Exchange.
		/// </summary>
		public int Called;
	}
}
