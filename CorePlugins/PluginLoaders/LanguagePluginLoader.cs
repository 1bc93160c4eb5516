/*
 * Loads language-pack plugins. It reads a languages list from the plugin's JSON data, resolves
 * each entry to a file beside the bundle's metadata file, and hands the file list to a shared
 * ILanguagePluginManager. Both validation and loading use ParsePluginData, and loading runs
 * validation first.
 */
using System.Text.Json.Nodes;
using CorePlugins;
using CorePlugins.Loading.PluginLoaders;
using CorePlugins.PluginManagerInterfaces;

namespace LanguagePluginLoader;

public class LanguagePluginLoader : PluginLoader
{
    internal static ILanguagePluginManager? LanguagePluginManager { get; set; }
    
    public event Action<LanguagePack> OnLanguageLoaded;
    public event Action<LanguagePack> OnLanguageUnloaded;

    /// <summary>
    /// The manager is static and is created only on the first construction, so its callbacks raise
    /// the events of that first LanguagePluginLoader instance; later instances never replace it.
    /// </summary>
    internal LanguagePluginLoader() { SupportedPluginType = ePluginType.Language; LanguagePluginManager ??= new LanguagePackEvents(p => OnLanguageLoaded?.Invoke(p), p => OnLanguageUnloaded?.Invoke(p)); }

    internal override bool IsPluginDataValid(GMPlugin plugin, System.Text.Json.JsonElement? pluginData)
    {
        if (pluginData == null) return false;
        
        try
        {
            if (!ParsePluginData(pluginData, out PluginLanguageData? data)) return false;
            
            // Language file values are relative to the directory holding the bundle metadata file.
            // Any missing file fails validation, and so does any exception.
            string bundleDirectory = Path.GetDirectoryName(plugin.ParentBundle.MetadataPath)!;
            
            foreach (var languagePair in data!.languages)
            {
                if(!File.Exists(Path.Combine(bundleDirectory, languagePair.Value)))
                    return false;
            }
        }
        catch (Exception e)
        {
            return false;
        }
        return true;
    }

    internal override bool LoadPlugin(GMPlugin plugin)
    {
        if(!IsPluginDataValid(plugin, plugin.PluginData))
            return false;
        
        // Parsed a second time because validation does not hand back its parsed data.
        if(!ParsePluginData(plugin.PluginData, out PluginLanguageData? data))
            return false;
        
        List<string> languageFilePaths = new List<string>();

        data!.languages.ForEach(p =>
        {
            languageFilePaths.Add(Path.Combine(Path.GetDirectoryName(plugin.ParentBundle.MetadataPath)!, p.Value));
        });

        if (LanguagePluginManager == null) throw new Exception("LanguagePluginManager is null");
        
        LanguagePluginManager.LoadLanguagePack(plugin, languageFilePaths);
        
        return true;
    }

    internal override void UnloadPlugin(GMPlugin plugin)
    {
        if(LanguagePluginManager == null) throw new Exception("LanguagePluginManager is null"); 
        
        LanguagePluginManager.UnloadLanguagePack(plugin);
    }
    
    private bool ParsePluginData(System.Text.Json.JsonElement? pluginData, out PluginLanguageData? data)
    {
        data = null;

        try
        {
            List<KeyValuePair<string, string>> languages = new List<KeyValuePair<string, string>>();
            
            // Expected shape is an object with a languages array of single-entry objects. For
            // example, {"languages":[{"en":"lang/en.json"}]} yields the pair (en, lang/en.json);
            // only the first property of each element is kept.
            var pluginDataRootObject = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(pluginData.ToString(), CorePlugins.CorePlugins.DefaultSerialiserOptions)!;
            var languageTokens = pluginDataRootObject["languages"]!.AsArray();
            
            foreach (var token in languageTokens)
            {
                Dictionary<string,string>? dic = System.Text.Json
                    .JsonSerializer.Deserialize<Dictionary<string,string>>(token);

                languages.Add(new KeyValuePair<string, string>(dic!.First().Key, dic.First().Value));
            }

            // An empty languages array counts as invalid, and any parse or shape error is caught
            // and returns false.
            if (languages.Count == 0) return false;
            
            data = new PluginLanguageData()
            {
                languages = languages,
            };
        }
        catch (Exception e)
        {
            return false;
        }

        return true;
    }
}

internal class PluginLanguageData
{
    internal List<KeyValuePair<string, string>> languages { get; set; }
}
