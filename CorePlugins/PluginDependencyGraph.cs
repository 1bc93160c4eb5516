/*
 * Builds a dependency graph over plugins whose dependencies are already resolved to plugin
 * objects, computes a load order and checks for cycles. TryFromBundles is the entry point: it
 * resolves each dependency by name and version range, reports unmet ones, then runs
 * DeterminePluginGraphTopology. That method orders plugins dependencies-first and sets
 * IsValidGraph by counting strongly connected components. The visited, ordered and component lists
 * are scratch state for that check. The dependent-search methods walk edges the other way, from a
 * plugin to those needing it, and refuse deep searches on a graph not known to be valid.
 */
using CorePlugins.ErrorHandling;
using CorePlugins.LoadingErrors;
using CorePlugins.LoadingErrors.PluginDependencyWarnings;

namespace CorePlugins {
    public class PluginDependencyGraph {

        /// <summary>
        /// Scratch state for DetermineIfGraphIsValid: visited plugins, plugins in decreasing
        /// depth-first finish order, and the components found; all three are cleared at the start
        /// of each check.
        /// </summary>
        private List<GMPlugin> visitedNodes = new List<GMPlugin>();
        private List<GMPlugin> orderedNodes = new List<GMPlugin>();
        private List<List<GMPlugin>> components = new List<List<GMPlugin>>();

        /// <summary>
        /// UnloadPluginBundleAndDependents removes entries from this list directly and then
        /// recomputes the topology.
        /// </summary>
        internal List<GMPlugin> Plugins { get; }
        /// <summary>
        /// Dependencies-first order set by DeterminePluginGraphTopology, or null when the graph has
        /// a cycle or has not been ordered yet.
        /// </summary>
        internal List<GMPlugin> PluginLoadOrder { get; private set; }

        internal List<GMPluginBundle> Bundles {
            get {
                // Distinct uses the overridden bundle equality, so each bundle is listed once, in
                // the order its first plugin appears.
                return Plugins.Select(p => p.ParentBundle).Distinct().ToList();
            }
        }

        public List<GMPluginBundle>? BundleLoadOrder {
            get {
                var lo = PluginLoadOrder;
                if (lo == null)
                    return null;

                // A bundle takes the place of its earliest plugin in the load order: plugin order
                // C, B, A, with C and A in bundle X and B in bundle Y, gives X then Y.
                return lo.Select(p => p.ParentBundle).Distinct().ToList();
            }
        }


        internal bool IsValidGraph { get; private set; } = false;

        internal PluginDependencyGraph(List<GMPlugin> nodes) {

            // A null dependency would leave a missing node in the graph, so construction requires
            // ResolvePluginDependencies to have run first.
            if (nodes.SelectMany(p => p.Dependencies).Any(d => d.Plugin == null))
                throw new InvalidOperationException("Cannot create a dependency graph before resolving plugin dependencies.");

            Plugins = nodes;
        }

        /// <summary>
        /// Returns the plugins no other plugin depends on, which seed the ordering walk; a plugin
        /// listing itself as a dependency throws here.
        /// </summary>
        private List<GMPlugin> DetermineRootNodes() {
            var possibleRoots = new List<GMPlugin>();
            foreach (var p in Plugins) {
                foreach (var d in p.Dependencies.Select(d => d.Plugin)) {
                    if (p == d)
                        throw new Exception("We have a circular dependency, which should have been found already");

                    if (!possibleRoots.Contains(d))
                        possibleRoots.Add(d);
                }
            }

            return Plugins.Except(possibleRoots).ToList();
        }

        /// <summary>
        /// Returns the plugins that list the given plugin as a dependency, plus their dependents
        /// recursively when topLevelOnly is false. A deep search on a graph not known to be valid
        /// throws, since a cycle would recurse forever; requireValidGraph false lets the
        /// single-level search run during the validity check itself.
        /// </summary>
        internal List<GMPlugin> FindDependentPlugins(GMPlugin plugin, bool topLevelOnly = true, bool requireValidGraph = true) {
            if (plugin == null)
                throw new ArgumentNullException("Given plugin cannot be null");

            if (!IsValidGraph && !topLevelOnly)
                throw new InvalidOperationException("Graph is not valid - searching more than one level may cause an infinite loop");

            //this must be accounted for when searching for plugins to auto-unload as the
            //unloading function handles lists of plugins.
            if (!IsValidGraph && requireValidGraph)
                throw new InvalidOperationException("Graph is not valid");

            if (!Plugins.Contains(plugin))
                throw new ArgumentException("Given plugin is not part of this graph.");

            var matches = new List<GMPlugin>();

            foreach (var p in Plugins) {
                if (plugin == p)
                    continue;

                if (matches.Contains(p))
                    continue;

                if (p.Dependencies.Select(d => d.Plugin).Contains(plugin)) {
                    if (!matches.Contains(p))
                        matches.Add(p);

                    // The recursive call keeps requireValidGraph at its default, which is already
                    // met because a deep search needs a valid graph.
                    if (!topLevelOnly)
                        matches.AddRange(FindDependentPlugins(p, false));
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns the bundles holding a plugin that depends on any plugin in the given bundle,
        /// recursing through their dependents when topLevelOnly is false, under the same validity
        /// checks as FindDependentPlugins.
        /// </summary>
        internal List<GMPluginBundle> FindDependentPluginBundles(GMPluginBundle bundle, bool topLevelOnly = true, bool requireValidGraph = true) {
            if (bundle == null)
                throw new ArgumentNullException("Given plugin cannot be null");

            if (!IsValidGraph && !topLevelOnly)
                throw new InvalidOperationException("Graph is not valid - searching more than one level may cause an infinite loop");

            if (!IsValidGraph && requireValidGraph)
                throw new InvalidOperationException("Graph is not valid");

            if (!Bundles.Contains(bundle))
                throw new ArgumentException("Given bundle is not part of this graph.");


            var bundles = new List<GMPluginBundle>();

            foreach(var b in Bundles) {
                if (bundle == b)
                    continue;

                if (bundles.Contains(b))
                    continue;

                foreach (var p in b.Plugins) {
                    foreach (var d in p.Dependencies) {
                        // ReferenceEquals matches the exact bundle object rather than the
                        // value-based Equals, which also compares LoadState.
                        if (ReferenceEquals(d.Plugin.ParentBundle, bundle)) {
                            bundles.Add(p.ParentBundle);
                            // This break leaves only the current plugin's dependency loop; the
                            // remaining plugins of bundle b are still checked.
                            if (topLevelOnly)
                                break;

                            bundles.AddRange(FindDependentPluginBundles(p.ParentBundle, false));
                            break;
                        }
                    }
                }
            }

            return bundles;
        }
        /// <summary>
        /// Orders plugins by repeatedly taking one that no unplaced plugin depends on, starting
        /// from the roots, then reverses the list so dependencies come first. For A needing B and B
        /// needing C, the root is A, B is queued once A is placed and C once B is placed, giving A,
        /// B, C and, reversed, C, B, A.
        /// </summary>
        internal void DeterminePluginGraphTopology() {
            var L = new List<GMPlugin>();
            var S = DetermineRootNodes();

            while (S.Count() > 0) {
                var n = S.First();
                S.Remove(n);

                L.Add(n);

                // A dependency is queued only when no plugin still outside L depends on it, so
                // with A and B both needing D, D waits until both are placed.
                foreach (var m in n.Dependencies.Select(d => d.Plugin)) {
                    var contains = true;
                    foreach (var n2 in Plugins) {
                        if (L.Contains(n2))
                            continue;

                        if (n2.Dependencies.Select(d => d.Plugin).Contains(m))
                            contains = false;
                    }

                    if (contains)
                        S.Add(m);
                }
            }

            L.Reverse();

            // Validity is checked separately because a cycle leaves its plugins out of L instead
            // of stopping the walk; an invalid graph gets a null load order.
            IsValidGraph = DetermineIfGraphIsValid(Plugins);
            PluginLoadOrder = IsValidGraph ? L : null;
        }
        /// <summary>
        /// Counts strongly connected components in the Kosaraju manner: a depth-first pass over
        /// dependency edges, then a pass over dependent edges in decreasing finish order. The graph
        /// counts as acyclic only when each plugin forms its own component; if A and B depend on
        /// each other, both land in one component, and 1 differs from 2. Any unresolved dependency
        /// returns false at once.
        /// </summary>
        private bool DetermineIfGraphIsValid(List<GMPlugin> nodes) {
            visitedNodes.Clear();
            orderedNodes.Clear();
            components.Clear();

            foreach (var n in nodes) {
                if (n.Dependencies.Select(d => d.Plugin).Where(p => p == null).Any())
                    return false;
            }

            foreach (var n in nodes) {
                Visit(n);
            }


            foreach (var n in orderedNodes)
                Assign(n, n);

            return components.Count == nodes.Count;
        }

        private void Visit(GMPlugin node) {
            if (visitedNodes.Contains(node))
                return;

            visitedNodes.Add(node);

            foreach (var m in node.Dependencies.Select(d => d.Plugin)) {
                if (!visitedNodes.Contains(m))
                    Visit(m);
            }

            // Prepending once all dependencies are visited yields decreasing finish order, which
            // the Assign pass relies on.
            orderedNodes = orderedNodes.Prepend(node).ToList();
        }

        /// <summary>
        /// Adds node, and every plugin reached backwards through direct dependents that is not yet
        /// in a component, to the component of root; a node already placed stops the walk.
        /// </summary>
        private void Assign(GMPlugin node, GMPlugin root) {
            var found = false;
            foreach (var c in components) {
                if (c.Contains(node)) {
                    found = true;
                    break;
                }
            }

            var component = new List<GMPlugin>();
            foreach (var c in components) {
                if (c.Contains(root)) {
                    component = c;
                    break;
                }
            }

            // The root's list is registered the first time the root is assigned, so each call from
            // the outer loop adds at most one component.
            if (!components.Contains(component))
                components.Add(component);

            if (!found) {
                component.Add(node);

                // requireValidGraph is false because IsValidGraph is still being worked out, and a
                // single-level search cannot loop.
                foreach (var d in FindDependentPlugins(node, true, false)) {
                    Assign(d, root);
                }
            }
        }

        /// <summary>
        /// Resolves the dependencies between the plugins of the given bundles and orders the
        /// bundles for loading. Fails with a <see cref="PluginDependencyNotFoundError"/> for each
        /// dependency no plugin meets, or with no errors when the dependencies form a cycle.
        /// </summary>
        public static Result<PluginDependencyGraph, IReadOnlyList<BaseLoadWarning>> TryFromBundles(IEnumerable<GMPluginBundle> bundles) {
            // Plugins from all bundles share one pool, so a dependency can be met by a plugin in
            // any of the given bundles; an empty pool makes ResolvePluginDependencies throw.
            var plugins = bundles.SelectMany(b => b.Plugins).ToList();
            ResolvePluginDependencies(plugins);

            var missing = plugins.SelectMany(p => p.Dependencies.Where(d => d.Plugin == null)
                .Select(d => (BaseLoadWarning)new PluginDependencyNotFoundError { DependentPlugin = p, PluginDependency = d })).ToList();
            if (missing.Any())
                return Result<PluginDependencyGraph, IReadOnlyList<BaseLoadWarning>>.Failure(missing);

            var graph = new PluginDependencyGraph(plugins);
            graph.DeterminePluginGraphTopology();
            if (!graph.IsValidGraph)
                return Result<PluginDependencyGraph, IReadOnlyList<BaseLoadWarning>>.Failure(new List<BaseLoadWarning>());

            return Result<PluginDependencyGraph, IReadOnlyList<BaseLoadWarning>>.Success(graph);
        }

        /// <summary>
        /// Sets each dependency's Plugin to the first plugin in list order whose name matches and
        /// whose version lies at or above MinVersion and, if given, at or below MaxVersion, or to
        /// null when none does. When two bundles offer a matching plugin, the one listed earlier
        /// wins.
        /// </summary>
        internal static void ResolvePluginDependencies(List<GMPlugin> plugins) {
            if (plugins == null || plugins.Count == 0)
                throw new InvalidOperationException("There are no plugins to resolve");

            foreach (var newP in plugins) {
                foreach (var dep in newP.Dependencies) {
                    var validPlugins = plugins.Where(p => p.Name == dep.Name).ToList();
                    validPlugins = validPlugins.Where(p => p.Version >= dep.MinVersion).ToList();
                    if (dep.MaxVersion != null)
                        validPlugins = validPlugins.Where(p => p.Version <= dep.MaxVersion).ToList();

                    if (!validPlugins.Any()) {
                        dep.Plugin = null;
                    } else if (validPlugins.Count() > 1) {
                        dep.Plugin = validPlugins.First();
                    } else {
                        dep.Plugin = validPlugins.First();
                    }
                }
            }
        }
    }
}
