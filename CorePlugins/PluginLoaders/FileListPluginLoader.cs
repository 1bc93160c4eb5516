using System.Text.Json;
using CorePlugins;
using CorePlugins.Loading.PluginLoaders;

namespace CorePlugins.Loading.PluginLoaders
{
    /// <summary>
    /// Base of the loaders whose plugins carry no code, only files: the plugin data names them in one
    /// array (relative to the bundle's folder), and loading hands the full paths to the host through
    /// the loader's events.
    /// </summary>
    public abstract class FileListPluginLoader : PluginLoader
    {
        /// <summary>
        /// The plugin data key of the array, e.g. "files" in { "files": [ "hotkeys.json" ] }.
        /// </summary>
        private protected abstract string DataKey { get; }

        /// <summary>
        /// Whether a listed path must be a folder rather than a file.
        /// </summary>
        private protected abstract bool ListsFolders { get; }

        private protected abstract void OnPluginLoaded(GMPlugin plugin, List<string> paths);
        private protected abstract void OnPluginUnloaded(GMPlugin plugin);

        internal override bool IsPluginDataValid(GMPlugin plugin, JsonElement? pluginData)
        {
            var paths = ReadPaths(plugin, pluginData);
            return paths != null && paths.All(p => ListsFolders ? Directory.Exists(p) : File.Exists(p));
        }

        internal override bool LoadPlugin(GMPlugin plugin)
        {
            if (!IsPluginDataValid(plugin, plugin.PluginData))
                return false;

            OnPluginLoaded(plugin, ReadPaths(plugin, plugin.PluginData));
            return true;
        }

        internal override void UnloadPlugin(GMPlugin plugin) => OnPluginUnloaded(plugin);

        private List<string>? ReadPaths(GMPlugin plugin, JsonElement? pluginData)
        {
            if (pluginData is not JsonElement data || data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty(DataKey, out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                return null;

            string bundleDirectory = Path.GetDirectoryName(plugin.ParentBundle.MetadataPath)!;
            return list.EnumerateArray().Select(e => Path.Combine(bundleDirectory, e.GetString() ?? "")).ToList();
        }
    }
}

namespace HotkeyPluginLoader
{
    /// <summary>
    /// The hotkey files of one plugin.
    /// </summary>
    public class HotkeyFiles
    {
        public List<string> Files { get; init; } = new List<string>();
    }

    /// <summary>
    /// Loads "hotkey" plugins: { "files": [ ... ] } lists hotkey collection files.
    /// </summary>
    public class HotkeyPluginLoader : FileListPluginLoader
    {
        private readonly Dictionary<GMPlugin, HotkeyFiles> m_pluginHotkeyFiles = new Dictionary<GMPlugin, HotkeyFiles>();

        public event Action<HotkeyFiles> OnHotkeyFilesLoaded;
        public event Action<HotkeyFiles> OnHotkeyFilesUnloaded;

        /// <summary>
        /// The hotkey files of every loaded hotkey plugin, for hosts that hook the events late.
        /// </summary>
        public IReadOnlyDictionary<GMPlugin, HotkeyFiles> PluginHotkeyFiles => m_pluginHotkeyFiles;

        internal HotkeyPluginLoader() { SupportedPluginType = ePluginType.Hotkey; }

        private protected override string DataKey => "files";
        private protected override bool ListsFolders => false;

        private protected override void OnPluginLoaded(GMPlugin plugin, List<string> paths)
        {
            var files = new HotkeyFiles { Files = paths };
            m_pluginHotkeyFiles[plugin] = files;
            OnHotkeyFilesLoaded?.Invoke(files);
        }

        private protected override void OnPluginUnloaded(GMPlugin plugin)
        {
            if (m_pluginHotkeyFiles.Remove(plugin, out HotkeyFiles files))
                OnHotkeyFilesUnloaded?.Invoke(files);
        }
    }
}

namespace LayoutPluginLoader
{
    /// <summary>
    /// The skin folders of one GUI plugin.
    /// </summary>
    public class GuiFiles
    {
        public List<string> Skins { get; init; } = new List<string>();
    }

    /// <summary>
    /// Loads "gui" plugins: { "skins": [ ... ] } lists skin folders (layouts, styles, cursors).
    /// </summary>
    public class GuiPluginLoader : FileListPluginLoader
    {
        private readonly Dictionary<GMPlugin, GuiFiles> m_pluginGuiFiles = new Dictionary<GMPlugin, GuiFiles>();

        public event Action<GuiFiles> OnLayoutPluginLoaded;
        public event Action<GuiFiles> OnLayoutPluginUnloaded;

        internal GuiPluginLoader() { SupportedPluginType = ePluginType.Gui; }

        private protected override string DataKey => "skins";
        private protected override bool ListsFolders => true;

        private protected override void OnPluginLoaded(GMPlugin plugin, List<string> paths)
        {
            var files = new GuiFiles { Skins = paths };
            m_pluginGuiFiles[plugin] = files;
            OnLayoutPluginLoaded?.Invoke(files);
        }

        private protected override void OnPluginUnloaded(GMPlugin plugin)
        {
            if (m_pluginGuiFiles.Remove(plugin, out GuiFiles files))
                OnLayoutPluginUnloaded?.Invoke(files);
        }
    }
}
