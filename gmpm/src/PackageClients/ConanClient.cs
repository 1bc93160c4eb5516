/*
 * Drives the conan command-line tool for install, publish and login, with every setting held in
 * static properties that the option set fills in before any command runs. Install backs up the
 * package file, rewrites it in place with the build parameters, runs conan install with the deploy
 * generator into a scratch folder under the install path, restores the original file and then
 * copies each deployed package into the install path. Publish works in two passes: it exports
 * every package first and only then inspects and uploads each one, so a failed export means
 * nothing is uploaded.
 */
using Mono.Options;
using System;
using System.Collections.Generic;
using System.IO;
using dortevel;

namespace gmpm.PackageClients
{
    internal class ConanClient : PackageClient
    {
        internal static string ConanPath { get; set; } = "conan";
        internal static string User { get; set; } = "pkguser";
        internal static string Channel { get; set; } = "cronus";

        internal const string DEFAULT_REMOTE_NAME = "my_local_server";
        internal static string Remote { get; set; } = DEFAULT_REMOTE_NAME;

        internal const string DEFAULT_USER = "pkguser";
        internal const string DEFAULT_CHANNEL = "cronus";
        internal static string PackageInstallFolder { get; set; } = DEFAULT_PACKAGE_INSTALL_FOLDER;
        internal const string DEFAULT_PACKAGE_INSTALL_FOLDER = "conan_packages";

        /// <summary>
        /// Each callback stores its value in a static property; Parse returns the arguments that no
        /// option claimed.
        /// </summary>
        internal static OptionSet options = new OptionSet().Add("conan-path=", "path to conan backend", p => ConanPath = p).
                Add("u=|user=", "set user", p => User = p).
                Add("c=|channel=", "set channel", p => Channel = p).
                Add("r=|remote=", "set remote", p => Remote = p).
                Add("if=|install-folder=", "set conan install folder", p => PackageInstallFolder = p);

        internal override List<string> ParseCommandLineOptions(string[] args)
        {
            return options.Parse(args);
        }

        internal override int Install(List<string> args)
        {
            // first delete existing temp install folder
            string tempInstallFolder = Path.Join(Program.InstallPath, PackageInstallFolder);
            // Removes the scratch folder left by an earlier run, so old packages are not copied in
            // with the new ones.
            if (Directory.Exists(tempInstallFolder))
            {
                Directory.Delete(tempInstallFolder, true);
            }

            string inputFilePath = Path.GetDirectoryName(Program.InputFile);

            // copy package file, rewrite with the release stage specified by the user
            Log.WriteLine("installing '" + Program.BuildType + "' packages");
            // create a temp file to avoid rewriting the input file if an error occurs
            var tempFile = Path.Combine(inputFilePath, Path.GetFileNameWithoutExtension(Program.InputFile) + ".temp." + Path.GetExtension(Program.InputFile));
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }
            File.Copy(Program.InputFile, tempFile);
            Program.RewritePackageFile(Program.InputFile,
                Program.BuildType,
                Program.TargetTriple,
                Program.Platform,
                Program.MajorVersion,
                Program.MinorVersion,
                Program.PatchVersion,
                Program.ReleaseStage);

            // install packages using Conan
            var retCode = ConanInstall(Program.InstallPath, Path.GetFullPath(Program.InputFile), args, PackageInstallFolder, Remote);

            // restore input file
            File.Delete(Program.InputFile);
            // Puts back the unmodified input file whatever conan returned, then removes the
            // backup.
            File.Copy(tempFile, Program.InputFile);
            File.Delete(tempFile);


            // if everything passes, copy packages to working gmpm directory
            if (retCode == 0)
            {
                UnpackInstalledPackages(tempInstallFolder);
            }

            // The scratch folder is removed on both success and failure; only its unpacked
            // contents stay.
            if (Directory.Exists(tempInstallFolder))
            {
                Directory.Delete(tempInstallFolder, true);
            }
            return retCode;
        }

        internal override int Uninstall(List<string> args)
        {
            throw new NotImplementedException();
        }

        internal override int Publish(List<string> args)
        {
            int retCode = 0;
            // go through package lists
            var packageList = Program.ParsePackageList(Program.InputFile);

            // export packages
            foreach (var package in packageList)
            {
                // Each package's recipe is copied to conanfile.py in its source root, rewritten
                // with that package's parameters, exported and then deleted, so any conanfile.py
                // already there is lost.
                var conanPackagePath = Path.Join(package.sourceRoot, "conanfile.py");
                if (File.Exists(conanPackagePath))
                {
                    File.Delete(conanPackagePath);
                }
                File.Copy(package.packageFile, conanPackagePath);
                Program.RewritePackageFileWithParams(conanPackagePath, package.packageParams);
                retCode = ConanExportPkg(package.sourceRoot, User, Channel, package.packageParams);
                File.Delete(conanPackagePath);
                if (retCode != 0)
                {
                    // Returns at the first failed export, before the upload pass starts.
                    return retCode;
                }
            }

            // upload packages if all exports were successful
            foreach (var package in packageList)
            {
                // inspect recipe to find out name, version
                (var ret, var conanInspectRaw) = ConanInspectAttributes(package.packageFile, "name", "version");
                retCode = ret;
                if (retCode != 0)
                {
                    return retCode;
                }

                // The inspect output must contain name and version lines, or the lookups on the
                // next line throw.
                var packageParams = ParseConanAttributesOutput(conanInspectRaw);
                retCode = ConanUpload(packageParams["name"], packageParams["version"], User, Channel, Remote);
                if (retCode != 0)
                {
                    // Stops at the first failed upload and returns its nonzero code; packages
                    // after it are not uploaded.
                    break;
                }
            }

            return retCode;
        }

        internal override int Login(List<string> args)
        {
            return ConanUser(User, Remote, Program.Password);
        }

        internal override Dictionary<string, object> GetAllAvailablePackages(string registryUrl)
        {
            throw new NotImplementedException();
        }

        internal override List<Version> GetAllPackageVersions(string registryUrl, string packageName)
        {
            throw new NotImplementedException();
        }

        internal override Version GetInstalledPakageVersions(string installRoot, string scopedPackageName)
        {
            throw new NotImplementedException();
        }

        internal override string CreateProjectPackageFile(Dictionary<string, string> packageNamesToVersion, string projectName)
        {
            throw new NotImplementedException();
        }

        internal override int Shutdown()
        {
            // Nothing is held between commands, so there is nothing to release.
            return 0;
        }

        private int ConanExportPkg(string path, string user, string channel, List<string> conanParams)
        {
            string paramString = string.Join(' ', conanParams);
            // The -f flag makes conan overwrite an existing package with the same reference.
            return SysUtil.RunShellCommand(path, $"{ConanPath} export-pkg . {user}/{channel} {paramString} -f", true);
        }

        private (int, string) ConanInspectRaw(string conanfile, string attribute)
        {
            return SysUtil.RunShellCommandGetOutput(Path.GetDirectoryName(conanfile), $"{ConanPath} inspect {Path.GetFileName(conanfile)} --raw={attribute}", true);
        }

        private (int, string) ConanInspectAttributes(string conanfile, params string[] attributes)
        {
            // For ("name", "version") this builds "-a=name -a=version ", and the command runs in
            // the recipe's directory with only its file name.
            var attributesCommand = "";
            foreach (var attrib in attributes)
            {
                attributesCommand += $"-a={attrib} ";
            }
            return SysUtil.RunShellCommandGetOutput(Path.GetDirectoryName(conanfile), $"{ConanPath} inspect {Path.GetFileName(conanfile)} {attributesCommand}", true);
        }

        private int ConanUser(string user, string remote, string password)
        {
            return SysUtil.RunShellCommand("", $"{ConanPath} user {user} -r={remote} -p {password}", true);
        }

        private int ConanUpload(string package, string version, string user, string channel, string remote)
        {
            return SysUtil.RunShellCommand("", $"{ConanPath} upload {package}/{version}@{user}/{channel} --all -r={remote}", true);
        }

        private int ConanInstall(string installDir, string conanFile, List<string> conanParams, string installFolder, string remote)
        {
            // A null parameter list becomes an empty string, so the command still has a
            // well-formed shape.
            string conanParamsStr = conanParams != null ? string.Join(' ', conanParams) : "";
            // Because the working directory is installDir, the relative -if folder resolves to the
            // same scratch folder that Install computes and later unpacks.
            return SysUtil.RunShellCommand(installDir, $"{ConanPath} install {conanFile} {conanParamsStr} -if={installFolder} -r={remote} -g deploy", true);

        }

        private Dictionary<string, string> ParseConanAttributesOutput(string rawOutput)
        {
            // Each non-empty line such as "name: foo" becomes the entry name → foo; a repeated key
            // makes Add throw, and a line without ": " leaves no second element, so indexing it
            // throws.
            Dictionary<string, string> outputDict = new Dictionary<string, string>();

            foreach (var line in rawOutput.Split(Environment.NewLine))
            {
                if (!string.IsNullOrEmpty(line))
                {
                    var lineSplit = line.Split(": ");
                    outputDict.Add(lineSplit[0], lineSplit[1]);
                }
            }
            return outputDict;
        }

        private void UnpackInstalledPackages(string packagesDir)
        {
            // The deploy generator writes one subdirectory per package, and each one is copied
            // into the install path.
            foreach (var package in Directory.GetDirectories(packagesDir))
            {
                Program.CopyDirectory(package, Program.InstallPath);
            }
        }
    }
}
