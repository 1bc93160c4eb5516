/*
 * Builds the bundles that the plugin tests load. CorePluginsTestPlugin is the plugin they carry,
 * and it is implemented in this test assembly. TestBundle.Write copies that assembly into a new
 * folder and writes the .gmplugin JSON that names it along with its SHA-256 checksum. Write signs
 * the JSON with Sign and only afterwards applies any tamper callback. Sign hashes the concatenated
 * values that GetAllValuesExceptForSignatures returns and stores an RSA signature beside the
 * public key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CorePlugins.Attributes;

namespace SolbeTec.Tests.CorePluginsTests
{
	/// <summary>
	/// The plugin the test bundles carry: this test assembly, copied next to the bundle.
	/// </summary>
	public class CorePluginsTestPlugin : global::CorePlugins.IPlugin
	{
		public string Name => TestBundle.PluginName;
		public string FeatureFlag => "";

		/// <summary>
		/// Hands back the single command, whose name "test_command" the load test checks.
		/// </summary>
		public void Initialise(out List<PluginFunction> pluginCommands)
		{
			pluginCommands = new List<PluginFunction> { new PluginFunction("Test", "test_command", "A test command") };
		}

		public void Unload() { }
	}

	/// <summary>
	/// Writes a .gmplugin bundle into a fresh folder, signed with its own key as the format does,
	/// with the copied assembly's checksum.
	/// </summary>
	internal static class TestBundle
	{
		internal const string PluginName = "CorePluginsTestPlugin";

		internal static string Write(string bundleName, bool copyAssembly = true, string checksum = null,
			string dependsOn = null, string version = "1.2.0", Action<JsonObject> tamperAfterSigning = null)
		{
			// Each call gets a fresh GUID folder, so bundles with the same name never share files.
			string dir = Path.Combine(Path.GetTempPath(), "coreplugins-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);

			string dll = Path.Combine(dir, "TestPlugin.dll");
			if (copyAssembly)
				File.Copy(typeof(CorePluginsTestPlugin).Assembly.Location, dll);
			// An explicit checksum wins; with no copied file there is nothing to hash, so "none"
			// is written.
			checksum ??= copyAssembly ? Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(dll))) : "none";

			var dependencies = new JsonArray();
			if (dependsOn != null)
				dependencies.Add(new JsonObject { ["dependency_name"] = dependsOn, ["min_version"] = "1.0.0" });

			var json = new JsonObject
			{
				["name"] = bundleName,
				["bundle_version"] = version,
				["bundle_description"] = "Test bundle",
				["author"] = "tests",
				["plugins"] = new JsonArray(new JsonObject
				{
					["plugin_name"] = PluginName,
					["localised_name"] = "Test Plugin",
					["plugin_version"] = "1.0.0",
					["type"] = "resource editor",
					["description"] = "Test plugin",
					["required_assemblies"] = new JsonArray(new JsonObject
					{
						["assembly_name"] = "TestPlugin",
						["version"] = "1.0.0",
						["path"] = "TestPlugin.dll",
						["checksum"] = checksum,
					}),
					["dependencies"] = dependencies,
				}),
			};

			// Signing comes before tampering, so a tamper callback leaves a signature that no
			// longer matches the values.
			Sign(json);
			tamperAfterSigning?.Invoke(json);

			string path = Path.Combine(dir, bundleName + ".gmplugin");
			File.WriteAllText(path, json.ToJsonString());
			return path;
		}

		/// <summary>Signs a bundle's values with a new key, whose public half it carries.</summary>
		internal static void Sign(JsonObject json)
		{
			// Drops any earlier signature and key so that signing again starts from the bundle's
			// values alone.
			json.Remove("signature");
			json.Remove("verify");
			using var rsa = RSA.Create(2048);
			string values = string.Concat(global::CorePlugins.CorePlugins.GetAllValuesExceptForSignatures(json.ToJsonString()));
			byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(values));
			json["signature"] = Convert.ToBase64String(rsa.SignData(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
			// The public key is stored as SubjectPublicKeyInfo in base64, so the bundle carries
			// the key that checks it.
			json["verify"] = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
		}
	}
}
