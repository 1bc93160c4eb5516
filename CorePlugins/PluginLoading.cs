/*
 * Loads and unloads plugin bundles through the loader PluginLoaderManager picks for each plugin,
 * keeping CorePlugins.ActivePluginBundles and each bundle's LoadState in step. Loading a bundle is
 * all or nothing: a failing plugin rolls back the ones loaded before it. Unloading with dependents
 * first unloads, through the dependency graph, the bundles that need this one, then prunes them
 * from the graph and reorders it.
 */
using System;
using CorePlugins.LoadingErrors;
using CorePlugins.Loading;

namespace CorePlugins {
    internal static class PluginLoading {

        internal static bool LoadPluginBundle(GMPluginBundle pluginBundle) {

            var eachSucceeded = true;
            var pluginsLoaded = new List<GMPlugin>();

            // Loading stops at the first failure; the failed plugin is not in pluginsLoaded, so
            // only the plugins before it are unloaded.
            foreach (var p in pluginBundle.Plugins) {
                if (LoadPlugin(p))
                    pluginsLoaded.Add(p);
                else {
                    eachSucceeded = false;
                    break;
                }
            }

            if (eachSucceeded) {
                CorePlugins.ActivePluginBundles.Add(pluginBundle);
                pluginBundle.LoadState = GMPluginBundle.eLoadState.Loaded;
            } else {
                foreach(var p in pluginsLoaded) {
                    UnloadPlugin(p);
                }
                pluginBundle.LoadState = GMPluginBundle.eLoadState.Failed;
            }

            return eachSucceeded;
        }

        private static bool LoadPlugin(GMPlugin plugin) {
            var pluginLoader = PluginLoaderManager.RetrievePluginLoader(plugin);

            // A missing loader is recorded as a warning and counts as a failure, whereas
            // UnloadPlugin throws in the same case.
            if (pluginLoader == null) {
                PluginWarningHandler.AddWarning(new NoValidPluginLoaderError() {
                    Metadata = plugin
                });
                return false;
            }

            return pluginLoader.LoadPlugin(plugin);
        }

        /// <summary>
        /// Unloads active bundles that depend on this one, depth first, before this bundle, so
        /// nothing still loaded is left needing an unloaded plugin. FindDependentPluginBundles
        /// throws if the graph is not valid.
        /// </summary>
        internal static void UnloadPluginBundleAndDependents(GMPluginBundle bundle, PluginDependencyGraph dependencyGraph) {
            var dependentPluginBundles = dependencyGraph.FindDependentPluginBundles(bundle);

            foreach(var b in dependentPluginBundles) {
                if (CorePlugins.ActivePluginBundles.Contains(b))
                    UnloadPluginBundleAndDependents(b, dependencyGraph);
            }

            UnloadPluginBundle(bundle);

            // Direct dependents leave the graph whether or not they were active; each recursive
            // call removed the dependents of the bundle it handled.
            dependencyGraph.Plugins.RemoveAll(p => dependentPluginBundles.Contains(p.ParentBundle));            
            dependencyGraph.Plugins.RemoveAll(p => p.ParentBundle == bundle);            
            dependencyGraph.DeterminePluginGraphTopology();
        }

        internal static void UnloadPluginBundle(GMPluginBundle pluginBundle) {
            // An unknown bundle throws, while a known but inactive one returns without change.
            if(!CorePlugins.AllPluginBundles.Contains(pluginBundle))
                throw new Exception("Attempted to unload a bundle that we don't know about");

            if (!CorePlugins.ActivePluginBundles.Contains(pluginBundle))
                return;

            // State and registration change before any plugin unloads, so an exception from a
            // loader leaves the bundle already marked Unloaded.
            pluginBundle.LoadState = GMPluginBundle.eLoadState.Unloaded;
            CorePlugins.ActivePluginBundles.Remove(pluginBundle);

            foreach (var p in pluginBundle.Plugins) {
                UnloadPlugin(p);
            }
        }

        private static void UnloadPlugin(GMPlugin plugin) {
            var pluginLoader = PluginLoaderManager.RetrievePluginLoader(plugin);

            if(pluginLoader == null) {
                throw new Exception("Could not find a plugin loader to unload plugin.");
            }

            pluginLoader.UnloadPlugin(plugin);
        }
    }
}
