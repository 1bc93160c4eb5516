using CorePlugins.LoadingErrors;

namespace CorePlugins.ErrorHandling
{
    /// <summary>
    /// Where a host hands back the errors of a failed load, so they join the warnings and errors that
    /// <see cref="PluginWarningHandler"/> lists. An error already listed there is not listed twice.
    /// </summary>
    public class ErrorQueue
    {
        /// <summary>
        /// Whether queued errors are also written to the plugin log.
        /// </summary>
        public bool WriteErrorsToLog { get; set; }

        public void Enqueue(IEnumerable<BaseLoadWarning> errors)
        {
            foreach (var error in errors)
            {
                if (PluginWarningHandler.AllWarningsAndErrors.Contains(error))
                    continue;

                if (WriteErrorsToLog)
                    PluginWarningHandler.AddWarning(error);
                else
                    PluginWarningHandler.AllWarningsAndErrors.Add(error);
            }
        }
    }
}
