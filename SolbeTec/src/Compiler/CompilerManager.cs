/*
 * Finds compiler definitions stored as "*.compilerConfig" JSON files under the package install
 * directory and registers them by Id. It also rebuilds a table of which script scopes each asset
 * scope allows on the current OS. Initialise subscribes to the package manager's initialise and
 * install-complete events, and each event rescans the relevant folder. The file reads are waited
 * on, so every scan finishes before RefreshValidAssetScopes runs. Compilers only ever grows, while
 * ValidAssetScopes is cleared and rebuilt from every registered compiler after each scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Packages;
namespace SolbeTec.Compiler
{
    public sealed class CompilerConfig
    {
        public string Id { get; init; }
        public Dictionary<string, List<string>> AssetScriptScopes { get; init; }
        public Dictionary<string, List<string>> ScriptLanguages { get; init; }
        public string Path { get; init; }
        public string BuildType { get; init; }
        public List<string> OSTypes { get; init; }
        public string Version { get; init; }
        public override string ToString()
        {
            return $"CompilerConfig {Id} - {BuildType} - ({string.Join(", ", OSTypes)})";
        }
    }
    public sealed class Compiler
    {
        public CompilerConfig Config { get; private set; }
        public string RootDir { get; private set; }
        public Compiler(CompilerConfig config, string rootDir)
        {
            Config = config;
            RootDir = rootDir;
        }
    }
    public static class CompilerManager
    {
        /// <summary>
        /// Keyed by config Id; when two config files share an Id, the first one registered is kept
        /// and later ones are ignored.
        /// </summary>
        public static Dictionary<string, Compiler> Compilers { get; } = new Dictionary<string, Compiler>();
        /// <summary>
        /// Asset scope name mapped to the script scopes allowed for it, merged across all
        /// current-OS compilers; a script scope listed by two compilers appears twice in the list.
        /// </summary>
        public static Dictionary<string, List<string>> ValidAssetScopes { get; } = new Dictionary<string, List<string>>();
        public static void Initialise()
        {
            Log.WriteLine(eLog.Developer, "CompilerManager - Initialise");
            PackageManagerEvents.OnPackageManagerInitialised.DoEveryTime((installDir) =>
            {
                SearchCompilers(installDir, SearchOption.AllDirectories);
                RefreshValidAssetScopes();
            });
            PackageManagerEvents.OnPackageManagerInstallComplete.DoEveryTime((installDir, packageScopeSubdir) =>
            {
                // Only the subtree of the newly installed package is scanned; a null subdirectory
                // becomes "", so the whole install directory is searched.
                SearchCompilers(RalvoVel.Combine(installDir, packageScopeSubdir ?? ""), SearchOption.AllDirectories);
                RefreshValidAssetScopes();
            });
            // Scans right away if the install directory is already known, so a package manager
            // that initialised before this call is still covered.
            if (!string.IsNullOrEmpty(PackageManagerEvents.InstallDir))
            {
                SearchCompilers(PackageManagerEvents.InstallDir, SearchOption.AllDirectories);
                RefreshValidAssetScopes();
            }
        }
        private static void SearchCompilers(string searchRoot, SearchOption searchOption)
        {
            List<(string, CompilerConfig)> configs = new List<(string, CompilerConfig)>();
            // Both the directory listing and each file read are blocked on with wait(), so configs
            // is fully populated before the registration loop below.
            FileSystem.GetDirectoryEntries(searchRoot, "*.compilerConfig", searchOption, new FileOpCompleteCallback((result, state) =>
            {
                foreach (string configPath in (string[])result)
                {
                    FileSystem.ReadText(configPath, new FileOpCompleteCallback((content, _) =>
                    {
                        CompilerConfig config = JsonConvert.DeserializeObject<CompilerConfig>((string)content);
                        // The compiler's root directory is the folder holding its config file.
                        configs.Add((Path.GetDirectoryName(configPath), config));
                    }), null).wait();
                }
            }), null).wait();
            foreach ((string rootDir, CompilerConfig config) in configs)
            {
                Log.WriteLine(eLog.Developer, config.ToString());
                Compiler compiler = new Compiler(config, rootDir);
                string id = compiler.Config.Id;
                if (!Compilers.ContainsKey(id))
                {
                    Compilers.Add(id, compiler);
                }
            }
        }
        /// <summary>
        /// Returns a new dictionary of the compilers whose OSTypes contains the platform's OS type
        /// name, compared by exact string equality; a config listing two OS names is included when
        /// either one matches.
        /// </summary>
        public static Dictionary<string, Compiler> GetCompilersForCurrentOS()
        {
            string osType = global::Core.CoreOS.System.Platform.OSTypeName;
            Dictionary<string, Compiler> ret = new Dictionary<string, Compiler>();
            foreach (KeyValuePair<string, Compiler> compilerKvP in Compilers)
            {
                if (compilerKvP.Value.Config.OSTypes.Contains(osType))
                {
                    ret.Add(compilerKvP.Key, compilerKvP.Value);
                }
            }
            return ret;
        }
        private static void RefreshValidAssetScopes()
        {
            // Cleared first so that scopes from compilers that no longer match are dropped; the
            // table is then rebuilt from scratch.
            ValidAssetScopes.Clear();
            foreach (KeyValuePair<string, Compiler> compilerKvP in GetCompilersForCurrentOS())
            {
                foreach (var assetScopeKvP in compilerKvP.Value.Config.AssetScriptScopes)
                {
                    string assetScope = assetScopeKvP.Key;
                    if (!ValidAssetScopes.ContainsKey(assetScope))
                    {
                        ValidAssetScopes.Add(assetScope, new List<string>());
                    }
                    foreach (string validScriptScope in assetScopeKvP.Value)
                    {
                        ValidAssetScopes[assetScope].Add(validScriptScope);
                    }
                }
            }
        }
    }
}
