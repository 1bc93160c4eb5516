/*
 * Drives the gmpm executable's publish, install, uninstall and login modes against the shared
 * local registry fixture and inspects the results on disk and in the registry. Publishing is
 * checked through the registry's package document, and installing through files under each
 * project's out folder. Because every test uses the one fixture, package names each test publishes
 * must not clash with those the fixture already holds.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolbeTec.Tests.Gmpm
{
    /// <summary>
    /// gmpm's command-line modes against the local registry.
    /// </summary>
    [Collection("gmpm registry")]
    public class GmpmCliTests
    {
        /// <summary>
        /// The collection fixture, shared by every test in the "gmpm registry" collection, so it is
        /// created once and never per test.
        /// </summary>
        private readonly GmpmRegistry m_registry;

        public GmpmCliTests(GmpmRegistry registry)
        {
            m_registry = registry;
        }

        /// <summary>
        /// Fetches the registry's document for a package and returns the property names of its
        /// "versions" object, which are the published version strings. The call blocks on .Result.
        /// </summary>
        private string[] Versions(string package)
        {
            using var http = new HttpClient();
            var doc = JObject.Parse(http.GetStringAsync(m_registry.Url + package).Result);
            return ((JObject)doc["versions"]).Properties().Select(p => p.Name).ToArray();
        }

        [RegistryFact]
        public void Publish_SendsEachListEntry_WithItsVersionParameters_AndLeavesTheSourcesAsTheyWere()
        {
            // The list file's lines give a package file, a source root, and then per-entry version
            // parameters.
            string src = GmpmRun.NewTempDir();
            // one entry built from a template into its source root, one whose source root holds its own package.json
            GmpmRegistry.WritePackage(src, "solo", "{ \"name\": \"@gm/solo\", \"version\": \"{MAJOR_VERSION}.{MINOR_VERSION}.{PATCH_VERSION}\" }");
            string rooted = "{ \"name\": \"@gm/rooted\", \"version\": \"3.{MINOR_VERSION}.0\" }";
            // A leftover package.json in solo's source root must be gone after publishing, because
            // the template is written there for the upload and removed afterwards.
            File.WriteAllText(Path.Combine(src, "solo", "package.json"), "stale");
            Directory.CreateDirectory(Path.Combine(src, "rooted"));
            File.WriteAllText(Path.Combine(src, "rooted", "package.json"), rooted);
            // solo becomes 1.2.7 (major 1 and minor 2 from the command line, patch 7 from its
            // entry). rooted becomes 3.4.0, because its entry's minor-version=4 overrides the
            // command-line minor 2.
            File.WriteAllText(Path.Combine(src, "list.txt"), "solo.json solo patch-version=7\nrooted/package.json _ minor-version=4\n");

            var (exit, output) = m_registry.Publish(src, "list.txt", "--major-version=1", "--minor-version=2");

            Assert.True(exit == 0, output);
            Assert.Equal(new[] { "1.2.7" }, Versions("@gm/solo"));
            Assert.Equal(new[] { "3.4.0" }, Versions("@gm/rooted"));
            Assert.False(File.Exists(Path.Combine(src, "solo", "package.json")));
            // The rooted package's own package.json keeps its placeholders, so publishing must not
            // rewrite it in place.
            Assert.Equal(rooted, File.ReadAllText(Path.Combine(src, "rooted", "package.json")));
        }

        [RegistryFact]
        public void Publish_GoesOnPastAFailedEntry_AndReportsTheFailure()
        {
            string src = GmpmRun.NewTempDir();
            // The package JSON has no version, so its upload fails.
            GmpmRegistry.WritePackage(src, "broken", "{ \"name\": \"@gm/broken\" }");
            GmpmRegistry.WritePackage(src, "after", "{ \"name\": \"@gm/after\", \"version\": \"1.0.0\" }");
            File.WriteAllText(Path.Combine(src, "list.txt"), "broken.json broken\nafter.json after\n");

            var (exit, output) = m_registry.Publish(src, "list.txt");

            // Exit code 1 reports the failure, yet the entry after it was still published.
            Assert.Equal(1, exit);
            Assert.Contains("Failed to upload package entry for: broken.json", output);
            Assert.Equal(new[] { "1.0.0" }, Versions("@gm/after"));
        }

        [RegistryFact]
        public void Install_PutsEachModuleAtItsDestination_WithAManifest_AndRestoresThePackageFile()
        {
            // With --platform=Linux, the placeholder in the dependency name resolves to
            // @gm/hello-linux. Its dependency @gm/world comes along.
            var (exit, output, project) = m_registry.Install("\"@gm/hello-{PLATFORM_LOWER}\": \"^1.2.0\"");

            Assert.True(exit == 0, output);
            string outDir = Path.Combine(project, "out");
            Assert.Equal("hello data", File.ReadAllText(Path.Combine(outDir, "libs", "hello", "hello.txt")));
            Assert.Equal("world data", File.ReadAllText(Path.Combine(outDir, "libs", "world", "world.txt")));
            // The manifest is named from scope, name and version, with the slash replaced by a
            // dash. It lists the installed files relative to out. The lines are sorted because
            // their order is not fixed.
            Assert.Equal(new[] { "libs/hello/@gm.hello-linux.package.json", "libs/hello/hello.txt" },
                File.ReadAllLines(Path.Combine(outDir, "@gm-hello-linux-1.2.5.manifest")).OrderBy(l => l));
            Assert.True(File.Exists(Path.Combine(outDir, "@gm-world-2.0.1.manifest")));
            // The project's package.json keeps its placeholder afterwards, and no node_modules
            // folder is left in the project.
            Assert.Contains("{PLATFORM_LOWER}", File.ReadAllText(Path.Combine(project, "package.json")));
            Assert.False(Directory.Exists(Path.Combine(project, "node_modules")));
        }

        [RegistryFact]
        public void Install_Again_KeepsTheDependenciesItJustInstalled()
        {
            var (_, _, project) = m_registry.Install("\"@gm/hello-linux\": \"^1.2.0\"");
            // Reuses the first project, so the second install runs over an existing out folder and
            // must not drop world, which only came in as a dependency.
            var (exit, output, _) = m_registry.Install("\"@gm/hello-linux\": \"^1.2.0\"", project);

            Assert.True(exit == 0, output);
            Assert.True(File.Exists(Path.Combine(project, "out", "libs", "world", "world.txt")));
            Assert.True(File.Exists(Path.Combine(project, "out", "@gm-world-2.0.1.manifest")));
        }

        [RegistryFact]
        public void Install_OfAPackageFileWithNoDependencies_Succeeds()
        {
            var (exit, output, project) = m_registry.Install("");

            Assert.True(exit == 0, output);
            // The out folder exists but holds nothing.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(project, "out")));
        }

        [RegistryFact]
        public void Install_SkipsAModuleWhoseDestinationLiesOutsideTheInstallFolder()
        {
            // escape's destination is ../escaped, which from project/out would land at
            // project/escaped.
            var (exit, output, project) = m_registry.Install("\"@gm/escape\": \"1.0.0\"");

            Assert.True(exit == 0, output);
            Assert.False(Directory.Exists(Path.Combine(project, "escaped")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(project, "out")));
        }

        [RegistryFact]
        public void Uninstall_RemovesThePackageWithItsDependencies_AndTheirEmptyFolders()
        {
            var (_, _, project) = m_registry.Install("\"@gm/hello-linux\": \"^1.2.0\"");
            string outDir = Path.Combine(project, "out");

            // Uninstall names only the top package, yet the assertion expects world, both
            // manifests and the libs folders to be gone too.
            var (exit, output) = GmpmRun.Run(project, m_registry.Env, "-u", "--of=" + outDir, "@gm/hello-linux");

            Assert.True(exit == 0, output);
            Assert.Empty(Directory.GetFileSystemEntries(outDir));
        }

        [RegistryFact]
        public void Login_RegistersTheRegistryForTheGmScope()
        {
            string dir = GmpmRun.NewTempDir();
            // Points npm's user config at a temp file, so the login writes there and the user's
            // own npmrc is left untouched.
            var env = new System.Collections.Generic.Dictionary<string, string> { ["NPM_CONFIG_USERCONFIG"] = Path.Combine(dir, "npmrc") };

            var (exit, output) = GmpmRun.Run(dir, env, "-l", "--reg=" + m_registry.Url);

            Assert.True(exit == 0, output);
            Assert.Contains("@gm:registry=" + m_registry.Url, File.ReadAllText(Path.Combine(dir, "npmrc")));
        }
    }
}
