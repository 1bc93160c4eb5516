/*
 * Collects plugin load warnings and errors in one static list, logging each as it is added;
 * Warnings and Errors filter that list by IsError.
 */
using System.Collections.Generic;
using System.Linq;
using CorePlugins.LoadingErrors;

namespace CorePlugins
{
    public static class PluginWarningHandler
    {
        public static List<BaseLoadWarning> AllWarningsAndErrors { get; } = new();

        /// <summary>
        /// Each read builds a new list, so adding to the result doesn't change the stored
        /// collection.
        /// </summary>
        public static List<BaseLoadWarning> Warnings => AllWarningsAndErrors.Where(w => !w.IsError).ToList();
        public static List<BaseLoadWarning> Errors => AllWarningsAndErrors.Where(w => w.IsError).ToList();

        public static void AddWarning(BaseLoadWarning warning)
        {
            const ILog.eLog logLevel = ILog.eLog.PluginDev;

            Log.WriteLine(logLevel, GetLogString(warning), warning.ErrorArgs);
            AllWarningsAndErrors.Add(warning);
        }

        private static string GetLogString(BaseLoadWarning warning)
        {
            // Warnings and errors share one log format, differing only in this word.
            string prefix = warning.IsError ? "error" : "warning";
            return $"Plugin {prefix} {warning.ErrorCode}: {warning.ErrorMessage}";
        }
    }
}
