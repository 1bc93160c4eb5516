/*
 * Runs a package manager either as a command-line tool or as a library called by a host. From the
 * command line, Main parses the shared options into static fields, picks a package client, lets
 * that client parse the leftover arguments, and dispatches on the mode through Run. As a library,
 * an Init method first picks and configures the backend, and the Run*, query and file methods then
 * work through the static currentClient and option fields, which keep their values between calls.
 * Package names and package files carry placeholders, which are filled in from the build settings
 * before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using gmpm.PackageClients;
using dortevel;

namespace gmpm
{
    class Program
    {
        /// <summary>
        /// Each handler only overwrites a static field, so a repeated option takes its last value.
        /// The "?|help" handler calls ShowHelp, which exits the process at once, so options after
        /// it are never applied. Names ending in "=" take a value, and arguments this set does not
        /// recognise are returned from Parse, which lets client-specific options pass through.
        /// </summary>
        static Mono.Options.OptionSet options = new Mono.Options.OptionSet().
                Add("?|help", "display help usage", _ => { ShowHelp(); }).
                Add("v|verbose", "verbosity level", _ => { Verbosity++; }).
                Add("of=|output-folder=", "set install path for the packages", p => { InstallPath = p; }).
                Add("p|publish", "runs gmpm in publish mode", _ => { Mode = GMPMMode.Publish; }).
                Add("i|install", "runs gmpm in install mode", _ => { Mode = GMPMMode.Install; }).
                Add("u|uninstall", "runs gmpm in uninstall mode", _ => { Mode = GMPMMode.Uninstall; }).
                Add("l|login", "runs gmpm in login mode", _ => { Mode = GMPMMode.Login; }).
                Add("c=|client=", "client to use (npm, conan)", p => { ClientType = ParsePackageClient(p); }).
                Add("major-version=", "major version to assign packages before publishing", p => { MajorVersion = p; }).
                Add("minor-version=", "minor version to assign packages before publishing", p => { MinorVersion = p; }).
                Add("patch-version=", "patch version to assign packages before publishing", p => { PatchVersion = p; }).
                Add("build-type=", "build type (debug, release)", p => { BuildType = p; }).
                Add("target-triple=", "target triple", p => { TargetTriple = p; }).
                Add("release-stage=", "release stage (test, release)", p => { ReleaseStage = p; }).
                Add("platform=", "platform", p => { Platform = p; }).
                Add("reg=|release-registry=", "release registry URI", r => { Registry = r; }).
                Add("pw=|password=", "remote login password", p => { Password = p; });

        /// <summary>
        /// An empty InstallPath means none was given. ParseCommandLineOptions then derives it from
        /// the input file's folder, except in login mode.
        /// </summary>
        internal static string InstallPath { get; set; } = string.Empty;
        internal static string InputFile { get; set; } = string.Empty;

        /// <summary>
        /// Install is the mode when no mode option is given.
        /// </summary>
        internal static GMPMMode Mode { get; set; } = GMPMMode.Install;

        /// <summary>
        /// The version parts are substituted only by the package file rewrites. The uninstall and
        /// lookup paths pass null for them, so their placeholders stay untouched there.
        /// </summary>
        internal static string MajorVersion = "0";
        internal static string MinorVersion = "0";
        internal static string PatchVersion = "0";

        /// <summary>
        /// Only "conan" selects the Conan client. Any other value given to the client option falls
        /// back to NPM in ParsePackageClient.
        /// </summary>
        internal static PackageClientType ClientType { get; set; } = PackageClientType.NPM;
        internal static string Registry { get; set; } = "";
        internal static string BuildType { get; set; } = "release";
        internal static string TargetTriple { get; set; } = "";
        /// <summary>
        /// These defaults fill the build placeholders whenever no other value is supplied, so
        /// "{PLATFORM_LOWER}" becomes "win-x64".
        /// </summary>
        internal static string Platform { get; set; } = "win-x64";
        internal static string ReleaseStage = "release";
        internal static string Password { get; set; } = "";
        /// <summary>
        /// The query entry points store the caller's credentials here before each client call.
        /// </summary>
        internal static string Username { get; set; } = "";

        /// <summary>
        /// Shared by every entry point. It stays null until Main or an Init method sets it, and
        /// each library entry point checks for null before use.
        /// </summary>
        static PackageClient currentClient;

        /// <summary>
        /// With an input file of "proj/packages.json" and no output folder, the install path
        /// becomes "proj/.gmpm".
        /// </summary>
        const string DEFAULT_INSTALL_FOLDER = ".gmpm";

        internal static int Verbosity { get; set; }
        /// <summary>
        /// Each -v raises Verbosity by one, so a single -v is enough to turn this on.
        /// </summary>
        internal static bool CompileVerbose => Verbosity > 0;

        /// <summary>
        /// Main gmpm program entry point
        /// </summary>
        static int Main(string[] args)
        {
            // The shared options are parsed first, and what remains still holds the
            // client-specific options.
            var remainingArgs = ParseCommandLineOptions(args);

            switch (ClientType)
            {
                case PackageClientType.Conan:
                    currentClient = new ConanClient();
                    break;
                case PackageClientType.NPM:
                    currentClient = new NPMClient();
                    break;
                default:
                    currentClient = new NPMClient();
                    break;
            }

            // The client consumes its own options and returns the rest, which Run passes on as the
            // operation arguments. Run's result becomes the process exit code.
            remainingArgs = currentClient.ParseCommandLineOptions(remainingArgs.ToArray());
            return Run(currentClient, remainingArgs);
        }

        /// <summary>
        /// Any previous client is shut down first, so only one backend is live at a time. The tool
        /// paths and log outputs are set as statics before the new client is created, and the
        /// method always returns 0.
        /// </summary>
        public static int InitWithNPM(
            string npmPath = "npm",
            string nodePath = "node",
            Action<string> _outWrite = null,
            Action<string> _errWrite = null)
        {
            // if current client exists, shut it down first
            if (currentClient != null)
            {
                currentClient.Shutdown();
            }
            NPMClient.NPMPath = npmPath;
            NPMClient.NodePath = nodePath;
            Log.SetOutputs(_outWrite, _errWrite);
            currentClient = new NPMClient(); // default
            Log.WriteLine("Initialised GMPM with NPM Backend");
            return 0;
        }

        /// <summary>
        /// Works like InitWithNPM, but for the Conan backend. The five settings are stored as
        /// statics on ConanClient, and unlike InitWithNPM it writes no log line.
        /// </summary>
        public static int InitWithConan(
            string conanPath = "conan",
            string user = "pkguser",
            string channel = "cronus",
            string remote = "my_local_server",
            string packageInstallFolder = "conan_packages",
            Action<string> _outWrite = null,
            Action<string> _errWrite = null)
        {
            // if current client exists, shut it down first
            if (currentClient != null)
            {
                currentClient.Shutdown();
            }
            ConanClient.ConanPath = conanPath;
            ConanClient.User = user;
            ConanClient.Channel = channel;
            ConanClient.Remote = remote;
            ConanClient.PackageInstallFolder = packageInstallFolder;
            Log.SetOutputs(_outWrite, _errWrite);
            currentClient = new ConanClient();

            return 0;
        }

        /// <summary>
        /// Sets the same statics the command line would set, then runs with null arguments, so the
        /// client works only from InputFile, InstallPath and Registry. If no backend was
        /// initialised, Run returns 1.
        /// </summary>
        public static int RunInstallProcess(
            string tempPackageFile,
            string packagesInstallDir,
            string packageRemote)
        {
            Mode = GMPMMode.Install;
            InputFile = tempPackageFile;
            InstallPath = packagesInstallDir;
            Registry = packageRemote;

            Log.WriteLine("Installing Packages");

            return Run(currentClient, null);
        }

        public static int RunUninstallProcess(
            string packageToUninstall,
            string packagesInstallDir)
        {
            Mode = GMPMMode.Uninstall;
            // Only the build placeholders in the name are filled in, because the version arguments
            // are null. For example, "pkg-{PLATFORM_LOWER}" becomes "pkg-win-x64" with the default
            // platform.
            InputFile = RewriteGMPMTemplatedString(
                packageToUninstall,
                BuildType,
                TargetTriple,
                Platform,
                null, null, null,
                ReleaseStage);
            InstallPath = packagesInstallDir;

            return Run(currentClient, null);
        }

        /// <summary>
        /// The password is stored statically before Run, and the client is called with null
        /// arguments.
        /// </summary>
        public static int RunLoginProcess(string password)
        {
            Mode = GMPMMode.Login;
            Password = password;

            return Run(currentClient, null);
        }

        static int Run(PackageClient client, List<string> args)
        {
            // Holds the client's result. A mode outside the four cases runs nothing, which leaves
            // 0 and an empty operation name.
            int ret = 0;

            if (client == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return 1;
            }

            string operation = "";
            switch (Mode)
            {
                case GMPMMode.Publish:
                    ret = client.Publish(args);
                    operation = "publish";
                    break;
                case GMPMMode.Login:
                    ret = client.Login(args);
                    operation = "login";
                    break;
                case GMPMMode.Install:
                    // The install folder is created before the client runs, together with any
                    // missing parent folders.
                    if (!Directory.Exists(InstallPath))
                    {
                        Directory.CreateDirectory(InstallPath);
                    }
                    ret = client.Install(args);
                    operation = "install";
                    break;
                case GMPMMode.Uninstall:
                    ret = client.Uninstall(args);
                    operation = "uninstall";
                    break;
            }

            Log.WriteLine("GMPM {0} completed with exit code: {1}", operation, ret);
            return ret;
        }

        public static List<string> GetPackageVersions(
            string registryUrl,
            string rawPackageName,
            string username,
            string password)
        {
            // Returns null, not an empty list, when no backend is set.
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return null;
            }

            // The raw name is rewritten the same way as in RunUninstallProcess, and the
            // credentials are stored before the query runs.
            string packageName = RewriteGMPMTemplatedString(
                rawPackageName,
                BuildType,
                TargetTriple,
                Platform,
                null, null, null,
                ReleaseStage);

            Username = username;
            Password = password;
            return currentClient.GetAllPackageVersions(registryUrl, packageName).ConvertAll(v => v.ToString());
        }

        public static Dictionary<string, object> GetAvailablePackages(string registryUrl, string username, string password)
        {
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return null;
            }
            Username = username;
            Password = password;
            return currentClient.GetAllAvailablePackages(registryUrl);
        }

        public static Dictionary<string, string> RegistryLogin(string registryUrl, string username, string password)
        {
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return null;
            }
            Username = username;
            Password = password;
            return currentClient.RegistryLogin(registryUrl, username, password);
        }

        public static string GetInstalledPackageJsonFile(string installRoot, string scopedPackageName)
        {
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return null;
            }
            return currentClient.GetInstalledPackageJsonFile(installRoot, scopedPackageName);
        }

        public static Dictionary<string, string> GetAllInstalledPackageDependencyTreeRoots(string installRoot)
        {
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return null;
            }
            return currentClient.GetInstalledPackageDependencyTreeRoots(installRoot);
        }

        public static Dictionary<string, string> GetInstalledPackageVersions(
            string installRoot,
            List<string> packageNames)
        {
            // Unlike the sibling queries, this returns an empty dictionary rather than null when
            // no backend is set.
            Dictionary<string, string> packageVersions = new();
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return packageVersions;
            }

            foreach (string rawPackageName in packageNames)
            {
                string packageName = RewriteGMPMTemplatedString(
                    rawPackageName,
                    BuildType,
                    TargetTriple,
                    Platform,
                    null, null, null,
                    ReleaseStage);
                // Packages that are not installed give null and are left out of the result. The
                // keys are the rewritten names, so if two raw names rewrite to the same installed
                // name, Add throws.
                Version version = currentClient.GetInstalledPakageVersions(installRoot, packageName);
                if (version != null)
                {
                    packageVersions.Add(packageName, version.ToString());
                }
            }

            return packageVersions;
        }

        public static void CreatePackageFile(string tempPackageFile, Dictionary<string, string> packageNamesToVersion, string packageName = "default")
        {
            if (currentClient == null)
            {
                Log.WriteLine("No client set for GMPM. Make sure gmpm is initialised with a backend");
                return;
            }

            // The client builds the file text from the name-to-version map, and the text is then
            // written to the given path, replacing any existing file.
            string packageFileContents = currentClient.CreateProjectPackageFile(packageNamesToVersion, packageName);

            if (File.Exists(tempPackageFile))
            {
                File.Delete(tempPackageFile);
            }
            File.WriteAllText(tempPackageFile, packageFileContents);
        }

        static PackageClientType ParsePackageClient(string p)
        {
            // The match is exact and case-sensitive, so "Conan" maps to NPM.
            switch (p)
            {
                case "conan":
                    return PackageClientType.Conan;
                case "npm":
                    return PackageClientType.NPM;
                default:
                    return PackageClientType.NPM;
            }
        }

        static List<string> ParseCommandLineOptions(string[] args)
        {
            // The first leftover argument is taken as the input file and removed. The rest are
            // returned for the client to parse.
            List<string> remainingInput = options.Parse(args);

            if (remainingInput.Count > 0)
            {
                InputFile = remainingInput[0];
                remainingInput.RemoveAt(0);
            }

            // Login needs no input file or install folder, so it skips these checks.
            if (Mode != GMPMMode.Login)
            {
                if (string.IsNullOrEmpty(InputFile))
                {
                    // A missing input file shows help, which ends the process.
                    ShowHelp();
                }

                if (string.IsNullOrEmpty(InstallPath))
                {
                    // Path.GetDirectoryName of a bare file name is empty, so the default then
                    // becomes ".gmpm" relative to the working folder.
                    InstallPath = Path.Combine(Path.GetDirectoryName(InputFile), DEFAULT_INSTALL_FOLDER);
                }
            }

            return remainingInput;
        }

        static void ShowHelp()
        {
            // The usage lines go through Log, but the option tables are written straight to
            // Console.Out. The process always exits with code 0, so this method never returns.
            Log.WriteLine("Usage is:");
            Log.WriteLine("\tgmpm <gmpm options> <package path> <client options>");
            options.WriteOptionDescriptions(Console.Out);

            Log.WriteLine("Conan specific options:");
            ConanClient.options.WriteOptionDescriptions(Console.Out);

            Log.WriteLine("NPM specific options:");
            NPMClient.options.WriteOptionDescriptions(Console.Out);

            Environment.Exit(0);
        }

        /// <summary>
        /// One line of a package list file: the package file, its source root, and any extra
        /// parameters.
        /// </summary>
        internal record PackageListEntry
        {
            internal string packageFile = "";
            internal string sourceRoot = "";
            internal List<string> packageParams = new();
        }

        public static List<PackageListEntry> ParsePackageList(string packageListFile)
        {
            // Each line has the form "packageFile sourceRoot [params...]" and is split on every
            // single space, so two spaces in a row make an empty field.
            List<PackageListEntry> parsedEntries = new();

            var results = File.ReadAllLines(packageListFile);

            foreach (var entry in results)
            {
                // Empty lines, and lines whose trimmed text starts with '#', are skipped as
                // comments.
                if (string.IsNullOrEmpty(entry) || entry.Trim().StartsWith('#'))
                {
                    continue;
                }

                var entryData = entry.Split(' ');
                if (entryData.Length < 2)
                {
                    throw new Exception($"Invalid packages list entry: {entry}");
                }

                PackageListEntry newEntry = new();
                newEntry.packageFile = entryData[0];
                newEntry.sourceRoot = entryData[1];

                if (entryData.Length > 2)
                {
                    for (int i = 2; i < entryData.Length; i++)
                    {
                        // A token starting with "-" is paired with the token after it. For
                        // example, "-x y z" gives the parameters "-x y" and "z".
                        if (entryData[i].StartsWith("-"))
                        {
                            newEntry.packageParams.Add($"{entryData[i]} {entryData[i + 1]}");
                            i++;
                        }
                        else
                        {
                            newEntry.packageParams.Add($"{entryData[i]}");
                        }
                    }
                }

                parsedEntries.Add(newEntry);
            }

            return parsedEntries;
        }

        public static string GetPackageListAttributeValue(List<string> attributes, string value)
        {
            // Each item is expected to look like "name=value", and the first item whose name
            // matches wins. For example, "build-type=debug" gives "debug". A value containing '='
            // is cut at its first '='.
            foreach (var attribute in attributes)
            {
                var attributeSplit = attribute.Trim().Split("=");
                if (attributeSplit[0] == value)
                {
                    return attributeSplit[1];
                }
            }
            // Null means the attribute is not set. RewritePackageFileWithParams then uses the
            // global setting instead.
            return null;
        }

        public static void RewritePackageFileWithParams(string packageFilepath, List<string> packageParams)
        {
            // Each setting comes from the entry's parameters when it is present there. Otherwise
            // it falls back to the current static value, so ["build-type=debug"] gives debug plus
            // every other setting from the globals.
            string buildType = GetPackageListAttributeValue(packageParams, "build-type");
            string targetTriple = GetPackageListAttributeValue(packageParams, "target-triple");
            string platform = GetPackageListAttributeValue(packageParams, "platform");
            string majorVersion = GetPackageListAttributeValue(packageParams, "major-version");
            string minorVersion = GetPackageListAttributeValue(packageParams, "minor-version");
            string patchVersion = GetPackageListAttributeValue(packageParams, "patch-version");
            string releaseStage = GetPackageListAttributeValue(packageParams, "release-stage");

            if (buildType == null)
            {
                buildType = BuildType;
            }

            if (targetTriple == null)
            {
                targetTriple = TargetTriple;
            }

            if (platform == null)
            {
                platform = Platform;
            }

            if (majorVersion == null)
            {
                majorVersion = MajorVersion;
            }

            if (minorVersion == null)
            {
                minorVersion = MinorVersion;
            }

            if (patchVersion == null)
            {
                patchVersion = PatchVersion;
            }

            if (releaseStage == null)
            {
                releaseStage = ReleaseStage;
            }

            RewritePackageFile(packageFilepath, buildType, targetTriple, platform, majorVersion, minorVersion, patchVersion, releaseStage);
        }

        public static void RewritePackageFile(
            string packageFilepath,
            string buildType,
            string targetTriple,
            string platform,
            string majorVersion,
            string minorVersion,
            string patchVersion,
            string releaseStage)
        {
            // The file is read whole, has its placeholders filled in, and is written back to the
            // same path.
            string packageContents = File.ReadAllText(packageFilepath);

            packageContents = RewriteGMPMTemplatedString(
                        packageContents,
                        buildType,
                        targetTriple,
                        platform,
                        majorVersion,
                        minorVersion,
                        patchVersion,
                        releaseStage);

            File.WriteAllText(packageFilepath, packageContents);
        }

        private static string RewriteGMPMTemplatedString(
            string input,
            string buildType = null,
            string targetTriple = null,
            string platform = null,
            string majorVersion = null,
            string minorVersion = null,
            string patchVersion = null,
            string releaseStage = null)
        {
            // Each non-null setting replaces both its plain placeholder and its _LOWER form, and a
            // null setting leaves both in the text. The closing brace stops "{BUILD_TYPE}" from
            // matching inside "{BUILD_TYPE_LOWER}", so the two Replace calls can run in either
            // order. For example, "lib-{BUILD_TYPE_LOWER}" with "Release" gives "lib-release".
            if (buildType != null)
            {
                input = input.Replace("{BUILD_TYPE}", buildType);
                input = input.Replace("{BUILD_TYPE_LOWER}", buildType.ToLower());
            }

            if (targetTriple != null)
            {
                input = input.Replace("{TARGET_TRIPLE}", targetTriple);
                input = input.Replace("{TARGET_TRIPLE_LOWER}", targetTriple.ToLower());
            }

            if (platform != null)
            {
                input = input.Replace("{PLATFORM}", platform);
                input = input.Replace("{PLATFORM_LOWER}", platform.ToLower());
            }

            // The version placeholders have no lowercase form.
            if (majorVersion != null)
            {
                input = input.Replace("{MAJOR_VERSION}", majorVersion);
            }

            if (minorVersion != null)
            {
                input = input.Replace("{MINOR_VERSION}", minorVersion);
            }

            if (patchVersion != null)
            {
                input = input.Replace("{PATCH_VERSION}", patchVersion);
            }

            if (releaseStage != null)
            {
                input = input.Replace("{RELEASE_STAGE}", releaseStage);
                input = input.Replace("{RELEASE_STAGE_LOWER}", releaseStage.ToLower());
            }

            return input;
        }

        // from https://stackoverflow.com/questions/1409044/copy-directory-recursively-c-sharp
        internal static void CopyDirectory(string sourceDir, string targetDir)
        {
            // Merges into an existing target. Files with the same name are replaced, and anything
            // else already in the target is kept.
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            // Copy each file into the new directory.
            foreach (string dir in Directory.GetFiles(sourceDir))
            {
                string destinationFile = Path.Combine(targetDir, Path.GetFileName(dir));
                // File.Copy without the overwrite flag throws when the destination exists, so the
                // old copy is removed first.
                if (File.Exists(destinationFile))
                {
                    File.Delete(destinationFile);
                }
                File.Copy(dir, destinationFile);
            }

            // Copy each subdirectory using recursion.
            foreach (string subdir in Directory.GetDirectories(sourceDir))
            {
                // Each subfolder is copied under the same name inside the target, down through
                // every level.
                CopyDirectory(subdir, Path.Combine(targetDir, Path.GetFileName(subdir)));
            }
        }

        /// <summary>
        /// Chooses which client operation Run calls.
        /// </summary>
        internal enum GMPMMode
        {
            Publish = 0,
            Install = 1,
            Uninstall = 2,
            Login = 3,
        }

        /// <summary>
        /// Chooses which backend Main creates.
        /// </summary>
        internal enum PackageClientType
        {
            Conan = 0,
            NPM = 1,
        }
    }
}
