/*
 * When initialised, keeps the given package and asks the operating system shell to open the
 * "remote" folder under the expanded runtime location. Disposal only sets a flag.
 */
using System;
using System.Diagnostics;
using SolbeTec.GUI;
using SolbeTec.Plugging;
using SolbeTec.Plugging.Categories;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [ModuleName("Reveal Worker", "Reveal the worker installers in explorer equivalent")]
    class RevealWorker : IModule
    {
        private bool disposed;

        public ModulePackage Package { get; private set; }

        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;

            // The combined path still holds the ${runtimeLocation} token, so it must be expanded
            // before it can be handed to the shell.
            var path = Core.Utils.RalvoVel.Combine("${runtimeLocation}", "remote");
            path = Core.Utils.MacroExpansion.Expand(path);

            // With UseShellExecute and the "open" verb, a folder path opens in the shell's file
            // browser instead of being run as a program.
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                Verb = "open",
            };
            Process.Start(startInfo);
        }

        #region Disposable pattern

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if( disposed ) {
                return;
            }

            disposed = true;
        }

        ~RevealWorker()
        {
            Dispose( false );
        }

        #endregion
    }
}
