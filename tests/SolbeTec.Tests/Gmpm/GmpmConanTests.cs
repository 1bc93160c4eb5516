using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SolbeTec.Tests.Gmpm
{
    /// <summary>
    /// gmpm's conan client, run against the conan stand-in (stubs/conan) and a folder as its remote.
    /// </summary>
    public class GmpmConanTests
    {
        [Fact]
        public void Install_UnpacksEachRequiredPackageIntoTheOutputFolder_AndRestoresTheConanfile()
        {
            string dir = GmpmRun.NewTempDir();
            // The store holds, under the remote name local, one folder per package and version
            // with the files the install must deliver.
            string store = Path.Combine(dir, "store");
            Directory.CreateDirectory(Path.Combine(store, "local", "zlib", "1.3"));
            Directory.CreateDirectory(Path.Combine(store, "local", "png-linux", "1.6", "lib"));
            File.WriteAllText(Path.Combine(store, "local", "zlib", "1.3", "zlib.h"), "z");
            File.WriteAllText(Path.Combine(store, "local", "png-linux", "1.6", "lib", "libpng.a"), "p");
            // png-{PLATFORM_LOWER} must become png-linux under --platform=Linux to match the store
            // folder created above.
            string conanfile = "[requires]\nzlib/1.3@pkguser/cronus\npng-{PLATFORM_LOWER}/1.6@pkguser/cronus\n";
            File.WriteAllText(Path.Combine(dir, "conanfile.txt"), conanfile);
            var env = new Dictionary<string, string> { ["CONAN_STANDIN_STORE"] = store };

            var (exit, output) = GmpmRun.Run(dir, env, "-c", "conan", "-i", "--platform=Linux", "--of=" + Path.Combine(dir, "out"),
                "conanfile.txt", "--conan-path=" + Path.Combine(GmpmRun.RepoRoot, "stubs", "conan", "conan"), "--remote=local");

            Assert.True(exit == 0, output);
            Assert.Equal("z", File.ReadAllText(Path.Combine(dir, "out", "zlib.h")));
            // The packages' files land directly under out, keeping their inner folders such as
            // lib.
            Assert.Equal("p", File.ReadAllText(Path.Combine(dir, "out", "lib", "libpng.a")));
            // No conan_packages staging folder is left behind in out.
            Assert.False(Directory.Exists(Path.Combine(dir, "out", "conan_packages")));
            // The conanfile reads back byte for byte, so the placeholder substitution is undone
            // after the run.
            Assert.Equal(conanfile, File.ReadAllText(Path.Combine(dir, "conanfile.txt")));
        }

        [Fact]
        public void Install_OfAPackageTheRemoteLacks_EndsWithConansErrorCode()
        {
            string dir = GmpmRun.NewTempDir();
            // The local remote exists but is empty, so zlib/1.3 cannot be found.
            Directory.CreateDirectory(Path.Combine(dir, "store", "local"));
            File.WriteAllText(Path.Combine(dir, "conanfile.txt"), "[requires]\nzlib/1.3@pkguser/cronus\n");
            var env = new Dictionary<string, string> { ["CONAN_STANDIN_STORE"] = Path.Combine(dir, "store") };

            var (exit, output) = GmpmRun.Run(dir, env, "-c", "conan", "-i", "--platform=Linux", "--of=" + Path.Combine(dir, "out"),
                "conanfile.txt", "--conan-path=" + Path.Combine(GmpmRun.RepoRoot, "stubs", "conan", "conan"), "--remote=local");

            // Exit code 1 is passed through from the conan run.
            Assert.True(exit == 1, output);
        }
    }
}
