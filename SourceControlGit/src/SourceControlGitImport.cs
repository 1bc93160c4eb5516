/*
 * Shows an import dialog built from the "SourceControlGitImport" layout, with one text box for a
 * repository URL. Initialise stores the module package, which the Package property returns, builds
 * the window, wires the OK and Cancel buttons and caches the URL box. OK runs the import through a
 * SourceControlAction, ends it, closes the window and deactivates the module through the resource
 * editor manager. Cancel does the same close and deactivation without importing.
 */
using System;
using System.Collections.Generic;
using LibGit2Sharp;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SourceControlGit
{
    [ModuleName("GIT Import", "Imports a GIT repository")]
    public class SourceControlGitImport : IProvideIDE, IDisposable
    {
        #region Members
        //=========================================================================
        // Members
        //=========================================================================

        ModulePackage m_ide;
        /// <summary>
        /// Remains null until Initialise creates the dialog.
        /// </summary>
        Window m_window;

        /// <summary>
        /// The only input. Its text is passed unchanged to the import when OK is clicked.
        /// </summary>
        TextBox m_url;

        #endregion

        #region Destructor/Destroy
        //=========================================================================
        // Destructor/Destroy
        //=========================================================================

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guards against running the dispose logic twice. Nothing besides the flag is released.
        /// </summary>
        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            disposed = true;
        }

        /// <summary>
        /// Calls Dispose(false) only when Dispose() was not called first.
        /// </summary>
        ~SourceControlGitImport()
        {
            Dispose(false);
        }
        #endregion

        #region Implement: IModule
        //=========================================================================
        // Implement: IModule
        //=========================================================================

        public ModulePackage Package
        {
            // Returns null until Initialise has stored the package.
            get { return m_ide; }
        }

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            // Create window containing dialog
            //
            List<IGadget> winset = m_ide.WindowManager.CreateLayout("SourceControlGitImport");
            // The first gadget of the layout is used as the dialog window.
            m_window = winset[0] as Window;

            // Link up button clicks with functions to handle the click
            //
            m_window.FindGadget<Button>("ok_button", true).OnButtonClick += Ok_OnClick;
            m_window.FindGadget<Button>("cancel_button", true).OnButtonClick += Cancel_OnClick;

            m_url = m_window.FindGadget<TextBox>("url_text", true);

            // Add window to manager
            m_ide.WindowManager.AddWindow(m_window, false, false, -1);
            m_ide.WindowManager.SetFocus(m_window, true);
        }

        private void Ok_OnClick()
        {
            // Unlike the clone dialog, this action is built with a second argument of null.
            var action = new SourceControlAction("Git:ImportProject", null);
            action.ImportProject(m_url.Text);
            // Ends the action with false once ImportProject returns.
            action.End(false);

            m_window.Close(eWindowCloseReason.Cancel);
            // Deactivates through the resource editor manager rather than through
            // PluginManager.DeactivatePlugin.
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitImport), this);
        }

        private void Cancel_OnClick()
        {
            m_window.Close(eWindowCloseReason.Cancel);
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitImport), this);
        }

        [Function("close_sourcecontrolgit_import", "close_project_layout", "Close Source Control (Git) Import", "function")]
        public void OnProjectClose()
        {
            // The null check keeps a project close from failing when the dialog was never created.
            if (m_window != null)
            {
                m_window.Close(eWindowCloseReason.Cancel);
            }
        }

        #endregion

        public SourceControlGitImport()
        {
        }
    }
}
