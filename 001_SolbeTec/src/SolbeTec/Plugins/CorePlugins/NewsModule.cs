/*
 * Builds the news window from a named layout when the module starts, and opens a second layout as
 * release notes on demand. The release-notes field is the only state kept between calls. It is set
 * when that window is created and cleared by its close callback, so an open window is reused and a
 * closed one is rebuilt. Initialise must run first, because ShowReleaseNotes reads the
 * ModulePackage it stores.
 */
using SolbeTec.MVC;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("News", "Displays the news page")]
    public class NewsModule : IModule
    {
        private bool m_disposed;
        private ModulePackage m_ide;
        private Window m_rootWindow;
        private Window m_releaseNotesWindow;

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            var root = m_ide.WindowManager.CreateLayout("GamemakerNews");
            m_rootWindow = root[0] as Window;

            if (m_rootWindow != null)
            {
                m_ide.WindowManager.AddWindow(m_rootWindow);
            }
        }

        public void ShowReleaseNotes()
        {
            // If the release-notes window is already open, it is focused and panned to instead of
            // creating a duplicate.
            if (m_releaseNotesWindow != null)
            {
                m_ide.WindowManager.SetFocus(m_releaseNotesWindow, true);
                m_ide.WindowManager.PanToGadget(m_releaseNotesWindow);
                return;
            }

            var root = m_ide.WindowManager.CreateLayout("GamemakerNews_ReleaseNotes");
            m_releaseNotesWindow = root[0] as Window;

            if (m_releaseNotesWindow == null)
            {
                return;
            }

            // Clearing the field on close lets the next ShowReleaseNotes call build the window
            // again.
            m_releaseNotesWindow.OnCloseComplete += () =>
            {
                m_releaseNotesWindow = null;
            };

            m_ide.WindowManager.AddWindow(m_releaseNotesWindow);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the module disposed, and repeat calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed) return;
            m_disposed = true;
        }

        ~NewsModule()
        {
            Dispose(false);
        }
    }
}
