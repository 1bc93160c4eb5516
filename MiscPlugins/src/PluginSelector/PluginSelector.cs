/*
 * Opens the plugin manager window as a module and keeps only one instance active at a time.
 * Initialise immediately deactivates any new instance while the static flag is set; otherwise it
 * stores the IDE package and opens the window. OpenWindow builds the plugin_manager layout, sets a
 * minimum width, adds a PluginEditorGadget and hooks the window's close to SaveOptions.
 * SaveOptions clears the flag, deactivates the module and restarts the application when
 * m_DoRestart is set. PluginBundleDisplay and PluginDisplay have empty bodies.
 */
using Core.CoreOS.Graphics;
using CorePlugins;
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.MiscPlugins.PluginSelector
{
  [global::CorePlugins.Attributes.Module("Plugin Manager", "Allows you to manage your plugins")]
  public class PluginSelector : IProvideIDE, IDisposable, IShortcutContext
  {
    /// <summary>
    /// Static, so it spans instances; OpenWindow sets it and SaveOptions clears it when the window
    /// closes.
    /// </summary>
    private static bool ms_AlreadyActive;

    #region Fields

    private ModulePackage m_ide;

    /// <summary>
    /// Used as the window's minimum width in pixels.
    /// </summary>
    private const int SplashWidth = 616;

    private const int SplashHeight = 200;

    private GUI.IWindowInterface m_WindowManager;

    private Window m_pluginManagerWindow;

    /// <summary>
    /// Initialise sets this to false, and SaveOptions checks it when the window closes to decide
    /// whether to restart the application.
    /// </summary>
    private bool m_DoRestart;

    #endregion

    #region Properties

    public ModulePackage Package
    {
      get
      {
        return m_ide;
      }
    }

    #endregion

    #region Constructors

    #region IDisposable Implementation

    private bool disposed;

    // Public implementation of Dispose pattern callable by consumers.
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    // Protected implementation of Dispose pattern.
    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
        return;

      if (disposing)
      {
      }

      disposed = true;
    }

    ~PluginSelector()
    {
      Dispose(false);
    }

    #endregion


    private void OpenWindow()
    {
      ms_AlreadyActive = true;
      List<IGadget> created = m_ide.WindowManager.CreateLayout("plugin_manager");
      // The first gadget of the created layout is taken as the window.
      m_pluginManagerWindow = created[0] as Window;
      m_pluginManagerWindow.MinWidth = new GUIAlignmentInput(SplashWidth, eGUIAlignmentMode.Pixel, true);
      m_ide.WindowManager.AddWindow(m_pluginManagerWindow);      
      m_pluginManagerWindow.AddChildGadget(new PluginEditorGadget(), true);      
      // Closing the window is the only shown path that clears the flag and deactivates this
      // module.
      m_pluginManagerWindow.OnCloseComplete.DoEveryTime(delegate { SaveOptions(); });
    }

    private void SaveOptions()
    {      
      ms_AlreadyActive = false;

      PluginManager.ResourceEditorManager.DeactivateModule(typeof(PluginSelector), this);
      if(m_DoRestart) {
        SolbeTec.Core.Utils.StudioConsole.WriteLine("Restarting........");
        // The restart happens after the module has been deactivated and the flag cleared.
        Restart.RestartApplication();
      }
    }
    #endregion

    #region Initialisation

    public void Initialise(ModulePackage _ide)
    {
      // A second activation while the window is open deactivates itself without touching the
      // existing window.
      if(ms_AlreadyActive) {
        PluginManager.ResourceEditorManager.DeactivateModule(typeof(PluginSelector), this);
        return;
      }
      m_ide = _ide;
      m_WindowManager = _ide.WindowManager;      
      m_DoRestart = false;
      OpenWindow();
    }
    #endregion
  }

  internal class PluginBundleDisplay
  {
    public PluginBundleDisplay()
    {

    }

    ExpandableCategory ExpandableCategory
    {
      get;set;
    }    
  }

  internal class PluginDisplay : Grid
  {
    public PluginDisplay()
    {

    }
  }
}
