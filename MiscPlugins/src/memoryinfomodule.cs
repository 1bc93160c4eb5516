/*
 * Reports memory use to the studio console when the module is activated, then deactivates itself
 * straight away. Initialise stores the package, forces a full garbage collection, prints the
 * managed heap total and the process's private bytes, and hands the module back to the resource
 * editor manager. The dispose members only set a flag.
 */
using CorePlugins.Attributes;
using System;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// MemoryInfoModule
    /// 
    /// This module is a helper module that can be invoked through the Command Pallette to view current details about heap and other info to console.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Memory Info", "Dumps the memory in use for the application")]
    public class MemoryInfoModule : IProvideIDE, IDisposable, IShortcutContext
    {
        #region IDisposable Support
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~MemoryInfoModule()
        {
            Dispose(disposing: false);
        }
        #endregion

        public ModulePackage Package { get; private set; }

        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;

            // Collecting, running finalizers, then collecting again also frees objects released by
            // those finalizers, so the heap total counts only live memory.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            long memory_in_use = GC.GetTotalMemory(true);
            // The "#,##0" format groups thousands, so 1234567 prints as 1,234,567.
            SolbeTec.Core.Utils.StudioConsole.WriteLine("Total memory in use: " + memory_in_use.ToString("#,##0") + " bytes");

            var process = System.Diagnostics.Process.GetCurrentProcess();
            SolbeTec.Core.Utils.StudioConsole.WriteLine("    Private memory size: " + process.PrivateMemorySize64.ToString("#,##0") + " bytes");

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }
    }
}
