/*
 * Builds or loads a plugin bundle manifest, fills in the assembly checksums, signs it and writes
 * it as indented JSON to the destination. Main reads option/value pairs into the properties and
 * then calls Execute. Execute takes the JSON either from the --source template or from the other
 * options. It then drops any old signature fields and sets each assembly's checksum to the base64
 * SHA-256 of its file. Collect flattens the result into one string, which is hashed and signed
 * with a freshly made RSA key whose public key is stored as "verify".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Build tool: writes a signed plugin bundle (.gmplugin) for the IDE's Plugins folder (see Directory.Build.targets).
// usage: BundleSigner DESTINATION --source TEMPLATE
//        BundleSigner DESTINATION --bundle NAME --plugin NAME[;NAME...] --assembly DLL [--type TYPE] [--feature-flag FLAG]
// Several plugin names (one DLL holding several IPlugins) give one plugin entry each, all naming the DLL.
public class SignPluginBundle
{
    public static int Main(string[] args)
    {
        var task = new SignPluginBundle { Destination = args[0] };
        // Options are read in pairs starting after the destination, so "out.gmplugin --bundle B
        // --plugin P" sets values at i=1 and i=3. A trailing option with no value is never read.
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--source": task.Source = value; break;
                case "--bundle": task.BundleName = value; break;
                case "--plugin": task.PluginName = value; break;
                case "--type": task.PluginType = value; break;
                case "--feature-flag": task.FeatureFlag = value; break;
                case "--assembly": task.AssemblyFile = value; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        return task.Execute() ? 0 : 1;
    }

    public string Source { get; set; }
    public string Destination { get; set; }
    public string BundleName { get; set; }
    public string PluginName { get; set; }
    public string PluginType { get; set; }
    public string FeatureFlag { get; set; }
    public string AssemblyFile { get; set; }

    public bool Execute()
    {
        // Assembly files are looked up in this folder, so each DLL must already sit beside the
        // destination.
        string dir = Path.GetDirectoryName(Path.GetFullPath(Destination));
        JsonObject json;
        if (!string.IsNullOrEmpty(Source))
        {
            json = JsonNode.Parse(File.ReadAllText(Source)).AsObject();
        }
        else
        {
            // One version string is used for the bundle, every plugin and every assembly entry.
            string version = "1.0.0";
            json = new JsonObject
            {
                ["name"] = BundleName,
                ["bundle_version"] = version,
                ["bundle_description"] = PluginName,
                ["author"] = "SolbeTec",
                ["required"] = false,
                ["feature_flag"] = FeatureFlag ?? "",
                ["plugins"] = new JsonArray(PluginName.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(name => (JsonNode)new JsonObject
                {
                    // Splitting "A;;B" drops the empty part, so two plugin entries are built, both
                    // naming the same DLL.
                    ["plugin_name"] = name,
                    ["localised_name"] = name,
                    ["plugin_version"] = version,
                    ["type"] = string.IsNullOrEmpty(PluginType) ? "system" : PluginType,
                    ["required_assemblies"] = new JsonArray(new JsonObject
                    {
                        ["assembly_name"] = Path.GetFileNameWithoutExtension(AssemblyFile),
                        ["version"] = version,
                        ["path"] = Path.GetFileName(AssemblyFile),
                        ["checksum"] = "",
                    }),
                    ["dependencies"] = new JsonArray(),
                }).ToArray()),
            };
        }
        // Removing these first means a template that already carries a signature is signed afresh
        // rather than keeping the stale values.
        json.Remove("signature");
        json.Remove("verify");
        foreach (JsonNode plugin in json["plugins"].AsArray())
        {
            JsonArray assemblies = plugin["required_assemblies"] as JsonArray;
            // A plugin without a required_assemblies array gets no checksums.
            if (assemblies == null) continue;
            foreach (JsonNode assembly in assemblies)
                assembly["checksum"] = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, (string)assembly["path"]))));
        }

        var values = new StringBuilder();
        // The JSON is reparsed so Collect can walk the values in the order they will be written.
        using (JsonDocument doc = JsonDocument.Parse(json.ToJsonString()))
            Collect(doc.RootElement, null, values);
        // A new key pair is made on each run, so the signature can only be checked with the
        // "verify" key written next to it.
        using (RSA rsa = RSA.Create(2048))
        {
            // The signed input is the SHA-256 digest of the collected string, and SignData hashes
            // those bytes once more with SHA-256.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(values.ToString()));
            json["signature"] = Convert.ToBase64String(rsa.SignData(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            json["verify"] = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        }
        Directory.CreateDirectory(dir);
        File.WriteAllText(Destination, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    // The values the format signs, in document order: object members' strings (not "signature"/"verify", no blanks),
    // numbers as written, true/false/null; strings that stand directly in arrays are not signed.
    private static void Collect(JsonElement element, string name, StringBuilder values)
    {
        // For {"name":"B","required":false,"plugins":[{"plugin_name":"P","checksum":""}]} the
        // collected text is "BfalseP", because the empty checksum is skipped.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                    Collect(property.Value, property.Name, values);
                break;
            // Array items carry no member name, and only nested objects or arrays inside them are
            // visited.
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object || item.ValueKind == JsonValueKind.Array)
                        Collect(item, null, values);
                break;
            case JsonValueKind.String:
                string text = element.GetString();
                if (name != "signature" && name != "verify" && !string.IsNullOrWhiteSpace(text)) values.Append(text);
                break;
            // The raw text is used, so a number written as 1.0 stays "1.0" rather than being
            // reformatted.
            case JsonValueKind.Number: values.Append(element.GetRawText()); break;
            case JsonValueKind.True: values.Append("true"); break;
            case JsonValueKind.False: values.Append("false"); break;
            case JsonValueKind.Null: values.Append("null"); break;
        }
    }
}
