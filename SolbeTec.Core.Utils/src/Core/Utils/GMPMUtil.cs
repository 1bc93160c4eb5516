/*
 * Wraps an external package-manager assembly that is loaded at runtime, calling its static methods
 * through reflection and adding argument checks, a single-install guard and Node cache setup.
 * LoadGMPMAssembly must run first: it resolves every MethodInfo and sets gmpmAssemblyLoaded, which
 * InitialiseGMPMWithNPM checks before anything else. Initialisation either uses custom npm/node
 * commands or checks a Node cache under a root folder. If that cache is absent or will not run, it
 * extracts a bundled zip asynchronously and retries. Install calls write a package.json into a
 * temp folder, pass its path to the assembly's install process and then delete it. The static
 * Updating flag and packageManagerExitCode are shared by all calls.
 */
using Core;
using Core.CoreOS;
using Core.CoreOS.System;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Outcome of a GMPM operation; GMPMResult(true) gives a plain success with reason None and
    /// exitCode 0, and exitCode holds the assembly's code only in the GMPMFailed results built
    /// below.
    /// </summary>
    public record GMPMResult
    {
        public bool success;
        /// <summary>
        /// Stays empty in every result built in this file except extraction failure, which carries
        /// the zip error text.
        /// </summary>
        public string message = string.Empty;
        public GMPMFailReason reason;
        public int exitCode;

        /// <summary>
        /// Parameters map one-to-one onto the fields, and the defaults let callers pass only the
        /// success flag.
        /// </summary>
        public GMPMResult(bool _success, string _message = "", GMPMFailReason _reason = GMPMFailReason.None, int _exitCode = 0)
        {
            success = _success;
            message = _message;
            reason = _reason;
            exitCode = _exitCode;
        }
    }

    /// <summary>
    /// Each non-None value is returned by one specific check in GMPMUtil, so the reason tells which
    /// check stopped the call.
    /// </summary>
    public enum GMPMFailReason
    {
        None,               // operation was successful
        InvokeMultiple,     // trying to install/uninstall while processing another install/uninstall
        InvalidPackagesFile,// invalid package file (e.g. nullorwhitespace)
        InvalidInstallDir,  // invalid install dir (e.g. nullorwhitespace)
        InvalidRemote,      // invalid remote (e.g. nullorwhitespace)
        UnableToExtractNPM, // unable to extract npm
        GMPMFailed,         // gmpm failed; exit code != 0
        GMPMAssemblyNotLoaded // GMPM has not been loaded into our relevant assembly
    }

    /// <summary>
    /// All state is static and unsynchronised, so every caller in the process shares one loaded
    /// assembly, one init state and one install guard.
    /// </summary>
    public static class GMPMUtil
    {
        #region Private statics

        // Registry login
        private static MethodInfo gmpmRegistryLogin;

        // Common custom packages installer
        private static bool Updating = false;
        /// <summary>
        /// Last exit code from InitWithNPM or RunInstallProcess; install resets it to 0 before each
        /// run and sets -1 when the reflective call throws, and init failures report it in their
        /// result.
        /// </summary>
        private static int packageManagerExitCode = 0;
        /// <summary>
        /// These fields stay null until LoadGMPMAssembly finds the matching public static method;
        /// the wrappers below call Invoke on them without checking, so using one earlier throws
        /// NullReferenceException.
        /// </summary>
        private static MethodInfo gmpmInitWithNPMMethod;
        private static MethodInfo gmpmRunInstallProcessMethod;
        private static MethodInfo gmpmRunUninstallProcessMethod;
        private static MethodInfo gmpmGetAvailablePackagesMethod;
        private static MethodInfo gmpmGetPackageVersionsMethod;
        private static MethodInfo gmpmGetInstalledPackageJsonFileMethod;
        private static MethodInfo gmpmGetInstalledPackageVersionsMethod;
        private static MethodInfo gmpmGetAllInstalledPackageDependencyTreeRootsMethod;
        private static MethodInfo gmpmCreatePackageFileMethod;
        #endregion

        #region Public statics

        /// <summary>
        /// Becomes true once an assembly has loaded and its method lookups have run; it is reset to
        /// false only when both the normal and debug loads fail.
        /// </summary>
        public static bool gmpmAssemblyLoaded = false;
        /// <summary>
        /// Set only by the two-argument InitialiseGMPMWithNPM from the exit code; once true, the
        /// callback overload skips all setup and reports success at once.
        /// </summary>
        public static bool gmpmInitialised = false;

        #endregion

        #region GMPM


        /// <summary>
        /// Prepare methods in gmpm assembly for calling
        /// </summary>
        /// <param name="_gmpmPath"></param>
        public static void LoadGMPMAssembly(string _gmpmPath)
        {
            // handle exe paths
            if (Path.GetExtension(_gmpmPath) == ".exe")
            {
                // Example: "C:\tools\gmpm.exe" becomes "C:\tools\gmpm.dll" in the same folder, and
                // that dll is what gets loaded.
                _gmpmPath = Path.Combine( Path.GetDirectoryName(_gmpmPath), Path.GetFileNameWithoutExtension(_gmpmPath)+".dll");
            }
            Log.WriteLine(eLog.Default, "GMPM: Loading assembly {0}", _gmpmPath);

            // load gmpm assembly
            Assembly gmpmAssembly = null;
            try
            {
                // LoadFrom throws on a missing or unloadable file, which sends control to the
                // debug-name fallback.
                gmpmAssembly = Assembly.LoadFrom(_gmpmPath);
                Log.WriteLine(eLog.Default, "GMPM: Assembly loaded successfully {0}", _gmpmPath);
            }
            catch (Exception)
            {
                // The fallback adds "d" before the extension in the same folder, e.g. "gmpm.dll"
                // becomes "gmpmd.dll".
                _gmpmPath = Path.Combine( Path.GetDirectoryName(_gmpmPath), Path.GetFileNameWithoutExtension(_gmpmPath) + "d" + Path.GetExtension(_gmpmPath) );
                Log.WriteLine(eLog.Default, "GMPM: Assembly load failed. Attempting to load debug assembly {0}", _gmpmPath);
                try
                {
                    gmpmAssembly = Assembly.LoadFrom(_gmpmPath);
                    Log.WriteLine(eLog.Default, "GMPM: Debug assembly loaded successfully {0}", _gmpmPath);
                }
                catch (Exception)
                {
                    // we don't really care what went wrong - the below logging is sufficient
                    Log.WriteLine(eLog.Default, "GMPM: Debug assembly load failed {0}", _gmpmPath);
                    // gmpmAssembly stays null here, so the method lookup below is skipped.
                    gmpmAssemblyLoaded = false;
                }
            }

            // get methods from assembly
            if (gmpmAssembly != null)
            {
                Log.WriteLine(eLog.Default, "GMPM: Obtaining assembly methods {0}", _gmpmPath);

                // Every method below must be public and static on the type named "gmpm.Program";
                // if a name is absent, GetMethod returns null and that field stays null.
                var gmpmProgramType = gmpmAssembly.GetType("gmpm.Program");
                gmpmInitWithNPMMethod = gmpmProgramType.GetMethod("InitWithNPM", BindingFlags.Public | BindingFlags.Static);
                gmpmRunInstallProcessMethod = gmpmProgramType.GetMethod("RunInstallProcess", BindingFlags.Public | BindingFlags.Static);
                gmpmRunUninstallProcessMethod = gmpmProgramType.GetMethod("RunUninstallProcess", BindingFlags.Public | BindingFlags.Static);
                gmpmGetAvailablePackagesMethod = gmpmProgramType.GetMethod("GetAvailablePackages", BindingFlags.Public | BindingFlags.Static);
                gmpmGetPackageVersionsMethod = gmpmProgramType.GetMethod("GetPackageVersions", BindingFlags.Public | BindingFlags.Static);
                gmpmGetInstalledPackageJsonFileMethod = gmpmProgramType.GetMethod("GetInstalledPackageJsonFile", BindingFlags.Public | BindingFlags.Static);
                gmpmGetInstalledPackageVersionsMethod = gmpmProgramType.GetMethod("GetInstalledPackageVersions", BindingFlags.Public | BindingFlags.Static);
                gmpmGetAllInstalledPackageDependencyTreeRootsMethod = gmpmProgramType.GetMethod("GetAllInstalledPackageDependencyTreeRoots", BindingFlags.Public | BindingFlags.Static);
                gmpmCreatePackageFileMethod = gmpmProgramType.GetMethod("CreatePackageFile", BindingFlags.Public | BindingFlags.Static);
                gmpmRegistryLogin = gmpmProgramType.GetMethod("RegistryLogin", BindingFlags.Public | BindingFlags.Static);

                // Marks only that the assembly loaded; it does not check that each GetMethod call
                // found its method.
                gmpmAssemblyLoaded = true;
            }

            // report
            Log.WriteLine(eLog.Default, "GMPM: Assembly setup {0}", gmpmAssemblyLoaded ? "successful" : "failed");
        }

        /// <summary>
        /// Perform initialisation. If NPM has not yet been extracted then do so; callback when complete and/or failure
        /// If customNPMPath and customNodePath are filled, they are used instead of nodeRootPath
        /// </summary>
        /// <param name="nodeRootPath"></param>
        /// <param name="customNPMPath"></param>
        /// <param name="customNodePath"></param>
        /// <param name="onComplete"></param>
        public static void InitialiseGMPMWithNPM(string nodeRootPath, string customNPMPath, string customNodePath,  Action<GMPMResult> onComplete)
        {
            // prepare the gmpm methods, and report if there is failure
            if (gmpmAssemblyLoaded == false)
            {
                // Failures go through the callback rather than an exception, and a null callback
                // is allowed.
                onComplete?.Invoke(new GMPMResult(false, "", GMPMFailReason.GMPMAssemblyNotLoaded));
                return;
            }

            // When already initialised, every branch is skipped and control falls through to the
            // success report.
            if( gmpmInitialised == false)
            {
                // Attempt soft init if provided
                if(!string.IsNullOrEmpty(customNPMPath) && !string.IsNullOrEmpty(customNodePath))
                {
                    // Custom commands take precedence over the cache and are passed as given,
                    // without the quoting that GetCacheNPMPath and GetCacheNodePath add; both must
                    // be non-empty, or the cache route is used.
                    InitialiseGMPMWithNPM(customNPMPath, customNodePath);
                    if (gmpmInitialised == false)
                    {
                        onComplete?.Invoke(new GMPMResult(false, "", GMPMFailReason.GMPMFailed, packageManagerExitCode));
                        return;
                    }
                }

                // if the node package is not resident in the PackageCache, then extract it
                else if (ValidateNodeCache(nodeRootPath) == false)
                {
                    // Extraction runs asynchronously, so this call returns without invoking
                    // onComplete; gmpmInitialised is still false afterwards, so the final success
                    // check does not fire, and onComplete is called later from this lambda.
                    ExtractNodePackage(nodeRootPath, (result) =>
                    {
                        // if successful, then kick-off again now that node package is valid
                        if (result.success && ValidateNodeCache(nodeRootPath))
                        {
                            // Re-enters with the same arguments; the cache now validates, so the
                            // plain init branch runs and reports through the same onComplete.
                            InitialiseGMPMWithNPM(nodeRootPath, customNPMPath, customNodePath, onComplete);
                            return;
                        }

                        // otherwise pass on the failure report
                        onComplete?.Invoke(result);
                        return;
                    });
                }
                // otherwise simply go ahead
                else
                {
                    // The cache helpers return commands already quoted: double quotes on OS type 0
                    // and single quotes on types 1 and 2.
                    InitialiseGMPMWithNPM(GetCacheNPMPath(nodeRootPath), GetCacheNodePath(nodeRootPath));
                    if (gmpmInitialised == false)
                    {
                        onComplete?.Invoke(new GMPMResult(false, "", GMPMFailReason.GMPMFailed, packageManagerExitCode));
                        return;
                    }
                }
            }
            
            // inform of success
            if (gmpmInitialised == true)
            {
                // Reached after a first successful init or at once on later calls; a pending
                // extraction never reaches this point.
                onComplete?.Invoke(new GMPMResult(true));
            }
        }

        /// <summary>
        /// Calls GMPM InitWithNPM with the given npm and node paths
        /// </summary>
        /// <param name="_npmPath"></param>
        /// <param name="_nodePath"></param>
        public static void InitialiseGMPMWithNPM(string _npmPath, string _nodePath)
        {
            // parse
            packageManagerExitCode = (int)gmpmInitWithNPMMethod.Invoke(null, new object[] { _npmPath, _nodePath, new Action<string>(s =>{ StudioConsole.Write(s); }), new Action<string>(s => { StudioConsole.Write(s); }) });
            // InitWithNPM receives the npm command, the node command and two text callbacks, both
            // routed to StudioConsole; it does not check gmpmAssemblyLoaded, and an exception
            // inside the target reaches the caller wrapped in a TargetInvocationException.
            gmpmInitialised = (packageManagerExitCode == 0);
        }

        /// <summary>
        /// Null credentials are replaced with empty strings before the call, and the dictionary
        /// returned by RegistryLogin is passed back as is.
        /// </summary>
        public static Dictionary<string, string> InvokeGMPMRegistryLogin(string _packageRemote, string _username, string _password)
        {
            return (Dictionary<string, string>)gmpmRegistryLogin.Invoke(null, new object[] { _packageRemote, (_username ?? string.Empty), (_password ?? string.Empty) });
        }

        /// <summary>
        /// Uses the same null-to-empty credential rule as the registry login; the result is cast
        /// straight from the assembly's return value.
        /// </summary>
        public static Dictionary<string, object> GetAvailablePackages(string _packageRemote, string _username, string _password)
        {
            return (Dictionary<string, object>)gmpmGetAvailablePackagesMethod.Invoke(null, new object[] { _packageRemote, (_username ?? string.Empty), (_password ?? string.Empty) });
        }

        /// <summary>
        /// Returns the version list reported by the assembly for one package on the given remote,
        /// with null credentials passed as empty strings.
        /// </summary>
        public static List<string> GetPackageVersions(string _packageRemote, string _packageName, string _username, string _password)
        {
            return (List<string>)gmpmGetPackageVersionsMethod.Invoke(null, new object[] { _packageRemote, _packageName, (_username ?? string.Empty), (_password ?? string.Empty) });
        }

        /// <summary>
        /// Returns the assembly's string for the installed package's JSON file under the install
        /// root, with no processing here.
        /// </summary>
        public static string GetInstalledPackageJsonFile(string _installRoot, string _scopedPackageName)
        {
            return (string)gmpmGetInstalledPackageJsonFileMethod.Invoke(null, new object[] { _installRoot, _scopedPackageName });
        }

        /// <summary>
        /// Looks up installed versions for the named packages in one call; the returned dictionary
        /// comes straight from the assembly.
        /// </summary>
        public static Dictionary<string, string> GetInstalledPackageVersions(string _packagesInstallDir, List<string> _packageNames)
        {
            return (Dictionary<string, string>)gmpmGetInstalledPackageVersionsMethod.Invoke(null, new object[] { _packagesInstallDir, _packageNames });
        }

        /// <summary>
        /// Gets a list of packages that installed from a project's package.json, along with the version chosen to be installed
        /// (ie package versions installed based off the primary project)
        /// </summary>
        public static Dictionary<string,string> GetInstalledPackageDependencyTreeRoots(string _packagesInstallDir)
        {
            // A thin reflective call; any exception inside the assembly reaches the caller wrapped
            // in a TargetInvocationException.
            return (Dictionary<string, string>)gmpmGetAllInstalledPackageDependencyTreeRootsMethod.Invoke(null, new object[] { _packagesInstallDir });
        }

        /// <summary>
        /// Returns the raw uninstall exit code; unlike install, it has no Updating guard, no
        /// argument checks and no exception handling.
        /// </summary>
        public static int InvokeGMPMRunUninstallProcess(string _packageToUninstall, string _packagesInstallDir)
        {
            return (int)gmpmRunUninstallProcessMethod.Invoke(null, new object[] { _packageToUninstall, _packagesInstallDir });
        }


        /// <summary>
        /// Install from json string
        /// </summary>
        /// <param name="_packageJsonString"></param>
        /// <param name="_packagesInstallDir"></param>
        /// <param name="_packageRemote"></param>
        /// <returns></returns>
        public static Task<GMPMResult> InvokeGMPMRunInstallProcessFromJson(string _packageJsonString, string _packagesInstallDir, string _packageRemote)
        {
            // Empty or whitespace JSON is rejected before any file is written.
            if (string.IsNullOrWhiteSpace(_packageJsonString))
            {
                return Task.FromResult(new GMPMResult(false, "", GMPMFailReason.InvalidPackagesFile));
            }

            // Every JSON install uses the fixed temp subfolder "json_package", so each call
            // replaces the previous package.json.
            string packageFile = GetTempInstallPath("json_package");
            if (File.Exists(packageFile))
            {
                File.Delete(packageFile);
            }

            // InvokeGMPMRunInstallProcess deletes this file after an install attempt, but its
            // early rejections, such as InvokeMultiple, leave it on disk.
            File.WriteAllText(packageFile, _packageJsonString);

            // install 
            return InvokeGMPMRunInstallProcess(packageFile, _packagesInstallDir, _packageRemote);
        }

        public static Task<GMPMResult> InvokeGMPMRunInstallProcessFromDictionary(Dictionary<string, string> _packageNamesToVersion, string _packagesInstallDir, string _packageRemote)
        {
            // An empty map is rejected, while a null map throws NullReferenceException on Count.
            if (_packageNamesToVersion.Count == 0)
            {
                return Task.FromResult(new GMPMResult(false, "", GMPMFailReason.InvalidPackagesFile));
            }

            // create package file
            string packageFile = GetTempInstallPath(_packageNamesToVersion.Keys.First());
            // The assembly writes the name-to-version map into packageFile, and the third argument
            // "default" is passed as is.
            gmpmCreatePackageFileMethod.Invoke(null, new object[] { packageFile, _packageNamesToVersion, "default" });

            // install 
            return InvokeGMPMRunInstallProcess(packageFile, _packagesInstallDir, _packageRemote);
        }
        
        /// <summary>
        /// Creates &lt;temp&gt;/GameMaker/PackageInstalls/&lt;subfolder&gt; if needed and returns
        /// its package.json path, deleting any existing file there so callers always start without
        /// one.
        /// </summary>
        private static string GetTempInstallPath(string _subFolder)
        {
            string installDir = Path.Combine(Path.GetTempPath(), "GameMaker", "PackageInstalls", _subFolder);
            Directory.CreateDirectory(installDir);
            string packageFile = Path.Combine(installDir, "package.json");
            if (File.Exists(packageFile))
            {
                File.Delete(packageFile);
            }

            return packageFile;
        }

        public static Task<GMPMResult> InvokeGMPMRunInstallProcess(string _packagesFile, string _packagesInstallDir, string _packageRemote)
        {
            // Checks run in this order, so a call made during an install gets InvokeMultiple even
            // if its arguments are also invalid; the guard is a plain bool with no lock.
            if (Updating)
            {
                return Task.FromResult(new GMPMResult(false, "", GMPMFailReason.InvokeMultiple));
            }

            if (string.IsNullOrWhiteSpace(_packagesFile))
            {
                return Task.FromResult(new GMPMResult(false, "", GMPMFailReason.InvalidPackagesFile));
            }

            if (string.IsNullOrWhiteSpace(_packagesInstallDir))
            {
                return Task.FromResult(new GMPMResult(false, "", GMPMFailReason.InvalidInstallDir));
            }

            if (string.IsNullOrWhiteSpace(_packageRemote))
            {
                return Task.FromResult(new GMPMResult(false, "", GMPMFailReason.InvalidRemote));

            }

            // Set only after every check has passed, so a rejected call never blocks later
            // installs.
            Updating = true;
            packageManagerExitCode = 0;

            // track run duration
            Stopwatch sw = Stopwatch.StartNew();

            // attempt install
            try
            {               
                // Runs synchronously on the caller's thread; the Task returned below has already
                // completed.
                packageManagerExitCode = (int)gmpmRunInstallProcessMethod.Invoke(null, new object[] { _packagesFile, _packagesInstallDir, _packageRemote });
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Default, "GMPM:RunInstallProcess failed: {0}", e.Message);
                // -1 marks a thrown exception, so any invoke failure becomes GMPMFailed with
                // exitCode -1; because the target's own exception is wrapped, its details are
                // logged from InnerException.
                packageManagerExitCode = -1;
                if (e.InnerException != null)
                {
                    Log.WriteLine(eLog.Default, "InnerException : {0}", e.InnerException.Message);
                    Log.WriteLine(eLog.Default, e.InnerException.StackTrace.ToString());
                }
            }

            // stop watch
            sw.Stop();
            long ms = sw.ElapsedMilliseconds;
            Console.WriteLine("GMPM:RunInstallProcess: ms:{0}", ms);
            // Cleared on both the success and exception paths, since the catch handles every
            // exception.
            Updating = false;

            // delete installed package file
            File.Delete(_packagesFile);

            // done
            return Task.FromResult((packageManagerExitCode == 0) ? new GMPMResult(true) : new GMPMResult(false, "", GMPMFailReason.GMPMFailed, packageManagerExitCode));
        }

        
        
        #endregion

        #region NPM

        /// <summary>
        /// Returns true only if the node binary exists under &lt;root&gt;/node and "node --version"
        /// exits 0; OS type 0 looks for node.exe, types 1 and 2 look for bin/node, and any other
        /// type throws NotImplementedException.
        /// </summary>
        public static bool ValidateNodeCache(string _nodeRoot)
        {
            string nodePath = null;
            switch ((int)global::Core.CoreOS.System.Platform.OSType)
            {
                case 0:
                    nodePath = Path.Combine(_nodeRoot, "node", "node.exe");
                    break;
                case 1:
                    nodePath = Path.Combine(_nodeRoot, "node", "bin", "node");
                    break;
                case 2:
                    nodePath = Path.Combine(_nodeRoot, "node", "bin", "node");
                    break;
                default:
                    Console.WriteLine("GMPM is not supported for this OS type");
                    throw new NotImplementedException();
            }

            // attempt to run Node
            if (!string.IsNullOrWhiteSpace(nodePath) && (File.Exists(nodePath)))
            {
                // The same process object is run again after chmod, so the second try repeats
                // exactly the same command.
                CmdProcess process = new CmdProcess(nodePath, "--version");
                int exitCode = process.Run();
                if (exitCode == 0)
                {
                    return true;
                }
                // ensure the file is marked as executable on non-windows OSs
                else if (global::Core.CoreOS.System.Platform.OSType != 0)
                {
                    // Example: for /r/node/bin/node this runs chmod +x "/r/node/bin/node"; the
                    // chmod exit code is ignored, and only the second --version run decides the
                    // result.
                    CmdProcess ensureExec = new CmdProcess("chmod", string.Format("+x \"{0}\"", nodePath));
                    ensureExec.Run();
                    exitCode = process.Run();
                    if (exitCode == 0)
                    {
                        return true;
                    }
                }

                // The binary exists but will not run, so the cache counts as invalid and the
                // caller extracts the zip again.
                return false;
            }       
            
            // does not exist
            return false;
        }

        /// <summary>
        /// Returns a command line ready to run: on type 0 the quoted npm.cmd; on types 1 and 2 the
        /// node binary followed by npm-cli.js, e.g. '/r/node/bin/node'
        /// '/r/node/lib/node_modules/npm/bin/npm-cli.js'.
        /// </summary>
        public static string GetCacheNPMPath(string _nodeRoot)
        {
            switch ((int)global::Core.CoreOS.System.Platform.OSType)
            {
                case 0:
                    {
                        string command = Path.Combine(_nodeRoot, "node", "npm.cmd");
                        return $"\"{command}\"";
                    }
                case 1:
                    {
                        string command = Path.Combine(_nodeRoot, "node", "bin", "node");
                        string args = Path.Combine(_nodeRoot, "node", "lib", "node_modules", "npm", "bin", "npm-cli.js");
                        return $"'{command}' '{args}'";
                    }
                case 2:
                    {
                        string command = Path.Combine(_nodeRoot, "node", "bin", "node");
                        string args = Path.Combine(_nodeRoot, "node", "lib", "node_modules", "npm", "bin", "npm-cli.js");
                        return $"'{command}' '{args}'";
                    }
                default:
                    Console.WriteLine("GMPM is not supported for this OS type");
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Uses the same binary paths that ValidateNodeCache checks, quoted the same way as
        /// GetCacheNPMPath for each OS type.
        /// </summary>
        public static string GetCacheNodePath(string _nodeRoot)
        {
            switch ((int)global::Core.CoreOS.System.Platform.OSType)
            {
                case 0:
                    {
                        string command = Path.Combine(_nodeRoot, "node", "node.exe");
                        return $"\"{command}\"";
                    }
                case 1:
                    {
                        string command = Path.Combine(_nodeRoot, "node", "bin", "node");
                        return $"'{command}'";
                    }
                case 2:
                    {
                        string command = Path.Combine(_nodeRoot, "node", "bin", "node");
                        return $"'{command}'";
                    }
                default:
                    Console.WriteLine("GMPM is not supported for this OS type");
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Extract a node package from path
        /// </summary>
        /// <param name="_destDir">Extract npm to this location</param>
        /// <param name="_onComplete">Extraction complete callback</param>
        /// <param name="_progress">Extraction progress callback</param>
        public static void ExtractNodePackage(string _destDir, Action<GMPMResult> _onComplete = null, Action<float> _progress = null)
        {
            // The zip must sit in the same folder as the file that ${gmpm_path} expands to, under
            // this fixed name; ValidateNodeCache later looks for <destDir>/node, so the archive
            // has to produce that folder.
            string zipPath = Path.Combine( Path.GetDirectoryName(MacroExpansion.Expand("${gmpm_path}")) , "node-v18.17.1.zip");
            // ExtractAsync returns before extraction ends, and results reach _onComplete from the
            // completion callback; progress is scaled to 0..0.8, e.g. 50 percent reports 0.4.
            ZipUtil.ExtractAsync(zipPath, _destDir, (bool _success, string _errorMsg) =>
            {
                // on complete
                Log.WriteLine(eLog.Default, "Extract Complete:success={0}", _success);
                if (_success == false)
                {
                    // Failure carries the extractor's error text as the message.
                    _onComplete?.Invoke(new GMPMResult(false, _errorMsg, GMPMFailReason.UnableToExtractNPM));
                    return;
                }

                // report success
                _onComplete?.Invoke(new GMPMResult(true, "", GMPMFailReason.None));


            }, (int _percentComplete) =>
            {
                // on progress
                _progress?.Invoke(((float)_percentComplete * 0.01f) * 0.8f);
                return;

            }, ZipUtil.ArchiveType.Zip);
            return;
        }

        #endregion
    }
}
