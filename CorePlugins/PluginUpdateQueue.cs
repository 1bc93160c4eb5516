/*
 * Callers must add items while Unresolved, call Resolve, then call Update; Reset, or Clear which
 * also empties the items, returns the queue to Unresolved. Resolve stores a candidate graph in
 * m_dependencyGraph. Update uses that graph for load order and then makes it the live
 * CorePlugins.PluginDependencyGraph.
 */
namespace CorePlugins;

/// <summary>
/// Holds bundles that replace loaded bundles of the same name, and moves them through Unresolved,
/// Resolving, Resolved and Loaded like <see cref="PluginLoadQueue"/>. Resolving checks that the
/// active set, with each old bundle swapped for its new one, still forms a valid dependency graph;
/// updating unloads each old bundle with its dependents, loads the new bundle, and loads the
/// dependents again.
/// </summary>
internal class PluginUpdateQueue
{
    internal enum eState
    {
        Unresolved,
        Resolving,
        Resolved,
        Loaded
    }

    internal eState State { get; private set; }

    private List<PluginUpdateQueueItem> m_items = new();
    private PluginDependencyGraph m_dependencyGraph = null;

    internal void Add(PluginUpdateQueueItem item)
    {
        if (item is null)
            throw new ArgumentNullException(nameof(item));
        if (State != eState.Unresolved)
            throw new InvalidOperationException("Cannot add to queue unless it is an unresolved state. You can reset the queue to an unresolved state by calling Reset");
        // An item already queued is ignored, so adding it twice leaves one entry.
        if (!m_items.Contains(item))
            m_items.Add(item);
    }

    internal void Clear()
    {
        m_items.Clear();
        // Clearing also drops any resolved graph, so the next Resolve starts fresh.
        Reset();
    }

    internal void Reset()
    {
        State = eState.Unresolved;
        m_dependencyGraph = null;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. On false the queue is back in Unresolved,
    /// so items can be changed and resolved again.
    /// </summary>
    internal Task<bool> Resolve()
    {
        if (State != eState.Unresolved)
            throw new InvalidOperationException("Cannot resolve a queue not in an unresolved state.");

        State = eState.Resolving;

        var oldBundles = m_items.Select(item => item.OldBundle).ToList();
        // Example: with A, B and C active and an item replacing B with B2, the graph is built from
        // A, C and B2.
        var bundles = CorePlugins.ActivePluginBundles.Where(bundle => !oldBundles.Contains(bundle)).ToList();
        bundles.AddRange(m_items.Select(item => item.Bundle));

        try
        {
            var plugins = bundles.SelectMany(b => b.Plugins).ToList();
            PluginDependencyGraph.ResolvePluginDependencies(plugins);

            m_dependencyGraph = new PluginDependencyGraph(plugins);
            m_dependencyGraph.DeterminePluginGraphTopology();
        }
        catch (Exception e)
        {
            // Any exception is logged and treated the same as an invalid graph.
            Log.WriteLine(ILog.eLog.PluginDev, $"Failed resolving plugins for update - {e.Message}");
            m_dependencyGraph = null;
        }

        if (m_dependencyGraph == null || !m_dependencyGraph.IsValidGraph)
        {
            Reset();
            return Task.FromResult(false);
        }

        State = eState.Resolved;
        return Task.FromResult(true);
    }

    internal void Update()
    {
        if (State != eState.Resolved)
            throw new InvalidOperationException("Cannot update queue not in a resolved state. Queue must be resolved first.");

        var unloaded = new List<GMPluginBundle>();
        foreach (var item in m_items)
        {
            // Dependents come from the live graph, not the new one. An old bundle that the live
            // graph does not hold has no dependents to unload.
            var dependents = CorePlugins.PluginDependencyGraph?.Bundles.Contains(item.OldBundle) == true
                ? CorePlugins.PluginDependencyGraph.FindDependentPluginBundles(item.OldBundle, false, false)
                : new List<GMPluginBundle>();

            // Only dependents that were still active are recorded for loading again.
            unloaded.AddRange(dependents.Where(b => CorePlugins.ActivePluginBundles.Contains(b)));
            foreach (var dependent in dependents)
                PluginLoading.UnloadPluginBundle(dependent);

            // Each old bundle is unloaded after its dependents, so nothing is left running against
            // a bundle that is gone.
            PluginLoading.UnloadPluginBundle(item.OldBundle);
        }

        var newBundles = m_items.Select(item => item.Bundle).ToList();
        // The new graph's load order puts dependencies before dependents. The filter keeps only
        // the new bundles and the dependents unloaded above.
        foreach (var bundle in m_dependencyGraph.BundleLoadOrder.Where(b => newBundles.Contains(b) || unloaded.Contains(b)))
        {
            // Bundles already loaded are skipped. A failed load is only logged, and the loop goes
            // on.
            if (bundle.LoadState != GMPluginBundle.eLoadState.Loaded && !PluginLoading.LoadPluginBundle(bundle))
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed loading {bundle.Name} while updating plugins");
        }

        // The new graph is made live and the queue marked Loaded even when some loads failed.
        CorePlugins.PluginDependencyGraph = m_dependencyGraph;
        State = eState.Loaded;
    }
}
