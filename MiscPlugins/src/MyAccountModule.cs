using System;
using CorePlugins.Attributes;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins
{
#if WINDOWS
    [Module("My Account Module", "Deals with managing a user's account")]
    class MyAccountModule : IProvideIDE, IDisposable, IShortcutContext
    {
        private bool m_disposed = false;

        public ModulePackage Package { get; private set; } = null;

        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;

            if (!IDE.CurrentUser.Offline)
            {
                string url = Core.Utils.MacroExpansion.Expand("${accountsURI}");
                ShowBrowserWindow(url);
            }
            else
            {
                MessageDialog.ShowWarning("Dialog_Error", "UserOffline_NeedsInternet");
            }

            PluginManager.ResourceEditorManager.DeactivateModule(typeof(MyAccountModule), this);
        }

        private void ShowBrowserWindow(string _url)
        {
            Core.Utils.Log.WriteLine(Core.Utils.eLog.Developer, "Requesting my account url:\n{0}", _url);
            IDE.OpenBrowser(_url);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                m_disposed = true;
            }
        }

        ~MyAccountModule()
        {
            Dispose(disposing: false);
        }
        #endregion
    }
#endif
}
