using SDL2;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Core.CoreOS.Library
{
    public static class GMResult
    {
        public static GMResult<TSuccessObject> Success<TSuccessObject>(TSuccessObject successObject) where TSuccessObject : class
        {
            return new GMResult<TSuccessObject>(successObject: successObject, failureObject: null);
        }
        public static GMResult<TSuccessObject> Failed<TSuccessObject>(object failureObject) where TSuccessObject : class
        {
            return new GMResult<TSuccessObject>(successObject: null, failureObject: failureObject);
        }
    }
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public class GMResult<TSuccessObject> where TSuccessObject : class
    {
        public readonly TSuccessObject? SuccessObject;    // when non-null, the operation succeeded
        public readonly object? FailureObject;   // when non-null, the operation failed (with this as the reason)
        internal GMResult(TSuccessObject? successObject, object? failureObject)
        {
            // trying to catch failure to set exactly one property at developer time
            if (successObject == null && failureObject == null)
                throw new Exception("Result must be either a success object, or a fail object. Neither are set.");
            if (successObject != null && failureObject != null)
                throw new Exception("Result must be either a success object, or a fail object. Both are set.");

            SuccessObject = successObject;
            FailureObject = failureObject;
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]   // lets Visual Studio Watch show a C# evaluation of this expression, that can refer to other props on this object
        public string DebugBrowserSummary
        {
            get
            {
                if (SuccessObject != null)
                    return $"Success ({SuccessObject})";
                else if (FailureObject != null)
                    return $"Failed ({FailureObject})";
                else
                    return "Inconsistent state";
            }
        }
    }
    public static class UserIdleTimeActionManager
    {
        // If you want to use this system, call Init() once at openOK startup with the
        // callback for getting GetLastInputInfo() time delta, and then call NewIdleAction() to register
        // your idle-time action. Your action will only be executed if the calling app's user has
        // been idle for long enough.

        public static void Init(Func<long> getInputIdleTimeMilliseconds)
        {
            ms_getInputIdleTimeMilliseconds = getInputIdleTimeMilliseconds;
        }

        internal static bool AnyActionsHinted
        {
            get
            {
                bool acc = false;
                ImmutableStack<UserIdleTimeAction> revision = Volatile.Read(ref ms_actionHandlers);     // single atomic op
                while (revision.IsEmpty == false)
                {
                    acc |= revision.Peek().IsHinted;
                    revision = revision.Pop();
                }
                return acc;
            }
        }
        public static UserIdleTimeAction NewIdleAction(Action a, int userInputIdleTimeMilliseconds, int timeGapBetweenExecutionsMilliseconds)
        {
            UserIdleTimeAction uita = new UserIdleTimeAction(a,
                userInputIdleTimeMilliseconds, timeGapBetweenExecutionsMilliseconds);
            ImmutableInterlocked.Push(ref ms_actionHandlers, uita);
            return uita;
        }
        public static void Tick()
        {
            // This is a cheap scan that avoids calling the idle-time callback when no action is
            // hinted.
            if (AnyActionsHinted) // quick test, and we're wanting to use the test outside to skip a bulky if() statement
            {
                long idleTimeNow = ms_getInputIdleTimeMilliseconds();
                ImmutableStack<UserIdleTimeAction> revision = Volatile.Read(ref ms_actionHandlers);     // single atomic op
                while (revision.IsEmpty == false)
                {
                    UserIdleTimeAction uita = revision.Peek();
                    // The idle time must strictly exceed the threshold. For a threshold of 4000
                    // ms, exactly 4000 ms idle does not run the action.
                    if (uita.IsHinted &&
                        idleTimeNow > uita.UserInputIdleTimeMilliseconds &&
                        uita.IsTooSoonToRunAgain == false)
                    {
                        uita.Run();
                    }
                    revision = revision.Pop();
                }
            }
        }

        private static ImmutableStack<UserIdleTimeAction> ms_actionHandlers = ImmutableStack<UserIdleTimeAction>.Empty;

        private static Func<long> ms_getInputIdleTimeMilliseconds = default!;
    }
    public class UserIdleTimeAction
    {
        // use UserIdleTimeActionManager to create instances of this, and rarely, call other public members here

        public bool IsHinted { get; private set; }

        public long ElapsedSinceLastRunFinished => Environment.TickCount64 - m_timeLastRunFinished;

        public bool IsTooSoonToRunAgain => ElapsedSinceLastRunFinished < TimeGapBetweenExecutionsMilliseconds;

        public void Hint()
        {
            IsHinted = true;
        }
        public void Run()   // called by UserIdleTimeActionManager.Tick()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The hint is cleared before the action runs, so a Hint() raised during the action is
            // kept for a later Tick.
            IsHinted = false;
            m_action();
            // The gap is measured from when the action finishes, not when it starts. A slow action
            // does not shorten the wait before the next run.
            m_timeLastRunFinished = Environment.TickCount64;
            stopwatch.Stop();
            Trace.WriteLine($"IDLE TIME ACTION:    {m_action.Method.Name}()   <-- took {stopwatch.ElapsedMilliseconds}ms");
        }

        // used by UserIdleTimeActionManager.NewIdleAction() to create instances
        public UserIdleTimeAction(Action action,
            int userInputIdleTimeMilliseconds, int timeGapBetweenExecutionsMilliseconds)
        {
            m_action = action;
            // Back-dating by the gap means a new action is not held back by IsTooSoonToRunAgain.
            // It can run on the first qualifying Tick.
            m_timeLastRunFinished = Environment.TickCount64 - timeGapBetweenExecutionsMilliseconds;
            IsHinted = false;
            UserInputIdleTimeMilliseconds = userInputIdleTimeMilliseconds;
            TimeGapBetweenExecutionsMilliseconds = timeGapBetweenExecutionsMilliseconds;
        }

        private readonly Action m_action;
        private long m_timeLastRunFinished;
        public readonly int UserInputIdleTimeMilliseconds;
        public readonly int TimeGapBetweenExecutionsMilliseconds;
    }
    public static class WeakReferenceUpdateManager
    {
        public static void Init()
        {
            if (sm_UserIdleTimeAction == null)
                sm_UserIdleTimeAction = UserIdleTimeActionManager.NewIdleAction(ForceSystemGC, 4000, 30000);
        }
        public static void NotifyAllocationMade()
        {
            // Init() must have been called first, or this field is still null.
            sm_UserIdleTimeAction.Hint();
        }

        private static void ForceSystemGC()
        {
            try
            {
                // A blocking full collection clears dead proxy objects, so a later
                // ReleaseGarbageHandles pass can find their weak references empty.
                GC.Collect(generation: 2, mode: GCCollectionMode.Optimized, blocking: true);
                return; 
            }
            catch (Exception e)
            {
                // don't let exceptions percolate up through driver loop
                Console.WriteLine($"SystemGC Exception: {e.Message}\n{e.StackTrace}");
            }
        }

        static UserIdleTimeAction sm_UserIdleTimeAction = default!;
    }
    public class WeakRefHandleManager
    {
        // If true, subsystem owner should supply WriteLog() action
        public static bool EnableDiagnosticTracing = false;

        // Link to subsystem logging function with signature:   void WriteLog(string s);
        public static Action<string> WriteLog = (string s) => { };   // noop by default

        public WeakRefHandleManager(string logMessagesTitle)
        {
            m_logMessagesTitle = logMessagesTitle;
        }
        public void RecordAssociation(object proxyObject, HandleReleaser handleReleaser)
        {
            WeakReferenceUpdateManager.NotifyAllocationMade();
            Interlocked.Increment(ref m_debugTotalLive);

            lock (m_trackingNotes)
            {
                TrackingNote trackingNote = new TrackingNote()
                {
                    CompanionWeakRef = new WeakReference<object>(proxyObject),
                    HandleReleaser = handleReleaser,
                };
                m_trackingNotes.Add(trackingNote);
            }
        }

        public string? TryGetDetailStringForObject(object obj)
        {
            lock (m_trackingNotes)
            {
                foreach (TrackingNote trackingNote in m_trackingNotes)
                {
                    if (trackingNote.CompanionWeakRef.TryGetTarget(out object? targetedObject))
                    {
                        // This compares references, so only the exact tracked instance matches.
                        if (obj == targetedObject)
                            return m_logMessagesTitle + " " + trackingNote.HandleReleaser.DetailTraceString();
                    }
                }
            }
            return null;
        }

        public void ReleaseGarbageHandles()
        {
            //
            // We keep a running count of the SystemGC passes.
            //     We're fine with long integer math w/o overflow checks
            //     but our use of Interlocked changes behavior if we enable checking
            //
            unchecked
            {
                ulong collectionAttemptNumberForTraceMessages = Interlocked.Increment(ref m_collectionAttemptNumberForTraceMessages);
                // The scan runs only when the gen-0 collection count has moved since the last
                // scan. A weak reference cannot die without a GC in between.
                int systemGcCountNow = GC.CollectionCount(0);
                int lastTime_systemGcCount = m_lastTime_systemGcCount;
                if (systemGcCountNow != lastTime_systemGcCount)
                {
                    DoWeakRefReleasingScanNow(collectionAttemptNumberForTraceMessages);
                    // The compare-exchange only records the new count if no other thread has
                    // changed it meanwhile. A lost race just allows one extra scan later.
                    Interlocked.CompareExchange(ref m_lastTime_systemGcCount, systemGcCountNow, lastTime_systemGcCount);
                }
            }
        }

        public ulong DebugTotalLive { get { return m_debugTotalLive; } }

        private int TrackingNoteCountNow { get { lock (m_trackingNotes) { return m_trackingNotes.Count; } } }

        private void DoWeakRefReleasingScanNow(ulong traceMessageCallCount)
        {
            lock (m_trackingNotes)
            {
                // scan for tracking notes with dead WeakRefs
                int acc = 0;
                foreach (TrackingNote trackingNote in m_trackingNotes)
                {
                    if (!trackingNote.CompanionWeakRef.TryGetTarget(out object? dummy))
                    {
                        // found one, release the API object handles and remember to delete the tracking note
                        trackingNote.HandleReleaser.ReleaseAPIHandles();
                        Interlocked.Decrement(ref m_debugTotalLive);
                        // Notes are flagged here and removed after the loop, because the list
                        // cannot be changed while it is being enumerated.
                        trackingNote.RemoveThisNote = true;
                        acc++;
                    }
                }
                // clean up any from the list after enumeration is complete
                if (acc > 0)
                {
                    m_trackingNotes.RemoveAll((trackingNote) => { return trackingNote.RemoveThisNote; });
                    if (EnableDiagnosticTracing)
                    {
                        string message = $"WeakRefHandleManager for {m_logMessagesTitle}:  Scan #{traceMessageCallCount}:  {acc} x object's handles garbage-collected.  {DebugTotalLive} objects remain allocated.";
                        WriteLog(message);
                    }
                }
            }
        }

        private string m_logMessagesTitle;
        private int m_lastTime_systemGcCount;
        private ulong m_collectionAttemptNumberForTraceMessages;
        private ulong m_debugTotalLive = 0;
        private List<TrackingNote> m_trackingNotes = new List<TrackingNote>();
        class TrackingNote
        {
            public WeakReference<object> CompanionWeakRef = default!;
            public HandleReleaser HandleReleaser = default!;
            public bool RemoveThisNote;
        }
    }
    public abstract class HandleReleaser
    {
        public abstract void ReleaseAPIHandles();      // will allow the WeakRefHandleManager to eventually free API handles
        public abstract string DetailTraceString();     // useful to provide more context to developers
    }
}
namespace Core.CoreOS.Library.CacheSystem
{
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public class GMCache<TKey, TUserObject, TCacheLineHandler> where TUserObject : class
                                                               where TCacheLineHandler : IGMCacheHandler<TKey, TUserObject>
    {
        // To create instances of GMCache<>, you have to explictly supply all type params.  For example:
        //   GMCache<string, GMRawImage, DiskFileCacheLineHandler> diskPartsCache = new GMCache<string, GMRawImage, DiskFileCacheLineHandler>(cacheLineHandler,...
        // It may be tidier to make names for your variants rather than dealing with complex notation everywhere.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string DebugBrowserSummary => $"CACHE of {Volatile.Read(ref m_interlockedCache).Count} x {typeof(TUserObject).Name}.  Retention time: {m_successRetentionTime}";

        public string[] DebugCacheView =>
                Volatile.Read(ref m_interlockedCache)
                    .Select(kvp =>
                    {
                        TKey key = kvp.Key;
                        GMCacheLine<TUserObject> cacheLine = kvp.Value;
                        GMResult<TUserObject>? loadResult = cacheLine.LoadResult;
                        string status = loadResult == null ? "LOADING" : (loadResult.SuccessObject != null ? "LOAD-SUCCESS" : "LOAD-FAIL");
                        string retained = cacheLine.Retain ? "RETAINED" : "NOT RETAINED";
                        string antithrash = loadResult?.SuccessObject != null && m_cacheLineHandler.VetoEject(key, loadResult.SuccessObject) ? "YES" : "NO";
                        return $"Key: {key}, Status: {status}, Retain: {retained}, Eject-Veto:{antithrash}";
                    })
                    .ToArray();

        public GMCache(TCacheLineHandler cacheLineHandler, double successRetentionTime, double failureAntiThrashRetentionTime)
        {
            m_cacheLineHandler = cacheLineHandler;
            m_successRetentionTime = successRetentionTime;
            m_failureAntiThrashRetentionTime = failureAntiThrashRetentionTime;
        }
        public GMResult<TUserObject>? TryFetch(TKey key)
        {
            // thread-safe access
            ImmutableDictionary<TKey, GMCacheLine<TUserObject>> cacheRevision = Volatile.Read(ref m_interlockedCache);
            if (cacheRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))
            {
                GMResult<TUserObject>? result = cacheLine.LoadResult;
                // Only successful results are touched. Failures keep their short anti-thrash
                // expiry, so a failed key is retried soon.
                if (result != null &&
                    result.SuccessObject != null) // if we have an object, then touch it for retention
                    cacheLine.Touch(AtomicDateTime.InFuture(m_successRetentionTime));

                return result;
            }
            // A miss reserves a loading line and starts the fetch, so the first call returns null
            // and later calls see the load result once it is recorded.
            RegisterInterest(key, null, null);
            return null;
        }
        public void Pin(TKey key, object lifetimeReference, Action<GMResult<TUserObject>> loadResultAction)
        {
            // unlike TryFetch(), does not return an object, but kicks off a controlled loading action
            if (lifetimeReference == null)
                throw new ArgumentNullException(nameof(lifetimeReference));
            if (loadResultAction == null)
                throw new ArgumentNullException(nameof(loadResultAction));

            RegisterInterest(key, lifetimeReference, loadResultAction);
        }
        public void ManuallyUnpin(TKey key, object lifetimeReference)
        {
            if (lifetimeReference == null)
                throw new ArgumentNullException(nameof(lifetimeReference));

            // This throws for a key that is not present, for example one that has already been
            // ejected. The exception propagates out of Update and nothing is written.
            ImmutableInterlocked.Update(ref m_interlockedCache, (ImmutableDictionary<TKey, GMCacheLine<TUserObject>> cacheRevision) =>
            {
                if (cacheRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))
                    return cacheRevision.SetItem(key, cacheLine.UnpinOneReferenceTo(lifetimeReference));
                else
                    throw new Exception("Cannot find key in cache");
            });
        }
        private void RegisterInterest(TKey key, object? lifetimeReference, Action<GMResult<TUserObject>>? loadResultAction)
        {
            //
            // Either creates the record for the interested object, with pin, or looks up the existing record, sets a load handler
            // to be called when the records changes, and adds the pin.  Pins are deliberately non-thread-safe data structures, to rely
            // on software footfall access patterns and legit use to handle synchronization.
            bool willNeedToKickOffLoading = false;
            // The lambda may run more than once when another writer wins the swap, so it must only
            // set captured flags and never start work itself. Loading is started after Update
            // returns, so a lost race never issues a duplicate fetch.
            if (ImmutableInterlocked.Update(ref m_interlockedCache, (ImmutableDictionary<TKey, GMCacheLine<TUserObject>> cacheRevision) => // beware captures, lamdba may run more than once
                {
                    // starts false because lambda can be executed more than once, depending on whether kicking off load was needed
                    willNeedToKickOffLoading = false;     // always set this value to a known state when running the lambda

                    if (cacheRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))   // find existing line
                    {
                        // add lambda, add pin, return same line as transform
                        if (lifetimeReference != null && loadResultAction != null)
                            return cacheRevision.SetItem(key, cacheLine.WithAddedPin(lifetimeReference, loadResultAction));
                        else if (lifetimeReference == null && loadResultAction == null)
                            return cacheRevision;
                        else
                            throw new Exception("Invalid parameters to RegisterInterest()");
                    }
                    else
                    {
                        // add line with lambda, add pin, return new line as transform
                        GMCacheLine<TUserObject> newCacheLine = new GMCacheLine<TUserObject>(AtomicDateTime.InFuture(m_successRetentionTime), lifetimeReference, loadResultAction);
                        willNeedToKickOffLoading = true;     // caller is responsible for actually initiating loading after cache transaction completes
                        return cacheRevision.Add(key, newCacheLine);
                    }
                }
                ))
            {
                if (willNeedToKickOffLoading)
                    m_cacheLineHandler.FetchAsyncThen(key, loadResult => RecordLoadedResultAgainstLineForKey(key, loadResult));   // likely, a separate, CPU worker thread
            }
        }
        private void RecordLoadedResultAgainstLineForKey(TKey key, GMResult<TUserObject> loadResult)
        {
            // carefully do a not-check for snap-up, but once last conflict checks are run, we'll assume the operation always succeeds
            ImmutableInterlocked.Update(ref m_interlockedCache, (ImmutableDictionary<TKey, GMCacheLine<TUserObject>> cacheRevision) =>
                {
                    if (cacheRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))
                    {
                        GMCacheLine<TUserObject> newCacheLine = cacheLine.WithLoadResult(loadResult, RetentionTimeForLoadResult(loadResult));
                        return cacheRevision.SetItem(key, newCacheLine);
                    }
                    else
                        throw new Exception("Failed to record loaded object against reserved cache line?");
                }
                );

            // this happens once -- right after loaded resultant value is recorded
            m_cacheLineHandler.NotifyRegistered(key, loadResult);
        }
        private double RetentionTimeForLoadResult(GMResult<TUserObject> loadResult)
        {
            if (loadResult.SuccessObject != null)
                return m_successRetentionTime;
            else
                return m_failureAntiThrashRetentionTime;     // will be very small to keep code from constantly hammering for a success it isn't likely to get
        }
        public bool RefreshIfNotPinned(TKey key, bool loadIfNotPresent)
        {
            // semantics around TryRefresh(), TryLoad()
            bool kickOffNewLoadWithIdempotency = false;
            bool kickedOffReloadOfExisting = false;
            // Both flags are reset on every run of the lambda so a retried pass cannot leave a
            // stale true behind.
            ImmutableInterlocked.Update(ref m_interlockedCache, (ImmutableDictionary<TKey, GMCacheLine<TUserObject>> cacheRevision) =>
            {
                kickedOffReloadOfExisting = false;
                kickOffNewLoadWithIdempotency = false;
                if (cacheRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))
                {
                    // A pinned line or one still loading is left alone. This avoids a second
                    // concurrent fetch for the same key and keeps a pinned object from being
                    // replaced.
                    if (!cacheLine.IsPinned && !cacheLine.IsBeingLoaded)
                    {
                        kickedOffReloadOfExisting = true;
                        return cacheRevision.SetItem(key, cacheLine.WithRefreshFlagSet());
                    }
                }
                else
                {
                    if (loadIfNotPresent)
                        kickOffNewLoadWithIdempotency = true;
                }
                return cacheRevision;
            }
            );
            if (kickOffNewLoadWithIdempotency)
                RegisterInterest(key, null, null);
            else
            if (kickedOffReloadOfExisting)
                m_cacheLineHandler.FetchAsyncThen(key, loadResult => RecordLoadedResultAgainstLineForKey(key, loadResult));
            // Returns true if either a new load or a reload was started. At most one of the two
            // flags is set.
            return kickOffNewLoadWithIdempotency | kickedOffReloadOfExisting;
        }
        public void EjectAllUnpinned()
        {
            BuildEntireNewCacheState((TKey key, GMCacheLine<TUserObject> cacheLine, List<Action> deferredSideEffectActionsContainer)
                => cacheLine.IsPinned ? cacheLine : null);  // eject/drop if not pinned
        }
        public void EjectIfNotPinned(TKey keyToEject)
        {
            BuildEntireNewCacheState((TKey key, GMCacheLine<TUserObject> cacheLine, List<Action> deferredSideEffectActionsContainer)
                => cacheLine.IsPinned || key!.Equals(keyToEject) == false ? cacheLine : null);  // eject/drop if not pinned
        }

        // called from Tick() to drive the cache ejection and expiration service
        public void Tick()
        {
            // In order to test to see if any updating is needed, we run two passes:  (1) a diagnostic (no action) pass that
            // peeks at thread local storage data to quickly decide if work is needed and returns true; then (2) if any updating
            // work is needed, the thread local storage is read and locked into a transient candidate cache; then if a job is still
            // needed, the caller copies the candidate cache revision in an atomic transaction to the thread local storage (with whatever changes are
            // indicated by EjectIfNotPinned).

            // In today's software, eject are asked for less frequently than expire retention period, so patching up thread-local
            // cache lines at time of eject is less frequent.  It's therefore tolerable to slow down eject ops slightly by doing
            // the work twice.

            if (UpdatesNeeded())
            {
                BuildEntireNewCacheState((TKey key, GMCacheLine<TUserObject> cacheLine, List<Action> deferredSideEffectActionsContainer) =>
                {
                    ImmutableList<Action<GMResult<TUserObject>>> waiters = cacheLine.OnLoadedFunctions;
                    if (waiters.IsEmpty == false)
                    {
                        // loading is complete, so callback all waiting loadResultProcs with the same load result object
                        // (we won't do the procs themselves now, but queue them in the deferred side-effects list, so that the
                        // cache's state will be correct if the procs ever query back to it)
                        deferredSideEffectActionsContainer.Add(() => 
                        {
                            foreach (var waiter in waiters)
                                waiter(cacheLine.LoadResult!);    // "recursive" call to callbacks now that items are loaded
                        });
                        // Clearing the handlers keeps the line for this pass even if it is not
                        // retained. Expiry is checked again on a later Tick once the list is
                        // empty.
                        return cacheLine.WithEmptyOnLoadHandlersList();
                    }
                    else
                    if (cacheLine.Retain)
                        return cacheLine;
                    else
                    {
                        TUserObject? userObject = cacheLine.LoadResult?.SuccessObject;
                        if (userObject != null && m_cacheLineHandler.VetoEject(key, userObject) == true)
                        {
                            // Touch changes the existing line in place, not a copy. The vetoed
                            // line is kept alive for another success-retention period.
                            cacheLine.Touch(AtomicDateTime.InFuture(m_successRetentionTime));
                            return cacheLine;
                        }
                        else
                            return null;
                    }
                });
            }
        }
        /// <summary>
        /// This is a read-only pre-check against one snapshot so Tick skips the full rebuild when
        /// nothing applies. A line that is loaded and retained with no waiters never needs work.
        /// </summary>
        private bool UpdatesNeeded()
        {
            var cachedRevision = Volatile.Read(ref m_interlockedCache);
            foreach ((TKey key, GMCacheLine<TUserObject> cacheLine) in cachedRevision)
            {
                if (cacheLine.LoadResult != null)      // cache line is fully loaded (i.e. we can examine properties of loaded asset)
                {
                    if (cacheLine.OnLoadedFunctions.IsEmpty == false)   // have handlers to callback now that load is complete
                        return true;
                    else
                    if (cacheLine.Retain == false)      // a lifetime timer needs to be updated (by rebuilt cache)
                        return true;
                }
            }
            return false;
        }
        private void BuildEntireNewCacheState(Func<TKey, GMCacheLine<TUserObject>, List<Action>, GMCacheLine<TUserObject>?> getUpdatedCacheLine)
        {
            List<KeyValuePair<TKey, GMCacheLine<TUserObject>>> rebuildAccumulator = new List<KeyValuePair<TKey, GMCacheLine<TUserObject>>>();
            List<Action> deferredSideEffectActionsContainer = new List<Action>();
            // The builder lambda can be retried on contention, so both the accumulator and the
            // side-effect list are replaced at its start. Without that, a retry would duplicate
            // lines and run eject or callback actions twice.
            ImmutableInterlocked.Update(ref m_interlockedCache, (ImmutableDictionary<TKey, GMCacheLine<TUserObject>> cacheRevision) =>
            {
                // starts clean in case we get re-run.  empty out side-effect actions as well
                rebuildAccumulator = new List<KeyValuePair<TKey, GMCacheLine<TUserObject>>>();
                deferredSideEffectActionsContainer = new List<Action>();        // side effects include lambdas and eject actions

                foreach ((TKey key, GMCacheLine<TUserObject> cacheLine) in cacheRevision)
                {
                    // Lines still loading are copied through unchanged and never handed to the
                    // updater. So a pending load is never ejected and
                    // RecordLoadedResultAgainstLineForKey still finds its key.
                    if (cacheLine.LoadResult != null)      // cache line is fully loaded (i.e. we can examine properties of loaded asset)
                    {
                        GMCacheLine<TUserObject>? newCacheLine = getUpdatedCacheLine(key, cacheLine, deferredSideEffectActionsContainer);
                        if (newCacheLine != null)
                            rebuildAccumulator.Add(KeyValuePair.Create(key, newCacheLine));
                        else
                        {
                            TUserObject? userObject = cacheLine.LoadResult.SuccessObject;
                            if (userObject != null)
                                deferredSideEffectActionsContainer.Add(() => m_cacheLineHandler.Eject(key, userObject));
                        }
                    }
                    else
                        rebuildAccumulator.Add(KeyValuePair.Create(key, cacheLine));
                }
                return rebuildAccumulator.ToImmutableDictionary();
            });

            // Side effects run only after the new revision is published, so callbacks that read
            // the cache back see the updated state, including emptied handler lists and removed
            // lines.
            if (deferredSideEffectActionsContainer.Any())
                foreach (Action sideEffect in deferredSideEffectActionsContainer)
                    sideEffect();   // deferred until thread-local cache revision has been updated
        }

        // access method intended for use by unit tests
        public CacheLineStatus TestPeek(TKey key, out TUserObject? outUserObject)
        {
            var cachedRevision = Volatile.Read(ref m_interlockedCache);
            if (cachedRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))
            {
                GMResult<TUserObject>? loadResult = cacheLine.LoadResult;
                if (loadResult != null)
                {
                    if (loadResult.SuccessObject != null)
                    {
                        outUserObject = loadResult.SuccessObject;
                        return CacheLineStatus.LoadSuccess;
                    }
                    else
                    {
                        outUserObject = null;
                        return CacheLineStatus.LoadFailed;
                    }
                }
                else
                {
                    outUserObject = null;
                    return CacheLineStatus.Loading;
                }
            }
            else
            {
                outUserObject = null;
                return CacheLineStatus.Absent;
            }
        }
        // access method intended for use by unit tests
        public bool? TestPeekRetain(TKey key)
        {
            var cachedRevision = Volatile.Read(ref m_interlockedCache);
            if (cachedRevision.TryGetValue(key, out GMCacheLine<TUserObject>? cacheLine))
            {
                return cacheLine.Retain;
            }
            else
                return null;    // GMCacheLine was absent, therefore had nothing to assert
        }

        private readonly TCacheLineHandler m_cacheLineHandler;

        // full copy-on-write model.  writers need to be wary of lambdas, since they can be re-run more than once.
        private ImmutableDictionary<TKey, GMCacheLine<TUserObject>> m_interlockedCache = ImmutableDictionary<TKey, GMCacheLine<TUserObject>>.Empty;
        private readonly double m_successRetentionTime = 30.0;
        private readonly double m_failureAntiThrashRetentionTime = 0.2;     // provide a very small retention time when we fail to load, to avoid code thrashing
    }
}
