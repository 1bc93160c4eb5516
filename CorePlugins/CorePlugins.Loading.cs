using CorePlugins.ErrorHandling;
using CorePlugins.LoadingErrors;

namespace CorePlugins
{
    public static partial class CorePlugins
    {
        /// <summary>
        /// Collects the errors a host hands back after a failed load.
        /// </summary>
        public static ErrorQueue ErrorQueue { get; } = new ErrorQueue();

        /// <summary>
        /// Loads one bundle whose dependencies are already loaded (the host walks a load order from
        /// <see cref="PluginDependencyGraph.TryFromBundles"/>). A bundle already loaded succeeds at
        /// once. On failure the result holds the errors recorded while loading it; with throwErrors
        /// an exception from a loader is passed on instead of ending as a failed result.
        /// </summary>
        public static Result<None, IReadOnlyList<BaseLoadWarning>> LoadPluginBundle(GMPluginBundle bundle, bool throwErrors)
        {
            if (bundle == null)
                throw new ArgumentNullException(nameof(bundle));

            if (bundle.IsLoaded)
                return Result<None, IReadOnlyList<BaseLoadWarning>>.Success(new None());

            int firstNewWarning = PluginWarningHandler.AllWarningsAndErrors.Count;
            bool loaded;
            try
            {
                loaded = PluginLoading.LoadPluginBundle(bundle);
            }
            catch (Exception e) when (!throwErrors)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed loading plugin bundle {bundle.Name} - {e.Message}");
                bundle.LoadState = GMPluginBundle.eLoadState.Failed;
                loaded = false;
            }

            if (!loaded)
            {
                var errors = PluginWarningHandler.AllWarningsAndErrors.Skip(firstNewWarning).Where(w => w.IsError).ToList();
                return Result<None, IReadOnlyList<BaseLoadWarning>>.Failure(errors);
            }

            PluginLoadQueue.BundleLoaded(bundle);
            // As a queue's load publishes its graph: a feature-flag unload walks the loaded bundles' graph.
            PluginDependencyGraph = PluginDependencyGraph.TryFromBundles(ActivePluginBundles).Match(graph => graph, errors => PluginDependencyGraph);
            return Result<None, IReadOnlyList<BaseLoadWarning>>.Success(new None());
        }
    }
}
