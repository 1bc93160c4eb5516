/*
 * Installs, removes, publishes and inspects packages through the npm command line and an npm-style
 * registry's HTTP API, keeping installed files outside node_modules. Install runs npm against a
 * temporarily rewritten project package file. ReformatModules then moves each "@gm*" scoped module
 * from node_modules into the folder its package.json names under Program.InstallPath. For each
 * module it writes a manifest listing every file it placed. Those manifests, and the renamed
 * "{scope}.{name}.package.json" files they list, are what uninstall, version lookup and
 * dependency-root queries read back later, so the manifest format and file naming must stay in
 * step across these methods.
 */
using Mono.Options;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using static dortevel.SysUtil;
using dortevel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace gmpm.PackageClients
{
    internal class NPMClient : PackageClient
    {
        /// <summary>
        /// Project package file skeleton for string.Format: doubled braces come out as literal JSON
        /// braces, {0} is the project name and {1} the already joined dependency entries.
        /// </summary>
        public const string TemplatePackageFileText =
            "{{\r\n" +
            "    \"name\": \"{0}\",\r\n" +
            "    \"version\": \"1.0.0\",\r\n" +
            "    \"dependencies\" : {{\r\n" +
            "        {1}\r\n" +
            "    }}\r\n" +
            "}}";

        /// <summary>The npm command as a shell takes it (the IDE hands node and npm's script, each quoted).</summary>
        internal static string NPMPath { get; set; } = "npm";
        /// <summary>
        /// Backing field for NodePath, so the setter can run its permission step; the default
        /// relies on node being found by the shell.
        /// </summary>
        private static string nodePath = "node";

        /// <summary>
        /// Setting a path to an existing file also makes that file readable, writable and
        /// executable. A name such as "node" that is not a file skips that step.
        /// </summary>
        internal static string NodePath
        {
            get { return nodePath; }
            set
            {
                nodePath = value;
                if (File.Exists(nodePath))
                {
                    int status = SetTargetPermissions(nodePath, read: true, write: true, execute: true, verbose: true);
                    if (status != 0)
                    {
                        // A failed permission change ends the whole process with the status it
                        // returned, not just this command.
                        Environment.Exit(status);

                    }
                }
            }
        }

        /// <summary>
        /// The two backend paths can be given as "--npm-path=..." and "--node-path=..."; the
        /// NodePath handler goes through the setter above.
        /// </summary>
        internal static OptionSet options = new OptionSet()
        {
            { "npm-path=", "path to npm backend",
                p => NPMPath = p },
            { "node-path=", "path to node backend",
                p => NodePath = p },
        };

        internal override List<string> ParseCommandLineOptions(string[] args)
        {
            // Mono.Options sets the matching properties and returns the arguments it did not
            // recognise, for the caller to handle.
            return options.Parse(args);
        }

        private void ParseScopedName(string scopedName, out string scope, out string name)
        {
            name = "";
            scope = "";
            string[] scopedNameSplit = scopedName.Trim().Split('/');
            if (scopedNameSplit.Length > 1)
            {
                scope = scopedNameSplit[0];
                name = scopedNameSplit[1];
                return;
            }
            name = scopedNameSplit[0];
        }

        /// <summary>
        /// Flow: back up the project package file, rewrite it for the current build settings, run
        /// npm install, restore the backup, then move the fetched modules into the install path.
        /// node_modules and package-lock.json are removed on every return path after npm has run.
        /// </summary>
        internal override int Install(List<string> args)
        {
            int exit = 0;

            // walk through the package entries in gmpm.json. 
            string InputDir = Path.GetDirectoryName(Program.InputFile);

            dortevel.Log.WriteLine("installing '" + Program.BuildType + "' packages");

            // The backup sits next to the input with ".temp" before the extension, e.g.
            // "proj/gmpm.json" becomes "proj/gmpm.temp.json"; a leftover backup from an earlier
            // run is replaced.
            string ProjectConfigurationPackageTempFile = Path.Combine(InputDir, Path.GetFileNameWithoutExtension(Program.InputFile) + ".temp" + Path.GetExtension(Program.InputFile));
            if (File.Exists(ProjectConfigurationPackageTempFile)) { File.Delete(ProjectConfigurationPackageTempFile); }
            File.Copy(Program.InputFile, ProjectConfigurationPackageTempFile);

            // The rewrite changes the input file in place, which is why the original copy is made
            // first and put back once npm has read it.
            Program.RewritePackageFile(
                Program.InputFile,
                Program.BuildType,
                Program.TargetTriple,
                Program.Platform,
                Program.MajorVersion,
                Program.MinorVersion,
                Program.PatchVersion,
                Program.ReleaseStage);

            exit = NPMInstall(InputDir, Program.Registry);
            // replace the old package file.
            File.Delete(Program.InputFile);
            // Restoring happens before the exit code is checked, so the project file is back to
            // its original text even when npm fails.
            File.Copy(ProjectConfigurationPackageTempFile, Program.InputFile);
            File.Delete(ProjectConfigurationPackageTempFile);

            if (exit != 0)
            {
                dortevel.Log.WriteLine("potential issue when fetching packages, `npm` returned non-zero exit code");
                CleanModules(InputDir);
                return exit;
            }

            dortevel.Log.WriteLine("reformatting '" + Program.BuildType + "' package modules");

            // Runs only after a zero npm exit code, while node_modules still holds the fetched
            // modules.
            exit = ReformatModules(InputDir);
            if (exit != 0)
            {
                dortevel.Log.WriteLine("potential issue when reformatting packages, `npm` returned non-zero exit code");
                CleanModules(InputDir);
                return exit;
            }

            dortevel.Log.WriteLine("tidying workspace");
            // clean up workspace.
            CleanModules(InputDir);
            return exit;
        }

        /// <summary>
        /// Program.InputFile is read here as a scoped package name, not a path. The package's files
        /// are removed along with every package its package.json depends on.
        /// </summary>
        internal override int Uninstall(List<string> args)
        {
            ParseScopedName(Program.InputFile, out string scope, out string name);

            DeleteAllPackageFiles(Program.InstallPath, scope, name, true);

            return 0;
        }

        /// <summary>
        /// Every entry is attempted even after a failure. The result is 1 when any npm publish
        /// returned non-zero, otherwise 0.
        /// </summary>
        internal override int Publish(List<string> args)
        {
            bool status = false;
            foreach (var entry in Program.ParsePackageList(Program.InputFile))
            {
                string inputFile;
                string packageFile;

                // A root source is one whose package file already lies in the folder being
                // published, or whose source root is "_"; npm then publishes from that file's own
                // folder.
                bool isRootSource = entry.sourceRoot == "_" ||
                    Path.GetDirectoryName(entry.packageFile) == entry.sourceRoot;

                if (isRootSource)
                {
                    // For a root source the package file itself gets rewritten, so its original
                    // text is saved to the system temp folder first and copied back after
                    // publishing.
                    packageFile = Path.Join(Path.GetTempPath(), "package.temp.json");
                    if (File.Exists(packageFile)) { File.Delete(packageFile); }
                    File.Copy(entry.packageFile, packageFile);
                    inputFile = entry.packageFile;
                }
                else
                {
                    packageFile = entry.packageFile;
                    // Otherwise the entry's file is copied in as package.json in the source root,
                    // which is what npm publish reads, and deleted afterwards.
                    inputFile = Path.Join(entry.sourceRoot, "package.json");
                }

                if (File.Exists(inputFile)) { File.Delete(inputFile); }
                File.Copy(packageFile, inputFile);

                // Fills the entry's parameters into the copy that npm will read, never into the
                // kept original.
                Program.RewritePackageFileWithParams(inputFile, entry.packageParams);

                int exit = NPMPublish(Path.GetDirectoryName(inputFile), Program.Registry);
                // replace the old package file.

                File.Delete(inputFile);

                if (isRootSource)
                {
                    File.Copy(packageFile, entry.packageFile);
                    File.Delete(packageFile);
                }

                if (exit != 0)
                {
                    status = true;
                    Log.WriteLine("Failed to upload package entry for: " + entry.packageFile + 
                        ". See npm output for more information");
                }

            }

            return status ? 1 : 0;
        }

        internal override int Login(List<string> args)
        {
            // Runs in the install path and only sets the registry for the @gm scope; it does not
            // contact the registry.
            return NPMRemote(Program.InstallPath, Program.Registry);
        }

        internal override Dictionary<string, object> GetAllAvailablePackages(string registryUrl)
        {
            var resultPackages = new Dictionary<string, object>();
            Uri address = new Uri(new Uri(registryUrl), "-/verdaccio/data/packages");

            var client = new HttpClient();

            // The calls block on .Result; an HTTP error status or unreachable registry surfaces as
            // an exception from here.
            dynamic packagesJson = JsonConvert.DeserializeObject(
                    client.GetStringAsync(address).Result);
            List<object> packages = packagesJson.ToObject<List<object>>();

            foreach (dynamic package in packages)
            {
                string packageName = package.name;
                // Keyed by package name; Dictionary.Add throws if the list holds the same name
                // twice.
                resultPackages.Add(packageName, package);
            }

            return resultPackages;
        }

        internal override List<Version> GetAllPackageVersions(string registryUrl, string packageName)
        {
            var resultVersions = new List<Version>();
            Uri address = new Uri(new Uri(registryUrl), packageName);

            var client = CreateRegistryHttpClient();

            dynamic package = JsonConvert.DeserializeObject(
                    client.GetStringAsync(address).Result);
            Dictionary<string, object> versions = package.versions.ToObject<Dictionary<string, object>>();

            foreach (string version in versions.Keys)
            {
                // Only keys under "versions" that parse as a System.Version are listed. A key like
                // "1.0.0-beta" is skipped.
                if (Version.TryParse(version.ToString(), out Version parsedVersion))
                {
                    resultVersions.Add(parsedVersion);
                }
            }

            return resultVersions;
        }

        /// <summary>
        /// Returns null when no installed package file is found. The "version" field goes through
        /// the Version constructor, which throws for strings it cannot parse, such as "1.0.0-beta".
        /// </summary>
        internal override Version GetInstalledPakageVersions(string installRoot, string scopedPackageName)
        {
            string registrationFile = GetInstalledPackageJsonFile(installRoot, scopedPackageName);

            if (registrationFile != null)
            {
                dynamic package = JsonConvert.DeserializeObject(File.ReadAllText(registrationFile));
                string version = package.version;

                return new Version(version);
            }

            return null;
        }

        /// <summary>
        /// Prefers the file a manifest of this package lists, whose name must be exactly
        /// "{scope}.{name}.package.json". If several match, the last one read wins; with none it
        /// falls back to a recursive search by that file name. Returns null when both fail.
        /// </summary>
        internal override string GetInstalledPackageJsonFile(string installRoot, string scopedPackageName)
        {
            ParseScopedName(scopedPackageName, out string scope, out string name);

            // first get file that registered the file. 
            string? registrationFile = null;
            string[]? manifestFiles = GetPackageManifestFiles(installRoot, scope, name);
            if (manifestFiles != null)
            {
                foreach (var file in manifestFiles)
                {
                    foreach (var line in File.ReadAllLines(file))
                    {
                        // Manifest lines are relative paths; here they are joined under
                        // installRoot and then Program.InstallPath.
                        string path = Path.Combine(installRoot, Program.InstallPath, line);
                        if (File.Exists(path) &&
                            Path.GetFileName(path) == scope + "." + name + ".package.json")
                        {
                            registrationFile = path;
                        }
                    }
                }
            }

            if (registrationFile == null)
            {
                // search for any package file. Not sure if this is safe, but it might be. Should look
                // into it some more.
                registrationFile = FindPackageJsonFile(installRoot, scope, name);
            }

            return registrationFile;
        }

        /// <summary>
        /// The installed packages that no other installed package depends on, i.e. the ones the
        /// project's own package file asked for, with the version installed.
        /// </summary>
        internal override Dictionary<string, string> GetInstalledPackageDependencyTreeRoots(string installRoot)
        {
            // Every installed package file adds its name and version, and afterwards every name
            // that appears as someone's dependency is removed. If A's file lists "@gm/b", key
            // ["@gm","b"] is joined back to "@gm/b" and b drops out, leaving A.
            var roots = new Dictionary<string, string>();
            var dependencies = new List<KeyValuePair<string[], string>>();
            // The "*"/"*" pattern matches every manifest in the install root. A missing install
            // root gives null, turned into an empty array so the result is just empty.
            foreach (var manifestFile in GetPackageManifestFiles(installRoot, "*", "*") ?? new string[0])
            {
                foreach (var line in File.ReadAllLines(manifestFile))
                {
                    string path = Path.Combine(installRoot, line);
                    if (path.EndsWith(".package.json") && File.Exists(path))
                    {
                        dynamic package = JsonConvert.DeserializeObject(File.ReadAllText(path));
                        roots[(string)package.name] = (string)package.version;
                        GetPackageDependencies(path, ref dependencies);
                    }
                }
            }

            foreach (var dependency in dependencies)
            {
                roots.Remove(string.Join("/", dependency.Key));
            }

            return roots;
        }

        /// <summary>
        /// npm's own login against the registry: the user document goes with the name and password
        /// as basic credentials, and the registry answers with its fields, a token when the name and
        /// password are accepted (a new name is added as a user), an error otherwise.
        /// </summary>
        internal override Dictionary<string, string> RegistryLogin(string registryUrl, string username, string password)
        {
            // The user name is URL-escaped into the path, e.g. "a b" becomes
            // "org.couchdb.user:a%20b".
            Uri address = new Uri(new Uri(registryUrl), "-/user/org.couchdb.user:" + Uri.EscapeDataString(username));
            string body = JsonConvert.SerializeObject(new Dictionary<string, string> { { "name", username }, { "password", password } });

            var client = CreateRegistryHttpClient();
            var response = client.PutAsync(address, new StringContent(body, Encoding.UTF8, "application/json")).Result;

            // The response body is read whatever the status code, so callers must look in the
            // returned fields for a token or an error.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Registry API requests carry the user's name and password when one is given. (The package
        /// list is read from the registry's web endpoint, which takes no such credentials.)
        /// </summary>
        private static HttpClient CreateRegistryHttpClient()
        {
            var client = new HttpClient();
            if (!string.IsNullOrEmpty(Program.Username))
            {
                // Basic scheme: the Base64 of "name:password" in UTF-8. With no user name set,
                // requests go without an Authorization header.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Program.Username + ":" + Program.Password)));
            }

            return client;
        }

        internal override string CreateProjectPackageFile(Dictionary<string, string> packageNamesToVersion,
            string projectName)
        {
            var packageStrings = new List<string>();

            foreach (var entry in packageNamesToVersion)
            {
                packageStrings.Add($"\"{entry.Key}\" : \"{entry.Value}\"");
            }

            return string.Format(TemplatePackageFileText, projectName, string.Join(",\n\t\t", packageStrings));
        }

        /// <summary>
        /// This client keeps no process or connection open, so there is nothing to stop.
        /// </summary>
        internal override int Shutdown()
        {
            return 0;
        }

        /// <summary>
        /// Executes `npm config set @gm:registry` to register the given registry for the gm scope.
        /// </summary>
        /// <param name="installDir">The directory in which to run the command.</param>
        /// <param name="registry">Registry to use.</param>
        /// <returns>Non-zero if there were errors, otherwise zero.</returns>
        private int NPMRemote(string installDir, string registry)
        {
            return RunShellCommand(installDir, NPMPath + " config set @gm:registry " + QuoteArgument(registry),
                verbose: true);
        }

        /// <summary>
        /// Executes `npm install` in {installDir} to fetch all project packages specified in
        /// the package file located in the project.
        /// </summary>
        /// <param name="installDir">The directory that contains the install configuration.</param>
        /// <param name="registry">The registry to use to fetch packages from.</param>
        /// <returns>Non-zero if there were errors, otherwise zero.</returns>
        private int NPMInstall(string installDir, string registry)
        {
            // Old node_modules and lock file are removed first so npm resolves everything fresh,
            // and ReformatModules only sees modules fetched by this run.
            CleanModules(installDir);
            return RunShellCommand(installDir,
                $"{NPMPath} install --registry {QuoteArgument(registry)} --loglevel verbose", verbose: true);
        }

        private int NPMPublish(string packagePath, string registry)
        {
            // npm publish runs in the folder holding the rewritten package.json.
            return RunShellCommand(packagePath,
                NPMPath + " publish --registry " + QuoteArgument(registry), verbose: true);
        }

        /// <summary>
        /// Lets node evaluate a property path on the folder's package.json and print it, e.g.
        /// "gm.destination". The printed text comes back in output, with a trailing newline that
        /// callers trim.
        /// </summary>
        private (int status, string output) NPMGetAttribute(string installDir, string attribute)
        {

            return RunShellCommandGetOutput(installDir,
                $"\"{NodePath}\" -p \"\"require('./package.json').{attribute}\"\"", verbose: true);
        }

        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        /// <summary>
        /// Removes npm's working output from a project folder; safe to call when neither item
        /// exists.
        /// </summary>
        private void CleanModules(string installDir)
        {
            string modulesDir = Path.Combine(installDir, "node_modules");
            string packageLockFile = Path.Combine(installDir, "package-lock.json");
            if (Directory.Exists(modulesDir))
            {
                Directory.Delete(modulesDir, recursive: true);
            }

            if (File.Exists(packageLockFile))
            {
                File.Delete(packageLockFile);
            }
        }

        private int ReformatModules(string inputDir)
        {
            int status = 0;
            string modulesDir = Path.Combine(inputDir, "node_modules");
            if (!Directory.Exists(modulesDir)) { return status; }

            // Earlier installs of every module go first, with the packages they depended on, so a
            // dependency moved in below is not removed again by its dependant's clean-up.
            foreach (var scopedFolder in Directory.GetDirectories(modulesDir, "@gm*"))
            {
                foreach (var moduleFolder in Directory.GetDirectories(scopedFolder))
                {
                    // First pass: removes what each module being installed had placed before,
                    // together with its recorded dependencies, before any new file is moved.
                    DeleteAllPackageFiles(Program.InstallPath, Path.GetFileName(scopedFolder), Path.GetFileName(moduleFolder), true);
                }
            }

            // walk through all modules, and fetch a valid package file, but in a different 
            // location.
            foreach (var scopedFolder in Directory.GetDirectories(
                modulesDir, "@gm*"))
            {
                if (Directory.Exists(scopedFolder))
                {
                    // walk through each directory in the scoped folder.
                    foreach (var moduleFolder in Directory.GetDirectories(scopedFolder))
                    {
                        // get the `gm.destination` and `version` from package.json
                        (status, var destinationTemp) = NPMGetAttribute(moduleFolder, "gm.destination");
                        // A failed attribute read leaves the remaining modules of this scope
                        // folder unprocessed.
                        if (status != 0) { break; }

                        string destination = destinationTemp.Trim();
                        // The destination is taken relative to the install path, e.g. "gm/core"
                        // under "lib" gives "lib/gm/core". Path.Combine keeps an absolute
                        // destination as given, so the check below is what catches it.
                        destination = Path.Combine(Program.InstallPath, destination.Trim());
                        // A destination that resolves outside the install path, such as "../x" or
                        // an absolute path elsewhere, is logged and the module skipped, with its
                        // files left in node_modules.
                        if (!IsWithinInstallPath(destination))
                        {
                            Log.WriteError("destination '{0}' for module '{1}' is outside of the install path",
                                destinationTemp.Trim(), moduleFolder);
                            continue;
                        }

                        (status, var versionStringTemp) = NPMGetAttribute(moduleFolder, "version");
                        if (status != 0) { break; }
                        string versionString = versionStringTemp.Trim();

                        (status, var nameTemp) = NPMGetAttribute(moduleFolder, "name");
                        if (status != 0) { break; }
                        string name = nameTemp.Trim();

                        string moduleName = null;
                        string moduleScope = null;
                        // The scope and name come from the package.json "name" field, not from the
                        // folder names, and are what the manifest and renamed package file are
                        // keyed on.
                        ParseScopedName(name, out moduleScope, out moduleName);

                        // Files from any earlier install of the same module are removed first,
                        // leaving the packages it depended on in place. The new files then replace
                        // them instead of mixing with the old ones.
                        DeleteAllPackageFiles(Program.InstallPath, moduleScope, moduleName, false);

                        // Creates the whole destination chain; it does nothing if the folder
                        // already exists.
                        Directory.CreateDirectory(destination);

                        var manifestOutputEntries = new List<string>();
                        // The package file is moved and renamed first, so the MoveAllFiles pass no
                        // longer sees package.json in the module folder.
                        MovePackageFile(moduleFolder, destination, moduleScope, moduleName, ref manifestOutputEntries);
                        // then move all other files too.
                        MoveAllFiles(moduleFolder, destination, ref manifestOutputEntries);

                        // The manifest records every moved file relative to the install path;
                        // uninstall and lookups depend on it.
                        CreateManifestFile(moduleScope, moduleName, versionString, ref manifestOutputEntries);
                    }
                }
            }

            return status;
        }

        private static bool IsWithinInstallPath(string path)
        {
            // An empty install path means the current directory. Both paths are made absolute and
            // trailing separators trimmed before comparing.
            string root = Path.GetFullPath(string.IsNullOrEmpty(Program.InstallPath) ? "." : Program.InstallPath);
            root = Path.TrimEndingDirectorySeparator(root);
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // Appending the separator keeps a sibling with a longer name from matching: with root
            // "/p/lib", "/p/lib2/x" starts with "/p/lib" but not "/p/lib/", so it is rejected. The
            // comparison ignores case.
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private string[] GetPackageManifestFiles(string installPath, string packageScope, string packageName)
        {
            // Manifest names are "{scope}-{name}-{version}.manifest"; the wildcard stands for any
            // version, and "*" for scope and name matches all manifests.
            string filenameSearchString = string.Format("{0}-{1}-*.manifest", packageScope, packageName);

            if (Directory.Exists(installPath))
            {
                // Only the top level of the install path is searched, which is where
                // CreateManifestFile writes.
                return Directory.GetFiles(installPath, filenameSearchString, SearchOption.TopDirectoryOnly);
            }

            // Null, not an empty array, when the folder is missing; every caller checks for it.
            return null;
        }

        private string FindPackageJsonFile(string installPath, string packageScope, string packageName)
        {
            string filenameSearchString = packageScope + "." + packageName + ".package.json";

            if (Directory.Exists(installPath))
            {
                // Searches every subfolder and takes the first file returned; the search order is
                // not defined, so with several copies any one may come back.
                string[] files = Directory.GetFiles(installPath, filenameSearchString, SearchOption.AllDirectories);

                if (files.Length > 0)
                {
                    return files[0];
                }

            }

            return null;
        }

        private void DeleteAllPackageFiles(string installPath, string packageScope, string packageName,
            bool deleteDependencies)
        {
            // Deletes every file listed by every manifest of this package, then the manifest. When
            // asked, it then does the same for each package its package file depends on.
            string[] manifestFiles = GetPackageManifestFiles(installPath, packageScope, packageName);
            if (manifestFiles != null)
            {
                var dependencies = new List<KeyValuePair<string[], string>>();
                foreach (var manifestFile in manifestFiles)
                {
                    // Dependencies are gathered per manifest, so each manifest's dependency walk
                    // only covers what that install depended on.
                    dependencies.Clear();
                    foreach (var entry in File.ReadAllLines(manifestFile))
                    {
                        string path = Path.Combine(installPath, entry);
                        if (File.Exists(path))
                        {
                            // get all dependency files before deleting, if applicable
                            if (deleteDependencies)
                            {
                                if (path.EndsWith(".package.json"))
                                {
                                    GetPackageDependencies(path, ref dependencies);
                                }
                            }
                            // Dependencies are read above before this delete because the package
                            // file is their only record.
                            File.Delete(path);
                        }

                        // Runs even when the listed file was already gone, so empty folders from a
                        // partly removed install are also pruned.
                        DeleteAllPackageDirectories(Path.GetDirectoryName(path));
                    }

                    // The manifest is deleted before recursing, so a dependency cycle ends:
                    // returning to this package finds no manifest and does nothing.
                    File.Delete(manifestFile);

                    // then recursively proceed to delete dependencies.
                    if (deleteDependencies)
                    {
                        foreach (var dependency in dependencies)
                        {
                            var keys = dependency.Key;
                            // Each dependency name was split on '/', so keys[0] is the scope and
                            // keys[1] the name. An unscoped dependency yields a one-element array
                            // here and is looked up with an empty scope.
                            if (keys.Length > 1)
                            {
                                DeleteAllPackageFiles(installPath, keys[0], keys[1], true);
                            }
                            else
                            {
                                DeleteAllPackageFiles(installPath, "", keys[0], true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the folder only if it is empty and then retries with its parent, so a chain of
        /// empty folders is removed bottom-up. It stops at the install path itself, compared by
        /// full path ignoring case.
        /// </summary>
        private void DeleteAllPackageDirectories(string dir)
        {
            if (String.Equals(Path.GetFullPath(dir), Path.GetFullPath(Program.InstallPath),
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (Directory.Exists(dir) && Directory.GetDirectories(dir).Length == 0 && Directory.GetFiles(dir).Length == 0)
            {
                Directory.Delete(dir);
                var parentPath = Path.GetFullPath(Path.Combine(dir, ".."));
                DeleteAllPackageDirectories(parentPath);
            }
        }

        private void GetPackageDependencies(string packageFilename, ref List<KeyValuePair<string[], string>> dependencies)
        {
            dynamic packageJson = JsonConvert.DeserializeObject(
                File.ReadAllText(packageFilename));

            dynamic packageDependencies = packageJson?.dependencies;

            if (packageDependencies != null)
            {
                foreach (var dependency in packageDependencies)
                {
                    string[] packageScopedName = ((string)dependency.Name).Split('/');
                    dependencies.Add(new KeyValuePair<string[], string>(packageScopedName, (string)dependency.Value));
                }
            }
        }

        private void CreateManifestFile(string moduleScope, string moduleName, string versionString, ref List<string> list)
        {
            string filename = string.Format("{0}-{1}-{2}.manifest", moduleScope, moduleName, versionString);
            string path = Path.Combine(Program.InstallPath, filename);
            if (Directory.Exists(path))
            {
                File.Delete(path);
            }

            File.WriteAllText(path, string.Join("\n", list.ToArray()));
        }

        private static void MovePackageFile(string source, string destination, string moduleScope, string moduleName, 
            ref List<string> list)
        {
            string src = Path.Combine(source, "package.json");
            // Renaming to "{scope}.{name}.package.json" lets several modules share one destination
            // folder and is the name the lookup methods search for.
            string dest = Path.Combine(destination, moduleScope + "." + moduleName + ".package.json");
            if (!File.Exists(src))
            {
                Log.WriteError("missing package file '{0}' for module '{1}'", src, moduleName);
                // With no package.json nothing is recorded, but the caller still goes on to move
                // the other files and write the manifest.
                return;
            }

            if (File.Exists(dest))
            {
                Log.WriteLine("package file '{0}' for module '{1}/{2}' already exists. file will be removed",
                    dest, moduleScope, moduleName);
                File.Delete(dest);
            }

            // The entry is added before the move and stored relative to the install path, matching
            // how manifest lines are read back.
            list.Add(Path.GetRelativePath(Program.InstallPath, dest));
            File.Move(src, dest);
        }

        /// <summary>
        /// Moves the tree recursively, recording only files. Folders are not listed;
        /// DeleteAllPackageDirectories removes them once emptied.
        /// </summary>
        private static void MoveAllFiles(string source, string destination, ref List<string> list)
        {
            foreach (var file in Directory.GetFiles(source))
            {
                string filename = Path.GetFileName(file);
                var dest = Path.Combine(destination, filename);
                if (File.Exists(dest))
                {
                    // A file already at the destination, from another module or an earlier run, is
                    // deleted so the move does not throw.
                    Log.WriteLine("package file '{0}' already exists. file will be removed", dest);
                    File.Delete(dest);
                }

                list.Add(Path.GetRelativePath(Program.InstallPath, dest));
                File.Move(file, dest);
            }

            foreach (var dir in Directory.GetDirectories(source))
            {
                string dirname = Path.GetFileName(dir);
                var dest = Path.Combine(destination, dirname);
                if (!Directory.Exists(dest))
                {
                    Directory.CreateDirectory(dest);
                }
                else
                {
                    // An existing folder is not replaced; its contents are merged with the
                    // incoming ones and the merge is logged as an error.
                    Log.WriteError("merging directories '{0}' and '{1}'", dir, dest);
                }

                MoveAllFiles(dir, dest, ref list);
            }
        }
    }
}
