using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;

namespace Core.CoreOS.Library.CacheSystem
{
	/// <summary>
	/// Represents the state of a single load in the Cache, regardless of success or failure.
	/// </summary>
	[DebuggerDisplay("{DebugBrowserSummary,nq}")]
	internal class GMCacheLine<TUserObject> where TUserObject : class
	{
		// An object in this list may have been GC-ed - it will not be rooted by the Cache() itself.
		public readonly ImmutableList<WeakReference<object>> LifetimeReferences = ImmutableList<WeakReference<object>>.Empty;

		// The list of actions to execute when the item has been loaded (successfully or unsuccessfully).  This list is reset after loading.
		// The Load... methods that return a result directly will not allocate an item for this list if they find the item already
		// in the cache in a non-loading state (since no callback will ever fire for an item that's present in the cache when injected)
		public readonly ImmutableList<Action<GMResult<TUserObject>>> OnLoadedFunctions = ImmutableList<Action<GMResult<TUserObject>>>.Empty;

		// R/W Properties

		// The earliest time the item can be removed.  Can be extended if the item is used (touched) or extended if a specific TTL is requested.
		// NB: Mutable struct, but not accessed across threads so no interlock required
		private AtomicDateTime MutableEarliestExpiryTime;

		// R/O Properties

		// The result of the load operation - either a success or failure item + some meta data.
		public readonly GMResult<TUserObject> LoadResult;

		// True if the item is awaiting a queued refresh.
		public readonly bool RefreshPending;

		// Constructors
		private GMCacheLine(AtomicDateTime mutableExpires, GMResult<TUserObject> loadResult, bool refreshPending, ImmutableList<WeakReference<object>> lifetimeReferences, ImmutableList<Action<GMResult<TUserObject>>> loadResultWaiters)
		{
			// Every field is copied as given, so a With... method that passes the wrong list or
			// flag silently drops pins or waiters.
			MutableEarliestExpiryTime = mutableExpires;
			LoadResult = loadResult;
			RefreshPending = refreshPending;
			LifetimeReferences = lifetimeReferences;
			OnLoadedFunctions = loadResultWaiters;
		}

		// Constructor for new loads
		public GMCacheLine(AtomicDateTime mutableExpires, object lifetimeReference, Action<GMResult<TUserObject>> loadResultAction)
		{
			MutableEarliestExpiryTime = mutableExpires;
			LoadResult = null;
			// A new line counts as loading both through the null LoadResult and this flag, so
			// Retain keeps it until WithLoadResult clears the flag.
			RefreshPending = true;
			// A null reference or callback gives an empty list rather than a list holding null, so
			// IsPinned stays false and no null action is ever invoked.
			LifetimeReferences = lifetimeReference == null ? ImmutableList<WeakReference<object>>.Empty : ImmutableList<WeakReference<object>>.Empty.Add(new WeakReference<object>(lifetimeReference));
			OnLoadedFunctions = loadResultAction == null ? ImmutableList<Action<GMResult<TUserObject>>>.Empty : ImmutableList<Action<GMResult<TUserObject>>>.Empty.Add(loadResultAction);
		}

		// Logical Properties

		// Indicates if the item is still being loaded (regardless of whether it's pinned).
		public bool IsBeingLoaded => LoadResult == null || RefreshPending;

		// Indicates if the item has at least one reference.  Won't count custom user flags.  Regardless, always check 'IsBeingLoaded' for true.
		public bool IsPinned => LifetimeReferences.Any();

		// The earliest the item can be removed (i.e. if not pinned, loop can select it at any time after 'Expiry' has passed to be removed from the list)
		public AtomicDateTime Expiry => MutableEarliestExpiryTime;

		// The cache calls this on every de-Pinning activity to see if the item can be eligible for discard (the loop can remove it from the list of items at any time)
		public bool Retain {
			get {

				// If we haven't yet been given a result, NEVER remove this item.
				if (LoadResult == null) {
					return true;
				}
				// Same if we're reloading it.
				if (RefreshPending) {
					return true;
				}
				// Retain it if the expiry hasn't passed yet..
				if (DateTime.Now < MutableEarliestExpiryTime.DateTime) {
					// An unexpired line is kept even if its load failed or it has no pins;
					// failures only become discardable once the expiry passes.
					return true;
				}
				// Failure objects can be let go at any time.
				if (LoadResult.FailureObject != null) {
					// Failed loads skip the pin check, so a pinned failure is still discarded
					// after expiry; reaching Touch here would throw, since Touch rejects
					// non-success lines.
					return false;
				}
				// At last, check our remaining reference targets (not object.ReferenceEqual(target,null) - need to access internal weak handle object).
				if (LifetimeReferences.IsEmpty == false) {
					foreach (WeakReference<object> wr in LifetimeReferences) {
						// TryGetTarget is used because a dead weak reference still sits in the
						// list; only a live target counts as a pin.
						if (wr.TryGetTarget(out _)) {	// If even 1 'pin' is held on the item, it's ineligible for removal, regardless of expiry time.
							// A live pin pushes the expiry ten seconds ahead, so the line stays
							// retained for that window even if the pin dies meanwhile.
							Touch(AtomicDateTime.InFuture(10.0));
							return true;
						}
					}
				}
				// Reached with an empty list or with every pin target collected, which makes the
				// line eligible for removal.
				return false;
			}
		}

		// Functionality

		// A user or other interested gorup can reference the item (i.e, only call this on success cases).  Also will extend the TTL, if specified (64-bit copy, no interlock required since it's a simple struct).
		public void Touch(AtomicDateTime earliestExpiryTime)
		{
			// Only touch successful loads.
			if (LoadResult != null && LoadResult.SuccessObject != null) {
				// Set an extended TTL on the item (i.e. while it's still in the list)?
				MutableEarliestExpiryTime = earliestExpiryTime;
			}
			// Don't just no-op this as it can lead to bugs elsewhere if it can happen.
			else {
				// Throws for a line still loading (null result) as well as for a failed one.
				throw new InvalidOperationException("Cannot Touch() cache line unless successfully loaded.");
			}
		}

		// Marks a CacheLine as having finished (successufully or not) 'loading' an item.  Does not set/reset RefreshPending flag.
		public GMCacheLine<TUserObject> WithLoadResult(GMResult<TUserObject> loadResult, double retentionTime)
		{
			// The expiry restarts from now, so retentionTime counts from the moment the load
			// finishes, not from when it was queued.
			return new GMCacheLine<TUserObject>(AtomicDateTime.InFuture(retentionTime), loadResult, false, LifetimeReferences, OnLoadedFunctions);
		}

		public GMCacheLine<TUserObject> WithRefreshFlagSet()
		{
			return new GMCacheLine<TUserObject>(MutableEarliestExpiryTime, LoadResult, true, LifetimeReferences, OnLoadedFunctions);
		}

		// Add a 'pinning' reference so the item will not be discarded, if expired, until all such references have been removed.
		public GMCacheLine<TUserObject> WithAddedPin(object lifetimeReference, Action<GMResult<TUserObject>> onLoaded)
		{
			// A null onLoaded is added as a list entry here, unlike the constructor, and a null
			// pin target still adds a weak reference that never resolves.
			return new GMCacheLine<TUserObject>(MutableEarliestExpiryTime, LoadResult, RefreshPending, LifetimeReferences.Add(new WeakReference<object>(lifetimeReference)), OnLoadedFunctions.Add(onLoaded));
		}

		// Remove a 'pinning' reference so the item will be discarded if somebody needs the cache space
		public GMCacheLine<TUserObject>UnpinOneReferenceTo(object lifetimeReference)
		{
			// Matches by reference identity, and only the first match is removed, so pinning the
			// same object twice needs two unpins.
			var referenceToRemove = LifetimeReferences.Find(wr => wr.TryGetTarget(out object x) && x == lifetimeReference);
			if (referenceToRemove is object) {
				return new GMCacheLine<TUserObject>(MutableEarliestExpiryTime, LoadResult, RefreshPending, LifetimeReferences.Remove(referenceToRemove), OnLoadedFunctions);
			}
			// Also thrown when the pin target has already been collected, because its weak
			// reference can no longer match.
			throw new Exception("Cannot find pin target for item in cache");
		}

		// Allows the update thread to notify callbacks once on the 'nextfreeframe' update thread safely.
		public GMCacheLine<TUserObject> WithEmptyOnLoadHandlersList()
		{
			if (OnLoadedFunctions.IsEmpty == true) {
				// Returning the same instance lets callers skip the swap when there were no
				// waiters.
				return this;
			}
			return new GMCacheLine<TUserObject>(MutableEarliestExpiryTime, LoadResult, RefreshPending, LifetimeReferences, ImmutableList<Action<GMResult<TUserObject>>>.Empty);
		}

		// Debugger Display
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] public string DebugBrowserSummary {
			get {
				string loadstat = "Loading in progress";
				if (LoadResult != null) {
					loadstat = LoadResult.SuccessObject is object ? "Load Success" : "Load Failed";
				}
				return $"{loadstat} | Expires {MutableEarliestExpiryTime.DateTime} | {LifetimeReferences.Count} x pin targets | {OnLoadedFunctions.Count} x load-waiters";
			}
		}
	}
}
