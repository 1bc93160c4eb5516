/*
 * Reads and writes a set of plugins to load as a JSON tree file. Loading parses the file, wraps a
 * bare top-level array into a record tagged v0, runs the record through the versioning converters
 * for this type and PluginToLoad, then builds the set from the record's Plugins array. Saving
 * turns the set into a record tagged with the current version and writes its bytes, creating the
 * parent directory when it is missing. Both directions log a failure and report it by returning
 * null or false rather than throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonLibrary.Versioning.Converting;
using GMSCJsonTree;
using GMSCLibrary;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.Loading;

[DataContract]
public sealed class PluginLoadCollection : HashSet<PluginToLoad>
{
    /// <summary>
    /// Written into the tag as a string, so version 1 becomes "v1".
    /// </summary>
    public const int GMSCVersion = 1;

    public const string DollarTag = "$PluginLoadCollection";

    [GMSCTypeTag]
    string resourceType
        => DollarTag;

    public const string PluginsProperty = "Plugins";

    /// <summary>
    /// Returns the tree unchanged: the v1 layout is the same tag plus Plugins array that
    /// ConvertPluginsArrayToRecord builds for v0.
    /// </summary>
    public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
    {
        return jsonTree;
    }

    public PluginLoadCollection()
    { }

    public PluginLoadCollection(IEnumerable<PluginToLoad> plugins) : base(plugins)
    { }

    /// <summary>
    /// Returns null for an empty or nonexistent path. Any exception raised while parsing, upgrading
    /// or converting is logged with the path and also gives null.
    /// </summary>
    public static PluginLoadCollection? LoadFromFile(string path)
    {
        // Make sure file exists etc
        if (string.IsNullOrEmpty(path) || !Path.Exists(path))
        {
            return null;
        }

        try
        {
            GMNode? fileNode = GMSCJsonReader.ParseToDynamicTree(path);
            GMRecord? record;

            // Plugin load collections have evolved over versions,
            // sometimes being just an array with no other structure.
            if (fileNode is GMArray arrayNode)
            {
                // Convert to a GMRecord with a "Plugins" property
                record = ConvertPluginsArrayToRecord(arrayNode);
            }
            else
            {
                record = fileNode as GMRecord;
            }

            // Look for the right version thingummy
            UpgradeRecord(record);

            // Convert JSON to PluginLoadCollection node
            // throws if version not known
            return TryFromGmRecord(record);
        }
        catch (System.Exception e)
        {
            Log.WriteLine(eLog.Developer, "Error loading plugin collection from file '" + path + "' - "
                            + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Serialises to bytes before touching the disk, so a conversion failure creates no directory
    /// or file. Returns false for an empty path or after logging any exception.
    /// </summary>
    public bool SaveToFile(string path)
    {
        // Make sure gm plugins path isn't null
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        try
        {
            GMRecord record = ToGmRecord();
            GMSCJsonWriter jsonWriter = new GMSCJsonWriter("Plugin Load Collection writer", null);
            jsonWriter.WriteTree(record);

            // Make sure path exists
            string? parentDir = Path.GetDirectoryName(path);
            // For a bare file name such as "plugins.json", GetDirectoryName gives an empty string,
            // so no directory is created and the relative path is written as is.
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            File.WriteAllBytes(path, jsonWriter.FileImage);

            return true;
        }
        catch (System.Exception e)
        {
            Log.WriteLine(eLog.Developer, "Error saving plugin load collection to file '" + path + "' - "
                            + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Returns null only when Plugins is missing or is not an array. Entries that are not records,
    /// or that PluginToLoad cannot read, are logged and skipped, so one bad entry does not stop the
    /// rest from loading. Equal entries collapse into one when the list becomes the HashSet.
    /// </summary>
    public static PluginLoadCollection? TryFromGmRecord(GMRecord record)
    {
        if (!record.TryFindValueOf(PluginsProperty, out GMNode? pluginsNode)
            || pluginsNode is not GMArray plugins)
        {
            return null;
        }

        var pluginToLoadSet = new List<PluginToLoad>();

        foreach (GMNode pluginNode in plugins)
        {
            if (pluginNode is not GMRecord pluginRecord)
            {
                Log.WriteLine(eLog.Developer, "Error loading plugin node \n'" + pluginNode.ToStringJsonFileImage() + "\'");
                continue;
            }

            PluginToLoad? pluginToLoad = PluginToLoad.TryFromGmRecord(pluginRecord);
            if (pluginToLoad is null)
            {
                Log.WriteLine(eLog.Developer, "Error loading plugin record \n'"
                                + pluginRecord.ToStringJsonFileImage() + "\'");
                continue;
            }

            pluginToLoadSet.Add(pluginToLoad);
        }

        return new PluginLoadCollection(pluginToLoadSet);
    }

    /// <summary>
    /// Always stamps the current version, so a file loaded as v0 is saved back as v1.
    /// </summary>
    public GMRecord ToGmRecord()
    {
        var record = new GMRecord();

        record.Add(DollarTag, GMString.Of($"v{GMSCVersion}"));
        record.Add(PluginsProperty,
            GMArray.Of(this.Select(plugin => plugin.ToGmRecord()).ToArray()));

        return record;
    }

    /// <summary>
    /// Harvests type versions from this assembly on every call, then passes the record, those
    /// versions, the conversion functions of this type and PluginToLoad, and the tag name to the
    /// converter. The return type is void, so the converter works on the record itself.
    /// </summary>
    public static void UpgradeRecord(GMRecord record)
    {
        TypeVersionList vd = TypeVersionList
            .HarvestFromAssembly(typeof(PluginLoadCollection).Assembly);
        var fc = FileConversionFunctionDictionary.FromTypes(
            typeof(PluginLoadCollection),
            typeof(PluginToLoad));
        DynamicFileConversion.ConvertFileTreeToVersionGivenByVersioningHelper(
            record,
            vd,
            fc,
            DollarTag);
    }

    /// <summary>
    /// Wraps a legacy top-level array as {"$PluginLoadCollection": "v0", "Plugins": [...]} so that
    /// it goes through the same upgrade path as tagged files.
    /// </summary>
    public static GMRecord ConvertPluginsArrayToRecord(GMArray array)
    {
        var record = new GMRecord();

        record.Add(DollarTag, GMString.Of("v0"));
        record.Add(PluginsProperty, array);

        return record;
    }
}
