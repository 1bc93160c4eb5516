using System.Linq;
using CorePlugins.Loading;
using CorePlugins.Loading.PluginLoaders;
using HotkeyPluginLoader;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins;

public static class HotkeyPluginHandler
{
    /// <summary>
    /// This function checks whether the hotkey-plugin-loader was loaded.
    /// If true it'll register corresponding events
    /// </summary>
    public static bool TrySetup()
    {
        // Returns false and hooks nothing if no hotkey plugin loader is registered.
        if (CorePlugins.Loading.PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is HotkeyPluginLoader.HotkeyPluginLoader) is not HotkeyPluginLoader.HotkeyPluginLoader loader)
            return false;

        loader.OnHotkeyFilesLoaded   += OnLoad;
        loader.OnHotkeyFilesUnloaded += OnUnload;

        /* Plugins loaded before this handler was registered to the Plugin-Loader
         * have not been fed to the KeyboardShortcutManager yet, so feed them now.
        */
        foreach (var plugin in loader.PluginHotkeyFiles)
            OnLoad(plugin.Value);

        return true;
    }

    /// <summary>
    /// Files that fail to load are skipped silently.
    /// </summary>
    private static void OnLoad(HotkeyFiles hotkeyFiles)
    {
        foreach (var file in hotkeyFiles.Files)
        {
            var hotkeyCollection = HotkeyCollection.LoadFromFile(file, out _);
            if (hotkeyCollection != null)
            {
                KeyboardShortcutManager.AddHotkeyCollection(hotkeyCollection);
            }
        }
    }

    private static void OnUnload(HotkeyFiles hotkeyFiles)
    {
        foreach (var file in hotkeyFiles.Files)
        {
            // The file is parsed again only to learn its Source; the registered collection is
            // found by that Source, not by reference.
            var loadedCollection = HotkeyCollection.LoadFromFile(file, out _);
            if (loadedCollection == null) continue;

            // Only the first collection with a matching Source is removed.
            var foundCollection = KeyboardShortcutManager.HotkeyCollections.FirstOrDefault(loaded => loaded.Source == loadedCollection.Source);
            if (foundCollection is not null)
                KeyboardShortcutManager.RemoveHotkeyCollection(foundCollection);
        }
    }
}
