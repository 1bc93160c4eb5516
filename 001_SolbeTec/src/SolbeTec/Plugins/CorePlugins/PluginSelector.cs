/*
 * Runs a plugin manager window that lists every available plugin with a checkbox, its DLL name and
 * its description, and saves the user's choices when the window closes. Initialise opens the
 * window unless one is already open, in which case the new instance deactivates itself at once.
 * When the window closes, SaveOptions writes each checkbox back to its plugin and rebuilds the
 * numbered preference list of inactive plugin paths. It then deactivates this module and restarts
 * the application if the restart button closed the window.
 */
#region Using Statements

using System;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core.Utils;

using SolbeTec.Core.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils.Preferences;

#endregion

using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("Plugin Manager", "Allows you to manage your plugins")]
    public class PluginSelector : IModule, IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance. OpenWindow sets it and SaveOptions clears it,
        /// and while it is set Initialise turns away new instances, so only one manager window is
        /// open at a time.
        /// </summary>
        private static bool ms_AlreadyActive = false;
        private ModulePackage m_ide;
        public ModulePackage Package { get { return m_ide; } }

        const int SplashWidth = 640;
        const int SplashHeight = 200;
        IWindowInterface m_WindowManager;
        Window m_pluginManagerWindow = null;
        /// <summary>
        /// Holds one entry per available plugin in dictionary order. This includes required
        /// plugins, whose box is never placed in the grid, so SaveOptions still writes back their
        /// unchanged state.
        /// </summary>
        CheckBox[] check_boxes;
        /// <summary>
        /// Only RestartSelected sets this. SaveOptions reads it after the window has closed.
        /// </summary>
        bool m_DoRestart = false;

        #region IDisposable Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }
        #endregion

        ~PluginSelector()
        {
            Dispose(false);
        }

        private void OpenWindow()
        {
            ms_AlreadyActive = true;
            // The layout's first gadget is taken to be the window. Every other gadget is reached
            // through it with FindGadget.
            List<IGadget> LayoutOut = m_ide.WindowManager.CreateLayout("plugin_manager");
            m_pluginManagerWindow = LayoutOut[0] as Window;
            m_ide.WindowManager.AddWindow(m_pluginManagerWindow, false, false);
            Grid grid = m_pluginManagerWindow.FindGadget<Grid>("plugin_grid");
            m_pluginManagerWindow.FindGadget<Button>("restart_button").OnButtonClick += RestartSelected;
     
            Dictionary<string, PluginDetails> dictionary = IDE.AvailablePlugins();
            // This plugin count sets the number of grid rows, the grid height and the size of
            // check_boxes.
            int i = dictionary.Count;
            // Inserts count minus one rows at index 0. With four plugins, three rows are inserted.
            for (int x = 0; x < (i - 1); x++)
            {
                grid.InsertRow(0, new GridLayout());
            }

            // Each plugin gets a fixed 30 units of height, so four plugins give a grid 120 high.
            grid.MaxHeight = new GUIAlignmentInput((float)(i * 30), eGUIAlignmentMode.Fixed, false);
            grid.Height = new GUIAlignmentInput((float)(i * 30), eGUIAlignmentMode.Fixed, false);
            grid.ColumnSpacing = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Fixed, false);
            grid.RowSpacing = new GUIAlignmentInput(1.0f, eGUIAlignmentMode.Fixed, false);
            grid.ContentColour = Colour.LightGray;
            grid.MarginColour = Colour.LightGray;
            grid.MarginBottom = new GUIAlignmentInput(1f, eGUIAlignmentMode.Fixed, false);

            int row_idx = 0;
            check_boxes = new CheckBox[i];

            foreach (KeyValuePair<string, PluginDetails> kvp in dictionary)
            {               
                PluginDetails plugin = kvp.Value;

                CheckBox Module_check_box = new CheckBox();
                Module_check_box.Checked = plugin.active;
                // The checkbox carries its PluginDetails, so SaveOptions can write the state back
                // without matching indices.
                Module_check_box.Tag = kvp.Value;
                
                // A required plugin gets no visible checkbox, so the user cannot toggle it. Its
                // box keeps Checked equal to plugin.active.
                if (!plugin.required)
                {
                    grid[0, row_idx] = Module_check_box;
                }

                check_boxes[row_idx] = Module_check_box;

                Label Module_name = new Label(kvp.Value.DLL);
                Label Module_description = new Label(kvp.Value.Description);

                Module_name.Left = new GUIAlignmentInput(5f, eGUIAlignmentMode.Fixed, false);
                Module_name.MarginLeft = new GUIAlignmentInput(10f, eGUIAlignmentMode.Fixed, false);
                Module_name.MarginRight = new GUIAlignmentInput(10f, eGUIAlignmentMode.Fixed, false);

                Module_description.Left = new GUIAlignmentInput(5f, eGUIAlignmentMode.Fixed, false);
                Module_description.MarginLeft = new GUIAlignmentInput(10f, eGUIAlignmentMode.Fixed, false);
                Module_description.MarginRight = new GUIAlignmentInput(10f, eGUIAlignmentMode.Fixed, false);

                grid[1, row_idx] = Module_name;
                grid[2, row_idx] = Module_description;

                grid[0, row_idx].ContentColour = new Colour(4288585374u);
                grid[1, row_idx].ContentColour = new Colour(4288585374u);
                grid[2, row_idx].ContentColour = new Colour(4288585374u);

                row_idx++;
            }

            // Saving runs on every completed close, whether the window closed through the restart
            // button or some other way.
            m_pluginManagerWindow.OnCloseComplete += new OnCloseDelegate(()=>{SaveOptions(); });
        }

        private void SaveOptions()
        {
            int x = 0;
            
            foreach (CheckBox chk in check_boxes)
            {
                ((PluginDetails)chk.Tag).SetActive(chk.Checked);
            }

            // Counts the existing plugin preferences so the loop below can delete plugin0 up to
            // pluginN-1. For example, three matches delete plugin0, plugin1 and plugin2.
            List<KeyValuePair<string, Preferences.Preference>> keys = PreferencesManager.Find("machine.plugins.*", PrefSearchOptions.Wildcard);
            x = 0;

            for (int v = 0; v < keys.Count; v++)
            {
                PreferencesManager.Delete("machine.plugins.plugin" + v.ToString());
            }

            x = 0;
            Dictionary<string, PluginDetails> available_plugins = IDE.AvailablePlugins();

            // Rebuilds the list from the plugins that are now inactive, using consecutive indices.
            // If the second and fifth plugins are inactive, their paths are stored as plugin0 and
            // plugin1.
            foreach (KeyValuePair<string, PluginDetails> kvp in available_plugins)
            {
                if (!kvp.Value.active)
                {
                    PreferencesManager.Set("machine.plugins.plugin" + x.ToString(), kvp.Value.Path);
                    x += 1;
                }
            }
            // The flag is cleared before this module deactivates, so a later Initialise can open a
            // fresh window.
            ms_AlreadyActive = false;

            PluginManager.DeactivateModule(typeof(PluginSelector), this);
            // The restart happens only after the plugin states and preferences have been written.
            if (m_DoRestart)
            {
                StudioConsole.WriteLine("Restarting........");
                Restart.RestartApplication();
            }
        }
        private void RestartSelected()
        {
            // The flag must be set before Close, because closing triggers SaveOptions, which reads
            // it.
            m_DoRestart = true;
            m_pluginManagerWindow.Close(eWindowCloseReason.UserInteraction);
        }
        public void Initialise(ModulePackage _ide)
        {
            // A second activation while the window is open removes itself without touching m_ide
            // or the open window.
            if (ms_AlreadyActive)
            {
                PluginManager.DeactivateModule(typeof(PluginSelector), this);
                return;
            }
            m_ide = _ide;
            m_WindowManager = _ide.WindowManager;
            m_DoRestart = false;
            OpenWindow();


        }



        private void LoadButton_OnButtonClick()
        {


        }

    }
}
