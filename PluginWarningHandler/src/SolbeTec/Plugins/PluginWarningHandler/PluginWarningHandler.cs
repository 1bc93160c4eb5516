/*
 * Collects load warnings in one shared static list; callers add through AddWarning and read
 * filtered copies split by IsError.
 */
using System.Collections.Generic;
using System.Linq;
using PluginWarningHandler;

namespace SolbeTec.Plugins.PluginWarningHandler
{
    public static class PluginWarningHandler
    {
        //record all load warnings and errors
        public static List<BaseLoadWarning> AllWarningsAndErrors { get; } = new();

        /// <summary>
        /// Each read builds a new list, so changes to it don't reach the shared record.
        /// </summary>
        public static List<BaseLoadWarning> Warnings => AllWarningsAndErrors.Where(w => !w.IsError).ToList();
        public static List<BaseLoadWarning> Errors => AllWarningsAndErrors.Where(w => w.IsError).ToList();

        public static void AddWarning(BaseLoadWarning warning)
        {
            AllWarningsAndErrors.Add(warning);
        }
    }
}
