/*
 * Collects plugin bundle items, resolves them into a queue ordered by dependency, then loads them,
 * moving through Unresolved, Resolving, Resolved and Loaded. Items can be added or removed only
 * while Unresolved. Resolve filters the items, builds a dependency graph over them plus the active
 * bundles, and enqueues the unloaded bundles in graph order. Load must follow a successful
 * Resolve: it loads each queued bundle, fails the dependents of any bundle that fails, and on
 * success publishes the graph to CorePlugins. Enumeration, Count and CopyTo read the added items
 * before resolution and the ordered queue after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CorePlugins.CorePlugins;

namespace CorePlugins;

internal class PluginLoadQueue : ICollection<PluginLoadQueueItem>
{
    /// <summary>
    /// States in the order a queue passes through them; FailResolving, FailLoad and Reset each
    /// return the queue to Unresolved.
    /// </summary>
    internal enum eState
    {
        Unresolved,
        Resolving,
        Resolved,
        Loaded
    }

    /// <summary>
    /// Chooses which backing collection the enumerator, Count and CopyTo expose, and gates Add,
    /// Remove, Resolve and Load.
    /// </summary>
    internal eState State { get; private set; }
    /// <summary>
    /// These events are static, so a subscriber hears every queue instance.
    /// </summary>
    internal static event PluginBundleCallback OnBundleLoaded;
    internal static event PluginBundleCallback OnBundleUnloaded;
    internal static event PluginLoadQueueCallback OnFailedResolving;
    internal static event PluginLoadQueueCallback OnResolved;
    internal static event PluginLoadQueueCallback OnFailedLoading;
    internal static event PluginLoadQueueCallback OnLoaded;
    /// <summary>
    /// Holds what callers added, with no duplicates; unlike m_itemQueue, it survives Reset and
    /// failures.
    /// </summary>
    private List<PluginLoadQueueItem> m_itemList = new();
    /// <summary>
    /// Filled only by Resolve, in dependency load order; it can hold fewer items than m_itemList
    /// once filtering and already-loaded bundles are skipped.
    /// </summary>
    private Queue<PluginLoadQueueItem> m_itemQueue = new();
    /// <summary>
    /// Set by Resolve; Load uses it to find the dependents of a failed bundle and, on success,
    /// hands it to CorePlugins.
    /// </summary>
    private PluginDependencyGraph m_dependencyGraph = null;

    public IEnumerator<PluginLoadQueueItem> GetEnumerator()
    {
        switch (State)
        {
            case eState.Unresolved:
            case eState.Resolving:
                return m_itemList.GetEnumerator();
            case eState.Resolved:
            case eState.Loaded:
                return m_itemQueue.GetEnumerator();
            default:
                return m_itemList.GetEnumerator();
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Duplicates, judged by PluginLoadQueueItem equality on the bundle, are ignored without error.
    /// </summary>
    public void Add(PluginLoadQueueItem item)
    {
        if (item is null)
            throw new ArgumentNullException(nameof(item));
        if (State != eState.Unresolved)
            throw new InvalidOperationException("Cannot add to queue unless it is an unresolved state. You can reset the queue to an unresolved state by calling Reset");
        if (!m_itemList.Contains(item))
            m_itemList.Add(item);
    }

    public bool Remove(PluginLoadQueueItem item)
    {
        if (item is null)
            throw new ArgumentNullException(nameof(item));
        if (State != eState.Unresolved)
            throw new InvalidOperationException("Cannot remove from queue unless it is an unresolved state. You can reset the queue to an unresolved state by calling Reset");
        return m_itemList.Remove(item);
    }

    /// <summary>
    /// Works in any state because it also resets to Unresolved and empties the resolved queue.
    /// </summary>
    public void Clear()
    {
        m_itemList.Clear();
        Reset();
    }

    /// <summary>
    /// Checks only the added items, even after resolution when the enumerator yields the queue.
    /// </summary>
    public bool Contains(PluginLoadQueueItem item)
    {
        if (item is null)
            throw new ArgumentNullException(nameof(item));
        return m_itemList.Contains(item);
    }

    /// <summary>
    /// Uses the same source as Count, so the array must have room for Count items from arrayIndex.
    /// </summary>
    public void CopyTo(PluginLoadQueueItem[] array, int arrayIndex)
    {
        if (State == eState.Resolved || State == eState.Loaded)
            m_itemQueue.CopyTo(array, arrayIndex);
        else
            m_itemList.CopyTo(array, arrayIndex);
    }

    public int Count
    {
        get
        {
            switch (State)
            {
                case eState.Unresolved:
                case eState.Resolving:
                    return m_itemList.Count;
                case eState.Resolved:
                case eState.Loaded:
                    return m_itemQueue.Count;
                default:
                    return m_itemList.Count;
            }
        }
    }

    public bool IsReadOnly => false;

    /// <summary>
    /// Keeps m_itemList, so the same items can be resolved again; bundle load states set by an
    /// earlier Resolve are left as they are.
    /// </summary>
    internal void Reset()
    {
        State = eState.Unresolved;
        m_itemQueue.Clear();
    }
    
    internal async Task<bool> Resolve()
    {
        if (State != eState.Unresolved)
        {
            // The failure event fires before the exception, and State drops back to Unresolved.
            FailResolving();
            throw new InvalidOperationException("Cannot resolve a queue not in an unresolved state.");
        }

        State = eState.Resolving;
        
        // Filtering works on a copy, so the caller's added items never change.
        var itemsToResolve = new List<PluginLoadQueueItem>(m_itemList);
        
        // Remove any items where its feature is not enabled - no point loading those and
        // they end up added as dependencies!
        itemsToResolve = DiscardFeatureLockedItems(itemsToResolve);
        // Whenever a filtering step leaves nothing, resolution fails and returns false without
        // touching the queue.
        if (!itemsToResolve.Any())
        {
            FailResolving();
            return false;
        }

        // Discard items that are differing bundles that attempt to load a plugin with the same name - this is not possible, whilst the bundles differ.
        itemsToResolve = DiscardDifferingBundlesWithPluginsOfSameName(itemsToResolve);
        if (!itemsToResolve.Any())
        {
            FailResolving();
            return false;
        }
        
        // Discover if any items within the load queue are duplicate in their names. If so run the Second Pass, if not, its safe to resolve.
        itemsToResolve = await HandleDuplicateItems(itemsToResolve);
        if (!itemsToResolve.Any())
        {
            FailResolving();
            return false;
        }
        
        // Queued bundles come first, then active bundles whose names are not queued, so a queued
        // bundle replaces an active one of the same name. For example, queued A and B with active
        // B and C give A, the queued B, and C.
        var itemBundles = itemsToResolve.Select(item => item.Bundle).ToList();
        
        var allBundles = new List<GMPluginBundle>(itemBundles);
        allBundles.AddRange(CorePlugins.ActivePluginBundles.Where(bundle => !itemBundles.Any(b => b.Name == bundle.Name)));
        
        try
        {
            // Any exception from dependency resolution or topology sorting counts as a failed
            // resolve.
            PluginDependencyGraph.ResolvePluginDependencies(allBundles.SelectMany(b => b.Plugins).ToList());

            m_dependencyGraph = new PluginDependencyGraph(allBundles.SelectMany(b => b.Plugins).ToList());
            m_dependencyGraph.DeterminePluginGraphTopology();
        }
        catch (Exception)
        {
            // Broken in some way - bail!
            FailResolving();
            return false;
        }

        // A graph that is invalid or has no load order also fails resolution.
        if (!m_dependencyGraph.IsValidGraph || m_dependencyGraph.BundleLoadOrder == null)
        {
            FailResolving();
            return false;
        }

        // Not bothered about dependencies that are already loaded. Queue could have already been resolved, or perhaps
        // some new plugins have been discovered since in which case dependencies of those plugins may already happily
        // be loaded.
        foreach (var bundle in m_dependencyGraph.BundleLoadOrder.Where(bundle => bundle.LoadState != GMPluginBundle.eLoadState.Loaded))
        {
            // The load order also includes active bundles; loaded ones are skipped. Each remaining
            // bundle is matched back to its item by reference and marked WaitingToLoad.
            m_itemQueue.Enqueue(itemsToResolve.First(item => item.Bundle == bundle));
            bundle.LoadState = GMPluginBundle.eLoadState.WaitingToLoad;
        }
        
        State = eState.Resolved;
        // Raised after State becomes Resolved, so handlers see the final state.
        OnResolved?.Invoke();
        return true;
    }

    /// <summary>
    /// Raises OnBundleLoaded for a bundle loaded outside a queue.
    /// </summary>
    internal static void BundleLoaded(GMPluginBundle bundle) => OnBundleLoaded?.Invoke(bundle);

    /// <summary>
    /// Listeners are notified before State returns to Unresolved, so they still see the state at
    /// the point of failure.
    /// </summary>
    private void FailResolving()
    {
        OnFailedResolving?.Invoke();
        State = eState.Unresolved;
    }

    /// <summary>
    /// Keeps, in their original order, only the items whose bundle feature flag is enabled.
    /// </summary>
    private List<PluginLoadQueueItem> DiscardFeatureLockedItems(List<PluginLoadQueueItem> items)
    {
        var newItems = new List<PluginLoadQueueItem>();
        foreach (var item in items)
            if (CorePlugins.IsFeatureEnabled(item.Bundle.FeatureFlag))
                newItems.Add(item);

        return newItems;
    }

    /// <summary>
    /// Drops an item when another item with a different bundle name shares a plugin name with it,
    /// then logs a warning. Rivals that have already been discarded are ignored. So if A comes
    /// before B and both contain plugin X, A is dropped and B kept. Items whose bundles share a
    /// name pass through unchanged.
    /// </summary>
    private List<PluginLoadQueueItem> DiscardDifferingBundlesWithPluginsOfSameName(List<PluginLoadQueueItem> items)
    {
        var discardedItems = new List<(PluginLoadQueueItem, PluginLoadQueueItem)>();
        
        foreach (var item in items)
        {
            // Find all bundles with plugins of this name.
            var bundlesWithPluginsOfSameName = new List<PluginLoadQueueItem>();
            foreach (var plugin in item.Bundle.Plugins)
            {
                // A rival is added once per shared plugin name, so the list can hold repeats; only
                // whether any rivals remain matters.
                bundlesWithPluginsOfSameName.AddRange(items.Where(d => d.Bundle.Plugins.Any(p => p.Name == plugin.Name)));
            }

            // This removes one copy of the item itself; the name filter below excludes any other
            // copies.
            bundlesWithPluginsOfSameName.Remove(item);

            bundlesWithPluginsOfSameName.RemoveAll(alreadyRemovedItem => discardedItems.Select(disc => disc.Item1).Contains(alreadyRemovedItem));
            
            var differingBundles = bundlesWithPluginsOfSameName.Where(i => i.Bundle.Name != item.Bundle.Name).ToArray();
            if (differingBundles.Any())
            {
                discardedItems.Add((item, differingBundles.First()));
            }
        }
        
        discardedItems.ForEach(item =>
        {
            Log.WriteLine(ILog.eLog.PluginDev, $"Warning - {item.Item1.Bundle.Name} could not be loaded as it shared a plugin name with {item.Item2.Bundle.Name}");
        });

        return items.Except(discardedItems.Select(item => item.Item1)).ToList();
    }

    /// <summary>
    /// Groups items by bundle name. A group of one passes straight through. Larger groups are
    /// handed to the choice handler one at a time, awaiting each choice, and a null choice drops
    /// that name entirely.
    /// </summary>
    private async Task<List<PluginLoadQueueItem>> HandleDuplicateItems(List<PluginLoadQueueItem> items)
    {
        /*
         * Idea is to detect if any items are duplicates (each item is a bundle) and find instances that have
         * the same GMPluginBundle.Name, group them and if there are duplicates, select one of them.
         */
        
        var selectedItems = new List<PluginLoadQueueItem>();
        
        var itemGroups = items.GroupBy(i => i.Bundle.Name);
        foreach (var itemGroup in itemGroups)
        {
            if (itemGroup.Count() == 1)
            {
                // Its a unique item, add it, no more processing needed for it.
                selectedItems.Add(itemGroup.First());
                continue;
            }
            else
            {
                var selectedBundle = await SelectBundleFromBundlesWithSameName(itemGroup.Select(item => item.Bundle).ToList());
                // The chosen bundle is matched by reference to an item in its group.
                if (selectedBundle != null)
                    selectedItems.Add(itemGroup.First(item => item.Bundle == selectedBundle));
            }
        }
        
        return selectedItems;
    }

    private async Task<GMPluginBundle> SelectBundleFromBundlesWithSameName(List<GMPluginBundle> bundlesWithSameName)
    {
        return await CorePlugins.PluginChoiceHandler.SelectChoiceFromBundlesWithSameName(bundlesWithSameName);
    }
    
    /// <summary>
    /// Loads synchronously in queue order and returns false when any required bundle fails.
    /// </summary>
    internal bool Load()
    {
        if (State != eState.Resolved)
        {
            FailLoad();
            throw new InvalidOperationException(
                "Cannot load queue not in a resolved state. Queue must be resolved first.");
        }

        var failedBundles = new List<GMPluginBundle>();
        
        // Iterates a snapshot of the queue; the queue keeps its contents after a successful load.
        List<PluginLoadQueueItem> copy = new List<PluginLoadQueueItem>(m_itemQueue);
        
        foreach (var item in copy)
        {
            var bundle = item.Bundle;

            // Skips bundles that are already loaded and those marked Failed earlier in this pass
            // because a dependency failed.
            if (bundle.LoadState != GMPluginBundle.eLoadState.Loaded && bundle.LoadState != GMPluginBundle.eLoadState.Failed)
            {
                if (!PluginLoading.LoadPluginBundle(bundle))
                {
                    failedBundles.Add(bundle);
                    // Dependents are marked Failed so they are skipped when the loop reaches them;
                    // the same dependent can be added to failedBundles more than once.
                    var dependents = m_dependencyGraph.FindDependentPluginBundles(bundle, false, true);
                    // Clear dependents from loading.
                    foreach (var dependent in dependents)
                    {
                        dependent.LoadState = GMPluginBundle.eLoadState.Failed;
                        failedBundles.Add(dependent);
                    }

                    continue;
                }

                // Raised only for bundles this call loaded successfully.
                OnBundleLoaded?.Invoke(bundle);
            }
        }
        
        // Only failures of required bundles fail the whole load; optional failures still allow
        // success.
        if (failedBundles.Any(bundle => bundle.IsRequired))
        {
            Log.WriteLine(ILog.eLog.UserLevel, $"The following required assemblies failed to load:");
            
            foreach (var failedBundle in failedBundles.Where(bundle => bundle.IsRequired))
            {
                Log.WriteLine(ILog.eLog.UserLevel, $"\t{failedBundle.Name}");
            }
            
            // Bundles already loaded stay loaded; FailLoad only resets the state and empties the
            // queue.
            FailLoad();
            return false;
        }

        State = eState.Loaded;
        // The published graph covers the queued bundles plus the active bundles used during
        // Resolve.
        CorePlugins.PluginDependencyGraph = m_dependencyGraph;
        OnLoaded?.Invoke();
        return true;
    }

    private void FailLoad()
    {
        OnFailedLoading?.Invoke();
        State = eState.Unresolved;
        m_itemQueue.Clear();
    }
}
