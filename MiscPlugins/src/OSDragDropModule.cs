using CorePlugins.Attributes;
using System;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
#if WINDOWS
    [Module("OS DragDrop Module", "Handles OS drag drop events")]
    class OSDragDropModule : IProvideIDE, IDisposable, IShortcutContext
    {
        private bool m_disposed = false;

        private ModulePackage m_ide = null;
        public ModulePackage Package
        {
            get
            {
                return m_ide;
            }
        }

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            m_ide.WindowManager.AddUnhandledOsDropDelegate(OSDragAndDrop.HandleDroppedProjectFiles);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_ide.WindowManager.RemoveUnhandledOsDropDelegate(OSDragAndDrop.HandleDroppedProjectFiles);
                }

                m_disposed = true;
            }
        }

        ~OSDragDropModule()
        {
            Dispose(disposing: false);
        }
    }
#endif
}
