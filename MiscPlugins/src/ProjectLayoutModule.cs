/*
 * Exposes project layout commands as named plugin functions. Load and save open file dialogs
 * filtered to XML files, start in the My Projects folder, and hand the chosen path to
 * UserPrefs.ProjectLayout; failures or cancellations are only logged. Reset asks for confirmation
 * before closing and resetting the layout. The show-all and close-all window commands act on the
 * current workspace area. The module keeps the package passed to Initialise and exposes it through
 * Package; disposal only records that it happened.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Utils;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User;
using SolbeTec;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Project Layout Management UI", "Handles UI relating to managing the project layout")]
    public class ProjectLayoutModule : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
    {
        #region IModule Implementation
        /// <summary>
        /// Set by Initialise and returned by Package; null until Initialise runs.
        /// </summary>
        private ModulePackage ide;
        public ModulePackage Package
        {
            get { return this.ide; }
        }

        public void Initialise(ModulePackage _ide)
        {
            this.ide = _ide;
        }
        #endregion

        // Functions

        [global::CorePlugins.Attributes.PluginFunction("load_project_layout", "", "Respond to the request to load a project layout")]
        public void LoadLayoutDialog()
        {
            // The machine-level preference wins; a null or empty value falls back to the expanded
            // ${my_projects_directory} macro for the dialog's starting folder.
            string MyProjects = PreferencesManager.Get<string>("machine.General Settings.Paths.IDE.MyProjectsFolder", false);
            if (String.IsNullOrEmpty(MyProjects))
                MyProjects = MacroExpansion.Expand("${my_projects_directory}");

            global::Core.CoreOS.FileAPI.IOpenFileDialog opendialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
            opendialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ProjectLayout"), "*.xml"));
            opendialog.InitialDirectory = MyProjects;
            // The first callback receives the chosen file and the second an error. Only the first
            // touches the layout; the second just writes a log line.
            opendialog.ShowDialog((_filename, _data) =>
            {
                UserPrefs.ProjectLayout.LoadLayoutFile((string)_filename);
            },
            (_error, message, data) =>
            {
                Log.WriteLine(eLog.Default, "No Filename selected for 'Project Layout Load'");
            });
        }

        [global::CorePlugins.Attributes.PluginFunction("save_project_layout", "", "Respond to the request to save a project layout")]
        public void SaveLayoutDialog()
        {
            string MyProjects = PreferencesManager.Get<string>("machine.General Settings.Paths.IDE.MyProjectsFolder", false);
            if (String.IsNullOrEmpty(MyProjects))
                MyProjects = MacroExpansion.Expand("${my_projects_directory}");

            global::Core.CoreOS.FileAPI.ISaveFileDialog savedialog = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
            savedialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ProjectLayout"), "*.xml"));
            savedialog.InitialDirectory = MyProjects;
            savedialog.FileName = null;
            savedialog.ShowDialog(
                delegate(object _filename, object _psdata)
                {
                    // A null or non-string result becomes null here, and the check below rejects
                    // both null and an empty string, so nothing is saved in those cases.
                    string filename = _filename as string;
                    if (!String.IsNullOrEmpty(filename))
                    {
                        UserPrefs.ProjectLayout.SaveAtPath(filename);
                    }
                },
                delegate(global::Core.CoreOS.FileAPI.FileError _error, string message, object data)
                {
                    Log.WriteLine(eLog.Default, "No selection for 'Save As...'");
                });
        }

        [global::CorePlugins.Attributes.PluginFunction("reset_project_layout", "", "Respond to the request to reset the project layout")]
        public void ResetProjectLayout()
        {
            SolbeTec.GUI.Gadgets.ConfirmDialog.ShowDialog("YesNoDialog",
                delegate(SolbeTec.GUI.Gadgets.ConfirmDialog.eResult _result)
                {
                    // Any result other than Yes leaves the layout untouched.
                    if (_result == SolbeTec.GUI.Gadgets.ConfirmDialog.eResult.Yes)
                    {
                        // The current layout is closed through the command system first, and only
                        // then reset.
                        Command.execute("close_project_layout");
                        UserPrefs.ProjectLayout.ResetLayout();
                    }
                }, "Dialog_ResetLayout", "Dialog_ResetLayout_Title", "cloud.General Settings.Confirm Dialogs.ResetProjectLayout", true);
        }

        [global::CorePlugins.Attributes.PluginFunction("bar_windows_show_all", "", "Respond to the request to reset the project layout")]
        public void ShowAllWindows()
        {
            CurrentWorkspaceArea().ShowAllWindows();
        }

        [global::CorePlugins.Attributes.PluginFunction("bar_windows_close_all", "", "Respond to the request to reset the project layout")]
        public void HideAllWindows()
        {
            CurrentWorkspaceArea().CloseAllWindows();
        }

        /// <summary>
        /// Looked up at each call, so the show and close commands follow whichever workspace area
        /// is current at that moment.
        /// </summary>
        private WorkspaceArea CurrentWorkspaceArea() { return SolbeTec.IDE.WindowManager.GetCurrentWorkspaceArea(); }

        #region Iplugin IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only flips the flag; repeated calls, from Dispose or from the finalizer, do nothing
        /// further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        ~ProjectLayoutModule()
        {
            Dispose(false);
        }

        bool disposed = false;

        #endregion // Iplugin IDisposable Members

    }
}
