/*
 * Calls the public static methods of gmpm.Program by name through reflection, with the argument
 * lists the IDE passes. This catches a renamed method or a changed signature as a failing test.
 * The constructor runs InitWithNPM before each test, because xUnit builds a new instance per test.
 * The results are cast to the exact collection types the methods return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace SolbeTec.Tests.Gmpm
{
    /// <summary>
    /// The methods the IDE (GMPMUtil) looks up on gmpm.Program by name and invokes, called the same way.
    /// </summary>
    [Collection("gmpm registry")]
    public class GmpmIdeTests
    {
        private readonly GmpmRegistry m_registry;

        public GmpmIdeTests(GmpmRegistry registry)
        {
            m_registry = registry;
            // The two no-op callbacks take gmpm's messages, and 0 means initialisation succeeded.
            Assert.Equal(0, Invoke("InitWithNPM", "npm", "node", new Action<string>(_ => { }), new Action<string>(_ => { })));
        }

        /// <summary>
        /// Loads the gmpm assembly by name and finds the method among the public statics. A missing
        /// or non-public method makes GetMethod return null and the call throw. An exception inside
        /// the method arrives wrapped in TargetInvocationException.
        /// </summary>
        private static object Invoke(string name, params object[] args)
        {
            var program = Assembly.Load("gmpm").GetType("gmpm.Program");
            return program.GetMethod(name, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        [RegistryFact]
        public void ListsTheRegistrysPackages_AndAPackagesVersions()
        {
            // An empty user and password list the registry's packages without logging in.
            var packages = (Dictionary<string, object>)Invoke("GetAvailablePackages", m_registry.Url, "", "");
            var versions = (List<string>)Invoke("GetPackageVersions", m_registry.Url, "@gm/world", GmpmRegistry.User, GmpmRegistry.Password);

            Assert.Contains("@gm/hello-linux", packages.Keys);
            Assert.Contains("@gm/world", packages.Keys);
            Assert.Equal(new List<string> { "2.0.1" }, versions);
        }

        [RegistryFact]
        public void ListsAPackagesVersions_WhenOneOfThemIsAPrerelease()
        {
            string src = GmpmRun.NewTempDir();
            GmpmRegistry.WritePackage(src, "stable", "{ \"name\": \"@gm/staged\", \"version\": \"1.0.0\" }");
            GmpmRegistry.WritePackage(src, "beta", "{ \"name\": \"@gm/staged\", \"version\": \"1.1.0-beta\" }");
            File.WriteAllText(Path.Combine(src, "list.txt"), "stable.json stable\nbeta.json beta\n");
            // npm publishes a prerelease only under a tag of its own
            var env = new Dictionary<string, string>(m_registry.Env) { ["NPM_CONFIG_TAG"] = "next" };
            var (exit, output) = GmpmRun.Run(src, env, "-p", "--reg=" + m_registry.Url, "list.txt");
            Assert.True(exit == 0, output);

            var versions = (List<string>)Invoke("GetPackageVersions", m_registry.Url, "@gm/staged", GmpmRegistry.User, GmpmRegistry.Password);

            // The prerelease 1.1.0-beta is absent from the list even though it was published.
            Assert.Equal(new List<string> { "1.0.0" }, versions);
        }

        [RegistryFact]
        public void InstallsFromAPackageFile_ReportsWhatIsInstalled_AndUninstalls()
        {
            string dir = GmpmRun.NewTempDir();
            string packageFile = Path.Combine(dir, "request", "package.json");
            Directory.CreateDirectory(Path.GetDirectoryName(packageFile));
            string installDir = Path.Combine(dir, "installed");
            var names = new List<string> { "@gm/hello-linux", "@gm/world" };
            Invoke("CreatePackageFile", packageFile, new Dictionary<string, string> { ["@gm/hello-linux"] = "^1.2.0" }, "default");

            Assert.Equal(0, Invoke("RunInstallProcess", packageFile, installDir, m_registry.Url));
            // The installed versions include world, pulled in by hello-linux.
            Assert.Equal(new Dictionary<string, string> { ["@gm/hello-linux"] = "1.2.5", ["@gm/world"] = "2.0.1" },
                Invoke("GetInstalledPackageVersions", installDir, names));
            // The package JSON is stored in the package's destination under its scoped name, with
            // the slash turned into a dot.
            Assert.Equal(Path.Combine(installDir, "libs", "world", "@gm.world.package.json"),
                Invoke("GetInstalledPackageJsonFile", installDir, "@gm/world"));
            // the dependency tree's roots are what the package file asked for, not what that pulled in
            Assert.Equal(new Dictionary<string, string> { ["@gm/hello-linux"] = "1.2.5" },
                Invoke("GetAllInstalledPackageDependencyTreeRoots", installDir));

            Assert.Equal(0, Invoke("RunUninstallProcess", "@gm/hello-linux", installDir));
            // After uninstalling the root, neither it nor its dependency is reported.
            Assert.Empty((Dictionary<string, string>)Invoke("GetInstalledPackageVersions", installDir, names));
        }

        [RegistryFact]
        public void RegistryLogin_GivesATokenForTheRightPassword_AndAnErrorForAWrongOne()
        {
            var accepted = (Dictionary<string, string>)Invoke("RegistryLogin", m_registry.Url, GmpmRegistry.User, GmpmRegistry.Password);
            var refused = (Dictionary<string, string>)Invoke("RegistryLogin", m_registry.Url, GmpmRegistry.User, "wrong");

            // A good password gives a non-empty token. A wrong one gives a dictionary with an
            // error key and no token.
            Assert.False(string.IsNullOrEmpty(accepted["token"]));
            Assert.False(refused.ContainsKey("token"));
            Assert.True(refused.ContainsKey("error"));
        }
    }
}
