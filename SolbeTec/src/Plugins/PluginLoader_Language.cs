/*
 * Reads a language plugin's "languages" entry as a list of name/path pairs and passes the files it
 * names to LanguagePluginManager as a language pack. Each path is resolved against the folder
 * holding the bundle's metadata file. IsPluginDataValid and LoadPlugin both parse through
 * ParsePluginData, so a missing, malformed or empty entry fails both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins;

#nullable enable
internal class PluginLoader_Language : PluginLoader
{
    public PluginLoader_Language()
    {
        PluginType = ePluginType.Language;
    }

    internal override bool IsPluginDataValid(GMPlugin plugin, dynamic pluginData)
    {
        // A plugin with no data is rejected here, unlike system plugins.
        if (pluginData == null)
            return false;
        
        try
        {
            if (!ParsePluginData(pluginData, out PluginLanguageData? data))
                return false;

            string directoryName = Path.GetDirectoryName(plugin.ParentBundle.MetadataPath)!;

            foreach (var pair in data!.languages)
            {
                // One missing file rejects the whole plugin, even if every other listed file
                // exists.
                if (!File.Exists(RalvoVel.Combine(directoryName, pair.Value)))
                    return false;
            }
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    internal override bool LoadPlugin(GMPlugin plugin)
    {
        dynamic pluginData = plugin.PluginData;

        // Grab the pluginData
        if (!ParsePluginData(pluginData, out PluginLanguageData? data))
            return false;
        
        List<string> languageFilePaths = new();
        // Paths are joined the same way as in validation, but their files are not checked again
        // here.
        data!.languages.ForEach(p => languageFilePaths.Add(RalvoVel.Combine(Path.GetDirectoryName(plugin.ParentBundle.MetadataPath)!, p.Value)));

        LanguagePluginManager.LoadLanguagePack(plugin, languageFilePaths);
        return true;
    }

    internal override void UnloadPlugin(GMPlugin plugin)
    {
        LanguagePluginManager.UnloadLanguagePack(plugin);
    }

    private bool ParsePluginData(dynamic pluginData, out PluginLanguageData? data)
    {
        data = null;
        try
        {
            // Don't freak out and panic, this is all to parse a json element called "languages" with key/value pairs in it. We're turning it into a dictionary.
            // We MUST do the serialisation manually because reflection will not be able to cast a key-only element into a valid key value pair.
            List<KeyValuePair<string, string>> processedLanguages = new ();
            // The data goes through its string form into a JObject, and each child of "languages"
            // is read as an object.
            var ListOfLanguages = JsonConvert.DeserializeObject<JObject>((string)pluginData.ToString())!["languages"]!.Children();
            foreach (var element in ListOfLanguages)
            {
                var dictionary = element.ToObject<Dictionary<string, string>>()!;
                // Only the first pair of each object is kept, so an element holding both "en" and
                // "fr" yields just "en". An empty object throws here, and the catch turns that
                // into false.
                processedLanguages.Add(new KeyValuePair<string, string>(dictionary.First().Key, dictionary.First().Value));
            }

            // An empty "languages" list counts as invalid data.
            if (processedLanguages.Count == 0)
                return false;

            data = new PluginLanguageData
            {
                languages = processedLanguages
            };
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }
}

internal class PluginLanguageData
{
    public List<KeyValuePair<string, string>> languages { get; set; }
}
