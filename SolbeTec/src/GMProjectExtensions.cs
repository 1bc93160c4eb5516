/*
 * Slims a project down to the resources its game actually uses. Slim asks the asset compiler for a
 * JSON list of used assets per project. It maps each listed project back to the main project or
 * one of its transitively needed prefab projects, and resolves each asset name to a resource in
 * that project. The resulting pairs go to ProjectSlimmer. The compiler writes into a temp file
 * owned by GetAssetsUsedFileFromAssetCompiler, and the log-location environment variable is
 * changed only for the length of the compiler run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Resources.AssetsUsed;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec;

public static class GMProjectExtensions {
    public static void Slim(this GMProject proj, string outputFolderPath) {
        var allPrefabs = proj.PrefabsTransitivelyNeeded();

        // Checks the main project before the prefabs. A listed project that matches none of them
        // throws, which aborts the whole slim.
        GMProject? resolveProject(string projname, string path) {
            if (IsMatchingProject(projname, path, proj)) return proj;

            foreach (var p in allPrefabs) {
                if (IsMatchingProject(projname, path, p)) return p;
            }
            
            throw new Exception("Cannot slim project because cannot resolve project: " + projname);
        }

        (GMProject, List<ResourceBase>) resolveProjectAndAssets(ProjectAndAssetsUsed proj) {
            var candidateProjects = resolveProject(proj.name, proj.project_file);
            var list = FindUsedResources(candidateProjects, proj.used_assets);
            return (candidateProjects, list);
        }

        // ToList forces every entry to resolve here, so any unknown project or resource throws
        // before ProjectSlimmer is called.
        var projectsAndResources = 
            AssetsUsed.File.Parse(GetAssetsUsedFileFromAssetCompiler(proj), "Assets-used Json file from Asset Compiler")
                 .projects
                 .Select((Func<ProjectAndAssetsUsed, (GMProject, List<ResourceBase>)>)(resolveProjectAndAssets))
                 .ToList();

        ProjectSlimmer.Slim(proj, projectsAndResources, outputFolderPath);
    }

    public static byte[] GetAssetsUsedFileFromAssetCompiler(this GMProject gmProject) {
        // This temp file is deleted once its bytes are read on success, and by the catch below on
        // any failure.
        var assetsUsedTempFile = Path.GetTempFileName();
        try {
            static string inQuotes(string s) => "\"" + s + "\"";
            
            var proj_fname = gmProject.pathToYYP;
            
            string userDirectory = MacroExpansion.Expand("${user_directory}");
            var runtimeBase = MacroExpansion.Expand("${base_project}");
            string runtimeLocation = MacroExpansion.Expand("${runtimeLocation}");

            var prefabcentral = SolbeTec.Resources.ProjectInfo.PrefabCentralPaths;
            
            // Only MacOS maps to "mac"; every other OS type gets "win".
            var platform = global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS ? "mac" : "win";

            var tempDirectory = RalvoVel.GetDirectoryName(MacroExpansion.Expand("${temp_directory}"));
            FileIO.CreateFolder(tempDirectory);
            var ac = IDE.GetAssetCompilerEXEPath();
            var acCommand = $" /c " +
                            $"/m={inQuotes(platform)} /nowad=true " +
                            $"/td={inQuotes(tempDirectory)} " +
                            $"/zpex " +
                            $"/zpuf={inQuotes(userDirectory)} " + // It needs this to be set or it gets shirty if its not
                            $"/assetsUsed={inQuotes(assetsUsedTempFile)} " +
                            $"{inQuotes(proj_fname)} " + 
                            $"/prefabs={inQuotes(prefabcentral.EnvironmentPackagesFolderPath)}";
            
            // Log to a different place (not the IDE logs), in case we slim more than once. We don't want to remove the place that the logs get written to in the rest of the program

            var gmassetloglocation = Environment.GetEnvironmentVariable("GMAssetLogLoc");
            StringBuilder errorMessage = new StringBuilder();
            var cmdProcess = new CmdProcess(ac, acCommand, eOutputStream.Output, 
                true,
                outputHookStdErr: errorMessage);
            // The variable is pointed at the directory of this program's log file for the run
            // only. The finally restores the previous value, even if the run or BeginBuildProcess
            // throws.
            try {
                var newLogLocationDir = RalvoVel.GetDirectoryName(Log.LogFile);
                Environment.SetEnvironmentVariable("GMAssetLogLoc", newLogLocationDir);
                
                IDE.BeginBuildProcess();
                cmdProcess.Run();
            } finally {
                IDE.EndBuildProcess();

                // restore old log location
                Environment.SetEnvironmentVariable("GMAssetLogLoc", gmassetloglocation);
            }


            // Success is judged only by the output file existing and being non-empty. A missing or
            // empty file falls through to the exception below.
            if (FileIO.CheckFileExists(assetsUsedTempFile)) {
                var dataBytes = FileIO.ReadDataFile(assetsUsedTempFile);
                FileIO.DeleteFile(assetsUsedTempFile);
                if (dataBytes != null && dataBytes.Length > 0) {
                    return dataBytes;
                }
            }
            
            throw new Exception("Asset Compiler failed to return json file of assets used by the game.");
        }
        catch {
            if (FileIO.CheckFileExists(assetsUsedTempFile))
                FileIO.DeleteFile(assetsUsedTempFile);
            throw;
        }
    }

    /// <summary>
    /// Compares character by character and treats '\' and '/' as the same, so "a\b.yyp" equals
    /// "a/b.yyp". The comparison is case-sensitive, and strings of different lengths are unequal at
    /// once.
    /// </summary>
    static bool PathsEqual(string s1, string s2) {
        var length = s1.Length;
        if (length != s2.Length)
            return false;

        for (int i = 0; i < length; ++i) {
            var c1 = s1[i];
            var c2 = s2[i]; 
            if (c1 != c2) {
                if (c1 == '\\')
                    c1 = '/';
                if (c2 == '\\')
                    c2 = '/';
                
                if (c1 != c2)
                    return false;
            }
        }
        return true;
    }
    
    /// <summary>
    /// Both the name and the .yyp path must match.
    /// </summary>
    static bool IsMatchingProject(string name, string yypPath, GMProject candidate) {
        return candidate.name == name && PathsEqual(candidate.pathToYYP, yypPath);
    }

    /// <summary>
    /// An unknown name that starts with "gml_" yields null and is dropped. Any other unknown name
    /// throws.
    /// </summary>
    static ResourceBase? FindUsedResource(GMProject p, string name) {
        var result = p.FindResourceByName(name, null);
        if (result != null)
            return result;
        
        if (name.StartsWith("gml_")) {
            // Doesn't correspond to an asset. Discard it.
            return null;
        }
        throw new Exception($"Cannot slim project because cannot find resource '{name}' in project '{p.name}'.");
    }

    static List<ResourceBase> FindUsedResources(GMProject p, string[] usedAssets) {
        // Nulls from discarded "gml_" names are filtered out; the trailing ! only silences the
        // nullable warning for the list type.
        return usedAssets.Select(name => FindUsedResource(p, name))
            .Where(x => x != null)
            .ToList()!;
    }
}
