using System.IO;
using System.Linq;
using CorePlugins.Loading;
using CorePlugins.Loading.PluginLoaders;
using LayoutPluginLoader;
using SolbeTec.GUI.Cursors;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using System;

namespace SolbeTec.Plugins;

public static class GUIPluginHandler
{
    public delegate void GuiPluginLoaderDelegate();

    private delegate void OnAssetFoundDelegate(string path);

    /// <summary>
    /// This event is triggered when a GUI-Plugin is loaded.
    /// It is triggered after the plugin's skin files are registered.
    /// </summary>
    public static WeakEventStruct<GuiPluginLoaderDelegate> OnGuiPluginLoaded = new();
    /// <summary>
    /// This event is triggered when a GUI-Plugin is unloaded.
    /// It is triggered after the plugin's skin files are unregistered.
    /// </summary>
    public static WeakEventStruct<GuiPluginLoaderDelegate> OnGuiPluginUnloaded = new();

    private static string _currentSkinName;

    /// <summary>
    /// Cached after the first read; the cache is cleared on skin reload once TrySetup has run.
    /// </summary>
    public static string CurrentSkinName
        => !string.IsNullOrEmpty(_currentSkinName) ? _currentSkinName : (_currentSkinName = Path.GetFileName(MacroExpansion.Expand("${current_skin}")));

    /// <summary>
    /// This function checks whether the correct skin-plugin-loader was loaded.
    /// If true it'll register corresponding events
    /// </summary>
    public static bool TrySetup()
    {
        // Returns false and hooks nothing if no GUI plugin loader is registered.
        if (CorePlugins.Loading.PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is GuiPluginLoader) is not GuiPluginLoader loader)
            return false;

        loader.OnLayoutPluginLoaded         += OnLoad;
        loader.OnLayoutPluginUnloaded       += OnUnload;
        Skin.OnSkinReload.DoEveryTime(() => _currentSkinName = null);

        return true;
    }

    private static void OnLoad(GuiFiles files)
    {
        //Register all Skins defined in SkinFiles (shipped with GUI as well as external from plugins)
        foreach (var skin in files.Skins)
            StyleManager.PluginSkinFolders.Add(skin);

        //Register all Layouts/Styles/Cursors in all plugin skins ending with "CurrentSkinName"-String
        var darkSkin            = files.Skins.FirstOrDefault(skin => skin.EndsWith("Dark"));
        // Matches by suffix, so any plugin skin whose folder name ends with the current skin name
        // counts.
        var currentSkin         = files.Skins.FirstOrDefault(skin => skin.EndsWith(CurrentSkinName));

        if (darkSkin != null)
            RegisterSkinFiles(darkSkin);

        // Prevents registering the same files twice when the current skin is the Dark one.
        if (darkSkin != currentSkin && currentSkin != null)
            RegisterSkinFiles(currentSkin);

        StyleManager.SetSkinDefaults();
        // Raised only after skin folders and their files are registered, as listeners expect.
        OnGuiPluginLoaded.Throw();
    }


    private static void RegisterSkinFiles(string skin)
    {
        // Layouts are taken only from the Dark skin; other skins add styles and cursors.
        if (skin.EndsWith("Dark"))
            FindAssetsInFolder(skin + "/Layouts", "*.xml", SearchOption.TopDirectoryOnly, LayoutManager.RegisterLayoutFile);

        // Each style load is waited on so all styles are in place before the loaded event fires.
        FindAssetsInFolder(skin + "/Styles", "*.json", SearchOption.TopDirectoryOnly, path => StyleManager.Load(path).wait());

        foreach (string type in CursorManager.SupportedFileTypes)
        {
            FindAssetsInFolder(skin + "/Cursors", "*" + type, SearchOption.TopDirectoryOnly, path => CursorManager.AddCursorFromFilename(path, true));
        }
    }

    /// <summary>
    /// Mirrors OnLoad so the same files are removed; if the current skin changed in between, a
    /// different folder may be picked.
    /// </summary>
    private static void OnUnload(GuiFiles files)
    {
        //Unregister all Skins defined in SkinFiles (shipped with GUI as well as external from plugins)
        foreach (var skin in files.Skins)
            StyleManager.PluginSkinFolders.Remove(skin);

        //Unregister all Layouts/Styles/Cursors in all plugin skins ending with "CurrentSkinName"-String
        var darkSkin = files.Skins.FirstOrDefault(skin => skin.EndsWith("Dark"));
        var currentSkin = files.Skins.FirstOrDefault(skin => skin.EndsWith(CurrentSkinName));

        if (darkSkin != null)
            UnregisterSkinFiles(darkSkin);

        if (darkSkin != currentSkin && currentSkin != null)
            UnregisterSkinFiles(currentSkin);

        OnGuiPluginUnloaded.Throw();
    }

    private static void UnregisterSkinFiles(string skin)
    {
        if (skin.EndsWith("Dark"))
            FindAssetsInFolder(skin + "/Layouts", "*.xml", SearchOption.TopDirectoryOnly, LayoutManager.UnregisterLayoutFile);

        FindAssetsInFolder(skin + "/Styles", "*.json", SearchOption.TopDirectoryOnly, path => StyleManager.Unload(path).wait());

        foreach (string type in CursorManager.SupportedFileTypes)
        {
            FindAssetsInFolder(skin + "/Cursors", "*" + type, SearchOption.TopDirectoryOnly, path => CursorManager.RemoveCursor(path));
        }
    }

    private static void FindAssetsInFolder(string folder, string searchPattern, SearchOption searchOption, OnAssetFoundDelegate onFound)
    {
        // A skin without one of these subfolders is skipped rather than throwing.
        if (!Path.Exists(folder))
            return;

        foreach (string path in Directory.EnumerateFiles(folder, searchPattern, searchOption))
            onFound(path);
    }
}
